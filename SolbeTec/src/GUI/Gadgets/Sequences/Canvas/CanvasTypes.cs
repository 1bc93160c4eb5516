/*
 * Declares the sequence canvas's callback signatures, an observer interface updated with the
 * canvas, two origin-mode enums and a flags enum of user interactions.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas;

public delegate void CanvasItemCallback(CanvasItem _item);

public delegate void CanvasItemDeltasChanged(CanvasItem _item, string _parameter, int _channel, object _value);

public delegate void CanvasItemEditEvent(CanvasItem _item, GMEvent _event, bool _focus);

public delegate void CanvasItemKeyframeChange(CanvasItem _item, IKeyframe _old, IKeyframe _new);

public delegate void CanvasItemSelected(CanvasItem _item, bool _selected);

public delegate void CanvasRenderCallback(TimeSpan _deltatime, rect _contentarea);

public delegate void CanvasSelectTrack(GMBaseTrack _track);

public delegate GMResourceTrack CreateResourceEvent(ResourceBase _id, float _x, float _y, Action<GMResourceTrack> _callback);

public delegate Colour DopesheetGetNextColour();

public interface ISequenceIsPlayingObserver
{
	void Update(SequenceCanvas canvas);
}

public enum MultiSelectOriginMode
{
	GroupOrigin = 0,
	IndividualOrigins = 1,
}

public delegate void OriginChanged(float _deltax, float _deltay);

/// <summary>
/// Each number is one above the same-named MultiSelectOriginMode member, so converting between the
/// two enums by cast needs an offset of one.
/// </summary>
public enum OriginSelectButton
{
	GroupOrigin = 1,
	IndividualOrigins = 2,
}

public delegate void RecordSequenceState(bool _autoCreateKeyframe);

/// <summary>
/// Declared with the same name and shape as the delegate in SolbeTec.GUI.Gadgets.Sequences; the two
/// are distinct types and are not interchangeable.
/// </summary>
public delegate bool SharedAnimCurveWarningDel(GMAnimCurve _animCurve, GMParameterTrack _track);

/// <summary>
/// Each member is one bit, so interactions combine with OR, and None (0) sets no bit.
/// </summary>
[Flags]
public enum eUserInteraction
{
	None = 0,
	Select = 1,
	MoveSequenceOrigin = 2,
	Translate = 4,
	Scale = 8,
	ScaleByBbox = 16,
	Rotate = 32,
	Plugin = 64,
	MoveItemOrigin = 128,
	ViewportGizmo = 256,
	OriginSelectGizmo = 512,
	ResizeFrame = 1024,
	/// <summary>
	/// Sums to 1279, which is every flag except ViewportGizmo (256) and OriginSelectGizmo (512). So
	/// (All &amp; ViewportGizmo) != 0 is false.
	/// </summary>
	All = Select | MoveSequenceOrigin | Translate | Scale | ScaleByBbox | Rotate | Plugin | MoveItemOrigin | ResizeFrame,
}
