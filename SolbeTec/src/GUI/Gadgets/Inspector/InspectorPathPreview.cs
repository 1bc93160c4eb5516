/*
 * Shows a GMPath read-only in a spline editor with the zoom widget, rulers and built-in grid
 * turned off, drawing its own 16-pixel grid instead. Assigning PathResource moves the change
 * subscription to the new path and redraws at once. Later changes to the path or its points, other
 * than renames, queue one UpdatePath after input handling. UpdatePath copies the curve type,
 * precision, closed flag and point positions into the spline and refits the view, and each updated
 * layout pass refits it too.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.SplineEd;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Inspector;

public class InspectorPathPreview : SplineEd.SplineEditor, IInspectorPreviewGadget
{
    protected GMPath m_path;
    protected GMPath PathResource
    {
        get
        {
            return m_path;
        }
        // Unsubscribing from the old path stops its edits from redrawing this preview; Destroy
        // sets null for this reason.
        set
        {
            if (value != m_path)
            {
                if (m_path != null)
                {
                    m_path.StopWatchingForChange(OnPathChanged);
                }
                m_path = value;
                if (m_path != null)
                {
                    m_path.StartWatchingForChange(OnPathChanged);
                }

                UpdatePath();
            }
        }
    }

    public InspectorPathPreview()
    {
        StyleName = "inspector_preview_gadget";

        ShowZoomWidget = false;
        ShowRulers = false;
        ShowGrid = false;
        DisableEdit = true;

        OnLayoutUpdate.DoEveryTime(delegate (bool _updated, rect _contentArea, rect _clipArea)
                                   {
                                       if(_updated)
                                       {
                                            CentreFit();
                                       }
                                   });

        OnRender.DoEveryTime(MyRenderEvent);
    }

    public override void Destroy()
    {
        PathResource = null;
        base.Destroy();
    }

    public virtual void SetSource(object _source)
    {

    }

    public virtual bool ReadOnly { get; set; }

    private void OnPathChanged(object _sender, string _property)
    {
        // A rename does not change the shape, so it is ignored.
        if (_property == "name") { return; }

        if(_sender == PathResource || _sender is PathPoint)
        {
            FlagUpdatePath();
        }
    }

    private bool m_bUpdatePending = false;

    private void FlagUpdatePath()
    {
        // Several point edits in one input pass are combined into a single redraw.
        if(!m_bUpdatePending)
        {
            m_bUpdatePending = true;
            WindowManager.OnPostInput.DoOnce(delegate ()
                                             {
                                                 UpdatePath();
                                                 m_bUpdatePending = false;
                                             });
        }
    }

    private void MyRenderEvent(TimeSpan _deltatime, rect _contentarea)
    {
        Scene.DrawGrid(_contentarea, 16, 16, true, true, GridColour);
    }

    private void UpdatePath()
    {
        if (Destroyed)
        {
            return;
        }

        // Without a path, a curve or a point list, an empty spline is shown.
        if (PathResource == null || Curve == null || PathResource.points == null)
        {
            UpdateSpline(new List<point>(), false);
            return;
        }

        // Kind 0 is drawn as Catmull-Rom and any other kind as Bezier.
        CurveType = PathResource.kind == 0 ? CurveType.CatmullRom
                                           : CurveType.Bezier;

        Smoothness = PathResource.precision;
        Curve.isClosed = PathResource.closed;

        UpdateSpline(PathResource.points.Select((PathPoint _p) => new point(_p.x, _p.y)).ToList(), false);

        CentreFit();
    }

    private void CentreFit()
    {
        ZoomCentreFit(false);
    }
}
