/*
 * Holds the ImageData built from a sprite, plus at most one scratch preview frame. Process is
 * meant to run repeatedly: it uploads and recomposites each dirty frame and raises texture-created
 * or texture-updated events so listeners redraw. EnablePreview copies a source frame's layers into
 * the preview frame, callers write effect output into it, and SetPreviewDirty flags the changed
 * layers. SetDirty clamps an optional region before flagging a frame and layer. Destroy clears the
 * texture listeners and disposes the preview and image data.
 */
using System.Collections.Generic;
using System.Diagnostics;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;
using SolbeTec.Resources;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.FileAPI;
using System.Linq;

namespace SolbeTec.Plugins.ImageEditor
{
	public class ImageDataManager
	{
		public delegate void FrameLoadedCallback( ImageData _imageData, int _frameIndex );
		public delegate void PreviewEvent( bool _bPreviewActive );

		private ImageData	m_imageData;

		private ImageFrame	m_previewFrame;

		public int FrameCount
		{
			get
			{
				return m_imageData.FrameCount;
			}
		}

		public ImageData GetImageData()
		{
			return m_imageData;
		}
		public WeakEventStruct< FrameLoadedCallback >	OnFrameTextureCreated	= new WeakEventStruct< FrameLoadedCallback >();
		public WeakEventStruct< FrameLoadedCallback >	OnFrameTextureUpdated	= new WeakEventStruct< FrameLoadedCallback >();

		private int									m_previewFrameIndex		= -1;
		public WeakEventStruct< PreviewEvent >		OnPreviewToggled		= new WeakEventStruct< PreviewEvent >();

		public ImageDataManager( ImageEditorModule _imageEditor, GMSprite _spriteRes )
		{
			m_imageData = new ImageData( _imageEditor, _spriteRes );
			// After a rebuild, the gallery refreshes all frames (-1) only if something listens for
			// texture creation and the sprite has at least one frame; a null frames list counts as
			// none.
			m_imageData.OnPostRebuiltImageData.DoEveryTime( () =>
			{
				if( OnFrameTextureCreated.HasListeners && _spriteRes.frames?.Any() == true )
				{
					_imageEditor.Gallery.RefreshFrames( -1 );
				}
			});
		}

		public void LoadImageData()
		{
			// Load the images on the synchronous queue as we can't call Texture2d creation methods from
			// a non-main thread.
			m_imageData.LoadImages();

			// This tells everything to update itself.
			if( OnFrameTextureCreated.HasListeners )
			{
				// Index 0 is sent whatever the frame count, as a whole-image notice rather than
				// one for a single frame.
				OnFrameTextureCreated.Throw( m_imageData, 0 );
			}
		}

		public void Destroy()
		{
			OnFrameTextureCreated.ClearListeners();
			OnFrameTextureUpdated.ClearListeners();

			DisposePreview();

			if( m_imageData != null )
			{
				m_imageData.Destroy();
			}
		}

		public ImageFrame GetFrame( int _frame )
		{
			if( m_imageData != null )
			{
				return m_imageData.GetFrame( _frame );
			}

			return null;
		}

		public void SetDirty( int _frame, int _layer = -1, irect _dirtyRect = null )
		{
			if( _dirtyRect != null )
			{
				// A null region skips clamping and reaches the frame unchanged; a region that
				// clamps to no width or height marks nothing.
				_dirtyRect = ImageUtils.ClampRegion( _dirtyRect, m_imageData.Width, m_imageData.Height );
				if( _dirtyRect.w <= 0 || _dirtyRect.h <= 0 )
				{
					return;
				}
			}
			ImageFrame imgFrame = m_imageData.GetFrame( _frame );

			if( imgFrame != null )
			{
				imgFrame.SetDirty( _dirtyRect );

				// The default layer -1, or any index GetLayer does not resolve, leaves only the
				// frame flagged.
				ImageLayer lyr = imgFrame.GetLayer( _layer );
				if( lyr != null )
				{
					lyr.Dirty = true;
				}
			}
		}

		internal void SetLayerVisibility( int layerIndex, bool bVisible )
		{
			m_imageData.SetLayerVisibility( layerIndex, bVisible );
		}

		internal void Process( float _elapsedSeconds )
		{
			// The index advances for null frames too, so event indices stay equal to positions in
			// Frames.
			int frameIndex = 0;
			// If a frame is dirty, copy layer bitmaps into textures, then composite the frame into
			// another texture which is shared in all OpenGL contexts.s
			foreach( ImageFrame frame in m_imageData.Frames )
			{
				if( frame != null && frame.Dirty )
				{
					frame.UpdateLayerTextures();
					frame.Recomposite();

					// TextureCreated is cleared after its event, so creation is reported once per
					// new texture, while OnFrameTextureUpdated fires on every dirty pass.
					if( frame.TextureCreated )
					{
						if( OnFrameTextureCreated.HasListeners )
						{
							OnFrameTextureCreated.Throw( m_imageData, frameIndex );
						}
						frame.TextureCreated = false;
					}
					if( OnFrameTextureUpdated.HasListeners )
					{
						OnFrameTextureUpdated.Throw( m_imageData, frameIndex );
					}
				}
				frameIndex++;
			}

			if( m_imageData.SizeChanged )
			{
				// Throw an event so that any odd bits that need to update themselves will.
				if( OnFrameTextureCreated.HasListeners )
				{
					OnFrameTextureCreated.Throw( m_imageData, 0 );
				}
				// Cleared after notifying, so a size change is announced once.
				m_imageData.SizeChanged = false;
			}

			if( m_previewFrame != null && m_previewFrame.Dirty )
			{
				m_previewFrame.UpdateLayerTextures();
				m_previewFrame.Recomposite();

				if( OnFrameTextureUpdated.HasListeners )
				{
					// The preview is reported under the index of the frame it was copied from, so
					// listeners draw it in that frame's place.
					OnFrameTextureUpdated.Throw( m_imageData, m_previewFrameIndex );
				}
			}
		}

		public bool IsLoaded()
		{
			return m_imageData.Frames.SelectMany( _frame => _frame.m_layers ).All( _layer => _layer.IsLoaded );
		}

		public ImageFrame GetPreviewFrame()
		{
			return m_previewFrame;
		}

		public bool EffectPreviewEnabled
		{
			get
			{
				return m_previewFrame != null;
			}
		}

		public void EnablePreview( int _srcFrameIndex )
		{
			ImageFrame srcFrame = m_imageData.GetFrame( _srcFrameIndex );
			// The preview frame is built once and reused; later calls only recopy layers from the
			// new source and update the index.
			if( m_previewFrame == null )
			{
				m_previewFrame = new ImageFrame( m_imageData, srcFrame.SpriteFrame, true );
			}

			// Copy all the layers into a scratch pad.
			m_previewFrame.CopyLayersFrom( srcFrame );
			if( OnPreviewToggled.HasListeners )
			{
				OnPreviewToggled.Throw( true );
			}
			m_previewFrameIndex = _srcFrameIndex;
			m_previewFrame.Dirty = true;
		}

		public void SetPreviewDirty( int _layerIx )
		{
			if( m_previewFrame != null )
			{
				m_previewFrame.Dirty = true;
				ImageLayer layer = m_previewFrame.GetLayer( _layerIx );
				if( layer != null )
				{
					layer.Dirty = true;
				}
			}
		}

		public void DisablePreview()
		{
			DisposePreview();

			// The false notice is raised even when no preview existed.
			if( OnPreviewToggled.HasListeners )
			{
				OnPreviewToggled.Throw( false );
			}
		}

		private void DisposePreview()
		{
			if( m_previewFrame != null )
			{
				// Destroy runs before the reference is dropped, so a second call finds null and
				// does nothing.
				m_previewFrame.Destroy();
				m_previewFrame = null;
			}
		}

		internal List< Bitmap32 > MergeLayers( IList< int > layerList )
		{
			return m_imageData.MergeLayers( layerList );
		}

		internal List< Bitmap32 > MergeLayers( IList< GMImageLayer > layerList )
		{
			return m_imageData.MergeLayers( layerList );
		}

		public int GetLayerIndex( GMImageLayer _layer, bool _includeFolders )
		{
			return m_imageData.GetLayerIndex( _layer, _includeFolders );
		}
	}
}
