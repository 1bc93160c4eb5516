/*
 * Lets a parameter track hold an animation curve in place of its keyframes, or build one from
 * them. The curve lives in a single keyframe whose channel data are AnimCurveKeyframe values.
 * getAnimCurveKeyframe finds that keyframe, and the point methods map a timeline key to a curve x
 * relative to its Key and Length. Converting keys to a curve samples each keyframe into a new
 * embedded curve and installs it through setAnimCurve, which swaps in an undoable clone of the
 * keyframe store; converting back spreads curve points onto snapped keys. setAnimCurve and
 * PostDeserialise attach the OnDeleted and change handlers, and the value conversions are virtual
 * hooks that return 0 or null here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Extensions;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Resources
{
    public class GMParameterTrackAdapter : GMTrackAdapter
    {
        public override bool allowChildren => false;
        public override bool allowParameters => false;
        public override bool isParameterTrack => true;
        public override bool allowReorder => false;

        /// <summary>
        /// False here, which makes supportsAnimCurve and all three conversion methods refuse to
        /// act; a derived adapter has to override this to get any curve behaviour.
        /// </summary>
        public virtual bool allowAnimCurve => false;

        public override bool allowRename => false;

        public override eTrackBackgroundResize backgroundMode => eTrackBackgroundResize.ParentKeys;

        public GMParameterTrackAdapter(ResourceBase _res) : base(_res)
        {
        }

        /// <summary>
        /// Starts from the base defaultKeyValue and replaces it only when the parent track declares
        /// a parameter whose BuiltInTrackType equals this track's builtinName and that parameter
        /// has more than _channel key channels. For example, with three declared key channels,
        /// channel 2 gets the declared default while channel 3 keeps the base value.
        /// </summary>
        public override object getDefaultKeyValue(int _channel)
        {
            var parameterTrack = Resource as GMParameterTrack;
            var luaKeyValue = defaultKeyValue;

            if (parameterTrack.parentTrack != null)
            {
                var parameters = parameterTrack.parentTrack.GetAllParametersForTrack().ToList();
                var param = parameters.FirstOrDefault(i => i.BuiltInTrackType == parameterTrack.builtinName);

                if (param != null)
                {
                    if (param.KeyChannels != null && param.KeyChannels.Count() > _channel)
                    {
                        luaKeyValue = param.KeyChannels[_channel].DefaultValue;
                    }
                }
            }

            return luaKeyValue;
        }

        /// <summary>
        /// Defaults to the key channel count; it sizes new curves, sets the minimum for
        /// supportsAnimCurve and decides which channels get filled in when curve points become
        /// keys.
        /// </summary>
        public virtual int getAnimCurveChannelCount()
        {
            return getKeyChannelCount();
        }

        /// <summary>
        /// A curve with more channels than needed is accepted, but one with fewer is rejected
        /// unless _allowInsufficientChannels is set.
        /// </summary>
        public virtual bool supportsAnimCurve(GMAnimCurve _curve, bool _allowInsufficientChannels = false)
        {
            if (!allowAnimCurve)
            {
                return false;
            }

            if (_curve == null)
            {
                return false;
            }

            if (!_allowInsufficientChannels && _curve.channels.Count < getAnimCurveChannelCount())
            {
                return false;
            }

            return true;
        }

        public bool hasAnimCurve()
        {
            return getAnimCurve() != null;
        }

        /// <summary>
        /// Only the first channel value of the curve keyframe is examined, so an embedded curve
        /// sitting on a later channel is not reported.
        /// </summary>
        public bool hasEmbeddedAnimCurve()
        {
            var keyframe = getAnimCurveKeyframe();

            if (keyframe == null)
            {
                return false;
            }

            var curveKeyframe = keyframe.First() as AnimCurveKeyframe;

            return curveKeyframe.EmbeddedAnimCurve != null;
        }

        /// <summary>
        /// External means the first channel has a curve whose IsEmbedded flag is false.
        /// </summary>
        public bool hasExternalAnimCurve()
        {
            var keyframe = getAnimCurveKeyframe();

            if (keyframe == null)
            {
                return false;
            }

            var curveKeyframe = keyframe.First() as AnimCurveKeyframe;

            return curveKeyframe?.AnimCurve != null && !curveKeyframe.AnimCurve.IsEmbedded;
        }

        public GMAnimCurve getAnimCurve()
        {
            var keyframe = getAnimCurveKeyframe();

            if (keyframe == null)
            {
                return null;
            }

            var curveKeyframe = keyframe.First() as AnimCurveKeyframe;

            return curveKeyframe.AnimCurve;
        }

        /// <summary>
        /// Walks keyframes from last to first and, inside each, channels from last to first,
        /// returning the first keyframe with any channel holding an AnimCurveKeyframe that has a
        /// curve; so the latest such keyframe wins. Returns null for a resource that is not a
        /// GMParameterTrack or when no keyframe has a curve.
        /// </summary>
        public IKeyframe getAnimCurveKeyframe()
        {
            if (!(Resource is GMParameterTrack))
            {
                return null;
            }

            var keyframes = getKeyframes();

            // The pre-decrement in the indexer makes the loop visit Count-1 down to 0 and stop
            // after index 0.
            for (int k_idx = keyframes.Count; k_idx > 0;)
            {
                var keyframe = keyframes[--k_idx];
                var channelCollection = keyframe.GetChannels();

                if (channelCollection != null)
                {
                    for (int c_idx = channelCollection.Count; c_idx > 0;)
                    {
                        var curveKeyframe = keyframe.GetValue(channelCollection[--c_idx]) as AnimCurveKeyframe;

                        if (curveKeyframe != null && curveKeyframe.AnimCurve != null)
                        {
                            return keyframe;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Fails without a keyframe store, without a curve, or when supportsAnimCurve rejects the
        /// curve. Otherwise it replaces every keyframe on the track with one keyframe at _key
        /// spanning _length, whose channels come from the virtual getAnimCurveKeyframe hook.
        /// </summary>
        public virtual bool setAnimCurve(float _key, float _length, GMAnimCurve _curve, bool _embed)
        {
            var ks = getKeyframeStore();

            if (ks == null)
            {
                return false;
            }

            if (_curve == null)
            {
                return false;
            }

            if (!supportsAnimCurve(_curve))
            {
                return false;
            }

            // The previous curve must be read before the store is replaced, because afterwards
            // getAnimCurve would return the new one.
            var prevCurve = getAnimCurve();

            if (prevCurve != null)
            {
                // Unhooking keeps a later deletion of the old curve from triggering
                // onAnimCurveDeleted, which would remove the new curve keyframe. When _curve is
                // the same object, as in setAnimCurvePoint, the unhook and the hook below leave
                // exactly one subscription.
                prevCurve.OnDeleted -= onAnimCurveDeleted;

                // Change watching is only removed for embedded curves, matching the fact that it
                // is only added when _embed is set.
                if (hasEmbeddedAnimCurve())
                {
                    prevCurve.StopWatchingForChange(onEmbeddedAnimCurveChanged);
                }
            }

            _curve.OnDeleted += onAnimCurveDeleted;

            if (_embed)
            {
                _curve.StartWatchingForChange(onEmbeddedAnimCurveChanged);
            }

            var track = Resource as GMParameterTrack;

            // Working on an undoable clone lets the whole swap be undone; RemoveAll discards any
            // plain keys the track had.
            var newKs = ks.CloneForUndoable(track);

            newKs.RemoveAll();

            // One channel entry is made per key channel, each holding curve data for that channel
            // index.
            int nrCurveChannels = getKeyChannelCount();
            var cvc = new ChannelValueCollection<IKeyframeData>(nrCurveChannels);

            for (int i = 0; i < nrCurveChannels; i++)
            {
                var animCurveKeyframe = getAnimCurveKeyframe(_curve, i, _embed, Resource as GMParameterTrack);
                cvc[i] = animCurveKeyframe;
            }

            var newKeyframe = new Keyframe<IKeyframeData>();

            newKeyframe.Key = _key;
            newKeyframe.Length = _length;
            newKeyframe.Channels = cvc;

            newKs.Add(newKeyframe);

            setKeyframeStore(newKs);

            // data is being modified because we've updated our keystore with curves and key lengths and as such we've changed the state of the track / keys
            return true;
        }

        /// <summary>
        /// Only acts when curves are allowed, none exists yet and _length is positive. It samples
        /// the keys into an embedded curve covering _startKey to _startKey + _length, then installs
        /// it; it returns null if setAnimCurve rejects the curve, for example for too few channels.
        /// </summary>
        public virtual GMAnimCurve convertKeysToAnimCurve(float _startKey, float _length)
        {
            if (!allowAnimCurve || hasAnimCurve())
            {
                return null;
            }
            if (_length <= 0)
            {
                return null;
            }

            var animCurve = createAnimCurveFromKeys(_startKey, _length);


            if (!setAnimCurve(_startKey, _length, animCurve, true))
            {
                return null;
            }

            return animCurve;
        }

        /// <summary>
        /// Each keyframe maps to curve x = (Key - _startKey) / _length; with start 10 and length
        /// 20, a key at 15 lands at x 0.25. With no keyframes the curve is created with flat
        /// default points instead of sampled ones.
        /// </summary>
        public virtual GMAnimCurve createAnimCurveFromKeys(float _startKey, float _length)
        {
            float endKey = _startKey + _length;

            var keyframes = getKeyframes();
            var hasKeys = keyframes != null && keyframes.Count != 0;

            var animCurve = createEmbeddedAnimCurveForTrack(!hasKeys);

            if (hasKeys)
            {
                foreach (var keyframe in keyframes)
                {
                    // Channels are visited in ascending index order so points are added to the
                    // matching curve channel predictably.
                    var indexes = keyframe.GetChannelCollection().Keys.OrderBy(i => i);

                    foreach (var channel in indexes)
                    {
                        // If the first key comes after the range start, its value is also placed
                        // at x 0, so the curve holds that value until the first key; comparisons
                        // are made on snapped keys.
                        if (keyframe == keyframes.First() && SequenceUtils.SnapToKey(keyframe.Key) > SequenceUtils.SnapToKey(_startKey))
                        {
                            storeKeyframeInAnimCurve(keyframe, animCurve, channel, 0);
                        }

                        // Keys outside the range are not clamped, so they yield x below 0 or above
                        // 1.
                        storeKeyframeInAnimCurve(keyframe, animCurve, channel, (keyframe.Key - _startKey) / _length);

                        // Likewise the last key's value is repeated at x 1 when it ends before the
                        // range end.
                        if (keyframe == keyframes.Last() && SequenceUtils.SnapToKey(keyframe.Key) < SequenceUtils.SnapToKey(endKey))
                        {
                            storeKeyframeInAnimCurve(keyframe, animCurve, channel, 1);
                        }
                    }

                }
            }

            return animCurve;
        }

        /// <summary>
        /// Does nothing when the curve lacks the channel; the value comes from the
        /// getAnimCurvePointValueFromKeyframe hook, which yields 0 in this class.
        /// </summary>
        protected virtual void storeKeyframeInAnimCurve(IKeyframe _keyframe, GMAnimCurve _curve, int _channelIdx, float _curvePos)
        {
            var animCurveChannel = _curve.adapter<GMAnimCurveAdapter>().getChannel(_channelIdx);

            if (animCurveChannel == null)
            {
                return;
            }

            var cvc = _keyframe.GetChannelCollection();
            float animCurvePointValue = getAnimCurvePointValueFromKeyframe(cvc[_channelIdx], _channelIdx);

            // Points are appended in call order; nothing here sorts them or merges duplicates at
            // the same x.
            animCurveChannel.points.Add(new CurvePoint(_curvePos, animCurvePointValue));

        }

        /// <summary>
        /// Requires an existing curve; it rebuilds the track's keys from that curve's points in a
        /// fresh store.
        /// </summary>
        public virtual bool convertAnimCurveToKeys()
        {
            if (!allowAnimCurve || !hasAnimCurve())
            {
                return false;
            }

            var track = Resource as GMParameterTrack;

            var keyframes = getKeyframes();
            GMAnimCurve animCurve = null;

            float animCurveKey = 0;
            float animCurveKeyLength = 0;

            // The break only leaves the channel loop, so the outer loop keeps going and the last
            // keyframe holding a curve supplies the curve, key and length; inside a keyframe the
            // highest channel index is taken.
            for (int k_idx = 0; k_idx < keyframes.Count; k_idx++)
            {
                var keyframe = keyframes[k_idx];
                var channelCollection = keyframe.GetChannels();

                if (channelCollection != null)
                {
                    for (int c_idx = channelCollection.Count - 1; c_idx >= 0; c_idx--)
                    {
                        var curveKeyframe = keyframe.GetValue(channelCollection[c_idx]) as AnimCurveKeyframe;

                        if (curveKeyframe != null && curveKeyframe.AnimCurve != null)
                        {
                            animCurve = curveKeyframe.AnimCurve;
                            animCurveKey = keyframe.Key;
                            animCurveKeyLength = keyframe.Length;
                            break;
                        }
                    }
                }
            }

            if (animCurve == null)
            {
                // no animation curve found
                return false;
            }

            var newKs = createEmptyKeyframeStore();
            convertAnimCurvePointsToKeystore(newKs, animCurve, animCurveKey, animCurveKeyLength);

            setKeyframeStore(newKs);

            return true;
        }

        /// <summary>
        /// Inverts the mapping with key = SnapToKey(x * length + start); with start 10 and length
        /// 20, a point at x 0.5 becomes key 20. Points from different channels that snap to the
        /// same key end up in one keyframe.
        /// </summary>
        public virtual void convertAnimCurvePointsToKeystore(IKeyframeStore _keystore, GMAnimCurve _curve, float _curveKey, float _curveKeyLength)
        {
            for (int i = 0; i < _curve.channels.Count; i++)
            {
                foreach (var channelPoint in _curve.channels[i].points)
                {
                    float key = SequenceUtils.SnapToKey((channelPoint.x * _curveKeyLength) + _curveKey);

                    _keystore.Set(key, i, getKeyframeFromAnimCurvePointValue(channelPoint.y, i), false);
                }
            }

            // Fill in empty channels, if any
            foreach (var keyframe in _keystore.GetKeyframes())
            {
                var channels = keyframe.GetChannelCollection();
            
				for (int i = 0; i < getAnimCurveChannelCount(); i++)
				{
					if (!channels.ContainsKey(i))
					{
                        _keystore.Set(keyframe.Key, i, getKeyframeFromAnimCurvePointValue(0, i), false);
					}
				}
			}
        }

        /// <summary>
        /// Hook turning one channel's keyframe data into a curve y; subclasses supply the real
        /// conversion.
        /// </summary>
        public virtual float getAnimCurvePointValueFromKeyframe(IKeyframeData _keyframe, int _channelIdx)
        {
            return 0;
        }

        /// <summary>
        /// Hook turning a curve y back into keyframe data for a channel; the null returned here is
        /// what gets stored unless overridden.
        /// </summary>
        public virtual IKeyframeData getKeyframeFromAnimCurvePointValue(float _pointValue, int _channelIdx)
        {
            return null;
        }

        /// <summary>
        /// Hook building the per-channel data that points a keyframe at _curve, embedded or not.
        /// </summary>
        public virtual IKeyframeData getAnimCurveKeyframe(GMAnimCurve _curve, int _channelIdx, bool _embed, GMParameterTrack _realTrackId)
        {
            return null;
        }

        /// <summary>
        /// Builds an unsaved curve parented to this track and its project; _initPoints asks for
        /// flat default points on each channel.
        /// </summary>
        protected GMAnimCurve createEmbeddedAnimCurveForTrack(bool _initPoints)
        {
            var track = Resource as GMParameterTrack;

            // Linear interpolation is chosen when the track has keys but hasCreationKeys is false;
            // otherwise centripetal Catmull-Rom is used.
            var creation = getKeyframes().Count != 0 && !hasCreationKeys();

            var curveType = eAnimCurveType.CentripetalCatmullRom;

            if (creation)
            {
                curveType = eAnimCurveType.Linear;
            }

            var newCurve = new GMAnimCurve
            {
                function = curveType,
                parent = track,
                project = track.project
            };

            createDefaultAnimCurveChannelsForTrack(newCurve, curveType, _initPoints);

            return newCurve;
        }

        /// <summary>
        /// Appends channels from the curve's current count up to getAnimCurveChannelCount, so a
        /// curve that already has enough channels gets none. Names, colours and default values come
        /// from the first built-in parameter's AnimCurveChannels, else its KeyChannels, else a
        /// generic name and the curve's default colour list. With _keepExistingChannels the curve's
        /// name and function are left alone.
        /// </summary>
        public void createDefaultAnimCurveChannelsForTrack(GMAnimCurve _curve, eAnimCurveType _curveType, bool _addDefaultPoints, bool _keepExistingChannels = false)
        {
            var track = Resource as GMParameterTrack;

            SequenceParameter sp = null;
            var parameters = track.GetBuiltinParametersForTrack();
            if (parameters.Count() != 0)
            {
                sp = parameters.First();
            }

            int oriChannelCount = _curve.channels.Count;

            if (!_keepExistingChannels)
            {
                var name = sp?.DisplayName;
                // A localisable display name is used when the language table has it; otherwise the
                // curve takes the track's name.
                _curve.name = (!string.IsNullOrEmpty(name) && Language.HasString(name))
                    ? Language.GetString(name)
                    : track.name;

                _curve.function = _curveType;
            }

            int nrChannels = getAnimCurveChannelCount();

            for (int i = oriChannelCount; i < nrChannels; i++)
            {
                float defaultValue;
                var channel = new GMAnimCurveChannel();
                if (sp != null && sp.AnimCurveChannels?.Count() > i)
                {
                    channel.colour = sp.AnimCurveChannels[i].ChannelColour.Value;
                    defaultValue = sp.AnimCurveChannels[i].DefaultValue;
                    channel.name = Language.GetString(sp.AnimCurveChannels[i].LocalizedChannelName);
                }
                else if (sp != null && sp.KeyChannels.Count() > i)
                {
                    channel.colour = sp.KeyChannels[i].ChannelColour.Value;
                    channel.name = Language.GetString(sp.KeyChannels[i].LocalizedChannelName);
                    // Key channel defaults are untyped objects, so a value Convert.ToSingle cannot
                    // handle falls back to 0.
                    try
                    {
                        defaultValue = Convert.ToSingle(sp.KeyChannels[i].DefaultValue);
                    }
                    catch (Exception)
                    {
                        defaultValue = 0;
                    }
                }
                else
                {
                    channel.colour = _curve.DefaultChannelColours[i];
                    channel.name = Language.GetString("Track_Param_Channel_Generic", i);
                    defaultValue = 0;
                }

                // The two points at x 0 and x 1 give each new channel a flat line at its default
                // value, and the channel is marked dirty.
                if (_addDefaultPoints)
                {
                    channel.points.Add(new CurvePoint(0, defaultValue, -0.1f, 0, 0.1f, 0));
                    channel.points.Add(new CurvePoint(1, defaultValue, -0.1f, 0, 0.1f, 0));
                    channel.adapter<GMAnimCurveChannelAdapter>().SetDirty();
                }

                _curve.AddChannel(channel, -1);
            }
        }

        /// <summary>
        /// Creates a dope sheet key covering the keyframe's key, stretch and length, tied to the
        /// curve on the keyframe's first channel. While the key exists, curve changes whose
        /// property name starts with "channels" are forwarded to the dope sheet when it has
        /// listeners. If no curve is found, the debugger is triggered and the key is still
        /// returned.
        /// </summary>
        public SequenceDopeSheetKey getAnimCurveDopeSheetKey(SequenceDopeSheet _dopesheet, IKeyframe _keyframe)
        {
            var key = new AnimCurveDopeKey(_dopesheet, Resource as GMBaseTrack, _keyframe.Key, _keyframe.Stretch, _keyframe.Length, _keyframe);


            var ch0 = _keyframe.First() as AnimCurveKeyframe;

            var curve = ch0.AnimCurve ?? ch0.AnimCurve;

            if (curve == null)
            {
                YYDebug.BreakDebugger("failed to find animation curve by id " + ch0.AnimCurve + " (probably embedded)");
            }
            else
            {
                ChangedEventCallback animCurveChanged = (_sender, _propertyname) =>
                {
                    if (_propertyname.StartsWith("channels") && _dopesheet.OnAnimationCurveUpdated.HasListeners)
                    {
                        _dopesheet.OnAnimationCurveUpdated.Throw(_propertyname);
                    }
                };

                curve.StartWatchingForChange(animCurveChanged);

                // Unhooking when the key is destroyed keeps the curve from calling into a dope
                // sheet key that no longer exists.
                key.OnDestroyed.DoEveryTime((GUIBase a) =>
                {
                    curve.StopWatchingForChange(animCurveChanged);
                });
            }

            key.StyleName = "dope_sheet_key_animcurve";

            return key;
        }

        /// <summary>
        /// Gives each keyframe whose first channel holds a curve its own embedded copy: the curve
        /// is duplicated, topped up with default channels while keeping its name and function,
        /// trimmed to getAnimCurveChannelCount channels and reparented to this track. The results
        /// are written into an undoable clone, keeping each keyframe's key, stretch and length.
        /// </summary>
        public void convertAnimCurveKeysToEmbedded()
        {
            if (!allowAnimCurve || !hasAnimCurve())
            {
                return;
            }

            var track = Resource as GMParameterTrack;

            var ks = getKeyframeStore();

            if (ks == null || ks.GetKeyframes().Count == 0)
            {
                return;
            }

            var newKs = ks.CloneForUndoable(track);

            var nrCurveChannels = getAnimCurveChannelCount();

            foreach (var keyframe in ks.GetKeyframes())
            {
                var ich0 = keyframe.First() as AnimCurveKeyframe;

                if (ich0 != null)
                {
                    var eac = (GMAnimCurve)ich0.AnimCurve.DuplicateSimple();
                    createDefaultAnimCurveChannelsForTrack(eac, eac.function, true, true);

                    // Deleting from the end keeps the indices of channels not yet visited
                    // unchanged.
                    for (int i = eac.channels.Count - 1; i >= nrCurveChannels; i--)
                    {
                        eac.DeleteChannel(eac.channels[i]);
                    }

                    eac.parent = track;
                    eac.project = track.project;

                    var cvc = keyframe.GetChannelCollection();

                    // Only channels that already hold a curve are rewritten; other channels keep
                    // the cloned data.
                    foreach (var index in cvc.Keys.OrderBy(i => i))
                    {
                        if (cvc[index] is AnimCurveKeyframe evaluateChannel && evaluateChannel.AnimCurve != null)
                        {
                            var animCurveKeyframe = getAnimCurveKeyframe(eac, index, true, Resource as GMParameterTrack);

                            newKs.Set(keyframe.Key, index, animCurveKeyframe, keyframe.Stretch, keyframe.Length);
                        }
                    }
                }
            }

            setKeyframeStore(newKs);
        }

        /// <summary>
        /// Sets a curve value at a timeline key, stretching the curve span when the key falls
        /// outside it. With start 10 and length 20, a key of 5 gives a new start of 5 and a size of
        /// 25, existing points get offset 0.2 and scale 0.8, and the clamped x of 0 is where the
        /// key now sits. A key of 40 gives a size of 30, scale 20/30 and x 1.
        /// </summary>
        public void setAnimCurvePoint(float _key, int _channel, object _value)
        {
            var keyframe = getAnimCurveKeyframe();

            if (keyframe == null)
            {
                return;
            }

            var internalKeyframe = keyframe.First() as AnimCurveKeyframe;

            if (internalKeyframe == null || internalKeyframe.AnimCurve == null)
            {
                return;
            }

            float animCurveX = Math.Max(0, Math.Min(1, (_key - keyframe.Key) / keyframe.Length));
            float curveKeyEndPos = keyframe.Key + keyframe.Length;
            float curveStartPos = keyframe.Key;
            float curveScaleSize = keyframe.Length;

            // we're updating outside the keyframe length so scale the curve and determine new start position and scale
            if (_key < keyframe.Key)
            {
                curveStartPos = _key;
                curveScaleSize += keyframe.Key - curveStartPos;
                internalKeyframe.AnimCurve.adapter<GMAnimCurveAdapter>().offsetAndScalePointsX((keyframe.Key - curveStartPos) / curveScaleSize, keyframe.Length / curveScaleSize);
            }
            else if (_key > curveKeyEndPos)
            {
                curveScaleSize = keyframe.Length + (_key - curveKeyEndPos);
                internalKeyframe.AnimCurve.adapter<GMAnimCurveAdapter>().offsetAndScalePointsX(0, keyframe.Length / curveScaleSize);
            }

            // The point is written before setAnimCurve so that the reinstalled keyframe, with its
            // new start and size, carries it; the embedded flag is kept as it was.
            setOrUpdateCurveChannelPoint(internalKeyframe, animCurveX, _value, _channel);
            setAnimCurve(curveStartPos, curveScaleSize, internalKeyframe.AnimCurve, internalKeyframe.AnimCurve.IsEmbedded);
        }

        protected virtual void setOrUpdateCurveChannelPoint(AnimCurveKeyframe _keyframe, float _curveX, object _value, int _channel)
        {
            // _value must be a boxed float; unboxing any other type throws InvalidCastException.
            float floatValue = (float)_value;

            _keyframe.AnimCurve.adapter<GMAnimCurveAdapter>().setOrUpdateChannelPoint(_curveX, floatValue, _channel);
        }

        /// <summary>
        /// Returns a list of curve points at a given key (if any)
        /// </summary>
        public List<CurvePoint> getAnimCurvePoints(float _key, int _channel)
        {
            // Unlike setAnimCurvePoint, the curve x here is not clamped, so keys outside the span
            // look up x values below 0 or above 1.
            var keyframe = getAnimCurveKeyframe();

            if (keyframe == null)
            {
                return null;
            }

            var internalKeyframe = keyframe.First() as AnimCurveKeyframe;

            if (internalKeyframe == null || internalKeyframe.AnimCurve == null)
            {
                return null;
            }

            float animCurveX = (_key - keyframe.Key) / keyframe.Length;

            return internalKeyframe.AnimCurve.adapter<GMAnimCurveAdapter>().getPointsAtPosition(animCurveX, _channel);
        }

        /// <summary>
        /// After removing points at the mapped x, the curve is reinstalled with the same span so
        /// the change goes through an undoable store swap.
        /// </summary>
        public void removeAnimCurvePoints(float _key)
        {
            var keyframe = getAnimCurveKeyframe();

            if (keyframe == null)
            {
                return;
            }

            var internalKeyframe = keyframe.First() as AnimCurveKeyframe;

            if (internalKeyframe == null || internalKeyframe.AnimCurve == null)
            {
                return;
            }

            float animCurveX = (_key - keyframe.Key) / keyframe.Length;

            removeCurvePointsAtPosition(internalKeyframe, animCurveX);
            setAnimCurve(keyframe.Key, keyframe.Length, internalKeyframe.AnimCurve, internalKeyframe.AnimCurve.IsEmbedded);
        }

        protected virtual void removeCurvePointsAtPosition(AnimCurveKeyframe _keyframe, float _curveX)
        {
            _keyframe.AnimCurve.adapter<GMAnimCurveAdapter>().removePointsAtPosition(_curveX);
        }

        /// <summary>
        /// Uses the same unclamped key-to-x mapping as getAnimCurvePoints.
        /// </summary>
        public bool hasAnyAnimCurvePointAtPosition(float _key)
        {
            var keyframe = getAnimCurveKeyframe();

            if (keyframe == null)
            {
                return false;
            }

            var internalKeyframe = keyframe.First() as AnimCurveKeyframe;

            if (internalKeyframe == null || internalKeyframe.AnimCurve == null)
            {
                return false;
            }

            float animCurveX = (_key - keyframe.Key) / keyframe.Length;

            return internalKeyframe.AnimCurve.adapter<GMAnimCurveAdapter>().hasAnyAnimCurvePointsAtPosition(animCurveX);
        }

        /// <summary>
        /// Subscribed in setAnimCurve and PostDeserialise; deleting the curve removes whichever
        /// keyframe currently holds a curve.
        /// </summary>
        void onAnimCurveDeleted(object _sender)
        {
            var keyframe = getAnimCurveKeyframe();

            if (keyframe != null)
            {
                removeKeyframe(keyframe.Key);
            }
        }

        /// <summary>
        /// Finds the changed curve from the sender or from a channel's parent curve and ignores
        /// curves not parented to a parameter track. Each channel whose embedded curve is a
        /// different object then gets its own duplicate of the changed curve, parented to that
        /// track.
        /// </summary>
        void onEmbeddedAnimCurveChanged(object _sender, string _property)
        {
            GMAnimCurve curve = null;

            if (_sender is GMAnimCurve)
            {
                curve = _sender as GMAnimCurve;
            }
            else if (_sender is GMAnimCurveChannel)
            {
                var channel = _sender as GMAnimCurveChannel;

                if (channel != null && channel.parent != null && channel.parent is GMAnimCurve)
                {
                    curve = channel.parent as GMAnimCurve;
                }
            }

            if (curve == null)
            {
                return;
            }

            var track = curve.parent as GMParameterTrack;

            if (track == null)
            {
                return;
            }

            var keyframe = getAnimCurveKeyframe();

            if (keyframe == null)
            {
                return;
            }

            // Watching is paused while duplicating so any change events raised during the copy do
            // not re-enter this handler.
            curve.StopWatchingForChange(onEmbeddedAnimCurveChanged);

            for (int i = 0; i < getKeyChannelCount(); i++)
            {
                var curveKeyframe = keyframe.GetValue(i) as AnimCurveKeyframe;

                if (curveKeyframe != null && curveKeyframe.EmbeddedAnimCurve != null && curveKeyframe.EmbeddedAnimCurve != curve)
                {
                    var dupCurve = curve.DuplicateSimple() as GMAnimCurve;
                    dupCurve.parent = track;
                    dupCurve.project = track.project;

                    curveKeyframe.EmbeddedAnimCurve = dupCurve;
                }
            }

            curve.StartWatchingForChange(onEmbeddedAnimCurveChanged);
        }

        /// <summary>
        /// True only when the resource is a parameter track and at least one of its built-in
        /// parameters has CreateOnInit set.
        /// </summary>
        public bool isCreationTrack()
        {
            var track = Resource as GMParameterTrack;

            if (track == null)
            {
                return false;
            }

            var parameters = track.GetBuiltinParametersForTrack();

            if (parameters.Count() != 0)
            {
                return parameters.Any(p => p.CreateOnInit);
            }

            return false;
        }

        /// <summary>
        /// After loading, reattaches the handlers that setAnimCurve would otherwise have attached:
        /// OnDeleted for any curve, and change watching only for an embedded one, once base
        /// deserialisation has run.
        /// </summary>
        public override void PostDeserialise(GMProject _project)
        {
            base.PostDeserialise(_project);

            var hasEmbeddedAnimCurve = this.hasEmbeddedAnimCurve();
            var animCurve = getAnimCurve();

            if (animCurve != null)
            {
                animCurve.OnDeleted += onAnimCurveDeleted;

                if (hasEmbeddedAnimCurve)
                {
                    animCurve.StartWatchingForChange(onEmbeddedAnimCurveChanged);
                }
            }
        }
    }
}
