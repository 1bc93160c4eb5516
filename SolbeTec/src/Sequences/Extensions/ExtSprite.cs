/*
 * Registers sprite support with the sequence editor. It tells the extension manager which resource
 * types it accepts, which track to create for each, which keyframe each dropped value becomes, and
 * which modifiers apply. A sprite frame gets a GMSpriteFramesTrack and a SpriteFrameKeyframe. Any
 * other type gets a GMGraphicTrack, and CreateKeyframe returns an AssetSpriteKeyframe for a sprite
 * and null for other values. The parameter table lists the built-in tracks a sprite track exposes,
 * with their key channels and curve channels.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.Sequences.Extensions
{
    public class ExtSprite : ISequenceExtension
    {
        /// <summary>
        /// Track types reported to the editor as introduced by this extension.
        /// </summary>
        private Type[] m_tracks = new Type[] { typeof(GMGraphicTrack), typeof(GMSpriteFramesTrack) };
        /// <summary>
        /// Accepted resource types; both the track and keyframe support checks test against this
        /// list.
        /// </summary>
        private Type[] m_types = new Type[] { typeof(GMSprite), typeof(GMSpriteFrame) };
        /// <summary>
        /// Each entry pairs a parameter name with its built-in track, a value limit, key channels
        /// and optional curve channels. Scale and origin have two key channels, X in blue and Y in
        /// red, and no curve channels. blend_multiply has one colour key channel but four curve
        /// channels for A, R, G and B.
        /// </summary>
        private SequenceParameter[] m_parameters = new SequenceParameter[] {
            SequenceParameter.Integer(
                "image_index",
                eBuiltinTrack.ImageIndex,
                SequenceParameter.eValueLimit.LimitSpriteFrameCount,
                new SequenceParameter.KeyChannel[] {
                    new SequenceParameter.KeyChannel(
                        0f, "Track_Param_Channel_Index", ChannelColours.Blue, 0f, 0f)
                },
                new SequenceParameter.AnimCurveChannel[] {
                    new SequenceParameter.AnimCurveChannel(
                        "Track_Param_Channel_Index", ChannelColours.Blue, 0f, 0f, 0f)
                }
            ),
            SequenceParameter.LinearFloatScaled(
                "image_speed",
                eBuiltinTrack.ImageSpeed,
                SequenceParameter.eValueLimit.LimitNone,
                100,
                new SequenceParameter.KeyChannel[] {
                    new SequenceParameter.KeyChannel(
                        1f, "Track_Param_Channel_Speed", ChannelColours.Blue, 0f, 0f)
                },
                new SequenceParameter.AnimCurveChannel[] {
                    new SequenceParameter.AnimCurveChannel(
                        "Track_Param_Channel_Speed", ChannelColours.Blue,
                        -3f, 3f, 0f)
                }
            ),
            SequenceParameter.CreationLinearFloatScaled(
                "scale",
                eBuiltinTrack.Scale,
                SequenceParameter.eValueLimit.LimitNone,
                100,
                new SequenceParameter.KeyChannel[] {
                    new SequenceParameter.KeyChannel(
                        1f, "Track_Param_Channel_X", ChannelColours.Blue, 0f, 0f),
                    new SequenceParameter.KeyChannel(
                        1f, "Track_Param_Channel_Y", ChannelColours.Red, 0f, 0f)
                },
                null
            ),
            SequenceParameter.CreationLinearFloat(
                "origin",
                eBuiltinTrack.Origin,
                SequenceParameter.eValueLimit.LimitItemSize,
                new SequenceParameter.KeyChannel[] {
                    new SequenceParameter.KeyChannel(
                        0f, "Track_Param_Channel_X", ChannelColours.Blue, 0f, 0f),
                    new SequenceParameter.KeyChannel(
                        0f, "Track_Param_Channel_Y", ChannelColours.Red, 0f, 0f)
                },
                null
            ),
            SequenceParameter.LinearColour(
                "blend_multiply",
                eBuiltinTrack.BlendMultiply,
                SequenceParameter.eValueLimit.LimitAll,
                new SequenceParameter.KeyChannel[] {
                    new SequenceParameter.KeyChannel(
                        new Colour(1f, 1f, 1f, 1f), "Track_Param_Channel_Colour", ChannelColours.Blue, 0f, uint.MaxValue)
                },
                new SequenceParameter.AnimCurveChannel[] {
                    new SequenceParameter.AnimCurveChannel(
                        "Track_Param_Channel_Colour_A",
                        Colour.White, 0f, 255f, 255f),
                    new SequenceParameter.AnimCurveChannel(
                        "Track_Param_Channel_Colour_R",
                        Colour.Red, 0f, 255f, 255f),
                    new SequenceParameter.AnimCurveChannel(
                        "Track_Param_Channel_Colour_G",
                        Colour.Green, 0f, 255f, 255f),
                    new SequenceParameter.AnimCurveChannel(
                        "Track_Param_Channel_Colour_B",
                        Colour.Blue, 0f, 255f, 255f),
                }
            )
        };

        public bool HasContextMenu => false;
        public SequenceCanvasGizmo[] Gizmos { get; }

        public bool IntroducesNewTrack => true;
        public Type[] IntroducedTracks => m_tracks;
        public SequenceParameter[] Parameters => m_parameters;
        public Type[] SupportedResources => m_types;

        /// <summary>
        /// Delegates to the manager's default check against m_types, the same check
        /// SupportsTypeAsKeyframe uses.
        /// </summary>
        public bool SupportsTypeAsTrack(Type _type)
        {
            return SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        }

        /// <summary>
        /// Only GMSpriteFrame maps to the frames track, and every other type, including ones not in
        /// m_types, falls through to a graphic track.
        /// </summary>
        public GMBaseTrack CreateTrack(Type _type)
        {
            if (_type == typeof(GMSpriteFrame))
            {
                return new GMSpriteFramesTrack();
            }
            return new GMGraphicTrack();
        }

        public void OnPostTrackCreate(GMBaseTrack track)
        {
        }

        public bool IntroducesNewKeyframe => true;

        public bool SupportsTypeAsKeyframe(Type _type)
        {
            return SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        }

        /// <summary>
        /// GMSpriteFrame is tested first, so a value matching both types is treated as a frame; a
        /// value of any other type returns null.
        /// </summary>
        public IKeyframeData CreateKeyframe(object _value)
        {
            if (_value is GMSpriteFrame)
            {
                return new SpriteFrameKeyframe(_value as GMSpriteFrame);
            }
            else if (_value is GMSprite)
            {
                return new AssetSpriteKeyframe(_value as GMSprite);
            }
            return null;
        }

        /// <summary>
        /// Unlike CreateKeyframe, any value that is not a frame, including null, maps to
        /// AssetSpriteKeyframe.
        /// </summary>
        public Type GetKeyframeType(object _value)
        {
            if (_value is GMSpriteFrame)
            {
                return typeof(SpriteFrameKeyframe);
            }
            return typeof(AssetSpriteKeyframe);
        }

        /// <summary>
        /// Compares exact runtime types, so a subclass of one of the three modifiers is not
        /// supported.
        /// </summary>
        public bool SupportsModifier(IModifier _tag)
        {
            Type type = _tag.GetType();
            return type == typeof(DisableModifier) ||
                type == typeof(LinkModifier) ||
                type == typeof(InvisibleModifier);
        }

        public void OnTrackContextMenu(GMBaseTrack track, ContextMenu _menu, IWindowInterface _interface)
        {
        }

    }
}
