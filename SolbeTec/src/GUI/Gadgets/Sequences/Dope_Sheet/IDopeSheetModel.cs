/*
 * Describes one dope sheet row: the track it shows and its editable display state. It also covers
 * the row's keyframes and selected subset, its place in a parent/child tree with reorder
 * permissions, and hooks for renaming, context menus, pick-whip targets and dragged gadgets.
 */
using System.Collections.Generic;
using System.ComponentModel;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;

public interface IDopeSheetModel
{
	eTrackBackgroundResize BackgroundResizeMode { get; }

	/// <summary>
	/// Returned by ref so that subscribing changes the implementer's stored struct. A by-value
	/// getter would hand back a copy, and the change would be lost.
	/// </summary>
	ref WeakEventStruct<PropertyChangedEventHandler> PropertyChanged { get; }

	GMBaseTrack Resource { get; }

	bool IsReadOnly { get; set; }

	bool IsHidden { get; set; }

	bool IsLocked { get; set; }

	IList<DopeSheetKey> Keyframes { get; }

	bool AllowChildren { get; }

	bool AllowReorder { get; }

	bool AllowReorderToRoot { get; }

	bool AllowReorderWithinParentType { get; }

	bool HasChildren { get; }

	float FirstKeyOnTrack { get; }

	float LastKeyOnTrack { get; }

	bool IsCreationTrack { get; }

	Colour TrackColour { get; set; }

	bool InheritTrackColour { get; set; }

	bool HasShadow { get; set; }

	IList<IDopeSheetModel> Children { get; set; }

	IDopeSheetModel Parent { get; set; }

	GUIAlignmentInput TrackHeight { get; }

	IList<DopeSheetKey> SelectedKeys { get; }

	void BeginRename();

	GUIBase CreateHierarchyGadget();

	ContextMenu ContextMenu { get; }

	void OnKeySelected(DopeSheetKey _key, bool _selected);

	void PickWhipDropped(PickWhipContext _context, float _mousex, float _mousey);

	bool IsPickWhipTarget(PickWhipContext _context, float _mousex, float _mousey);

	bool WillAcceptAsChild(IDopeSheetModel _model);

	void AcceptChild(IDopeSheetModel _model, int _index);

	void SetParent(IDopeSheetModel _parent, int _index);

	void MoveItem(int _newindex);

	bool TestDragGadget(List<GUIBase> _draggadgets, float _mousex, float _mousey);

	void DragGadgetDropped(List<GUIBase> _draggadgets, float _mousex, float _mousey);

	/// <summary>
	/// Called without arguments, it passes float.MaxValue as the minimum and 0 as the maximum.
	/// </summary>
	void UpdateTrackBounds(float _parentMin = float.MaxValue, float _parentMax = 0f);
}
