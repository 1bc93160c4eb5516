/*
 * Canvas item that draws a reference image behind the sequence, with its size, offset and opacity
 * taken from the canvas settings. Its origin is kept at the centre of its box, rotation and
 * scaling are turned off, and BuildMatrices ignores any parent transform. After each matrix build,
 * the current X and Y deltas are written back into the settings, so moving the backdrop on the
 * canvas updates the stored offset. It has no track, records no sequence state, and can be left
 * out of hit testing through AllowSelect.
 */
using System;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;

namespace SolbeTec.GUI.Gadgets.Sequences;

public class SequenceCanvasBackdrop : CanvasItem, STraitBoundingBox
{
  private ICanvasSettings m_canvasSettings;

  public TextureRef ImageTexture { get; set; }

  [InspectableIgnore]
  public float BoundingBoxWidth { get; private set; }

  [InspectableIgnore]
  public float BoundingBoxHeight { get; private set; }

  [InspectableIgnore]
  public polygon OrientedBoundingBox { get; set; }

  public bool AllowSelect { get; set; } = true;

  public SequenceCanvasBackdrop(
    SequenceCanvas _canvas,
    TextureRef _textureRef,
    ICanvasSettings _canvasSettings,
    GMSequence _sequence)
    : base(_canvas, (GMBaseTrack) null, (IKeyframe) null, _sequence)
  {
    this.m_canvasSettings = _canvasSettings;
    this.ImageTexture = _textureRef;
    this.Visible = true;
    // uint.MaxValue sets every channel to its maximum, and SetOpacity then lowers only the alpha.
    this.FinalBlendColor = new Colour(uint.MaxValue);
    this.SourceOriginX = this.m_canvasSettings.backdropWidth * 0.5f;
    this.SourceOriginY = this.m_canvasSettings.backdropHeight * 0.5f;
    this.SetOpacity(this.m_canvasSettings.backdropImageOpacity);
    this.Deltas.X = this.m_canvasSettings.backdropXOffset;
    this.Deltas.Y = this.m_canvasSettings.backdropYOffset;
    this.Deltas.ScaleX = 1f;
    this.Deltas.ScaleY = 1f;
    this.AllowRotate = false;
    this.AllowScaleX = false;
    this.AllowScaleY = false;
    this.BoundingBoxWidth = this.m_canvasSettings.backdropWidth;
    this.BoundingBoxHeight = this.m_canvasSettings.backdropHeight;
    this.RebuildMatrices(true);
  }

  /// <summary>
  /// Opacity is turned into an integer alpha by truncation: 0.5 gives 127.
  /// </summary>
  public void SetOpacity(float opacity) => this.FinalBlendColor.alpha = (int) (opacity * 255f);

  /// <summary>
  /// SetWidth and SetHeight move the origin to the new centre but do not rebuild the matrices, so
  /// the change takes effect on the next BuildMatrices.
  /// </summary>
  public void SetWidth(float width)
  {
    this.BoundingBoxWidth = width;
    this.SourceOriginX = width * 0.5f;
  }

  public void SetHeight(float height)
  {
    this.BoundingBoxHeight = height;
    this.SourceOriginY = height * 0.5f;
  }

  protected override void BuildMatrices()
  {
    this.ParamOriginX = this.SourceOriginX;
    this.ParamOriginY = this.SourceOriginY;
    this.LocalMatrix = Matrix4.BuildMatrix(Matrix4.Identity, this.ParamOriginX, this.ParamOriginY, this.Deltas.ScaleX, this.Deltas.ScaleY, this.Deltas.Rotation, this.Deltas.X, this.Deltas.Y);
    this.ClientToChildMatrix = this.LocalMatrix;
    // The parent variables are cleared and the client-to-local matrix is the identity, so the
    // backdrop's own matrix is its whole transform.
    this.ParentVars.Clear();
    this.ClientToLocalMatrix = Matrix4.Identity;
    this.ApplyCanvasTransformations();
    // Writing the offsets back here keeps the settings in step with any drag or undo that rebuilds
    // the matrices.
    this.m_canvasSettings.backdropXOffset = this.Deltas.X;
    this.m_canvasSettings.backdropYOffset = this.Deltas.Y;
  }

  public override ResourceBase GetResourceId() => (ResourceBase) null;

  protected override void RecordSequenceState(bool _autoCreateKeyframe)
  {
  }

  /// <summary>
  /// Setting AllowSelect to false makes the backdrop ignore every hit test.
  /// </summary>
  public override bool PointWithinThis(float _x, float _y) => this.AllowSelect && base.PointWithinThis(_x, _y);

  protected override void RenderItem(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
  {
    if (!this.Visible || this.ImageTexture == null)
      return;
    this.RenderTexture(_contentarea, this.ImageTexture);
  }
}
