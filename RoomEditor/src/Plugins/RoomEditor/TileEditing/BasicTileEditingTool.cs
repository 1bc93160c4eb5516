/*
 * Manages which tile tool and which tile brush are active for a tile-editing session, and raises
 * weak events whenever either changes. Subclasses fill m_tools and m_brushes (and the by-type
 * dictionaries), supply the brush selection itself through SelectBrush and the abstract
 * properties, and can override BrushSize and MacroEditingModeActive. Selection helpers such as
 * SelectSingleTileBrush and SelectAutoTileSet build a brush first and then fall through to
 * ActivateTileTool and ActivateTileBrush. These record the new choice, notify the old and new
 * objects, fire events and resync the toggle state of the toolbar buttons.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

using SolbeTec.Plugins.RoomEditor.Tools;
using SolbeTec.Plugins.RoomEditor.Tools.TileBrushes;

namespace SolbeTec.Plugins.RoomEditor.TileEditing
{
	public abstract class BasicTileEditingTool : IRoomEditor_TileEditingTool
	{
		#region Member Variables

		/// <summary>
		/// Kept in registration order; element 0 of each list is what SelectToolDefaults falls back
		/// to, so both lists must be non-empty before it runs.
		/// </summary>
		protected List<IRoomEditor_TileBrush> m_brushes			= new List<IRoomEditor_TileBrush>();
		protected List<IRoomEditor_TileTool> m_tools			= new List<IRoomEditor_TileTool>();

		/// <summary>
		/// Lookup tables for the Type overloads of ActivateTileTool and ActivateTileBrush; asking
		/// for an unregistered type makes the dictionary indexer throw KeyNotFoundException.
		/// </summary>
		protected Dictionary<Type, IRoomEditor_TileBrush> m_brushesByType = new Dictionary<Type, IRoomEditor_TileBrush>();
		protected Dictionary<Type, IRoomEditor_TileTool> m_toolsByType = new Dictionary<Type, IRoomEditor_TileTool>();

		#endregion

		#region IRoomEditor_TileEditingTool Implementation

		/// <summary>
		/// Backing fields for the On* properties below, which return them by ref so that callers
		/// subscribing or unsubscribing act on these stored fields themselves.
		/// </summary>
		private WeakEventStruct<ToolSelected>				m_OnToolKeyboardShortcutActivated = new WeakEventStruct<ToolSelected>();
		private WeakEventStruct<ToolSelected>				m_OnToolOneShotActivated = new WeakEventStruct<ToolSelected>();
		private WeakEventStruct<ToolSelected>				m_OnToolSelected = new WeakEventStruct<ToolSelected>();
		private WeakEventStruct<BrushSelected>				m_OnBrushSelected = new WeakEventStruct<BrushSelected>();
		private WeakEventStruct<MaskSelected>				m_OnMaskSelected = new WeakEventStruct<MaskSelected>();
		private WeakEventStruct<BrushSelectionUpdated>		m_OnBrushSelectionUpdated = new WeakEventStruct<BrushSelectionUpdated>();

		public abstract ModulePackage	IDEPackage { get; }

		public abstract GMAutoTileSet	CurrentAutoTileSet { get; protected set; }

		public abstract TileBrush		MaskSelection { get; set; }
		public abstract TileBrush		BrushSelection { get; }

		public abstract int				TotalTileSetTiles { get; }

		/// <summary>
		/// Wraps one tile in a 1x1 brush and hands it to SelectBrush without resetting the brush
		/// size. The tool is switched to the defaults only when asked and when the current tool is
		/// missing or ignores the selected brush, or when _alwaysdefault forces it.
		/// </summary>
		public void	SelectSingleTileBrush(UInt32 _tile, bool _changetool = true, bool _alwaysdefault = false)
		{
			TileBrush brush = new TileBrush(1, 1);
			brush[0, 0] = _tile;
			SelectBrush(brush, false);
			ShowSelectionOnTileSet = true;

			if (_changetool)
			{
				IRoomEditor_TileTool	seltool = SelectedTileTool;

				if (_alwaysdefault || seltool == null || !seltool.UsesSelectedBrush)
				{
					SelectToolDefaults();
				}
			}
		}

		/// <summary>
		/// A null set still replaces CurrentAutoTileSet, but it leaves the brush and the tool
		/// untouched.
		/// </summary>
		public void	SelectAutoTileSet(GMAutoTileSet _autotile)
		{
			CurrentAutoTileSet = _autotile;

			if (_autotile != null)
			{
				// Passes false for _changetool so the tool switch below is not undone by
				// SelectToolDefaults.
				SelectSingleTileBrush(_autotile.tiles[0], false);

				if (SelectedTileTool as RoomEditor_AutoTileTool == null)
				{
					ActivateTileTool(typeof(RoomEditor_AutoTileTool));
				}
			}
		}

		public void SelectToolDefaults(bool _forceFirstTool = false)
		{
			// Operator precedence makes this (null | force) || !IsDefaultBrushTool; when the tool
			// is null the left part is true and the short-circuit skips the dereference on the
			// right.
			if (SelectedTileTool == null | _forceFirstTool || !SelectedTileTool.IsDefaultBrushTool)
			{
				ActivateTileTool(m_tools[0]);
			}
			// The brush is reset to the first brush every time, even when the tool is kept.
			ActivateTileBrush(m_brushes[0]);
		}

		public abstract void SelectBrush(TileBrush _brush, bool _resetSize = true, GMTileSet _tileset = null);
		protected abstract void UpdateBrush();

		/// <summary>
		/// Builds a fresh list on every read. Each lambda captures its own foreach variable, so
		/// every button activates its own tool or brush.
		/// </summary>
		public List<ToolButton> Buttons
		{
			get
			{
				List<ToolButton>	buttons = new List<ToolButton>();

				foreach (IRoomEditor_TileTool tool in m_tools)
				{
					// One-shot tools get non-toggle buttons, because ActivateTileTool never stores
					// them as the selected tool.
					buttons.Add(new ToolButton()
					{
						ToolType	= tool.ToolType,
						Style		= tool.ButtonStyle,
						LayoutID	= tool.ButtonLayoutID,
						Callback	= (bool _activate) => ActivateTileTool(tool),
						Toggle		= !tool.OneShot,
						Hotkey      = tool.KeyboardShortcut
					});
				}

				// Brush buttons appear only when there is a choice, that is, two or more brushes.
				if (m_brushes.Count > 1)
				{
					foreach (IRoomEditor_TileBrush brush in m_brushes)
					{
						buttons.Add(new ToolButton()
						{
							ToolType = "Brush",
							Style = brush.ButtonStyle,
							Callback = (bool _activate) => ActivateTileBrush(brush),
							Toggle = false,
							Hotkey = brush.KeyboardShortcut
						});
					}
				}

				return buttons;
			}
		}

		public List<Button>						ButtonInstances { get; set; }

		public IRoomEditor_TileTool				SelectedTileTool { get; protected set; }
		public IRoomEditor_TileBrush			SelectedTileBrush { get; protected set; }

		public bool								ShowSelectionOnTileSet { get; set; }

		public virtual int						BrushSize
		{
			get { return 1; }
			set { }
		}

		/// <summary>
		/// Resizes a new TileBrush built from BrushSelection to BrushSize, leaving BrushSelection
		/// itself unresized; it is null while there is no selection.
		/// </summary>
		public TileBrush						ResizedBrushSelection
		{
			get
			{
				if (BrushSelection != null)
				{
					TileBrush t = new TileBrush(BrushSelection);
					t.ResizeBrush(BrushSize);
					return t;
				}
				return null;
			}
		}

		public TileMap							MaskSelectionTileMap { get; set; }

		public virtual bool						MacroEditingModeActive
		{
			get { return true; }
			set { }
		}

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

		public virtual void ActivateTileTool(IRoomEditor_TileTool _tool)
		{
			if (SelectedTileTool != _tool)
			{
				// One-shot tools run ToolSelected and raise OnToolOneShotActivated, but
				// SelectedTileTool keeps the previous tool.
				if (_tool.OneShot)
				{
					_tool.ToolSelected(this);
					if (OnToolOneShotActivated.HasListeners)
						OnToolOneShotActivated.Throw(_tool);
				}
				else
				{
					// The old tool is deselected before the new one is stored and selected, so
					// each tool sees a matching deselect for every select.
					if (SelectedTileTool != null)
						SelectedTileTool.ToolDeselected();

					SelectedTileTool = _tool;

					if (SelectedTileTool != null)
						SelectedTileTool.ToolSelected(this);

					if (OnToolSelected.HasListeners)
						OnToolSelected.Throw(SelectedTileTool);
				}
			}
			// Runs even when the tool did not change, so the button states are resynced on every
			// call.
			UpdateToolButtons();
		}

		public void ActivateTileTool( System.Type _tooltype )
		{
			this.ActivateTileTool(m_toolsByType[_tooltype]);
		}

		public virtual void ActivateTileBrush(IRoomEditor_TileBrush _brush)
		{
			if (SelectedTileBrush != _brush)
			{
				if (SelectedTileBrush != null)
					SelectedTileBrush.BrushDeselected();

				SelectedTileBrush = _brush;

				// The new brush receives the current BrushSelection when it becomes active.
				if (SelectedTileBrush != null)
					SelectedTileBrush.BrushSelected(BrushSelection, null);

				if (OnBrushSelected.HasListeners)
					OnBrushSelected.Throw(SelectedTileBrush);
			}
		}

		public void ActivateTileBrush( System.Type _brushtype )
		{
			this.ActivateTileBrush(m_brushesByType[_brushtype]);
		}

		public void UpdateToolButtons()
		{
			if (ButtonInstances != null)
			{
				foreach (Button button in ButtonInstances)
				{
					if ((button.LayoutID != null) && button.Flags.HasFlag(eButtonFlags.ToggleButton))
					{
						// Only toggle buttons with a layout ID are touched. A button counts as
						// pressed when its layout name equals the selected tool's ButtonLayoutID,
						// and with no selected tool every such button is released.
						button.Pressed = (SelectedTileTool != null) && (button.LayoutID.Name == SelectedTileTool.ButtonLayoutID);
					}
				}
			}
		}

		#endregion

		#region Implementation

		protected void ClearSelection()
		{
			MaskSelection		= null;
		}

		#endregion
	}
}
