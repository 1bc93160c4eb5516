/*
 * Shows an object's events as a tree list, merging its own events with those inherited through its
 * parent chain, and offers context menus to add, change, convert, cut, copy, paste, duplicate,
 * delete, inherit or override events. Changes to the object, its ancestors, watched collision
 * targets or the relevant preferences all go through UpdateEventsList. UpdateEventsList defers one
 * rebuild to the next post-input pass. PopulateEventsList then reuses nodes whose Tag is the same
 * event, creates nodes for new events, removes stale nodes and closes their document tabs, and
 * finally opens the events queued in m_pendingEditEvents. Clicks and flow selection reach
 * listeners through OnEventClicked, which raises OnEventSelected.
 */
using Core.CoreOS.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Resources;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Utils;
using SolbeTec.TextEditor;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.ObjectEditor.Gadgets
{
	/// <summary>
	/// Each root node's Tag holds the GMEvent it displays. Own and inherited events share one list
	/// and are told apart by whether the event appears in ObjectResource.eventList.
	/// </summary>
	class ObjectEventList : TreeView
	{
		public GMObject ObjectResource { get; private set; }
		/// <summary>
		/// Raised by OnEventClicked with the node, the event and, for inherited events, the object
		/// that defines it. Destroy clears its listeners.
		/// </summary>
		public Core.Utils.WeakEventStruct<EventSelected> OnEventSelected = new Core.Utils.WeakEventStruct<EventSelected>();
		public delegate void EventSelected(GUIBase _listItem, GMEvent _event, GMObject _parentObj=null);

		private IProvideIDE m_module;
		/// <summary>
		/// Set by DisplayEventSelectionMenu: null means the next pick from the event menu adds a
		/// new event, non-null means the pick changes this event.
		/// </summary>
		private GMEvent m_changeEvent;
		/// <summary>
		/// Menu for the list and own-event nodes. SetReadOnly destroys and nulls it, so later uses
		/// go through null checks.
		/// </summary>
		private GUI.Gadgets.ContextMenu m_eventListMenu = null;
		/// <summary>
		/// Attached only to nodes of inherited events; offers opening the parent object, inheriting
		/// and overriding.
		/// </summary>
		private GUI.Gadgets.ContextMenu m_parentEventMenu = null;
		/// <summary>
		/// Built only by SetReadOnly when the code editor 2 flag is on; its single entry previews
		/// the focused event.
		/// </summary>
		private ContextMenu m_readOnlyEventListMenu = null;

		private GUI.Gadgets.MenuEntry m_eventMenuDeleteEntry = null;
		private GUI.Gadgets.MenuEntry m_eventMenuDuplicateEntry = null;
		private GUI.Gadgets.MenuEntry m_eventMenuPasteEntry = null;
		private GUI.Gadgets.MenuEntry m_eventMenuCutEntry = null;
		private GUI.Gadgets.MenuEntry m_eventMenuCopyEntry = null;
		private GUI.Gadgets.MenuEntry m_eventMenuChangeEntry = null;
		private GUI.Gadgets.MenuEntry m_eventMenuConvertEventType = null;
		private GUI.Gadgets.MenuEntry m_eventMenuViewParentEvent = null;
		private GUI.Gadgets.MenuEntry m_eventMenuOpenParentObject = null;

		private GUIBase m_eventsWindow;
		private GUI.Gadgets.Label m_infoLabel;

		/// <summary>
		/// True from the moment UpdateEventsList schedules a rebuild until PopulateEventsList
		/// starts, so several change notifications in one input pass cause one rebuild.
		/// </summary>
		private bool m_bEventListDirty = false;
		IWindowInterface WindowInterface { get { return m_module.Package.WindowManager; } }

		[GUI.Styles.CSS("allow_single_click_open", "true if we allow single event click to open object event")]
		public bool AllowSingleClickOpen { get; set; } = true;

		[GUI.Styles.CSS("exclude_show_parent", "true to exclude 'Show Parent Event' inherited event context menu option")]
		public bool ExcludeShowParentEvent { get; set; } = false;

		[GUI.Styles.CSS("show_no_events_label", "true to show no events info label when no events are shown")]
		public bool ShowNoEventsLabel { get; set; } = false;

		/// <summary>
		/// True only while a node's openEvent action raises the selection, so listeners can tell a
		/// user click from a programmatic open.
		/// </summary>
		public bool UserClickedEvent { get; private set; }

		/// <summary>
		/// Events just created or pasted here. After the next rebuild each one that got a node is
		/// opened, then the list is replaced with an empty one.
		/// </summary>
		private List<GMEvent> m_pendingEditEvents = new List<GMEvent>();
		private bool mReadOnly = false;
		/// <summary>
		/// Comma-separated label format; the positions of the "description" and "parent" tokens
		/// decide label placement, visibility and tooltip contents.
		/// </summary>
		private string m_eventLabelPref;
		private static Colour kDragHilightColour = new Colour(0xFFFFD0C0);
		private Colour m_eventListOriginalColour;
		/// <summary>
		/// Collision target objects currently subscribed to, so ClearWatchedCollisionObjects can
		/// unsubscribe exactly those.
		/// </summary>
		List<GMObject> m_collisionObjWatchList = new List<GMObject>();
		/// <summary>
		/// One inherited event, the ancestor that defines it, and the current object's event of the
		/// same kind when one overrides it.
		/// </summary>
		class ParentEventRef
		{
			public GMEvent m_event;
			public GMObject m_object;
			public GMEvent m_overridingEvent;			// The event that overrides this parent
			public ParentEventRef(GMEvent _event, GMObject _object)
			{
				m_event = _event;
				m_object = _object;
			}
		}

		/// <summary>
		/// Builds both context menus, hooks input, object-change and preference events, sets up
		/// drag and drop, and fills the list. ObjectResource is assigned first because the menu
		/// setup reads its project. Population comes last so the menus already exist to attach to
		/// new nodes.
		/// </summary>
		public ObjectEventList(GMObject _object, IProvideIDE _ownerModule, GUIBase _parentWindow, string _styleName = null) : base()
		{
			NodeStyleName = "treeview_plusminus";
			if (!string.IsNullOrEmpty(_styleName))
				StyleName = _styleName;

			ObjectResource = _object;
			m_module = _ownerModule;
			m_eventsWindow = _parentWindow;

			m_eventListMenu = new ContextMenu();
			m_eventListMenu.AddLocalisedEntry("ObjectEditor_AddEvent", null, "Add Event", new SolbeTec.GUI.Gadgets.ButtonClick(EventListMenu_AddEvent));
			m_eventListMenu.AddSeparator();
			m_eventMenuCutEntry = m_eventListMenu.AddLocalisedEntry("ObjectEditor_CutEvent", null, "Cut", new SolbeTec.GUI.Gadgets.ButtonClick(EventListMenu_CutEvent));
			m_eventMenuCopyEntry = m_eventListMenu.AddLocalisedEntry("ObjectEditor_CopyEvent", null, "Copy", new SolbeTec.GUI.Gadgets.ButtonClick(EventListMenu_CopyEvent));
			m_eventMenuPasteEntry = m_eventListMenu.AddLocalisedEntry("ObjectEditor_PasteEvent", null, "Paste", new SolbeTec.GUI.Gadgets.ButtonClick(EventListMenu_PasteEvent));
			m_eventMenuDuplicateEntry = m_eventListMenu.AddLocalisedEntry("ObjectEditor_DuplicateEvent", null, "ObjectEditor.Duplicate", new SolbeTec.GUI.Gadgets.ButtonClick(EventListMenu_DuplicateEvent));
			m_eventListMenu.AddSeparator();
			m_eventMenuChangeEntry = m_eventListMenu.AddLocalisedEntry("ObjectEditor_ChangeEvent", new SolbeTec.GUI.Gadgets.ButtonClick(EventListMenu_ChangeEvent));
			GMProject project = ObjectResource.project;
			// The convert entry exists only for non-Ecma projects. Its argument starts as the
			// opposite of the project's type and is updated per event when the menu opens.
			if (project != null && !project.isEcma)
			{
				m_eventMenuConvertEventType = m_eventListMenu.AddLocalisedEntry("ObjectEditor_ConvertEventType", new GUI.Gadgets.ButtonClick(EventListMenu_ConvertTypeToOpposite));
				var projType = project.isDnDProject ? Core.Utils.Language.GetString("ObjectEditor_EventTypeScript") : Core.Utils.Language.GetString("ObjectEditor_EventTypeGMLVisual");
				m_eventMenuConvertEventType.LocalisationArguments = new string[] { projType };
			}
			m_eventListMenu.AddSeparator();
			m_eventMenuDeleteEntry = m_eventListMenu.AddLocalisedEntry("ObjectEditor_DeleteEvent", null, "Delete", new SolbeTec.GUI.Gadgets.ButtonClick(EventListMenu_DeleteEvent));
			// Position 2 is directly after "Add Event" and its separator. View Parent Event takes
			// 2 and Open Parent Object 3; without the view entry, Open Parent Object takes 2.
			int viewParentEventInsertPos = 2;
			if (!ExcludeShowParentEvent)
			{
				m_eventMenuViewParentEvent = m_eventListMenu.InsertLocalisedEntry(viewParentEventInsertPos++, "ObjectEditor_ViewParentEvent", null, null, new GUI.Gadgets.ButtonClick(EventListMenu_ViewParentEvent));
			}
			m_eventMenuOpenParentObject = m_eventListMenu.InsertLocalisedEntry(viewParentEventInsertPos, "ObjectEditor_OpenParentObject", null, null, new SolbeTec.GUI.Gadgets.ButtonClick(EventListMenu_OpenParentObject));
			m_eventListMenu.OnActiveStateChange.DoEveryTime(EventListMenu_ActiveStateChange);

			m_parentEventMenu = new ContextMenu();
			GUI.Gadgets.MenuEntry parentEventMenu_OpenParentObject = m_parentEventMenu.AddLocalisedEntry("ObjectEditor_OpenParentObject", new GUI.Gadgets.ButtonClick(EventListMenu_OpenParentObject));
			m_parentEventMenu.AddLocalisedEntry("ObjectEditor_InheritParentEvent", new GUI.Gadgets.ButtonClick(EventListMenu_InheritParentEvent));
			m_parentEventMenu.AddLocalisedEntry("ObjectEditor_OverrideParentEvent", new GUI.Gadgets.ButtonClick(EventListMenu_OverrideParentEvent));
			if(!ExcludeShowParentEvent)
			{
				// Enables Open Parent Object only when the parent object belongs to the current
				// project.
				m_parentEventMenu.OnActiveStateChange.DoEveryTime((bool _active) =>
				{
					parentEventMenu_OpenParentObject.Active = ObjectResource.parentObjectId.project == ProjectInfo.Current;
				});
			}

			// A press on the list gadget clears the node selection.
			OnMouseDown.DoEveryTime((float _mousex, float _mousey, Core.Utils.eMouseButtons _buttons) =>
			{
				ClearSelectedNodes();
			});

			if (m_eventListMenu != null)
				m_eventListMenu.AttachToGadget(this);

			OnKeyDown.DoEveryTime(OnEventsWindowKeyDown);
			OnNodeSelectedFlowAccept.DoEveryTime(EventNodeFlowSelect);

			// Subscribed here and removed in Destroy; ObjectChangedCallback decides which property
			// changes need a rebuild.
			ObjectResource.StartWatchingForChange(ObjectChangedCallback);

			m_eventLabelPref = PreferencesManager.GetSetting<string>("cloud.Object Editor.eventlabelformat");
			PreferencesManager.OnChange.DoEveryTime(OnPreferencesChanged);
			SetupEventListDnd(this);
			PopulateEventsList(ObjectResource);
		}

		/// <summary>
		/// Unsubscribes from the object, the preferences and the collision targets before nulling
		/// ObjectResource, because StopWatchingForChange is called on it.
		/// </summary>
		public override void Destroy()
		{
			base.Destroy();
			OnEventSelected.ClearListeners();
			PreferencesManager.OnChange.Remove(OnPreferencesChanged);
			ObjectResource.StopWatchingForChange(ObjectChangedCallback);
			ClearWatchedCollisionObjects();
			ObjectResource = null;
			m_collisionObjWatchList = null;

			m_eventListMenu?.Destroy();
			m_eventListMenu = null;

			m_parentEventMenu?.Destroy();
			m_parentEventMenu = null;
		}

		/// <summary>
		/// Reacts to the object's own event list and parent changes, and to dotted paths from the
		/// parent chain. For example, "parentObjectId.parentObjectId.eventList" starts with
		/// "parentObjectId" and ends with ".eventList", so it rebuilds. A ".name" ending also
		/// rebuilds because inherited nodes show the parent's name. Other paths are ignored.
		/// </summary>
		void ObjectChangedCallback(object _sender, string _propertyName)
		{
			switch (_propertyName)
			{
				case "eventList":
				{
					UpdateEventsList();
					break;
				}
				case "parentObjectId":
				{
					UpdateEventsList();
					break;
				}
				default:
				{
					// if parent changed
					if (_propertyName.StartsWith("parentObjectId"))
					{
						// if events changed
						if (_propertyName.EndsWith(".eventList") || _propertyName.EndsWith(".parentObjectId") || _propertyName.EndsWith(".name"))
						{
							UpdateEventsList();
						}
					}
					break;
				}
			}
		}

		/// <summary>
		/// Rebuilds only when the ghost alpha or label format setting is among the changes. The
		/// format is re-read here; the alpha is read inside PopulateEventsList.
		/// </summary>
		void OnPreferencesChanged(List<string> _changes)
		{
			List<string> changedPrefs = _changes.Where(_pref => _pref.Contains("Object Editor")).ToList();
			if (changedPrefs.Count > 0)
			{
				// Did something relevant change?
				if (changedPrefs.Find(_x => _x.Contains("cloud.Object Editor.ghosteventalpha") || _x.Contains("cloud.Object Editor.eventlabelformat")) != null)
				{
					m_eventLabelPref = PreferencesManager.GetSetting<string>("cloud.Object Editor.eventlabelformat");
					UpdateEventsList();
				}
			}
		}

		/// <summary>
		/// When nothing is selected, Down selects the first node and Up the last. When a node is
		/// already selected, it keeps that node and only moves focus to it. Returns true, consuming
		/// the key, only for Up or Down on a non-empty list.
		/// </summary>
		public bool OnEventsWindowKeyDown(Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat)
		{
			TreeViewNode newSelectNode = null;
			if (Nodes != null && Nodes.Count > 0)
			{
				if (_key == Key.Down)
					newSelectNode = Nodes.First();
				else if (_key == Key.Up)
					newSelectNode = Nodes.Last();

				if (newSelectNode != null)
				{
					if (SelectedNode != null)
						newSelectNode = SelectedNode;
					else
						SelectNode(newSelectNode, false, true, false);

					WindowInterface.SetFocus(newSelectNode, true);
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// An event in the object's own list opens as its own. Any other event is looked up through
		/// the parent chain and opened with its defining object; if no ancestor has it, nothing
		/// opens.
		/// </summary>
		void EventNodeFlowSelect(GUI.Gadgets.TreeViewNode _gadgetSelected)
		{
			var ev = _gadgetSelected.Tag as GMEvent;
			if (ev != null)
			{
				if (ObjectResource.eventList.Find(_ev => _ev == ev) == null)
				{
					GMObject parentObj = null;
					if (ObjectResource.FindInheritedEvent(ev, out parentObj) != null)
						OnEventClicked(_gadgetSelected, ev, parentObj);
				}
				else
				{
					OnEventClicked(_gadgetSelected, ev);
				}
			}
		}

		/// <summary>
		/// Defers the rebuild to the next post-input pass. The Destroyed check covers a list torn
		/// down before that pass runs.
		/// </summary>
		public void UpdateEventsList()
		{
			if (!m_bEventListDirty)
			{
				m_bEventListDirty = true;
				GUI.WindowManager.OnPostInput.DoOnce(() =>
				{
					if (!Destroyed)
					{
						PopulateEventsList(ObjectResource);
						RequestUpdateTreeLayout();
					}
				});
			}
		}

		/// <summary>
		/// Collects the GMEvent tags of the selected nodes. Returns an empty list, not null, when
		/// nothing is selected.
		/// </summary>
		private List<GMEvent> GetSelectedEvents()
		{
			List<GMEvent> selectedEvents = new List<GMEvent>();
			var selectedNodes = SelectedNodes;
			if (selectedNodes != null)
			{
				foreach (GUI.Gadgets.TreeViewNode n in selectedNodes)
				{
					var ev = n.Tag as GMEvent;
					if (ev != null)
						selectedEvents.Add(ev);
				}
			}
			return selectedEvents;
		}

		public void EventListMenu_AddEvent()
		{
			if (mReadOnly)
				return;

			DisplayEventSelectionMenu(m_eventListMenu.FocusParent);
		}

		/// <summary>
		/// DeleteEvents gets a confirmation callback that shows an OK/Cancel dialog. Only on OK
		/// does the deletion run as one undoable action, with the project watcher ignoring this
		/// resource around it. Focus then goes back to the events window.
		/// </summary>
		public void EventListMenu_DeleteEvent()
		{
			if (mReadOnly)
				return;

			ObjectResource?.DeleteEvents(GetSelectedEvents(), (Action _onConfirm) =>
			{
				GUI.Gadgets.ConfirmDialog.ShowDialog("OKCancelDialog", (GUI.Gadgets.ConfirmDialog.eResult _result) =>
				{
					if (_result == GUI.Gadgets.ConfirmDialog.eResult.OK)
					{
						ObjectResource?.project?.Watcher?.IgnoreResource(ObjectResource);
						UndoManager.DoUndoableAction("delete event(s)", ObjectResource, () => { _onConfirm(); }, m_module);
						ObjectResource?.project?.Watcher?.UnignoreResource(ObjectResource);

						// set focus for main editor window
						WindowInterface.SetFocus(m_eventsWindow, true, false, false);
					}
				}, "ObjectEditor_EventDeleteMessage", "Dialog_AreYouSure", "machine.Object Editor.Confirm Dialogs.eventDeletion", true);
			});
		}

		/// <summary>
		/// Collision events match on their target object alone, and other events on type plus
		/// number. For example, two collision events with the same target are equal whatever their
		/// eventNum.
		/// </summary>
		static private bool EventsEqual(GMEvent _eventA, GMEvent _eventB)
		{
			if (_eventA.eventType == _eventB.eventType)
			{
				if (_eventA.eventType == GMEvent.EV_COLLISION)
				{
					if (_eventA.collisionObjectId == _eventB.collisionObjectId)
						return true;
				}
				else if (_eventA.eventNum == _eventB.eventNum)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Opens the ancestor's version of the selected event, passing the ancestor so listeners
		/// know the event is inherited.
		/// </summary>
		internal void EventListMenu_ViewParentEvent()
		{
			var ev = SelectedNode != null ? SelectedNode.Tag as GMEvent : null;
			if (ev != null)
			{
				GMObject objFound = null;
				var eventToView = ObjectResource.FindInheritedEvent(ev, out objFound);
				if (eventToView != null)
				{
					OnEventClicked(SelectedNode, eventToView, objFound);
				}
			}
		}

		/// <summary>
		/// With code editor 2 enabled it opens the found event directly. A parent from another
		/// project falls back to viewing the event. Otherwise the full-screen preference decides
		/// between opening just the parent object or the object with that event selected.
		/// </summary>
		void EventListMenu_OpenParentObject()
		{
			GMEvent parentEvent = SelectedNode != null ? SelectedNode.Tag as GMEvent : null;
			if (parentEvent == null)
				return;

			GMObject parentEventObj;
			var eventToView = ObjectResource.FindInheritedEvent(parentEvent, out parentEventObj);
			if (eventToView == null) return;

			if(IDE.IsCodeEditor2Enabled)
			{
				Command.execute("open_object_editor", new List<ResourceBase>() { eventToView });
				return;
			}
			// More out-of-project nonsense.
			if (eventToView.project != ProjectInfo.Current)
			{
				EventListMenu_ViewParentEvent();
				return;
			}

			bool fullScreenParentObject = Core.Utils.Preferences.PreferencesManager.Get<bool>("cloud.Text Editors.OpenObjectEventsFullScreen",false);
			if (fullScreenParentObject)
			{
				Command.execute("open_object_editor", parentEventObj);
				return;
			}
			Command.execute("open_object_editor", parentEventObj, eventToView);
		}

		/// <summary>
		/// Adds the child's own copy of the selected inherited event. This differs from inheriting
		/// only in the default content flag.
		/// </summary>
		void EventListMenu_OverrideParentEvent()
		{
			if (SelectedNode != null)
			{
				var ev = SelectedNode.Tag as GMEvent;
				if (ev != null)
				{
					AddNewEvent(ev.eventType, ev.eventNum, true, ev.collisionObjectId);
				}
			}
		}

		/// <summary>
		/// Same as overriding, except true is passed as _inheritEvent, which GetDefaultEventContent
		/// uses to pick the default code.
		/// </summary>
		void EventListMenu_InheritParentEvent()
		{
			if (SelectedNode != null)
			{
				var ev = SelectedNode.Tag as GMEvent;
				if (ev != null)
				{
					AddNewEvent(ev.eventType, ev.eventNum, true, ev.collisionObjectId, true);
				}
			}
		}

		/// <summary>
		/// Changing applies only to exactly one selected event.
		/// </summary>
		void EventListMenu_ChangeEvent()
		{
			List<GMEvent> selectedEvents = GetSelectedEvents();
			if(selectedEvents.Count == 1)
				DisplayEventSelectionMenu(m_eventListMenu.FocusParent, selectedEvents[0]);
		}

		/// <summary>
		/// Sets which entries are enabled from the selection on opening. For example, with two
		/// events selected only Delete is enabled, with the plural label, and Paste follows the
		/// clipboard. The parent entries start disabled and are enabled only for one selected event
		/// that an ancestor also defines.
		/// </summary>
		void EventListMenu_ActiveStateChange(bool _active)
		{
			// activating the menu
			if (_active)
			{
				List<GMEvent> selectedEvents = GetSelectedEvents();
				bool singleOrMultipleEvents = (selectedEvents.Count > 0);
				bool singularEvent = (selectedEvents.Count == 1);
				m_eventMenuChangeEntry.Active = singularEvent;
				m_eventMenuCutEntry.Active = singularEvent;
				m_eventMenuCopyEntry.Active = singularEvent;
				m_eventMenuDuplicateEntry.Active = singularEvent;
				m_eventMenuPasteEntry.Active = ObjectEventClipboard.CanPaste;
				m_eventMenuDeleteEntry.Active = singleOrMultipleEvents;
				m_eventMenuDeleteEntry.LocalisedLabel = (selectedEvents.Count > 1) ? "ObjectEditor_DeleteEvents" : "ObjectEditor_DeleteEvent";
				if (m_eventMenuConvertEventType != null)
				{
					m_eventMenuConvertEventType.Active = singularEvent;
					if (singularEvent)
					{
						GMEvent ev = selectedEvents[0];
						string projType = ev.isDnD ? Language.GetString("ObjectEditor_EventTypeScript") : Language.GetString("ObjectEditor_EventTypeGMLVisual");
						m_eventMenuConvertEventType.LocalisationArguments = new string[] { projType };
					}
				}
				m_eventMenuOpenParentObject.Active = false;
				if (m_eventMenuViewParentEvent!=null)
					m_eventMenuViewParentEvent.Active = false;
				if (singularEvent && ObjectResource.parentObjectId != null)
				{
					GMEvent ev = selectedEvents[0];
					GMObject objFound = null;
					if (ObjectResource.FindInheritedEvent(ev, out objFound) != null)
					{
						// A parent in another project keeps Open Parent Object disabled unless
						// ExcludeShowParentEvent is set.
						if (objFound.project != ProjectInfo.Current && !ExcludeShowParentEvent)
						{
							m_eventMenuOpenParentObject.Active = false;
						}
						else
						{
							m_eventMenuOpenParentObject.Active = true;
						}

						// this always gets enabled, because it only load the resource in the project before popping open the
						// event viewer. i.e. if the currently in-memory parent object resource is an outdated version and the 
						// user is viewing the event of the parent to see if the child object ovdrriding is proper.
						if (m_eventMenuViewParentEvent!=null)
							m_eventMenuViewParentEvent.Active = true;
					}
				}
			}
		}

		/// <summary>
		/// Duplicates all selected events
		/// Note: current object editor interface plays each selected event node through the event clipboard individually. Keep an eye on that behaviour as the codebase evolves to utilise multi-select events.
		/// </summary>
		public void EventListMenu_DuplicateEvent()
		{
			// Duplicates only the first selected event, by copying it to the event clipboard and
			// pasting it back into this object. The pasted event is queued so the next rebuild
			// opens it.
			if (mReadOnly)
				return;

			IList<GMEvent> selectedEvents = GetSelectedEvents();
			if (selectedEvents == null || !selectedEvents.Any())
				return;

			// copy
			ObjectEventClipboard.CopyEvent(selectedEvents[0]);

			// paste
			ObjectEventClipboard.PasteEvent(ObjectResource, m_module, m_eventsWindow, _newEvent =>
			{
				if (_newEvent != null)
					m_pendingEditEvents.Add(_newEvent);
			});
		}

		/// <summary>
		/// Pastes all selected events
		/// Note: current object editor doesn't allow for multi-select. Consistent behaviour made for now.
		/// </summary>
		public void EventListMenu_PasteEvent()
		{
			if (mReadOnly)
				return;

			// Like duplicate, a pasted event is queued in m_pendingEditEvents so it opens once its
			// node exists.
			ObjectEventClipboard.PasteEvent(ObjectResource, m_module, m_eventsWindow, _newEvent =>
			{
				if (_newEvent != null)
					m_pendingEditEvents.Add(_newEvent);
			});
		}

		/// <summary>
		/// Copies all selected event
		/// Note: current object editor doesn't allow for multi-select. Consistent behaviour made for now.
		/// </summary>
		public void EventListMenu_CopyEvent()
		{
			IList<GMEvent> selectedEvents = GetSelectedEvents();
			if (selectedEvents == null || !selectedEvents.Any())
				return;

			// Only the first selected event is copied.
			ObjectEventClipboard.CopyEvent(selectedEvents[0]);
		}

		/// <summary>
		/// Cuts all selected events
		/// Note: current object editor interface plays each selected event node through the event clipboard individually. Keep an eye on that behaviour as the codebase evolves to utilise multi-select events.
		/// </summary>
		public void EventListMenu_CutEvent()
		{
			if (mReadOnly)
				return;

			List<GMEvent> selectedEvents = GetSelectedEvents();
			if (selectedEvents == null || !selectedEvents.Any())
				return;

			// Only the first selected event is cut, through the clipboard, with the module passed
			// along for the edit.
			ObjectEventClipboard.CutEvent(selectedEvents[0], ObjectResource, m_module);
		}
		/// <summary>
		/// Records the event to change, or null to add, then shows the event picker at the mouse
		/// over this list. The pick arrives in EventMenuEntrySelected.
		/// </summary>
		void DisplayEventSelectionMenu(GUIBase _gadget, GMEvent _changeEvent = null)
		{
			m_changeEvent = _changeEvent;
			_gadget = this;
			// reusable event selection helper enable code reuse and adhering to DRY.

			ResourceMenuHelper.BuildObjectEventsContextMenu(_gadget, EventMenuEntrySelected).ActivateMenuAtMousePos(_gadget, false);
		}
		/// <summary>
		/// A negative event number means nothing was picked. Otherwise a pending change target goes
		/// through the adapter's ChangeEvent, and without one a new event is added.
		/// </summary>
		void EventMenuEntrySelected(int nEventNum, int nSubEvent, GMObject _collisionObjId)
		{
			if (nEventNum < 0)
				return;

			GMObject collisionObjId = _collisionObjId != null ? _collisionObjId : null;
			if (m_changeEvent != null)
			{
				ObjectResource?.adapter<GMObjectAdapter>()?.ChangeEvent(m_changeEvent, nEventNum, nSubEvent, collisionObjId, m_module);
				return;
			}

			AddNewEvent(nEventNum, nSubEvent, true, collisionObjId);
		}

		/// <summary>
		/// Read-only mode blocks opening unless the code editor 2 flag is on, where read-only
		/// events may still be previewed.
		/// </summary>
		void OnEventClicked(GUIBase _listItem, GMEvent _event, GMObject _parentObj = null)
		{
			if (mReadOnly && IDE.IsCodeEditor2Enabled == false)
				return;

			OnEventSelected.Throw(_listItem, _event, _parentObj);
		}

		/// <summary>
		/// Runs once; a second call returns at the guard. It drops both editing menus, switches the
		/// empty-list caption, and with code editor 2 attaches a preview-only menu to the nodes
		/// that exist now.
		/// </summary>
		public void SetReadOnly()
		{
			if (mReadOnly)
				return;

			mReadOnly = true;

			m_eventListMenu?.Destroy();
			m_eventListMenu = null;
			m_parentEventMenu?.Destroy();
			m_parentEventMenu = null;

			if (m_infoLabel != null)
				m_infoLabel.LocalisationCaption = "Inspector_ObjNoEvents_ReadOnly";

			if(IDE.IsCodeEditor2Enabled)
			{
				m_readOnlyEventListMenu = new ContextMenu();
				m_readOnlyEventListMenu.AddLocalisedEntry("Inspector_PreviewCode", () =>
				{
					var evNode = m_readOnlyEventListMenu.FocusParent;
					var ev = evNode?.Tag as GMEvent;
					if (ev != null)
					{
						OnEventClicked(evNode, ev);
					}
				});
				foreach (var node in Nodes)
				{
					m_readOnlyEventListMenu.AttachToGadget(node);
				}
			}
		}

		/// <summary>
		/// If an event of this type, number and collision target already exists, its node is
		/// selected instead. Otherwise the language dialog runs first, and its callback adds the
		/// event as one undoable action and queues it to open after the rebuild.
		/// </summary>
		void AddNewEvent(int nEventNum, int nSubEvent, bool _createFile, GMObject _object, bool _inheritEvent=false)
		{
			Console.WriteLine("AddNewEvent- EventNum:{0} SubType:{1}", nEventNum, nSubEvent);

			GMEvent currEvent = ObjectResource.FindEvent(nEventNum, nSubEvent, _object);
			if (currEvent != null)
			{
				// select already existing event
				GUI.Gadgets.TreeViewNode node = Nodes.Find(_x => _x.Tag == currEvent);
				if (node != null)
				{
					SelectNode(node, false, false, false);
				}
				return;
			}

			// selecting the object event language!!
			IDE.ScriptLangSelect.ShowDialog(() =>
			{
				// if _createFile is false, in-memory changes only.
				string content = null;
				// With _createFile false the event is added with null content.
				if (_createFile)
					content = ObjectResource.adapter<GMObjectAdapter>().GetDefaultEventContent(_inheritEvent);

				GMEvent newEvent = null;
				UndoManager.DoUndoableAction("create event", ObjectResource, () =>
				{
					newEvent = ObjectResource.AddNewEvent(nEventNum, nSubEvent, _object, null, content);
					
				}, m_module);
				// Opened later by PopulateEventsList once the event-list change has produced a
				// node for it.
				m_pendingEditEvents.Add(newEvent);
			}, null, this);

		}

		/// <summary>
		/// Accepts a drag only when the dragged gadget's Tag is a GMObject, such as an object from
		/// a resource tree.
		/// </summary>
		bool CanAcceptEventListDropGadget(GUIBase _dragGadget)
		{
			return (_dragGadget?.Tag as GMObject) != null;
		}

		/// <summary>
		/// Highlights the list while an object is dragged over it and restores the colour captured
		/// here on leave or drop. Dropping an object adds a collision event with that object as the
		/// target.
		/// </summary>
		void SetupEventListDnd(GUIBase _g)
		{
			m_eventListOriginalColour = _g.ContentColour;

			_g.OnDragOver.DoEveryTime((List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
			{
				_g.ContentColour = kDragHilightColour;
			});
			_g.OnDragLeave.DoEveryTime((List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
			{
				_g.ContentColour = m_eventListOriginalColour;
			});
			_g.OnPreviewDropTarget.DoEveryTime((List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
			{
				// Only the first dragged gadget is checked, here and in the accept and drop
				// handlers.
				if (CanAcceptEventListDropGadget(_dragGadgets[0]))
					return _g;
				return null;
			});
			_g.OnWillAcceptDragGadget.DoEveryTime((List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
			{
				if (CanAcceptEventListDropGadget(_dragGadgets[0]))
					return true;
				return false;
			});
			_g.OnGadgetDropped.DoEveryTime((List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
			{
				_g.ContentColour = m_eventListOriginalColour;
				var objDropped = _dragGadgets[0].Tag as GMObject;
				if (objDropped != null)
				{
					WindowInterface.SetFocus(m_eventsWindow);
					AddNewEvent(GMEvent.EV_COLLISION, 0, true, objDropped);
				}
			});
		}

		/// <summary>
		/// Converts the first selected event. The callback reports whether tabs were closed, and
		/// only then is the event reopened through its node.
		/// </summary>
		void EventListMenu_ConvertTypeToOpposite()
		{
			var selectedEvents = GetSelectedEvents();
			if (ObjectResource == null || selectedEvents.Count < 1)
				return;

			GMEvent ev = selectedEvents[0];
			ObjectResource.adapter<GMObjectAdapter>().ConvertEventDndType(ev, (bool _closedAnyTabs) =>
				{
					if (_closedAnyTabs) //Only reopen the event if we closed it, cause teh user may have the tab open and be too far away to care
					{
						var node = Nodes.Find(_x => _x.Tag == ev);
						if (node != null)
						{
							OnEventClicked(node, ev);
						}
					}
				}
			);
		}

		/// <summary>
		/// Walks the parent chain from nearest to farthest. The first occurrence of each event kind
		/// wins, so the nearest ancestor's version is kept: if the parent and grandparent both
		/// define Create, the parent's is used. For each kept event it records this object's
		/// overriding event, if any.
		/// </summary>
		List<ParentEventRef> CollectParentEvents(GMObject _currentObj)
		{
			List<ParentEventRef> eventList = new List<ParentEventRef>();
			GMObject parent = _currentObj.parentObjectId;
			while (parent != null)
			{
				GMObject p = parent; //IDE limitation! Closure doesn't capture here properly
				foreach (GMEvent ev in p.eventList)
				{
					ParentEventRef pref = new ParentEventRef(ev, p);
					if (eventList.Find(_pev => EventsEqual(_pev.m_event, pref.m_event)) == null)
					{
						pref.m_overridingEvent = _currentObj.FindEvent(ev.eventType, ev.eventNum, ev.collisionObjectId);
						eventList.Add(pref);
					}
				}
				parent = p.parentObjectId;
			}
			return eventList;
		}

		void PopulateEventsList(GMObject _obj)
		{
			// The flag is cleared before rebuilding, so a change raised during this rebuild
			// schedules another one.
			m_bEventListDirty = false;
			// Collision watches are dropped here and re-added from the current events after the
			// loop.
			ClearWatchedCollisionObjects();

			// This is useful when a resource is deleted.
			if (_obj == null)
				return;

			// get events!
			var objEvents = _obj.eventList.ToList();
			// Pool of current nodes; each node matched to an event is removed from it, and
			// whatever is left at the end belongs to events that are gone.
			List<GUI.Gadgets.TreeViewNode> existingNodes = new List<GUI.Gadgets.TreeViewNode>(Nodes);
			Dictionary<GMEvent, SolbeTec.GUI.GUIBase> gadgetLookup = new Dictionary<GMEvent, SolbeTec.GUI.GUIBase>(objEvents.Count);
			float ghostAlpha = PreferencesManager.Get<float>("cloud.Object Editor.ghosteventalpha", false);

			List<ParentEventRef> parentEvents = CollectParentEvents(_obj);
			List<GMEvent> combinedEvents = new List<GMEvent>();
			// Inherited events that the object overrides are left out, so only the object's own
			// version shows.
			foreach (ParentEventRef p in parentEvents)
			{
				// Add this inherited event only if this object doesn't already have it overriden
				if (p.m_overridingEvent == null)
					combinedEvents.Add(p.m_event);
			}
			objEvents = objEvents.Concat(combinedEvents).ToList();
			EventNames.SortEventList(objEvents);

			// For example, "name,description,parent" gives descIndex 1 and parentIndex 2, while a
			// missing token gives -1.
			List<string> eventPrefs = m_eventLabelPref.Split(',').ToList();
			int descIndex = eventPrefs.IndexOf("description");
			int parentIndex = eventPrefs.IndexOf("parent");

			for (int i = 0; i < objEvents.Count; ++i)
			{
				GMEvent ev = objEvents[i];

				int nEventType = ev.eventType;
				int nEventNum = ev.eventNum;

				// find existing node or use one from the pool
				GUI.Gadgets.TreeViewNode node = null;
				// Nodes are matched by event reference, then moved to the event's sorted position.
				foreach (GUI.Gadgets.TreeViewNode n in existingNodes)
				{
					if (n.Tag == ev)
					{
						node = n;
						// set Index for this event
						MoveNode(node, RootNode, i);
						break;
					}
				}

				string subEventName, eventArgument;
				var eventName = EventNames.GetShortName(ev, out subEventName, out eventArgument);
				var parentRef = parentEvents.Find(_pev => _pev.m_event == ev);

				GUI.Gadgets.Label eventNameDesc = null;
				if (node == null)
				{
					SolbeTec.GUI.GUIBase item = WindowInterface.CreateLayout("EventListItem2Icon")[0] as SolbeTec.GUI.GUIBase;
									
					node = AddNode(item);
					node.AllowDrag = false;
					node.Tag = ev;
					// set Index for this event
					MoveNode(node, RootNode, i);

					// holds open/select event logic
					Action<SolbeTec.GUI.GUIBase> openEvent = (_node) => 
					{
						UserClickedEvent = true;
						GMObject parentObject = parentRef?.m_object;
						OnEventClicked(_node, ev, parentObject);
						UserClickedEvent = false;
					};

					node.OnMouseDown.DoEveryTime((float _mousex, float _mousey, Core.Utils.eMouseButtons _buttons) =>
					{
						// Single-click opening needs the SingleClick preference,
						// AllowSingleClickOpen and the left button.
						if (ObjectEditorModule.PrefSettings.EventOpenInput == eEventClickType.SingleClick && AllowSingleClickOpen && (_buttons & Core.Utils.eMouseButtons.Left) == Core.Utils.eMouseButtons.Left)
						{
							openEvent(node);
						}
					});

					node.OnMouseLeftDoubleClick.DoEveryTime((float _mousex, float _mousey, Core.Utils.eMouseButtons _buttons) =>
					{
						// Double-click opens when the preference is DoubleClick, or whenever
						// single-click opening is turned off for this list.
						if (ObjectEditorModule.PrefSettings.EventOpenInput== eEventClickType.DoubleClick || !AllowSingleClickOpen)
						{
							openEvent(node);
						}
					});

					eventNameDesc = node.FindGadget<SolbeTec.GUI.Gadgets.Label>("event_name_desc");
					// Inherited nodes get the parent menu, and their description comes from the
					// defining object; own nodes get the main menu.
					if (parentRef != null)
					{
						m_parentEventMenu?.AttachToGadget(node);
						HookCodeDescription(eventNameDesc, parentRef.m_object, parentRef.m_event, node, parentRef.m_object.name);
					}
					else
					{
						m_eventListMenu?.AttachToGadget(node);
						HookCodeDescription(eventNameDesc, _obj, ev, node, null);
					}
				}
				else
					existingNodes.Remove(node);

				gadgetLookup[ev] = node;

				SolbeTec.GUI.Gadgets.Label eventName1 = node.FindGadget<SolbeTec.GUI.Gadgets.Label>("event_name");
				SolbeTec.GUI.Gadgets.Label eventName2 = node.FindGadget<SolbeTec.GUI.Gadgets.Label>("event_name2");
				eventNameDesc = eventNameDesc != null ? eventNameDesc : node.FindGadget<SolbeTec.GUI.Gadgets.Label>("event_name_desc"); // if it already exists
				SolbeTec.GUI.Gadgets.Label eventParent = node.FindGadget<SolbeTec.GUI.Gadgets.Label>("event_parent_object");
				SolbeTec.GUI.Gadgets.Image eventImage = node.FindGadget<SolbeTec.GUI.Gadgets.Image>("event_image");
				SolbeTec.GUI.Gadgets.Image eventImage2 = node.FindGadget<SolbeTec.GUI.Gadgets.Image>("event_image2");
				SolbeTec.GUI.Gadgets.Image eventOverride = node.FindGadget<SolbeTec.GUI.Gadgets.Image>("override_icon");
				SolbeTec.GUI.Gadgets.StackPanel itemsPanel = node.FindGadget<SolbeTec.GUI.Gadgets.StackPanel>("event_list_item");

				string objParentName = string.Empty;
				// The override icon starts hidden. An inherited node has its item panel children
				// faded to the ghost alpha and shows the inherited icon. An own event that
				// overrides a parent event shows the override icon at full alpha.
				if (eventOverride!=null)
				{
					eventOverride.RequestDisabled = true;
					if (parentRef != null)
					{
						foreach (GUIBase g in node.FindGadget<SolbeTec.GUI.Gadgets.StackPanel>("event_list_item").StackedGadgets)
						{
							GUI.Styles.GUIStyle gs = (GUI.Styles.GUIStyle)g;
							gs.ContentColour = new Colour(gs.ContentColour);
							gs.ContentColour.alphaf = ghostAlpha;
						}
						objParentName = parentRef.m_object.name;
						eventOverride.StyleName = "event_inherited_icon";
						eventOverride.ContentColour.alphaf = ghostAlpha;
						eventOverride.RequestDisabled = false;
					}
					else if (parentEvents.Find(_pev => _pev.m_overridingEvent != null && _pev.m_overridingEvent == ev) != null)
					{
						eventOverride.StyleName = "event_override_icon";
						eventOverride.ContentColour.alphaf = 1.0f;
						eventOverride.RequestDisabled = false;
					}
				}

				// Insert codeDesc appropriately
				int index = -1;
				if(descIndex >= 0 && (descIndex < parentIndex || parentIndex < 0))
				{
					index = itemsPanel.StackedGadgets.Count - 2;
				}
				itemsPanel.AddChildGadget(eventNameDesc, index);
				// The description is hidden when its token is missing or the hooked caption is
				// empty.
				eventNameDesc.RequestDisabled = (descIndex < 0 || String.IsNullOrEmpty(eventNameDesc.Caption));
				eventParent.Caption = string.IsNullOrEmpty(objParentName) ? string.Empty : string.Format(" [{0}]", objParentName);
				eventParent.RequestDisabled = parentIndex < 0;

				// set tool tip
				string tooltip = string.Empty;
				// The tooltip carries what the labels leave out: the code description when there
				// is no description token, and "[ParentName]" when there is no parent token,
				// joined by a newline.
				if (descIndex < 0)
				{
					string codePath;
					if (parentRef != null)
						codePath = parentRef.m_event.GetFullCodePath();
					else
						codePath = ev.GetFullCodePath();
					tooltip = TextEditorManager.CodeDef.GetCodeDescription(codePath);
				}
				if(parentIndex < 0 && string.IsNullOrEmpty(objParentName) == false)
				{
					if(string.IsNullOrEmpty(tooltip) == false)
						tooltip = tooltip + "\n";
					tooltip = tooltip + string.Format("[{0}]", objParentName);
				}
				node.ToolTipCaption = !string.IsNullOrWhiteSpace(tooltip) ? tooltip : null;

				// The second name line shows only when the event has a sub-event name; otherwise
				// it is hidden and emptied.
				if (eventName2 != null)
				{
					if (subEventName != null)
					{
						eventName2.LocalisationCaption = subEventName;
						eventName2.RequestDisabled = false;
					}
					else
					{
						eventName2.RequestDisabled = true;
						eventName2.Caption = string.Empty;
					}
				}
				eventName1.LocalisationCaption = eventName;
				eventName1.LocalisationArguments = new string[] { eventArgument };

				eventImage.FontImagePath = EventNames.GetEventIconPath(nEventType, nEventNum);

				// The second icon is used only by collision events. It shows the target object's
				// icon, or the default object icon when there is no target, and its width is set
				// to the first icon's pixel width.
				if (nEventType != GMEvent.EV_COLLISION)
				{
					eventImage2.RequestDisabled = true;
					eventImage2.ImagePath = null;
					eventImage2.Width = GUI.GUIMeasurement.NativePixels(0.0f);
				}
				else
				{
					string path = null;

					eventImage2.RequestDisabled = false;
					eventImage2.Width = new GUI.GUIMeasurement(eventImage.Width.ToPixels(eventImage), GUI.eGUIMeasurementMode.Pixel);

					GMObject collisionTypeObj = ev.collisionObjectId;
					if (collisionTypeObj != null)
					{
						path = collisionTypeObj.adapter<IDEResourceAdapter>().iconPath;
					}
					else
					{
						path = IDEAssetData.GetData<GMObject>().iconPath;
					}
					eventImage2.FontImagePath = path;
				}
			}

			SetWatchedCollisionObjects();

			// delete unused nodes in the pool
			// NOTE: Obviously this could be expanded to handle open dialogs in general, but I haven't done that at this stage.
			foreach (var n in existingNodes)
			{
				RemoveNode(n);
				GUI.Gadgets.Documents.DocumentTabItem tab = null;
				if (m_eventsWindow != null && n != null)
				{
					var otherWindows = WindowInterface.GetChainLinksFrom(m_eventsWindow);
					otherWindows.AddRange(WindowInterface.GetChainLinksFrom(n));
					foreach(var win in otherWindows)
					{
						if (win is GUI.Gadgets.Documents2.DocumentWindow docWindow)
						{
							//Correct the event and look for it in the project!
							tab = docWindow.FindDocumentTab(n.Tag as GMEvent, GUI.Gadgets.Documents.eDocumentType.None);
							if (tab != null)
								break;
						}
					}
				}
				if (tab != null)
				{
					tab.TabControlGadget.CloseTab(tab);
				}
			}

			// find newly existing event and open it
			foreach (GMEvent ev in m_pendingEditEvents)
			{
				if (ev != null && gadgetLookup.TryGetValue(ev, out GUIBase gadget))
				{
					OnEventClicked(gadget, ev);
				}
			}
			// clear the pending list
			m_pendingEditEvents = new List<GMEvent>();

			// update the info label
			UpdateNoEventsLabel(objEvents.Count == 0 && ShowNoEventsLabel);
		}

		/// <summary>
		/// Creates the label on first need and destroys it whenever it is hidden, so a later show
		/// builds a fresh one.
		/// </summary>
		void UpdateNoEventsLabel(bool _show)
		{
			if (_show)
			{
				if (m_infoLabel == null)
				{
					m_infoLabel = new GUI.Gadgets.Label();
					m_infoLabel.WordWrap = true;
					m_infoLabel.Width = GUI.GUIMeasurement.Percentage(100.0f);
					m_infoLabel.MinWidth = GUI.GUIMeasurement.DpiPixels(120.0f);
					m_infoLabel.LocalisationCaption = "Inspector_ObjNoEvents";
					AddGadget(m_infoLabel, -1);
				}
			}
			else
			{
				m_infoLabel?.Destroy();
				m_infoLabel = null;
			}
		}

		/// <summary>
		/// Applies the same tooltip rules as PopulateEventsList. For example, with format "name"
		/// both indexes are -1, so the tooltip is the description, a newline, then "[Parent]".
		/// </summary>
		void SetEventTooltip(string _codeDesc, string _parentName, GUIBase _gadget)
		{
			List<string> eventPrefs = m_eventLabelPref.Split(',').ToList();
			int descIndex = eventPrefs.IndexOf("description");
			int parentIndex = eventPrefs.IndexOf("parent");
			string tooltip = string.Empty;
			if(descIndex < 0)
			{
				tooltip = _codeDesc;
			}
			if(parentIndex < 0 && !string.IsNullOrEmpty(_parentName))
			{
				var parentString = string.Format("[{0}]", _parentName);
				if(!string.IsNullOrEmpty(tooltip))
				{
					tooltip += "\n";
				}
				tooltip += parentString;
			}
			_gadget.ToolTipCaption = !string.IsNullOrWhiteSpace(tooltip) ? tooltip : null;
		}

		/// <summary>
		/// Hides the label when the format lacks "description" (a substring test). Otherwise it
		/// enables the label and leaves filling it to CodePublisher2.Driver when a driver is set.
		/// </summary>
		void HookCodeDescription(SolbeTec.GUI.Gadgets.Label _labelDesc, GMObject _obj, GMEvent _ev, SolbeTec.GUI.GUIBase _gadget, string _parentObjectName)
		{
			if (_labelDesc == null)
				return;

			if (m_eventLabelPref.Contains("description")==false)
			{
				_labelDesc.RequestDisabled = true;
				return;
			}

			_labelDesc.RequestDisabled = false;

			CodePublisher2.Driver?.HookCodeDescription(_labelDesc, _obj, _ev, _gadget, _parentObjectName);
		}

		/// <summary>
		/// Unsubscribes both the change and the delete handlers, so rebuilding never stacks
		/// duplicate subscriptions.
		/// </summary>
		void ClearWatchedCollisionObjects()
		{
			foreach (var obj in m_collisionObjWatchList)
			{
				obj.StopWatchingForChange(CollisionObjectChanged);
				obj.OnDeleted -= CollisionObjectDeleted;
			}
			m_collisionObjWatchList.Clear();
		}

		/// <summary>
		/// Watches collision targets of the object's own events only, not those of inherited
		/// events.
		/// </summary>
		void SetWatchedCollisionObjects()
		{
			foreach (GMEvent ev in ObjectResource.eventList)
			{
				if (ev.eventType == GMEvent.EV_COLLISION && ev.collisionObjectId != null)
				{
					var obj = ev.collisionObjectId;
					obj.StartWatchingForChange(CollisionObjectChanged);
					obj.OnDeleted += CollisionObjectDeleted;
					m_collisionObjWatchList.Add(obj);
				}
			}
		}

		/// <summary>
		/// Any change on a collision target rebuilds the list, so its name and icon stay current.
		/// </summary>
		void CollisionObjectChanged(object _sender, string _propertyName)
		{
			UpdateEventsList();
		}

		/// <summary>
		/// Deleting a collision target also rebuilds, which re-reads the event's target and
		/// re-registers the watches.
		/// </summary>
		void CollisionObjectDeleted(object _sender)
		{
			UpdateEventsList();
		}
	}
}
