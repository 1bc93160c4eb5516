/*
 * Describes the text track to the sequence editor. It introduces GMTextTrack, accepts GMFont as
 * the resource, track and keyframe type, and turns a GMFont into an AssetTextKeyframe. It also
 * publishes the animatable text parameters, from layout values such as scale, origin, frame size
 * and spacing to text effects grouped after a separator. The disable, link and invisible modifiers
 * may be attached, and the track adds nothing to its context menu.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.Sequences.Extensions.ResourceTracks
{
    /// <summary>
    /// Each entry in m_parameters pairs a parameter name with an eBuiltinTrack id, a value limit
    /// mode and key channels with default values. Colour entries also add four animation curve
    /// channels labelled A, R, G and B, and both frame size channels carry a minimum of 1.
    /// </summary>
    public class ExtText : ISequenceExtension
    {
        /// <summary>
        /// Never assigned, so it reads false.
        /// </summary>
        public bool HasContextMenu { get; }
        /// <summary>
        /// Never assigned, so it reads null.
        /// </summary>
        public SequenceCanvasGizmo[] Gizmos { get; }
        public bool IntroducesNewTrack => true;

        private Type[] m_tracks = new[] { typeof(GMTextTrack) };
        /// <summary>
        /// The same array instances are returned on each call, so a caller that writes into them
        /// changes what this extension reports.
        /// </summary>
        public Type[] IntroducedTracks => m_tracks;
        /// <summary>
        /// Scale channels default to 1 with no limit and origin to 0, limited by item size. Blend
        /// multiply, core and glow colours default to Colour(1, 1, 1, 1), outline and shadow
        /// colours to black. Character, line and paragraph spacing and the shadow offset start at 0
        /// unlimited. After the Category_SDFEffects separator, thickness is held to -32..32, and
        /// glow start, glow end, outline distance and shadow softness to 0..64.
        /// </summary>
        public SequenceParameter[] Parameters => m_parameters;

        private Type[] m_types = new[] { typeof(GMFont) };
        /// <summary>
        /// The same GMFont list drives the resource report and both support checks.
        /// </summary>
        public Type[] SupportedResources => m_types;
        
        /// <summary>
        /// Both checks delegate to the extension manager with the single GMFont type, so a type
        /// accepted as a track is accepted as a keyframe too.
        /// </summary>
        public bool SupportsTypeAsTrack(Type _type) => SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);

        /// <summary>
        /// _type is ignored; each call returns a fresh GMTextTrack.
        /// </summary>
        public GMBaseTrack CreateTrack(Type _type) => new GMTextTrack();
        /// <summary>
        /// Nothing to configure after creation.
        /// </summary>
        public void OnPostTrackCreate(GMBaseTrack track) {}
        public bool IntroducesNewKeyframe => true;

        public bool SupportsTypeAsKeyframe(Type _type) => SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);

        public IKeyframeData CreateKeyframe(object _value)
        {
            // The pattern match also rejects null, which falls through to the null result.
            if (_value is GMFont asset)
            {
                return new AssetTextKeyframe(asset);
            }
            // Non-font values yield null without any debug report.
            return null;
        }

        /// <summary>
        /// Fixed answer regardless of _value.
        /// </summary>
        public Type GetKeyframeType(object _value) => typeof(AssetTextKeyframe);

        public bool SupportsModifier(IModifier _tag)
        {
            Type type = _tag.GetType();
            // Exact type matches, so a subclass of these modifiers is refused.
            return type == typeof(DisableModifier) ||
                   type == typeof(LinkModifier) ||
                   type == typeof(InvisibleModifier);
        }
        
        /// <summary>
        /// Empty: the track contributes no menu entries.
        /// </summary>
        public void OnTrackContextMenu(GMBaseTrack track, ContextMenu _menu, IWindowInterface _interface) {}
        
        // --- Parameters ---
        private readonly SequenceParameter[] m_parameters = new[]
        {
            SequenceParameter.CreationLinearFloatScaled("scale", eBuiltinTrack.Scale, SequenceParameter.eValueLimit.LimitNone, 100,
                new[] {
                new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_X", ChannelColours.Blue),
                new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_Y", ChannelColours.Red) }),
            SequenceParameter.CreationLinearFloat("origin", eBuiltinTrack.Origin, SequenceParameter.eValueLimit.LimitItemSize,
                new[] {
                new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_X", ChannelColours.Blue),
                new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_Y", ChannelColours.Red) }),
            SequenceParameter.LinearColour("blend_multiply", eBuiltinTrack.BlendMultiply, SequenceParameter.eValueLimit.LimitAll,
                new[] { new SequenceParameter.KeyChannel(new Colour(1, 1, 1, 1), "Track_Param_Channel_Colour", ChannelColours.Blue) },
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_A", Colour.White),
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_R", Colour.Red),
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_G", Colour.Green),
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_B", Colour.Blue)),
            SequenceParameter.LinearFloat("frameSize", eBuiltinTrack.FrameSize, SequenceParameter.eValueLimit.LimitMin,
                new[] {
                new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_W", ChannelColours.Blue, _min: 1),
                new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_H", ChannelColours.Red, _min: 1) }),
            SequenceParameter.LinearFloat("characterSpacing", eBuiltinTrack.CharacterSpacing, SequenceParameter.eValueLimit.LimitNone,
                new[] { new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_Spacing", ChannelColours.Blue) }),
            SequenceParameter.LinearFloat("lineSpacing", eBuiltinTrack.LineSpacing,
                SequenceParameter.eValueLimit.LimitNone, new[] { new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_Spacing", ChannelColours.Blue) }),
            SequenceParameter.LinearFloat("paragraphSpacing", eBuiltinTrack.ParagraphSpacing,
                SequenceParameter.eValueLimit.LimitNone, new[] { new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_Spacing", ChannelColours.Blue) }),
            SequenceParameter.SPSeparator("Category_SDFEffects"),
            SequenceParameter.LinearFloat("texteffect_thickness", eBuiltinTrack.TextEffectThickness,
                SequenceParameter.eValueLimit.LimitMinMax, new[] { new SequenceParameter.KeyChannel(0f, "SequenceTrack_ParamReal", ChannelColours.Blue, _min: -32, _max: 32) }),
            SequenceParameter.LinearColour("texteffect_coreColour", eBuiltinTrack.TextEffectCoreColour, SequenceParameter.eValueLimit.LimitAll,
                new[] { new SequenceParameter.KeyChannel(new Colour(1, 1, 1, 1), "Track_Param_Channel_Colour", ChannelColours.Blue) },
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_A", Colour.White),
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_R", Colour.Red),
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_G", Colour.Green),
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_B", Colour.Blue)),
            SequenceParameter.LinearFloat("texteffect_glowEnd",
                eBuiltinTrack.TextEffectGlowEnd, SequenceParameter.eValueLimit.LimitMinMax,
                new[] { new SequenceParameter.KeyChannel(0f, "SequenceTrack_ParamReal", ChannelColours.Blue, _min: 0, _max: 64) }),
            SequenceParameter.LinearFloat("texteffect_glowStart",
                eBuiltinTrack.TextEffectGlowStart, SequenceParameter.eValueLimit.LimitMinMax,
                new[] { new SequenceParameter.KeyChannel(0f, "SequenceTrack_ParamReal", ChannelColours.Blue, _min: 0, _max: 64) }),
            SequenceParameter.LinearColour("texteffect_glowColour", eBuiltinTrack.TextEffectGlowColour, SequenceParameter.eValueLimit.LimitAll,
                new[] { new SequenceParameter.KeyChannel(new Colour(1, 1, 1, 1), "Track_Param_Channel_Colour", ChannelColours.Blue) },
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_A", Colour.White),
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_R", Colour.Red),
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_G", Colour.Green),
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_B", Colour.Blue)),
            SequenceParameter.LinearFloat("texteffect_outlineDist",
                eBuiltinTrack.TextEffectOutlineDist, SequenceParameter.eValueLimit.LimitMinMax,
                new[] { new SequenceParameter.KeyChannel(0f, "SequenceTrack_ParamReal", ChannelColours.Blue, _min: 0, _max: 64) }),
            SequenceParameter.LinearColour("texteffect_outlineColour", eBuiltinTrack.TextEffectOutlineColour, SequenceParameter.eValueLimit.LimitAll,
                new[] { new SequenceParameter.KeyChannel(Colour.Black, "Track_Param_Channel_Colour", ChannelColours.Blue) },
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_A", Colour.White),
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_R", Colour.Red),
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_G", Colour.Green),
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_B", Colour.Blue)
                ),
            SequenceParameter.LinearFloat("textEffect_shadowSoftness",
                eBuiltinTrack.TextEffectShadowSoftness, SequenceParameter.eValueLimit.LimitMinMax,
                new[] { new SequenceParameter.KeyChannel(0f, "SequenceTrack_ParamReal", ChannelColours.Blue, _min: 0, _max: 64) }),
            SequenceParameter.LinearFloat("textEffect_shadowOffset", eBuiltinTrack.TextEffectShadowOffset, SequenceParameter.eValueLimit.LimitNone,
                new[] {
                new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_X", ChannelColours.Blue),
                new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_Y", ChannelColours.Red) }),
            SequenceParameter.LinearColour("textEffect_shadowColour", eBuiltinTrack.TextEffectShadowColour, SequenceParameter.eValueLimit.LimitAll,
                new[] { new SequenceParameter.KeyChannel(Colour.Black, "Track_Param_Channel_Colour", ChannelColours.Blue) },
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_A", Colour.White),
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_R", Colour.Red),
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_G", Colour.Green),
                new SequenceParameter.AnimCurveChannel("Track_Param_Channel_Colour_B", Colour.Blue)
            )
        };
    }
}
