/*
 * A canvas item with no backing resource: it passes no asset to the base, reports no resource id,
 * and records its state only by saving its deltas.
 */
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences;

public class EmptyCanvasItem : CanvasItem
{
    public EmptyCanvasItem(Canvas.SequenceCanvas _canvas, GMBaseTrack _track, GMSequence _sequence)
        : base(_canvas, _track, null, _sequence)
    {
    }

    public override ResourceBase GetResourceId()
    {
        return null;
    }

    protected override void RecordSequenceState(bool _autoCreateKeyframe)
    {
        SaveDeltas(_autoCreateKeyframe);
    }
}
