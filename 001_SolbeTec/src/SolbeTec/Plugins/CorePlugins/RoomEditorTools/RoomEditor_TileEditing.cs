/*
 * Provides the room editor tool for tile layers. It finds tile tool and brush types in the plugin
 * assemblies, creates one instance of each per tool object, and routes keyboard shortcuts and
 * context menu entries into selection, copy, cut, delete and brush-size actions. Brush choice and
 * brush size are stored per tile set in a static dictionary, so every tool instance editing layers
 * that use the same tile set shares them. One static tile selection window, with its display,
 * brush settings, macro page and library tabs, is built on demand and pointed at whichever
 * instance is held in ms_activeTool. ToolRegistered has to fill the static type lists before
 * Initialise runs, because InstantiateTools and the shortcut list read only types already listed.
 */
using System;
using System.Xml;
using System.Reflection;
using System.Collections.Generic;

using Utils;
using SolbeTec;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;

using SolbeTec.Core;

using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.CorePlugins.RoomEditor;
using SolbeTec.Plugins.CorePlugins.TileEditing;
using SolbeTec.Plugins.CorePlugins.TileSetEditor;
using SolbeTec.Plugins.CorePlugins.RoomEditor.Tools.TileBrushes;
using SolbeTec.Plugins.CorePlugins.RoomEditorTileBrushes;

namespace SolbeTec.Plugins.CorePlugins.RoomEditorTools
{
    /// <summary>
    /// Each instance edits at most one tile layer at a time, through BoundLayer. The static members
    /// below hold state shared by every instance: chiefly the tile window, its gadgets and the
    /// per-tile-set brush selection.
    /// </summary>
    public class RoomEditor_TileEditing
        : BasicTileEditingTool, IRoomEditorTool
    {
        /// <summary>
        /// Signature of the static brush-selection event: the tile set whose entry in ms_selection
        /// changed, and the brush now stored for it.
        /// </summary>
        public delegate void TileSetBrushSelectionChanged(GMTileSet _tileset, TileBrush _brush);

        /// <summary>
        /// Filled by ToolRegistered with every type that exposes an interface named
        /// IRoomEditorTileTool. InstantiateTools creates one instance of each per tool object, and
        /// the shortcut list reads it again. Nothing here clears the list, so each ToolRegistered
        /// call appends again.
        /// </summary>
        private static List<Type> ToolTypes = new List<Type>();
        /// <summary>
        /// Brush counterpart of ToolTypes, filled by the same scan with types that expose
        /// IRoomEditorTileBrush.
        /// </summary>
        private static List<Type> BrushTypes = new List<Type>();
        /// <summary>
        /// Raised by UpdateBrush for the bound tile set. Every initialised instance subscribes
        /// TileEditing_BrushSelectionChanged, so a brush change made through one tool reaches all
        /// tools bound to the same tile set.
        /// </summary>
        private static WeakEvent<TileSetBrushSelectionChanged> OnTileSetBrushSelectionChanged;

        /// <summary>
        /// Brush and size per tile set, shared by all instances. Item1 is the selected brush and
        /// may be null; Item2 is the size, and every write keeps it at 1 or more. A tile set
        /// without an entry reads as no brush and size 1.
        /// </summary>
        private static Dictionary<GMTileSet, Tuple<TileBrush, int>> ms_selection = new Dictionary<GMTileSet, Tuple<TileBrush, int>>();

        /// <summary>
        /// The single tile selection window for all instances. It is null until CreateTileWindow
        /// builds it, and TileEditing_OnWindowClose sets it back to null when the window closes or
        /// is destroyed.
        /// </summary>
        private static Window ms_tileWindow = null;

        // TILE DISPLAY
        private static RoomEditor_TileDisplay ms_tileDisplay = null;
        // BRUSH SETTINGS
        private static TileEditing_BrushSettings ms_brushSettings = null;
        // MACRO PAGE
        private static TileSetEditor_MacroPage ms_macroPage = null;
        // ANIMATION & AUTOTILE LIBRARIES
        private static bool ms_animationselected = false;
        /// <summary>
        /// ms_animationselected, declared just above, is true only while an animation frame is
        /// being turned into the brush. SetBrushSelectionForTileSet checks it so it does not clear
        /// the animation library selection that caused the change.
        /// </summary>
        private static TileEditing_AnimationLibrary ms_animations = null;
        /// <summary>
        /// Library tree whose node Tags are GMAutoTileSet objects. UpdateAutoTileLibrary drives its
        /// selection from the current tool, and its selection handler drives the tool back.
        /// </summary>
        private static TileEditing_AutoTileLibrary ms_autotiles = null;
        // ControlTabs
        private static ScrollPanel ms_noLayerPanel = null;
        /// <summary>
        /// These stand in for the editor content. ms_noLayerPanel is for when no tile layer is
        /// bound. ms_selectTileSetPanel, with ms_invalidLayerLabel, is for a bound layer whose tile
        /// set or sprite is missing. UpdateEditorWindowTabs switches between them.
        /// </summary>
        private static ScrollPanel ms_selectTileSetPanel = null;
        private static Label ms_invalidLayerLabel = null;
        private static TabControl ms_tabControl = null;
        // Individual Tabs
        private static TabItem ms_standardTab = null;
        /// <summary>
        /// CreateTileWindow starts the macro and library tabs disabled. UpdateEditorWindowTabs
        /// enables them once a layer with a usable tile set is bound.
        /// </summary>
        private static TabItem ms_macroTab = null;
        private static TabItem ms_libraryTab = null;

        /// <summary>
        /// Tile layer gadgets created by CreateLayerGadget, across all instances and rooms. When
        /// the last one is destroyed, the shared tile window is closed.
        /// </summary>
        private static List<RoomEditor_TileLayer> ms_activeLayers = new List<RoomEditor_TileLayer>();
        /// <summary>
        /// The instance the tile window currently serves. It is set by ActivateTileSelectWindow and
        /// RoomFocused, and cleared when the last layer gadget goes. Window callbacks act on this
        /// instance, not on the one that created the window.
        /// </summary>
        private static RoomEditor_TileEditing ms_activeTool = null;
        /// <summary>
        /// ms_currentTileEditingFocus follows the focused tab. ms_lastActiveTileEditingFocus saves
        /// it while the tabs are forced to the standard tab, so the earlier tab can be reopened
        /// once a usable layer is bound again.
        /// </summary>
        private static eTileEditingFocus ms_currentTileEditingFocus;
        private static eTileEditingFocus ms_lastActiveTileEditingFocus;

        /// <summary>
        /// Editing-mode button from the tile window. While it is null, MacroEditingModeButtonState
        /// reads as true and ignores writes.
        /// </summary>
        private static Button ms_toggleMacroEditing = null;

        /// <summary>
        /// Current selection mask. Set it through MaskSelection so the tile maps' EditMask stays in
        /// step with it.
        /// </summary>
        protected TileBrush m_mask = null;
        /// <summary>
        /// Last auto-tile set assigned through CurrentAutoTileSet. The getter hides it whenever it
        /// is not part of the bound layer's tile set.
        /// </summary>
        private GMAutoTileSet m_currentautotiles = null;
        private RoomEditorModule m_module = null;
        /// <summary>
        /// The tile layer this instance edits. Change it through BoundLayer so the change watcher
        /// moves along with it.
        /// </summary>
        private GMRTileLayer m_boundLayer = null;
        /// <summary>
        /// These library selections are watched for edits, so a changed frame or tile list
        /// re-selects the brush from them.
        /// </summary>
        private GMTileAnimation m_selectedAnim = null;
        private GMAutoTileSet m_selectedAutoTileSet = null;



        /// <summary>
        /// Walks every type defined in each plugin's assembly. A type exposing IRoomEditorTileTool
        /// goes to ToolTypes; otherwise, one exposing IRoomEditorTileBrush goes to BrushTypes, so a
        /// type implementing both counts only as a tool. GetInterface matches by simple name, so
        /// any interface with that name qualifies.
        /// </summary>
        public static void ToolRegistered()
        {
            foreach (Plugin plugin in IDE.GetPlugins())
            {
                foreach (Type type in plugin.TheAssembly.DefinedTypes)
                {
                    if (type.GetInterface("IRoomEditorTileTool") != null)
                    {
                        ToolTypes.Add(type);
                    }
                    else if (type.GetInterface("IRoomEditorTileBrush") != null)
                    {
                        BrushTypes.Add(type);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new list on each read. It holds one entry per tool or brush type whose static
        /// KeyboardShortcut returns a non-empty string, then fixed entries for cancel, tile window,
        /// invert, copy, cut, macro toggle, delete and brush size. Every callback casts its
        /// argument to RoomEditor_TileEditing, and every entry sets AutoActivateTool to false.
        /// </summary>
        public static List<ToolKeyboardShortcut> ToolKeyboardShortcuts
        {
            get
            {
                List<ToolKeyboardShortcut> shortcuts = new List<ToolKeyboardShortcut>();

                foreach (Type tool in ToolTypes)
                {
                    // A type with no such static property, or with an empty value, gets no
                    // shortcut.
                    string shortcut = RetrieveKeyboardShortcut(tool);
                    if (!string.IsNullOrEmpty(shortcut))
                    {
                        // The display name drops every occurrence of "RoomEditor" from the type
                        // name; for example, a type named RoomEditorPaintTool would be listed as
                        // PaintTool.
                        shortcuts.Add(new ToolKeyboardShortcut()
                        {
                            KeyboardShortcut = shortcut,
                            ShortcutName = tool.Name.Replace("RoomEditor", ""),

                            Callback = (_tool) =>
                            {
                                RoomEditor_TileEditing roomEditorTool = (RoomEditor_TileEditing)_tool;

                                IRoomEditorTileTool activateTool;
                                // The lambda captures this iteration's Type. The lookup uses the
                                // calling instance's m_toolsByType, filled by InstantiateTools, so
                                // a type missing there does nothing and no event fires.
                                if (roomEditorTool.m_toolsByType.TryGetValue(tool, out activateTool))
                                {
                                    roomEditorTool.ActivateTileTool(activateTool);

                                    if (roomEditorTool.OnToolKeyboardShortcutActivated != null)
                                    {
                                        // Listeners are told about the activation only when it
                                        // came from a keyboard shortcut, not when the tool was
                                        // chosen another way.
                                        roomEditorTool.OnToolKeyboardShortcutActivated.Throw(activateTool);
                                    }
                                }
                            },

                            AutoActivateTool = false
                        });
                    }
                }

                foreach (Type brush in BrushTypes)
                {
                    string shortcut = RetrieveKeyboardShortcut(brush);
                    if (!string.IsNullOrEmpty(shortcut))
                    {
                        shortcuts.Add(new ToolKeyboardShortcut()
                        {
                            KeyboardShortcut = shortcut,
                            ShortcutName = brush.Name,
                            Callback = (_tool) =>
                            {
                                RoomEditor_TileEditing roomEditorTool = (RoomEditor_TileEditing)_tool;
                                // Unlike the tool entries, the brush is activated by its Type, and
                                // no activation event is raised here.
                                roomEditorTool.ActivateTileBrush(brush);
                            },

                            AutoActivateTool = false
                        });
                    }
                }

                // First of two Escape entries in the Cancel group. This one clears the current
                // selection; the second, further down, drops the brush.
                shortcuts.Add(new ToolKeyboardShortcut()
                {
                    KeyboardShortcut = "Escape",
                    ShortcutGroup = "Cancel",
                    Callback = (_tool) =>
                    {
                        ((RoomEditor_TileEditing)_tool).ClearSelection();
                    },

                    AutoActivateTool = false
                });

                shortcuts.Add(new ToolKeyboardShortcut()
                {
                    KeyboardShortcut = "CTRL+ALT+T",
                    ShortcutName = "ActivateTileSelectWindow",
                    Callback = (_tool) =>
                    {
                        // Focuses the tile window without loading saved layout XML; the window is
                        // created first if it does not exist.
                        ActivateTileSelectWindow((RoomEditor_TileEditing)_tool, true, false);
                    },

                    AutoActivateTool = false
                });

                shortcuts.Add(new ToolKeyboardShortcut()
                {
                    KeyboardShortcut = "CTRL+I",
                    ShortcutName = "InvertSelection",
                    Callback = (_tool) =>
                    {
                        ((RoomEditor_TileEditing)_tool).InvertSelection();
                    },

                    AutoActivateTool = false
                });

                // Copy and cut share CopySelection and differ only in the flag. Only a cut is
                // wrapped in an undoable action, since only a cut changes the map.
                shortcuts.Add(new ToolKeyboardShortcut()
                {
                    KeyboardShortcut = "CTRL+C",
                    ShortcutGroup = "Copy",
                    Callback = (_tool) =>
                    {
                        ((RoomEditor_TileEditing)_tool).CopySelection(false);
                    },

                    AutoActivateTool = false
                });

                shortcuts.Add(new ToolKeyboardShortcut()
                {
                    KeyboardShortcut = "CTRL+X",
                    ShortcutGroup = "Cut",
                    Callback = (_tool) =>
                    {
                        ((RoomEditor_TileEditing)_tool).CopySelection(true);
                    },

                    AutoActivateTool = false
                });

                // Drops the brush for the bound tile set; SelectBrush also resets the size to 1.
                // It falls back to the default tool only when the current tool asks for that
                // through DeselectToolOnEscape.
                shortcuts.Add(new ToolKeyboardShortcut()
                {
                    KeyboardShortcut = "Escape",
                    ShortcutGroup = "Cancel",
                    Callback = (_tool) =>
                    {
                        RoomEditor_TileEditing roomTileTool = (_tool as RoomEditor_TileEditing);
                        roomTileTool.SelectBrush(null);
                        if (roomTileTool.SelectedTileTool != null && roomTileTool.SelectedTileTool.DeselectToolOnEscape)
                        {
                            roomTileTool.SelectToolDefaults(true);
                        }
                    },

                    AutoActivateTool = false
                });

                shortcuts.Add(new ToolKeyboardShortcut()
                {
                    KeyboardShortcut = "CTRL+E",
                    ShortcutName = "ToggleMacroEditingMode",
                    Callback = (_tool) =>
                    {
                        // Flips the button's pressed state. With no button the setter does
                        // nothing, so the mode stays reported as active.
                        MacroEditingModeButtonState = !MacroEditingModeButtonState;
                    },

                    AutoActivateTool = false
                });

                shortcuts.Add(new ToolKeyboardShortcut()
                {
                    KeyboardShortcut = "Delete",
                    ShortcutName = "Delete",
                    Callback = (_tool) =>
                    {
                        RoomEditor_TileEditing tileEditTool = (RoomEditor_TileEditing)_tool;
                        // Delete and BackSpace act only while TileEditingHasFocus is true.
                        // Pressing them in the tile window's non-macro tabs does not erase tiles.
                        if (tileEditTool.TileEditingHasFocus())
                        {
                            tileEditTool.DeleteSelection();
                        }
                    },

                    AutoActivateTool = false
                });

                shortcuts.Add(new ToolKeyboardShortcut()
                {
                    KeyboardShortcut = "BackSpace",
                    ShortcutName = "Delete",
                    Callback = (_tool) =>
                    {
                        RoomEditor_TileEditing tileEditTool = (RoomEditor_TileEditing)_tool;
                        if (tileEditTool.TileEditingHasFocus())
                        {
                            tileEditTool.DeleteSelection();
                        }
                    },

                    AutoActivateTool = false
                });

                // All four size shortcuts go through BrushSize, whose setter clamps to at least 1
                // and does nothing without a bound tile set. For example, pressing minus at size 1
                // asks for 0, which clamps back to 1, matches the stored size and returns early.
                shortcuts.Add(new ToolKeyboardShortcut()
                {
                    KeyboardShortcut = "Plus",
                    ShortcutName = "Increase Brush Size",
                    Callback = (_tool) =>
                    {
                        ((RoomEditor_TileEditing)_tool).BrushSize++;
                    },

                    AutoActivateTool = false
                });

                shortcuts.Add(new ToolKeyboardShortcut()
                {
                    KeyboardShortcut = "KeypadAdd",
                    ShortcutName = "Increase Brush Size",
                    Callback = (_tool) =>
                    {
                        ((RoomEditor_TileEditing)_tool).BrushSize++;
                    },

                    AutoActivateTool = false
                });

                shortcuts.Add(new ToolKeyboardShortcut()
                {
                    KeyboardShortcut = "Minus",
                    ShortcutName = "Decrease Brush Size",
                    Callback = (_tool) =>
                    {
                        ((RoomEditor_TileEditing)_tool).BrushSize--;
                    },

                    AutoActivateTool = false
                });

                shortcuts.Add(new ToolKeyboardShortcut()
                {
                    KeyboardShortcut = "KeypadSubtract",
                    ShortcutName = "Decrease Brush Size",
                    Callback = (_tool) =>
                    {
                        ((RoomEditor_TileEditing)_tool).BrushSize--;
                    },

                    AutoActivateTool = false
                });

                return shortcuts;
            }
        }
        /// <summary>
        /// Returns true when the active window is anything other than the tile window, or when the
        /// tile window shows its macro tab. A docked tile window shows up as a DockItem, so its
        /// SourceWindow is compared instead.
        /// </summary>
        private bool TileEditingHasFocus()
        {
            GUIBase activeWindow = m_module.IDEPackage.WindowManager.ActiveWindow;
            DockItem dockItem = m_module.IDEPackage.WindowManager.ActiveWindow as DockItem;
            if (dockItem != null)
            {
                activeWindow = dockItem.SourceWindow;
            }

            return activeWindow != ms_tileWindow || ms_tabControl.ActiveTab == ms_macroTab;
        }

        /// <summary>
        /// Static backing for macro editing mode. The state lives in the pressed flag of the
        /// window's toggle button rather than in a field, so it is lost when the window is rebuilt.
        /// </summary>
        private static bool MacroEditingModeButtonState
        {
            get
            {
                if (ms_toggleMacroEditing == null)
                {
                    // This should mean that in headless mode the Macro Editing Mode is active.
                    return true;
                }

                return ms_toggleMacroEditing.Pressed;
            }

            set
            {
                if (ms_toggleMacroEditing != null)
                {
                    ms_toggleMacroEditing.Pressed = value;
                }
            }
        }

        public override bool MacroEditingModeActive
        {
            get { return MacroEditingModeButtonState; }
            set { MacroEditingModeButtonState = value; }
        }

        /// <summary>
        /// Builds a fresh gadget layout on every read, with no caching. It returns null when the
        /// layout is empty or its first gadget is not a ScrollPanel.
        /// </summary>
        public ScrollPanel LayerPropertiesPanel
        {
            get
            {
                List<IGadget> gadgets = m_module.IDEPackage.WindowManager.CreateLayout("RoomEditor_TileLayerProperties");
                if (gadgets != null && gadgets.Count > 0)
                {
                    return gadgets[0] as ScrollPanel;
                }

                return null;
            }
        }

        /// <summary>
        /// UpdateInfoPanel skips all of its work while this is null.
        /// </summary>
        public GUIBase ToolInfoPanel
        {
            get;
            private set;
        }

        public string LayerType
        {
            get { return "GMRTileLayer"; }
        }

        public bool AutoActivate
        {
            get { return true; }
        }

        /// <summary>
        /// Context menu built in Initialise from the layout named by ToolMenuLocalisationCaption;
        /// it stays null if that layout yields nothing usable.
        /// </summary>
        public ContextMenu ToolMenu
        {
            get;
            private set;
        }

        public string ToolMenuLocalisationCaption
        {
            get { return "RoomEditorTileEditing_Menu"; }
        }

        /// <summary>
        /// Looks up the bound layer's tile set in ms_selection. It returns null when there is no
        /// layer, no tile set or no entry. Because entries are keyed by tile set, two layers using
        /// one tile set see the same brush.
        /// </summary>
        public override TileBrush BrushSelection
        {
            get
            {
                GMTileSet tileSet = BoundLayer != null ? BoundLayer.tilesetId?.resource as GMTileSet : null;

                Tuple<TileBrush, int> selBrush = null;
                if (tileSet == null || !ms_selection.TryGetValue(tileSet, out selBrush))
                {
                    return null;
                }

                return selBrush.Item1;
            }
        }

        /// <summary>
        /// Reads the per-tile-set size, defaulting to 1. The setter goes through SetBrushSize,
        /// which clamps the value and refreshes the brush.
        /// </summary>
        public override int BrushSize
        {
            get
            {
                GMTileSet tileSet = BoundLayer != null ? BoundLayer.tilesetId?.resource as GMTileSet : null;

                Tuple<TileBrush, int> selBrush = null;
                if (tileSet == null || !ms_selection.TryGetValue(tileSet, out selBrush))
                {
                    return 1;
                }

                return selBrush.Item2;
            }

            set
            {
                SetBrushSize(value);
            }
        }

        /// <summary>
        /// Setting the mask first clears EditMask on both maps that may hold it, the layer's tiles
        /// and the tile set's macro page tiles, then applies the new mask to MaskSelectionTileMap
        /// only. OnMaskSelected fires even when no layer is bound.
        /// </summary>
        public override TileBrush MaskSelection
        {
            get
            {
                return m_mask;
            }

            set
            {
                m_mask = value;

                if (BoundLayer != null)
                {
                    if (BoundLayer.tiles != null)
                    {
                        BoundLayer.tiles.EditMask = null;
                    }

                    GMTileSet tileSet = BoundLayer.tilesetId?.resource as GMTileSet;
                    if (tileSet != null && tileSet.macroPageTiles != null)
                    {
                        tileSet.macroPageTiles.EditMask = null;
                    }

                    if (MaskSelectionTileMap != null)
                    {
                        MaskSelectionTileMap.EditMask = (value != null) ? value.SelectionMask : null;
                    }
                }

                if (OnMaskSelected != null)
                {
                    OnMaskSelected.Throw(m_mask);
                }
            }
        }

        /// <summary>
        /// Returns the stored set only while it is still in the bound tile set's autoTileSets. A
        /// set removed from that tile set, or one belonging to another tile set, reads as null.
        /// </summary>
        public override GMAutoTileSet CurrentAutoTileSet
        {
            get
            {
                GMTileSet tileSet = BoundLayer?.tilesetId?.resource as GMTileSet;
                if (tileSet == null || !tileSet.autoTileSets.Contains(m_currentautotiles))
                {
                    return null;
                }

                return m_currentautotiles;
            }

            protected set
            {
                m_currentautotiles = value;
            }
        }

        public override int TotalTileSetTiles
        {
            get
            {
                return (BoundLayer?.tilesetId?.resource as GMTileSet).tile_count;
            }
        }

        public override ModulePackage IDEPackage
        {
            get { return m_module.IDEPackage; }
        }

        /// <summary>
        /// The setter moves the change watcher from the old layer to the new one and refreshes the
        /// inheritance button. It does this even when the same layer is assigned again.
        /// </summary>
        private GMRTileLayer BoundLayer
        {
            get
            {
                return m_boundLayer;
            }

            set
            {
                if (m_boundLayer != null)
                {
                    m_boundLayer.StopWatchingForChange(TileEditing_BoundLayerChanged);
                }

                m_boundLayer = value;

                if (m_boundLayer != null)
                {
                    m_boundLayer.StartWatchingForChange(TileEditing_BoundLayerChanged);
                }

                UpdateTileInheritanceActive();
            }
        }

        /// <summary>
        /// Assigning the same animation does nothing. Otherwise the watcher moves, so
        /// OnSelectedAnimationChanged fires only for the current animation.
        /// </summary>
        protected GMTileAnimation SelectedAnimation
        {
            set
            {
                if (m_selectedAnim != value)
                {
                    if (m_selectedAnim != null)
                    {
                        m_selectedAnim.StopWatchingForChange(OnSelectedAnimationChanged);
                    }

                    m_selectedAnim = value;

                    if (m_selectedAnim != null)
                    {
                        m_selectedAnim.StartWatchingForChange(OnSelectedAnimationChanged);
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as SelectedAnimation, for the auto-tile set watched by
        /// OnSelectedAutoTilesChanged.
        /// </summary>
        protected GMAutoTileSet SelectedAutoTileSet
        {
            set
            {
                if (m_selectedAutoTileSet != value)
                {
                    if (m_selectedAutoTileSet != null)
                    {
                        m_selectedAutoTileSet.StopWatchingForChange(OnSelectedAutoTilesChanged);
                    }

                    m_selectedAutoTileSet = value;

                    if (m_selectedAutoTileSet != null)
                    {
                        m_selectedAutoTileSet.StartWatchingForChange(OnSelectedAutoTilesChanged);
                    }
                }
            }
        }



        public RoomEditor_TileEditing()
        {

        }

        /// <summary>
        /// Must be called before the tool is used. It stores the module that all window calls go
        /// through, wires the tool menu entries by their ids, creates the tool and brush instances,
        /// and subscribes to the shared brush event. Menu entries missing from the layout are
        /// skipped.
        /// </summary>
        public void Initialise(RoomEditorModule _module)
        {
            m_module = _module;
            IWindowInterface windowInterface = m_module.IDEPackage.WindowManager;

            List<IGadget> menuGadgets = windowInterface.CreateLayout(ToolMenuLocalisationCaption);
            if (menuGadgets != null && menuGadgets.Count > 0)
            {
                ToolMenu = menuGadgets[0] as ContextMenu;

                if (ToolMenu != null)
                {
                    MenuEntry clearSelEntry = ToolMenu.RetrieveEntry("clear_selection");
                    MenuEntry invertSelEntry = ToolMenu.RetrieveEntry("invert_selection");
                    MenuEntry copySelEntry = ToolMenu.RetrieveEntry("copy_selection");
                    MenuEntry cutSelEntry = ToolMenu.RetrieveEntry("cut_selection");
                    MenuEntry deleteSelEntry = ToolMenu.RetrieveEntry("delete_selection");
                    MenuEntry tileWindowEntry = ToolMenu.RetrieveEntry("open_tile_window");

                    if (clearSelEntry != null)
                    {
                        // Menu actions call the same methods as the keyboard shortcuts, but delete
                        // here has no TileEditingHasFocus check.
                        clearSelEntry.OnButtonClick += () =>
                        {
                            ClearSelection();
                        };
                    }

                    if (invertSelEntry != null)
                    {
                        invertSelEntry.OnButtonClick += () =>
                        {
                            InvertSelection();
                        };
                    }

                    if (copySelEntry != null)
                    {
                        copySelEntry.OnButtonClick += () =>
                        {
                            CopySelection(false);
                        };
                    }

                    if (cutSelEntry != null)
                    {
                        cutSelEntry.OnButtonClick += () =>
                        {
                            CopySelection(true);
                        };
                    }

                    if (deleteSelEntry != null)
                    {
                        deleteSelEntry.OnButtonClick += () =>
                        {
                            DeleteSelection();
                        };
                    }

                    if (tileWindowEntry != null)
                    {
                        tileWindowEntry.OnButtonClick += () =>
                        {
                            ActivateTileSelectWindow(this, true, false);
                        };
                    }
                }
            }

            // Reads ToolTypes and BrushTypes, so ToolRegistered must already have run.
            InstantiateTools();

            // Subscribing to the static event means a brush change made by any instance reaches
            // this one.
            OnTileSetBrushSelectionChanged += TileEditing_BrushSelectionChanged;
        }

        /// <summary>
        /// Creates one instance per registered type through its parameterless constructor. It sorts
        /// tools and brushes by Priority, then by type name, and activates the first of each.
        /// Activator.CreateInstance throws for a type without a public parameterless constructor,
        /// and Dictionary.Add throws if a type is listed twice.
        /// </summary>
        public void InstantiateTools()
        {
            foreach (Type type in ToolTypes)
            {
                IRoomEditorTileTool impl = (IRoomEditorTileTool)Activator.CreateInstance(type);
                m_tools.Add(impl);
                m_toolsByType.Add(type, impl);
            }

            foreach (Type type in BrushTypes)
            {
                IRoomEditorTileBrush impl = (IRoomEditorTileBrush)Activator.CreateInstance(type);
                m_brushes.Add(impl);
                m_brushesByType.Add(type, impl);
            }

            if (m_tools.Count > 0)
            {
                // Sorts in ascending Priority. For example, priorities 2 and 5 give 2 - 5 = -3, so
                // priority 2 comes first. Equal priorities are ordered by string.Compare on the
                // type names.
                m_tools.Sort((_a, _b) =>
                {
                    return _a.Priority == _b.Priority 
                        ? string.Compare(_a.GetType().Name, _b.GetType().Name)
                        : (int)_a.Priority - (int)_b.Priority;
                });

                // Activation runs after sorting, so the tool with the lowest Priority value
                // becomes the starting tool.
                ActivateTileTool(m_tools[0]);
            }

            if (m_brushes.Count > 0)
            {
                m_brushes.Sort((_a, _b) =>
                {
                    return _a.Priority == _b.Priority
                        ? string.Compare(_a.GetType().Name, _b.GetType().Name) 
                        : (int)_a.Priority - (int)_b.Priority;
                });

                ActivateTileBrush(m_brushes[0]);
            }
        }

        /// <summary>
        /// Each room tile layer gets its own RoomEditor_TileLayer, tied to this instance and
        /// parented to the room. It takes mouse input and is not clipped to its parent.
        /// </summary>
        public GUIBase CreateLayerGadget(RoomEditor_Room _parentRoom, GMRLayer _layer, out bool _requiresMouse, out bool _clipToParent)
        {
            RoomEditor_TileLayer tileLayer = new RoomEditor_TileLayer(this, true);
            tileLayer.ParentContainer = _parentRoom;

            _requiresMouse = true;
            _clipToParent = false;

            // The static list counts live layer gadgets across all rooms. When the last one is
            // destroyed, ms_activeTool is cleared and the shared window closed, since no layer is
            // left for it to serve.
            ms_activeLayers.Add(tileLayer);
            tileLayer.OnDestroyed += (GUIBase _destroy) =>
            {
                ms_activeLayers.Remove(tileLayer);
                if (ms_activeLayers.Count == 0 && ms_tileWindow != null)
                {
                    ms_activeTool = null;
                    ms_tileWindow.Close(eWindowCloseReason.Deleted);
                }
            };

            return tileLayer;
        }

        /// <summary>
        /// Order matters here. The mask is dropped before the layer changes, so EditMask is cleared
        /// on the old layer's maps. Then the tool and brush learn about the new layer, and finally
        /// the window is pointed at this instance, loading saved layout XML if it has to be
        /// created.
        /// </summary>
        public void ActivateTool(GMRLayer _mainLayer, ResourceList<GMRLayer> _allLayers)
        {
            MaskSelection = null;

            BoundLayer = _mainLayer as GMRTileLayer;

            if (SelectedTileTool != null)
            {
                SelectedTileTool.ToolSelected(this);
            }

            if (SelectedTileBrush != null)
            {
                SelectedTileBrush.BrushSelected(ResizedBrushSelection, BoundLayer);
            }

            ActivateTileSelectWindow(this, false, true);

            UpdateToolButtons();
        }

        /// <summary>
        /// Reverses ActivateTool. It clears the mask while the layer is still bound, notifies the
        /// tool and brush, unbinds the layer and, if the window exists, empties it without closing
        /// it, so the next ActivateTool can reuse the window.
        /// </summary>
        public void DeactivateTool()
        {
            MaskSelection = null;

            if (SelectedTileTool != null)
            {
                SelectedTileTool.ToolDeselected();
            }

            if (SelectedTileBrush != null)
            {
                SelectedTileBrush.BrushDeselected();
            }

            if (BoundLayer != null)
            {
                BoundLayer.StopWatchingForChange(TileEditing_BoundLayerChanged);
            }
            // The setter also refreshes the inheritance button; with no layer bound, the button is
            // left enabled.
            BoundLayer = null;

            if (ms_tileWindow != null)
            {
                ms_tileWindow.UnbindModelObject();
                UpdateEditorWindowTabs(null);
            }
        }

        /// <summary>
        /// Acts only when this instance owns the window and the change came from its own bound
        /// layer. A tile set or sprite change rebuilds the tab state. A tile set change also pushes
        /// the stored brush to the brush and the window. A change of inheritedLayer refreshes the
        /// inheritance button.
        /// </summary>
        private void TileEditing_BoundLayerChanged(object _sender, string _propertyName)
        {
            if (ms_activeTool == this && _sender != null && _sender == BoundLayer)
            {
                if (_propertyName == "tilesetId" || _propertyName.Contains("spriteId"))
                {
                    UpdateEditorWindowTabs(BoundLayer);
                }

                if (_propertyName.Contains("tilesetId"))
                {
                    TileEditing_BrushSelectionChanged(BoundLayer.tilesetId?.resource as GMTileSet, BrushSelection);
                }

                if (_propertyName == "inheritedLayer")
                {
                    UpdateTileInheritanceActive();
                }
            }
        }

        /// <summary>
        /// Binds the window to the layer and picks one of two states. With no usable layer (none
        /// bound, no tile set, or a tile set without a sprite), the placeholders show, the standard
        /// tab is forced, and the macro and library tabs are disabled. With a usable layer, the
        /// placeholders hide and the tabs are enabled.
        /// </summary>
        private static void UpdateEditorWindowTabs(GMRTileLayer _layer)
        {
            if (_layer != null)
            {
                ms_tileWindow.BindModelObject(_layer);
            }
            else
            {
                ms_tileWindow.UnbindModelObject();
            }

            if (_layer == null || _layer.tilesetId == null || (_layer.tilesetId.resource as GMTileSet).spriteId == null)
            {
                // noTileMapSelected is true when a layer is bound but unusable: the no-layer panel
                // is hidden and the select-tile-set panel shown with a message. With no layer
                // bound it is the other way round.
                bool noTileMapSelected = _layer != null;

                if (ms_noLayerPanel != null)
                {
                    ms_noLayerPanel.RequestDisabled = noTileMapSelected;
                }

                if (ms_selectTileSetPanel != null)
                {
                    ms_selectTileSetPanel.RequestDisabled = !noTileMapSelected;
                }

                if (noTileMapSelected && ms_invalidLayerLabel != null)
                {
                    // A layer without a tile set shows one message; a tile set without a sprite
                    // shows the other.
                    ms_invalidLayerLabel.LocalisationCaption = _layer.tilesetId == null ? "RoomEditor_NoTilesetMessage" : "RoomEditor_InvalidTileSet";
                }

                // The current focus is saved before the standard tab is forced, so a later usable
                // layer can return to the macro tab if that tab was in use.
                ms_lastActiveTileEditingFocus = ms_currentTileEditingFocus;
                ms_tabControl.ActivateTab(ms_standardTab);
                ms_currentTileEditingFocus = eTileEditingFocus.TileDisplay;

                ms_macroTab.RequestDisabled = true;
                ms_libraryTab.RequestDisabled = true;
            }
            else if (ms_macroTab.RequestDisabled)
            {
                // This branch runs only on the switch from disabled to enabled, using the macro
                // tab's disabled flag as the marker. Repeated calls with a usable layer therefore
                // leave the user's tab choice alone.
                if (ms_noLayerPanel != null)
                {
                    ms_noLayerPanel.RequestDisabled = true;
                }

                if (ms_selectTileSetPanel != null)
                {
                    ms_selectTileSetPanel.RequestDisabled = true;
                }

                ms_macroTab.RequestDisabled = false;
                ms_libraryTab.RequestDisabled = false;

                // Library focus is not restored as such: any saved focus other than TileDisplay
                // reopens the macro tab.
                TabItem targetTab = (ms_lastActiveTileEditingFocus == eTileEditingFocus.TileDisplay) ? ms_standardTab : ms_macroTab;
                if (ms_tabControl.ActiveTab != targetTab)
                {
                    ms_tabControl.ActivateTab(targetTab);
                    ms_currentTileEditingFocus = ms_lastActiveTileEditingFocus;
                }
            }
        }

        /// <summary>
        /// The window's OnDestroyed handler, added in CreateTileWindow, clears the static
        /// references, so ActivateTileSelectWindow then builds a new window. That new window is
        /// focused and does not load saved layout XML.
        /// </summary>
        public void ResetWindows(bool _active)
        {
            if (ms_tileWindow != null)
            {
                ms_tileWindow.Destroy();
            }

            if (_active)
            {
                ActivateTileSelectWindow(this, true, false);
            }
        }

        /// <summary>
        /// Adds the shared window to the caller's list if it exists; every instance reports the
        /// same window.
        /// </summary>
        public void GetWindows(List<Window> _windows)
        {
            if (ms_tileWindow != null)
            {
                _windows.Add(ms_tileWindow);
            }
        }

        /// <summary>
        /// When a room gains focus and this instance has a layer bound, the window is pointed here
        /// again. In every other case, including loss of focus, this instance takes over the
        /// window, which is emptied and linked to this module's room tab.
        /// </summary>
        public void RoomFocused(bool _active)
        {
            if (ms_tileWindow != null)
            {
                if (_active && BoundLayer != null)
                {
                    ActivateTileSelectWindow(this, false, true);
                }
                else
                {
                    // If the User is switching rooms we want the Window to always
                    // be linked to the current room.
                    ms_activeTool = this;
                    ms_tileWindow.UnbindModelObject();
                    m_module.IDEPackage.WindowManager.SetOwner(ms_tileWindow);
                    ms_tileWindow.LinkedWorkspace = m_module.RoomTab;
                    UpdateEditorWindowTabs(null);
                }
            }
        }

        /// <summary>
        /// The room name is the title bar's localisation argument, as first set in
        /// CreateTileWindow.
        /// </summary>
        public void UpdateRoomName(string _name)
        {
            if (ms_tileWindow != null)
            {
                ms_tileWindow.WindowTitleBar.LocalisationArguments = new string[] { _name };
            }
        }

        /// <summary>
        /// Saves the window layout into module data keyed by this object's type, passing the name
        /// TileSet. CreateTileWindow looks up a TileSet child node when reading that data back.
        /// Nothing is saved while the window does not exist.
        /// </summary>
        public void SaveRoomWindowLayout(int _defaultDesktop)
        {
            if (ms_tileWindow != null)
            {
                XmlDocument doc = new XmlDocument();
                XmlElement elem = doc.CreateElement("RoomEditor_TileEditing");
                doc.AppendChild(elem);

                RoomEditorModule.SaveRoomWindowLayout(doc, elem, _defaultDesktop, ms_tileWindow, "TileSet");
                User.UserPrefs.ProjectLayout.RegisterModuleData(GetType(), doc);
            }
        }

        public void OnRoomEditorDisposed()
        {
            // Nothing, well, at least for now.
        }

        /// <summary>
        /// Replaces the brush for a tile set and keeps its stored size, which is 1 for a new entry,
        /// then raises the update events. A null tile set does nothing. Unless the change came from
        /// the animation library, that library's node selection is cleared.
        /// </summary>
        public void SetBrushSelectionForTileSet(GMTileSet _tileset, TileBrush _brush)
        {
            if (_tileset != null)
            {
                Tuple<TileBrush, int> selBrush;
                int brushSize = 1;

                if (ms_selection.TryGetValue(_tileset, out selBrush))
                {
                    brushSize = selBrush.Item2;
                }

                ms_selection[_tileset] = new Tuple<TileBrush, int>(_brush, brushSize);

                // UpdateBrush reports the bound layer's tile set, not _tileset. A brush stored for
                // some other tile set is kept, but the events describe the bound one.
                UpdateBrush();

                if (!ms_animationselected && ms_animations != null)
                {
                    ms_animations.ClearSelectedNodes();
                }
            }
        }

        /// <summary>
        /// When the watched animation's frames change and at least one frame remains, the first
        /// frame becomes the brush again. The flag is raised around the call so the library
        /// selection is kept.
        /// </summary>
        private void OnSelectedAnimationChanged(object _sender, string _property)
        {
            if (_property == "frames" && m_selectedAnim != null && m_selectedAnim.frames.Count > 0)
            {
                ms_animationselected = true;
                SelectSingleTileBrush(m_selectedAnim.frames[0], false, false);
                ms_animationselected = false;
            }
        }

        /// <summary>
        /// Re-selects the first tile of the watched auto-tile set as the brush when its tile list
        /// changes and is not empty.
        /// </summary>
        private void OnSelectedAutoTilesChanged(object _sender, string _property)
        {
            if (_property == "tiles" && m_selectedAutoTileSet != null && m_selectedAutoTileSet.tiles.Count > 0)
            {
                SelectSingleTileBrush(m_selectedAutoTileSet.tiles[0], false, false);
            }
        }

        /// <summary>
        /// Clamps the size to at least 1 and stores it with the current brush for the bound tile
        /// set. It returns early, with no event, when the size is unchanged. Example: a stored 3
        /// and a request of 0 clamps to 1, differs from 3, and is stored. Passing false for
        /// _updatebrush lets SelectBrush raise a single update later.
        /// </summary>
        protected void SetBrushSize(int _size, bool _updatebrush = true)
        {
            GMTileSet tileSet = BoundLayer != null ? BoundLayer.tilesetId?.resource as GMTileSet : null;
            if (tileSet != null)
            {
                _size = Math.Max(_size, 1);

                Tuple<TileBrush, int> selBrush;
                TileBrush curBrush = null;

                if (ms_selection.TryGetValue(tileSet, out selBrush))
                {
                    if (_size == selBrush.Item2)
                    {
                        return;
                    }

                    curBrush = selBrush.Item1;
                }

                ms_selection[tileSet] = new Tuple<TileBrush, int>(curBrush, _size);

                if (_updatebrush)
                {
                    UpdateBrush();
                }
            }
        }

        /// <summary>
        /// Handler for the static event, run by every subscribed instance. Only instances bound to
        /// the changed tile set refresh their brush, and only the window's active instance also
        /// pushes the brush into the tile display and macro page.
        /// </summary>
        protected void TileEditing_BrushSelectionChanged(GMTileSet _tileset, TileBrush _brush)
        {
            GMTileSet tileSet = BoundLayer?.tilesetId?.resource as GMTileSet;

            if (tileSet != null && tileSet == _tileset)
            {
                if (SelectedTileBrush != null)
                {
                    SelectedTileBrush.UpdateBrush(ResizedBrushSelection, BoundLayer);
                }

                if (this == ms_activeTool)
                {
                    // This one gets direct commands.
                    if (ms_tileDisplay != null)
                    {
                        ms_tileDisplay.UpdateSelection(_brush);
                    }

                    if (ms_macroPage != null)
                    {
                        ms_macroPage.UpdateBrush(_brush);
                    }
                }
            }
        }

        /// <summary>
        /// After the base class switches tools, the info panel and auto-tile library are refreshed;
        /// the library selection depends on whether the new tool is the auto-tile tool.
        /// </summary>
        public override void ActivateTileTool(IRoomEditorTileTool _tool)
        {
            base.ActivateTileTool(_tool);

            UpdateInfoPanel();
            UpdateAutoTileLibrary();
        }

        public override void ActivateTileBrush(IRoomEditorTileBrush _brush)
        {
            base.ActivateTileBrush(_brush);

            UpdateInfoPanel();
        }

        /// <summary>
        /// Disables the whole panel when no tool is selected. With a tool, it shows the tool's
        /// button style. The brush label and button show only when more than one brush exists, the
        /// tool uses the selected brush, and a brush is selected; with a single registered brush
        /// they stay disabled for every tool.
        /// </summary>
        protected void UpdateInfoPanel()
        {
            if (ToolInfoPanel != null)
            {
                if (SelectedTileTool != null)
                {
                    ToolInfoPanel.RequestDisabled = false;

                    GUIBase brushLabelGadget = ToolInfoPanel.FindGadget("brush_label");
                    GUIBase brushGadget = ToolInfoPanel.FindGadget("brush_display");
                    GUIBase toolGadget = ToolInfoPanel.FindGadget("tool_display");

                    if (toolGadget != null)
                    {
                        toolGadget.RequestDisabled = false;
                        toolGadget.StyleName = SelectedTileTool.ButtonStyle;
                    }

                    bool enableBrushFields = m_brushes.Count > 1 && SelectedTileTool.UsesSelectedBrush && SelectedTileBrush != null;
                    if (brushLabelGadget != null)
                    {
                        brushLabelGadget.RequestDisabled = !enableBrushFields;
                    }

                    if (brushGadget != null)
                    {
                        brushGadget.RequestDisabled = !enableBrushFields;

                        if (enableBrushFields)
                        {
                            brushGadget.StyleName = SelectedTileBrush.ButtonStyle;
                        }
                    }
                }
                else
                {
                    ToolInfoPanel.RequestDisabled = true;
                }
            }
        }

        /// <summary>
        /// For the auto-tile tool, selects the current auto-tile set in the library, falling back
        /// to the bound tile set's first set. For any other tool, or when neither set exists, it
        /// passes null to SelectNode.
        /// </summary>
        protected void UpdateAutoTileLibrary()
        {
            if (ms_autotiles != null)
            {
                GMAutoTileSet target = null;

                if (SelectedTileTool is RoomEditorAutoTileTool)
                {
                    target = CurrentAutoTileSet;

                    if (CurrentAutoTileSet == null)
                    {
                        GMTileSet tileSet = BoundLayer?.tilesetId?.resource as GMTileSet;
                        target = tileSet != null && tileSet.autoTileSets.Count > 0 ? tileSet.autoTileSets[0] : null;
                    }
                }

                ms_autotiles.SelectNode(target);
            }
        }

        /// <summary>
        /// Points the single shared tile window at _tool, creating the window on first use.
        /// ms_activeTool is set first because CreateTileWindow reads its module and bound layer.
        /// The last line also accepts an active tool that has no bound layer.
        /// </summary>
        protected static void ActivateTileSelectWindow(RoomEditor_TileEditing _tool, bool _focus, bool _loadxml)
        {
            ms_activeTool = _tool;

            if (ms_tileWindow == null)
            {
                // Window creation reads ms_activeTool, so it must already point at _tool.
                CreateTileWindow(_loadxml);
            }

            if (ms_tileWindow != null)
            {
                if (_focus)
                {
                    ms_activeTool.m_module.IDEPackage.WindowManager.SetFocus(ms_tileWindow);
                }
                
                // Force Disable the window if it's not docked and the PreferenceType is
                // NOT set to RoomEditorWindowsActive.
                ms_tileWindow.RequestDisabled = (!ms_tileWindow.Docked && !RoomEditorModule.RoomEditorWindowsActive);

                // Owner, linked workspace and bound layer are reset on every call, so the window
                // follows whichever room activated it last.
                ms_activeTool.m_module.IDEPackage.WindowManager.SetOwner(ms_tileWindow);
                ms_tileWindow.LinkedWorkspace = ms_activeTool.m_module.RoomTab;
                UpdateEditorWindowTabs(_tool.BoundLayer);

                ms_tileDisplay.EditingTool = ms_activeTool;
                ms_brushSettings.EditingTool = ms_activeTool;
                ms_macroPage.EditingTool = ms_activeTool;
                // Pushes the active tool's stored brush for its tile set into the window, so the
                // display matches the new owner.
                ms_activeTool.TileEditing_BrushSelectionChanged(ms_activeTool.BoundLayer?.tilesetId?.resource as GMTileSet, ms_activeTool.BrushSelection);
            }
        }

        /// <summary>
        /// Builds the window from its layout and caches its gadgets in static fields. Their events
        /// act on whatever ms_activeTool is when they fire, not on the creating tool. The tabs
        /// start disabled until UpdateEditorWindowTabs enables them; the window is then added to
        /// the module, optionally with saved layout XML, and global focus changes are subscribed.
        /// </summary>
        protected static void CreateTileWindow(bool _loadxml)
        {
            RoomEditorModule roomModule = ms_activeTool.m_module;
            List<IGadget> windowGadgets = roomModule.IDEPackage.WindowManager.CreateLayout("RoomEditor_TileSelectionWindow");

            if (windowGadgets != null && windowGadgets.Count > 0)
            {
                ms_tileWindow = windowGadgets[0] as Window;

                if (ms_tileWindow != null)
                {
                    ms_tileWindow.WindowTitleBar.LocalisationArguments = new string[] { roomModule.RoomResource != null ? roomModule.RoomResource.name : "" };
                    // Close and destroy both lead to TileEditing_OnWindowClose, so the static
                    // references are cleared either way. The destroy check ignores gadgets other
                    // than the window itself.
                    ms_tileWindow.OnCloseBegin += TileEditing_OnWindowClose;

                    ms_tileWindow.OnDestroyed += (GUIBase _destroyed) =>
                    {
                        if (_destroyed == ms_tileWindow)
                        {
                            TileEditing_OnWindowClose();
                        }
                    };

                    ms_tileDisplay = ms_tileWindow.FindGadget<RoomEditor_TileDisplay>("display_panel");
                    ms_brushSettings = ms_tileWindow.FindGadget<TileEditing_BrushSettings>("brush_settings");
                    ms_macroPage = ms_tileWindow.FindGadget<TileSetEditor_MacroPage>("macro_page");

                    ms_noLayerPanel = ms_tileWindow.FindGadget<ScrollPanel>("no_tilelayer");
                    ms_selectTileSetPanel = ms_tileWindow.FindGadget<ScrollPanel>("select_tileset");
                    ms_invalidLayerLabel = ms_tileWindow.FindGadget<Label>("invalid_tilelayer_message");

                    Window autoTileWindow = ms_tileWindow.FindGadget<Window>("autotile_library_panel");
                    Window animationWindow = ms_tileWindow.FindGadget<Window>("animation_library_panel");

                    // The library panels' user buttons open the tile set editor on the matching
                    // page, auto-tile or animation, for the active tool's tile set.
                    if (autoTileWindow != null && autoTileWindow.UserButton != null)
                    {
                        autoTileWindow.UserButton.OnButtonClick += () =>
                        {
                            if (ms_activeTool != null && ms_activeTool.BoundLayer != null &&
                                    ms_activeTool.BoundLayer.tilesetId != null)
                            {
                                ResourcesHelper.OpenResourceEditor(ms_activeTool.BoundLayer.tilesetId, null, TileSetEditorModule.eTileSetEditorWindow.AutoTile);
                            }
                        };
                    }

                    if (animationWindow != null && animationWindow.UserButton != null)
                    {
                        animationWindow.UserButton.OnButtonClick += () =>
                        {
                            if (ms_activeTool != null && ms_activeTool.BoundLayer != null &&
                                    ms_activeTool.BoundLayer.tilesetId != null)
                            {
                                ResourcesHelper.OpenResourceEditor(ms_activeTool.BoundLayer.tilesetId, null, TileSetEditorModule.eTileSetEditorWindow.Animation);
                            }
                        };
                    }

                    ms_toggleMacroEditing = ms_tileWindow.FindGadget<Button>("editing_mode");
                    if (ms_toggleMacroEditing != null)
                    {
                        // Macro editing starts off each time the window is created.
                        MacroEditingModeButtonState = false;

                        ms_toggleMacroEditing.OnButtonStateChange += (_state) =>
                        {
                            // Releasing the button, which leaves macro editing mode, clears the
                            // active tool's selection.
                            if (!_state)
                            {
                                if (ms_activeTool != null)
                                {
                                    ms_activeTool.ClearSelection();
                                }
                            }
                        };
                    }
                }
            }

            ms_tabControl = ms_tileWindow.ClientPanel.FindGadget<TabControl>("editingdisplay_tabcontrol");

            // Focus defaults to the tile display when it exists, otherwise to the macro page. Each
            // tab's focus event then keeps ms_currentTileEditingFocus in step.
            if (ms_tileDisplay != null)
            {
                ms_currentTileEditingFocus = eTileEditingFocus.TileDisplay;
                ms_tileDisplay.EditingTool = ms_activeTool;

                ms_standardTab = ms_tabControl.FindGadget<TabItem>("standard_tab");
                if (ms_standardTab != null)
                {
                    ms_standardTab.OnFocus += (_focus) =>
                    {
                        if (_focus)
                        {
                            ms_currentTileEditingFocus = eTileEditingFocus.TileDisplay;
                        }
                    };
                }
            }

            if (ms_brushSettings != null)
            {
                ms_brushSettings.EditingTool = ms_activeTool;
            }
            
            if (ms_macroPage != null)
            {
                ms_macroPage.EditingTool = ms_activeTool;
                ms_macroPage.InitGadgetCallbacks();

                if (ms_tileDisplay == null)
                {
                    ms_currentTileEditingFocus = eTileEditingFocus.MacroPage;
                }
                else
                {
                    // A selection made in the tile display also updates the macro page's brush.
                    ms_tileDisplay.OnSelectionChanged += ms_macroPage.UpdateBrush;
                }

                ms_macroTab = ms_tabControl.FindGadget<TabItem>("macro_tab");
                if (ms_macroTab != null)
                {
                    ms_macroTab.OnFocus += (_focus) =>
                    {
                        if (_focus)
                        {
                            ms_currentTileEditingFocus = eTileEditingFocus.MacroPage;
                        }
                    };
                    ms_macroTab.RequestDisabled = true;
                }
            }
            
            ms_libraryTab = ms_tabControl.FindGadget<TabItem>("library_tab");
            ms_animations = ms_tabControl.FindGadget<TileEditing_AnimationLibrary>("animation_library");
            ms_autotiles = ms_tabControl.FindGadget<TileEditing_AutoTileLibrary>("autotile_library");
            if (ms_libraryTab != null)
            {
                ms_libraryTab.OnFocus += (_focus) =>
                {
                    if (_focus)
                    {
                        ms_currentTileEditingFocus = eTileEditingFocus.LibraryPage;
                    }
                };

                ms_libraryTab.RequestDisabled = true;
            }

            if (ms_animations != null)
            {
                ms_animations.OnSelectedNodesChanged += (_nodes) =>
                {
                    if (ms_activeTool != null)
                    {
                        // Choosing an animation node makes it the watched animation, and its first
                        // frame becomes the brush. ms_animationselected is raised around the call
                        // so the selection that caused it is not cleared. A node whose Tag is not
                        // an animation sets the watched animation to null.
                        ms_activeTool.SelectedAnimation = (_nodes != null && _nodes.Count > 0) ? _nodes[0].Tag as GMTileAnimation : null;
                        if (ms_activeTool.m_selectedAnim != null && ms_activeTool.m_selectedAnim.frames.Count > 0)
                        {
                            ms_animationselected = true;
                            ms_activeTool.SelectSingleTileBrush(ms_activeTool.m_selectedAnim.frames[0], true, true);
                            ms_animationselected = false;
                        }
                    }
                };
            }

            if (ms_autotiles != null)
            {
                ms_autotiles.OnSelectedNodesChanged += (_nodes) =>
                {
                    if (ms_activeTool != null)
                    {
                        // Same flow for auto-tile sets, except that the whole set is passed to
                        // SelectAutoTileSet.
                        ms_activeTool.SelectedAutoTileSet = (_nodes != null && _nodes.Count > 0) ? _nodes[0].Tag as GMAutoTileSet : null;
                        if (ms_activeTool.m_selectedAutoTileSet != null)
                        {
                            ms_activeTool.SelectAutoTileSet(ms_activeTool.m_selectedAutoTileSet);
                        }
                    }
                };
            }

            // The macro and library tabs were just disabled, so this call enables them if the
            // active tool's bound layer is usable.
            ms_lastActiveTileEditingFocus = ms_currentTileEditingFocus;
            UpdateEditorWindowTabs(ms_activeTool.BoundLayer);


            if (ms_tileWindow != null)
            {
                ms_tileWindow.LinkedWorkspace = roomModule.RoomTab;

                XmlElement xml = null;
                if (_loadxml)
                {
                    // Reads the data stored by SaveRoomWindowLayout and takes its TileSet child;
                    // with no data, the window is added with null layout XML.
                    XmlElement data = User.UserPrefs.ProjectLayout.RetrieveModuleData(typeof(RoomEditor_TileEditing));
                    xml = data != null ? data.SelectSingleNode("TileSet") as XmlElement : null;
                }

                roomModule.AddWindow(ms_tileWindow, xml);
            }

            // Paired with the unsubscribe in TileEditing_OnWindowClose, which runs when this
            // window closes.
            WindowManager.OnFocusChange += TileEditing_OnFocusChanged;
            UndoManager.RegisterContextFreeWindow(ms_tileWindow);
        }

        /// <summary>
        /// Clears the static window references so the next ActivateTileSelectWindow builds a fresh
        /// window, and drops the global focus subscription.
        /// </summary>
        protected static void TileEditing_OnWindowClose()
        {
            ms_tileWindow = null;
            ms_tileDisplay = null;
            ms_macroPage = null;
            ms_brushSettings = null;

            WindowManager.OnFocusChange -= TileEditing_OnFocusChanged;
        }

        protected static void TileEditing_OnFocusChanged(GUIBase _activeGadget, GUIBase _activeWindow)
        {
            if (ms_activeTool != null && _activeWindow != ms_tileWindow)
            {
                DockItem focusDockItem = _activeWindow as DockItem;
                if (focusDockItem != null && focusDockItem.SourceWindow == ms_tileWindow)
                {
                    // This is the tile window in a dock, do nothing.
                }
            }
        }



        /// <summary>
        /// Inverts within the selected map's full width and height. The mask is then assigned to
        /// itself so the setter re-applies EditMask and raises OnMaskSelected.
        /// </summary>
        private void InvertSelection()
        {
            if (MaskSelection != null && MaskSelectionTileMap != null)
            {
                MaskSelection.InvertSelection(MaskSelectionTileMap.Width, MaskSelectionTileMap.Height);
                MaskSelection = MaskSelection; // Re-Apply the new selection state!
            }
        }

        /// <summary>
        /// Reads the masked tiles into the mask brush, inside an undoable action only when cutting.
        /// A non-empty result becomes the brush, with its size reset to 1, the default tool is
        /// selected, and the tile-set highlight is turned off. In every case the mask is dropped
        /// afterwards.
        /// </summary>
        public void CopySelection(bool _cutFromMap)
        {
            if (MaskSelection != null && BoundLayer != null && MaskSelectionTileMap != null)
            {
                if (_cutFromMap)
                {
                    // copyMap is passed to the undo action only when the selection lies in a map
                    // other than the layer's own tiles.
                    TileMap copyMap = (MaskSelectionTileMap != BoundLayer.tiles) ? MaskSelectionTileMap : null;

                    UndoManager.DoUndoableAction("Cut Tiles", MaskSelectionTileMap, () =>
                    {
                        MaskSelection.UpdateSelectionFromMap(MaskSelectionTileMap, _cutFromMap, true, true);
                    }, copyMap);
                }
                else
                {
                    MaskSelection.UpdateSelectionFromMap(MaskSelectionTileMap, _cutFromMap, true, true);
                }

                if (MaskSelection.Height > 0 && MaskSelection.Width > 0)
                {
                    SelectBrush(MaskSelection);
                    SelectToolDefaults(false);

                    ShowSelectionOnTileSet = false;
                }

                MaskSelection = null;
            }
        }

        /// <summary>
        /// Deletes inside an undoable action so the deletion can be undone. Unlike a cut, the mask
        /// stays in place afterwards.
        /// </summary>
        public void DeleteSelection()
        {
            if (MaskSelection != null && MaskSelectionTileMap != null && BoundLayer != null)
            {
                TileMap copyMap = (MaskSelectionTileMap != BoundLayer.tiles) ? MaskSelectionTileMap : null;

                UndoManager.DoUndoableAction("Delete Tiles", MaskSelectionTileMap, () =>
                {
                    MaskSelection.DeleteSelectionFromMap(MaskSelectionTileMap);
                }, copyMap);
            }
        }

        /// <summary>
        /// Resets the bound tile set's size to 1 without raising an update, and fills in the bound
        /// layer's tile set when none is given. Storing the brush then raises one update. With no
        /// tile set either way, no brush is stored.
        /// </summary>
        public override void SelectBrush(TileBrush _brush, bool _resetSize = true, GMTileSet _tileset = null)
        {
            if (_resetSize)
            {
                SetBrushSize(1, false);
            }

            if (_tileset == null && BoundLayer != null && BoundLayer.tilesetId != null)
            {
                _tileset = BoundLayer.tilesetId.resource as GMTileSet;
            }

            SetBrushSelectionForTileSet(_tileset, _brush);
        }

        /// <summary>
        /// Raises the per-instance update with both the stored and resized selection, then the
        /// static per-tile-set event that every instance bound to that tile set handles.
        /// </summary>
        protected override void UpdateBrush()
        {
            TileBrush brushSelection = BrushSelection;
            TileBrush resizedBrushSelection = ResizedBrushSelection;

            if (OnBrushSelectionUpdated != null)
            {
                OnBrushSelectionUpdated.Throw(brushSelection, resizedBrushSelection);
            }

            GMTileSet tileSet = BoundLayer != null ? BoundLayer.tilesetId.resource as GMTileSet : null;
            if (tileSet != null && OnTileSetBrushSelectionChanged != null)
            {
                OnTileSetBrushSelectionChanged.Throw(tileSet, brushSelection);
            }
        }

        /// <summary>
        /// The inheritance tool button is deactivated when the bound layer's parent is not a tile
        /// layer, and enabled when no layer is bound. Only the first matching button is changed. If
        /// the inheritance tool is selected while inactive, the default tool is chosen instead.
        /// </summary>
        protected void UpdateTileInheritanceActive()
        {
            bool inheritanceInactive = m_boundLayer != null ? (m_boundLayer.parent.resource as GMRTileLayer) == null : false;

            foreach (Button btn in ButtonInstances)
            {
                if (btn.LayoutID != null && btn.LayoutID.Name == RoomEditorTileInheritanceTool.ToolButton_LayoutID)
                {
                    btn.Deactivated = inheritanceInactive;
                    break;
                }
            }

            if (inheritanceInactive && SelectedTileTool is RoomEditorTileInheritanceTool)
            {
                SelectToolDefaults(true);
            }
        }

        /// <summary>
        /// Looks up a string property named KeyboardShortcut by reflection. Its getter is invoked
        /// with no target, so the property must be static. A type without such a property returns
        /// null.
        /// </summary>
        private static string RetrieveKeyboardShortcut(Type _type)
        {
            PropertyInfo info = _type.GetProperty("KeyboardShortcut", typeof(string));
            if (info != null)
            {
                return info.GetMethod.Invoke(null, null) as string;
            }

            return null;
        }
    }
}
