/*
 * Lists the events of the single canvas item selected in a sequence canvas, and lets the user add,
 * change, delete, cut, copy, paste, duplicate and convert them from the add button, a context menu
 * or keyboard shortcuts. Initialise builds the layout and subscribes to the toolbox selection, and
 * SelectionChanged and SingleTargetChanged swap which track is watched. Changes to that track's
 * events, or to collision objects its events refer to, call UpdateEventList, which defers a
 * rebuild by PopulateEventsList to the next post-input pass. Adding and changing share instance
 * state: DisplayEventSelectionMenu stores the event being changed and a completion callback, and
 * EventMenuEntrySelected reads them when the user picks an entry. Copy, cut and duplicate fill
 * static clipboard fields shared by every instance, and the script text is read asynchronously, so
 * paste is refused until ms_canPaste is set by that read's callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CoreFileAPI = Core.CoreOS.FileAPI;

using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Native;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using SolbeTec.Drawing;
using SolbeTec.Utils;
using SolbeTec.DnD;

namespace SolbeTec.GUI.Gadgets.Sequences
{
	public class CanvasItemEventsWindow : CanvasWindow
	{
		#region Variables
		/// <summary>
		/// Interface that creates the layouts and owns, focuses and hosts the dialogs this window
		/// opens.
		/// </summary>
		private IWindowInterface			m_interface								= null;
		private SequenceCanvas				m_canvas								= null;
		/// <summary>
		/// Item whose track events are listed, or null when nothing is selected; its Track is
		/// watched for changes only while it is set here.
		/// </summary>
		private CanvasItem					m_current								= null;

		private Button						m_addEvent								= null;
		private ListBox						m_events								= null;
		/// <summary>
		/// True while a rebuild is queued for the next post-input pass, so repeated change
		/// notifications queue only one rebuild.
		/// </summary>
		private bool						m_bEventListDirty						= false;
		private ContextMenu					m_eventListMenu							= null;
		/// <summary>
		/// Collision objects currently subscribed to, kept so the subscriptions can be dropped
		/// before each repopulation instead of piling up.
		/// </summary>
		private List<GMObject>				m_collisionObjWatchList					= new List<GMObject>();

		/// <summary>
		/// Clipboard fields are static, so an event copied in one window can be pasted into
		/// another; ms_copiedTrack is compared at paste time to choose between the conflict dialog
		/// and the event menu.
		/// </summary>
		private static GMEvent				ms_copiedEvent							= null;
		private static GMBaseTrack			ms_copiedTrack							= null;
		private static bool					ms_copyDnD								= false;

		/// <summary>
		/// Script text captured for pasting; null while a read is pending, after a failed read, or
		/// when nothing was captured.
		/// </summary>
		private static string				ms_cutDocumentContent					= null;
		/// <summary>
		/// False from the moment a copy starts until its script text has been read, and paste
		/// refuses to run while it is false.
		/// </summary>
		private static bool					ms_canPaste								= false;
		/// <summary>
		/// Type and number are captured at copy time and used both to find a conflicting event and
		/// to create the pasted one.
		/// </summary>
		private static int					ms_copiedEventNum						= -1;
		private static int					ms_copiedEventType						= -1;

		/// <summary>
		/// Last file read request, kept so a new copy can wait for it if its Result still reports
		/// CREATING or WRITING.
		/// </summary>
		private static IFileRequest			ms_cutDocumentFq						= null;

		/// <summary>
		/// Set to the event that the menu just added, and cleared each time the menu opens, so
		/// paste callbacks can tell whether the user actually picked an event.
		/// </summary>
		private GMEvent						m_lastAddedEvent						= null;
		/// <summary>
		/// When non-null, the next menu pick changes this event instead of adding a new one.
		/// </summary>
		private GMEvent						m_changeEvent							= null;

		/// <summary>
		/// Run after a menu pick has added an event; paste uses it to write the copied content into
		/// that event.
		/// </summary>
		private Action						m_addedEventFromList					= null;

		/// <summary>
		/// Kept so EventListMenu_ActiveStateChange can enable or disable each entry every time the
		/// menu opens.
		/// </summary>
		private MenuEntry					m_eventMenuDeleteEntry					= null;
		private MenuEntry					m_eventMenuDuplicateEntry				= null;
		private MenuEntry					m_eventMenuPasteEntry					= null;
		private MenuEntry					m_eventMenuCutEntry						= null;
		private MenuEntry					m_eventMenuCopyEntry					= null;
		private MenuEntry					m_eventMenuChangeEntry					= null;
		private MenuEntry					m_eventMenuConvertEventType				= null;
		#endregion

		public void Initialise(IWindowInterface _interface, SequenceCanvas _canvas)
		{
			m_canvas = _canvas;
			m_interface = _interface;
			SupportsMultiSelect = false;

			// Apply the common layout
			IList<IGadget> gadgets = _interface.CreateLayout("CanvasWindow_Events");
			// The layout must yield exactly one Grid; otherwise this returns before m_events and
			// the menu are set, which is why the command methods check m_events for null.
			if (gadgets == null || gadgets.Count != 1 || gadgets[0] is not Grid)
			{
				Core.Utils.YYDebug.MissingLayout("CanvasWindow_Events", nameof(Initialise));
				return;
			}

			// Container for all gadgets on the window
			GUIBase root = (GUIBase)gadgets[0];

			// Add to window
			AddChildGadget(root);
			_interface.SetOwner(this);

			// Setup
            m_events = root.FindGadget<ListBox>("listbox_events");
			m_events.StyleName = "canvas_item_events_listbox";

			m_addEvent = root.FindGadget<Button>("btn_add");
			// The add button opens the event menu in add mode, with no event to change and no
			// completion callback.
			m_addEvent.OnButtonClick.DoEveryTime(() => { DisplayEventSelectionMenu(m_addEvent); });

			SetupEventContextMenu();
			m_eventListMenu.AttachToGadget(m_events);

			// Force an early update
			SelectionChanged(m_canvas.ActiveToolbox.Targets);
			m_canvas.ActiveToolbox.OnSelectionChanged.DoEveryTime(SelectionChanged);

			// The layout is resolved early so its content rect is valid, and the window is then
			// sized to it with one extra pixel of height.
			EarlyUpdateChildGadget(root, false, true);
			Height = new GUIMeasurement(root.RelativeContentRect.h + 1.0f);
			Width = new GUIMeasurement(root.RelativeContentRect.w);

			// Set window flags
			WindowFlags |= eWindowFlags.Title | eWindowFlags.SizeLocked | eWindowFlags.CloseButton;

			// Notify of creation
			LayoutCreated();
		}

		/// <summary>
		/// Returns true when the shortcut was handled; the Insert/Delete combinations and the CTRL
		/// combinations map to the same handlers, and copy, cut, paste and duplicate do nothing
		/// unless this is the active window.
		/// </summary>
		public override bool ConsumeKeyboardShortcut(string _shortcut)
		{
			switch(_shortcut)
			{
				case "Delete": EventListMenu_DeleteEvent(); return true;
				case "SHIFT+Insert": EventListMenu_PasteEvent(); return true;
				case "CTRL+Insert": EventListMenu_CopyEvent(); return true;
				case "SHIFT+Delete": EventListMenu_CutEvent(); return true;
				case "CTRL+D": EventListMenu_DuplicateEvent(); return true;
				case "CTRL+V": EventListMenu_PasteEvent(); return true;
				case "CTRL+C": EventListMenu_CopyEvent(); return true;
				case "CTRL+X": EventListMenu_CutEvent(); return true;
				default: return false;
			}
		}

		/// <summary>
		/// Keeps the current item while it is still selected, otherwise switches to the first one:
		/// with current B, a selection of [A, B] keeps B while [C, D] switches to C. A null or
		/// empty selection clears the target, and more than one item shows the multi-select layout.
		/// </summary>
		private void SelectionChanged(IList<CanvasItem> _items)
		{
			if ((_items != null) && (_items.Count > 0))
			{
				if ((m_current == null) || (!_items.Contains(m_current)))
				{
					SingleTargetChanged(_items[0]);
				}
			}
			else if ((_items == null) || (_items.Count == 0))
			{
				SingleTargetChanged(null);
			}

			if ((_items != null) && (_items.Count > 1))
			{
				ShowMultiSelectItems(m_interface, _items, m_current);
			}
			else
			{
				HideMultiSelectLayout();
			}

			// Hack to resize the window after a small change to the content
			// Layout doesn't update the resolved size of the window itself, so doesn't change
			// until other actions, like dragging the window, are performed
			EarlyUpdateChildGadget(ChildGadgets[0], false, true);
			Height = new GUIMeasurement(ChildGadgets[0].RelativeContentRect.h + 1.0f);
			Width = new GUIMeasurement(ChildGadgets[0].RelativeContentRect.w);
		}

		/// <summary>
		/// Returns at once for the same item, which avoids a rebuild and a second subscription to
		/// the same track.
		/// </summary>
		protected override void SingleTargetChanged(CanvasItem _item)
		{
			if (m_current == _item)
			{
				return;
			}

			if (m_current != null)
			{
				// The old track is released before m_current is replaced, otherwise it would keep
				// calling TargetOnChange for an item no longer shown.
				m_current.Track.StopWatchingForChange(TargetOnChange);
			}

			m_current = _item;
			UpdateEventList();

			if (m_current != null)
			{
				m_current.Track.StartWatchingForChange(TargetOnChange);
			}
		}

		public override void Destroy()
		{
			base.Destroy();

			// The selection subscription is removed so the toolbox no longer calls into this
			// destroyed window.
			if (m_canvas?.ActiveToolbox != null)
			{
				m_canvas.ActiveToolbox.OnSelectionChanged.Remove(SelectionChanged);
			}
		}

		private void TargetOnChange(object _sender, string _propertyname)
		{
			// Only a change to the events list triggers a rebuild; other property changes on the
			// track are ignored.
			if (_propertyname == nameof(GMBaseTrack.events))
			{
				UpdateEventList();
			}
		}

		private void ShowEventsMenu(GUIBase _gadget)
		{
			// The menu reports the picked event type, sub-event and collision object to
			// EventMenuEntrySelected, and is owned by the gadget it opens from.
			ContextMenu menu = Resources.ResourceMenuHelper.BuildObjectEventsContextMenu(_gadget, EventMenuEntrySelected);
			IDE.WindowManager.SetOwner(menu, _gadget);
			menu.ActivateMenuAtMousePos(_gadget, false);
		}

		/// <summary>
		/// Changes m_changeEvent when one is pending; otherwise adds the picked event to the
		/// current track inside an undoable record and opens it for editing. The completion
		/// callback runs after the record, so it can read m_lastAddedEvent. m_current must be set
		/// in add mode.
		/// </summary>
		private void EventMenuEntrySelected(int _eventnum, int _subeventnum, GMObject _collisionObj)
		{
			if (m_changeEvent != null)
			{
				ChangeEvent(m_changeEvent, _eventnum, _subeventnum, _collisionObj);
			}
			else
			{
				GMBaseTrack[] targets = new GMBaseTrack[] {m_current.Track};
				m_canvas.DoUndoableRecord(targets, () =>
				{
					foreach(GMBaseTrack track in targets)
					{
						GMEvent newEvent = track.adapter<GMTrackAdapter>().AddNewEvent(_eventnum, _subeventnum, _collisionObj);
						m_lastAddedEvent = newEvent;
						OnEventClicked(newEvent);
					}
				});
				m_addedEventFromList?.Invoke();
			}
		}

		/// <summary>
		/// Refused with a warning when the track already has an event with the same type, sub-event
		/// and object. Otherwise a single undo action renames the script to the new event's name in
		/// the same directory, moves it with its associated files, and updates the event's fields.
		/// </summary>
		private void ChangeEvent(GMEvent _event, int nEventNum, int nSubEvent, GMObject _object = null)
		{
			ResourceList<GMEvent> evList = m_current.Track.events;
			GMEvent existing = m_current.Track.adapter<GMTrackAdapter>().FindEvent(nEventNum, nSubEvent, _object);

			if (existing == null)
			{
				GMEvent ev = _event;

				// we saved the events in UI order, so update here so that it doesn't change when we recreate layout.
				List<ResourceBase> undoObjects = new List<ResourceBase> {m_current.Track, ev };

				UndoManager.DoUndoableAction("change event", undoObjects, () =>
				{
					// The destination is the new event name plus ".gml" in the current script's
					// directory, so only the file name changes.
					string currentFile = ev.GetHostedFilePath();
					string extension = ".gml";
					string name = EventToString.GetEventName_Simple(nEventNum, nSubEvent, _object?.name);
					string destFile = RalvoVel.Combine(RalvoVel.GetDirectoryName(currentFile), name + extension);

					MoveEventScript(currentFile, destFile);
					ev.eventType = nEventNum;
					ev.eventNum = nSubEvent;
					ev.collisionObjectId = _object;

					m_current.Track.events = evList;

					DocumentHelper.RenameDocument(currentFile, destFile);

					// The file moves and document renames are outside the undone resource state,
					// so they are attached to this action: undo moves the files back before the
					// state is restored and renames the open document afterwards, and redo repeats
					// the forward move; both save the project.
					UndoAction action = UndoManager.CurrentAction;
					action.OnUndoActionBegin.DoEveryTime(() => { MoveEventScript(destFile, currentFile); });
					action.OnUndoActionComplete.DoEveryTime(() => { DocumentHelper.RenameDocument(destFile, currentFile); IDE.SaveProjectIncremental(); });
					action.OnRedoActionBegin.DoEveryTime(() => { MoveEventScript(currentFile, destFile); });
					action.OnRedoActionComplete.DoEveryTime(() => { DocumentHelper.RenameDocument(currentFile, destFile); IDE.SaveProjectIncremental(); });
				});

				IDE.SaveProjectIncremental();
			}
			else
			{
				MessageDialog popup = MessageDialog.ShowWarning("ObjectEditor_ChangeEventExistsTitle", "ObjectEditor_ChangeEventExistsMessage");
				m_interface.AddWindow(popup);
				m_interface.SetFocus(popup, true);
			}
		}

		/// <summary>
		/// Does nothing when the paths are equal; otherwise the main script and each associated
		/// file are moved within one source control action that is closed by End(true).
		/// </summary>
		private void MoveEventScript(string _currentFile, string _destFile)
		{
			if (_currentFile != _destFile)
			{
				SourceControlAction sca = new SourceControlAction("SourceControlAction:ChangeEvent");

				// move the main file too
				sca.MoveFile(_currentFile, _destFile, false);

				foreach (KeyValuePair<string, string> pair in DnDManager.GetAssociatedFiles(_currentFile, _destFile))
				{
					// move associated files
					sca.MoveFile(pair.Key, pair.Value, false);
				}

				sca.End(true);
			}
		}

		/// <summary>
		/// Coalesces rebuild requests: the first call registers a post-input handler and the later
		/// calls, while the flag is set, add nothing. The handler skips the work if the window is
		/// destroyed or closing.
		/// </summary>
		private void UpdateEventList()
		{
			if (!m_bEventListDirty)
			{
				m_bEventListDirty = true;
				// Declared before assignment so the handler can remove its own registration after
				// running once.
				SystemWeakEventRegistration<PostInputEvent> registration = null;
				registration = WindowManager.OnPostInput.DoEveryTime(() =>
				{
					if (Destroyed || Closing)
					{
						return;
					}

					m_events.RemoveAllListItems();
					m_bEventListDirty = false;

					if (m_current != null)
					{
						PopulateEventsList(m_current.Track);
					}

					registration?.Remove();
				});
			}
		}

		/// <summary>
		/// Reuses the item gadget whose Tag is the event, moving it to its sorted index, and
		/// creates gadgets only for new events; leftovers are removed. For example, gadgets for [A,
		/// B] and a track now holding [B, C] move B to 0, create C at 1, and remove A.
		/// </summary>
		private void PopulateEventsList(GMBaseTrack _track)
		{
			m_bEventListDirty = false;

			// Always clear collision object watch list.
			ClearWatchedCollisionObjects();

			if (_track == null)
			{
				return;
			}

			// The list is copied so sorting for display does not reorder the track's own events.
			List<GMEvent> events = _track.events?.ToList();
			if (events == null)
			{
				m_events.RemoveAllListItems();
				return;
			}

			// populate events list
			List<GUIBase> gadgetsToRemove = new List<GUIBase>(m_events.Items);

			EventNames.SortEventList(events);
			for (int i = 0; i < events.Count; i++)
			{
				GMEvent ev = events[i];
				GUIBase gadget = null;

				foreach(GUIBase stockEventGadget in gadgetsToRemove)
				{
					if (stockEventGadget.Tag == ev)
					{
						gadget = stockEventGadget;
						m_events.MoveListItem(gadget, i);

						break;
					}
				}

				if (gadget == null)
				{
					IList<IGadget> gadgets = m_interface.CreateLayout("CanvasWindow_EventItem");
					gadget = gadgets[0] as GUIBase;

					if (gadget == null)
					{
						Core.Utils.YYDebug.MissingLayout("CanvasWindow_EventItem", nameof(PopulateEventsList));
						// A missing item layout stops adding further events, but the collision
						// watch and the removal of leftovers still run.
						break;
					}

					gadget.HandleMouseEvents = true;
					gadget.Tag = ev;
					m_events.AddListItem(gadget, i);
					// The handler reads gadget.Tag when clicked rather than capturing the event,
					// so it opens whatever event the gadget is tagged with at that moment.
					gadget.OnMouseLeftDoubleClick.DoEveryTime((_mousex, _mousey, _buttons) => { OnEventClicked(gadget.Tag as GMEvent); });

					SetupEventGadget(gadget, ev);
				
					string codePath = ev.GetHostedFilePath();
					string codeDescription = TextEditorManager.CodeDef.GetCodeDescription(codePath);

					// The tooltip shows the script's code description, or none when the
					// description is blank.
					gadget.ToolTipCaption = !string.IsNullOrWhiteSpace(codeDescription) ? codeDescription : null;
				}
				else
				{
					gadgetsToRemove.Remove(gadget);
				}
			}

			// Watch for any collision object changes for object_collision events.
			SetWatchedCollisionObjects();

			foreach (GUIBase gadget in gadgetsToRemove)
			{
				m_events.RemoveListItem(gadget);
			}
		}

		/// <summary>
		/// Fills an event item layout from an event: the title, its localisation argument and the
		/// collision object text come from EventNames.GetShortName. A null event gives a null title
		/// and icon and hides the collision icon.
		/// </summary>
		internal static void SetupEventGadget(GUIBase gadget, GMEvent ev)
		{
			string descStr = null;
			string collObjStr = null;
			string title = ev == null ? null : EventNames.GetShortName(ev.eventType, ev.eventNum, ev.collisionObjectId?.name, out collObjStr, out descStr);

			Label label = gadget.FindGadget<Label>("event_name");
			Label collisionLabel = gadget.FindGadget<Label>("event_name2");
			Label labelDesc = gadget.FindGadget<Label>("event_name_desc");
			Label parentObjLabel = gadget.FindGadget<Label>("event_parent_object");
			Image image = gadget.FindGadget<Image>("event_image");
			Image collisionImage = gadget.FindGadget<Image>("event_image2");
			Image overrideIcon = gadget.FindGadget<Image>("override_icon");
			StackPanel stack = gadget.FindGadget<StackPanel>("event_list_item");

			if (overrideIcon != null)
            {
				overrideIcon.RequestDisabled = true;
			}

			if (parentObjLabel != null)
			{ 
				parentObjLabel.RequestDisabled = true; 
			}

			// The description label is moved into the item's stack panel and hidden while its
			// caption is empty.
			stack.AddChildGadget(labelDesc);
			labelDesc.RequestDisabled = string.IsNullOrEmpty(labelDesc.Caption);

			if (collisionLabel != null)
			{
				if (collObjStr != null)
				{
					collisionLabel.LocalisationCaption = collObjStr;
					collisionLabel.RequestDisabled = false;
				}
				else
				{ 
					collisionLabel.RequestDisabled = true; 
					collisionLabel.Caption = string.Empty; 
				}
			}

			label.LocalisationCaption = title;
			// The description string becomes the title's localisation argument, or no arguments
			// when there is none.
			label.LocalisationArguments = descStr == null ? null : new string[] { descStr };

			image.ImagePath = ev == null ? null : EventNames.GetEventIconPath(ev.eventType, ev.eventNum);

			// The collision icon takes the main icon's width only for collision events; otherwise
			// its width is zero so it takes no space in the row.
			if (ev == null  || ev.eventType != EventNames.EV_COLLISION)
			{
				collisionImage.RequestDisabled = true;
				collisionImage.ImagePath = null;
				collisionImage.Width = new GUIMeasurement(0);
			}
			else
			{
				collisionImage.Width = new GUIMeasurement(image.Width.ToPixels(collisionImage));
			}
		}

		/// <summary>
		/// Raises the canvas's edit request for the current item; a null event means the gadget had
		/// no event tag, which breaks into the debugger and does nothing else.
		/// </summary>
		private void OnEventClicked(GMEvent _event)
		{
			if (_event == null)
			{
				Core.Utils.YYDebug.BreakDebugger("Track event gadget has no associated event", nameof(OnEventClicked));
				return;
			}
			
			m_canvas.OnEditEvent.Throw(m_current, _event, true);
		}

		/// <summary>
		/// Shows " - " plus the code description on the label and refreshes it whenever the event's
		/// code file is parsed again; the parse subscription is removed when the label is
		/// destroyed.
		/// </summary>
		private void HookCodeDescription(Label _labelDesc, GMBaseTrack _track, GMEvent _ev)
		{
			if (_labelDesc != null)
			{
				Action<bool> refreshLabelDesc = _updateTooltip =>
				{
					string filePath = _ev.GetFullCodePath();
					string codeDescription = TextEditorManager.CodeDef.GetCodeDescription(filePath);
					_labelDesc.RequestDisabled = string.IsNullOrWhiteSpace(codeDescription);
					_labelDesc.Caption = !string.IsNullOrWhiteSpace(codeDescription) ? " - " + codeDescription : string.Empty;
				};

				// Update description on first creation.
				refreshLabelDesc(false);

				// Wait for description updates.
				Action<string> documentParsed = _codeFile =>
				{
					// Check if the event affected is this one.
					string currentCode = _ev.GetFullCodePath();
					if (currentCode != null && currentCode == _codeFile)
					{
						refreshLabelDesc(true);
					}
				};
				TextEditorManager.CodeDef.OnDocumentParsed.DoEveryTime(documentParsed);

				// Remove listener on destroy.
				_labelDesc.OnDestroyed.DoOnce(_g =>
				{
					TextEditorManager.CodeDef.OnDocumentParsed.Remove(documentParsed);
				});
			}
		}

		/// <summary>
		/// The entries that depend on the selection or clipboard are kept in fields so they can be
		/// enabled or disabled each time the menu opens.
		/// </summary>
		private void SetupEventContextMenu()
		{
			m_eventListMenu = new ContextMenu();
			m_eventListMenu.AddLocalisedEntry("ObjectEditor_AddEvent", EventListMenu_AddEvent);
			m_eventListMenu.AddSeparator();
			m_eventMenuCutEntry			= m_eventListMenu.AddLocalisedEntry("ObjectEditor_CutEvent", EventListMenu_CutEvent);
			m_eventMenuCopyEntry		= m_eventListMenu.AddLocalisedEntry("ObjectEditor_CopyEvent", EventListMenu_CopyEvent);
			m_eventMenuPasteEntry		= m_eventListMenu.AddLocalisedEntry("ObjectEditor_PasteEvent", EventListMenu_PasteEvent);
			m_eventMenuDuplicateEntry	= m_eventListMenu.AddLocalisedEntry("ObjectEditor_DuplicateEvent", EventListMenu_DuplicateEvent);
			m_eventListMenu.AddSeparator();
			m_eventMenuChangeEntry		= m_eventListMenu.AddLocalisedEntry("ObjectEditor_ChangeEvent", EventListMenu_ChangeEvent);
			m_eventMenuConvertEventType = m_eventListMenu.AddLocalisedEntry("ObjectEditor_ConvertEventType", EventListMenu_ConvertTypeToOpposite);
			m_eventListMenu.AddSeparator();
			m_eventMenuDeleteEntry		= m_eventListMenu.AddLocalisedEntry("ObjectEditor_DeleteEvent", EventListMenu_DeleteEvent);

			m_eventListMenu.OnActiveStateChange.DoEveryTime(EventListMenu_ActiveStateChange);
		}

		/// <summary>
		/// Change, cut, copy, duplicate and convert need exactly one selected event, delete needs
		/// at least one, and paste needs a copied event or captured text. The delete label switches
		/// to its plural form for more than one event.
		/// </summary>
		private void EventListMenu_ActiveStateChange(bool _active)
		{
			// Update menu on activation.
			if (_active)
			{
				List<GMEvent> selectedEvents = GetSelectedEvents();
				bool bHasEvents = selectedEvents.Count > 0;
				bool bSingleEvent = selectedEvents.Count == 1;

				m_eventMenuChangeEntry.Active = bSingleEvent;
				m_eventMenuCutEntry.Active = bSingleEvent;
				m_eventMenuCopyEntry.Active = bSingleEvent;
				m_eventMenuDuplicateEntry.Active = bSingleEvent; // can currently only copy 1 event
				m_eventMenuPasteEntry.Active = ms_copiedEvent != null || ms_cutDocumentContent != null;
				m_eventMenuDeleteEntry.Active = bHasEvents;
				m_eventMenuDeleteEntry.LocalisedLabel = selectedEvents.Count > 1 ? "ObjectEditor_DeleteEvents" : "ObjectEditor_DeleteEvent";

				if (m_eventMenuConvertEventType != null)
				{
					m_eventMenuConvertEventType.Active = bSingleEvent;
				}
			}
		}

		/// <summary>
		/// Returns the events tagged on the selected list gadgets, skipping gadgets without an
		/// event tag; the result is an empty list rather than null when there is no list or no
		/// selection.
		/// </summary>
		private List<GMEvent> GetSelectedEvents()
		{
			if (m_events == null)
			{
				return new List<GMEvent>();
			}
			
			List<GMEvent> events = new List<GMEvent>();
			List<GUIBase> selectedGadgets = m_events.GadgetSelections;

			if (selectedGadgets != null)
			{ 
				foreach (GUIBase gadget in selectedGadgets)
				{
					GMEvent selection = gadget.Tag as GMEvent;

					if (selection != null)
					{
						events.Add(selection);
					}
				}
			}

			return events;
		}

		private void EventListMenu_AddEvent()
		{
			// The event menu opens on the gadget the context menu was opened on.
			DisplayEventSelectionMenu(m_eventListMenu.FocusParent);
		}

		/// <summary>
		/// m_lastAddedEvent is reset before the menu is shown, and the callback is stored
		/// afterwards; the pick only arrives later through EventMenuEntrySelected, so it is in
		/// place by then.
		/// </summary>
		private void DisplayEventSelectionMenu(GUIBase _gadget, GMEvent _changeEvent = null, Action _onAddedEvent = null)
		{
			m_lastAddedEvent = null;

			m_changeEvent = _changeEvent;
			ShowEventsMenu(_gadget);

			m_addedEventFromList = _onAddedEvent;
		}

		/// <summary>
		/// The selection is read again when the user confirms. All removals share one undo action,
		/// and only the events actually removed from the track are deleted and have their script
		/// tabs closed.
		/// </summary>
		private void EventListMenu_DeleteEvent()
		{
			ConfirmDialog confirmDialog = ConfirmDialog.ShowDialog("YesNoDialog", _result =>
			{
				if (_result == ConfirmDialog.eResult.ConfirmDialogConfirm)
				{
					List<GMEvent> eventList = GetSelectedEvents();

					if (eventList.Count > 0)
					{
						UndoManager.DoUndoableAction("delete event(s)", m_current.Track, () =>
						{
							ResourceList<GMEvent> events = m_current.Track.events;
							IList<GMEvent> confirmedForDeletion = new List<GMEvent>();

							foreach (GMEvent ev in eventList)
							{
								if (events.Remove(ev))
								{
									confirmedForDeletion.Add(ev);
									ev.Delete();
								}
							}

							m_current.Track.events = events;

							// Close tabs only after attempting to remove events and when we are certain we are not undoing these close tab events.
							foreach (GMEvent ev in confirmedForDeletion)
							{
								DocumentTabItem.CloseTabs(ev, eDocumentType.Scripting);
							}
						});

						m_interface.SetFocus(this, true);
					}
				}
			}, "ObjectEditor_EventDeleteMessage", "Dialog_AreYouSure", "machine.Sequences.Confirm Dialogs.eventDeletion", true);

			// The dialog may be null, in which case no owner is set.
			if (confirmDialog != null)
			{
				m_interface.SetOwner(confirmDialog);
			}
		}

		/// <summary>
		/// Opens the event menu in change mode for the single selected event; any other count does
		/// nothing.
		/// </summary>
		private void EventListMenu_ChangeEvent()
		{
			List<GMEvent> selectedEvents = GetSelectedEvents();
			if (selectedEvents.Count == 1)
			{
				DisplayEventSelectionMenu(m_eventListMenu.FocusParent, selectedEvents[0]);
			}
		}

		/// <summary>
		/// A DnD event is converted to script after an OK/Cancel warning. A script event is
		/// converted to DnD once the sequence has been saved: its script tabs are closed, isDnD is
		/// set, and the event is reopened if any tab was closed.
		/// </summary>
		private void EventListMenu_ConvertTypeToOpposite()
		{
			List<GMEvent> selectedEvents = GetSelectedEvents();

			if (m_current == null || selectedEvents.Count < 1)
			{
				return;
			}

			GMEvent ev = selectedEvents[0];
			if (ev.isDnD)
			{
				ConfirmDialog.ShowDialog("OKCancelDialog", _result =>
				{
					if (_result == ConfirmDialog.eResult.ConfirmDialogConfirm)
					{
						ConvertDnDToScript(ev);
					}
				}, "GMLVisualConvert_Warning", "GMLVisualConvert_WarningTitle", "machine.Sequences.Confirm Dialogs.convertDnDConfirm", true);
			}
			else
			{
				// Save project first, then close tabs, then convert to DnD.
				IDE.OnProjectSaved.DoOnce((_success, _serialiseException) =>
				{
					// Project save failed, do nothing.
					if (!_success)
					{
						return;
					}

					DocumentTabItem.CloseTabs(ev, eDocumentType.Scripting, _closedAnyTabs =>
					{
						ev.isDnD = true;
											
						if (_closedAnyTabs)
						{
							OnEventClicked(ev);
						}
					});
				});
				IDE.SaveSelectedResources(new List<ResourceBase> { m_canvas.Sequence });
			}
		}

		/// <summary>
		/// Same save-first pattern: after a successful save, isDnD is cleared and the document
		/// converted; then a project save is requested, script tabs are closed, and the event is
		/// reopened only if a tab was closed.
		/// </summary>
		private void ConvertDnDToScript(GMEvent _ev)
		{
			// Save the project first, then convert the DnD to code
			IDE.OnProjectSaved.DoOnce((_success, _serialiseException) =>
			{
				// Project save failed, do nothing.
				if (!_success)
				{
					return;
				}

				_ev.isDnD = false;
				DnDManager.ConvertDocument(_ev.GetFullCodePath(), DnD.eDnDConversionFlags.NoRuntimeCheck, _converted =>
				{
					FileIO.RequestProjectSave();

					DocumentTabItem.CloseTabs(_ev, eDocumentType.Scripting, _closedAnyTabs =>
					{
						if (!_closedAnyTabs)
						{
							return;
						}

						OnEventClicked(_ev);
					});
				});
			});
			IDE.SaveProjectIncremental();
		}

		/// <summary>
		/// Duplicates only the first selected event: after a successful incremental save it fills
		/// the clipboard as copy does and, once the script text is read, pastes straight back into
		/// the current track.
		/// </summary>
		public void EventListMenu_DuplicateEvent()
		{
			if (m_events == null)
			{
				return;
			}

			if (m_interface.ActiveWindow == this)
			{
				IList<GMEvent> selected = GetSelectedEvents();

				// Do not allow duplicating of multiple events at once.
				if (selected == null || !selected.Any())
				{
					return;
				}

				IDE.SaveProjectIncremental((_success, _serialiseException) =>
				{
					if (_success)
					{
						ms_copiedEvent = selected[0];
						ms_copyDnD = selected[0].isDnD;
						ms_copiedTrack = m_current.Track;
						ms_copiedEventType = ms_copiedEvent.eventType;
						ms_copiedEventNum = ms_copiedEvent.eventNum;
						ms_canPaste = false;

						CopyEventDocumentContent(ms_copiedEvent, () => { ms_canPaste = true; /* duplicate is paste from copy */ EventListMenu_PasteEvent(); });
					}
				});
			}
		}

		/// <summary>
		/// Prefers the text of a document open in memory, which includes unsaved edits, and
		/// otherwise reads the file asynchronously. A read error still calls _done, leaving the
		/// text null.
		/// </summary>
		private void CopyEventDocumentContent(GMEvent _event, Action _done)
		{
			ms_cutDocumentContent = null;

			Action onDone = () =>
			{
				string editingDocPath = _event.GetHostedFilePath();
				if (DocumentHelper.IsDocumentInMemory(editingDocPath))
				{
					ms_cutDocumentContent = DocumentHelper.GetDocumentText(editingDocPath);
					_done?.Invoke();
				}
				else
				{
					ms_cutDocumentFq = FileSystem.ReadText(editingDocPath, (_data, _userdata) =>
					{
						ms_cutDocumentContent = _data as string;
						_done?.Invoke();
					},
					(_error, _message, _userData) =>
					{
						_done?.Invoke();
					});
				}
			};

			// If the previous read request still reports CREATING or WRITING, this waits for it to
			// finish or fail before capturing the text.
			if (ms_cutDocumentFq != null && (ms_cutDocumentFq.Result == CoreFileAPI.FileError.CREATING || ms_cutDocumentFq.Result == CoreFileAPI.FileError.WRITING))
			{
				ms_cutDocumentFq.done((_a, _b) => { onDone(); }, (_a, _b, _c) => { onDone(); });
			} 
			else
			{
				onDone();
			}
		}

		/// <summary>
		/// Needs a copied event and track or captured text, and refuses with a warning until the
		/// text read has finished. A conflict means an existing event with the same type and
		/// number, regardless of collision object.
		/// </summary>
		public void EventListMenu_PasteEvent()
		{
			if (m_events == null)
				return;

			if (m_interface.ActiveWindow == this)
			{
				if ((ms_copiedEvent == null || ms_copiedTrack == null) && ms_cutDocumentContent == null)
				{
					return;
				}

				if (!ms_canPaste)
				{
					MessageDialog.ShowWarning("Dialog_NotReady", "Dialog_PasteEvent_NotReady");
					return; 
				}

				// Writes the captured text into the new event's script file and copies the copied
				// event's associated files next to it, all in one source control action.
				Action<GMEvent> addEvent = (_event) =>
				{
					SourceControlAction sca = new SourceControlAction("Paste track event");
					string newPath = _event.GetHostedFilePath();

					// Save original script first (if cut).
					if (ms_cutDocumentContent != null)
					{
						sca.SaveTextFile(newPath, ms_cutDocumentContent);
					} 

					// Save associated files.
					if (ms_copiedEvent != null && ms_copiedTrack != null) 
					{
						string oldPath = ms_copiedEvent.GetHostedFilePath();
						if (oldPath != null)
						{
							foreach (KeyValuePair<string, string> pair in DnDManager.GetAssociatedFiles(oldPath, newPath))
							{
								// move associated files
								sca.CopyFile(pair.Key, pair.Value);
							}
						}
					}

					sca.End(true);
				};

				var existing = m_current.Track.events.Find(_ev => { return _ev.eventType == ms_copiedEventType && _ev.eventNum == ms_copiedEventNum; });
				if (existing != null)
				{
					// A conflict with an event from another track, or with no recorded track, asks
					// whether to replace the event or add a new one; a conflict within the same
					// track goes straight to the event menu so a different event can be picked.
					if (ms_copiedTrack == null || ms_copiedTrack != m_current.Track)
					{
						string name = ms_copiedEvent != null ? ms_copiedEvent.GetLocalisedShortName() : string.Empty;

						string[] arguments = new string[] { name };
						ConfirmDialog dialog = ConfirmDialog.ShowDialog("OpenNewCancelDialog", _result =>
						{
							if (_result == ConfirmDialog.eResult.ConfirmDialogConfirm) // Overwrite Event
							{
								// Replacing deletes the existing event in its own undo action,
								// then adds a new event with the copied type, number and collision
								// object.
								UndoManager.DoUndoableAction("delete event", m_current.Track, () =>
								{
									ResourceList<GMEvent> events = m_current.Track.events;
									if (events.Remove(existing))
									{
										existing.Delete();
									}

									m_current.Track.events = events;
								}, this);

								GMEvent newEvent = m_current.Track.adapter<GMTrackAdapter>().AddNewEvent(ms_copiedEventType, ms_copiedEventNum, ms_copiedEvent?.collisionObjectId, m_canvas);
								if (newEvent != null)
								{
									newEvent.isDnD = ms_copyDnD;
									addEvent(newEvent);
								}
							}
							else if (_result == ConfirmDialog.eResult.ConfirmDialogOption1) // Add New Event
							{
								// Adding a new event lets the user pick one from the menu, and the
								// copied content goes to the event the pick created.
								DisplayEventSelectionMenu(m_eventListMenu.FocusParent, null, () =>
								{
									if (m_lastAddedEvent != null)
									{
										m_lastAddedEvent.isDnD = ms_copyDnD;
										addEvent(m_lastAddedEvent);
									}
								});
							}
						}, "ObjectEditor_EventReplaceMessage", "ObjectEditor_EventReplaceTitle", null, true, -1, arguments);

						Button yesButton = dialog.FindGadget<Button>("yes_button");
						Button noButton = dialog.FindGadget<Button>("no_button");

						if (yesButton != null)
						{
							yesButton.LocalisedLabel = "ObjectEditor_EventReplaceLabel";
						}

						if (noButton != null)
						{
							noButton.LocalisedLabel = "ObjectEditor_EventNewLabel";
						}

						// The dialog's left edge follows the window, and it is centred vertically
						// on it, both clamped to the screen; a window at x = -50 puts the dialog
						// at left 0.
						rect parentRect = AbsoluteContentRect;
						dialog.Left = new GUIMeasurement( MathHelper.Clamp(parentRect.x, 0.0f,WindowManager.Width - dialog.Width.ToPixels(this)));
						dialog.Top = new GUIMeasurement(MathHelper.Clamp(parentRect.Centre().y - (dialog.Height.ToPixels(this) / 2.0f),0.0f, WindowManager.Height - dialog.Height.ToPixels(this)));

						// Losing focus closes the dialog, which leaves the track unchanged.
						dialog.OnFocus.DoEveryTime(_focus =>
						{
							if (!_focus)
							{
								// close when clicked off
								dialog.Close();
							}
						});
					}
					else
					{
						DisplayEventSelectionMenu(m_eventListMenu.FocusParent, null, () =>
						{
							if (m_lastAddedEvent != null)
							{
								m_lastAddedEvent.isDnD = ms_copyDnD;
								addEvent(m_lastAddedEvent);
							}
						});
					}
					return;
				}
				else
				{
					// Add event, no conflicting events
					GMEvent newEvent = m_current.Track.adapter<GMTrackAdapter>().AddNewEvent(ms_copiedEventType, ms_copiedEventNum, ms_copiedEvent?.collisionObjectId, m_canvas);
					if (newEvent == null)
					{
						Log.WriteLine(eLog.Critical, "Failed to paste track event.");
						StudioConsole.WriteLine("Failed to paste track event.");

						return;
					}

					newEvent.isDnD = ms_copyDnD;
					addEvent(newEvent);
				}
			}
		}

		/// <summary>
		/// Records the first selected event in the static clipboard and blocks paste until its
		/// script text has been captured.
		/// </summary>
		public void EventListMenu_CopyEvent()
		{
			if (m_events == null)
			{
				return;
			}

			if (m_interface.ActiveWindow == this)
			{
				IList<GMEvent> selected = GetSelectedEvents();

				// Do not allow copying of multiple events at once.
				if (selected == null || !selected.Any())
				{
					return;
				}

				ms_copiedEvent = selected[0];
				ms_copyDnD = selected[0].isDnD;
				ms_copiedTrack = m_current.Track;
				ms_copiedEventType = ms_copiedEvent.eventType;
				ms_copiedEventNum = ms_copiedEvent.eventNum;
				ms_canPaste = false;

				CopyEventDocumentContent(ms_copiedEvent, () => { ms_canPaste = true;  });
			}
		}

		/// <summary>
		/// Records the event like copy, then runs the delete confirmation once the text is
		/// captured; if the user declines, the event stays and the clipboard still holds it.
		/// </summary>
		public void EventListMenu_CutEvent()
		{
			if (m_events == null)
			{
				return;
			}

			if (m_interface.ActiveWindow == this)
			{
				// Do not allow copying of multiple events at once (or empty selections)
				List<GMEvent> selected = GetSelectedEvents();
				if (selected == null || !selected.Any())
				{
					return;
				}

				ms_copiedEvent = selected[0];
				ms_copyDnD = selected[0].isDnD;
				ms_copiedTrack = m_current.Track;
				ms_copiedEventType = ms_copiedEvent.eventType;
				ms_copiedEventNum = ms_copiedEvent.eventNum;
				ms_canPaste = false;

				CopyEventDocumentContent(selected[0], () => { ms_canPaste = true; EventListMenu_DeleteEvent(); });
			}
		}
		#region Collision Object changes

		/// <summary>
		/// Both the change and the deletion handlers are removed from each watched object before
		/// the list is emptied.
		/// </summary>
		private void ClearWatchedCollisionObjects()
		{
			foreach (GMObject gmObjCol in m_collisionObjWatchList)
			{
				gmObjCol.StopWatchingForChange(CollisionObjectChanged);
				gmObjCol.OnDeleted -= CollisionObjectDeleted;
			}

			m_collisionObjWatchList.Clear();
		}

		/// <summary>
		/// Subscribes to the collision object of each collision event on the current track, since
		/// the list item shows that object's name.
		/// </summary>
		private void SetWatchedCollisionObjects()
		{
			foreach (GMEvent ev in m_current.Track.events)
			{
				if (ev.eventType == EventNames.EV_COLLISION && ev.collisionObjectId != null)
				{
					GMObject gmObjCol = ev.collisionObjectId;

					gmObjCol.StartWatchingForChange(CollisionObjectChanged);
					gmObjCol.OnDeleted += CollisionObjectDeleted;

					m_collisionObjWatchList.Add(gmObjCol);
				}
			}
		}

		/// <summary>
		/// Any property change on a watched collision object queues a rebuild of the list.
		/// </summary>
		private void CollisionObjectChanged(object _sender, string _propertyName)
		{
			// on change, re-run the list population.
			UpdateEventList();
		}

		/// <summary>
		/// A deleted collision object also queues a rebuild, which drops its subscriptions during
		/// repopulation.
		/// </summary>
		private void CollisionObjectDeleted(object _sender)
		{
			// on deletion, re-run the list population.
			UpdateEventList();
		}
		#endregion
	}
}
