/*
 * Describes the audio effect parameter track to the sequence editor. It introduces
 * GMAudioEffectTrack and accepts GMAudioEffect and AudioEffectParameter as track and keyframe
 * types. It wraps AudioEffectParameter values in AudioEffectKeyframe. Only the disable and link
 * modifiers may be attached, and its single parameter track descriptor ties the
 * SequenceTrack_ParamAudioEffect key to GMAudioEffect.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Resources.YYAL.Data;

namespace SolbeTec.Sequences.Extensions.ParameterTracks
{
    public class ExtAudioEffect : ISequenceParameterExtension
    {
        public bool HasContextMenu { get; } = true;

        /// <summary>
        /// Backed by the descriptor array declared at the end of the class; the same array instance
        /// is returned on each call.
        /// </summary>
        public ParameterTrackDescriptor[] ParameterTrackDescriptors => m_paramdescriptors;

        /// <summary>
        /// No initializer or constructor sets Gizmos or Parameters, so both read as null.
        /// </summary>
        public SequenceCanvasGizmo[] Gizmos { get; }
        public bool IntroducesNewTrack => true;

        private Type[] m_tracks = new[] { typeof(GMAudioEffectTrack) };
        public Type[] IntroducedTracks => m_tracks;

        public SequenceParameter[] Parameters { get; }

        private Type[] m_types = new[] { typeof(GMAudioEffect), typeof(AudioEffectParameter) };
        /// <summary>
        /// m_types feeds only the two support checks; this property reports null instead of those
        /// types.
        /// </summary>
        public Type[] SupportedResources => null;
        
        public bool SupportsTypeAsTrack(Type _type) => SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);

        /// <summary>
        /// _type is ignored; each call creates a new GMAudioEffectTrack.
        /// </summary>
        public GMBaseTrack CreateTrack(Type _type) => new GMAudioEffectTrack();
        public void OnPostTrackCreate(GMBaseTrack track) { }
        public bool IntroducesNewKeyframe => true;

        public bool SupportsTypeAsKeyframe(Type _type) => SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);

        public IKeyframeData CreateKeyframe(object _value)
        {
            if (_value is AudioEffectParameter effect)
            {
                return new AudioEffectKeyframe(effect);
            }
            // Any other value type breaks into the debugger and yields no keyframe.
            YYDebug.BreakDebugger("SeqAudioEffect_Extension got unknown value type: " + _value.GetType(), "CreateKeyframe", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Core\\IDE\\Sequences\\Extensions\\ParameterTracks\\ExtAudioEffect.cs", 109);
            return null;
        }

        /// <summary>
        /// Reports AudioEffectKeyframe whatever _value is, even for values CreateKeyframe rejects.
        /// </summary>
        public Type GetKeyframeType(object _value) => typeof(AudioEffectKeyframe);

        public bool SupportsModifier(IModifier _tag)
        {
            Type type = _tag.GetType();
            // Exact type comparison, so InvisibleModifier and any subclass are refused.
            return type == typeof(DisableModifier) || type == typeof(LinkModifier);
        }

        public void OnTrackContextMenu(GMBaseTrack track, ContextMenu _menu, IWindowInterface _interface)
        {
        }
        
        // --- Parameters ---
        private ParameterTrackDescriptor[] m_paramdescriptors = new[]
        {
            new ParameterTrackDescriptor("SequenceTrack_ParamAudioEffect", typeof(GMAudioEffect))
        };
    }
}
