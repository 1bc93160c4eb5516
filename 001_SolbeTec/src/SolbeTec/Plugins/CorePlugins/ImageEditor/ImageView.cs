using System;
using System.Collections.Generic;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Gadgets;
using Core.CoreOS.System;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Tools;
using SolbeTec.GUI.Styles;
using SolbeTec.Utils;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.Sprite;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Gadgets;
using SolbeTec.GUI.Dialogs;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor
{
    internal class ImageView
    {
        public enum eSplitType
        {
            None,
            Horizontal,
            Vertical,
            SplitTypeCount,
        };

        private ImageEditorModule m_editor;

        private PaintPanel[] m_paintPanels;
        private eSplitType m_lastSplitType = eSplitType.Horizontal;
        private eSplitType m_splitType = eSplitType.None;

        private int m_activeViewIndex = -1;

        private point m_lastMousePos = new point();

        // lookup the texture IDs for each split mode
        readonly string[] kSplitIcons = {
			"Buttons/icon_IDE_no_split.png",
			"Buttons/icon_IDE_split_h.png",
            "Buttons/icon_IDE_split_v.png",
		};

        Grid m_grid;

        public ImageView(ImageEditorModule _module)
        {
            this.m_editor = _module;
        }

        int m_focusedViewIndex = 0;

        Bitmap32 m_previewBitmap;

        TextureRef m_previewTex;


        /// <summary>
        /// Determines whether redirection to and from the preview bitmap / preview texture is in effect
        /// </summary>
        bool m_bPreviewActive;


        bool m_bMultiFramePreview;

        /// <summary>
        /// The main bitmap that we are editing i.e. m_editor.TargetImage at the time when the preview operation was 
        /// started. This member variable is used when the preview is committed to the target bitmap.
        /// </summary>
        Bitmap32 m_previewTargetBitmap;
        IdReference m_previewTargetFrameId;
        IdReference m_previewTargetLayerId;

        /// <summary>
        /// Encapsulates the preview bitmap region that has been modified by the tools since the last RenderPreview command was issued.
        /// </summary>
        irect m_previewDirtyRegion;

        /// <summary>
        ///  The contents of m_brush converted to a texture at the required resolution
        /// </summary>
        TextureRef m_brushTex;

        /// <summary>
        /// Makes this ImageView's app wide brush available for synchronising other GUI elements
        /// </summary>
        public TextureRef BrushTexture { get { return m_brushTex; } }
        ImageRef m_brushImg;

        /// <summary>
        /// Makes this ImageView's app wide brush available for other GUI elements such as the toolbox
        /// </summary>
        internal ImageRef BrushImage { get { return m_brushImg; } }

        /// <summary>
        /// Prevents the GUI from flickering by hiding the brush temporarily when the keyboard activates a tool that's over a panel.
        /// We update this flag on PreProcess so that we can reset the flag when a GUI update marks it false on PostClientRender, 
        /// preventing the brush rendering as expected
        /// </summary>
        bool m_bShowBrush;

        eSplitType SplitType { get { return m_splitType; } }


        /// <summary>
        /// Returns the control that currently has the mouse input focus
        /// </summary>
        public PaintPanel ActiveView { get { return (m_activeViewIndex >= 0 && m_activeViewIndex < m_paintPanels.Length) ? m_paintPanels[m_activeViewIndex] : m_paintPanels[0]; } }
        internal PaintPanel FocusedView { get { return m_paintPanels[m_focusedViewIndex]; } }


        const string kCollapsedButtonIcon = "Dock/dock_item_arrowR.png";
	    const string kExpandedButtonIcon = "Dock/dock_item_arrowD.png";

        Button m_infoOverlayExpandButton;
        bool m_bGalleryOverlayExpanded;


        GridSettings m_defaultGridSettings;


        public void Initialise(GUIBase _parent)
        {
            m_grid = new Grid(1, 1, "grid_container");
            Grid mainGrid = _parent.FindGadget<Grid>("main_grid", true);
            mainGrid.AddChildGadget(m_grid, 1, 0, 1, 1);

            ImageEditorModule.OnSettingsChanged += OnSettingsChanged;
            m_defaultGridSettings = ImageEditorModule.PrefSettings.GridDisplaySettings;

            // create two paint panels stacked side by side within another grid (note: the second 
            // is for viewing purposes only at this stage as synchronising zoom/pan between these
            // panels is a bit of a headache)
            m_paintPanels = new PaintPanel[2];
            for (int n = 0; n < 2; ++n)
            {
                // create the paint panel to render it
                PaintPanel pnl = new PaintPanel(m_editor, n, this);

                // only enable the first panel
                if (0 == n)
                {
                    m_grid.AddChildGadget(pnl, 0, n, 1, 1);
                }
                else
                {
                    // Panel 1 is created up front but kept out of the grid and disabled until a
                    // split is chosen.
                    pnl.RequestDisabled = true;
                }

                pnl.Name = (0 == n) ? "L" : "R";

                // callbacks for filtering mouse comms to the toolbox
                int viewIndex = n;
                pnl.OnMouseDown += (_mx, _my, _buttons) => { PanelMouseDownEvent(viewIndex, _mx, _my, _buttons); };
                pnl.OnMouseUp += (_mx, _my, _buttons) => { PanelMouseUpEvent(viewIndex, _mx, _my, _buttons); };
                pnl.OnMouseMove += (_mx, _my, _buttons) => { PanelMouseMoveEvent(viewIndex, _mx, _my, _buttons); };

                pnl.OnKeyDown += (_key, _scanCode, m, r) => { return PanelKeyDownEvent(viewIndex, _key, _scanCode, m, r); };
                pnl.OnKeyPressed += (_c) => { PanelKeyPressedEvent(viewIndex, _c); };
                pnl.OnKeyUp += (_key, _scanCode) => { PanelKeyUpEvent(viewIndex, _key, _scanCode); };

                pnl.OnPostClientRender += (_dt, _rect) => { PanelRenderEvent(viewIndex, _rect); };

                pnl.OnPreviewOsDropTarget += (float _mousex, float _mousey) => { return OnPreviewOsDropTargetEvent(viewIndex, _mousex, _mousey); };
                pnl.OnOSDnd += OnOsDndEvent;

                m_paintPanels[n] = pnl;

                // configure the zoom widget to display this panel and synchronise the controls between panels
                ZoomWidget zoomWidget = pnl.ZoomWidget;

                (zoomWidget as GUIStyle).StyleName = "ie_zoom_widget";

                // only populate toolbar/context info after adding the widget - use the same namespace for any listboxes/buttons you reference otherwise
                // loading the style will just add another gadget with the same name (the default being "listbox")
                zoomWidget.SplitToggleButton.OnButtonClick += () =>
                {
                    // cycle split mode
                    eSplitType curMode = (eSplitType)(((int)m_splitType + 1) % ((int)eSplitType.SplitTypeCount));
                    SetSplitView(curMode);
                };

                zoomWidget.OnSplitSettingsOpened += (_splitSettings) => 
                {
                    ListBox splitSettingsWindow = _splitSettings.Listbox;

                    // Ensure we have the correct view selected:
                    splitSettingsWindow.SelectListItem((int)m_splitType);

                    splitSettingsWindow.OnGadgetSelected += (_sender, _selectedListItem) =>
                    {
                        // The list item index is cast straight to eSplitType, so the list order
                        // must match the enum order.
                        SetSplitView((eSplitType)_selectedListItem);

                        _splitSettings.ParentPopup.DeactivatePopup();
                    };
                };
            }
            
            m_editor.ImageManager.OnFrameTextureCreated += FrameLoadedEvent;

            m_editor.Gallery.OnFrameSelected += SelectFrameEvent;


            // attach a preview callback handler
            m_editor.ImageManager.OnPreviewToggled += EffectPreviewToggled;

            WindowManager.OnPreProcess += PreProcessEvent;

            // The pre-process hook is static, so it is removed when the grid is destroyed;
            // otherwise it would keep this view alive.
            m_grid.OnDestroyed += (GUIBase _destroy) => { WindowManager.OnPreProcess -= PreProcessEvent; };

            // setup mouse move callbacks to allow the toolbox to modify the mouse cursor context
            Toolbox tbox = m_editor.ToolBox;
            for (int n = 0; n < 2; ++n)
            {
                PaintPanel p = m_paintPanels[n];
                p.OnLeave += (_mx, _my, _buttons) => { p.IsMouseOver = false; tbox.UpdateToolCursor(false); };
                p.OnMouseOver += (_mx, _my, _buttons) =>
                {
                    p.IsMouseOver = true;
                    rect clientArea = p.RelativeContentRect;
                    bool inBounds = (_mx >= 0 && _my >= 0 && _mx <= clientArea.w && _my <= clientArea.h);
                    tbox.UpdateToolCursor(inBounds);
                };
            }

            m_infoOverlayExpandButton = new Button();
            m_infoOverlayExpandButton.StyleName = "ie_galleryoverlay_expand_button";
            m_infoOverlayExpandButton.OnButtonClick += GalleryOverlayExpandClick;
            m_grid.AddGadget(m_infoOverlayExpandButton);

            // Starting expanded runs the normal click path, which also sets the icon and offsets.
            if (ImageEditorModule.PrefSettings.OverlayExpanded)
            {
                GalleryOverlayExpandClick();
            }
            else
            {
                m_infoOverlayExpandButton.Icon = kCollapsedButtonIcon;
                UpdateZoomWidgetOffsets();
            }

            // add delete handling for if we're currently showing a preview, if user deletes the effect post we keep around
            ImageData data = m_editor.ImageManager.GetImageData();
            data.OnFrameDeleted += (frameId) =>
            {
                // Deleting the frame or layer a preview targets throws its changes away instead of
                // committing them to something that no longer exists.
                if((m_bPreviewActive) && (frameId == m_previewTargetFrameId))
                {
                    CommitInProgressToolChanges(false);
                }
            };

            data.OnLayerDeleted += (layerId) =>
            {
                if((m_bPreviewActive) && (layerId == m_previewTargetLayerId))
                {
                    CommitInProgressToolChanges(false);
                }
            };

            // This is a second OnFrameSelected subscriber; SelectFrameEvent was registered
            // earlier, so the view refresh runs first.
            m_editor.Gallery.OnFrameSelected += (_frameIndex) =>
            {
                // Picking a different frame commits the pending tool changes so they land on the
                // frame they were made on.
                if (m_bPreviewActive && data.GetFrameId(_frameIndex) != m_previewTargetFrameId)
                {
                    CommitInProgressToolChanges(true);
                }
            };

            m_editor.LayerView.OnLayerSelected += (_layerIndex) =>
            {
                if (m_bPreviewActive)
                {
                    CommitInProgressToolChanges(true);
                }
            };
        }

        protected GUIBase OnPreviewOsDropTargetEvent(int viewIndex, float _mousex, float _mousey)
        {
            return m_paintPanels[viewIndex];
        }

        void OnOsDndEvent(eOSDndEventType _type, float _mousex, float _mousey, IReadOnlyList<string> _filenames)
        {
            if (eOSDndEventType.DROP == _type)
            {
                m_editor.ReplaceFrames(_filenames);
            }
        }

        /// <summary>
        /// Terminates any ongoing changes, with the option to commit or discard the user's changes
        /// </summary>
        /// <param name="_bCommit">If set to <c>true</c>b commit.</param>
        private void CommitInProgressToolChanges(bool _bCommit)
        {
            IImageEditorTool tool = m_editor.ToolBox.ActiveTool;

            // Nothing happens when there is no active tool or it has nothing waiting to commit.
            if((null != tool) && (tool.CommitWaiting()))
            {
                if(_bCommit)
                {
                    tool.CommitChanges();
                }
                else
                {
                    // discard changes
                    tool.DiscardChanges();
                }
            }
        }

        /// <summary>
        /// Expand/collapse callback
        /// </summary>
        private void GalleryOverlayExpandClick()
        {
            GUIBase overlay = m_editor.Gallery.InfoOverlay;
            if (null != overlay)
            {
                if (m_bGalleryOverlayExpanded)
                {
                    // shrink overlay
                    m_bGalleryOverlayExpanded = false;
                    m_infoOverlayExpandButton.Icon = kCollapsedButtonIcon;
                    overlay.RemoveFromParent();

                    UpdateZoomWidgetOffsets();
                }
                else
                {
                    // expand
                    m_bGalleryOverlayExpanded = true;
                    m_infoOverlayExpandButton.Icon = kExpandedButtonIcon;
                    m_grid.AddGadget(overlay);
                    m_grid.AddGadget(m_infoOverlayExpandButton);

                    UpdateZoomWidgetOffsets();
                }
            }
        }

        /// <summary>
        /// Updates the zoom widget offsets after doing positional operations (e.g. expanding/collapsing) to the gallery panel
        /// </summary>
        private void UpdateZoomWidgetOffsets()
        {
            float overlayMargin = 0f;
            if(m_bGalleryOverlayExpanded)
            {
                // Only read while expanded, because InfoOverlay is only known to be non-null once
                // the expand click has succeeded.
                overlayMargin = m_editor.Gallery.InfoOverlay.Height.value;
            }

            for (int j = 0; j < 2; ++j)
            {
                ZoomWidget z = m_paintPanels[j].ZoomWidget;
                if (null != z)
                {
                    float yextra = 0.0f;
                    if (null != z.MarginTop)
                    {
                        yextra = GUILayout.CalculateValue(z.MarginTop, 0f, 0f, 1f);
                    }

                    float actualMargin = overlayMargin;

                    // If splitting horizontally, need to offset the 2nd view, only:
                    if(1 == j && eSplitType.Horizontal == m_splitType)
                    {
                        actualMargin = 0f;
                    }

                    z.Top = new GUIAlignmentInput(actualMargin + yextra, eGUIAlignmentMode.Pixels, false);
                }
            }
        }

        public void Destroy()
        {
            // important!
            ImageEditorModule.OnSettingsChanged -= OnSettingsChanged;

            TextureRef.DisposeTexture(ref m_previewTex);
            TextureRef.DisposeTexture(ref m_brushTex);

            foreach (PaintPanel p in m_paintPanels)
            {
                p.Destroy();
            }
        }

        private void EffectPreviewToggled(bool _bPreviewOn)
        {
            // update the view - the image manager assumes that only the tools will change when it's started a preview operation
            SelectFrameEvent(m_editor.Gallery.SelectedFrame);
        }


        private bool PanelKeyDownEvent(int _view, global::Core.CoreOS.Input.Key _key, uint _scanCode, global::Core.CoreOS.Input.KeyModifiers _modifiers, bool _repeat)
        {
            return m_paintPanels[_view].KeyDownEvent(_key, _scanCode, _modifiers, _repeat);
        }
        private void PanelKeyPressedEvent(int _view, char _c)
        {
            m_paintPanels[_view].KeyPressedEvent(_c);
        }
        private void PanelKeyUpEvent(int _view, global::Core.CoreOS.Input.Key _key, uint _scanCode)
        {
            m_paintPanels[_view].KeyUpEvent(_key, _scanCode);
        }


        private void PanelMouseDownEvent(int _view, float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Clicks that PanArea does not handle are ignored here and do not capture focus.
            if (!PanArea.ShouldListenToMouseEvents(_buttons))
            {
                return;
            }

            // capture the mouse focus
            m_activeViewIndex = _view;
            m_paintPanels[_view].MouseDownEvent(_mousex, _mousey, _buttons);
        }

        private void PanelMouseUpEvent(int _view, float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Releasing any button drops the capture. The mouse-up always goes to the panel that
            // raised it.
            m_activeViewIndex = -1;
            m_paintPanels[_view].MouseUpEvent(_mousex, _mousey, _buttons);
        }


        private void PreProcessEvent(TimeSpan _deltatime)
        {
            Toolbox toolbox = m_editor.ToolBox;
            IImageEditorTool tool = (toolbox.SecondaryToolMode ? toolbox.CurrentSecondaryTool : toolbox.ActiveTool);
            
            // m_bShowBrush is set by mouse moves and cleared at the end of every pre-process, so
            // the brush shows only on ticks that saw a move.
            bool bShowBrush = (m_bShowBrush && null != tool && tool.ShowBrushCursor);

            // While painting, the brush shows the live display colour; otherwise it uses draw
            // colour 0.
            Colour brushDisplayColour = (m_activeViewIndex >= 0) ? m_editor.BrushDisplayColour : m_editor.GetDrawColour(0);
            if (-1 == m_activeViewIndex)
            {
                if (!m_paintPanels[m_focusedViewIndex].IsMouseOver)
                {
                    // not hovering over anything so don't render brush
                    bShowBrush = false;
                }
            }
            // we should force show the brush and update the colour for the active painting operation
            for (int n = 0; n < 2; ++n)
            {
                m_paintPanels[n].m_image.ShowBrush(bShowBrush, brushDisplayColour);
            }

            m_bShowBrush = false;
        }

        private void PanelRenderEvent(int _panel, rect _contentArea)
        {
            // draw active selection
            ImageSelection Sel = m_editor.Selection;
            if (Sel.IsActive)
            {
                if (ImageEditorModule.PrefSettings.DrawThinSelection)
                {
                    float clipScale = m_paintPanels[_panel].Layout.ClipScale;
                    Sel.DrawSelectionLines(clipScale);
                }
            }
        }

        internal void Tick(TimeSpan _elapsed)
        {
            ImageSelection Sel = m_editor.Selection;
            if (Sel.IsActive)
            {
                Sel.Tick(_elapsed, this);
            }
        }

        internal void SetSelectionTexture(TextureRef _texRef)
        {
            foreach (PaintPanel p in m_paintPanels)
            {
                p.m_image.SetSelectionTexture(_texRef);
            }
        }

        internal void SetSelectionOffset(ipoint _offset)
        {
            foreach (PaintPanel p in m_paintPanels)
            {
                p.m_image.SetSelectionOffset(_offset);
            }
        }

        private bool InPanelBounds(GUIBase _panel, float _x, float _y)
        {
            rect r = _panel.RelativeContentRect;
            if ((_x >= 0) && (_y >= 0) && (_x <= r.w) && (_y <= r.h))
            {
                return true;
            }
            return false;
        }

        private void PanelMouseMoveEvent(int _view, float _mousex, float _mousey, eMouseButtons _buttons)
        {
            PaintPanel panel = m_paintPanels[_view];

            bool showBrush = false;
            if (m_activeViewIndex >= 0)
            {
                if (_view == m_activeViewIndex)
                {
                    // While a button is held, only the panel that got the mouse-down receives
                    // moves, even outside its bounds, so a stroke is never split across panels.
                    panel.MouseMoveEvent(_mousex, _mousey, _buttons);
                    showBrush = true;
                    m_focusedViewIndex = _view;
                }
            }
            else
            {
                if (InPanelBounds(panel, _mousex, _mousey))
                {
                    panel.MouseMoveEvent(_mousex, _mousey, _buttons);
                    showBrush = true;
                    m_focusedViewIndex = _view;
                }
            }
            m_bShowBrush |= showBrush;

            m_lastMousePos.x = _mousex;
            m_lastMousePos.y = _mousey;
        }


        public void ToggleSplitView(eSplitType _splitType)
        {
            if (m_splitType == _splitType)
            {
                SetSplitView(eSplitType.None);
            }
            else
            {
                SetSplitView(_splitType);
            }
        }

        public void SetSplitView(eSplitType _splitType)
        {
            if (_splitType != m_splitType)
            {
                // destroy existing split control if necessary
                if (eSplitType.None != m_splitType)
                {
                    m_grid.RemoveSplitters();
                    m_paintPanels[1].parent.RemoveGadget(m_paintPanels[1]);
                    m_paintPanels[1].RequestDisabled = true;
                }

                // Rows or columns are removed based on the old split type, before m_splitType is
                // overwritten further down.
                switch (m_splitType)
                {
                    case eSplitType.Horizontal:
                        // restore original layout arrangement
                        m_grid.RemoveRow(1);
                        break;
                    case eSplitType.Vertical:
                        // restore original layout arrangement
                        m_grid.RemoveColumn(1);
                        break;
                }

                if (_splitType == eSplitType.Vertical)
                {
                    m_grid.InsertColumn(1, new GridLayout());
                    m_grid.AddSplitter(eGUIDirection.Down, 0, 1, 1, 1);
                    m_grid.AddChildGadget(m_paintPanels[1], 0, 1, 1, 1);
                    m_paintPanels[1].RequestDisabled = false;
                }
                else if (_splitType == eSplitType.Horizontal)
                {
                    m_grid.InsertRow(1, new GridLayout());
                    m_grid.AddSplitter(eGUIDirection.Right, 1, 0, 1, 1);
                    m_grid.AddChildGadget(m_paintPanels[1], 1, 0, 1, 1);
                    m_paintPanels[1].RequestDisabled = false;
                }

                // The fit is run once, after the next layout pass, when the panel's new size is
                // known; the handler then removes itself.
                m_paintPanels[0].OnPostLayoutUpdate += (_updated, _contentArea, _clipArea) =>
                {
                    m_paintPanels[0].ZoomCentreFit( true );
                    m_paintPanels[0].OnPostLayoutUpdate.RemoveThis();
                };

                if (eSplitType.None != _splitType)
                {
                    m_paintPanels[1].OnPostLayoutUpdate += (_updated, _contentArea, _clipArea) =>
                    {
                        m_paintPanels[1].ZoomCentreFit( true );
                        m_paintPanels[1].OnPostLayoutUpdate.RemoveThis();
                    };

                    m_lastSplitType = _splitType;
                }
                // update attributes
                m_splitType = _splitType;

                // update the button icon across all paint panels:
                string iconName = kSplitIcons[(int)m_splitType];
                for (int j = 0; j < 2; ++j)
                {
                    m_paintPanels[j].ZoomWidget.SplitToggleButton.Icon = iconName;
                }

                // as the grid settings will have been overwritten, the gallery will no longer be a gadget of the grid, so we need to add it back
                if (m_bGalleryOverlayExpanded)
                {
                    UpdateZoomWidgetOffsets();

                    m_grid.AddGadget(m_editor.Gallery.InfoOverlay);
                }

                // add on top:
                m_grid.AddGadget(m_infoOverlayExpandButton);
            }
        }

        /// <summary>
        /// Handle the loading of a new frame.
        /// </summary>
        /// <param name="_imageData">The image data object containing the new frame.</param>
        /// <param name="_frameIndex">The index of the newly loaded frame within the image data object.</param>
        private void FrameLoadedEvent(ImageData _imageData, int _frameIndex)
        {
            // If the frame was actually created, and it was the first frame:
            if (0 == _frameIndex)
            {
                // Only the first frame sets the image and queues a fit for each panel in the grid;
                // the preview texture is sized from this frame.
                for (int n = 0; n < 2; ++n)
                {
                    if (m_paintPanels[n].SetImage(_imageData))
                    {
                        // Panel 1 is not parented when there is no split, so it gets no layout
                        // pass and no fit is queued for it.
                        if( m_paintPanels[n].parent != null )
                        {
                            int ix = n;
                            m_paintPanels[ix].OnPostLayoutUpdate += (_updated, _contentArea, _clipArea) =>
                            {
                                m_paintPanels[ix].ZoomCentreFit(true);
                                m_paintPanels[ix].OnPostLayoutUpdate.RemoveThis();
                            };
                        }
                    }
                }
                InitPreviewTexture(_imageData);
            }
        }

        private void InitPreviewTexture(ImageData _imageData)
        {
            int w = _imageData.Width, h = _imageData.Height;

            // The preview texture and bitmap are only recreated when the image size changes, so
            // both always match the image's width and height.
            if (null == m_previewTex || m_previewTex.width != w || m_previewTex.height != h)
            {
                ImageRef imgRef = new ImageRef(w , h, false);

                m_previewTex = TextureManager.Create(imgRef);

                m_previewBitmap = new Bitmap32(w, h, null);
                m_previewDirtyRegion = null;

                // A resized preview bitmap has lost its contents and dirty region, so an active
                // preview is restarted against the new texture.
                if (m_bPreviewActive)
                {
                    PreviewBegin(m_bMultiFramePreview);
                }
            }
        }

        internal Bitmap32 GetPreviewBitmap() { return m_previewBitmap; }

        private void UpdateTextureRegion(irect _region, TextureRef _destTex, Bitmap32 _srcBitmap)
        {
            // Clamp the dirty region to the dimensions of the given texture:
            _region = ImageUtils.ClampRegion(_region, _destTex.width, _destTex.height, false);

            // The threshold is measured against m_previewTex, not _destTex. The two are the same
            // object in every call shown.
            int texPixels = m_previewTex.width * m_previewTex.height;
            int regPixels = _region.w * _region.h;

            if (0 == regPixels)
            {
                return;
            }

            // When the region covers at least half the texture, the whole bitmap is uploaded in
            // one call instead of being packed row by row. For example, a 100x100 texture with a
            // 60x90 region (5400 pixels) goes down the full-upload path.
            if (regPixels >= (texPixels * 0.5f))
            {
                _destTex.GetActualTexture().UpdateTextureData(0, _srcBitmap.Data);
            }
            else
            {
                // The region's rows are packed tightly into this buffer. The source rows are Width
                // pixels apart, and BlockCopy counts in bytes, so every offset is multiplied by 4
                // for 32-bit pixels.
                uint[] data = new uint[regPixels];

                int srcPixel = (_region.y * _srcBitmap.Width) + _region.x;
                int dataPixel = 0;

                for (int j = 0; j < _region.h; ++j)
                {
                    System.Buffer.BlockCopy(_srcBitmap.Data, srcPixel * 4,
                                            data, dataPixel * 4, _region.w * 4);

                    srcPixel += _srcBitmap.Width;
                    dataPixel += _region.w;
                }

                _destTex.GetActualTexture().UpdateRegion(0, _region, data);
            }
        }

        /// <summary>
        /// Activates a preview with target based upon the user's current selection in the Image Gallery.
        /// </summary>
        internal void PreviewBegin(bool _bMultiFrame)
        {
            // make sure there's no svestiges of an existing preview operation
            ClearPreviewDirtyRegion(true);

            m_previewDirtyRegion = null;

            for (int n = 0; n < 2; ++n)
            {
                m_paintPanels[n].m_image.SetPreviewTexture(m_previewTex);
            }

            m_previewTargetBitmap = m_editor.TargetImage;

            int idxFrame = m_editor.Gallery.SelectedFrame;
            m_previewTargetFrameId = m_editor.ImageManager.GetImageData().GetFrameId(idxFrame);

            GMImageLayer layer = m_editor.LayerView.SelectedLayer;
            // With no selected layer the id is null. GetLayerIndex then receives null during
            // update and commit.
            m_previewTargetLayerId = (null != layer) ? layer.id : null;

            m_bPreviewActive = true;
            // Multi-frame mode needs at least two selected frames; with one frame the single-frame
            // path is used.
            m_bMultiFramePreview = (_bMultiFrame && m_editor.Gallery.SelectedFrames.Count > 1);
        }

        private void ClearPreviewDirtyRegion( bool bUpdateTexture )
        {
            if (null != m_previewDirtyRegion)
            {
                // only clear the stuff that changed last tick - faster
                if (m_previewDirtyRegion.area < (m_previewBitmap.Area * 0.5f))
                {
                    m_previewBitmap.ClearRegion(m_previewDirtyRegion);
                }
                else
                {
                    // Or just clear everything
                	m_previewBitmap.Clear();
                }
                
                if(bUpdateTexture)
                {
                    UpdateTextureRegion(m_previewDirtyRegion, m_previewTex, m_previewBitmap);
                }
            }
            else
            {
                m_previewBitmap.Clear();

                if(bUpdateTexture)
                {
                    UpdateTextureRegion(new irect(0, 0, m_previewBitmap.Width, m_previewBitmap.Height, false), m_previewTex, m_previewBitmap);
                }
            }
        }

        internal void PreviewUpdateBegin(bool bClearPreview = true)
        {
            if (!m_bPreviewActive)
            {
                return;
            }

            if (bClearPreview)
            {
                // Clears the bitmap without touching the texture. The texture is updated once in
                // PreviewUpdateEnd with the merged region, which also covers this cleared area.
                ClearPreviewDirtyRegion(false);
            }
        }

        internal void PreviewUpdateEnd(irect _dirtyRect)
        {
            irect mergedRect;

            if(!m_bPreviewActive)
            {
                return;
            }

            if(null != _dirtyRect)
            {
                irect dirtyRect = ImageUtils.ClampRegion(_dirtyRect, m_previewBitmap.Width, m_previewBitmap.Height, false);
                
                // merge the latest dirty region with what has already been updated in the texture - so the preview gets 'stickier'
                mergedRect = (null != m_previewDirtyRegion) ? ImageUtils.MergeRects(dirtyRect, m_previewDirtyRegion) : dirtyRect;

                // upload latest changes to the texture for rendering
                UpdateTextureRegion(mergedRect, m_previewTex, m_previewBitmap);

                // Only the newest dirty rect is kept, not the merged one. The next
                // PreviewUpdateBegin clears just this area, while the upload above also refreshed
                // the previous area so its stale pixels are wiped from the texture.
                m_previewDirtyRegion = dirtyRect.Clone();
            }
            else
            {
                // update entire texture
                m_previewTex.GetActualTexture().UpdateTextureData(0, m_previewBitmap.Data);

                m_previewDirtyRegion = new irect(0, 0, m_previewBitmap.Width, m_previewBitmap.Height, false);

                mergedRect = m_previewDirtyRegion.Clone();
            }

            TextureHelper.ImageEditorSpecifics.PreviewTexture = m_previewTex;
            TextureHelper.ImageEditorSpecifics.PreviewLayerId = m_previewTargetLayerId;
            TextureHelper.ImageEditorSpecifics.Apply = false;

            ImageData data = m_editor.ImageManager.GetImageData();
            int layerIndex = data.GetLayerIndex(m_previewTargetLayerId);

            if (m_bMultiFramePreview)
            {
                IList<int> frameSelection = m_editor.Gallery.SelectedFrames;

                foreach(int idxFrame in frameSelection)
                {
                    m_editor.ImageManager.SetDirty(idxFrame, layerIndex, mergedRect);
                }
            }
            else
            {
                int idxFrame = data.GetFrameIndex(m_previewTargetFrameId);
                if(0 <= idxFrame)
                {
                    m_editor.ImageManager.SetDirty(idxFrame, layerIndex, mergedRect);
                }
            }


        }

        /// <summary>
        /// Ends the preview operation, optionally committing it to the main bitmap.
        /// </summary>
        /// <param name="_bApply">If set to <c>true</c> the preview state is copied to the main bitmap.</param>
        internal void PreviewEnd(bool _bApply)
        {
            if(!m_bPreviewActive)
            {
                return;
            }
            // copy the preview texture to the main bitmap
            if (_bApply && (null != m_previewTargetBitmap))
            {
                ImageData data = m_editor.ImageManager.GetImageData();
                int layerIndex = data.GetLayerIndex(m_previewTargetLayerId);

                Bitmap32 img = m_previewBitmap;
                ipoint dest = new ipoint(0, 0);

                if (m_bMultiFramePreview)
                {
                    // BeginBitmapEdit is called before any pixels change, on the same frames and
                    // layer that are then blended and marked dirty.
                    m_editor.BeginBitmapEdit(m_editor.Gallery.SelectedFrames, new List<int>{ layerIndex });

                    foreach(Bitmap32 multiFrame in m_editor.TargetImages)
                    {
                        multiFrame.BlendBitmap(dest, img);
                    }

                    foreach(int idxFrame in m_editor.Gallery.SelectedFrames)
                    {
                        m_editor.ImageManager.SetDirty(idxFrame, layerIndex, m_previewDirtyRegion);
                    }
                }
                else
                {
                    int idxFrame = data.GetFrameIndex( m_previewTargetFrameId );
                    m_editor.BeginBitmapEdit(new List<int>{ idxFrame }, new List<int>{ layerIndex });
                    m_previewTargetBitmap.BlendBitmap( dest, img );
                    m_editor.ImageManager.SetDirty(idxFrame, layerIndex, m_previewDirtyRegion);
                }
            }

            // remove texture
            for (int n = 0; n < 2; ++n)
            {
                m_paintPanels[n].m_image.SetPreviewTexture(null);
            }

            // These flags are reset even when nothing is applied, so the panels and TextureHelper
            // never keep pointing at the preview texture.
            m_bPreviewActive = false;

            TextureHelper.ImageEditorSpecifics.PreviewTexture = null;
            TextureHelper.ImageEditorSpecifics.PreviewLayerId = null;
            TextureHelper.ImageEditorSpecifics.Apply = _bApply;

            m_previewDirtyRegion = null;
        }

        /// <summary>
        /// Updates the gui with a redrawn brush texture and emits it as an ImageRef 
        ///  that IImageTool subclasses may wish to use
        /// </summary>
        internal ImageRef BrushUpdated(BitmapBrush _brush)
        {
            // create bitmap copy in memory
            ImageRef img = new ImageRef(_brush.Width, _brush.Height, _brush.Bitmap.Data, false);
            m_brushImg = img;

            // then update the texture
            if (null != m_brushTex)
            {
                m_brushTex.Dispose();
            }

            m_brushTex = TextureManager.Create(img, global::Core.CoreOS.Graphics.RendererTextureFlags.NoMipMaps);

            for (int n = 0; n < 2; ++n)
            {
                m_paintPanels[n].m_image.SetBrushTexture(m_brushTex);
            }

            // trigger the OnBrushUpdated method for the active tool in case one wants to cache the ImageRef it had been given
            if (null != m_editor.ToolBox.ActiveTool)
            {
                m_editor.ToolBox.ActiveTool.OnBrushUpdated();
            }

            return m_brushImg;
        }

        /// <summary>
        /// Redrawn the onion skin for those frames falling within the prescribed range by the user.
        /// </summary>
        internal void RefreshOnionSkin()
        {

            int iSelectedFrame = m_editor.Gallery.SelectedFrame;

            // Allocate the correct list:
            IList<TextureColourPair> texList = GetOnionSkinTexList(iSelectedFrame);

            // push to the paint panels:
            for (int n = 0; n < 2; ++n)
            {
                m_paintPanels[n].SetImageTextureList(texList);
            }
        }

        /// <summary>
        /// Only valid during the time of a select frame.
        /// </summary>
        /// <returns>The onion tex list.</returns>
        /// <param name="_iSelectedFrame">The selected frame that the image browser is currently inspecting.</param>
        private IList<TextureColourPair> GetOnionSkinTexList(int _iSelectedFrame)
        {
            ImageEditorImageGallery gallery = m_editor.Gallery;
            ImageData data = m_editor.ImageManager.GetImageData();

            int nFrames = data.FrameCount;

            // clamp the number of frames to what's available in the current image:
            int framesForward = Math.Min(gallery.OnionFramesForward, nFrames - 1);
            int framesBack = Math.Min(gallery.OnionFramesBack, nFrames - 1);

            List<TextureColourPair> texList = new List<TextureColourPair>();

            float alpha = gallery.OnionSkinAlpha;
            Colour skinCol = gallery.OnionSkinColour;

            // load the textures:
            for (int n = 1; n <= framesForward; ++n)
            {
                // Forward frames wrap past the end of the image, e.g. 4 frames, selected 3, n = 2
                // gives frame 1.
                int iFrameCalculated = ((_iSelectedFrame + n) % nFrames);
                ImageFrame curFrame = data.GetFrame(iFrameCalculated);
                if (null != curFrame)
                {
                    // The nearest frame gets the full alpha and the farthest gets 1/framesForward
                    // of it, e.g. alpha 0.6 over 3 frames forward gives 0.6, 0.4 and 0.2. The loop
                    // only runs when framesForward is at least 1, so this never divides by zero.
                    float alphaScalar = ((float)(framesForward - n + 1) / (float)(framesForward) );
                    float alphaVal = alpha * alphaScalar;

                    Colour col = new Colour(
                        skinCol.redf,
                        skinCol.greenf,
                        skinCol.bluef,
                        alphaVal
                    );

                    // Forward frames take odd depths (1, 3, 5...) and backward frames take even
                    // depths (2, 4, 6...), so the two sides interleave by distance and no two
                    // entries share a depth.
                    texList.Add( new TextureColourPair( curFrame.Texture, col, (n * 2) - 1 ) );
                }
            }

            for (int n = 1; n <= framesBack; ++n)
            {
                // C# % keeps the sign of the dividend, so stepping back from frame 0 gives a
                // negative index; adding nFrames wraps it, e.g. 3 frames, selected 0, n = 1 gives
                // -1, then 2.
                int iFrameCalculated = ((_iSelectedFrame - n) % nFrames);
                if (iFrameCalculated < 0)
                {
                    iFrameCalculated += nFrames;
                }

                ImageFrame curFrame = data.GetFrame(iFrameCalculated);
                if (null != curFrame)
                {
                    float alphaScalar = ((float)(framesBack - n + 1) / (float)(framesBack));
                    float alphaVal = alpha * alphaScalar;

                    Colour col = new Colour(
                        skinCol.redf,
                        skinCol.greenf,
                        skinCol.bluef,
                        alphaVal
                     );

                    texList.Add(new TextureColourPair(curFrame.Texture, col, (n * 2)));
                }
            }

            ImageFrame frame = data.GetFrame(_iSelectedFrame);
            if(null != frame) 
                texList.Add(new TextureColourPair(frame.Texture, Colour.White, 0));

            // Sorts by depth, highest first, so the farthest onion frames come first and the
            // current frame (depth 0) comes last in the list.
            texList.Sort( (TextureColourPair a, TextureColourPair b) => {
                return b.m_depth - a.m_depth;
            }) ;

            return texList;
        }

        private void SelectFrameEvent(int _frameIndex)
        {
            if (m_editor.Gallery.OnionSkinning)
            {
                RefreshOnionSkin();
            }
            else
            {
                // Just display the current frame normally:
                ImageFrame frame;

                // While an effect preview is on, the preview frame is shown instead of the
                // selected one.
                if (m_editor.ImageManager.EffectPreviewEnabled)
                {
                    frame = m_editor.ImageManager.GetPreviewFrame();
                }
                else
                {
                    frame = m_editor.ImageManager.GetFrame(_frameIndex);

                }

                if (null != frame)
                {
                    for (int n = 0; n < 2; ++n)
                    {
                        m_paintPanels[n].SetImageTexture(frame.Texture);
                    }
                }
            }
        }

        private int GetFocusedPanel()
        {
            if (m_activeViewIndex >= 0)
            {
                return m_activeViewIndex;
            }

            // Panel 1 is only checked while a split is shown, since it is not in the grid
            // otherwise.
            if (eSplitType.None != m_splitType)
            {
                float mx, my;

                // The mouse position is converted into panel 1's space so the focus can follow the
                // hover when no button is held.
                m_paintPanels[1].Layout.ConvertScreenPositionToRelative(WindowManager.MouseX, WindowManager.MouseY, out mx, out my);

                if (InPanelBounds(m_paintPanels[1], mx, my))
                {
                    return 1;
                }
            }

            return 0;
        }

        internal void CentreUnit()
        {
            int panel = GetFocusedPanel();
            m_paintPanels[panel].CentreUnit();
        }

        internal void CentreFit()
        {
            int panel = GetFocusedPanel();
            m_paintPanels[panel].ZoomCentreFit( true );
        }

        internal void SetPixelPosition(int _px, int _py)
        {
            for (int n = 0; n < 2; ++n)
            {
                m_paintPanels[n].m_image.SetBrushPos(_px, _py);
            }
        }

        internal GridSettings GetDefaultGridSettings()
        {
            return m_defaultGridSettings;
        }

        #region Event Handlers

        private void OnSettingsChanged()
        {
            m_defaultGridSettings = ImageEditorModule.PrefSettings.GridDisplaySettings;

            // Only update the ones we haven't been explicitly changed:
            foreach (PaintPanel p in m_paintPanels)
            {
                // Passing false keeps grid settings each panel has explicitly changed and updates
                // only the rest.
                p.InitGridSettings( false );
            }
        }

        internal void ShowGridSettings()
        {
            Command.execute("open_prefs_tree", new object[]{ "cloud.Image Editor.Grid Settings" });
        }

        #endregion
    }
}
