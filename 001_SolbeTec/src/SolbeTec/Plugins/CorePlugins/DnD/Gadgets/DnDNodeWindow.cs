/*
 * Hosts one drag-and-drop action node in a workspace window. It puts the DnDNode gadget under a
 * title bar in a two-row grid, sizes itself from the node and the title bar, and draws the node's
 * story text, tint frame, empty-chain notice and disabled overlay around it. Node events (inputs
 * added or removed, argument, breakpoint, apply-to and comment changes) come in through handlers
 * bound in InitNode; these resize the window, rebuild the story and mark the workspace modified.
 * While a key is held, the mouse handlers detect the window edges and drag-resize within Min/Max
 * bounds, raising OnNodeResized. Nodes that stack children own a DnDNodeChain, and copying,
 * pasting, collapsing and containment checks recurse through it; layouts are saved to and restored
 * from XML in DPI-independent pixels.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.DnD.Definitions;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Plugins.CorePlugins.DnD.Utils;
using SolbeTec.TextEditor;
using SolbeTec.TextEditor.GMLVisualEditor;
using SolbeTec.Utils.SearchReplace;

using FendaRen;

namespace SolbeTec.Plugins.CorePlugins.DnD.Gadgets {
    /// <summary>
    /// Also implements INotifyPropertyChanged, raised for collapse, resize, reorder and selection
    /// changes and once more at the end of InitNode.
    /// </summary>
    public class DnDNodeWindow : Grid, INotifyPropertyChanged {
        /// <summary>
        /// The colour strip uses the selected style only while the window is both selected and
        /// collapsed; both the IsCollapsed and IsSelected setters apply this rule.
        /// </summary>
        private const string STYLE_NODE_COLOR_SELECTED = "dnd_node_window_color_selected";
        private const string STYLE_NODE_COLOR = "dnd_node_window_color";

        /// <summary>
        /// Sentinel for m_cursorId meaning no resize cursor is registered with the window manager;
        /// m_currentCursor holds the name of the cursor last registered.
        /// </summary>
        private const int NO_CURSOR = -1;
        private string m_currentCursor = null;
        private int m_cursorId = NO_CURSOR;

        public delegate void NodeStateChanged(DnDNodeWindow _window, object[] _args);

        public delegate void NodeWindowLocationChanged(DnDNodeWindow _window, float _deltaX, float _deltaY);

        /// <summary>
        /// _resizedUp is true when the top edge was dragged, and _heightDelta is the clamped
        /// vertical mouse delta applied in that step.
        /// </summary>
        public delegate void NodeWindowSizeChanged(DnDNodeWindow _window, bool _resizedUp, float _heightDelta);

        private string m_nodeStory;
        private bool m_isCollapsed;
        private eResizeFlags m_resizeFlags;
        /// <summary>
        /// m_clickedToResize is set when the left button goes down during a key-held hover. m_click
        /// holds the last mouse position applied and moves forward after each resize step, so every
        /// delta counts only the motion since the previous step.
        /// </summary>
        private bool m_clickedToResize;
        private Core.Utils.point m_click;
        private bool m_showEmptyNotice;
        /// <summary>
        /// Drawn over the content in RenderNode when valid; TintFrame sets it to null when the
        /// style gives a blank frame name.
        /// </summary>
        private GUIFrame m_tintFrame = new GUIFrame();

        /// <summary>
        /// This colour strip is filled with the node's styling colour. It is rendered by hand in
        /// Window_OnPostRender at its RenderRect, offset by the content area.
        /// </summary>
        private readonly GUIBase m_colorDisplay = new GUIBase("dnd_node_window_selection") { StyleName = STYLE_NODE_COLOR };
        private Button m_addInput;
        /// <summary>
        /// Holds one remove button per variable input after the first; it is null when the node has
        /// a single variable input.
        /// </summary>
        private IList<Button> m_removeButtons;

        public readonly DnDNodeTitleBar TitleBar;
        public readonly DnDNode Node;

        public Core.Utils.WeakEvent<NodeWindowLocationChanged> OnNodeMoved;
        public Core.Utils.WeakEvent<NodeStateChanged> OnNodeSelectedChange;
        public Core.Utils.WeakEvent<NodeStateChanged> OnNodeCollapseChanged;
        public Core.Utils.WeakEvent<NodeStateChanged> OnNodeBeginReorder;
        public Core.Utils.WeakEvent<NodeStateChanged> OnNodeCompleteReorder;
        public Core.Utils.WeakEvent<NodeWindowSizeChanged> OnNodeResized;

        private bool m_isSelected;
        private bool m_isResizing;
        private bool m_isReordering;
        /// <summary>
        /// Buttons seen on the previous key-held mouse move, used to catch the moment the left
        /// button is first pressed, which starts a resize.
        /// </summary>
        private eMouseButtons m_previousMouseButtons;

        public readonly DnDModule Module;

        /// <summary>
        /// True only while RestoreLayout is running.
        /// </summary>
        public bool RestoringLayout { get; private set; }

        /// <summary>
        /// The add-input button's left offset resolved through GUILayout.CalculateValue, or 0 when
        /// the node has no add-input button.
        /// </summary>
        internal float AddInputOffset => m_addInput != null ? GUILayout.CalculateValue(m_addInput.Left, 0, 0, 1) : 0;

        //Styling
        #region Styling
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
        public Core.Utils.Colour StoryColor { get; set; }

        [CSS("notice_color", "the color of the any notice text")]
        public Core.Utils.Colour NoticeColor { get; set; }

        [CSS("disabled_color", "the disabled color tint")]
        public Core.Utils.Colour DisabledColor { get; set; }

        private Core.Utils.Colour m_tintColor;
        [CSS("tint_color", "the tint color")]
        public Core.Utils.Colour TintColor {
            get => this.m_tintColor;
            // Every assignment requests a re-render, even when the colour is unchanged.
            set {
                this.m_tintColor = value;
                base.RequireRender = true;
            }
        }

        [CSS("tint_frame_name", "the tint frame")]
        public string TintFrame {
            get => m_tintFrame?.FrameName ?? "";
            // A blank name removes the frame and re-renders only if a frame existed. Otherwise the
            // frame takes this window's frame sizes, and if its texture isn't loaded yet the
            // render request waits for a one-shot OnLoad handler that unsubscribes itself.
            set {
                if (string.IsNullOrWhiteSpace(value)) {
                    if (m_tintFrame != null)
                        base.RequireRender = true;

                    m_tintFrame = null;
                    return;
                }

                if (m_tintFrame == null)
                    m_tintFrame = new GUIFrame();

                m_tintFrame.FrameName = value;
                m_tintFrame.Sizes = base.FrameSizes;

                if (m_tintFrame.FrameTexture.IsLoaded)
                    base.RequireRender = true;
                else {
                    m_tintFrame.FrameTexture.GetActualTexture().ImageRef.OnLoad += (ImageRef _img) => {
                        _img.OnLoad.RemoveThis();

                        base.RequireRender = true;
                    };
                }
            }
        }

        /// <summary>
        /// Measured down from the node's top; RenderCommentLink fills in 16 pixels when no style
        /// sets it.
        /// </summary>
        [CSS("comment_attach_point", "the y-axis point where the comment attaches to this node, from the top")]
        public GUIAlignmentInput CommentAttachPoint { get; set; }
        #endregion

        //Node Chain
        #region Node Chain
        public bool HasChain => NodeChain != null;

        public DnDNodeChain NodeChain { get; private set; }

        public DnDNodeChain ParentChain { get; set; }

        private DnDComment m_comment;
        /// <summary>
        /// Moves the change subscription from the old comment to the new one and points the new
        /// comment back at this window. Setting null clears Node.Comment and marks the workspace
        /// modified through NodeCommentRemoved; the old gadget is not destroyed here, which is why
        /// Destroy destroys it first.
        /// </summary>
        public DnDComment Comment {
            get => m_comment;
            set {
                if (m_comment == value)
                    return;

                if (m_comment != null)
                    m_comment.OnCommentChanged -= NodeCommentChanged;

                m_comment = value;

                if (m_comment != null) { //Setting a comment
                    m_comment.OnCommentChanged += NodeCommentChanged;
                    m_comment.Node = this;
                } else //If comment was set to null, destroy
                    NodeCommentRemoved();
            }
        }

        /// <summary>
        /// Position within the parent chain: 0 when there is no parent chain, and -1 if the chain
        /// doesn't list this window.
        /// </summary>
        public int ChainIndex => ParentChain?.Nodes?.IndexOf(this) ?? 0;

        /// <summary>
        /// Stays -1 until assigned; RestoreLayout looks up the preceding entry in
        /// Module.Workspace.AllNodes only when this is above 0.
        /// </summary>
        public int GlobalIndex { get; set; } = -1;

        public bool IsCollapsed {
            get => m_isCollapsed;
            // Collapsing shortens any comment to a summary at the current height and disables the
            // node gadget and the add and remove input buttons; expanding undoes each of these.
            // Assigning the current value does nothing.
            set {
                if (value == m_isCollapsed)
                    return;

                m_isCollapsed = value;
                m_colorDisplay.StyleName = value && IsSelected ? STYLE_NODE_COLOR_SELECTED : STYLE_NODE_COLOR;

                //Change comment callout summary
                if (Comment != null) {
                    if (value)
                        Comment.Summarize(Height);
                    else
                        Comment.Unsummarize();
                }

                //Change node requestdisable
                Node.RequestDisabled = value;

                //Change the addinput disable
                if (m_addInput != null) {
                    m_addInput.RequestDisabled = value;

                    if (m_removeButtons != null) {
                        foreach (Button remove in m_removeButtons)
                            remove.RequestDisabled = value;
                    }
                }


                OnPropertyChanged();
            }
        }

        public bool IsResizing { get => m_isResizing; private set { m_isResizing = value; OnPropertyChanged(); } }

        public bool IsReordering { get => m_isReordering; set { m_isReordering = value; OnPropertyChanged(); } }

        public bool IsSelected {
            get => m_isSelected;
            // RequireRender is set to whether any corner of the window lies inside the workspace's
            // child space area. OnNodeSelectedChange is then raised with an empty argument array.
            set {
                if (m_isSelected == value)
                    return;

                m_colorDisplay.StyleName = value && IsCollapsed ? STYLE_NODE_COLOR_SELECTED : STYLE_NODE_COLOR;
                m_isSelected = value;
                RequireRender = IsVisible(Module.Workspace.ChildSpaceArea);
                OnNodeSelectedChange?.Throw(this, new object[0]);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Need this to maintain height when collapsing nodes.
        /// </summary>
        public float ActualHeight { get; private set; }

        public bool ReadOnly => Node.ReadOnly;
        #endregion

        /// <summary>
        /// Order matters here: InitNode binds the node before the title bar exists, and AdaptToNode
        /// runs last because it measures TitleBar.GetMinimumWidth and needs HeaderHeight and
        /// DropshadowOffset.
        /// </summary>
        public DnDNodeWindow(DnDNode _node, DnDModule _module) : base("dnd_node_window", "grid_container") {
            base.StyleName = "dnd_node_window";

            OnPostRender += Window_OnPostRender;
            OnRender += RenderNode;

            //References
            this.Module = _module;
            Node = _node;
            GlobalIndex = -1;

            InitNode();

            //Create color
            m_colorDisplay.ContentColour = _node.Styling.Color;
            base.AddChildGadget(m_colorDisplay);

            //Title bar
            TitleBar = new DnDNodeTitleBar(this);
            _node.StyleName = "dnd_node_window_panel";

            //Layout the node window
            GridResizeMode = eGridResizeMode.Horizontal;
            // The grid has two rows: the title bar goes in row 0 and the node gadget in row 1.
            GridRowLayout = new GridLayout[]
            {
                new GridLayout(0, eGridLayoutMode.SCALE),
                new GridLayout(1, eGridLayoutMode.PIXELS)
            };

            AddChildGadget(TitleBar, 0, 0);
            AddChildGadget(_node, 1, 0);

            //Events
            TitleBar.OnMouseLeftDoubleClick += (x, y, buttons) => {
                Module.Workspace.PanToNode(this, true);
            };

            OnMouseDown += Window_OnMouseDown;
            OnMouseMove += Window_OnMouseMove;
            OnMouseUp += Window_OnMouseUp;
            OnLeave += Window_OnMouseLeave;
            // Destruction forces removal of any registered resize cursor, even in the middle of a
            // drag.
            OnDestroyed += (_) => RemoveCursor(true);

            // IsReordering is driven only by these two events, so whoever raises begin must also
            // raise complete.
            OnNodeBeginReorder += (_, _2) => IsReordering = true;
            OnNodeCompleteReorder += (_, _2) => IsReordering = false;

            // Unsubscribed in Destroy.
            Core.Utils.Language.OnChange += OnLanguageChanged;

            AdaptToNode(_node);
        }

        /// <summary>
        /// Connects the window to its node: help tag, story, event bindings, apply-to and
        /// breakpoint styling, an optional child chain, and add and remove input buttons for
        /// multi-argument nodes that aren't read-only.
        /// </summary>
        private void InitNode() {
            // For names with this prefix, the help tag is "Action_" plus the last dot-separated
            // segment, lower-cased; a name ending in ".DrawText" gets "action_drawtext".
            if (Node.QualifiedName.StartsWith("EvdaRen Games")) {
                string[] parts = Node.QualifiedName.Split('.');
                string lastpart = parts.Last();
                HelpTag = ("Action_" + lastpart).ToLower();
            }

            //Build the node story
            SetNodeStory();

            //Bindings
            Node.OnNameOverridden += Node_NameOverridden;
            Node.OnInputChanged += Node_ArgumentChanged;
            Node.OnBreakpointChanged += Node_BreakpointChanged;
            Node.OnNodeDisableChanged += Node_DisabledChanged;
            Node.OnInputAdded += Node_InputAdded;
            Node.OnInputRemoved += Node_InputRemoved;
            Node.OnCommentUpdated += Node_CommentUpdated;

            //ApplyTo gadget
            if (Node.ActionProperties.HasFlag(eActionType.ApplyTo)) {
                Node.ApplyTo.OnApplyToChanged += Node_ApplyToChanged;
                // Called once with an empty property to apply the starting normal or apply-to
                // style; when there is a breakpoint it returns early and the next step sets the
                // style instead.
                Node_ApplyToChanged("");
            }

            //Breakpoint
            if (Node.HasBreakpoint)
                Node_BreakpointChanged();

            //Start node chain
            if (Node.ActionType.HasFlag(eActionType.NodeStacking)) {
                // Any existing chain is emptied before it is replaced by a fresh one.
                if (NodeChain != null)
                    NodeChain.RemoveAllNodes();

                NodeChain = new DnDNodeChain(Module, this);
                // The empty-chain notice is recomputed whenever the chain's node list changes, and
                // once right away.
                NodeChain.NodeListChanged += SetChainEmptyNotice;
                SetChainEmptyNotice();
            }

            //Add input button
            if (!ReadOnly && Node.ActionProperties.HasFlag(eActionType.MultiArg)) {
                // Any earlier add button is destroyed first so that repeated calls don't stack
                // buttons.
                m_addInput?.Destroy();
                m_addInput = new Button();
                m_addInput.StyleName = "dnd_button_add_input";
                m_addInput.OnButtonClick += Node.AddInputField;
                AddGadget(m_addInput);

                CreateRemoveButtons();
            }

            OnPropertyChanged("Node");
        }

        /// <summary>
        /// The comment gadget is a child of the workspace, not of this window, so it has to be
        /// removed and added along with the window.
        /// </summary>
        public void RemovedFromWorkspace() {
            if (Comment != null)
                Module.Workspace.RemoveGadget(Comment);
        }

        /// <summary>
        /// Re-adds an existing comment gadget, or asks the workspace to create one when the node
        /// has comment text but no gadget yet.
        /// </summary>
        public void AddedToWorkspace() {
            if (Comment != null)
                Module.Workspace.AddChildGadget(Comment);
            else if (Node.Comment != null)
                Module.Workspace.AddComment(this);
        }

        public void NodePositionChanged() {
            Comment?.UpdatePosition();
        }

        /// <summary>
        /// Keeps the node's stored comment text in step with edits made in the comment gadget.
        /// </summary>
        private void NodeCommentChanged(DnDComment _comment, string _text) {
            Node.Comment = _text;
            Module.Workspace.SetModified(true);
        }

        private void NodeCommentRemoved() {
            Node.Comment = null;
            Module.Workspace.SetModified(true);
        }

        private void Node_DisabledChanged() {
            RequireRender = true;
            Module.Workspace.SetModified(true, true);
        }

        /// <summary>
        /// With an override name, the width grows to fit the title bar and MinWidth rises when the
        /// title needs more than the original minimum. Clearing the override (null) restores the
        /// minimum captured in AdaptToNode and widens the window back to it if needed. Example:
        /// original minimum 120, title needs 180, width 150 gives width 180 and MinWidth 180.
        /// </summary>
        private void Node_NameOverridden(string _name) {
            SetNodeStory();

            RequireRender = true;

            if (_name != null) {
                float nodeMinWidth = TitleBar.GetMinimumWidth();
                float currentWidth = Width.value;
                float width = Math.Max(nodeMinWidth, currentWidth);
                Width = new GUIAlignmentInput(width, eGUIAlignmentMode.PIXELS);

                if (MinWidth == null || nodeMinWidth > m_originalMinWidth.value)
                    MinWidth = new GUIAlignmentInput(nodeMinWidth, eGUIAlignmentMode.PIXELS);
            } else {
                MinWidth = new GUIAlignmentInput(m_originalMinWidth);

                if (Width.value < MinWidth.value)
                    Width = new GUIAlignmentInput(m_originalMinWidth);
            }
        }

        private void Node_InputAdded(int _index) {
            // The height needed is the node height plus header and dropshadow. If the window is
            // shorter, nodes below are pushed down by the difference, and Height, ActualHeight and
            // MinHeight all take the new value. Otherwise only MinHeight is set and the node
            // layout is marked dirty. Example: ActualHeight 100 and 130 needed moves the nodes
            // below by 30.
            float inputheight = Node.ActualHeight + HeaderHeight.value + DropshadowOffset;

            if (this.ActualHeight < inputheight) {
                this.Module.Workspace.PushBelowNodes(this, inputheight - this.ActualHeight);

                this.ActualHeight = inputheight;
                this.Height = new GUIAlignmentInput(inputheight, eGUIAlignmentMode.PIXELS);
                MinHeight = new GUIAlignmentInput(Height);
            }
            else {
                MinHeight = new GUIAlignmentInput(inputheight, eGUIAlignmentMode.PIXELS);
                Node.DirtyLayout();
            }

            CreateRemoveButtons();

            //Rebuild story
            SetNodeStory();

            Module.Workspace.SetModified(true);
        }

        private void Node_InputRemoved(int _index, float _heightChange) {
            // _heightChange is added to ActualHeight and passed to PushBelowNodes, so a negative
            // value shrinks the window and moves the nodes below up by the same amount; example:
            // 130 with -30 gives 100.
            MinHeight = new GUIAlignmentInput(Node.ActualHeight + HeaderHeight.value + DropshadowOffset, eGUIAlignmentMode.PIXELS);
            Height = new GUIAlignmentInput(ActualHeight + _heightChange, eGUIAlignmentMode.PIXELS);
            ActualHeight = this.Height.value;

            Module.Workspace.PushBelowNodes(this, _heightChange);

            CreateRemoveButtons();

            //Rebuild story
            SetNodeStory();

            Module.Workspace.SetModified(true);
        }

        /// <summary>
        /// Rebuilds the remove buttons from scratch. The list is created when there are several
        /// variable inputs, and it is torn down and set to null when only one remains. After every
        /// old button is destroyed, one button is made for each input index from 1 up, so the first
        /// input gets none; with three inputs, buttons target indices 1 and 2.
        /// </summary>
        private void CreateRemoveButtons() {
            if (Node.VariableInputCount > 1 && m_removeButtons == null)
                m_removeButtons = new List<Button>();
            else if (Node.VariableInputCount == 1 && m_removeButtons != null) {
                // Iterates over a copy because buttons are removed from the list inside the loop.
                foreach (Button remove in m_removeButtons.ToList()) {
                    remove.Destroy();
                    m_removeButtons.Remove(remove);
                }

                m_removeButtons = null;
                return;
            }

            if (m_removeButtons == null)
                return;

            foreach (Button remove in m_removeButtons.ToList()) {
                remove.Destroy();
                m_removeButtons.Remove(remove);
            }

            for (int i = 1; i < Node.VariableInputCount; ++i) {
                GUIBase input = Node.GetInputField(i);

                if (input == null)
                    continue;

                Button remove = new Button();
                remove.StyleName = "dnd_button_remove_input";
                remove.Tag = input;

                // On each layout pass of its input, the button moves to the input's top, converted
                // from absolute to unscaled pixels relative to this window. Once the button is
                // destroyed, the handler unsubscribes itself, which is how the handlers of old
                // buttons go away after a rebuild.
                input.OnLayoutUpdate += (_upd, _content, _clip) => {
                    if (remove.Destroyed) {
                        input.OnLayoutUpdate.RemoveThis();
                        return; //Bail out if button is destroyed
                    }

                    if (!_upd)
                        return;

                    GUIAlignmentInput place = new GUIAlignmentInput((input.AbsoluteContentRect.top - this.AbsoluteContentRect.top) / this.Layout.AbsoluteScale, eGUIAlignmentMode.PIXELS);

                    //Need to update the button
                    if (remove.Top != place) {
                        remove.Top = place;

                        this.UpdateLayout();
                    }
                };

                // The index is looked up at click time, plus one because the first button belongs
                // to input 1, so it stays right after other buttons are rebuilt.
                remove.OnButtonClick += () => Node.RemoveInputField(m_removeButtons.IndexOf(remove) + 1);

                m_removeButtons.Add(remove);
                AddGadget(remove, 0);
            }
        }

        private void OnLanguageChanged(string _language) {
            if (Node == null)
                return;

            // Defers re-adapting the size and rebuilding the story until after the current input
            // pass, using a one-shot handler that removes itself.
            WindowManager.OnPostInput += () => {
                if (Node == null)
                    return;

                this.AdaptToNode(Node);

                SetNodeStory();

                WindowManager.OnPostInput.RemoveThis();
            };
        }

        /// <summary>
        /// Draws the content, then the tint frame over it, then the empty-chain notice, and finally
        /// the story text beside the header.
        /// </summary>
        private void RenderNode(TimeSpan _deltatime, Core.Utils.rect _contentarea) {
            RenderContent(_deltatime, _contentarea);

            if (m_tintFrame != null && m_tintFrame.Valid)
                m_tintFrame.RenderFrame(_contentarea.x, _contentarea.y, _contentarea.w, _contentarea.h, this.TintColor);

            if (m_showEmptyNotice) {
                // The notice sits 4 pixels right of the window's right edge, with its bottom at
                // the bottom edge less the dropshadow.
                TextRenderer.DrawText(Core.Utils.Language.GetString("GMLVisualEditor_EmptyChain"), Left.value + Width.value + 4, Top.value + Height.value - this.DropshadowOffset, this.StoryFont, eFontAlign.MiddleLeft, eFontAlign.Bottom, this.NoticeColor);
            }

            if (Node.ShowStory) {
                //Draw the node's story text on the right edge
                bool enabled = DnDModule.Preferences.StoryMode == DnDModule.DnDPreferences.eStoryMode.Always;

                if (DnDModule.Preferences.StoryMode == DnDModule.DnDPreferences.eStoryMode.Collapsed)
                    enabled = !Node.HasLayout || this.IsCollapsed;

                if (enabled && !string.IsNullOrEmpty(m_nodeStory)) {
                    // The story is not drawn while a comment is attached.
                    if (this.Comment == null) {
                        // Drawn StoryMarginLeft past the right edge, inside the right margin that
                        // SetNodeStory reserves, and centred on the header's height.
                        TextRenderer.DrawText(m_nodeStory, Left.value + Width.value + this.StoryMarginLeft.value, Top.value + (int)(this.HeaderHeight.value * 0.5f), this.StoryFont, eFontAlign.MiddleLeft, (m_showEmptyNotice ? eFontAlign.Bottom : eFontAlign.Left), this.StoryColor);
                    }
                }
            }
        }

        /// <summary>
        /// Runs after the normal render. It draws the colour strip at its offset rect and, when the
        /// node's output is disabled, covers the whole content area with the disabled tint.
        /// </summary>
        public void Window_OnPostRender(TimeSpan _deltatime, Core.Utils.rect _contentarea) {
            if (!m_colorDisplay.Destroyed) {
                Core.Utils.rect color = m_colorDisplay.RenderRect;
                color.x += _contentarea.x;
                color.y += _contentarea.y;

                m_colorDisplay.RenderContent(_deltatime, color);
            }

            if (Node.DisableOutput) {
                Scene.DrawQuad(_contentarea.x, _contentarea.y, _contentarea.w, _contentarea.h, this.DisabledColor);
            }
        }

        /// <summary>
        /// Draws a bezier curve from the window's right edge at CommentAttachPoint to the comment's
        /// link point, using the chain thickness and softness from the preferences and the
        /// workspace's comment chain colour, or light grey when that colour is null.
        /// </summary>
        public void RenderCommentLink(PrimitiveBuilder _builder) {
            if (Comment == null || Comment.RequestDisabled)
                return;

            int chainSoftness = DnDModule.Preferences.ChainSoftness;
            int chainThickness = DnDModule.Preferences.ChainThickness;

            if (CommentAttachPoint == null)
                CommentAttachPoint = new GUIAlignmentInput(16, eGUIAlignmentMode.PIXELS, true); //Default just length of node header

            float originX = Left.value + Width.value;
            float originY = Top.value + CommentAttachPoint.value;

            Core.Utils.point commentAttachPt = Comment.GetLinkAttachPoint();

            // The link point's x is taken relative to this window's right edge, while its y is
            // taken relative to the comment's top.
            float destinationX = originX + commentAttachPt.x;
            float destinationY = Comment.Top.value + commentAttachPt.y;

            Colour chainColor = this.Module.Workspace.CommentChainColor ?? Colour.LightGray;
            Scene.DrawBezierCurve(new Core.Utils.Vector2(originX, originY), new Core.Utils.Vector2(destinationX, destinationY), 1f, chainThickness, chainSoftness, false, chainColor, _builder);
        }

        /// <summary>
        /// Searches depth first through the chain, so grandchildren and deeper windows count as
        /// contained too.
        /// </summary>
        public bool ContainsNode(DnDNodeWindow _window) {
            if (!HasChain)
                return false;

            if (NodeChain.Nodes.Contains(_window))
                return true;

            foreach (DnDNodeWindow win in NodeChain.Nodes) {
                if (win.ContainsNode(_window))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Creates a new node of the same qualified name in the target document and adds one input
        /// field fewer than the source's variable input count before copying the arguments. It then
        /// copies the apply-to target, comment, geometry and collapse state, and copies each
        /// chained child recursively. It logs and returns null when the node can't be created, and
        /// children whose copy fails are skipped.
        /// </summary>
        public DnDNodeWindow CopyNode(DnDModule _targetModule) {
            if (!DnDNode.CreateNew(Node.QualifiedName, _targetModule.Document, out DnDNode copy)) {
                Log.WriteLine(eLog.Critical, "Can't copy node '" + Node.QualifiedName + "'");
                return null;
            }

            for (int i = 1; i < this.Node.VariableInputCount; i++)
                copy.AddInputField();

            copy.SetArguments(Node.GetArguments()); //Values already parsed

            if (!Node.ApplyTo.AppliesToSelf) {
                if (Node.ApplyTo.ApplyToResource)
                    copy.ApplyTo.Resource = Node.ApplyTo.Resource;
                else
                    copy.ApplyTo.Expression = Node.ApplyTo.Expression;
            }

            copy.Comment = Node.Comment;

            //Create a new node window
            DnDNodeWindow window = new DnDNodeWindow(copy, _targetModule) {
                ActualHeight = this.ActualHeight,
                Left = new GUIAlignmentInput(Left),
                Top = new GUIAlignmentInput(Top),
                Height = new GUIAlignmentInput(Height),
                Width = new GUIAlignmentInput(Width),
            };

            // Collapsing goes through the title bar, as RestoreLayout and HideChildren do too,
            // rather than through IsCollapsed directly.
            if (IsCollapsed) //Collapse state
                window.TitleBar.SetCollapsed(IsCollapsed);

            if (HasChain) {
                foreach (DnDNodeWindow win_child in NodeChain.Nodes) {
                    DnDNodeWindow copy_child = win_child.CopyNode(_targetModule);
                    if (copy_child != null)
                        window.NodeChain.AddNode(copy_child);
                }
            }

            return window;
        }

        /// <summary>
        /// Collapses every descendant depth first, each child's own children before the child; this
        /// window's own state is left alone.
        /// </summary>
        public void HideChildren() {
            if (!HasChain || !NodeChain.Nodes.Any())
                return;

            foreach (DnDNodeWindow win in this.NodeChain.Nodes) {
                win.HideChildren();
                win.TitleBar.SetCollapsed(true);
            }
        }

        /// <summary>
        /// Expands every descendant depth first, mirroring HideChildren, and leaves this window's
        /// own state alone.
        /// </summary>
        public void ShowChildren() {
            if (!HasChain || !NodeChain.Nodes.Any())
                return;

            foreach (DnDNodeWindow win in this.NodeChain.Nodes) {
                win.ShowChildren();
                win.TitleBar.SetCollapsed(false);
            }
        }

        /// <summary>
        /// Above and Below insert into the parent chain at this window's index or the one after it;
        /// any other zone inserts at the front of this window's own chain. Above or Below with no
        /// parent chain does nothing.
        /// </summary>
        public void PasteNode(DnDNodeWindow _copy, eDropZone _zone) {
            if (ParentChain == null && (_zone == eDropZone.Below || _zone == eDropZone.Above))
                return;

            if (_zone == eDropZone.Below)
                this.ParentChain.AddNode(_copy, this.ChainIndex + 1);
            else if (_zone == eDropZone.Above)
                this.ParentChain.AddNode(_copy, this.ChainIndex);
            else
                this.NodeChain.AddNode(_copy, 0);
        }

        /// <summary>
        /// Values are multiplied by ScreenToDPIPixelConversion. Height comes from ActualHeight, so
        /// a collapsed window stores its expanded height, and the collapsed attribute is written
        /// only when the window is collapsed.
        /// </summary>
        public void SaveLayout(XmlDocument _xmldoc, XmlElement el) {
            //Hash can be used to restore handles, etc later
            el.SetAttribute("hash", Node.UniqueHash);
            el.SetAttribute("left", (this.Left.value * GUILayout.ScreenToDPIPixelConversion).ToString(CultureInfo.InvariantCulture));
            el.SetAttribute("top", (this.Top.value * GUILayout.ScreenToDPIPixelConversion).ToString(CultureInfo.InvariantCulture));
            el.SetAttribute("width", (this.Width.value * GUILayout.ScreenToDPIPixelConversion).ToString(CultureInfo.InvariantCulture));
            el.SetAttribute("height", (this.ActualHeight * GUILayout.ScreenToDPIPixelConversion).ToString(CultureInfo.InvariantCulture));

            if (IsCollapsed)
                el.SetAttribute("collapsed", IsCollapsed.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Parses attributes with invariant culture. When GlobalIndex is above 0, top is raised to
        /// at least the height reported for the preceding node in AllNodes; example: saved top 40
        /// with a preceding height of 60 gives top 60. Width never falls below MinWidth or the
        /// title bar's minimum. Height is converted back and applied only for nodes with a layout,
        /// never below MinHeight.
        /// </summary>
        public void RestoreLayout(XmlElement _node) {
            RestoringLayout = true;

            if (_node.HasAttribute("left")) {
                Left = new GUIAlignmentInput(
                    float.Parse(_node.GetAttribute("left"), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture),
                    eGUIAlignmentMode.PIXELS,
                    true
                );
            }

            if (_node.HasAttribute("top")) {
                float top = float.Parse(_node.GetAttribute("top"), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);

                if (GlobalIndex > 0) {
                    float height = Module.Workspace.GetHeightOf(Module.Workspace.AllNodes[this.GlobalIndex - 1]);
                    if (height > top)
                        Top = new GUIAlignmentInput(height, eGUIAlignmentMode.PIXELS);
                    else
                        Top = new GUIAlignmentInput(top, eGUIAlignmentMode.PIXELS, true);
                }
                else
                    Top = new GUIAlignmentInput(top, eGUIAlignmentMode.PIXELS, true);
            }

            float minWidth = Math.Max(MinWidth.value, TitleBar.GetMinimumWidth());
            // A missing width attribute reads as 0, so the minimum width is used.
            float width = (_node.HasAttribute("width") ? float.Parse(_node.GetAttribute("width"), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture) : 0);

            if (minWidth >= width)
                this.Width = new GUIAlignmentInput(minWidth, eGUIAlignmentMode.PIXELS);
            else
                this.Width = new GUIAlignmentInput(width, eGUIAlignmentMode.PIXELS, true);

            //NOTE: Height needs to be set after width
            if (this.Node.HasLayout && _node.HasAttribute("height")) {
                ActualHeight = float.Parse(_node.GetAttribute("height"), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture) * GUILayout.DPIPixelToScreenConversion;

                ActualHeight = Math.Max(ActualHeight, MinHeight.value);

                this.Height = new GUIAlignmentInput(ActualHeight, eGUIAlignmentMode.PIXELS);
            }

            // Collapsing comes after all sizes are set, so any comment summary uses the restored
            // height.
            if (_node.HasAttribute("collapsed"))
                TitleBar.SetCollapsed(bool.Parse(_node.GetAttribute("collapsed")));

            RestoringLayout = false;

            // Moves any attached comment to follow the restored position.
            NodePositionChanged();
        }

        /// <summary>
        /// The window counts as visible only when one of its four corners lies inside the area; a
        /// window that overlaps the area with no corner inside counts as not visible.
        /// </summary>
        private bool IsVisible(Core.Utils.rect _area) {
            return _area.Contains(new Core.Utils.point(RelativeContentRect.left, RelativeContentRect.top)) ||
            _area.Contains(new Core.Utils.point(RelativeContentRect.left, RelativeContentRect.bottom)) ||
            _area.Contains(new Core.Utils.point(RelativeContentRect.right, RelativeContentRect.top)) ||
            _area.Contains(new Core.Utils.point(RelativeContentRect.right, RelativeContentRect.bottom));
        }

        private void Window_OnMouseLeave(float _mousex, float _mousey, eMouseButtons _buttons) {
            RemoveCursor(false);
        }

        /// <summary>
        /// Unless forced, keeps the cursor while a resize drag is under way; otherwise it clears
        /// the resize flags, releases the cursor and ends IsResizing.
        /// </summary>
        private void RemoveCursor(bool _force = false) {
            if (m_cursorId != NO_CURSOR && (!m_clickedToResize || _force)) {
                m_resizeFlags = eResizeFlags.None;
                SetCursorByResizeFlags(eResizeFlags.None);
                IsResizing = false;
            }
        }

        /// <summary>
        /// The minimum width captured by AdaptToNode, restored when a name override is cleared.
        /// </summary>
        private GUIAlignmentInput m_originalMinWidth;
        /// <summary>
        /// Width becomes the larger of the title bar's minimum and the node's actual width.
        /// MinWidth is the node's own minimum when that is larger, otherwise the title minimum.
        /// While expanded, Height is the node height (left out for nodes without a layout) plus
        /// header and dropshadow, and it is recorded in ActualHeight. MinHeight is the node's
        /// MinHeight plus header and dropshadow, or three headers plus dropshadow for layout nodes
        /// without one; with header 16 and dropshadow 4 that is 52.
        /// </summary>
        private void AdaptToNode(DnDNode _node) {
            float minWidth = TitleBar.GetMinimumWidth();
            float nodeWidth = _node.ActualWidth;

            //Adapt to node size
            float width = Math.Max(minWidth, nodeWidth);
            Width = new GUIAlignmentInput(width, eGUIAlignmentMode.PIXELS);
            if (_node.MinWidth != null && minWidth < _node.MinWidth.value)
                MinWidth = new GUIAlignmentInput(_node.MinWidth);
            else
                MinWidth = new GUIAlignmentInput(minWidth, eGUIAlignmentMode.PIXELS);

            m_originalMinWidth = new GUIAlignmentInput(MinWidth);

            if (!IsCollapsed) {
                if (_node.HasLayout)
                    Height = new GUIAlignmentInput(_node.ActualHeight + HeaderHeight.value + DropshadowOffset, eGUIAlignmentMode.PIXELS);
                else
                    Height = new GUIAlignmentInput(HeaderHeight.value + DropshadowOffset, eGUIAlignmentMode.PIXELS);

                ActualHeight = this.Height.value;
            }

            if (_node.MinHeight != null)
                MinHeight = new GUIAlignmentInput(_node.MinHeight.value + HeaderHeight.value + DropshadowOffset, eGUIAlignmentMode.PIXELS);
            else if (_node.HasLayout)
                MinHeight = new GUIAlignmentInput(HeaderHeight.value * 3 + DropshadowOffset, eGUIAlignmentMode.PIXELS);

            UpdateLayout();
        }

        /// <summary>
        /// Any mouse press on the window selects it.
        /// </summary>
        private void Window_OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons) {
            IsSelected = true;
        }

        /// <summary>
        /// While dragging, each move applies the delta since m_click to the flagged edge, clamped
        /// so size stays between the minimum and the maximum, and m_click moves forward only on
        /// axes that changed. Without a drag, hovering with a key held updates the edge flags and
        /// cursor, and a fresh left press starts the drag. Without a key held, the cursor is
        /// dropped.
        /// </summary>
        private void Window_OnMouseMove(float _mousex, float _mousey, eMouseButtons _buttons) {
            if (m_clickedToResize) { //Resize occurring
                // A drag also ends when a move arrives with the left button already released.
                if (!_buttons.HasFlag(eMouseButtons.Left)) {
                    m_clickedToResize = false;
                    m_click = null;
                } else {
                    float deltaX = _mousex - m_click.x;
                    float deltaY = _mousey - m_click.y;

                    if (deltaX != 0) {
                        // The left edge moves Left by deltaX and shrinks Width by the same amount,
                        // so the right edge stays put. Example: width 200, minimum 150 and deltaX
                        // 70 is clamped to 50, leaving width 150.
                        if (m_resizeFlags.HasFlag(eResizeFlags.Left)) {
                            //Left increasing width
                            if ((Width.value - deltaX) <= MinWidth.value && deltaX > 0)
                                deltaX = Width.value - MinWidth.value;

                            if (MaxWidth != null && (Width.value - deltaX) >= MaxWidth.value && deltaX < 0)
                                deltaX = Width.value - MaxWidth.value;

                            if (deltaX != 0) {
                                Left = new GUIAlignmentInput(Left.value + deltaX, eGUIAlignmentMode.PIXELS);
                                Width = new GUIAlignmentInput(Width.value - deltaX, eGUIAlignmentMode.PIXELS);
                                m_click.x = _mousex;

                                NodePositionChanged();
                            }
                        } else if (m_resizeFlags.HasFlag(eResizeFlags.Right)) {
                            //Right increasing width
                            if ((Width.value + deltaX) <= MinWidth.value && deltaX < 0)
                                deltaX = MinWidth.value - Width.value;

                            if (MaxWidth != null && (Width.value + deltaX) >= MaxWidth.value && deltaX > 0)
                                deltaX = MaxWidth.value - Width.value;

                            if (deltaX != 0) {
                                Width = new GUIAlignmentInput(Math.Max(MinWidth.value, Width.value + deltaX), eGUIAlignmentMode.PIXELS);
                                m_click.x = _mousex;

                                NodePositionChanged();
                            }
                        }
                    }

                    if (deltaY != 0) {
                        // The top edge moves Top and shrinks Height by the same delta, so the
                        // bottom stays put; listeners get true for an upward resize.
                        if (m_resizeFlags.HasFlag(eResizeFlags.Top)) {
                            //Increasing height upwards
                            if ((Height.value - deltaY) <= MinHeight.value && deltaY > 0)
                                deltaY = Height.value - MinHeight.value;

                            if (MaxHeight != null && (Height.value - deltaY) >= MaxHeight.value && deltaY < 0)
                                deltaY = Height.value - MaxHeight.value;

                            if (deltaY != 0) {
                                Top = new GUIAlignmentInput(Top.value + deltaY, eGUIAlignmentMode.PIXELS);
                                Height = new GUIAlignmentInput(Height.value - deltaY, eGUIAlignmentMode.PIXELS);
                                ActualHeight = this.Height.value;
                                m_click.y = _mousey;

                                OnNodeResized?.Throw(this, true, deltaY);
                            }
                        } else if (m_resizeFlags.HasFlag(eResizeFlags.Bottom)) {
                            //Increasing height downwards
                            if ((Height.value + deltaY) <= MinHeight.value && deltaY < 0)
                                deltaY = MinHeight.value - Height.value;

                            if (MaxHeight != null && (Height.value + deltaY) >= MaxHeight.value && deltaY > 0)
                                deltaY = MaxHeight.value - Height.value;

                            if (deltaY != 0) {
                                Height = new GUIAlignmentInput(Math.Max(MinHeight.value, Height.value + deltaY), eGUIAlignmentMode.PIXELS);
                                ActualHeight = this.Height.value;
                                m_click.y = _mousey;

                                OnNodeResized?.Throw(this, false, deltaY);
                            }
                        }
                    }
                }
            } else if (Module.Workspace.SysFlags.HasFlag(eSystemFlags.KeyDown) || this.SysFlags.HasFlag(eSystemFlags.KeyDown)) {
                // Read-only nodes never show resize cursors or start drags, but the button state
                // is still recorded.
                if (this.ReadOnly == false) {
                    m_resizeFlags = GetResizeFlags(_mousex, _mousey);
                    SetCursorByResizeFlags(m_resizeFlags);
                    IsResizing = m_resizeFlags != eResizeFlags.None;

                    // A drag starts only on the move where the left button is first seen pressed
                    // after none were down.
                    if (m_previousMouseButtons == eMouseButtons.None && _buttons.HasFlag(eMouseButtons.Left)) {
                        m_clickedToResize = true;
                        m_click = new Core.Utils.point(_mousex, _mousey);
                    }
                }

                m_previousMouseButtons = _buttons;
            } else
                RemoveCursor(false);
        }

        /// <summary>
        /// Releasing the button always ends a drag, but the cursor stays while a key is still held.
        /// </summary>
        private void Window_OnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons) {
            m_clickedToResize = false;
            m_click = null;

            if (Module.Workspace.SysFlags.HasFlag(eSystemFlags.KeyDown) || this.SysFlags.HasFlag(eSystemFlags.KeyDown)) { } else
                RemoveCursor(false);
        }

        /// <summary>
        /// The left and right bands reach ResizeMargin outside the edge and 2 pixels inside, across
        /// the height with 2 pixels of slack. Top and bottom bands are checked only for expanded
        /// nodes with a layout, and the bottom band also covers the dropshadow. Flags combine, so a
        /// corner yields Top|Left and similar pairs. Example: left 100 and margin 6 gives x from 94
        /// to 102.
        /// </summary>
        private eResizeFlags GetResizeFlags(float _mousex, float _mousey) {
            float left = Left.value;
            float right = left + Width.value;
            float top = Top.value;
            float bot = top + Height.value;

            eResizeFlags flags = eResizeFlags.None;

            if (_mousex >= left - ResizeMargin.value && _mousex <= left + 2 && _mousey >= top - 2 && _mousey <= bot + 2)
                flags = eResizeFlags.Left;
            else if (_mousex >= right - 2 && _mousex <= right + ResizeMargin.value && _mousey >= top - 2 && _mousey <= bot + 2)
                flags = eResizeFlags.Right;

            if (!IsCollapsed && Node.HasLayout) {
                if (_mousey >= top - ResizeMargin.value && _mousey <= top + 2 && _mousex >= left - 2 && _mousex <= right + 2)
                    flags |= eResizeFlags.Top;
                else if (_mousey >= bot - 2 - this.DropshadowOffset && _mousey <= bot + ResizeMargin.value && _mousex >= left - 2 && _mousex <= right + 2)
                    flags |= eResizeFlags.Bottom;
            }

            return flags;
        }

        /// <summary>
        /// Maps flags to a style cursor: diagonal cursors for corners, vertical for top or bottom,
        /// horizontal for left or right, none otherwise. A different name releases the registered
        /// cursor first, and a new one is registered only when none is held and the name isn't
        /// empty.
        /// </summary>
        private void SetCursorByResizeFlags(eResizeFlags _flags) {
            if (Module.Workspace.m_selectionRectangle != null)
                return; //Can't modify the cursor when the module's doing a selection

            string cursor = string.Empty;

            switch (_flags) {
                case eResizeFlags.Top | eResizeFlags.Left:
                case eResizeFlags.Bottom | eResizeFlags.Right:
                    cursor = this.CursorDiagonalTop;
                    break;

                case eResizeFlags.Bottom | eResizeFlags.Left:
                case eResizeFlags.Top | eResizeFlags.Right:
                    cursor = this.CursorDiagonalBottom;
                    break;

                case eResizeFlags.Top:
                case eResizeFlags.Bottom:
                    cursor = this.CursorVertical;
                    break;

                case eResizeFlags.Left:
                case eResizeFlags.Right:
                    cursor = this.CursorHorizontal;
                    break;
            }

            if (cursor != m_currentCursor) { //Want different cursor
                if (m_cursorId != NO_CURSOR) { //Remove previous cursor
                    Module.Package.WindowManager.RemoveCursor(m_cursorId);
                    m_cursorId = NO_CURSOR;
                }
            }

            if (m_cursorId != NO_CURSOR || string.IsNullOrEmpty(cursor))
                return; //No change

            m_cursorId = Module.Package.WindowManager.AddCursor(cursor);
            m_currentCursor = cursor;
        }

        /// <summary>
        /// Argument values feed the story text, so it is rebuilt on every change.
        /// </summary>
        private void Node_ArgumentChanged(string _value, string _s) {
            SetNodeStory();

            Module.Workspace.SetModified(true);
        }

        /// <summary>
        /// The breakpoint style takes precedence; without a breakpoint the style falls back to
        /// normal or apply-to.
        /// </summary>
        private void Node_BreakpointChanged() {
            if (this.Node.HasBreakpoint)
                StyleName = "dnd_node_window_breakpoint";
            else //Done in-line to prevent another render when not needed
                StyleName = Node.ApplyTo.AppliesToSelf ? "dnd_node_window_normal" : "dnd_node_window_applyto";

            Module.Workspace.SetModified();
        }

        private void Node_ApplyToChanged(string _property) {
            // Returns early so that the apply-to style doesn't overwrite the breakpoint style.
            if (this.Node.HasBreakpoint)
                return;

            if (!Node.ApplyTo.AppliesToSelf)
                StyleName = "dnd_node_window_applyto";
            else
                StyleName = "dnd_node_window_normal";

            RequireRender = true;
        }

        private void Node_CommentUpdated() {
            m_comment.Text = Node.Comment;
        }

        /// <summary>
        /// Results with a non-negative argument index go to the node; all others go to the comment,
        /// after expanding the window. Returns null when there is no comment to search.
        /// </summary>
        internal DocumentView HighlightSearchResult(Result _result) {
            //Check node args first
            DocumentView dnd = null;

            if (_result.DnDArgIndex >= 0) {
                dnd = Node.HighlightSearchResult(_result);
            } else if (m_comment != null) {
                if (IsCollapsed)
                    TitleBar.SetCollapsed(false);

                dnd = m_comment.HighlightSearchResult(_result);
            }

            return dnd;
        }

        /// <summary>
        /// Nodes without a layout that apply to self get no story and no margin. Otherwise the
        /// story is fetched and a right margin of its width plus StoryMarginLeft is reserved, so
        /// the text drawn beside the window has room.
        /// </summary>
        private void SetNodeStory() {
            if (!Node.HasLayout && Node.ApplyTo.AppliesToSelf) {
                m_nodeStory = null;
                MarginRight = null;
            } else {
                m_nodeStory = Node.GetStory();
                MarginRight = new GUIAlignmentInput(StoryFont.GetWidth(m_nodeStory) + StoryMarginLeft.value, eGUIAlignmentMode.PIXELS, true);
            }
        }

        private void SetChainEmptyNotice() {
            // Reserves one font line of bottom margin for the notice when a chain exists but is
            // empty; m_showEmptyNotice follows whether that margin was set.
            if (this.HasChain && this.NodeChain.Nodes.Count == 0)
                MarginBottom = new GUIAlignmentInput(StoryFont.FontHeight, eGUIAlignmentMode.PIXELS, true);
            else
                MarginBottom = null;

            m_showEmptyNotice = MarginBottom != null;
        }

        /// <summary>
        /// If no render target is in use yet, this turns render-target mode on, renders once into
        /// it, then turns the mode and render request back off before returning m_RenderTarget.
        /// </summary>
        internal TextureRef GetTexture() {
            if (!UseRenderTarget || this.m_RenderTarget == null) {
                UseRenderTarget = true;
                RequireRender = true;

                RenderWithRenderTarget();

                RequireRender = false;
                UseRenderTarget = false;
            }

            return m_RenderTarget;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name when none is given.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string _propertyName = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(_propertyName));
        }

        /// <summary>
        /// Unhooks the language handler and the argument and comment handlers, clears Node.Comment,
        /// destroys the comment gadget and disposes the chain before the base destroy. Setting
        /// Comment to null also runs NodeCommentRemoved, which marks the workspace modified.
        /// </summary>
        public override void Destroy() {
            Core.Utils.Language.OnChange -= OnLanguageChanged;

            if (Node != null) {
                Node.OnInputChanged -= Node_ArgumentChanged;
                Node.OnCommentUpdated -= Node_CommentUpdated;
                Node.Comment = null;
            }

            if (Comment != null) {
                Comment.Destroy();
                Comment = null;
            }

            if (HasChain)
                NodeChain.Dispose();

            base.Destroy();
        }
    }
}
