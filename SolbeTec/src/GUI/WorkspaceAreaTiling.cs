/*
 * Arranges a desktop's tabbed tiles in a grid; each tile is a TabControl whose tabs usually hold a
 * WorkspaceArea. WorkspaceAreaTilingManager owns the grid and the tile list. It adds tiles by
 * inserting a column or row with a splitter, and it tracks the active tile and active workspace
 * tab, raising OnTileFocusChange when the tile changes. WorkspaceAreaTile builds each tile's
 * TabControl, wires tab drag-and-drop between workspace controls, numbers tab titles and adds
 * split/close menu entries. When a last tab goes, it closes a split, closes a secondary desktop or
 * adds a fresh WorkspaceArea. Its helpers find a gadget's manager through the gadget's desktop
 * chrome.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Layout;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.User;

namespace SolbeTec.GUI
{
	public sealed class WorkspaceAreaTilingManager
	{
		public Grid Grid => grid;

		private TabControl activeTile;
		public TabControl ActiveTile
		{
			get => activeTile;
			private set
			{
				// Returning early keeps focus events from firing when the tile is unchanged.
				if (activeTile == value)
				{
					return;
				}

				// The old tile is told false before the new tile is told true; either may be null,
				// for example on the first AddTile or in Reset.
				OnTileFocusChange.Throw(activeTile, false);
				OnTileFocusChange.Throw(value, true);
				activeTile = value;
			}
		}

		/// <summary>
		/// A new list is built on each call, flattening every tile's tabs in tile order.
		/// </summary>
		public IReadOnlyList<TabItem> AllTabItems => tiles.SelectMany(x => x.TabItems).ToList();

		public TabItem ActiveTab => ActiveTile?.ActiveTab;

		private TabItem activeWorkspace;
		public TabItem ActiveWorkspace
		{
			// When no workspace tab is recorded, the first tab in the active tile whose panel
			// holds a WorkspaceArea is used.
			get => activeWorkspace ?? ActiveTile?.TabItems.FirstOrDefault(IsTabItemWorkspaceArea);
			set
			{
				if (value == null)
				{
					activeWorkspace = null;
					return;
				}

				// Non-workspace tabs are ignored, so the previous value stays.
				if (IsTabItemWorkspaceArea(value))
				{
					activeWorkspace = value;
				}
			}
		}

		public delegate void TileFocusCallback(TabControl tile, bool focus);
		public WeakEventStruct<TileFocusCallback> OnTileFocusChange = new();

		private readonly List<TabControl> tiles = new();
		private readonly Grid grid;

		public WorkspaceAreaTilingManager()
		{
			grid = new(1, 1, "grid_container")
			{
				Width = GUIMeasurement.Percentage(100f),
				Height = GUIMeasurement.Percentage(100f),
				WidthFlags = eGUIAlignmentFlags.ScaleToFit,
				HeightFlags = eGUIAlignmentFlags.ScaleToFit,
			};
			grid.GridColumnLayout[0] = new GridLayout(1f, eGridLayoutMode.RemainderProportion);
			grid.GridRowLayout[0] = new GridLayout(1f, eGridLayoutMode.RemainderProportion);

			WindowManager.OnFocusChange.DoEveryTime(OnFocusChange);

			// Unsubscribing when the grid is destroyed stops the window manager from calling into
			// this manager afterwards.
			grid.OnDestroyed.DoOnce(_g =>
			{
				WindowManager.OnFocusChange.Remove(OnFocusChange);
			});
		}

		private void OnFocusChange(GUIBase _gadget, GUIBase _window)
		{
			// Walks up from the focused gadget, or from the window when no gadget is given. The
			// first ancestor TabControl that is one of the tiles becomes active, and other
			// TabControls are passed over.
			for (GUIBase g = _gadget ?? _window; g != null; g = g.parent)
			{
				if (g is TabControl tabCon)
				{
					TabControl tile = tiles.FirstOrDefault(_tile => _tile == tabCon);
					if (tile != null)
					{
						ActiveTile = tile;
						return;
					}
				}
			}
		}

		/// <summary>
		/// An origin of -1 appends at the end. On a 1x1 grid, Vertical with defaults inserts column
		/// 1 and places the tile there spanning all rows. Total puts the tile in cell 0,0 with no
		/// new column. Any other direction fills an existing cell using that cell's recorded span,
		/// or 1x1. A layoutRestore call leaves the tile without its default WorkspaceArea tab.
		/// </summary>
		public TabControl AddTile(eGUIDirection direction, int originCol = -1, int originRow = -1, bool layoutRestore = false)
		{
			int col = originCol == -1 ? grid.NumColumns : originCol;
			int row = originRow == -1 ? grid.NumRows : originRow;

			TabControl tiledTabControl = WorkspaceAreaTile.CreateTiledTabControl();
			tiles.Add(tiledTabControl);

			ActiveTile = tiledTabControl;

			// Every tile subscribes to the shared event and toggles its focus frame only when it
			// is the sender.
			OnTileFocusChange.DoEveryTime((TabControl sender, bool hasFocus) =>
			{
				if (tiledTabControl == sender)
				{
					tiledTabControl.AllowRenderFocusFrame = hasFocus;
				}
			});

			if (direction == eGUIDirection.Vertical)
			{
				grid.InsertColumn(col, new GridLayout(1f, eGridLayoutMode.RemainderProportion));
				grid.AddSplitter(direction, 0, col, grid.NumRows, 1);

				grid.AddChildGadget(tiledTabControl, 0, col, grid.NumRows, 1);

				if (!layoutRestore)
				{
					WorkspaceAreaTile.AddTiledTab(tiledTabControl, new WorkspaceArea());
				}
			}
			else if (direction == eGUIDirection.Horizontal)
			{
				grid.InsertRow(row, new GridLayout(1f, eGridLayoutMode.RemainderProportion));
				grid.AddSplitter(direction, row, 0, 1, grid.NumColumns);
				grid.AddChildGadget(tiledTabControl, row, 0, 1, grid.NumColumns);

				if (!layoutRestore)
				{
					WorkspaceAreaTile.AddTiledTab(tiledTabControl, new WorkspaceArea());
				}
			}
			else if (direction == eGUIDirection.Total)
			{
				grid[0, 0].AddChildGadget(tiledTabControl);
			}
			else
			{
				Grid.CellSpanInfo span = grid.CellSpanGadgets.Find(x => x.cellLocation.x == col && x.cellLocation.y == row);
				int spanRow = span?.spanSize.y ?? 1;
				int spanCol = span?.spanSize.x ?? 1;
				grid.AddChildGadget(tiledTabControl, row, col, spanRow, spanCol);
			}

			tiledTabControl.OnDestroyed.DoEveryTime(a =>
			{
				tiles.Remove(tiledTabControl);

				// If the destroyed tile was active, the first remaining tile becomes active, or
				// null when none remain.
				if (ActiveTile == tiledTabControl)
				{
					ActiveTile = tiles.FirstOrDefault();
				}
			});

			tiledTabControl.OnTabGainFocus.DoEveryTime((a, b) =>
			{
				ActiveTile = tiledTabControl;
			});

			return tiledTabControl;
		}

		public TabItem AddTabToActiveTile(GUIBase panel)
		{
			// This happens after Reset until AddTile runs again.
			if (ActiveTile == null)
			{
				throw new InvalidOperationException("Cannot add tab, no active tiles (how?)");
			}
			return WorkspaceAreaTile.AddTiledTab(ActiveTile, panel);
		}

		public void Reset()
		{
			// Clearing ActiveTile first raises a false focus event for the old tile before the
			// tiles are dropped.
			ActiveTile = null;

			foreach (TabControl tile in tiles)
			{
				tile.CloseAllTabs();
			}

			tiles.Clear();

			grid.RemoveSplitters();

			// Columns and rows are removed from index 1 until one of each remains.
			while (grid.NumColumns > 1)
			{
				grid.RemoveColumn(1);
			}

			while (grid.NumRows > 1)
			{
				grid.RemoveRow(1);
			}
		}

		public IReadOnlyList<TabControl> GetAllTabs()
		{
			// A copy is returned, so callers can iterate while tiles are added or destroyed.
			return tiles.ToList();
		}

		public void CloseTab(TabItem _workspaceTab)
		{
			// The owning tile isn't looked up, so every tile is asked to close the tab.
			foreach (TabControl t in tiles)
			{
				t.CloseTab(_workspaceTab);
			}
		}

		private static bool IsTabItemWorkspaceArea(TabItem tabItem)
		{
			// A tab counts as a workspace when it is not destroyed and a direct child of its panel
			// is a WorkspaceArea.
			return tabItem != null && !tabItem.Destroyed && tabItem.TabPanel.ChildGadgets.Any(x => x is WorkspaceArea);
		}
	}

	public static class WorkspaceAreaTile
	{
		public static TabControl CreateTiledTabControl()
		{
			TabControl tabCont = new("tab_control", "tab_control", true);
			// Drag acceptance checks this flag on the source control.
			tabCont.IsWorkspaceTabControl = true;

			tabCont.StyleName = "desktop_tab_control";
			tabCont.LayoutID = new LayoutID("desktop_tab_control");

			tabCont.OnUserTabAdded.DoEveryTime(TabControl_OnUserTabAdded);
			tabCont.OnTabRemove.DoEveryTime(TabControl_OnTabRemove);
			tabCont.OnTabAdded.DoEveryTime(TabControl_OnTabAdded);

			tabCont.OnTabGainFocus.DoEveryTime((tabControl, tabItem) =>
			{
				WorkspaceAreaTilingManager tileManager = ResolveTileManagerForTab(tabItem);
				if (tileManager != null)
				{
					// The setter ignores tabs without a WorkspaceArea, so only workspace tabs
					// become the active workspace.
					tileManager.ActiveWorkspace = tabItem;
				}
			});

			bool WillAcceptDragGadget(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
			{
				// A drag is accepted only when the first dragged gadget is a tab from a different
				// workspace tab control.
				if (_dragGadgets.FirstOrDefault() is TabItem tabItem &&
					tabItem.TabControlGadget != tabCont &&
					tabItem.TabControlGadget.IsWorkspaceTabControl)
				{
					return true;
				}
				return false;
			}

			tabCont.OnWillAcceptDragGadget.DoEveryTime(WillAcceptDragGadget);

			tabCont.OnPreviewDropTarget.DoEveryTime((mdd, _x, _y) =>
			{
				return WillAcceptDragGadget(mdd, _x, _y) ? tabCont : null;
			});

			tabCont.OnGadgetDropped.DoEveryTime((List<GUIBase> _dragGadgets, float _mousex, float _mousey) =>
			{
				if (_dragGadgets[0] is TabItem tabItem)
				{
					TabControl srcTabControl = tabItem.TabControlGadget;

					// The drop repeats the acceptance test before moving the tab into this
					// control.
					if (srcTabControl != tabCont && srcTabControl.IsWorkspaceTabControl)
					{
						srcTabControl.TransferTab(tabItem, tabCont, true);
					}
				}
			});

			// The Add button is shown only while a project is loaded: it is hidden now if none is,
			// and then toggled by the project events. Those handlers are removed when the control
			// is destroyed.
			if ((tabCont.TabControlFlags & eTabControlFlags.AddButton) != 0)
			{
				if (ProjectInfo.Current == null)
				{
					tabCont.TabControlFlags &= ~eTabControlFlags.AddButton;
				}

				void OnProjectLoaded(IDE.ProjectLoadedMessage projectLoadedMessage)
				{
					tabCont.TabControlFlags |= eTabControlFlags.AddButton;
				}

				void OnProjectClosed()
				{
					tabCont.TabControlFlags &= ~eTabControlFlags.AddButton;
				}

				IDE.OnProjectLoaded.DoEveryTime(OnProjectLoaded);
				IDE.OnProjectClosed.DoEveryTime(OnProjectClosed);

				tabCont.OnDestroyed.DoOnce(_g =>
				{
					IDE.OnProjectLoaded.Remove(OnProjectLoaded);
					IDE.OnProjectClosed.Remove(OnProjectClosed);
				});
			}

			return tabCont;
		}

		public static TabItem AddTiledTab(TabControl control, GUIBase panel)
		{
			TabItem tab = control.AddTab();
			InitializeTiledTab(tab, panel);
			return tab;
		}

		private static void InitializeTiledTab(TabItem tab, GUIBase panel)
		{
			WorkspaceAreaTilingManager tileManager = ResolveTileManagerForTab(tab);

			// Finds the lowest number not used by another workspace-titled tab; with tabs 1 and 3
			// present, 1 is taken and 2 is free. Excluding the tab itself means its own current
			// number doesn't block it.
			int freeId = 1;
			while (tileManager.AllTabItems.Any(x => x != tab && x.LocalisedLabel == "Workspace_TabTitle" && x.LocalisationArguments[0] == freeId.ToString("G")))
			{
				++freeId;
			}

			tab.LocalisedLabel = "Workspace_TabTitle";
			tab.LocalisationArguments = [freeId.ToString("G")];

			tab.DragReceiveEvents = true;

			tab.OnMouseMove.DoEveryTime((float mx, float my, eMouseButtons buttons) =>
			{
				if (tab.Dragging)
				{
					bool allowDrag = true;

					// Dragging is allowed only while the pointer is outside the tab's own control.
					// The tab also needs somewhere to go: another tab stays behind or the split
					// can be closed.
					if (tab.TabControlGadget != null && tab.TabControlGadget.AbsoluteContentRect.Contains(GUIBase.WindowManager.MouseX, GUIBase.WindowManager.MouseY))
					{
						allowDrag = false;
					}

					tab.AllowDrag = allowDrag && HasDragTargets();
				}
				else
				{
					tab.AllowDrag = false;
				}

				bool HasDragTargets()
				{
					TabControl tabCon = tab.TabControlGadget;
					return tabCon != null && (tabCon.TabItems.Count > 1 || CanCloseWorkspaceSplit(tabCon));
				}
			});

			tab.OnDestroyed.DoEveryTime(g =>
			{
				var tileManager = ResolveTileManagerForTab(tab);
				if (tileManager != null)
				{
					// With the stored value cleared, the getter falls back to the first workspace
					// tab in the active tile.
					tileManager.ActiveWorkspace = null;
				}
			});

			HookContextMenuItems(tab);

			if (panel != null)
			{
				tab.AddChildGadget(panel, true);

				bool suppressFocusEvent = false;
				panel.OnFocus.DoEveryTime(focused =>
				{
					if (suppressFocusEvent)
					{
						return;
					}

					// Focusing the panel first moves focus to the tab's panel, then back to the
					// panel. The flag stops the second SetFocus from re-entering this handler.
					if (focused)
					{
						IDE.WindowManager.SetFocus(tab.TabPanel, true);
						suppressFocusEvent = true;
						IDE.WindowManager.SetFocus(panel, true);
						suppressFocusEvent = false;
					}
				});
			}

			tileManager.ActiveWorkspace = tab;
		}

		private static WorkspaceAreaTilingManager ResolveTileManagerForTab(TabItem tabItem)
			=> ResolveTileManager(tabItem);

		/// <summary>
		/// Returns null when there is no gadget, no desktop or no desktop details.
		/// </summary>
		private static WorkspaceAreaTilingManager ResolveTileManager(GUIBase _gadget)
		{
			if (_gadget == null)
			{
				return null;
			}

			Desktop desktop = _gadget.FindDesktop();
			if (desktop == null)
			{
				return null;
			}

			DesktopDetails details = IDE.WindowManager.GetDesktopDetails(desktop.Id);
			return details?.Chrome.TileManager;
		}

		private static bool CanCloseWorkspaceSplit(TabControl tile)
		{
			Grid grid = ResolveTileManager(tile)?.Grid;
			return grid != null && (grid.NumColumns > 1 || grid.NumRows > 1);
		}

		private static void CloseWorkspaceSplit(TabControl _tile)
		{
			if (!CanCloseWorkspaceSplit(_tile))
			{
				return;
			}

			Grid grid = ResolveTileManager(_tile).Grid;
			// The menu enables vertical splits only with one row and horizontal splits only with
			// one column, so the grid grows one way. Extra rows mean a horizontal split, and the
			// tile's row is removed; otherwise its column is.
			eGUIDirection direction = grid.NumRows > 1 ? eGUIDirection.Horizontal : eGUIDirection.Vertical;

			ipoint loc = grid.GadgetGridLocation(_tile, true);
			int x = loc.x;
			int y = loc.y;

			if (direction == eGUIDirection.Vertical)
			{
				grid.RemoveColumn(x);
			}
			else if (direction == eGUIDirection.Horizontal)
			{
				grid.RemoveRow(y);
			}
		}

		private static void HookContextMenuItems(TabItem _tab)
		{
			// No split entries are added when tiling is disabled.
			if (!IDE.IsWorkspaceAreaTilingEnabled)
			{
				return;
			}

			ContextMenu ctxMenu = _tab.ContextMenu;

			ctxMenu.AddSeparator();

			MenuEntry cmenuSplitVertical = ctxMenu.AddLocalisedEntry("CMenu_SplitWorkspaceVertical", () =>
			{
				ResolveTileManagerForTab(_tab).AddTile(eGUIDirection.Vertical);
			});

			MenuEntry cmenuSplitHorizontal = ctxMenu.AddLocalisedEntry("CMenu_SplitWorkspaceHorizontal", () =>
			{
				ResolveTileManagerForTab(_tab).AddTile(eGUIDirection.Horizontal);
			});

			MenuEntry cmenuCloseWorkspaceSplit = ctxMenu.AddLocalisedEntry("CMenu_CloseWorkspaceSplit", () =>
			{
				CloseWorkspaceSplit(_tab.TabControlGadget);
			});

			ctxMenu.AddSeparator();

			ctxMenu.OnActiveStateChange.DoEveryTime((bool _active) =>
			{
				if (!_active)
				{
					return;
				}

				// Entry states are recomputed each time the menu opens.
				Grid grid = ResolveTileManagerForTab(_tab).Grid;
				cmenuSplitVertical.Active = grid.NumRows == 1;
				cmenuSplitHorizontal.Active = grid.NumColumns == 1;
				cmenuCloseWorkspaceSplit.Active = grid.NumColumns > 1 || grid.NumRows > 1;
			});
		}

		private static void TabControl_OnUserTabAdded(TabControl _sender, TabItem _tabItem)
		{
			WorkspaceArea panel = new();
			InitializeTiledTab(_tabItem, panel);
		}

		private static void TabControl_OnTabRemove(TabControl _sender, TabItem _tabItem)
		{
			// A count of one is treated as the last tab leaving; nothing is done while desktops
			// are being restored.
			int tabCount = _sender.TabCount;
			if (!UserPrefs.ProjectLayout.RestoringDesktops)
			{
				if (tabCount == 1 && !IDE.ProjectClosing && CanCloseWorkspaceSplit(_sender))
				{
					// Closing waits until after input and rechecks that the tile still exists and
					// is empty.
					WindowManager.OnPostInput.DoOnce(() =>
					{
						if (!_sender.Destroyed && _sender.TabCount == 0)
						{
							CloseWorkspaceSplit(_sender);
						}
					});
				}
				else if (tabCount == 1)
				{
					// A last tab on a secondary desktop closes that desktop. The primary desktop
					// gets a fresh WorkspaceArea unless the project is closing.
					int desktopId = _sender.FindDesktop().Id;
					if (desktopId != DesktopManager.PrimaryDesktop)
					{
						DesktopManager.Close(desktopId);
					}
					else if (!IDE.ProjectClosing)
					{
						AddTiledTab(_sender, new WorkspaceArea());
					}
				}
				else if (IDE.IsProjectLoadingComplete)
				{
					WindowManager.OnPostInput.DoOnce(() => UpdateTabItemCloseButtons(_sender));
				}
			}
		}

		private static void TabControl_OnTabAdded(TabControl _sender, TabItem _tabItem)
		{
			// The update runs after input, once the tab count has settled.
			WindowManager.OnPostInput.DoOnce(() => UpdateTabItemCloseButtons(_sender));
		}

		private static void UpdateTabItemCloseButtons(TabControl _sender)
		{
			// All close buttons are enabled, then a sole remaining tab's button is disabled.
			_sender.EnableCloseButton(true);
			if (_sender.TabCount == 1)
			{
				_sender.GetTab(0)?.EnableCloseButton(false);
			}
		}
	}
}
