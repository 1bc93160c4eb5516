/*
 * Registers colour parameters: GMColourTrack tracks, ColourKeyframe keyframes built from a Colour
 * or a string, and the disable and link modifiers. It also adds a submenu to switch a track's
 * interpolation between linear and none. The two checkbox entries act as a pair: checking one
 * records an undoable change and unchecks the other.
 */
using System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
namespace SolbeTec.Sequences.Extensions
{
    public class ExtColor : ISequenceParameterExtension
    {
        /// <summary>
        /// Initialized to true, unlike in ExtBoolean, since OnTrackContextMenu here adds entries.
        /// </summary>
        public bool HasContextMenu { get; } = true;
        public SequenceCanvasGizmo[] Gizmos { get; }
        public bool IntroducesNewTrack => true;
        public Type[] IntroducedTracks => m_tracks;
        public SequenceParameter[] Parameters { get; }
        #region Parameter Tracks

        private Type[] m_tracks =
        [
            typeof(GMColourTrack)
        ];

        private Type[] m_types =
        [
            typeof(Colour)
        ];

        private ParameterTrackDescriptor[] m_paramdescriptors =
        [
            new ParameterTrackDescriptor("SequenceTrack_ParamColor", typeof(Colour))
        ];
        public ParameterTrackDescriptor[] ParameterTrackDescriptors => m_paramdescriptors;

        #endregion

        public Type[] SupportedResources => null;

        public bool SupportsTypeAsTrack(Type _type) => SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        public GMBaseTrack CreateTrack(Type _type) => new GMColourTrack();
        public void OnPostTrackCreate(GMBaseTrack track) { }

        public bool IntroducesNewKeyframe => true;
        public bool SupportsTypeAsKeyframe(Type _type) => SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        public IKeyframeData CreateKeyframe(object _value)
        {
            // A Colour keeps its Value; a string is parsed by Colour's string constructor. Any
            // other type breaks into the debugger and returns null.
            if (_value is Colour)
                return new ColourKeyframe(((Colour) _value).Value);
            else if (_value is string)
                return new ColourKeyframe(new Colour((string) _value).Value);

            YYDebug.BreakDebugger($"SeqColor_Extension got unknown value type: {_value.GetType()}");
            return null;
        }
        public Type GetKeyframeType(object _value) => typeof(ColourKeyframe);

        public bool SupportsModifier(IModifier _tag)
        {
            Type type = _tag.GetType();
            return type == typeof(DisableModifier) || type == typeof(LinkModifier);
        }

        public void OnTrackContextMenu(GMBaseTrack track, ContextMenu _menu, IWindowInterface _interface)
        {
            // The cast expects a colour track; any other track type throws InvalidCastException.
            GMColourTrack colourTrack = (GMColourTrack) track;
            ContextMenu menu = _menu.AddLocalisedSubMenu("ContextMenu_TrackInterpolation");

            // Declared before lerp so lerp's handler can capture it; it is assigned only
            // afterwards, hence the null check inside.
            MenuEntry off = null;
            MenuEntry lerp = menu.AddLocalisedCheckBoxEntry("ContextMenu_TrackInterpLerp", eInterpolationMode.Linear == colourTrack.interpolation, _value => {
                // Acts only when the entry is checked and the mode differs; unchecking leaves the
                // mode alone.
                if (_value && colourTrack.interpolation != eInterpolationMode.Linear)
                {
                    // The change is recorded against the track so it can be undone.
                    UndoManager.DoUndoableAction("Change real mode", track, () => colourTrack.interpolation = eInterpolationMode.Linear);

                    if (off != null)
                        off.Checked = false;
                }
            });

            off = menu.AddLocalisedCheckBoxEntry("ContextMenu_TrackInterpOff", eInterpolationMode.None == colourTrack.interpolation, _value => {
                if (_value && colourTrack.interpolation != eInterpolationMode.None)
                {
                    UndoManager.DoUndoableAction("Change real mode", track, () => colourTrack.interpolation = eInterpolationMode.None);

                    // lerp is always assigned by the time this handler runs, so no null check is
                    // needed.
                    lerp.Checked = false;
                }
            });
        }
    }
}
