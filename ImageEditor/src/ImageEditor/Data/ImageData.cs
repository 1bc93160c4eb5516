/*
 * Keeps a list of editable ImageFrame objects in step with the frames and layers of a GMSprite
 * resource, and applies canvas edits to every frame. The constructor reads the size, watches the
 * resource and caches the layer lists, but starts with no frames; LoadImages builds them from the
 * resource. When the resource reports "layers" or "frames" changes, OnResourceChanged either
 * adjusts every frame's layers in place (UpdateLayerCollection) or rebuilds all frames
 * (RebuildFrameData). Edits made here set IgnoreFramesCollection so the resource notification they
 * cause does not trigger a rebuild. Weak events tell listeners before frame or layer order changes
 * and after frames or layers go away. Destroy unhooks the watchers and destroys the frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.ImageEditor.Data
{
	public class ImageData
	{
		public delegate void EmptyCallback();
		public delegate void FrameDeletedCallback( GMSpriteFrame _frameId );
		public delegate void LayerDeletedCallback( GMImageLayer _layerModelId );
		public delegate void LayerVisibilityCallback( Int32 _layerIndex, Boolean _bVisible );

		/// <summary>
		/// Raised before AddFrame and DeleteFrame change the frame list, and also after LoadImages
		/// has rebuilt the frames in RebuildFrameData.
		/// </summary>
		public WeakEventStruct<EmptyCallback> OnPreFrameOrderChange = new WeakEventStruct<EmptyCallback>();
		/// <summary>
		/// Raised at the start of AddLayer, DeleteLayer, MoveLayer and MergeLayers, before any
		/// frame's layers change, including calls whose index is negative and that then do nothing.
		/// </summary>
		public WeakEventStruct<EmptyCallback> OnPreLayerOrderChange = new WeakEventStruct<EmptyCallback>();
		public WeakEventStruct<EmptyCallback> OnPostRebuiltImageData = new WeakEventStruct<EmptyCallback>();

		public WeakEventStruct<LayerVisibilityCallback> OnLayerVisibilityChange = new WeakEventStruct<LayerVisibilityCallback>( );
		public WeakEventStruct<LayerDeletedCallback> OnLayerDeleted = new WeakEventStruct<LayerDeletedCallback>();
		public WeakEventStruct<FrameDeletedCallback> OnFrameDeleted = new WeakEventStruct<FrameDeletedCallback>();

		/// <summary>
		/// Parallel to m_resource.frames by index; AddFrame, DeleteFrame and LoadImages each change
		/// both lists so a position means the same frame in both.
		/// </summary>
		private List<ImageFrame> m_frames;
		/// <summary>
		/// Same order as m_layerModels with folder layers removed; its indices are the layer
		/// indices handed to ImageFrame methods (ChangeLayerBitmap, visibility, merges).
		/// </summary>
		private List<GMImageLayer> m_layerModelsNoFolders;
		/// <summary>
		/// Flat layer list from the resource, folders included; FindParents and GetLayerIndex with
		/// _includeFolders use it.
		/// </summary>
		private List<GMImageLayer> m_layerModels;
		private readonly ImageEditorModule m_imageEditor;
		private GMSprite m_resource;
		private Int32 m_width;
		private Int32 m_height;

		/// <summary>
		/// True to ignore Frames collection changed events, false otherwise; used with undo/redo.
		/// </summary>
		public Boolean IgnoreFramesCollection { get; set; }

		public Int32 Width
		{
			get => m_width;
			// Sizes above TextureHelper.GetTextureMaxSize() are replaced by the error image width,
			// so with a maximum of 8192 a value of 10000 is stored as
			// ImageManager.ErrorImage.width.
			private set
			{
				Int32 modifiedSize = value <= TextureHelper.GetTextureMaxSize()
										 ? value : ImageManager.ErrorImage.width;

				// SizeChanged is raised only when the stored value really changes; this class sets
				// it but never clears it.
				if (m_width != modifiedSize)
				{
					m_width = modifiedSize;
					SizeChanged = true;
				}
			}
		}

		public Int32 Height
		{
			get => m_height;
			private set
			{
				// Same clamp as Width, using the error image height.
				Int32 modifiedSize = value <= TextureHelper.GetTextureMaxSize()
										 ? value : ImageManager.ErrorImage.height;
				if (m_height != modifiedSize)
				{
					m_height = modifiedSize;
					SizeChanged = true;
				}
			}
		}

		internal Boolean SizeChanged { get; set; }

		public Int32 FrameCount
		{
			get
			{
				if ( m_frames == null )
					return 0;

				return m_frames.Count;
			}
		}

		public List<ImageFrame> Frames => m_frames;


		public GMSprite ResourceView => m_resource;

		/// <summary>
		/// Width and Height go through their setters so the clamp applies; starting from 0, a
		/// non-zero resource size also sets SizeChanged.
		/// </summary>
		public ImageData( ImageEditorModule _imageEditor, GMSprite _spriteRes )
		{
			m_imageEditor = _imageEditor;
			m_resource = _spriteRes;

			Width = m_resource.width;
			Height = m_resource.height;

			// Only capacity is reserved here; the list stays empty until LoadImages fills it, so
			// FrameCount is 0 until then.
			m_frames = new List<ImageFrame>( m_resource.frames.Count );

			// We may need to update the layer list instance if the instance changes in the resource.
			m_resource.StartWatchingForChange( OnResourceChanged, null );

			UpdateLayerModels( );
		}

		/// <summary>
		/// With _layers null the list is fetched from the resource; a null result becomes an empty
		/// list so later FindIndex calls still work.
		/// </summary>
		private void UpdateLayerModels(List<GMImageLayer> _layers = null )
		{
			m_layerModels = _layers ?? m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList( true );
			if ( m_layerModels == null )
				m_layerModels = new List<GMImageLayer>();
			m_layerModelsNoFolders = new List<GMImageLayer>();
			foreach ( GMImageLayer layer in m_layerModels )
			{
				// Watch the properties of all layers to detect changes with Hierarchy visibility, etc.
				layer.StopWatchingForChange( OnLayerChanged, null );
				layer.StartWatchingForChange( OnLayerChanged, null );

				if ( !(layer is GMImageFolderLayer) )
					m_layerModelsNoFolders.Add( layer );
			}
		}

		/// <summary>
		/// Layers are unhooked from a fresh flat list taken from the resource, not from the cached
		/// m_layerModels.
		/// </summary>
		public void Destroy()
		{
			if ( m_resource != null )
			{
				m_resource.StopWatchingForChange( OnResourceChanged, null );

				foreach ( GMImageLayer layer in m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList( true ) )
					layer.StopWatchingForChange( OnLayerChanged, null );
			}

			OnPreFrameOrderChange.ClearListeners( );
			OnPreLayerOrderChange.ClearListeners( );
			OnLayerVisibilityChange.ClearListeners( );
			OnPostRebuiltImageData.ClearListeners( );

			OnLayerDeleted.ClearListeners( );
			OnFrameDeleted.ClearListeners( );

			if ( m_frames != null )
			{
				foreach ( ImageFrame frame in m_frames )
					frame.Destroy( );
			}
		}

		/// <summary>
		/// Indices outside the current frame list are ignored without error.
		/// </summary>
		internal void SetFrame( Int32 _frameNum, ImageFrame _frame )
		{
			if ( _frameNum >= 0 && _frameNum < m_frames.Count )
				m_frames[_frameNum] = _frame;
		}

		public ImageFrame GetFrame(Int32 _frameNum)
		{
			if (_frameNum >= 0 && _frameNum < m_frames.Count)
				return m_frames[_frameNum];
			return null;
		}

		/// <summary>
		/// Returns null when the index is out of range or the frame has no SpriteFrame.
		/// </summary>
		public GMSpriteFrame GetFrameId( Int32 _frameNum )
		{
			ImageFrame frame = GetFrame( _frameNum );
			if (frame != null && frame.SpriteFrame != null)
				return frame.SpriteFrame;

			return null;
		}

		/// <summary>
		/// Searches the editor frames by identity, and only when the resource has frames; null when
		/// nothing matches.
		/// </summary>
		public ImageFrame GetFrame( GMSpriteFrame _frameId )
		{
			ImageFrame result = null;

			if(0 < m_resource.frames.Count )
				result = m_frames.Find( _frame => _frame.SpriteFrame == _frameId );

			return result;
		}

		/// <summary>
		/// Looks in the resource's frame list, not m_frames, so the result follows resource order;
		/// -1 when absent.
		/// </summary>
		public Int32 GetFrameIndex( GMSpriteFrame _frameId )
		{
			return m_resource.frames.FindIndex( _frame => _frame == _frameId );
		}

		public Int32 GetLayerIndex( GMImageLayer _layerId )
		{
			return m_layerModelsNoFolders.FindIndex( _layer => _layer == _layerId );
		}

		/// <summary>
		/// Stores each frame's position in TempFrameIndex. Callers run it with false before
		/// changing m_frames to record old positions, then with true afterwards so only frames that
		/// shifted are marked Dirty. Deleting frame 1 of 4 leaves frames recorded as 2 and 3 at
		/// positions 1 and 2, so both are dirtied while frame 0 is not.
		/// </summary>
		private void SetFrameIndices( Boolean bFlagTextureUpdate )
		{
			for ( Int32 i = 0; i < m_frames.Count; ++i )
			{
				Int32 oldIndex = m_frames[i].TempFrameIndex;
				if ( bFlagTextureUpdate && oldIndex != i )
					m_frames[i].Dirty = true;

				m_frames[i].TempFrameIndex = i;
			}
		}

		public void AddFrame( Int32 _insertIndex, List<Bitmap32> _layerBitmaps, Boolean _modifySprite = true )
		{
			//Set the frame indexes before we potentially reorder things below.
			SetFrameIndices( false );

			if ( OnPreFrameOrderChange.HasListeners )
				OnPreFrameOrderChange.Throw( );

			Int32 insertIndex = _insertIndex;
			//addFrame insert (-1) at end (Default behaviour)
			if (_insertIndex < 0 || _insertIndex > m_frames.Count)
				insertIndex = m_frames.Count;

			if ( _modifySprite )
			{
				// The "frames" notification raised while the resource is edited is skipped by
				// OnResourceChanged, so the frames are not rebuilt while one is being added.
				IgnoreFramesCollection = true;
				m_resource.adapter<GMSpriteAdapter>().AddFrame();
				// The resource appends the new frame at the end. Unless the caller asked for the
				// last slot, it is moved to insertIndex. With 3 frames and _insertIndex 1, the
				// new frame goes from slot 3 to slot 1.
				if ( insertIndex != (m_resource.frames.Count - 1) )
				{
					ResourceList<GMSpriteFrame> newFrames = m_resource.frames;
					GMSpriteFrame temp = newFrames[m_resource.frames.Count - 1];
					newFrames.RemoveAt( m_resource.frames.Count - 1 );
					newFrames.Insert( insertIndex, temp );
					m_resource.frames = newFrames;
				}
				IgnoreFramesCollection = false;
				AddFrame_Finalize( insertIndex, _layerBitmaps );
			}
			else
			{
				// Without _modifySprite the resource must already hold a frame at insertIndex,
				// because AddFrame_Finalize reads it from m_resource.frames.
				AddFrame_Finalize( insertIndex, _layerBitmaps );
			}
		}

		/// <summary>
		/// Creates the ImageFrame for the resource frame at the same index and inserts it at that
		/// index, keeping both lists aligned; supplied bitmaps replace the new frame's layer
		/// images.
		/// </summary>
		private void AddFrame_Finalize( Int32 _insertIndex, List<Bitmap32> _layerBitmaps )
		{
			GMSpriteFrame frameId = m_resource.frames[_insertIndex];
			ImageFrame imgFrame = new ImageFrame( this, frameId, false );

			if ( _layerBitmaps != null )
				imgFrame.ReplaceLayerBitmaps( _layerBitmaps, false );

			m_frames.Insert( _insertIndex, imgFrame );

			//recalc index (incl. flag updates to textures as necessary)
			SetFrameIndices( true );
		}

		/// <summary>
		/// _frameIndex must be valid in both m_frames and the resource's frames, since neither
		/// RemoveAt is guarded. The editor list changes first, then the resource list under
		/// IgnoreFramesCollection. The removed frame's layer bitmaps are returned to the caller.
		/// </summary>
		public List<Bitmap32> DeleteFrame(Int32 _frameIndex)
		{
			//Set the frame indexes before we potentially reorder things below.
			SetFrameIndices( false );

			if ( OnPreFrameOrderChange.HasListeners )
				OnPreFrameOrderChange.Throw( );

			//then finally, remove it from the list
			List<Bitmap32> frameBitmaps = m_frames[_frameIndex].GetLayerBitmaps(false);

			m_frames.RemoveAt(_frameIndex);

			//recalc index (incl. flag updates to textures as necessary)
			SetFrameIndices( true );

			IgnoreFramesCollection = true;
			ResourceList<GMSpriteFrame> frames = m_resource.frames;
			frames.RemoveAt(_frameIndex);
			m_resource.frames = frames;
			IgnoreFramesCollection = false;

			return frameBitmaps;
		}

		/// <summary>
		/// Returns one removed bitmap per frame, in frame order; a negative index returns null
		/// after the event has already been raised.
		/// </summary>
		private List<Bitmap32> DeleteLayer(Int32 layerIndex)
		{
			if ( OnPreLayerOrderChange.HasListeners )
				OnPreLayerOrderChange.Throw( );

			List<Bitmap32> layerBitmaps;
			if (layerIndex >= 0)
			{
				layerBitmaps = new List<Bitmap32>();
				foreach( ImageFrame frame in m_frames)
				{
					layerBitmaps.Add(frame.DeleteLayer(layerIndex));
				}
				return layerBitmaps;
			}
			return null;
		}

		/// <summary>
		/// Applies the same move to every frame so layer positions stay the same in all of them.
		/// </summary>
		private void MoveLayer( Int32 _from, Int32 _to )
		{
			if ( OnPreLayerOrderChange.HasListeners )
				OnPreLayerOrderChange.Throw( );

			foreach( ImageFrame frame in m_frames )
				frame.MoveLayer( _from, _to );
		}

		/// <summary>
		/// Takes the no-folder indices of layers added by UpdateLayerCollection and has each frame
		/// load images for them.
		/// </summary>
		private void LoadNewLayers(List<Int32> _newlayers)
		{
			if(_newlayers.Count > 0)
			{
				//Add any new layers to every frame of the ImageData instance.
				foreach( ImageFrame frame in m_frames )
					frame.LoadLayerImages(_newlayers);
			}

		}

		/// <summary>
		/// Every frame is dirtied because a visibility change alters each frame's composite, not
		/// just one frame's layer.
		/// </summary>
		internal void SetLayerVisibility(Int32 layerIndex, Boolean bVisible)
		{
			foreach( ImageFrame frame in m_frames )
				frame.Dirty = true;

			if ( OnLayerVisibilityChange.HasListeners )
				OnLayerVisibilityChange.Throw( layerIndex, bVisible );
		}

		internal Int32 GetFrameIndex( ImageFrame imageFrame )
		{
			return m_frames.IndexOf( imageFrame );
		}

		internal void LoadImages()
		{
			// Old frames are set aside and destroyed only after the new frames and layer models
			// are built.
			List<ImageFrame> oldFrames = new List<ImageFrame>( m_frames );
			m_frames.Clear();

			if ( m_resource.frames != null )
			{
				// One ImageFrame per resource frame, in resource order; DoDeferredLoad later calls
				// LoadLayerImages(null) on each.
				foreach ( GMSpriteFrame frameModel in m_resource.frames )
				{
					ImageFrame frame = new ImageFrame( this, frameModel, false );
					m_frames.Add( frame );
				}
			}

			UpdateLayerModels( );

			//Destroy old frames
			foreach ( ImageFrame frame in oldFrames )
				frame.Destroy( );
		}

		internal void DoDeferredLoad( )
		{
			for ( Int32 i = 0; i < FrameCount; i++ )
				m_frames[i].LoadLayerImages( null );
		}

		public void SetAllFramesDirty()
		{
			foreach (ImageFrame frame in m_frames)
				frame.Dirty = true;
		}

		internal List<Bitmap32> MergeLayers(IList<Int32> layerList)
		{
			if ( OnPreLayerOrderChange.HasListeners )
				OnPreLayerOrderChange.Throw( );

			// One render target the size of the canvas is shared by every frame's merge and
			// disposed afterwards. The result holds one merged bitmap per frame.
			TextureRef tempFrameLayer = TextureManager.CreateRenderTarget(new ImageRef(Width, Height ));
			List<Bitmap32> mergedBitmaps = new List<Bitmap32>();

			foreach (ImageFrame frame in m_frames)
				mergedBitmaps.Add(frame.MergeLayers(layerList, tempFrameLayer));

			tempFrameLayer.Dispose( );
			return mergedBitmaps;
		}

		/// <summary>
		/// Layers not in the no-folder list, such as folders, are dropped; if none match, an empty
		/// index list is merged.
		/// </summary>
		public List<Bitmap32> MergeLayers( IList<GMImageLayer> _layerList )
		{
			List<Int32> layerIndices = new List<Int32>( _layerList.Count );
			foreach ( GMImageLayer layer in _layerList )
			{
				Int32 index = m_layerModelsNoFolders.IndexOf( layer );
				if ( index != -1 )
					layerIndices.Add( index );
			}

			return MergeLayers( layerIndices );
		}


		/// <summary>
		/// Returns null when the frame has no such layer or the layer has no bitmap.
		/// </summary>
		internal Bitmap32 DuplicateLayerBitmaps( ImageFrame _frame, Int32 _layerIndex )
		{
			ImageLayer imageLayer = _frame.GetLayer( _layerIndex );
			return imageLayer?.m_bitmap?.Clone();
		}

		/// <summary>
		/// Folder or unknown layers are ignored.
		/// </summary>
		internal void SetNewLayerBitmaps(ImageFrame _frame, GMImageLayer _layer, Bitmap32 _bitmap)
		{
			Int32 index = m_layerModelsNoFolders.IndexOf( _layer );
			if ( index != -1 )
				_frame.ChangeLayerBitmap( index, _bitmap, true );
		}

		private void OnResourceChanged(object _sender, string _propertyName)
		{
			switch (_propertyName)
			{
				case "layers":
					// Layer changes made through the layer tree while it ignores bound changes are
					// not reconciled here.
					if ( m_imageEditor.LayerView.m_tree.IgnoreBoundPropertyChange )
						return;

					UpdateLayerCollection( );
					break;
				case "frames":
					if ( IgnoreFramesCollection )
						return;

					RebuildFrameData( );
					break;
				case "width":
					// Width and height go through the setters, so the texture size clamp applies;
					// other property names are ignored.
					Width = m_resource.width;
					break;
				case "height":
					Height = m_resource.height;
					break;
			}
		}

		private void OnLayerChanged( Object _sender, String _propertyName )
		{
			if ( !(_sender is GMImageLayer layer) )
				return;

			switch ( _propertyName )
			{
				case "hierarchyVisible":
					// Looks up the index among non-folder layers, so changes on a folder give -1
					// and stop here.
					Int32 layerIndex = GetLayerIndex( layer, false );
					if ( layerIndex < 0 )
						break;

					SetLayerVisibility( layerIndex, layer.visible );
					break;
				
				// Opacity and blend mode affect every frame's composite, so all frames are
				// dirtied.
				case "opacity":
				case "blendMode":
					SetAllFramesDirty( );
					break;
			}
		}

		/// <summary>
		/// oldLayers is the same list object as m_layerModelsNoFolders and is edited in place to
		/// mirror each change made to the frames. For each position i in the new order, a layer not
		/// seen before is added to every frame at i, and a layer found elsewhere is moved to i.
		/// After the loop the first new-count entries match the new order, so any trailing entries
		/// are layers no longer in the resource. Example: old [A,B,C], new [C,A]: C moves 2→0
		/// giving [C,A,B], A already sits at 1, then B at index 2 is deleted.
		/// </summary>
		private void UpdateLayerCollection()
		{
			List<GMImageLayer> oldLayers = m_layerModelsNoFolders;
			List<GMImageLayer> newLayers = m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList( true );

			List<GMImageLayer> newLayersNoFolders = newLayers == null ? new List<GMImageLayer>( ) : newLayers.Where( _l => !(_l is GMImageFolderLayer) ).ToList( );

			List<Int32> newlayers = new List<Int32>();

			//Compare the sizes of the resource and editor layers, and add layers to match if need be.
			//IMPORTANT: the m_layerModelNoFolders and newLayersNoFolders need to be identical in order
			for ( Int32 i = 0; i < newLayersNoFolders.Count; ++i )
			{
				GMImageLayer layer = newLayersNoFolders[i];
				Int32 oldLayerIndex = oldLayers.FindIndex( _layer => _layer == layer );
				if ( oldLayerIndex < 0 )
				{
					AddLayer( i, newLayersNoFolders[i] );
					oldLayers.Insert( i, layer );
					newlayers.Add( i );
					// Nothing more to do here
					continue;
				}

				if ( oldLayerIndex != i )
				{
					MoveLayer( oldLayerIndex, i );
					oldLayers.RemoveAt( oldLayerIndex );
					// Appends when i lies past the end of the shortened list.
					if ( i > oldLayers.Count )
						oldLayers.Add( layer );
					else
						oldLayers.Insert( i, layer );
				}
			}

			//If the resource-based layer list is smaller, then remove the extra editor-based layers.
			Int32 removeLayerCount = oldLayers.Count - newLayersNoFolders.Count;
			if (removeLayerCount > 0)
			{
				// Deleting from the end backwards keeps the lower indices valid while layers are
				// removed.
				for ( Int32 i = oldLayers.Count - 1; i >= newLayersNoFolders.Count; i-- )
				{
					GMImageLayer layerModel = oldLayers[i];
					// Removed layers are unhooked here because UpdateLayerModels only hooks the
					// layers still in the list.
					layerModel.StopWatchingForChange( OnLayerChanged, null );

					DeleteLayer( i );
					if ( OnLayerDeleted.HasListeners )
						OnLayerDeleted.Throw( layerModel );
				}
			}

			//Recreate the editor-based layer list from the resource-based layer list.
			UpdateLayerModels( newLayers );
			LoadNewLayers(newlayers);

			SetAllFramesDirty( );
		}

		private void RebuildFrameData()
		{
			//First clear out the deleted frames in the frame list...
			if ( m_resource.frames != null && m_resource.frames.Count != 0 )
			{
				IEnumerable<ImageFrame> framesToDelete = m_frames
									.Where( _f => m_resource.frames.All( _ff => _ff != _f.SpriteFrame ) );

				foreach ( ImageFrame deletedFrame in framesToDelete.ToList( ) )
				{
					if ( OnFrameDeleted.HasListeners )
						OnFrameDeleted.Throw( deletedFrame.SpriteFrame );
				}
			}
			else
			{
				foreach ( ImageFrame deletedFrame in m_frames.ToList( ) )
				{
					if ( OnFrameDeleted.HasListeners )
						OnFrameDeleted.Throw( deletedFrame.SpriteFrame );
				}
			}

			// All frames are then rebuilt from the resource, not only the deleted ones removed.
			LoadImages();

			if ( OnPreFrameOrderChange.HasListeners )
				OnPreFrameOrderChange.Throw( );

			if ( OnPostRebuiltImageData.HasListeners )
				OnPostRebuiltImageData.Throw( );
		}

		/// <summary>
		/// Out-of-range indices count as visible, while the locked checks below return false for
		/// them.
		/// </summary>
		public Boolean GetLayerVisible(Int32 _layerIndex)
		{
			if ( _layerIndex < 0 || _layerIndex >= m_layerModelsNoFolders.Count )
				return true;

			return GetLayerVisible( m_layerModelsNoFolders[_layerIndex] );
		}

		public Boolean GetLayerLocked(Int32 _layerIndex)
		{
			return _layerIndex >= 0
				   && _layerIndex < m_layerModelsNoFolders.Count
				   && GetLayerLocked(m_layerModelsNoFolders[_layerIndex]);
		}

		public Boolean GetLayerLockedOrHidden(Int32 _layerIndex)
		{
			return _layerIndex >= 0
				   && _layerIndex < m_layerModelsNoFolders.Count
				   && GetLayerLockedOrHidden(m_layerModelsNoFolders[_layerIndex]);
		}

		public Boolean GetLayerLocked(GMImageLayer _layer)
		{
			return _layer.adapter<GMImageLayerAdapter>( ).IsHierarchicallyLocked( );
		}

		/// <summary>
		/// True when the layer is locked anywhere up its hierarchy or not visible through it.
		/// </summary>
		public Boolean GetLayerLockedOrHidden(GMImageLayer _layer)
		{
			return _layer.adapter<GMImageLayerAdapter>().IsHierarchicallyLocked() || !_layer.adapter<GMImageLayerAdapter>().hierarchyVisible;
		}

		/// <summary>
		/// Depth-first search through folder children; folders are added as the recursion unwinds,
		/// so the nearest folder comes first. For a layer L inside folder F2 inside F1, reached
		/// through F1, the result is [F2, F1]; it is empty when the layer is not found or has no
		/// parent folder.
		/// </summary>
		private List<GMImageLayer> FindParents(GMImageLayer _layer)
		{
			List<GMImageLayer> parents = new List<GMImageLayer>();
			FindParents(m_layerModels, parents, _layer);
			return parents;
		}

		private Boolean FindParents( IReadOnlyList<GMImageLayer> _layerList, List<GMImageLayer> _parents, GMImageLayer _layer)
		{
			foreach (GMImageLayer child in _layerList)
			{
				if (_layer == child)
				{
					//Found it, but don't add it to parents
					return true;
				}

				GMImageFolderLayer folder = child as GMImageFolderLayer;
				if (folder != null && folder.layers != null)
				{
					if (FindParents(folder.layers, _parents, _layer))
					{
						_parents.Add(folder);
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// A negative index adds nothing, but the pre-order event has already been raised.
		/// </summary>
		internal void AddLayer(Int32 layerIndex, GMImageLayer _layer )
		{
			if ( OnPreLayerOrderChange.HasListeners )
				OnPreLayerOrderChange.Throw();

			if (layerIndex >= 0 )
			{
				foreach( ImageFrame frame in m_frames)
					frame.AddLayer(layerIndex, _layer);
			}
		}

		public Boolean GetLayerVisible( GMImageLayer _layer)
		{
			return _layer.adapter<GMImageLayerAdapter>().hierarchyVisible;
		}

		internal Int32 GetLayerIndex( GMImageLayer _layer, Boolean _includeFolders)
		{
			return (_includeFolders ? m_layerModels : m_layerModelsNoFolders).FindIndex(_l => _l == _layer);
		}

		/// <summary>
		/// Offsets come from the current size before Width and Height change; the new size is
		/// stored afterwards through the clamping setters.
		/// </summary>
		internal void ResizeImageCanvas( Int32 _width, Int32 _height, Int32 _offsetDir )
		{
			if (_width == Width && _height == Height)
				return;

			ipoint destPt;
			irect srcRect;
			CalculateResize(Width, Height, _width, _height, _offsetDir, out destPt, out srcRect);
			foreach(ImageFrame frame in m_frames)
				frame.ResizeImageCanvas(_width, _height, destPt, srcRect);

			Width = _width;
			Height = _height;
		}

		internal void CropImageCanvas(irect _cropRect)
		{
			// The source region is clamped to the canvas, but the new canvas size is taken from
			// the requested rectangle as given.
			irect cropRect = ImageUtils.ClampRegion(_cropRect, Width, Height);
			ipoint destPt = new ipoint(0, 0);
			var newWidth = _cropRect.w;
			var newHeight = _cropRect.h;

			foreach(ImageFrame frame in m_frames)
				frame.ResizeImageCanvas(newWidth, newHeight, destPt, cropRect);

			Width = newWidth;
			Height = newHeight;
		}

		internal void RotateImageCanvas(Int32 _rotateDegrees)
		{
			//-90 & + 90 are only supported directions.
			if (_rotateDegrees != -90 && _rotateDegrees != 90)
				return;
			// The resource size is swapped below rather than Width and Height; they follow only
			// through the "width" and "height" cases of OnResourceChanged.
			Int32 rotateFlag = _rotateDegrees < 0 ? -1 : 1;
			foreach(ImageFrame frame in m_frames)
				frame.RotateImageCanvas(rotateFlag);

			Int32 newWidth = Height;
			Int32 newHeight = Width;

			m_resource.width = newWidth;
			m_resource.height = newHeight;
		}

		/// <summary>
		/// A null frame id flips every frame; an id with no matching frame does nothing.
		/// </summary>
		internal void FlipMirrorFrames(Boolean _bFlip, GMSpriteFrame _frameId)
		{
			if (_frameId == null)
			{
				//for each frame...
				foreach (ImageFrame frame in m_frames)
					frame.FlipMirror(_bFlip);
			}
			else
			{
				ImageFrame frame = GetFrame(_frameId);
				if(frame != null)
					frame.FlipMirror(_bFlip);
			}
		}

		/// <summary>
		/// _offsetDir picks an anchor in a 3x3 grid read row by row: 0–2 top, 3–5 middle, 6–8
		/// bottom; columns 0, 3, 6 left and 2, 5, 8 right. Growing offsets destPt in the new
		/// canvas; shrinking offsets srcRect in the old one. Example: 100x100 to 60x140 with dir 4
		/// gives srcRect (20,0,60,100) and destPt (0,20), so 20 pixels are cut from each side and
		/// 20 rows padded above.
		/// </summary>
		public static void CalculateResize(Int32 _currWidth, Int32 _currHeight, Int32 _newWidth, Int32 _newHeight, Int32 _offsetDir, out ipoint _destPt, out irect _srcRect)
		{
			Int32 width = _currWidth;
			Int32 height = _currHeight;

			ipoint destPt = new ipoint();
			irect srcRect = new irect();

			// get horiz/vertical directions
			Int32 hOffsetDir; //Left = -1, Middle = 0, Right = 1
			switch (_offsetDir)
			{
				case 0:
				case 3:
				case 6:
					hOffsetDir = -1;
					break;
				case 2:
				case 5:
				case 8:
					hOffsetDir = 1;
					break;
				// Values outside 0–8 fall here and get the middle column; the vertical test below
				// puts negatives at the top and values above 8 at the bottom.
				default:
					hOffsetDir = 0;
					break;
			}

			Int32 vOffsetDir; //Top = -1, Middle = 0, Bottom = 1
			if (_offsetDir <= 2)
				vOffsetDir = -1;
			else if (_offsetDir >= 6)
				vOffsetDir = 1;
			else
				vOffsetDir = 0;


			// compute the origin
			srcRect.w = Math.Min(_newWidth, width);
			srcRect.h = Math.Min(_newHeight, height);

			if (hOffsetDir < 0)
			{
				destPt.x = 0;
				srcRect.x = 0;
			}
			else if (hOffsetDir > 0)
			{
				destPt.x = Math.Max(_newWidth - width, 0);
				srcRect.x = Math.Max(width - srcRect.w, 0);
			}
			else
			{
				// Integer division truncates toward zero, so going from 101 to 100 wide centered
				// gives destPt.x 0 and srcRect.x 0.
				destPt.x = Math.Max((_newWidth - width) / 2, 0);
				srcRect.x = Math.Max((width - srcRect.w) / 2, 0);
			}

			// compute the origin
			if (vOffsetDir < 0)
			{
				destPt.y = 0;
				srcRect.y = 0;
			}
			else if (vOffsetDir > 0)
			{
				destPt.y = Math.Max(_newHeight - height, 0);
				srcRect.y = Math.Max(height - srcRect.h, 0);
			}
			else
			{
				destPt.y = Math.Max((_newHeight - height) / 2, 0);
				srcRect.y = Math.Max((height - srcRect.h) / 2, 0);
			}

			_destPt = destPt;
			_srcRect = srcRect;
		}

		/// <summary>
		/// A call with the current size does nothing, so frames are not scaled in place.
		/// </summary>
		internal void ScaleImageCanvas(Int32 _width, Int32 _height, IInterpolator _interp)
		{
			if (_width == Width && _height == Height)
				return;

			foreach (ImageFrame frame in m_frames)
				frame.ScaleImageCanvas(_width, _height, _interp);

			Width = _width;
			Height = _height;
		}

		/// <summary>
		/// Ignored when the saved frame count differs. Each frame takes the first flatLayerCount
		/// bitmaps saved for it, so the saved arrays must be at least that long or the inner
		/// indexer throws. The size is set both locally and on the resource.
		/// </summary>
		internal void ReplaceImage( ImageState _state )
		{
			if ( _state.FrameCount != FrameCount )
				return;

			for ( Int32 i = 0; i < FrameCount; i++ )
			{
				ImageFrame frame = Frames[i];
				List<Bitmap32> layerBitmaps = new List<Bitmap32>( m_resource.frames.Count );
				for ( Int32 j = m_resource.adapter<GMSpriteAdapter>().flatLayerCount, k = 0; k < j; k++ )
					layerBitmaps.Add( _state.BitmapData[i][k] );

				frame.ReplaceLayerBitmaps( layerBitmaps, true );
			}

			Width = _state.Width;
			Height = _state.Height;

			GMSprite resource = m_resource;
			resource.width = _state.Width;
			resource.height = _state.Height;
		}

		internal ImageState GetImageState()
		{
			return new ImageState( this );
		}

		/// <summary>
		/// Snapshot of canvas size and, for each frame, the bitmap each flat layer returns from
		/// GetLayerBitmap. FrameCount comes from the resource while bitmaps come from the editor
		/// frames, so the two lists must be aligned when it is built.
		/// </summary>
		public class ImageState
		{
			public Int32 Width;
			public Int32 Height;
			public Int32 FrameCount;
			public List<Bitmap32[]> BitmapData;

			public ImageState( ImageData _image )
			{
				Width = _image.Width;
				Height = _image.Height;
				FrameCount = _image.m_resource.frames.Count;
				BitmapData = new List<Bitmap32[]>();
				
				for ( Int32 i = 0; i < FrameCount; ++i )
				{
					// The layer count, without folders, is the same for every frame; the arrays
					// therefore all have the same length.
					Int32 flatLayerCount = _image.m_resource.adapter<GMSpriteAdapter>().GetFlatLayerList( false ).Count;
					
					BitmapData.Add(new Bitmap32[flatLayerCount]);
					
					ImageFrame imageFrame = _image.Frames[i];
					for ( Int32 j = 0; j < flatLayerCount; ++j )
					{
						Bitmap32 bitmap = imageFrame.GetLayerBitmap(j);
						BitmapData[i][j] = bitmap;
					}
				}
			}
		}
	}
}
