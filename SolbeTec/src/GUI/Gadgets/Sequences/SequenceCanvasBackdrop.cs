/*
 * A canvas item that draws a backdrop image behind the sequence, sized, placed and faded from the
 * canvas settings. Its transform comes from its own deltas alone, ignoring any parent, and each
 * matrix rebuild writes the current position back to the settings, so moving the backdrop updates
 * the stored offsets. Rotation and scaling are switched off, and it records no sequence state.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.Inspector;
using SolbeTec.Resources;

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
    public polygon OrientedBoundingBox { get; set; } = null!;


    public bool AllowSelect { get; set; } = true;

    public SequenceCanvasBackdrop(Canvas.SequenceCanvas _canvas, TextureRef _textureRef, ICanvasSettings _canvasSettings, GMSequence _sequence)
        : base(_canvas, null, null, _sequence)
    {
        m_canvasSettings = _canvasSettings;
        ImageTexture = _textureRef;
        Visible = true;
        FinalBlendColor = new Colour(uint.MaxValue);
        // The pivot sits at the backdrop's centre, e.g. a 1920x1080 backdrop gives (960, 540).
        SourceOriginX = m_canvasSettings.backdropWidth * 0.5f;
        SourceOriginY = m_canvasSettings.backdropHeight * 0.5f;
        SetOpacity(m_canvasSettings.backdropImageOpacity);
        Deltas.X = m_canvasSettings.backdropXOffset;
        Deltas.Y = m_canvasSettings.backdropYOffset;
        Deltas.ScaleX = 1.0f;
        Deltas.ScaleY = 1.0f;
        AllowRotate = false;
        AllowScaleX = false;
        AllowScaleY = false;
        BoundingBoxWidth = m_canvasSettings.backdropWidth;
        BoundingBoxHeight = m_canvasSettings.backdropHeight;
        // Built once here so the backdrop has valid matrices and bounds before its first render or
        // hit test.
        RebuildMatrices(true);
    }

    public void SetOpacity(float opacity)
    {
        // Opacity 0 to 1 maps to alpha 0 to 255; the cast truncates, so 0.5 gives 127.
        FinalBlendColor.alpha = (int)(opacity * 255.0f);
    }

    public void SetWidth(float width)
    {
        BoundingBoxWidth = width;
        // The origin follows the new size, but matrices are not rebuilt here, so the change shows
        // after the next rebuild.
        SourceOriginX = width * 0.5f;
    }

    public void SetHeight(float height)
    {
        BoundingBoxHeight = height;
        SourceOriginY = height * 0.5f;
    }

    protected override void BuildMatrices()
    {
        ParamOriginX = SourceOriginX;
        ParamOriginY = SourceOriginY;
        LocalMatrix = Matrix4.BuildMatrix(Matrix4.Identity, ParamOriginX, ParamOriginY, Deltas.ScaleX, Deltas.ScaleY, Deltas.Rotation, Deltas.X, Deltas.Y);
        ClientToChildMatrix = LocalMatrix;
        // Clearing parent values and using an identity client-to-local matrix keeps the backdrop
        // independent of any parent transform.
        ParentVars.Clear();
        ClientToLocalMatrix = Matrix4.Identity;
        ApplyCanvasTransformations();
        // Writing the offsets back on every rebuild keeps the settings in step with wherever the
        // backdrop has been moved.
        m_canvasSettings.backdropXOffset = Deltas.X;
        m_canvasSettings.backdropYOffset = Deltas.Y;
    }

    public override ResourceBase GetResourceId()
    {
        return null;
    }

    protected override void RecordSequenceState(bool _autoCreateKeyframe)
    {
        // Do nothing
    }

    public override bool PointWithinThis(float _x, float _y)
    {
        // With selection disabled every hit test misses, so the backdrop cannot be picked.
        if (!AllowSelect) { return false; }
        return base.PointWithinThis(_x, _y);
    }

    protected override void RenderItem(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
    {
        if (!Visible) { return; }
        if (ImageTexture != null)
        {
            RenderTexture(_contentarea, ImageTexture);
        }
    }
}
