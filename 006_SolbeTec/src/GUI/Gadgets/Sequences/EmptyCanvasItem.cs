/*
 * A canvas item with no keyframe and no resource. Recording its sequence state only saves its
 * deltas, passing the auto-create flag through.
 */
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;

namespace SolbeTec.GUI.Gadgets.Sequences;

public class EmptyCanvasItem : CanvasItem
{
  public EmptyCanvasItem(SequenceCanvas _canvas, GMBaseTrack _track, GMSequence _sequence)
    : base(_canvas, _track, (IKeyframe) null, _sequence)
  {
  }

  public override ResourceBase GetResourceId() => (ResourceBase) null;

  protected override void RecordSequenceState(bool _autoCreateKeyframe) => this.SaveDeltas(_autoCreateKeyframe);
}
