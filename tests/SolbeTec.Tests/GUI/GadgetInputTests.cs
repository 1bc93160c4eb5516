/*
 * Tests of mouse input as the window manager receives it. Each test places gadgets at fixed
 * native-pixel positions, puts them in a window on its own GuiDesk, feeds HandleMouse and
 * HandleMouseWheel calls, and checks the outcome, often after a layout pass. The cases are clicks
 * on buttons, menu entries, tree expanders, tabs and table rows, clamped wheel scrolling, splitter
 * drags with a minimum, a tooltip's rest delay, and a pan area that only reports its input.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using Xunit;

namespace SolbeTec.Tests.GUI
{
	/// <summary>
	/// Mouse input reaching gadgets through the window manager, as the main loop hands it the
	/// desktop's mouse state each frame: clicks, the wheel and drags.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class GadgetInputTests
	{
		/// <summary>
		/// Place sets position and size in native pixels and returns the same gadget, so building
		/// and placing fit in one expression.
		/// </summary>
		private static T Place<T>(T _gadget, float _x, float _y, float _w, float _h) where T : GUIBase
		{
			_gadget.Left = GUIMeasurement.NativePixels(_x);
			_gadget.Top = GUIMeasurement.NativePixels(_y);
			_gadget.Width = GUIMeasurement.NativePixels(_w);
			_gadget.Height = GUIMeasurement.NativePixels(_h);
			return _gadget;
		}

		[Fact]
		public void ClickReachesTheButtonUnderThePointerInAStackPanel()
		{
			using var desk = new GuiDesk();
			var stack = Place(new StackPanel(), 10, 10, 200, 100);
			var ok = new Button(eButtonFlags.None, "OK", 80, 30);
			// Both buttons go in the stack, and desk.Click(cancel) aims at cancel's own rectangle,
			// so the two counters show which button the press and release reached.
			var cancel = new Button(eButtonFlags.None, "Cancel", 80, 30);
			stack.AddChildGadget(ok);
			stack.AddChildGadget(cancel);
			int okClicks = 0, cancelClicks = 0;
			ok.OnButtonClick.DoEveryTime(() => okClicks++);
			cancel.OnButtonClick.DoEveryTime(() => cancelClicks++);
			desk.Window(stack);

			desk.Click(cancel);
			Assert.Equal((0, 1), (okClicks, cancelClicks));
			// the press also gave it the focus
			Assert.Same(cancel, desk.Manager.ActiveGadget);

			// pressed on the button but let go elsewhere: no click
			rect r = ok.AbsoluteContentRect;
			// The press lands 5 pixels inside ok, the pointer moves to (300, 200) with the button
			// held, and the release happens there; a press that is not also released on ok gives
			// no click, so okClicks stays 0.
			desk.Manager.HandleMouse((int)r.x + 5, (int)r.y + 5, eMouseButtons.Left);
			desk.Manager.HandleMouse(300, 200, eMouseButtons.Left);
			desk.Manager.HandleMouse(300, 200, eMouseButtons.None);
			Assert.Equal(0, okClicks);
		}

		[Fact]
		public void WheelOverAScrollPanelScrollsItsChildrenWithinTheirExtent()
		{
			using var desk = new GuiDesk();
			var panel = Place(new ScrollPanel(), 0, 0, 200, 100);
			var tall = Place(new Button(eButtonFlags.None, "tall"), 0, 0, 100, 400);
			panel.AddChildGadget(tall);
			desk.Window(panel);
			// The panel is 200x100 and its child is 100x400, so the height overflows and the width
			// does not.
			desk.Layout();
			// only the direction that does not fit shows its bar
			Assert.False(panel.ScrollBars[(int)eGUIDirection.Vertical].RequestDisabled);
			Assert.True(panel.ScrollBars[(int)eGUIDirection.Horizontal].RequestDisabled);

			desk.Manager.HandleMouse(50, 50, eMouseButtons.None);
			// One notch down (-1) scrolls by WheelIncrement and moves the child up by the same
			// amount.
			desk.Manager.HandleMouseWheel(-1, 0);
			desk.Layout();
			Assert.Equal(panel.WheelIncrement, panel.VerticalScrollValue);
			Assert.Equal(-panel.WheelIncrement, tall.AbsoluteContentRect.y);

			// A hundred notches would go far past the end, so the value is clamped at 300, the
			// child's 400 less the panel's 100; a hundred notches back then clamp at 0.
			desk.Manager.HandleMouseWheel(-100, 0);
			Assert.Equal(300f, panel.VerticalScrollValue);
			desk.Manager.HandleMouseWheel(100, 0);
			Assert.Equal(0f, panel.VerticalScrollValue);
		}

		[Fact]
		public void RightClickOpensTheContextMenuAndAClickPicksAnEntry()
		{
			using var desk = new GuiDesk();
			var target = Place(new Button(eButtonFlags.None, "target"), 10, 10, 100, 30);
			var menu = new ContextMenu();
			string picked = null;
			// the skin's menu style gives the entries their height
			menu.AddEntry("Cut", () => picked = "Cut").Height = GUIMeasurement.NativePixels(20);
			menu.AddEntry("Paste", () => picked = "Paste").Height = GUIMeasurement.NativePixels(20);
			menu.AttachToGadget(target);
			desk.Window(target);

			// The right click at (60, 25) falls inside the target, placed at (10, 10) with size
			// 100x30, and after layout the menu's top-left sits at the pointer.
			desk.Click(60, 25, eMouseButtons.Right);
			Assert.True(menu.IsActive);
			desk.Layout();
			Assert.Equal((60f, 25f), (menu.AbsoluteContentRect.x, menu.AbsoluteContentRect.y));

			// Picking an entry runs its action and closes the menu.
			desk.Click(menu.RetrieveEntry("Paste"));
			Assert.Equal("Paste", picked);
			Assert.False(menu.IsActive);
		}

		[Fact]
		public void ClickOnAnInactiveMenuEntryPicksNothing()
		{
			using var desk = new GuiDesk();
			var menu = new ContextMenu();
			string picked = null;
			menu.AddEntry("Cut", () => picked = "Cut").Height = GUIMeasurement.NativePixels(20);
			// Cut is switched off before the menu opens at desktop position (20, 20).
			menu.ActivateEntry("Cut", false);
			menu.ActivateMenuAtDesktopPos(20, 20, null);
			desk.Layout();
			desk.Layout();

			desk.Click(menu.RetrieveEntry("Cut"));
			Assert.Null(picked);
			menu.DeactivateMenu();
		}

		[Fact]
		public void ClickOnTheExpandButtonShowsATreeNodesChildren()
		{
			using var desk = new GuiDesk();
			var tree = Place(new TreeView(), 0, 0, 200, 150);
			TreeViewNode a = tree.AddNode(new Label("A"));
			TreeViewNode a1 = tree.AddNode(new Label("A1"), a);
			TreeViewNode b = tree.AddNode(new Label("B"));
			desk.Window(tree);
			desk.Layout();
			float bTop = b.AbsoluteContentRect.y;
			// A collapsed node's child panel is disabled, so A1 takes no room and B sits right
			// below A.
			Assert.True(a.NodePanel.RequestDisabled);

			desk.Click(a.ExpandCollapseNode);
			desk.Layout();
			Assert.True(a.Expanded);
			Assert.False(a.NodePanel.RequestDisabled);
			Assert.True(a1.AbsoluteContentRect.y >= a.NodeRow.AbsoluteContentRect.bottom);
			// Once A is expanded, A1 lies below A's row and B is pushed down by exactly A1's
			// height.
			Assert.Equal(bTop + a1.AbsoluteContentRect.h, b.AbsoluteContentRect.y);
		}

		[Fact]
		public void ClickOnATabShowsItsPanel()
		{
			using var desk = new GuiDesk();
			var tabs = Place(new TabControl(), 0, 0, 300, 200);
			TabItem one = tabs.AddTab(), two = tabs.AddTab();
			foreach (var tab in new[] { one, two })
			{
				tab.Width = GUIMeasurement.NativePixels(60);
				tab.Height = GUIMeasurement.OneHundredPercent;
			}
			TabItem selected = null;
			// selected keeps the last tab the event reports; the first tab added is active before
			// any click.
			tabs.OnTabSelected.DoEveryTime((_control, _tab) => selected = _tab);
			desk.Window(tabs);
			Assert.Same(one, tabs.ActiveTab);

			// The click makes two active, disables one's panel and enables two's, and leaves only
			// two pressed.
			desk.Click(two);
			Assert.Same(two, tabs.ActiveTab);
			Assert.Same(two, selected);
			Assert.True(one.TabPanel.RequestDisabled);
			Assert.False(two.TabPanel.RequestDisabled);
			Assert.True(two.Pressed && !one.Pressed);

			// a click on the tab already shown keeps it shown
			desk.Click(two);
			Assert.Same(two, tabs.ActiveTab);
			Assert.True(two.Pressed);
		}

		[Fact]
		public void DraggingAGridSplitterResizesTheColumnsBesideIt()
		{
			using var desk = new GuiDesk();
			var grid = Place(new Grid(3, 1, "grid"), 0, 0, 300, 100);
			// The columns are 100px, a 4px splitter column and a star column that takes the rest:
			// 300 - 100 - 4 = 196.
			grid.GridColumnLayout = GridLayout.StringsToArray("100px", "4px", "1*");
			grid.GridRowLayout = GridLayout.StringsToArray("1*");
			GridSplitter splitter = grid.AddSplitter(eGUIDirection.Vertical, 0, 1);
			int moves = 0;
			splitter.OnSplitterMoved.DoEveryTime(() => moves++);
			desk.Window(grid);
			Assert.Equal(100f, grid.ColumnPixels[0]);

			// The press at x=102 lands in the splitter column (100 to 104); the drag 30 pixels
			// right to 132 widens column 0 to 130, shrinks the star column to 300 - 130 - 4 = 166,
			// and moves cell (0, 1) to start at x=130.
			desk.Manager.HandleMouse(102, 50, eMouseButtons.Left);
			desk.Manager.HandleMouse(132, 50, eMouseButtons.Left);
			desk.Manager.HandleMouse(132, 50, eMouseButtons.None);
			desk.Layout();
			Assert.True(moves > 0);
			Assert.Equal(130f, grid.ColumnPixels[0]);
			Assert.Equal(166f, grid.ColumnPixels[2]);
			Assert.Equal(130f, grid.RetrieveGridCell(0, 1).AbsoluteContentRect.x);

			// a drag past the splitter's minimum stops there
			splitter.MinPixelSize = 50;
			// The drag from 132 to x=2 would leave column 0 at about 0, but it stops at
			// MinPixelSize, 50.
			desk.Manager.HandleMouse(132, 50, eMouseButtons.Left);
			desk.Manager.HandleMouse(2, 50, eMouseButtons.Left);
			desk.Manager.HandleMouse(2, 50, eMouseButtons.None);
			desk.Layout();
			Assert.Equal(50f, grid.ColumnPixels[0]);
		}

		[Fact]
		public void AButtonsToolTipShowsOnceTheMouseRestsOnIt()
		{
			using var desk = new GuiDesk();
			var save = Place(new Button(eButtonFlags.None, "Save", 80, 30), 10, 10, 80, 30);
			save.ToolTipCaption = "Saves the file";
			desk.Window(save);
			// frames as the main loop runs them, the mouse on the button; the button's delay is half a second
			void Frame(int _x)
			{
				// Each frame advances 300 ms, puts the mouse at (_x, 20) and then runs the pass
				// after input.
				desk.Manager.PreProcess(System.TimeSpan.FromMilliseconds(300));
				desk.Manager.HandleMouse(_x, 20, eMouseButtons.None);
				desk.Manager.PostInput();
			}
			// While the pointer keeps moving (x of 20, 30, 40, 50), no tooltip appears.
			for (int x = 20; x < 60; x += 10)
				Frame(x);
			Assert.Null(save.ToolTipInfo.ToolTip);
			// Four frames at x=60 keep the pointer on one spot for 1.2 seconds, past the button's
			// delay.
			for (int i = 0; i < 4; i++)
				Frame(60);
			Assert.True(save.ToolTipInfo.ToolTip?.IsShowing);
		}

		[Fact]
		public void AnInputOnlyPanAreaReportsWheelInputAndKeepsItsView()
		{
			using var desk = new GuiDesk();
			var pan = new PanArea { InputOnlyMode = true, AltZoom = true };
			pan.Width = GUIMeasurement.NativePixels(200);
			pan.Height = GUIMeasurement.NativePixels(100);
			var panned = new List<(float, float)>();
			var zoomed = new List<(float, bool)>();
			pan.OnPanInput.DoEveryTime((float _x, float _y) => panned.Add((_x, _y)));
			pan.OnZoomInput.DoEveryTime((float _zoom, bool _alt) => zoomed.Add((_zoom, _alt)));
			desk.Window(pan);
			desk.Layout();

			// A plain notch reports a pan of (0, WheelScrollIncrement); with AltMod in the mouse
			// state, the next notch reports a zoom of WheelZoomIncrement flagged as alt.
			desk.Manager.HandleMouse(50, 50, eMouseButtons.None);
			desk.Manager.HandleMouseWheel(-1, 0);
			desk.Manager.HandleMouse(50, 50, eMouseButtons.AltMod);
			desk.Manager.HandleMouseWheel(1, 0);
			desk.Manager.HandleMouse(50, 50, eMouseButtons.None);

			Assert.Equal(new[] { (0f, pan.WheelScrollIncrement) }, panned);
			Assert.Equal(new[] { (pan.WheelZoomIncrement, true) }, zoomed);
			// In input-only mode the area just reports, so its own scroll value and zoom stay at 0
			// and 1.
			Assert.Equal(0f, pan.VerticalScrollValue);
			Assert.Equal(1f, pan.Zoom);
			pan.Destroy();
		}

		[Fact]
		public void AButtonClickedWithThePointerStayingOnItShowsItsOverIcon()
		{
			using var desk = new GuiDesk();
			var tool = Place(new Button(eButtonFlags.None, "Tool"), 10, 10, 80, 30);
			tool.UpIcon = "up.png";
			tool.DownIcon = "down.png";
			tool.OverIcon = "over.png";
			desk.Window(tool);

			// The press and release both land on the button and the pointer stays there, so it
			// shows OverIcon, not Up or Down.
			desk.Click(tool);
			Assert.Equal("over.png", tool.Icon);
		}

		[Fact]
		public void ClickingAnotherTableRowTakesTheSelectedStyleFromTheFirst()
		{
			using var desk = new GuiDesk();
			var table = Place(new TableListBox { SelectedRowStyle = "row_selected", HighlightedRowStyle = "row_over" }, 0, 0, 200, 100);
			TableRow first = table.AddRow(new GUIBase[] { new Label("first") }, null);
			TableRow second = table.AddRow(new GUIBase[] { new Label("second") }, null);
			// Each row is 20 px high, so both fit inside the 100 px table and each can be clicked.
			first.Height = second.Height = GUIMeasurement.NativePixels(20);
			desk.Window(table);

			desk.Click(first);
			desk.Click(second);
			// The second click replaces the selection rather than adding to it: second takes
			// row_selected, and first goes back to extension_tablegadget_row_even rather than the
			// highlight style.
			Assert.Equal(new GUIBase[] { second }, table.GadgetSelections);
			Assert.Equal("row_selected", second.StyleName);
			Assert.Equal("extension_tablegadget_row_even", first.StyleName);
		}
	}
}
