/*
 * Declares the callback delegate types that the sequence canvas uses to report item edits,
 * selection, delta and keyframe changes, origin moves, track selection and rendering. It also
 * defines the bit-flag set of user interactions and the two ways of choosing an origin when
 * several items are selected.
 */
using System;

using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    public delegate void CanvasItemCallback(GUI.Gadgets.Sequences.CanvasItem _item);
    public delegate void CanvasItemEditEvent(GUI.Gadgets.Sequences.CanvasItem _item, GMEvent _event, bool _focus);
    public delegate void CanvasItemSelected(GUI.Gadgets.Sequences.CanvasItem _item, bool _selected);
    public delegate void CanvasItemDeltasChanged(GUI.Gadgets.Sequences.CanvasItem _item, string _parameter, int _channel, object _value);
    public delegate void CanvasItemKeyframeChange(GUI.Gadgets.Sequences.CanvasItem _item, IKeyframe _old, IKeyframe _new);

    public delegate SolbeTec.Resources.GMResourceTrack CreateResourceEvent(ResourceBase _id, float _x, float _y, Action<GMResourceTrack> _callback);

    public delegate void OriginChanged(float _deltax, float _deltay);
    public delegate void RecordSequenceState(bool _autoCreateKeyframe);
    public delegate void CanvasSelectTrack(GMBaseTrack _track);
    /// <summary>
    /// The handler receives the time elapsed since the last render together with the content area
    /// rectangle.
    /// </summary>
    public delegate void CanvasRenderCallback(TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentarea);
    /// <summary>
    /// Has the same name and signature as the delegate in SolbeTec.GUI.Gadgets.Sequences, but it is
    /// a separate type. Neither is assignable to the other without wrapping.
    /// </summary>
    public delegate bool SharedAnimCurveWarningDel(GMAnimCurve _animCurve, GMParameterTrack _track);
    public delegate Colour DopesheetGetNextColour();

    public interface ISequenceIsPlayingObserver
    {
        /// <summary>
        /// The canvas is passed in as an argument, so an observer does not need to hold its own
        /// reference to it.
        /// </summary>
        void Update(SequenceCanvas canvas);
    }

    /// <summary>
    /// Indicates a type of user interaction
    /// </summary>
    [Flags]
    public enum eUserInteraction
    {
        /// <summary>
        /// Every value is a distinct power of two, so several interactions can be combined with |
        /// and tested with &amp;.
        /// </summary>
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
        /// All adds up to 1279 (1+2+4+8+16+32+64+128+1024). A test such as (mode &amp; All) != 0 is
        /// therefore false for a value that holds only ViewportGizmo (256) or OriginSelectGizmo
        /// (512).
        /// </summary>
        All = (Select | Translate | Scale | ScaleByBbox | Rotate | Plugin | MoveSequenceOrigin | MoveItemOrigin |
               ResizeFrame),
        // ViewportGizmo and OriginSelectGizmo are omitted in the "All" case
    }
    /// <summary>
    /// These members take the implicit values 0 and 1, while OriginSelectButton below uses 1 and 2.
    /// Casting one enum to the other by number pairs GroupOrigin here with nothing there, and
    /// IndividualOrigins here with GroupOrigin there.
    /// </summary>
    public enum MultiSelectOriginMode
    {
        GroupOrigin,
        IndividualOrigins,
    }
    /// <summary>
    /// The explicit values start at 1, so 0 is not a named member of this enum.
    /// </summary>
    public enum OriginSelectButton
    {
        GroupOrigin = 1,
        IndividualOrigins = 2,
    }
}
