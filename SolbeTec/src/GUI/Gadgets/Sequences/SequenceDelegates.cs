/*
 * Declares sequence editor callback signatures: a begin, complete and abort trio for linking
 * tracks, and notices for track, asset, delta, curve, auto-record and toolbox changes. It also
 * declares pin deletion, an internal point clamp and a track filter returning a bool paired with a
 * string.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences;

public delegate void AbortTrackLinkCallback();

internal delegate point AngularDotClamp(point p);

public delegate void AnimationCurveUpdated(string _property);

public delegate void AssetTrackAddedDel(GMBaseTrack _track, ResourceBase _assetId);

public delegate void AutoRecordChanged(bool _autoRecord);

public delegate void BeginTrackLinkCallback(SequenceTrackModel _sender);

public delegate void CanvasItemUpdated(CanvasItem _item);

public delegate void CompleteTrackLinkCallback(SequenceTrackModel _sender, SequenceTrackModel _target);

public delegate void DeleteEventPin(EventPin _pin);

/// <summary>
/// A method group converts to either same-shaped type, but an instance of one must be wrapped to
/// become the other.
/// </summary>
public delegate bool SharedAnimCurveWarningDel(GMAnimCurve _animCurve, GMParameterTrack _track);

public delegate void ToolboxSelectionCallback(IList<CanvasItem> _items);

public delegate void TrackCallback(GMBaseTrack _track);

public delegate void TrackDeltaUpdated(GMBaseTrack _parentTrack, string _paramName, int _channel, object _value);

public delegate Tuple<bool, string> TrackFilterDelegate(GMBaseTrack _track);

public delegate void TracksUpdated(List<IDopeSheetModel> _items);
