/*
 * A sequence canvas configured as an inspector preview. It binds to the GMSequence passed to
 * SetSource, renders the canvas background each frame with the sequence's backdrop opacity, and
 * fits the view to its contents. m_bDoCentreFit links SetSource to the layout callback: SetSource
 * sets it, and the next layout update runs one ZoomCentreFit and clears it. GetCentreFitArea
 * supplies the area for that fit: the union of the child element bounds, or a rectangle centred on
 * the content rect's position when there are none.
 */
using System;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.Inspector;
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    public class SequencePreviewGadget : SequenceCanvas, IInspectorPreviewGadget
    {
        public bool ReadOnly { get; set; }

        /// <summary>
        /// Starts true, so the first layout update after construction also fits the view.
        /// </summary>
        protected bool m_bDoCentreFit = true;

        public SequencePreviewGadget()
        {
            StyleName = "sequence_canvas";
            StyleName = "inspector_preview_gadget";
            
            BindPropertyName = "tracks";

            // Bridge to ZoomableAndScrollableGUIBase to prevent rendering the backdrop.
            BackdropStyleName = null;

            CentreFitBuffer = 0; // Prevent space being created right next to the contents
            
            // Render background using same rules as the Sequence Editor
            if(!String.IsNullOrEmpty(BackgroundImagePath)) {
                m_background = GUIBase.LoadTexture(BackgroundImagePath);
                AllowRenderBackground = true;
            }

            OnRender.DoEveryTime(delegate(TimeSpan _deltatime, rect _contentarea) {
                // Opacity is refreshed every frame, so changes to backdropImageOpacity show
                // without rebinding.
                if(canvasBackdropImage != null && Sequence != null) {
                    canvasBackdropImage.SetOpacity(Sequence.backdropImageOpacity);
                }                
                RenderCanvasBackground(_deltatime, _contentarea);
            });

            OnLayoutUpdate.DoEveryTime(delegate(bool _updated, rect _contentArea, rect _clipArea) {
                if(m_bDoCentreFit) {
                    ZoomCentreFit();
                    m_bDoCentreFit = false;
                }
            });

            AllowVerticalScrolling = true;
            AllowHorizontalScrolling = true;
            AllowZooming = true;
            HandleMouseEvents = true;

            ShowZoomWidget      = true;
            UseMiniZoomWidget   = true;
            ZoomWidget.ToolFlags = 0;
        }

        public override void Destroy()
        {
            // Releases the bound sequence before the base teardown.
            UnbindModelObject();

            base.Destroy();
        }

        protected override void GetCentreFitArea(out float _width, out float _height, out float _centreX, out float _centreY)
        {
            rect bounds = null;
            if(ChildElements?.Count > 0) {
                foreach(ICanvasElement element in ChildElements) {
                    // Elements without global bounds are skipped. The first element with bounds
                    // seeds the union.
                    if(element.GlobalBounds != null) {
                        bounds = bounds == null ? element.GlobalBounds : rect.Union(bounds, element.GlobalBounds);
                    }
                }
            }

            // With no child bounds, the content rect is shifted back by half its size so it is
            // centred on its original x,y. For example, a 200x100 rect at 0,0 becomes -100,-50
            // with centre 0,0.
            if(bounds == null) {
                bounds = new rect(RelativeContentRect);
                bounds.x -= bounds.w * 0.5f;
                bounds.y -= bounds.h * 0.5f;
            }

            point centre = bounds.Centre();
            _centreX = centre.x;
            _centreY = centre.y;
            _width = bounds.w;
            _height = bounds.h;
        }

        virtual public void SetSource(object _sourceObject)
        {
            GMSequence sequence = _sourceObject as GMSequence;
            // Rebinding the same object is skipped, so the current zoom is kept. A source that is
            // not a GMSequence becomes null, which is bound and fitted unless null is already
            // bound.
            if(BoundObject == sequence) {
                return;
            }

            m_bDoCentreFit = true;
            BindModelObject(sequence);
        }
    }
}
