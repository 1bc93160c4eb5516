/*
 * A tile editing tool for the tile set editor that holds the brush selection, brush size, mask
 * selection and current auto-tile set, and whose tools and brushes are plugin types found by
 * reflection. ToolRegistered scans the assemblies of the TileSetEditor bundle's non-library
 * plugins and fills two static type lists. Each instance then creates one object per listed type
 * in InstantiateTools, sorts them by priority and type name and activates the first.
 * ToolKeyboardShortcuts builds shortcut entries whose callbacks receive the tool instance, so one
 * list can serve every instance. Invert, copy, cut and delete act on MaskSelection against
 * MaskSelectionTileMap, with cut and delete wrapped in undoable actions, and brush changes flow
 * through UpdateBrush to listeners, the selected brush and the module.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CorePlugins;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.Plugins.TileSetEditor.RoomEditing.TileBrushes;

namespace SolbeTec.Plugins.TileSetEditor
{
    public class TileSetEditor_TileEditingTool : BasicTileEditingTool
    {
        public IWindowInterface WindowManager
        {
            get { return m_module.IDEPackage.WindowManager; }
        }
        
        /// <summary>
        /// Kept at 1 or more by the BrushSize setter, and reset to 1 by SelectBrush unless told
        /// otherwise.
        /// </summary>
        protected int m_brushSize = 1;

        private TileBrush m_selection = null;
        public override TileBrush BrushSelection
        {
            get { return m_selection; }
        }

        public override int BrushSize
        {
            get { return m_brushSize; }

            set
            {
                // The check happens before clamping, so setting 0 while the size is 1 leaves it at
                // 1 but still calls UpdateBrush.
                if(value != m_brushSize)
                {
                    m_brushSize = Math.Max(value, 1);
                    UpdateBrush();
                }
            }
        }

        protected TileBrush m_mask = null;
        public override TileBrush MaskSelection
        {
            get { return m_mask; }
            set
            {
                // After storing the brush, its selection mask becomes the map's EditMask, or the
                // EditMask is cleared when the brush is null, and then OnMaskSelected is raised;
                // InvertSelection reassigns the same value just to run these steps.
                m_mask = value;

                TileMap maskTileMap = MaskSelectionTileMap;
                if(maskTileMap != null)
                    maskTileMap.EditMask = (value != null) ? value.SelectionMask : null;

                if (OnMaskSelected.HasListeners)
                {
                    OnMaskSelected.Throw(m_mask);
                }
            }
        }

        private GMAutoTileSet m_currentautotiles = null;
        public override GMAutoTileSet CurrentAutoTileSet
        {
            get
            {
                // A stored auto-tile set reads as null when there is no tile set or the module's
                // tile set no longer lists it.
                return 
                    (m_module.TileSet == null || !m_module.TileSet.autoTileSets.Contains(m_currentautotiles)) 
                    ? null 
                    : m_currentautotiles;
            }

            protected set
            {
                m_currentautotiles = value;
            }
        }

        public override int TotalTileSetTiles
        {
            get { return m_module.TileSet.tile_count; }
        }

        public override ModulePackage IDEPackage
        {
            get { return m_module.IDEPackage; }
        }

        private TileSetEditorModule m_module;

        //Tools and brushes are now be loaded dynamically! :D
        private static List<Type> ToolTypes = new List<Type>();
        /// <summary>
        /// Both lists are shared by all instances and filled only by ToolRegistered, so it has to
        /// run before an instance is built or that instance gets no tools or brushes.
        /// </summary>
        private static List<Type> BrushTypes = new List<Type>();

        public TileSetEditor_TileEditingTool(TileSetEditorModule _module)
        {
            m_module = _module;
            InstantiateTools();
        }

        public static void ToolRegistered()
        {
            // Takes bundles named TileSetEditor, drops plugins whose type is "library" in any
            // letter case, and collects the assemblies their plugins require.
            foreach (var assembly in PluginManager.LoadedBundles.Where(b => b.Name == "TileSetEditor").SelectMany(b => b.Plugins).Where(p => string.Compare(p.Type, "library", StringComparison.InvariantCultureIgnoreCase) != 0).SelectMany(p => p.RequiredAssemblies).Select(a => a.Assembly))
            {
                foreach (Type t in assembly.DefinedTypes)
                {
                    // Types are matched by interface name; a type that implements both interfaces
                    // is filed only as a tool because of the else-if.
                    if (t.GetInterface("ITileSetEditor_TileTool") != null)
                    {
                        ToolTypes.Add(t);
                    }
                    else if (t.GetInterface("ITileSetEditor_TileBrush") != null)
                    {
                        TileSetEditor_TileEditingTool.BrushTypes.Add(t);
                    }
                }
            }
        }

        public static List<TileSetToolKeyboardShortcut> ToolKeyboardShortcuts
        {
            get
            {
                // A new list is built on each read, and the tool types come before the brush
                // types, followed by the fixed editing shortcuts.
                List<TileSetToolKeyboardShortcut> shortcuts = new List<TileSetToolKeyboardShortcut>();

                foreach (var tool in ToolTypes)
                {
                    string shortcutKey = RetrieveKeyboardShortcut(tool);

                    if (!string.IsNullOrEmpty(shortcutKey))
                    {
                        shortcuts.Add(new TileSetToolKeyboardShortcut
                        {
                            KeyboardShortcut = shortcutKey,
                            Callback = (_tool, _isInFocus) =>
                            {
                                ITileSetEditor_TileTool toolFromType;
                                // Tool types dropped as RoomEditorOnly are absent from
                                // m_toolsByType, so their shortcut does nothing on this tool.
                                if (_tool.m_toolsByType.TryGetValue(tool, out toolFromType))
                                {
                                    _tool.ActivateTileTool(toolFromType);

                                    if (_tool.OnToolKeyboardShortcutActivated.HasListeners)
                                    {
                                        _tool.OnToolKeyboardShortcutActivated.Throw(toolFromType);
                                    }
                                }
                            },
                            AutoActivateTool = false
                        });
                    }
                }

                foreach (var brush in BrushTypes)
                {
                    string shortcutKey = RetrieveKeyboardShortcut(brush);

                    if (!string.IsNullOrEmpty(shortcutKey))
                    {
                        shortcuts.Add(new TileSetToolKeyboardShortcut
                        {
                            KeyboardShortcut = shortcutKey,
                            Callback = (_tool, _isInFocus) =>
                            {
                                // Brush shortcuts pass the brush type, not an instance, to
                                // ActivateTileBrush.
                                _tool.ActivateTileBrush(brush);
                            },
                            AutoActivateTool = false
                        });
                    }
                }

                //NOTE: It's not fantastic to be hard-coding additional shortcuts in here...
                //      but these aren't brushes and don't belong in their own plugin tools
                //      'so' I chose to include them straight up here :D

                shortcuts.Add(new TileSetToolKeyboardShortcut
                {
                    KeyboardShortcut = "Escape",
                    Callback = (_tool, _isInFocus) =>
                    {
                        // This and the following selection shortcuts act only while the editor has
                        // focus.
                        if (_isInFocus)
                            _tool.ClearSelection();
                    },
                    AutoActivateTool = false
                });

                shortcuts.Add(new TileSetToolKeyboardShortcut
                {
                    KeyboardShortcut = "CTRL+I",
                    Callback = (_tool, _isInFocus) =>
                    {
                        if (_isInFocus)
                            _tool.InvertSelection();
                    },
                    AutoActivateTool = false
                });

                shortcuts.Add(new TileSetToolKeyboardShortcut
                {
                    KeyboardShortcut = "CTRL+C",
                    Callback = (_tool, _isInFocus) =>
                    {
                        if (_isInFocus)
                            _tool.CopySelection(false);
                    },
                    AutoActivateTool = false
                });

                shortcuts.Add(new TileSetToolKeyboardShortcut
                {
                    KeyboardShortcut = "CTRL+X",
                    Callback = (_tool, _isInFocus) =>
                    {
                        if (_isInFocus)
                            _tool.CopySelection(true);
                    },
                    AutoActivateTool = false
                });

                shortcuts.Add(new TileSetToolKeyboardShortcut
                {
                    KeyboardShortcut = "Delete",
                    Callback = (_tool, _isInFocus) =>
                    {
                        if (_isInFocus)
                            _tool.DeleteSelection();
                    },
                    AutoActivateTool = false
                });

                shortcuts.Add(new TileSetToolKeyboardShortcut
                {
                    KeyboardShortcut = "Escape",
                    Callback = (_tool, _isInFocus) =>
                    {
                        if (_isInFocus)
                        {
                            // A second Escape entry drops the current brush and, if the selected
                            // tool asks for it, goes back to the default tools; ClearSelected
                            // performs the same steps after clearing the selection.
                            _tool.SelectBrush(null);

                            if (_tool.SelectedTileTool != null && _tool.SelectedTileTool.DeselectToolOnEscape)
                                _tool.SelectToolDefaults(true);
                        }
                    },
                    AutoActivateTool = false
                });

                return shortcuts;
            }
        }

        public void InstantiateTools()
        {
            foreach (Type t in ToolTypes)
            {
                // Each type needs a parameterless constructor; tools flagged RoomEditorOnly are
                // created and then discarded.
                ITileSetEditor_TileTool newTool = (ITileSetEditor_TileTool)Activator.CreateInstance(t);

                if (!newTool.RoomEditorOnly)
                {
                    m_tools.Add(newTool);
                    m_toolsByType.Add(t, newTool);
                }
            }

            foreach (Type t in BrushTypes)
            {
                ITileSetEditor_TileBrush newBrush = (ITileSetEditor_TileBrush)Activator.CreateInstance(t);
                m_brushes.Add(newBrush);
                m_brushesByType.Add(t, newBrush);
            }

            if (m_tools.Count > 0)
            {
                // Ascending priority, with ties ordered by type name, e.g. priority 1 sorts before
                // priority 2, and the first tool after sorting is activated.
                m_tools.Sort(new Comparison<ITileSetEditor_TileTool>((_a, _b) => { return _a.Priority == _b.Priority ? string.Compare(_a.GetType().Name, _b.GetType().Name) : (int)_a.Priority - (int)_b.Priority; }));
                ActivateTileTool(m_tools[0]);
            }

            if (m_brushes.Count > 0)
            {
                // Brushes use the same ordering, and the first one becomes the active brush.
                m_brushes.Sort(new Comparison<ITileSetEditor_TileBrush>((_a, _b) => { return _a.Priority == _b.Priority ? string.Compare(_a.GetType().Name, _b.GetType().Name) : (int)_a.Priority - (int)_b.Priority; }));
                ActivateTileBrush(m_brushes[0]);
            }
        }

        protected override void UpdateBrush()
        {
            // Listeners get both the unresized and resized brush, the selected tile brush gets the
            // resized one, and the module gets the unresized one.
            TileBrush brush = BrushSelection;
            TileBrush resizedbrush = ResizedBrushSelection;

            if (OnBrushSelectionUpdated.HasListeners)
            {
                OnBrushSelectionUpdated.Throw(brush, resizedbrush);
            }

            if (SelectedTileBrush != null)
            {
                SelectedTileBrush.UpdateBrush(resizedbrush, null);
            }

            m_module.UpdateBrush(brush);
        }

        public void InvertSelection()
        {
            if (MaskSelection != null)
            {
                // The mask is inverted within the bounds of the mask's tile map.
                MaskSelection.InvertSelection(MaskSelectionTileMap.Width, MaskSelectionTileMap.Height);
                this.MaskSelection = MaskSelection; //Called to invoke OnMaskSelected!
            }
        }

        public void CopySelection(bool _cutFromMap)
        {
            if (MaskSelection != null)
            {
                if (_cutFromMap)
                {
                    // A cut changes the map, so it runs inside an undoable action; a copy passes
                    // false and is not recorded for undo.
                    UndoManager.DoUndoableAction("Cut Tiles", MaskSelectionTileMap, () =>
                        {
                            MaskSelection.UpdateSelectionFromMap(MaskSelectionTileMap, _cutFromMap, true, true, MaskSelectionTileMap);
                        }, MaskSelectionTileMap);
                }
                else
                {
                    MaskSelection.UpdateSelectionFromMap(MaskSelectionTileMap, _cutFromMap, true, true, MaskSelectionTileMap);
                }

                // Only a non-empty selection becomes the brush; the mask is cleared either way,
                // which also clears the map's EditMask and raises OnMaskSelected.
                if (MaskSelection.Height > 0 && MaskSelection.Width > 0)
                {
                    SelectBrush(MaskSelection);
                    SelectToolDefaults(false);
                    ShowSelectionOnTileSet = false;
                }

                MaskSelection = null;
            }
        }

        public void DeleteSelection()
        {
            // Needs both a mask and its tile map; the deletion is recorded as one undoable action.
            if (MaskSelection != null && MaskSelectionTileMap != null)
            {
                UndoManager.DoUndoableAction("Delete Tiles", MaskSelectionTileMap, () =>
                    {
                        MaskSelection.DeleteSelectionFromMap(MaskSelectionTileMap, MaskSelectionTileMap);
                    }, MaskSelectionTileMap);
            }
        }

        public void ClearSelected()
        {
            ClearSelection();
            SelectBrush(null);

            if (SelectedTileTool != null && SelectedTileTool.DeselectToolOnEscape)
                SelectToolDefaults(true);
        }

        public override void SelectBrush(TileBrush _brush, bool _resetSize=true, GMTileSet _tileset=null)
        {
            m_selection = _brush;
            // Resetting by default means a newly chosen brush starts at size 1; passing false
            // keeps the current size.
            if (_resetSize)
            {
                m_brushSize = 1;
            }
            UpdateBrush();
        }

        private static string RetrieveKeyboardShortcut(Type _type)
        {
            // Looks for a string property named KeyboardShortcut and reads it with no target
            // object, so it is read as a static property; types without one get null and no
            // shortcut.
            var keyboardShortcutProp = _type.GetProperty("KeyboardShortcut", typeof(string));

            if (keyboardShortcutProp != null)
            {
                return keyboardShortcutProp.GetMethod.Invoke(null, null) as string;
            }
            
            return null;
        }
    }
}
