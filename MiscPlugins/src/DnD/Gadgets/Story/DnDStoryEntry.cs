/*
 * Shows one DnD node as a row in a story list, with the node's story text as the caption, its
 * icon, an indent and a coloured underlay. The constructor hooks language, node and selection
 * events. Node and language changes call Refresh, which rebuilds the caption, colour and
 * indentation and schedules a redraw, and Destroy unhooks these handlers again. Mouse presses and
 * releases go to the workspace. Selection changes on the node window are mirrored into IsSelected
 * and the story's SelectedEntries.
 */
using System;
using SolbeTec.DnD;
using SolbeTec.DnD.Definitions;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using Math = System.Math;

namespace SolbeTec.Plugins.MiscPlugins.DnD.Gadgets.Story
{
	public class DnDStoryEntry : Label
	{
		DnDStory m_story;
		DnDWorkspace m_workspace;
		DnDNode m_node;
		public DnDNodeWindow NodeWindow { get; private set; }

		[CSS("line_opacity", "the opacity of the line")]
		public int LineOpacity { get; set; }

		[CSS("selected_opacity_modifier", "the opacity modifier when selected")]
		public int SelectedOpacityModifier { get; set; }
		[CSS("first_indent", "the indentation size in pixels of the first indentation level")]
		public GUIAlignmentInput FirstIndentSize { get; set; }
		[CSS("indent_size", "the indentation size in pixels")]
		public GUIAlignmentInput IndentSize { get; set; }

		[CSS("applyto_color", "the color to use when the node is not applying to itself")]
		public Colour ApplyToColor { get; set; }
		[CSS("breakpoint_color", "the color to use when the node has a breakpoint")]
		public Colour BreakpointColor { get; set; }

		int m_indentation = 0;
		/// <summary>
		/// Cached by Refresh from GetColor; RenderUnderlays overwrites its alpha on every draw.
		/// </summary>
		Colour m_blockColor;


		bool m_isSelected = false;
		public bool IsSelected
		{
			get { return m_isSelected; }
			// Changing the flag alone schedules a redraw, because the underlay alpha depends on
			// it.
			set { m_isSelected = value; RequireRender = true; }
		}
		public int IndentLevel { get; set; }

		public DnDStoryEntry(DnDStory _story, DnDWorkspace _workspace, DnDNodeWindow _nodeWindow)
		{
			m_node = _nodeWindow.Node;
			m_story = _story;
			m_workspace = _workspace;

			HandleMouseEvents = true;
			Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Percentage);
			StyleName = "dnd_story_entry";
			IndentLevel = 0;
			NodeWindow = _nodeWindow;

			Refresh();
			Language.OnLanguageUpdated.DoEveryTime(OnLanguageUpdated);
			OnMouseDown.DoEveryTime((_x, _y, _b) => EntryMouseDown(false, _b));
			OnMouseUp.DoEveryTime((_x, _y, _b) => EntryMouseUp(_b));
			OnMouseLeftDoubleClick.DoEveryTime((_x, _y, _b) => EntryMouseDown(true, _b));

			m_node.OnInputAdded.DoEveryTime(OnInputAdded);
			m_node.OnInputRemoved.DoEveryTime(OnInputRemoved);
			m_node.OnInputChanged.DoEveryTime(OnInputChanged);
			m_node.OnNameOverridden.DoEveryTime(OnNameOverridden);
			NodeWindow.OnNodeSelectedChange.DoEveryTime(OnNodeSelectedChanged);
			m_node.OnBreakpointChanged.DoEveryTime(Refresh);
			m_node.OnNodeDisableChanged.DoEveryTime(Refresh);
		}

		void OnInputRemoved(int _index, float _heightchange) => Refresh();
		void OnInputAdded(int _index) => Refresh();
		void OnNameOverridden(string _name) => Refresh();
		void OnInputChanged(string _property, string _value) => Refresh();
		void OnLanguageUpdated() => Refresh();

		void OnNodeSelectedChanged(DnDNodeWindow _window, object[] _args)
		{
			// Returns early when the entry already matches the window, so SelectedEntries gets no
			// duplicate add or stray remove.
			if (_window.IsSelected == IsSelected) return;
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

		private void EntryMouseDown(bool _doubleclick, eMouseButtons _buttons)
		{
			// The workspace handles the selection first. Panning follows only when that left the
			// node selected, and the double-click flag is passed on to the pan.
			m_workspace.NodeMouseDown(NodeWindow, _buttons);
			if (NodeWindow.IsSelected)
			{
				m_workspace.PanToNode(NodeWindow, _doubleclick);
			}
		}

		private void EntryMouseUp(eMouseButtons _buttons)
		{
			// A right click on the row (the right button pressed on it and now released) selects the
			// node and opens its title bar context menu at the mouse. Every other release goes to the
			// workspace.
			if ((SysFlags & eSystemFlags.Mouse_Right) == eSystemFlags.Mouse_Right &&
				(_buttons & eMouseButtons.Right) == eMouseButtons.None)
			{
				NodeWindow.IsSelected = true;
				ContextMenu?.Destroy();
				ContextMenu = NodeWindow.TitleBar.CreateContextMenu();
				ContextMenu!.ActivateMenuAtDesktopPos(SolbeTec.IDE.WindowManager.MouseX, SolbeTec.IDE.WindowManager.MouseY, this);
			}
			else
			{
				m_workspace.NodeMouseUp(NodeWindow, _buttons, false);
			}
		}

		private void ScrollIntoView()
		{
			// Both branches scroll the story so that the entry's top becomes the scroll value,
			// which places the row at the top of the view even when it was hidden below.
			if (Top.value < m_story.VerticalScrollValue)
			{ // out of view to the top
				m_story.Scroll(eGUIDirection.Vertical, Top.value);
			}
			else if (Top.value + Height.value > m_story.VerticalScrollValue + m_story.AbsoluteClipRect.h)
			{ // out of view to the bottom.
				m_story.Scroll(eGUIDirection.Vertical, Top.value);
			}
		}

		public void Refresh()
		{
			Caption = m_node.GetStory();
			if (m_node.DisableOutput)
			{
				Caption += " " + SolbeTec.Core.Utils.Language.GetString("GMLVisualModule_NodeDisabled");
			}
			m_blockColor = GetColor(m_workspace, m_node);
		
			// E.g. height 20, first indent 4 and indent size 16 at level 2 give 20 + 4 + 32 = 56
			// pixels; the height term clears the square icon drawn at the left.
			m_indentation = (int)(Height.value + FirstIndentSize.value + IndentSize.value * IndentLevel);
			RequireRender = true;
			if (parent != null) parent.RequireRender = true;
		}

		public void RenderUnderlays(PrimitiveBuilder<VertexFormatXYC> _builder, rect _contentArea)
		{
			// Selected rows multiply the base opacity, capped at 255; e.g. 80 × 2 gives 160 and
			// 200 × 2 gives 255. Disabled nodes then keep a third of that.
			m_blockColor.alpha = IsSelected ? Math.Min(255, LineOpacity * SelectedOpacityModifier) : LineOpacity;
			if (m_node.DisableOutput)
			{
				m_blockColor.alphaf *= 0.33f;
			}
			// First a square block as tall as the row at its left edge, then the rest of the row
			// at a quarter of that alpha, starting one pixel past the block.
			Scene.DrawQuad(_contentArea.x, _contentArea.y, _contentArea.h, _contentArea.h, m_blockColor, _builder);
			m_blockColor.alphaf *= 0.25f;
			var xOffset = (_contentArea.x + _contentArea.h);
			Scene.DrawQuad(xOffset + 1, _contentArea.y, _contentArea.w - xOffset, _contentArea.h, m_blockColor, _builder);
		}
		protected override void RenderEvent(TimeSpan _deltatime, rect _contentArea)
		{
			TextureRef texture = m_node.Icon;
			// The icon fills a square inset 3 pixels from the left and 2 from the top, 6 pixels
			// smaller than the row height.
			rect destRect = new rect(_contentArea.x + 3, _contentArea.y + 2, _contentArea.h - 6, _contentArea.h - 6, true);
			rect sourceRect = new rect(0, 0, texture.width, texture.height, true);
			Scene.DrawTexturedQuadRegion(texture, destRect, sourceRect);

			// Shifting the area by the indentation makes the base Label draw its text to the right
			// of the icon and the indent.
			_contentArea.x += m_indentation;
			_contentArea.w -= m_indentation;

			base.RenderEvent(_deltatime, _contentArea);
		}

		private Colour GetColor(DnDWorkspace _workspace, DnDNode _node)
		{
			// The checks set the priority: breakpoint, then apply-to, then the true and false
			// chain colours, and last the node's own style colour.
			if (_node.HasBreakpoint) return new Colour(BreakpointColor);
			if (!_node.ApplyTo.AppliesToSelf) return new Colour(ApplyToColor);
			if (_node.ActionType.HasFlag(eActionType.TRUE_CHAIN)) return new Colour(_workspace.TrueChainColor);
			if (_node.ActionType.HasFlag(eActionType.FALSE_CHAIN)) return new Colour(_workspace.FalseChainColor);
			return new Colour(_node.Styling.Color);
		}

		public override void Destroy()
		{
			// Unhooks the node, window and language handlers added in the constructor, so those
			// objects stop calling into a destroyed entry.
			Language.OnLanguageUpdated.Remove(OnLanguageUpdated);
			if (m_node != null)
			{
				m_node.OnInputAdded.Remove(OnInputAdded);
				m_node.OnInputRemoved.Remove(OnInputRemoved);
				m_node.OnInputChanged.Remove(OnInputChanged);
				m_node.OnNameOverridden.Remove(OnNameOverridden);
				m_node.OnBreakpointChanged.Remove(Refresh);
				m_node.OnNodeDisableChanged.Remove(Refresh);
			}
			if (NodeWindow != null)
			{
				NodeWindow.OnNodeSelectedChange.Remove(OnNodeSelectedChanged);
			}
			base.Destroy();
		}
	}
}
