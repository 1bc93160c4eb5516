/*
 * A label row that stands for one node in a story list, drawing the node's story text, its icon,
 * an indentation and a coloured bar. It listens to events from the node, its node window and the
 * language setting, and on each one Refresh rebuilds the caption and colour. Mouse presses go to
 * the workspace, which decides selection; selection changes then return through
 * OnNodeSelectedChanged, which keeps the story's SelectedEntries list and its scrolling in step.
 * Destroy removes the handlers attached to the language, the node and the node window.
 */
using System;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.DnD.Definitions;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.System;

namespace SolbeTec.Plugins.CorePlugins.DnD.Gadgets.Story
{
    /// <summary>
    /// Default key bindings for the two input actions named by the private constants below.
    /// </summary>
    [FrameBasedInputDefault("CTRL", DnDStoryEntry.MultiSelect, "Global", "MultiSelect")]
    [FrameBasedInputDefault("SHIFT", DnDStoryEntry.SelectRange, "Global", "SelectRange")]
    public class DnDStoryEntry : Label
    {
        private readonly DnDStory m_story;
        private readonly DnDWorkspace m_workspace;
        private readonly DnDNode m_node;

        private const string MultiSelect = "DnDStoryEntry_MultiSelect";
        private const string SelectRange = "DnDStoryEntry_SelectRange";

        public DnDNodeWindow NodeWindow { get; private set; }

        [CSS("line_opacity", "the opacity of the line", eCSSMode.UNKNOWN)]
        public int                LineOpacity                 { get; set; }
        [CSS("selected_opacity_modifier", "the opacity modifier when selected", eCSSMode.UNKNOWN)]
        public int                SelectedOpacityModifier     { get; set; }

        [CSS("first_indent", "the indentation size in pixels of the first indentation level", eCSSMode.UNKNOWN)]
        public GUIAlignmentInput  FirstIndentSize             { get; set; }
        [CSS("indent_size", "the indentation size in pixels", eCSSMode.UNKNOWN)]
        public GUIAlignmentInput  IndentSize                  { get; set; }

        [CSS("applyto_color", "the color to use when the node is not applying to itself", eCSSMode.UNKNOWN)]
        public Colour             ApplyToColor                { get; set; }
        [CSS("breakpoint_color", "the color to use when the node has a breakpoint", eCSSMode.UNKNOWN)]
        public Colour             BreakpointColor             { get; set; }

        /// <summary>
        /// Set in Refresh and used in RenderEvent to push the caption past the icon.
        /// </summary>
        private int               m_indentation;
        /// <summary>
        /// Chosen in Refresh; its alpha is assigned anew at the start of every RenderUnderlays
        /// call, so the multiplications made there do not build up across frames.
        /// </summary>
        private Colour            m_blockColor;

        private bool m_isSelected;
        public bool IsSelected
        {
            get { return m_isSelected; }
            set
            {
                m_isSelected = value;
                RequireRender = true;
            }
        }

        public int                IndentLevel                 { get; set; }

        public DnDStoryEntry(DnDStory _story, DnDWorkspace _workspace, DnDNodeWindow _nodeWindow)
        {
            // The node, story and workspace must be set before Refresh below, which reads all
            // three.
            m_node = _nodeWindow.Node;
            m_story = _story;
            m_workspace = _workspace;

            HandleMouseEvents = true;

            Top = new GUIAlignmentInput(0);

            StyleName = "dnd_story_entry";

            IndentLevel = 0;

            NodeWindow = _nodeWindow;

            Refresh();

            Language.OnChange += OnLanguageChanged;

            // A single press and a double click both go to EntryMouseDown, and only the double
            // click asks the workspace to pan with its flag set.
            OnMouseDown += (float _x, float _y, eMouseButtons _b) => { EntryMouseDown(false, _b); };
            OnMouseUp += (_x, _y, _b) => { EntryMouseUp(_b); };
            OnMouseLeftDoubleClick += (_x, _y, _b) => { EntryMouseDown(true, _b); };

            m_node.OnInputAdded += OnInputAdded;
            m_node.OnInputRemoved += OnInputRemoved;
            m_node.OnInputChanged += OnInputChanged;
            m_node.OnNameOverridden += OnNameOverridden;
            NodeWindow.OnNodeSelectedChange += OnNodeSelectedChanged;
            // Breakpoint and disable changes alter both the colour and the caption, so they call
            // Refresh directly.
            m_node.OnBreakpointChanged += Refresh;
            m_node.OnNodeDisableChanged += Refresh;
        }

        /// <summary>
        /// The input, name and language handlers ignore their arguments; any change re-reads the
        /// whole story text.
        /// </summary>
        private void OnInputRemoved(int _index, float _heightchange)
        {
            Refresh();
        }

        private void OnInputAdded(int _index)
        {
            Refresh();
        }

        private void OnNameOverridden(string _name)
        {
            Refresh();
        }

        private void OnInputChanged(string _property, string _value)
        {
            Refresh();
        }

        private void OnLanguageChanged(string _language)
        {
            Refresh();
        }

        /// <summary>
        /// The early return leaves SelectedEntries alone when the states already match, so an entry
        /// is never added twice or removed when absent. Becoming selected adds the entry and
        /// scrolls it into view; losing selection removes it.
        /// </summary>
        private void OnNodeSelectedChanged(DnDNodeWindow _window, object[] _args)
        {
            if (_window.IsSelected == IsSelected)
                return;

            if (_window.IsSelected)
            {
                if (!IsSelected)
                {
                    IsSelected = true;
                    m_story.SelectedEntries.Add(this);
                }

                ScrollIntoView();
            }
            else if (IsSelected)
            {
                IsSelected = false;
                m_story.SelectedEntries.Remove(this);
            }


            RequireRender = true;
        }

        /// <summary>
        /// The workspace handles the press first; panning happens only if that press left the node
        /// selected.
        /// </summary>
        private void EntryMouseDown(bool _doubleclick, eMouseButtons _buttons)
        {
            m_workspace.NodeMouseDown(NodeWindow, _buttons);

            if (NodeWindow.IsSelected)
                m_workspace.PanToNode(NodeWindow, _doubleclick);
        }

        private void EntryMouseUp(eMouseButtons _buttons)
        {
            // When SysFlags carries the RIGHTCLICKONLYFIRSTFRAME flag and the released buttons
            // exclude Right, the node is selected and a context menu from its title bar opens at
            // the mouse; every other release goes to the workspace.
            if ((SysFlags & FrameBasedInputDefault.Flag.RIGHTCLICKONLYFIRSTFRAME) == FrameBasedInputDefault.Flag.RIGHTCLICKONLYFIRSTFRAME &&
                (_buttons & eMouseButtons.Right) == eMouseButtons.None)
            {
                NodeWindow.IsSelected = true;

                (ContextMenu as GUIStyle)?.Destroy();

                ContextMenu = NodeWindow.TitleBar.CreateContextMenu();
                ContextMenu.ActivateMenuAtDesktopPos(WindowManager.MouseX, WindowManager.MouseY, this, false);
            }
            else
            {
                m_workspace.NodeMouseUp(NodeWindow, _buttons);
            }
        }

        /// <summary>
        /// Both branches scroll so the entry's top meets the top of the view. With scroll 100 and
        /// clip height 200, an entry at 50 scrolls to 50, and an entry at 280 with height 30 ends
        /// at 310, past 300, so it scrolls to 280.
        /// </summary>
        private void ScrollIntoView()
        {
            if (Top.value < m_story.VerticalScrollValue)
            {
                m_story.Scroll(eGUIDirection.VERTICAL, Top.value);
                return;
            }

            if (Top.value + Height.value > m_story.VerticalScrollValue + m_story.AbsoluteClipRect.h)
            {
                m_story.Scroll(eGUIDirection.VERTICAL, Top.value);
            }
        }

        public void Refresh()
        {
            Caption = m_node.GetStory();
            if (m_node.DisableOutput)
            {
                Caption = Caption + " " + Language.GetString("GMLVisualModule_NodeDisabled");
            }
            m_blockColor = GetColor(m_workspace, m_node);
            // The row height is added because the icon fills a square as wide as the row. With
            // height 20, first indent 4, indent 10 and level 2 this gives 20 + 4 + 20 = 44 pixels;
            // a new IndentLevel takes effect only on the next Refresh.
            m_indentation = (int)(Height.value + FirstIndentSize.value + IndentSize.value * IndentLevel);

            RequireRender = true;
            // The parent is flagged as well, so the change shows when it next draws.
            if (parent != null)
                parent.RequireRender = true;
        }

        public void RenderUnderlays(PrimitiveBuilder _builder, rect _contentArea)
        {
            // Selection multiplies the opacity, capped at 255: 60 times 3 gives 180, while 100
            // times 3 gives 300 and is cut to 255.
            m_blockColor.alpha = (IsSelected) ? Math.Min(255, LineOpacity * SelectedOpacityModifier) : LineOpacity;

            if (m_node.DisableOutput)
            {
                // A disabled node draws at a third of that alpha.
                m_blockColor.alphaf *= 0.33f;
            }

            // A full square as tall as the row sits at its left edge, behind the icon; the rest of
            // the row gets a quarter of that alpha.
            Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.h, _contentArea.h, m_blockColor, _builder);

            m_blockColor.alphaf *= 0.25f;

            float xpos = _contentArea.x + _contentArea.h;
            Scene.DrawQuad(xpos + 1, _contentArea.y, _contentArea.w - xpos, _contentArea.h, m_blockColor, _builder);
        }

        protected override void RenderEvent(TimeSpan _deltatime, rect _contentArea)
        {
            TextureRef icon = m_node.Icon;

            // The whole texture is drawn into a square inset 3 pixels from the left and 2 from the
            // top, six pixels smaller than the row height.
            Scene.DrawTexturedQuadRegion(icon,
                new rect(_contentArea.x + 3, _contentArea.y + 2, _contentArea.h - 6, _contentArea.h - 6),
                new rect(0, 0, icon.width, icon.height));

            // The label text is shifted right by the computed indentation, so the base class draws
            // it after the icon.
            _contentArea.x += m_indentation;
            _contentArea.w -= m_indentation;

            base.RenderEvent(_deltatime, _contentArea);
        }

        /// <summary>
        /// Checks run in priority order, so a breakpoint colour wins over the apply-to colour,
        /// which wins over the true and false chain colours; the node's own styling colour is the
        /// fallback.
        /// </summary>
        private Colour GetColor(DnDWorkspace _workspace, DnDNode _node)
        {
            if (_node.HasBreakpoint) return new Colour(BreakpointColor);
            if (!_node.ApplyTo.AppliesToSelf) return new Colour(ApplyToColor);
            if (_node.ActionType.HasFlag(eActionType.TRUE_CHAIN)) return new Colour(_workspace.TrueChainColor);
            if (_node.ActionType.HasFlag(eActionType.FALSE_CHAIN)) return new Colour(_workspace.FalseChainColor);

            return new Colour(_node.Styling.Color);
        }

        /// <summary>
        /// Each removal matches a subscription made in the constructor, so the node and the
        /// language stop calling back into a destroyed entry.
        /// </summary>
        public override void Destroy()
        {
            Language.OnChange -= OnLanguageChanged;

            if (m_node != null)
            {
                m_node.OnInputAdded -= OnInputAdded;
                m_node.OnInputRemoved -= OnInputRemoved;
                m_node.OnInputChanged -= OnInputChanged;
                m_node.OnNameOverridden -= OnNameOverridden;
                m_node.OnBreakpointChanged -= Refresh;
                m_node.OnNodeDisableChanged -= Refresh;
            }

            if (NodeWindow != null)
            {
                NodeWindow.OnNodeSelectedChange -= OnNodeSelectedChanged;
            }

            base.Destroy();
        }
    }
}
