/*
 * Adapts colour tracks to keyframes and anim curves. A colour is split into four curve channels in
 * the order alpha, red, green, blue, and each band is clamped to 0–255 when written back. getValue
 * picks interpolateCurve when the track has an anim curve, sampling each band's graph within the
 * keyframe under the time. Otherwise it picks interpolateKeys, which holds or linearly blends
 * whole colours between neighbouring keyframes. convertAnimCurvePointsToKeystore goes the other
 * way, turning curve points into colour keyframes on channel 0 of a store.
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
using Dope_Sheet = SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
#endregion

namespace SolbeTec.Resources
{
    public class GMColourTrackAdapter : GMParameterTrackAdapter
    {
        private enum eAnimCurveColourChannel
        {
            Alpha, Red, Green, Blue, COUNT
        }

        #region Properties
        /// <summary>
        /// White is used as the starting colour when curve points are turned into keyframes at
        /// frames that have no keyframe yet.
        /// </summary>
        protected override object defaultKeyValue { get { return Colour.White; } }

        public override bool allowAnimCurve
        { get { return true; } }
        #endregion

        #region Public functions
        public override Type getSupportedKeyframeType()
        {
            return typeof(ColourKeyframe);
        }

        public override IKeyframeStore getKeyframeStore()
        {
            return (this.Resource as GMColourTrack).keyframes;
        }

        public override IKeyframeStore createEmptyKeyframeStore()
        {
            return new KeyframeStore<ColourKeyframe>();
        }

        public override void setKeyframeStore(IKeyframeStore _store)
        {
            (this.Resource as GMColourTrack).keyframes = (KeyframeStore<ColourKeyframe>)_store;
        }

        public override int getAnimCurveChannelCount()
        {
            // COUNT is 4, the number of colour bands before it in the enum.
            return (int)eAnimCurveColourChannel.COUNT;   // one anim channel per colour band
        }

        public override float getAnimCurvePointValueFromKeyframe(IKeyframeData _keyframe, int _channelIdx)
        {
            ColourKeyframe colourKeyframe = _keyframe as ColourKeyframe;
            if (colourKeyframe == null)
                return 0f;
            // A copy of the keyframe's colour is split into the band selected by _channelIdx.
            return getAnimCurvePointValueFromColour(new Colour(colourKeyframe.Colour), _channelIdx);
        }

        float getAnimCurvePointValueFromColour(Colour _colour, int _channelIdx)
        {
            switch (_channelIdx)
            {
                // Band order 0 alpha, 1 red, 2 green, 3 blue matches eAnimCurveColourChannel and
                // applyGraphValueToColour; any other index gives 0.
                case 0: return _colour.alpha;
                case 1: return _colour.red;
                case 2: return _colour.green;
                case 3: return _colour.blue;
                default: return 0f;
            }
        }

        protected override void setOrUpdateCurveChannelPoint(AnimCurveKeyframe _keyframe, float _curveX, object _value, int _channel)
        {
            Colour val = (Colour)_value;
            // Writes all four bands at _curveX whatever _channel is, because one colour key sets
            // every band at once.
            for (int channelId = 0; channelId < getAnimCurveChannelCount(); channelId++)
            {
                float pointValue = getAnimCurvePointValueFromColour(val, channelId);
                _keyframe.AnimCurve.adapter<GMAnimCurveAdapter>().setOrUpdateChannelPoint(_curveX, pointValue, channelId);
            }
        }

        protected override void removeCurvePointsAtPosition(AnimCurveKeyframe _keyframe, float _curveX)
        {
            // Points at _curveX are removed through the curve adapter, without reference to a
            // single band.
            _keyframe.AnimCurve.adapter<GMAnimCurveAdapter>().removePointsAtPosition(_curveX);
        }

        public override void convertAnimCurvePointsToKeystore(IKeyframeStore _keystore, GMAnimCurve _curve, float _curveKey, float _curveKeyLength)
        {
            for (int channelIdx = 0; channelIdx < _curve.channels.Count; channelIdx++)
            {
                foreach (Point point in _curve.channels[channelIdx].points)
                {
                    // Curve x runs from 0 to 1 across the curve key, so the frame is x × length +
                    // start, snapped to a key. Example: x 0.5, length 20, start 10 gives frame 20.
                    float posInFrames = SequenceUtils.SnapToKey(point.x * _curveKeyLength + _curveKey);
                    Colour newColour = null;
                    // When an earlier point has already made a keyframe at this frame, that colour
                    // is reused, so points from different bands at one frame merge into one
                    // keyframe.
                    if (_keystore.KeyExists(posInFrames, _ignoreCreation: true))
                    {
                        // There is already a value defined here, so use it to make the new curve.
                        IKeyframe prevKeyframe = _keystore.GetThisOrNull(posInFrames);
                        if (prevKeyframe != null)
                            newColour = new Colour((prevKeyframe.GetValue(0) as ColourKeyframe).Colour);
                    }
                    else
                    {
                        // No keyframe defined here, so use a default colour then apply the graph changes.
                        newColour = new Colour((Colour)defaultKeyValue);
                        // A new colour samples each existing band's graph at this x; a null
                        // channel keeps the band from white.
                        if (_curve.channels.Count > 0)
                            applyGraphValueToColour(newColour, 0, _curve.channels[0]?.adapter<GMAnimCurveChannelAdapter>().GetGraphValue(point.x) ?? newColour.alpha);
                        if (_curve.channels.Count > 1)
                            applyGraphValueToColour(newColour, 1, _curve.channels[1]?.adapter<GMAnimCurveChannelAdapter>().GetGraphValue(point.x) ?? newColour.red);
                        if (_curve.channels.Count > 2)
                            applyGraphValueToColour(newColour, 2, _curve.channels[2]?.adapter<GMAnimCurveChannelAdapter>().GetGraphValue(point.x) ?? newColour.green);
                        if (_curve.channels.Count > 3)
                            applyGraphValueToColour(newColour, 3, _curve.channels[3]?.adapter<GMAnimCurveChannelAdapter>().GetGraphValue(point.x) ?? newColour.blue);
                    }

                    // Apply this channel's value in the graph, and create a keyframe in the keystore.
                    if (newColour != null)
                    {
                        // This band is then set to the point's own y, which overrides the sampled
                        // value.
                        applyGraphValueToColour(newColour, channelIdx, point.y);
                        // Stored on channel 0, unstretched and 1 frame long; Set replaces any
                        // keyframe already at this frame.
                        _keystore.Set(posInFrames, 0, new ColourKeyframe(newColour.Value), false, 1f);
                    }
                }
            }
        }

        void applyGraphValueToColour(Colour _colour, int _channelIdx, float _value)
        {
            // Clamps to 0–255, then truncates: 300.7 gives 255, −4 gives 0 and 127.9 gives 127.
            // Indices outside 0–3 change nothing.
            int value = (int)Math.Min(Math.Max(_value, 0), 255);
            switch (_channelIdx)
            {
                case 0:
                    _colour.alpha = value;
                    break;
                case 1:
                    _colour.red = value;
                    break;
                case 2:
                    _colour.green = value;
                    break;
                case 3:
                    _colour.blue = value;
                    break;
            }
        }

        public override IKeyframeData getKeyframeFromAnimCurvePointValue(float _pointValue, int _channelIdx)
        {
            Colour val = (Colour)defaultKeyValue;
            return new ColourKeyframe((uint)(val == null ? 0 : val.Value));
        }

        public override IKeyframeData getAnimCurveKeyframe(GMAnimCurve _curve, int _channelIdx, bool _embed, GMParameterTrack _realTrackId)
        {
            // we embed by default, everything else gets created in the factory
            return new ColourKeyframe(_curve, _embed, _realTrackId as GMRealTrack);
        }

        /// <summary>
        /// Adds one point at _curvePos to each band channel the curve has, taking its y from the
        /// keyframe's first value; _channelIdx is not used to pick a band.
        /// </summary>
        protected override void storeKeyframeInAnimCurve(IKeyframe _keyframe, GMAnimCurve _curve, int _channelIdx, float _curvePos)
        {
            for (int channelId = 0; channelId < getAnimCurveChannelCount(); channelId++)
            {
                GMAnimCurveChannel channel = _curve.adapter<GMAnimCurveAdapter>().getChannel(channelId);
                if (channel == null)
                    continue;
                float yValue = getAnimCurvePointValueFromKeyframe(_keyframe.First(), channelId);
                channel.points.Add(new CurvePoint(_curvePos, yValue));
            }
        }
        
        /// <summary>
        /// Attempt to evaluate the value at the given time on the given channel, but only if the given key already exists, otherwise return the default
        /// </summary>
        /// <param name="_channel">channel to evaluate on</param>
        /// <param name="_key">key to evaluate at</param>
        /// <param name="_default">value to return if there is no keyframe at the given key</param>
        /// <returns>value at key on channel, or the default value if there is no keyframe at the given key</returns>
        public Colour interpolateCurve(int _channel, float _key, float _length, Colour _default, bool _onlyIfEnabled)
        {
            // ignore disabled tracks, because otherwise they break tool functionality
            if (_onlyIfEnabled && hasModifier<DisableModifier>())
                return _default;

            // cache local variables for speed
            IReadOnlyList<IKeyframe> keyframes = this.getKeyframeStore().GetKeyframes();
            // perform binary search
            int start = 0;
            // Only keyframes that hold _channel move the search bounds; it stops with mid at the
            // last such keyframe at or before _key.
            int stop = keyframes.Count;
            int mid = (start + stop) >> 1; // (start+stop)/2
            while (mid != start)
            {
                if (keyframes[mid].HasChannel(_channel))
                {
                    if (keyframes[mid].Key > _key)
                        stop = mid;
                    else
                        start = mid;
                }
                mid = (start + stop) >> 1;
            }
            
            // The keyframe under the time only counts if its value on _channel is a curve key with
            // a curve.
            IKeyframe lowerKeyframe = keyframes[mid];
            if (lowerKeyframe != null)
            {
                AnimCurveKeyframe keyframe = lowerKeyframe.GetValue(_channel) as AnimCurveKeyframe;
                if (keyframe != null && keyframe.AnimCurve != null)
                {
                    Colour colour = new Colour(_default);
                    // The time becomes a 0–1 position inside the keyframe and is clamped at both
                    // ends. Example: _key 15, Key 10, Length 20 gives 0.25.
                    float animPos = Math.Max(0f, Math.Min(1f, (_key - lowerKeyframe.Key) / lowerKeyframe.Length));
                    
                    // Each band present on the curve overwrites that band of a copy of _default;
                    // missing bands keep the default's value.
                    for (int curveChannelId = 0; curveChannelId < getAnimCurveChannelCount(); curveChannelId++)
                    {
                        GMAnimCurveChannel curveChannel = keyframe.AnimCurve.adapter<GMAnimCurveAdapter>().getChannel(curveChannelId);
                        if (curveChannel != null)
                        {
                            float value = curveChannel.adapter<GMAnimCurveChannelAdapter>().GetGraphValue(animPos);
                            applyGraphValueToColour(colour, curveChannelId, value);
                        }
                    }

                    return colour;
                }
            }

            // With no curve key under the time, _default is returned.
            return _default;
        }

        public Colour interpolateKeys(int _channel, float _key, float _length, Colour _default, bool _onlyIfEnabled)
        {
            // ignore disabled tracks, because otherwise they break tool functionality
            if (_onlyIfEnabled && hasModifier<DisableModifier>())
                return _default;

            // The track's keyframes are used directly, not the curve path.
            GMColourTrack track = this.Resource as GMColourTrack;
            // cache local variables for speed
            ResourceList<Keyframe<ColourKeyframe>> keyframes = track.keyframes.Keyframes;
            if (keyframes == null || keyframes.Count == 0)
                return _default;

            // perform binary search
            int start = 0;
            int stop = keyframes.Count;
            int mid = (start + stop) >> 1; // (start+stop)/2
            while (mid != start)
            {
                if (keyframes[mid].HasChannel(_channel))
                {
                    if (keyframes[mid].Key > _key)
                        stop = mid;
                    else
                        start = mid;
                }

                mid = (start + stop) >> 1;
            }

            // The colour is copied, so the arithmetic below never touches the stored keyframe
            // colour.
            Colour lower = new Colour(keyframes[mid].GetValue(_channel).Colour);

            switch (track.interpolation)
            {
                case eInterpolationMode.None:
                    return lower;

                case eInterpolationMode.Linear:
                    // Before the first keyframe or at or after the last, the nearest keyframe's
                    // colour holds.
                    if (mid == keyframes.Count - 1 || (mid == 0 && keyframes[0].Key > _key))
                        return lower;

                    // mix is the fraction of the way from this key to the next. Example: keys 10
                    // and 20 with _key 12.5 give (10 − 12.5)/(10 − 20) = 0.25, so the result is
                    // 75% lower and 25% upper.
                    float mix = (keyframes[mid].Key - _key) / (keyframes[mid].Key - keyframes[mid + 1].Key);

                    Colour upper = new Colour(keyframes[mid + 1].GetValue(_channel).Colour);

                    return (lower * (1 - mix)) + (upper * mix);

                default:
                    return _default;
            }
        }

        public override SequenceDopeSheetKey getSequenceDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
        {
            ColourKeyframe colourKeyframe = keyframe.First() as ColourKeyframe;
            // Curve keys get the anim curve key look; plain colour keys get the colour key style.
            if (colourKeyframe != null && colourKeyframe.IsCurveKey)
                return getAnimCurveDopeSheetKey(dopesheet, keyframe);
            return new SequenceDopeSheetKey(dopesheet, this.Resource as GMColourTrack, keyframe.Key, keyframe.Stretch, keyframe.Length, keyframe) { StyleName = "dope_sheet_key_color" };
        }

        public override DopeSheetTrack getDopeSheetTrack(DopeSheetTrackPanel _trackPanel, IDopeSheetModel _model)
        {
            return new DopeSheetTrack(_trackPanel, _model) { StyleName = "dope_sheet_track_param_colour" };
        }

        public override Dope_Sheet.SequenceDopeSheetHierarchyItem getSequenceDopeSheetHierarchyItem(SequenceDopeSheet _dopesheet, SequenceTrackModel _track)
        {
            return new Dope_Sheet.SequenceDopeSheetHierarchyItem(_track, _dopesheet) { StyleName = "sequence_dope_sheet_hierarchy_item_param_colour" };
        }

        public override IKeyframeValueDialog getKeyframeValueDialog()
        {
            return new ColourValueDialog("ShowValueDialog_PColor");
        }

        public override object getValue(int _channel, float _key, float _length, object _default)
        {
            // Tracks with an anim curve sample the curve, and the rest interpolate keyframes; both
            // skip a disabled track and return _default.
            if (hasAnimCurve())
                return interpolateCurve(_channel, _key, _length, (Colour)_default, true);
            return interpolateKeys(_channel, _key, _length, (Colour)_default, true);
        }

        public override object getValueWithoutBaseValue(int _channel, float _key, float _length, object _default)
        {
            if (hasAnimCurve())
                return interpolateCurve(_channel, _key, _length, (Colour)_default, true);
            return interpolateKeys(_channel, _key, _length, (Colour)_default, true);
        }
        #endregion

        public GMColourTrackAdapter(ResourceBase _res)
            : base(_res)
        {
        }
    } //GMColourTrackAdapter
}
