/*
 * Each entry pairs a built-in gizmo id, cast to int, with a localisation key and an icon path.
 * Every other member of the extension interface returns false or null, or does nothing.
 */
using System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions
{
    /// <summary>
    /// Registers the canvas overlay toggles. This extension adds no tracks, keyframes, parameters
    /// or modifiers.
    /// </summary>
    public class ExtBuiltInGizmos : ISequenceExtension
    {
        /// <summary>
        /// A new array is built on every access. Several toggles share the ghosting icon.
        /// </summary>
        public SequenceCanvasGizmo[] Gizmos =>
        [
            new((int)eBuiltinCanvasGizmo.MissingResource, "SequenceGizmo_MissingResource", "Sequence/icon_gizmos.png"),
            new((int)eBuiltinCanvasGizmo.DeltaGhosting, "SequenceGizmo_Ghosting", "Sequence/gizmo_ghosting.png"),
            new((int)eBuiltinCanvasGizmo.Origin, "SequenceGizmo_Origin", "Sequence/gizmo_ghosting.png"),
            new((int)eBuiltinCanvasGizmo.ZeroZero, "SequenceGizmo_ZeroZero", "Sequence/gizmo_ghosting.png"),
            new((int)eBuiltinCanvasGizmo.AxisTransform, "SequenceGizmo_AxisTransform", "Sequence/gizmo_ghosting.png"),
            new((int)eBuiltinCanvasGizmo.ShowAxes, "SequenceGizmo_ShowAxes", "Sequence/gizmo_ghosting.png"),
            new((int)eBuiltinCanvasGizmo.TranslationPath, "SequenceGizmo_TranslationPath", "Sequence/gizmo_translation_path.png"),
        ];

        /// <summary>
        /// Never assigned, so it stays false, which matches the empty OnTrackContextMenu below.
        /// </summary>
        public bool HasContextMenu { get; }

        /// <summary>
        /// No new tracks are reported, and IntroducedTracks is null rather than an empty array.
        /// </summary>
        public bool IntroducesNewTrack => false;
        public Type[] IntroducedTracks => null;

        public SequenceParameter[] Parameters => null;

        public Type[] SupportedResources => null;

        /// <summary>
        /// Every type is declined as a track, and CreateTrack returns null for any type it is
        /// given.
        /// </summary>
        public bool SupportsTypeAsTrack(Type _type) => false;
        public GMBaseTrack CreateTrack(Type _type) => null;
        public void OnPostTrackCreate(GMBaseTrack track) { }

        /// <summary>
        /// Keyframes are likewise neither claimed nor created: every keyframe member returns false
        /// or null.
        /// </summary>
        public bool IntroducesNewKeyframe => false;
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
