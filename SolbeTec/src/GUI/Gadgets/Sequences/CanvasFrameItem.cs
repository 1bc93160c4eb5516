using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences;

/// <summary>
/// A canvas item that lays its content out in a frame of its own size (the text track's box).
/// The frame size is a keyed parameter ("frameSize"): mFrameW/mFrameH hold the evaluated size,
/// DeltaFrameW/DeltaFrameH the change dragged on the canvas since the last evaluation, and
/// DirtyFrame says that change is still to be keyed.
/// </summary>
public abstract class CanvasFrameItem : CanvasItem
{
	protected float mFrameW;
	protected float mFrameH;

	public float DeltaFrameW;
	public float DeltaFrameH;
	public bool DirtyFrame;

	public float FrameW => mFrameW;

	public float FrameH => mFrameH;

	/// <summary>
	/// Whether the frame grows from its centre; a frame grows from its top-left corner unless
	/// the item says otherwise.
	/// </summary>
	public virtual bool CentreOrigin => false;

	/// <summary>
	/// The corner or edge the frame is anchored at.
	/// </summary>
	public virtual eOrigin FrameOrigin => eOrigin.TopLeft;

	/// <summary>
	/// Whether scaling the item on the canvas changes its frame size instead of its scale.
	/// </summary>
	public virtual bool ScaleResizesFrame => false;

	protected CanvasFrameItem(SequenceCanvas _canvas, GMBaseTrack _track, IKeyframe _keyframe, GMSequence _sequence)
		: base(_canvas, _track, _keyframe, _sequence)
	{
	}
}
