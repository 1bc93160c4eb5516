/*
 * Shows the events attached to the track of the selected canvas item as a list, and lets the user
 * add, change, convert, delete, cut, copy, paste and duplicate them. Initialise builds the layout
 * and subscribes to the toolbox selection. Each selection change moves the change subscription to
 * the new item's track. Track, collision-object and selection changes all call UpdateEventList,
 * which defers one rebuild to the next post-input pass, where PopulateEventsList matches list
 * gadgets to the sorted events. The clipboard state lives in static fields shared by every
 * instance, so a copy made in one window can be pasted in another. Copy, cut and duplicate load
 * the event's script text asynchronously and allow pasting only once it has arrived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences
    {
    /// <summary>
    /// One instance shows one item at a time (m_current). The watch subscriptions it holds on that
    /// item's track and on collision objects must be released before the target or the list
    /// changes, so that stale handlers do not keep firing.
    /// </summary>
    public class CanvasItemEventsWindow : CanvasWindow
        {
        /// <summary>
        /// The eventType value this class treats as a collision event: such events get the second
        /// icon and have their collision object watched for changes and deletion.
        /// </summary>
        private const int EVENT_COLLISION = 4;

        private IWindowInterface m_interface = null;
        private SequenceCanvas m_canvas = null;
        private ListBox m_events;
        private Button m_addEvent;
        private CanvasItem m_current = null;
        /// <summary>
        /// True while a rebuild is queued on WindowManager.OnPostInput, so repeated change notices
        /// do not queue more than one handler.
        /// </summary>
        private bool m_bEventListDirty;
        private ContextMenu m_eventListMenu = null;
        /// <summary>
        /// The clipboard fields below are static and shared by all windows of this type.
        /// ms_copiedEvent and ms_copiedTrack hold references to the source event and its track, not
        /// copies.
        /// </summary>
        private static GMEvent ms_copiedEvent = null;
        private static GMBaseTrack ms_copiedTrack = null;
        private static bool ms_copyDnD = false;
        /// <summary>
        /// Script text of the copied event. It is null until the read finishes, and stays null if
        /// the disk read fails. Paste writes it into the new event's file.
        /// </summary>
        private static string ms_cutDocumentContent = null;
        /// <summary>
        /// False from the start of a copy until its script text has been loaded. Paste shows a "not
        /// ready" warning while this is false.
        /// </summary>
        private static bool ms_canPaste = false;
        /// <summary>
        /// Type and subtype are captured at copy time, so paste can look for a clashing event and
        /// create the new one even if the source event has changed since.
        /// </summary>
        private static int ms_copiedEventNum;
        private static int ms_copiedEventType;
        /// <summary>
        /// Last disk read started by CopyEventDocumentContent. A new copy waits for it if it is
        /// still pending, so two reads do not race to set ms_cutDocumentContent.
        /// </summary>
        private static IFileRequest ms_cutDocumentFq = null;
        /// <summary>
        /// Set when the event menu adds an event, and reset to null each time the menu opens. Paste
        /// callbacks test it to see whether the user actually picked an entry.
        /// </summary>
        private GMEvent m_lastAddedEvent = null;
        /// <summary>
        /// When non-null, the next event-menu selection changes this event's type instead of adding
        /// a new event.
        /// </summary>
        private GMEvent m_changeEvent = null;
        /// <summary>
        /// Callback run after the event menu adds an event. Paste uses it to fill the newly added
        /// event with the copied script.
        /// </summary>
        private Action m_addedEventFromList = null;
        /// <summary>
        /// Entries kept so EventListMenu_ActiveStateChange can enable, disable or relabel them each
        /// time the menu opens.
        /// </summary>
        private MenuEntry m_eventMenuDeleteEntry;
        private MenuEntry m_eventMenuDuplicateEntry;
        private MenuEntry m_eventMenuPasteEntry;
        private MenuEntry m_eventMenuCutEntry;
        private MenuEntry m_eventMenuCopyEntry;
        private MenuEntry m_eventMenuChangeEntry;
        private MenuEntry m_eventMenuConvertEventType;
        /// <summary>
        /// Collision objects currently subscribed to, kept so ClearWatchedCollisionObjects can
        /// unsubscribe exactly these before the next rebuild.
        /// </summary>
        private List<GMObject> m_collisionObjWatchList = new List<GMObject>();
        #region CanvasWindow
        /// <summary>
        /// Builds the window from the "CanvasWindow_Events" layout. If the layout is missing, it
        /// returns before m_events is set and before subscribing to selection changes. The null
        /// checks on m_events in the clipboard handlers cover that case.
        /// </summary>
        public void Initialise(IWindowInterface _interface, SequenceCanvas _canvas)
            {
            m_canvas = _canvas;

            m_interface = _interface;

            SupportsMultiSelect = false;

            // The layout must produce exactly one gadget and it must be a Grid; anything else is
            // treated as a missing layout.
            IList<IGadget> gadgets = _interface.CreateLayout("CanvasWindow_Events");
            if (gadgets == null || gadgets.Count != 1 || !(gadgets[0] is Grid))
                {
                YYDebug.MissingLayout("CanvasWindow_Events", nameof (Initialise));
                return;
                }
            GUIBase childGadget = (GUIBase) gadgets[0];
            this.AddChildGadget(childGadget);
            _interface.SetOwner(this);

            this.m_events = childGadget.FindGadget<ListBox>("listbox_events", true);
            this.m_events.StyleName = "canvas_item_events_listbox";
            this.m_addEvent = childGadget.FindGadget<Button>("btn_add", true);
            // The add button opens the event menu in add mode, with no event to change and no
            // callback.
            this.m_addEvent.OnButtonClick.DoEveryTime(() => this.DisplayEventSelectionMenu(this.m_addEvent));

            SetupEventContextMenu();
            m_eventListMenu.AttachToGadget(this.m_events);

            // Syncs with the current selection before subscribing, so the window starts out
            // showing the already selected item.
            SelectionChanged(m_canvas.ActiveToolbox.Targets);
            m_canvas.ActiveToolbox.OnSelectionChanged.DoEveryTime(SelectionChanged);

            // Lays out the child at once so its content rect is valid, then sizes the window to it
            // in pixels, with one extra pixel of height.
            EarlyUpdateChildGadget(childGadget, _parentUpdated: true);
            Height = new GUIAlignmentInput(childGadget.RelativeContentRect.h + 1, eGUIAlignmentMode.Pixel);
            Width = new GUIAlignmentInput(childGadget.RelativeContentRect.w, eGUIAlignmentMode.Pixel);

            this.WindowFlags |= eWindowFlags.CloseButton | eWindowFlags.DragDisabled | eWindowFlags.DockingDisabled | eWindowFlags.DesktopTransferDisabled;
            LayoutCreated();
            }

        /// <summary>
        /// Returns true only for the shortcuts it handles, so all other keys pass on. Delete still
        /// asks for confirmation, and cut deletes only after the script text is loaded and the user
        /// confirms.
        /// </summary>
        public override bool ConsumeKeyboardShortcut(string _shortcut)
            {
            switch (_shortcut)
                {
                case "Delete":
                    EventListMenu_DeleteEvent();
                    return true;
                case "SHIFT+Insert":
                    EventListMenu_PasteEvent();
                    return true;
                case "CTRL+Insert":
                    EventListMenu_CopyEvent();
                    return true;
                case "SHIFT+Delete":
                    EventListMenu_CutEvent();
                    return true;
                case "CTRL+D":
                    EventListMenu_DuplicateEvent();
                    return true;
                case "CTRL+V":
                    EventListMenu_PasteEvent();
                    return true;
                case "CTRL+C":
                    EventListMenu_CopyEvent();
                    return true;
                case "CTRL+X":
                    EventListMenu_CutEvent();
                    return true;
                }
            return false;
            }

        /// <summary>
        /// Keeps the current item while it is still in the selection. Otherwise it takes the first
        /// selected item. For example, with current A, a selection of [B, A] keeps A, while [B, C]
        /// switches to B. An empty or null selection clears the target.
        /// </summary>
        private void SelectionChanged(IList<CanvasItem> _items)
            {
            if (_items != null && _items.Count > 0 && (m_current == null || !_items.Contains(m_current)))
                SingleTargetChanged(_items[0]);

            //There are no items selected... remove the ref we have
            if (_items == null || _items.Count == 0)
                SingleTargetChanged(null);

            // More than one selected item shows the shared multi-select layout next to the
            // single-target view; otherwise that layout is hidden.
            if (_items != null && _items.Count > 1)
                ShowMultiSelectItems(m_interface, _items, m_current);
            else
                HideMultiSelectLayout();

            // Showing or hiding the multi-select layout changes the content size, so the window is
            // measured and resized again.
            EarlyUpdateChildGadget(ChildGadgets[0], _parentUpdated: true);
            Height = new GUIAlignmentInput(ChildGadgets[0].RelativeContentRect.h + 1, eGUIAlignmentMode.Pixel);
            Width = new GUIAlignmentInput(ChildGadgets[0].RelativeContentRect.w, eGUIAlignmentMode.Pixel);
            }

        /// <summary>
        /// Moves the change subscription from the old track to the new one. The null checks allow
        /// switching to or from no target; with null, the queued rebuild just empties the list.
        /// </summary>
        protected override void SingleTargetChanged(CanvasItem _item)
            {
            if (m_current == _item)
                return;

            if (m_current != null)
                m_current.Track.StopWatchingForChange(TargetOnChange);

            m_current = _item;
            UpdateEventList();

            if (m_current != null)
                    m_current.Track.StartWatchingForChange(TargetOnChange);
            }

        /// <summary>
        /// Removes the selection handler so the toolbox stops calling into a destroyed window. The
        /// null-conditional covers a window whose canvas was never set.
        /// </summary>
        public override void Destroy()
            {
            base.Destroy();
            if (m_canvas?.ActiveToolbox != null)
                m_canvas.ActiveToolbox.OnSelectionChanged.Remove(SelectionChanged);
            }

        /// <summary>
        /// Only a change to the track's "events" property triggers a rebuild; other property
        /// changes are ignored.
        /// </summary>
        private void TargetOnChange(object _sender, string _propertyname)
            {
            if (_propertyname == "events")
                UpdateEventList();
            }

        #region Events

        /// <summary>
        /// The menu calls EventMenuEntrySelected with the chosen event type, subtype and optional
        /// collision object.
        /// </summary>
        private void ShowEventsMenu(GUIBase _gadget)
            {
            ContextMenu contextMenu = ResourceMenuHelper.BuildObjectEventsContextMenu(_gadget, EventMenuEntrySelected);
            IDE.WindowManager.SetOwner(contextMenu, _gadget);
            contextMenu.ActivateMenuAtMousePos(_gadget);
            }

        /// <summary>
        /// In change mode (m_changeEvent set), the chosen type is applied to that event. Otherwise
        /// a new event is added to the current track, recorded as an undoable change and opened for
        /// editing.
        /// </summary>
        private void EventMenuEntrySelected(int _eventnum, int _subeventnum, GMObject _collisionObj)
            {
            if (m_changeEvent != null)//we're then going to change this event
                ChangeEvent(m_changeEvent, _eventnum, _subeventnum, _collisionObj);
            else
                {
                // DoUndoableRecord takes an array of tracks to record, so the single current track
                // is wrapped in a one-element array.
                GMBaseTrack[] tmpTrack = {m_current.Track};
                m_canvas.DoUndoableRecord(tmpTrack, () =>
                    {
                        foreach (var innerTrack in tmpTrack)
                        {
                            GMEvent newEvent = innerTrack.adapter<GMTrackAdapter>().AddNewEvent(_eventnum, _subeventnum, _collisionObj);
                            m_lastAddedEvent = newEvent;
                            OnEventClicked(newEvent);
                        }

                    });
                // Runs after the record has finished, when the new event exists and
                // m_lastAddedEvent is set. Only the add path invokes this callback.
                m_addedEventFromList?.Invoke();
                }
            }

        /// <summary>
        /// Refuses with a warning if the track already has an event of the chosen type. Otherwise,
        /// inside one undo action, it moves the script to a file named after the new event, in the
        /// same folder, updates the event's fields and renames open documents. The undo and redo
        /// hooks repeat the move and rename in the matching direction.
        /// </summary>
        private void ChangeEvent(GMEvent _event, int nEventNum, int nSubEvent, GMObject _object = null)
            {
            // Captured before the change so the same list can be written back through the events
            // property after the event's fields are updated, which runs whatever that setter does
            // on assignment.
            var evList = m_current.Track.events;

            GMEvent found = m_current.Track.adapter<GMTrackAdapter>().FindEvent(nEventNum, nSubEvent, _object);
            if (found == null)
                {
                var ev = _event;  // have a ref for undo-redo (otherwise named parameter replaces lambda ref of ev with actual arg _event)
                var undoParams = new List<ResourceBase> { m_current.Track, ev };
                UndoManager.DoUndoableAction("change event", undoParams, () =>
                    {
                    const string ext = ".gml";
                    string currentFile = ev.GetHostedFilePath();
                    // The new file name is the event's simple name plus ".gml". It sits in the
                    // same directory as the current script, so only the file name changes.
                    string eventName = EventToString.GetEventName_Simple(nEventNum, nSubEvent, _object?.name) + ext;
                    string destFile = RalvoVel.Combine(RalvoVel.GetDirectoryName(currentFile), eventName);
                    MoveEventScript(currentFile, destFile);
                    ev.eventType = nEventNum;
                    ev.eventNum = nSubEvent;
                    ev.collisionObjectId = _object;
                    m_current.Track.events = evList;
                    DocumentHelper.RenameDocument(currentFile, destFile);

                    // The hooks are attached to CurrentAction from inside the action body, so they
                    // belong to this "change event" action. Files are moved before undo or redo
                    // begins, and documents are renamed and the project saved once it completes.
                    var undo = UndoManager.CurrentAction;
                    undo.OnUndoActionBegin.DoEveryTime(() => { MoveEventScript(destFile, currentFile); });
                    undo.OnUndoActionComplete.DoEveryTime(() =>
                        {
                        DocumentHelper.RenameDocument(destFile, currentFile);
                        IDE.SaveProjectIncremental();
                        });

                    undo.OnRedoActionBegin.DoEveryTime(() => { MoveEventScript(currentFile, destFile);});
                    undo.OnRedoActionComplete.DoEveryTime(() =>
                        {
                        DocumentHelper.RenameDocument(currentFile, destFile);
                        IDE.SaveProjectIncremental();
                        });
                    });

                // Saves once after the change is applied. Undo and redo save again in their
                // completion hooks.
                IDE.SaveProjectIncremental();
                }
            else
                {
                MessageDialog dialog = MessageDialog.ShowWarning("ObjectEditor_ChangeEventExistsTitle", "ObjectEditor_ChangeEventExistsMessage");
                m_interface.AddWindow(dialog);
                m_interface.SetFocus(dialog);
                }
            }

        /// <summary>
        /// Does nothing when the paths are equal, for example when the new type has the same name.
        /// Otherwise the script and every file the DnD manager associates with it are moved in one
        /// source-control action.
        /// </summary>
        private void MoveEventScript(string _currentFile, string _destFile)
            {
            if (_currentFile != _destFile)
                {
                SourceControlAction sca = new SourceControlAction("SourceControlAction:ChangeEvent", null);
                sca.MoveFile(_currentFile, _destFile, false);

                IDictionary<string, string> assocFiles = DnDManager.GetAssociatedFiles(_currentFile, _destFile);
                foreach (KeyValuePair<string, string> pair in assocFiles)//move any other files associated with the dnd
                    sca.MoveFile(pair.Key, pair.Value, false);
                sca.End(true);
                }
            }

        /// <summary>
        /// Only one rebuild is queued per post-input pass, however many change notices arrive. The
        /// dirty flag is cleared when the rebuild runs. The rebuild is skipped if the window is
        /// already closing.
        /// </summary>
        private void UpdateEventList()
            {
            if (!m_bEventListDirty)
                {
                m_bEventListDirty = true;
                WindowManager.OnPostInput.DoEveryTime(onPostInput);
                }
            // Runs once per queue: it removes itself at the end. It empties the list before
            // PopulateEventsList runs, so on this path every event gets a freshly created gadget.
            void onPostInput()
                {
                // A window that is closing or destroyed has torn down its list, so the queued
                // rebuild is dropped.
                if (Destroyed || Closing) return;
                m_events.RemoveAllListItems();
                m_bEventListDirty = false;
                if (m_current != null)
                    PopulateEventsList(m_current.Track);
                WindowManager.OnPostInput.Remove(onPostInput);
                }
            }

        /// <summary>
        /// Matches the list gadgets to the track's events in sorted order. Each event reuses the
        /// gadget whose Tag is that event, moved to index i, or gets a new gadget from the item
        /// template. Gadgets left unmatched are removed. For example, gadgets [E1, E2, E3] and
        /// sorted events [E2, E4] give E2 moved to 0, E4 created at 1, and E1 and E3 removed.
        /// </summary>
        private void PopulateEventsList(GMBaseTrack _track)
            {
            m_bEventListDirty = false;

            // Collision subscriptions are dropped first and set again after the loop, so they
            // match the events as they are now.
            ClearWatchedCollisionObjects();

            if (_track == null)
                return;

            // ToList makes a separate list, so the sort below does not reorder the track's own
            // event list.
            List<GMEvent> events = _track.events?.ToList();
            if (events == null)
                {
                m_events.RemoveAllListItems();
                return;
                }

            // Starts as every existing gadget. Each matched gadget is taken out, and whatever is
            // left at the end is removed.
            List<GUIBase> toRemove = new List<GUIBase>(m_events.Items);//copy the current items list so that we can add or remove items from the actual list
            EventNames.SortEventList(events);
            for (int i = 0; i < events.Count; i++)
                {
                GMEvent ev = events[i];
                GUIBase item = null;
                foreach (GUIBase gadget in toRemove)
                    {
                    if (gadget.Tag == ev)
                        {
                        item = gadget;
                        m_events.MoveListItem(item, i);
                        break;
                        }
                    }

                if (item == null)//need to create a new gadget
                    {
                    IList<IGadget> templates = m_interface.CreateLayout("CanvasWindow_EventItem");
                    item = templates[0] as GUIBase;
                    if (item == null)
                        {
                        YYDebug.MissingLayout("CanvasWindow_EventItem", nameof (PopulateEventsList));
                        // A missing template stops the loop: the remaining events get no gadget,
                        // but collision watching and removal of stale gadgets still run.
                        break;
                        }

                    item.HandleMouseEvents = true;
                    item.Tag = ev;
                    m_events.AddListItem(item, i);
                    // The handler reads item.Tag when the click happens rather than capturing ev.
                    item.OnMouseLeftDoubleClick.DoEveryTime((float _mousex, float _mousey, eMouseButtons _buttons) => OnEventClicked(item.Tag as GMEvent));
                    SetupEventGadget(item, ev);

                    // The tooltip shows the description parsed from the event's script, or no
                    // tooltip when that description is blank.
                    string scriptPath = ev.GetHostedFilePath();
                    string desc = TextEditorManager.CodeDef.GetCodeDescription(scriptPath);
                    item.ToolTipCaption = !string.IsNullOrWhiteSpace(desc) ? desc : null;
                    }
                else
                    toRemove.Remove(item);
                }

            // Subscribes to the collision objects of the current track's events, so renaming or
            // deleting one queues a rebuild.
            SetWatchedCollisionObjects();

            foreach (GUIBase item in toRemove)
                m_events.RemoveListItem(item);
            }

        /// <summary>
        /// Fills an event item gadget's labels and icons. The template must contain "event_name",
        /// "event_name_desc", "event_list_item", "event_image" and "event_image2"; the other parts
        /// are optional and null-checked. A null event leaves the name and icon empty and hides the
        /// second icon.
        /// </summary>
        internal static void SetupEventGadget(GUIBase gadget, GMEvent ev)
            {
            string eventDescription = null;
            string eventArg = null;
            string eventName = ev == null ? null : EventNames.GetShortName(ev.eventType, ev.eventNum, ev.collisionObjectId?.name, out eventDescription, out eventArg);

            Label labelName = gadget.FindGadget<Label>("event_name", true);
            Label labelName2 = gadget.FindGadget<Label>("event_name2", true);
            Label labelDesc = gadget.FindGadget<Label>("event_name_desc", true);
            Label labelParentObject = gadget.FindGadget<Label>("event_parent_object", true);
            Image imageType = gadget.FindGadget<Image>("event_image", true);
            Image imageType2 = gadget.FindGadget<Image>("event_image2", true);
            Image imageOverride = gadget.FindGadget<Image>("override_icon", true);
            StackPanel panelName = gadget.FindGadget<StackPanel>("event_list_item", true);

            if (imageOverride != null)
                imageOverride.RequestDisabled = true;
            if (labelParentObject != null)
                labelParentObject.RequestDisabled = true;

            // Moves the description label into the name panel so it sits with the event name.
            panelName.AddChildGadget(labelDesc);

            // The description label is hidden whenever its caption is empty.
            labelDesc.RequestDisabled = string.IsNullOrEmpty(labelDesc.Caption);
            if (labelName2 != null)
                {
                if (eventDescription != null)
                    {
                    labelName2.LocalisationCaption = eventDescription;
                    labelName2.RequestDisabled = false;
                    }
                else
                    {
                    labelName2.RequestDisabled = true;
                    labelName2.Caption = string.Empty;
                    }
                }
            labelName.LocalisationCaption = eventName;
            // The event name is a localisation key; the argument, when present, is passed as its
            // single format argument.
            labelName.LocalisationArguments = eventArg == null ? null : new string[] { eventArg };

            imageType.ImagePath = ev == null ? null : EventNames.GetEventIconPath(ev.eventType, ev.eventNum);
            // Only collision events show the second icon, sized to the first icon's width. Every
            // other event hides it and collapses it to zero width so it takes no space.
            if (ev == null || ev.eventType != EVENT_COLLISION)
                {
                imageType2.RequestDisabled = true;
                imageType2.ImagePath = null;
                imageType2.Width = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);
                }
            else
                {
                imageType2.Width = new GUIAlignmentInput(imageType.Width.value, eGUIAlignmentMode.Pixel);
                }
            }

        /// <summary>
        /// Asks the canvas to open the event for editing by raising OnEditEvent with the current
        /// item. A gadget without an event breaks into the debugger instead.
        /// </summary>
        private void OnEventClicked (GMEvent _event)
            {
            if (_event == null)
                {
                YYDebug.BreakDebugger("Track event gadget has no associated event");
                return;
                }

            m_canvas.OnEditEvent.Throw(m_current, _event, true);
            }

        private void HookCodeDescription (Label _labelDesc, GMBaseTrack _track, GMEvent _ev)
            {
            if (_labelDesc != null)
                {
                void refreshLabelDesc (bool _updateTooltip)
                    {
                    string scriptPath = _ev.adapter<GMEventAdapter>().GetCodePath();
                    string desc = TextEditorManager.CodeDef.GetCodeDescription(scriptPath);
                    _labelDesc.RequestDisabled = string.IsNullOrWhiteSpace(desc);
                    _labelDesc.Caption = !string.IsNullOrWhiteSpace(desc) ? " - " + desc : string.Empty;
                    }

                refreshLabelDesc(false);

                void documentParsed(string _codeFile)
                    {
                    string scriptPath = _ev.adapter<GMEventAdapter>().GetCodePath();
                    if (scriptPath != null && scriptPath == _codeFile)
                        {
                        refreshLabelDesc(true);
                        }
                    }
                TextEditorManager.CodeDef.OnDocumentParsed.DoEveryTime(documentParsed);
                _labelDesc.OnDestroyed.DoOnce(_g => { TextEditorManager.CodeDef.OnDocumentParsed.Remove(documentParsed); });
                }
            }

        #endregion Events

        #region EventListMenu

        /// <summary>
        /// Builds the list's context menu once. Entries that depend on the selection are kept in
        /// fields and updated each time the menu opens.
        /// </summary>
        private void SetupEventContextMenu()
        {
            m_eventListMenu = new ContextMenu();
            m_eventListMenu.AddLocalisedEntry("ObjectEditor_AddEvent", EventListMenu_AddEvent);
            m_eventListMenu.AddSeparator();
            m_eventMenuCutEntry = m_eventListMenu.AddLocalisedEntry("ObjectEditor_CutEvent", EventListMenu_CutEvent);
            m_eventMenuCopyEntry = m_eventListMenu.AddLocalisedEntry("ObjectEditor_CopyEvent", EventListMenu_CopyEvent);
            m_eventMenuPasteEntry = m_eventListMenu.AddLocalisedEntry("ObjectEditor_PasteEvent", EventListMenu_PasteEvent);
            m_eventMenuDuplicateEntry = m_eventListMenu.AddLocalisedEntry("ObjectEditor_DuplicateEvent", EventListMenu_DuplicateEvent);
            m_eventListMenu.AddSeparator();
            m_eventMenuChangeEntry = m_eventListMenu.AddLocalisedEntry("ObjectEditor_ChangeEvent", EventListMenu_ChangeEvent);
            m_eventMenuConvertEventType = m_eventListMenu.AddLocalisedEntry("ObjectEditor_ConvertEventType", EventListMenu_ConvertTypeToOpposite);
            m_eventListMenu.AddSeparator();
            m_eventMenuDeleteEntry = m_eventListMenu.AddLocalisedEntry("ObjectEditor_DeleteEvent", EventListMenu_DeleteEvent);
            m_eventListMenu.OnActiveStateChange.DoEveryTime(EventListMenu_ActiveStateChange);
        }

        /// <summary>
        /// When the menu opens, Change, Cut, Copy, Duplicate and Convert need exactly one selected
        /// event, and Delete needs at least one. For example, with two selected only Delete is
        /// enabled, labelled in the plural. Paste is enabled while a copied event or loaded script
        /// text exists.
        /// </summary>
        private void EventListMenu_ActiveStateChange(bool _active)
            {
            if (_active)
                {
                List<GMEvent> selected = GetSelectedEvents();
                bool any = selected.Count > 0;
                bool singlesel = selected.Count == 1;

                m_eventMenuChangeEntry.Active = singlesel;
                m_eventMenuCutEntry.Active = singlesel;
                m_eventMenuCopyEntry.Active = singlesel;
                m_eventMenuDuplicateEntry.Active = singlesel;
                m_eventMenuPasteEntry.Active = ms_copiedEvent != null || ms_cutDocumentContent != null;
                m_eventMenuDeleteEntry.Active = any;
                m_eventMenuDeleteEntry.LocalisedLabel = selected.Count > 1 ? "ObjectEditor_DeleteEvents" : "ObjectEditor_DeleteEvent";
                if (m_eventMenuConvertEventType != null)
                    {
                    m_eventMenuConvertEventType.Active = singlesel;
                    }
                }
            }

        /// <summary>
        /// Returns the events tagged on the selected gadgets, skipping gadgets without an event
        /// tag. It returns an empty list, never null, when nothing is selected or the list is
        /// missing.
        /// </summary>
        private List<GMEvent> GetSelectedEvents()
            {
            if (m_events == null)
                return new List<GMEvent>();

            List<GMEvent> ret = new List<GMEvent>();

            List<GUIBase> selections = m_events.GadgetSelections;
            if (selections != null)
                {
                foreach (GUIBase gadget in selections)
                    {
                    GMEvent ev = gadget.Tag as GMEvent;
                    if (ev != null)
                        ret.Add(ev);
                    }
                }
            return ret;
            }

        /// <summary>
        /// Opens the event menu in add mode, anchored to the gadget that has focus in the context
        /// menu.
        /// </summary>
        private void EventListMenu_AddEvent()
            {
            DisplayEventSelectionMenu(m_eventListMenu.FocusParent);
            }

        /// <summary>
        /// Each call replaces the previous change target and callback; passing null clears them.
        /// m_lastAddedEvent is reset so callbacks can tell whether this menu added an event.
        /// </summary>
        private void DisplayEventSelectionMenu(GUIBase _gadget, GMEvent _changeEvent = null, Action _onAddedEvent = null)
            {
            m_lastAddedEvent = null;
            m_changeEvent = _changeEvent; //set to null or the event we're then going to change
            ShowEventsMenu(_gadget);
            m_addedEventFromList = _onAddedEvent;
            }

        /// <summary>
        /// The selection is read when the user answers Yes, not when the dialog opens. Every
        /// selected event still in the track is removed and deleted, the list is written back and
        /// their editor tabs are closed, all within one undo action.
        /// </summary>
        private void EventListMenu_DeleteEvent()
            {
            ConfirmDialog dialog = ConfirmDialog.ShowDialog("YesNoDialog", _result =>
                {
                if (_result == ConfirmDialog.eResult.Yes)//yes
                    {
                    List<GMEvent> eventList = GetSelectedEvents();
                    if (eventList.Count > 0)
                    {
                        UndoManager.DoUndoableAction("delete event(s)", m_current.Track, () =>
                        {
                            ResourceList<GMEvent> events = m_current.Track.events;
                            IList<GMEvent> deleted = new List<GMEvent>();
                            foreach (GMEvent ev in eventList)
                            {
                                if (events.Remove(ev))
                                {
                                    deleted.Add(ev);
                                    ev.Delete();
                                }
                            }
                            m_current.Track.events = events;
                            foreach (var ev in deleted)
                            {
                                DocumentTabItem.CloseTabs(ev, eDocumentType.SequenceTrackEvent);
                            }
                        });
                        m_interface.SetFocus(this);
                    }
                    }
                }, "ObjectEditor_EventDeleteMessage", "Dialog_AreYouSure", "machine.Sequences.Confirm Dialogs.eventDeletion");

            // The dialog may be null, so ownership is set only when one was created.
            if (dialog != null)
                m_interface.SetOwner(dialog);
            }

        /// <summary>
        /// Change works on exactly one selected event; the menu opens in change mode for it.
        /// </summary>
        private void EventListMenu_ChangeEvent()
            {
            List<GMEvent> eventList = GetSelectedEvents();
            if (eventList.Count == 1)
                DisplayEventSelectionMenu(m_eventListMenu.FocusParent, eventList[0]);
            }

        /// <summary>
        /// Converts the first selected event between DnD and script. DnD to script asks for
        /// confirmation first. Both directions wait for a successful project save before changing
        /// anything and reopen the editor if its tabs were closed.
        /// </summary>
        private void EventListMenu_ConvertTypeToOpposite()
            {
            List<GMEvent> eventList = GetSelectedEvents();

            if (m_current == null || eventList.Count < 1)
                return;

            GMEvent ev = eventList[0];
            if (ev.isDnD)
                {
                ConfirmDialog.ShowDialog("OKCancelDialog", _result =>
                {
                    if (_result == ConfirmDialog.eResult.Yes)
                        {
                        ConvertDnDToScript(ev);
                        }
                }, "GMLVisualConvert_Warning", "GMLVisualConvert_WarningTitle", "machine.Sequences.Confirm Dialogs.convertDnDConfirm");
                }
            else
                {
                // A DoOnce handler, so only the next save notification triggers the switch. A
                // failed save leaves the event as it was.
                IDE.OnProjectSaved.DoOnce((_success, _serialiseException) =>
                    {
                    if (!_success)
                        {
                        return;
                        }

                    // The isDnD flag is set inside the CloseTabs callback, after open tabs have
                    // been dealt with. The event is reopened only when tabs were closed.
                    DocumentTabItem.CloseTabs(ev, eDocumentType.SequenceTrackEvent,
                                              closedTabs =>
                        {
                            ev.isDnD = true;
                            if (closedTabs)
                                {
                                OnEventClicked(ev);
                                }
                        });
                    });
                // Saves the sequence that owns the track, which should raise the OnProjectSaved
                // notification waited on above.
                IDE.SaveSelectedResources(new List<ResourceBase> { m_canvas.Sequence });
                }
            }

        /// <summary>
        /// After a successful save, clears the DnD flag and converts the document at the event's
        /// code path to a plain script. It then requests a save and reopens the event if its tabs
        /// were closed.
        /// </summary>
        private void ConvertDnDToScript(GMEvent _ev)
            {
            IDE.OnProjectSaved.DoOnce((_success, _serialiseException) =>
                {
                if (!_success)
                    {
                    return;
                    }

                _ev.isDnD = false;
                string scriptPath = _ev.adapter<GMEventAdapter>().GetCodePath();

                DnDManager.ConvertDocument(scriptPath, eDnDConversionFlags.ToCleanScript,
                    _result =>
                        {
                        FileIO.RequestProjectSave();
                        DocumentTabItem.CloseTabs(_ev, eDocumentType.SequenceTrackEvent,
                                                  closedTabs =>
                            {
                                if (closedTabs)
                                    {
                                    OnEventClicked(_ev);
                                    }
                            });
                        }, true);
                }
                );
            IDE.SaveProjectIncremental();
            }

        // Like Paste, but copy item first.
        public void EventListMenu_DuplicateEvent()
            {
            if (m_events == null)
                return;

            if (m_interface.ActiveWindow == this)
                {
                if (GetSelectedEvents() is IList<GMEvent> selected
                    && selected.Any())
                    {
                    IDE.SaveProjectIncremental((success, _) =>
                        {
                        if (success)
                            {
                            ms_copiedEvent = selected[0];
                            ms_copyDnD = selected[0].isDnD;
                            ms_copiedTrack = m_current.Track;
                            ms_copiedEventType = ms_copiedEvent.eventType;
                            ms_copiedEventNum  = ms_copiedEvent.eventNum;
                            ms_canPaste = false;
                            CopyEventDocumentContent(ms_copiedEvent, () =>
                                {
                                ms_canPaste = true;
                                EventListMenu_PasteEvent();
                                });
                            }
                        });
                    }
                }
            }

        /// <summary>
        /// Clears the stored text, then loads the event's script: from the open document if it is
        /// in memory, or else by an asynchronous disk read. _done runs in every case, including a
        /// failed read, which leaves ms_cutDocumentContent null.
        /// </summary>
        private void CopyEventDocumentContent(GMEvent _event, Action _done)
            {
            ms_cutDocumentContent = null;
            var onDone = new Action(delegate
                {
                string scriptPath = _event.GetHostedFilePath();
                if (DocumentHelper.IsDocumentInMemory(scriptPath))
                    {
                    ms_cutDocumentContent = DocumentHelper.GetDocumentText(scriptPath);
                    _done?.Invoke();
                    }
                else //not  loaded, read from disk
                    {
                    ms_cutDocumentFq = FileSystem.ReadText(scriptPath,
                            (_data, _userdata) =>
                                {
                                ms_cutDocumentContent = _data as string;
                                _done?.Invoke();
                                },
                            (_err, _details, _userdata) => { _done?.Invoke(); });
                    }
                });

            // If the previous disk read is still pending or processing, the new load starts only
            // after it finishes. This keeps an older read from overwriting the newer text.
            if (ms_cutDocumentFq != null)
                {
                if (ms_cutDocumentFq.Result == FileError.Processing || ms_cutDocumentFq.Result == FileError.Pending)
                    {
                    // Still running, wait for it to finish
                    ms_cutDocumentFq.done(
                        (_a, _b) => onDone(),
                        (_a, _b, _c) => onDone());
                    return;
                    }
                }
            onDone();
            }

        /// <summary>
        /// Pastes the clipboard into the current track. Three cases: a clashing event on the source
        /// track opens the event menu; a clash on another track asks whether to replace it or add
        /// elsewhere; no clash adds the event directly. Each case ends by writing the copied text
        /// and associated files into the new event.
        /// </summary>
        public void EventListMenu_PasteEvent()
            {
            if (m_events == null)
                return;

            if (m_interface.ActiveWindow == this)
                {
                // The two ifs nest: paste stops only when there is no copied event and track and
                // also no copied text. For example, text with no event still goes on.
                if (ms_copiedEvent == null || ms_copiedTrack == null)
                if (ms_cutDocumentContent == null)
                return;

                if (ms_canPaste == false)
                    {
                    MessageDialog.ShowWarning("Dialog_NotReady", "Dialog_PasteEvent_NotReady");
                    return;
                    }

                // Writes the copied script text into the target event's file and copies any
                // associated DnD files, all in one source-control action.
                Action <GMEvent> addEvent = (_event) =>
                    {
                    // A single logical action spans the track resource being modified in the current open canvas.
                    // But there may be multiple document tabs displaying the corresponding track event script that can be modified.
                    SourceControlAction sca = new SourceControlAction("Paste track event");

                    // The target script
                    string destView = _event.GetHostedFilePath();
                    if (ms_cutDocumentContent != null)
                        {
                        sca.SaveTextFile(destView, ms_cutDocumentContent);
                        }

                    // Any assoc files
                    if (ms_copiedEvent != null && ms_copiedTrack != null)
                        {
                        string srcScriptPath = ms_copiedEvent.GetHostedFilePath();
                        if (srcScriptPath != null)
                            {
                            var assocFiles = DnDManager.GetAssociatedFiles(srcScriptPath, destView);
                            foreach (KeyValuePair<string, string> pair in assocFiles)
                                {
                                sca.CopyFile(pair.Key, pair.Value);
                                }
                            }
                        }
                    sca.End(true);
                    };

                // The match compares only type and subtype, not the collision object. So two
                // collision events with different objects still count as a clash.
                GMEvent existing = m_current.Track.events.Find(_ev => _ev.eventType == ms_copiedEventType && _ev.eventNum == ms_copiedEventNum);
                if (existing != null)
                    {
                    // Pasting onto the track the event came from always clashes with the source
                    // itself, so the user picks a different type from the menu.
                    if (ms_copiedTrack != null && ms_copiedTrack == m_current.Track)//let the user place the event to a different spot in the track
                        {
                        DisplayEventSelectionMenu(m_eventListMenu.FocusParent, null, () =>
                            {
                            // m_lastAddedEvent stays null when the user closes the menu without
                            // choosing, and then nothing is pasted.
                            if (m_lastAddedEvent != null)//user aborted from the menu but the action remained undoable...
                                {
                                m_lastAddedEvent.isDnD = ms_copyDnD;
                                addEvent(m_lastAddedEvent);
                                }
                            });
                        }
                    else//ask to replace, currently only if the events were cut or copied and pasted into the current track
                        {
                        // The dialog message shows the copied event's short name, or an empty
                        // string when only text is on the clipboard.
                        string replaceParam = ms_copiedEvent != null ? ResourcesHelper.GetLocalisedShortName(ms_copiedEvent) : string.Empty;
                        string[] replaceParams = {replaceParam};
                        var dialog = ConfirmDialog.ShowDialog("OpenNewCancelDialog", _result =>
                            {
                            if (_result == ConfirmDialog.eResult.Yes)//replace yes
                                {
                                // Replace removes and deletes the existing event in its own undo
                                // action, then adds the new event outside it.
                                UndoManager.DoUndoableAction("delete event", m_current.Track, () =>
                                    {
                                    ResourceList<GMEvent> events = m_current.Track.events;
                                    if (events.Remove(existing))
                                        existing.Delete();
                                    m_current.Track.events = events;
                                    }, this);

                                GMEvent ev = m_current.Track.adapter<GMTrackAdapter>().AddNewEvent(ms_copiedEventType, ms_copiedEventNum, ms_copiedEvent?.collisionObjectId, m_canvas);
                                if (ev != null)
                                    {
                                    ev.isDnD = ms_copyDnD;
                                    addEvent(ev);
                                    }
                                }
                            else if (_result == ConfirmDialog.eResult.No)//replace no
                                {
                                DisplayEventSelectionMenu(m_eventListMenu.FocusParent, null, () =>
                                    {
                                    if (m_lastAddedEvent != null)//user aborted from the menu but the action remained undoable...
                                        {
                                        m_lastAddedEvent.isDnD = ms_copyDnD;
                                        addEvent(m_lastAddedEvent);
                                        }
                                    });
                                }
                            }, "ObjectEditor_EventReplaceMessage", "ObjectEditor_EventReplaceTitle", null, true, -1, replaceParams);

                        // The dialog's Yes and No buttons are relabelled as replace and add-new.
                        Button overwriteButton = dialog.FindGadget<Button>("yes_button", true);
                        Button newButton       = dialog.FindGadget<Button>("no_button", true);
                        if (overwriteButton != null)
                            overwriteButton.LocalisedLabel = "ObjectEditor_EventReplaceLabel";
                        if (newButton != null)
                            newButton.LocalisedLabel = "ObjectEditor_EventNewLabel";

                        // The dialog is placed at the window's left edge and centred on it
                        // vertically, clamped to the screen. For example, a window at x = -20 puts
                        // the dialog at x = 0.
                        rect r = AbsoluteContentRect;
                        dialog.Left = new GUIAlignmentInput(MathHelper.Clamp(r.x, 0, WindowManager.Width - dialog.Width.value), eGUIAlignmentMode.Pixel);
                        dialog.Top = new GUIAlignmentInput(MathHelper.Clamp(r.Centre().y - dialog.Height.value / 2.0f, 0, WindowManager.Height - dialog.Height.value), eGUIAlignmentMode.Pixel);
                        // The dialog closes itself as soon as it loses focus, which counts as
                        // cancelling.
                        dialog.OnFocus.DoEveryTime(_focus =>
                            {//auto close the dialog
                            if (!_focus)
                                dialog.Close();
                            });
                        }
                    }
                else//add/overwrite the new event
                    {
                    GMEvent ev = m_current.Track.adapter<GMTrackAdapter>().AddNewEvent(ms_copiedEventType, ms_copiedEventNum, ms_copiedEvent?.collisionObjectId, m_canvas);
                    // With no clash, a failed add is logged to both the log and the console, and
                    // nothing else changes.
                    if (ev == null)
                        {
                        Log.WriteLine(eLog.Default, "Failed to paste track event.");
                        StudioConsole.WriteLine("Failed to paste track event.");
                        return;
                        }
                    ev.isDnD = ms_copyDnD;
                    addEvent(ev);
                    }
                }
            }

        /// <summary>
        /// Only the first selected event is copied. Paste stays disabled until its script text has
        /// loaded.
        /// </summary>
        public void EventListMenu_CopyEvent()
            {
            if (m_events == null)
                return;

            if (m_interface.ActiveWindow == this)
                {
                IList<GMEvent> selected = GetSelectedEvents();
                if (selected == null || !(selected.Any()))
                    return;

                ms_copiedEvent = selected[0];
                ms_copyDnD = selected[0].isDnD;
                ms_copiedTrack = m_current.Track;
                ms_copiedEventType = ms_copiedEvent.eventType;
                ms_copiedEventNum = ms_copiedEvent.eventNum;
                ms_canPaste = false;
                CopyEventDocumentContent(ms_copiedEvent, () =>
                    {
                    ms_canPaste = true;
                    });
                }
            }

        /// <summary>
        /// Cut copies the first selected event and, once its text has loaded, runs the usual delete
        /// confirmation. Answering No keeps the event on the track and leaves it on the clipboard.
        /// </summary>
        public void EventListMenu_CutEvent()
            {
            if (m_events == null)
                return;

            if (m_interface.ActiveWindow == this)
                {
                var toCut = GetSelectedEvents();
                if (toCut == null
                    || toCut.Count <= 0)
                    return;

                ms_copiedEvent = toCut[0];
                ms_copyDnD = toCut[0].isDnD;
                ms_copiedTrack = m_current.Track;
                ms_copiedEventType = ms_copiedEvent.eventType;
                ms_copiedEventNum = ms_copiedEvent.eventNum;
                ms_canPaste = false;
                CopyEventDocumentContent(toCut[0], () =>
                    {
                    ms_canPaste = true;
                    EventListMenu_DeleteEvent();
                    });
                }
            }
        #endregion EventListMenu

        #region Collision objects
        /// <summary>
        /// Unsubscribes from every watched object and empties the list, so handlers are not
        /// registered twice across rebuilds.
        /// </summary>
        private void ClearWatchedCollisionObjects ()
            {
            foreach (GMObject obj in m_collisionObjWatchList)
                {
                obj.StopWatchingForChange(CollisionObjectChanged);
                obj.OnDeleted -= CollisionObjectDeleted;
                }
            m_collisionObjWatchList.Clear();
            }

        /// <summary>
        /// Watches each collision event's object for property changes and deletion. An object used
        /// by two events is subscribed and listed twice.
        /// </summary>
        private void SetWatchedCollisionObjects ()
            {
            foreach (GMEvent ev in m_current.Track.events)
                {
                if (ev.eventType == EVENT_COLLISION && ev.collisionObjectId != null)
                    {
                    GMObject obj = ev.collisionObjectId;
                    obj.StartWatchingForChange(CollisionObjectChanged);
                    obj.OnDeleted += CollisionObjectDeleted;
                    m_collisionObjWatchList.Add(obj);
                    }
                }
            }

        /// <summary>
        /// Any property change on a watched object queues a rebuild, so labels that show its name
        /// refresh.
        /// </summary>
        private void CollisionObjectChanged (object _sender, string _propertyName)
            {
            UpdateEventList();
            }

        /// <summary>
        /// A deleted collision object also queues a rebuild, which updates the list and drops the
        /// watch on that object.
        /// </summary>
        private void CollisionObjectDeleted (object sender)
            {
            UpdateEventList();
            }
        #endregion
        #endregion CanvasWindow
        }
    }
