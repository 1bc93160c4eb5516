/*
 * Tile editing tool for the tile set editor, holding the brush selection, the brush size and the
 * selection mask, and reporting brush changes to its module. ToolRegistered scans plugin
 * assemblies into static lists of tool and brush types, so it has to run before the constructor.
 * Each instance then creates one object per type, sorts them by priority and activates the first.
 * ToolKeyboardShortcuts combines a static KeyboardShortcut on those types with fixed editing keys,
 * and each callback acts on the editor it receives. Copy, cut and delete work on the mask
 * selection; cut and delete go through the undo manager.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.CorePlugins.RoomEditorTileBrushes;
using SolbeTec.Properties;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.TileSetEditor
{
	public class TileSetEditor_TileEditing : BasicTileEditingTool
	{
		protected int				m_brushSize = 1;

		private TileBrush					m_selection				= null;
		protected TileBrush					m_mask					= null;

		private GMAutoTileSet				m_currentautotiles		= null;

		private TileSetEditorModule m_module;

		public IWindowInterface WindowManager {
			get { return m_module.IDEPackage.WindowManager; }
		}

		public override TileBrush BrushSelection {
			get { return m_selection; }
		}

		/// <summary>
		/// Values below 1 are raised to 1. The comparison runs before the clamp, so setting 0 on a
		/// size of 1 still rebuilds the brush.
		/// </summary>
		public override int BrushSize {
			get {
				return m_brushSize;
			}
			set {
				if (value != m_brushSize) {
					m_brushSize = Math.Max(value, 1);
					UpdateBrush();
				}
			}
		}

		/// <summary>
		/// The mask's selection is pushed to the selection tile map and OnMaskSelected is raised.
		/// InvertSelection reassigns the same mask only to repeat these steps.
		/// </summary>
		public override TileBrush MaskSelection {
			get { return m_mask; }
			set {
				m_mask = value;

				if (MaskSelectionTileMap != null) {
					MaskSelectionTileMap.EditMask = (m_mask != null) ? m_mask.SelectionMask : null;
				}

				if (OnMaskSelected != null) {
					OnMaskSelected.Throw(m_mask);
				}
			}
		}

		/// <summary>
		/// This returns null when no tile set is loaded, or when the stored auto tile set is no
		/// longer in the tile set's list.
		/// </summary>
		public override GMAutoTileSet CurrentAutoTileSet {
			get {
				if (m_module.TileSetResource == null || !m_module.TileSetResource.autoTileSets.Contains(m_currentautotiles)) {
					return null;
				}

				return m_currentautotiles;
			}
			protected set { m_currentautotiles = value; }
		}

		public override int TotalTileSetTiles {
			get { return m_module.TileSetResource.tile_count; }
		}

		public override ModulePackage IDEPackage {
			get { return m_module.IDEPackage; }
		}

		public TileSetEditor_TileEditing(TileSetEditorModule _module) {
			m_module = _module;

			InstantiateTools();
		}

		/// <summary>
		/// Types are matched by interface name, and a type that implements the tool interface is
		/// not also listed as a brush. Both lists are only ever appended to.
		/// </summary>
		public static void ToolRegistered() {
			foreach (var plugin in IDE.GetPlugins()) {
				foreach (Type type in plugin.TheAssembly.DefinedTypes) {
					if (type.GetInterface("IRoomEditorTileTool") != null) {
						ToolTypes.Add(type);
					} else if (type.GetInterface("IRoomEditorTileBrush") != null) {
						BrushTypes.Add(type);
					}
				}
			}
		}

		private static List<Type> ToolTypes = new List<Type>();
		private static List<Type> BrushTypes = new List<Type>();
		public static List<TileSetToolKeyboardShortcut> ToolKeyboardShortcuts {
			get {
				var shortcuts = new List<TileSetToolKeyboardShortcut>();

				foreach (var tool in ToolTypes) {
					var keyboardShortcut = RetrieveKeyboardShortcut(tool);
					if (!string.IsNullOrEmpty(keyboardShortcut)) {
						// The callback maps the tool type to the instance held by the editor it
						// receives. It does nothing when that editor skipped the type as
						// room-editor only.
						shortcuts.Add(new TileSetToolKeyboardShortcut{ KeyboardShortcut= keyboardShortcut, Callback = (TileSetEditor_TileEditing _tool, bool _isInFocus) => {
							IRoomEditorTileTool roomEditorTool;
							if (_tool.m_toolsByType.TryGetValue(tool, out roomEditorTool)) {
								_tool.ActivateTileTool(roomEditorTool);

								if (_tool.OnToolKeyboardShortcutActivated != null) {
									_tool.OnToolKeyboardShortcutActivated.Throw(roomEditorTool);
								}
							}
						}, AutoActivateTool = false });
					}
				}

				foreach (var brush in BrushTypes) {
					var keyboardShortcut = RetrieveKeyboardShortcut(brush);
					if (!string.IsNullOrEmpty(keyboardShortcut)) {
						shortcuts.Add(new TileSetToolKeyboardShortcut{ KeyboardShortcut= keyboardShortcut, Callback = (TileSetEditor_TileEditing _tool, bool _isInFocus) => {
							_tool.ActivateTileBrush(brush);
						}, AutoActivateTool = false });
					}
				}

				// The fixed shortcuts act only when the editor has focus.
				shortcuts.Add(new TileSetToolKeyboardShortcut{ KeyboardShortcut= "Escape", Callback = (TileSetEditor_TileEditing _tool, bool _isInFocus) => {
					if (_isInFocus) {
						_tool.ClearSelection();
					}
				}, AutoActivateTool = false });
				shortcuts.Add(new TileSetToolKeyboardShortcut{ KeyboardShortcut= "CTRL+I", Callback = (TileSetEditor_TileEditing _tool, bool _isInFocus) => {
					if (_isInFocus) {
						_tool.InvertSelection();
					}
				}, AutoActivateTool = false });
				shortcuts.Add(new TileSetToolKeyboardShortcut{ KeyboardShortcut= "CTRL+C", Callback = (TileSetEditor_TileEditing _tool, bool _isInFocus) => {
					if (_isInFocus) {
						_tool.CopySelection(false);
					}
				}, AutoActivateTool = false });
				shortcuts.Add(new TileSetToolKeyboardShortcut{ KeyboardShortcut= "CTRL+X", Callback = (TileSetEditor_TileEditing _tool, bool _isInFocus) => {
					if (_isInFocus) {
						_tool.CopySelection(true);
					}
				}, AutoActivateTool = false });
				shortcuts.Add(new TileSetToolKeyboardShortcut{ KeyboardShortcut= "Delete", Callback = (TileSetEditor_TileEditing _tool, bool _isInFocus) => {
					if (_isInFocus) {
						_tool.DeleteSelection();
					}
				}, AutoActivateTool = false });
				// This Escape entry drops the brush and, when the current tool asks for it,
				// returns to the default tool.
				shortcuts.Add(new TileSetToolKeyboardShortcut{ KeyboardShortcut= "Escape", Callback = (TileSetEditor_TileEditing _tool, bool _isInFocus) => {
					if (_isInFocus) {
						// Deselect brush and selected tool, activate default
						_tool.SelectBrush(null, true);

						if (_tool.SelectedTileTool != null && _tool.SelectedTileTool.DeselectToolOnEscape) {
							_tool.SelectToolDefaults(true);
						}
					}
				}, AutoActivateTool = false });

				return shortcuts;
			}
		}

		/// <summary>
		/// Room-editor-only tools are left out, but every brush is kept. Sorting is by ascending
		/// priority: priorities 1 and 3 compare as 1-3 = -2, so priority 1 comes first. Equal
		/// priorities fall back to the type name.
		/// </summary>
		public void InstantiateTools() {
			foreach (var type in ToolTypes) {
				var instance = (IRoomEditorTileTool)Activator.CreateInstance(type);
				if (!instance.RoomEditorOnly) {
					m_tools.Add(instance);
					m_toolsByType.Add(type, instance);
				}
			}

			foreach (var type in BrushTypes) {
				var instance = (IRoomEditorTileBrush)Activator.CreateInstance(type);

				m_brushes.Add(instance);
				m_brushesByType.Add(type, instance);
			}

			if (m_tools.Count > 0) {
				m_tools.Sort((_a, _b) => {
					return _a.Priority == _b.Priority ? String.Compare(_a.GetType().Name, _b.GetType().Name) : (int)_a.Priority - (int)_b.Priority;
				});

				ActivateTileTool(m_tools[0]);
			}

			if (m_brushes.Count > 0) {
				m_brushes.Sort((_a, _b) => {
					return _a.Priority == _b.Priority ? String.Compare(_a.GetType().Name, _b.GetType().Name) : (int)_a.Priority - (int)_b.Priority;
				});

				ActivateTileBrush(m_brushes[0]);
			}
		}

		/// <summary>
		/// Listeners receive both the selection and its resized form. The active brush works on the
		/// resized one, and the module gets the unresized selection.
		/// </summary>
		protected override void UpdateBrush() {
			TileBrush brushSelection = BrushSelection;
			TileBrush resizedBrush = ResizedBrushSelection;

			if (OnBrushSelectionUpdated != null) {
				OnBrushSelectionUpdated.Throw(brushSelection, resizedBrush);
			}

			if (SelectedTileBrush != null) {
				SelectedTileBrush.UpdateBrush(resizedBrush, null);
			}

			m_module.UpdateBrush(brushSelection);
		}

		public void InvertSelection() {
			if (MaskSelection != null) {
				MaskSelection.InvertSelection(MaskSelectionTileMap.Width, MaskSelectionTileMap.Height);
				MaskSelection = MaskSelection;
			}
		}

		/// <summary>
		/// Cutting is wrapped in an undo action, but copying is not. A non-empty result becomes the
		/// brush and the default tool is chosen. The mask is cleared in every case.
		/// </summary>
		public void CopySelection(bool _cutFromMap) {
			if (MaskSelection != null) {
				if (_cutFromMap) {
					UndoManager.DoUndoableAction("Cut Tiles",
						MaskSelectionTileMap,
						() =>
						{
							MaskSelection.UpdateSelectionFromMap(MaskSelectionTileMap, _cutFromMap, true, true, MaskSelectionTileMap);
						},
						MaskSelectionTileMap);
				} else {
					MaskSelection.UpdateSelectionFromMap(MaskSelectionTileMap, _cutFromMap, true, true, MaskSelectionTileMap);
				}

				// Do not select a blank selection - can happen if pressing 'C' without making a selection first.
				if (MaskSelection.Height > 0 && MaskSelection.Width > 0) {
					SelectBrush(MaskSelection, true);
					SelectToolDefaults(false);
					ShowSelectionOnTileSet = false;
				}

				MaskSelection = null;
			}
		}

		public void DeleteSelection() {
			if (MaskSelection != null && MaskSelectionTileMap != null) {
				UndoManager.DoUndoableAction("Delete Tiles",
						MaskSelectionTileMap,
						() =>
						{
							MaskSelection.DeleteSelectionFromMap(MaskSelectionTileMap, MaskSelectionTileMap);
						},
						MaskSelectionTileMap);
			}
		}

		/// <summary>
		/// This combines both Escape behaviours: it clears the selection, drops the brush and
		/// restores the default tool when the current tool allows.
		/// </summary>
		public void ClearSelected() {
			ClearSelection();

			// Deselect brush and selected tool, activate default
			SelectBrush(null, true);

			if (SelectedTileTool != null && SelectedTileTool.DeselectToolOnEscape) {
				SelectToolDefaults(true);
			}
		}

		/// <summary>
		/// The size field is written directly rather than through BrushSize, so UpdateBrush runs
		/// only once.
		/// </summary>
		public override void SelectBrush(TileBrush _brush, bool _resetSize = true, GMTileSet _tileset = null) {
			m_selection = _brush;

			if (_resetSize) {
				m_brushSize = 1;
			}

			UpdateBrush();
		}

		/// <summary>
		/// This reads a public string property named KeyboardShortcut by calling its getter with no
		/// target, which works only for a static property. A missing property gives null, and null
		/// or empty values add no shortcut.
		/// </summary>
		private static string RetrieveKeyboardShortcut(Type _type) {
			var prop = _type.GetProperty("KeyboardShortcut", typeof(string));
			if (prop != null) {
				return prop.GetMethod.Invoke(null, null) as string;
			}

			return null;
		}
	}
}
