/*
 * A canvas item for a group track. It has no resource and records its state as deltas. On
 * non-nested canvases it shows a folder icon as its thumbnail and, when the group gizmo class is
 * enabled or forced, as a gizmo at the centre of its content area.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions;

public class CanvasGroup : CanvasItem
{
    private global::Graphics.IconTTF m_icon;
    
    public override IInspectable InspectableObject
    {
        get
        {
            if (m_inspectableItem == null)
            {
                m_inspectableItem = new CItemInspectable(this);
            }

            return m_inspectableItem;
        }
    }

    public CanvasGroup(SequenceCanvas _canvas, GMGroupTrack _track, GMSequence _sequence)
        : base(_canvas, _track, null, _sequence)
    {
        if (!_canvas.NestedSequence)
        {
            m_icon = new global::Graphics.IconTTF("asset_type_icon_font", "AT_icon_default_folder");
            // The font size is fixed at 13 and is not scaled by DPI.
            m_icon.FontSize = 13;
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

        // The gizmo is drawn only when it is forced or the group gizmo class is enabled.
        if (!ForceEnableGizmo && !SequenceExtensionManager.IsGizmoEnabled((int)eSequenceGizmoClasses.Group))
        {
            return;
        }

        point point = _contentarea.Centre();
        // The centre is scaled by the layout's ClipScale.
        m_icon.Draw(point.x * _canvasLayout.ClipScale, point.y * _canvasLayout.ClipScale);
    }
}
