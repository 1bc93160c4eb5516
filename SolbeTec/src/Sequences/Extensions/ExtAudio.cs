/*
 * Registers sound and audio-emitter assets with the sequence editor: both resource types map to
 * one audio track type, but only a sound value becomes a keyframe. The parameter table holds gain,
 * pitch and falloff channels plus twelve audio effect entries, each channel with its own values,
 * label, colour and bounds. Track and keyframe support both run the same resource array through
 * the shared extension manager, so a type accepted for a track is also accepted for a keyframe.
 * The arrays are built once per instance and returned without copying, and no method changes
 * instance state.
 */
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using System;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.Sequences.Extensions
{
    /// <summary>
    /// Follows the same interface shape as the other extensions in this folder, differing in its
    /// track type, keyframe type, parameter table and gizmo.
    /// </summary>
    public class ExtAudio : ISequenceExtension
    {
        /// <summary>
        /// No context menu is offered, and OnTrackContextMenu below is empty to match.
        /// </summary>
        public bool HasContextMenu { get; } = false;

        /// <summary>
        /// Expression-bodied, so each read builds a new one-element array and a new gizmo object;
        /// code that caches or compares the result by reference gets a different instance every
        /// time.
        /// </summary>
        public SequenceCanvasGizmo[] Gizmos =>
        [
            new SequenceCanvasGizmo(3, "SequenceGizmo_Sound", "Sequence/icon_gizmos.png", true)
        ];

        public bool IntroducesNewTrack { get; } = true;
        /// <summary>
        /// The single track type this extension adds, handed out by reference through
        /// IntroducedTracks.
        /// </summary>
        private Type[] m_tracks = [ typeof(GMAudioTrack) ];
        public Type[] IntroducedTracks { get { return m_tracks; } }
        /// <summary>
        /// Shared by SupportedResources and both support checks, so adding a type here widens track
        /// and keyframe support together; CreateKeyframe still only turns a GMSound into a
        /// keyframe.
        /// </summary>
        private Type[] m_types = [ typeof(GMSound), typeof(GMAudioEmitter) ];
        /// <summary>
        /// Returns the field array itself, so a change a caller makes to an element stays on this
        /// instance.
        /// </summary>
        public SequenceParameter[] Parameters
        {
            get { return m_parameters; }
        }
        /// <summary>
        /// Fifteen entries: gain and pitch as scaled single-channel floats with 100 passed after
        /// the limit, falloff with three channels, then twelve AudioEffect entries. Every effect
        /// lists a bypass channel first, with 0f as its first argument and bounds 0 to 1. Only the
        /// bus entry passes false as its last argument; the other eleven pass true. Bounds differ
        /// per channel, for example 10 to 21600 for the filter frequencies and 2 to 16 for the
        /// bitcrusher resolution, so each new first argument should sit inside its own pair.
        /// </summary>
        private SequenceParameter[] m_parameters = new SequenceParameter[]
        {
            SequenceParameter.LinearFloatScaled("gain", eBuiltinTrack.Gain, SequenceParameter.eValueLimit.LimitMin, 100,
                [ new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_Gain", ChannelColours.Blue, 0, 0) ]),
            SequenceParameter.LinearFloatScaled("pitch", eBuiltinTrack.Pitch, SequenceParameter.eValueLimit.LimitMin, 100,
                [ new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_Pitch", ChannelColours.Blue, 0, 0) ]),

            SequenceParameter.LinearFloat("falloff", eBuiltinTrack.Falloff, SequenceParameter.eValueLimit.LimitMin,
                [
                    new SequenceParameter.KeyChannel(100f, "Track_Param_Channel_Falloff_Ref", ChannelColours.Blue, 0, float.MaxValue),
                    new SequenceParameter.KeyChannel(10000f, "Track_Param_Channel_Falloff_Max", ChannelColours.Red, 0, float.MaxValue),
                    new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_Falloff_Factor", ChannelColours.Gold, 0, float.MaxValue),
                ]),

            SequenceParameter.AudioEffect("audioEffect_bus", eBuiltinTrack.AudioFxBus,
                [
                    new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_Bus_Bypass", ChannelColours.Blue, 0, 1),
                    new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_Bus_Gain", ChannelColours.Red, 0, float.MaxValue),
                ], null, false),

            SequenceParameter.AudioEffect("audioEffect_bitcrusher", eBuiltinTrack.AudioFxBitcrusher,
                [
                    new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_BitcrusherFx_Bypass", ChannelColours.Blue, 0, 1),
                    new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_BitcrusherFx_Gain", ChannelColours.Red, 0, float.MaxValue),
                    new SequenceParameter.KeyChannel(20f, "Track_Param_Channel_BitcrusherFx_Factor", ChannelColours.Gold, 1, 100),
                    new SequenceParameter.KeyChannel(8f, "Track_Param_Channel_BitcrusherFx_Resolution", ChannelColours.Lime, 2, 16),
                    new SequenceParameter.KeyChannel(0.8f, "Track_Param_Channel_BitcrusherFx_Mix", ChannelColours.Brown, 0, 1)
                ], null, true),
           
            SequenceParameter.AudioEffect("audioEffect_compressor", eBuiltinTrack.AudioFxCompressor,
                [
                    new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_CompressorFx_Bypass", ChannelColours.Blue, 0, 1),
                    new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_CompressorFx_Ingain", ChannelColours.Red, 0, float.MaxValue),
                    new SequenceParameter.KeyChannel(0.125f, "Track_Param_Channel_CompressorFx_Threshold", ChannelColours.Gold, 0.001f, 1),
                    new SequenceParameter.KeyChannel(4f, "Track_Param_Channel_CompressorFx_Ratio", ChannelColours.Lime, 1, float.MaxValue),
                    new SequenceParameter.KeyChannel(0.05f, "Track_Param_Channel_CompressorFx_Attack", ChannelColours.Brown, 0.001f, 0.1f),
                    new SequenceParameter.KeyChannel(0.25f, "Track_Param_Channel_CompressorFx_Release", ChannelColours.Cyan, 0.01f, 1),
                    new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_CompressorFx_Outgain", ChannelColours.Magenta, 0, float.MaxValue)
                ], null, true),
            
            SequenceParameter.AudioEffect("audioEffect_delay", eBuiltinTrack.AudioFxDelay,
                [
                    new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_DelayFx_Bypass", ChannelColours.Blue, 0, 1),
                    new SequenceParameter.KeyChannel(0.2f, "Track_Param_Channel_DelayFx_Time", ChannelColours.Red, 0, 5f),
                    new SequenceParameter.KeyChannel(0.5f, "Track_Param_Channel_DelayFx_Feedback", ChannelColours.Gold, 0, 1),
                    new SequenceParameter.KeyChannel(0.35f, "Track_Param_Channel_DelayFx_Mix", ChannelColours.Lime, 0, 1)
                ], null, true),

            SequenceParameter.AudioEffect("audioEffect_gain", eBuiltinTrack.AudioFxGain,
                [
                    new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_GainFx_Bypass", ChannelColours.Blue, 0, 1),
                    new SequenceParameter.KeyChannel(0.5f, "Track_Param_Channel_GainFx_Gain", ChannelColours.Red, 0, float.MaxValue)
                ], null, true),

            SequenceParameter.AudioEffect("audioEffect_hishelf", eBuiltinTrack.AudioFxHishelf,
                [
                    new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_HishelfFx_Bypass", ChannelColours.Blue, 0, 1),
                    new SequenceParameter.KeyChannel(5000f, "Track_Param_Channel_HishelfFx_Freq", ChannelColours.Red, 10f, 21600),
                    new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_HishelfFx_Q",  ChannelColours.Gold, 1, 100),
                    new SequenceParameter.KeyChannel(0.01f, "Track_Param_Channel_HishelfFx_Gain", ChannelColours.Lime, 0.000001f, float.MaxValue)
                ], null, true),

            SequenceParameter.AudioEffect("audioEffect_hpf2", eBuiltinTrack.AudioFxHpf2,
                [
                    new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_Hpf2Fx_Bypass", ChannelColours.Blue, 0, 1),
                    new SequenceParameter.KeyChannel(1500f, "Track_Param_Channel_Hpf2Fx_Cutoff", ChannelColours.Red, 10, 21600),
                    new SequenceParameter.KeyChannel(1.5f, "Track_Param_Channel_Hpf2Fx_Q", ChannelColours.Gold, 1, 100)
                ], null, true),

            SequenceParameter.AudioEffect("audioEffect_loshelf", eBuiltinTrack.AudioFxLoshelf,
                [
                    new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_LoshelfFx_Bypass", ChannelColours.Blue, 0, 1),
                    new SequenceParameter.KeyChannel(500f, "Track_Param_Channel_LoshelfFx_Freq", ChannelColours.Red, 10, 21600),
                    new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_LoshelfFx_Q", ChannelColours.Gold, 1, 100),
                    new SequenceParameter.KeyChannel(0.01f, "Track_Param_Channel_LoshelfFx_Gain", ChannelColours.Lime, 0.000001f, float.MaxValue)
                ], null, true),

            SequenceParameter.AudioEffect("audioEffect_lpf2", eBuiltinTrack.AudioFxLpf2,
                [
                    new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_Lpf2Fx_Bypass", ChannelColours.Blue, 0, 1),
                    new SequenceParameter.KeyChannel(500f, "Track_Param_Channel_Lpf2Fx_Cutoff", ChannelColours.Red, 10, 21600),
                    new SequenceParameter.KeyChannel(1.5f, "Track_Param_Channel_Lpf2Fx_Q", ChannelColours.Gold, 1, 100),
                ], null, true),

            SequenceParameter.AudioEffect("audioEffect_peakeq", eBuiltinTrack.AudioFxPeakeq,
                [
                    new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_PeakeqFx_Bypass", ChannelColours.Blue, 0, 1),
                    new SequenceParameter.KeyChannel(1500f, "Track_Param_Channel_PeakeqFx_Freq", ChannelColours.Red, 10, 21600),
                    new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_PeakeqFx_Q", ChannelColours.Gold, 1, 100),
                    new SequenceParameter.KeyChannel(0.01f, "Track_Param_Channel_PeakeqFx_Gain", ChannelColours.Lime, 0.000001f, float.MaxValue)
                ], null, true),

            SequenceParameter.AudioEffect("audioEffect_reverb1", eBuiltinTrack.AudioFxReverb1,
                [
                    new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_Reverb1Fx_Bypass", ChannelColours.Blue, 0, 1),
                    new SequenceParameter.KeyChannel(0.7f, "Track_Param_Channel_Reverb1Fx_Size", ChannelColours.Red, 0, 1),
                    new SequenceParameter.KeyChannel(0.1f, "Track_Param_Channel_Reverb1Fx_Damp", ChannelColours.Gold, 0, 1),
                    new SequenceParameter.KeyChannel(0.35f, "Track_Param_Channel_Reverb1Fx_Mix", ChannelColours.Lime, 0, 1)
                ], null, true),

            SequenceParameter.AudioEffect("audioEffect_tremolo", eBuiltinTrack.AudioFxTremolo,
                [
                    new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_TremoloFx_Bypass", ChannelColours.Blue, 0, 1),
                    new SequenceParameter.KeyChannel(5f, "Track_Param_Channel_TremoloFx_Rate", ChannelColours.Red, 0, 20),
                    new SequenceParameter.KeyChannel(1f, "Track_Param_Channel_TremoloFx_Intensity", ChannelColours.Gold, 0, 1),
                    new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_TremoloFx_Offset", ChannelColours.Lime, 0, 1),
                    new SequenceParameter.KeyChannel(0f, "Track_Param_Channel_TremoloFx_Shape", ChannelColours.Brown, 0, 4)
                ], null, true)
        };
        /// <summary>
        /// The same array the type checks read, so this list and the two support checks cannot
        /// drift apart.
        /// </summary>
        public Type[] SupportedResources
        {
            get { return m_types; }
        }

        #region Track Creation

        public bool SupportsTypeAsTrack(Type _type)
        {
            // Delegates to the shared manager check with the sound and emitter types;
            // SupportsTypeAsKeyframe makes the identical call.
            return SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        }
        
        /// <summary>
        /// The requested type is ignored. Both supported resource types get the same audio track.
        /// </summary>
        public GMBaseTrack CreateTrack(Type _type) 
        {
            return new GMAudioTrack();
        }

        /// <inheritdoc />
        public void OnPostTrackCreate(GMBaseTrack track)
        {
        }

        #endregion

        #region Keyframe Creation

        /// <summary>
        /// Keyframes are introduced for this track and built by CreateKeyframe below.
        /// </summary>
        public bool IntroducesNewKeyframe { get; } = true;

        public bool SupportsTypeAsKeyframe(Type _type)
        {
            return SequenceExtensionManager.DefaultTypeSupportCheck(m_types, _type);
        }
        
        /// <summary>
        /// Uses an as-cast, so null and any value that is not a GMSound, including a
        /// GMAudioEmitter, skip the branch without throwing.
        /// </summary>
        public IKeyframeData CreateKeyframe(object _value)
        {
            GMSound asset;
            if ((asset = _value as GMSound) != null)
            {
                // The keyframe keeps a reference to the sound asset in Id.
                return new AudioKeyframe()
                {
                    Id = asset
                };
            }
            
            // Reached for null and for every value that is not a sound.
            return null;
        }
        
        public Type GetKeyframeType(object _value)
        {
            // Constant regardless of _value, so it reports AudioKeyframe even for values
            // CreateKeyframe turns into null.
            return typeof(AudioKeyframe);
        }

        #endregion

        #region Modifiers

        public bool SupportsModifier(IModifier _tag)
        {
            // GetType is called on the tag directly, so a null tag throws NullReferenceException.
            Type tagType = _tag.GetType();
            // Exact type equality rather than is-checks: a subclass of any of the three accepted
            // modifiers returns false, as does every other modifier.
            return tagType == typeof(DisableModifier) || tagType == typeof(LinkModifier) || tagType == typeof(InvisibleModifier);
        }

        /// <summary>
        /// Empty, consistent with HasContextMenu being false.
        /// </summary>
        public void OnTrackContextMenu(GMBaseTrack track, ContextMenu _menu, GUI.IWindowInterface _interface)
        {
        }

        #endregion
    }
}
