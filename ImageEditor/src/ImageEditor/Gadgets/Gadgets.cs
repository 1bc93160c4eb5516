/*
 * Provides the image editor's drawing surface: EditImage draws a stack of tinted textures with
 * selection and brush overlays, and PaintPanel hosts it inside a pannable, zoomable area.
 * PaintPanel turns mouse positions into image pixel coordinates, optionally snapped to a grid. It
 * forwards mouse and keyboard input to the editor's current tool whenever the editor allows input,
 * and reports each modified region back to the editor module. Grid settings belong to each panel,
 * keyed by sprite name and view index; they are restored from a cache on construction, stored back
 * on Destroy and kept in step with the zoom widget's controls. MouseDownEvent suspends icon
 * updates and the matching MouseUpEvent resumes them, linked through m_buttonDown.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Core;
using Core.CoreOS.Input;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.Plugins.ImageEditor.Tools;
using SolbeTec.Plugins.ImageEditor.Data;
using Key = Core.CoreOS.Input.Key;
using KeyModifiers = Core.CoreOS.Input.KeyModifiers;
using SolbeTec.GUI.Gadgets.Sprite;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.ImageEditor.Gadgets
{
    /// <summary>
    /// One layer for EditImage: a texture, the colour it is tinted with when drawn, and a depth
    /// value.
    /// </summary>
    public class TextureColourPair
    {
        public TextureColourPair(TextureRef _tex, Colour _colour, int _depth)
        {
			m_texture = _tex;
            m_colour = _colour;
			m_depth = _depth;
        }

		public TextureRef m_texture;
        public Colour m_colour;
		public int m_depth;
    }

    public class EditImage : GalleryFrame
    {
        /// <summary>
        /// Replaces any layer list with a single layer tinted white and at depth 0. Unlike
        /// SetTextureList, it does not set RequireRender.
        /// </summary>
        public override void SetTexture(TextureRef _tex)
        {
			m_textureList = new List<TextureColourPair>(1);
			m_textureList.Add(new TextureColourPair(_tex, Colour.White, 0));
        }

        /// <summary>
        /// Stores the caller's list reference rather than a copy, so later changes the caller makes
        /// to that list appear on the next render.
        /// </summary>
        public void SetTextureList(IList<TextureColourPair> _texList)
        {
			m_textureList = _texList;
			RequireRender = true;
        }

		public bool HasTexture()
		{
			return m_textureList != null && m_textureList.Count > 0;
		}

        /// <summary>
        /// Top-left of the selection overlay, in the same units as the content area.
        /// </summary>
        private ipoint m_selectionOffset = new ipoint(0, 0);

        /// <summary>
        /// Brush centre in content-area pixels; the bounds test in RenderEvent compares it against
        /// the content width and height.
        /// </summary>
        private ipoint m_brushPos = new ipoint(0, 0);
        private bool m_bShowBrush = true;

		private IList<TextureColourPair> m_textureList = null;
		private static TextureRef m_previewTex;
		private TextureRef m_selectionTex = null;
		private TextureRef m_brushTex = null;
		private Colour m_brushColour;

        public EditImage() : base((GMSprite)null)
        {
        }

        /// <summary>
        /// Draws the layers in list order, so later entries are drawn over earlier ones. Layers
        /// with a missing or unloaded texture are skipped. Each texture is stretched over the whole
        /// content area. The selection overlay and the brush are drawn last so they sit on top.
        /// </summary>
        protected override void RenderEvent(TimeSpan _deltatime, rect _contentArea)
        {
			if(m_textureList != null)
			{
				foreach(TextureColourPair tcPair in m_textureList)
				{
					TextureRef tex = tcPair.m_texture;

					if(tex != null && tex.GetActualTexture() != null)
					{
						Scene.DrawTexturedQuadRegion(tex,
							_contentArea,
							new rect(0, 0, tex.width, tex.height),
							tcPair.m_colour);
					}
				}
			}

            if (m_selectionTex != null)
            {
            	// The selection is drawn at its offset with the content area's size, so moving it
            	// only shifts the quad without resizing it.
            	rect texRect = new rect(m_selectionOffset.x, m_selectionOffset.y, _contentArea.w, _contentArea.h, true);
				Scene.DrawTexturedQuadRegion(m_selectionTex, texRect, new rect(0, 0, m_selectionTex.width, m_selectionTex.height));
            }

            // With the brush hidden, a one-pixel red box marks the cursor pixel instead, but only
            // when that pixel lies inside the image; for example, position (-1, 5) draws nothing.
            if (m_bShowBrush)
			{
				DrawBrush(_contentArea);
			}
			else if(m_brushPos.x >= 0 && m_brushPos.x < (int)_contentArea.w
				&& m_brushPos.y >= 0 && m_brushPos.y < (int)_contentArea.h)
			{
            	DrawBox(m_brushPos.x, m_brushPos.y, m_brushPos.x + 1, m_brushPos.y + 1, Colour.Red);
            }
        }

		/// <summary>
		/// Centres the brush texture on m_brushPos and trims whatever falls outside the content
		/// area. The source rectangle is trimmed by the same amounts, so the visible part of the
		/// brush stays aligned with the image pixels beneath it.
		/// </summary>
		private void DrawBrush(rect _contentArea)
		{
			if(m_brushTex != null)
			{
				int bw = m_brushTex.width;
				int bh = m_brushTex.height;
				
				// Integer halving: an 8-pixel brush at x=2 starts at -2; a 5-pixel brush at x=2
				// starts at 0.
				int tlx = m_brushPos.x - bw / 2;
				int tly = m_brushPos.y - bh / 2;
				int brx = tlx + bw;
				int bry = tly + bh;

				int brushX0 = 0;
				int brushY0 = 0;
				int brushW = bw;
				int brushH = bh;

				// Cull the drawn quad to the image area.
				// Cull the brush preview CPU-side so it can be an input to the blend shader.
				if(tlx < 0)
				{
					// Left or top overflow moves the source origin inward. For an 8x8 brush at (2,
					// 3): tlx=-2 and tly=-1 become 0, while brushX0=2 and brushY0=1.
					brushX0 -= tlx;
					tlx = 0;
				}

				if(tly < 0)
				{
					brushY0 -= tly;
					tly = 0;
				}

				// Positive values are how far the brush's far edge passes the right or bottom of
				// the content area. For example, brx=70 on a 64-wide image gives a cut of 6.
				int x1Cut = brx - (int)_contentArea.w;
				int y1Cut = bry - (int)_contentArea.h;

				if(x1Cut > 0)
				{
					brushW -= x1Cut;
					brx = (int)_contentArea.w;
				}

				if(y1Cut > 0)
				{
					brushH -= y1Cut;
					bry = (int)_contentArea.h;
				}

				rect texRect = new rect(tlx, tly, brx, bry);

				// A brush lying entirely outside the image leaves an empty rectangle and is not
				// drawn.
				if(texRect.w > 0 && texRect.h > 0)
				{
					rect brushTexRect = new rect(brushX0, brushY0, brushW, brushH);

					Scene.DrawTexturedQuadRegion(m_brushTex, texRect, brushTexRect, m_brushColour);
				}
			}
		}

		/// <summary>
		/// Draws nothing unless the parent is a GUIStyle with a layout and a positive ClipScale,
		/// since the line width is the reciprocal of that scale.
		/// </summary>
		private void DrawBox(float x0, float y0, float x1, float y1, Colour c1)
		{
			GUIStyle parentStyle = (GUIStyle)parent;
			if	(parentStyle != null)
			{
				var layout = parentStyle.Layout;
				if	(layout != null)
				{
					float clip = layout.ClipScale;
					if	(clip > 0)
					{
						//	Lines must be 1 pixel wide regardless of canvas scale:
						Scene.DrawBox(x0,
							y0,
							x1 - x0,
							y1 - y0,
							c1, null, 1 / clip);
					}
				}
			}
		}

		public void SetPreviewTexture(TextureRef _previewTex)
		{
			m_previewTex = _previewTex;
		}

		public void SetBrushTexture(TextureRef _brushTex)
		{
			m_brushTex = _brushTex;
		}

		/// <summary>
		/// Only stores the position; the brush appears at it on the next render.
		/// </summary>
		public void SetBrushPos(int _px, int _py)
		{
			m_brushPos.x = _px;
			m_brushPos.y = _py;
		}

		public void ShowBrush(bool _bShow, Colour _brushColour)
		{
			m_bShowBrush = _bShow;
			m_brushColour = _brushColour;
		}

		public void SetSelectionTexture(TextureRef _selTex)
		{
			m_selectionTex = _selTex;
			RequireRender = true;
		}

        internal void SetSelectionOffset(ipoint _offset) 
        {
            m_selectionOffset = _offset;
            RequireRender = true;
        }
    }
	
	public class PaintPanel: PanArea
	{
		/// <summary>
		/// Editor module that supplies the tool box, sprite resource, status bar and brushes, and
		/// receives reports of modified regions.
		/// </summary>
		ImageEditorModule m_editor = null;

		point m_lastMousePos;

		/// <summary>
		/// Primary tool, set whenever the tool box selects one. GetActiveTool may return a
		/// secondary tool instead.
		/// </summary>
		IImageEditorTool m_activeTool = null;

		/// <summary>
		/// 0 while no press is tracked, 1 for the left button and 2 for the right; the tool
		/// receives this value minus one.
		/// </summary>
		int m_buttonDown = 0;

		/// <summary>
		/// Identifies this view within the sprite. It is part of the grid cache key, it is passed
		/// to the tools, and only view 0 writes grid spacing back to the sprite.
		/// </summary>
		int m_viewIndex = 0;

		public EditImage m_image = null;
		ImageView m_parentView = null;

		public bool IsMouseOver = false;

		public string Name;

		static bool m_bTopLeftBrushTest = true;

		public ZoomWidget m_zoomWidget = null;
		public ZoomWidget ZoomWidget
		{
			get { return m_zoomWidget; }
		}

		/// <summary>
		/// Settings are layered: the parent view's defaults come first, then the cached values if
		/// requested, then any positive grid size from the sprite. For example, a cached X spacing
		/// of 16 with a sprite gridX of 32 ends at 32, while a sprite gridX of 0 keeps 16.
		/// </summary>
		internal void InitGridSettings(bool _bLoadCachedSettings = false)
		{
			m_gridSettings = new GridSettings(m_parentView.GetDefaultGridSettings()); 

			if (_bLoadCachedSettings)
				GridSettingsCache.LoadSettings(m_gridSettingsKey, m_gridSettings);

			int gx = m_editor.SpriteResource.gridX;
			int gy = m_editor.SpriteResource.gridY;
			if (gx > 0) m_gridSettings.XSpacing = gx;
			if (gy > 0) m_gridSettings.YSpacing = gy;

			GridSettingsUpdated();
		}

		/// <summary>
		/// Pushes the current settings into the zoom widget's grid toggle and snap checkbox
		/// whenever they exist; either may still be null, for instance during construction. Grid
		/// spacing is copied to the sprite only when the caller asks and this is view 0; only the
		/// spacing setters ask.
		/// </summary>
		private void GridSettingsUpdated(bool bUpdateSpriteSettings=false)
		{
			if (m_zoomWidget != null)
				m_zoomWidget.GridToggleButton.Pressed = m_gridSettings.DisplayGrid;

			if (m_settingsgadgets != null)
				m_settingsgadgets.SnapToGrid.Checked = m_gridSettings.SnapToGrid;

			RequireRender = true; // maybe could be smarter about this?

			// hacky access to sprite settings, ideally this class would be more generic and this wouldn't be necessary
			if (bUpdateSpriteSettings && m_viewIndex == 0)
			{
				m_editor.SpriteResource.gridX = m_gridSettings.XSpacing;
				m_editor.SpriteResource.gridY = m_gridSettings.YSpacing;
			}
		}

		public bool DisplayGrid
		{
			get { return m_gridSettings.DisplayGrid; }
			set { m_gridSettings.DisplayGrid = value; GridSettingsUpdated(); }
		}

		public bool SnapToGrid
		{
			get { return m_gridSettings.SnapToGrid; }
			set { m_gridSettings.SnapToGrid = value; GridSettingsUpdated(); }
		}

		public Colour GridColour
		{
			get { return m_gridSettings.GridColour; }
			set { m_gridSettings.GridColour = value; GridSettingsUpdated(); }
		}

		public int GridXSpacing
		{
			get { return m_gridSettings.XSpacing; }
			set { m_gridSettings.XSpacing = value; GridSettingsUpdated(true); }
		}

		public int GridYSpacing
		{
			get { return m_gridSettings.YSpacing; }
			set { m_gridSettings.YSpacing = value; GridSettingsUpdated(true); }
		}

		private GridSettings m_gridSettings;
		private string m_gridSettingsKey;

		protected ZoomWidget.GridSettings m_settingsgadgets;

		/// <summary>
		/// The editor decides whether tools may take input; when it refuses, presses show the
		/// drawing-disabled message instead.
		/// </summary>
		private bool SendInputToTool()
		{
			return m_editor.SendInputToTool();
		}

		/// <summary>
		/// In secondary tool mode, the tool box's secondary tool replaces the selected tool for the
		/// handlers that call this method.
		/// </summary>
		private IImageEditorTool GetActiveTool()
		{
			if (m_editor.ToolBox.SecondaryToolMode)
			{
				return m_editor.ToolBox.CurrentSecondaryTool;
			}

			return m_activeTool;
		}
        
        /// <summary>
        /// Setup order matters. The child image must exist before its render hooks are attached.
        /// The grid key must be built before InitGridSettings reads the cache. Grid settings must
        /// exist before InitZoomWidget reads DisplayGrid.
        /// </summary>
        public PaintPanel(ImageEditorModule _module, int _viewIndex, ImageView _parent)
        {
			OverridesFlowKey = true;

            m_editor = _module;
			m_viewIndex = _viewIndex;
			m_parentView = _parent;

			StyleName = "imageview_style";
            Width = GUIMeasurement.Percentage(100);
            Height = GUIMeasurement.Percentage(100);
            Left = GUIMeasurement.NativePixels(0);
            Top = GUIMeasurement.NativePixels(0);

			ContentColour = new Colour(ImageEditorModule.PrefSettings.PaintPanelBackgroundColour);

            EditImage img = new EditImage();
			// The image ignores mouse events so the panel receives them and converts them through
			// GetPixelPosition.
			img.HandleMouseEvents = false;
			// at the canvas origin, where the pixel positions below count from (unanchored it is centred)
			img.Left = GUIMeasurement.NativePixels(0);
			img.Top = GUIMeasurement.NativePixels(0);
            AddChildGadget(img);
			m_image = img;
			OnRender.DoEveryTime(PaintPanel_RenderContent);
			OnFocus.DoEveryTime(FocusEvent);

			// RenderEvent is attached to the image's client render, so grid and tool drawing
			// happen inside the image's content area.
			m_image.OnPostClientRender.DoEveryTime(RenderEvent);
			m_image.OnPostRender.DoEveryTime(ToolGuiRender);
			OnPostRender.DoEveryTime(ToolViewRender);

			m_editor.ToolBox.OnToolSelected.DoEveryTime(ToolSelectedEvent);
		    m_editor.ToolBox.OnToolDeselected.DoEveryTime(ToolDeselectedEvent);
			m_editor.ToolBox.OnToolUpdated.DoEveryTime(ToolUpdatedEvent);

			m_gridSettingsKey = String.Format("{0}:{1}", m_editor.SpriteResource.name, m_viewIndex);
			InitGridSettings(true);

			InitZoomWidget();

			ImageEditorModule.OnSettingsChanged.DoEveryTime(OnSettingsChanged);
        }

		private void OnSettingsChanged()
		{
			ContentColour = ImageEditorModule.PrefSettings.PaintPanelBackgroundColour;
		}

		/// <summary>
		/// Saves this panel's grid settings under the same key the constructor loaded from. It also
		/// detaches from the static settings event, which otherwise would keep calling this panel.
		/// </summary>
		public override void Destroy()
		{
			base.Destroy();
			GridSettingsCache.StoreSettings(m_gridSettingsKey, m_gridSettings);

			ImageEditorModule.OnSettingsChanged.Remove(OnSettingsChanged);
		}

		/// <summary>
		/// The grid toggle starts in the current DisplayGrid state, and each click writes the
		/// button's state back through DisplayGrid.
		/// </summary>
		private void InitZoomWidget()
		{
			const ZoomWidget.eToolFlags moreToolFlags = ZoomWidget.eToolFlags.Default | ZoomWidget.eToolFlags.SplitToggleButton;
			ZoomWidget widget = new ZoomWidget(moreToolFlags);
			m_zoomWidget = widget;
			widget.Top = GUIMeasurement.NativePixels(0);
			AddGadget(widget);

			widget.PanArea = this;


			widget.GridToggleButton.Pressed = DisplayGrid;
			widget.GridToggleButton.OnButtonClick.DoEveryTime(() =>
			{
				DisplayGrid = widget.GridToggleButton.Pressed;
			});

			widget.OnGridSettingsOpened.DoEveryTime(OnGridWidgetSettingsOpened);
		}

		/// <summary>
		/// Runs whenever the widget opens its grid settings. It turns the grid on, fills the
		/// controls with the current values, and attaches handlers that write changes back through
		/// the grid properties.
		/// </summary>
		void OnGridWidgetSettingsOpened(ZoomWidget.GridSettings _gridSet)
		{
			m_settingsgadgets = _gridSet; // yuk

			// make sure everything is set to reflect what's currently set
			if (!DisplayGrid)
				DisplayGrid = true;

			_gridSet.AlphaSlider.SliderValue = GridColour.alpha;
			_gridSet.GridSizeX.Text = GridXSpacing.ToString();
			_gridSet.GridSizeY.Text = GridYSpacing.ToString();
			_gridSet.SnapToGrid.Checked = SnapToGrid;

			// bind everything up so any changes are reflected
			_gridSet.AlphaSlider.OnSliderValueChanged.DoEveryTime(delegate(float _val)
			{
				// Changing alpha keeps the palette's selected colour if there is one; otherwise it
				// keeps the current grid colour's RGB. A new colour likewise keeps the current
				// alpha.
				Colour gridCol = (_gridSet.ColourPalette.ColourSelection ?? GridColour);
				GridColour = new Colour(gridCol.red, gridCol.green, gridCol.blue, (int)_val);
			});

			_gridSet.ColourPalette.OnColourChange += (_newColour) =>
			{
				Colour gridCol = _newColour;
				GridColour = new Colour(gridCol.red, gridCol.green, gridCol.blue, GridColour.alpha);
			};

			_gridSet.GridSizeX.TextBox.OnDelayedTextChanged.DoEveryTime(delegate(string _text)
			{
				// Text that is not an integer is ignored, and the spacing keeps its previous
				// value.
				int newValue;
				if (Int32.TryParse(_text, out newValue))
				{
					GridXSpacing = newValue;
				}
			});

			_gridSet.GridSizeY.TextBox.OnDelayedTextChanged.DoEveryTime(delegate(string _text)
			{
				int newValue;
				if (Int32.TryParse(_text, out newValue))
				{
					GridYSpacing = newValue;
				}
			});

			_gridSet.SnapToGrid.OnUpdated.DoEveryTime((_checked) => { SnapToGrid = _checked; });
		}

		private void FocusEvent(bool _focus)
		{
			if (m_activeTool != null && SendInputToTool())
				m_activeTool.Focus(_focus);
		}

		private void ToolSelectedEvent(IImageEditorTool _tool)
		{
			m_activeTool = _tool;
		}

		private void ToolDeselectedEvent(IImageEditorTool _tool)
		{
		}

		/// <summary>
		/// Forwards a tool's modified region to the editor, the same way the input handlers do with
		/// their EditResult.
		/// </summary>
		private void ToolUpdatedEvent(IImageEditorTool _tool, irect _modifiedRegion)
		{
			ImageModified(_modifiedRegion);
		}

		/// <summary>
		/// Both tool render hooks pass this panel's ClipScale so tools can size overlays in screen
		/// pixels. This one runs after the image renders, the other after the panel renders.
		/// </summary>
		private void ToolGuiRender(TimeSpan _deltatime, rect _contentArea)
		{
			if (m_activeTool != null)
				m_activeTool.OnGuiRender(_deltatime, _contentArea, Layout.ClipScale);
		}

		private void ToolViewRender(TimeSpan _deltatime, rect _contentArea)
		{
			if (m_activeTool != null)
				m_activeTool.OnViewRender(_deltatime, _contentArea, Layout.ClipScale);
		}

		/// <summary>
		/// Returns true when the tool claims the key. This method reads m_activeTool directly, so
		/// in secondary tool mode key-downs still go to the primary tool.
		/// </summary>
		internal bool KeyDownEvent(Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat)
		{
			IImageEditorTool tool = m_activeTool;
			if (tool != null && SendInputToTool())
			{
				EditResult result = tool.KeyboardInputDown(_key, _scanCode, _modifiers, _repeat, m_viewIndex);

				if (result != null)
					ImageModified(result.ModifiedRegion);

				if (tool.ConsumeKeyboardInput)
					return true; // it's had this key taken out of its hands
			}

			return false;
		}

		internal void KeyPressedEvent(char _c)
		{
			IImageEditorTool tool = GetActiveTool();
			if (tool != null && SendInputToTool())
			{
				EditResult result = tool.KeyboardInputPressed(_c, m_viewIndex);

				if (result != null)
					ImageModified(result.ModifiedRegion);
			}
		}

		/// <summary>
		/// While a tool holds uncommitted changes, its commit keys and Escape are consumed here and
		/// never reach KeyboardInputUp. Escape discards at once when input is blocked; otherwise it
		/// asks whether to commit or discard.
		/// </summary>
		internal void KeyUpEvent(Key _key, Scancode _scanCode)
		{
			IImageEditorTool tool = GetActiveTool();

			if (tool == null)
				return;

			bool sendInputToTool = SendInputToTool();

			if (tool != null && tool.CommitWaiting())
			{
				if (tool.CommitKeys != null && tool.CommitKeys.Contains(_key))
				{
					if(sendInputToTool)
					{
						tool.CommitChanges();
					}
					else
					{
						ShowDrawingDisabledMessage();
					}
					return;
				}
				else if(_key == Key.Escape)
				{
					if(!sendInputToTool)
					{
						tool.DiscardChanges();
					}
					else
					{
						m_editor.ShowConfirmDialog(
							"ImageEditor_CommitToolChanges",
							"cloud.Image Editor.Confirm Dialogs.confirmToolChanges",
							()=>{tool.CommitChanges();},
							()=>{tool.DiscardChanges();},
							"YesNoDialog");
					}
					return;
				}
			}

			if(sendInputToTool)
			{
				EditResult result = tool.KeyboardInputUp(_key, _scanCode, m_viewIndex);

				if (result != null)
					ImageModified(result.ModifiedRegion);
			}
		}

        /// <summary>
        /// Coordinates are floored rather than truncated for the status bar and pixel display, so
        /// px=-0.5 reports -1 instead of 0. The tool still receives the fractional position.
        /// </summary>
        internal void MouseOverEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
			IImageEditorTool tool = GetActiveTool();

            float px, py;
            GetPixelPosition(_mousex, _mousey, out px, out py);
            int ipx = (int)Math.Floor(px);
            int ipy = (int)Math.Floor(py);

            m_editor.StatusBar.SetCursorPos(ipx, ipy, Name);
            m_parentView.SetPixelPosition(ipx, ipy);

            if (tool != null && SendInputToTool())
            {
                EditResult result = tool.MouseInputOver(px, py, m_viewIndex);

                if (result != null)
                {
                    ImageModified(result.ModifiedRegion);
                }
            }

            m_lastMousePos = new point(_mousex, _mousey);
        }

        private void ImageModified(irect _modifiedRect)
        {
            m_editor.ImageModified(_modifiedRect);
        }

        internal void MouseDownEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            m_lastMousePos = new point(_mousex, _mousey);

            IImageEditorTool tool = GetActiveTool();

            // A new press starts only when none is tracked; if both buttons are down, left takes
            // precedence. m_buttonDown is set even when no tool handles the press, so MouseUpEvent
            // can still clear it.
            if (m_buttonDown == 0)
            {
                if ((_buttons & eMouseButtons.Left) != 0) m_buttonDown = 1;
                else if ((_buttons & eMouseButtons.Right) != 0) m_buttonDown = 2;

                if (m_buttonDown != 0 && tool != null)
                {
					if(SendInputToTool())
					{
						// Erase mode may swap the current tool, so the tool is fetched again
						// before its flags are read.
						if (m_editor.ToolBox.ActivateEraseModeTool(m_buttonDown-1))
						{
							tool = GetActiveTool();
						}

						if(tool.StopAnimOnEdit)
						{
							m_editor.Gallery.StopPlayback();
						}

						// Read-only tools skip BeginBitmapEdit, so they open no bitmap edit.
						if (!tool.ReadOnlyTool)
						{
							m_editor.BeginBitmapEdit();
						}

						float px, py;
						GetPixelPosition(_mousex, _mousey, out px, out py);

						EditResult result = tool.MouseInputDown(px, py, m_buttonDown-1, m_viewIndex);

						if (result != null)
							ImageModified(result.ModifiedRegion);

						// Paired with ResumeIconUpdate in MouseUpEvent.
						m_editor.SuspendIconUpdate();
					}
					else
					{
						ShowDrawingDisabledMessage();
					}
                }
            }
        }

		/// <summary>
		/// A negative layer index picks the group-selected wording; any other index picks the
		/// layer-locked wording. Both cases show a dialog and a status-bar warning.
		/// </summary>
		private void ShowDrawingDisabledMessage()
		{
			string warningId;
			string warningText;
			string warningDialogTitle;

			if (m_editor.LayerView.SelectedLayerIndex < 0)
			{
				warningId = "ImageEditor_Warning_GroupSelected_Dialog";
				warningText = "ImageEditor_Warning_GroupSelected";
				warningDialogTitle = "cloud.Image Editor.Confirm Dialogs.GroupSelectedMessage";
			}
			else
			{
				warningId = "ImageEditor_Warning_LayerLocked_Dialog";
				warningText = "ImageEditor_Warning_LayerLocked";
				warningDialogTitle = "cloud.Image Editor.Confirm Dialogs.LayerLockedMessage";
			}

			m_editor.ShowConfirmDialog(
				warningId,
				warningDialogTitle,
				null,
				null,
				"MessageDialogCheckbox");
			m_editor.StatusBar.ShowWarningMessage(warningText);
		}

        internal void MouseUpEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Check for release of mouse left-hand button
            IImageEditorTool tool = GetActiveTool();

            // While the tracked button is still held, button stays 0 and differs from m_buttonDown
            // (1 or 2), so nothing happens until that button is released.
            int button = 0;
            if (m_buttonDown == 1 && (_buttons & eMouseButtons.Left) == 0) button = 1;
            if (m_buttonDown == 2 && (_buttons & eMouseButtons.Right) == 0) button = 2;

            if (button == m_buttonDown)
            {
                m_buttonDown = 0;
                if (tool != null && SendInputToTool())
                {
                    float px, py;
                    GetPixelPosition(_mousex, _mousey, out px, out py);

                    // Unlike the other mouse handlers, the last argument here is null rather than
                    // m_viewIndex.
                    EditResult result = tool.MouseInputUp(px, py, button-1, null);

                    if (result != null)
                        ImageModified(result.ModifiedRegion);

					m_editor.ToolBox.DeactivateEraseModeTool();

					m_editor.ResumeIconUpdate();
                }
            }
        }

		/// <summary>
		/// While the static m_bTopLeftBrushTest flag is set, moves the point by half the current
		/// brush size using integer halving; a 5x5 brush adds 2 to each axis.
		/// </summary>
		void BrushOriginAdjust(ref float _px, ref float _py)
		{
			BitmapBrush brush = m_editor.GetBrush(-1);
			if (brush != null && m_bTopLeftBrushTest)
			{
				_px += brush.Width / 2;
				_py += brush.Height / 2;
			}
		}
		
		/// <summary>
		/// Returns the visible region in image pixels: the clip offset as origin and the panel size
		/// divided by ClipScale. For example, an 800-wide panel at ClipScale 2 shows 400 pixels
		/// starting at ClipOffsetX.
		/// </summary>
		internal rect GetVisiblePixelArea()
		{
			float clip = Layout.ClipScale;
			// Viewport position in pixels already in relative terms:
			float x = Layout.ClipOffsetX;
			float y = Layout.ClipOffsetY;
			float w = RelativeContentRect.w / clip;
			float h = RelativeContentRect.h / clip;

			return new rect(x, y, w, h, true);
		}

        // get pixel position that can be used for indexing image

        private void GetPixelPosition(float _mx, float _my, out float _px, out float _py)
        {
            float clip = Layout.ClipScale;

            _px = (_mx / clip) + Layout.ClipOffsetX;
            _py = (_my / clip) + Layout.ClipOffsetY;

			if (DisplayGrid && SnapToGrid)
			{
				_px = (float)Math.Floor(_px / GridXSpacing) * GridXSpacing;
				_py = (float)Math.Floor(_py / GridYSpacing) * GridYSpacing;

				
				// Snapping aligns the brush's top-left corner to the grid, so the position is
				// moved to the brush centre, the point from which DrawBrush and the tools measure
				// the brush.
				IImageEditorTool tool = m_editor.ToolBox.ActiveTool;
				if (tool != null && tool.UsesBrush)
				{
					BitmapBrush brush = m_editor.GetBrush(0);
					int brushW = brush.Width;
					int brushH = brush.Height;

					int brushHalfW = brushW / 2;
					int brushHalfH = brushH / 2;

					_px += brushHalfW;
					_py += brushHalfH;
				}
			}
        }
		
        /// <summary>
        /// Draws the background texture behind the image only. The image's rectangle is converted
        /// to viewport pixels as (x + negated offset) * ClipScale and floored to whole pixels.
        /// Texture coordinates come from those viewport pixels times BackgroundTexScale, so they do
        /// not change with zoom.
        /// </summary>
        private void PaintPanel_RenderContent(TimeSpan _deltatime, rect _contentArea)
        {
            base.RenderContent(_deltatime, _contentArea);

            float bgScale = GalleryFrame.BackgroundTexScale;

            float clip = Layout.ClipScale;
            float clipOffsetX = -Layout.ClipOffsetX;
            float clipOffsetY = -Layout.ClipOffsetY;
            rect relContent = m_image.RelativeContentRect;
            rect viewportimagerect = new rect((relContent.x + clipOffsetX) * clip, (relContent.y + clipOffsetY) * clip, relContent.w * clip, relContent.h * clip, true);
            // round off these numbers to get it to draw properly.
            viewportimagerect.x = (float)Math.Floor(viewportimagerect.x);
            viewportimagerect.y = (float)Math.Floor(viewportimagerect.y);
            viewportimagerect.w = (float)Math.Floor(viewportimagerect.w);
            viewportimagerect.h = (float)Math.Floor(viewportimagerect.h);

            rect viewportimagetexturerect = new rect(
                viewportimagerect.x * bgScale,
                viewportimagerect.y * bgScale,
                viewportimagerect.right * bgScale,
                viewportimagerect.bottom * bgScale);


            Scene.DrawTexturedQuadRegion(GalleryFrame.BackgroundTexture, viewportimagerect, viewportimagetexturerect);
        }
		
        /// <summary>
        /// The tool draws its image-space content only while input is allowed; the grid is drawn
        /// whether or not it is.
        /// </summary>
        private void RenderEvent(TimeSpan _deltatime, rect _contentArea)
        {
			if (m_activeTool != null && SendInputToTool())
			{
				m_activeTool.OnRender(_contentArea);
			}

            if (m_gridSettings != null && m_gridSettings.DisplayGrid)
                RenderGrid(m_gridSettings, _contentArea);
        }

        /// <summary>
        /// Each direction is drawn only when its spacing covers at least 4 screen pixels. For
        /// example, a spacing of 2 is skipped at scale 1 but drawn at scale 3.
        /// </summary>
        private void RenderGrid(GridSettings _gs, rect _contentArea)
        {
            float scale = m_image.Layout.AbsoluteScale;

            var drawVerticalLines = _gs.XSpacing * scale >= 4;
            var drawHorizLines = _gs.YSpacing * scale >= 4;

            if (drawVerticalLines || drawHorizLines)
            {
                var numVertexes = 0;

                // calc num vertexes
                if (drawVerticalLines) numVertexes += 2 * (1 + (int)(_contentArea.w / _gs.XSpacing));
                if (drawHorizLines) numVertexes += 2 * (1 + (int)(_contentArea.h / _gs.YSpacing));


                var scene = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, numVertexes, "RoomEditor_Grid:Grid_Render");

                if (drawVerticalLines) // column lines first
                {
                    for (var x = 0; x <= _contentArea.w; x += _gs.XSpacing)
                    {
                        scene.AddXYC(x, _contentArea.top, _gs.GridColour);
                        scene.AddXYC(x, _contentArea.bottom, _gs.GridColour);
                    }
                }

                if (drawHorizLines) // and row lines
                {

                    for (var y = 0; y <= _contentArea.h; y += _gs.YSpacing)
                    {
                        scene.AddXYC(_contentArea.left, y, _gs.GridColour);
                        scene.AddXYC(_contentArea.right, y, _gs.GridColour);
                    }
                }

                scene.End();
            }
        }


        /// <summary>
        /// Centres the view on the image's midpoint. The zoom argument is the difference between 1
        /// and the current ClipScale; at ClipScale 2.5 it is -1.5.
        /// </summary>
        internal void CentreUnit()
        {
            PanAreaZoom(PanDestination.MiddleCenter,
                m_image.Width.ToPixels(m_image) * 0.5f,
                m_image.Height.ToPixels(m_image) * 0.5f,
                1.0f - Layout.ClipScale,
                true);
        }

        /// <summary>
        /// Returns true when the image's pixel size changes or it has no texture yet. Either way,
        /// it then resizes the image gadget to the new data's dimensions.
        /// </summary>
        internal bool SetImage(ImageData _imageData)
        {
            bool bResize = (m_image.Width.ToPixels(m_image) != _imageData.Width || m_image.Height.ToPixels(m_image) != _imageData.Height || !m_image.HasTexture());

            m_image.Width = new GUIMeasurement(_imageData.Width, eGUIMeasurementMode.Pixel);
            m_image.Height = new GUIMeasurement(_imageData.Height, eGUIMeasurementMode.Pixel);
            return bResize;
        }

		internal void SetImageTexture(TextureRef textureRef)
		{
			m_image.SetTexture(textureRef);
		}
		
		internal void SetImageTextureList(IList<TextureColourPair> _texList)
		{
			m_image.SetTextureList(_texList);
		}
	}
}
