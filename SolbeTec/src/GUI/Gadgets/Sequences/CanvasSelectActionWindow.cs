/*
 * Runs a reusable popup where the user picks a drag-and-drop action from a searchable list and
 * sees a live node instance of it, sized into a properties cell. The constructor builds the
 * layout, fills the list from every library section, and wires up the list, the search box and the
 * apply button. Picking a list entry goes through ActionChanged, which reuses the caller's node or
 * creates a new one and passes it to SetSelectedNode for display and resizing. SetSelectedNode
 * also drives the list selection back, and m_ignoreActionChanged keeps that sync from re-entering
 * node creation. Searches run on a background task and swap the list contents after layout, with a
 * cancellation token retiring stale searches. The last chosen action and the grid split are kept
 * in static fields, so they carry over to later windows.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.DnD;
using SolbeTec.GUI.Layout;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    public class CanvasSelectActionWindow : PopupWindow
    {
        /// <summary>
        /// Maps an action's QualifiedName to its list entry, so the entry matching a node can be
        /// selected and scrolled to. m_allActions holds all entries in library order, and the
        /// search restores that order when the query is cleared.
        /// </summary>
        readonly IDictionary<string, GUIBase> m_actionHashToItem = new Dictionary<string, GUIBase>();
        readonly IList<GUIBase> m_allActions = new List<GUIBase>(256);
        
        /// <summary>
        /// Static, so the last chosen action outlives this window and FillActionsList reselects it
        /// in the next instance.
        /// </summary>
        private static DnDAction m_staticAction;
        private CancellationTokenSource m_cancellationToken;
        /// <summary>
        /// Pixel width of the grid's first column, saved on deactivation and restored on
        /// activation. -1 means nothing has been saved yet. Static, so every instance shares it.
        /// </summary>
        private static float m_persistentSplit = -1f;
        private static readonly FuzzySearch.SearchSettings SearchSettings = new FuzzySearch.SearchSettings(false, false, 0, true);

        /// <summary>
        /// Size of the area available to the node. It is measured once, on the first shown node (a
        /// height of 0 means not yet measured), and grows along with the window when a node forces
        /// the window wider or taller.
        /// </summary>
        private float m_contentareaw;
        private float m_contentareah;

        private CanvasItemActionWindow m_owner;
        private Label m_labelNoProperties;
        private DnDAction m_currentAction;
        private GUIBase m_cellProperties;
        private TextBox m_searchTextBox;
        private string m_searchQuery;
        private ListBox m_actions;
        private DnDNode m_node;
        /// <summary>
        /// Node supplied by the caller through SelectedAction or taken over by ApplyAction. This
        /// node is only detached on switching or destroy, while any other shown node belongs to
        /// this window and is destroyed.
        /// </summary>
        private DnDNode m_userNode;
        private Label m_title;
        private Grid m_grid;
        private bool m_ignoreActionChanged;

        public DnDNode SelectedAction
        {
            get { return m_node; }
            set
            {
                // The caller's node is recorded before it is shown, so that SetSelectedNode later
                // detaches it rather than destroying it. The search is cleared so the full list
                // can come back.
                m_userNode = value;
                ClearSearchQuery();
                SetSelectedNode(value);
            }
        }

        public WeakEventStruct<EmptyCallback> OnApply = new WeakEventStruct<EmptyCallback>();

        public CanvasSelectActionWindow(CanvasItemActionWindow _owner)
        {
            m_owner = _owner;

            // Without the layout the constructor returns early, leaving every gadget field null
            // and the window empty.
            IList<IGadget> root = LayoutManager.CreateLayout("CanvasWindow_SelectActionWindow");

            if (root == null || root.Count == 0)
            {
                YYDebug.MissingLayout("CanvasWindow_SelectActionWindow", ".ctor");
                return;
            }

            GUIBase layoutRoot = (GUIBase) root[0];
            AddChildGadget(layoutRoot);

            m_labelNoProperties = layoutRoot.FindGadget<Label>("label_no_properties");
            if (m_labelNoProperties != null)
            {
                m_labelNoProperties.RequestDisabled = true;
            }

            m_cellProperties = layoutRoot.FindGadget("cell_properties");
            m_title = layoutRoot.FindGadget<Label>("label_title");
            if (m_title != null)
            {
                m_title.RequestDisabled = true;
            }

            m_grid = this.FindGadget<Grid>("grid_main");
            if (m_grid != null)
            {
                OnActiveStateChange.DoEveryTime(WindowStateChanged);
            }

            // The layout is updated early so its measured content rect can size the window in
            // pixels, with one extra pixel of height. After that the root is switched to fill 100%
            // of the window, so later window resizes stretch it.
            EarlyUpdateChildGadget(layoutRoot, false, true);
            Height = new GUIAlignmentInput(layoutRoot.RelativeContentRect.h + 1f,
                                           eGUIAlignmentMode.Pixel, false);
            Width = new GUIAlignmentInput(layoutRoot.RelativeContentRect.w, eGUIAlignmentMode.Pixel, false);
            UpdateLayout(false, false);
            layoutRoot.Width = new GUIAlignmentInput(100f, eGUIAlignmentMode.Percentage, false);
            layoutRoot.Height = new GUIAlignmentInput(100f, eGUIAlignmentMode.Percentage, false);

            // Closing hides the window rather than destroying it, so one instance and its filled
            // list are reused across openings. Whether it may close is decided by
            // TestIfWindowCanClose.
            DestroyOnClose = false;
            AddOnTop = false;
            DisableCloseAnimation = true;
            CloseOnFocusLost = false;
            TestCanClose = TestIfWindowCanClose;

            m_actions = layoutRoot.FindGadget<ListBox>("listbox_actions");
            m_actions.OnGadgetSelected.DoEveryTime(ActionChanged);
            // Filling selects the remembered action, or the first one, after the selection handler
            // has been attached.
            FillActionsList();

            m_searchTextBox = layoutRoot.FindGadget<TextBox>("search_box");
            if (m_searchTextBox != null)
            {
                m_searchTextBox.OnDelayedTextChanged.DoEveryTime(SearchQueryChanged);
            }

            Button btnApply = layoutRoot.FindGadget<Button>("btn_apply");
            if (btnApply != null)
            {
                btnApply.OnButtonClick.DoEveryTime(ApplyAction);
            }

            WindowFlags |= eWindowFlags.CloseButton | eWindowFlags.DockingDisabled | eWindowFlags.DesktopTransferDisabled;

            LayoutCreated();
        }

        
        /// <summary>
        /// Allows closing when no window is active, or when the active window's focus-parent chain,
        /// starting from its parent, never reaches this popup. While focus sits in a window whose
        /// focus ancestry includes this popup, closing is refused.
        /// </summary>
        private bool TestIfWindowCanClose()
        {
            GUIBase aw = IDE.WindowManager.ActiveWindow;

            if (aw == null)
            {
                return true;
            }

            GUIBase p = aw.FocusParent;

            while (p != null)
            {
                if (p == this)
                {
                    break;
                }

                p = p.FocusParent;
            }

            return p == null;
        }

        /// <summary>
        /// The node now shown becomes the user node, since the apply listeners take it over, so a
        /// later switch or Destroy only detaches it instead of destroying it.
        /// </summary>
        private void ApplyAction()
        {
            m_userNode = m_node;
            OnApply.Throw();
            DeactivatePopup();
        }

        /// <summary>
        /// Handles a list selection. It records the action and then, unless the change came from
        /// SetSelectedNode's own sync, replaces the shown node. The replacement is the caller's
        /// node when the qualified names match, or a freshly created node otherwise.
        /// </summary>
        private void ActionChanged(GUIBase _selection, int _listIndex)
        {
            DnDAction newAction = _selection?.Tag as DnDAction;

            if (m_currentAction == newAction)
            {
                return;
            }

            // Both fields are updated even during a sync, so the remembered action always follows
            // the list selection.
            m_staticAction = newAction;
            m_currentAction = newAction;

            if (m_ignoreActionChanged)
            {
                return;
            }

            // The current node is torn down first, so if creation below fails, the window is left
            // showing no node.
            SetSelectedNode(null);

            if (m_staticAction == null)
            {
                return;
            }

            DnDNode newNode = m_staticAction.QualifiedName == m_userNode?.QualifiedName ? m_userNode : null;

            // On creation failure the no-properties label is enabled and no node is shown.
            if (newNode == null && !DnDNode.CreateNew(m_staticAction.QualifiedName, null, out newNode))
            {
                YYDebug.BreakDebugger(
                        "Failed to instantiate Drag and Drop node from action " + m_staticAction.QualifiedName,
                        nameof(ActionChanged));

                if (m_labelNoProperties != null)
                {
                    m_labelNoProperties.RequestDisabled = false;
                }

                return;
            }

            SetSelectedNode(newNode);
        }

        /// <summary>
        /// Shows _node in the properties cell. It first releases the previously shown node:
        /// destroyed if this window owns it, only detached if it is the user node. It then syncs
        /// the list selection, title and label, and fits the node to the available area. Passing
        /// null only clears the display.
        /// </summary>
        private void SetSelectedNode(DnDNode _node)
        {
            // When the same node is passed again, only its list entry is brought back into
            // selection and view, for example after a search has reset the list.
            if (_node == m_node)
            {
                if (_node != null && m_actionHashToItem.TryGetValue(_node.QualifiedName, out GUIBase item))
                {
                    // The flag stops this selection change from coming back through ActionChanged
                    // and replacing the node being shown.
                    m_ignoreActionChanged = true;
                    m_actions.SelectSingleGadget(item);
                    m_actions.ScrollToItem(item);
                    m_ignoreActionChanged = false;
                }

                return;
            }

            if (m_node != null && !m_node.Destroyed)
            {
                if (m_node != m_userNode)
                {
                    m_node.Destroy();
                }
                else
                {
                    m_node.RemoveFromParent();
                }
            }

            m_node = _node;

            if (m_node == null)
            {
                if (m_labelNoProperties != null)
                {
                    m_labelNoProperties.RequestDisabled = true;
                }

                if (m_title != null)
                {
                    m_title.RequestDisabled = true;
                }

                return;
            }

            // The list is only reselected when the node did not come from the current list choice,
            // as when it was set through SelectedAction.
            if (m_currentAction == null || m_currentAction.QualifiedName != _node.QualifiedName)
            {
                if (m_actionHashToItem.TryGetValue(_node.QualifiedName, out GUIBase item))
                {
                    m_ignoreActionChanged = true;
                    m_actions.SelectSingleGadget(item);
                    m_actions.ScrollToItem(item);
                    m_ignoreActionChanged = false;
                }
            }

            // The node is pinned to its measured size in pixels, so the fitting below compares a
            // fixed size against the area.
            m_node.Width = new GUIAlignmentInput(m_node.ActualWidth, eGUIAlignmentMode.Pixel, false);
            m_node.Height = new GUIAlignmentInput(m_node.ActualHeight, eGUIAlignmentMode.Pixel, false);

            if (m_title != null)
            {
                // The title comes from the remembered list action, not from the node itself.
                m_title.LocalisationCaption = m_staticAction.Name;
                m_title.RequestDisabled = false;
            }

            if (m_labelNoProperties != null)
            {
                // The no-properties label shows only when the node has no layout of its own.
                m_labelNoProperties.RequestDisabled = m_node.HasLayout;
            }

            m_cellProperties.AddChildGadget(m_node);

            // Measured once, as the parent's content size minus the cell's offset within it.
            if (m_contentareah == 0)
            {
                m_contentareaw = m_cellProperties.parent.RelativeContentRect.w - m_cellProperties.RelativeContentRect.x;
                m_contentareah = m_cellProperties.parent.RelativeContentRect.h - m_cellProperties.RelativeContentRect.y;
            }

            float diffw = m_contentareaw - m_node.ActualWidth;
            float diffh = m_contentareah - m_node.ActualHeight;

            // A node wider than the area is handled in one of two ways. With an area of 200 and a
            // node of 300, diffw is -100 and 200 / -100 = -2, which is not above -1, so the window
            // grows by 100 and the area becomes 300. With a node of 500, diffw is -300 and 200 /
            // -300 is about -0.67, which is above -1. Such a node, more than twice the area, is
            // squeezed to 100% and the cell is anchored to the right edge instead.
            if (diffw < 0f)
            {
                if (m_contentareaw / diffw > -1f)
                {
                    m_node.Width = new GUIAlignmentInput(100f, eGUIAlignmentMode.Percentage, false);
                    m_cellProperties.Right = new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel, false);
                }
                else
                {
                    Width = new GUIAlignmentInput(RelativeContentRect.w - diffw, eGUIAlignmentMode.Pixel, false);
                    m_contentareaw -= diffw;
                    m_cellProperties.Right = null;
                }
            }
            else
            {
                // A node that fits clears any right anchor left over from a previous wider node.
                m_cellProperties.Right = null;
            }

            // Height follows the same rule as width, and a grown window gets the same extra pixel
            // the constructor adds to its height.
            if (diffh < 0f)
            {
                if (m_contentareah / diffh > -1f)
                {
                    m_node.Height = new GUIAlignmentInput(100f, eGUIAlignmentMode.Percentage, false);
                    m_cellProperties.Bottom = new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel, false);
                }
                else
                {
                    Height = new GUIAlignmentInput(RelativeContentRect.h - diffh + 1f, eGUIAlignmentMode.Pixel, false);
                    m_contentareah -= diffh;
                    m_cellProperties.Bottom = null;
                }
            }
            else
            {
                m_cellProperties.Bottom = null;
            }
        }

        /// <summary>
        /// Rebuilds the list and the lookup from every action of every default-mode library
        /// section, in order, and selects the remembered action's entry. When no action is
        /// remembered, the first entry is selected.
        /// </summary>
        private void FillActionsList()
        {
            m_actionHashToItem.Clear();
            m_allActions.Clear();

            IEnumerable<DnDLibrary> libs = DnDManager.GetLibraries(eDnDMode.Default);
            
            foreach (DnDLibrary lib in libs)
            {
                foreach (DnDSection sec in lib.Sections)
                {
                    foreach (DnDAction a in sec.Actions)
                    {
                        GUIBase item = m_owner.CreateActionItem(a);

                        // A missing item layout ends only the current section's loop; later
                        // sections are still filled.
                        if (item == null)
                        {
                            YYDebug.MissingLayout("CanvasWindow_ActionItem", nameof(FillActionsList));
                            break;
                        }

                        // Dictionary.Add throws on a repeated key, so qualified names must be
                        // unique across all libraries.
                        m_actionHashToItem.Add(a.QualifiedName, item);
                        m_actions.AddListItem(item);
                        m_allActions.Add(item);

                        if (m_staticAction != a)
                        {
                            continue;
                        }

                        m_actions.SelectListItem(m_actions.ItemCount - 1, true);
                    }
                }
            }

            if (m_staticAction == null)
            {
                m_actions.SelectListItem(0, true);
            }
        }

        /// <summary>
        /// Leaves the text box untouched when there is no non-blank query.
        /// </summary>
        private void ClearSearchQuery()
        {
            if (!string.IsNullOrWhiteSpace(m_searchQuery))
            {
                m_searchTextBox.Text = string.Empty;
            }
        }

        /// <summary>
        /// Runs on the delayed text change. An empty query restores every entry in the original
        /// order at once. Any other query starts a background scan whose results replace the list
        /// contents after the next layout pass. Each call cancels the previous scan's token, so
        /// only the latest query can change the list.
        /// </summary>
        private void SearchQueryChanged(string _query)
        {
            m_cancellationToken?.Cancel();
            m_searchQuery = _query.ToLower().Trim();
            
            // If the string is empty, it means the search query was erased. Restore the list status.
            if (string.IsNullOrEmpty(m_searchQuery))
            {
                m_actions.RemoveAllListItems(false);

                foreach (GUIBase g in m_allActions)
                {
                    m_actions.AddListItem(g);
                }

                m_actions.parent.EarlyUpdateChildGadget(m_actions, false, true);
                return;
            }

            // Spaces are removed from the query only; the text being matched keeps its spaces.
            string noWhitespaceQuery = m_searchQuery.Replace(" ", "");
            IList<GUIBase> searchResults = new List<GUIBase>(m_allActions.Count);

            m_cancellationToken = new CancellationTokenSource();
            CancellationToken token = m_cancellationToken.Token;

            // The task only reads m_allActions and fills its own result list. The list gadget
            // itself is changed only in the post-layout callback.
            Task.Factory.StartNew(() =>
                                      {
                                          foreach (GUIBase g in m_allActions)
                                          {
                                              DnDAction da = (DnDAction) g.Tag;

                                              if (IsSearchMatch(
                                                                Language.GetString(da.Name) +
                                                                (da.Tags != null ? "," + da.Tags : ""),
                                                                noWhitespaceQuery))
                                              {
                                                  searchResults.Add(g);
                                              }
                                          }
                                      }, token).GetAwaiter().OnCompleted(() => {
                                              // Cancellation is checked here and again when the
                                              // callback runs, because a newer query may cancel
                                              // between task completion and the next layout pass.
                                              // The second check also skips a window that was
                                              // destroyed or disabled in the meantime.
                                              if (token.IsCancellationRequested)
                                              {
                                                  return;
                                              }

                                              WindowManager.OnPostLayout.DoOnce(() =>
                                                                                {
                                                                                    if (token.IsCancellationRequested ||
                                                                                        m_actions == null ||
                                                                                        Destroyed ||
                                                                                        RequestDisabled)
                                                                                    {
                                                                                        return;
                                                                                    }

                                                                                    m_actions
                                                                                            .RemoveAllListItems(false);

                                                                                    foreach (GUIBase g in searchResults)
                                                                                    {
                                                                                        m_actions.AddListItem(g);
                                                                                    }

                                                                                    m_actions.parent
                                                                                             .EarlyUpdateChildGadget(
                                                                                              m_actions, false, true);
                                                                                });
                                          });
        }

        /// <summary>
        /// _name holds the localised name followed by comma-separated tags. Each non-empty
        /// lowercase piece is scored against the query, and a score reaching either the query
        /// length or the piece's length without spaces counts as a match. For example, the query
        /// 'move' (length 4) matches a piece on a score of 4 or more, and a tag 'xy' matches on a
        /// score of 2.
        /// </summary>
        private static bool IsSearchMatch(string _name, string _query)
        {
            int ql = _query.Length;
            string[] tlist = _name.ToLower().Split(',');
            foreach (string tag in tlist)
            {
                if (tag.Length == 0)
                {
                    continue;
                }
                
                int similarity = FuzzySearch.StringSimilarity(_query, tag, SearchSettings, out _, false);

                if (similarity >= ql || similarity >= tag.Replace(" ", "").Length)
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Saves the first column's width when the window deactivates and restores it in pixels
        /// when it activates again. The split therefore survives closing and reopening and is
        /// shared by all instances.
        /// </summary>
        private void WindowStateChanged(bool _state)
        {
            if (_state)
            {
                if (m_persistentSplit != -1f)
                {
                    m_grid.GridColumnLayout[0] = new GridLayout(m_persistentSplit, eGridLayoutMode.Pixel, false);
                }
            }
            else
            {
                m_persistentSplit = m_grid.GridColumnLayout[0].value;
            }
        }

        /// <summary>
        /// Releases the shown node with the same ownership rule as SetSelectedNode, so a node held
        /// by the caller is only detached and outlives the window.
        /// </summary>
        public override void Destroy()
        {
            if (m_node != null && !m_node.Destroyed)
            {
                if (m_node != m_userNode)
                {
                    m_node.Destroy();
                }
                else
                {
                    m_node.RemoveFromParent();
                }
            }

            base.Destroy();
        }
    }
}
