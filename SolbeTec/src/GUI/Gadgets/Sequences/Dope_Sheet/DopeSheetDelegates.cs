/*
 * Declares callback signatures for dope sheet keys, tracks, pins, scrolling and zoom. All return
 * void except DopeSheetTryMove and DopeSheetTryResize, whose float and bool results let a handler
 * answer the request.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;

/// <summary>
/// _params is a plain array rather than a params array, so callers build the object[] themselves.
/// </summary>
public delegate void DopeSheetBroadcast(DopeSheet _sender, string _message, object[] _params);

public delegate void DopeSheetExpandTrack(GMBaseTrack _track);

public delegate void DopeSheetHeaderClicked(float _key, bool _clamped);

public delegate void DopeSheetHierarchyChanged(List<IDopeSheetModel> _visibleList);

public delegate void DopeSheetKeyClicked(DopeSheetKey _key, eMouseButtons _buttons, float _mouseX, float _mouseY);

public delegate void DopeSheetKeyDeselected(DopeSheetKey _key);

public delegate void DopeSheetKeyMoved(DopeSheetKey _key, float _newKey, bool _snapped);

public delegate void DopeSheetKeyResized(DopeSheetKey _key, float _newLength, bool _snapped);

public delegate void DopeSheetKeySelected(DopeSheetKey _key);

public delegate void DopeSheetKeySelectionRebuild(IList<DopeSheetKey> _selectedKeys);

public delegate void DopeSheetPinAdded(DopeSheetPin _pin);

public delegate void DopeSheetPinRemoved(DopeSheetPin _pin);

public delegate void DopeSheetScrollWidthUpdated(float _scrollWidthPx);

public delegate void DopeSheetSelectedTrackListUpdated(IList<DopeSheetTrack> _track);

public delegate void DopeSheetTrackDeselected(IDopeSheetModel _track);

public delegate void DopeSheetTrackLockedUpdated(IDopeSheetModel _track, bool _locked);

public delegate void DopeSheetTrackSelected(IDopeSheetModel _track);

public delegate float DopeSheetTryMove(DopeSheetKey _self, float _newKey, float _mouseOverKey);

/// <summary>
/// Every implementation must assign both out values before returning, whichever bool it returns, so
/// callers can read them on false too.
/// </summary>
public delegate bool DopeSheetTryResize(DopeSheetKey _self, float _newKey, float _newLength, out float _clampedKey, out float _clampedLength, bool _pushAdjacent);

public delegate void DopeSheetZoomRangeUpdated(float _rangeMin, float _rangeMax);

public delegate void ValueChangedCallback(object _newValue);
