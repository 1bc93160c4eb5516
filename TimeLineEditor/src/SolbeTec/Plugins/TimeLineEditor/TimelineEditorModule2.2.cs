/*
 * Adds a timeline editor module that registers three timeline commands once per process. It
 * forwards a resource-list parameter to the script editor, and it creates, copies, pastes,
 * duplicates, re-steps and removes timeline moments. New moments come from a popup whose accepted
 * step is passed to AddMoment, which appends a moment with an empty event at that step. The
 * per-moment context menu's actions share a static copy buffer and source timeline across all
 * module instances. Paste and step changes batch file work into a source-control action, and they
 * suspend the project watcher for the timeline while its moment list is rewritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CorePlugins.Attributes;
using Utils;

namespace SolbeTec.Plugins.TimeLineEditor
{
	[Module("Timeline Editor 2", "Allows you to edit timelines")]
	public sealed class TimelineEditorModule2 : IProvideIDE, IDisposable, SolbeTec.KeyboardShortcuts.IShortcutContext
	{
		/// <summary>
		/// Set by Initialise; EditStep later passes its WindowManager to the merge, so Initialise
		/// must run before any context-menu action.
		/// </summary>
		public ModulePackage	Package		{ get; private set; }

		/// <summary>
		/// Registers the commands only on the first call in the process, because the flag is
		/// static. If the first parameter is a list of resources, it hands all parameters to the
		/// script editor command.
		/// </summary>
		public void Initialise( ModulePackage _ide )
		{
			this.Package = _ide;

			if	( !initializedTE2Commands )
			{
				// Initialise commands.
				Command.add( GMTimeline_CreateNewDocumentCommand,		"g_gmtimeline_create_new_document",     "gmtimeline_create_new_document",       "",	"function" );
				Command.add( GMTimeline_DeleteDocumentCommand,			"g_gmtimeline_delete_document",         "gmtimeline_delete_document",           "",	"function" );
				Command.add( GMTimeline_DocumentContextMenu,			"g_gmtimeline_document_context_menu",   "gmtimeline_document_context_menu",     "",	"function" );

				initializedTE2Commands = true;
			}

			// check the params and see if we've got a resource to show.
			System.Collections.Generic.IReadOnlyList<SolbeTec.Resources.ResourceBase> resource = _ide.Params.FirstOrDefault() as System.Collections.Generic.IReadOnlyList<SolbeTec.Resources.ResourceBase>;
			if	( resource != null )
				Command.execute( "open_script_editor", _ide.Params );
		}
		
		/// <summary>
		/// Proposes the next free step, which is one past the highest existing step. Accepting the
		/// popup adds a moment of the project's current DnD type at the chosen step. With no focus
		/// parent (the context menu's Add entry passes null), the popup opens at the mouse.
		/// Otherwise it is right-aligned just under the parent's content rectangle.
		/// </summary>
		public void GMTimeline_CreateNewDocumentCommand( SolbeTec.Resources.ResourceBase asset, SolbeTec.GUI.GUIBase focusParent )
		{
			SolbeTec.Resources.GMTimeline timeline = (SolbeTec.Resources.GMTimeline)asset;

			// For example, moments at steps 0, 5 and 3 give 6, and an empty list gives 0; the
			// max-based form skips gaps rather than filling them.
			int index = timeline.momentList.Count > 0 ? timeline.momentList.Max( m => m.moment ) + 1 : 0;
			MomentPopupWindow moment = new MomentPopupWindow( timeline, index, true );
			// Registered with DoEveryTime, so each accept adds one moment; the popup closes itself
			// after accepting.
			moment.OnAccept.DoEveryTime( ( int _step ) => AddMoment( timeline, SolbeTec.Resources.ProjectInfo.isDnD, _step ) );

			float scaling	= moment.DPIPixelToScreenConversion;
			float width		= 200f * scaling;
			float height	= 84f * scaling;
			float padding	= 2f * scaling;
			
			SolbeTec.Core.Utils.point pos = new SolbeTec.Core.Utils.point( width, height );
			if	( focusParent == null )
				moment.ActivateAtMouse( pos, true );
			else
			{
				SolbeTec.Core.Utils.rect parentRect = focusParent.AbsoluteContentRect;
				// For example, with scaling 1, a parent right edge of 500 and bottom of 100 place
				// the popup's corner at (300, 102).
				float x = parentRect.right - width;
				float y = parentRect.bottom + padding;
				moment.ActivateAt( new SolbeTec.Core.Utils.point( x, y ), pos, true, false );
			}
		}

		/// <summary>
		/// Walks from the event to its moment and timeline through parent links; the casts throw if
		/// the asset is not an event under a moment under a timeline. The moment is removed from
		/// the list in place, deleted, and then a change on momentList is raised.
		/// </summary>
		private void GMTimeline_DeleteDocumentCommand( SolbeTec.Resources.ResourceBase _asset )
		{
			SolbeTec.Resources.GMEvent asset = (SolbeTec.Resources.GMEvent)_asset;
			SolbeTec.Resources.GMMoment moment = (SolbeTec.Resources.GMMoment)asset.parent;
			SolbeTec.Resources.GMTimeline timeline = (SolbeTec.Resources.GMTimeline)moment.parent;
			
			timeline.momentList.Remove( moment );
			moment.Delete();
			
			timeline.Throw_Change( "momentList", null, true );
		}
		/// <summary>
		/// Builds the menu for one moment. The local functions below capture timeline and moment,
		/// so every entry acts on the moment that was right-clicked.
		/// </summary>
		private void GMTimeline_DocumentContextMenu( SolbeTec.Resources.ResourceBase _asset, SolbeTec.GUI.GUIBase _focusParent )
		{
			SolbeTec.Resources.GMEvent asset = (SolbeTec.Resources.GMEvent)_asset;
			SolbeTec.Resources.GMMoment moment = (SolbeTec.Resources.GMMoment)asset.parent;
			SolbeTec.Resources.GMTimeline timeline = (SolbeTec.Resources.GMTimeline)moment.parent;

			SolbeTec.GUI.Gadgets.ContextMenu menu = new SolbeTec.GUI.Gadgets.ContextMenu();
			menu.AddLocalisedEntry( "TE2_TimeLine_ContextMenu_AddMoment", ( ) => GMTimeline_CreateNewDocumentCommand( timeline, null ) );
			menu.AddSeparator();
			menu.AddLocalisedEntry( "TE2_TimeLine_ContextMenu_CutMoments",	 // Cut
									delegate()
									{
										// Cut buffers the moment first and then deletes it as the
										// completion step, so the buffer holds the file contents
										// before the moment goes.
										BufferMoments ( DeleteMoment, false );
									} );
			menu.AddLocalisedEntry( "TE2_TimeLine_ContextMenu_CopyMoments" ,	 // Copy
									delegate()
									{
										BufferMoments ( null, false );
									} );
			SolbeTec.GUI.Gadgets.MenuEntry pasteMoments = menu.AddLocalisedEntry( "TE2_TimeLine_ContextMenu_PasteMoments",	 // Paste
																					  delegate()
																					  {
																						  PasteMoments();
																					  } );
			menu.AddLocalisedEntry( "TE2_TimeLine_ContextMenu_Duplicate",	 // Duplicate
									delegate()
									{
										// Snapshots the current buffer and its source timeline so
										// that duplicating does not lose what was copied earlier;
										// both are restored once the paste completes.
										List<MomentCopy> copyBuffer = new List<MomentCopy>( CopyBuffer );
										SolbeTec.Resources.GMTimeline copyBufferId = CopyBufferId;
										// Passing true makes the buffered copy target the next
										// free step instead of the moment's own step, so the paste
										// creates a new moment.
										BufferMoments ( ( ) =>
													    {
														    PasteMoments( ( ) =>
														                  {
															                  CopyBuffer = copyBuffer;
															                  CopyBufferId = copyBufferId;
														                  } );
													    }, true );
										timeline.Throw_Change( "momentList", null, true );
									} );
			menu.AddSeparator();
			menu.AddLocalisedEntry( "TE2_TimeLine_ContextMenu_EditStep",	  // Edit step
									delegate( )
									{
										// The step is captured when the menu opens; EditStep finds
										// the moment by this value.
										int oldStep = moment.moment;
										MomentPopupWindow popup = new MomentPopupWindow( timeline, oldStep, false, "TE2_TimeLine_ContextMenu_EditStep" );
										popup.OnAccept.DoEveryTime( ( int step ) => EditStep( oldStep, step ) );

										float scaling	= popup.DPIPixelToScreenConversion;
										float width		= 200f * scaling;
										float height	= 84f * scaling;

										popup.ActivateAtMouse( new SolbeTec.Core.Utils.point( width, height ), true );
									} );
			// Converts the moment's DnD type through the timeline adapter, then opens the object
			// editor on the timeline and the moment's event. The label is given the localised
			// visual event type name as an argument.
			menu.AddLocalisedEntry( "TE2_TimeLine_ConvertType",				  // Convert moment
									delegate()
									{
										timeline.adapter<SolbeTec.Resources.GMTimelineAdapter>()
											.ConvertMomentDndType( moment, ( _closedAnyTabs ) => Command.execute( "open_object_editor", 
																												  new List<SolbeTec.Resources.ResourceBase>( ) { timeline, moment.evnt } ) );
									} ).LocalisationArguments = new string[] { SolbeTec.Core.Utils.Language.GetString( "ObjectEditor_EventTypeGMLVisual" ) };
			menu.AddSeparator();
			menu.AddLocalisedEntry( "TE2_TimeLine_ContextMenu_RemoveMoments", // Remove
									delegate()
									{
										DeleteMoment();
									} );
			
			// The paste entry is enabled whenever the static buffer holds anything, including a
			// copy taken from another timeline.
			pasteMoments.Active = CopyBuffer != null && CopyBuffer.Any( );
			menu.ActivateMenuAtMousePos( _focusParent, false );

			#region Copy, Paste & Delete moments

			// Replaces the buffer with a single copy of the clicked moment and records the
			// timeline it came from. When duplicating, the target is one past the highest step
			// (steps 0 and 4 give 5); otherwise it is the moment's own step. The completion runs
			// synchronously once the file is loaded.
			void BufferMoments( System.Action _onComplete, bool isDuplicating )
			{
				if	( timeline == null || timeline.momentList == null )
					return;
				
				CopyBuffer.Clear();
				CopyBufferId = timeline;
				int tempIndex = 
					isDuplicating ? timeline.momentList.Any( ) ? timeline.momentList.Max( m => m.moment ) + 1 : 0 :
									moment.moment;
				MomentCopy copy = new MomentCopy( moment, tempIndex );
				CopyBuffer.Add( copy );
				copy.LoadFileInMemory( timeline );

				if	( _onComplete != null )
					_onComplete();
			}
			// Writes each buffered moment's code into this timeline through one source-control
			// action. The moments themselves are added only when that action completes.
			void PasteMoments( System.Action _onComplete = null )
			{
				// Nothing to paste.
				if	( timeline == null || timeline.momentList == null || !CopyBuffer.Any() ) 
					return;
				
				SolbeTec.FileAPI.SourceControlAction sca = new SolbeTec.FileAPI.SourceControlAction("Copy timeline scripts");

				foreach	( MomentCopy copy in CopyBuffer )
				{
					// The copy's StepDelta is the target step; it is kept in TempFileIndex so
					// addMoments can create the moment at the same step later.
					int _step = copy.StepDelta;
					copy.TempFileIndex = _step;
					
					string eventPath = GetMomentPath(_step);
					
					// If theres no event there yet for this moment, lets write and store one.
					if ( !timeline.momentList.Any( _m => _m.moment == copy.Moment.moment ) )
					{
						sca.AddNewTextFile( eventPath, copy.FileContents );
						continue;
					}
					
					// The source path is resolved against the buffer's source timeline, so pasting
					// into a different timeline reads from the directory where the moment was
					// copied.
					string soucePath = GetMomentPath(copy.Moment.moment, CopyBufferId);
					
					// If theres already an event, let's override it.
					foreach ( KeyValuePair<string, string> file in SolbeTec.DnD.DnDManager.GetAssociatedFiles( soucePath, eventPath ) )
						sca.CopyFile( file.Key, file.Value );
						
					// An unsaved open document takes precedence over the file on disk, so pending
					// edits are carried into the pasted moment.
					if ( SolbeTec.Utils.DocumentHelper.IsDocumentInMemory( soucePath ) )
					{
						sca.AddNewTextFile( eventPath, SolbeTec.Utils.DocumentHelper.GetDocumentText( soucePath ) );
					}
					else
					{
						sca.CopyFile( soucePath, eventPath );
					}
				}

				// Runs after the source-control action completes. It adds each moment at its
				// stored step, resets TempFileIndex to -1, saves the timeline, runs the caller's
				// completion (Duplicate's buffer restore), and then resumes watching the timeline.
				Action addMoments = ( ) =>
								    {
									    foreach ( MomentCopy copy in CopyBuffer )
									    {
										    AddMoment( timeline, copy.IsDnD, copy.TempFileIndex );
										    copy.TempFileIndex = -1;
									    }

									    SolbeTec.IDE.SaveSelectedResources( new List<SolbeTec.Resources.ResourceBase>()
									                                          {
									                                              timeline
									                                          } );

									    if	( _onComplete != null )
											_onComplete();
										
									    SolbeTec.Resources.ProjectInfo.Current.Watcher.UnignoreResource( timeline );
								    };
				
				sca.OnCompleted.DoEveryTime( ( _desc, _data ) => addMoments() );
				// The timeline stays ignored until addMoments runs, so it remains ignored if the
				// action never reports completion.
				SolbeTec.Resources.ProjectInfo.Current.Watcher.IgnoreResource( timeline );
				sca.End( false );
				
				timeline.Throw_Change( "momentList", null, true );
			}
			
			// The moment is deleted only if it was actually in the list. The list is then written
			// back through the momentList property, and the watcher is suspended around the
			// change. Null-conditional calls let this run on a timeline with no project or
			// watcher.
			void DeleteMoment( )
			{
				timeline.project?.Watcher?.IgnoreResource( timeline );
				SolbeTec.Resources.ResourceList<SolbeTec.Resources.GMMoment> moments = timeline.momentList;
				if	( moments.Remove( moment ) )
					moment.Delete();
				timeline.momentList = moments;
				
				timeline.project?.Watcher?.UnignoreResource( timeline );
			}
			
			// Builds "moment_<step>" with a .js or .gml extension under the project directory and
			// the timeline's directory; step 3 in a non-ECMA project gives moment_3.gml. With no
			// timeline argument, the captured timeline is used.
			string GetMomentPath( int _step, SolbeTec.Resources.GMTimeline _timeline = null )
			{
				string path = "moment_" + _step + ( SolbeTec.Resources.ProjectManager.Current.isEcma ? ".js" : ".gml" );
				return SolbeTec.Resources.FileIO.PathCombine( SolbeTec.Resources.ProjectManager.CurrentProjectDir, ( _timeline ?? timeline ).GetDirectory( ), path );
			}
			#endregion

			#region Edit Step

			// Negative steps are clamped to 0. If another moment already uses the new step, the
			// user is asked to merge; otherwise the step is changed directly. The work is done on
			// a copy of the list, which is assigned back to the timeline at the end.
			void EditStep( int _oldStep, int _newStep )
			{
				// Mute negative values.
				if	( _newStep < 0 )
					_newStep = 0;
											
				SolbeTec.Resources.ResourceList<SolbeTec.Resources.GMMoment> moments = new SolbeTec.Resources.ResourceList<SolbeTec.Resources.GMMoment>( timeline.momentList );
				
				SolbeTec.Resources.GMMoment currentMoment = moments.FirstOrDefault(m => m.moment == _oldStep);
				
				// Check if we're about to destroy an event.
				if	( moments.FirstOrDefault(m => m.moment == _newStep) != null && _oldStep != _newStep )
				{
					SolbeTec.Resources.GMMoment mergeWith = moments.FirstOrDefault(x => x.moment == _newStep);
					if	( mergeWith != null )
					{
						SolbeTec.GUI.Gadgets.ConfirmDialog.ShowDialog( "YesNoDialog",
						                                        delegate( SolbeTec.GUI.Gadgets.ConfirmDialog.eResult _result )
						                                        {
								                                        if	( _result == SolbeTec.GUI.Gadgets.ConfirmDialog.eResult.Yes )
								                                        {
									                                        // When the merge finishes, the code editor is told
									                                        // to refresh the merged event's file.
									                                        MomentCopy merge = new MomentCopy( mergeWith, 0, 0 );
									                                        merge.OnMergeComplete.DoOnce( delegate()
									                                                                      {
										                                                                      string path = merge.Moment.evnt.GetFullCodePath();
										                                                                      Command.execute( "ce_refresh_document", new object[]{ path } );
									                                                                      } );
									
									                                        merge.MergeWith( new List< SolbeTec.Resources.GMEvent >( ) { currentMoment.evnt }, timeline, Package.WindowManager );
									
									                                        // The current moment is removed from the list right
									                                        // after MergeWith is called, without waiting for
									                                        // OnMergeComplete.
									                                        moments.Remove( currentMoment );
									                                        timeline.momentList = moments;
								                                        }
								                                        else
								                                        {
									                                        // A No answer writes back the original step, leaving
									                                        // the moment where it was.
									                                        currentMoment.moment = _oldStep;
								                                        }
						                                        },
						                                        "TimeLine_MergeWarning", "TimeLine_MergeWarningTitle", "machine.Timelines.Show Warning Dialog", true );
						// Returns here so that ChangeStep does not also run on an occupied step;
						// the dialog callback alone decides the outcome.
						return;
					}
				}

				ChangeStep( moments, currentMoment, _oldStep, _newStep );
			}

			// Sets the moment's step and re-sorts the list by step; for example, steps [0, 5, 9]
			// with 9 moved to 2 become [0, 2, 5]. When the step differs, the event's code file and
			// its associated files are moved to the new step's path. The watcher ignores the
			// timeline for the whole update.
			void ChangeStep( SolbeTec.Resources.ResourceList<SolbeTec.Resources.GMMoment> moments, SolbeTec.Resources.GMMoment currentMoment, int _oldStep, int _newStep )
			{
				SolbeTec.Resources.ProjectInfo.Current.Watcher.IgnoreResource( timeline );
				// Update step from the watch.
				currentMoment.moment = _newStep;
				// Update list order to match moment change.
				moments = SolbeTec.Resources.ResourceListExtensions.ToResourceList( moments.OrderBy(m => m.moment) );
				
				if	( _oldStep != _newStep )
				{
					// The old path must be read before eventNum changes and the new path after,
					// because both come from the event's current number.
					string oldPath = currentMoment.evnt.GetFullCodePath( );
					currentMoment.evnt.eventNum = _newStep;
					string newPath = currentMoment.evnt.GetFullCodePath( );
					SolbeTec.FileAPI.SourceControlAction sca = new SolbeTec.FileAPI.SourceControlAction("Change time line script name");
					if	( !string.IsNullOrEmpty( oldPath ) )
					{
						SolbeTec.Utils.DocumentHelper.SaveInMemoryDocument( oldPath, sca );
						// Waits so that the in-memory document is saved to the old path before any
						// deletes or moves queued after it.
						sca.WaitForPrevious();
						// Removes any file and associated files already at the new path, so the
						// moves below land on an empty destination.
						sca.DeleteFile( newPath );
						foreach	( var p in SolbeTec.DnD.DnDManager.GetAssociatedFiles( newPath, null ) )
							sca.DeleteFile( p.Key );

						sca.MoveFile( oldPath, newPath, true );
						foreach	( var p in SolbeTec.DnD.DnDManager.GetAssociatedFiles( oldPath, newPath ) )
							sca.MoveFile( p.Key, p.Value, true );
						sca.End( true );
						// Renames the open document after the action ends, so editors follow the
						// file to its new path.
						SolbeTec.Utils.DocumentHelper.RenameDocument( oldPath, newPath );
					}
				}
				// Update moment list in TL.
				timeline.momentList = moments;
				SolbeTec.Resources.ProjectInfo.Current.Watcher.UnignoreResource( timeline );
			}
			#endregion
		}

		/// <summary>
		/// An index of -1 picks the next free step (one past the max, or 0 on an empty list). The
		/// event's eventNum mirrors the moment's step. The list is replaced by a new list holding
		/// the old moments plus the new one.
		/// </summary>
		private int AddMoment( SolbeTec.Resources.GMTimeline timeline, bool isDnD, int _index = -1 )
		{
			if	( timeline == null || timeline.momentList == null )
				return -1;

			int index = _index == -1 ? timeline.momentList.Any( ) ? timeline.momentList.Max( m => m.moment ) + 1 : 0 : _index;
			
			// Add an empty resource for a moment.
			SolbeTec.Resources.GMMoment gmmoment = 
				new SolbeTec.Resources.GMMoment
				{
					project = timeline.project,
					parent = timeline,
					moment = index,
				};
			gmmoment.evnt = new SolbeTec.Resources.GMEvent
						    {
						        project = timeline.project, parent = gmmoment, eventNum = index, isDnD = isDnD
						    };

			// Update the moment list. This assigns the events to the moments too.
			timeline.momentList = new SolbeTec.Resources.ResourceList<SolbeTec.Resources.GMMoment>( timeline.momentList ) { gmmoment };

			// This is the new moment's position in the list, not its step; -1 above means there
			// was no timeline or list.
			return timeline.momentList.Count - 1;
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// Static, so it is shared by every module instance and context menu. BufferMoments clears
		/// it first, so it holds at most one copy.
		/// </summary>
		private static List<MomentCopy> CopyBuffer = new List<MomentCopy>( );
		/// <summary>
		/// The timeline the buffer was copied from; paste resolves source file paths against it.
		/// </summary>
		private static SolbeTec.Resources.GMTimeline CopyBufferId;

		private static bool initializedTE2Commands = false;

		/// <summary>
		/// A popup holding a step box and a Create/Update button; accepting fires OnAccept with the
		/// integer step and closes the popup.
		/// </summary>
		private sealed class MomentPopupWindow : SolbeTec.GUI.Gadgets.PopupWindow
		{
			public delegate void OnAcceptDel( int step );
			public SolbeTec.Core.Utils.WeakEventStruct<OnAcceptDel> OnAccept = new SolbeTec.Core.Utils.WeakEventStruct<OnAcceptDel>( );

			/// <summary>
			/// With enforceUniqueStep true, the button reads Create and steps already in the
			/// timeline are rejected. With false (Edit step), the button reads Update and any step
			/// from 0 up is accepted.
			/// </summary>
			public MomentPopupWindow( SolbeTec.Resources.GMTimeline timeline, int step, bool enforceUniqueStep, string locTitle = "TimelineEditorModule_AddMoment" )
			{
				StyleName = "ab_drop_shadow";
				DestroyOnClose = true;
				
				SolbeTec.GUI.GUIBase popupFrame = SolbeTec.GUI.Layout.LayoutManager.CreateLayout( "ABPopupFrame" )[0] as SolbeTec.GUI.GUIBase;
				popupFrame.FindGadget<SolbeTec.GUI.Gadgets.TitleBar>( "title_bar" ).LocaliseTitle = locTitle;
				SolbeTec.GUI.Gadgets.ScrollPanel clientPanel = popupFrame.FindGadget<SolbeTec.GUI.Gadgets.ScrollPanel>( "client_panel" );
				clientPanel.ScrollPanelFlags = SolbeTec.GUI.Gadgets.eScrollPanelFlags.AlwaysShowHorz | SolbeTec.GUI.Gadgets.eScrollPanelFlags.PropagateMouseWheelScrollingToParent;
				// The close button is disabled, so the popup is left by accepting or by
				// deactivation from elsewhere.
				popupFrame.FindGadget<SolbeTec.GUI.Gadgets.Button>( "close_button" ).RequestDisabled = true;

				SolbeTec.GUI.Gadgets.StackPanel contentStack = new SolbeTec.GUI.Gadgets.StackPanel
				                                                   {
				                                                       Width = SolbeTec.GUI.GUIMeasurement.Percentage(100),
				                                                       Height = SolbeTec.GUI.GUIMeasurement.Percentage(100),
				                                                       StackOrder = SolbeTec.GUI.Gadgets.eStackOrder.TopToBottom,
				                                                   };

				SolbeTec.GUI.Gadgets.NumericTextBox ntbMoment = new SolbeTec.GUI.Gadgets.NumericTextBox
				                                                    {
				                                                        Left = SolbeTec.GUI.GUIMeasurement.DpiPixels(4),
				                                                        Right = SolbeTec.GUI.GUIMeasurement.NativePixels(0),
				                                                        MarginTop = SolbeTec.GUI.GUIMeasurement.DpiPixels(4),
				                                                        MarginBottom = SolbeTec.GUI.GUIMeasurement.DpiPixels(4),
				                                                        Width = SolbeTec.GUI.GUIMeasurement.Percentage(100),
				                                                        InputType = SolbeTec.GUI.Gadgets.eNumericInputType.Integral,
				                                                        MinValue = 0,
				                                                        MaxValue = float.MaxValue,
				                                                        TextBoxHasButtons = true,
				                                                        Value = step,
				                                                    };

				SolbeTec.GUI.Gadgets.Button btnCreate = new SolbeTec.GUI.Gadgets.Button
				                                            {
				                                                Left = SolbeTec.GUI.GUIMeasurement.DpiPixels(4),
				                                                Right = SolbeTec.GUI.GUIMeasurement.NativePixels(0),
				                                                Label = enforceUniqueStep ? "Create" : "Update",
				                                                Width = SolbeTec.GUI.GUIMeasurement.Percentage(100),
				                                            };

				// Checks on each text change. Unparsable text or a step already used in the
				// timeline turns the text red and deactivates the button; with moments at 0 and 1,
				// typing "1" does so.
				ntbMoment.OnTextChanged.DoEveryTime( ( string sValue ) =>
				                                     {
					                                     if	( !enforceUniqueStep )
						                                     return;

					                                     // Verify there's not a duplicate step in the current active timeline.
					                                     if	( !int.TryParse( sValue, out int value )
					                                          || timeline.momentList.Any( x => x.moment == value ) )
					                                     {
						                                     ntbMoment.TextBox.TextColour = SolbeTec.Core.Utils.Colour.Red;
						                                     btnCreate.Deactivated = true;
					                                     }
					                                     else
					                                     {
						                                     ntbMoment.TextBox.TextColour = SolbeTec.Core.Utils.Colour.White;
						                                     btnCreate.Deactivated = false;
					                                     }
				                                     } );

				// Enter is not consumed by the text box, so the key handler below sees it and
				// clicks the button when the button is active; returning false leaves the key for
				// other handlers.
				ntbMoment.TextBox.ConsumeEnter = false;
				ntbMoment.TextBox.OnKeyDown.DoEveryTime( ( global::Core.CoreOS.Input.Key _key,
				                                           global::Core.CoreOS.Input.Scancode _code,
				                                           global::Core.CoreOS.Input.KeyModifiers _modifiers,
				                                           bool _repeat ) =>
				                                         {
					                                         // Return key pressed.
					                                         if	( _key == global::Core.CoreOS.Input.Key.Enter
					                                          && !btnCreate.Deactivated )
					                                         {
						                                         btnCreate.ClickButton( false );
					                                         }
					                                         return false;
				                                         } );

				btnCreate.OnButtonClick.DoEveryTime( delegate()
				                                     {
					                                     // ClickButton from the Enter handler and a mouse
					                                     // click both pass through here, so the deactivated
					                                     // check guards both.
					                                     if( btnCreate.Deactivated )
						                                     return;
														
					                                     // The numeric value is truncated to int.
					                                     OnAccept.Throw( (int)ntbMoment.Value );
					                                     DeactivatePopup();
				                                     } );

				contentStack.AddChildGadget( ntbMoment );
				contentStack.AddChildGadget( btnCreate );
				
				clientPanel.AddChildGadget( contentStack );
				AddChildGadget( popupFrame, true );
				ClientPanel = clientPanel;
				
				// Focus is set after the next layout pass, once the box has been placed, so typing
				// goes straight into the step field.
				SolbeTec.GUI.WindowManager.OnPostLayout.DoOnce( ( ) => SolbeTec.IDE.WindowManager.SetFocus( ntbMoment, true ) );
			}
		}
	}
}
