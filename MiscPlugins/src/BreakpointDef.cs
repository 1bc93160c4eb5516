/*
 * Holds one user breakpoint in a form the DataContract serializer can write: file path, owning
 * resource and optional sub-resource, line, optional event index and condition, and enabled state.
 * BreakpointList wraps a list of them for the same purpose. Changing Disabled while debugging maps
 * the breakpoint to a script location through BreakpointManager and raises the debugger's removed
 * or added event, so the running session follows the toggle. Each instance draws its id from a
 * counter shared by all breakpoints.
 */
using System;
using System.Runtime.Serialization;
using SolbeTec.GMDebug;

namespace SolbeTec.Plugins.MiscPlugins
{
	/// <summary>
	/// Class that represents a breakpoint set by the user in a document
	/// </summary>
    [DataContract]
	class BreakpointDef
    {
        /// <summary>
        /// Not a DataMember, so the DataContract serializer does not write it.
        /// </summary>
        public string Name;

        [DataMember]
        public int LineNumber { get; set; }
        [DataMember]
        public string Filename { get; set; } // Absolute path to file
        [DataMember]
        public SolbeTec.Resources.ResourceBase Resource { get; set; }
        [DataMember]
        public SolbeTec.Resources.ResourceBase SubResource { get; set; }
        /// <summary>
        /// These methods follow the ShouldSerialize naming pattern. Serializers that honour it skip
        /// SubResource when null, EventIndex when negative (its default is -1), Condition when
        /// null, and Disabled when false.
        /// </summary>
        public bool ShouldSerializeSubResource()
        {
            return this.SubResource != null;
        }
        [DataMember]
        public int EventIndex { get; set; } = -1;
        public bool ShouldSerializeEventIndex()
        {
            return this.EventIndex >= 0;
        }

        [DataMember]
        public string Condition { get; set; }
        public bool ShouldSerializeCondition()
        {
            return this.Condition != null;
        }

        private bool m_disabled;
        [DataMember]
        public bool Disabled 
        { 
            get 
            { 
                return this.m_disabled; 
            } 
            set 
            { 
                // Setting the same value returns early and fires no debugger event. For that
                // reason the constructor's Disabled = false never notifies, because the field
                // already starts false.
                if (this.m_disabled == value)
                    return;

                this.m_disabled = value;
                
                // notify debugging to remove/add this breakpoint
                if (!IDE.Debugging)
                    return;
                
                // A null location means the breakpoint can't be mapped to a script, so there is
                // nothing to send to the debugger.
                var scriptLoc = BreakpointManager.BreakpointToScriptLocation(this);
                if (scriptLoc == null)
                    return;
                    
                    
                if (this.m_disabled)
                {
	                // remove it
	                if (DebuggerManager.OnBreakpointRemoved.HasListeners)
		                DebuggerManager.OnBreakpointRemoved.Throw(scriptLoc);
                }
                else
                {
	                // re-add it
	                if (DebuggerManager.OnBreakpointAdded.HasListeners)
		                DebuggerManager.OnBreakpointAdded.Throw(scriptLoc);
                }
            } 
        } 
        public bool ShouldSerializeDisabled()
        {
            return this.Disabled;
        }

        /// <summary>
        /// This is the gadget that this component is currently on (if any)
        /// </summary>
        public SolbeTec.GUI.GUIBase Gadget { get; set; }

        public SolbeTec.Resources.ResourceBase DocResource
        {
            // SubResource is used when set; otherwise the breakpoint belongs to Resource directly.
            get { return this.SubResource ?? this.Resource; }
        }

        /// <summary>
        /// Pre-incremented, so the first id is 1. BreakpointId is not a DataMember, and AssignId
        /// takes a fresh value from this same counter.
        /// </summary>
        private static int ms_breakpointId = 0;

        public int BreakpointId;

        public BreakpointDef(String _document, SolbeTec.Resources.ResourceBase _resource, SolbeTec.Resources.ResourceBase _subresource, int _lineNum)
        {
            this.LineNumber = _lineNum;
            this.Filename = _document;
            this.Resource = _resource;
            this.SubResource = _subresource;
            this.Disabled = false;
            this.BreakpointId = (++ms_breakpointId);
        }

        public void AssignId()
        {
            this.BreakpointId = (++ms_breakpointId);
        }

        public int CompareTo(BreakpointDef bp)
        {
            int v1 = this.Filename.CompareTo(bp.Filename);
            if (v1!=0) {
                return v1;
            } else {
                return this.LineNumber.CompareTo(bp.LineNumber);
            }
        }
    }

    [DataContract]
    class BreakpointList
    {
        [DataMember]
        public System.Collections.Generic.List<BreakpointDef> Breakpoints { get; set; }

        /// <summary>
        /// The parameterless constructor leaves Breakpoints null until it is set.
        /// </summary>
        public BreakpointList() { }

        public BreakpointList(System.Collections.Generic.List<BreakpointDef> _list)
        {
            this.Breakpoints = _list;
        }
    }

}
