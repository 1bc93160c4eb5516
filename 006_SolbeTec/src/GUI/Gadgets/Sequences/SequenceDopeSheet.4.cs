/*
 * Implements the dope sheet's keyframe editing commands at a playhead position: pasting clipboard
 * keys, and adding, removing, splitting and trimming keys. Each command pairs a
 * GetTargetTracksFor… method, which builds its target tracks from the current track and key
 * selection, with an action method. The action method wraps its edits in an UndoManager action
 * over the touched track resources. Target lists skip locked tracks and tracks that carry an anim
 * curve. They take parameter tracks directly and, when a track allows children, its parameter
 * children too. Callers may pass a precomputed target list to skip the selection lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core;
using SolbeTec.Core.Actions;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Wrapping;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Gadgets.Sequences.Tracks;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Extensions;
using SolbeTec.YYIDE;

namespace SolbeTec.GUI.Gadgets.Sequences
{
	public partial class SequenceDopeSheet : DopeSheet, ISnappableWidget, ISequenceAnimCurveHost
	{
		public void PasteKeys(float _targetPosition)
		{
			// Targets are computed once, outside the undo delegate, so the undo record and the
			// paste see the same tracks.
			IList<IDopeSheetModel> targetTracksForKeyPasting = GetTargetTracksForKeyPasting();
			UndoManager.DoUndoableAction("Paste keys", targetTracksForKeyPasting.Select((IDopeSheetModel i) => i.Resource).ToList(), delegate
			{
				// The warning is suppressed only when SelectedTracks exists but is empty; if it is
				// null, null == 0 is false and warnings are shown.
				PasteKeys(_targetPosition, targetTracksForKeyPasting, SelectedTracks?.Count == 0);
			});
		}

		/// <summary>
		/// Matches every target track against every clipboard entry. An entry is pasted onto the
		/// track itself when the track supports its keyframe type, or else onto a parameter child
		/// named by the entry. `flag` records any entry or keyframe that could not be pasted, and
		/// one warning is shown at the end unless suppressed.
		/// </summary>
		public void PasteKeys(float _targetPosition, IList<IDopeSheetModel> _targetTracks, bool _suppressWarning)
		{
			// An empty clipboard or an empty target list returns silently, without a warning.
			if (m_keyClipboard == null || m_keyClipboard.IsEmpty())
			{
				return;
			}
			if (_targetTracks == null || _targetTracks.Count == 0)
			{
				return;
			}
			bool flag = false;
			foreach (IDopeSheetModel _targetTrack in _targetTracks)
			{
				if (_targetTrack == null || _targetTrack.Resource == null)
				{
					continue;
				}
				GMBaseTrack resource = _targetTrack.Resource;
				if (resource == null)
				{
					continue;
				}
				GMTrackAdapter gMTrackAdapter = resource.adapter<GMTrackAdapter>();
				SequenceExtensionManager.GetExtensionForTrackType(resource.GetType());
				// The track's default asset is used below to reject asset keyframes that point at
				// a different asset.
				ResourceBase defaultResource = resource.getDefaultResource();
				foreach (SequenceKeyClipboard.ClipboardTrack entry in m_keyClipboard.Entries)
				{
					if (entry.Keyframes.Count == 0)
					{
						continue;
					}
					if (gMTrackAdapter.supportsKeyframe(entry.KeyframeType))
					{
						// The keyframe type fits but the track type name differs, so the entry is
						// skipped and reported.
						if (entry.TrackType != resource.builtinName)
						{
							flag = true;
							continue;
						}
						GMParameterTrackAdapter gMParameterTrackAdapter = resource.adapter<GMParameterTrackAdapter>();
						// A plain-key entry is not pasted over a track that currently holds an
						// anim curve. If the track has no parameter adapter, flag2 is null and the
						// check passes.
						if (!entry.HasAnimCurve)
						{
							bool? flag2 = gMParameterTrackAdapter?.hasAnimCurve();
							if (flag2.GetValueOrDefault())
							{
								flag = true;
								continue;
							}
						}
						// Anim curve entries replace the track's keys entirely. Only the first
						// clipboard keyframe is written, at its own key and not offset by
						// _targetPosition, and it keeps its stretch flag.
						if (entry.HasAnimCurve)
						{
							gMTrackAdapter.removeAllKeyframes();
							IKeyframe pasteKeyframe = entry.Keyframes.First();
							gMTrackAdapter.setKeyframe(pasteKeyframe.Key, pasteKeyframe.GetChannelCollection(), pasteKeyframe.Stretch, pasteKeyframe.Length, pasteKeyframe.Disabled);
							continue;
						}
						// flag3 makes the destination range clip happen at most once per entry,
						// and only when a keyframe is accepted, so an entry whose keys are all
						// rejected leaves existing keys untouched.
						bool flag3 = false;
						List<float> list = new List<float>();
						foreach (IKeyframe keyframe in entry.Keyframes)
						{
							bool flag4 = true;
							// A keyframe is rejected only when its first channel is an
							// AssetKeyframe whose Id is set and differs from the track's default
							// asset. Tracks without a default asset accept every keyframe.
							if (defaultResource != null)
							{
								ResourceBase resourceBase = null;
								if (keyframe.First() is AssetKeyframe)
								{
									resourceBase = (keyframe.First() as AssetKeyframe).Id;
								}
								if (resourceBase != null && resourceBase != defaultResource)
								{
									flag4 = false;
								}
							}
							if (flag4)
							{
								if (!flag3)
								{
									// Example: with a target of 10 and entry bounds of 2..6, keys
									// in 12..16 are clipped before writing, so pasted keys do not
									// interleave with old ones in that span.
									gMTrackAdapter.clipKeysInRange(_targetPosition + entry.BoundsMin, _targetPosition + entry.BoundsMax);
									flag3 = true;
								}
								if (keyframe.Stretch)
								{
									list.Add(_targetPosition + keyframe.Key);
								}
								// Keys are written unstretched; stretch is restored below once all
								// the entry's keys are in place.
								gMTrackAdapter.setKeyframe(_targetPosition + keyframe.Key, keyframe.GetChannelCollection(), false, keyframe.Length, keyframe.Disabled);
							}
							else
							{
								flag = true;
							}
						}
						// Stretch is re-enabled only where the store's stretched length, computed
						// up to the sequence length, does not exceed the key's own length. For
						// example, a key of length 4 whose stretched length is 3 gets Stretch; one
						// whose stretched length is 8 stays unstretched.
						if (list.Count > 0)
						{
							float length = Sequence.length;
							IKeyframeStore keyframeStore = gMTrackAdapter.getKeyframeStore();
							IReadOnlyList<IKeyframe> keyframes = keyframeStore.GetKeyframes();
							foreach (float stretchedKeyframeKeys in list)
							{
								// Keys are found by exact float equality against the same sum that
								// was passed to setKeyframe. A key that is not found is simply
								// skipped.
								IKeyframe iKeyframe = keyframes.FirstOrDefault((IKeyframe _kf) => _kf.Key == stretchedKeyframeKeys);
								if (iKeyframe != null && keyframeStore.GetLengthOfStretched(iKeyframe.Key, length) <= iKeyframe.Length)
								{
									iKeyframe.Stretch = true;
								}
							}
							// The store is written back so the Stretch changes reach the track.
							gMTrackAdapter.setKeyframeStore(keyframeStore);
						}
					}
					else if (gMTrackAdapter.allowParameters)
					{
						// The track does not support this keyframe type but accepts parameters.
						// The entry goes to the parameter child named TrackName. If none exists,
						// one is created from the extension's parameter list when both type and
						// name match, and it inherits the parent's colour.
						GMBaseTrack parameterByName = gMTrackAdapter.getParameterByName(entry.TrackName);
						if (parameterByName == null && SequenceExtensionManager.TryGetParameters(resource, out IList<SequenceParameter> _parameters))
						{
							foreach (SequenceParameter _parameter in _parameters)
							{
								if (_parameter.BuiltInTrackType == entry.TrackType && _parameter.ParameterName == entry.TrackName)
								{
									parameterByName = SequenceExtensionManager.AddParameterTrack(resource, _parameter);
									parameterByName.trackColour = resource.trackColour;
									break;
								}
							}
						}
						// With no existing or creatable parameter track, the entry is skipped and
						// reported.
						if (parameterByName == null)
						{
							flag = true;
							continue;
						}
						GMParameterTrackAdapter gMParameterTrackAdapter2 = parameterByName.adapter<GMParameterTrackAdapter>();
						// Pasting is refused when the parameter track already has keys and either
						// the entry or the track involves an anim curve. An empty parameter track
						// accepts any entry.
						if (gMParameterTrackAdapter2 != null && gMParameterTrackAdapter2.getKeyframes().Count != 0 && (entry.HasAnimCurve || gMParameterTrackAdapter2.hasAnimCurve()))
						{
							flag = true;
							continue;
						}
						GMTrackAdapter gMTrackAdapter2 = parameterByName.adapter<GMTrackAdapter>();
						// On this path the range is always clipped, and every keyframe is pasted
						// with its stretch flag and without the asset check.
						gMTrackAdapter2.clipKeysInRange(_targetPosition + entry.BoundsMin, _targetPosition + entry.BoundsMax);
						foreach (IKeyframe keyframe2 in entry.Keyframes)
						{
							gMTrackAdapter2.setKeyframe(_targetPosition + keyframe2.Key, keyframe2.GetChannelCollection(), keyframe2.Stretch, keyframe2.Length, keyframe2.Disabled);
						}
					}
				}
			}
			if (flag && !_suppressWarning)
			{
				MessageDialog.ShowWarning("ContextMenu_PasteKeys", "ContextMenu_PasteKeysWarning", null, true);
			}
		}

		/// <summary>
		/// With no clipboard this does nothing.
		/// </summary>
		public void ClearKeyClipboard()
		{
			if (m_keyClipboard != null)
			{
				m_keyClipboard.Clear();
			}
		}

		/// <summary>
		/// Collects parameter tracks for adding a key, first from selected tracks and then from the
		/// owner tracks of selected keys. AnimCurveDopeKey keys, locked tracks and tracks with an
		/// anim curve are skipped. Container tracks add their unlocked, curve-free parameter
		/// children when _includeChildren is set. _headPos is not read. A track can appear twice if
		/// it is selected and also owns a selected key.
		/// </summary>
		public List<GMBaseTrack> GetTargetTracksForAddKey(float _headPos, bool _includeChildren = true)
		{
			List<GMBaseTrack> list = new List<GMBaseTrack>();
			if (SelectedTracks != null && SelectedTracks.Count > 0)
			{
				foreach (IDopeSheetModel selectedTrack in SelectedTracks)
				{
					if (selectedTrack.IsLocked)
					{
						continue;
					}
					bool? flag = selectedTrack.Resource?.adapter<GMParameterTrackAdapter>()?.hasAnimCurve();
					if (!flag.GetValueOrDefault())
					{
						GMBaseTrack resource = selectedTrack.Resource;
						GMTrackAdapter gMTrackAdapter = resource?.adapter<GMTrackAdapter>();
						if (gMTrackAdapter != null)
						{
							if (gMTrackAdapter.isParameterTrack)
							{
								list.Add(resource);
							}
							if (gMTrackAdapter.allowChildren && _includeChildren)
							{
								// The child loop for selected tracks checks the child's anim
								// curve, like the child loop for selected keys below.
								foreach (GMBaseTrack track in resource.tracks)
								{
									if (!track.adapter<GMTrackAdapter>().hasModifier<LockedModifier>() && !(track.adapter<GMParameterTrackAdapter>()?.hasAnimCurve()).GetValueOrDefault() && track.adapter<GMTrackAdapter>().isParameterTrack)
									{
										list.Add(track);
									}
								}
							}
						}
					}
				}
			}
			if (SelectedKeys != null && SelectedKeys.Count > 0)
			{
				foreach (DopeSheetKey selectedKey in SelectedKeys)
				{
					// Locked keys and anim curve keys contribute no tracks.
					if (selectedKey.KeyLocked || selectedKey is AnimCurveDopeKey)
					{
						continue;
					}
					GMBaseTrack resource2 = selectedKey.OwnerTrack.Resource;
					bool? flag = resource2.adapter<GMParameterTrackAdapter>()?.hasAnimCurve();
					if (!flag.GetValueOrDefault())
					{
						GMTrackAdapter gMTrackAdapter2 = resource2?.adapter<GMTrackAdapter>();
						if (gMTrackAdapter2 != null)
						{
							if (gMTrackAdapter2.isParameterTrack)
							{
								list.Add(resource2);
							}
							if (gMTrackAdapter2.allowChildren && _includeChildren)
							{
								foreach (GMBaseTrack track2 in resource2.tracks)
								{
									if (!track2.adapter<GMTrackAdapter>().hasModifier<LockedModifier>())
									{
										flag = track2.adapter<GMParameterTrackAdapter>()?.hasAnimCurve();
										if (!flag.GetValueOrDefault() && track2.adapter<GMTrackAdapter>().isParameterTrack)
										{
											list.Add(track2);
										}
									}
								}
							}
						}
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Runs in two phases. First, on each target that allows parameters, it creates any missing
		/// CreateOnInit parameter tracks (built-in plus extension parameters) and appends them to
		/// the target list, extending a list the caller passed in. Then, inside the undo action, it
		/// keys every channel of every target at _headPos and selects the new keys. Parameter track
		/// creation happens before, and outside, the undo action.
		/// </summary>
		public void AddKey(float _headPos, List<GMBaseTrack> _targetTracks = null, bool _includeChildren = true)
		{
			if (_targetTracks == null)
			{
				_targetTracks = GetTargetTracksForAddKey(_headPos, _includeChildren);
			}
			if (_targetTracks.Count == 0)
			{
				return;
			}
			List<GMBaseTrack> list = new List<GMBaseTrack>();
			foreach (GMBaseTrack _targetTrack in _targetTracks)
			{
				GMTrackAdapter gMTrackAdapter = _targetTrack.adapter<GMTrackAdapter>();
				if (!gMTrackAdapter.allowParameters)
				{
					continue;
				}
				SequenceExtensionManager.TryGetParameters(_targetTrack, out IList<SequenceParameter> _parameters);
				List<SequenceParameter> list2 = SequenceExtensionManager.GetBuiltInParameters().ToList();
				list2.AddRange(_parameters);
				if (list2.Count == 0)
				{
					continue;
				}
				// Ordering by localised display name fixes the order in which new parameter tracks
				// are created.
				foreach (SequenceParameter item in from _p in list2
					orderby Language.GetString(_p.DisplayName)
					select _p)
				{
					if (item.CreateOnInit && gMTrackAdapter.getParameterByName(item.ParameterName) == null)
					{
						GMBaseTrack item2 = SequenceExtensionManager.AddParameterTrack(_targetTrack, item);
						list.Add(item2);
					}
				}
			}
			_targetTracks.AddRange(list);
			// Distinct() is applied only to the undo resource list; the loop below walks
			// _targetTracks as is.
			UndoManager.DoUndoableAction("Add keys", _targetTracks.Distinct(), delegate
			{
				// Existing key selection is cleared so only the keys made here end up selected.
				Tracks.TrackPanel.DeselectAllKeys();
				foreach (GMBaseTrack _track in _targetTracks)
				{
					GMTrackAdapter gMTrackAdapter2 = _track.adapter<GMTrackAdapter>();
					ResourceBase defaultResource2 = _track.getDefaultResource();
					int keyChannelCount = gMTrackAdapter2.getKeyChannelCount();
					for (int i = 0; i < keyChannelCount; i++)
					{
						// Tracks with a default asset get an asset key whose length is the asset
						// duration, but never less than 1. For example, a duration of 0.5 gives a
						// length of 1.
						if (defaultResource2 != null)
						{
							float number = defaultResource2.adapter<IDEResourceAdapter>().getAssetDuration();
							gMTrackAdapter2.setKeyframeAndUpdateCreationStatus(_headPos, i, defaultResource2, false, Math.Max(1f, number), false);
						}
						else
						{
							// Under AutoRecord, or on a creation track, the key takes the track's
							// current value with length 1. Otherwise the value comes from the
							// hierarchy's field editor for that channel.
							if (AutoRecord || _track.isCreationTrack)
							{
								gMTrackAdapter2.addKeyframeWithCurrentValue(_headPos, i, 1f, Length, false, false, true);
								gMTrackAdapter2.setKeyframeIsCreationKey(_headPos, false);
							}
							else
							{
								object trackChannelFieldEditorCurrentValue = ((SequenceDopeSheetHierarchy)Hierarchy).GetTrackChannelFieldEditorCurrentValue(_track, i);
								gMTrackAdapter2.setKeyframeAndUpdateCreationStatus(_headPos, i, trackChannelFieldEditorCurrentValue);
							}
						}
					}
					// A creation track's first key clears its creation-key status, and the track
					// stops being a creation track.
					if (_track.isCreationTrack)
					{
						gMTrackAdapter2.setKeyframeIsCreationKey(_headPos, false);
						_track.isCreationTrack = false;
					}
					// Without AutoRecord, the hierarchy's pending deltas for the track are reset
					// once its key has been written.
					if (!AutoRecord)
					{
						((SequenceDopeSheetHierarchy)Hierarchy).ResetTrackDeltas(_track);
					}
					// The key at _headPos, if present, is added to the selection without clearing
					// keys already selected in this loop.
					IKeyframe thisOrNullKeyframe = gMTrackAdapter2.getThisOrNullKeyframe(_headPos);
					if (thisOrNullKeyframe != null)
					{
						SelectKey(_track, thisOrNullKeyframe.id, false);
					}
				}
			});
			// The view is refreshed after the undo action has run.
			UpdateTracks(Sequence);
		}

		/// <summary>
		/// Builds removal targets as track and position pairs, processing selected keys first and
		/// then selected tracks. A selected key's own track is paired with that key's position, but
		/// its children, and all selected tracks and their children, are paired with _headPos.
		/// Container children here do not depend on any _includeChildren flag.
		/// </summary>
		public List<KeyValuePair<GMBaseTrack, float>> GetTargetTracksForRemoveKey(float _headPos)
		{
			List<KeyValuePair<GMBaseTrack, float>> list = new List<KeyValuePair<GMBaseTrack, float>>();
			if (SelectedKeys != null && SelectedKeys.Count > 0)
			{
				foreach (DopeSheetKey selectedKey in SelectedKeys)
				{
					if (selectedKey.KeyLocked || selectedKey is AnimCurveDopeKey)
					{
						continue;
					}
					GMBaseTrack resource = selectedKey.OwnerTrack.Resource;
					bool? flag = resource.adapter<GMParameterTrackAdapter>()?.hasAnimCurve();
					if (!flag.GetValueOrDefault())
					{
						GMTrackAdapter gMTrackAdapter = resource?.adapter<GMTrackAdapter>();
						if (gMTrackAdapter != null)
						{
							if (gMTrackAdapter.isParameterTrack)
							{
								list.Add(new KeyValuePair<GMBaseTrack, float>(resource, selectedKey.Key));
							}
							// Non-container tracks stop here; containers go on to add their
							// unlocked, curve-free parameter children.
							if (!gMTrackAdapter.allowChildren)
							{
								continue;
							}
							foreach (GMBaseTrack track in resource.tracks)
							{
								if (!track.adapter<GMTrackAdapter>().hasModifier<LockedModifier>())
								{
									flag = track.adapter<GMParameterTrackAdapter>()?.hasAnimCurve();
									if (!flag.GetValueOrDefault() && track.adapter<GMTrackAdapter>().isParameterTrack)
									{
										list.Add(new KeyValuePair<GMBaseTrack, float>(track, _headPos));
									}
								}
							}
							continue;
						}
					}
				}
			}
			if (SelectedTracks != null && SelectedTracks.Count > 0)
			{
				foreach (IDopeSheetModel selectedTrack in SelectedTracks)
				{
					if (selectedTrack.IsLocked)
					{
						continue;
					}
					bool? flag = selectedTrack.Resource?.adapter<GMParameterTrackAdapter>()?.hasAnimCurve();
					if (!flag.GetValueOrDefault())
					{
						GMBaseTrack resource2 = selectedTrack.Resource;
						GMTrackAdapter gMTrackAdapter2 = resource2?.adapter<GMTrackAdapter>();
						if (gMTrackAdapter2 != null)
						{
							if (gMTrackAdapter2.isParameterTrack)
							{
								list.Add(new KeyValuePair<GMBaseTrack, float>(resource2, _headPos));
							}
							if (!gMTrackAdapter2.allowChildren)
							{
								continue;
							}
							foreach (GMBaseTrack track2 in resource2.tracks)
							{
								if (track2.adapter<GMTrackAdapter>().hasModifier<LockedModifier>())
								{
									continue;
								}
								flag = track2.adapter<GMParameterTrackAdapter>()?.hasAnimCurve();
								if (!flag.GetValueOrDefault() && track2.adapter<GMTrackAdapter>().isParameterTrack)
								{
									list.Add(new KeyValuePair<GMBaseTrack, float>(track2, _headPos));
								}
							}
							continue;
						}
					}
				}
			}
			return list;
		}

		public void RemoveKey(float _headPos)
		{
			List<KeyValuePair<GMBaseTrack, float>> _targetTracks = GetTargetTracksForRemoveKey(_headPos);
			if (_targetTracks.Count == 0)
			{
				return;
			}
			// The undo record covers each track once, while removal runs for every pair, so one
			// track can lose keys at several positions.
			UndoManager.DoUndoableAction("Remove keys", _targetTracks.Select((KeyValuePair<GMBaseTrack, float> i) => i.Key).Distinct().ToList(), delegate
			{
				foreach (KeyValuePair<GMBaseTrack, float> _targetTrack in _targetTracks)
				{
					_targetTrack.Key.adapter<GMTrackAdapter>().removeKeyframe(_targetTrack.Value, true);
					if (!AutoRecord)
					{
						((SequenceDopeSheetHierarchy)Hierarchy).ResetTrackDeltas(_targetTrack.Key);
					}
				}
			});
		}

		/// <summary>
		/// A track qualifies when the keyframe getThisOrNullKeyframe returns for _headPos strictly
		/// spans the head. For example, a key at 10 with length 5 qualifies for heads above 10 and
		/// below 15, but not at 10 or 15. _assetKeysOnly switches from unlocked, curve-free
		/// parameter tracks to non-parameter tracks. The Contains checks keep each track in the
		/// list once.
		/// </summary>
		public List<GMBaseTrack> GetTargetTracksForSplitKey(float _headPos, bool _includeChildren = true, bool _assetKeysOnly = false)
		{
			List<GMBaseTrack> targetTracks = new List<GMBaseTrack>();
			Action<GMBaseTrack> action = delegate(GMBaseTrack _track)
			{
				IKeyframe iKeyframe = null;
				if (_assetKeysOnly)
				{
					GMTrackAdapter gMTrackAdapter = _track.adapter<GMTrackAdapter>();
					if (gMTrackAdapter != null && !gMTrackAdapter.isParameterTrack && !targetTracks.Contains(_track))
					{
						iKeyframe = gMTrackAdapter.getThisOrNullKeyframe(_headPos);
					}
				}
				else
				{
					GMParameterTrackAdapter gMParameterTrackAdapter = _track.adapter<GMParameterTrackAdapter>();
					if (gMParameterTrackAdapter != null && gMParameterTrackAdapter.isParameterTrack && !gMParameterTrackAdapter.hasAnimCurve() && !gMParameterTrackAdapter.hasModifier<LockedModifier>() && !targetTracks.Contains(_track))
					{
						iKeyframe = gMParameterTrackAdapter.getThisOrNullKeyframe(_headPos);
					}
				}
				if (iKeyframe != null && _headPos > iKeyframe.Key && _headPos < iKeyframe.Key + iKeyframe.Length)
				{
					targetTracks.Add(_track);
				}
			};
			if (SelectedKeys != null && SelectedKeys.Count > 0)
			{
				// Only SequenceDopeSheetKey selections are considered, and the selection is
				// snapshotted with ToList before iterating.
				foreach (SequenceDopeSheetKey item in SelectedKeys.OfType<SequenceDopeSheetKey>().ToList())
				{
					action(item.Track);
					if (item.Track.adapter<GMTrackAdapter>().allowChildren && _includeChildren)
					{
						foreach (GMBaseTrack track in item.Track.tracks)
						{
							action(track);
						}
					}
				}
			}
			if (SelectedTracks != null && SelectedTracks.Count > 0)
			{
				foreach (IDopeSheetModel selectedTrack in SelectedTracks)
				{
					GMBaseTrack resource = selectedTrack.Resource;
					if (resource == null)
					{
						continue;
					}
					action(resource);
					if (resource.adapter<GMTrackAdapter>().allowChildren && _includeChildren)
					{
						foreach (GMBaseTrack track2 in resource.tracks)
						{
							action(track2);
						}
					}
				}
			}
			return targetTracks;
		}

		/// <summary>
		/// Nothing happens when there are no targets, the head is at 0, or the head is at or past
		/// the sequence length. Before-modify and after-modify events bracket the edit, and
		/// IgnoreChange is held true across the undo action.
		/// </summary>
		public void SplitKey(float _headPos, List<GMBaseTrack> _targetTracks = null, bool _includeChildren = true)
		{
			if (_targetTracks == null)
			{
				_targetTracks = GetTargetTracksForSplitKey(_headPos, _includeChildren);
			}
			if (_targetTracks.Count != 0 && _headPos != 0f && _headPos < Sequence.length)
			{
				// The previous IgnoreChange value is restored afterwards rather than forced to
				// false, so an outer caller's setting survives.
				bool ignoreChange = IgnoreChange;
				IgnoreChange = true;
				OnBeforeModifySequence.Throw();
				UndoManager.DoUndoableAction("Split selected keys", _targetTracks.Distinct(), delegate
				{
					foreach (GMBaseTrack _targetTrack in _targetTracks)
					{
						GMTrackAdapter gMTrackAdapter = _targetTrack.adapter<GMTrackAdapter>();
						// Each track's store is copied, split at the head, and installed with a
						// single setKeyframeStore call.
						IKeyframeStore keyframeStore = gMTrackAdapter.getKeyframeStore().Copy();
						keyframeStore.Split(_headPos);
						gMTrackAdapter.setKeyframeStore(keyframeStore);
						if (!AutoRecord)
						{
							((SequenceDopeSheetHierarchy)Hierarchy).ResetTrackDeltas(_targetTrack);
						}
					}
				});
				IgnoreChange = ignoreChange;
				UpdateTracks(Sequence);
				OnAfterModifySequence.Throw();
			}
		}

		/// <summary>
		/// Trimming uses the same targets as splitting: unlocked, curve-free parameter tracks whose
		/// key spans the head.
		/// </summary>
		public List<GMBaseTrack> GetTargetTracksForTrimKey(float _headPos, bool _includeChildren = true)
		{
			return GetTargetTracksForSplitKey(_headPos, _includeChildren);
		}

		/// <summary>
		/// Follows the same guards, IgnoreChange handling and event order as SplitKey. Each track's
		/// copied store is trimmed at _headPos using _removeAfter and the sequence length, then
		/// written back.
		/// </summary>
		public void TrimKey(float _headPos, bool _removeAfter, List<GMBaseTrack> _targetTracks = null, bool _includeChildren = true)
		{
			if (_targetTracks == null)
			{
				_targetTracks = GetTargetTracksForTrimKey(_headPos, _includeChildren);
			}
			if (_targetTracks.Count != 0 && _headPos != 0f && _headPos < Sequence.length)
			{
				bool ignoreChange = IgnoreChange;
				IgnoreChange = true;
				OnBeforeModifySequence.Throw();
				UndoManager.DoUndoableAction("Trim selected keys", _targetTracks.Distinct(), delegate
				{
					foreach (GMBaseTrack _targetTrack in _targetTracks)
					{
						GMTrackAdapter gMTrackAdapter = _targetTrack.adapter<GMTrackAdapter>();
						IKeyframeStore keyframeStore = gMTrackAdapter.getKeyframeStore().Copy();
						keyframeStore.Trim(_headPos, _removeAfter, Sequence.length);
						gMTrackAdapter.setKeyframeStore(keyframeStore);
						if (!AutoRecord)
						{
							((SequenceDopeSheetHierarchy)Hierarchy).ResetTrackDeltas(_targetTrack);
						}
					}
				});
				IgnoreChange = ignoreChange;
				UpdateTracks(Sequence);
				OnAfterModifySequence.Throw();
			}
		}

		/// <summary>
		/// Returns the non-parameter (asset) tracks whose keyframe spans the head, from the same
		/// selection sources as SplitKey.
		/// </summary>
		public List<GMBaseTrack> GetTargetTracksForSplitDuplicateKey(float _headPos, bool _includeChildren = true)
		{
			return GetTargetTracksForSplitKey(_headPos, _includeChildren, _assetKeysOnly: true);
		}
	}
}
