/*
 * Declares sequence editor types: factories for canvas edit panels and keyframe value dialogs, and
 * the save callback those dialogs get. It also declares a track iterator, a join operation, a
 * gizmo toggle callback, preference key names and curve track heights.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.Resources;

namespace SolbeTec.Sequences;

/// <summary>
/// T is contravariant, so an iterator written for a base type can be used where one for a derived
/// type is expected.
/// </summary>
public delegate GMBaseTrack GenericTrackIterator<in T>(T iter);

public interface ICanvasEditPanel
{
	GUIBase CreatePanel(IWindowInterface _interface, params CanvasItem[] _items);
}

public interface IKeyframeValueDialog
{
	GUIBase CreateGadget(IWindowInterface _interface, IKeyframe _keyframe, float _key, ValueDialogCallback _save);
}

public delegate T JoinOp<T>(T a, T b);

public delegate void SequenceGizmoToggled(int _key, bool _enabled);

/// <summary>
/// The keys are const, so their text is copied into compiled callers. Changing one means rebuilding
/// every assembly that uses it.
/// </summary>
public static class SequencePrefNames
{
	public const string ConfirmEmbedCurvePref = "machine.Sequences.Confirm Dialogs.EmbedCurve";
	public const string ConfirmConvertKeysPref = "machine.Sequences.Confirm Dialogs.ConvertKeys";
	public const string ConfirmExternalCurveEditPref = "machine.Sequences.Confirm Dialogs.ExternalCurveEditWarning";
	public const string CurveTrackHeightPref = "machine.Sequences.CurveTrackHeight";
	public const string TextTrackDefaultPref = "machine.Sequences.TextTrackDefaultText";
	public const string InspectorSelectionColourPref = "machine.Sequences.InspectorSelectionColour";
}

public delegate void ValueDialogCallback(float _key, float _length, ChannelValueCollection<IKeyframeData> _channels);

public enum eCurveTrackHeight
{
	Single = 0,
	Double = 1,
	Triple = 2,
}
