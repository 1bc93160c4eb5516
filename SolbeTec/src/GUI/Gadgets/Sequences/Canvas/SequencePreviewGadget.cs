/*
 * Inspector preview of a GMSequence built on SequenceCanvas. The constructor sets the style,
 * backdrop and pan and zoom options, and registers a render handler and a layout handler.
 * SetSource binds a different sequence and sets m_bDoCentreFit, so the next layout update zooms to
 * fit once and then clears the flag. GetCentreFitArea supplies the area to fit: the union of the
 * child elements' bounds, or, when none has bounds, a rect the size of the content area centred on
 * the origin.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
    public class SequencePreviewGadget : SequenceCanvas, IInspectorPreviewGadget
    {
        /// <summary>
        /// Starts true so the first layout fits the view, and is set again on each source change.
        /// </summary>
        protected bool m_bDoCentreFit = true;

        public bool ReadOnly { get; set; }

        public SequencePreviewGadget()
        {
            StyleName               = "inspector_preview_gadget";
            BindPropertyName        = "tracks";

            // This can just be null
            BackdropStyleName       = null;
            CentreFitBuffer         = 0;
            AllowRenderBackground   = true;

            if (!string.IsNullOrEmpty(BackgroundImagePath))
                m_background = LoadTexture(BackgroundImagePath);

            OnRender.DoEveryTime((deltatime, contentarea) =>
            {
                // Each frame, before the background draws, the backdrop opacity is set to the
                // sequence's backdrop opacity.
                if (canvasBackdropImage != null && Sequence != null)
                {
                    // Tie to the max opacity of the backdrop
                    canvasBackdropImage.SetOpacity(Sequence.backdropImageOpacity);
                }
                RenderCanvasBackground(deltatime, contentarea);
            });

            OnLayoutUpdate.DoEveryTime((updated, contentArea, clipArea) =>
            {
                if (m_bDoCentreFit)
                {
                    ZoomCentreFit(false);
                    m_bDoCentreFit = false;
                }
            });

            // Enable Pan and Zoom
            AllowVerticalScrolling   = true;
            AllowHorizontalScrolling = true;
            AllowZooming             = true;
            HandleMouseEvents        = true;
            ShowZoomWidget           = true;
            UseMiniZoomWidget        = true;
            ZoomWidget.ToolFlags     = ZoomWidget.eToolFlags.None;
        }

        public override void Destroy()
        {
            // Unbinds the model object before the base teardown.
            UnbindModelObject();
            base.Destroy();
        }

        protected override void GetCentreFitArea(out float _width, out float _height, out float _centreX, out float _centreY)
        {
            rect contentArea = null;
            
            if ( ChildElements?.Count > 0 )
            {
                foreach(var element in ChildElements)
                {
                    if ( element.GlobalBounds != null )
                    {
                        contentArea = (contentArea == null) ? element.GlobalBounds : rect.Union(contentArea, element.GlobalBounds);
                    }
                }
            }
            
            if (contentArea == null)
            {
                // Example: a 200 by 100 content area gives x -100 and y -50, so its centre is at
                // 0,0.
                contentArea = new rect(RelativeContentRect);
                contentArea.x -= contentArea.w * 0.5f;
                contentArea.y -= contentArea.h * 0.5f;
            }
            point centre = contentArea.Centre();
            
            _centreX = centre.x;
            _centreY = centre.y;
            _width   = contentArea.w;
            _height  = contentArea.h;
        }
		
        public virtual void SetSource(object _sourceObject)
        {
            // Sources that are not sequences are treated as null; nothing happens if the same
            // object is already bound.
            var sequenceObject = _sourceObject as GMSequence;
            if (BoundObject != sequenceObject)
            {
                m_bDoCentreFit = true;
                BindModelObject(sequenceObject);
            }
        }
    }
}
