/*
 * A pan-and-zoom view that hosts an EditImage child and sends keyboard and mouse input to the
 * image editor's current tool, after converting screen coordinates to image pixels. It draws a
 * background texture under the image, tool overlays, and an optional grid whose settings come from
 * the parent view's defaults, the settings cache and the sprite resource. On Destroy the grid
 * settings go back into the cache, stored under the sprite name and view index. The tool is
 * tracked through ToolBox events, and every edit result is passed to the module as a modified
 * region. m_buttonDown records one left or right press at a time until that button is released.
 */
using System;
using System.Collections.Generic;

using Core.CoreOS.Input;

using SolbeTec;
using SolbeTec.GUI;
using SolbeTec.GUI.Attributes;
using SolbeTec.GUI.Events;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sprite;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Scripting;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Plugins.CorePlugins.ImageEditor;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Gadgets.Sprite;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Tools;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Gadgets
{
	internal class PaintPanel : PanArea
	{
		private ImageEditorModule m_editor;
		private point m_lastMousePos;
		private IImageEditorTool m_activeTool;
		/// <summary>
		/// 0 means no button is tracked, 1 means left and 2 means right; tools receive this value
		/// minus one as their button index.
		/// </summary>
		private int m_buttonDown = 0;
		/// <summary>
		/// Passed to tools with each input. Only view 0 writes its grid spacing back to the sprite
		/// resource.
		/// </summary>
		private int m_viewIndex = 0;
		/// <summary>
		/// Static, so one value is shared by every panel.
		/// </summary>
		private static bool m_bTopLeftBrushTest = true;
		public EditImage m_image;

        private ImageView m_parentView;
        public bool IsMouseOver;
        public string Name;

		#region Zoom Widget and Grid Settings
		/// <summary>
        /// zoom widget for controlling zoom, grid settings, and alpha
        /// </summary>
        public ZoomWidget m_zoomWidget;
        public ZoomWidget ZoomWidget { get {return m_zoomWidget;} }
        /// <summary>
        /// only used and initialised when grid settings dialog is opened - for mirroring of serialized settings
        /// </summary>
        protected ZoomWidget.GridSettings m_settingsgadgets = null;
        /// <summary>
        /// settings that control the grid overlayed on this paintpanel 
        /// </summary>
        private GridSettings m_gridSettings;
        /// <summary>
        /// Has the form "spriteName:viewIndex"; for example, view 1 of a sprite named spr uses
        /// "spr:1".
        /// </summary>
        private string m_gridSettingsKey;
        
        /// <summary>
        /// inits the grid settings from the preference settings, 
        /// </summary>
        /// <param name="_bLoadCachedSettings"> if true, then use the grid settings as they were last stored on this machine.</param>
        internal void InitGridSettings(bool _bLoadCachedSettings = false)
        {
            // The order sets precedence: parent defaults first, then cached values, then any
            // positive spacing from the sprite resource, which wins.
            m_gridSettings = new GridSettings(m_parentView.GetDefaultGridSettings());
            if (_bLoadCachedSettings) 
            {
                GridSettingsCache.LoadSettings(m_gridSettingsKey, m_gridSettings);
            }
            int gridX = m_editor.SpriteResource.gridX;
            int gridY = m_editor.SpriteResource.gridY;
            if( gridX > 0 )
	            m_gridSettings.XSpacing = gridX;
            if(gridY > 0 )
                m_gridSettings.YSpacing = gridY;
            // Called without the flag, so loading settings never writes spacing back to the sprite
            // resource.
            GridSettingsUpdated();
        }
        
        /// <summary>
        /// called when grid settings are updated( colour/alpha, gridSize, displaygrid, etc.). 
        ///   Will force redraw and update grid settings gadgets if they are active
        /// </summary>
        private void GridSettingsUpdated(bool bUpdateSpriteSettings = false)
        {
            if(m_zoomWidget != null)
            {
                m_zoomWidget.GridToggleButton.Pressed = m_gridSettings.DisplayGrid;
            }
            if(m_settingsgadgets != null)
            {
                m_settingsgadgets.SnapToGrid.Checked = m_gridSettings.SnapToGrid;
            }
            RequireRender = true;
            if(bUpdateSpriteSettings && m_viewIndex == 0)
            {
	            m_editor.SpriteResource.gridX = m_gridSettings.XSpacing;
	            m_editor.SpriteResource.gridY = m_gridSettings.YSpacing;
            }
        }
        
        /// <summary>
        /// The display, snap and colour setters refresh the view only; the spacing setters pass
        /// true, so they also update the sprite resource.
        /// </summary>
        public bool DisplayGrid{get {return m_gridSettings.DisplayGrid;} set {m_gridSettings.DisplayGrid = value; GridSettingsUpdated();}}
        public bool SnapToGrid {get {return m_gridSettings.SnapToGrid;} set {m_gridSettings.SnapToGrid = value; GridSettingsUpdated();}}
        public Colour GridColour {get {return m_gridSettings.GridColour;} set {m_gridSettings.GridColour = value; GridSettingsUpdated();}}
        public int GridXSpacing {get {return m_gridSettings.XSpacing;} set {m_gridSettings.XSpacing = value; GridSettingsUpdated(true);}}
        public int GridYSpacing {get {return m_gridSettings.YSpacing;} set {m_gridSettings.YSpacing = value; GridSettingsUpdated(true);}}
        #endregion
        
		/// <summary>
		/// The module decides whether this view may edit; when it returns false, the mouse-down and
		/// key-up paths show the drawing-disabled warning.
		/// </summary>
		private bool SendInputToTool()
		{
			return m_editor.SendInputToTool();
		}
        
        /// <summary>
        /// Returns the toolbox's secondary tool while secondary mode is on, otherwise the tool last
        /// reported by ToolSelectedEvent. KeyDownEvent, FocusEvent and the render handlers read
        /// m_activeTool directly instead.
        /// </summary>
        private IImageEditorTool GetActiveTool()
        {
            return m_editor.ToolBox.SecondaryToolMode ? m_editor.ToolBox.CurrentSecondaryTool : m_activeTool;
        }

		/// <summary>
		/// Grid settings must exist before InitZoomWidget, because it reads DisplayGrid.
		/// GridSettingsUpdated skips the widget while it is still null.
		/// </summary>
		public PaintPanel(ImageEditorModule _module, int _viewIndex, ImageView _parent)
		{
            OverridesFlowKey = true;
            
			m_editor = _module;
			m_viewIndex = _viewIndex;
			m_parentView = _parent;
			
			StyleName = "imageview_style";
			
			Width = new GUIAlignmentInput(100.0f, eGUIAlignmentMode.Percentage, false);
			Height = new GUIAlignmentInput(100.0f, eGUIAlignmentMode.Percentage, false);
			Left = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Absolute, false);
			Top = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Absolute, false);
			ContentColour = new Colour(ImageEditorModule.PrefSettings.PaintPanelBackgroundColour);

			EditImage img = new EditImage();
			img.HandleMouseEvents = false;
			AddChildGadget(img);
			m_image = img;
			
            OnRender += PaintPanel_RenderContent;
            OnFocus += FocusEvent;
            m_image.OnPostClientRender += RenderEvent;
            m_image.OnPostRender += ToolGuiRender;
            OnPostRender += ToolViewRender;
            
            m_editor.ToolBox.OnToolSelected += ToolSelectedEvent;
            m_editor.ToolBox.OnToolDeselected += ToolDeselectedEvent;
            m_editor.ToolBox.OnToolUpdated += ToolUpdatedEvent;

            // The cache key must be built before InitGridSettings(true) reads from the cache.
            m_gridSettingsKey = string.Format("{0}:{1}", m_editor.SpriteResource.name, m_viewIndex);
            InitGridSettings(true);
			InitZoomWidget();
						
			// A static event, so the handler is removed again in Destroy.
			ImageEditorModule.OnSettingsChanged += OnSettingsChanged;


		}
		
		
		private void OnSettingsChanged()
		{
			ContentColour = ImageEditorModule.PrefSettings.PaintPanelBackgroundColour;
		}
		
		public override void Destroy()
		{
			base.Destroy();
			// Saves the current grid settings under the same key, so the next panel for this
			// sprite and view can restore them.
			GridSettingsCache.StoreSettings(m_gridSettingsKey, m_gridSettings);
			ImageEditorModule.OnSettingsChanged -= OnSettingsChanged;
		}

        /// <summary>
        /// init the zoom widget for this paint panel
        /// </summary>
        private void InitZoomWidget()
        {
            m_zoomWidget = new ZoomWidget(ZoomWidget.eToolFlags.GridSelector | ZoomWidget.eToolFlags.PalettePicker | ZoomWidget.eToolFlags.ZoomPercent);
            m_zoomWidget.Top = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Absolute);
            AddGadget( m_zoomWidget );
            m_zoomWidget.PanArea = this;
            m_zoomWidget.GridToggleButton.Pressed = DisplayGrid;
            // The lambda captures this local, so it reads the same widget it was attached to.
            ZoomWidget zoomWidget = m_zoomWidget;
            // Setting DisplayGrid calls GridSettingsUpdated, which writes the pressed state back
            // to the button.
            m_zoomWidget.GridToggleButton.OnButtonClick += () =>{ DisplayGrid = zoomWidget.GridToggleButton.Pressed;};
            zoomWidget.OnGridSettingsOpened += OnGridWidgetSettingsOpened;
        }
        
        /// <summary>
        /// mirror the serialized settings onto the gadgets that display the grid settings
        /// </summary>
        private void OnGridWidgetSettingsOpened(ZoomWidget.GridSettings _gridSet)
        {
            // Kept so that GridSettingsUpdated can keep the snap checkbox in sync while the dialog
            // is open.
            m_settingsgadgets = _gridSet;
            if(!DisplayGrid)
            {
                DisplayGrid = true;
            }
            _gridSet.AlphaSlider.SliderValue = GridColour.alpha;
            _gridSet.GridSizeX.Text = GridXSpacing.ToString();
            _gridSet.GridSizeY.Text = GridYSpacing.ToString();
            _gridSet.SnapToGrid.Checked = SnapToGrid;
            _gridSet.AlphaSlider.OnSliderValueChanged += delegate(float _val) {
                // Keeps the palette's selected RGB if there is one, otherwise the current grid
                // colour, and replaces only the alpha.
                Colour col = (_gridSet.ColourPalette.ColourSelection != null) ? _gridSet.ColourPalette.ColourSelection : GridColour;
                GridColour = new Colour(col.red, col.green, col.blue, (int)_val);
            };
            _gridSet.ColourPalette.OnColourChange += delegate(Colour _newColour) {
                Colour col = _newColour;
                // Takes the new RGB but keeps the existing grid alpha.
                GridColour = new Colour(col.red, col.green, col.blue, GridColour.alpha);
            };
            _gridSet.GridSizeX.TextBox.OnDelayedTextChanged += delegate(string _text) {
                int val;
                // Text that does not parse as an integer is ignored. Parsed values go through
                // GridXSpacing, so in view 0 they also reach the sprite resource.
                if(int.TryParse(_text, out val)){
                    GridXSpacing = val;
                }
            };
            _gridSet.GridSizeY.TextBox.OnDelayedTextChanged += delegate(string _text) {
                int val;
                if(int.TryParse(_text, out val)){
                    GridYSpacing = val;
                }
            };
            _gridSet.SnapToGrid.OnUpdated += delegate(bool _checked) {
                SnapToGrid = _checked;
            };
            
        }
		
		private void FocusEvent(bool _focus)
		{
			if(m_activeTool != null && SendInputToTool() )
			{
                m_activeTool.Focus(_focus);
			}
		}
		
		private void ToolSelectedEvent(IImageEditorTool _tool)
		{
			m_activeTool = _tool;
		}
        
        private void ToolDeselectedEvent(IImageEditorTool _tool)
        {
        }
        
        private void ToolUpdatedEvent(IImageEditorTool _tool, irect _modifiedRegion)
		{
			ImageModified(_modifiedRegion);
		}
		
		/// <summary>
		/// Hooked to the image's post-render, so the tool draws in image space using the current
		/// clip scale.
		/// </summary>
		private void ToolGuiRender(TimeSpan _deltatime, rect _contentArea)
		{
			if (m_activeTool != null)
			{
				m_activeTool.OnGuiRender(_deltatime, _contentArea, m_layout.ClipScale);
			}
		}
		
		/// <summary>
		/// Hooked to the panel's own post-render, so this overlay is drawn over the whole view
		/// rather than only the image.
		/// </summary>
		private void ToolViewRender(TimeSpan _deltatime, rect _contentArea)
		{
            IImageEditorTool _activeTool = m_activeTool;
			if (_activeTool != null)
			{
				_activeTool.OnViewRender(_deltatime, _contentArea, m_layout.ClipScale);
			}
		}
		
		/// <summary>
		/// Returns true only when a tool took the key and asks to consume keyboard input; otherwise
		/// the caller may handle the key itself.
		/// </summary>
		internal bool KeyDownEvent(Key _key, uint _scanCode, KeyModifiers _modifiers, bool _repeat)
		{
			if(m_activeTool != null
			   && SendInputToTool())
			{
				EditResult result = m_activeTool.KeyboardInputDown(_key, _scanCode, _modifiers, _repeat, m_viewIndex);

				if(result != null)
				{
					ImageModified(result.ModifiedRegion);
				}
				
				if(m_activeTool.ConsumeKeyboardInput) return true;
			}
			return false;
		}
		
		internal void KeyPressedEvent(char _c)
		{
            IImageEditorTool _activeTool = GetActiveTool();
			if(_activeTool != null && SendInputToTool() )
			{
				EditResult result = _activeTool.KeyboardInputPressed(_c, m_viewIndex);

				if(result != null)
				{
					ImageModified(result.ModifiedRegion);
				}
			}
		}
		
		internal void KeyUpEvent(Key _key, uint _scanCode)
		{
            IImageEditorTool _activeTool = GetActiveTool();
			if(_activeTool != null)
			{
				bool bViewActive = SendInputToTool();
				
				// While the tool holds uncommitted changes, a commit key or Escape is handled here
				// and is not forwarded as a normal key-up. A commit key commits in an editable
				// view and warns otherwise. Escape discards at once if the view is not editable,
				// otherwise it asks the user: yes commits, no discards.
				if(_activeTool.CommitWaiting())
				{
					if(_activeTool.CommitKeys != null && _activeTool.CommitKeys.Contains(_key))
					{
						if(bViewActive)
						{
	        				_activeTool.CommitChanges();
						}
						else
						{
							ShowDrawingDisabledMessage();
						}
						return;
					}
					else if(_key == Key.Escape) 
					{
						if(!bViewActive) 
						{
							_activeTool.DiscardChanges();
						}
						else 
						{
							m_editor.ShowConfirmDialog("ImageEditor_CommitToolChanges",
                                "cloud.Image Editor.Confirm Dialogs.confirmToolChanges",
						    	delegate() {
							        _activeTool.CommitChanges();
						    	},
						    	delegate() {
						    		_activeTool.DiscardChanges();
						    	},
						    	"YesNoDialog");
					    }
						return;
				    }
				}
				
				// The key-up is forwarded only when the view accepts input.
				if(bViewActive)
				{
    				EditResult result = _activeTool.KeyboardInputUp(_key, _scanCode, m_viewIndex);

    				if(result != null)
    				{
    					ImageModified(result.ModifiedRegion);
    				}
				}
			}
		}
		
		internal void MouseMoveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
		{
            IImageEditorTool _activeTool = GetActiveTool();
            float px;
            float py;

			GetPixelPosition(_mousex, _mousey, out px, out py);
            
            // Floor rather than a cast, so a position of -0.5 becomes pixel -1 instead of 0.
            int integr_x = (int)Math.Floor((double)px);
            int integr_y = (int)Math.Floor((double)py);
            // The status bar and parent view get the cursor pixel even when no tool is active.
            m_editor.StatusBar.SetCursorPos(integr_x, integr_y, Name);
            m_parentView.SetPixelPosition(integr_x, integr_y);

			if(_activeTool != null
			   && SendInputToTool()
			  )
			{
				EditResult result = _activeTool.MouseInputMove(px, py, m_viewIndex);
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
            IImageEditorTool _activeTool = GetActiveTool();

			// A new press is taken only when no button is tracked. Left wins over right, and
			// middle is ignored.
			if(m_buttonDown == 0)
			{
				if((_buttons & eMouseButtons.Left) != 0)
				{
					m_buttonDown = 1;
				}
				else if((_buttons & eMouseButtons.Right) != 0)
				{
					m_buttonDown = 2;
				}
				
				if(m_buttonDown != 0 && _activeTool != null)
				{
		  			bool bViewActive = SendInputToTool();
		  			if(bViewActive)
		  			{
		  			    // The toolbox may swap in an erase-mode tool for this button, so the
		  			    // active tool is read again.
		  			    if( m_editor.ToolBox.ActivateEraseModeTool(m_buttonDown - 1) )
		  			    {
		  			        _activeTool = GetActiveTool();
		  			    }
		  			    if (_activeTool.StopAnimOnEdit)
		  			        m_editor.Gallery.StopPlayback();
		  			        
		  			    // A bitmap edit is opened before the tool's mouse-down for any tool that
		  			    // is not read-only.
		  			    if(!_activeTool.ReadOnlyTool)
		  			    {
	        				m_editor.BeginBitmapEdit();
	        			}
	        
	        			float px;
	        			float py;

						GetPixelPosition(_mousex, _mousey, out px, out py);
						
						EditResult result = _activeTool.MouseInputDown(px, py, m_buttonDown - 1, m_viewIndex);

						if(result != null)
						{
							ImageModified(result.ModifiedRegion);
						}
					}
					else
					{
						ShowDrawingDisabledMessage();
					}
				}
			}
		}
				
				/// <summary>
				/// A negative layer index is treated as a group being selected; any other index
				/// gets the locked-layer message. The dialog is shown and the warning also appears
				/// in the status bar.
				/// </summary>
				private void ShowDrawingDisabledMessage()
				{
					string dialogName;
					string messageResourceKey;
					string resourceKey;
					if(m_editor.LayerView.SelectedLayerIndex < 0)
					{
						dialogName = "ImageEditor_Warning_GroupSelected_Dialog";
						messageResourceKey = "ImageEditor_Warning_GroupSelected";
						resourceKey = "cloud.Image Editor.Confirm Dialogs.GroupSelectedMessage";
					}
					else
					{
						dialogName = "ImageEditor_Warning_LayerLocked_Dialog";
						messageResourceKey = "ImageEditor_Warning_LayerLocked";
						resourceKey = "cloud.Image Editor.Confirm Dialogs.LayerLockedMessage";
					}
					m_editor.ShowConfirmDialog(dialogName, 
					resourceKey,
						                       null,
						                       null,
						                       "MessageDialogCheckbox");
					m_editor.StatusBar.ShowWarningMessage(messageResourceKey);
				}
				
				internal void MouseUpEvent(float _mousex, float _mousey, eMouseButtons _buttons)
				{
					IImageEditorTool _activeTool = GetActiveTool();
					int newMouseButtonStatus = 0;
					if(m_buttonDown == 1 && (_buttons & eMouseButtons.Left) == 0)
					{
						newMouseButtonStatus = 1;
					}
					if(m_buttonDown == 2 && (_buttons & eMouseButtons.Right) == 0)
					{
						newMouseButtonStatus = 2;
					}
					
					// For example, with m_buttonDown 1 and left no longer held, both values are 1,
					// so tracking resets and the tool receives button index 0. If left is still
					// held, the status stays 0 and the release is ignored.
					if(newMouseButtonStatus == m_buttonDown)
					{
						m_buttonDown = 0;
						if(_activeTool != null
							&& SendInputToTool()
							)
						{
							float px;
		        			float py;

							GetPixelPosition(_mousex, _mousey, out px, out py);
								
							EditResult result = _activeTool.MouseInputUp(px, py, newMouseButtonStatus - 1, null);

							if(result != null)
							{
								ImageModified(result.ModifiedRegion);
							}

							//Return to default colour selection tool if an override tool was used
							m_editor.ToolBox.DeactivateEraseModeTool();
						}
					}
				}
				
				/// <summary>
				/// Shifts a point by half the current brush size when a brush exists and the static
				/// test flag is set.
				/// </summary>
				private void BrushOriginAdjust(ref float _px, ref float _py)
				{
					BitmapBrush brush = m_editor.GetBrush(-1);
					if (brush != null & m_bTopLeftBrushTest)
					{
						_px += brush.Width / 2;
						_py += brush.Height / 2;
					}
				}
				
				/// <summary>
				/// Converts panel coordinates to image pixels: with clip scale 2, offset 10 and
				/// mouse x 30, the result is 30 / 2 + 10 = 25. When the grid is shown and snapping
				/// is on, 25 with spacing 8 floors to 24. For a brush tool, half the brush width is
				/// added, using integer division, so a width of 5 adds 2 and gives 26.
				/// </summary>
				private void GetPixelPosition(float _mx, float _my, out float _px, out float _py)
				{
					float scale = m_layout.ClipScale;
					_px = _mx / scale + m_layout.ClipOffsetX;
					_py = _my / scale + m_layout.ClipOffsetY;
					if (DisplayGrid && SnapToGrid)
					{
					    
					    _px = (float)Math.Floor(_px / GridXSpacing) * GridXSpacing;
						_py = (float)Math.Floor(_py / GridYSpacing) * GridYSpacing;
						IImageEditorTool activeTool = m_editor.ToolBox.ActiveTool;
						if(activeTool != null && activeTool.UsesBrush)
						{
	                        BitmapBrush brush = m_editor.GetBrush(0);
	                        int brushXSize = brush.Width / 2;
	                        int brushYSize = brush.Height / 2;
						    _px += brushXSize;
						    _py += brushYSize;
						}
					}
				}
				
				/// <summary>
				/// Draws the background texture under the image area only. The image rect is moved
				/// into panel space by the clip offset and scale, then floored to whole pixels. The
				/// source region is built from that rect's edges multiplied by the gallery's
				/// background scale.
				/// </summary>
				private void PaintPanel_RenderContent(TimeSpan _deltatime, rect _contentArea)
				{
					base.RenderContent(_deltatime, _contentArea);
					
					float scale = GalleryFrame.BackgroundTexScale;
					float clipScale = Layout.ClipScale;
					float xOffset = -Layout.ClipOffsetX;
					float yOffset = -Layout.ClipOffsetY;
					rect imgContent = m_image.RelativeContentRect;
					rect tgt = new rect((imgContent.x + xOffset) * clipScale,
						                (imgContent.y + yOffset) * clipScale,
						                imgContent.w * clipScale,
						                imgContent.h * clipScale,
						                true);
					tgt.x = (float)Math.Floor(tgt.x);
					tgt.y = (float)Math.Floor(tgt.y);
					tgt.w = (float)Math.Floor(tgt.w);
					tgt.h = (float)Math.Floor(tgt.h);
					rect src = new rect((float)tgt.x * scale,
						                (float)tgt.y * scale,
						                (float)tgt.right * scale,
										(float)tgt.bottom * scale,
										false);

					SolbeTec.Graphics.Scene.DrawTexturedQuadRegion(GalleryFrame.BackgroundTexture, tgt, src, null, null);
				}
		
		/// <summary>
		/// Runs after the image's client render; the tool draws only when this view accepts input,
		/// and the grid is drawn on top of it.
		/// </summary>
		private void RenderEvent(TimeSpan _deltatime, rect _contentArea)
		{
			if (m_activeTool != null 
				&& SendInputToTool()
				)
			{
				m_activeTool.OnRender(_contentArea);
			}
			
			if(m_gridSettings != null && m_gridSettings.DisplayGrid)
			{
				RenderGrid(m_gridSettings, _contentArea);
			}
		}
		
		private void RenderGrid(GridSettings _gs, rect _contentArea)
        {

            float renderScale = m_image.Layout.AbsoluteScale;
            // An axis is skipped when its on-screen spacing falls below 4 pixels; for example,
            // spacing 2 at scale 1.5 is 3, so those lines are not drawn.
            bool drawVerticalLines = (_gs.XSpacing * renderScale) >= 4.0f;
            bool drawHorzLines = (_gs.YSpacing * renderScale) >= 4.0f;
            if (drawVerticalLines || drawHorzLines)
            {
                // Two vertices per line. For example, a width of 64 with spacing 8 gives 2 * (1 + 8) =
                // 18.
                int nVertices = (drawVerticalLines ? (2 * (1 + (int)(_contentArea.w / _gs.XSpacing))) : 0) + (drawHorzLines ? (2 * (1 + (int)(_contentArea.h / _gs.YSpacing))) : 0);
                PrimitiveBuilder primBuilder = new PrimitiveBuilder(Graphics.ePrimType.LineList, null,
                                                VertexFormat.Standard2D_NoTexture, nVertices, "RoomEditor_Grid:Grid_Render");

                if (drawVerticalLines)
                {
                    // Lines start at 0 and include the far edge when the width is an exact
                    // multiple of the spacing.
                    for (int i = 0; i <= _contentArea.w; i += _gs.XSpacing)
                    {
                        primBuilder.Position(i, _contentArea.top);
                        primBuilder.Colour(_gs.GridColour);
                        primBuilder.Position(i, _contentArea.bottom); 
                        primBuilder.Colour(_gs.GridColour);
                    }
                }
                if (drawHorzLines)
                {
                    for (int i = 0; i <= _contentArea.h; i += _gs.YSpacing)
                    {
                        primBuilder.Position(_contentArea.left, i);
                        primBuilder.Colour(_gs.GridColour);
                        primBuilder.Position(_contentArea.right, i);
                        primBuilder.Colour(_gs.GridColour);
                    }
                }
                primBuilder.End(true);
            }
        }
		
		internal void CentreUnit()
		{
			// Pans to the centre of the image and passes 1 minus the current clip scale as the
			// zoom argument.
			PanAreaZoom(PanDestination.Centre_Centre, m_image.Width.value * 0.5f,
														    m_image.Height.value * 0.5f,
														    1.0f - m_layout.ClipScale, true);
		}

		/// <summary>
		/// Reports true when the width or height differs from the new data, or when the image has
		/// no texture yet; for example, going from 64x64 to 64x32 returns true. The new size is
		/// applied in every case.
		/// </summary>
		internal bool SetImage(ImageData _imageData)
		{
			bool hasChanged = m_image.Width.value != _imageData.Width
				|| m_image.Height.value != _imageData.Height
				|| !m_image.HasTexture();
			
			m_image.Width = new GUIAlignmentInput(_imageData.Width, eGUIAlignmentMode.Absolute);
			m_image.Height = new GUIAlignmentInput(_imageData.Height, eGUIAlignmentMode.Absolute);
			
			return hasChanged;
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
