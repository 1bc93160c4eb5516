/*
 * Lets sequence assets appear as tracks in the sequence editor: a GMSequence gets a sequence track
 * and a keyframe built around that asset. Its parameter table holds only creation-time scale and
 * origin, each with X and Y key channels and no curve channels. The resource array drives
 * SupportedResources and both support checks through the extension manager. The post-create and
 * context-menu hooks do nothing.
 */
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using System;
using SolbeTec.Core.Utils;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.Sequences.Extensions
{
    public class ExtSequence : ISequenceExtension
    {
        /// <inheritdoc />
        public bool HasContextMenu { get; } = false;
        /// <inheritdoc />
        public SequenceCanvasGizmo[] Gizmos { get; } = null;

        /// <inheritdoc />
        public bool IntroducesNewTrack { get; } = true;
        /// <summary>
        /// Only the sequence track type is introduced.
        /// </summary>
        private Type[] m_tracks = [ typeof(GMSequenceTrack) ];
        /// <inheritdoc />
        public Type[] IntroducedTracks { get { return m_tracks; } }
        /// <summary>
        /// Sole supported resource, read by SupportedResources and both support checks.
        /// </summary>
        private Type[] m_types = [ typeof(GMSequence) ];
        /// <inheritdoc />
        /// <summary>
        /// Parameters used for Sequences
        /// </summary>
        public SequenceParameter[] Parameters
        {
            get { return m_parameters; }
        }
        /// <summary>
        /// Two entries with the same arguments as scale and origin in the object and particle
        /// extensions: scale channels start at 1 per axis with 100 passed after the limit, origin
        /// channels start at 0.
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
            )
        };

        /// <inheritdoc />
        public Type[] SupportedResources
        {
            // Returned without copying; it is the array the support checks read.
            get { return m_types; }
        }

        #region Track Creation

        /// <inheritdoc />
        public bool SupportsTypeAsTrack(Type _type)
        {
            // Delegates to the shared manager check against GMSequence; the keyframe check repeats
            // it.
            return SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        }
        
        /// <inheritdoc />
        public GMBaseTrack CreateTrack(Type _type) 
        {
            // The type argument is not used; each call creates a new sequence track.
            return new GMSequenceTrack();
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
            GMSequence asset;
            // The as-cast lets null and non-sequence values skip the branch without throwing.
            if ((asset = _value as GMSequence) != null)
            {
                // The keyframe is constructed around the sequence asset.
                return new AssetSequenceKeyframe(asset);
            }
            
            // Reached for null and every value that is not a sequence.
            return null;
        }
        
        /// <inheritdoc />
        public Type GetKeyframeType(object _value)
        {
            // Constant type, even for values CreateKeyframe rejects.
            return typeof(AssetSequenceKeyframe);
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
