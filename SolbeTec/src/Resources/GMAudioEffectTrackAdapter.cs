/*
 * Drives an audio effect track in the sequence editor: it stores AudioEffectKeyframe values, each
 * wrapping a copy of one of the effect's parameters, with one channel per parameter. Evaluation
 * runs getValue → interpolateKeys → getTrackKeyPoints. On a cache miss, getTrackKeyPoints has
 * recalculateCurve build a Catmull-Rom Curve from the enabled keyframes, sample it at a step of 1
 * and cache the samples per channel. interpolateKeys then binary-searches those samples and holds
 * or blends them linearly, following the track's interpolation mode. clearCache drops the samples
 * whenever the resource or any anim curve changes; the constructor hooks both events and Deleted
 * unhooks the anim curve one.
 */
#region Using statements

using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Extensions;
using SolbeTec.GUI;
using SolbeTec.Resources.YYAL.Data;
using Dope_Sheet = SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

#endregion

namespace SolbeTec.Resources
{
    public class GMAudioEffectTrackAdapter : GMParameterTrackAdapter
    {
        #region Fields
        /// <summary>
        /// Set only while Me_OnChange runs, so that clearing the cache in answer to a change does
        /// not raise another "keyframes" change on the resource.
        /// </summary>
        bool m_dontThrow = false;
        /// <summary>
        /// Filled lazily, one channel at a time, by recalculateCurve; a channel missing from the
        /// dictionary means its samples must be rebuilt on the next lookup.
        /// </summary>
        IDictionary<int, IList<point>> m_cachedpoints = null; //cached key points for every channel (point.x is the key location)
        /// <summary>
        /// Kept between recalculations and cleared rather than rebuilt; it is created on first use
        /// as a Catmull-Rom curve that reuses its compute list.
        /// </summary>
        Curve m_curve = null;
        #endregion

        #region Public Accessors

        public override bool allowAnimCurve
        { get { return true; } }
        #endregion

        #region Public Functions
        public override Type getSupportedKeyframeType()
        {
            return typeof(AudioEffectKeyframe);
        }

        public override IKeyframeStore getKeyframeStore()
        {
            // Returns null when the resource is not a GMAudioEffectTrack.
            return (this.Resource as GMAudioEffectTrack).keyframes;
        }

        public override IKeyframeStore createEmptyKeyframeStore()
        {
            return new KeyframeStore<AudioEffectKeyframe>();
        }

        public override void setKeyframeStore(IKeyframeStore _store)
        {
            (this.Resource as GMAudioEffectTrack).keyframes = (KeyframeStore<AudioEffectKeyframe>)_store;
        }

        public override void addKeyframeWithCurrentValue(float _key, int _channel, float _keyLength, float _sequenceLength, bool _stretch, bool _disabled, bool _overrideCreation)
        {
            // Nothing is added when the resource is not an audio effect track.
            GMAudioEffectTrack audioEffectTrack = this.Resource as GMAudioEffectTrack;
            if (audioEffectTrack == null)
                return;

            // Takes the value the track currently evaluates to at _key, falling back to the
            // channel's default key value, so the new key leaves the sound unchanged at that time.
            object newValue = this.evalValue<object>(_channel, _key, _sequenceLength, getDefaultKeyValue(_channel));
            // The keyframe holds its own copy of the effect's parameter for this channel, carrying
            // the parameter's type, with the value overwritten.
            YYAL.Data.AudioEffectParameter newParameter = new AudioEffectParameter(audioEffectTrack.Effect.GetParameter(_channel));
            newParameter.SetValue(newValue);
            this.setKeyframe(_key, _channel, newParameter, _stretch, _keyLength, _disabled, _overrideCreation);
        }
            
        public override int getAnimCurveChannelCount()
        {
            // Each effect parameter is one curve channel; a resource of another type gives 0
            // channels.
            GMAudioEffectTrack audioEffectTrack = this.Resource as GMAudioEffectTrack;
            if (audioEffectTrack == null)
                return 0;
            return audioEffectTrack.Effect.GetParameterCount();
        }

        public override float getAnimCurvePointValueFromKeyframe(IKeyframeData _keyframe, int _channelIdx)
        {
            AudioEffectKeyframe audioKeyframe = _keyframe as AudioEffectKeyframe;
            if (audioKeyframe == null)
                return 0f;
            // Only the keyframe's single parameter is read, so _channelIdx does not pick a value.
            return audioKeyframe.Parameter.AsFloat();
        }

        protected override void setOrUpdateCurveChannelPoint(AnimCurveKeyframe _keyframe, float _curveX, object _value, int _channel)
        {
            // _value must be an AudioEffectParameter; its float form becomes the point's y on the
            // given channel only.
            float pointValue = ((AudioEffectParameter)_value).AsFloat();
            _keyframe.AnimCurve.adapter<GMAnimCurveAdapter>().setOrUpdateChannelPoint(_curveX, pointValue, _channel);
        }

        private void applyGraphValueToEffect(AudioEffectParameter parameter, int _channelIdx, float _value)
        {
            parameter.SetValue(_value);
        }

        public override IKeyframeData getKeyframeFromAnimCurvePointValue(float _pointValue, int _channelIdx)
        {
            // The channel index selects the matching effect parameter, copies it and stores the
            // curve value in the copy, so the keyframe keeps the parameter's type.
            AudioEffectParameter parameter = new AudioEffectParameter((this.Resource as GMAudioEffectTrack).Effect.Parameters[_channelIdx]);
            parameter.SetValue(_pointValue);
            return new AudioEffectKeyframe(parameter);
        }

        public override IKeyframeData getAnimCurveKeyframe(GMAnimCurve _curve, int _channelIdx, bool _embed, GMParameterTrack _realTrackId)
        {
            return new AudioEffectKeyframe(_curve, _embed, _realTrackId as GMRealTrack);
        }

        public object interpolateCurve(int _channel, float _key, float _length, object _default, bool _onlyIfEnabled)
        {
            return _default;
        }

        public void recalculateCurve(int _channel, float _length, out bool succeeded)
        {
            // With no keyframes, succeeded is false and nothing is cached, so the next lookup
            // tries again.
            KeyframeStore<AudioEffectKeyframe> keyframes = ((GMAudioEffectTrack)Resource).keyframes;
            if (keyframes == null || keyframes.Keyframes == null || keyframes.Keyframes.Count == 0)
            {
                succeeded = false;
                return;
            }

            if (m_curve == null)
            {
                m_curve = new Curve();
                m_curve.ReuseComputeList = true;
                m_curve.Type = CurveType.CatmullRom;
            }
            else
            {
                m_curve.Clear();
            }

            // Points are appended in keyframe-store order; disabled keyframes add nothing.
            foreach (Keyframe<AudioEffectKeyframe> kf in keyframes.Keyframes)
            {
                if (kf.Disabled == false)
                {
                    AudioEffectKeyframe val;
                    val = kf.GetValue(_channel) as AudioEffectKeyframe;
                    if (val == null)
                    {
                        // we haven't got a key for this channel... so use the first val from the keyframe but only if it is a curve key
                        val = kf.First() as AudioEffectKeyframe;
                        // A keyframe with no entry for this channel only adds points when its
                        // first value is a curve key, whose curve can serve every channel.
                        if (val == null || val.IsCurveKey == false)
                            continue;
                    }

                    GMAnimCurve curve = val.AnimCurve;
                    if (curve != null)
                    {
                        // A curve with too few channels falls back to channel 0; the index passed
                        // below is clamped again to the last existing channel.
                        int channel = curve.channels.Count <= _channel ? 0 : _channel;
                        // A stretched keyframe takes its span from the store, given the sequence
                        // length _length; otherwise it uses its own Length.
                        float len = !kf.Stretch ? kf.Length : keyframes.GetLengthOfStretched(kf.Key, _length);
                        // The curve's points are computed over the span from kf.Key for len frames
                        // and appended to the shared curve.
                        m_curve.AddPoints(curve.adapter<GMAnimCurveAdapter>().computeChannel((channel < curve.channels.Count) ? channel : curve.channels.Count - 1, kf.Key, len));
                    }
                    else
                    {
                        // note these are specifically kept as points and not stored in the curve - otherwise we would end up not aligning 'real' curves
                        m_curve.AddPoint(new point(kf.Key, val.Parameter.AsFloat()));
                        // A plain key adds a second point at the same value at the end of its
                        // span, holding the value flat; this happens only when the span is longer
                        // than 1 frame.
                        float len = !kf.Stretch ? kf.Length : keyframes.GetLengthOfStretched(kf.Key, _length);
                        if (len > 1)
                            m_curve.AddPoint(new point(kf.Key + len, val.Parameter.AsFloat()));
                    }
                }
            }

            if (m_cachedpoints == null)
                m_cachedpoints = new Dictionary<int, IList<point>>(3);
            // Sampled at a step of 1; interpolateKeys searches these sampled points, not the raw
            // keyframes.
            // Each channel keeps its own copy, as the curve refills one list on every compute.
            m_cachedpoints[_channel] = new List<point>(m_curve.ComputePoints(1));
            succeeded = true;
        }

        /// <summary>
        /// Drops the samples of every channel; outside Me_OnChange it also raises a "keyframes"
        /// change on the resource.
        /// </summary>
        public void clearCache()
        {
            if (m_cachedpoints != null)
                m_cachedpoints.Clear();
            if (m_dontThrow == false)
                Resource.Throw_Change("keyframes", null, true);
        }

        IList<point> getTrackKeyPoints(int _channel, float _length)
        {
            IList<point> keyPoints = null;
            // A missing dictionary or a missing channel entry both trigger a rebuild; if the
            // rebuild fails, null is returned.
            if (m_cachedpoints == null || m_cachedpoints.TryGetValue(_channel, out keyPoints) == false)
            {
                // need to recalculate the curve
                bool succeeded;
                recalculateCurve(_channel, _length, out succeeded);
                if (succeeded)
                    keyPoints = m_cachedpoints[_channel];
            }

            return keyPoints;
        }

        /// <summary>
        /// Attempt to evaluate the value at the given time on the given channel, but only if the given key already exists, otherwise return the default
        /// </summary>
        /// <param name="_channel">channel to evaluate on</param>
        /// <param name="_key">key to evaluate at</param>
        /// <param name="_default">value to return if there is no keyframe at the given key</param>
        /// <param name="_onlyIfEnabled">whether to ignore the keyframe if it is disabled</param>
        /// <returns>the value, or the default value if there is no keyframe at the given key</returns>
        public object interpolateKeys(int _channel, float _key, float _length, object _default, bool _onlyIfEnabled)
        {
            // ignore disabled tracks, because otherwise they break tool functionality
            if (_onlyIfEnabled && hasModifier<DisableModifier>())
                return _default;

            // are the keys cached?
            IList<point> keyPoints = getTrackKeyPoints(_channel, _length);

            // With no samples, for example when the track has no keyframes, the caller's default
            // is returned.
            if (keyPoints == null || keyPoints.Count == 0)
                return _default;

            // perform binary search
            int start = 0;
            int stop = keyPoints.Count;
            int mid = (start + stop) >> 1; // (start+stop)/2
            // Narrows to the last sample whose x is at or before _key, or to 0 when every sample
            // lies after it. Example: x = 0..4 and _key = 2.5 give mid 2 → 3 (x 3 > 2.5, stop = 3)
            // → 2, which equals start, so the search ends at index 2.
            while (mid != start)
            {
                if (keyPoints[mid].x > _key)
                    stop = mid;
                else
                    start = mid;

                mid = (start + stop) >> 1;
            }

            GMAudioEffectTrack track = ((GMAudioEffectTrack)this.Resource);
            AudioEffectParameter parameter = track.Effect.GetParameter(_channel);
            // The parameter's value type decides below whether the result is held (bool), floored
            // (int) or blended.
            Type valueType = parameter.ActualValueType;

            switch (track.interpolation)
            {
                case eInterpolationMode.None:
                    // Before the first sample, the parameter's default value is returned instead
                    // of the first sample.
                    if (mid == 0 && keyPoints[0].x > _key)
                        return (float)parameter.DefaultValue;
                    return keyPoints[mid].y;

                case eInterpolationMode.Linear:
                    // At or after the last sample there is nothing to blend towards, so the last
                    // value holds.
                    if (mid == keyPoints.Count - 1)
                        return keyPoints[mid].y;

                    point left;
                    point right;
                    if (mid == 0 && keyPoints[0].x > _key)
                    {
                        // Before the first sample, the blend starts from the parameter default
                        // placed at x 0.
                        left = new point(0, (float)parameter.DefaultValue);
                        right = keyPoints[mid];
                    }
                    else
                    {
                        left = keyPoints[mid];
                        right = keyPoints[mid + 1];
                    }
                    float ret;
                    if (valueType == typeof(bool))
                    {
                        ret = left.y;
                    }
                    else
                    {
                        // Blends by the fraction of the way from left.x to right.x. Example: left
                        // (2, 10), right (3, 20), _key 2.5 gives (2 − 2.5)/(2 − 3) = 0.5, so the
                        // result is 15; an int parameter would then floor it.
                        ret = left.y + ((right.y - left.y) * ((left.x - _key) / (left.x - right.x)));
                        if (valueType == typeof(int))
                            ret = (float)Math.Floor(ret);
                    }
                    return ret;

                default:
                    return _default;
            }
        }

        public override SequenceDopeSheetKey getSequenceDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
        {
            AudioEffectKeyframe audioKeyframe = keyframe.First() as AudioEffectKeyframe;
            // Curve keys get the anim curve key look; any other key gets the audio effect key
            // style.
            if (audioKeyframe != null && audioKeyframe.IsCurveKey)
                return getAnimCurveDopeSheetKey(dopesheet, keyframe);
            return new SequenceDopeSheetKey(dopesheet, this.Resource as GMAudioEffectTrack, keyframe.Key, keyframe.Stretch, keyframe.Length, keyframe) { StyleName = "dope_sheet_key_audio_effect" };
        }

        public override DopeSheetTrack getDopeSheetTrack(DopeSheetTrackPanel _trackPanel, IDopeSheetModel _model)
        {
            return new DopeSheetTrack(_trackPanel, _model) { StyleName = "dope_sheet_track_param_audio_effect" };
        }

        public override Dope_Sheet.SequenceDopeSheetHierarchyItem getSequenceDopeSheetHierarchyItem(SequenceDopeSheet _dopesheet, SequenceTrackModel _track)
        {
            string styleName;
            // Each built-in effect kind gets its own hierarchy style; any other track gets the
            // generic audio effect style.
            switch ((this.Resource as GMAudioEffectTrack).builtinName)
            {
                case eBuiltinTrack.AudioFxBus: styleName = "sequence_dope_sheet_hierarchy_item_param_bus"; break;
                case eBuiltinTrack.AudioFxBitcrusher: styleName = "sequence_dope_sheet_hierarchy_item_param_bitcrusherfx"; break;
                case eBuiltinTrack.AudioFxCompressor: styleName = "sequence_dope_sheet_hierarchy_item_param_compressorfx"; break;
                case eBuiltinTrack.AudioFxDelay: styleName = "sequence_dope_sheet_hierarchy_item_param_delayfx"; break;
                case eBuiltinTrack.AudioFxGain: styleName = "sequence_dope_sheet_hierarchy_item_param_gainfx"; break;
                case eBuiltinTrack.AudioFxHishelf: styleName = "sequence_dope_sheet_hierarchy_item_param_hishelffx"; break;
                case eBuiltinTrack.AudioFxHpf2: styleName = "sequence_dope_sheet_hierarchy_item_param_hpf2fx"; break;
                case eBuiltinTrack.AudioFxLoshelf: styleName = "sequence_dope_sheet_hierarchy_item_param_loshelffx"; break;
                case eBuiltinTrack.AudioFxLpf2: styleName = "sequence_dope_sheet_hierarchy_item_param_lpf2fx"; break;
                case eBuiltinTrack.AudioFxPeakeq: styleName = "sequence_dope_sheet_hierarchy_item_param_peakeqfx"; break;
                case eBuiltinTrack.AudioFxReverb1: styleName = "sequence_dope_sheet_hierarchy_item_param_reverb1fx"; break;
                case eBuiltinTrack.AudioFxTremolo: styleName = "sequence_dope_sheet_hierarchy_item_param_tremolofx"; break;
                default: styleName = "sequence_dope_sheet_hierarchy_item_param_audio_effect"; break;
            }
            return new Dope_Sheet.SequenceDopeSheetHierarchyItem(_track, _dopesheet) { StyleName = styleName };
        }

        public override IKeyframeValueDialog getKeyframeValueDialog()
        {
            return new AudioEffectValueDialog("If you can see this message, report it as a bug!");
        }

        public override object getValue(int _channel, float _key, float _length, object _default)
        {
            // Skips evaluation and returns _default when the track carries a DisableModifier.
            return interpolateKeys(_channel, _key, _length, _default, true);
        }

        public override void updateHeadPinDependents(int _channel, float _key, float _length, object _default)
        {
            // Pushes the evaluated value into the live effect's parameter for this channel, so the
            // effect matches the play head.
            object value = getValue(_channel, _key, _length, _default);
            ((GMAudioEffectTrack)Resource).Effect.SetParameter(_channel, value);
        }

        public override object getValueWithoutBaseValue(int _channel, float _key, float _length, object _default)
        {
            return interpolateKeys(_channel, _key, _length, _default, true);
        }

        public override void setKeyframeAndUpdateCreationStatus(float _key, int _channel, object _value, bool _stretch, float _length, bool _disabled)
        {
            // Raw values are wrapped in a copy of the channel's effect parameter before the base
            // class stores them, so every keyframe holds an AudioEffectParameter.
            AudioEffectParameter parameter = new AudioEffectParameter((this.Resource as GMAudioEffectTrack).Effect.GetParameter(_channel));
            parameter.SetValue(_value);
            base.setKeyframeAndUpdateCreationStatus(_key, _channel, parameter, _stretch, _length, _disabled);
        }
        #endregion

        public override bool allowReorder
        { get { return true; } }

        public override bool allowReorderToRoot
        { get { return false; } }

        public override bool allowReorderWithinParentType
        { get { return true; } }

        /// <summary>
        /// creates a new audio effect track adapter, and adds a onChange handler to the given resource.
        /// </summary>		
        public GMAudioEffectTrackAdapter(ResourceBase _res)
            : base(_res)
        {
            // Any change to the track drops the cached samples through Me_OnChange.
            _res.StartWatchingForChange(Me_OnChange);
            // Any anim curve change also clears the cache, because curve keys feed the samples;
            // Deleted removes this handler.
            AnimCurveHelper.OnAnyAnimCurveChanged.DoEveryTime(clearCache);
        }

        public override void Deleted()
        {
            AnimCurveHelper.OnAnyAnimCurveChanged.Remove(clearCache);
        }

        /// <summary>
        /// Whenever the track gets changed, clear the cached key points without raising a further change
        /// </summary>
        public void Me_OnChange(object sender, string property)
        {
            m_dontThrow = true;
            clearCache();
            m_dontThrow = false;
        }
    } //GMAudioEffectTrackAdapter
}
