/*
 * Connects object assets to the sequence editor: a GMObject gets an instance track and a keyframe
 * built around that object. The parameter table covers image index and speed, creation-time scale
 * and origin, and a multiply colour, with curve channels given for index, speed and colour. Track
 * and keyframe support share one resource array checked through the extension manager. The class
 * holds no state beyond the arrays it builds per instance, and the post-create and context-menu
 * hooks do nothing.
 */
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using System;
using SolbeTec.Core.Utils;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.Sequences.Extensions
{
    public class ExtObject : ISequenceExtension
    {
        /// <inheritdoc />
        public bool HasContextMenu { get; } = false;
        /// <inheritdoc />
        public SequenceCanvasGizmo[] Gizmos { get; } = null;

        /// <inheritdoc />
        public bool IntroducesNewTrack { get; } = true;
        /// <summary>
        /// Only the instance track type is introduced.
        /// </summary>
        private Type[] m_tracks = [ typeof(GMInstanceTrack) ];
        /// <inheritdoc />
        public Type[] IntroducedTracks { get { return m_tracks; } }
        /// <summary>
        /// Sole supported resource, shared by SupportedResources and both support checks.
        /// </summary>
        private Type[] m_types = [ typeof(GMObject) ];
        /// <inheritdoc />
        /// <summary>
        /// Parameters used for Object Instances
        /// </summary>
        public SequenceParameter[] Parameters
        {
            get { return m_parameters; }
        }
        /// <summary>
        /// Five entries. The colour entry has one packed key channel bounded 0 to 0xFFFFFFFF with a
        /// starting Colour of all ones, while its four curve channels split it into A, R, G and B,
        /// each bounded 0 to 255. The speed curve channel is bounded -3 to 3, while its key channel
        /// passes 0 and 0. Scale and origin use the Creation factory variants and define no curve
        /// channels.
        /// </summary>
        private SequenceParameter[] m_parameters = new SequenceParameter[]
        {
            SequenceParameter.Integer("image_index", eBuiltinTrack.ImageIndex,
                SequenceParameter.eValueLimit.LimitSpriteFrameCount,
                [
                    new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_Index", ChannelColours.Blue, 0, 0)
                ],
                [
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Index", ChannelColours.Blue, 0, 0, 0)
                ]
            ),
            
            SequenceParameter.LinearFloatScaled("image_speed", eBuiltinTrack.ImageSpeed, SequenceParameter.eValueLimit.LimitNone, 100,
                [
                    new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_Speed", ChannelColours.Blue, 0, 0)
                ],
                [ 
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Speed", ChannelColours.Blue, -3, 3, 0)
                ]
            ),
            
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
            // Returned without copying; it is the same array both type checks read.
            get { return m_types; }
        }

        #region Track Creation

        /// <inheritdoc />
        public bool SupportsTypeAsTrack(Type _type)
        {
            // Checks the type through the shared manager against GMObject only; the keyframe check
            // makes the same call.
            return SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        }
        
        /// <inheritdoc />
        public GMBaseTrack CreateTrack(Type _type) 
        {
            // The requested type is not used; each call returns a new instance track.
            return new GMInstanceTrack();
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
            // Same check as the track path, so track and keyframe support always agree.
            return SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        }
        
        /// <inheritdoc />
        public IKeyframeData CreateKeyframe(object _value)
        {
            GMObject asset;
            // The as-cast lets null and non-object values skip the branch without throwing.
            if ((asset = _value as GMObject) != null)
            {
                // The keyframe is constructed around the object asset itself.
                return new AssetInstanceKeyframe(asset);
            }
            
            return null;
        }
        
        /// <inheritdoc />
        public Type GetKeyframeType(object _value)
        {
            // Constant type, independent of _value, even for values CreateKeyframe rejects.
            return typeof(AssetInstanceKeyframe);
        }

        #endregion

        #region Modifiers

        /// <inheritdoc />
        public bool SupportsModifier(IModifier _tag)
        {
            Type tagType = _tag.GetType();
            // Exact type comparison: only these three modifier classes are accepted, and
            // subclasses are not. A null tag throws at GetType.
            return tagType == typeof(DisableModifier) || tagType == typeof(LinkModifier) || tagType == typeof(InvisibleModifier);
        }

        /// <inheritdoc />
        public void OnTrackContextMenu(GMBaseTrack track, ContextMenu _menu, GUI.IWindowInterface _interface)
        {
        }

        #endregion
    }
}
