/*
 * Hosts the image editor's paint area: one or two paint panels in a grid, which can be unsplit or
 * split horizontally or vertically, and the state they share. Mouse and key events from each panel
 * are routed back here with the panel's index, so this class tracks which panel is being dragged
 * (active) and which the mouse last hovered (focused). It also owns the tool preview pipeline:
 * tools clear and draw into a preview bitmap between PreviewUpdateBegin and PreviewUpdateEnd,
 * which uploads the changed region to a texture and marks frames dirty. PreviewEnd then blends the
 * result into the target image or discards it. Clipboard layer-paste previews, the brush texture,
 * onion-skin texture lists and the gallery info overlay toggle are managed alongside.
 */
using System;
using System.IO;
using System.Collections.Generic;

using SolbeTec.Core;
using Core.CoreOS.Input;
using Core.CoreOS.System;
using Core.CoreOS.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Gadgets.Sprite;
using SolbeTec.Resources;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.Plugins.ImageEditor.Gadgets;
using SolbeTec.Plugins.ImageEditor.Tools;

namespace SolbeTec.Plugins.ImageEditor
{
	public class ImageView
	{
		/// <summary>
		/// Values double as indices into kSplitIcons and into the split settings list box, and
		/// SplitTypeCount is the modulus the toggle button cycles with, so order matters.
		/// </summary>
		public enum eSplitType
		{
			None,
			Horizontal,
			Vertical,
			SplitTypeCount
		}

		/// <summary>
		/// Returns the panel currently being dragged in, or panel 0 when no drag is in progress
		/// (index -1).
		/// </summary>
		public PaintPanel ActiveView
		{
			get
			{
				if( m_activeViewIndex >= 0 && m_activeViewIndex < m_paintPanels.Length )
				{
					return m_paintPanels[ m_activeViewIndex ];
				}
				return m_paintPanels[ 0 ];
			}
		}

		// Used internally to handle key presses.
		internal PaintPanel FocusedView
		{
			// Index is updated by mouse-over events that land inside a panel, so this is the panel
			// the mouse was last over.
			get { return m_paintPanels[m_focusedViewIndex]; }
		}

		// Used by widget that decides what the brush should look like.
		internal ImageRef BrushImage
		{
			get { return m_brushImg; }
		}

		// Used by colour picker to display the brush.
		public TextureRef BrushTexture
		{
			get { return m_brushTex; }
		}

		ImageEditorModule m_editor;
		PaintPanel[] m_paintPanels;
		Grid m_grid;
		eSplitType m_splitType = eSplitType.None;
		eSplitType m_lastSplitType = eSplitType.Horizontal;
		/// <summary>
		/// Written on every mouse-over event in panel-relative coordinates.
		/// </summary>
		point m_lastMousePos = new point();

		int m_focusedViewIndex = 0;
		/// <summary>
		/// -1 means no mouse drag is in progress; set on mouse down and reset on mouse up.
		/// </summary>
		int m_activeViewIndex = -1;

		readonly string[] kSplitIcons = 
		{
			"Buttons/icon_IDE_no_split.png",
			"Buttons/icon_IDE_split_h.png",
			"Buttons/icon_IDE_split_v.png"
		};

		/// <summary>
		/// Size matches the sprite; tools draw into it and it is uploaded into m_previewTex.
		/// </summary>
		Bitmap32 m_previewBitmap = null;
		TextureRef m_previewTex = null;
		bool m_bPreviewActive = false;
		bool m_bMultiFramePreview = false;
		Bitmap32 m_previewTargetBitmap = null;
		GMSpriteFrame m_previewTargetFrameId = null;
		GMImageLayer m_previewTargetLayerId = null;
		/// <summary>
		/// Region of the preview bitmap touched by the last update, kept so the next update can
		/// clear and re-upload it; null means unknown, treated as the whole bitmap.
		/// </summary>
		irect m_previewDirtyRegion = null;

		TextureRef m_brushTex = null;
		ImageRef m_brushImg = null;

		bool m_bShowBrush = false;

		public ImageView( ImageEditorModule _module )
		{
			m_editor = _module;
		}
		
		public void Initialise( GUIBase _parent )
		{
			// Only one cell at first; a second row or column is inserted by SetSplitView.
			m_grid = new Grid( 1, 1, "grid_container" );
			Grid mainGrid = _parent.FindGadget<Grid>( "main_grid", true );
			mainGrid.AddChildGadget( m_grid, 1, 0, 1, 1 );

			ImageEditorModule.OnSettingsChanged.DoEveryTime( OnSettingsChanged );
			m_defaultGridSettings = ImageEditorModule.PrefSettings.GridDisplaySettings;

			// Both panels are always created; the second stays disabled and out of the grid until
			// a split is chosen.
			m_paintPanels = new PaintPanel[2];
			for( int i = 0; i < 2; ++i )
			{
				PaintPanel newPanel = new PaintPanel( m_editor, i, this );
				// Panel 0 lives in the grid from the start.
				if( i == 0 )
				{
					m_grid.AddChildGadget( newPanel, 0, i, 1, 1 );
				}
				else
				{
					newPanel.RequestDisabled = true;
				}
				newPanel.Name = (i == 0 ? "L" : "R");

				// The for-loop variable is shared across iterations, so each closure needs its own
				// copy to report the right panel index.
				int viewIndex = i;
				newPanel.OnMouseDown.DoEveryTime( (_mx, _my, _buttons) =>
				{
					PanelMouseDownEvent( viewIndex, _mx, _my, _buttons );
				});

				newPanel.OnMouseUp.DoEveryTime( (_mx, _my, _buttons) =>
				{
					PanelMouseUpEvent( viewIndex, _mx, _my, _buttons );
				});

				newPanel.OnMouseOver.DoEveryTime( (_mx, _my, _buttons) =>
				{
					PanelMouseOverEvent( viewIndex, _mx, _my, _buttons );
				});

				newPanel.OnKeyDown.DoEveryTime( ( _key, _scanCode, _modifiers, _repeat ) =>
				{
					return PanelKeyDownEvent( viewIndex, _key, _scanCode, _modifiers, _repeat );
				});

				newPanel.OnKeyPressed.DoEveryTime( ( _c ) =>
				{
					PanelKeyPressedEvent( viewIndex, _c );
				});

				newPanel.OnKeyUp.DoEveryTime( ( _key, _scanCode ) =>
				{
					PanelKeyUpEvent( viewIndex, _key, _scanCode );
				});

				newPanel.OnPostClientRender.DoEveryTime( ( _dt, _rect ) =>
				{
					PanelRenderEvent( viewIndex, _rect );
				});

				newPanel.OnPreviewOsDropTarget.DoEveryTime( (_mousex, _mousey) =>
				{
					return OnPreviewOsDropTargetEvent(viewIndex, _mousex, _mousey);
				});
				newPanel.OnOSDnd.DoEveryTime(OnOsDndEvent);

				m_paintPanels[i] = newPanel;

				ZoomWidget zoomWidget = newPanel.ZoomWidget;
				zoomWidget.StyleName = "ie_zoom_widget";
				zoomWidget.SplitToggleButton.OnButtonClick.DoEveryTime( () =>
				{
					// Cycles None, Horizontal, Vertical and back to None; e.g. from Vertical (2),
					// (2+1)%3 = 0.
					eSplitType newSplitType = (eSplitType)( ( (int)m_splitType + 1 ) % (int)eSplitType.SplitTypeCount );
					SetSplitView( newSplitType );
				});

				zoomWidget.OnSplitSettingsOpened.DoEveryTime( (ZoomWidget.SplitSettings _splitSettings) =>
				{
					ListBox listBox = _splitSettings.Listbox;
					// List rows follow the enum order, so the row index is cast straight to a
					// split type.
					listBox.SelectListItem( (int)m_splitType, true );
					listBox.OnGadgetSelected.DoEveryTime( (GUIBase _gadget, int _listIndex) =>
					{
						SetSplitView( (eSplitType)_listIndex );
						_splitSettings.ParentPopup.DeactivatePopup();
					});

				});
			}

			m_editor.ImageManager.OnFrameTextureCreated.DoEveryTime( FrameLoadedEvent );
			m_editor.Gallery.OnFrameSelected.DoEveryTime( SelectFrameEvent );
			m_editor.ImageManager.OnPreviewToggled.DoEveryTime( EffectPreviewToggled );
			// The registration is kept so it can be removed when the grid is destroyed.
			m_registration_PreProcessEvent = WindowManager.OnPreProcess.DoEveryTime(PreProcessEvent);
			m_grid.OnDestroyed.DoEveryTime(_destroy =>
			{
				m_registration_PreProcessEvent?.Remove();
			});

			// Bind the mouse out stuff (especially for the tool cursor).
			Toolbox toolbox = m_editor.ToolBox;
			// Second handlers on the same panels: these only track hover state and the tool
			// cursor, alongside the routing handlers bound above.
			for( int i = 0; i < 2; ++i )
			{
				PaintPanel panel = m_paintPanels[ i ];
				panel.OnLeave.DoEveryTime( ( _mx, _my, _buttons ) =>
				{
					panel.IsMouseOver = false;
					toolbox.UpdateToolCursor( false );
				});
				panel.OnMouseOver.DoEveryTime( ( _mx, _my, _buttons ) =>
				{
					panel.IsMouseOver = true;
				
					rect bounds = panel.RelativeContentRect;
					// Coordinates are relative to the panel content, so the inside test is 0..w by
					// 0..h with edges included.
					bool isOverPanel = ( _mx >= 0.0f 
										 && _my >= 0.0f
										 && _mx <= bounds.w
										 && _my <= bounds.h );
					toolbox.UpdateToolCursor( isOverPanel );
				});
			}

			// add "expand info overlay" button
			// put it here on grid so it always renders on top
			m_infoOverlayExpandButton = new Button();
			// Added after the panels so it draws above them.
			m_infoOverlayExpandButton.StyleName = "ie_galleryoverlay_expand_button";
			m_infoOverlayExpandButton.OnButtonClick.DoEveryTime( GalleryOverlayExpandClick );
			m_grid.AddGadget( m_infoOverlayExpandButton );

			// Restores the saved overlay state; the click handler expands it and sets the icon and
			// offsets itself.
			if (ImageEditorModule.PrefSettings.OverlayExpanded)
				GalleryOverlayExpandClick();
			else
			{
				m_infoOverlayExpandButton.Icon = kCollapsedButtonIcon;
				UpdateZoomWidgetOffsets();
			}

			// clear preview if frame/layer changed
			ImageData imageData = m_editor.ImageManager.GetImageData();
			imageData.OnFrameDeleted.DoEveryTime(_frameId =>
			{
				// A preview bound to a deleted frame or layer can't be applied, so pending tool
				// changes are discarded.
				if( m_bPreviewActive && _frameId == m_previewTargetFrameId )
					CommitInProgressToolChanges(false);
			});
			imageData.OnLayerDeleted.DoEveryTime(_layerId =>
			{
				if( m_bPreviewActive && _layerId == m_previewTargetLayerId )
					CommitInProgressToolChanges(false);
			});

			// commit preview on selected frame change
			m_editor.Gallery.OnFrameSelected.DoEveryTime( _frameIndex =>
			{
				// Selecting the same frame again keeps the preview running; any other frame
				// commits it first.
				if (m_bPreviewActive && imageData.GetFrameId(_frameIndex) != m_previewTargetFrameId)
				{
					CommitInProgressToolChanges(true);
				}
			});

			// commit preview on selected layer change
			m_editor.LayerView.OnLayerSelected.DoEveryTime( _layerIndex =>
			{
				// Unlike frames, any layer selection commits, with no check against the previewed
				// layer.
				if (m_bPreviewActive)
				{
					CommitInProgressToolChanges(true);
				}
			});
		}

		protected GUIBase OnPreviewOsDropTargetEvent(int viewIndex, float _mousex, float _mousey)
		{
			// Each panel reports itself as the drop target for files dragged in from the OS.
			return m_paintPanels[viewIndex];
		}

		void OnOsDndEvent(eOSDndEventType _type, float _mousex, float _mousey, IReadOnlyList<string> _filenames)
		{
			// Only the final drop acts; other drag phases are ignored.
			if(_type == eOSDndEventType.Drop)
				m_editor.ReplaceFrames(_filenames);
		}

		void CommitInProgressToolChanges( bool _bCommit )
		{
			IImageEditorTool currentTool = m_editor.ToolBox.ActiveTool;
			// Does nothing when no tool is active or the tool has nothing waiting.
			if( currentTool != null && currentTool.CommitWaiting() )
			{
				if( _bCommit )
					currentTool.CommitChanges();
				else
					currentTool.DiscardChanges();
			}
		}

		const string kCollapsedButtonIcon = "Dock/dock_item_arrowR.png";
		const string kExpandedButtonIcon = "Dock/dock_item_arrowD.png";

		Button m_infoOverlayExpandButton;

		bool m_bGalleryOverlayExpanded = false;
		void GalleryOverlayExpandClick()
		{
			// When the gallery has no overlay the click does nothing, leaving flag and icon
			// unchanged.
			GUIBase overlay = m_editor.Gallery.InfoOverlay;
			if (overlay != null)
			{
				if (m_bGalleryOverlayExpanded)
				{
					// put gallery back in place
					m_bGalleryOverlayExpanded = false;
					m_infoOverlayExpandButton.Icon = kCollapsedButtonIcon;
					overlay.RemoveFromParent();
					UpdateZoomWidgetOffsets();
				}
				else
				{
					// expand gallery
					m_bGalleryOverlayExpanded = true;
					m_infoOverlayExpandButton.Icon = kExpandedButtonIcon;
					m_grid.AddGadget( overlay );
					// Re-adding moves the button after the overlay so it stays above it.
					m_grid.AddGadget( m_infoOverlayExpandButton ); // keep above info overlay
					UpdateZoomWidgetOffsets();
				}
			}
		}

		void UpdateZoomWidgetOffsets()
		{
			// Zoom widgets are pushed down by the overlay's height in pixels while it is expanded.
			float overlayOffset = 0.0f;
			if( m_bGalleryOverlayExpanded )
			{
				overlayOffset = m_editor.Gallery.InfoOverlay.Height.ToPixels( m_editor.Gallery.InfoOverlay );
			}

			for( int i = 0; i < 2; ++i )
			{			
				ZoomWidget zoomWidget = m_paintPanels[i].ZoomWidget;
				if( zoomWidget != null )
				{
					// The widget's own top margin is converted to screen pixels and added back,
					// because Top is overwritten here in pixels; e.g. overlay 40 px plus margin 8
					// px gives Top = 48.
					float dpiScaledMarginTop =  zoomWidget.MarginTop!=null?
												GUILayout.CalculateValue( zoomWidget.DPIPixelToScreenConversion, zoomWidget.MarginTop ): 
												0.0f;

					float widgetOffset = overlayOffset;
					// In a horizontal split panel 1 sits in the lower row, so its widget gets no
					// overlay offset.
					if( i == 1 && m_splitType == eSplitType.Horizontal )
					{
						// zoomwidget has been moved to the top layer, offset accordingly
						widgetOffset = 0.0f;
					}
				
					zoomWidget.Top = new GUIMeasurement( widgetOffset + dpiScaledMarginTop, eGUIMeasurementMode.Pixel );	
				}
			}
		}

		public void Destroy()
		{
			// Settings changes are unsubscribed here; panels are destroyed after the textures they
			// may reference are released.
			ImageEditorModule.OnSettingsChanged.Remove( OnSettingsChanged );
			TextureRef.DisposeTexture( ref m_previewTex );
			TextureRef.DisposeTexture( ref m_brushTex );
			foreach( PaintPanel g in m_paintPanels )
			{
				g.Destroy();
			}
		}

		void EffectPreviewToggled( bool _bPreviewOn )
		{
			// Re-runs frame selection so the panels switch between the preview frame and the real
			// frame.
			SelectFrameEvent( m_editor.Gallery.SelectedFrame );
		}

		bool PanelKeyDownEvent( int _view, Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat )
		{
			return m_paintPanels[ _view ].KeyDownEvent( _key, _scanCode, _modifiers, _repeat );
		}

		void PanelKeyPressedEvent( int _view, char _c )
		{
			m_paintPanels[ _view ].KeyPressedEvent( _c );
		}

		void PanelKeyUpEvent( int _view, Key _key, Scancode _scanCode )
		{
			m_paintPanels[ _view ].KeyUpEvent( _key, _scanCode );
		}

		void PanelMouseDownEvent( int _view, float _mousex, float _mousey, eMouseButtons _buttons )
		{
			// Mouse buttons PanArea doesn't listen to neither start a drag nor reach the panel.
			if( !PanArea.ShouldListenToMouseEvents( _buttons ) )
			{
				return;
			}
			// Captures the drag so later mouse-over events only go to this panel.
			m_activeViewIndex = _view;
			m_paintPanels[ _view ].MouseDownEvent( _mousex, _mousey, _buttons );
		}

		void PanelMouseUpEvent( int _view, float _mousex, float _mousey, eMouseButtons _buttons )
		{
			// Any mouse-up ends the drag, whichever panel it arrives at.
			m_activeViewIndex = -1;
			m_paintPanels[ _view ].MouseUpEvent( _mousex, _mousey, _buttons );
		}

		SystemWeakEventRegistration<PreProcessEvent> m_registration_PreProcessEvent = null;
		/// <summary>
		/// Runs once per window update; m_bShowBrush collects the mouse-over hits since the
		/// previous call and is reset at the end, so the brush shows only while mouse-over events
		/// keep arriving.
		/// </summary>
		void PreProcessEvent( TimeSpan _deltatime )
		{
			// The brush cursor would otherwise get overridden for certain secondary controls (eg. shift + clone shows the eraser cursor)
			Toolbox toolbox = m_editor.ToolBox;
			// During a secondary mode the secondary tool decides whether a brush cursor is shown.
			IImageEditorTool showsBrushTool = toolbox.SecondaryToolMode ? toolbox.CurrentSecondaryTool : toolbox.ActiveTool;
			
			bool bShowBrush = m_bShowBrush && showsBrushTool != null && showsBrushTool.ShowBrushCursor;
			// While dragging the editor's brush display colour is used; otherwise draw colour 0.
			Colour brushCol = m_activeViewIndex >= 0 ? m_editor.BrushDisplayColour : m_editor.GetDrawColour( 0 );

			if( m_activeViewIndex < 0 && !m_paintPanels[ m_focusedViewIndex ].IsMouseOver )
			{
				// Don't draw a brush on non-focused panel if we're not over it.
				bShowBrush = false;
			}
			
			// Both panels get the same state, so the brush shows in both views of a split.
			for( int i = 0; i < 2; ++i )
			{
				m_paintPanels[ i ].m_image.ShowBrush( bShowBrush, brushCol );
			}
			m_bShowBrush = false;
		}

		void PanelRenderEvent( int _panel, rect _contentArea )
		{
			ImageSelection activeSelection = m_editor.Selection;
			// Thin lines are drawn per panel, scaled by that panel's clip scale so they keep a
			// constant screen width.
			if( activeSelection.IsActive && ImageEditorModule.PrefSettings.DrawThinSelection )
			{
				float clipScale = m_paintPanels[ _panel ].Layout.ClipScale;
				activeSelection.DrawSelectionLines( clipScale );
			}
		}
		
		// Called from plugin.
		internal void Tick( TimeSpan _elapsed )
		{
			ImageSelection activeSelection = m_editor.Selection;
			if( activeSelection.IsActive )
			{
				// The selection is ticked only while active, and is given this view.
				activeSelection.Tick( _elapsed, this );
			}
		}
		
		internal void SetSelectionTexture( TextureRef _texRef )
		{
			foreach( PaintPanel panel in m_paintPanels )
			{
				panel.m_image.SetSelectionTexture( _texRef );
			}
		}

		internal void SetSelectionOffset( ipoint _offset )
		{
			foreach( PaintPanel panel in m_paintPanels )
			{
				panel.m_image.SetSelectionOffset( _offset );
			}
		}

		/// <summary>
		/// Expects coordinates already relative to the panel's content area; edges count as inside.
		/// </summary>
		bool InPanelBounds( GUIBase _panel, float _x, float _y )
		{
			// Do a quick test to see if the mouse is over this panel.
			rect localRect = _panel.RelativeContentRect;
			if( _x >= 0.0f 
			   && _y >= 0.0f
			   && _x <= localRect.w
			   && _y <= localRect.h )
			{
				return true;
			}

			return false;
		}

		void PanelMouseOverEvent( int _view, float _mousex, float _mousey, eMouseButtons _buttons )
		{
			PaintPanel panel = m_paintPanels[ _view ];

			bool isOverPanel = false;
			// During a drag only the dragged panel receives mouse-over, even if the pointer leaves
			// it.
			if( m_activeViewIndex >= 0 )
			{
				// We're already dragging with this view.
				if( _view == m_activeViewIndex )
				{
					panel.MouseOverEvent( _mousex, _mousey, _buttons );
					isOverPanel = true;
					m_focusedViewIndex = _view;
				}
				// else ignore mouse over events because we don't want a twitchy mouse over to interrupt a drag.
			}
			else if( InPanelBounds( panel, _mousex, _mousey ) )
			{
				panel.MouseOverEvent( _mousex, _mousey, _buttons );
				isOverPanel = true;
				m_focusedViewIndex = _view;
			}
			
			// OR-ed, not assigned, so a hit from either panel in this frame shows the brush until
			// PreProcessEvent resets it.
			m_bShowBrush |= isOverPanel;

			m_lastMousePos.x = _mousex;
			m_lastMousePos.y = _mousey;
		}
		
		public void SetSplitView( eSplitType _splitType )
		{
			if( _splitType != m_splitType )
			{
				// Tear down the old split first: splitter and panel 1 leave the grid, and panel 1
				// is disabled.
				if( m_splitType != eSplitType.None )
				{
					// Removing.
					m_grid.RemoveSplitters();
					m_paintPanels[ 1 ].parent.RemoveGadget( m_paintPanels[ 1 ] );
					m_paintPanels[ 1 ].RequestDisabled = true;
				}

				// The extra row or column removed is the one that matches the old split type.
				switch( m_splitType )
				{
					case eSplitType.Horizontal:
					{
						m_grid.RemoveRow( 1 );
						break;
					}
					case eSplitType.Vertical:
					{
						m_grid.RemoveColumn( 1 );
						break;
					}
				}

				if( _splitType == eSplitType.Vertical )
				{
					// Vertical split adds a column, so the two panels sit side by side.
					m_grid.InsertColumn( 1, new GridLayout() );

					m_grid.AddSplitter( eGUIDirection.Horizontal, 0, 1, 1, 1 );
					m_grid.AddChildGadget( m_paintPanels[ 1 ], 0, 1, 1, 1 );
					m_paintPanels[ 1 ].RequestDisabled = false;
				}
				else if( _splitType == eSplitType.Horizontal )
				{
					// Horizontal split adds a row, so panel 1 sits below panel 0.
					m_grid.InsertRow( 1, new GridLayout() );

					m_grid.AddSplitter( eGUIDirection.Vertical, 1, 0, 1, 1 );
					m_grid.AddChildGadget( m_paintPanels[ 1 ], 1, 0, 1, 1 );
					m_paintPanels[ 1 ].RequestDisabled = false;
				}
				
				// Reset the zooms.
				m_paintPanels[ 0 ].OnPostLayoutUpdate.DoOnce( (a, b, c) => { m_paintPanels[ 0 ].ZoomCentreFit( true ); } );
				if( _splitType != eSplitType.None )
				{
					m_paintPanels[ 1 ].OnPostLayoutUpdate.DoOnce( ( a, b, c ) => { m_paintPanels[ 1 ].ZoomCentreFit( true ); } );
					// Records the most recent real split, never None.
					m_lastSplitType = _splitType;
				}

				m_splitType = _splitType;

				// Update the visual of the toggle button
				string icon = kSplitIcons[(int)m_splitType];				
				for( int i = 0; i < 2; ++i )
				{
					m_paintPanels[i].ZoomWidget.SplitToggleButton.Icon = icon;
				}

				// The expanded overlay and the expand button are re-added so they stay above the
				// newly inserted panel.
				if (m_bGalleryOverlayExpanded)
				{
					UpdateZoomWidgetOffsets();
					m_grid.AddGadget( m_editor.Gallery.InfoOverlay );
				}
				
				m_grid.AddGadget( m_infoOverlayExpandButton ); // keep above info overlay
			}
		}
	
		/// <summary>
		/// Choosing the current split type again turns splitting off; any other type switches to
		/// it.
		/// </summary>
		public void ToggleSplitView( eSplitType _splitType )
		{
			// either set to SplitType_x, or toggle back to none
			if( m_splitType == _splitType )
			{
				SetSplitView( eSplitType.None );
			}
			else
			{
				SetSplitView( _splitType );
			}
		}

		void FrameLoadedEvent( ImageData _imageData, int _frameIndex )
		{
			// only init once.
			if( _frameIndex == 0 )
			{
				for( int i = 0; i < 2; ++i )
				{
					// Only panels whose SetImage reports true and which are in the grid get a zoom
					// fit after layout; a disabled panel 1 has no parent.
					if( m_paintPanels[ i ].SetImage( _imageData ) )
					{
						if( m_paintPanels[ i ].parent != null )
						{
							int li = i;
							m_paintPanels[ li ].OnPostLayoutUpdate.DoOnce( ( _updated, _contentArea, _clipArea ) =>
							{
								m_paintPanels[ li ].ZoomCentreFit( true );
							} );
						}
					}
				}

				// recreate the preview texture whenever we reload the tex.
				InitPreviewTexture( _imageData );
			}
		}

		// Called on init, and subsequently when sprite dimensions change
		void InitPreviewTexture( ImageData _imageData )
		{
			int texWidth = _imageData.Width;
			int texHeight = _imageData.Height;

			// Don't do unnecesary init
			if( m_previewTex == null ||
				m_previewTex.width != texWidth || m_previewTex.height != texHeight )
			{
				m_previewTex?.Dispose();

				ImageRef image = new ImageRef( texWidth, texHeight, false );
				m_previewTex = TextureManager.Create( image );
				m_previewBitmap = new Bitmap32( texWidth, texHeight, null );
				// Old dirty region referred to the old size, so it is forgotten.
				m_previewDirtyRegion = null;

				//////////////////////////////////////////////////////////////////////////
				// update preview if already active
				if (m_bPreviewActive)
				{
					// An active preview is rebound to the new texture and bitmap.
					PreviewBegin( m_bMultiFramePreview );
	
					// clear references to old sprite object to avoid potential crashes
					GMSpriteFrameAdapter.ImageEditorSpecifics.PreviewTexture = null;
				}
			}
		}

		internal Bitmap32 GetPreviewBitmap()
		{
			return m_previewBitmap;
		}

		void UpdateTextureRegion( irect _region, TextureRef _destTex, Bitmap32 _srcBitmap )
		{
			// Region is clamped to the texture; an empty result uploads nothing.
			_region = ImageUtils.ClampRegion( _region, _destTex.width, _destTex.height );

			// Sized from m_previewTex, which is the texture every caller passes.
			int destPixelNum = m_previewTex.width * m_previewTex.height;
			int texPixelNum = _region.w * _region.h;
			if( texPixelNum == 0 ) return;

			// If the region is big enough, copy the whole texture rather than risk changing strides
			if( texPixelNum >= destPixelNum * 0.5f )
			{
				_destTex.GetActualTexture().UpdateTextureData( _srcBitmap.Data );
				return;
			}

			// Rows are packed into a tight buffer of region width; BlockCopy counts bytes, hence
			// the factor of 4 per 32-bit pixel.
			uint[] src = new uint[texPixelNum];
			int srcOffset = _region.y*_srcBitmap.Width+_region.x;
			int destOffset = 0;

			for( int i = 0; i < _region.h; ++i )
			{
				Buffer.BlockCopy( _srcBitmap.Data, srcOffset*4, src, destOffset*4, _region.w*4 );
				srcOffset += _srcBitmap.Width;
				destOffset += _region.w;
			}

			_destTex.GetActualTexture().UpdateRegion( _region, src );
		}
		
		/// <summary>
		/// Must be called before PreviewUpdateBegin/End; those do nothing until this sets
		/// m_bPreviewActive.
		/// </summary>
		internal void PreviewBegin( bool _bMultiFrame )
		{
			// clear existing preview in case we're already previewing
			ClearPreviewDirtyRegion( true );
			m_previewDirtyRegion = null;

			// Set the preview texture and bind to the controls.
			for( int i = 0; i < 2; ++i )
			{
				m_paintPanels[ i ].m_image.SetPreviewTexture( m_previewTex );
			}

			// get reference to image targeted by tools, so we compose back into the right target!
			m_previewTargetBitmap = m_editor.TargetImage;

			// get preview image IDs
			int frameIndex = m_editor.Gallery.SelectedFrame;
			m_previewTargetFrameId = m_editor.ImageManager.GetImageData().GetFrameId( frameIndex );

			GMImageLayer selectedLayer = m_editor.LayerView.SelectedLayer;
			m_previewTargetLayerId = ( selectedLayer != null ) ? selectedLayer : null;

			m_bPreviewActive = true;
			// Multi-frame mode needs more than one selected frame; otherwise it falls back to
			// single-frame.
			m_bMultiFramePreview = _bMultiFrame && m_editor.Gallery.SelectedFrames.Count > 1;
		}

		void ClearPreviewDirtyRegion( bool bUpdateTexture )
		{
			if( m_previewDirtyRegion != null )
			{
				// Small dirty areas are cleared in place; half the bitmap or more clears it all.
				if( m_previewDirtyRegion.area < m_previewBitmap.Area * 0.5f )
					m_previewBitmap.ClearRegion( m_previewDirtyRegion );
				else
					m_previewBitmap.Clear();

				// Texture upload is optional because PreviewUpdateEnd uploads the merged region
				// afterwards.
				if( bUpdateTexture ) UpdateTextureRegion( m_previewDirtyRegion, m_previewTex, m_previewBitmap );
			}
			else
			{
				m_previewBitmap.Clear();
				if( bUpdateTexture ) UpdateTextureRegion( new irect(0,0,m_previewBitmap.Width,m_previewBitmap.Height, false), m_previewTex, m_previewBitmap );
			}
		}

		/// <summary>
		/// Clears the previous update's pixels in the bitmap only; the texture keeps them until
		/// PreviewUpdateEnd uploads a region covering both.
		/// </summary>
		internal void PreviewUpdateBegin( bool bClearPreview = true )
		{
			if( !m_bPreviewActive )
			{
				return;
			}
			
			if( bClearPreview ) ClearPreviewDirtyRegion( false );
		}

		internal void PreviewUpdateEnd( irect _dirtyRect )
		{
			if( !m_bPreviewActive )
			{
				return;
			}

			irect dirtyRect;

			if( _dirtyRect != null )
			{
				// New dirty rect is clamped to the bitmap before merging.
				irect currentDirty = ImageUtils.ClampRegion( _dirtyRect, m_previewBitmap.Width, m_previewBitmap.Height );

				// merge with old dirty rect, this could cause an unnecesaryl arge texture update, where a couple of smaller ones would be better, but meh!
				dirtyRect = m_previewDirtyRegion == null ? currentDirty : ImageUtils.MergeRects( currentDirty, m_previewDirtyRegion );

				UpdateTextureRegion( dirtyRect, m_previewTex, m_previewBitmap );
				
				// Only the current region is kept, since that is what the next update must clear.
				m_previewDirtyRegion = currentDirty.Clone();
			}
			else
			{
				// whole frame effect, update all of texture
				m_previewTex.GetActualTexture().UpdateTextureData( m_previewBitmap.Data );
				
				m_previewDirtyRegion = new irect(0,0,m_previewBitmap.Width,m_previewBitmap.Height, false);
				dirtyRect = m_previewDirtyRegion.Clone();
			}

			// Adapter statics tell the sprite frame rendering which texture and layer to overlay;
			// Apply stays false while only previewing.
			GMSpriteFrameAdapter.ImageEditorSpecifics.PreviewTexture = m_previewTex;
			GMSpriteFrameAdapter.ImageEditorSpecifics.PreviewLayerId = m_previewTargetLayerId;
			GMSpriteFrameAdapter.ImageEditorSpecifics.Apply = false;
						
			// This triggers the callback that will actually update the sprite's image
			ImageData imageData = m_editor.ImageManager.GetImageData();

			int layerIndex = imageData.GetLayerIndex(m_previewTargetLayerId);
			// Multi-frame previews mark every selected frame dirty; single-frame previews only the
			// target frame, if it still exists.
			if( m_bMultiFramePreview )
			{
				foreach( int frameIndex in m_editor.Gallery.SelectedFrames )
				{
					m_editor.ImageManager.SetDirty(frameIndex, layerIndex, dirtyRect);
				}
			}
			else
			{
				int targetFrameId = imageData.GetFrameIndex(m_previewTargetFrameId);
				if (targetFrameId >= 0)
				{
					m_editor.ImageManager.SetDirty(targetFrameId, layerIndex, dirtyRect);
				}
			}
		}

		internal void PreviewEnd( bool _bApply )
		{
			if( !m_bPreviewActive )
			{
				return;
			}

			// Without a target bitmap the preview is just removed, as when _bApply is false.
			if( _bApply && m_previewTargetBitmap != null )
			{
				ImageData imageData = m_editor.ImageManager.GetImageData();
				
				int layerIndex = imageData.GetLayerIndex(m_previewTargetLayerId);
				
				Bitmap32 previewBitmap = m_previewBitmap;
				// blend onto targeted image, will have been copied properly before preview began (and to any other frames too)
				ipoint offset = new ipoint(0, 0);
				if( m_bMultiFramePreview )
				{
					// override the active frames list to just this layer, to tell undo not to save changes to other layers
					List<int> affectedLayers = new List<int>() {layerIndex};
					// Only the target layer is listed, so undo records just that layer across the
					// selected frames.
					m_editor.BeginBitmapEdit(m_editor.Gallery.SelectedFrames, affectedLayers);

					// we should only modify the targeted image, as that was the result of rendering with preview
					// but re-apply things to all in case "onionskinning" or other modes were being used during preview
					foreach( Bitmap32 bitmap in m_editor.TargetImages )
					{
						// Preview is blended at offset 0,0 because it is sprite-sized.
						bitmap.BlendBitmap( offset, previewBitmap );
					}

					foreach( int frameIndex in m_editor.Gallery.SelectedFrames )
					{
						m_editor.ImageManager.SetDirty( frameIndex, layerIndex, m_previewDirtyRegion );
					}
				}
				else
				{
					int targetFrameId = imageData.GetFrameIndex(m_previewTargetFrameId);
					// Single-frame path resolves the stored frame id back to its current index
					// before recording the edit.
					m_editor.BeginBitmapEdit( new List<int>() { targetFrameId }, new List<int>() { layerIndex } );
					
					m_previewTargetBitmap.BlendBitmap( offset, previewBitmap );
					m_editor.ImageManager.SetDirty( targetFrameId, layerIndex, m_previewDirtyRegion );
				}
			}

			for( int i = 0; i < 2; ++i )
			{
				m_paintPanels[ i ].m_image.SetPreviewTexture( null );
			}
			m_bPreviewActive = false;

			GMSpriteFrameAdapter.ImageEditorSpecifics.PreviewTexture = null;
			GMSpriteFrameAdapter.ImageEditorSpecifics.PreviewLayerId = null;
			// Apply tells the adapter whether the preview was kept.
			GMSpriteFrameAdapter.ImageEditorSpecifics.Apply = _bApply;

			m_previewDirtyRegion = null;
		}

		TextureRef m_layerPasteTex;
		irect m_layerPasteRect;
		Bitmap32 m_clipboardBitmap;
		/// <summary>
		/// Takes the clipboard image, returns its initial placement, and starts the preview; with
		/// nothing on the clipboard it returns an empty rect and leaves preview off.
		/// </summary>
		public irect BeginLayerPastePreview()
		{
			Bitmap32 newLayer = m_editor.TryGetImageFromClipboard();
			m_clipboardBitmap = newLayer;

			m_layerPasteRect = new irect( 0, 0, 0, 0 );
			m_previewDirtyRegion = null;

			if( newLayer != null )
			{
				// allow space for 1px border that shouldn't be drawn, so we can use nearest interpolation for scaling, without edge sampling being affected
				ImageRef pasteImage = new ImageRef( newLayer.Width+2, newLayer.Height+2, false );
				m_layerPasteTex = TextureManager.Create( pasteImage );
				m_layerPasteTex.GetActualTexture().UpdateRegion( new irect(1,1,newLayer.Width, newLayer.Height,true), newLayer.Data );

				// get preview image IDs
				int frameIndex = m_editor.Gallery.SelectedFrame;
				m_previewTargetFrameId = m_editor.ImageManager.GetImageData().GetFrameId( frameIndex );

				GMImageLayer selectedLayer = m_editor.LayerView.SelectedLayer;
				m_previewTargetLayerId = ( selectedLayer != null ) ? selectedLayer : null;

				// start pasted layer in top left corner to start
				m_layerPasteRect = new irect( 0, 0, newLayer.Width, newLayer.Height );
				
				GMSpriteFrameAdapter.ImageEditorSpecifics.PreviewTexture = m_layerPasteTex;
				GMSpriteFrameAdapter.ImageEditorSpecifics.PreviewLayerId = m_previewTargetLayerId;
				GMSpriteFrameAdapter.ImageEditorSpecifics.Apply = false;
				
				rect clippingRegion = m_editor.ImageViewport.ActiveView.GetVisiblePixelArea();
				int texWidth = m_editor.SpriteResource.width;
				int texHeight = m_editor.SpriteResource.height;
				// Centre of the visible pixel area, clamped to the sprite.
				point cameraVisibleCentre = ImageUtils.ClampRegion( new irect( (int)clippingRegion.x, (int)clippingRegion.y, (int)clippingRegion.w, (int)clippingRegion.h ), texWidth, texHeight ).Centre();
				
				// A paste at least as wide as the sprite is centred over it, which gives a
				// negative x; e.g. sprite 100, paste 140 gives x = -20.
				if( m_layerPasteRect.w >= texWidth )
				{
					m_layerPasteRect.x = ( texWidth - m_layerPasteRect.w ) / 2;
				}
				else
				{
					// place it top-left of centre
					m_layerPasteRect.x = (int)cameraVisibleCentre.x - (m_layerPasteRect.w / 2);
				}
				
				if( m_layerPasteRect.h >= texHeight )
				{
					m_layerPasteRect.y = ( texHeight - m_layerPasteRect.h ) / 2;
				}
				else
				{
					// place it top-left of centre
					m_layerPasteRect.y = (int)cameraVisibleCentre.y - (m_layerPasteRect.h / 2);
				}

				m_bPreviewActive = true;

				UpdatePastePreview();
			}

			return m_layerPasteRect;
		}

		/// <summary>
		/// _dx and _dy are taken as the new absolute x and y, not deltas; nothing is redrawn when
		/// they match the current position.
		/// </summary>
		public irect PanLayerPastePreview( int _dx, int _dy )
		{
			if( _dx != m_layerPasteRect.x
				|| _dy != m_layerPasteRect.y )
			{
				m_layerPasteRect.x = _dx;
				m_layerPasteRect.y = _dy;

				UpdatePastePreview();
			}
			return m_layerPasteRect;
		}

		void UpdatePastePreview()
		{
			// Offset tells the frame rendering where to draw the paste texture over the sprite.
			GMSpriteFrameAdapter.ImageEditorSpecifics.PreviewOffset = new ipoint( m_layerPasteRect.x, m_layerPasteRect.y );

			ImageData imageData = m_editor.ImageManager.GetImageData();
			int frameIndex = imageData.GetFrameIndex(m_previewTargetFrameId);
			int layerIndex = imageData.GetLayerIndex(m_previewTargetLayerId);

			// merge with old dirty rect, this could cause an unnecesarily large texture update, where a couple of smaller ones would be better, but meh!
			irect currentDirty = ImageUtils.ClampRegion(m_layerPasteRect, imageData.Width, imageData.Height);
			// Old and new placements are merged so the dirty update also erases the paste at its
			// old position.
			irect dirtyRect = m_previewDirtyRegion == null ? currentDirty : ImageUtils.MergeRects( currentDirty, m_previewDirtyRegion );
			m_previewDirtyRegion = currentDirty.Clone();

			ImageUtils.ClampRegion( dirtyRect, imageData.Width, imageData.Height );

			// Skipped when the target frame was deleted (index -1).
			if( frameIndex >= 0 ) m_editor.ImageManager.SetDirty( frameIndex, layerIndex, dirtyRect );
		}
		
		public void EndPasteLayerPreview( bool _apply, bool _switchTool )
		{
			m_bPreviewActive = false;

			ImageData imageData = m_editor.ImageManager.GetImageData();
			int layerIndex = imageData.GetLayerIndex(m_previewTargetLayerId);
			int frame = imageData.GetFrameIndex(m_previewTargetFrameId);

			if( _apply )
			{
				GMSprite spriteRes = m_editor.SpriteResource;
				// The target layer's parent and index decide where the new layer is inserted.
				LayersPanel.CResourceParentIndex ip = m_editor.LayerView.FindLayerObjectParent( spriteRes, m_previewTargetLayerId );
				if( ip != null )
				{
					GMImageFolderLayer ifl = ip.parent as GMImageFolderLayer;
					// The parent folder, or the sprite if there is none, plus frames and layers,
					// are the objects the undo action covers.
					List<object> res = new List<object>{(object)ifl ?? spriteRes, spriteRes.frames, spriteRes.layers};
					Action addPasteLayer = delegate
					{
						// A new layer named "pasteLayer" is added and selected, and the clipboard
						// bitmap is pasted into it at the preview position in the target frame.
						GMImageLayer layer = spriteRes.adapter<GMSpriteAdapter>().AddLayer(ip.parent as GMImageFolderLayer, ip.index);
						layer.displayName = "pasteLayer";
						m_editor.LayerView.SetSelectedLayer(layer);
						
						ImageFrame imageFrame = m_editor.ImageManager.GetFrame(frame);
						int newLayerIndex = m_editor.LayerView.SelectedLayerIndex;
						Bitmap32 activeBitmap = imageFrame.GetLayerBitmap(newLayerIndex);
						activeBitmap.PasteBitmap( new ipoint(m_layerPasteRect.x,m_layerPasteRect.y), m_clipboardBitmap );
						m_editor.ImageManager.SetDirty( frame, newLayerIndex, m_previewDirtyRegion );
					};
					// Inside an already running undo action the paste runs directly so it joins
					// that action rather than starting a new one.
					if( UndoManager.CurrentAction == null ) UndoManager.DoUndoableAction( "Paste Layer added", res, addPasteLayer );
					else
					{
						addPasteLayer();
					} 
				}
			}

			// Marks the original layer dirty so the preview overlay disappears from it.
			m_editor.ImageManager.SetDirty( frame, layerIndex, m_previewDirtyRegion );

			GMSpriteFrameAdapter.ImageEditorSpecifics.PreviewTexture = null;
			GMSpriteFrameAdapter.ImageEditorSpecifics.PreviewLayerId = null;
			GMSpriteFrameAdapter.ImageEditorSpecifics.Apply = false;
			GMSpriteFrameAdapter.ImageEditorSpecifics.PreviewOffset = null;
			m_previewDirtyRegion = null;

			m_layerPasteTex?.Dispose();
			m_layerPasteTex = null;

			// When asked, switches back to the "SelectRect" tool after the paste.
			if( _switchTool )
			{
				// Select rect tool once again completed.
				m_editor.ToolBox.ActivateTool("SelectRect");
			}
		}

		// Called when the active tool has processed its brush and images can be updated.
		internal ImageRef BrushUpdated( BitmapBrush _brush )
		{
			// Wraps the brush bitmap data as an image; the old texture is disposed before its
			// replacement is created with linear filtering.
			ImageRef newImageRef = new ImageRef(_brush.Width, _brush.Height, _brush.Bitmap.Data);
			m_brushImg = newImageRef;

			if( m_brushTex != null ) m_brushTex.Dispose();
			m_brushTex = TextureManager.Create( newImageRef, RendererTextureFlags.Linear );

			for( int i = 0; i < 2; ++i )
			{
				m_paintPanels[ i ].m_image.SetBrushTexture( m_brushTex );
			}

			// tell active tool brush texture was updated
			if( m_editor.ToolBox.ActiveTool != null )
				m_editor.ToolBox.ActiveTool.OnBrushUpdated();

			return m_brushImg;
		}

		internal void RefreshOnionSkin()
		{
			int frameIndex = m_editor.Gallery.SelectedFrame;
			// One list, built for the selected frame, is shared by both panels.
			IList<TextureColourPair> texList = GetOnionSkinTexList(frameIndex);
			for( int i = 0; i < 2; ++i )
			{
				m_paintPanels[i].SetImageTextureList(texList);
			}
		}

		void SelectFrameEvent( int _frameIndex )
		{
			// With onion skinning on, the selected frame index is ignored and the list is rebuilt
			// from the gallery's selection.
			if( m_editor.Gallery.OnionSkinning )
			{
				RefreshOnionSkin();
			}
			else
			{
				ImageFrame newFrame;
				// While an effect preview is enabled the preview frame is shown, whichever frame
				// was picked.
				if( m_editor.ImageManager.EffectPreviewEnabled )
				{
					newFrame = m_editor.ImageManager.GetPreviewFrame();
				}
				else
				{
					newFrame = m_editor.ImageManager.GetFrame(_frameIndex);
				}

				if( newFrame != null )
				{
					for( int i = 0; i < 2; ++i )
					{
						m_paintPanels[ i ].SetImageTexture( newFrame.Texture );
					}
				}
			}
		}

		IList<TextureColourPair> GetOnionSkinTexList( int _frameIndex )
		{
			ImageEditorImageGallery gallery = m_editor.Gallery;
			ImageData imageData = m_editor.ImageManager.GetImageData();

			int totalFrames = imageData.FrameCount;
			// Neighbour counts are capped at one less than the frame count so no frame, including
			// the current one, is added twice by wrapping.
			int framesForward = Math.Min(gallery.OnionFramesForward, totalFrames - 1);
			int framesBack = Math.Min(gallery.OnionFramesBack, totalFrames - 1);

			var texList = new List<TextureColourPair>();
			float alpha = gallery.OnionSkinAlpha;
			Colour col = gallery.OnionSkinColour;

			ImageFrame frame;

			for( int i = 1; i <= framesForward; ++i )
			{
				// Forward neighbours wrap past the last frame to the start.
				int curIndex = (_frameIndex + i) % totalFrames;
				frame = imageData.GetFrame(curIndex);

				if( frame != null )
				{
					// Alpha fades linearly with distance; e.g. 3 forward frames and alpha 0.6 give
					// 0.6, 0.4, 0.2.
					float thisAlpha = (float)(framesForward - i + 1) / framesForward;
					float finalAlpha = alpha * thisAlpha;

					Colour finalColour = new Colour( col.redf, col.greenf, col.bluef, finalAlpha );
					// Forward frames get odd depths 1, 3, 5 and backward frames even depths 2, 4,
					// 6, interleaving the two sides by distance.
					texList.Add( new TextureColourPair( frame.Texture, finalColour, i * 2 - 1 ) );
				}
			}

			for( int i = 1; i <= framesBack; ++i )
			{
				// C# % can be negative, so it is corrected; e.g. frame 0 with i = 1 gives -1, then
				// totalFrames - 1.
				int curIndex = (_frameIndex - i) % totalFrames;
				if( curIndex < 0 ) curIndex = curIndex + totalFrames;
				frame = imageData.GetFrame(curIndex);

				if( frame != null )
				{
					float thisAlpha = (float)(framesBack - i + 1) / framesBack;
					float finalAlpha = alpha * thisAlpha;

					Colour finalColour = new Colour( col.redf, col.greenf, col.bluef, finalAlpha );
					texList.Add( new TextureColourPair( frame.Texture, finalColour, i * 2 ) );
				}
			}

			frame = imageData.GetFrame(_frameIndex);
			if( frame != null )
			{
				// Current frame is fully opaque at depth 0.
				texList.Add( new TextureColourPair( frame.Texture, Colour.White, 0 ) );
			}

			// Sorted by descending depth, so the farthest frames come first and the current frame
			// last.
			texList.Sort((TextureColourPair a, TextureColourPair b) => b.m_depth - a.m_depth);
			
			return texList;
		}
	
		int GetFocusedPanel()
		{
			// A panel being dragged always wins.
			if( m_activeViewIndex >= 0 )
			{
				return m_activeViewIndex;
			}
			else if( m_splitType != eSplitType.None )
			{
				float mouseX;
				float mouseY;
				// use the second panel to perform mouse testing in.
				m_paintPanels[ 1 ].Layout.ConvertScreenPositionToRelative( IDE.WindowManager.MouseX, 
																		   IDE.WindowManager.MouseY, 
																		   out mouseX,
																		   out mouseY );

				// Test against second panel.
				if( InPanelBounds( m_paintPanels[ 1 ], mouseX, mouseY ) )
				{
					return 1;
				}
			}
			return 0;
		}

		internal void CentreUnit()
		{
			int panelIndex = GetFocusedPanel();
			m_paintPanels[panelIndex].CentreUnit();
		}

		internal void CentreFit()
		{
			int panelIndex = GetFocusedPanel();
			m_paintPanels[panelIndex].ZoomCentreFit(true);
		}

		internal void SetPixelPosition( int _px, int _py )
		{
			for( int i  =0 ; i < 2; ++i )
			{
				m_paintPanels[ i ].m_image.SetBrushPos( _px, _py );
			}
		}

		GridSettings m_defaultGridSettings = null;		
		/// <summary>
		/// Holds the grid display settings from preferences, refreshed whenever settings change.
		/// </summary>
		internal GridSettings GetDefaultGridSettings()
		{
			return m_defaultGridSettings;
		}

		void OnSettingsChanged()
		{
			m_defaultGridSettings = ImageEditorModule.PrefSettings.GridDisplaySettings;
			
			foreach( PaintPanel panel in m_paintPanels )
			{
				// Each panel re-reads its grid settings after the defaults are replaced.
				panel.InitGridSettings(false);
			}
		}

		internal void ShowGridSettings()
		{
			// Opens preferences directly at the image editor's grid settings page.
			Command.execute( "open_prefs_tree", "cloud.Image Editor.Grid Settings" );
		}
	}
}
