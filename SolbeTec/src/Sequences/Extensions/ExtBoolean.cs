/*
 * Registers boolean parameters with the sequence system: it declares the bool track type, creates
 * GMBoolTrack tracks and BoolKeyframe keyframes, and allows only the disable and link modifiers.
 * It adds no context menu entries.
 */
using System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;

namespace SolbeTec.Sequences.Extensions
{
    public class ExtBoolean : ISequenceParameterExtension
    {
        /// <summary>
        /// Has no initializer, so it stays false; Gizmos and Parameters likewise stay null.
        /// </summary>
        public bool HasContextMenu { get; }
        public SequenceCanvasGizmo[] Gizmos { get; }
        public bool IntroducesNewTrack => true;
        public Type[] IntroducedTracks => m_tracks;
        public SequenceParameter[] Parameters { get; }
        #region Parameter Tracks

        private Type[] m_tracks =
        [
            typeof(GMBoolTrack)
        ];

        private Type[] m_types =
        [
            typeof(bool)
        ];

        /// <summary>
        /// Pairs the named parameter track with the bool type.
        /// </summary>
        private ParameterTrackDescriptor[] m_paramdescriptors =
        [
            new ParameterTrackDescriptor("SequenceTrack_ParamBool", typeof(bool))
        ];
        public ParameterTrackDescriptor[] ParameterTrackDescriptors => m_paramdescriptors;

        #endregion

        /// <summary>
        /// Null: this extension lists no resource types.
        /// </summary>
        public Type[] SupportedResources => null;

        public bool SupportsTypeAsTrack(Type _type) => SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        /// <summary>
        /// _type is ignored; a bool track is created for any type passed in.
        /// </summary>
        public GMBaseTrack CreateTrack(Type _type) => new GMBoolTrack();
        public void OnPostTrackCreate(GMBaseTrack track) { }

        public bool IntroducesNewKeyframe => true;
        public bool SupportsTypeAsKeyframe(Type _type) => SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        /// <summary>
        /// Takes a bool as is, or any value whose ToString parses as a bool, such as "True" or
        /// "false". Anything else breaks into the debugger and returns null.
        /// </summary>
        public IKeyframeData CreateKeyframe(object _value)
        {
            if (_value is bool)
                return new BoolKeyframe((bool) _value);
            else if (bool.TryParse(_value.ToString(), out bool res))
                return new BoolKeyframe(res);

            YYDebug.BreakDebugger($"ExtBoolean got unknown value type: {_value.GetType()}");
            return null;
        }
        /// <summary>
        /// Always BoolKeyframe, whatever the value.
        /// </summary>
        public Type GetKeyframeType(object _value) => typeof(BoolKeyframe);

        public bool SupportsModifier(IModifier _tag)
        {
            Type type = _tag.GetType();
            // Exact type match, so subclasses of these two modifiers are rejected.
            return type == typeof(DisableModifier) || type == typeof(LinkModifier);
        }

        public void OnTrackContextMenu(GMBaseTrack track, ContextMenu _menu, IWindowInterface _interface)
        {
        }
    }
}
