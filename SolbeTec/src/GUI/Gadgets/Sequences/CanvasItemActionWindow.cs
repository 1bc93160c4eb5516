/*
 * Builds a popup in which the user picks an event, a drag-and-drop action and an optional target
 * object, then appends that action to the chosen event of one or more sequence canvas items.
 * Initialise must run first: it loads the layout, wires the combo boxes, the pick-whip button and
 * the canvas selection and sequence change hooks, and sizes the window. Selection changes switch
 * the window between single-item mode (m_current) and bulk mode (m_toolbox.Targets), and rebuild
 * the target list. AddActionToItems writes the action into each item's event as one undoable step,
 * then swaps in a confirmation layout. Destroy unhooks these handlers and releases the owned
 * action node.
 */
using Graphics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.DnD;
using SolbeTec.DnD.Definitions;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.TextEditor;
using SolbeTec.Utils;
using FendaRen;

namespace SolbeTec.GUI.Gadgets.Sequences;

public class CanvasItemActionWindow : CanvasWindow
{
    /// <summary>
    /// Static, so the chosen event type and number are shared by every instance of this window and
    /// survive after one window is closed and another is opened.
    /// </summary>
    private static GMEvent m_staticEvent;

    /// <summary>
    /// Supplies m_toolbox.Targets, the item list used in bulk mode, and the canvas whose
    /// OnEditEvent is raised after an action is written.
    /// </summary>
    private CanvasItemToolboxWindow m_toolbox;
    /// <summary>
    /// True while the action goes to every toolbox target, false while it goes only to m_current.
    /// It starts true, SingleTargetChanged clears it and ApplyToAllTargets sets it again.
    /// </summary>
    private bool m_bulkedit = true;
    /// <summary>
    /// Set once FillTargetList has put every eligible canvas item in cTarget, and cleared when the
    /// list is cut back to the placeholder. While it is set, an unforced FillTargetList returns
    /// false without rebuilding.
    /// </summary>
    private bool m_showingTargets;
    /// <summary>
    /// Canvas item of the chosen target. It is highlighted and linked by a rendered chain while
    /// set, and when set its track name becomes the ApplyTo expression or the with() wrapper.
    /// </summary>
    private CanvasItem m_actionTargetItem;

    private IWindowInterface m_interface;

    /// <summary>
    /// Action picker popup, created on first use by ShowActionsWindow and destroyed together with
    /// this window.
    /// </summary>
    private CanvasSelectActionWindow m_actionWindows;

    //Quick references to windows elements.
    private RedirectedComboBox cEvent;
    /// <summary>
    /// Its ToggleExpanded opens the action popup in place of a normal drop-down.
    /// </summary>
    private RedirectedComboBox cAction;
    /// <summary>
    /// Index 0 is always the "select target" placeholder added by AddSelfTargetToTargetList.
    /// Selecting it means the action applies to the edited item or items themselves.
    /// </summary>
    private ComboBox cTarget;
    private SequenceCanvas m_canvas;
    private GUIBase m_eventGadget;
    /// <summary>
    /// Item edited in single-item mode; null when nothing is selected.
    /// </summary>
    private CanvasItem m_current;
    /// <summary>
    /// Resource of the chosen target. It can be non-null while m_actionTargetItem is null when a
    /// pick-whip target has no matching canvas item.
    /// </summary>
    private ResourceBase m_actionTarget;
    /// <summary>
    /// Node chosen in the action popup. This window owns it and destroys it when it is replaced or
    /// when the window is destroyed.
    /// </summary>
    private DnDNode m_selectedAction;

    //Some grid positions
    private GUIBase m_contentGridCell;

    //Layout root items
    private GUIBase m_layoutRoot;
    /// <summary>
    /// Non-null only while the success layout replaces m_layoutRoot inside m_contentGridCell.
    /// </summary>
    private GUIBase m_confirmationLayoutRoot;
    private Button bAdd;
    /// <summary>
    /// Raised around selections the code makes itself in cTarget, so that ApplyToTargetChanged does
    /// not treat them as user choices and call SetActionTarget again.
    /// </summary>
    private bool m_ignoreTargetChanged;

    /// <summary>
    /// Layout loading must succeed before anything else is wired up. If "CanvasWindow_AddAction" is
    /// missing or its single root is not a Grid, the method returns early with no handlers attached
    /// and no window size set.
    /// </summary>
    public void Initialise(IWindowInterface _interface, SequenceCanvas _canvas, CanvasItemToolboxWindow _toolbox)
    {
        m_interface = _interface;
        m_canvas = _canvas;
        m_toolbox = _toolbox;
        IList<IGadget> layout = (m_interface.CreateLayout("CanvasWindow_AddAction"));
        if (layout == null
            || layout.Count != 1
            || !(layout[0] is Grid))
        {
            YYDebug.MissingLayout("CanvasWindow_AddAction", "Initialise", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Core\\IDE\\GUI\\Gadgets\\Sequences\\Windows\\CanvasItemActionWindow.cs", 58);
            return;
        }
        GUIBase root = (GUIBase)layout[0];
        // The root is added as a child before the named gadgets are looked up beneath it.
        AddChildGadget(root, true);
        m_contentGridCell = root.FindGadget("content_grid_cell");
        m_layoutRoot = m_contentGridCell.FindGadget("content_root");

        m_interface.SetOwner(this);

        cEvent = root.FindGadget<RedirectedComboBox>("combo_event");
        cTarget = root.FindGadget<ComboBox>("combo_target");
        cAction = root.FindGadget<RedirectedComboBox>("combo_action");
        Button bPickWhip = root.FindGadget<Button>("btn_pickwhip");
        bAdd = root.FindGadget<Button>("btn_add");
        if (bAdd != null)
        {
            bAdd.OnButtonClick.DoEveryTime(AddActionToItems);
        }
        // Disables Add at the start unless a shared event and an action already exist.
        ToggleAddActionButtonState();

        cEvent.ToggleExpanded = (_toggle) => ShowEventsMenu();
        cAction.ToggleExpanded = ShowActionsWindow;
        cTarget.OnSelectionChange.DoEveryTime(ApplyToTargetChanged);
        // The full target list is built only when the drop-down opens. FillTargetList(false) does
        // nothing if the list is already showing, so reopening the drop-down does not rebuild it.
        cTarget.PopupWindow.OnActiveStateChange.DoEveryTime((_active) =>
        {
            if (!_active)
            {
                return;
            }
            FillTargetList(false);
        });

        //Create event gadget
        List<IGadget> gadget = (m_interface.CreateLayout("CanvasWindow_EventItem"));
        m_eventGadget = gadget[0] as GUIBase;

        if (m_eventGadget == null)
        {
            YYDebug.MissingLayout("CanvasWindow_EventItem", "Initialise", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Core\\IDE\\GUI\\Gadgets\\Sequences\\Windows\\CanvasItemActionWindow.cs", 92);
        }

        // Shows the "select action" placeholder in the action combo.
        SetAction(null);

        // One delegate handles both the cancel and finalise events and removes itself from both,
        // so each pick-whip session leaves no handler behind. Only a finalised
        // CanvasTargetEventContext changes the target. The button stays deactivated until the
        // session ends, which stops a second session from starting.
        bPickWhip.OnMouseDown.DoEveryTime((_, _, _) =>
        {
            if (PickWhip.Initiate(new CanvasTargetEventContext(bPickWhip)))
            {
                bPickWhip.Deactivated = true;
                PickWhipFinalised pwDoneHnd = null;
                pwDoneHnd = delegate(PickWhipContext _context)
                {
                    PickWhip.OnCancelled.Remove(pwDoneHnd);
                    PickWhip.OnFinalised.Remove(pwDoneHnd);
                    if (_context is CanvasTargetEventContext context)
                    {
                        SetActionTarget(context.TargetId, context);
                    }
                    bPickWhip.Deactivated = false;
                };
                PickWhip.OnCancelled.DoEveryTime(pwDoneHnd);
                PickWhip.OnFinalised.DoEveryTime(pwDoneHnd);
            }
        });
        // A pick whip already running when the window opens also disables the button until it
        // ends, but that session's result is not applied here.
        if (PickWhip.Active)
        {
            bPickWhip.Deactivated = true;
            PickWhipFinalised pwDoneHnd = null;
            pwDoneHnd = delegate
            {
                PickWhip.OnCancelled.Remove(pwDoneHnd);
                PickWhip.OnFinalised.Remove(pwDoneHnd);
                bPickWhip.Deactivated = false;
            };
            PickWhip.OnCancelled.DoEveryTime(pwDoneHnd);
            PickWhip.OnFinalised.DoEveryTime(pwDoneHnd);
        }

        // Registered here and removed in Destroy.
        m_canvas.Sequence.StartWatchingForChange(SequenceChanged);

        // Applies the current toolbox selection before subscribing to later changes.
        SelectionChanged(_toolbox.Targets);

        m_canvas.ActiveToolbox.OnSelectionChanged.DoEveryTime(SelectionChanged);

        // Lays out the root once so that its measured content size can fix the window size. The
        // extra pixel of height matches the resizing in SelectionChanged.
        EarlyUpdateChildGadget(root, false, true);
        Height = new GUIAlignmentInput(root.RelativeContentRect.h + 1, eGUIAlignmentMode.Pixel);
        Width = new GUIAlignmentInput(root.RelativeContentRect.w, eGUIAlignmentMode.Pixel);

        WindowFlags |= eWindowFlags.CloseButton | eWindowFlags.DragDisabled | eWindowFlags.DockingDisabled | eWindowFlags.DesktopTransferDisabled;
        LayoutCreated();
    }

    /// <summary>
    /// Nothing is written until the user confirms the dialog. All edits then run inside one
    /// UndoManager action covering the tracks of the affected items, so they undo as a single step.
    /// </summary>
    private void AddActionToItems()
    {
        ConfirmDialog.ShowDialog("YesNoDialog",
                                    delegate(ConfirmDialog.eResult _result)
                                    {
                                        if (_result != ConfirmDialog.eResult.Yes)
                                        {
                                            return;
                                        }

                                        // Cached across the loop, so the script text is exported
                                        // only once and reused for every item whose event is not
                                        // drag-and-drop.
                                        string exportedCode = null;
                                        List<CanvasItem> items;
                                        if (m_bulkedit)
                                        {
                                            items = m_toolbox.Targets;
                                        }
                                        else
                                        {
                                            items = new List<CanvasItem>();
                                            items.Add(m_current);
                                        }
                                        UndoManager.DoUndoableAction("Add Action",
                                                                        items.Select((i) => i.Track),
                                                                        delegate()
                                                                        {
                                                                            foreach (var item in items)
                                                                            {
                                                                                var track = item.Track;
                                                                                // Looks up the shared event on this item's track. If
                                                                                // the track lacks it, a new drag-and-drop event is
                                                                                // created. An existing code event switches this item
                                                                                // to appending plain script instead of a node.
                                                                                var evnt = track.adapter<GMTrackAdapter>().FindEvent(m_staticEvent.eventType, m_staticEvent.eventNum, null);
                                                                                bool newEvent = false;
                                                                                bool useDnD = true;
                                                                                if (evnt == null)
                                                                                {
                                                                                    evnt = track.adapter<GMTrackAdapter>().AddNewEvent(m_staticEvent.eventType, m_staticEvent.eventNum, null, null);
                                                                                    evnt.isDnD = true;
                                                                                    newEvent = true;
                                                                                }
                                                                                else if (!evnt.isDnD)
                                                                                {
                                                                                    useDnD = false;
                                                                                }
                                                                                string eventContentPath = evnt.adapter<GMEventAdapter>().GetCodePath();
                                                                                DocumentRef doc = null;
                                                                                DocumentView view = null;
                                                                                string eventContent = string.Empty;
                                                                                // For an existing event, the current content is read
                                                                                // first so that the new action is appended rather
                                                                                // than replacing it. An open in-memory document
                                                                                // takes priority over the file on disk. If neither
                                                                                // exists, eventContent stays empty.
                                                                                if (!newEvent)
                                                                                {
                                                                                    if (DocumentHelper.IsDocumentInMemory(eventContentPath))
                                                                                    {
                                                                                        eventContent = DocumentHelper.GetDocumentText(eventContentPath);
                                                                                        if (useDnD)
                                                                                        {
                                                                                            doc = DocumentRef.Get(eventContentPath);
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            view = TextEditorManager.RequestDocumentView(eventContentPath, true);
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // Any result other than FileNotFound counts as
                                                                                        // present. The read is awaited with wait(), so
                                                                                        // eventContent is filled before it is used below.
                                                                                        if (FileSystem.FileExists(eventContentPath).wait() != global::Core.CoreOS.FileAPI.FileError.FileNotFound)
                                                                                        {
                                                                                            FileSystem.ReadText(eventContentPath,
                                                                                                                delegate(object _r, object _userData)
                                                                                                                {
                                                                                                                    eventContent = (string)_r;
                                                                                                                }).wait();
                                                                                        }
                                                                                        if (useDnD)
                                                                                        {
                                                                                            doc = DocumentRef.Create(eventContentPath, track, evnt);
                                                                                            doc.ContentType = Documents.eContentType.DragAndDrop;
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            view = TextEditorManager.RequestDocumentView(eventContentPath, track, evnt, eventContent, TextEditorManager.DefaultEditorSettings, false);
                                                                                        }
                                                                                    }
                                                                                    // For existing events the edit notification is
                                                                                    // raised before the content is updated. For new
                                                                                    // events it is raised after, once the document has
                                                                                    // content.
                                                                                    m_toolbox.m_canvas.OnEditEvent.Throw(item, evnt, false);
                                                                                }
                                                                                else
                                                                                {
                                                                                    doc = DocumentRef.Create(eventContentPath, track, evnt);
                                                                                    doc.ContentType = Documents.eContentType.DragAndDrop;
                                                                                }
                                                                                if (useDnD)
                                                                                {
                                                                                    DnDNode action;
                                                                                    // Builds a fresh node from the selected action's
                                                                                    // qualified name and copies its arguments. The
                                                                                    // popup's node stays owned by this window, and each
                                                                                    // item gets its own copy.
                                                                                    if (DnDNode.CreateNew(m_selectedAction.QualifiedName, null, out action))
                                                                                    {
                                                                                        var args = m_selectedAction.GetArguments();
                                                                                        action.SetArguments(args);
                                                                                        if (m_actionTargetItem != null)
                                                                                        {
                                                                                            // The target is written only into actions whose
                                                                                            // properties include ApplyTo. For other actions the
                                                                                            // chosen target is ignored in drag-and-drop events.
                                                                                            if ((action.ActionProperties & eActionProperties.ApplyTo) != 0)
                                                                                            {
                                                                                                action.ApplyTo.Expression = m_actionTargetItem.Track.name;
                                                                                            }
                                                                                        }
                                                                                    }
                                                                                    // Serialised nodes are joined to existing content
                                                                                    // with a newline. Empty content is replaced
                                                                                    // outright, so no leading newline appears.
                                                                                    if (string.IsNullOrEmpty(eventContent))
                                                                                    {
                                                                                        eventContent = DnDManager.SaveToString(new[] { action }, eDnDConversionFlags.None);
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        eventContent += "\n" + DnDManager.SaveToString(new[] { action }, eDnDConversionFlags.None);
                                                                                    }
                                                                                    doc.Update(eventContent);
                                                                                }
                                                                                else
                                                                                {
                                                                                    if (exportedCode == null)
                                                                                    {
                                                                                        // Exported as clean script. With a target, the code
                                                                                        // is wrapped in a with() block and every newline
                                                                                        // inside it gains a tab. For example, "a;\nb;" with
                                                                                        // target obj becomes "with(obj) {\na;\n\tb;\n}",
                                                                                        // where the first line gets no tab.
                                                                                        exportedCode = DnDManager.SaveToString(new[] { m_selectedAction }, eDnDConversionFlags.ToCleanScript);
                                                                                        if (m_actionTargetItem != null)
                                                                                        {
                                                                                            exportedCode = "with(" + m_actionTargetItem.Track.name + ") {\n" + exportedCode.Replace("\n", "\n\t") + "\n}";
                                                                                        }
                                                                                    }
                                                                                    if (string.IsNullOrEmpty(eventContent))
                                                                                    {
                                                                                        view.GetDocument().SetText(exportedCode);
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        view.GetDocument().AppendText("\n" + exportedCode);
                                                                                    }
                                                                                }
                                                                                if (newEvent)
                                                                                {
                                                                                    m_toolbox.m_canvas.OnEditEvent.Throw(item, evnt, false);
                                                                                }
                                                                            }

                                                                            // Shown once after all items have been processed,
                                                                            // still inside the undoable action.
                                                                            ShowConfirmationLayout();
                                                                        },
                                                                        null);
                                    },
                                    "SequenceAddAction_AddActionDialog",
                                    "Dialog_Confirm",
                                    "machine.Sequences.Add Action Dialog");
    }

    /// <summary>
    /// Add is enabled only when both an event and an action are chosen. Nothing is checked about
    /// the target, so an empty target is allowed.
    /// </summary>
    private void ToggleAddActionButtonState()
    {
        if (bAdd != null)
        {
            bAdd.Deactivated = m_staticEvent == null || m_selectedAction == null;
        }
    }

    /// <summary>
    /// Swaps the editing layout for a success message inside the same grid cell, sized to the
    /// cell's current height so the window does not jump. It does nothing if the message is already
    /// shown, or if the layout cannot be created.
    /// </summary>
    private void ShowConfirmationLayout()
    {
        if (m_confirmationLayoutRoot != null)
        {
            //Already shown
            return;
        }

        IList<IGadget> layout = m_interface.CreateLayout("CanvasWindow_AddAction_Success");
        if (layout == null
            || layout.Count != 1)
        {
            YYDebug.MissingLayout("CanvasWindow_AddAction_Success", "ShowConfirmationLayout", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Core\\IDE\\GUI\\Gadgets\\Sequences\\Windows\\CanvasItemActionWindow.cs", 317);
            return;
        }
        m_confirmationLayoutRoot = (GUIBase)layout[0];
        m_confirmationLayoutRoot.Height = new GUIAlignmentInput(m_contentGridCell.RelativeContentRect.h, eGUIAlignmentMode.Pixel);
        m_contentGridCell.AddChildGadget(m_confirmationLayoutRoot, -1);

        Button btnConfirm = m_confirmationLayoutRoot.FindGadget<Button>("btn_continue");
        if (btnConfirm != null)
        {
            btnConfirm.OnButtonClick.DoEveryTime(HideConfirmationLayout);
        }

        Label lActionEvent = m_confirmationLayoutRoot.FindGadget<Label>("label_event_action");
        if (lActionEvent != null)
        {
            //Event
            string padding = null;
            string suffix = null;
            // The short name may carry a padding key, shown before it, and a suffix, filled into
            // the name through string.Format. A missing event gives empty text.
            string eventName = m_staticEvent == null ? "" : EventNames.GetShortName(m_staticEvent, out padding, out suffix);
            string eventText = string.Format((string.IsNullOrEmpty(padding) ? "" : Language.GetString(padding) + " ") + Language.GetString(eventName),
                                        suffix ?? string.Empty);
            //Action
            string actionText = Language.GetString(m_selectedAction.Name);
            lActionEvent.LocalisationArguments = new[] { eventText, actionText };
        }

        {
            //Event image
            Image iEvent = m_confirmationLayoutRoot.FindGadget<Image>("image_event");
            if (iEvent != null)
            {
                iEvent.ImagePath = m_staticEvent == null ? null : EventNames.GetEventIconPath(m_staticEvent.eventType, m_staticEvent.eventNum);
            }

            //Action image
            Image iAction = m_confirmationLayoutRoot.FindGadget<Image>("image_action");
            if (iAction != null)
            {
                if (iAction.BackgroundColor != null && m_selectedAction.Styling != null)
                {
                    // Blends the image's own background at a quarter strength with half of the
                    // action's styling colour. For example, channels of 1.0 and 0.8 give 0.25 +
                    // 0.4 = 0.65. The same blend is used in CreateActionItem.
                    iAction.BackgroundColor = iAction.BackgroundColor * 0.25f + m_selectedAction.Styling.Color * 0.5f;
                }
                iAction.ImagePath = m_selectedAction.Icon?.ActualTexture?.ImageRef?.filename;
            }
        }

        // The editing root is only detached, not destroyed, so HideConfirmationLayout can put it
        // back. Destroy deals with it if it is still detached at close.
        m_layoutRoot.RemoveFromParent();
    }

    /// <summary>
    /// Reverses ShowConfirmationLayout: it destroys the success layout and reattaches the editing
    /// root. It is safe to call when nothing is shown, which SelectionChanged relies on.
    /// </summary>
    private void HideConfirmationLayout()
    {
        if (m_confirmationLayoutRoot == null)
        {
            //Already hidden
            return;
        }

        m_confirmationLayoutRoot.Destroy();
        m_confirmationLayoutRoot = null;
        m_contentGridCell.AddChildGadget(m_layoutRoot, -1);
    }
    
    /// <summary>
    /// A non-empty selection while in bulk mode refreshes bulk mode. Otherwise the first item
    /// becomes the single target, but only when the current item has left the selection. An empty
    /// or null selection clears it. In both modes the multi-select strip appears for more than one
    /// item, any success message is dismissed, and the window is resized to the new content.
    /// </summary>
    private void SelectionChanged(IList<CanvasItem> _items)
    {
        if (m_bulkedit && (_items != null && _items.Count > 0))
        {
            ApplyToAllTargets();
        }
        else
        {
            if (_items != null 
                && _items.Count > 0 
                && (m_current == null || !_items.Contains(m_current)))
            {
                SingleTargetChanged(_items[0]);
            }
            else if (_items == null || _items.Count == 0)
            {
                SingleTargetChanged(null);
            }
        }

        if (_items != null && _items.Count > 1)
        {
            ShowMultiSelectItems(m_interface, _items, m_current);
        }
        else
        {
            HideMultiSelectLayout();
        }

        HideConfirmationLayout();
        
        // ChildGadgets[0] is the root added in Initialise. The window is re-measured with the same
        // extra pixel of height.
        EarlyUpdateChildGadget(ChildGadgets[0], false, true);
        Height = new GUIAlignmentInput(ChildGadgets[0].RelativeContentRect.h + 1, eGUIAlignmentMode.Pixel);
        Width = new GUIAlignmentInput(ChildGadgets[0].RelativeContentRect.w, eGUIAlignmentMode.Pixel);
    }

    /// <summary>
    /// Any call leaves single-item mode on, even when the item has not changed. For a new non-null
    /// item it rebuilds the event display and the target list. A null item is stored but leaves the
    /// combos as they were.
    /// </summary>
    protected override void SingleTargetChanged(CanvasItem _item)
    {
        m_bulkedit = false;
        if (m_current == _item)
        {
            return;
        }
        m_current = _item;
        if (m_current == null)
        {
            return;
        }

        cTarget.RemoveAllItems(false);

        // The event gadget is rebuilt from the shared event. Without one, it shows a prompt
        // caption and a generic events icon.
        CanvasItemEventsWindow.SetupEventGadget(m_eventGadget, m_staticEvent);
        if (m_staticEvent == null)
        {
            Label lEvent = m_eventGadget.FindGadget<Label>("event_name");
            Image iEvent = m_eventGadget.FindGadget<Image>("event_image");
            lEvent.LocalisationCaption = "SequenceAddAction_SelectEvent";
            iEvent.FontIcon = new IconTTF("Canvas-Icon-Font", "Canvas_icon_events");
        }
        cEvent.AddItem(m_eventGadget);
        cEvent.SetDisplayGadget(m_eventGadget);

        m_showingTargets = false;
        // If an explicit target other than this item's own track is set, the full list is built at
        // once so that the target can be selected. Otherwise only the placeholder is added and
        // selected, and the full list waits until the drop-down opens.
        if (m_actionTarget != null && m_actionTarget != m_current.Track)
        {
            FillTargetList(true);
        }
        else
        {
            ReuseCanvasItemUIPool();
            AddSelfTargetToTargetList(true);
        }

        ToggleAddActionButtonState();
    }

    /// <summary>
    /// Does nothing when there are no toolbox targets, so single-item mode stays on. Otherwise it
    /// mirrors SingleTargetChanged for the whole selection. The full target list is built at once
    /// only if the chosen target item lies outside the selection.
    /// </summary>
    protected override void ApplyToAllTargets()
    {
        if (m_toolbox.Targets == null || m_toolbox.Targets.Count == 0)
        {
            return;
        }

        m_bulkedit = true;

        cTarget.RemoveAllItems(false);

        CanvasItemEventsWindow.SetupEventGadget(m_eventGadget, m_staticEvent);
        if (m_staticEvent == null)
        {
            Label lEvent = m_eventGadget.FindGadget<Label>("event_name");
            Image iEvent = m_eventGadget.FindGadget<Image>("event_image");
            lEvent.LocalisationCaption = "SequenceAddAction_SelectEvent";
            iEvent.FontIcon = new IconTTF("Canvas-Icon-Font", "Canvas_icon_events");
        }
        cEvent.AddItem(m_eventGadget);
        cEvent.SetDisplayGadget(m_eventGadget);

        m_showingTargets = false;
        if (m_actionTargetItem != null && !m_toolbox.Targets.Contains(m_actionTargetItem))
        {
            FillTargetList(true);
        }
        else
        {
            ReuseCanvasItemUIPool();
            AddSelfTargetToTargetList(true);
        }

        ToggleAddActionButtonState();
    }

    /// <summary>
    /// Property names on the adapter's blacklist are ignored. Passing m_showingTargets means the
    /// guard in FillTargetList never blocks here, so any other change rebuilds the full target
    /// list.
    /// </summary>
    private void SequenceChanged(object _sender, string _propertyname)
    {
        if (m_canvas.Sequence.adapter<GMSequenceAdapter>().blacklistProperties.Contains(_propertyname))
        {
            return;
        }

        FillTargetList(m_showingTargets);
    }

    /// <summary>
    /// A null selection or a gadget without a CanvasItem tag gives a null target, which resets to
    /// the placeholder in SetActionTarget.
    /// </summary>
    private void ApplyToTargetChanged(GUIBase _selection)
    {
        if (m_ignoreTargetChanged)
        {
            return;
        }
        SetActionTarget(((_selection ?.Tag as CanvasItem)?.Track) ?? null,
                        new CanvasTargetEventContext(this) { CanvasItem = _selection?.Tag as CanvasItem });
    }

    /// <summary>
    /// Clears the highlight and overlay from the previous target before resolving the new one. The
    /// context's CanvasItem takes priority, otherwise the item is looked up on the canvas by
    /// resource. A target that is one of the edited items, or any target in bulk mode when Targets
    /// is null, resets to the placeholder at index 0.
    /// </summary>
    private void SetActionTarget(ResourceBase _item, CanvasTargetEventContext _context)
    {
        m_actionTarget = _item;
        m_canvas.RequireRenderEditor = true;
        if (m_actionTargetItem != null)
        {
            m_actionTargetItem.IsHighlighted = false;
            m_canvas.OnRenderOverlay.Remove(RenderTargetChain);
        }
        m_actionTargetItem = _context?.CanvasItem ?? (_item == null ? null : m_canvas.FindCanvasItem(_item));
        if ((m_bulkedit && (m_toolbox.Targets?.Contains(m_actionTargetItem) ?? true))
            || (!m_bulkedit && m_current == m_actionTargetItem))
        {
            m_actionTarget = null;
            m_actionTargetItem = null;
            m_ignoreTargetChanged = true;
            // Selecting the placeholder here would otherwise fire ApplyToTargetChanged and call
            // back into this method.
            cTarget.SelectionListBox.SelectListItem(0, true);
            m_ignoreTargetChanged = false;
        }
        if (m_actionTargetItem != null)
        {
            m_actionTargetItem.IsHighlighted = true;
            m_canvas.OnRenderOverlay.DoEveryTime(RenderTargetChain);
        }
        if (m_actionTarget != null)
        {
            // If the list was not yet showing, FillTargetList builds it and selects the matching
            // item itself, so nothing more is needed. It returns false only when the list is
            // already showing, and then the entry is found or added below.
            if (FillTargetList(false))
            {
                return;
            }

            bool found = false;
            if (m_actionTargetItem != null)
            {
                var gadget = cTarget.SelectionListBox.Items.FirstOrDefault((i) => i.Tag == m_actionTargetItem);
                if (gadget != null)
                {
                    m_ignoreTargetChanged = true;
                    cTarget.SelectionListBox.SelectSingleGadget(gadget);
                    m_ignoreTargetChanged = false;
                    found = true;
                }
            }
            // A target missing from the list, such as one picked from outside the canvas, gets a
            // new entry. It is built from the canvas item when there is one, and otherwise from
            // the context's name, font icon and image.
            if (!found && _context != null)
            {
                GUIBase itemGadget;
                if (_context.CanvasItem != null)
                {
                    itemGadget = CreateAndSetCanvasItemUIFromPool(m_interface, _context.CanvasItem);
                }
                else
                {
                    itemGadget = CreateCanvasItemUIFromPool(m_interface);
                    Label name = itemGadget.FindGadget<Label>("name");
                    if (name != null)
                    {
                        name.Caption = _context.TargetName;
                    }
                    Image image = itemGadget.FindGadget<Image>("image");
                    if (image != null)
                    {
                        image.FontIcon = _context.TargetFontIcon;
                        if (!string.IsNullOrEmpty(_context.TargetImage))
                        {
                            image.ImagePath = _context.TargetImage;
                        }
                    }
                }
                cTarget.SelectionListBox.AddListItem(itemGadget);
                m_ignoreTargetChanged = true;
                cTarget.SelectionListBox.SelectSingleGadget(itemGadget);
                m_ignoreTargetChanged = false;
            }
        }
    }

    /// <summary>
    /// Replaces the action combo's single entry. A null action gives the "select action" prompt.
    /// </summary>
    private void SetAction(DnDAction _action)
    {
        cAction.RemoveAllItems(true);
        GUIBase itemGadget = CreateActionItem(_action);
        Label label = itemGadget.FindGadget<Label>("name");
        if (_action == null && label != null)
        {
            label.LocalisationCaption = "SequenceAddAction_SelectAction";
        }
        cAction.AddItem(itemGadget);
        cAction.SetDisplayGadget(itemGadget);
    }

    /// <summary>
    /// Draws a bezier link from the edited item, or from the bounds of all toolbox targets in bulk
    /// mode, to the chosen target. Oriented bounding boxes are used when an item provides one. The
    /// points are scaled into clip space, and segment count, thickness and colour come from
    /// preferences.
    /// </summary>
    private void RenderTargetChain(TimeSpan _deltatime, rect _contentarea)
    {
        if (m_actionTargetItem == null)
        {
            return;
        }
        rect srcBounds;
        if (!m_bulkedit)
        {
            if (m_current == null)
            {
                return;
            }
            srcBounds = (m_current as STraitBoundingBox)?.OrientedBoundingBox.Area() ?? m_current.GlobalBounds;
        }
        else
        {
            if (m_toolbox.Targets == null)
            {
                return;
            }
            srcBounds = m_toolbox.Targets.GetBounds();
        }
        rect dstBounds = (m_actionTargetItem as STraitBoundingBox)?.OrientedBoundingBox.Area() ?? m_actionTargetItem.GlobalBounds;
        eGUIEdge edge;
        var bound = GetEdgeAlignment(srcBounds, dstBounds, out edge);
        Vector2 start = bound.Item1;
        Vector2 end = bound.Item2;
        
        start.X *= m_canvas.Layout.ClipScale;
        start.Y *= m_canvas.Layout.ClipScale;
        end.X *= m_canvas.Layout.ClipScale;
        end.Y *= m_canvas.Layout.ClipScale;

        int linkSegments = PreferencesManager.Get<int>("machine.Sequences.Chain Segments");
        int linkThickness = PreferencesManager.Get<int>("machine.Sequences.Chain Thickness");
        Colour linkColour = PreferencesManager.Get<Colour>("machine.Sequences.Chain Color");
        // The curve is oriented vertically when the chosen edge is Top or Bottom, and horizontally
        // for Left and Right.
        Scene.DrawBezierCurve(start, end, 1, linkThickness, linkSegments, edge == eGUIEdge.Top || edge == eGUIEdge.Bottom, linkColour);
    }

    /// <summary>
    /// Rebuilds cTarget with the placeholder at index 0, then every non-deactivated canvas item
    /// that is not being edited. It returns false without changes only when the list is already
    /// showing and _force is false.
    /// </summary>
    private bool FillTargetList(bool _force)
    {
        if (m_showingTargets && !_force)
        {
            return false;
        }
        m_showingTargets = true;
        cTarget.RemoveAllItems(false);
        ReuseCanvasItemUIPool();
        AddSelfTargetToTargetList(false);
        int selectIndex = 0;
        m_canvas.TraverseItems((CanvasItem _item) =>
        {
            if (_item.Deactivated)
            {
                return false;
            }
            if ((m_bulkedit && !(m_toolbox.Targets?.Contains(_item) == true))
                || (!m_bulkedit && m_current != _item))
            {
                // ItemCount is read before the add, so it equals the new entry's index. The first
                // eligible item gets 1, after the placeholder. Without a match on m_actionTarget,
                // the placeholder at index 0 is selected.
                int index = cTarget.SelectionListBox.ItemCount;
                GUIBase itemGadget = CreateAndSetCanvasItemUIFromPool(m_interface, _item);
                cTarget.AddItem(itemGadget);
                if (_item.Track == m_actionTarget)
                {
                    selectIndex = index;
                }
            }
            return false;
        }, null, true);
        cTarget.SelectionListBox.SelectListItem(selectIndex, true);
        return true;
    }

    /// <summary>
    /// Inserts the "select target" entry at index 0, which other code relies on to reset the
    /// target, whatever the list already holds.
    /// </summary>
    private void AddSelfTargetToTargetList(bool _select)
    {
        GUIBase target = CreateCanvasItemUIFromPool(m_interface);
        Label name = target.FindGadget<Label>("name");
        if (name != null)
        {
            name.LocalisationCaption = "SequenceAddAction_SelectTarget";
        }
        Image image = target.FindGadget<Image>("image");
        if (image != null)
        {
            image.FontIcon = new IconTTF("Canvas-Icon-Font", "Canvas_icon_target");
        }

        cTarget.SelectionListBox.AddListItem(target, 0);
        if (_select)
        {
            cTarget.SelectionListBox.SelectListItem(0, true);
        }
    }

    /// <summary>
    /// Builds one gadget for the action combo and tags it with the action. It returns null if the
    /// layout is missing. A null action leaves the caption and image as the layout sets them.
    /// </summary>
    public GUIBase CreateActionItem(DnDAction _action)
    {
        IList<IGadget> layout = (m_interface.CreateLayout("CanvasWindow_ActionItem"));
        if (layout == null
            || layout.Count != 1)
        {
            YYDebug.MissingLayout("CanvasWindow_ActionItem", "CreateActionItem", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Core\\IDE\\GUI\\Gadgets\\Sequences\\Windows\\CanvasItemActionWindow.cs", 685);
            return null;
        }
        GUIBase root = (GUIBase)layout[0];
        if (_action != null)
        {
            root.Tag = _action;

            Label name = root.FindGadget<Label>("name");
            if (name != null)
            {
                name.LocalisationCaption = _action.Name;
            }
            Image image = root.FindGadget<Image>("image");
            if (image != null)
            {
                if (image.BackgroundColor != null && _action.Styling != null)
                {
                    image.BackgroundColor = image.BackgroundColor * 0.25f + _action.Styling.Color * 0.5f;
                }
                image.ImagePath = _action.IconTexture?.ActualTexture?.ImageRef?.filename;
            }
        }
        return root;
    }

    /// <summary>
    /// Writes the chosen event type and sub-event number into the shared static event, creating it
    /// on first use. It then refreshes the Add button and the event display. It does nothing if the
    /// event gadget failed to load.
    /// </summary>
    private void EventMenuEntrySelected(int _eventnum, int _subeventnum, GMObject _collisionObjId)
    {
        if (m_eventGadget == null)
        {
            return;
        }

        m_staticEvent = m_staticEvent ?? new GMEvent();
        if (m_staticEvent == null)
        {
            ToggleAddActionButtonState();
            return;
        }
        m_staticEvent.eventType = _eventnum;
        m_staticEvent.eventNum = _subeventnum;
        
        ToggleAddActionButtonState();

        CanvasItemEventsWindow.SetupEventGadget(m_eventGadget, m_staticEvent);
        cEvent.DirtyLayout();
    }

    private void ShowEventsMenu()
    {
        ContextMenu menu = ResourceMenuHelper.BuildObjectEventsContextMenu(cEvent, EventMenuEntrySelected);
        IDE.WindowManager.SetOwner(menu, cEvent);
        menu.ActivateMenuAtMousePos(cEvent, false);
    }

    /// <summary>
    /// Toggles the action popup. Collapsing hides the popup if it is open. Expanding creates the
    /// popup on first use and opens it beside the combo, and any previous choice is preselected.
    /// </summary>
    private void ShowActionsWindow(bool _enable)
    {
        if (m_actionWindows != null && !_enable)
        {
            if (!m_actionWindows.Closed)
            {
                m_actionWindows.DeactivatePopup();
            }
            return;
        }

        if (m_actionWindows == null)
        {
            m_actionWindows = new CanvasSelectActionWindow(this);
            m_actionWindows.OnApply.DoEveryTime(ApplySelectedAction);
            // Mirrors the popup's state onto cAction unless focus is inside cAction. Walking
            // FocusParent up from the active gadget finds that case, and there the combo manages
            // its own active state.
            m_actionWindows.OnActiveStateChange.DoEveryTime((bool _active) =>
            {
                GUIBase activeGadget = IDE.WindowManager.ActiveGadget;
                while (activeGadget != null && activeGadget != cAction)
                {
                    activeGadget = activeGadget.FocusParent;
                }
                if (activeGadget == null)
                {
                    cAction.Active = _active;
                }
            });
            IDE.WindowManager.SetOwner(m_actionWindows, this);
        }

        // Places the popup to the right of the action combo, separated by MarginToItem, with its
        // top aligned to this window's top.
        float x = cAction.AbsoluteClipRect.right + MarginToItem.value;
        float y = AbsoluteClipRect.top;
        m_actionWindows.ActivateAt(new point(x, y), null);
        if (m_selectedAction != null)
        {
            m_actionWindows.SelectedAction = m_selectedAction;
        }
    }

    /// <summary>
    /// Does nothing if the popup still holds the same node. Otherwise the old node is destroyed
    /// before the new one is taken, because this window owns one node at a time.
    /// </summary>
    private void ApplySelectedAction()
    {
        if (m_selectedAction == m_actionWindows?.SelectedAction)
        {
            return;
        }
        if (m_selectedAction != null && !m_selectedAction.Destroyed)
        {
            m_selectedAction.Destroy();
        }
        m_selectedAction = m_actionWindows?.SelectedAction;
        SetAction(m_selectedAction?.Action);
        ToggleAddActionButtonState();
    }

    /// <summary>
    /// Stores the shared event's numbers and the target's track name under an "Action" element, so
    /// the window's state can be written with the saved layout.
    /// </summary>
    public override void SaveLayout(XmlDocument _xmlDoc, XmlElement _parent)
    {
        base.SaveLayout(_xmlDoc, _parent);

        XmlElement data = _xmlDoc.CreateElement("Action");
        _parent.AppendChild(data);

        if (m_staticEvent != null)
        {
            data.SetAttribute("EventId", m_staticEvent.eventNum.ToString());
            data.SetAttribute("EventType", m_staticEvent.eventType.ToString());
        }
        if (m_actionTargetItem?.Track != null)
        {
            data.SetAttribute("Target", m_actionTargetItem.Track.name);
        }
    }

    /// <summary>
    /// Restores the event only when both attributes exist and parse as integers. It then redraws
    /// the current mode. Setting m_current to null first stops SingleTargetChanged from returning
    /// early for an unchanged item.
    /// </summary>
    public override void LoadLayout(XmlNode _node)
    {
        base.LoadLayout(_node);

        XmlNode data = _node.SelectSingleNode("Action");
        if (data?.Attributes == null)
        {
            return;
        }
        var eventId = data.Attributes["EventId"];
        var eventType = data.Attributes["EventType"];
        if (!string.IsNullOrEmpty(eventId?.Value)
            && !string.IsNullOrEmpty(eventType?.Value)
            && int.TryParse(eventId.Value, out int eid)
            && int.TryParse(eventType.Value, out int etype))
        {
            m_staticEvent = m_staticEvent ?? new GMEvent();
            if (m_staticEvent != null)
            {
                m_staticEvent.eventNum = eid;
                m_staticEvent.eventType = etype;
            }
            ToggleAddActionButtonState();
        }

        if (m_bulkedit)
        {
            ApplyToAllTargets();
        }
        else
        {
            var item = m_current;
            m_current = null;
            SingleTargetChanged(item);
        }
    }

    /// <summary>
    /// Finds which side of dst the src rectangle lies on and returns the two curve endpoints at
    /// edge midpoints. When src is fully right of dst, the curve runs from dst's right edge to
    /// src's left edge. When src is fully above or below, it joins their facing horizontal edges.
    /// If they overlap horizontally, the curve ends at dst's left edge.
    /// </summary>
    private static Tuple<Vector2, Vector2> GetEdgeAlignment(rect src, rect dst, out eGUIEdge edge)
    {
        Vector2 start;
        Vector2 end;
        // For example, src.left 300 and dst.right 200 give a start at (200, dst mid-height) and an
        // end at (300, src mid-height) with edge Left.
        if (src.left > dst.right)
        {
            start = new Vector2(dst.right, dst.y + dst.h * 0.5f);
            end = new Vector2(src.left, src.top + src.h * 0.5f);
            edge = eGUIEdge.Left;
        }
        else if (src.bottom < dst.y)
        {
            end = new Vector2(dst.x + dst.w * 0.5f, dst.y);
            start = new Vector2(src.left + src.w * 0.5f, src.bottom);
            edge = eGUIEdge.Bottom;
        }
        else if (src.top > dst.bottom)
        {
            start = new Vector2(dst.x + dst.w * 0.5f, dst.bottom);
            end = new Vector2(src.left + src.w * 0.5f, src.top);
            edge = eGUIEdge.Top;
        }
        else
        {
            end = new Vector2(dst.x, dst.y + dst.h * 0.5f);
            if (src.left < dst.x)
            {
                start = new Vector2(src.right, src.top + src.h * 0.5f);
                edge = eGUIEdge.Right;
            }
            else
            {
                start = new Vector2(src.left, src.top + src.h * 0.5f);
                edge = eGUIEdge.Left;
            }
        }
        return new Tuple<Vector2, Vector2>(start, end);
    }

    /// <summary>
    /// Only a layout root that is detached and not yet destroyed is destroyed here, so neither root
    /// is destroyed twice. The other cleanup undoes what Initialise and SetActionTarget registered.
    /// </summary>
    public override void Destroy()
    {
        base.Destroy();
        if (m_layoutRoot != null && m_layoutRoot.parent == null && !m_layoutRoot.Destroyed)
        {
            m_layoutRoot.Destroy();
        }
        if (m_confirmationLayoutRoot != null && m_confirmationLayoutRoot.parent == null && !m_confirmationLayoutRoot.Destroyed)
        {
            m_confirmationLayoutRoot.Destroy();
        }
        // Requests an editor redraw so that the target highlight and chain disappear from the
        // canvas.
        m_canvas.Sequence.StopWatchingForChange(SequenceChanged);
        m_canvas.RequireRenderEditor = true;
        if (m_selectedAction != null)
        {
            if (!m_selectedAction.Destroyed)
            {
                m_selectedAction.Destroy();
                m_selectedAction = null;
            }
            else
            {
                YYDebug.BreakDebugger("Trying to destroy a selection action that is already destroyed");
            }
        }
        if (m_actionTargetItem != null)
        {
            m_actionTargetItem.IsHighlighted = false;
            m_canvas.OnRenderOverlay.Remove(RenderTargetChain);
        }
        if (m_canvas.ActiveToolbox != null)
        {
            m_canvas.ActiveToolbox.OnSelectionChanged.Remove(SelectionChanged);
        }
        m_actionWindows?.Destroy();
    }
}
