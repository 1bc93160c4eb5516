/*
 * Maps particle system assets to particle tracks and keyframes in the sequence editor. Its
 * parameters are limited to creation-time scale and origin plus a multiply colour whose packed key
 * channel is paired with four curve channels bounded 0 to 255. The same resource array feeds
 * SupportedResources and both support checks through the extension manager. The post-create and
 * context-menu hooks are empty.
 */
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using System;
using SolbeTec.Core.Utils;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.Sequences.Extensions
{
    public class ExtParticleSystem : ISequenceExtension
    {
        /// <inheritdoc />
        public bool HasContextMenu { get; } = false;
        /// <inheritdoc />
        public SequenceCanvasGizmo[] Gizmos { get; } = null;

        /// <inheritdoc />
        public bool IntroducesNewTrack { get; } = true;
        /// <summary>
        /// Only the particle track type is introduced.
        /// </summary>
        private Type[] m_tracks = [ typeof(GMParticleTrack) ];
        /// <inheritdoc />
        public Type[] IntroducedTracks { get { return m_tracks; } }
        /// <summary>
        /// Sole supported resource, read by SupportedResources and both support checks.
        /// </summary>
        private Type[] m_types = [ typeof(GMParticleSystem) ];
        /// <inheritdoc />
        /// <summary>
        /// Parameters used for Particle Systems
        /// </summary>
        public SequenceParameter[] Parameters
        {
            get { return m_parameters; }
        }
        /// <summary>
        /// Three entries with the same scale, origin and blend_multiply arguments as the object
        /// extension, but without image index or speed.
        /// </summary>
        private SequenceParameter[] m_parameters = new SequenceParameter[]
        {            
            SequenceParameter.CreationLinearFloatScaled("scale", eBuiltinTrack.Scale, SequenceParameter.eValueLimit.LimitNone, 100,
                [
                    new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_X", ChannelColours.Blue, 0, 0),
                    new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_Y", ChannelColours.Red, 0, 0),
                ]
            ),
            
            SequenceParameter.CreationLinearFloat("origin", eBuiltinTrack.Origin, SequenceParameter.eValueLimit.LimitItemSize,
                [
                    new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_X", ChannelColours.Blue, 0, 0),
                    new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_Y", ChannelColours.Red, 0, 0),
                ]
            ),
            
            SequenceParameter.LinearColour("blend_multiply", eBuiltinTrack.BlendMultiply, SequenceParameter.eValueLimit.LimitAll,
                [
                    new SequenceParameter.KeyChannel(new Colour(1f, 1f, 1f, 1f), "Track_Param_Channel_Colour", ChannelColours.Blue, 0, 0xFFFFFFFF)
                ],
                [
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_A", Colour.White, 0, 255, 255),
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_R", Colour.Red, 0, 255, 255),
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_G", Colour.Green, 0, 255, 255),
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_B", Colour.Blue, 0, 255, 255),
                ]
            )
        };
        /// <inheritdoc />
        public Type[] SupportedResources
        {
            // Returned by reference; it is the array the support checks use.
            get { return m_types; }
        }

        #region Track Creation

        /// <inheritdoc />
        public bool SupportsTypeAsTrack(Type _type)
        {
            // Delegates to the shared manager check against GMParticleSystem; the keyframe check
            // is identical.
            return SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        }
        
        /// <inheritdoc />
        public GMBaseTrack CreateTrack(Type _type) 
        {
            // The type argument is not used; each call yields a new particle track.
            return new GMParticleTrack();
        }

        /// <inheritdoc />
        public void OnPostTrackCreate(GMBaseTrack track)
        {
        }

        #endregion

        #region Keyframe Creation

        /// <inheritdoc />
        public bool IntroducesNewKeyframe { get; } = true;

        /// <inheritdoc />
        public bool SupportsTypeAsKeyframe(Type _type)
        {
            return SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        }
        
        /// <inheritdoc />
        public IKeyframeData CreateKeyframe(object _value)
        {
            // The is-check sends null and every other type to the null return.
            if (_value is GMParticleSystem)
            {
                // The value is cast to ResourceBase and then to GMParticleSystem before being
                // passed to the keyframe constructor.
                return new AssetParticleSystemKeyframe((GMParticleSystem)(ResourceBase)_value);
            }
            return null;
        }
        
        /// <inheritdoc />
        public Type GetKeyframeType(object _value)
        {
            // Constant, so it does not depend on whether _value would produce a keyframe.
            return typeof(AssetParticleSystemKeyframe);
        }

        #endregion

        #region Modifiers

        /// <inheritdoc />
        public bool SupportsModifier(IModifier _tag)
        {
            Type tagType = _tag.GetType();
            // Exact type comparison against three modifier classes; subclasses return false, and a
            // null tag throws at GetType.
            return tagType == typeof(DisableModifier) || tagType == typeof(LinkModifier) || tagType == typeof(InvisibleModifier);
        }

        /// <inheritdoc />
        public void OnTrackContextMenu(GMBaseTrack track, ContextMenu _menu, GUI.IWindowInterface _interface)
        {
        }

        #endregion
    }
}
