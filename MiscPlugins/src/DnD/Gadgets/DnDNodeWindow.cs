/*
 * Presents one DnDNode as a movable, resizable window in the module's workspace. The window is a
 * grid with a title bar row and the node's own panel, plus a colour overlay, optional add and
 * remove input buttons, a tint frame, and story or empty-chain text drawn beside it. The
 * constructor wires node, language and mouse events, then InitNode and AdaptToNode size the window
 * from the node. Node events keep size, style, story text and the workspace's modified flag in
 * step. Mouse handlers show a resize cursor near an edge and drag that edge once the left button
 * goes down. Branch windows own a nested DnDNodeChain, which gives recursive copy, collapse and
 * containment; SaveLayout and RestoreLayout persist geometry as XML attributes.
 */
#region Using

using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Linq;
using System.Runtime.CompilerServices;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.DnD;
using SolbeTec.DnD.Definitions;
using SolbeTec.Plugins.MiscPlugins.DnD.Utils;
using SolbeTec.TextEditor;
using FendaRen;
using static SolbeTec.Utils.SearchReplace;
using Colour = SolbeTec.Core.Utils.Colour;
using SolbeTec.Core;

#endregion

namespace SolbeTec.Plugins.MiscPlugins.DnD.Gadgets {
    /// <summary>
    /// Setters of the collapse, resize, reorder and select flags call OnPropertyChanged, so any
    /// listener bound through INotifyPropertyChanged sees those state changes.
    /// </summary>
    public class DnDNodeWindow : Grid, INotifyPropertyChanged {

        #region Properties, Events & Delegates

        public delegate void NodeStateChanged(DnDNodeWindow _window, object[] _args);

        public delegate void NodeWindowLocationChanged(DnDNodeWindow _window, float _deltaX, float _deltaY);

        /// <summary>
        /// _resizedUp is true when the top edge was dragged and false for the bottom edge;
        /// _heightDelta is the clamped vertical mouse movement that was applied.
        /// </summary>
        public delegate void NodeWindowSizeChanged(DnDNodeWindow _window, bool _resizedUp, float _heightDelta);

        private const string STYLE_NODE_COLOR_SELECTED = "dnd_node_window_color_selected";
        private const string STYLE_NODE_COLOR = "dnd_node_window_color";

        /// <summary>
        /// Sentinel for m_cursorId, meaning this window has not pushed a cursor onto the window
        /// manager.
        /// </summary>
        private const int NO_CURSOR = -1;

        /// <summary>
        /// True only while RestoreLayout runs, so code reacting to size or position changes can
        /// tell a restore from a user edit.
        /// </summary>
        public bool RestoringLayout { get; private set; }

        /// <summary>
        /// Horizontal position of the add-input button, resolved through GUILayout.CalculateValue;
        /// 0 when the node does not allow extra fields and so has no button.
        /// </summary>
        internal float AddInputOffset => m_addInput == null ? 0 : GUILayout.CalculateValue(m_addInput.Left, 0, 0, 1);

        #region CSS

        [CSS("cursor_vertical", "The vertical resize cursor")]
        public string CursorVertical { get; set; }

        [CSS("cursor_horizontal", "The horizontal resize cursor")]
        public string CursorHorizontal { get; set; }

        [CSS("cursor_diagonal_top", "The top left diagonal resize cursor")]
        public string CursorDiagonalTop { get; set; }

        [CSS("cursor_diagonal_bottom", "The bottom left diagonal resize cursor")]
        public string CursorDiagonalBottom { get; set; }

        [CSS("resize_margin", "the resize margin")]
        public GUIAlignmentInput ResizeMargin { get; set; }

        [CSS("dropshadow_offset", "the dropshadow offset when collapsing the node")]
        public int DropshadowOffset { get; set; }

        [CSS("chain_branch_offset", "the vertical offset for branch chains")]
        public GUIAlignmentInput BranchChainOffset { get; set; }

        [CSS("node_header_height", "the height of the node window header")]
        public GUIAlignmentInput HeaderHeight { get; set; }

        [CSS("story_margin", "the margin from the right edge of the node to the story text")]
        public GUIAlignmentInput StoryMarginLeft { get; set; }

        [CSS("story_font", "the font for displaying the story")]
        public FontTTF StoryFont { get; set; }

        [CSS("story_color", "the color of the story text")]
        public Colour StoryColor { get; set; }

        [CSS("notice_color", "the color of the any notice text")]
        public Colour NoticeColor { get; set; }

        [CSS("disabled_color", "the disabled color tint")]
        public Colour DisabledColor { get; set; }

        private Colour m_tintColor;

        [CSS("tint_color", "the tint color")]
        public Colour TintColor {
            get {
                return m_tintColor;
            }
            // Any change to the tint colour marks the window for re-rendering, because RenderNode
            // passes it to the tint frame.
            set {
                m_tintColor = value;
                RequireRender = true;
            }
        }

        private GUIFrame m_tintFrame = new GUIFrame();

        [CSS("tint_frame_name", "the tint frame")]
        public string TintFrame {
            get {
                if (m_tintFrame != null) {
                    return m_tintFrame.FrameName;
                }
                return "";
            }
            // Blank or whitespace names drop the frame entirely; RenderNode then skips the tint. A
            // re-render is requested only if a frame was actually removed.
            set {

                if (string.IsNullOrWhiteSpace(value)) {
                    if (m_tintFrame != null) {
                        RequireRender = true;
                    }
                    m_tintFrame = null;
                    return;
                }

                if (m_tintFrame == null) {
                    m_tintFrame = new GUIFrame();
                }
                m_tintFrame.FrameName = value;
                // Frame sizes are copied from this window's own FrameSizes so the tint lines up
                // with the window frame.
                m_tintFrame.Sizes = FrameSizes;

                // If the texture is still loading, the re-render is deferred to a one-shot handler
                // on the image's load event; otherwise the frame would be drawn before it has
                // pixels.
                if (m_tintFrame.FrameTexture.IsLoaded) {
                    RequireRender = true;
                }
                else {
                    m_tintFrame.FrameTexture.GetActualTexture().ImageRef.OnLoad.DoOnce((_img) => {
                        RequireRender = true;
                    });
                }
            }
        }

        [CSS("comment_attach_point", "the y-axis point where the comment attaches to this node, from the top")]
        public GUIAlignmentInput CommentAttachPoint { get; set; }

        #endregion

        public bool HasChain => NodeChain != null;
        public DnDNodeChain NodeChain { get; private set; }
        public DnDNodeChain ParentChain { get; set; }

        private DnDComment m_comment;
        public DnDComment Comment {
            get => m_comment;
            // Setting the same instance is a no-op, which also avoids re-subscribing the change
            // handler twice.
            set {
                if (m_comment == value) {
                    return;
                }

                if (m_comment != null) {
                    // The old comment is unhooked before replacing it, so edits to a detached
                    // comment no longer write into this node.
                    m_comment.OnCommentChanged.Remove(NodeCommentChanged);
                }

                m_comment = value;

                if (m_comment != null) {
                    m_comment.OnCommentChanged.DoEveryTime(NodeCommentChanged);
                    // The comment gets a back-reference to this window. Setting null instead
                    // clears the node's stored comment text through NodeCommentRemoved.
                    m_comment.Node = this;
                }
                else {
                    NodeCommentRemoved();
                }
            }
        }
        /// <summary>
        /// Position in the parent chain's node list; 0 when the window has no parent chain.
        /// </summary>
        public int ChainIndex => ParentChain?.Nodes?.IndexOf(this) ?? 0;
        /// <summary>
        /// Set to -1 by the constructor. RestoreLayout reads it as an index into the workspace's
        /// AllNodes to find the preceding window.
        /// </summary>
        public int GlobalIndex { get; set; }

        public bool IsCollapsed {
            get {
                return m_isCollapsed;
            }
            set {
                if (value == m_isCollapsed) {
                    return;
                }
                m_isCollapsed = value;
                // The selection colour shows only when the window is both collapsed and selected;
                // in every other combination the plain colour style is used.
                m_colorDisplay.StyleName = value && IsSelected ? STYLE_NODE_COLOR_SELECTED : STYLE_NODE_COLOR;

                if (Comment != null) {
                    if (value) {
                        // When collapsing, the comment is told the current window height so it can
                        // shrink to a summary; expanding restores the full comment.
                        Comment.Summarize(Height);
                    }
                    else {
                        Comment.Unsummarize();
                    }
                }

                // Collapsing disables the node panel. The add button and the remove buttons are
                // disabled with it, but the remove buttons only when an add button exists.
                Node.RequestDisabled = value;

                if (m_addInput != null) {
                    m_addInput.RequestDisabled = value;
                    if (m_removeButtons != null) {
                        foreach (var m_removeButton in m_removeButtons) {
                            m_removeButton.RequestDisabled = value;
                        }
                    }
                }

                OnPropertyChanged();
            }
        }
        private bool m_isCollapsed;

        public bool IsResizing {
            get {
                return m_isResizing;
            }
            private set {
                m_isResizing = value;
                OnPropertyChanged();
            }
        }

        public bool IsReordering {
            get {
                return m_isReordering;
            }
            set {
                m_isReordering = value;
                OnPropertyChanged();
            }
        }

        public bool IsSelected {
            get {
                return m_isSelected;
            }
            set {
                if (m_isSelected == value) {
                    return;
                }

                // Same rule as in IsCollapsed. It reads the new value together with the collapse
                // flag, so the style is right even though m_isSelected is assigned after.
                m_colorDisplay.StyleName = value && IsCollapsed ? STYLE_NODE_COLOR_SELECTED : STYLE_NODE_COLOR;
                m_isSelected = value;
                // A re-render is requested only when a corner of the window lies inside the
                // visible workspace area. Off-screen windows are left alone.
                RequireRender = IsVisible(Module.Workspace.ChildSpaceArea);

                if (OnNodeSelectedChange.HasListeners) {
                    // Listeners get an empty argument array; they read the new state from the
                    // window itself.
                    OnNodeSelectedChange.Throw(this, new object[0]);
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Height the window should have when expanded. It is kept apart from Height so that
        /// collapsing and restoring can return to it, and SaveLayout stores this value.
        /// </summary>
        public float ActualHeight { get; private set; }

        public bool ReadOnly => Node.ReadOnly;

        /// <summary>
        /// Which edges the mouse currently hovers over, recomputed on each mouse move while no drag
        /// is in progress.
        /// </summary>
        private eResizeFlags m_resizeFlags = eResizeFlags.None;
        /// <summary>
        /// True from the moment the left button goes down while hovering (not necessarily on an
        /// edge) until the button is released.
        /// </summary>
        private bool m_clickedToResize;
        /// <summary>
        /// Mouse position at the last applied resize step. It is null when no drag is active, and
        /// each applied step moves it to the current mouse position so deltas stay incremental.
        /// </summary>
        private point m_click;
        
        /// <summary>
        /// The add input button, stored separately to precisely control placement
        /// </summary>
        private Button m_addInput;
        
        /// <summary>
        /// The remove buttons that auto-adjust themselves to the input field they should remove. Optional parameter so that only these buttons are managed.
        /// </summary>
        private IList<Button> m_removeButtons;

        /// <summary>
        /// Handle returned by the window manager's AddCursor. It must be passed back to
        /// RemoveCursor before another cursor is pushed.
        /// </summary>
        private int m_cursorId = NO_CURSOR;
        /// <summary>
        /// Name of the cursor last pushed, compared against the wanted cursor to decide whether to
        /// swap.
        /// </summary>
        private string m_currentCursor;
        public readonly DnDNodeTitleBar TitleBar;

        /// <summary>
        /// Story text drawn to the right of the window. It is null when SetNodeStory finds nothing
        /// to show.
        /// </summary>
        private string m_nodeStory;

        /// <summary>
        /// True while the branch chain is empty; RenderNode then draws the empty-chain notice under
        /// the window.
        /// </summary>
        private bool m_showEmptyNotice;
        /// <summary>
        /// Minimum width computed by AdaptToNode, restored when a name override is cleared.
        /// </summary>
        private GUIAlignmentInput m_originalMinWidth;

        // The underlying node
        public readonly DnDNode Node;

        #region Events

        public WeakEvent<NodeWindowLocationChanged> OnNodeMoved = new WeakEvent<NodeWindowLocationChanged>();
        public WeakEvent<NodeStateChanged> OnNodeSelectedChange = new WeakEvent<NodeStateChanged>();
        public WeakEvent<NodeStateChanged> OnNodeCollapseChanged = new WeakEvent<NodeStateChanged>();
        public WeakEvent<NodeStateChanged> OnNodeBeginReorder = new WeakEvent<NodeStateChanged>();
        public WeakEvent<NodeStateChanged> OnNodeCompleteReorder = new WeakEvent<NodeStateChanged>();
        public WeakEvent<NodeWindowSizeChanged> OnNodeResized = new WeakEvent<NodeWindowSizeChanged>();

        #endregion

        private bool m_isSelected;
        private bool m_isResizing;
        private bool m_isReordering;
        private eMouseButtons m_previousMouseButtons = eMouseButtons.None;

        // The owning module
        public readonly DnDModule Module;

        /// <summary>
        /// Represents the selection color cover if the node is in collapse state and is selected, otherwise
        /// it is just a background colour display
        /// </summary>
        private readonly GUIBase m_colorDisplay = new GUIBase("dnd_node_window_selection") {
            StyleName = STYLE_NODE_COLOR
        };
        #endregion

        /// <summary>
        /// Handlers and fields are set before InitNode, because InitNode reads Node, Module and
        /// ReadOnly. The title bar must exist before AdaptToNode, which measures it.
        /// </summary>
        public DnDNodeWindow(DnDNode _node, DnDModule _module) : base("dnd_node_window", "grid_container") {
            StyleName = "dnd_node_window";

            OnPostRender.DoEveryTime(Window_OnPostRender);
            OnRender.DoEveryTime(RenderNode);

            Module = _module;
            Node = _node;
            GlobalIndex = -1;
            InitNode();

            m_colorDisplay.ContentColour = _node.Styling.Color;
            // The colour display is added as an extra child rather than a grid cell. It is drawn
            // later in Window_OnPostRender, over everything else.
            AddChildGadget(m_colorDisplay);

            TitleBar = new DnDNodeTitleBar(this);

            _node.StyleName = "dnd_node_window_panel";

            // Row 0 is sized to the title bar in pixels and row 1 takes the remaining height, so
            // resizing the window only stretches the node panel.
            GridResizeMode = eGridResizeMode.ResizeGrid;
            GridRowLayout = new[] {
                new GridLayout(0, eGridLayoutMode.Pixel),    // Title bar is as large as it needs to be
                new GridLayout(1, eGridLayoutMode.RemainderProportion)     // This should always be the full size of the parent
            };

            AddChildGadget(TitleBar, 0, 0);
            AddChildGadget(_node, 1, 0);

            // Double-clicking the title bar pans the workspace view to this window.
            TitleBar.OnMouseLeftDoubleClick.DoEveryTime((a, b, c) => Module.Workspace.PanToNode(this, true));

            OnMouseDown.DoEveryTime(Window_OnMouseDown);
            OnMouseMove.DoEveryTime(Window_OnMouseMove);
            OnMouseUp.DoEveryTime(Window_OnMouseUp);
            OnLeave.DoEveryTime(Window_OnMouseLeave);
            // Destroying the window forces the resize cursor off even in the middle of a drag, so
            // the cursor is not left stuck.
            OnDestroyed.DoEveryTime((a) => RemoveCursor(true));
            // The reorder flag is driven by this window's own begin and complete reorder events.
            OnNodeBeginReorder.DoEveryTime((a, b) => IsReordering = true);
            OnNodeCompleteReorder.DoEveryTime((a, b) => IsReordering = false);
            Language.OnLanguageUpdated.DoEveryTime(OnLanguageUpdated);

            // AdaptToNode runs last, because it needs the title bar's minimum width and the node's
            // measured size.
            AdaptToNode(_node);
        }
        private void InitNode() {

            // For qualified names with this fixed prefix, the help tag becomes "action_" plus the
            // last dotted segment in lowercase; for example a final segment "DrawText" gives
            // "action_drawtext".
            if (Node.QualifiedName.StartsWith("EvdaRen Games")) {
                var _sliced = Node.QualifiedName.Split('.');
                HelpTag = $"Action_{_sliced.Last()}".ToLower();
            }

            SetNodeStory();

            Node.OnNameOverridden.DoEveryTime(Node_NameOverridden);
            Node.OnInputChanged.DoEveryTime(Node_ArgumentChanged);
            Node.OnBreakpointChanged.DoEveryTime(Node_BreakpointChanged);
            Node.OnNodeDisableChanged.DoEveryTime(Node_DisabledChanged);
            Node.OnInputAdded.DoEveryTime(Node_InputAdded);
            Node.OnInputRemoved.DoEveryTime(Node_InputRemoved);
            Node.OnCommentUpdated.DoEveryTime(Node_CommentUpdated);

            if (Node.ActionProperties.HasFlag(eActionProperties.ApplyTo)) {
                Node.ApplyTo.OnApplyToChanged.DoEveryTime(Node_ApplyToChanged);
                // Called once with an empty property name so the initial applies-to style is set
                // without waiting for a change.
                Node_ApplyToChanged("");
            }

            if (Node.HasBreakpoint) {
                // Applies the breakpoint style right away for nodes loaded with a breakpoint. This
                // overrides the applies-to style chosen just above.
                Node_BreakpointChanged();
            }

            if (Node.ActionType.HasFlag(eActionType.BranchContainer)) {

                // Any earlier chain is emptied before being replaced by a fresh one owned by this
                // window.
                if (NodeChain != null) {
                    NodeChain.RemoveAllNodes();
                }

                NodeChain = new DnDNodeChain(Module, this);
                // Every change to the chain's node list re-evaluates the empty-chain notice and
                // its bottom margin.
                NodeChain.NodeListChanged.DoEveryTime(SetChainEmptyNotice);
                SetChainEmptyNotice();
            }

            // The add-input button exists only for editable nodes that allow extra fields. An
            // existing button is removed and destroyed before a new one is made.
            if (!ReadOnly && Node.ActionProperties.HasFlag(eActionProperties.AllowAddFields)) {

                if (m_addInput != null) {
                    RemoveGadget(m_addInput);
                    m_addInput.Destroy();
                }
                m_addInput = new Button {
                    StyleName = "dnd_button_add_input"
                };
                m_addInput.OnButtonClick.DoEveryTime(Node.AddInputField);
                AddGadget(m_addInput);
                CreateRemoveButtons();
            }

            OnPropertyChanged(nameof(Node));
        }

        /// <summary>
        /// The comment gadget is a child of the workspace, not of this window, so it has to be
        /// removed from and added to the workspace alongside the window.
        /// </summary>
        public void RemovedFromWorkspace() {
            if (Comment != null) {
                Module.Workspace.RemoveGadget(Comment);
            }
        }

        public void AddedToWorkspace() {
            if (Comment != null) {
                Module.Workspace.AddChildGadget(Comment);
            }
            else if (Node.Comment != null) {
                Module.Workspace.AddComment(this);
            }
        }

        public void NodePositionChanged() {
            Comment?.UpdatePosition();
        }

        public void OpenManualPage() {
            Command.execute("show_ide_help", HelpTag);
        }

        /// <summary>
        /// Comment edits are written straight back into the node and mark the workspace as
        /// modified.
        /// </summary>
        private void NodeCommentChanged(DnDComment _comment, string _text) {
            Node.Comment = _text;
            Module.Workspace.SetModified(true, true);
        }

        private void NodeCommentRemoved() {
            Node.Comment = null;
            Module.Workspace.SetModified(true, true);
        }

        private void Node_DisabledChanged() {
            RequireRender = true;
            Module.Workspace.SetModified(true, true);
        }

        private void Node_NameOverridden(string _name) {
            SetNodeStory();
            RequireRender = true;
            // A non-null override widens the window to fit the new title, never shrinking it. The
            // minimum width is raised only if it was unset or the title needs more than the
            // original minimum.
            if (_name != null) {
                float _width = TitleBar.GetMinimumWidth();
                float _currwidth = Width.value;
                float _max = Math.Max(_width, _currwidth);
                Width = new GUIAlignmentInput(_max);
                if (MinWidth == null || _width > m_originalMinWidth.value) {
                    MinWidth = new GUIAlignmentInput(_width);
                }
            }
            else {
                MinWidth = new GUIAlignmentInput(m_originalMinWidth);
                if (Width.value < MinWidth.value) {
                    Width = new GUIAlignmentInput(m_originalMinWidth);
                }
            }
        }

        private void Node_InputAdded(int _index) {

            // Full height needed is node height plus header plus drop shadow. For example, 100 +
            // 24 + 4 = 128; if ActualHeight is 110, the nodes below are pushed down by 18 and the
            // window grows to 128.
            float _newHeight = Node.ActualHeight + HeaderHeight.value + DropshadowOffset;
            if (ActualHeight < _newHeight) {
                Module.Workspace.PushBelowNodes(this, _newHeight - ActualHeight);
                ActualHeight = _newHeight;
                Height = new GUIAlignmentInput(_newHeight);
                MinHeight = new GUIAlignmentInput(Height);
            }
            else {
                // When the window is already tall enough, only the minimum height rises and the
                // node panel is re-laid out inside the existing space.
                MinHeight = new GUIAlignmentInput(_newHeight);
                Node.DirtyLayout();
            }
            CreateRemoveButtons();
            SetNodeStory();
            Module.Workspace.SetModified(true, true);
        }

        /// <summary>
        /// The reported height change is applied to this window's height and also to every node
        /// below it, so the spacing between them stays the same.
        /// </summary>
        private void Node_InputRemoved(int _index, float _heightChange) {

            MinHeight = new GUIAlignmentInput(Node.ActualHeight + HeaderHeight.value + DropshadowOffset);
            Height = new GUIAlignmentInput(ActualHeight + _heightChange);
            ActualHeight = Height.value;

            Module.Workspace.PushBelowNodes(this, _heightChange);
            CreateRemoveButtons();
            SetNodeStory();
            Module.Workspace.SetModified(true, true);
        }

        private void CreateRemoveButtons() {
            // Remove buttons exist only when there is more than one variable input. The list is
            // created on the first extra input and torn down when the count falls back to one.
            if (Node.VariableInputCount > 1 && m_removeButtons == null) {
                m_removeButtons = new List<Button>();
            }
            else if (Node.VariableInputCount == 1 && m_removeButtons != null) {
                foreach (var _btn in m_removeButtons.ToList()) {
                    _btn.Destroy();
                    m_removeButtons.Remove(_btn);
                }
                m_removeButtons = null;
                return;
            }

            if (m_removeButtons == null) {
                return;
            }

            // Existing buttons are destroyed and rebuilt from scratch, so each button's position
            // in the list matches its field index minus one.
            foreach (var _btn in m_removeButtons.ToList()) {
                _btn.Destroy();
                m_removeButtons.Remove(_btn);
            }

            // Start from one, we can't remove the default argument
            for (var _index = 1; _index < Node.VariableInputCount; _index++) {
                // Fields that return null are skipped. Their button is then missing, which shifts
                // the list-index-to-field mapping used by the click handler.
                var _field = Node.GetInputField(_index);

                if (_field == null) {
                    continue;
                }

                var _remove = new Button {
                    StyleName = "dnd_button_remove_input",
                    Tag = _field,
                };

                // The delegate is declared before it is assigned so the lambda can refer to itself
                // and unsubscribe once its button has been destroyed.
                LayoutCallback _onLayoutUpdate = null;
                _onLayoutUpdate = (_upd, _cont, _clip) => {

                    if (_remove.Destroyed) {
                        _field.OnLayoutUpdate.Remove(_onLayoutUpdate);
                        return;
                    }

                    if (!_upd) {
                        return;
                    }

                    // The button's top follows its field: the field's top minus the window's top,
                    // divided by the layout's absolute scale to get back to unscaled units.
                    GUIMeasurement _newTop = new GUIAlignmentInput(((_field.AbsoluteContentRect.top - AbsoluteContentRect.top) / Layout.AbsoluteScale));

                    // The button only moves, and the window only re-lays out, when the value
                    // actually changed, which avoids an endless layout loop.
                    if (_remove.Top == _newTop) {
                        return;     // No need to update
                    }

                    _remove.Top = _newTop;
                    UpdateLayout();
                };
                _field.OnLayoutUpdate.DoEveryTime(_onLayoutUpdate);

                _remove.OnButtonClick.DoEveryTime(() => {
                    // The index is looked up when clicked: the button at list index 1 removes
                    // field 2. The list is rebuilt after each removal through Node_InputRemoved.
                    Node.RemoveInputField(m_removeButtons.IndexOf(_remove) + 1);
                });

                m_removeButtons.Add(_remove);
                AddGadget(_remove, 0);
            }
        }

        private void OnLanguageUpdated() {

            // Re-adapting is deferred to the next post-input callback, and the handler removes
            // itself there, so each language change causes one resize and story refresh.
            void onPostInput() {
                if (Node == null) {
                    return;
                }

                AdaptToNode(Node);
                SetNodeStory();
                WindowManager.OnPostInput.Remove(onPostInput);
            }

            if (Node == null) {
                return;
            }

            WindowManager.OnPostInput.DoEveryTime(onPostInput);
        }

        private void RenderNode(TimeSpan _deltatime, rect _contentarea) {
            
            // This will draw the node over the title bar
            RenderContent(_deltatime, _contentarea);

            if (m_tintFrame != null && m_tintFrame.Valid) {
                m_tintFrame.RenderFrame(_contentarea.x, _contentarea.y, _contentarea.w, _contentarea.h, TintColor);
            }

            // Draw the empty notice
            if (m_showEmptyNotice) {
                // The notice is drawn 4 pixels right of the window, vertically at the bottom edge
                // minus the drop shadow, which is the space reserved by the bottom margin.
                TextRenderer.DrawText(Language.GetString("GMLVisualEditor_EmptyChain"), Left.value + Width.value + 4, Top.value + Height.value - DropshadowOffset, StoryFont, eFontAlign.Left, eFontAlign.Middle, NoticeColor);
            }

            // Draw the story if one exists
            if (Node.ShowStory && Comment == null) {
                // Mode Always renders the story. Mode Collapsed renders it only for nodes without
                // a layout panel or for collapsed windows. Any other mode renders nothing.
                var _render = DnDModule.Preferences.StoryMode == DnDModule.DnDPreferences.eStoryMode.Always;
                if (DnDModule.Preferences.StoryMode == DnDModule.DnDPreferences.eStoryMode.Collapsed) {
                    _render = !Node.HasLayout || IsCollapsed;
                }
                if (_render && !string.IsNullOrEmpty(m_nodeStory)) {
                    // The story starts StoryMarginLeft past the right edge, at half the header
                    // height. Its vertical alignment switches to middle while the empty notice is
                    // shown.
                    TextRenderer.DrawText(m_nodeStory, Left.value + Width.value + StoryMarginLeft.value, Top.value + (int)(HeaderHeight.value * 0.5f), StoryFont, eFontAlign.Left, m_showEmptyNotice ? eFontAlign.Middle : eFontAlign.Left, StoryColor);
                }
            }
        }

        /// <summary>
        /// Runs after the normal render, so the colour display and the disabled overlay cover the
        /// title bar and the node panel.
        /// </summary>
        public void Window_OnPostRender(TimeSpan _deltatime, rect _contentarea) {

            if (!m_colorDisplay.Destroyed) {

                // The colour display's render rect is relative, so it is shifted by the content
                // area's origin before drawing.
                var _colRect = m_colorDisplay.RenderRect;

                _colRect.x += _contentarea.x;
                _colRect.y += _contentarea.y;

                m_colorDisplay.RenderContent(_deltatime, _colRect);
            }

            // Nodes with output disabled get a full-size quad in DisabledColor drawn over them.
            if (Node.DisableOutput) {
                Scene.DrawQuad(_contentarea.x, _contentarea.y, _contentarea.w, _contentarea.h, DisabledColor);
            }
        }

        public void RenderCommentLink(PrimitiveBuilder<VertexFormatXYC> _builder) {
            if (Comment == null || Comment.RequestDisabled) {
                return;
            }

            int _softness = DnDModule.Preferences.ChainSoftness;
            int _thickness = DnDModule.Preferences.ChainThickness;

            // With no attach point from the style, the link defaults to 16 pixels below the
            // window's top.
            if (CommentAttachPoint == null) {
                CommentAttachPoint = new GUIAlignmentInput(16, eGUIAlignmentMode.Pixel, true);
            }

            // The curve starts at the window's right edge. Its end x is that edge plus the
            // comment's attach-point x, and its end y is the comment's top plus the attach-point
            // y.
            var _x1 = Left.value + Width.value;
            var _y1 = Top.value + CommentAttachPoint.value;
            var _attachPoint = Comment.GetLinkAttachPoint();
            var _x2 = _x1 + _attachPoint.x;
            var _y2 = Comment.Top.value + _attachPoint.y;

            var _colour = Module.Workspace.CommentChainColor ?? Colour.LightGray;

            Scene.DrawBezierCurve(new Vector2(_x1, _y1),
                new Vector2(_x2, _y2), 1, _thickness, _softness, false, _colour, _builder);
        }

        /// <summary>
        /// Depth-first search: it checks this window's chain, then asks each child to search its
        /// own nested chain. A window without a chain contains nothing.
        /// </summary>
        public bool ContainsNode(DnDNodeWindow _window) {

            if (!HasChain) {
                return false;
            }

            if (NodeChain.Nodes.Contains(_window)) {
                return true;
            }

            foreach (var _windowInChain in NodeChain.Nodes) {
                if (_windowInChain.ContainsNode(_window)) {
                    return true;
                }
            }

            return false;
        }

        public DnDNodeWindow CopyNode(DnDModule _targetModule) {

            // Create new engine node from the current node
            if (!DnDNode.CreateNew(Node.QualifiedName, _targetModule.Document, out DnDNode _engineNode)) {
                Log.WriteLine(eLog.Critical, $"Can't copy node '{Node.QualifiedName}'");
                return null;
            }

            // Setup the new node with the argument counts and new values
            var _targetArgumentCount = 1;
            // Adds one field per extra input on the source. With 3 inputs: 1<3 adds one, 2<3 adds
            // another, 3<3 stops, giving 3 fields in total.
            while (_targetArgumentCount++ < Node.VariableInputCount) {
                _engineNode.AddInputField();
            }
            _engineNode.SetArguments(Node.GetArguments());
            // Only a non-self target is copied, as either a resource or an expression depending on
            // which the source uses.
            if (!Node.ApplyTo.AppliesToSelf) {
                if (Node.ApplyTo.ApplyToResource) {
                    _engineNode.ApplyTo.Resource = Node.ApplyTo.Resource;
                }
                else {
                    _engineNode.ApplyTo.Expression = Node.ApplyTo.Expression;
                }
            }
            _engineNode.Comment = Node.Comment;

            // Create a new window from this engine node
            var _ret = new DnDNodeWindow(_engineNode, _targetModule) {
                ActualHeight = ActualHeight,
                Left = new GUIAlignmentInput(Left),
                Top = new GUIAlignmentInput(Top),
                Height = new GUIAlignmentInput(Height),
                Width = new GUIAlignmentInput(Width)
            };

            if (IsCollapsed) {
                // Collapsing goes through the title bar so the copy ends up in the same collapsed
                // state the title bar would set itself.
                _ret.TitleBar.SetCollapsed(IsCollapsed);
            }

            // If we have got a linked chain then continue the heirarchy
            if (HasChain) {
                foreach (DnDNodeWindow window in NodeChain.Nodes) {
                    // Children are copied recursively into the new chain. Children whose copy
                    // returned null are dropped silently.
                    var _childResult = window.CopyNode(_targetModule);
                    if (_childResult != null) {
                        _ret.NodeChain.AddNode(_childResult);
                    }
                }
            }

            return _ret;
        }

        /// <summary>
        /// Children are handled innermost first: each child hides its own descendants before its
        /// title bar collapses it.
        /// </summary>
        public void HideChildren() {
            if (!HasChain || !NodeChain.Nodes.Any()) {
                return;
            }

            foreach (var _childNode in NodeChain.Nodes) {
                _childNode.HideChildren();
                _childNode.TitleBar.SetCollapsed(true);
            }
        }

        public void ShowChildren() {
            if (!HasChain || !NodeChain.Nodes.Any()) {
                return;
            }

            foreach (var _childNode in NodeChain.Nodes) {
                _childNode.ShowChildren();
                _childNode.TitleBar.SetCollapsed(false);
            }
        }

        public void PasteNode(DnDNodeWindow _copy, eDropZone _zone) {

            // Above and Below insert into the parent chain, so without a parent chain those zones
            // do nothing.
            if (ParentChain == null && (_zone == eDropZone.Below || _zone == eDropZone.Above)) {
                return;
            }

            // Below inserts just after this window and Above takes this window's current index.
            // Any other zone puts the copy first in this window's own chain.
            if (_zone == eDropZone.Below) {
                ParentChain.AddNode(_copy, ChainIndex + 1);
            }
            else if (_zone == eDropZone.Above) {
                ParentChain.AddNode(_copy, ChainIndex);
            }
            else {
                NodeChain.AddNode(_copy, 0);
            }
        }

        /// <summary>
        /// Geometry is multiplied by ScreenToDPIPixelConversion and written with the invariant
        /// culture, so the stored numbers do not depend on screen scaling or locale. Height comes
        /// from ActualHeight, which keeps the expanded height.
        /// </summary>
        public void SaveLayout(XmlDocument _xmldoc, XmlElement el) {

            el.SetAttribute("hash", Node.UniqueHash);
            el.SetAttribute("left", (Left.value * GUILayout.ScreenToDPIPixelConversion).ToString(CultureInfo.InvariantCulture));
            el.SetAttribute("top", (Top.value * GUILayout.ScreenToDPIPixelConversion).ToString(CultureInfo.InvariantCulture));
            el.SetAttribute("width", (Width.value * GUILayout.ScreenToDPIPixelConversion).ToString(CultureInfo.InvariantCulture));
            el.SetAttribute("height", (ActualHeight * GUILayout.ScreenToDPIPixelConversion).ToString(CultureInfo.InvariantCulture));

            if (IsCollapsed) {
                // The collapsed attribute is written only when collapsed; RestoreLayout treats a
                // missing attribute as leaving the state unchanged.
                el.SetAttribute("collapsed", true.ToString(CultureInfo.InvariantCulture));
            }
        }

        public void RestoreLayout(XmlElement _node) {
            RestoringLayout = true;

            if (_node.HasAttribute("left")) {
                Left = new GUIAlignmentInput(float.Parse(_node.GetAttribute("left"), CultureInfo.InvariantCulture), eGUIAlignmentMode.Pixel, true);
            }

            if (_node.HasAttribute("top")) {
                float _y = float.Parse(_node.GetAttribute("top"), CultureInfo.InvariantCulture);

                // When a saved top is smaller than the value GetHeightOf returns for the previous
                // window in AllNodes, that value is used as the top instead of the saved one.
                if (GlobalIndex > 0) {
                    var _prevWindow = Module.Workspace.AllNodes[GlobalIndex - 1];
                    var _prevHeight = Module.Workspace.GetHeightOf(_prevWindow);

                    if (_prevHeight > _y) {
                        Top = new GUIAlignmentInput(_prevHeight);
                    }
                    else {
                        Top = new GUIAlignmentInput(_y, eGUIAlignmentMode.Pixel, true);
                    }
                }
                else {
                    Top = new GUIAlignmentInput(_y, eGUIAlignmentMode.Pixel, true);
                }
            }

            // The width is at least the larger of MinWidth and the title bar's minimum. A saved
            // width is used only if it is wider; a missing width parses as 0 and so never wins.
            float _width = Math.Max(MinWidth.value, TitleBar.GetMinimumWidth());
            float _savedWidth = _node.HasAttribute("width") ? float.Parse(_node.GetAttribute("width"), CultureInfo.InvariantCulture) : 0;
            if (_width >= _savedWidth) {
                Width = new GUIAlignmentInput(_width);
            }
            else {
                Width = new GUIAlignmentInput(_savedWidth, eGUIAlignmentMode.Pixel, true);
            }

            // Height is restored only for nodes with a layout panel. It is converted back with
            // DPIPixelToScreenConversion and never goes below MinHeight.
            if (Node.HasLayout && _node.HasAttribute("height")) {
                ActualHeight = float.Parse(_node.GetAttribute("height"), CultureInfo.InvariantCulture) * GUILayout.DPIPixelToScreenConversion;
                ActualHeight = Math.Max(ActualHeight, MinHeight.value);
                Height = new GUIAlignmentInput(ActualHeight);
            }

            if (_node.HasAttribute("collapsed")) {
                TitleBar.SetCollapsed(Boolean.Parse(_node.GetAttribute("collapsed")));
            }
            RestoringLayout = false;
            // Tells the comment to follow the restored position once RestoringLayout is cleared.
            NodePositionChanged();
        }

        /// <summary>
        /// True when at least one of the window's four corners lies inside the given area.
        /// </summary>
        private bool IsVisible(rect _area) {
            return _area.Contains(new point(RelativeContentRect.left, RelativeContentRect.top))
                || _area.Contains(new point(RelativeContentRect.left, RelativeContentRect.bottom))
                || _area.Contains(new point(RelativeContentRect.right, RelativeContentRect.top))
                || _area.Contains(new point(RelativeContentRect.right, RelativeContentRect.bottom));
        }

        private void Window_OnMouseLeave(float _mousex, float _mousey, eMouseButtons _buttons) {
            RemoveCursor();
        }

        private void RemoveCursor(bool _force = false) {

            // The cursor stays while the mouse is held for a resize, unless _force is set.
            // Clearing it also resets the hovered edges and the resizing flag.
            if (m_cursorId != NO_CURSOR && (!m_clickedToResize) | _force) {

                m_resizeFlags = eResizeFlags.None;
                SetCursorByResizeFlags(eResizeFlags.None);
                IsResizing = false;
            }
        }

        /// <summary>
        /// Width is the larger of the title bar's minimum and the node's width. MinWidth takes the
        /// node's own minimum only when it exceeds the title bar's, and the result is kept as the
        /// original minimum.
        /// </summary>
        private void AdaptToNode(DnDNode _node) {
            var _minWidth = TitleBar.GetMinimumWidth();
            var _nodeWidth = _node.ActualWidth;
            var _actualWidth = Math.Max(_minWidth, _nodeWidth);
            Width = new GUIAlignmentInput(_actualWidth);
            if (_node.MinWidth != null && (_minWidth < _node.MinWidth.value)) {
                MinWidth = new GUIAlignmentInput(_node.MinWidth);
            }
            else {
                MinWidth = new GUIAlignmentInput(_minWidth);
            }
            m_originalMinWidth = new GUIAlignmentInput(MinWidth);

            if (!IsCollapsed) {
                // Collapsed windows keep their height. Otherwise the height is node height +
                // header + drop shadow for nodes with a layout panel, or header + drop shadow for
                // title-only nodes.
                Height = new GUIAlignmentInput(_node.HasLayout ? _node.ActualHeight + HeaderHeight.value + DropshadowOffset : HeaderHeight.value + DropshadowOffset);
                ActualHeight = Height.value;
            }

            if (_node.MinHeight != null) {
                // MinHeight is the node's minimum plus header and drop shadow. Without a node
                // minimum, layout nodes get three header heights plus the drop shadow; title-only
                // nodes keep their existing minimum.
                MinHeight = new GUIAlignmentInput(_node.MinHeight.value + HeaderHeight.value + DropshadowOffset);
            }
            else if (_node.HasLayout) {
                MinHeight = new GUIAlignmentInput(HeaderHeight.value * 3 + DropshadowOffset);
            }

            UpdateLayout();
        }

        private void Window_OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons) {
            IsSelected = true;
        }

        private void Window_OnMouseMove(float _mousex, float _mousey, eMouseButtons _buttons) {
            if (m_clickedToResize) {

                // The drag ends on the first move without the left button held. This also covers a
                // release that happened outside the window, where OnMouseUp never fired.
                if (!_buttons.HasFlag(eMouseButtons.Left)) {
                    m_clickedToResize = false;
                    m_click = null;
                    return;
                }

                var _deltax = _mousex - m_click.x;
                var _deltay = _mousey - m_click.y;

                if (_deltax != 0) {
                    if (m_resizeFlags.HasFlag(eResizeFlags.Left)) {
                        // Clamps a left-edge drag so the width stays within its limits. For
                        // example, Width 200, MinWidth 150 and a drag of 70 to the right becomes
                        // 50: Left moves by 50 and Width becomes 150.
                        if (((Width.value - _deltax) <= MinWidth.value) && (_deltax > 0)) {
                            _deltax = Width.value - MinWidth.value;
                        }
                        if ((MaxWidth != null) && ((Width.value - _deltax) >= MaxWidth.value) && (_deltax < 0)) {
                            _deltax = Width.value - MaxWidth.value;
                        }
                        if (_deltax != 0) {
                            Left = new GUIAlignmentInput(Left.value + _deltax);
                            Width = new GUIAlignmentInput(Width.value - _deltax);
                            // The click point advances only after a step was applied, so a
                            // clamped-to-zero step keeps measuring from the old point.
                            m_click.x = _mousex;
                            NodePositionChanged();
                        }
                    }
                    else if (m_resizeFlags.HasFlag(eResizeFlags.Right)) {
                        if (((Width.value + _deltax) <= MinWidth.value) && (_deltax < 0)) {
                            _deltax = MinWidth.value - Width.value;
                        }
                        if ((MaxWidth != null) && ((Width.value + _deltax) >= MaxWidth.value) && (_deltax > 0)) {
                            _deltax = MaxWidth.value - Width.value;
                        }
                        if (_deltax != 0) {
                            // The extra Math.Max keeps the width from going below the minimum even
                            // if the clamps above let a value through.
                            Width = new GUIAlignmentInput(Math.Max(MinWidth.value, Width.value + _deltax));
                            m_click.x = _mousex;
                            NodePositionChanged();
                        }
                    }
                }

                if (_deltay != 0) {
                    if (m_resizeFlags.HasFlag(eResizeFlags.Top)) {
                        if (((Height.value - _deltay) <= MinHeight.value) && (_deltay > 0)) {
                            _deltay = Height.value - MinHeight.value;
                        }
                        if ((MaxHeight != null) && ((Height.value - _deltay) >= MaxHeight.value) && (_deltay < 0)) {
                            _deltay = Height.value - MaxHeight.value;
                        }
                        if (_deltay != 0) {
                            Top = new GUIAlignmentInput(Top.value + _deltay);
                            Height = new GUIAlignmentInput(Height.value - _deltay);
                            // ActualHeight follows every vertical drag, so the new size survives
                            // collapse, expand and SaveLayout.
                            ActualHeight = Height.value;
                            m_click.y = _mousey;
                            if (OnNodeResized.HasListeners) {
                                // Listeners get true for a top-edge drag together with the applied
                                // delta, so they can shift the nodes around this window.
                                OnNodeResized.Throw(this, true, _deltay);
                            }
                        }
                    }
                    else if (m_resizeFlags.HasFlag(eResizeFlags.Bottom)) {
                        if (((Height.value + _deltay) <= MinHeight.value) && (_deltay < 0)) {
                            _deltay = MinHeight.value - Height.value;
                        }
                        if ((MaxHeight != null) && ((Height.value + _deltay) >= MaxHeight.value) && (_deltay > 0)) {
                            _deltay = MaxHeight.value - Height.value;
                        }
                        if (_deltay != 0) {
                            Height = new GUIAlignmentInput(Math.Max(MinHeight.value, Height.value + _deltay));
                            ActualHeight = Height.value;
                            m_click.y = _mousey;
                            if (OnNodeResized.HasListeners) {
                                OnNodeResized.Throw(this, false, _deltay);
                            }
                        }
                    }
                }
            }
            else {
                // When the mouse is over neither the workspace nor this window, any resize cursor
                // is dropped.
                if (!Module.Workspace.SysFlags.HasFlag(eSystemFlags.MouseIn) && !SysFlags.HasFlag(eSystemFlags.MouseIn)) {
                    RemoveCursor();
                    return;
                }

                if (!ReadOnly) {
                    m_resizeFlags = GetResizeFlags(_mousex, _mousey);
                    SetCursorByResizeFlags(m_resizeFlags);
                    IsResizing = m_resizeFlags != eResizeFlags.None;

                    // The drag starts only on the change from no buttons held to the left button
                    // held while hovering. A button already held while entering the window does
                    // not start a resize.
                    if (m_previousMouseButtons == eMouseButtons.None && _buttons.HasFlag(eMouseButtons.Left)) {
                        m_clickedToResize = true;
                        m_click = new point(_mousex, _mousey);
                    }
                }
                // The previous buttons are recorded only when no drag is active; that is enough to
                // detect the next fresh press.
                m_previousMouseButtons = _buttons;
            }
        }

        private void Window_OnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons) {
            m_clickedToResize = false;
            m_click = null;
            if (!Module.Workspace.SysFlags.HasFlag(eSystemFlags.MouseIn) && !SysFlags.HasFlag(eSystemFlags.MouseIn)) {
                RemoveCursor();
            }
        }

        private eResizeFlags GetResizeFlags(float _mousex, float _mousey) {

            var _x1 = Left.value;
            var _x2 = _x1 + Width.value;
            var _y1 = Top.value;
            var _y2 = _y1 + Height.value;
            eResizeFlags _flags = eResizeFlags.None;

            // Each edge's hot zone reaches ResizeMargin outside the edge and 2 pixels inside it,
            // and spans the other axis with 2 pixels of slack. Left is tested before Right, so
            // only one of them is chosen.
            if ((_mousex >= _x1 - ResizeMargin.value) && (_mousex <= _x1 + 2) && (_mousey >= _y1 - 2) && (_mousey <= _y2 + 2)) {
                _flags = eResizeFlags.Left;
            }
            else if ((_mousex >= _x2 - 2) && (_mousex <= _x2 + ResizeMargin.value) && (_mousey >= _y1 - 2) && (_mousey <= _y2 + 2)) {
                _flags = eResizeFlags.Right;
            }

            // Top and bottom edges are resizable only when expanded and only for nodes with a
            // layout panel. The bottom zone also covers the drop shadow, and a corner combines
            // both axes' flags.
            if (!IsCollapsed && Node.HasLayout) {
                if ((_mousey >= _y1 - ResizeMargin.value) && (_mousey <= _y1 + 2) && (_mousex >= _x1 - 2) && (_mousex <= _x2 + 2)) {
                    _flags |= eResizeFlags.Top;
                }
                else if ((_mousey >= _y2 - 2 - DropshadowOffset) && (_mousey <= _y2 + ResizeMargin.value) && (_mousex >= _x1 - 2) && (_mousex <= _x2 + 2)) {
                    _flags |= eResizeFlags.Bottom;
                }
            }

            return _flags;
        }

        private void SetCursorByResizeFlags(eResizeFlags _flags) {

            // No cursor changes while the workspace is drawing a selection rectangle.
            if (Module.Workspace.m_selectionRectangle != null) {
                return;
            }

            string _cursor = String.Empty;

            switch (_flags) {
                // Top-left and bottom-right share one diagonal cursor, and top-right and
                // bottom-left share the other. No edge leaves the cursor name empty.
                case eResizeFlags.Top | eResizeFlags.Left:
                case eResizeFlags.Bottom | eResizeFlags.Right:
                    _cursor = CursorDiagonalTop;
                    break;

                case eResizeFlags.Top | eResizeFlags.Right:
                case eResizeFlags.Bottom | eResizeFlags.Left:
                    _cursor = CursorDiagonalBottom;
                    break;

                case eResizeFlags.Top:
                case eResizeFlags.Bottom:
                    _cursor = CursorVertical;
                    break;

                case eResizeFlags.Left:
                case eResizeFlags.Right:
                    _cursor = CursorHorizontal;
                    break;
            }

            // A different cursor, including none, removes the one currently pushed before anything
            // new is added.
            if (_cursor != m_currentCursor && m_cursorId != NO_CURSOR) {
                Module.Package.WindowManager.RemoveCursor(m_cursorId);
                m_cursorId = NO_CURSOR;
            }

            // An empty name means no edge is hovered, so nothing is pushed and the cursor id stays
            // at NO_CURSOR.
            if (m_cursorId != NO_CURSOR || String.IsNullOrEmpty(_cursor)) {
                return;         // Don't bother setting if it's already set or can't be set
            }

            m_cursorId = Module.Package.WindowManager.AddCursor(_cursor);
            m_currentCursor = _cursor;
        }

        private void Node_ArgumentChanged(string _value, string _s) {
            SetNodeStory();
            Module.Workspace.SetModified(true, true);
        }

        private void Node_BreakpointChanged() {
            if (Node.HasBreakpoint) {
                // The breakpoint style takes priority. Without a breakpoint, the style reflects
                // whether the node applies to itself or to another target.
                StyleName = "dnd_node_window_breakpoint";
            }
            else {
                StyleName = Node.ApplyTo.AppliesToSelf ? "dnd_node_window_normal" : "dnd_node_window_applyto";
            }
            Module.Workspace.SetModified(false, true);
        }

        private void Node_ApplyToChanged(string _property) {
            // While a breakpoint is set, applies-to changes leave the breakpoint style in place;
            // Node_BreakpointChanged restores the right style once it is cleared.
            if (Node.HasBreakpoint) {
                return;
            }
            if (!Node.ApplyTo.AppliesToSelf) {
                StyleName = "dnd_node_window_applyto";
            }
            else {
                StyleName = "dnd_node_window_normal";
            }
            RequireRender = true;
        }

        private void Node_CommentUpdated() {
            m_comment.Text = Node.Comment;
        }

        internal DocumentView HighlightSearchResult(Result _result) {

            DocumentView _doc = null;

            // If the result has a valid argument index then it must be a node
            if (_result.DnDArgIndex >= 0) {
                _doc = Node.HighlightSearchResult(_result);
            }
            else if (m_comment != null) {
                
                // A collapsed window is expanded first so the highlighted comment text can be
                // seen. Null is returned when there is no comment.
                if (IsCollapsed) {
                    TitleBar.SetCollapsed(false);
                }

                _doc = m_comment.HighlightSearchResult(_result);
            }

            return _doc;
        }

        private void SetNodeStory() {

            // A title-only node that applies to itself gets no story. The right margin is cleared
            // too, so no space is reserved beside it.
            if (!Node.HasLayout && Node.ApplyTo.AppliesToSelf) {
                m_nodeStory = null;
                MarginRight = null;
                return;
            }

            m_nodeStory = Node.GetStory();
            // The right margin reserves room for the story text drawn outside the window: its
            // measured width plus StoryMarginLeft.
            MarginRight = new GUIAlignmentInput(StoryFont.GetWidth(m_nodeStory) + StoryMarginLeft.value, eGUIAlignmentMode.Pixel, true);
        }

        private void SetChainEmptyNotice() {
            if (HasChain && NodeChain.Nodes.Count == 0) {
                // An empty chain reserves one font height below the window for the notice. The
                // notice flag is derived from that margin, so the two cannot get out of step.
                MarginBottom = new GUIAlignmentInput(StoryFont.FontHeight, eGUIAlignmentMode.Pixel, true);
            }
            else {
                MarginBottom = null;
            }
            m_showEmptyNotice = MarginBottom != null;
        }

        internal TextureRef GetTexture() {

            // When no render target exists yet, the window renders once into a temporary target
            // and the flags are put back. An existing target is returned without re-rendering.
            if (!UseRenderTarget || m_RenderTarget == null) {
                UseRenderTarget = true;
                RequireRender = true;
                RenderWithRenderTarget(TimeSpan.Zero);
                RequireRender = false;
                UseRenderTarget = false;
            }

            return m_RenderTarget;
        }

        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string _propertyName = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(_propertyName));
        }

        #endregion

        public override void Destroy() {

            // Prevent events from continuing with this node
            Language.OnLanguageUpdated.Remove(OnLanguageUpdated);

            if (Node != null) {
                // Remove cross-references
                Node.OnInputChanged.Remove(Node_ArgumentChanged);
                Node.OnCommentUpdated.Remove(Node_CommentUpdated);
                // The node's comment text is cleared along with the cross-references. Setting
                // Comment to null below also marks the workspace as modified through
                // NodeCommentRemoved.
                Node.Comment = null;
            }

            if (Comment != null) {
                Comment.Destroy();
                Comment = null;
            }

            if (HasChain) {
                // A branch window disposes its chain before the base window is destroyed.
                NodeChain.Dispose();
            }
            
            // Finally, destroy the base window
            base.Destroy();
        }
    }
}
