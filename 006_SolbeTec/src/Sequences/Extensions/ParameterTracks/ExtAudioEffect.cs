/*
 * Registers the audio effect parameter track. It introduces GMAudioEffectTrack, turns
 * AudioEffectParameter values into AudioEffectKeyframe values, and allows only the disable and
 * link modifiers. It adds no canvas gizmos or sequence parameters, and its single parameter-track
 * descriptor pairs a label key with GMAudioEffect.
 */
using System;
using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using SolbeTec.Resources.YYAL.Data;
using SolbeTec.GUI.Workspace.Debugger;

namespace SolbeTec.Sequences.Extensions.ParameterTracks
{
    public class ExtAudioEffect : ISequenceParameterExtension
    {
        private Type[] m_tracks = { typeof(GMAudioEffectTrack) };
        /// <summary>
        /// Used by both SupportsTypeAsTrack and SupportsTypeAsKeyframe, so the two checks accept
        /// the same two types.
        /// </summary>
        private Type[] m_types = { typeof(GMAudioEffect), typeof(AudioEffectParameter) };
        private ParameterTrackDescriptor[] m_paramdescriptors
            = { new ParameterTrackDescriptor("SequenceTrack_ParamAudioEffect", typeof(GMAudioEffect)) };

        public bool HasContextMenu { get; } = true;
        public ParameterTrackDescriptor[] ParameterTrackDescriptors => m_paramdescriptors;
        /// <summary>
        /// Never assigned, so this and Parameters both stay null.
        /// </summary>
        public SequenceCanvasGizmo[] Gizmos { get; } // no gizmos

        public bool IntroducesNewTrack => true;
        public Type[] IntroducedTracks => m_tracks;
        public SequenceParameter[] Parameters { get; } // no params
        public Type[] SupportedResources => null;

        public bool SupportsTypeAsTrack(Type _type)
        {
            return SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        }

        /// <summary>
        /// _type is ignored, so every accepted type produces a new GMAudioEffectTrack.
        /// </summary>
        public GMBaseTrack CreateTrack(Type _type)
        {
            return new GMAudioEffectTrack();
        }

        public void OnPostTrackCreate(GMBaseTrack track)
        {
            // It's a parameter track, the app does all that for us
        }

        public bool IntroducesNewKeyframe => true;

        public bool SupportsTypeAsKeyframe(Type _type)
        {
            return SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        }

        /// <summary>
        /// Only an AudioEffectParameter becomes a keyframe; any other value breaks into the
        /// debugger with its type name and then returns null.
        /// </summary>
        public IKeyframeData CreateKeyframe(object _value)
        {
            if (_value is AudioEffectParameter effect)
            {
                return new AudioEffectKeyframe(effect);
            }
            else
            {
                YYDebug.BreakDebugger("SeqAudioEffect_Extension got unknown value type: " + _value.GetType());
                return null;
            }
        }

        public Type GetKeyframeType(object _value)
        {
            return typeof(AudioEffectKeyframe);
        }

        /// <summary>
        /// Uses exact type comparison, so InvisibleModifier and any subclass of the two listed
        /// modifiers are refused.
        /// </summary>
        public bool SupportsModifier(IModifier _tag)
        {
            Type t = _tag.GetType();
            return (t == typeof(DisableModifier) ||
                    t == typeof(LinkModifier));
        }

        public void OnTrackContextMenu(GMBaseTrack track, ContextMenu _menu, IWindowInterface _interface)
        {
            // Not sure what we'd put in here
        }
    }
}
