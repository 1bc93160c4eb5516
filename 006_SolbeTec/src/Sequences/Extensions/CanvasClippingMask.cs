/*
 * A canvas item for a clip-mask track that draws its subject child clipped to its mask child using
 * stencil passes. ChildHierarchyUpdated finds the canvas items for the mask and subject child
 * tracks, and RenderElement draws only when both were found. An icon is created only on a
 * non-nested canvas. The icon serves as the thumbnail and, when the clipping-mask gizmo class is
 * on or forced, as a gizmo at the item's centre.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Sequences.Render;

namespace SolbeTec.Sequences.Extensions;

public class CanvasClippingMask : CanvasItem
{
    private global::Graphics.IconTTF m_icon;
    private ICanvasElement m_mask;
    private ICanvasElement m_subject;

    public override IInspectable InspectableObject
    {
        get
        {
            if (m_inspectableItem == null)
            {
                m_inspectableItem = new CBaseItemInspectable(this);
            }

            return m_inspectableItem;
        }
    }

    public CanvasClippingMask(SequenceCanvas _canvas, GMClipMaskTrack _track, GMSequence _sequence, float dpiPixelToScreenConversion)
        : base(_canvas, _track, null, _sequence)
    {
        if (!_canvas.NestedSequence)
        {
            m_icon = new global::Graphics.IconTTF("dope_sheet_icon_font", "ds_trackpanel_clippingmask");
            // The font size is scaled by DPI and truncated, so 13 at a factor of 1.5 gives 19.
            m_icon.FontSize = (int) (13.0f * dpiPixelToScreenConversion);
        }

        EnableGizmoRendering = m_icon != null;
    }

    public override ResourceBase GetResourceId()
    {
        return null;
    }

    protected override void RecordSequenceState(bool _autoCreateKeyframe)
    {
        SaveDeltas(_autoCreateKeyframe);
    }

    public override void ChildHierarchyUpdated()
    {
        base.ChildHierarchyUpdated();

        // The references are cleared first, so a failed lookup leaves no items from an earlier
        // hierarchy in use.
        m_mask = null;
        m_subject = null;
        if (Track.tracks == null)
        {
            return;
        }

        GMClipMaskTrackAdapter adapter = Track.adapter<GMClipMaskTrackAdapter>();
        GMBaseTrack maskTrack = adapter.getMaskTrack();
        GMBaseTrack subjectTrack = adapter.getSubjectTrack();
        if (maskTrack == null || subjectTrack == null)
        {
            return;
        }

        m_mask = Canvas.FindCanvasItem(maskTrack);
        m_subject = Canvas.FindCanvasItem(subjectTrack);
    }

    public override void RenderThumbnail(TimeSpan _deltatime, rect _contentarea, float DPIPixelToScreenConversion)
    {
        if (m_icon == null)
        {
            return;
        }

        point point = _contentarea.Centre();
        m_icon.Draw(point.x, point.y);
    }

    protected override void RenderLocalGizmos(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea, float dpiPixelToScreenConversion)
    {
        if (m_icon == null)
        {
            return;
        }

        if (!ForceEnableGizmo && !SequenceExtensionManager.IsGizmoEnabled((int)eSequenceGizmoClasses.ClippingMask))
        {
            return;
        }

        point point = _contentarea.Centre();
        // The centre is multiplied by the layout's ClipScale to place the icon in canvas
        // coordinates.
        m_icon.Draw(point.x * _canvasLayout.ClipScale, point.y * _canvasLayout.ClipScale);
    }

    public override void RenderElement(TimeSpan _deltatime, GUILayout _canvasLayout)
    {
        if (!Visible)
        {
            return;
        }

        if (ChildElements == null)
        {
            return;
        }

        if (m_mask == null || m_subject == null)
        {
            return;
        }

        // The previous global texture shader is kept here and restored after the passes.
        var oldShader = ShaderManager.SetGlobalTextureShader(ShaderManager.Get("standard_alpha_test"));

        Scene.PushMatrix(LocalMatrix);

        // The mask is drawn into the stencil, the subject is drawn against it, and then the mask
        // is drawn again in decrement mode before the pop. The matrix push and pop bracket all
        // three passes.
        ClippingMask.PushStencil();
        m_mask.RenderChildElements(_deltatime, _canvasLayout);

        ClippingMask.DoIncrAgainstStencil();
        m_subject.RenderChildElements(_deltatime, _canvasLayout);

        ClippingMask.DoDecrAgainstStencil();
        m_mask.RenderChildElements(_deltatime, _canvasLayout);

        ClippingMask.PopStencil();

        Scene.PopMatrix();

        ShaderManager.SetGlobalTextureShader(oldShader);
    }
}
