/*
 * Registers the text track, which takes a GMFont as its resource. Font types pass both the track
 * check and the keyframe check through the shared m_types list, CreateTrack always builds a
 * GMTextTrack, and CreateKeyframe wraps a font in an AssetTextKeyframe. The static parameter table
 * lists the track's animatable properties, split by a separator into layout values and SDF effect
 * values. Disable, link and invisible modifiers are accepted, and there is no context menu
 * content, no gizmo list and no post-creation step.
 */
using System;
using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Workspace.Debugger;
using SolbeTec.Scripting;
using SolbeTec.Core.Utils;

namespace SolbeTec.Sequences.Extensions.ResourceTracks
{
    /// <summary>
    /// Implements ISequenceExtension directly and reports m_types through SupportedResources,
    /// whereas the audio effect extension returns null there.
    /// </summary>
    public class ExtText : ISequenceExtension
    {
        /// <summary>
        /// Returned by IntroducedTracks, so GMTextTrack is the only track type this extension adds.
        /// </summary>
        private Type[] m_tracks = { typeof(GMTextTrack) };
        /// <summary>
        /// Holds GMFont only and backs track support, keyframe support and SupportedResources, so
        /// editing it changes all three at once.
        /// </summary>
        private Type[] m_types = { typeof(GMFont) };

        /// <summary>
        /// Kept false to match the empty OnTrackContextMenu.
        /// </summary>
        public bool HasContextMenu { get; } = false;
        /// <summary>
        /// Has no initialiser and no setter, so it is always null.
        /// </summary>
        public SequenceCanvasGizmo[] Gizmos { get; }

        public bool IntroducesNewTrack => true;
        public Type[] IntroducedTracks => m_tracks;

        /// <summary>
        /// Each entry binds a name to an eBuiltinTrack id, a limit mode and per-channel defaults,
        /// in array order. Scale has X and Y channels that default to 1 and passes 100f to its
        /// scaled factory; origin defaults to 0,0 and is limited by item size. Colour entries
        /// default to opaque white, except outline and shadow, which default to black, and each
        /// lists A, R, G and B curve channels. Entries after the Category_SDFEffects separator set
        /// channel bounds: thickness runs from -32 to 32, while glow, outline distance and shadow
        /// softness run from 0 to 64.
        /// </summary>
        private readonly SequenceParameter[] m_parameters = new SequenceParameter[]
        {
            SequenceParameter.CreationLinearFloatScaled(
                "scale",
                eBuiltinTrack.TEXT_SCALE,
                SequenceParameter.eValueLimit.LimitNone,
                100f,
                new SequenceParameter.KeyChannel[]
                {
                    new SequenceParameter.KeyChannel(1.0f, "Track_Param_Channel_X", ChannelColours.Blue),
                    new SequenceParameter.KeyChannel(1.0f, "Track_Param_Channel_Y", ChannelColours.Red),
                }
            ),

            SequenceParameter.CreationLinearFloat(
                "origin",
                eBuiltinTrack.TEXT_ORIGIN,
                SequenceParameter.eValueLimit.LimitItemSize,
                new SequenceParameter.KeyChannel[]
                {
                    new SequenceParameter.KeyChannel(0.0f, "Track_Param_Channel_X", ChannelColours.Blue),
                    new SequenceParameter.KeyChannel(0.0f, "Track_Param_Channel_Y", ChannelColours.Red),
                }
            ),

            SequenceParameter.LinearColour(
                "blend_multiply",
                eBuiltinTrack.NINEMODE_COLOUR,
                SequenceParameter.eValueLimit.LimitAll,
                new SequenceParameter.KeyChannel[]
                {
                    new SequenceParameter.KeyChannel(new Colour(1, 1, 1, 1), "Track_Param_Channel_Colour", ChannelColours.Blue),
                },
                new SequenceParameter.AnimCurveChannel[]
                {
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_A", Colour.White),
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_R", Colour.Red),
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_G", Colour.Green),
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_B", Colour.Blue),
                }
            ),

            SequenceParameter.LinearFloat(
                "frameSize",
                eBuiltinTrack.TEXT_FRAMESIZE,
                SequenceParameter.eValueLimit.LimitMin,
                new SequenceParameter.KeyChannel[]
                {
                    new SequenceParameter.KeyChannel(1.0f, "Track_Param_Channel_W", ChannelColours.Blue, 1f, 0f),
                    new SequenceParameter.KeyChannel(1.0f, "Track_Param_Channel_H", ChannelColours.Red, 1f, 0f),
                }
            ),

            SequenceParameter.LinearFloat(
                "characterSpacing",
                eBuiltinTrack.TEXT_CHARACTERSPACING,
                SequenceParameter.eValueLimit.LimitNone,
                new SequenceParameter.KeyChannel[]
                {
                    new SequenceParameter.KeyChannel(0.0f, "Track_Param_Channel_Spacing", ChannelColours.Blue)
                }
            ),

            SequenceParameter.LinearFloat(
                "lineSpacing",
                eBuiltinTrack.TEXT_LINESPACING,
                SequenceParameter.eValueLimit.LimitNone,
                new SequenceParameter.KeyChannel[]
                {
                    new SequenceParameter.KeyChannel(0.0f, "Track_Param_Channel_Spacing", ChannelColours.Blue)
                }
            ),

            SequenceParameter.LinearFloat(
                "paragraphSpacing",
                eBuiltinTrack.TEXT_PARAGRAPHSPACING,
                SequenceParameter.eValueLimit.LimitNone,
                new SequenceParameter.KeyChannel[]
                {
                    new SequenceParameter.KeyChannel(0.0f, "Track_Param_Channel_Spacing", ChannelColours.Blue)
                }
            ),

            SequenceParameter.SPSeparator("Category_SDFEffects"),

            SequenceParameter.LinearFloat(
                "texteffect_thickness",
                eBuiltinTrack.TEXT_THICKNESS,
                SequenceParameter.eValueLimit.LimitMinMax,
                new SequenceParameter.KeyChannel[]
                {
                    new SequenceParameter.KeyChannel(0.0f, "SequenceTrack_ParamReal", ChannelColours.Blue, -32f, 32f)
                }
            ),

            SequenceParameter.LinearColour(
                "texteffect_coreColour",
                eBuiltinTrack.TEXT_COLOUR_CORE,
                SequenceParameter.eValueLimit.LimitAll,
                new SequenceParameter.KeyChannel[]
                {
                    new SequenceParameter.KeyChannel(new Colour(1, 1, 1, 1), "Track_Param_Channel_Colour", ChannelColours.Blue),
                },
                new SequenceParameter.AnimCurveChannel[]
                {
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_A", Colour.White),
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_R", Colour.Red),
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_G", Colour.Green),
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_B", Colour.Blue),
                }
            ),

            SequenceParameter.LinearFloat(
                "texteffect_glowEnd",
                eBuiltinTrack.TEXT_GLOW_END,
                SequenceParameter.eValueLimit.LimitMinMax,
                new SequenceParameter.KeyChannel[]
                {
                    new SequenceParameter.KeyChannel(0.0f, "SequenceTrack_ParamReal", ChannelColours.Blue, 0f, 64f)
                }
            ),

            SequenceParameter.LinearFloat(
                "texteffect_glowStart",
                eBuiltinTrack.TEXT_GLOW_START,
                SequenceParameter.eValueLimit.LimitMinMax,
                new SequenceParameter.KeyChannel[]
                {
                    new SequenceParameter.KeyChannel(0.0f, "SequenceTrack_ParamReal", ChannelColours.Blue, 0f, 64f)
                }
            ),

            SequenceParameter.LinearColour(
                "texteffect_glowColour",
                eBuiltinTrack.TEXT_COLOUR_GLOW,
                SequenceParameter.eValueLimit.LimitAll,
                new SequenceParameter.KeyChannel[]
                {
                    new SequenceParameter.KeyChannel(new Colour(1, 1, 1, 1), "Track_Param_Channel_Colour", ChannelColours.Blue)
                },
                new SequenceParameter.AnimCurveChannel[]
                {
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_A", Colour.White),
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_R", Colour.Red),
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_G", Colour.Green),
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_B", Colour.Blue),
                }
            ),

            SequenceParameter.LinearFloat(
                "texteffect_outlineDist",
                eBuiltinTrack.TEXT_OUTLINE_DIST,
                SequenceParameter.eValueLimit.LimitMinMax,
                new SequenceParameter.KeyChannel[]
                {
                    new SequenceParameter.KeyChannel(0.0f, "SequenceTrack_ParamReal", ChannelColours.Blue, 0f, 64f)
                }
            ),

            SequenceParameter.LinearColour(
                "texteffect_outlineColour",
                eBuiltinTrack.TEXT_COLOUR_OUTLINE,
                SequenceParameter.eValueLimit.LimitAll,
                new SequenceParameter.KeyChannel[]
                {
                    new SequenceParameter.KeyChannel(Colour.Black, "Track_Param_Channel_Colour", ChannelColours.Blue),
                },
                new SequenceParameter.AnimCurveChannel[]
                {
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_A", Colour.White),
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_R", Colour.Red),
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_G", Colour.Green),
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_B", Colour.Blue),
                }
            ),

            SequenceParameter.LinearFloat(
                "textEffect_shadowSoftness",
                eBuiltinTrack.TEXT_SHADOW_SOFTNESS,
                SequenceParameter.eValueLimit.LimitMinMax,
                new SequenceParameter.KeyChannel[]
                {
                    new SequenceParameter.KeyChannel(0.0f, "SequenceTrack_ParamReal", ChannelColours.Blue, 0f, 64f)
                }
            ),

            SequenceParameter.LinearFloat(
                "textEffect_shadowOffset",
                eBuiltinTrack.TEXT_SHADOW_OFFSET,
                SequenceParameter.eValueLimit.LimitNone,
                new SequenceParameter.KeyChannel[]
                {
                    new SequenceParameter.KeyChannel(0.0f, "Track_Param_Channel_X", ChannelColours.Blue),
                    new SequenceParameter.KeyChannel(0.0f, "Track_Param_Channel_Y", ChannelColours.Red),
                }
            ),

            SequenceParameter.LinearColour(
                "textEffect_shadowColour",
                eBuiltinTrack.TEXT_SHADOW_COLOUR,
                SequenceParameter.eValueLimit.LimitAll,
                new SequenceParameter.KeyChannel[]
                {
                    new SequenceParameter.KeyChannel(Colour.Black, "Track_Param_Channel_Colour", ChannelColours.Blue),
                },
                new SequenceParameter.AnimCurveChannel[]
                {
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_A", Colour.White),
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_R", Colour.Red),
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_G", Colour.Green),
                    new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_B", Colour.Blue),
                }
            ),
        };

        /// <summary>
        /// Returns the table itself rather than a copy, one array per extension instance. frameSize
        /// is the only LimitMin entry, with width and height defaulting to 1, and the three spacing
        /// entries default to 0 with no limit.
        /// </summary>
        public SequenceParameter[] Parameters => m_parameters;

        /// <summary>
        /// Non-null here, and the same array instance as m_types.
        /// </summary>
        public Type[] SupportedResources => m_types;

        /// <summary>
        /// Delegates to SequenceExtensionManager.DefaultTypeSupportCheck with the font list. The
        /// keyframe check below uses the same list, so any type accepted as a track is also
        /// accepted as a keyframe.
        /// </summary>
        public bool SupportsTypeAsTrack(Type _type)
        {
            return SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        }

        /// <summary>
        /// _type is not consulted, so whatever passed SupportsTypeAsTrack produces a fresh
        /// GMTextTrack.
        /// </summary>
        public GMBaseTrack CreateTrack(Type _type)
        {
            return new GMTextTrack();
        }

        /// <summary>
        /// No setup runs after creation.
        /// </summary>
        public void OnPostTrackCreate(GMBaseTrack track)
        {
            // Not interested
        }

        /// <summary>
        /// Pairs with GetKeyframeType, which names AssetTextKeyframe as the keyframe type this
        /// extension adds.
        /// </summary>
        public bool IntroducesNewKeyframe => true;

        /// <summary>
        /// Uses the same check and list as SupportsTypeAsTrack.
        /// </summary>
        public bool SupportsTypeAsKeyframe(Type _type)
        {
            return SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        }

        /// <summary>
        /// The as-cast makes null and non-font values return null quietly, without the debugger
        /// break the audio effect extension uses, so callers must handle a null keyframe.
        /// </summary>
        public IKeyframeData CreateKeyframe(object _value)
        {
            GMFont font = _value as GMFont;
            if (font != null)
            {
                return new AssetTextKeyframe(font);
            }

            return null;
        }

        /// <summary>
        /// Ignores _value and always names AssetTextKeyframe, even for values that CreateKeyframe
        /// turns into null.
        /// </summary>
        public Type GetKeyframeType(object _value)
        {
            return typeof(AssetTextKeyframe);
        }

        /// <summary>
        /// Uses exact type equality, so subclasses of these three modifiers are refused, and _tag
        /// must be non-null because GetType is called on it.
        /// </summary>
        public bool SupportsModifier(IModifier _tag)
        {
            Type t = _tag.GetType();
            return (t == typeof(DisableModifier) ||
                    t == typeof(LinkModifier) ||
                    t == typeof(InvisibleModifier));
        }

        /// <summary>
        /// Adds nothing to _menu, matching HasContextMenu being false.
        /// </summary>
        public void OnTrackContextMenu(GMBaseTrack track, ContextMenu _menu, IWindowInterface _interface)
        {

        }
    }
}
