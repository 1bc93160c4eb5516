/*
 * Declares the delegate types the dope sheet raises for key selection, moves and resizes, zoom and
 * scroll changes, pins, track locking, header clicks and hierarchy changes. It also declares
 * IDopeSheetModel, the contract each track row implements. Through that contract a row exposes its
 * underlying track resource and its keys, its place in the parent/child tree, and hooks for
 * renaming, context menus, drag-and-drop and pick-whip targeting.
 */
using System.Collections.Generic;
using System.ComponentModel;


using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
	public delegate void ValueChangedCallback(object _newValue);
	/// <summary>
	/// The handler gets the requested key and length, reports whether the resize is allowed, and
	/// must assign both out values before returning. This lets the caller apply the clamped key and
	/// length rather than the raw request.
	/// </summary>
	public delegate bool DopeSheetTryResize(DopeSheetKey _self, float _newKey, float _newLength, out float _clampedKey, out float _clampedLength, bool _pushAdjacent);
	/// <summary>
	/// Unlike DopeSheetTryResize, this delegate hands its result back as the float return value
	/// rather than through out parameters. The current mouse-over key is passed alongside the
	/// requested key.
	/// </summary>
	public delegate float DopeSheetTryMove(DopeSheetKey _self, float _newKey, float _mouseOverKey);

	public delegate void DopeSheetSelectedTrackListUpdated(IList<DopeSheetTrack> _track);
	public delegate void DopeSheetZoomRangeUpdated(float _rangeMin, float _rangeMax);
	public delegate void DopeSheetScrollWidthUpdated(float _scrollWidthPx);
	public delegate void DopeSheetKeyDeselected(DopeSheetKey _key);
	/// <summary>
	/// The _snapped flag tells the handler whether the new key position came from snapping rather
	/// than from the raw drag value.
	/// </summary>
	public delegate void DopeSheetKeyMoved(DopeSheetKey _key, float _newKey, bool _snapped);
	public delegate void DopeSheetKeyResized(DopeSheetKey _key, float _newLength, bool _snapped);
	public delegate void DopeSheetPinAdded(DopeSheetPin _pin);
	public delegate void DopeSheetPinRemoved(DopeSheetPin _pin);
	public delegate void DopeSheetTrackLockedUpdated(IDopeSheetModel _track, bool _locked);
	public delegate void DopeSheetHeaderClicked(float _key, bool _clamped);
	public delegate void DopeSheetExpandTrack(GMBaseTrack _track);
	public delegate void DopeSheetKeySelected(DopeSheetKey _key);
	public delegate void DopeSheetTrackSelected(IDopeSheetModel _track);
	public delegate void DopeSheetTrackDeselected(IDopeSheetModel _track);
	public delegate void DopeSheetKeyClicked(DopeSheetKey _key, eMouseButtons _buttons, float _mouseX, float _mouseY);
	public delegate void DopeSheetHierarchyChanged(List<IDopeSheetModel> _visibleList);
	/// <summary>
	/// The message and its parameters are untyped. Sender and receivers must agree on the message
	/// strings and on the order and types of the entries in _params, because nothing checks them.
	/// </summary>
	public delegate void DopeSheetBroadcast(DopeSheet _sender, string _message, object[] _params);
	public delegate void DopeSheetKeySelectionRebuild(IList<DopeSheetKey> _selectedKeys);

	/// <summary>
	/// Implemented by each track row shown in the dope sheet. Parent, Children, SetParent,
	/// AcceptChild and MoveItem together describe and change its place in the track tree.
	/// </summary>
	public interface IDopeSheetModel
    {
        eTrackBackgroundResize BackgroundResizeMode { get; } // how the background region should resize that the track is contained in

        /// <summary>
        /// Exposed by ref, so callers that add or remove handlers through this property act on the
        /// value stored in the implementer rather than on a copy of it.
        /// </summary>
        ref WeakEventStruct<PropertyChangedEventHandler> PropertyChanged { get; }

        GMBaseTrack Resource { get; }
        bool IsReadOnly { get; set; }
        bool IsHidden { get; set; }
        bool IsLocked { get; set; }
        IList<DopeSheetKey> Keyframes { get; }
        bool AllowChildren { get; }
        bool AllowReorder { get; }
        bool AllowReorderToRoot { get; } // matters for wt_rec templates, which have restrictions about root nodes
        bool AllowReorderWithinParentType { get; }
        bool HasChildren { get; }
        float FirstKeyOnTrack { get; }
        float LastKeyOnTrack { get; }

        bool IsCreationTrack { get; } // This is a special animcurve track used for the "CreateEditor" dialog

        Colour TrackColour { get; set; }
        bool InheritTrackColour { get; set; }
        bool HasShadow { get; set; }
        /// <summary>
        /// Both sides of the tree link are settable here and also reachable through SetParent and
        /// AcceptChild. Whoever changes one side has to keep Parent and Children in step.
        /// </summary>
        IList<IDopeSheetModel> Children { get; set; }
        IDopeSheetModel Parent { get; set; }
        GUIMeasurement TrackHeight { get; }
        IList<DopeSheetKey> SelectedKeys { get; }

        // the gadgets we use to match the tracks:
        void BeginRename();
        GUIBase CreateHierarchyGadget();

        ContextMenu ContextMenu { get; }


        void OnKeySelected(DopeSheetKey _key, bool _selected);
        void PickWhipDropped(PickWhipContext _context, float _mousex, float _mousey);
        /// <summary>
        /// Takes the same context and mouse position as PickWhipDropped, so a caller can test
        /// whether this row accepts the pick-whip before dropping onto it.
        /// </summary>
        bool IsPickWhipTarget(PickWhipContext _context, float _mousex, float _mousey);
        /// <summary>
        /// Forms a query/act pair with AcceptChild, in the same way TestDragGadget pairs with
        /// DragGadgetDropped.
        /// </summary>
        bool WillAcceptAsChild(IDopeSheetModel _model);
        void AcceptChild(IDopeSheetModel _model, int _index);
        void SetParent(IDopeSheetModel _parent, int _index);
        void MoveItem(int _newindex);
        bool TestDragGadget(List<GUIBase> _draggadgets, float _mousex, float _mousey);
        void DragGadgetDropped(List<GUIBase> _draggadgets, float _mousex, float _mousey);

        /// <summary>
        /// The row receives its parent's minimum and maximum as arguments, so a parent's bounds are
        /// available before its children are updated.
        /// </summary>
        void UpdateTrackBounds(float _parentMin, float _parentMax);

	}
}
