/*
 * Registers sprite support with the sequence editor. It declares two track types, the sprite and
 * sprite-frame types it accepts for tracks and keyframes, and the animatable parameters for those
 * tracks. The track and keyframe factories choose by value type: sprite frames go to frame tracks
 * and SpriteFrameKeyframe, and sprites go to graphic tracks and AssetSpriteKeyframe. The type
 * support checks and SupportedResources all share the one m_types array.
 */
using System;
using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Dialogs;
using SolbeTec.GUI.Events;
using SolbeTec.Core.Utils;
using SolbeTec.Core.UndoRedo;
using SolbeTec.GUI.Input;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Sequences.Extensions
{
    /// <summary>
    /// An <see cref="ISequenceExtension"/> that defines support for <see cref="GMSprite"/>.
    /// </summary>
    public class ExtSprite : ISequenceExtension
    {
        /// <summary>
        /// Exposed through IntroducedTracks; these are the same two types CreateTrack can return.
        /// </summary>
        private Type[] m_tracks = new Type[]
        {
            typeof(GMGraphicTrack),
            typeof(GMSpriteFramesTrack)
        };
        /// <summary>
        /// Shared by SupportsTypeAsTrack, SupportsTypeAsKeyframe and SupportedResources, so adding
        /// a type here widens all three.
        /// </summary>
        private Type[] m_types = new Type[]
        {
            typeof(GMSprite),
            typeof(GMSpriteFrame)
        };
        /// <summary>
        /// Five parameters: image index limited by the sprite's frame count, image speed, X and Y
        /// scale, X and Y origin limited by the item size, and a multiply blend colour. Scale and
        /// origin pass null for their animation curve channels, and the blend colour's single key
        /// channel defaults to opaque white.
        /// </summary>
        private SequenceParameter[] m_parameters =
        {
            SequenceParameter.Integer("image_index", eBuiltinTrack.ImageIndex, SequenceParameter.eValueLimit.LimitSpriteFrameCount,
            new SequenceParameter.KeyChannel[]
            {
                new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_Index", ChannelColours.Blue),
            },
            new SequenceParameter.AnimCurveChannel[]
            {
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Index", ChannelColours.Blue, 0f, 0f, 0f)
            }),
            SequenceParameter.LinearFloatScaled("image_speed", eBuiltinTrack.ImageSpeed, SequenceParameter.eValueLimit.LimitNone, 100.0f,
            new SequenceParameter.KeyChannel[]
            {
                new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_Speed", ChannelColours.Blue),
            },
            new SequenceParameter.AnimCurveChannel[]
            {
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Speed", ChannelColours.Blue, -3f, 3f, 0f)
            }),
            SequenceParameter.CreationLinearFloatScaled("scale", eBuiltinTrack.ImageScale, SequenceParameter.eValueLimit.LimitNone, 100.0f,
            new SequenceParameter.KeyChannel[]
            {
                new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_X", ChannelColours.Blue),
                new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_Y", ChannelColours.Red),
            },
            null),
            SequenceParameter.CreationLinearFloat("origin", eBuiltinTrack.ImageOrigin, SequenceParameter.eValueLimit.LimitItemSize,
            new SequenceParameter.KeyChannel[]
            {
                new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_X", ChannelColours.Blue),
                new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_Y", ChannelColours.Red)
            },
            null),
            SequenceParameter.LinearColour("blend_multiply", eBuiltinTrack.ImageBlend, SequenceParameter.eValueLimit.LimitAll,
            new SequenceParameter.KeyChannel[]
            {
                new SequenceParameter.KeyChannel(new Colour(1f, 1f, 1f, 1f), "Track_Param_Channel_Colour", ChannelColours.Blue, 0f, uint.MaxValue),
            },
            new SequenceParameter.AnimCurveChannel[]
            {
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_A", Colour.White, 0, 255, 255),
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_R", Colour.Red,   0, 255, 255),
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_G", Colour.Green, 0, 255, 255),
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_B", Colour.Blue,  0, 255, 255)
            })
        };



        #region ISequenceExtension Impl

        /// <summary>
        /// These properties are get-only and never assigned, so HasContextMenu reads false and
        /// Gizmos reads null.
        /// </summary>
        public bool HasContextMenu { get; }

        public SequenceCanvasGizmo[] Gizmos { get; }

        /// <summary>
        /// Fixed at true, alongside the two types listed in IntroducedTracks.
        /// </summary>
        public bool IntroducesNewTrack { get => true; }

        public Type[] IntroducedTracks { get => m_tracks; }

        public bool SupportsTypeAsTrack(Type _type)
        {
            return SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        }

        public SequenceParameter[] Parameters { get => m_parameters; }

        public GMBaseTrack CreateTrack(Type _type)
        {
            // Only the exact GMSpriteFrame type gets a frames track; GMSprite and any other type
            // fall through to a graphic track.
            if (_type == typeof(GMSpriteFrame))
            {
                return new GMSpriteFramesTrack();
            }
            return new GMGraphicTrack();
        }

        public void OnPostTrackCreate(GMBaseTrack track)
        {
            
        }

        public Type[] SupportedResources { get => m_types; }

        /// <summary>
        /// Fixed at true; the keyframes themselves come from CreateKeyframe.
        /// </summary>
        public bool IntroducesNewKeyframe { get => true; }

        public bool SupportsTypeAsKeyframe(Type _type)
        {
            return SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        }

        public IKeyframeData CreateKeyframe(object _value)
        {
            // Sprite frames are tested first; a value that is neither type yields null.
            if (_value is GMSpriteFrame)
            {
                return new SpriteFrameKeyframe(_value as GMSpriteFrame);
            }
            if (_value is GMSprite)
            {
                return new AssetSpriteKeyframe(_value as GMSprite);
            }
            return null;
        }

        public Type GetKeyframeType(object _value)
        {
            if (_value is GMSpriteFrame)
            {
                return typeof(SpriteFrameKeyframe);
            }
            // Unlike CreateKeyframe, any value that is not a sprite frame, including null, maps to
            // AssetSpriteKeyframe.
            return typeof(AssetSpriteKeyframe);
        }

        public bool SupportsModifier(IModifier _tag)
        {
            // Compares exact runtime types, so a subclass of one of the three modifiers is not
            // accepted. A null tag throws here.
            Type type = _tag.GetType();
            return (type == typeof(DisableModifier) || type == typeof(LinkModifier) || type == typeof(InvisibleModifier));
        }

        public void OnTrackContextMenu(GMBaseTrack track, ContextMenu _menu, IWindowInterface _interface)
        {

        }
        #endregion
    }
}
