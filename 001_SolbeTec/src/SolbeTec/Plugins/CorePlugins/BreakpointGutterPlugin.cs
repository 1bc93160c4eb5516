/*
 * Draws a breakpoint marker in the editor gutter beside each line of the current document that has
 * a breakpoint, using a separate texture for disabled breakpoints. It also defines the
 * data-contract breakpoint record and a list wrapper for it. GetWidth derives a square marker size
 * from the line height, and RenderLine reuses that size. Setup fetches the document's breakpoints
 * from BreakpointManager. RequiresRender combines a texture-load flag with the manager's
 * per-document change check. Toggling a breakpoint's Disabled state during debugging raises the
 * debugger's breakpoint removed or added event, so the running session follows the change.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using SolbeTec.Core.Utils;
using SolbeTec.GMDebug;
using SolbeTec.GUI;
using SolbeTec.Graphics;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Resources;
using SolbeTec.TextEditor;

namespace SolbeTec.Plugins.CorePlugins
{
    // Breakpoint gutter plugin
    [ModuleName("Breakpoints", "Handles breakpoints in the text editor")]
    internal class BreakpointGutterPlugin : GUIBase, IGutterPlugin
    {
        List<BreakpointDef> m_currentDocBreakpoints;

        public int Priority => 0;

        public eGutterPluginType PluginType => eGutterPluginType.Breakpoint;

        private static TextureRef breakpointTexture;
        private static TextureRef disabledTexture;
        /// <summary>
        /// Set when the breakpoint texture finishes loading and cleared at the start of every
        /// RenderLine call.
        /// </summary>
        private bool RenderRequired = false;
        private float m_aspectRatio = 1.0f;
        /// <summary>
        /// Side length of the marker in pixels. GetWidth sets it and RenderLine reads it, so
        /// GetWidth must run before any lines are drawn.
        /// </summary>
        private int m_size;

        public int GetWidth(FendaRen.DocumentView _document)
        {
            if (_document == null)
            {
                return 0;
            }
            FendaRen.Document doc = _document.GetDocument();
            
            float upScale = GUILayout.DPIPixelToScreenConversion;
            // The size is the line height minus 4 scaled pixels, capped at 16 scaled pixels. At
            // scale 1, a line height of 18 gives 14, and a line height of 24 gives 16.
            float w = Math.Min(doc.Settings.StyleConfig.LineHeight - 4.0f * upScale, 16.0f * upScale);
            m_size = (int)w;
            
            return (int)w;
        }

        public BreakpointGutterPlugin()
        {
            if (breakpointTexture == null)
            {
                breakpointTexture = TextureManager.Load(RalvoVel.Combine("${current_skin}", "Images/BreakPoint.png"));
                // An already loaded texture gives its ratio now; otherwise the OnLoad handler
                // below sets it later.
                if (breakpointTexture.IsLoaded)
                {
                    m_aspectRatio = breakpointTexture.height / breakpointTexture.width;
                }
                var imageRef = breakpointTexture.GetActualTexture().ImageRef;
                imageRef.OnLoad += (ImageRef _sender) =>
                {
                    m_aspectRatio = breakpointTexture.height / breakpointTexture.width;
                    RenderRequired = true;
                    // The handler removes itself so that it runs only once.
                    imageRef.OnLoad.RemoveThis();
                };
            }
            if (disabledTexture == null)
            {
                disabledTexture = TextureManager.Load(RalvoVel.Combine("${current_skin}", "Images/BreakPoint_disabled.png"));
            }
        }

        public void Setup(FendaRen.DocumentView _document, ResourceBase _res, float _left)
        {
            if (_res != null)
            {
                m_currentDocBreakpoints = BreakpointManager.GetBreakpointsForDocument(_res);
            }
            else
            {
                m_currentDocBreakpoints = null;
            }
        }

        public bool RequiresRender(FendaRen.DocumentView _document, ResourceBase _res)
        {
            return RenderRequired || BreakpointManager.BreakpointsChangedForDocument(_res);
        }

        public void RenderLine(FendaRen.DocumentView _document, int _lineNumber, rect _pluginArea, rect _fullLineArea, bool _readOnly, int _foldedLines)
        {
            // Only draw the plugin down the left hand edge of the viewing area
            RenderRequired = false;

            if (m_currentDocBreakpoints != null)
            {
                // Find returns the first matching breakpoint, so only one marker is drawn per
                // line.
                BreakpointDef bp = m_currentDocBreakpoints.Find((BreakpointDef x) => x.LineNumber == _lineNumber);
                if (bp != null)
                {
                    TextureRef tex = bp.Disabled ? disabledTexture : breakpointTexture;
                    // Centres the marker vertically: area y 100, height 20 and size 14 give ty
                    // 103.
                    var ty = _pluginArea.y + (_pluginArea.h - m_size) / 2f;
                    rect area = new rect(_pluginArea.x, ty, m_size, m_size, true);
                    Scene.DrawTexturedQuadRegion(tex, area, new rect(0.0f, 0.0f, tex.width, tex.height), null);
                }
            }
        }
    }

    [DataContract]
    internal class BreakpointDef
    {
        /// <summary>
        /// These fields carry no DataMember attribute, so they stay out of the data contract. The
        /// id comes from the static counter.
        /// </summary>
        public string Name;
        public int BreakpointId;

        [DataMember]
        public int LineNumber { get; set; }

        [DataMember]
        public string Filename { get; set; }

        [DataMember]
        public ResourceBase Resource { get; set; }

        [DataMember]
        public ResourceBase SubResource { get; set; }
        #region Serialization
        public bool ShouldSerializeSubResource()
        {
            return SubResource != null;
        }

        [DataMember]
        public int EventIndex { get; set; } = -1;

        public bool ShouldSerializeEventIndex()
        {
            return EventIndex >= 0;
        }


        [DataMember]
        public string Condition { get; set; }

        public bool ShouldSerializeCondition()
        {
            return Condition != null;
        }

        private bool m_disabled;
        [DataMember]
        public bool Disabled
        {
            // Property
            get { return m_disabled; }

            // Property setter
            set { 
                // Returning early on an unchanged value prevents duplicate debugger events.
                if(m_disabled == value)
                {
                    return;
                }
                m_disabled = value;
                // Events are raised only while debugging and only when the breakpoint maps to a
                // script location. Disabling raises the removed event, and enabling raises the
                // added event.
                if (IDE.Debugging)
                {
                    ScriptLocation loc = BreakpointManager.BreakpointToScriptLocation(this);
                    if (loc != null)
                    {
                        if (m_disabled)
                        {
                            if(DebuggerManager.OnBreakpointRemoved != null)
                            {
                                DebuggerManager.OnBreakpointRemoved.Throw(new object[] { loc });
                            }
                        }
                        else
                        {
                            if (DebuggerManager.OnBreakpointAdded != null)
                            {
                                DebuggerManager.OnBreakpointAdded.Throw(new object[] { loc });
                            }
                        }
                    }
                }
            }
    }

        public bool ShouldSerializeDisabled()
        {
            return Disabled;
        }

        public GUIBase Gadget { get; set; }

        /// <summary>
        /// The sub-resource takes precedence whenever it is set.
        /// </summary>
        public ResourceBase DocResource => SubResource ?? Resource;

        #endregion
        public BreakpointDef(string _document, ResourceBase _resource, ResourceBase _subresource, int _lineNum)
        {
            LineNumber = _lineNum;
            Filename = _document;
            Resource = _resource;
            SubResource = _subresource;
            // Since m_disabled already defaults to false, this hits the setter's early return and
            // raises no debugger events.
            Disabled = false;
            // The counter is pre-incremented, so the first breakpoint gets id 1.
            BreakpointId = ++ms_breakpointId;
        }

        public void AssignId()
        {
            BreakpointId = ++ms_breakpointId;
        }

        public int CompareTo(BreakpointDef bp)
        {
            // Sort the breakpoints into per-document alphabetical order, and then by ascending line number
            int cmp = Filename.CompareTo(bp.Filename);
            return (cmp != 0) ? (cmp) :  (LineNumber.CompareTo(bp.LineNumber));
        }

        /// <summary>
        /// Shared by every BreakpointDef and advanced by both the constructor and AssignId.
        /// </summary>
        static int ms_breakpointId = 0;
    };

    [DataContract]
    internal class BreakpointList
    {
        [DataMember]
        public List<BreakpointDef> Breakpoints { get; set; }

        /// <summary>
        /// Leaves Breakpoints null.
        /// </summary>
        public BreakpointList()
        {
        }

        public BreakpointList(List<BreakpointDef> _list)
        {
            Breakpoints = _list;
        }
    };
}
