using System;
using System.Collections.Generic;

using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.Sprite;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.Plugins.ImageEditor.Tools;
using SolbeTec.Plugins.SpriteEditor.Resize;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.ImageEditor
{
	//-----------------------------------------------------------------------------
	// ImageSelection abstracts the editor's idea of what the user has 'selected'
	// in the current image. A lot of the functionality works in terms of the 
	// selection and not the whole image, e.g. copying and pasing, fills and 
	// effects. This allows the system to be both as flexible as possible.
	//
	// Selections are expressed in a monochrome selection mask. So while this class
	// manages the outlining rendering and the pick-up drag shifts, it is up to the
	// tools to actually modify the selection itself.
	//
	//-----------------------------------------------------------------------------
	public class ImageSelection
	{
		public delegate void SelectionChangedCallback (Boolean bSelectionActive);
		public WeakEventStruct <SelectionChangedCallback>	OnSelectionChanged = new WeakEventStruct <SelectionChangedCallback>();


		private ImageEditorModule			m_editor;					// owing image editor
		private ImageView					m_imageView;				// our corresponding image view
		private Bitmap8						m_selectionMask;			// array of editable pixels
		private Bitmap32					m_selectionEdgeBitmap;		// backing store for visual outline marching ants
		private SolbeTec.Graphics.TextureRef				m_selectionEdgeTex;			// actual texture
		private Boolean						m_bSelectionActive;			// Is selection present?
		private irect						m_selectionBounds = new irect();
													  
		// Once the selection is made, it is displayed with marching ants.
		private Int32						m_counter;					// increment for anims
		private const float					ms_selectionAnimSpeed = 2;
		private SolbeTec.Graphics.TextureRef				m_selectionLineTex;
		private float						m_selectionanim;			// anim value
		private Boolean						m_bLineRenderSelectionOutline;
		private ipoint						m_selectionOffset = new ipoint ( 0, 0 );

		private Bitmap8						m_storedSelectionMask;
		private ipoint						m_storedSelectionOrigin = new ipoint();

		private List <Line>						m_selectionLinePoints;

		private static Boolean					m_bDebugMask;


														  
		// Floating selection.
		private const Single				texscale = 0.05f;
		private ipoint						m_startPos;					// Shift start position
		private ipoint						m_pan;						// Current image pan location
		private ipoint						m_panStart;					// Base image location
		private irect						m_panSelectionArea;			// Area on the image that the selection was taken from
		private Boolean						m_bPickedUp;				// Are we currently moving something?
		private Boolean						m_bSelectionChanged;		// Saw some activity other than a move
		private Bitmap32					m_layer;					// Backing bitmap until drop
		private Bitmap32					m_baseImage;				// separate base image if bounded
		private Bitmap32					m_targetImage;				// target image we've changed
		private Int32						m_pickupFrame;				// And the frame - find layer from image/frame
		private Int32						m_pickupLayer;
		private Boolean						m_bFullPan;					// No selection mask, so use full offset
		//-----------------------------------------------------------------------------
		// Construction / Destruction
		//-----------------------------------------------------------------------------
		public ImageSelection (ImageEditorModule _imageEditorModule, ImageView _imageView)
		{
			m_editor = _imageEditorModule;
			m_imageView = _imageView;

			// Track changes to the frame so we can update the selection mask.
			m_editor.ImageManager.OnFrameTextureCreated.DoEveryTime ( FrameTextureCreatedEvent );

			// Track changes to the configuration to allow switching modes.
		    ImageEditorModule.OnSettingsChanged.DoEveryTime ( OnSettingsChanged );
		    m_bLineRenderSelectionOutline = ImageEditorModule.PrefSettings.DrawThinSelection;

		    UpdateSelectionLineTexture();

		    m_editor.ToolBox.OnToolSelected.DoEveryTime ( OnToolSelected );

		    m_editor.Gallery.OnFrameSelected.DoEveryTime ( ( Int32 _iFrameIndex ) => HandleSelectedImageChange());
		    m_editor.LayerView.OnLayerSelected.DoEveryTime ( ( Int32 _layerIndex ) => HandleSelectedImageChange());

		    m_editor.OnUndoRedoEvent.DoEveryTime (
					( Boolean _bUndo ) => {
						// Undoing while something floats has to stop the float, or a later move
						// would paint over the restored image.
						if ( _bUndo && m_bPickedUp ) {
							UndoFloatingSelection();
						}
					}
			);
		}
 

		//-----------------------------------------------------------------------------
		// Create the selection.
		//-----------------------------------------------------------------------------
		private void CreateSelectionMask()
		{
			ImageData imageData = m_editor.ImageManager.GetImageData();
			
			Int32 texWidth = imageData.Width;
			Int32 texHeight = imageData.Height;
			m_selectionMask = new Bitmap8 ( texWidth, texHeight );
			m_selectionBounds = new irect();
			m_selectionOffset = new ipoint ( 0, 0 );

			// The outline bitmap and texture exist only in bitmap mode; thin-line mode draws from
			// line segments instead.
			if ( !ImageEditorModule.PrefSettings.DrawThinSelection ) {
				m_selectionEdgeBitmap = new Bitmap32 ( texWidth, texHeight );
				ImageRef _imageRef = new ImageRef ( texWidth, texHeight );
				m_selectionEdgeTex = TextureManager.CreateEmpty ( _imageRef, global::Core.CoreOS.Graphics.RendererTextureFlags.Linear | global::Core.CoreOS.Graphics.RendererTextureFlags.Linear );
			}
		}


		//-----------------------------------------------------------------------------
		// Destroy us.
		//-----------------------------------------------------------------------------
		public void			Destroy()
		{
			ImageEditorModule.OnSettingsChanged.Remove ( OnSettingsChanged );
    		DisposeSelection();
    		TextureRef.DisposeTexture ( ref m_selectionLineTex );
		}

		//-----------------------------------------------------------------------------
		// Is there an active selection?
		//-----------------------------------------------------------------------------
		internal Boolean IsSelectionActive()
		{
			return m_bSelectionActive;
		}
		public Boolean IsActive { get { return m_bSelectionActive; } }

		public Boolean IsPickedUp { get { return m_bSelectionActive && m_bPickedUp; } }
		public TextureRef SelectionLineTex { get { return m_selectionLineTex; } }

		//-----------------------------------------------------------------------------
		// Is a given absolute pixel location in the selection?
		//-----------------------------------------------------------------------------
		internal Boolean PointInSelection ( Int32 _px, Int32 _py )
		{
			Boolean bPixelSelected = false;
			if ( m_bSelectionActive && m_selectionMask != null ) {
				_px -= m_selectionOffset.x;
				_py -= m_selectionOffset.y;
				if ( _px >= 0 && _px < m_selectionMask.Width ) {
					// The point is shifted back by the drag offset first, so a mask that is being
					// dragged is tested at its displayed position.
					if ( _py >= 0 && _py < m_selectionMask.Height ) {
						// Check mask to see if the pixel is selected.
						bPixelSelected = m_selectionMask.Data[ _py * m_selectionMask.Width + _px] != 0;
					}
				}
			}

			return bPixelSelected;
		}

		//-----------------------------------------------------------------------------
		// Called when the user changes a setting and we'll switch the selection render mode.
		//-----------------------------------------------------------------------------
		private void OnSettingsChanged()
		{
			ImageEditorSettings _prefSettings = ImageEditorModule.PrefSettings;
			if ( _prefSettings.DrawThinSelection != m_bLineRenderSelectionOutline ) {
				m_bLineRenderSelectionOutline = _prefSettings.DrawThinSelection;
				ChangeSelectionRenderType ( _prefSettings.DrawThinSelection );
				UpdateSelectionMask ( false );
			}
			UpdateSelectionLineTexture();
		}

		//-----------------------------------------------------------------------------
		// Some frame has changed that might effect our selection. 
		//-----------------------------------------------------------------------------
		private void FrameTextureCreatedEvent ( ImageData _imageData, Int32 _frameIndex )
		{
			// We need something to compare to!
			if ( m_selectionMask != null ) {
				// if the image size has changed, recreate the selection. Otherwise
				// assume it's changed well enough with undo/redo etc.
				if ( m_selectionMask.Width != _imageData.Width || m_selectionMask.Height != _imageData.Height ) {
					DisposeSelection();
					CreateSelectionMask();
				}
			}
		}


		//-----------------------------------------------------------------------------
		// Destroy our selection.
		//-----------------------------------------------------------------------------
		private void DisposeSelection()
		{
			CancelSelection();		// inform the image view as well
			m_selectionMask = null;
			if ( m_selectionEdgeTex != null ) {
				m_selectionEdgeTex.Dispose();
				m_selectionEdgeTex = null;
			}
		}
		
		//-----------------------------------------------------------------------------
		// Retrieve the current selection mask if there is one present.
		//-----------------------------------------------------------------------------
		public Bitmap8 GetSelectionMask()
		{
			return m_bSelectionActive ? m_selectionMask : null;
		}

		public irect GetSelectionMaskRegion()
		{
			return m_bSelectionActive ? m_selectionBounds.Clone() : null;
		}

		//-----------------------------------------------------------------------------
		// Select everything in the image. Used by tools to force selection to
		// all possible pixel targets, and for the main menu.
		//-----------------------------------------------------------------------------
		internal Bitmap8 SelectAll()
		{
			PushSelectionUndo ( "Select All" );

			// Create the mask if we need to and fill it.
			if ( m_selectionMask == null ) {
				CreateSelectionMask();
			}
			// The mask is created before filling, because SelectAll can run before any selection
			// has been made.
			m_selectionMask.ClearRegion ( 0xFF, null );
			
			m_selectionBounds = new irect ( 0, 0, m_selectionMask.Width, m_selectionMask.Height, true );

			RefreshSelection ( false );

			return m_selectionMask;
		}

		//-----------------------------------------------------------------------------
		// Tell the viewport that the selection has changed so anyone interested can
		// be updated.
		//-----------------------------------------------------------------------------
		private void ThrowSelectionChangedEvent()
		{
			if ( OnSelectionChanged.HasListeners ) {
				OnSelectionChanged.Throw ( m_bSelectionActive );
			}
			m_bSelectionChanged = true;
		}

		// Update all the internal selection state ready to edit the selection.
		// This only needs to happen when grabbing a new selection mask.

		// Things to remember (in HSI, not actual selection since we can change that):
		// The selection location
		// The selection itself.
		private void StoreCurrentSelection()																						
		{
			if ( m_bSelectionActive ) {
				m_storedSelectionOrigin = new ipoint ( m_selectionBounds.x, m_selectionBounds.y );
				m_storedSelectionMask = m_selectionMask.CopyRegion ( m_selectionBounds );
			} else {
				// With no active selection both stored values are null, which the undo op treats
				// as no selection.
				m_storedSelectionMask = null;
				m_storedSelectionOrigin = null;
			}
		}

		//-----------------------------------------------------------------------------
		// Push the selection undo operation onto the stack.
		//-----------------------------------------------------------------------------
		private void EndEditSelection ( String _opname = null )																
		{
			SelectionEditOp _undoOp = new SelectionEditOp ( m_storedSelectionOrigin, m_storedSelectionMask, _opname );
			m_editor.PushUndoOperation ( _undoOp );
		}

		//-----------------------------------------------------------------------------
		// Store the old selection and capture the change in the undo stack.
		// Used when the old selection is needed as an op source.
		//-----------------------------------------------------------------------------
		private void PushSelectionUndo ( String _opName )																		
		{
			StoreCurrentSelection();
			EndEditSelection ( _opName );
		}


		//-----------------------------------------------------------------------------
		// Create an undo operation from the current selection.
		//-----------------------------------------------------------------------------
		private SelectionEditOp MakeSelectionUndoOp()
		{
			StoreCurrentSelection();
			return new SelectionEditOp ( m_storedSelectionOrigin, m_storedSelectionMask );
		}

		//-----------------------------------------------------------------------------
		// Request and initialise a selection mask. Everything that is masked off AFTER
		// this is recorded, and the selection will be updated when the mask updates.
		//-----------------------------------------------------------------------------
		internal Bitmap8 RequestSelectionMask ( Boolean _bClear ) 																		
		{
			// A floating selection is dropped before the mask is handed to a tool, so the tool
			// edits the mask at its baked position.
			if ( m_bPickedUp ) {
				DropSelection();
			}

			StoreCurrentSelection();
			if ( m_selectionMask == null ) {
				CreateSelectionMask();
			} else if ( _bClear ) {
				m_selectionMask.Clear();
				m_selectionBounds = new irect ( 0, 0, 0, 0, false );
			}
			return m_selectionMask;
		}


		//-----------------------------------------------------------------------------
		// After a modification of the mask, call this to check the global contents
		// and update the selection mark.
		//-----------------------------------------------------------------------------
		internal void UpdateSelectionMask ( Boolean _bRecordHistory = true ) 																
		{
			RefreshSelection ( true );
			if ( _bRecordHistory ) {
				EndEditSelection();
			}
		}
				
		//-----------------------------------------------------------------------------
		// If the selection is active, recalculate the size of the mask for editing,
		// and draw the outlines.
		//-----------------------------------------------------------------------------
		private void RefreshSelection(Boolean _bCalculateBounds = true)
		{
			if ( m_selectionMask == null ) return;

			// Clear any drag offset for the selection.
			m_selectionOffset = new ipoint ( 0, 0 );

			// Check if the bounds were value, clear the selection if they aren't.
			//	 by calculating the bounds and checking for zero area.
			// If we're refreshing the selection because the user has changed
			// the selection in some way, we'll recalculate the bounds. Otherwise
			// we already know the bounds (so no point recalcing). This is the
			// case when SelectAll is called.
			if ( _bCalculateBounds ) {
				// SelectAll passes false because it already set the bounds to the full image,
				// saving a mask scan.
				m_selectionBounds = m_selectionMask.CalcMaskRegion();
			}
			// An empty mask cancels the selection instead of leaving an active selection with no
			// area.
			if ( m_selectionBounds.w <= 0 || m_selectionBounds.h <= 0 ) {
				CancelSelection();
				return;
			}

			// Build the selection marching ants image if we're in this mode - otherwise
			// we use the line renderer.
			if ( !ImageEditorModule.PrefSettings.DrawThinSelection ) {
				CalcMaskOutlineBitmap();
				m_selectionEdgeTex.GetActualTexture().UpdateTextureData ( m_selectionEdgeBitmap.Data );
			}
			m_imageView.SetSelectionTexture ( m_selectionEdgeTex );
			m_bSelectionActive = true;
			// The outline list is rebuilt on the next draw, not here.
			m_selectionLinePoints = null;		// discard outline, needs rebuilding lazily.
			ThrowSelectionChangedEvent();
		}

		//-----------------------------------------------------------------------------
		// Switch between an edge buffer image and full blitting of each frame.
		//-----------------------------------------------------------------------------
		private void ChangeSelectionRenderType ( Boolean _bLineRender )
		{
			if ( _bLineRender ) {
				m_selectionEdgeBitmap = null;
				if ( m_selectionEdgeTex != null ) {
					m_selectionEdgeTex.Dispose();
					m_selectionEdgeTex = null;
				}
			} else {
				// Destroy the line texture and do an image bitmap.
				ImageData imageData = m_editor.ImageManager.GetImageData();
			
				Int32 texWidth = imageData.Width;
				Int32 texHeight = imageData.Height;
				m_selectionEdgeBitmap = new Bitmap32 ( texWidth, texHeight );
				ImageRef _imageRef = new ImageRef ( texWidth, texHeight );
				m_selectionEdgeTex = TextureManager.CreateEmpty ( _imageRef, global::Core.CoreOS.Graphics.RendererTextureFlags.Linear | global::Core.CoreOS.Graphics.RendererTextureFlags.Linear );
			}
		}


		//-----------------------------------------------------------------------------
		// Set up the texture used to present the selection lines.
		// The texture holds a classic two-bar selection to give us a chance to show
		// contrast on most background colours.
		//-----------------------------------------------------------------------------
		private void UpdateSelectionLineTexture()
		{
			if ( m_selectionLineTex == null ) {
				ImageRef _imageRef = new ImageRef ( 16, 2 );
				m_selectionLineTex = TextureManager.CreateEmpty ( _imageRef, global::Core.CoreOS.Graphics.RendererTextureFlags.Linear | global::Core.CoreOS.Graphics.RendererTextureFlags.Linear );
			}
			UInt32 _CA = ImageUtils.ColourToInt ( ImageEditorModule.PrefSettings.SelectionColourA );
			UInt32 _CB = ImageUtils.ColourToInt ( ImageEditorModule.PrefSettings.SelectionColourB );

			Int32 _iWidth = m_selectionLineTex.width;
			Int32 _iHeight = m_selectionLineTex.height;
			UInt32[] _imgData = new UInt32 [ _iWidth * _iHeight ];
			for ( Int32 y = 0; y < _iHeight; y++ ) {
				for ( Int32 x = 0; x < _iWidth; x++ ) {
					// The left half of the texture row uses colour A and the right half colour B;
					// with a width of 16 that is 8 texels each.
					UInt32 _col = x < _iWidth / 2 ? _CA : _CB;
					_imgData[ y * _iWidth + x ] = _col;
				}
			}

			m_selectionLineTex.GetActualTexture().UpdateTextureData ( _imgData );
		}



		//-----------------------------------------------------------------------------
		// Apply a selection edit operation.
		//-----------------------------------------------------------------------------
		internal SelectionEditOp ApplySelectionEditOp ( SelectionEditOp _op )
		{
			Bitmap8 _revert_mask = null;
			ipoint _revert_pos = null;

			// The undo op MIGHT have a null bitmap so we don't need it 
			// keep the existing selection.
			if ( m_selectionMask != null ) {
				// A null bounds means the whole mask is saved at the origin; otherwise only the
				// bounded area and its position are saved.
				if ( m_selectionBounds == null ) {
					_revert_mask = m_selectionMask.Clone();
					_revert_pos = new ipoint();
				} else {
					_revert_mask = m_selectionMask.CopyRegion ( m_selectionBounds );
					_revert_pos = new ipoint ( m_selectionBounds.x, m_selectionBounds.y );
				}
			}

			// Apply the edit op.
			if ( m_selectionMask != null ) {
				// A null bitmap in the op means no selection, so the mask is only cleared.
				if ( _op.m_bitmap == null ) {
					m_selectionMask.Clear();
				} else {
					m_selectionMask.Clear();
					m_selectionMask.PasteBitmap ( _op.m_pos, _op.m_bitmap );
				}
			}
			RefreshSelection();

			// Build the op to undo this change.
			return new SelectionEditOp ( _revert_pos, _revert_mask, _op.Description );
		}

		//-----------------------------------------------------------------------------
		// Cancel the selection.
		//-----------------------------------------------------------------------------
		internal void CancelSelection ( Boolean _bAddUndoOp = false ) 											
		{
			// Check we're not trying to cancel (again) if it was cancelled when it was switched off.
			if ( m_bSelectionActive ) {
				// Apply a selection with no mask, e.g. don't move the mask when we add
				// it to the undo stack.
				if ( _bAddUndoOp ) {
					// Any drag offset is baked in before the undo snapshot, so the undo restores
					// the mask where it was shown.
					if ( m_selectionOffset.x != 0 || m_selectionOffset.y != 0 ) {
						SetSelectionOffset ( m_selectionOffset.x, m_selectionOffset.y, true );
					}
					PushSelectionUndo ( "Cancel Selection" );
				}

				m_bSelectionActive = false;
				
				m_selectionMask.Clear();
				m_imageView.SetSelectionTexture ( null );
				m_selectionLinePoints = null;		// Make sure we don't hold onto old resources
				ThrowSelectionChangedEvent();
			}
		}
		

		//-----------------------------------------------------------------------------
		// Perform a cut operation (copy + remove from image). This cuts the selection. The
		// optional flag will also set the brush to the current selection for the 
		// quickdraw function.
		//-----------------------------------------------------------------------------
		internal Boolean CutSelection ( Boolean _bMakeBrush, Boolean _copyToClipboard )
		{
			if ( IsSelectionActive() == false ) return false;
			if ( m_editor.TargetImage == null ) return false;
			if ( m_editor.LayerView.IsSelectedLayerLockedOrHidden() ) return false;
			// A floating selection is dropped first so the cut and the brush read the pixels at
			// their final place.
			DropSelection();

			// If _bMakeBrush is set, the selection will be added as the active brush on the tool bar.
			if ( _bMakeBrush | _copyToClipboard ) {
				Bitmap32 _bitmap = MakeBrushFromSelection ( _bMakeBrush );
				if ( _copyToClipboard && _bitmap != null ) {
					SystemClipboard.SetImage (
						 new global::Core.CoreOS.System.SystemClipboardBitmapInfo {
							 BgraData = _bitmap.Data,
							 Width = _bitmap.Width,
							 Height = _bitmap.Height
						 }
					);
				}
			}

			// Cut the selection from the bitmap in a new edit group.
			m_editor.BeginBitmapEdit();
			foreach ( Bitmap32 _image in m_editor.TargetImages ) {
				// Every target image is cleared under the mask, not just the current one.
				_image.ClearToColour ( new Colour ( 0, 0, 0, 0 ), m_selectionBounds, m_selectionMask );
			}
			m_editor.ImageModified ( m_selectionBounds );
			EditOperationGroup _groupEdit = new EditOperationGroup ( "Cut Selection" );

			// Add the selection to the group as well.
			_groupEdit.AddOperation ( MakeSelectionUndoOp() );

			// Add the bitmap operation.
			// This does NOT store the whole bitmap as undo, just the items under the mask.
			m_editor.DoCommitBitmapEdit ( m_selectionBounds, _groupEdit );

			// Make sure the selection is removed.
			CancelSelection();

			return true;
		}

		//-----------------------------------------------------------------------------
		// Copy an entire image to the paste buffer.
		//-----------------------------------------------------------------------------
		internal Bitmap32 CopyImage()
		{
			return MakeBrushFromImage ( true );
		}

		//-----------------------------------------------------------------------------
		// Copy a selection to the paste buffer.
		//-----------------------------------------------------------------------------
		internal Bitmap32 CopySelection ( Boolean _makeBrush = true )
		{
			return m_bSelectionActive ? MakeBrushFromSelection ( _makeBrush ) : null;
		}

		//-----------------------------------------------------------------------------
		// Perform a flip of the selection.
		//-----------------------------------------------------------------------------
		internal void InvertSelection()
		{
			if ( m_bSelectionActive && m_selectionMask != null ) {
				PushSelectionUndo ( "Invert Selection" );
				m_selectionMask.Invert();
				UpdateSelectionMask ( false );					// update outline lines
			}
		}

		//-----------------------------------------------------------------------------
		// Make a new brush from the current selection.
		//-----------------------------------------------------------------------------
		private Bitmap32 MakeBrushFromSelection ( Boolean _addBrush = true )
		{
			// We can't cancel use of the brush with an effect.
			m_editor.EffectMan.CancelEffect ();

			// We need a target
			Bitmap32 _image = m_editor.TargetImage;
			if ( _image == null ) return null;

			// Pick up anything active and clear the selection to the bounds if there's
			// no selection active for debugging purposes.
			DropSelection();
	
			// With no mask yet, an empty one is created so the bitmap copy has a mask to read.
			if ( m_selectionMask == null ) {
				RequestSelectionMask ( true );
			}
			
			if ( m_selectionBounds == null ) {
				m_selectionBounds = new irect ( 0, 0, _image.Width, _image.Height, true );
			}
	
			// Clone the bitmap from the image.
			Bitmap32 _cloneBitmap = new Bitmap32 ( _image, m_selectionMask, m_selectionBounds );

			if ( _addBrush ) {
				AddBrushFromBitmap ( _cloneBitmap );
			}
			return _cloneBitmap;
		}
		
		//-----------------------------------------------------------------------------
		// Set the current brush and the toolbox defaults from the specified bitmap.
		//-----------------------------------------------------------------------------
		private void AddBrushFromBitmap ( Bitmap32 _brushBitmap )
		{
			BitmapBrush _newBrush = new BitmapBrush ( _brushBitmap );
			ImageRef _brushImage = m_editor.SetBrush ( _newBrush, false );
			m_editor.ToolBox.SetCustomBrush ( _brushImage, _newBrush );
		}


		//-----------------------------------------------------------------------------
		// Copy the entire selected image to the brush for drawing.
		//-----------------------------------------------------------------------------
		private Bitmap32 MakeBrushFromImage ( Boolean _addBrush = true )
		{
			Bitmap32 _cloneBitmap = null;
			Bitmap32 _image = m_editor.TargetImage;
			if ( _image != null ) {
				// We can't cancel use of the brush with an effect.
				m_editor.EffectMan.CancelEffect();
	
				// Clone the bitmap from the image.
				_cloneBitmap = _image.Clone();

				if ( _addBrush ) {
					AddBrushFromBitmap ( _cloneBitmap );
				}
			}
			return _cloneBitmap;
		}

		//-----------------------------------------------------------------------------
		// Crop internal canvas to selection.
		// NOTE this can result in the image being a changed size from the input size.
		//-----------------------------------------------------------------------------
		internal void CropToSelection ( GMSprite _spriteRes )
		{
			if ( IsSelectionActive() == false ) return;
			irect _area = m_selectionMask.CalcMaskRegion();
			if ( _area.w == 0 || _area.h == 0 ) return;
			ImageData _imageData = m_editor.ImageManager.GetImageData();
			// Nothing happens when the selection covers the whole image, since the crop would not
			// change the size.
			if ( _area.w == _imageData.Width && _area.h == _imageData.Height ) return;

			// Crop the sprite to the selection area and we're done.
			SpriteResizeHelper.CropCanvas ( _area, _spriteRes, null, null );
		}

		//-----------------------------------------------------------------------------
		// Given the current selection mask, calculate the bounds and render
		// a selection outline to a texture ready to be used as a shape mask or
		// 'marching ants' when rendered.
		//-----------------------------------------------------------------------------
		private void CalcMaskOutlineBitmap()
		{
			if ( m_bDebugMask ) {
				MakeTestMaskBitmap();
				return;
			}

			Bitmap8 _selectionMask = m_selectionMask;
			Bitmap32 _selectionEdgeBitmap = m_selectionEdgeBitmap;
			_selectionEdgeBitmap.Clear();

			irect _selectionBounds = m_selectionBounds;
			Int32 _maskWidth = _selectionMask.Width;
			Int32 _maskHeight = _selectionMask.Height;

			UInt32 _selCol0 = ImageUtils.ColourToInt ( ImageEditorModule.PrefSettings.SelectionColourA );
			UInt32 _selCol1 = ImageUtils.ColourToInt ( ImageEditorModule.PrefSettings.SelectionColourB );
			for ( Int32 y = _selectionBounds.y; y < _selectionBounds.bottom; y++ ) {
				for ( Int32 x = _selectionBounds.x; x < _selectionBounds.right; x++ ) {
					if ( _selectionMask.Data[ x + y * _maskWidth ] != 0 ) {
						// Edge detection.
						if ( x <= 0 || x >= _maskWidth - 1 || y <= 0 || y >= _maskHeight - 1 ||
							  _selectionMask.Data[ ( y - 1 ) * _maskWidth + x ] == 0 || _selectionMask.Data[ ( y + 1 ) * _maskWidth + x ] == 0 || _selectionMask.Data[ y * _maskWidth + x - 1 ] == 0 || _selectionMask.Data[ y * _maskWidth + x + 1 ] == 0 ) {
							// Edge pixels alternate colours in runs of four along diagonals, and
							// the run shifts as m_counter advances to animate the outline.
							// Example: m_counter 0, x 2, y 3 gives -5 & 7 = 3, so colour A; at x
							// 3, y 3 it gives 2... (-6 & 7 = 2) still colour A, and -8 & 7 = 0 at
							// x 4, y 4.
							Boolean _bUseAlt = ( ( m_counter - x - y ) & 7 ) > 3;
							_selectionEdgeBitmap.Data[ y * _maskWidth + x ] = _bUseAlt ? _selCol1 : _selCol0;
						}
					}
				}
			}
		}

		//-----------------------------------------------------------------------------
		// DEBUGGING - Build a test mask.
		//-----------------------------------------------------------------------------
		private void MakeTestMaskBitmap()
		{
			Bitmap8 _selectionMask = m_selectionMask;
			Bitmap32 _selectionEdgeBitmap = m_selectionEdgeBitmap;
			_selectionEdgeBitmap.Clear();
			irect _selectionBounds = new irect( 0, 0, _selectionMask.Width, _selectionMask.Height, false );
			Int32 _maskWidth = _selectionMask.Width;

			for ( Int32 y = _selectionBounds.y; y < _selectionBounds.bottom; y++ ) {
				for ( Int32 x = _selectionBounds.x; x < _selectionBounds.right; x++ ) {
					if ( _selectionMask.Data[ x + y * _maskWidth ] != 0 ) {
						_selectionEdgeBitmap.Data[ y * _maskWidth + x] = 0xFFFF80FF;
					}
				}
			}
		}


		//-----------------------------------------------------------------------------
		// Figure out the shift counter.
		//-----------------------------------------------------------------------------
		internal	void	Tick ( TimeSpan _elapsed, ImageView _imageView )
		{
			if ( m_bSelectionActive ) {
				// Calculate the anim for marching ants. 
				if ( ImageEditorModule.PrefSettings.DrawThinSelection ) {
					// In thin-line mode only the fractional part is kept, because it is used as a
					// texture U offset and the line texture repeats each unit. Example: 0.9 plus
					// 0.25 gives 1.15, kept as 0.15.
					m_selectionanim += (Single) _elapsed.TotalSeconds * ms_selectionAnimSpeed;
					m_selectionanim -= (Int32)m_selectionanim;
				} else {
					// In bitmap mode the animation value is not wrapped; the outline bitmap is
					// rebuilt only when its whole-number part changes, so at speed 2 it is rebuilt
					// about twice a second.
					Int32 counter = m_counter;
					m_selectionanim += (Single) _elapsed.TotalSeconds * ms_selectionAnimSpeed;
					m_counter = (Int32)m_selectionanim;
					if ( m_counter != counter ) {
						CalcMaskOutlineBitmap();
						m_selectionEdgeTex.GetActualTexture().UpdateTextureData ( m_selectionEdgeBitmap.Data );
						_imageView.SetSelectionTexture ( m_selectionEdgeTex );
					}
				}
			}
		}


		//-----------------------------------------------------------------------------
		// Draw the actual selection lines.
		//-----------------------------------------------------------------------------
		internal void DrawSelectionLines ( Single _scale )
		{
			// build the selection outline if required
			if ( m_selectionLinePoints == null ) {
				BuildSelectionOutline();
			}

			// Pan position.
			Int32 _xoffset = m_selectionOffset.x;
			Int32 _yoffset = m_selectionOffset.y;

			// NOTE NOTE NOTE treat scale as 2x since we're generating unit lines.
			Single texscale2 = texscale * _scale;

			// We use a pair of lines for each selected pixel - one horizontal one vertical.
			Int32 _lineCount = m_selectionLinePoints.Count * 2;
			PrimitiveBuilder <VertexFormatXYCUV> _pb = new PrimitiveBuilder <VertexFormatXYCUV> ( ePrimType.LineList, _lineCount, "ImageEditorSelection" )
				.SetTexture1 ( m_selectionLineTex )
				;

			// Build a line buffer to (hopefully) draw most efficiently.
			Colour _white = SolbeTec.Core.Utils.Colour.White;
			foreach ( Line _line in m_selectionLinePoints ) {
				Single _x0 = _line.x0 + _xoffset;
				Single _y0 = _line.y0 + _yoffset;
				if ( _line.bHorizontal ) {
					// U advances with the pixel position so neighbouring segments continue the
					// texture pattern, and the animation value scrolls it. Example: scale 2 gives
					// a step of 0.1 per pixel, so x0 of 10 starts at anim + 1.0.
					Single _u0 = m_selectionanim + _line.x0 * texscale2;
					Single _u1 = _u0 + texscale2;
					_pb.AddXYCUV( _x0, _y0, _white, _u0, 0 );
					_pb.AddXYCUV( _x0 + 1, _y0, _white, _u1, 0 );
				} else {
					Single _u0 = m_selectionanim + _line.y0 * texscale2;
					Single _u1 = _u0 + texscale2;
					_pb.AddXYCUV( _x0, _y0, _white, _u0, 0 );
					_pb.AddXYCUV( _x0, _y0 + 1, _white, _u1, 0 );
				}
			}

			// Flush it
			_pb.End();
		}

		//-----------------------------------------------------------------------------
		// build the line points for selection representation. Should really only try
		// and do this when the selection actually changes.
		//-----------------------------------------------------------------------------
		internal unsafe void BuildSelectionOutline()
		{
			// alias _selection data for efficiency.
			Bitmap8 _mask = m_selectionMask;
			irect _sel = m_selectionBounds;
			Int32 _maskWidth = _mask.Width;
			Int32 _maskHeight = _mask.Height;

			Int32 startPos = _sel.x + _sel.y * _maskWidth;
			Int32 xskip = _maskWidth - _sel.w;
			Int32 right = _sel.right;
			Int32 bottom = _sel.bottom;

			// Build outline
			Int32 _estimateSize = Math.Max ( 256, ( _sel.w + _sel.h ) * 2 );
			m_selectionLinePoints = new List <Line> ( _estimateSize );
			fixed ( Byte * _maskP = _mask.Data ) {
				Byte * _p = _maskP + startPos;
				for ( Int32 y = _sel.y; y < bottom; y++ ) {
					for ( Int32 x = _sel.x; x < right; x++ ) {
						if ( *_p != 0 ) {
							// Check the left, right, top and bottom edges
							// and add a horizontal or vertical edge.
							Boolean borderleft = x <= _sel.x || *( _p - 1 ) == 0;
							Boolean borderright = x >= right - 1 || ( _p[1] == 0 );
							Boolean bordertop = y <= _sel.y || ( *( _p - _maskWidth ) == 0 );
							Boolean borderbottom = y >= bottom - 1 || _p[_maskWidth] == 0;
							if ( borderleft || borderright || bordertop || borderbottom ) {		// add lines!
								// pixel grid - clear crossings, diag crossings
								// checked - checked crossings, diag checked crossings.
								if ( bordertop ) {		// #... #SSS
									// A top border adds a unit horizontal segment along the
									// pixel's top edge at (x, y); a bottom border adds one at y +
									// 1, so the lines sit on pixel edges, not centres.
									m_selectionLinePoints.Add ( new Line ( x, y, true ) );
								}
								if ( borderbottom ) {	// S...S ####
									m_selectionLinePoints.Add ( new Line ( x, y + 1, true ) );
								}
								if ( borderleft ) {		// ##.S ##.S
									// Vertical segments use the left edge at x and the right edge
									// at x + 1, matching the horizontal segments so the outline
									// closes around each selected pixel.
									m_selectionLinePoints.Add ( new Line ( x, y, false ) );
								}
								if ( borderright ) {	// #.## S.##
									m_selectionLinePoints.Add ( new Line ( x + 1, y, false ) );
								}
							}
						}
						_p++;
					}
					_p += xskip;
				}
			}
		}

		
		//-----------------------------------------------------------------------------
		// Set the drag offset of the selection. Optinally recalc the selection 
		// mask to keep everything sweet.
		//-----------------------------------------------------------------------------
		internal void SetSelectionOffset ( Int32 _xoffset, Int32 _yoffset, Boolean _bRecreate = false, EditOperationGroup _undoGroup = null )
		{
			if ( !IsSelectionActive() ) return;
			if ( _bRecreate ) {
				if ( _undoGroup != null ) {
					_undoGroup.AddOperation ( MakeSelectionUndoOp() );
				}

				// Get the current selection and move the mask
				irect _area = new irect ( m_selectionBounds );
				_area.x += _xoffset;
				_area.y += _yoffset;

				// The moved area is clamped to the image, and the clamp amount is applied to the
				// source region too, so only the part that stays inside the image is copied.
				// Example: bounds at x 5, w 10, moved by -8 clamps to x 0, w 7, and copies from x
				// 8.
				irect _areaNew = ImageUtils.ClampRegion ( _area, m_selectionMask.Width, m_selectionMask.Height );
				Int32 _offsetX = _areaNew.x - _area.x;
				Int32 _offsetY = _areaNew.y - _area.y;

				// Take a copy of the region to paste back to the new area.
				irect _region = new irect ( m_selectionBounds.x + _offsetX, m_selectionBounds.y + _offsetY, _areaNew.w, _areaNew.h, true );
				Bitmap8 _copy = m_selectionMask.CopyRegion ( _region );
				// The mask is cleared before pasting, so the old position is removed even where
				// the copied region is empty.
				m_selectionMask.Clear();
				if ( _copy != null ) {
					m_selectionMask.PasteBitmap ( new ipoint ( _areaNew.x, _areaNew.y ), _copy );
				}

				// Update, and clear the offset.
				m_selectionOffset = new ipoint ( 0, 0 );
				RefreshSelection();
			} else {
				// we can't move outside for the moment, has to be always relative to
				// the selection itself.
				m_selectionOffset = new ipoint ( _xoffset, _yoffset );
			}

			m_imageView.SetSelectionOffset ( m_selectionOffset );
		}

		//-----------------------------------------------------------------------------
		// Called on left mouse down to start dragging a selection area or to pick up
		// the whole image. The current position is the initial drag position.
		//-----------------------------------------------------------------------------
		public	void	PickupSelection ( Int32 _posx, Int32 _posy )
		{
			if ( m_editor.TargetLayerHidden || m_editor.TargetLayerLocked ) return;	// don't move anything on hidden/locked layers!
			if ( m_bSelectionChanged && m_bPickedUp ) {
				DropSelection();		// Can happen if we switch tools.
			}
			if ( !m_bPickedUp ) {
				// The flag is set first so that re-entrant calls see the pickup as already
				// started.
				m_bPickedUp = true;
				m_bFullPan = m_editor.SelectionMask == null;

				// Copy the bitmap for undo purposes.
				Bitmap32 _oldBitmapCopy = m_editor.TargetImage.Clone();

				// If there's no selection just move the whole image.
				irect _selectionArea = m_editor.TargetImage.Rotate ( 0, m_editor.SelectionMask, out m_layer );
				m_editor.TargetImage.ClearToColour ( new Colour ( 0, 0, 0, 0 ), _selectionArea, m_editor.SelectionMask );


				// To track changes in the base image, we need to store a blank
				// masked off copy of the image.
				if ( m_bFullPan ) {
					m_baseImage = null;
				} else {
					m_baseImage = m_editor.TargetImage.Clone();
				}

				// Create a new point to work on from.
				m_pan = new ipoint ( _selectionArea.x, _selectionArea.y );
				m_panStart = new ipoint ( m_pan.x, m_pan.y );

				m_panSelectionArea = _selectionArea;

				m_targetImage = m_editor.TargetImage;
				m_bSelectionChanged = false;
				m_pickupLayer = m_editor.LayerView.SelectedLayerIndex;
				m_pickupFrame = m_editor.Gallery.SelectedFrame;
				m_editor.ImageManager.SetDirty ( m_pickupFrame, m_pickupLayer, _selectionArea );		// make sure changed area is flagged

				// Undo for cut is the drag and the selection.
				EditOperationGroup _groupEdit = new EditOperationGroup ( "Pan Image" );
				// The bitmap undo and the selection undo share one group so a single undo restores
				// both.
				EditOperation _cutAndDragOp = new BitmapEditOp ( m_pickupFrame, m_editor.LayerView.SelectedLayer, new ipoint ( 0, 0 ), _oldBitmapCopy );
				_groupEdit.AddOperation ( _cutAndDragOp );
				if ( m_editor.SelectionMask != null ) {
					EditOperation _undoSelection = MakeSelectionUndoOp();
					_groupEdit.AddOperation ( _undoSelection );
				}
				m_editor.PushUndoOperation ( _groupEdit );
			}

			// Start the selection at the initial drag position.
			m_startPos = new ipoint ( _posx, _posy );
		}

		//-----------------------------------------------------------------------------
		// Moves an already picked-up selection if any, or selects the entire
		// image, picks it up, and moves it if there isn't. The selection mask ISN'T changed.
		//-----------------------------------------------------------------------------
		public	void	MoveSelection ( Int32 _px, Int32 _py )
		{
			// Can't drag stuff on a hidden or locked layer!
			if ( m_editor.TargetLayerHidden || m_editor.TargetLayerLocked ) return;

			// If there is a selection being dragged, clear the old position and set the new position.
			if ( m_bPickedUp ) {
				if ( m_editor.TargetImage != m_targetImage ) {
					// We're picking up something else (new position etc.) so we can't 
					// just shift the image around. Drop the selection as an atomic
					// operation and we're done.
					DropSelection();
					return;
				}
				
				// Set the pan position.
				m_pan = new ipoint (
						m_pan.x + ( _px - m_startPos.x ),
						m_pan.y + ( _py - m_startPos.y )
				);
				m_startPos = new ipoint ( _px, _py );

				if ( m_baseImage == null ) {
					// No masked with target have to redraw everything.
					// This case is when the selection mask overlaps an image bound.
					m_editor.TargetImage.Clear();
					m_targetImage.PasteBitmap ( m_pan, m_layer );
					m_editor.ImageManager.SetDirty ( m_pickupFrame, m_pickupLayer, null );		// mark unknown bound change for intermediate frame preview
				} else {		
					irect _oldSelection = m_panSelectionArea;
					// The old area is restored from the base copy before the layer is blended at
					// the new spot, so earlier positions leave no trail.
					m_targetImage.PasteBitmapRegion ( m_baseImage, m_panSelectionArea, new ipoint ( m_panSelectionArea.x, m_panSelectionArea.y ) );
					m_targetImage.BlendBitmap ( m_pan, m_layer );
					
					// Calculate the new selection area.
					m_panSelectionArea = new irect ( m_pan.x, m_pan.y, m_layer.Width, m_layer.Height, true );
					m_panSelectionArea = ImageUtils.ClampRegion ( m_panSelectionArea, m_targetImage.Width, m_targetImage.Height );
					// The dirty area covers both the old and new positions so both get redrawn.
					irect _dirtyRect = ImageUtils.MergeRects ( _oldSelection, m_panSelectionArea );
					m_editor.ImageManager.SetDirty ( m_pickupFrame, m_pickupLayer, _dirtyRect );		// mark unknown bound change for intermediate frame preview
				}

				// Adjust the drag offset to account for the image has been copied.
				SetSelectionOffset ( m_pan.x - m_panStart.x, m_pan.y - m_panStart.y );
			}
		}

		//-----------------------------------------------------------------------------
		// Move the selection a pixel without changing the mouse start point. This is
		// used for nudging the image around for pixel perfect adjustment.
		// This will pickup the image if it isn't already picked up.
		//-----------------------------------------------------------------------------
		public	void	ShiftSelection ( Int32 _xoffset, Int32 _yoffset )
		{
			// Can't move stuff around on a layer that's hidden/locked.
			if ( !m_bSelectionActive || m_editor.TargetImage == null ) return;
			if ( m_editor.TargetLayerHidden || m_editor.TargetLayerLocked ) return;
	
			// If there's no pickup already being performed, pickup it.
			if ( !m_bPickedUp ) {
				PickupSelection ( 0, 0 ); 
			}
	
			// Shift the drag by 1 at our current location.
			ipoint _startPos = new ipoint ( m_startPos );
			MoveSelection ( m_startPos.x + _xoffset, m_startPos.y + _yoffset );
			m_startPos = _startPos;
		}
	
	
		//-----------------------------------------------------------------------------
		// Transform image/selection and clear image source. The selection isn't altered
		// except for its offset, which is baked into the mask.
		//-----------------------------------------------------------------------------
		public	void	DropSelection()
		{
			if ( m_bPickedUp ) {
				m_bPickedUp = false;
				ipoint _pan = new ipoint ( m_pan );

				// Move the selection to match the current pan, bake any pan into the
				// mask for cropping etc.
				SetSelectionOffset ( _pan.x - m_panStart.x, _pan.y - m_panStart.y, true );
	
				// Now blend it down
				m_targetImage.Clear();
				if ( m_baseImage != null ) {
					m_targetImage.BlendBitmap ( new ipoint ( 0, 0 ), m_baseImage );
				}
				m_targetImage.BlendBitmap ( _pan, m_layer );
	
				m_targetImage = null;
				m_baseImage = null;
				m_layer = null;
			}
		}

		//-----------------------------------------------------------------------------
		// Undo a picked up selection
		//-----------------------------------------------------------------------------
		private	void	UndoFloatingSelection()
		{
			if ( m_bPickedUp ) {
				m_bPickedUp = false;
				// Copied from CancelSelection.
				m_targetImage = null;
				if ( m_editor.SelectionMask != null ) {
					if ( m_selectionOffset.x != 0 || m_selectionOffset.y != 0 ) {
						SetSelectionOffset ( m_selectionOffset.x, m_selectionOffset.y, true );
					}
				}
			}
		}


		//================================================================================================
		//================================================================================================
		//			Event Handlers.
		//================================================================================================
		//------------------------------------------------------------------------------------------------


		//-----------------------------------------------------------------------------
		// Kill the drag if the image/layer/frame changes.
		//-----------------------------------------------------------------------------
		private void HandleSelectedImageChange()
		{
			if ( m_bPickedUp ) {
				DropSelection();
			}
		}

		//-----------------------------------------------------------------------------
		// Kill any selection drag if we change the tool to something else.
		//-----------------------------------------------------------------------------
		private	void	OnToolSelected ( IImageEditorTool _tool )
		{
			if ( m_bPickedUp ) {
				if ( _tool != null ) {
					// Tools that change pixels always force a drop; read-only tools keep a masked
					// drag alive, but not a full-image pan.
					if ( !_tool.ReadOnlyTool || m_bFullPan ) {
						DropSelection();
					}
				}
			}
		}

		private class Line
		{
			public Single x0, y0;
			public Boolean bHorizontal;

			public Line ( Single _x0, Single _y0, Boolean _bHorizontal )
			{
				x0 = _x0;
				y0 = _y0;
				bHorizontal = _bHorizontal;
			}
		}

	}
}
