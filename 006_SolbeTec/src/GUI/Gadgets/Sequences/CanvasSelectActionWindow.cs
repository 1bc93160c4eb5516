/*
 * Shows a popup listing every drag-and-drop action from all libraries, with a fuzzy search filter
 * and a panel that hosts a live node of the chosen action so its properties can be edited. The
 * constructor builds the layout, fills the list and wires the list, search box and apply button. A
 * list selection goes through ActionChanged into SetSelectedNode, which destroys or detaches the
 * previous node, hosts the new one and grows the window or stretches the node to fit. The last
 * chosen action and the column split are static, so they carry over between windows. Apply marks
 * the shown node as the user's and raises OnApply.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.IDE;

namespace SolbeTec.GUI.Gadgets.Sequences
{
    /// <summary>
    /// Used to select an action, called from a canvas item window.
    /// </summary>
    public class CanvasSelectActionWindow : PopupWindow
    {
        /// <summary>
        /// Column split ratio shared by all instances; -1 means nothing has been saved yet. It is
        /// saved on deactivation and restored on activation.
        /// </summary>
        private static float m_persistentSplit = -1.0f;
        private float m_contentareaw;
        /// <summary>
        /// Stays zero until the first node is hosted, when SetSelectedNode measures the content
        /// area once and caches both sizes.
        /// </summary>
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
        /// Node handed in by the caller or kept on apply; it is only ever detached here, never
        /// destroyed.
        /// </summary>
        private DnDNode m_userNode;
        private Label m_title;
        private Grid m_grid;
        /// <summary>
        /// Last selected action, shared across instances; FillActionsList preselects its list item.
        /// </summary>
        private static DnDAction m_staticAction;
        private CancellationTokenSource m_cancellationToken;
        /// <summary>
        /// Keyed by qualified name so a node can be mapped back to its list item; Dictionary.Add
        /// throws if two actions share a qualified name.
        /// </summary>
        private readonly IDictionary<string, GUIBase> m_actionHashToItem = new Dictionary<string, GUIBase>();
        /// <summary>
        /// Unfiltered list in library order, restored on an empty query and scanned by the
        /// background search.
        /// </summary>
        private readonly IList<GUIBase> m_allActions = new List<GUIBase>(256);
        /// <summary>
        /// Set while SetSelectedNode changes the list selection itself, so ActionChanged only
        /// records the action and does not build another node.
        /// </summary>
        private bool m_ignoreActionChanged;

        private static readonly FuzzySearch.SearchSettings SearchSettings =
            new(false, false, 0, true);

        /// <summary>
        /// Get the current selected action.
        /// </summary>
        public DnDNode SelectedAction
        {
            get => m_node;
            // The value is stored as the user node first so SetSelectedNode detaches it instead of
            // destroying it when the selection later changes.
            set
            {
                m_userNode = value;
                ClearSearchQuery();
                SetSelectedNode(value);
            }
        }

        /// <summary>
        /// Called when the selection is applied.
        /// </summary>
        public WeakEventStruct<EmptyCallback> OnApply = new();

        public CanvasSelectActionWindow(CanvasItemActionWindow _owner)
        {
            m_owner = _owner;

            // If the layout is missing the constructor returns early, leaving every gadget field
            // null.
            IList<IGadget> root = LayoutManager.CreateLayout("CanvasWindow_SelectActionWindow");
            if (root == null || root.Count == 0)
            {
                YYDebug.MissingLayout("CanvasWindow_SelectActionWindow");
                return;
            }

            GUIBase cell = (GUIBase)root[0];
            AddChildGadget(cell);

            m_labelNoProperties = cell.FindGadget<Label>("label_no_properties");
            if (m_labelNoProperties != null)
            {
                m_labelNoProperties.RequestDisabled = true;
            }

            m_cellProperties = cell.FindGadget("cell_properties");
            m_title = cell.FindGadget<Label>("label_title");
            if (m_title != null)
            {
                m_title.RequestDisabled = true;
            }

            m_grid = FindGadget<Grid>("grid_main");
            if (m_grid != null)
            {
                // Subscribed only when the grid exists, because WindowStateChanged dereferences
                // m_grid.
                OnActiveStateChange.DoEveryTime(WindowStateChanged);
            }

            // The cell is measured at its layout size so the window can take that native pixel
            // size (plus one pixel of height); afterwards the cell is set to 100% so it follows
            // the window.
            EarlyUpdateChildGadget(cell);

            Height = new GUIMeasurement(cell.RelativeContentRect.h + 1.0f, eGUIMeasurementMode.NATIVE_PIXELS);
            Width = new GUIMeasurement(cell.RelativeContentRect.w, eGUIMeasurementMode.NATIVE_PIXELS);

            UpdateLayout();

            cell.Width = GUIMeasurement.Percentage(100.0f);
            cell.Height = GUIMeasurement.Percentage(100.0f);

            DestroyOnClose = false;
            AddOnTop = false;
            DisableCloseAnimation = true;
            CloseOnFocusLost = false;

            TestCanClose = TestIfWindowCanClose;

            m_actions = cell.FindGadget<ListBox>("listbox_actions");
            // The handler is attached before the list is filled, so selection events from the
            // initial SelectListItem calls can reach ActionChanged.
            m_actions.OnGadgetSelected.DoEveryTime(ActionChanged);

            FillActionsList();

            m_searchTextBox = cell.FindGadget<TextBox>("search_box");
            if (m_searchTextBox != null)
            {
                m_searchTextBox.OnDelayedTextChanged.DoEveryTime(SearchQueryChanged);
            }

            Button applyButton = cell.FindGadget<Button>("btn_apply");
            if (applyButton != null)
            {
                applyButton.OnButtonClick.DoEveryTime(ApplyAction);
            }

            WindowFlags |= eWindowFlags.CLOSE_ON_PRESENT | eWindowFlags.NO_PRESENT_OPEN;

            LayoutCreated();
        }

        /// <summary>
        /// Walks up the focus parents of the active window; closing is refused while that chain
        /// passes through this window, and allowed when there is no active window.
        /// </summary>
        private bool TestIfWindowCanClose()
        {
            GUIBase activeWindow = SolbeTec.IDE.WindowManager.ActiveWindow;
            if (activeWindow == null)
            {
                return true;
            }

            GUIBase parent = activeWindow.FocusParent;
            while (parent != null && parent != this)
            {
                parent = parent.FocusParent;
            }

            return parent == null;
        }

        /// <summary>
        /// Marking the shown node as the user node hands its ownership to the apply listeners, so a
        /// later switch or Destroy only detaches it instead of deleting it.
        /// </summary>
        private void ApplyAction()
        {
            m_userNode = m_node;
            OnApply.Throw();

            // Deactivation comes after the event so listeners can still read SelectedAction while
            // the popup is active.
            DeactivatePopup();
        }

        private void ActionChanged(GUIBase _selection, int _listIndex)
        {
            // A null selection or a tag that is not an action gives a null action, which clears
            // the hosted node.
            DnDAction action = _selection?.Tag as DnDAction;
            if (m_currentAction == action)
            {
                return;
            }

            // Both fields are updated even while changes are ignored, so the remembered action
            // follows list reselections.
            m_staticAction = action;
            m_currentAction = action;
            if (m_ignoreActionChanged)
            {
                return;
            }

            // Fully fine if the dnd node fails to create.
            SetSelectedNode(null);

            if (m_staticAction == null)
            {
                return;
            }

            // The user node is reused when it belongs to the same action, keeping its edited
            // values; for example, switching from action A to B and back to A shows the original A
            // node again, since it was detached rather than destroyed.
            DnDNode node = (m_staticAction.QualifiedName == m_userNode?.QualifiedName) ? m_userNode : null;
            // On a failed creation the no-properties label is shown and no node is hosted.
            if (node == null && !DnDNode.CreateNew(m_staticAction.QualifiedName, null, out node))
            {
                YYDebug.BreakDebugger(
                    "Failed to instantiate Drag and Drop node from action " + m_staticAction.QualifiedName);
                if (m_labelNoProperties != null)
                {
                    m_labelNoProperties.RequestDisabled = false;
                }

                return;
            }

            SetSelectedNode(node);
        }

        /// <summary>
        /// Hosts a node in the properties cell, keeps the list selection in step with it and
        /// resizes to fit; passing null clears the panel.
        /// </summary>
        private void SetSelectedNode(DnDNode _node)
        {
            // The same node only needs its list item reselected and scrolled into view.
            if (_node == m_node)
            {
                if (_node != null && m_actionHashToItem.TryGetValue(_node.QualifiedName, out GUIBase item))
                {
                    m_ignoreActionChanged = true;
                    m_actions.SelectSingleGadget(item);
                    m_actions.ScrollToItem(item);
                    m_ignoreActionChanged = false;
                }

                return;
            }

            // Ownership rule: temporary nodes are destroyed, while the user node is only removed
            // so its owner can keep using it.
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

            // The list is resynced only when the node did not come from the current list
            // selection, as when set through SelectedAction.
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

            // The node is pinned to its natural pixel size so the overflow checks below measure
            // its real extent.
            m_node.Width = new GUIMeasurement(m_node.ActualWidth, eGUIMeasurementMode.NATIVE_PIXELS);
            m_node.Height = new GUIMeasurement(m_node.ActualHeight, eGUIMeasurementMode.NATIVE_PIXELS);

            if (m_title != null)
            {
                m_title.LocalisationCaption = m_staticAction.Name;
                m_title.RequestDisabled = false;
            }

            if (m_labelNoProperties != null)
            {
                // The no-properties label stays visible only for nodes without a layout.
                m_labelNoProperties.RequestDisabled = m_node.HasLayout;
            }

            m_cellProperties.AddChildGadget(m_node);

            // Measured once per window: the parent's content size minus the cell's offset inside
            // it.
            if (m_contentareah == 0.0f)
            {
                m_contentareaw = m_cellProperties.parent.RelativeContentRect.w - m_cellProperties.RelativeContentRect.x;
                m_contentareah = m_cellProperties.parent.RelativeContentRect.h - m_cellProperties.RelativeContentRect.y;
            }

            // A negative difference means the node overflows that axis.
            float xdif = m_contentareaw - m_node.ActualWidth;
            float ydif = m_contentareah - m_node.ActualHeight;
            if (xdif < 0.0f)
            {
                // True when the overflow exceeds the area itself. With a 300-pixel area, a
                // 350-pixel node gives -50 and 300/-50 = -6, so the window grows by 50; a
                // 700-pixel node gives -400 and 300/-400 = -0.75, so the node is stretched to 100%
                // and the cell is pinned to the right edge instead.
                if (m_contentareaw / xdif > -1.0f)
                {
                    m_node.Width = GUIMeasurement.Percentage(100.0f);
                    m_cellProperties.Right = GUIMeasurement.NativePixels(0.0f);
                }
                else
                {
                    // Growing the window by the overflow and adding it to the cached area keeps
                    // later nodes measured against the larger size.
                    Width = new GUIMeasurement(RelativeContentRect.w - xdif, eGUIMeasurementMode.NATIVE_PIXELS);
                    m_contentareaw -= xdif;
                    m_cellProperties.Right = null;
                }
            }
            else
            {
                // The node fits, so any right anchor left by a previous node is cleared.
                m_cellProperties.Right = null;
            }

            if (ydif < 0.0f)
            {
                if (m_contentareah / ydif > -1.0f)
                {
                    m_node.Height = GUIMeasurement.Percentage(100.0f);
                    m_cellProperties.Bottom = GUIMeasurement.NativePixels(0.0f);
                }
                else
                {
                    // Same rule as the width, keeping the extra pixel of height added in the
                    // constructor.
                    Height = new GUIMeasurement(RelativeContentRect.h - ydif + 1.0f, eGUIMeasurementMode.NATIVE_PIXELS);
                    m_contentareah -= ydif;
                    m_cellProperties.Bottom = null;
                }
            }
            else
            {
                m_cellProperties.Bottom = null;
            }
        }

        /// <summary>
        /// Adds all possible actions to the action list.
        /// </summary>
        private void FillActionsList()
        {
            // Both collections are cleared so the list can be rebuilt from the current libraries.
            m_actionHashToItem.Clear();
            m_allActions.Clear();

            foreach (DnDLibrary library in DnDManager.GetLibraries())
            {
                foreach (DnDSection section in library.Sections)
                {
                    foreach (DnDAction action in section.Actions)
                    {
                        GUIBase actionItem = m_owner.CreateActionItem(action);
                        if (actionItem == null)
                        {
                            YYDebug.MissingLayout("CanvasWindow_ActionItem");
                            // The break only leaves the current section; later sections are still
                            // processed.
                            break;
                        }

                        m_actionHashToItem.Add(action.QualifiedName, actionItem);

                        m_actions.AddListItem(actionItem);
                        m_allActions.Add(actionItem);

                        if (m_staticAction == action)
                        {
                            // Selects the item just added, which sits at the end of the list.
                            m_actions.SelectListItem(m_actions.ItemCount - 1, true);
                        }
                    }
                }
            }

            // Without a remembered action the first item is selected.
            if (m_staticAction == null)
            {
                m_actions.SelectListItem(0, true);
            }
        }

        private void ClearSearchQuery()
        {
            // Clears only when a non-blank query is active, leaving an empty box untouched.
            if (!string.IsNullOrWhiteSpace(m_searchQuery))
            {
                m_searchTextBox.Text = string.Empty;
            }
        }

        private void SearchQueryChanged(string _query)
        {
            // The earlier search is cancelled so its results are never applied after newer ones.
            m_cancellationToken?.Cancel();

            // For example, "  Move " becomes "move".
            m_searchQuery = _query.ToLower().Trim();
            if (string.IsNullOrEmpty(m_searchQuery))
            {
                // An empty query restores the full list in its original order.
                m_actions.RemoveAllListItems(false);
                foreach (GUIBase action in m_allActions)
                {
                    m_actions.AddListItem(action);
                }

                m_actions.parent.EarlyUpdateChildGadget(m_actions);
                return;
            }

            // Spaces are dropped from the query, so "set var" is matched as "setvar".
            string noWhitespaceQuery = m_searchQuery.Replace(" ", "");

            // Perform search matching on background thread, this is more performant for larger 
            // searches where there can be fairly long search operations
            m_cancellationToken = new CancellationTokenSource();
            CancellationToken ct = m_cancellationToken.Token;
            // Filled only by the background task and read only after it completes, on the main
            // thread.
            IList<GUIBase> searchResults = new List<GUIBase>(m_allActions.Count);
            TaskAwaiter backgroundSearchMatchTask = Task.Factory.StartNew(() =>
            {
                foreach (GUIBase action in m_allActions)
                {
                    DnDAction dndAction = (DnDAction)action.Tag;
                    // The text is the localised name followed by ",tags" when tags exist;
                    // IsSearchMatch splits on commas and tests each piece separately.
                    if (IsSearchMatch(
                            $"{Language.GetString(dndAction.Name)}{(dndAction.Tags != null ? $",{dndAction.Tags}" : "")}",
                            noWhitespaceQuery))
                    {
                        searchResults.Add(action);
                    }
                }
            }, ct).GetAwaiter();

            // Ensure value populating is done on main thread 
            backgroundSearchMatchTask.OnCompleted(delegate
            {
                // Cancellation is checked again after the layout pass, since a newer query may
                // arrive in between.
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                // Delay final population to post layout after fading to avoid glitches with the animation
                WindowManager.OnPostLayout.DoOnce(delegate
                {
                    // Results are also dropped if the window has been destroyed or disabled
                    // meanwhile.
                    if (ct.IsCancellationRequested || m_actions == null ||
                        Destroyed || RequestDisabled)
                    {
                        return;
                    }

                    m_actions.RemoveAllListItems(false);
                    foreach (GUIBase match in searchResults)
                    {
                        m_actions.AddListItem(match);
                    }

                    m_actions.parent.EarlyUpdateChildGadget(m_actions);
                });
            });
        }

        /// <summary>
        /// A piece matches when the similarity score reaches the query length or the piece's length
        /// without spaces; for query "jump" (4) and tag "jump" (4), a score of 4 passes either
        /// test.
        /// </summary>
        private static bool IsSearchMatch(string _name, string _query)
        {
            int queryLength = _query.Length;
            string[] tags = _name.ToLower().Split(",");
            foreach (string tag in tags)
            {
                // Empty pieces, such as those from a trailing comma, are skipped.
                if (tag.Length == 0) continue;
                int score = FuzzySearch.StringSimilarity(_query, tag, SearchSettings, out _);
                if (score >= queryLength || score >= tag.Replace(" ", "").Length)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Activation restores the saved split for the first column; deactivation stores its
        /// current value for the next window.
        /// </summary>
        private void WindowStateChanged(bool _state)
        {
            if (_state)
            {
                if (m_persistentSplit != -1.0f)
                {
                    m_grid.GridColumnLayout[0] = new GridLayout(m_persistentSplit, eGridLayoutMode.PERCENTAGE);
                }
            }
            else
            {
                m_persistentSplit = m_grid.GridColumnLayout[0].value;
            }
        }

        /// <summary>
        /// Applies the same ownership rule as SetSelectedNode before the base teardown, so the user
        /// node survives the window.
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
