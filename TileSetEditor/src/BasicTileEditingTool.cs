/*
 * Keeps the tile-editing tools and brushes that other code puts into m_tools, m_brushes and their
 * type-keyed dictionaries. It tracks which tool and which brush are selected, and raises weak
 * events when either changes. Derived types supply the brush selection, the mask, the auto-tile
 * set and the tile count. Selecting a tile goes through SelectSingleTileBrush, which builds a 1x1
 * brush and passes it to the abstract SelectBrush, then may fall back to SelectToolDefaults. Every
 * tool activation ends by syncing the pressed state of the toggle buttons with the selected tool.
 */
using System;
using System.Collections.Generic;

using SolbeTec.Core.Utils;

using SolbeTec.GUI.Gadgets;

using SolbeTec.Inspector;
using SolbeTec.Resources;

using SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes;

using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins.TileSetEditor
{
	// #newroomeditor
	public abstract class BasicTileEditingTool : ITileSetEditor_TileEditingTool
	{
		/// <summary>
		/// Cache for Buttons. It is filled on the first read and never rebuilt here, so tools or
		/// brushes added after that read get no button.
		/// </summary>
		private List<SolbeTec.Plugins.TileSetEditor.RoomEditing.ToolButton> m_buttons;

		public abstract ModulePackage IDEPackage { get; }

		public List<SolbeTec.Plugins.TileSetEditor.RoomEditing.ToolButton> Buttons
		{
			get
			{
				if (m_buttons != null)
				{
					return m_buttons;
				}
				var buttons = new List<SolbeTec.Plugins.TileSetEditor.RoomEditing.ToolButton>();

				// Each tool's button callback activates that tool instance. One-shot tools get
				// non-toggle buttons, because they never become the selected tool.
				foreach (var tool in m_tools)
				{
					buttons.Add(new SolbeTec.Plugins.TileSetEditor.RoomEditing.ToolButton
					{
						ToolType = tool.ToolType,
						Style = tool.ButtonStyle,
						LayoutID = tool.ButtonLayoutID,
						Callback = _activate => ActivateTileTool(tool),
						Toggle = !tool.OneShot,
						HotkeyName = tool.HotkeyName,
					});
				}

				// Brush buttons appear only when there are at least two brushes to choose between;
				// with zero or one brush, no brush buttons are added.
				if (m_brushes.Count > 1)
				{
					foreach (var brush in m_brushes)
					{
						buttons.Add(new SolbeTec.Plugins.TileSetEditor.RoomEditing.ToolButton
						{
							ToolType = "Brush",
							Style = brush.ButtonStyle,
							Callback = _activate => ActivateTileBrush(brush),
							Toggle = false,
						});
					}
				}

				m_buttons = buttons;
				return m_buttons;
			}
		}

		/// <summary>
		/// Gadgets for the buttons, assigned from outside; while this is null, UpdateToolButtons
		/// does nothing.
		/// </summary>
		public List<Button> ButtonInstances { get; set; }

		public ITileSetEditor_TileTool SelectedTileTool { get; protected set; }
		public ITileSetEditor_TileBrush SelectedTileBrush { get; protected set; }

		public bool ShowSelectionOnTileSet { get; set; }

		public abstract GMAutoTileSet CurrentAutoTileSet { get; protected set; }

		/// <summary>
		/// The base class reports a size of 1 and ignores writes; derived types can override both.
		/// </summary>
		public virtual int BrushSize
		{
			get
			{
				return 1;
			}
			set
			{
				// No-op. Can't edit the brush size, available instead on derived type.
			}
		}

		// If an operation has resized BrushSelection, this will contain the resized version.
		public TileBrush ResizedBrushSelection
		{
			get
			{
				if (BrushSelection != null)
				{
					// Each read constructs a new TileBrush from BrushSelection and resizes that
					// brush to BrushSize, so the result is rebuilt on every access.
					var resizedBrush = new TileBrush(BrushSelection);
					resizedBrush.ResizeBrush(BrushSize);

					return resizedBrush;
				}

				return null;
			}
		}
		
		public TileMap MaskSelectionTileMap { get; set; }
		public abstract TileBrush MaskSelection { get; set; }

		/// <summary>
		/// The base class always reports macro editing as active and ignores writes.
		/// </summary>
		public virtual bool MacroEditingModeActive
		{
			get
			{
				return true;
			}
			set
			{
				// No-op.
			}
		}

		public abstract TileBrush BrushSelection { get; }
		public abstract int TotalTileSetTiles { get; }

		/// <summary>
		/// These events are returned by ref, so subscribing and raising act on the stored fields
		/// themselves rather than on a copy of the value.
		/// </summary>
		public ref WeakEventStruct<ToolSelected> OnToolKeyboardShortcutActivated
		{
			get { return ref m_OnToolKeyboardShortcutActivated; }
		}

		public ref WeakEventStruct<ToolSelected> OnToolOneShotActivated
		{
			get { return ref m_OnToolOneShotActivated; }
		}

		public ref WeakEventStruct<ToolSelected> OnToolSelected
		{
			get { return ref m_OnToolSelected; }
		}

		public ref WeakEventStruct<BrushSelected> OnBrushSelected
		{
			get { return ref m_OnBrushSelected; }
		}

		public ref WeakEventStruct<MaskSelected> OnMaskSelected
		{
			get { return ref m_OnMaskSelected; }
		}

		public ref WeakEventStruct<BrushSelectionUpdated> OnBrushSelectionUpdated
		{
			get { return ref m_OnBrushSelectionUpdated; }
		}

		/// <summary>
		/// Takes the tile value as the whole brush and keeps its size, because _resetSize is false.
		/// The tool switches to the defaults only if there is no tool, the tool ignores the
		/// selected brush, or _alwaysdefault is set; otherwise the current tool stays.
		/// </summary>
		public void SelectSingleTileBrush(uint _tile, bool _changetool = true, bool _alwaysdefault = false)
		{
			var brush = new TileBrush(1, 1);
			brush[0, 0] = _tile;
			SelectBrush(brush, false);
			ShowSelectionOnTileSet = true;

			if (_changetool)
			{
				var tool = SelectedTileTool;

				if (_alwaysdefault || tool == null || !tool.UsesSelectedBrush)
				{
					SelectToolDefaults();
				}
			}
		}

		public void SelectAutoTileSet(GMAutoTileSet _autotile)
		{
			// Assigned even when null, which clears the auto-tile set. A non-null set must have at
			// least one tile, because tiles[0] becomes the single-tile brush.
			CurrentAutoTileSet = _autotile;

			if (_autotile != null)
			{
				SelectSingleTileBrush(_autotile.tiles[0], false, false);

				if (!(SelectedTileTool is TileSetEditor_AutoTileTool))
				{
					// Switches tool only when a different tool is active; the type must be a key
					// in m_toolsByType.
					ActivateTileTool(typeof(TileSetEditor_AutoTileTool));
				}
			}
		}

		public void SelectToolDefaults(bool _forceFirstTool = false)
		{
			// The tool resets to m_tools[0] only when none is selected, when forced, or when the
			// current tool is not a default brush tool. The brush always resets to m_brushes[0],
			// so both lists need at least one entry.
			if (SelectedTileTool == null || _forceFirstTool || !SelectedTileTool.IsDefaultBrushTool)
			{
				ActivateTileTool(m_tools[0]);
			}
			ActivateTileBrush(m_brushes[0]);
		}

		public abstract void SelectBrush(TileBrush _brush, bool _resetSize = true, GMTileSet _tileset = null);

		protected abstract void UpdateBrush();

		public void ActivateTileTool(Type _tooltype)
		{
			// The dictionary indexer throws KeyNotFoundException for a type that was never
			// registered.
			ActivateTileTool(m_toolsByType[_tooltype]);
		}

		public void ActivateTileBrush(Type _tooltype)
		{
			ActivateTileBrush(m_brushesByType[_tooltype]);
		}

		/// <summary>
		/// A one-shot tool runs through ToolSelected but leaves SelectedTileTool unchanged, and it
		/// raises OnToolOneShotActivated instead of OnToolSelected. Any other tool gets a
		/// deselect-then-select swap. Passing the tool that is already selected changes nothing,
		/// and _tool must be non-null when it differs from the current tool.
		/// </summary>
		public virtual void ActivateTileTool(ITileSetEditor_TileTool _tool)
		{
			if (SelectedTileTool != _tool)
			{
				if (_tool.OneShot)
				{
					// Don't change currently selected tool if this is a one-shot.
					_tool.ToolSelected(this);

					if (OnToolOneShotActivated.HasListeners)
					{
						OnToolOneShotActivated.Throw(_tool);
					}
				}
				else
				{
					if (SelectedTileTool != null)
					{
						SelectedTileTool.ToolDeselected();
					}

					SelectedTileTool = _tool;
					if (SelectedTileTool != null)
					{
						SelectedTileTool.ToolSelected(this);
					}

					if (OnToolSelected.HasListeners)
					{
						OnToolSelected.Throw(SelectedTileTool);
					}
				}
			}

			// Runs on every call, even when the selection did not change.
			UpdateToolButtons();
		}

		/// <summary>
		/// Same swap order as tools: the old brush is deselected before the new one receives the
		/// current BrushSelection. Passing null clears the brush and still raises the event.
		/// </summary>
		public virtual void ActivateTileBrush(ITileSetEditor_TileBrush _brush)
		{
			if (SelectedTileBrush != _brush)
			{
				if (SelectedTileBrush != null)
				{
					SelectedTileBrush.BrushDeselected();
				}

				SelectedTileBrush = _brush;
				if (SelectedTileBrush != null)
				{
					SelectedTileBrush.BrushSelected(BrushSelection, null);
				}

				if (OnBrushSelected.HasListeners)
				{
					OnBrushSelected.Throw(SelectedTileBrush);
				}
			}

		}

		public void UpdateToolButtons()
		{
			if (ButtonInstances != null)
			{
				foreach (var instance in ButtonInstances)
				{
					if (instance.LayoutID != null && instance.Flags.HasFlag(eButtonFlags.ToggleButton))
					{
						// A toggle button is pressed only when its layout name equals the selected
						// tool's ButtonLayoutID, so every toggle is released while no tool is
						// selected.
						instance.Pressed = SelectedTileTool != null && instance.LayoutID.Name == SelectedTileTool.ButtonLayoutID;
					}
				}
			}
		}

		protected void ClearSelection()
		{
			MaskSelection = null;
		}

		internal static Hotkey FindHotkey(String name) => KeyboardShortcutManager.GetHotkeyByName(name);


		/// <summary>
		/// Nothing in this class adds entries. Index 0 of each list is the default used by
		/// SelectToolDefaults, and the dictionaries back the Type-based activation overloads.
		/// </summary>
		protected List<ITileSetEditor_TileBrush> m_brushes = new List<ITileSetEditor_TileBrush>();
		protected List<ITileSetEditor_TileTool> m_tools = new List<ITileSetEditor_TileTool>();

		protected Dictionary<Type, ITileSetEditor_TileBrush> m_brushesByType = new Dictionary<Type, ITileSetEditor_TileBrush>();

		protected Dictionary<Type, ITileSetEditor_TileTool> m_toolsByType = new Dictionary<Type, ITileSetEditor_TileTool>();

		WeakEventStruct<ToolSelected> m_OnToolKeyboardShortcutActivated = new WeakEventStruct<ToolSelected>();
		WeakEventStruct<ToolSelected> m_OnToolOneShotActivated = new WeakEventStruct<ToolSelected>();
		WeakEventStruct<ToolSelected> m_OnToolSelected = new WeakEventStruct<ToolSelected>();

		WeakEventStruct<BrushSelected> m_OnBrushSelected = new WeakEventStruct<BrushSelected>();

		WeakEventStruct<MaskSelected> m_OnMaskSelected = new WeakEventStruct<MaskSelected>();

		WeakEventStruct<BrushSelectionUpdated> m_OnBrushSelectionUpdated = new WeakEventStruct<BrushSelectionUpdated>();
	}
}
