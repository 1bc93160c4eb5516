/*
 * Provides the editable canvas for a drag-and-drop node document. Node windows sit in chains that
 * hang from RootChain, and AllNodes is a flat depth-first copy of that tree whose positions are
 * the GlobalIndex values used by navigation, range selection, dragging and stacking. Node windows
 * raise events for selection, reorder, collapse, resize and move, and the workspace answers each
 * by repositioning nodes and calling SetModified. SetModified marks the resource dirty, opens an
 * undo snapshot and, after a delayed elapse, saves the layout and broadcasts to every other
 * workspace that shares the same DocumentChainRef through the static lookup. ChainRef is only set
 * by InitDocumentReference, and the save, broadcast and node-creation paths dereference it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using Core.CoreOS.Input;
using FendaRen;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.DnD.Definitions;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using static SolbeTec.LaptopCompatibility;
using SolbeTec.Plugins.MiscPlugins.DnD.Gadgets.Story;
using SolbeTec.Plugins.MiscPlugins.DnD.Gadgets.Toolbox;
using SolbeTec.Plugins.MiscPlugins.DnD.Utils;
using SolbeTec.TextEditor;
using SolbeTec.Timers;
using SolbeTec.User.UserPrefs;

namespace SolbeTec.Plugins.MiscPlugins.DnD.Gadgets;

/// <summary>
/// Node windows, comments and reorder ghosts all enter through the overridden AddChildGadget and
/// leave through RemoveGadget, which keep AllNodes, AllComments, the story entries and the event
/// subscriptions in step with the gadget tree.
/// </summary>
public class DnDWorkspace : PanArea
{
    public delegate void TypeEvent(char _ch);

    private const int BROADCAST_WAIT_MS = 300;

    /// <summary>
    /// Static and shared by every workspace. InitRootChain adds one entry per document, so two
    /// workspaces open on the same document share one DocumentChainRef and receive each other's
    /// broadcasts.
    /// </summary>
    public static readonly IDictionary<DocumentRef, DocumentChainRef> DocumentChainLookup = new Dictionary<DocumentRef, DocumentChainRef>();

    /// <summary>
    /// Filled and emptied by AddChildGadget and RemoveGadget. SaveLayout writes these, and
    /// LoadLayout restores them by matching the hash attribute.
    /// </summary>
    public readonly IList<DnDComment> AllComments = new List<DnDComment>(8);

    /// <summary>
    /// Rebuilt by OrderAllNodesCorrectly in depth-first order. Each window's GlobalIndex equals its
    /// position here, and the Skip/Take ranges in the move, collapse and push code rely on that.
    /// </summary>
    public readonly IList<DnDNodeWindow> AllNodes = new List<DnDNodeWindow>(32);

    /// <summary>
    /// Set when another workspace broadcast a change while this one lacked focus. The change is
    /// applied later by mouse movement over the workspace area or by ReloadDocument.
    /// </summary>
    internal bool HasPendingUpdate;

    /// <summary>
    /// Loaded only in read-only mode, where Workspace_OnPostRender uses it to draw the overlay
    /// text.
    /// </summary>
    private FontTTF m_font;

    /// <summary>
    /// While true, SetModified returns early. Bulk removals and reorders set it so that per-node
    /// notifications from RemoveGadget and AddChildGadget collapse into one SetModified at the end.
    /// </summary>
    private bool m_ignoreModified;

    /// <summary>
    /// Created lazily by ExtendLayoutTimer. Its Tag holds a bool that records whether any change
    /// since the last elapse asked for undo.
    /// </summary>
    private DranoTor m_saveTimerInputDelay;

    private readonly DnDModule m_module;

    private readonly DnDWorkspaceGrid m_grid;

    internal SelectionRectangle m_selectionRectangle;

    /// <summary>
    /// Non-null only between Node_BeginReorder and the end or cancel of that reorder.
    /// AddChildGadget collects ghosts into it only during that span.
    /// </summary>
    private IList<DnDNodeReorderGhost> m_reorderGhosts;

    /// <summary>
    /// The ghost created when a toolbox action is dragged over the workspace.
    /// Workspace_GhostAddedFromToolbox reads it to tell a placed drop from a plain append.
    /// </summary>
    private DnDNodeReorderGhost m_dragActionGhost;

    /// <summary>
    /// Anchor for range selection in NodeMouseDown. It is cleared when that window is deselected.
    /// </summary>
    private DnDNodeWindow LastSelected;

    private ConfirmDialog m_deleteDialog;

    private PrimitiveBuilder<VertexFormatXYC> m_commentChain;

    /// <summary>
    /// Set when a left press lands on an already selected node. The selection change is then
    /// deferred to NodeMouseUp, so dragging a multi-selection does not collapse it first.
    /// </summary>
    private bool m_selectOnMouseUp;

    /// <summary>
    /// Gadgets added by AddLoadingUI, kept so RemoveLoadingUI can destroy exactly those.
    /// </summary>
    private IList<GUIBase> m_loadingUI;

    public DocumentChainRef ChainRef;

    /// <summary>
    /// Static, so nodes copied in one workspace can be pasted into another. It holds the window
    /// references themselves, and PasteNodes makes new windows from them through CopyNode.
    /// </summary>
    private static IList<DnDNodeWindow> m_copyBuffer;
    /// <summary>
    /// Action names carried by the current toolbox drag. Workspace_GhostAddedFromToolbox empties
    /// the array after handling a drop, and the drag handlers return early while it is empty.
    /// </summary>
    public static string[] DragActions = new string[0];

    /// <summary>
    /// Updated by Workspace_OnFocus whenever a workspace gains focus.
    /// </summary>
    public static DnDWorkspace LastActiveWorkspace { get; set; }

    /// <summary>
    /// Kept sorted by GlobalIndex by Node_SelectedChange. That method replaces the list object on
    /// every change, so a held reference goes stale after any selection change.
    /// </summary>
    public IList<DnDNodeWindow> SelectedNodes { get; private set; }

    public rect ChildSpaceArea { get; private set; }

    public DnDNodeChain RootChain { get; private set; }

    public bool HasCopyBuffer
    {
        get
        {
            if (m_copyBuffer != null)
            {
                return m_copyBuffer.Any();
            }
            return false;
        }
    }

    public bool ReadOnly => m_module.Document.IsReadOnly;

    [CSS("node_distance", "the minimum distance between nodes", eCSSMode.Style)]
    public GUIAlignmentInput NodeDistance { get; set; }

    [CSS("selection_rect_color", "the color of the selection rectangle", eCSSMode.Style)]
    public Colour SelectionRectColor { get; set; }

    [CSS("chain_color_root", "the root chain color", eCSSMode.Style)]
    public Colour RootChainColor { get; set; }

    [CSS("chain_color_comment", "the comment chain color", eCSSMode.Style)]
    public Colour CommentChainColor { get; set; }

    [CSS("chain_color_true", "the true chain color when in the chain of a condition that evaluated to true", eCSSMode.Style)]
    public Colour TrueChainColor { get; set; }

    [CSS("chain_color_false", "the false chain color when in the chain of a condition that evaluated to false", eCSSMode.Style)]
    public Colour FalseChainColor { get; set; }

    [CSS("min_node_width", "the minimum width of a node", eCSSMode.Style)]
    public GUIAlignmentInput NodeMinWidth { get; set; }

    /// <summary>
    /// Resolved once by name when the class is initialised and shared by every workspace.
    /// </summary>
    private static Hotkey MultiSelectHotkey { get; } = KeyboardShortcutManager.GetHotkeyByName("Select Multiple");

    private static Hotkey SelectRangeHotkey { get; } = KeyboardShortcutManager.GetHotkeyByName("Select Range");

    private static Hotkey SubtractSelectionHotkey { get; } = KeyboardShortcutManager.GetHotkeyByName("Remove Selection");

    private static Hotkey DragAllHotkey { get; } = KeyboardShortcutManager.GetHotkeyByName("Drag All");

    /// <summary>
    /// Flags that each key has already been handled while held: 0 Left, 1 Up, 2 Right, 3 Down, 4
    /// PageUp, 5 PageDown.
    /// </summary>
    private bool[] m_consumedArrowKey = new bool[6];

    /// <summary>
    /// Raised by Workspace_OnKeyPressed with each typed character, but only when a listener is
    /// attached.
    /// </summary>
    public WeakEvent<TypeEvent> OnTypeInWorkspace = new WeakEvent<TypeEvent>();

    /// <summary>
    /// Wires every mouse, drag, scroll, zoom, focus and key handler, and subscribes to two static
    /// events that Destroy must unsubscribe from. RootChain and ChainRef are not created here;
    /// InitDocumentReference sets them up.
    /// </summary>
    public DnDWorkspace(DnDModule _module, DnDWorkspaceGrid _grid)
    {
        base.Type = "dnd_workspace";
        base.StyleName = "dnd_workspace";
        m_module = _module;
        m_grid = _grid;
        base.UseRenderTarget = true;
        ShowZoomWidget = true;
        SelectedNodes = new List<DnDNodeWindow>();
        base.DragReceiveEvents = true;
        OnClientRender.DoEveryTime(Workspace_OnClientRender);
        base.OnPostClientRender.DoEveryTime(Workspace_OnPostClientRender);
        // Read-only workspaces get an extra post-render pass that draws the preview caption, and
        // only they load a font for it.
        if (ReadOnly)
        {
            m_font = FontManager.GetFont(IDE.DefaultFont, IDE.DefaultFontSize, IDE.DefaultFontStyle, IDE.DefaultFontStyleAA, IDE.DefaultFontStyleName);
            base.OnPostRender.DoEveryTime(Workspace_OnPostRender);
        }
        OnMouseDown.DoEveryTime(Workspace_OnMouseDown);
        OnMouseUp.DoEveryTime(Workspace_OnMouseUp);
        OnMouseMove.DoEveryTime(Workspace_OnMouseMove);
        base.OnScroll.DoEveryTime(Workspace_OnScroll);
        OnZoomFinished.DoEveryTime(Workspace_OnZoomFinished);
        base.OnKeyPressed.DoEveryTime(Workspace_OnKeyPressed);
        base.OnWillAcceptDragGadget.DoEveryTime(Workspace_AcceptDragAction);
        base.OnPreviewDropTarget.DoEveryTime(Workspace_EnsureDropTarget);
        base.OnDragEnter.DoEveryTime(Workspace_DragEnter);
        base.OnDragLeave.DoEveryTime(Workspace_DragLeave);
        base.OnGadgetDropped.DoEveryTime(Workspace_OnGadgetDropped);
        OnFocus.DoEveryTime(Workspace_OnFocus);
        WindowManager.OnProcess.DoEveryTime(OnProcess_ArrowKeyNavigation);
        DnDModule.OnPreferencesChanged.DoEveryTime(Workspace_OnPreferencesChanged);
        // The horizontal pan starts at the negative node distance, so the first column of nodes is
        // not flush against the left edge.
        base.Pan = new point(0f - NodeDistance.value, 0f);
        UpdateChildSpaceArea();
        // Runs once after the first layout pass, so the initial render happens with valid layout
        // rects.
        OnPostLayoutUpdate.DoOnce(delegate
        {
            base.RequireRender = true;
        });
    }

    private void Workspace_OnPreferencesChanged(DnDModule.DnDPreferences _prefs)
    {
        base.RequireRender = true;
    }

    /// <summary>
    /// Called every frame by the window manager. Each key acts once per press: the action runs when
    /// the key first reads down, its slot in m_consumedArrowKey then blocks repeats, and the slot
    /// clears once the key is released. Every action also needs a selection, allowed input and an
    /// active workspace.
    /// </summary>
    private void OnProcess_ArrowKeyNavigation(TimeSpan _delta)
    {
        if (KeyboardManager.IsKeyDown(Key.PageUp))
        {
            if (!m_consumedArrowKey[4])
            {
                if (SelectedNodes.Any() && Workspace_AllowInput() && IsWorkspaceActive())
                {
                    // PageUp and PageDown step five nodes through the full depth-first order
                    // without skipping chains. The step stops early at either end, because each
                    // call returns when no node lies beyond.
                    int count = 5;
                    while (count-- > 0)
                    {
                        Navigation_GoToPrevious(_skipChain: false);
                    }
                }
                m_consumedArrowKey[4] = true;
            }
        }
        else
        {
            m_consumedArrowKey[4] = false;
        }
        if (KeyboardManager.IsKeyDown(Key.PageDown))
        {
            if (!m_consumedArrowKey[5])
            {
                if (SelectedNodes.Any() && Workspace_AllowInput() && IsWorkspaceActive())
                {
                    int count = 5;
                    while (count-- > 0)
                    {
                        Navigation_GoToNext(_skipChain: false);
                    }
                }
                m_consumedArrowKey[5] = true;
            }
        }
        else
        {
            m_consumedArrowKey[5] = false;
        }
        if (KeyboardManager.IsKeyDown(Key.Up))
        {
            if (!m_consumedArrowKey[1])
            {
                if (SelectedNodes.Any() && Workspace_AllowInput() && IsWorkspaceActive())
                {
                    Navigation_GoToPrevious(_skipChain: true);
                }
                m_consumedArrowKey[1] = true;
            }
        }
        else
        {
            m_consumedArrowKey[1] = false;
        }
        if (KeyboardManager.IsKeyDown(Key.Down))
        {
            if (!m_consumedArrowKey[3])
            {
                if (SelectedNodes.Any() && Workspace_AllowInput() && IsWorkspaceActive())
                {
                    Navigation_GoToNext(_skipChain: true);
                }
                m_consumedArrowKey[3] = true;
            }
        }
        else
        {
            m_consumedArrowKey[3] = false;
        }
        if (KeyboardManager.IsKeyDown(Key.Left))
        {
            if (!m_consumedArrowKey[0])
            {
                if (SelectedNodes.Any() && Workspace_AllowInput() && IsWorkspaceActive())
                {
                    // Left moves out of a child chain by selecting the window that owns it. In the
                    // root chain, which has no owner to climb to, it acts like Up.
                    DnDNodeWindow dnDNodeWindow = SelectedNodes.Last();
                    if (dnDNodeWindow.ParentChain != RootChain)
                    {
                        DeselectAllNodes();
                        PanToNode(dnDNodeWindow.ParentChain.OwnerWindow, _centerNode: false);
                        dnDNodeWindow.ParentChain.OwnerWindow.IsSelected = true;
                    }
                    else
                    {
                        Navigation_GoToPrevious(_skipChain: true);
                    }
                }
                m_consumedArrowKey[0] = true;
            }
        }
        else
        {
            m_consumedArrowKey[0] = false;
        }
        if (KeyboardManager.IsKeyDown(Key.Right))
        {
            if (m_consumedArrowKey[2])
            {
                return;
            }
            if (SelectedNodes.Any() && Workspace_AllowInput() && IsWorkspaceActive())
            {
                // Right enters the first node of the selected node's non-empty chain. Otherwise it
                // acts like Down.
                DnDNodeWindow lastSelected = SelectedNodes.Last();
                if (lastSelected.HasChain && lastSelected.NodeChain.Nodes.Any())
                {
                    DeselectAllNodes();
                    PanToNode(lastSelected.NodeChain.Nodes[0], _centerNode: false);
                    lastSelected.NodeChain.Nodes[0].IsSelected = true;
                }
                else
                {
                    Navigation_GoToNext(_skipChain: true);
                }
            }
            m_consumedArrowKey[2] = true;
        }
        else
        {
            m_consumedArrowKey[2] = false;
        }
    }

    /// <summary>
    /// Keyboard navigation is refused while a text-input gadget, a document viewer or the text
    /// editor's input source is active. Story entries and children of the story are exempt. The
    /// active gadget must also be this workspace or the module tab, or lie inside one of them. A
    /// null active gadget yields false.
    /// </summary>
    private bool Workspace_AllowInput()
    {
        GUIBase gUIBase = m_module.Package.WindowManager.ActiveGadget;
        bool allowInput = !(gUIBase is IInputGadget) && !(gUIBase is IDocumentViewer);
        if (gUIBase != null && gUIBase == TextEditorManager.GetInputSource())
        {
            allowInput = false;
        }
        if (gUIBase is Plugins.MiscPlugins.DnD.Gadgets.Story.DnDStoryEntry || gUIBase?.parent is Plugins.MiscPlugins.DnD.Gadgets.Story.DnDStory)
        {
            allowInput = true;
        }
        if (allowInput)
        {
            // Walks up the parent links from the active gadget until it reaches this workspace or
            // the tab item, or runs out of parents.
            for (GUIBase ancestor = gUIBase; ancestor != null; ancestor = ancestor.parent)
            {
                if (ancestor == this || ancestor == m_module.TabItem)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// True only when the module tab has focus and the window manager's active window is the window
    /// that contains this workspace.
    /// </summary>
    private bool IsWorkspaceActive()
    {
        if (m_module.TabItem == null || !m_module.TabItem.HasFocus)
        {
            return false;
        }
        GUIBase parentWindow = GetParentWindow();
        return m_module.Package.WindowManager.ActiveWindow == parentWindow;
    }

    /// <summary>
    /// Moves the selection to the node one step back in depth-first order. With _skipChain, a
    /// previous node that belongs to another chain lies inside the preceding sibling's subtree, so
    /// the sibling itself is chosen instead. Example: root [A, B] with A's chain [A1, A2] gives
    /// indices A0, A1 1, A2 2, B 3. Up on B finds A2 in a different chain and jumps to A at 0.
    /// </summary>
    private void Navigation_GoToPrevious(bool _skipChain)
    {
        DnDNodeWindow dnDNodeWindow = SelectedNodes.Last();
        int previousIndex = dnDNodeWindow.GlobalIndex - 1;
        if (0 > previousIndex)
        {
            return;
        }
        if (_skipChain && dnDNodeWindow.ChainIndex != 0 && dnDNodeWindow.ParentChain != AllNodes[previousIndex].ParentChain)
        {
            previousIndex = dnDNodeWindow.ParentChain.Nodes[dnDNodeWindow.ChainIndex - 1].GlobalIndex;
        }
        DeselectAllNodes();
        PanToNode(AllNodes[previousIndex], _centerNode: false);
        AllNodes[previousIndex].IsSelected = true;
    }

    /// <summary>
    /// With _skipChain and a non-empty chain, the target is one past the node that
    /// RootChain.GetLastNode returns for the selected window. Otherwise it is simply the next
    /// GlobalIndex. Past the end of AllNodes nothing happens.
    /// </summary>
    private void Navigation_GoToNext(bool _skipChain)
    {
        DnDNodeWindow dnDNodeWindow = SelectedNodes.Last();
        int currentIndex = dnDNodeWindow.GlobalIndex;
        int nextIndex = ((_skipChain && dnDNodeWindow.HasChain && dnDNodeWindow.NodeChain.Nodes.Any()) ? (RootChain.GetLastNode(dnDNodeWindow).GlobalIndex + 1) : (currentIndex + 1));
        if (AllNodes.Count <= nextIndex)
        {
            return;
        }
        DeselectAllNodes();
        PanToNode(AllNodes[nextIndex], _centerNode: false);
        AllNodes[nextIndex].IsSelected = true;
    }

    /// <summary>
    /// Must run before any path that touches ChainRef, such as SetModified, BroadcastDocument and
    /// the drag and paste code.
    /// </summary>
    public void InitDocumentReference()
    {
        ChainRef = InitRootChain();
    }

    /// <summary>
    /// With _makeUndo, the current document layout is loaded and an undo step is finalised, opening
    /// one first if none is in progress. The broadcast then reaches the other workspaces on the
    /// same document; ReceiveDocumentBroadcast ignores the sender.
    /// </summary>
    public void BroadcastDocument(bool _makeUndo)
    {
        if (_makeUndo)
        {
            DnDManager.LoadDocumentLayout(ChainRef.Document, delegate(XmlDocument _xmldoc)
            {
                if (!ChainRef.UndoStarted)
                {
                    ChainRef.StartUndo(_xmldoc);
                }
                ChainRef.FinalizeUndo(m_module, _xmldoc);
            });
        }
        ChainRef.Broadcast(this);
    }

    /// <summary>
    /// Compares each node's bottom edge plus NodeDistance with the previous node's. A smaller value
    /// means the stack is out of order, and the whole layout is reset. Example: with a distance of
    /// 10, node 0 at top 0, height 50 gives 60. Node 1 at top 10, height 20 gives 40, which is
    /// below 60, so the layout is reset.
    /// </summary>
    public void VerifyLayoutValidity()
    {
        DnDNodeWindow dnDNodeWindow = null;
        bool outOfOrder = false;
        foreach (DnDNodeWindow allNode in AllNodes)
        {
            if (dnDNodeWindow == null)
            {
                dnDNodeWindow = allNode;
                continue;
            }
            float heightOf = GetHeightOf(dnDNodeWindow);
            if (GetHeightOf(allNode) < heightOf)
            {
                outOfOrder = true;
                break;
            }
            dnDNodeWindow = allNode;
        }
        if (outOfOrder)
        {
            DnDModule.ResetLayout(m_module);
        }
    }

    /// <summary>
    /// Creates a fresh RootChain for this workspace, then finds or creates the shared
    /// DocumentChainRef for the document. A reused entry gets IncRefCount. Every workspace
    /// subscribes to the entry's broadcasts.
    /// </summary>
    private DocumentChainRef InitRootChain()
    {
        RootChain = new DnDNodeChain(m_module);
        if (!DocumentChainLookup.TryGetValue(m_module.Document, out var value))
        {
            value = new DocumentChainRef(m_module.Document);
            DocumentChainLookup.Add(m_module.Document, value);
        }
        else
        {
            value.IncRefCount();
        }
        value.OnDocumentBroadcast.DoEveryTime(ReceiveDocumentBroadcast);
        return value;
    }

    /// <summary>
    /// Broadcasts sent by this workspace, or received while the module is loading or closing, are
    /// ignored. An unfocused workspace only records the update, and a focused one reloads its grid
    /// from the document at once.
    /// </summary>
    private void ReceiveDocumentBroadcast(DnDWorkspace _workspace)
    {
        if (_workspace != this && !m_module.IsLoading && !m_module.IsClosing)
        {
            if (!base.HasFocus)
            {
                HasPendingUpdate = true;
            }
            else
            {
                m_grid.Load(ChainRef.Document);
            }
        }
    }

    /// <summary>
    /// Applies a deferred broadcast immediately and clears the pending flag.
    /// </summary>
    internal void ReloadDocument()
    {
        HasPendingUpdate = false;
        m_grid.Load(ChainRef.Document);
    }

    private void Workspace_OnFocus(bool _focus)
    {
        if (_focus)
        {
            LastActiveWorkspace = this;
        }
    }

    private void Workspace_DragLeave(List<GUIBase> _draggadgets, float _mousex, float _mousey)
    {
        if (!ReadOnly && m_dragActionGhost != null)
        {
            m_dragActionGhost.Destroy();
            m_dragActionGhost = null;
        }
    }

    /// <summary>
    /// Builds a temporary node from the first dragged action and places it at the mouse, converted
    /// into child space. The ghost is made only after that window's layout has updated, so the
    /// ghost copies valid sizes. The window itself is not added to the workspace; the ghost carries
    /// it.
    /// </summary>
    private void Workspace_DragEnter(List<GUIBase> _draggadgets, float _mousex, float _mousey)
    {
        if (m_module.IsLoading || ReadOnly || DragActions == null || DragActions.Length == 0 || !DnDNode.CreateNew(DragActions[0], ChainRef.Document, out var _node))
        {
            return;
        }
        DnDNodeWindow window = new DnDNodeWindow(_node, m_module);
        window.OnNodeCompleteReorder.DoEveryTime(Workspace_GhostAddedFromToolbox);
        Layout.ConvertScreenPositionToRelative(_mousex, _mousey, out _mousex, out _mousey);
        Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out _mousex, out _mousey);
        window.Left = new GUIAlignmentInput(_mousex, eGUIAlignmentMode.Pixel);
        window.Top = new GUIAlignmentInput(_mousey, eGUIAlignmentMode.Pixel);
        // Declared before assignment so the delegate can remove itself, which creates exactly one
        // ghost on the first updated layout.
        LayoutCallback onLayoutUpdated = null;
        onLayoutUpdated = delegate(bool _updated, rect _cont, rect _clip)
        {
            if (_updated)
            {
                m_dragActionGhost = new DnDNodeReorderGhost(m_module, window, _throwCompleteReorder: true);
                AddChildGadget(m_dragActionGhost);
                window.OnPostLayoutUpdate.Remove(onLayoutUpdated);
            }
        };
        window.OnPostLayoutUpdate.DoEveryTime(onLayoutUpdated);
        window.DirtyLayout();
        window.UpdateLayout(false, false, null, null, null);
    }

    /// <summary>
    /// Runs when a toolbox ghost finishes. With a live drag ghost the drop carries chain, index and
    /// zone arguments, and the actions are inserted there. Without a ghost they are appended to the
    /// root chain, and args[3] gives a position if present. Each action is then recorded as
    /// recently used.
    /// </summary>
    private void Workspace_GhostAddedFromToolbox(DnDNodeWindow _window, object[] _args)
    {
        if (m_module.IsLoading || ReadOnly || DragActions == null || DragActions.Length == 0)
        {
            return;
        }
        if (m_dragActionGhost != null)
        {
            InsertDraggedAction(_args);
            m_dragActionGhost.Destroy();
            m_dragActionGhost = null;
        }
        else if (_args != null && _args.Length >= 4)
        {
            AppendActionsByQualifier(_args[3] as point, DragActions);
        }
        else
        {
            AppendActionsByQualifier(null, DragActions);
        }
        string[] dragActions = DragActions;
        foreach (string action in dragActions)
        {
            DnDToolbox.AddRecentlyUsed(m_module.Mode, action);
        }
        // Emptying the array makes the early-return guards refuse any further drop events for the
        // same drag.
        DragActions = new string[0];
        base.RequireRender = true;
    }

    /// <summary>
    /// Expects args as chain, index, drop zone and point. With no chain in args[0], the actions are
    /// appended to the root at the point instead. A negative index or an unparsable zone aborts the
    /// insert.
    /// </summary>
    private void InsertDraggedAction(object[] _args)
    {
        if (_args == null || _args.Length < 4)
        {
            return;
        }
        if (!(_args[0] is DnDNodeChain dnDNodeChain))
        {
            AppendActionsByQualifier(_args[3] as point, DragActions);
            return;
        }
        if (!int.TryParse(_args[1].ToString(), out var result) || result < 0 || !Enum.TryParse<eDropZone>(_args[2].ToString(), out var dropZone))
        {
            return;
        }
        // A Below drop targets the slot after the hovered node. Example: dropping two actions
        // below index 2 inserts them at 3 and 4.
        if (dropZone == eDropZone.Below)
        {
            result++;
        }
        DnDNodeWindow dnDNodeWindow = null;
        string[] dragActions = DragActions;
        foreach (string text in dragActions)
        {
            if (DnDNode.CreateNew(text, ChainRef.Document, out var node))
            {
                // Each action is checked against the node already sitting at the target slot. An
                // invalid one shows the syntax error and is skipped, while the rest are still
                // inserted.
                if (dnDNodeChain.Nodes.Count > result && !DnDHelper.IsValidInsertion(null, node.ActionType, dnDNodeChain.Nodes[result], eDropZone.Above))
                {
                    ConfirmDialog.ShowDialog("ErrorDialog", null, "GMLVisual_Message_InvalidSyntaxInsertion", "GMLVisual_Message_InvalidSyntaxInsertionTitle", null, _withinWindow: true, -1, new string[1] { Language.GetString(node.Name) });
                    continue;
                }
                dnDNodeWindow = new DnDNodeWindow(node, m_module);
                // result is advanced, so several actions are inserted in order.
                dnDNodeChain.AddNode(dnDNodeWindow, result++, dropZone == eDropZone.Above);
            }
        }
        // Only the last inserted node ends up selected, shown on screen and given text focus. The
        // view centres on it only when it is the only node.
        if (dnDNodeWindow != null)
        {
            DeselectAllNodes();
            dnDNodeWindow.IsSelected = true;
            PanToNode(dnDNodeWindow, AllNodes.Count == 1);
            dnDNodeWindow.Node.SetTextInputFocus(m_module.Package.WindowManager);
        }
    }

    /// <summary>
    /// The workspace only names itself as the drop target when every dragged gadget is a toolbox
    /// category renderer. An empty list also passes, since All is true on an empty sequence.
    /// </summary>
    private GUIBase Workspace_EnsureDropTarget(List<GUIBase> _draggadgets, float _mousex, float _mousey)
    {
        if (!_draggadgets.All((GUIBase _g) => _g is DnDCategoryRenderer))
        {
            return null;
        }
        return this;
    }

    /// <summary>
    /// Drops are refused while the module loads or the document is read-only.
    /// </summary>
    private bool Workspace_AcceptDragAction(List<GUIBase> _draggadgets, float _mousex, float _mousey)
    {
        if (m_module.IsLoading || ReadOnly)
        {
            return false;
        }
        return _draggadgets.All((GUIBase _g) => _g is DnDCategoryRenderer);
    }

    /// <summary>
    /// Ends the ghost operation with false, whereas CancelNodeReorder passes true.
    /// </summary>
    private void Workspace_OnGadgetDropped(List<GUIBase> _draggadgets, float _mousex, float _mousey)
    {
        if (m_dragActionGhost != null)
        {
            m_dragActionGhost.EndOperation(false);
        }
    }

    /// <summary>
    /// Appends each valid action to the end of the root chain. The given point is applied only
    /// while the workspace is still empty, so only a first node dropped into an empty workspace
    /// lands at the drop position.
    /// </summary>
    private void AppendActionsByQualifier(point _point, params string[] _actions)
    {
        if (m_module.IsLoading)
        {
            return;
        }
        DnDNodeWindow dnDNodeWindow = null;
        foreach (string text in _actions)
        {
            if (DnDNode.CreateNew(text, ChainRef.Document, out var node))
            {
                // Holds the result of the latest call. A final action rejected by AddNewNodeToRoot
                // leaves null here, and the selection is then left unchanged.
                dnDNodeWindow = AddNewNodeToRoot(node, AllNodes.Count == 0 ? _point : null);
            }
        }
        if (dnDNodeWindow != null)
        {
            DeselectAllNodes();
            dnDNodeWindow.IsSelected = true;
            PanToNode(dnDNodeWindow, AllNodes.Count == 1);
            dnDNodeWindow.Node.SetTextInputFocus(m_module.Package.WindowManager);
        }
    }

    /// <summary>
    /// With a selection, the actions go into the last selected node's parent chain straight after
    /// it, in order. Example: a selected node at chain index 2 gives slots 3 and 4. With no
    /// selection they go into RootChain starting from index -1. No syntax validation happens here.
    /// </summary>
    public void AppendActionAtSelected(params string[] _actions)
    {
        if (m_module.IsLoading)
        {
            return;
        }
        DnDNodeChain dnDNodeChain = (SelectedNodes.Any() ? SelectedNodes.Last().ParentChain : RootChain);
        int insertIndex = (SelectedNodes.Any() ? (SelectedNodes.Last().ChainIndex + 1) : (-1));
        DnDNodeWindow dnDNodeWindow = null;
        foreach (string text in _actions)
        {
            if (DnDNode.CreateNew(text, ChainRef.Document, out var node))
            {
                dnDNodeWindow = new DnDNodeWindow(node, m_module);
                dnDNodeChain.AddNode(dnDNodeWindow, insertIndex++);
                DnDToolbox.AddRecentlyUsed(m_module.Mode, text);
            }
        }
        if (dnDNodeWindow != null)
        {
            DeselectAllNodes();
            dnDNodeWindow.IsSelected = true;
            PanToNode(dnDNodeWindow, AllNodes.Count == 1);
            dnDNodeWindow.Node.SetTextInputFocus(m_module.Package.WindowManager);
        }
    }

    internal void Workspace_OnKeyPressed(char _key)
    {
        if (OnTypeInWorkspace.HasListeners)
        {
            OnTypeInWorkspace.Throw(_key);
        }
    }

    /// <summary>
    /// When validation fails against the current last root node, the node is rejected only if the
    /// error dialog was shown, and then null is returned. During loading the error is logged and
    /// the node is still added. LoadNode then builds windows for the node's stored children.
    /// </summary>
    public DnDNodeWindow AddNewNodeToRoot(DnDNode _node, point _point = null, bool _panTo = false, bool _validate = true)
    {
        if (_validate && !DnDHelper.IsValidInsertion(null, _node.ActionType, RootChain.Nodes.LastOrDefault(), eDropZone.Below) && ShowInvalidSyntaxError(_node))
        {
            return null;
        }
        DnDNodeWindow dnDNodeWindow = new DnDNodeWindow(_node, m_module);
        RootChain.AddNode(dnDNodeWindow);
        LoadNode(dnDNodeWindow);
        // An explicit point overrides panning, so _panTo has no effect when a point is given.
        if (_point != null)
        {
            dnDNodeWindow.Left = new GUIAlignmentInput(_point.x, eGUIAlignmentMode.Pixel);
            dnDNodeWindow.Top = new GUIAlignmentInput(_point.y, eGUIAlignmentMode.Pixel);
        }
        else if (_panTo)
        {
            DeselectAllNodes();
            dnDNodeWindow.IsSelected = true;
            PanToNode(dnDNodeWindow, AllNodes.Count == 1);
        }
        base.RequireRender = true;
        return dnDNodeWindow;
    }

    /// <summary>
    /// Returns true when it showed the interactive dialog, which tells callers to reject the node.
    /// While loading, it writes the error to the console and the log instead and returns false, so
    /// loading goes on.
    /// </summary>
    public bool ShowInvalidSyntaxError(DnDNode _node)
    {
        if (!m_module.IsLoading)
        {
            ConfirmDialog.ShowDialog("ErrorDialog", null, "GMLVisual_Message_InvalidSyntaxInsertion", "GMLVisual_Message_InvalidSyntaxInsertionTitle", null, _withinWindow: true, -1, new string[1] { Language.GetString(_node.Name) });
            return true;
        }
        string prefix = Language.GetString("GMLVisual_Message_Error_Prefix");
        string message = Language.GetString("GMLVisual_Message_InvalidSyntaxError", Language.GetString(_node.Name));
        message = $"Drag and Drop {prefix} {message} (in {m_module.Document.DocumentFile})";
        StudioConsole.WriteLine(message);
        Log.WriteLine(eLog.Critical, message);
        return false;
    }

    /// <summary>
    /// Replaces the shared buffer with the top-level selected windows, so a selected child is not
    /// stored next to a selected container that contains it.
    /// </summary>
    public void CopySelectedNodes()
    {
        m_copyBuffer = new List<DnDNodeWindow>();
        foreach (DnDNodeWindow item in GetTopLevelNodeWindows(SelectedNodes))
        {
            m_copyBuffer.Add(item);
        }
    }

    /// <summary>
    /// Stores the top-level selected windows and detaches each from its parent chain, then returns
    /// focus to the workspace.
    /// </summary>
    public void CutSelectedNodes()
    {
        m_copyBuffer = new List<DnDNodeWindow>();
        foreach (DnDNodeWindow item in GetTopLevelNodeWindows(SelectedNodes).ToList())
        {
            m_copyBuffer.Add(item);
            item.ParentChain.RemoveNode(item);
        }
        m_module.Package.WindowManager.SetFocus(this);
    }

    /// <summary>
    /// The ghost lists are torn down as well, so no reorder or drag ghost outlives the nodes it
    /// refers to. Only the optional final SetModified records the clear, because m_ignoreModified
    /// silences the per-node notifications.
    /// </summary>
    public void ClearWorkspace(bool _setModified = false)
    {
        m_ignoreModified = true;
        foreach (DnDNodeWindow item in RootChain.Nodes.ToList())
        {
            RootChain.RemoveNode(item);
            item.Destroy();
        }
        if (m_reorderGhosts != null)
        {
            foreach (DnDNodeReorderGhost reorderGhost in m_reorderGhosts)
            {
                RemoveGadget(reorderGhost);
                reorderGhost.Destroy();
            }
            m_reorderGhosts = null;
        }
        if (m_dragActionGhost != null)
        {
            RemoveGadget(m_dragActionGhost);
            m_dragActionGhost.Destroy();
        }
        m_ignoreModified = false;
        if (_setModified)
        {
            SetModified(_makeUndo: true, _outputCode: true);
        }
    }

    /// <summary>
    /// Nothing is removed until the user confirms. Removal then runs with modification notices
    /// suppressed and ends in a single undoable SetModified.
    /// </summary>
    public void RemoveSelected()
    {
        ShowDeleteDialog(delegate
        {
            m_ignoreModified = true;
            // A snapshot is taken because removing and destroying a node changes SelectedNodes
            // while the loop runs.
            foreach (DnDNodeWindow dnDNodeWindow in SelectedNodes.ToArray())
            {
                dnDNodeWindow.ParentChain?.RemoveNode(dnDNodeWindow);
                dnDNodeWindow.Destroy();
            }
            m_ignoreModified = false;
            SetModified(_makeUndo: true, _outputCode: true);
            m_module.Package.WindowManager.SetFocus(this);
        });
    }

    /// <summary>
    /// With an owner, its existing comment is returned, or a new single-node comment is made from
    /// the node's stored comment text. Without an owner, the selection decides: nothing selected
    /// gives null, several selected nodes give a multi-node comment (an existing one is returned as
    /// is), and one node gives its existing comment or a new one.
    /// </summary>
    public DnDComment AddComment(DnDNodeWindow _owner = null)
    {
        DnDComment dnDComment;
        if (_owner != null)
        {
            if (_owner.Comment != null)
            {
                return _owner.Comment;
            }
            dnDComment = new DnDComment(m_module);
            dnDComment.Text = _owner.Node.Comment;
            dnDComment.MakeSingleNodeComment(_owner);
        }
        else
        {
            if (SelectedNodes == null || SelectedNodes.Count == 0)
            {
                return null;
            }
            if (SelectedNodes.Count > 1)
            {
                dnDComment = DnDComment.CreateOrEditMultiNodeComment(m_module, SelectedNodes, out var isNew);
                if (!isNew)
                {
                    return dnDComment;
                }
            }
            else
            {
                if (SelectedNodes[0].Comment != null)
                {
                    return SelectedNodes[0].Comment;
                }
                dnDComment = new DnDComment(m_module);
                dnDComment.MakeSingleNodeComment(SelectedNodes[0]);
            }
        }
        // A new comment becomes a child gadget, and so enters AllComments, only when its node is
        // already a child of this workspace.
        if (dnDComment.Node != null && (ChildGadgets?.Contains(dnDComment.Node) ?? false))
        {
            AddChildGadget(dnDComment);
            base.RequireRender = true;
        }
        return dnDComment;
    }

    /// <summary>
    /// Destroys the comment of each selected node and clears the node's reference to it.
    /// </summary>
    public void RemoveSelectedComments()
    {
        if (SelectedNodes == null || SelectedNodes.Count == 0)
        {
            return;
        }
        foreach (DnDNodeWindow selectedNode in SelectedNodes)
        {
            if (selectedNode.Comment != null)
            {
                selectedNode.Comment.Destroy();
                selectedNode.Comment = null;
            }
        }
    }

    /// <summary>
    /// Pasting starts after the last selected node, or the last root node when nothing is selected.
    /// Each pasted window becomes the anchor for the next one, so the buffer order is kept. A
    /// stored comment is recreated with its layout copied.
    /// </summary>
    public void PasteNodes(DnDModule _targetModule)
    {
        if (m_copyBuffer == null)
        {
            return;
        }
        DnDNodeWindow dnDNodeWindow = SelectedNodes.LastOrDefault() ?? RootChain.Nodes.LastOrDefault();
        foreach (DnDNodeWindow item in m_copyBuffer)
        {
            DnDNodeWindow pasted = item.CopyNode(_targetModule);
            if (pasted == null)
            {
                continue;
            }
            if (item.Comment != null)
            {
                AddComment(pasted);
                pasted.Comment.CopyLayout(item.Comment);
            }
            eDropZone zone = eDropZone.Below;
            DnDNodeChain parent = dnDNodeWindow == null ? RootChain : dnDNodeWindow.ParentChain;
            DnDNodeWindow owner = dnDNodeWindow ?? parent.Nodes.LastOrDefault();
            // When Below is not allowed next to the anchor, Inside is tried if the anchor owns a
            // chain. If neither is valid, the error is reported, the copy's child chain is removed
            // and the rest of the paste stops.
            if (owner != null && !DnDHelper.IsValidInsertion(pasted, pasted.Node.ActionType, owner, zone))
            {
                bool insertedInside = false;
                if (owner.HasChain && DnDHelper.IsValidInsertion(pasted, pasted.Node.ActionType, owner, eDropZone.Inside))
                {
                    zone = eDropZone.Inside;
                    insertedInside = true;
                }
                if (!insertedInside)
                {
                    _ = ShowInvalidSyntaxError(pasted.Node);
                    RemoveChildChain(pasted.NodeChain);
                    break;
                }
            }
            if (dnDNodeWindow != null)
            {
                dnDNodeWindow.PasteNode(pasted, zone);
            }
            else
            {
                RootChain.AddNode(pasted);
            }
            pasted.NodePositionChanged();
            dnDNodeWindow = pasted;
        }
        // The view follows a paste only when it was a single node.
        if (m_copyBuffer.Count == 1 && dnDNodeWindow != null)
        {
            PanToNode(dnDNodeWindow, AllNodes.Count == 1);
        }
    }

    /// <summary>
    /// Centring pans to the node's horizontal centre and to a height one third of the clip height
    /// above its top. Otherwise the view scrolls by the least amount that makes the node fully
    /// visible, with a margin of 5% of the clip size. An axis that already shows the node keeps its
    /// current offset.
    /// </summary>
    public void PanToNode(DnDNodeWindow _window, bool _centerNode)
    {
        rect view = new rect(HorizontalScrollValue, VerticalScrollValue, HorizontalPageSize, VerticalPageSize, true);
        rect nodeRect = new rect(_window.Left.value, _window.Top.value, _window.Width.value, _window.Height.value, true);
        if (_centerNode)
        {
            point point = nodeRect.Centre();
            PanAreaZoom(PanDestination.MiddleCenter, point.x, nodeRect.top - base.RelativeClipRect.h * 0.33f, 1f - base.Layout.ClipScale);
            return;
        }
        float marginX = base.RelativeClipRect.w * 0.05f;
        float marginY = base.RelativeClipRect.h * 0.05f;
        float newX;
        if (view.left > nodeRect.left)
        {
            // Example: view left 100 and width 400, so right edge 500, with a node spanning 520 to
            // 620 and a margin of 20. Then newX is 620 - 400 + 20 = 240.
            newX = nodeRect.left - marginX;
        }
        else if (view.right < nodeRect.right)
        {
            newX = nodeRect.right - view.w + marginX;
        }
        else
        {
            newX = m_layout.ClipOffsetX;
        }
        float newY;
        if (view.top > nodeRect.top)
        {
            newY = nodeRect.top - marginY;
        }
        else if (view.bottom < nodeRect.bottom)
        {
            // The Min keeps a node taller than the view anchored by its top, so its title stays on
            // screen.
            newY = Math.Min(nodeRect.bottom - view.h + marginY, nodeRect.top);
        }
        else
        {
            newY = m_layout.ClipOffsetY;
        }
        PanAreaZoom(PanDestination.TopLeft, newX, newY, 0f);
    }

    /// <summary>
    /// GetYAt and GetYOf return a node's top. GetXAt and GetXOf return its horizontal centre.
    /// </summary>
    public float GetYAt(int _index)
    {
        return AllNodes[_index].Top.value;
    }

    public float GetYOf(DnDNodeWindow _window)
    {
        return _window.Top.value;
    }

    public float GetXAt(int _index)
    {
        if (AllNodes.Count == 0)
        {
            return 0f;
        }
        return AllNodes[_index].Left.value + AllNodes[_index].Width.value * 0.5f;
    }

    public float GetXOf(DnDNodeWindow _window)
    {
        return _window.Left.value + _window.Width.value * 0.5f;
    }

    /// <summary>
    /// Returns a node's bottom plus NodeDistance, which is the lowest top the following node may
    /// have. GetHeightOf does the same for a window, and GetBottom for the last node. The At and
    /// Bottom forms return 0 for an empty workspace.
    /// </summary>
    public float GetHeightAt(int _index)
    {
        if (AllNodes.Count == 0)
        {
            return 0f;
        }
        return AllNodes[_index].Top.value + AllNodes[_index].Height.value + NodeDistance.value;
    }

    public float GetHeightOf(DnDNodeWindow _window)
    {
        return _window.Top.value + _window.Height.value + NodeDistance.value;
    }

    public float GetBottom()
    {
        if (AllNodes.Count == 0)
        {
            return 0f;
        }
        return AllNodes[AllNodes.Count - 1].Top.value + AllNodes[AllNodes.Count - 1].Height.value + NodeDistance.value;
    }

    /// <summary>
    /// Only nodes flagged as having a child container get children. Each stored child gets a window
    /// in this node's chain, and its own children are loaded recursively.
    /// </summary>
    private void LoadNode(DnDNodeWindow _node)
    {
        if (!_node.Node.ActionType.HasFlag(eActionType.HasChildContainer))
        {
            return;
        }
        for (int i = 0; i < _node.Node.ChildCount; i++)
        {
            DnDNodeWindow dnDNodeWindow = new DnDNodeWindow(_node.Node.GetChildNode(i), m_module);
            _node.NodeChain.AddNode(dnDNodeWindow);
            LoadNode(dnDNodeWindow);
        }
    }

    /// <summary>
    /// Writes the pan and zoom state first, then a Node element for each window in AllNodes order,
    /// then a Comment element for each comment.
    /// </summary>
    public void SaveLayout(XmlDocument _xmldoc, XmlElement _parentnode)
    {
        new PanAreaInfo(this, "Workspace").SaveLayout(_xmldoc, _parentnode);
        foreach (DnDNodeWindow allNode in AllNodes)
        {
            XmlElement xmlElement = _xmldoc.CreateElement("Node");
            allNode.SaveLayout(_xmldoc, xmlElement);
            _parentnode.AppendChild(xmlElement);
        }
        foreach (DnDComment allComment in AllComments)
        {
            XmlElement xmlElement = _xmldoc.CreateElement("Comment");
            allComment.SaveLayout(_xmldoc, xmlElement);
            _parentnode.AppendChild(xmlElement);
        }
    }

    /// <summary>
    /// Pan and zoom are restored directly. Node and Comment elements are matched to live objects by
    /// their hash attribute, and elements with no match or an unknown name are skipped.
    /// </summary>
    public void LoadLayout(XmlNode _layoutNode)
    {
        foreach (XmlElement childNode in _layoutNode.ChildNodes)
        {
            switch (childNode.Name)
            {
                case "Workspace":
                {
                    PanAreaInfo panAreaInfo = new PanAreaInfo(this, "Workspace");
                    panAreaInfo.LoadLayout(childNode);
                    base.Zoom = panAreaInfo.zoom;
                    base.Pan = panAreaInfo.pan;
                    continue;
                }
                case "Node":
                {
                    string hash = childNode.GetAttribute("hash");
                    DnDNodeWindow dnDNodeWindow = AllNodes.FirstOrDefault((DnDNodeWindow _w) => hash == _w.Node.UniqueHash);
                    if (dnDNodeWindow == null)
                    {
                        continue;
                    }
                    dnDNodeWindow.RestoreLayout(childNode);
                    continue;
                }
                case "Comment":
                {
                    string commentHash = childNode.GetAttribute("hash");
                    DnDComment dnDComment = AllComments.FirstOrDefault((DnDComment c) => c.Hash == commentHash);
                    if (dnDComment == null)
                    {
                        continue;
                    }
                    dnDComment.RestoreLayout(childNode);
                    continue;
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds AllNodes from RootChain and renumbers every GlobalIndex. It must run after any
    /// structural change, because the index-based range code depends on it.
    /// </summary>
    private void OrderAllNodesCorrectly()
    {
        AllNodes.Clear();
        RecursiveAdd(AllNodes, RootChain);
    }

    /// <summary>
    /// Pre-order walk: each node is numbered before its chain children. Example: root [A, B] with
    /// A's chain [A1] gives A 0, A1 1, B 2.
    /// </summary>
    private static void RecursiveAdd(IList<DnDNodeWindow> _window, DnDNodeChain _chain)
    {
        foreach (DnDNodeWindow node in _chain.Nodes)
        {
            node.GlobalIndex = _window.Count;
            _window.Add(node);
            if (node.HasChain)
            {
                RecursiveAdd(_window, node.NodeChain);
            }
        }
    }

    /// <summary>
    /// A negative index counts back from the chain's first node, and an index past the end clamps
    /// to the last node. Example: chain nodes at global 4, 5, 6 give 3 for index -1 and 6 for index
    /// 9.
    /// </summary>
    public int ChainIndexToGlobalIndex(DnDNodeChain _chain, int _index)
    {
        int offset = 0;
        if (_index < 0)
        {
            offset = _index;
            _index = 0;
        }
        int index = ((_index > _chain.Nodes.Count - 1) ? (_chain.Nodes.Count - 1) : _index);
        return _chain.Nodes[index].GlobalIndex + offset;
    }

    /// <summary>
    /// The line builder is created once, sized from the chain-softness preference at that moment,
    /// and reused. Each comment linked to a node adds its link, then the batch is ended and the
    /// builder reset for the next frame.
    /// </summary>
    private void RenderCommentLinks()
    {
        int chainSoftness = DnDModule.Preferences.ChainSoftness;
        if (m_commentChain == null)
        {
            m_commentChain = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineStrip, chainSoftness * 9 + 3, "Comment Link");
        }
        foreach (DnDComment allComment in AllComments)
        {
            allComment.Node?.RenderCommentLink(m_commentChain);
        }
        m_commentChain.End(false);
        m_commentChain.Reset();
    }

    /// <summary>
    /// The child-space area is refreshed first, so chains and comment links are drawn against the
    /// current pan and zoom.
    /// </summary>
    private void Workspace_OnClientRender(TimeSpan _deltatime, rect _contentarea)
    {
        UpdateChildSpaceArea();
        RootChain.RenderChain(this);
        RenderCommentLinks();
    }

    private void Workspace_OnPostClientRender(TimeSpan _deltatime, rect _contentarea)
    {
        if (m_selectionRectangle != null)
        {
            point start = m_selectionRectangle.Start;
            Graphics.Scene.DrawQuad(start.x, start.y, m_selectionRectangle.Width, m_selectionRectangle.Height, SelectionRectColor);
        }
    }

    private void Workspace_OnPostRender(TimeSpan _deltatime, rect _contentarea)
    {
        TextRenderer.DrawText(Language.GetString("GMLVisualModule_LivePreview_Text"), _contentarea.left + 5f, _contentarea.top + 5f, m_font, eFontAlign.Left, eFontAlign.Left);
    }

    /// <summary>
    /// Only the left button acts. Without the multi-select hotkey a press clears the selection.
    /// With the range hotkey it starts a selection rectangle in child space. That rectangle
    /// deselects from the current selection when the subtract hotkey is also held, and otherwise
    /// adds from the unselected nodes.
    /// </summary>
    private void Workspace_OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
    {
        if (!_buttons.HasFlag(eMouseButtons.Left))
        {
            return;
        }
        if (!KeyboardShortcutManager.IsHotkeyPressed(MultiSelectHotkey) && SelectedNodes.Any())
        {
            RootChain.DeselectAllNodes(null);
            base.RequireRender = true;
        }
        if (KeyboardShortcutManager.IsHotkeyPressed(SelectRangeHotkey))
        {
            base.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out var xout, out var yout);
            if (KeyboardShortcutManager.IsHotkeyPressed(SubtractSelectionHotkey))
            {
                m_selectionRectangle = new SelectionRectangle(new List<DnDNodeWindow>(SelectedNodes), new point(xout, yout), _deselectMode: true);
            }
            else
            {
                m_selectionRectangle = new SelectionRectangle(AllNodes.Except(SelectedNodes).ToList(), new point(xout, yout), _deselectMode: false);
            }
        }
    }

    /// <summary>
    /// Releasing the right button opens a new context menu at the mouse and ends the handler there.
    /// A left release ends every active reorder ghost as a completed drop, and any selection
    /// rectangle is dropped.
    /// </summary>
    private void Workspace_OnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
    {
        if (SysFlags.HasFlag(eSystemFlags.Mouse_Right) && !_buttons.HasFlag(eMouseButtons.Right))
        {
            base.ContextMenu?.Destroy();
            base.ContextMenu = DnDModule.CreateContextMenu(m_module);
            base.ContextMenu.ActivateMenuAtDesktopPos(SolbeTec.IDE.WindowManager.MouseX, SolbeTec.IDE.WindowManager.MouseY, this);
            return;
        }
        if (_buttons.HasFlag(eMouseButtons.Left) && m_reorderGhosts != null && m_reorderGhosts.Any())
        {
            // Iterates over a copy, since ending a ghost's operation can change m_reorderGhosts.
            foreach (DnDNodeReorderGhost item in m_reorderGhosts.ToList())
            {
                item.EndOperation(false);
            }
        }
        if (m_selectionRectangle != null)
        {
            m_selectionRectangle = null;
            base.RequireRender = true;
        }
        if (SysFlags.HasFlag(eSystemFlags.Mouse_Right) && !_buttons.HasFlag(eMouseButtons.Right))
        {
            base.ContextMenu.ActivateMenuAtDesktopPos(SolbeTec.IDE.WindowManager.MouseX, SolbeTec.IDE.WindowManager.MouseY, this);
        }
    }

    /// <summary>
    /// A pending broadcast is applied only while the mouse is over the workspace area and this
    /// window is active. Otherwise the selection rectangle follows the mouse while the range hotkey
    /// stays held, and it is discarded once the hotkey is released.
    /// </summary>
    private void Workspace_OnMouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
    {
        if (HasPendingUpdate && WindowManager.MouseIsOverGadget(m_module.WorkspaceArea, SolbeTec.IDE.WindowManager.MouseX, SolbeTec.IDE.WindowManager.MouseY))
        {
            if (m_module.Package.WindowManager.ActiveWindow == GetParentWindow())
            {
                m_grid.Load(ChainRef.Document);
                HasPendingUpdate = false;
            }
        }
        else
        {
            if (m_selectionRectangle == null)
            {
                return;
            }
            if (!KeyboardShortcutManager.IsHotkeyPressed(SelectRangeHotkey))
            {
                m_selectionRectangle = null;
                return;
            }
            base.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out var xout, out var yout);
            m_selectionRectangle.Update(new point(xout, yout));
            base.RequireRender = true;
        }
    }

    /// <summary>
    /// Zoom and scroll changes are saved as layout only: no undo step and no code output.
    /// </summary>
    private void Workspace_OnZoomFinished(float _zoom)
    {
        SetModified(_makeUndo: false, _outputCode: false);
        UpdateChildSpaceArea();
    }

    private void Workspace_OnScroll(eGUIDirection _scrolldirection, float _scrollvalue)
    {
        SetModified(_makeUndo: false, _outputCode: false);
        UpdateChildSpaceArea();
    }

    /// <summary>
    /// Every call requests a render, even when the early exit skips the rest. A read-only document
    /// still goes on when code output is requested. The first change after an undo point loads the
    /// current layout as the undo start.
    /// </summary>
    public void SetModified(bool _makeUndo, bool _outputCode)
    {
        base.RequireRender = true;
        if (m_module.IsLoading || (ReadOnly && !_outputCode) || m_ignoreModified || m_module.IsLoading || m_module.IsClosing)
        {
            return;
        }
        m_module.SetResourceDirty();
        if (_makeUndo && !ChainRef.UndoStarted)
        {
            DnDManager.LoadDocumentLayout(ChainRef.Document, delegate(XmlDocument _xmldoc)
            {
                ChainRef.StartUndo(_xmldoc);
            });
        }
        // With code output, the layout timer is extended only from ChainRef.Update's callback, and
        // the live preview is refreshed. Layout-only changes extend it directly.
        if (_outputCode)
        {
            ChainRef.Update(this, delegate
            {
                ExtendLayoutTimer(_makeUndo);
            });
            m_module.UpdateLivePreview();
        }
        else
        {
            ExtendLayoutTimer(_makeUndo);
        }
        if (m_saveTimerInputDelay != null)
        {
            m_saveTimerInputDelay.Reset();
        }
    }

    /// <summary>
    /// Restarting on each call delays the save and broadcast until changes pause. The undo request
    /// is OR-ed into Tag. Example: a move (undo) then a scroll (no undo) before the elapse still
    /// broadcasts with undo. After the elapse the layout is saved, the document broadcast, and Tag
    /// reset to false.
    /// </summary>
    private void ExtendLayoutTimer(bool _makeUndo)
    {
        if (m_saveTimerInputDelay == null)
        {
            m_saveTimerInputDelay = new DranoTor(_repeat: false, 300f);
            m_saveTimerInputDelay.Tag = _makeUndo;
            m_saveTimerInputDelay.OnElapse.DoEveryTime(delegate
            {
                DoSaveLayout();
                bool makeUndo = (bool)m_saveTimerInputDelay.Tag;
                BroadcastDocument(makeUndo);
                m_saveTimerInputDelay.Tag = false;
            });
            m_saveTimerInputDelay.Start();
        }
        else
        {
            m_saveTimerInputDelay.Reset();
            if (_makeUndo)
            {
                m_saveTimerInputDelay.Tag = true;
            }
            m_saveTimerInputDelay.Start();
        }
    }

    /// <summary>
    /// Read-only documents never write their layout back.
    /// </summary>
    public void DoSaveLayout()
    {
        if (!ReadOnly)
        {
            XmlDocument xmlDocument = m_grid.SaveLayout();
            DnDManager.UpdateDocumentLayout(ChainRef.Document, xmlDocument);
        }
    }

    /// <summary>
    /// Aborts an in-progress reorder: each ghost is ended as cancelled, its window is unmarked and
    /// deselected, and the ghost is destroyed.
    /// </summary>
    public void CancelNodeReorder()
    {
        if (m_reorderGhosts != null)
        {
            foreach (DnDNodeReorderGhost item in m_reorderGhosts.ToList())
            {
                item.EndOperation(true);
                item.NodeWindow.IsReordering = false;
                item.NodeWindow.IsSelected = false;
                item.Destroy();
            }
            m_reorderGhosts = null;
        }
    }

    /// <summary>
    /// Works on a snapshot, because clearing IsSelected raises Node_SelectedChange, which replaces
    /// SelectedNodes. Calling with no arguments passes an empty array, which excludes nothing.
    /// </summary>
    public void DeselectAllNodes(params DnDNodeWindow[] _except)
    {
        IEnumerable<DnDNodeWindow> enumerable = SelectedNodes;
        if (_except != null)
        {
            enumerable = enumerable.Except(_except);
        }
        foreach (DnDNodeWindow item in enumerable.ToList())
        {
            item.IsSelected = false;
        }
    }

    /// <summary>
    /// Adds every node whose unique hash is listed to the selection. Selection is not cleared
    /// first.
    /// </summary>
    public void SelectNodes(params string[] _hashes)
    {
        foreach (DnDNodeWindow allNode in AllNodes)
        {
            if (_hashes.Contains(allNode.Node.UniqueHash))
            {
                allNode.IsSelected = true;
            }
        }
    }

    public void SelectAllNodes()
    {
        foreach (DnDNodeWindow allNode in AllNodes)
        {
            allNode.IsSelected = true;
        }
    }

    /// <summary>
    /// Handler for every window's selection event. It tracks LastSelected, ignores duplicate adds,
    /// and then replaces the list with a copy sorted by GlobalIndex.
    /// </summary>
    private void Node_SelectedChange(DnDNodeWindow _window, object[] _args)
    {
        if (_window.IsSelected)
        {
            LastSelected = _window;
            if (!SelectedNodes.Contains(_window))
            {
                SelectedNodes.Add(_window);
            }
        }
        else
        {
            if (LastSelected == _window)
            {
                LastSelected = null;
            }
            SelectedNodes.Remove(_window);
        }
        SelectedNodes = SelectedNodes.OrderBy((DnDNodeWindow _n) => _n.GlobalIndex).ToList();
    }

    /// <summary>
    /// With the range hotkey and an anchor, every node between the anchor and the clicked node is
    /// selected. Without an anchor the click does nothing. A right click or a click on an
    /// unselected node selects at once; a left click on a selected node waits for mouse up.
    /// </summary>
    internal void NodeMouseDown(DnDNodeWindow _window, eMouseButtons _buttons)
    {
        bool rangeSelect = KeyboardShortcutManager.IsHotkeyPressed(SelectRangeHotkey);
        _ = KeyboardShortcutManager.IsHotkeyPressed(MultiSelectHotkey);
        bool rightClick = _buttons.HasFlag(eMouseButtons.Right);
        if (rangeSelect)
        {
            if (KeyboardShortcutManager.IsHotkeyPressed(SelectRangeHotkey) && LastSelected != null)
            {
                // Example: anchor at 2 and a click at 5 give Skip(2).Take(4), which selects
                // indices 2 to 5. The order of the clicks does not matter.
                int first = Math.Min(LastSelected.GlobalIndex, _window.GlobalIndex);
                int last = Math.Max(LastSelected.GlobalIndex, _window.GlobalIndex);
                {
                    foreach (DnDNodeWindow item in AllNodes.Skip(first).Take(last - first + 1))
                    {
                        item.IsSelected = true;
                    }
                    return;
                }
            }
        }
        else if (rightClick || !_window.IsSelected)
        {
            SelectNode(_window, _buttons);
        }
        else
        {
            m_selectOnMouseUp = true;
        }
    }

    /// <summary>
    /// The multi-select hotkey toggles the clicked node. A right click on an already selected node
    /// keeps the whole selection. Any other click selects only this node and makes it the range
    /// anchor.
    /// </summary>
    private void SelectNode(DnDNodeWindow _window, eMouseButtons _buttons)
    {
        bool multiSelect = KeyboardShortcutManager.IsHotkeyPressed(MultiSelectHotkey);
        bool rightClick = _buttons.HasFlag(eMouseButtons.Right);
        m_selectOnMouseUp = false;
        if (multiSelect)
        {
            _window.IsSelected = !_window.IsSelected;
        }
        else if (!rightClick || !_window.IsSelected)
        {
            DeselectAllNodes(_window);
            _window.IsSelected = true;
            LastSelected = _window;
        }
    }

    /// <summary>
    /// A deferred selection is applied only when the press did not turn into a drag, and the flag
    /// is always cleared.
    /// </summary>
    internal void NodeMouseUp(DnDNodeWindow _window, eMouseButtons _buttons, bool _dragged = false)
    {
        if (m_selectOnMouseUp && !_dragged)
        {
            SelectNode(_window, _buttons);
        }
        m_selectOnMouseUp = false;
    }

    /// <summary>
    /// The list must exist before the first ghost is added, because AddChildGadget only collects
    /// ghosts into a non-null m_reorderGhosts. The primary ghost raises the completion event and
    /// takes the title bar's mouse up. The other selected nodes and the dragged node's chain
    /// children get passive ghosts.
    /// </summary>
    private void Node_BeginReorder(DnDNodeWindow _window, object[] _args)
    {
        m_reorderGhosts = new List<DnDNodeReorderGhost>();
        DnDNodeReorderGhost dnDNodeReorderGhost = new DnDNodeReorderGhost(m_module, _window, _throwCompleteReorder: true);
        AddChildGadget(dnDNodeReorderGhost);
        _window.TitleBar.OnMouseUp.DoEveryTime(dnDNodeReorderGhost.MouseUp);
        if (SelectedNodes != null && SelectedNodes.Any())
        {
            if (_window.HasChain)
            {
                CreateReorderGhosts(_window.NodeChain.Nodes);
            }
            CreateReorderGhosts(SelectedNodes.Except(new List<DnDNodeWindow> { _window }));
        }
    }

    /// <summary>
    /// Marks each window as reordering and gives it a ghost, recursing through its chain so whole
    /// subtrees move with it.
    /// </summary>
    private void CreateReorderGhosts(IEnumerable<DnDNodeWindow> _windows)
    {
        foreach (DnDNodeWindow _window in _windows)
        {
            _window.IsReordering = true;
            AddChildGadget(new DnDNodeReorderGhost(m_module, _window));
            if (_window.HasChain)
            {
                CreateReorderGhosts(_window.NodeChain.Nodes);
            }
        }
    }

    /// <summary>
    /// args[0] carries the height change as an invariant-culture float. Every node after the
    /// collapsed one in depth-first order shifts by it, and then the node's children are hidden or
    /// shown to match IsCollapsed.
    /// </summary>
    private void Node_CollapseChange(DnDNodeWindow _window, object[] _args)
    {
        if (_args == null || !_args.Any() || !float.TryParse(_args[0].ToString(), NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingWhite, CultureInfo.InvariantCulture, out var result))
        {
            return;
        }
        foreach (DnDNodeWindow allNode in AllNodes.Skip(_window.GlobalIndex + 1))
        {
            allNode.Top = new GUIAlignmentInput(allNode.Top.value + result, eGUIAlignmentMode.Pixel);
            allNode.NodePositionChanged();
        }
        if (_window.HasChain)
        {
            if (_window.IsCollapsed)
            {
                _window.HideChildren();
            }
            else
            {
                _window.ShowChildren();
            }
        }
        SetModified(_makeUndo: true, _outputCode: false);
    }

    /// <summary>
    /// Growing upward shifts every earlier node. Growing downward shifts every later node. A zero
    /// delta changes nothing.
    /// </summary>
    private void Node_Resized(DnDNodeWindow _window, bool _resizedUp, float _heightDelta)
    {
        if (_heightDelta != 0f)
        {
            if (_resizedUp)
            {
                PushAboveNodes(_window, _heightDelta);
            }
            else
            {
                PushBelowNodes(_window, _heightDelta);
            }
            SetModified(_makeUndo: true, _outputCode: false);
            _window.NodePositionChanged();
        }
    }

    /// <summary>
    /// All ghosts are destroyed before the arguments are checked, so an invalid drop still ends the
    /// drag. A Below zone targets the next slot, clamped to the chain's length.
    /// </summary>
    private void Node_CompleteReorder(DnDNodeWindow _window, object[] _args)
    {
        if (m_reorderGhosts != null)
        {
            foreach (DnDNodeReorderGhost item in m_reorderGhosts.ToList())
            {
                item.NodeWindow.IsReordering = false;
                item.Destroy();
            }
        }
        if (_args == null || _args.Length < 3 || !(_args[0] is DnDNodeChain dnDNodeChain) || !int.TryParse(_args[1].ToString(), out var result) || result < 0 || !Enum.TryParse<eDropZone>(_args[2].ToString(), out var dropZone))
        {
            return;
        }
        if (dropZone == eDropZone.Below)
        {
            result++;
        }
        if (result >= dnDNodeChain.Nodes.Count)
        {
            result = dnDNodeChain.Nodes.Count;
        }
        // Moved nodes that sit before the target in the same chain pull the target index back once
        // they are removed. Example: chain [a,b,c,d,e] with b and c dropped below d gives a target
        // of 4, less 2, so 2. Removal leaves [a,d,e]. Inserting c then b at 2 in descending order
        // gives [a,d,b,c,e].
        List<DnDNodeWindow> list = GetTopLevelNodeWindows(SelectedNodes).OrderByDescending((DnDNodeWindow _n) => _n.ChainIndex).ToList();
        result -= list.Count((DnDNodeWindow _node) => _node.ParentChain == dnDNodeChain && _node.ChainIndex < result);
        if (result < 0)
        {
            result = 0;
        }
        // Notices are suppressed while nodes are detached and reinserted. The renumbering and one
        // undoable SetModified then record the move as a single step.
        m_ignoreModified = true;
        foreach (DnDNodeWindow moved in list)
        {
            moved.ParentChain.RemoveNode(moved);
        }
        foreach (DnDNodeWindow moved in list)
        {
            dnDNodeChain.AddNode(moved, result, dropZone == eDropZone.Above);
            SelectedNodes.Add(moved);
        }
        OrderAllNodesCorrectly();
        m_ignoreModified = false;
        SetModified(_makeUndo: true, _outputCode: true);
    }

    /// <summary>
    /// Called while a node is dragged by a delta. Selected nodes in another chain than the dragged
    /// one are deselected. Followers are then chosen: Drag All takes every unselected node; a plain
    /// drag takes the rest of the dragged node's chain; a multi-select drag takes the subtrees of
    /// selected nodes.
    /// </summary>
    private void Node_Moved(DnDNodeWindow _window, float _deltaX, float _deltaY)
    {
        if (SelectedNodes == null || SelectedNodes.Count == 0)
        {
            return;
        }
        bool tailFollows = false;
        bool dragAll = KeyboardShortcutManager.IsHotkeyPressed(DragAllHotkey);
        bool dragChain = dragAll || !KeyboardShortcutManager.IsHotkeyPressed(MultiSelectHotkey);
        // The selection is copied before the first deselect, because each deselect replaces
        // SelectedNodes.
        if (SelectedNodes.Count > 1)
        {
            bool selectionCopied = false;
            IList<DnDNodeWindow> selection = SelectedNodes;
            for (int i = 0; i < selection.Count; i++)
            {
                DnDNodeWindow dnDNodeWindow = selection[i];
                if (!(dnDNodeWindow == _window) && _window.ParentChain != dnDNodeWindow.ParentChain)
                {
                    if (!selectionCopied)
                    {
                        selection = SelectedNodes.ToList();
                        selectionCopied = true;
                    }
                    dnDNodeWindow.IsSelected = false;
                }
            }
        }
        List<DnDNodeWindow> followers = null;
        if (dragChain)
        {
            if (dragAll)
            {
                followers = AllNodes.Except(SelectedNodes).ToList();
            }
            else if (_window.ParentChain == RootChain)
            {
                // In the root chain, every node after the dragged one follows the drag. tailFollows then
                // skips the overlap push, because the whole tail already moves together.
                followers = AllNodes.Skip(_window.GlobalIndex + 1).Except(SelectedNodes).ToList();
                tailFollows = true;
            }
            else
            {
                // In a child chain, the followers run from the next node to the node that
                // ParentChain.GetLastNode returns for the chain's last node. The span is counted
                // in global indices, so nested subtrees are included.
                int chainCount = _window.ParentChain.GetLastNode(_window.ParentChain.Nodes.Last()).GlobalIndex - _window.GlobalIndex;
                followers = AllNodes.Skip(_window.GlobalIndex + 1).Take(chainCount).Except(SelectedNodes).ToList();
            }
        }
        else
        {
            foreach (DnDNodeWindow selectedNode in SelectedNodes)
            {
                if (selectedNode.HasChain)
                {
                    // This span is measured from selectedNode, so it covers that node's subtree.
                    int subtreeCount = selectedNode.NodeChain.GetLastNode(selectedNode).GlobalIndex - selectedNode.GlobalIndex;
                    if (followers == null)
                    {
                        followers = new List<DnDNodeWindow>();
                    }
                    followers.AddRange(AllNodes.Skip(selectedNode.GlobalIndex + 1).Take(subtreeCount).Except(SelectedNodes));
                }
            }
        }
        // Upward moves are shortened where they would cross the previous node's limit, and
        // selected nodes are clamped under their predecessors. Drag All skips both checks.
        if (_deltaY < 0f)
        {
            if (!dragAll)
            {
                _deltaY = AdjustMoveDistance(_window, _deltaY, dragChain);
                ClampNodesToAbove(SelectedNodes);
            }
            if (followers != null)
            {
                foreach (DnDNodeWindow item in followers)
                {
                    item.Top = new GUIAlignmentInput(item.Top.value + _deltaY, eGUIAlignmentMode.Pixel);
                    item.NodePositionChanged();
                }
            }
        }
        // Downward moves may push the nodes below out of the way. That push is skipped for Drag
        // All and for root tails that already move as a whole. The nodes passed to it are sorted
        // by GlobalIndex, as PushBelowNodesIfOverlapping requires.
        if (_deltaY > 0f)
        {
            _deltaY = AdjustMoveDistance(_window, _deltaY, dragChain);
            if (!dragAll && !tailFollows)
            {
                if (followers == null || followers.Count == 0)
                {
                    PushBelowNodesIfOverlapping(SelectedNodes);
                }
                else
                {
                    List<DnDNodeWindow> movedNodes = new List<DnDNodeWindow>(SelectedNodes);
                    movedNodes.AddRange(followers);
                    PushBelowNodesIfOverlapping(movedNodes.OrderBy((DnDNodeWindow _n) => _n.GlobalIndex).ToList());
                }
            }
            if (followers != null)
            {
                foreach (DnDNodeWindow follower in followers)
                {
                    follower.Top = new GUIAlignmentInput(follower.Top.value + _deltaY, eGUIAlignmentMode.Pixel);
                    follower.NodePositionChanged();
                }
            }
        }
        if (_deltaX != 0f && followers != null)
        {
            foreach (DnDNodeWindow follower in followers)
            {
                follower.Left = new GUIAlignmentInput(follower.Left.value + _deltaX, eGUIAlignmentMode.Pixel);
                follower.NodePositionChanged();
            }
        }
        // The dragged window's position is not offset here; only NodePositionChanged is raised for
        // it. Every other selected node is shifted by the adjusted deltas.
        foreach (DnDNodeWindow selectedNode in SelectedNodes)
        {
            if (selectedNode == _window)
            {
                selectedNode.NodePositionChanged();
                continue;
            }
            if (_deltaY != 0f)
            {
                selectedNode.Top = new GUIAlignmentInput(selectedNode.Top.value + _deltaY, eGUIAlignmentMode.Pixel);
            }
            if (_deltaX != 0f)
            {
                selectedNode.Left = new GUIAlignmentInput(selectedNode.Left.value + _deltaX, eGUIAlignmentMode.Pixel);
            }
            selectedNode.NodePositionChanged();
        }
        SetModified(_makeUndo: true, _outputCode: false);
    }

    /// <summary>
    /// Upward: when the node is already above the previous node's limit, the returned distance is
    /// shortened by the overlap. Downward, and only when the chain is not dragged: the overlap with
    /// the next node is returned as the push amount, or the distance unchanged when there is none.
    /// </summary>
    private float AdjustMoveDistance(DnDNodeWindow _window, float _distance, bool _dragChain)
    {
        if (_distance < 0f)
        {
            if (_window.GlobalIndex <= 0)
            {
                return _distance;
            }
            // Example: distance -30, limit 200, node top 190. The overlap is 10, so -(30 - 10) =
            // -20 is returned.
            float heightAt = GetHeightAt(_window.GlobalIndex - 1);
            if (_window.Top.value < heightAt)
            {
                return 0f - (Math.Abs(_distance) - (heightAt - _window.Top.value));
            }
        }
        else if (!_dragChain)
        {
            if (_window.GlobalIndex >= AllNodes.Count - 1)
            {
                return _distance;
            }
            // Example: this node's bottom plus gap is 260 and the next top is 250, so 10 is
            // returned.
            float heightOf = GetHeightOf(_window);
            float yAt = GetYAt(_window.GlobalIndex + 1);
            if (heightOf > yAt)
            {
                return heightOf - yAt;
            }
            return _distance;
        }
        return _distance;
    }

    /// <summary>
    /// Any listed node whose top lies above its predecessor's bottom plus gap is snapped down onto
    /// that limit. The first node has no predecessor and is skipped.
    /// </summary>
    private void ClampNodesToAbove(IList<DnDNodeWindow> _include)
    {
        for (int i = 0; i < _include.Count; i++)
        {
            DnDNodeWindow dnDNodeWindow = _include[i];
            int globalIndex = dnDNodeWindow.GlobalIndex;
            if (globalIndex == 0)
            {
                continue;
            }
            float heightAt = GetHeightAt(globalIndex - 1);
            if (!(dnDNodeWindow.Top.value >= heightAt))
            {
                dnDNodeWindow.Top = new GUIAlignmentInput(heightAt, eGUIAlignmentMode.Pixel);
                dnDNodeWindow.NodePositionChanged();
            }
        }
    }

    /// <summary>
    /// The list must be ordered by GlobalIndex. A node directly followed by another listed node is
    /// skipped, because the two move together. Otherwise an overlap with the next node pushes the
    /// following nodes down. The loop stops at the last node of AllNodes.
    /// </summary>
    private void PushBelowNodesIfOverlapping(IList<DnDNodeWindow> _include)
    {
        for (int i = 0; i < _include.Count; i++)
        {
            DnDNodeWindow dnDNodeWindow = _include[i];
            int nextIndex = dnDNodeWindow.GlobalIndex + 1;
            if (nextIndex == AllNodes.Count)
            {
                break;
            }
            int nextIncludedIndex = -1;
            if (i < _include.Count - 1)
            {
                nextIncludedIndex = _include[i + 1].GlobalIndex;
                if (nextIncludedIndex == nextIndex)
                {
                    continue;
                }
            }
            float heightOf = GetHeightOf(dnDNodeWindow);
            float yAt = GetYAt(nextIndex);
            if (!(heightOf <= yAt))
            {
                // Example: bottom plus gap is 310 and the next top is 300, so every affected node
                // moves down by 10.
                float overlap = heightOf - yAt;
                foreach (DnDNodeWindow allNode in AllNodes)
                {
                    int globalIndex = allNode.GlobalIndex;
                    if (globalIndex >= nextIndex)
                    {
                        // Stopping at the next included node leaves that stretch for the following
                        // iteration. When nextIncludedIndex is -1, the push runs to the end of AllNodes.
                        if (globalIndex == nextIncludedIndex)
                        {
                            break;
                        }
                        allNode.Top = new GUIAlignmentInput(allNode.Top.value + overlap, eGUIAlignmentMode.Pixel);
                        allNode.NodePositionChanged();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Shifts every node before the window in global order by the distance. Nothing happens for the
    /// first node.
    /// </summary>
    private void PushAboveNodes(DnDNodeWindow _window, float _distance)
    {
        if (_window.GlobalIndex <= 0)
        {
            return;
        }
        foreach (DnDNodeWindow item in AllNodes.Take(_window.GlobalIndex))
        {
            item.Top = new GUIAlignmentInput(item.Top.value + _distance, eGUIAlignmentMode.Pixel);
            item.NodePositionChanged();
        }
    }

    /// <summary>
    /// Shifts every node after the window in global order. A window that is the last node or has no
    /// index changes nothing.
    /// </summary>
    public void PushBelowNodes(DnDNodeWindow _window, float _distance)
    {
        if (_window.GlobalIndex <= -1 || _window.GlobalIndex >= AllNodes.Count - 1)
        {
            return;
        }
        foreach (DnDNodeWindow item in AllNodes.Skip(_window.GlobalIndex + 1))
        {
            item.Top = new GUIAlignmentInput(item.Top.value + _distance, eGUIAlignmentMode.Pixel);
            item.NodePositionChanged();
        }
    }

    /// <summary>
    /// Keeps the windows that no other window in the list reports containing, through ContainsNode.
    /// Input order is preserved, and the check compares every pair.
    /// </summary>
    private static IList<DnDNodeWindow> GetTopLevelNodeWindows(IList<DnDNodeWindow> _windows)
    {
        IList<DnDNodeWindow> topLevel = new List<DnDNodeWindow>();
        foreach (DnDNodeWindow window in _windows)
        {
            bool isTopLevel = true;
            foreach (DnDNodeWindow item in _windows)
            {
                if (item != window && item.ContainsNode(window))
                {
                    isTopLevel = false;
                    break;
                }
            }
            if (isTopLevel)
            {
                topLevel.Add(window);
            }
        }
        return topLevel;
    }

    /// <summary>
    /// Base registration comes first. Node windows are then wired to the workspace handlers,
    /// indexed, given a story entry, and their chain children are added recursively at their global
    /// index. Comments are registered and re-sorted. Ghosts are only collected during a reorder.
    /// </summary>
    public override void AddChildGadget(GUIBase _gadget, int _index = -1)
    {
        base.AddChildGadget(_gadget, _index);
        switch (_gadget)
        {
            case DnDNodeWindow dnDNodeWindow:
                dnDNodeWindow.OnNodeCompleteReorder.DoEveryTime(Node_CompleteReorder);
                dnDNodeWindow.OnNodeCollapseChanged.DoEveryTime(Node_CollapseChange);
                dnDNodeWindow.OnNodeSelectedChange.DoEveryTime(Node_SelectedChange);
                dnDNodeWindow.OnNodeBeginReorder.DoEveryTime(Node_BeginReorder);
                dnDNodeWindow.OnNodeResized.DoEveryTime(Node_Resized);
                dnDNodeWindow.OnNodeMoved.DoEveryTime(Node_Moved);
                AllNodes.Add(dnDNodeWindow);
                // AllNodes is rebuilt from RootChain straight after the Add, so a window ends up
                // in AllNodes only when it is reachable from RootChain.
                OrderAllNodesCorrectly();
                dnDNodeWindow.AddedToWorkspace();
                AddNodeStory(dnDNodeWindow);
                if (dnDNodeWindow.HasChain)
                {
                    AddChildChain(dnDNodeWindow.NodeChain);
                }
                SetModified(_makeUndo: true, _outputCode: true);
                break;
            case DnDComment dnDComment:
                AllComments.Add(dnDComment);
                SortCommentsByNodeIndex();
                break;
            case DnDNodeReorderGhost dnDNodeReorderGhost:
                m_reorderGhosts?.Add(dnDNodeReorderGhost);
                break;
        }
    }

    /// <summary>
    /// Comments without a node are moved to the front of ChildGadgets. Node comments are reinserted
    /// at their node's GlobalIndex, or appended when it is -1. Destroyed comments and ones not
    /// present in ChildGadgets stay as they are.
    /// </summary>
    private void SortCommentsByNodeIndex()
    {
        foreach (DnDComment allComment in AllComments)
        {
            if (allComment.Destroyed)
            {
                continue;
            }
            if (allComment.Node == null)
            {
                ChildGadgets.Remove(allComment);
                ChildGadgets.Insert(0, allComment);
                continue;
            }
            int globalIndex = allComment.Node.GlobalIndex;
            if (ChildGadgets.Remove(allComment))
            {
                if (globalIndex != -1)
                {
                    ChildGadgets.Insert(globalIndex, allComment);
                }
                else
                {
                    ChildGadgets.Add(allComment);
                }
            }
        }
    }

    /// <summary>
    /// The story entry is inserted at the node's global index, or appended when the story is
    /// shorter. Nodes without an index get no entry.
    /// </summary>
    private void AddNodeStory(DnDNodeWindow _nodeWindow)
    {
        if (_nodeWindow.GlobalIndex <= -1)
        {
            return;
        }
        DnDStoryEntry dnDStoryEntry = new DnDStoryEntry(m_grid.Story, this, _nodeWindow);
        if (m_grid.Story.Entries.Count > _nodeWindow.GlobalIndex)
        {
            m_grid.Story.Entries.Insert(_nodeWindow.GlobalIndex, dnDStoryEntry);
        }
        else
        {
            m_grid.Story.Entries.Add(dnDStoryEntry);
        }
        // Starts at -1 and adds one per step up through ParentChain.OwnerWindow. A node whose
        // parent chain has no owner window gets 0, and that node's child gets 1. The self-owner
        // check stops the walk from looping.
        int indentLevel = -1;
        for (DnDNodeWindow dnDNodeWindow = _nodeWindow; dnDNodeWindow != null && dnDNodeWindow.ParentChain != null; dnDNodeWindow = dnDNodeWindow.ParentChain.OwnerWindow)
        {
            indentLevel++;
            if (dnDNodeWindow == dnDNodeWindow.ParentChain.OwnerWindow)
            {
                break;
            }
        }
        dnDStoryEntry.IndentLevel = indentLevel;
        dnDStoryEntry.Refresh();
    }

    /// <summary>
    /// Mirrors AddChildGadget. For a node window it drops the story entry and selection,
    /// unsubscribes every handler, renumbers, removes its chain children recursively and records an
    /// undoable change. Comments also record a change. The base removal always runs last.
    /// </summary>
    public override bool RemoveGadget(GUIBase _gadget)
    {
        if (_gadget is DnDNodeWindow dnDNodeWindow)
        {
            m_grid.Story.Entries.Remove(m_grid.Story.Entries.FirstOrDefault((DnDStoryEntry _se) => _se.NodeWindow == dnDNodeWindow));
            if (SelectedNodes.Contains(dnDNodeWindow))
            {
                SelectedNodes.Remove(dnDNodeWindow);
            }
            dnDNodeWindow.OnNodeSelectedChange.Remove(Node_SelectedChange);
            dnDNodeWindow.OnNodeBeginReorder.Remove(Node_BeginReorder);
            dnDNodeWindow.OnNodeCompleteReorder.Remove(Node_CompleteReorder);
            dnDNodeWindow.OnNodeMoved.Remove(Node_Moved);
            dnDNodeWindow.OnNodeCollapseChanged.Remove(Node_CollapseChange);
            dnDNodeWindow.OnNodeResized.Remove(Node_Resized);
            AllNodes.Remove(dnDNodeWindow);
            OrderAllNodesCorrectly();
            dnDNodeWindow.RemovedFromWorkspace();
            if (dnDNodeWindow.HasChain)
            {
                RemoveChildChain(dnDNodeWindow.NodeChain);
            }
            SetModified(_makeUndo: true, _outputCode: true);
        }
        else if (_gadget is DnDComment comment)
        {
            AllComments.Remove(comment);
            SetModified(_makeUndo: true, _outputCode: true);
        }
        else if (m_reorderGhosts != null && _gadget is DnDNodeReorderGhost ghost)
        {
            m_reorderGhosts.Remove(ghost);
        }
        return base.RemoveGadget(_gadget);
    }

    /// <summary>
    /// The static WindowManager and DnDModule events are unsubscribed here, which stops them
    /// calling into this workspace after it is destroyed. The module is unregistered, the shared
    /// chain ref is disposed and unhooked, and the pending timer and any open delete dialog are
    /// stopped.
    /// </summary>
    public override void Destroy()
    {
        base.Destroy();
        WindowManager.OnProcess.Remove(OnProcess_ArrowKeyNavigation);
        DnDModule.OnPreferencesChanged.Remove(Workspace_OnPreferencesChanged);
        DnDModule.Modules.Remove(m_module);
        DnDManager.UnRegisterModule(m_module);
        m_commentChain?.Free();
        m_commentChain = null;
        if (ChainRef != null)
        {
            ChainRef.Dispose();
            ChainRef.OnDocumentBroadcast.Remove(ReceiveDocumentBroadcast);
        }
        RootChain?.Dispose();
        if (m_saveTimerInputDelay != null)
        {
            m_saveTimerInputDelay.Stop();
        }
        if (m_deleteDialog != null)
        {
            m_deleteDialog.Close();
        }
    }

    /// <summary>
    /// Both chain helpers iterate a snapshot, because adding or removing a gadget renumbers
    /// AllNodes and can recurse into nested chains.
    /// </summary>
    private void RemoveChildChain(DnDNodeChain _chain)
    {
        foreach (GUIBase gadget in _chain.Nodes.ToArray())
        {
            RemoveGadget(gadget);
        }
    }

    private void AddChildChain(DnDNodeChain _chain)
    {
        foreach (DnDNodeWindow dnDNodeWindow in _chain.Nodes.ToArray())
        {
            AddChildGadget(dnDNodeWindow, dnDNodeWindow.GlobalIndex);
        }
    }

    /// <summary>
    /// Converts the corners of the visible content rect into child-space coordinates, so
    /// ChildSpaceArea tracks the current pan and zoom.
    /// </summary>
    private void UpdateChildSpaceArea()
    {
        base.Layout.ConvertRelativePositionToChildSpace(base.RelativeContentRect.left, base.RelativeContentRect.top, out var xout, out var yout);
        base.Layout.ConvertRelativePositionToChildSpace(base.RelativeContentRect.right, base.RelativeContentRect.bottom, out var xout2, out var yout2);
        ChildSpaceArea = new rect(xout, yout, xout2, yout2, false);
    }

    /// <summary>
    /// True while either the multi-select hotkey or the range hotkey is held.
    /// </summary>
    private static bool CanMultiSelect
    {
        get
        {
            if (!KeyboardShortcutManager.IsHotkeyPressed(MultiSelectHotkey))
            {
                return KeyboardShortcutManager.IsHotkeyPressed(SelectRangeHotkey);
            }
            return true;
        }
    }

    /// <summary>
    /// Adds the gadgets of the "DnDLoading" layout and keeps them so RemoveLoadingUI can destroy
    /// them. A missing layout is reported and nothing is added.
    /// </summary>
    public void AddLoadingUI()
    {
        IList<IGadget> layout = m_module.Package.WindowManager.CreateLayout("DnDLoading");
        if (layout == null)
        {
            YYDebug.MissingLayout("DnDLoading", "AddLoadingUI", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\MiscPlugins\\DnD\\Gadgets\\DnDWorkspace.cs", 2428);
            return;
        }
        m_loadingUI = new List<GUIBase>();
        {
            foreach (GUIBase item in layout)
            {
                m_loadingUI.Add(item);
                AddGadget(item);
            }
            return;
        }
    }

    public void RemoveLoadingUI()
    {
        if (m_loadingUI == null)
        {
            return;
        }
        foreach (GUIBase item in m_loadingUI)
        {
            item.Destroy();
        }
        m_loadingUI = null;
    }

    /// <summary>
    /// Any earlier delete dialog is closed first, so at most one is open. The action runs only when
    /// the user confirms.
    /// </summary>
    public void ShowDeleteDialog(Action _confirmAction)
    {
        if (m_deleteDialog != null)
        {
            m_deleteDialog.Close();
        }
        m_deleteDialog = ConfirmDialog.ShowDialog("OKCancelDialog", delegate(ConfirmDialog.eResult _result)
        {
            if (_result == ConfirmDialog.eResult.Confirm)
            {
                _confirmAction();
            }
        }, "GMLVisualModule_DeleteNodeMsg", "Dialog_Confirm", "cloud.Languages.GMLVisual.Delete DnD Node", _withinWindow: false);
        if (m_deleteDialog != null)
        {
            // The field is cleared only when the destroyed dialog is still the current one. A
            // dialog closed because a newer one replaced it leaves the new reference intact.
            m_deleteDialog.OnDestroyed.DoEveryTime(delegate(GUIBase _g)
            {
                if (_g == m_deleteDialog)
                {
                    m_deleteDialog = null;
                }
            });
            m_module.Package.WindowManager.AddWindow(m_deleteDialog);
            m_module.Package.WindowManager.SetFocus(m_deleteDialog);
            m_module.Package.WindowManager.SetOwner(m_deleteDialog);
        }
    }
}
