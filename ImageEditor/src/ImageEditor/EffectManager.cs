using System;
using System.Collections.Generic;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.Plugins.ImageEditor.Effects;
using SolbeTec.Plugins.ImageEditor.Tools;
using SolbeTec.FileAPI;

namespace SolbeTec.Plugins.ImageEditor
{
	/// <summary>
	/// Owns the active effect, its settings window and its preview, and runs effects either inline
	/// or one layer at a time through the async queue.
	/// </summary>
	public class EffectManager
	{
		private ImageEditorModule				m_editor;
		private List<IImageEffect>				m_effects;
		private Window							m_effectSettingsDialog;
		private IImageEffect					m_activeEffect;
		private bool							m_bShowPreview;
		private bool							m_bRefreshPreview;
		private Dictionary<string, ContextMenu> m_menuNodes;

		public EffectManager( ImageEditorModule _editor )
		{
			m_editor = _editor;
		}

		public void Initialise( MenuBarEntry _menuBar )
		{
			// Get a list of all the referenced effects.
			RegisterEffects( Assembly.GetCallingAssembly());

			// Menu nodes are shared across effects so effects with the same path segments land in
			// one submenu; the map is only needed while building the menu.
			m_menuNodes = new Dictionary< string, ContextMenu >();

			// Add new menu entries for each effect.
			foreach( IImageEffect effect in m_effects )
			{
				effect.Initialise( m_editor, m_editor.ModulePackage );

				AddMenuEntry( _menuBar, effect );
			}

			// Released after the menu is built; AddMenuEntry must not run again after this point
			// or it will dereference null.
			m_menuNodes = null;

			// Get notifications when the selected frame changes.
			m_editor.Gallery.OnFrameSelected.DoEveryTime( OnSelectedFrameChanged );

			// Get notifications when the selected layer changes.
			m_editor.LayerView.OnLayerSelected.DoEveryTime( OnSelectedLayerChanged );

			// Get notifictions when the active tool changes.
			m_editor.ToolBox.OnToolSelected.DoEveryTime( OnToolSelected );

			// The selection mask feeds both the preview and the apply step, so any selection
			// change has to rebuild the preview.
			m_editor.Selection.OnSelectionChanged.DoEveryTime( OnSelectionChanged );

			ImageData imgData = m_editor.ImageManager.GetImageData();

			// Respond to any events which may modify the model while an effect is in progress
			imgData.OnPreFrameOrderChange.DoEveryTime( CancelEffect );
			imgData.OnPreLayerOrderChange.DoEveryTime( CancelEffect );
			m_editor.ImageManager.OnFrameTextureCreated.DoEveryTime( ( _imgData, _frameIndex ) =>
			{
				// This tells us that a frame or layer has been edited.
				CancelEffect();
			});

			m_editor.OnUndoRedoEvent.DoEveryTime( ( _bUndo ) =>
			{
				// If we press undo or redo whilst an effect is in progress we should cancel it.
				CancelEffect();
			});

			imgData.OnLayerVisibilityChange.DoEveryTime( LayerVisibilityChangeEvent );
		}

		/// <summary>
		/// Only flags the refresh; Process does the actual work on its next call, so several
		/// visibility changes in one pass cost one rebuild.
		/// </summary>
		private void LayerVisibilityChangeEvent( int _layerIndex, bool _bVisible )
		{
			if( m_activeEffect != null && m_activeEffect.ShowPreview )
			{
				m_bRefreshPreview = true;
			}
		}

		public void Process( TimeSpan _deltaTime )
		{
			if( m_bRefreshPreview )
			{
				HandleSelectedImageChange();
				m_bRefreshPreview = false;
			}
		}

		private void AddMenuEntry( MenuBarEntry _menu, IImageEffect _effect )
		{
			string effectPath = _effect.MenuPath;
			string effectName = _effect.EffectName;

			// Use the 'addeffect' menu by default.
			ContextMenu parent = _menu.ContextMenu;

			// See if we've got a sub menu to play with?
			if( !string.IsNullOrEmpty( effectPath ))
			{
				string[] menuNodes = effectPath.Split( '/' );
				foreach( string nodeName in menuNodes )
				{
					ContextMenu node;
					// Nodes are keyed by segment name alone, so a segment name reused at a
					// different depth resolves to the first submenu created under that name.
					if( !m_menuNodes.TryGetValue( nodeName, out node ))
					{
						node = parent.AddLocalisedSubMenu( nodeName );
						m_menuNodes.Add( nodeName, node );
					}
					parent = node;
				}
			}

			parent.AddLocalisedEntry( effectName, () =>
			{
				ActivateEffect( _effect );
			});
		}

		private void RegisterEffects( Assembly _assembly )
		{
			m_effects = new List< IImageEffect >();

			foreach( Type type in _assembly.DefinedTypes )
			{
				// If this is an image eefct...
				if( type.GetInterface( "IImageEffect" ) != null )
				{
					// ...and not the base effect type...
					if( type != typeof( BaseEffect ))
					{
						// ...then create it.
						IImageEffect effect = Activator.CreateInstance( type ) as IImageEffect;
						if( effect != null )
						{
							// Remember it for later.
							m_effects.Add( effect );
						}
					}
				}
			}
		}

		private void ActivateEffect( IImageEffect _effect )
		{
			// Only one effect can be active at a time; a new effect cancels the old one, which
			// also closes the old settings window.
			if( m_activeEffect != null )
			{
				CancelEffect();
			}

			// Stop any playback - don't want to confuse things.
			m_editor.Gallery.StopPlayback();

			// Create a settings panel for the effect.
			Window settingsPanel = _effect.CreateSettingsPanel() as Window;

			// If we have one, setup the effect.
			if( settingsPanel != null )
			{
				m_activeEffect = _effect;
				m_activeEffect.Activate();

				// Then preview it.
				if( m_activeEffect.ShowPreview )
				{
					EnablePreview( true );
				}

				// Suspend any other tools.
				m_editor.ToolBox.SuspendActiveTool();

				// Set before UpdateEffectPreview, which does nothing while this flag is false.
				m_bShowPreview = m_activeEffect.ShowPreview;

				UpdateEffectPreview();

				// And show the settings window to change it.
				m_editor.EditorWindow.AddWindow( settingsPanel );
				m_editor.ModulePackage.WindowManager.SetFocus( settingsPanel, true, false, false );
				m_effectSettingsDialog = settingsPanel;

				// So that we know when the effect window closes.
				m_effectSettingsDialog.OnCloseBegin.DoEveryTime( () =>
				{
					CancelEffect();

					m_effectSettingsDialog = null;
				});
			}
		}

		internal void EffectUpdated()
		{
			if( m_activeEffect == null )
			{
				return;
			}

			// In async mode the preview is only toggled when its state flips, so an unchanged
			// setting does not tear down a preview that is still being filled.
			bool oldBShowPreview = m_bShowPreview;
			// Check if the chosen layer includes a layer we can use.
			bool hasActiveLayer = GetLayerTargetList( m_activeEffect.LayerTargetType ).Count > 0;
			m_bShowPreview = m_activeEffect.ShowPreview && hasActiveLayer;
			if( m_bAsyncEffects )
			{
				if( oldBShowPreview != m_bShowPreview )
				{
					if( m_bShowPreview )
					{
						// Drops any queued preview work before the new preview is built, so stale
						// layer results cannot reach the fresh preview frame.
						CancelAsyncEffect();
					}
					EnablePreview( m_bShowPreview );
				}
			}
			else
			{
				EnablePreview( m_bShowPreview );
			}

			if( m_bShowPreview )
			{
				UpdateEffectPreview();
			}
		}

		internal void CancelEffect()
		{
			if( m_activeEffect != null )
			{
				// Clears the queue before the preview is disposed, so no later callback writes
				// into a destroyed preview frame.
				CancelAsyncEffect();

				EnablePreview( false );
				DeactivateEffect();
			}
		}

		private void DeactivateEffect()
		{
			m_activeEffect.Deactivate();
			m_activeEffect = null;

			// Assumes the dialog is still set; ActivateEffect only sets m_activeEffect together
			// with a dialog.
			m_effectSettingsDialog.Close( eWindowCloseReason.Cancel );
			m_editor.ToolBox.ResumeActiveTool();
		}

		internal void ApplyEffect()
		{
			if( m_activeEffect == null )
			{
				return;
			}

			IImageEffect	effect		= m_activeEffect;
			ImageData		imageData	= m_editor.ImageManager.GetImageData();

			irect	editRegion	= m_editor.SelectionMaskRegion;

			if( editRegion == null )
			{
				// With no selection the effect covers the whole image, and that region is also
				// what the undo command records.
				editRegion = new irect( 0, 0, imageData.Width, imageData.Height );
			}

			// Work out which frames we want to edit.
			IList< int > frameList;
			if( m_activeEffect.ApplyToAllFrames )
			{
				frameList = new List< int >();
				for( int i = 0; i < imageData.FrameCount; i++ )
				{
					frameList.Add( i );
				}
			}
			else
			{
				// Get a list of the frame indices we will the effect to.
				frameList = m_editor.Gallery.SelectedFrames;
			}

			// Layer targets are worked out from the selected frame only, and locked layers are
			// removed, but the same indices are then used on every frame being edited.
			List< int > layerIndices = GetLayerTargetList( effect.LayerTargetType );

			if( layerIndices.Count > 0 )
			{
				if( m_bAsyncEffects )
				{
					// In async mode the effect stays active until the last queued layer finishes;
					// OnAsyncEffectResult then deactivates it.
					ApplyEffectAsync( frameList, layerIndices, false );
				}
				else
				{
					if( layerIndices.Count > 0 )
					{
						// Records the before state of every frame/layer pair so CommitBitmapEdit
						// can build one undo step for the whole edit.
						m_editor.BeginBitmapEdit( frameList, layerIndices);

						foreach( int frameIx in frameList )
						{
							ImageFrame frame = imageData.GetFrame( frameIx );
						
							// Make up our clone bmaps.
							foreach( int layerIx in  layerIndices )
							{
								Bitmap32 src = frame.GetLayerBitmap( layerIx );
								Bitmap32 dst = src.Clone();

								// Apply the effect.
								effect.ApplyEffect( dst, src, m_editor.SelectionMask );
								m_editor.ImageManager.SetDirty( frameIx, layerIx );
							}
						}

						// Create an undo command.
						m_editor.CommitBitmapEdit( editRegion );
					}

					// Closes the panel after a synchronous apply, the same way the async path does
					// when its queue is empty.
					CancelEffect();
				}
			}
		}

		private void EnablePreview( bool _bEnable )
		{
			if( _bEnable == true )
			{
				int selectedFrameIndex = m_editor.Gallery.SelectedFrame;
				m_editor.ImageManager.EnablePreview( selectedFrameIndex );
			}
			else
			{
				m_editor.ImageManager.DisablePreview();
			}
		}

		private void DisablePreview()
		{
			m_editor.ImageManager.DisablePreview();
		}

		/// <summary>
		/// Returns an empty list when the target is Selected and no layer is selected, or when
		/// every candidate layer is locked; callers treat empty as "nothing to do".
		/// </summary>
		private List< int > GetLayerTargetList( eLayerTargetType _layerTargetType )
		{
			ImageData data = m_editor.ImageManager.GetImageData();
			List< int > targeIndexList = new List< int >();
			ImageFrame frame = data.GetFrame( m_editor.Gallery.SelectedFrame );

			switch( _layerTargetType )
			{
				case eLayerTargetType.Selected:
				{
					// Apply the effect to the currently selected layer.
					int selectedLayer = m_editor.LayerView.SelectedLayerIndex;
					if( selectedLayer >= 0 )
					{
						targeIndexList.Add( selectedLayer );
					}
					break;
				}
				case eLayerTargetType.All:
				{
					// Apply the effect to all layers to all frames.
					int numLayers = m_editor.SpriteResource.adapter<GMSpriteAdapter>().flatLayerCount;
					for( int layerIndex = 0; layerIndex < numLayers; layerIndex++ )
					{
						targeIndexList.Add( layerIndex );
					}

					break;
				}
				case eLayerTargetType.Visible:
				{
					int numLayers = m_editor.SpriteResource.adapter<GMSpriteAdapter>().flatLayerCount;
					for( int layerIndex = 0; layerIndex < numLayers; layerIndex++ )
					{
						if( data.GetLayerVisible( layerIndex ))
						{
							targeIndexList.Add( layerIndex );
						}
					}
					break;
				}
			}

			// Eliminate locked layers
			List< int > resultList = new List< int >();
			foreach( int layerIndex in targeIndexList )
			{
				if( data.GetLayerLocked( layerIndex ) == false )
				{
					resultList.Add( layerIndex );
				}
			}

			return resultList;
		}

		private void UpdateEffectPreview()
		{
			if( m_bShowPreview )
			{
				// Get the selected frame.
				int selectedFrameIndex = m_editor.Gallery.SelectedFrame;

				// Get the list of layers to apply the effect to.
				List< int > layerIndices = GetLayerTargetList( m_activeEffect.LayerTargetType );

				if( m_bAsyncEffects )
				{
					List< int > frameList = new List< int >() { selectedFrameIndex };
					ApplyEffectAsync( frameList, layerIndices, true );
				}
				else
				{

					ImageFrame previewSelectedFrame = m_editor.ImageManager.GetFrame( selectedFrameIndex );
					ImageFrame previewTargetFrame = m_editor.ImageManager.GetPreviewFrame();

					foreach( int layerIx in layerIndices )
					{
						Bitmap32 previewSrc = previewSelectedFrame.GetLayerBitmap( layerIx );
						Bitmap32 previewTarget = previewTargetFrame.GetLayerBitmap( layerIx );

						m_activeEffect.ApplyEffect( previewSrc, previewTarget, m_editor.SelectionMask );
						m_editor.ImageManager.SetPreviewDirty( layerIx );
					}
				}
			}
		}

		/// <summary>
		/// Static, so every EffectManager shares one sync/async mode.
		/// </summary>
		private static bool m_bAsyncEffects = true;
		private Queue< AsyncEffectData >	m_layerQueue = new Queue<AsyncEffectData>();
		/// <summary>
		/// A queue of width 1 runs one layer operation at a time; each result starts the next one
		/// from BeginNextOperation.
		/// </summary>
		private IAsyncQueue					m_asyncQueue = new AsyncQueue( 1 );
		private Bitmap8						m_selectionMask;
		private irect						m_effectRegion;
		private bool						m_bPreviewUpdate;

		private class EffectResult
		{
			public int		LayerIndex;
			public Bitmap32	ResultBitmap;

			public EffectResult( int _layerIndex, Bitmap32 _resultBitmap )
			{
				LayerIndex = _layerIndex;
				ResultBitmap = _resultBitmap;
			}
		}

		private List< EffectResult > m_effectResults = new List< EffectResult >();
		private void CancelAsyncEffect()
		{
			if( m_bAsyncEffects )
			{
				m_asyncQueue.Clear();
				m_layerQueue.Clear();
				// Assumes an effect is active; every caller checks m_activeEffect first.
				m_activeEffect.SetInProgress( false, false );
				m_effectResults.Clear();
				m_bPreviewUpdate = false;
			}
		}

		public bool EffectActive
		{
			get
			{
				return m_activeEffect != null;
			}
		}

		private void ApplyEffectAsync( IList< int > _frameList, IList< int > _layerIndices, bool _bPreview )
		{
			CancelAsyncEffect();

			if( _frameList.Count == 0 || _layerIndices.Count == 0 )
			{
				return;
			}

			m_bPreviewUpdate = _bPreview;

			ImageData	imageData	= m_editor.ImageManager.GetImageData();
			Bitmap8		selMask		= m_editor.SelectionMask;
			// Cloned so that later selection edits do not change the mask the queued layers are
			// still using.
			m_selectionMask = selMask != null ? selMask.Clone() : null;
				
			m_effectRegion = m_editor.SelectionMaskRegion;
			if( m_effectRegion == null )
			{
				m_effectRegion = new irect( 0, 0, imageData.Width, imageData.Height );
			}

			foreach( int frame in _frameList )
			{
				GMSpriteFrame source = imageData.GetFrameId( frame );

				for( int ix = 0; ix < _layerIndices.Count; ix++ )
				{
					// Marks the last layer of each frame, so results for a frame are written all
					// at once when that frame finishes.
					bool isFinal = ix == _layerIndices.Count - 1;
					m_layerQueue.Enqueue( new AsyncEffectData( source, _layerIndices[ ix ], isFinal ));
				}
			}

			if( _bPreview == false )
			{
				// The undo step is committed before any async result lands, so it holds the
				// pre-effect bitmaps.
				m_editor.BeginBitmapEdit( _frameList, _layerIndices );
				m_editor.CommitBitmapEdit( m_effectRegion );
			}

			BeginNextOperation();

			// Runs after the first operation is queued; a callback that fires during
			// BeginNextOperation would be overwritten by this call.
			m_activeEffect.SetInProgress( true, _bPreview );
		}

		private bool BeginNextOperation()
		{
			if( m_layerQueue.Count > 0 )
			{
				ImageData iData = m_editor.ImageManager.GetImageData();

				AsyncEffectData data = m_layerQueue.Dequeue();
				Bitmap32 src = iData.GetFrame( data.FrameId ).GetLayerBitmap( data.LayerIndex );
				// Works on clones, so the live frame is untouched until OnAsyncEffectResult writes
				// the results back.
				data.SrcBitmap = src.Clone();
				data.ResultBitmap = src.Clone();

				AsyncEffectOp op = new AsyncEffectOp( m_activeEffect, data, m_selectionMask, OnAsyncEffectResult );
				m_asyncQueue.QueueRequest( op );

				return true;
			}
			return false;
		}

		private void OnAsyncEffectResult( AsyncEffectData _data )
		{
			m_effectResults.Add( new EffectResult( _data.LayerIndex, _data.ResultBitmap ));

			ImageData iData = m_editor.ImageManager.GetImageData();

			// Results pile up until the last layer of the frame arrives. For example, with 3
			// layers the first two are held and all three are written on the third.
			if( _data.FinalLayer )
			{
				ImageFrame outputFrame;
				if( m_bPreviewUpdate )
				{
					// Update the preview frame.
					outputFrame = m_editor.ImageManager.GetPreviewFrame();
					// Update the preview.
					EnablePreview( m_bShowPreview );
				}
				else
				{
					// Write the effect data to the ImageFrame.
					outputFrame = iData.GetFrame( _data.FrameId );
				}

				if( outputFrame != null )
				{
					foreach( EffectResult result in m_effectResults )
					{
						outputFrame.ChangeLayerBitmap( result.LayerIndex, result.ResultBitmap, false );
					}
				}

				m_effectResults.Clear();
			}

			if( BeginNextOperation() == false )
			{
				// Indicate that the effect isn't working any more.
				m_activeEffect.SetInProgress( false, false );

				if( m_bPreviewUpdate == false )
				{
					// Make sure the preview gets cleaned up.
					EnablePreview( false );

					// And get rid of the effect panel etc..
					DeactivateEffect();
				}
			}
		}

		public void Tick()
		{
			// Completed operations are dispatched from Tick, so result callbacks run on the
			// caller's thread and not on a worker.
			m_asyncQueue.DispatchCompletedRequests( -1 );
		}

		private void OnToolSelected( IImageEditorTool _tool )
		{
			// A null tool means the tool was deselected, which does not cancel the effect.
			if( _tool != null )
			{
				CancelEffect();
			}
		}

		private void OnSelectedFrameChanged( int _frameIndex )
		{
			HandleSelectedImageChange();
		}

		private void OnSelectedLayerChanged( int _layerIndex )
		{
			// We only care about the selected layer changing if our effect is targeted at the selected
			// layer.
			if( m_activeEffect != null && m_activeEffect.LayerTargetType == eLayerTargetType.Selected )
			{
				HandleSelectedImageChange();
			}
		}

		private void OnSelectionChanged( bool _bSelectionActive )
		{
			if( m_activeEffect != null )
			{
				UpdateEffectPreview();
			}
		}

		private void HandleSelectedImageChange()
		{
			// If there is an active effect, then we need to update the preview.
			if( m_activeEffect != null )
			{
				// Check if the chosen layer includes a layer we can use.
				bool hasActiveLayer = GetLayerTargetList( m_activeEffect.LayerTargetType ).Count > 0;

				m_bShowPreview = m_activeEffect.ShowPreview && hasActiveLayer;
				if( m_bShowPreview )
				{
					EnablePreview( true );
					UpdateEffectPreview();
				}
				else
				{
					EnablePreview( false );
				}
			}
		}
	}
}
