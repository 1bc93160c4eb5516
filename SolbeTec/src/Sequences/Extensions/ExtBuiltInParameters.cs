/*
 * Exposes a single parameter array built when the instance is created. Position gets two channels,
 * X and Y, both starting at 0 and limited to the canvas size. Rotation gets one angle channel
 * starting at 0 with no canvas limit.
 */
using System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.Sequences.Extensions
{
    /// <summary>
    /// Supplies the built-in position and rotation parameters and nothing else.
    /// </summary>
    public class ExtBuiltInParameters : ISequenceExtension
    {
        /// <summary>
        /// These get-only properties are never assigned, so they keep their defaults: false for the
        /// flags and null for the arrays.
        /// </summary>
        public bool HasContextMenu { get; }
        public SequenceCanvasGizmo[] Gizmos { get; }
        public bool IntroducesNewTrack { get; }
        public Type[] IntroducedTracks { get; }

        /// <summary>
        /// Only the angle channel is given the extra -360 and 360 arguments. The position channels
        /// omit them.
        /// </summary>
        private SequenceParameter[] m_parameters =
        [
            SequenceParameter.DefaultLinearFloat("position", eBuiltinTrack.Position, SequenceParameter.eValueLimit.LimitCanvasSize,
            [
                new SequenceParameter.KeyChannel(0.0f, "Track_Param_Channel_X", ChannelColours.Blue),
                new SequenceParameter.KeyChannel(0.0f, "Track_Param_Channel_Y", ChannelColours.Red)
            ]),
            SequenceParameter.DefaultLinearFloat("rotation", eBuiltinTrack.ImageAngle, SequenceParameter.eValueLimit.LimitNone,
            [
                new SequenceParameter.KeyChannel(0.0f, "Track_Param_Channel_Angle", ChannelColours.Blue, -360, 360)
            ])
        ];
        /// <summary>
        /// Returns the same array instance on every call, so a change to an element is seen by
        /// every later caller.
        /// </summary>
        public SequenceParameter[] Parameters => m_parameters;

        public Type[] SupportedResources => null;

        public bool SupportsTypeAsTrack(Type _type) => false;
        public GMBaseTrack CreateTrack(Type _type) => null;
        public void OnPostTrackCreate(GMBaseTrack track) { }

        /// <summary>
        /// Never assigned, so it is false, matching the keyframe methods below that return false or
        /// null.
        /// </summary>
        public bool IntroducesNewKeyframe { get; }
        public bool SupportsTypeAsKeyframe(Type _type) => false;
        public IKeyframeData CreateKeyframe(object _value) => null;
        public Type GetKeyframeType(object _value) => null;

        /// <summary>
        /// Any modifier is declined, whatever its type.
        /// </summary>
        public bool SupportsModifier(IModifier _tag) => false;

        public void OnTrackContextMenu(GMBaseTrack track, ContextMenu _menu, IWindowInterface _interface)
        {
        }
    }
}
