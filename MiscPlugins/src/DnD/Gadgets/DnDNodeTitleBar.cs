/*
 * Turns pointer and keyboard input on a DnD node's title bar into node actions (collapse, delete,
 * apply-to selection, dragging, reordering) and draws the coloured overlay and title text. A press
 * records the click point and starts m_reorderTimer. If the pointer moves before the timer
 * elapses, the node window raises OnNodeBeginReorder. Once it elapses, m_canDrag is set, and each
 * move shifts the window's Top and Left and raises OnNodeMoved. Release reports to the workspace
 * and clears the drag state. Changes to the node window's IsSelected, IsCollapsed and Node
 * properties reach this bar through PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Timers;
using SolbeTec.Resources;
using SolbeTec.Plugins.MiscPlugins.DnD.Utils;
using ListViewItem = SolbeTec.GUI.Gadgets.ListViewItem;
namespace SolbeTec.Plugins.MiscPlugins.DnD.Gadgets
{
	// Handles all input for dragging nodes around, as well as rendering
	// the title text.
	public class DnDNodeTitleBar : GUIBase
	{
        /// <summary>
        /// Both hotkeys are looked up by name once and shared by every title bar, so
        /// TitleBar_OnKeyPressed can keep focus navigation from being forwarded to the workspace.
        /// </summary>
        static Hotkey FlowForwardHotkey { get; } = KeyboardShortcutManager.GetHotkeyByName("Move Focus Next");
        static Hotkey FlowBackwardHotkey { get; } = KeyboardShortcutManager.GetHotkeyByName("Move Focus Previous");
        /// <summary>
        /// Drawn inset over the bar and tinted with the node's colour; its style switches between
        /// selected and unselected in NodeWindow_PropertyChanged.
        /// </summary>
        private readonly GUIBase m_overlay = new GUIBase() {StyleName = "dnd_node_titlebar_color"};
        /// <summary>
        /// One-shot timer (Repeats is false) started on a left press; when it elapses the node
        /// becomes freely draggable instead of starting a reorder.
        /// </summary>
        private readonly DranoTor m_reorderTimer = new DranoTor();
		private readonly Image m_collapseIcon = new Image() {StyleName = "dnd_node_collapse"};
		private readonly Image m_removeIcon = new Image() {StyleName = "dnd_node_remove"};
		/// <summary>
		/// Assigned only in the constructor, and only for editable nodes whose action properties
		/// include ApplyTo; otherwise it stays null and the apply-to hit test is skipped.
		/// </summary>
		private readonly Image m_applyToIcon;
		/// <summary>
		/// Minimum height saved on collapse and restored on expand, because collapsing drops the
		/// window's MinHeight to zero.
		/// </summary>
		private float m_nodeMinHeight;
		private DnDNodeWindow m_nodeWindow;
		private bool m_selectedThisFrame;
		private bool m_canDrag;
		/// <summary>
		/// Null when no left press is in progress; otherwise the pointer position used as the
		/// origin for drag deltas, moved along as the node is dragged.
		/// </summary>
		private point m_clickPoint = null;
		/// <summary>
		/// Last applied drag delta per axis, added into the next delta; reset to zero on release
		/// after a drag.
		/// </summary>
		private float m_previousDeltaX = 0;
		private float m_previousDeltaY = 0;

        [CSS("show_numbering", "whether to show numbering for the title bar")]
        public bool ShowNumbering { get; set; }

        [CSS("number_format", "the numbering format for the title bar")]
		public string NumberingFormat { get; set; }

        [CSS("applyto_highlight", "the color used to highlight the current apply to selection")]
        public Colour ApplyToHighlight { get; set; }

        [CSS("title_left_margin", "the left margin of the title")]
		public GUIAlignmentInput TitleLeftMargin { get; set; }

		/// <summary>
		/// Used as the base margin when the node has neither a chain nor a layout, since no
		/// collapse icon is added then.
		/// </summary>
		[CSS("title_left_margin_no_collapse", "the left margin of the title when the node cannot collapse")]
		public GUIAlignmentInput TitleLeftMargin_NoCollapse { get; set; }

        [CSS("font", "the title font")]
        public FontTTF TitleFont { get; set; }

        [CSS("icon_color", "the icon color")]
        public Colour IconColor { get; set; }

        /// <summary>
        /// Read-only state is taken from the node window on each access rather than cached.
        /// </summary>
        private bool ReadOnly => NodeWindow.ReadOnly;

		/// <summary>
		/// Setting this moves the PropertyChanged subscription from the old window to the new one;
		/// setting null destroys the title bar instead of subscribing.
		/// </summary>
		private DnDNodeWindow NodeWindow
		{
			get { return m_nodeWindow; }
			set
			{
				if(m_nodeWindow != null)
				{
					m_nodeWindow.PropertyChanged -= NodeWindow_PropertyChanged;
				}
				
				m_nodeWindow = value;

				if(value == null)
				{
					Destroy();
					return;
				}
				
				value.PropertyChanged += NodeWindow_PropertyChanged;
			}
		}

		/// <summary>
		/// Assigns NodeWindow first so PropertyChanged is hooked before any handlers run. Icons are
		/// added as child gadgets: collapse only for chained or laid-out nodes, and remove and
		/// apply-to only when editable.
		/// </summary>
		public DnDNodeTitleBar(DnDNodeWindow _nodeWindow) : base("dnd_node_titlebar")
		{
			NodeWindow = _nodeWindow;
			StyleName = "dnd_node_titlebar";
			OnRender.DoEveryTime(RenderTitleBar);
			DnDModule.OnPreferencesChanged.DoEveryTime(PrefsChanged);
			m_reorderTimer.Repeats = false;
			m_reorderTimer.OnElapse.DoEveryTime(ReorderTimerElapsed);
			OnMouseDown.DoEveryTime(TitleBar_OnMouseDown);
			OnMouseOver.DoEveryTime(TitleBar_OnMouseOver);
			OnMouseUp.DoEveryTime(TitleBar_OnMouseUp);
			OnKeyPressed.DoEveryTime(TitleBar_OnKeyPressed);

			// only add the collapse icon if the node is inside a chain or able to collapse
            if (_nodeWindow.HasChain || _nodeWindow.Node.HasLayout)
			{
				AddChildGadget(m_collapseIcon, -1);
				m_collapseIcon.OnMouseUp.DoEveryTime(OnCollapseClicked);
				// Focus-accept toggles collapse just like a click, so keyboard users can collapse
				// or expand the node.
				m_collapseIcon.OnFocusAccept.DoEveryTime(() => SetCollapsed(!NodeWindow.IsCollapsed));
			}
			else
			{
				// if node can't collapse, just use the normal left margin as the base
				TitleLeftMargin = new GUIAlignmentInput(TitleLeftMargin_NoCollapse);
			}

			if(!ReadOnly)
			{
				// Bitwise test of the ApplyTo flag; nodes without it get no apply-to icon.
				if((m_nodeWindow.Node.ActionProperties & eActionProperties.ApplyTo) != 0)
				{
					m_applyToIcon = new Image() {StyleName = "dnd_node_applyto"};
					AddChildGadget(m_applyToIcon, -1);
					m_applyToIcon.OnMouseUp.DoEveryTime((_mousex, _mousey, _buttons) => ShowApplyTo());
					m_applyToIcon.OnFocusAccept.DoEveryTime(ShowApplyTo);
				}

				AddChildGadget(m_removeIcon, -1);
				m_removeIcon.OnMouseUp.DoEveryTime(OnRemoveClicked);
				m_removeIcon.OnFocusAccept.DoEveryTime(RemoveNode);
			}
		}

		/// <summary>
		/// Draws the bar's own content, then the overlay, then the title through
		/// DnDTitleBarRenderer.
		/// </summary>
		void RenderTitleBar(TimeSpan _deltatime, rect _contentarea)
		{
			RenderContent(_deltatime,_contentarea);
			// render the overlay fade
			if(!m_overlay.Destroyed)
			{
				// Inset by one pixel on every side, so a bar of width 100 gets an overlay 98 wide
				// starting at x + 1.
				var rect = new rect(_contentarea);
				rect.x     += 1;
				rect.w     -= 2;
				rect.y     += 1;
				rect.h     -= 2;
				m_overlay.ContentColour = NodeWindow.Node.Styling.Color;
				m_overlay.RenderContent(_deltatime, rect);
			}
			// offset the title by its left margin
			float xoffset = TitleLeftMargin !=null ? TitleLeftMargin.value : 0f;
			// Sets the title's x position to the left margin, or 0 when no margin is styled.
			_contentarea.x = xoffset;
			DnDTitleBarRenderer.Render(NodeWindow.Node, TitleFont, IconColor, _contentarea);
			_contentarea.x -= xoffset;
		}

        /// <summary>
        /// Starts from the module's shared context menu and appends a separator, a pan-to entry and
        /// a help entry, showing each hotkey's name when one exists.
        /// </summary>
        public ContextMenu CreateContextMenu()
        {
	        var cMenu = DnDModule.CreateContextMenu(m_nodeWindow.Module);
            cMenu.AddSeparator();
            var panto = (Button)cMenu.AddLocalisedEntry("GMLVisualNodeWindow_CMenu_PanToThis", null, KeyboardShortcutManager.GetHotkeyByName("Pan To")?.Name, null);
            // Instead of a callback, the pan-to entry sends the "dnd_editor_panto" command to the
            // menu's owner.
            panto.ThrowCommandToOwner = true;
            panto.ClickCommand = "dnd_editor_panto";
            var hotkey = KeyboardShortcutManager.GetHotkeyByName("Open Manual");
            cMenu.AddLocalisedEntry("GMLVisualNodeWindow_CMenu_Help", null, hotkey?.Name, m_nodeWindow.OpenManualPage);
            return cMenu;
        }

		/// <summary>
		/// Width is title text plus 8 DPI-scaled pixels, plus the left margin, plus twice the
		/// header height, but never below the workspace minimum. Example at scale 1: text 100,
		/// margin 20 and header 24 give 100 + 8 + 20 + 48 = 176; with a minimum of 150 the result
		/// is 176.
		/// </summary>
		public float GetMinimumWidth()
		{
			TitleFont.MeasureString(NodeWindow.Node.OverriddenName ?? Language.GetString(NodeWindow.Node.Name), out float w, out float h);
			w += 8*GUILayout.DPIPixelToScreenConversion;
            if (TitleLeftMargin!=null) w += TitleLeftMargin.value;
			if(NodeWindow.HeaderHeight!=null) w += NodeWindow.HeaderHeight.value*2;
			return Math.Max(w, m_nodeWindow.Module.Workspace.NodeMinWidth.value);
		}

		/// <summary>
		/// Runs once per press when the timer elapses; read-only nodes never become draggable.
		/// </summary>
		private void ReorderTimerElapsed()
		{
			m_canDrag = !ReadOnly;
		}

		/// <summary>
		/// Keeps the timer's duration in step with the drag-time preference; a press also reloads
		/// it from DnDModule.Preferences.
		/// </summary>
		private void PrefsChanged(DnDModule.DnDPreferences _prefs)
		{
			if(m_reorderTimer != null)
			{
				m_reorderTimer.Duration = _prefs.DragTime;
			}
		}

		private void TitleBar_OnKeyPressed(char _key)
		{
			// While either focus-navigation hotkey is held, the key is not forwarded, so focus
			// moves stay with the title bar.
			if(!(KeyboardShortcutManager.IsHotkeyPressed(FlowForwardHotkey) || KeyboardShortcutManager.IsHotkeyPressed(FlowBackwardHotkey)))
			{
				// pass keyboard shortcuts up to the workspace so keyboard controls continue to work while a node is focused
				m_nodeWindow.Module.Workspace.Workspace_OnKeyPressed(_key);
			}
		}
  		
		/// <summary>
		/// A left press is first hit-tested against the collapse, apply-to and remove regions; a
		/// hit runs that action and returns before the workspace sees the press. Otherwise the
		/// workspace is told of the press, and a left press records the click point and, for
		/// editable nodes, starts the reorder timer.
		/// </summary>
		private void TitleBar_OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// not precise so if already resizing the node ignore all input on the title bar
			if(m_nodeWindow.IsResizing || m_nodeWindow.IsReordering) return;
			
			var leftMouseDown = _buttons.HasFlag(eMouseButtons.Left);
			
            if (!m_nodeWindow.IsResizing && leftMouseDown)
            {
	            // The collapse region runs from the bar's left edge to twice the icon's left
	            // offset plus its width, so the gap before the icon also counts.
	            if(_mousex < (m_collapseIcon.MarginRenderRect.left * 2 + m_collapseIcon.MarginRenderRect.w))
				{
					SetCollapsed(!m_nodeWindow.IsCollapsed);
					return;
				}

				if (!ReadOnly)
				{
					// The apply-to region starts one icon width before the apply-to icon's left
					// edge and ends one icon width before the remove icon's left edge.
					if(m_applyToIcon != null && _mousex > m_applyToIcon.MarginRenderRect.left - m_applyToIcon.MarginRenderRect.w &&
					   _mousex < m_removeIcon.MarginRenderRect.left - m_removeIcon.MarginRenderRect.w)
					{
						ShowApplyTo();
						return;
					}
					
					// Anything right of the apply-to region's end, that is from one icon width
					// before the remove icon, deletes the node.
					if(_mousex > m_removeIcon.MarginRenderRect.left - m_removeIcon.MarginRenderRect.w)
					{
						RemoveNode();
						return;
					}
				}
            }
			
			// Selection and other workspace handling happen for every press that reaches this
			// point, including right and middle presses.
			m_nodeWindow.Module.Workspace.NodeMouseDown(m_nodeWindow, _buttons);

			if(leftMouseDown)
			{
				m_clickPoint = new point(_mousex,_mousey);
				
				if (!ReadOnly)
				{
					m_reorderTimer.Duration = DnDModule.Preferences.DragTime;
					m_reorderTimer.Start();
				}
			}
		}

		/// <summary>
		/// A right release opens the context menu and skips all drag bookkeeping; otherwise the
		/// workspace is told whether the node was dragged, and the press state is cleared.
		/// </summary>
		private void TitleBar_OnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// show context menu immediately (no drag shenanigans)
			if (SysFlags.HasFlag(eSystemFlags.Mouse_Right) && !_buttons.HasFlag(eMouseButtons.Middle))
			{
				m_nodeWindow.IsSelected = true;
				ContextMenu?.Destroy();
				ContextMenu = CreateContextMenu();
				ContextMenu.ActivateMenuAtDesktopPos(SolbeTec.IDE.WindowManager.MouseX, SolbeTec.IDE.WindowManager.MouseY, this, false);
				return;
			}
            
			// Counts as a drag only for a selected node whose pointer ended at least one pixel
			// from the click point on either axis.
			bool hasDraggedNode = m_nodeWindow.IsSelected && m_clickPoint != null && (Math.Abs(m_clickPoint.x - _mousex) >= 1 || Math.Abs(m_clickPoint.y - _mousey) >= 1);
			
			m_nodeWindow.Module.Workspace.NodeMouseUp(m_nodeWindow, _buttons, hasDraggedNode);
			
			m_selectedThisFrame = false;

			// Releasing before the timer elapses stops it, so a plain click never enables free
			// dragging.
			if(!ReadOnly && m_reorderTimer.IsTicking)
				m_reorderTimer.Stop();
			
			m_clickPoint = null;

			// The drag deltas are reset only when a free drag had been enabled.
			if(!m_canDrag) return;
			m_canDrag = false;
			m_previousDeltaX = m_previousDeltaY = 0;
		}

		/// <summary>
		/// Only acts while a press is recorded on a selected, editable node that is not already
		/// reordering.
		/// </summary>
		private void TitleBar_OnMouseOver(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if(ReadOnly) return;
			
			if (m_clickPoint == null || m_nodeWindow.IsReordering || !m_nodeWindow.IsSelected) return;

			// Example: click at y 10, pointer at 15 gives yDelta 5; Top grows by 5, the click
			// point becomes 15 and the previous delta 5. A next move to 17 gives 17 − 15 + 5 = 7.
			float yDelta = _mousey - m_clickPoint.y + m_previousDeltaY;
			float xDelta = _mousex - m_clickPoint.x + m_previousDeltaX;

			if (m_canDrag)
			{
				if(yDelta != 0)
				{
					m_nodeWindow.Top = new GUIAlignmentInput(m_nodeWindow.Top.value + yDelta, eGUIAlignmentMode.Pixel);
					m_clickPoint.y =_mousey;
					m_previousDeltaY = yDelta;
					// Any real movement stops the timer so it cannot switch modes partway through
					// a drag.
					if (m_reorderTimer.IsTicking) m_reorderTimer.Stop();
				}
				
				if(xDelta != 0)
				{
					m_nodeWindow.Left = new GUIAlignmentInput(m_nodeWindow.Left.value + xDelta, eGUIAlignmentMode.Pixel);
					m_clickPoint.x =_mousex;
					m_previousDeltaX = xDelta;
					if (m_reorderTimer.IsTicking) m_reorderTimer.Stop();
				}
				
				if((xDelta != 0 || yDelta != 0) && m_nodeWindow.OnNodeMoved.HasListeners)
				{
					m_nodeWindow.OnNodeMoved.Throw(m_nodeWindow,xDelta,yDelta);
				}
			}
			// Before the timer elapses, any movement hands the node to the reorder logic through
			// OnNodeBeginReorder instead of moving it.
			if (!m_canDrag)
			{
				// throw the event as long as xdelta or ydelta aren't zero
				if ((xDelta != 0 || yDelta != 0) && m_nodeWindow != null && !m_nodeWindow.Destroyed && m_nodeWindow.OnNodeBeginReorder.HasListeners)
				{
					m_nodeWindow.OnNodeBeginReorder.Throw(m_nodeWindow, new object[0]);
				}
			}
		}

		/// <summary>
		/// Ignored while resizing, and ignored when the release point lies outside the remove
		/// icon's content rectangle.
		/// </summary>
		private void OnRemoveClicked(float _mousex, float _mousey, eMouseButtons _buttons)
		{
            if (m_nodeWindow.IsResizing) return;
            
            // Releasing outside the icon cancels the removal, so a press that strays off it does
            // nothing.
            if(!m_removeIcon.RelativeContentRect.Contains(new point(_mousex, _mousey))) return;
            
            RemoveNode();
		}

		/// <summary>
		/// Deletion waits for the workspace's confirmation dialog; editable nodes only.
		/// </summary>
		private void RemoveNode()
		{
			if(ReadOnly) return;
			if (m_nodeWindow != null)
			{
				m_nodeWindow.Module.Workspace.ShowDeleteDialog(() =>
				{
					// Checked again inside the callback because the node window or this bar may
					// have been destroyed while the dialog was open.
					if (m_nodeWindow == null || Destroyed) return;
					if (m_nodeWindow.ParentChain != null)
					{
						m_nodeWindow.ParentChain.RemoveNode(m_nodeWindow);
					}
					// Focus goes to the workspace before the window is destroyed so keyboard input
					// keeps a live target.
					m_nodeWindow.Module.Package.WindowManager.SetFocus(m_nodeWindow.Module.Workspace);
					m_nodeWindow.Destroy();
					Destroy();
				});
			}
		}

		/// <summary>
		/// Lists self, other and all followed by every object resource, highlights the current
		/// target, and opens the shared apply-to explorer with a one-shot handler for the choice.
		/// </summary>
		private void ShowApplyTo()
        {
            if (ReadOnly) return;
            List<ListViewItem> options = new List<ListViewItem>();

			var itemSelf = new ListViewItem("DnD/icon_self.png", "GMLVisualModule_ApplyTo_Self");
			var itemOther = new ListViewItem("DnD/icon_other.png", "GMLVisualModule_ApplyTo_Other");
			var itemAll = new ListViewItem("DnD/icon_all.png", "GMLVisualModule_ApplyTo_All");

			options.Add(itemSelf);
			options.Add(itemOther);
			options.Add(itemAll);

			var usingResource = NodeWindow.Node.ApplyTo.ApplyToResource;
			bool foundResource = false;
			foreach(var item in ResourcesHelper.BuildResourceListView(new ResourceListViewParams(NodeWindow.Module, new[] { typeof(GMObject) }), null))
			{
                options.Add(item);
				// Resources are matched by reference on the item tag, and only the first match is
				// highlighted.
				if(usingResource && !foundResource && item.Tag == (object)NodeWindow.Node.ApplyTo.Resource)
				{
					item.HighlightColor = ApplyToHighlight;
					foundResource = true;
				}
			}

			// Without a resource target, the current expression is highlighted only if it is
			// exactly "self", "other" or "all".
			if(!usingResource)
			{
				if(NodeWindow.Node.ApplyTo.Expression == "self")
				{
					itemSelf.HighlightColor = ApplyToHighlight;
				}
				else if(NodeWindow.Node.ApplyTo.Expression == "other")
				{
					itemOther.HighlightColor = ApplyToHighlight;
				}
				else if(NodeWindow.Node.ApplyTo.Expression == "all")
				{
					itemAll.HighlightColor = ApplyToHighlight;
				}
			}

			// Registered with DoOnce so each opening of the explorer applies at most one choice to
			// this node.
			DnDModule.ApplyToExplorer.OnApplyTo.DoOnce((_type, _data) => {
				switch (_type)
				{
					case eApplyToInput.Expression:
						NodeWindow.Node.ApplyTo.Expression = (string) _data;
						break;
					case eApplyToInput.Item:
						var item = (ListViewItem) _data;
						// The three fixed items are recognised by reference and map back to their
						// expression strings; any other item is treated as a resource through its
						// tag.
						if (item == itemSelf)
						{
							NodeWindow.Node.ApplyTo.Expression = "self";
						}
						else if (item == itemOther)
						{
							NodeWindow.Node.ApplyTo.Expression = "other";
						}
						else if (item == itemAll)
						{
							NodeWindow.Node.ApplyTo.Expression = "all";
						}
						else
						{
							NodeWindow.Node.ApplyTo.Resource = item.Tag as ResourceBase;
						}
						
						break;
				}
			});
            // The node's localised name is passed as the explorer's single extra argument.
            DnDModule.ApplyToExplorer.Activate(NodeWindow.Node.ApplyTo, options, new []{ Language.GetString(NodeWindow.Node.Name) });
		}

		private void OnCollapseClicked(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if(m_nodeWindow.IsResizing) return;

			SetCollapsed(!m_nodeWindow.IsCollapsed);
		}

		/// <summary>
		/// Does nothing when the state already matches. For laid-out nodes it shrinks the window to
		/// header height plus drop shadow, or restores the saved minimum and actual height; other
		/// nodes only swap the icon style.
		/// </summary>
		public void SetCollapsed(bool _collapsed)
		{
			if(m_nodeWindow.IsCollapsed == _collapsed) return;

			var prevheight = m_nodeWindow.Height.value;
			
			if(m_nodeWindow.Node.HasLayout)
			{
				if(_collapsed)
				{
					m_nodeMinHeight = m_nodeWindow.MinHeight.value;
					m_nodeWindow.MinHeight = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);
					m_nodeWindow.Height = new GUIAlignmentInput(m_nodeWindow.HeaderHeight.value + m_nodeWindow.DropshadowOffset, eGUIAlignmentMode.Pixel);
					m_collapseIcon.StyleName = "dnd_node_expand";
				}
				else
				{
					m_nodeWindow.MinHeight = new GUIAlignmentInput(m_nodeMinHeight, eGUIAlignmentMode.Pixel);
					m_nodeWindow.Height = new GUIAlignmentInput(m_nodeWindow.ActualHeight, eGUIAlignmentMode.Pixel);
					m_collapseIcon.StyleName = "dnd_node_collapse";
				}
			}
			else
			{
				m_collapseIcon.StyleName = _collapsed ? "dnd_node_expand" : "dnd_node_collapse";
			}

			m_nodeWindow.IsCollapsed = _collapsed;

			if(m_nodeWindow.OnNodeCollapseChanged.HasListeners && !m_nodeWindow.RestoringLayout)
			{
				// Listeners get the height change, such as 28 − 120 = −92 when a 120-pixel node
				// collapses to a 24 header plus a 4 shadow; nothing is raised while the layout is
				// being restored.
				m_nodeWindow.OnNodeCollapseChanged.Throw(m_nodeWindow,new object[]{m_nodeWindow.Height.value-prevheight});
			}
		}

		private void NodeWindow_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
		{
			switch(_e.PropertyName)
			{
				case nameof(DnDNodeWindow.Node):
				case nameof(DnDNodeWindow.IsCollapsed):
					SetCollapsed(m_nodeWindow.IsCollapsed);
					break;
				case nameof(DnDNodeWindow.IsSelected):
					// Swapping the overlay style and setting RequireRender makes the selection
					// highlight show on the next frame.
					m_overlay.StyleName = m_nodeWindow.IsSelected ? "dnd_node_titlebar_color_selected" : "dnd_node_titlebar_color";
					RequireRender = true;
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Removes the preferences handler registered in the constructor so preference changes no
		/// longer call into a destroyed title bar.
		/// </summary>
		public override void Destroy()
		{
			base.Destroy();
			DnDModule.OnPreferencesChanged.Remove(PrefsChanged);
		}
	}
}
