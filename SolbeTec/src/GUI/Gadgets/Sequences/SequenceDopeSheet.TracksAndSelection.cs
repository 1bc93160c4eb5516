/*
 * Keeps the dope sheet and its bound sequence in step at the track level. It mirrors the visible
 * range into the sequence and looks up per-track models through m_modelMap to drive renaming,
 * selection, expand/collapse and scrolling. It moves the playhead and keys, and it opens
 * asset-explorer popups that create, group or key tracks. Most edits to the sequence run inside
 * UndoManager actions, and new tracks take their colour from m_trackColourRandomizer. Refresh
 * re-reads the whole sequence into the view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SolbeTec.Core.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Explorer;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using Point = SolbeTec.Core.Utils.point;

// ReSharper disable once CheckNamespace
namespace SolbeTec.GUI.Gadgets.Sequences
{
	using Resources = SolbeTec.Resources;
	public partial class SequenceDopeSheet : DopeSheet, ISnappableWidget, ISequenceAnimCurveHost
	{
		/// <summary>
		/// Acts only on VisibleRange changes. m_ignoreRange makes any VisibleRange notification
		/// that arrives while this handler is writing to the sequence return early instead of
		/// re-entering.
		/// </summary>
		private void TracksPropertyChanged( object _sender, PropertyChangedEventArgs _e )
		{
			if ( _e.PropertyName == "VisibleRange" )
			{
				if ( m_ignoreRange )
				{
					return;
				}


				m_ignoreRange = true;

				GMSequence sequence = Sequence;
				Point visibleRange = VisibleRange;

				// Writes a new Resources.Point rather than the dope sheet's own point object; a
				// null range clears the sequence's range.
				sequence.visibleRange = visibleRange == null ? null : new Resources.Point( visibleRange.x , visibleRange.y );

				if ( visibleRange != null )
				{
					// Pulls the head back inside the visible range only when it lies outside. For
					// example, with range (10, 50), a head at 60 becomes 50 and a head at 5
					// becomes 10, while a head at 30 is not written at all.
					float clamp = sequence.headPosition;
					if ( clamp < visibleRange.x || clamp > visibleRange.y )
					{
						sequence.headPosition = MathHelper.Clamp( clamp , visibleRange.x , visibleRange.y );
					}
				}

				m_ignoreRange = false;
			}
		}

		/// <summary>
		/// Starts an in-place rename on the track's model; does nothing when the model map is not
		/// built or has no entry for the track.
		/// </summary>
		public void Rename( GMBaseTrack _res )
		{
			if ( m_modelMap == null )
			{
				return;
			}

			SequenceTrackModel model;
			if ( m_modelMap.TryGetValue( _res , out model ) )
			{
				model.BeginRename();
			}
		}

		/// <summary>
		/// Returns null when the map is missing or the track has no model.
		/// </summary>
		public SequenceTrackModel GetSequenceTrackModel( GMBaseTrack _res )
		{
			SequenceTrackModel model = null;
			m_modelMap?.TryGetValue( _res , out model );

			return model;
		}


		public void ToggleExpandCollapseSelected()
		{
			if ( SelectedTracks == null || SelectedTracks.Count == 0 )
			{
				return;
			}

			// We're going to wrestle with two scenarios here:
			// 1. All selected tracks are closed - expand all
			// 2. Some selected tracks are open  - close all
			bool isClosing = false;

			// do a scan of where we are
			foreach ( IDopeSheetModel model in SelectedTracks )
			{
				// The scan stops at the first expanded track, since one is enough to choose
				// collapsing.
				if ( Hierarchy.IsTrackExpanded( model ) )
				{
					isClosing = true;
					break;
				}
			}

			foreach ( IDopeSheetModel model in SelectedTracks )
			{
				// Passes true (expand) only when no selected track was expanded.
				Hierarchy.ExpandTrack( model , !isClosing );
			}
		}

		/// <summary>
		/// Resolves the track model, then the key by id, and returns quietly if either is missing.
		/// Interop callers also get the parent expanded and the track scrolled into view; local
		/// calls only change the selection.
		/// </summary>
		public void SelectKey( GMBaseTrack _trackId , Guid _keyId , bool _fromInterop )
		{
			SequenceTrackModel model;
			if ( !m_modelMap.TryGetValue( _trackId , out model ) )
			{
				return;
			}

			SequenceDopeSheetKey key;
			if ( !model.KeyframesById.TryGetValue( _keyId , out key ) )
			{
				return;
			}

			Tracks.SelectKey( key );

			if ( _fromInterop )
			{
				if ( model.Parent != null )
				{
					Hierarchy.ExpandTrack( model.Parent , true );
				}
			}


			if ( _fromInterop )
			{
				Hierarchy.ScrollToTrack( model );
			}
		}

		/// <summary>
		/// Tracks without a model are ignored. The parent is expanded only when asked, and
		/// scrolling happens only for interop calls before the selection is applied.
		/// </summary>
		public void SelectTrack( GMBaseTrack _trackId , bool _forceAdditive = false , bool _expandParent = false , bool _fromInterop = false )
		{
			SequenceTrackModel model;
			if ( m_modelMap.TryGetValue( _trackId , out model ) )
			{
				// force expand so the user can see it.
				if ( _expandParent && model.Parent != null )
				{
					Hierarchy.ExpandTrack( model.Parent , true );
				}

				// Interop calls will automatically scroll to the track
				if ( _fromInterop )
				{
					Hierarchy.ScrollToTrack( model );
				}

				Tracks.SelectTrack( model , _forceAdditive , _fromInterop );
			}
		}

		public void DeselectTrack( GMBaseTrack _trackId , bool _forceAdditive )
		{
			SequenceTrackModel model;
			if ( m_modelMap.TryGetValue( _trackId , out model ) )
			{
				Tracks.DeselectTrack( model , _forceAdditive );
			}
		}

		/// <summary>
		/// Mirrors SelectKey's two lookups but only deselects, with no expanding or scrolling.
		/// </summary>
		public void DeselectKey( GMBaseTrack _trackId , Guid _keyId )
		{
			SequenceTrackModel model;
			if ( !m_modelMap.TryGetValue( _trackId , out model ) )
			{
				return;
			}

			SequenceDopeSheetKey key;
			if ( !model.KeyframesById.TryGetValue( _keyId , out key ) )
			{
				return;
			}

			Tracks.DeselectKey( key );
		}

		/// <summary>
		/// Moves the selection one step through the flattened hierarchy in the direction of _dir's
		/// sign, starting from the outermost selected track on that side.
		/// </summary>
		public void SelectAdjacentTrack( int _dir , bool _additive )
		{
			if ( Sequence.tracks == null || Sequence.tracks.Count == 0 )
			{
				return;
			}

			GMBaseTrack nextTrack = null;

			if ( SelectedTracks != null && SelectedTracks.Count != 0 )
			{
				GMSequenceAdapter seqAdapter = Sequence.adapter<GMSequenceAdapter>();

				// Starts at the opposite extreme so the loop finds the largest index when moving
				// down and the smallest when moving up. For example, with indices 2 and 5
				// selected, _dir = 1 asks for index 6 and _dir = -1 asks for index 1. A zero _dir
				// never updates idx, so it stays at int.MaxValue.
				int idx = _dir > 0 ? int.MinValue : int.MaxValue;

				foreach ( IDopeSheetModel model in SelectedTracks )
				{
					int thisIdx = model.Resource.adapter<GMTrackAdapter>().indexInHierarchy();
					if ( ( _dir > 0 && idx < thisIdx ) || ( _dir < 0 && idx > thisIdx ) )
					{
						idx = thisIdx;
					}
				}

				nextTrack = seqAdapter.getTrackAtHierarchyIndex( idx + _dir );
			}
			else
			{
				// With nothing selected, the first top-level track is chosen instead.
				nextTrack = Sequence.tracks.First();
			}

			// When no track comes back for the computed index, the selection is left unchanged.
			if ( nextTrack == null )
			{
				return;
			}

			// Passes _additive as the force-additive flag and asks for the parent to be expanded.
			// SelectTrack only scrolls for interop calls, so the scroll below is done explicitly.
			SelectTrack( nextTrack , _additive , true );

			SequenceTrackModel nextModel;
			if ( m_modelMap.TryGetValue( nextTrack , out nextModel ) )
			{
				Hierarchy.ScrollToTrack( nextModel );
			}
		}

		/// <summary>
		/// Forwards each pin's selection event to this dope sheet's own OnPinSelected.
		/// </summary>
		private void PinAdded( DopeSheetPin _pin )
		{
			_pin.OnPinSelected.DoEveryTime( TriggerOnPinSelected );
		}

		private void PinRemoved( DopeSheetPin _pin )
		{
			// Unsubscribes the same method group added in PinAdded.
			_pin.OnPinSelected.Remove( TriggerOnPinSelected );
		}

		private void TriggerOnPinSelected()
		{
			// Fires only when something is subscribed.
			if ( OnPinSelected.HasListeners )
			{
				OnPinSelected.Throw();
			}
		}

		public IProvideIDE GetModuleOwner()
		{
			return Owner as IProvideIDE;
		}

		public void MovePlayhead( float _delta )
		{
			// Clamps the moved head to the range 0 to the sequence length; for example, a head of
			// 9.5 moved by 1 in a length-10 sequence lands on 10.
			float head = Sequence.headPosition + _delta;
			head       = MathHelper.Clamp( head , 0f , Sequence.length );
			Sequence.headPosition = head;
		}

		public void MoveSelectedKeys( float _delta )
		{
			if ( SelectedKeys == null || SelectedKeys.Count == 0 )
			{
				return;
			}

			// Set inside the undo action when TryMoveKeys fails, so the recorded step can be
			// thrown away afterwards and a failed move leaves no undo entry.
			bool cancelAction = false;
			List<GMBaseTrack> keyTracks = GetSelectedKeyTracks();
			UndoManager.DoUndoableAction( "Moved keyframe(s)" , keyTracks , () =>
			{
				// Passes a copy of the selection, so TryMoveKeys works on a fixed list.
				if ( TryMoveKeys( _delta , SelectedKeys.ToList() ) )
				{
					UpdateSelectedKeyTracks();
				}
				else
				{
					cancelAction = true;
				}
			} );

			if ( cancelAction )
			{
				UndoManager.DiscardLastAction();
			}
		}

		/// <summary>
		/// Opens a resource picker at the mouse. With a target track, picking an asset replaces the
		/// keyframe at _headPos; without one, it creates a new resource track.
		/// </summary>
		public void ShowAddTracksWindow( GMBaseTrack _targetTrack , float _headPos )
		{
			GMSequence seq = BoundObject as GMSequence;
			if ( seq == null )
			{
				YYDebug.BreakDebugger();
				Log.WriteLine( eLog.Critical , "Cannot toggle Add Tracks, no bound sequence" );
				return;
			}

			IProvideIDE module = GetModuleOwner();
			if ( module == null )
			{
				Log.WriteLine( eLog.Critical , "SequenceDopeSheet has no IModule owner" );
				return;
			}

			AssetExplorer assetExplorer = new AssetExplorer( module , "SequenceDopeSheet_SelectResource" );
			ResourceListViewParams param = new ResourceListViewParams( module , GMSequenceAdapter.SupportedResources , new ResourceBase[] { seq } );
			param.AddNew                = false;
			param.AddNone               = false;

			if ( _targetTrack != null )
			{
				// Folders are excluded; only resource types the target track can key are offered.
				param.FilterFunction = _res => _res != null && _res != null && !( _res is GMFolder ) && _targetTrack.adapter<GMTrackAdapter>().canAddKeyOfType( _res.GetType() );
			}
			else
			{
				// Without a target track, the filter offers resources the sequence adapter
				// accepts.
				param.FilterFunction = _res => _res != null && _res != null && !( _res is GMFolder ) && seq.adapter<GMSequenceAdapter>().canAddResource( _res );
			}

			ListViewItem[] items = ResourcesHelper.BuildResourceListView( param, null ).ToArray();
			foreach ( ListViewItem loopitem in items )
			{
				assetExplorer.AddChildGadget( loopitem );
			}

			assetExplorer.OnItemSelected.DoEveryTime( _item =>
			{
				ResourceBase parent = _item.Tag as ResourceBase;
				
				GMResourceTrack track;

				if ( _targetTrack != null )
				{
					// Don't add 0 length assets.
					float length = parent.adapter<IDEResourceAdapter>().getAssetDuration();
					// Removes any keyframe at the head before adding one, giving the new key a
					// length of at least 1; for example, an asset duration of 0 becomes 1, while
					// 3.5 stays 3.5.
					_targetTrack.adapter<GMTrackAdapter>().removeKeyframe( _headPos , false );
					_targetTrack.adapter<GMTrackAdapter>().addKeyframe( _headPos , 0 , parent , false , Math.Max( length , 1f ) , false );
				}
				else
				{
					// Create the track
					track = seq.adapter<GMSequenceAdapter>().createResourceTrack( parent , _headPos );
					track.adapter<GMTrackAdapter>().setTrackColour( m_trackColourRandomizer.NextColour() );

					List<GMBaseTrack> selectedBaseTracks = SelectedTracks?.Select( i => i.Resource ).Where(i => i != null).ToList();

					// When exactly one group track is selected, the new track goes at the top of
					// that group; any other selection places it near the uppermost selected item.
					if ( selectedBaseTracks != null && selectedBaseTracks.Count == 1 && selectedBaseTracks[0] is GMGroupTrack groupTrack )
					{
						if ( groupTrack.tracks == null )
						{
							groupTrack.tracks = new ResourceList<GMBaseTrack>();
						}

						UndoManager.DoUndoableAction( "Add track" , groupTrack , () =>
						{
							groupTrack.tracks.Insert( 0 , track );
							// Assigning the list back to the same property makes its setter run.
							groupTrack.tracks = groupTrack.tracks;
							track.adapter<GMTrackAdapter>().setParameter( "position" , _headPos , 0 , 0f , true );
							track.adapter<GMTrackAdapter>().setParameter( "position" , _headPos , 1 , 0f , true );
						} );

						// Expands the group so the inserted track shows.
						Hierarchy.ExpandTrackHierarchyItem( groupTrack, true );
					}
					else
					{
						SequenceHelper.AddTrackNearUppermostItem( selectedBaseTracks , track , seq , true );
					}

					// Raised only on the new-track path, not when keying an existing track.
					OnAssetTrackAdded.Throw( track , parent );
				}
			} );

			assetExplorer.ActivateOffsetX = 0;
			assetExplorer.ActivateAtMouse();
		}

		/// <summary>
		/// Duplicates the selected tracks in one undo step, copying only the roots of any selected
		/// subtrees.
		/// </summary>
		public void DuplicateSelectedTracks()
		{
			if ( SelectedTracks == null || SelectedTracks.Count == 0 )
			{
				return;
			}

			// Orders the copies by hierarchy position.
			List<GMBaseTrack> copyTracks = SelectedTracks.Select( (i) => i.Resource ).OrderBy( ( _copyItem ) => _copyItem.adapter<GMTrackAdapter>().indexInHierarchy() ).ToList();

			// don't duplicate children. Only have root tracks. They'll be picked up for copying by their parents.
			for ( int i = copyTracks.Count - 1; i >= 0; i-- )
			{
				GMBaseTrack copy       = copyTracks[i];
				GMTrackAdapter adapter = copy.adapter<GMTrackAdapter>();
				// Drops a track when its adapter reports it as a child of another selected track.
				// For example, with group G and its child C both selected, only G is kept and C is
				// copied along with it.
				if ( copyTracks.Any( ( _item ) => _item != copy && adapter.isChildOf( _item ) ) )
				{
					copyTracks.RemoveAt( i );
				}
			}

			// The undo action records the copied tracks, their parents and the sequence.
			IList<ResourceBase> createRefs = new List<ResourceBase>();

			// we might need access to the parent resource. Also, always have access to the Seq - this is how drag and drop's handled with setting parent, too.
			if ( copyTracks.Any() )
			{
				foreach ( GMBaseTrack copy in copyTracks )
				{
					createRefs.Add( copy );

					if ( copy.parentTrack != null )
					{
						createRefs.Add( copy.parentTrack );
					}
				}
			}

			createRefs.Add( Sequence );

			// The same tracks serve as sources and as targets, held in a separate list.
			List<GMBaseTrack> targetTracks = copyTracks.ToList();

			UndoManager.DoUndoableAction( "Duplicate tracks" , createRefs , () =>
			{
				PasteTracks( copyTracks , targetTracks );
			} );
		}

		/// <summary>
		/// Lists the component track types from SequenceExtensionManager, keeping each type in the
		/// item's Tag, and creates the picked one.
		/// </summary>
		public void ShowAddComponentTracksWindow()
		{
			GMSequence seq = Sequence;
			if ( seq == null )
			{
				YYDebug.BreakDebugger();
				Log.WriteLine( eLog.Critical , "Cannot toggle Add Components, no bound sequence" );
				return;
			}

			IProvideIDE module = GetModuleOwner();
			if ( module == null )
			{
				Log.WriteLine( eLog.Critical , "SequenceDopeSheet has no IModule owner" );
				return;
			}

			AssetExplorer assetExplorer = new AssetExplorer( module , "SequenceDopeSheet_SelectComponent" );

			foreach ( ComponentTrackDescriptor desc in SequenceExtensionManager.GetComponentTrackDescriptors() )
			{
				ListViewItem item = new ListViewItem( desc.Icon , desc.LocalisedName );
				item.Tag = desc.TrackType;
				assetExplorer.AddChildGadget( item );
			}

			assetExplorer.OnItemSelected.DoEveryTime( _item =>
			{
				Type trackType = _item.Tag as Type;
				if ( trackType == null )
				{
					YYDebug.BreakDebugger( "Null component track type in descriptor, cannot create track" );
					return;
				}

				GMBaseTrack track = seq.adapter<GMSequenceAdapter>().createTrack( trackType );
				if ( track == null )
				{
					return;
				}

				Colour colour = m_trackColourRandomizer.NextColour();
				track.adapter<GMTrackAdapter>().setTrackColour( colour );
				// A new group track absorbs every selected track. Each is detached from its old
				// parent first, and all take the group's colour.
				GMGroupTrackAdapter groupAdapter = track.adapter<GMTrackAdapter>() as GMGroupTrackAdapter;
				if ( groupAdapter != null )
				{
					GMBaseTrack[] selectedTracks = SelectedTracks?.Select(m => ((SequenceTrackModel)m).Track).ToArray();
					if ( selectedTracks != null && selectedTracks.Length > 0 )
					{
						foreach ( GMBaseTrack selected in selectedTracks )
						{
							selected.adapter<GMTrackAdapter>().removeFromParent( false );
						}

						groupAdapter.addTracks( selectedTracks );
						foreach ( GMBaseTrack t in selectedTracks )
						{
							t.adapter<GMTrackAdapter>()?.setTrackColour( colour );
						}
					}

					// immediately go into editing
					groupAdapter.shouldDisplayRenamePrompt = true;
				}

				// The track is added to the list before the undo action assigns the list to the
				// sequence.
				ResourceList<Resources.GMBaseTrack> tracks = seq.tracks ?? new Resources.ResourceList<GMBaseTrack>();
				tracks.Add( track );
				UndoManager.DoUndoableAction( "Add component track" , seq , () =>
				{
					seq.tracks = tracks;
				} );

				seq.adapter<GMSequenceAdapter>().onPostTrackCreate( trackType , track );
			} );

			assetExplorer.ActivateAtMouse();
		}

		/// <summary>
		/// Same creation path as the component popup, but returns the new track, or null when the
		/// type is null or creation fails.
		/// </summary>
		public GMBaseTrack CreateNewComponentTrack( Type trackType )
		{
			GMSequence sequence = Sequence;

			if ( trackType == null )
			{
				YYDebug.BreakDebugger( "Null component track type in descriptor, cannot create track" );
				return null;
			}

			GMBaseTrack track = sequence.adapter<GMSequenceAdapter>().createTrack( trackType );
			if ( track == null )
			{
				return null;
			}

			Colour colour = m_trackColourRandomizer.NextColour();
			track.adapter<GMTrackAdapter>().setTrackColour( colour );
			GMGroupTrackAdapter groupAdapter = track.adapter<GMTrackAdapter>() as GMGroupTrackAdapter;
			if ( groupAdapter != null )
			{
				GMBaseTrack[] selectedTracks = SelectedTracks?.Select( m => ( (SequenceTrackModel)m ).Track ).ToArray();
				if ( selectedTracks != null && selectedTracks.Length > 0 )
				{
					// Ignore parameter tracks when inserting new group creation of component track.
					// Don't move the parameter track into the new component group, because it can easily mean
					// duplicate param tracks would be created for any and every component trakc created.
					if ( !selectedTracks.Any( t => t.adapter<GMTrackAdapter>().isParameterTrack ) )
					{
						foreach ( GMBaseTrack selected in selectedTracks )
						{
							selected.adapter<GMTrackAdapter>().removeFromParent( false );
						}

						groupAdapter.addTracks( selectedTracks );
						foreach ( GMBaseTrack t in selectedTracks )
						{
							t.adapter<GMTrackAdapter>()?.setTrackColour( colour );
						}
					}
				}

				// immediately go into editing
				groupAdapter.shouldDisplayRenamePrompt = true;
			}

			ResourceList<GMBaseTrack> tracks = sequence.tracks ?? new ResourceList<GMBaseTrack>();
			tracks.Add( track );
			UndoManager.DoUndoableAction( "Add component track" , sequence , () =>
			{
				sequence.tracks = tracks;
			} );

			// Runs after the track is part of the sequence.
			sequence.adapter<GMSequenceAdapter>().onPostTrackCreate( trackType , track );

			return track;
		}

		/// <summary>
		/// With a selection, this defers to the grouping command. Otherwise it inserts a new group
		/// at index 0, names and colours it, and starts a rename, all in one undo step.
		/// </summary>
		public void CreateNewGroupTrack()
		{
			// grouping will still add a group, based on whatever was selected
			if ( SelectedTracks != null && SelectedTracks.Count != 0 )
			{
				Command.execute( "sequence_editor_group_selected" );
				return;
			}

			GMBaseTrack group = SequenceExtensionManager.CreateGroup( true );

			if ( group != null )
			{
				UndoManager.DoUndoableAction( "Create group" , Sequence , () =>
				{
					Sequence.adapter<GMSequenceAdapter>().insertTrack( group , 0 );

					group.name = Language.GetString( "SequenceTrackGroupName" );

					// Implicit and immediate track colour.
					Colour colour = m_trackColourRandomizer.NextColour();
					group.adapter<GMTrackAdapter>().setTrackColour( colour );

					Sequence.adapter<GMSequenceAdapter>().onPostTrackCreate( group.GetType() , group );

					// Rename only acts if m_modelMap already holds a model for the new group.
					Rename( group );
				} );
			}
		}

		public void CreateNewClippingMaskTrack()
		{
			Type type = null;
			// Matches the descriptor by its type's name. If none matches, type stays null and
			// CreateNewComponentTrack returns null, so nothing is expanded.
			foreach ( ComponentTrackDescriptor desc in SequenceExtensionManager.GetComponentTrackDescriptors() )
			{
				if ( desc.TrackType.Name == "GMClipMaskTrack" )
				{
					type = desc.TrackType;
					break;
				}
			}

			GMBaseTrack track = CreateNewComponentTrack( type );
			if ( track != null )
			{
				Hierarchy?.ExpandTrackHierarchyItem( track , true );
			}
		}

		/// <summary>
		/// Does nothing unless a GMSequence is bound; otherwise it re-reads range, length, tracks,
		/// events, moments, head, title and time units.
		/// </summary>
		public void Refresh()
		{
			GMSequence seq = BoundObject as GMSequence;
			if ( seq == null )
			{
				return;
			}

			UpdateVisibleRange( seq );
			UpdateLength( seq );
			UpdateTracks( seq );
			UpdateEvents( seq );
			UpdateMoments( seq );
			UpdateHead( seq );
			UpdateName( seq );
			UpdateTimeUnits();
		}

		private void UpdateName( GMSequence _sequence )
		{
			const string TITLE = "Sequence_Dopesheet_TitleBar";
			// The title comes from a localised template filled with the sequence name and the
			// project name.
			SnappableDesktopTitle = Language.GetString( TITLE , _sequence.name , _sequence.project.name );
		}
	}
}
