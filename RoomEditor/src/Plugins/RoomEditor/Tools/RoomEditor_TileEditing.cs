using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Plugins.RoomEditor.TileEditing;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.RoomEditor.Tools.TileBrushes;
using SolbeTec.Resources;
using System.Runtime.CompilerServices;
using SolbeTec.User;
using CorePlugins;

namespace SolbeTec.Plugins.RoomEditor.Tools
{
    /// <summary>
    /// Room editor tool for GMRTileLayer layers. Per-instance state is the bound layer, the
    /// selection mask, the current auto-tile set and the watched animation or auto-tile set. The
    /// toolbox type lists, the brush selections and the tile window gadgets are static and
    /// therefore shared across all open rooms.
    /// </summary>
    public class RoomEditor_TileEditing : BasicTileEditingTool, IRoomEditor_Tool
    {
        #region Toolbox

        /// <summary>
        /// Filled only by ToolRegistered and read in list order by InstantiateTools and
        /// CreateShortcuts. There is no duplicate check, so a second ToolRegistered call appends
        /// the same types again.
        /// </summary>
        private static List<Type> ToolTypes = new List<Type>();
        private static List<Type> BrushTypes = new List<Type>();

        /// <summary>
        /// Walks every assembly required by each non-library plugin of the "RoomEditor" bundle and
        /// sorts each defined type by interface name into ToolTypes or BrushTypes. Types with
        /// neither interface are ignored. This must run before Initialise, or InstantiateTools
        /// finds empty lists and no default tool or brush is activated.
        /// </summary>
        public static void ToolRegistered()
        {
            // The plugin type comparison ignores case, so a plugin typed "Library" or "LIBRARY" is
            // excluded as well.
            foreach (var assembly in
                from b in PluginManager.LoadedBundles
                where b.Name == "RoomEditor"
                from p in b.Plugins
                where string.Compare(p.Type, "library", StringComparison.InvariantCultureIgnoreCase) != 0
                from a in p.RequiredAssemblies
                select a.Assembly)
            {
                foreach (var type in assembly.DefinedTypes)
                {
                    // The else-if puts a type that implements both interfaces only into ToolTypes,
                    // never into BrushTypes.
                    if (type.GetInterface("IRoomEditor_TileTool") != null) { ToolTypes.Add(type); }
                    else if (type.GetInterface("IRoomEditor_TileBrush") != null) { BrushTypes.Add(type); }
                }
            }
        }
        
        #endregion

        #region Events
        
        /// <summary>
        /// Signature of the shared notification raised by UpdateBrush, carrying the tileset whose
        /// brush changed and that tileset's unresized brush.
        /// </summary>
        public delegate void TileSetBrushSelectionChanged(SolbeTec.Resources.GMTileSet _tileset, TileBrush _brush);
        /// <summary>
        /// Static, so a single event serves all instances. Each Initialise call subscribes that
        /// instance's TileEditing_BrushSelectionChanged, and that handler decides whether the
        /// tileset concerns it.
        /// </summary>
        private static WeakEventStruct<TileSetBrushSelectionChanged> OnTileSetBrushSelectionChanged = new WeakEventStruct<TileSetBrushSelectionChanged>();
        
        #endregion
        
        #region Shortcuts

        /// <summary>
        /// Built by ActivateTool, set to null by DeactivateTool and disposed by
        /// OnRoomEditorDisposed, so shortcuts exist only while the tool is active.
        /// </summary>
        public OrderedShortcutCollection Shortcuts { get; private set; }
        
        /// <summary>
        /// Adds one shortcut per registered tool and brush type whose KeyboardShortcut is non-null,
        /// in ToolTypes and BrushTypes order rather than in the Priority-sorted order of m_tools.
        /// The fixed editing commands follow. All are wrapped with AlwaysExecutePredicate.
        /// </summary>
        public OrderedShortcutCollection CreateShortcuts()
        {
            List<Shortcut> shortcuts = new List<Shortcut>();
            foreach (var tool in ToolTypes)
            {
                // A registered type with no instance, for example one registered after Initialise
                // ran, gets no shortcut.
                if (m_toolsByType.TryGetValue(tool, out var tileTool))
                {
                    string keyboardShortcut = tileTool.KeyboardShortcut;
                    if (keyboardShortcut != null)
                    {
                        // tileTool is declared inside the loop body, so each delegate captures its
                        // own tool rather than the last one iterated.
                        shortcuts.Add(new Shortcut(keyboardShortcut, delegate()
                        {
                            ActivateTileTool(tileTool);
                            // Raised after activation, so listeners see the newly selected tool.
                            OnToolKeyboardShortcutActivated.Throw(tileTool);
                        }));
                    }
                }
            }
            foreach (var brush in BrushTypes)
            {
                if (m_brushesByType.TryGetValue(brush, out var tileBrush))
                {
                    string brushShortcut = tileBrush.KeyboardShortcut;
                    if (brushShortcut != null)
                    {
                        shortcuts.Add(new Shortcut(brushShortcut, delegate()
                        {
                            ActivateTileBrush(tileBrush);
                        }));
                    }
                }
            }
            // Cancel drops the mask, empties the brush of the bound tileset while resetting its
            // size to 1, and returns to the default tool only for tools that opt in through
            // DeselectToolOnEscape.
            shortcuts.Add(new Shortcut("Cancel", delegate()
            {
                ClearSelection();
                // A null tileset makes SelectBrush fall back to the bound layer's tileset. With no
                // bound tileset, nothing is stored.
                SelectBrush(null, true, null);
                if (SelectedTileTool != null && SelectedTileTool.DeselectToolOnEscape)
                {
                    SelectToolDefaults(true);
                }
            }));
            shortcuts.Add(new Shortcut("Open Tile Selection Window", delegate()
            {
                ActivateTileSelectWindow(this, true, false);
            }));
            shortcuts.Add(new Shortcut("RoomEditor.InvertSelection", new Action(this.InvertSelection)));
            shortcuts.Add(new Shortcut("Copy", delegate()
            {
                this.CopySelection(false);
            }));
            shortcuts.Add(new Shortcut("Cut", delegate()
            {
                this.CopySelection(true);
            }));
            // When the toggle button does not exist, the getter returns true and the setter does
            // nothing, so this shortcut has no effect until the tile window has been created.
            shortcuts.Add(new Shortcut("Toggle Macro Editing Mode", delegate()
            {
                MacroEditingModeButtonState = !MacroEditingModeButtonState;
            }));
            // The focus guard means Delete only removes map tiles when focus is outside the tile
            // window or on its macro tab, so the key is not taken over while the user works in the
            // tile display or library.
            shortcuts.Add(new Shortcut("Delete", delegate()
            {
                if (this.TileEditingHasFocus())
                {
                    this.DeleteSelection();
                }
            }));
            // Backspace repeats the Delete behaviour, including the focus guard.
            shortcuts.Add(new Shortcut("Backspace", delegate()
            {
                if (this.TileEditingHasFocus())
                {
                    this.DeleteSelection();
                }
            }));
            // The BrushSize setter goes through SetBrushSize, which clamps to at least 1.
            shortcuts.Add(new Shortcut("RoomEditor.IncreaseBrushSize", delegate()
            {
                int brushSize = this.BrushSize;
                this.BrushSize = brushSize + 1;
            }));
            // Example: at size 1, decreasing asks for 0, which is clamped to 1. That equals the
            // stored size, so SetBrushSize returns early and no update is raised.
            shortcuts.Add(new Shortcut("RoomEditor.DecreaseBrushSize", delegate()
            {
                int brushSize2 = this.BrushSize;
                this.BrushSize = brushSize2 - 1;
            }));
            return new OrderedShortcutCollection(OrderedShortcutCollection.AlwaysExecutePredicate, shortcuts.ToArray());
        }

        /// <summary>
        /// Does this editor have focus for things like keyboard shortcuts?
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
        
        #endregion

        #region Macro Tools

        /// <summary>
        /// Backed by the static toggle button inside the shared tile window, so the mode is common
        /// to all instances. It reads true while no button exists, and writes are dropped in that
        /// case. CreateTileWindow forces it to false once the button is found.
        /// </summary>
        private static bool MacroEditingModeButtonState
        {
            get
            {
                if (ms_toggleMacroEditing == null)
                {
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

        /// <summary>
        /// Forwards to the static button state, so switching macro mode in one room switches it for
        /// every room.
        /// </summary>
        public override bool MacroEditingModeActive
        {
            get
            {
                return MacroEditingModeButtonState;
            }
            set
            {
                MacroEditingModeButtonState = value;
            }
        }
        
        #endregion

        #region IRoomEditor_Tool Implementation

        public void Render(TimeSpan _delta, SolbeTec.Core.Utils.rect _contentArea)
        {
        }

        /// <summary>
        /// Each read calls CreateLayout again and returns its first gadget only if that gadget is a
        /// ScrollPanel. Otherwise, or when nothing is loaded, it returns null.
        /// </summary>
        public SolbeTec.GUI.Gadgets.ScrollPanel LayerPropertiesPanel
        {
            get
            {
                List<IGadget> loadedItems = m_module.IDEPackage.WindowManager.CreateLayout("RoomEditor_TileLayerProperties");
                if (loadedItems != null && loadedItems.Count > 0)
                {
                    return loadedItems[0] as SolbeTec.GUI.Gadgets.ScrollPanel;
                }
                return null;
            }
        }
        /// <summary>
        /// UpdateInfoPanel does nothing while this is null.
        /// </summary>
        public SolbeTec.GUI.GUIBase ToolInfoPanel { get; private set; }

        /// <summary>
        /// Matches the casts to GMRTileLayer in CreateLayerGadget and ActivateTool.
        /// </summary>
        public string LayerType
        {
            get
            {
                return "GMRTileLayer";
            }
        }

        public bool AutoActivate
        {
            get
            {
                return true;
            }
        }

        public ContextMenu ToolMenu { get; private set; }

        public string ToolMenuLocalisationCaption
        {
            get
            {
                return "RoomEditorTileEditing_Menu";
            }
        }

        public string ToolCursor
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Never supplies status text. Both outputs are always null.
        /// </summary>
        public void GetToolStatusInfo(float mouseX, float mouseY, out string localisecaption, out string[] localisearguments)
        {
            localisecaption = null;
            localisearguments = null;
        }

        /// <summary>
        /// Looks up the bound layer's tileset in the static ms_selection. Returns null when there
        /// is no bound layer, no tileset, or no stored entry. Two rooms using the same tileset
        /// therefore share this brush.
        /// </summary>
        public override TileBrush BrushSelection
        {
            get
            {
                SolbeTec.Resources.GMTileSet gmtileSet = ((this.BoundLayer != null) ? this.BoundLayer.tilesetId : null);
                Tuple<TileBrush, int> tuple = null;
                if (gmtileSet == null || !ms_selection.TryGetValue(gmtileSet, out tuple))
                {
                    return null;
                }
                return tuple.Item1;
            }
        }

        /// <summary>
        /// Defaults to 1 when there is no bound tileset or no entry for it. Writing goes through
        /// SetBrushSize, which updates the brush.
        /// </summary>
        public override int BrushSize
        {
            get
            {
                SolbeTec.Resources.GMTileSet gmtileSet = ((this.BoundLayer != null) ? this.BoundLayer.tilesetId : null);
                Tuple<TileBrush, int> tuple = null;
                if (gmtileSet == null || !ms_selection.TryGetValue(gmtileSet, out tuple))
                {
                    return 1;
                }
                return tuple.Item2;
            }
            set
            {
                this.SetBrushSize(value, true);
            }
        }

        /// <summary>
        /// Static re-entrancy flag. It is set around SelectSingleTileBrush calls that come from the
        /// animation library, so that SetBrushSelectionForTileSet does not clear the animation node
        /// the user just picked.
        /// </summary>
        private static bool ms_animationselected = false;

        /// <summary>
        /// The setter clears EditMask on the layer's tiles and on the tileset's macro page, then
        /// sets it only on MaskSelectionTileMap, so at most one of those maps shows the mask.
        /// Assigning the same value again re-applies the mask and re-raises OnMaskSelected, and
        /// InvertSelection depends on that.
        /// </summary>
        public override TileBrush MaskSelection
        {
            get
            {
                return this.m_mask;
            }
            set
            {
                this.m_mask = value;
                if (this.BoundLayer != null)
                {
                    if (this.BoundLayer.tiles != null)
                    {
                        this.BoundLayer.tiles.EditMask = null;
                    }
                    SolbeTec.Resources.GMTileSet tilesetId = this.BoundLayer.tilesetId;
                    if (tilesetId != null && tilesetId.macroPageTiles != null)
                    {
                        tilesetId.macroPageTiles.EditMask = null;
                    }
                    if (this.MaskSelectionTileMap != null)
                    {
                        this.MaskSelectionTileMap.EditMask = ((value != null) ? value.SelectionMask : null);
                    }
                }
                if (this.OnMaskSelected.HasListeners)
                {
                    this.OnMaskSelected.Throw(new object[]
                    {
                        this.m_mask
                    });
                }
            }
        }

        /// <summary>
        /// Returns the stored set only while it still belongs to the bound layer's tileset. After
        /// the tileset changes, a stale set reads as null without the field being cleared.
        /// </summary>
        public override GMAutoTileSet CurrentAutoTileSet
        {
            get
            {
                SolbeTec.Resources.GMTileSet gmtileSet = ((this.BoundLayer != null) ? this.BoundLayer.tilesetId : null);
                if (gmtileSet == null || !gmtileSet.autoTileSets.Contains(this.m_currentautotiles))
                {
                    return null;
                }
                return this.m_currentautotiles;
            }
            protected set
            {
                this.m_currentautotiles = value;
            }
        }

        public override int TotalTileSetTiles
        {
            get
            {
                // The tileset is read from the bound layer, with no fallback value when it is
                // null.
                SolbeTec.Resources.GMTileSet gmtileSet = ((this.BoundLayer != null) ? this.BoundLayer.tilesetId : null);
                return gmtileSet.tile_count;
            }
        }

        #endregion

        #region IRoomEditor_BrushToolbox Implementation

        public override ModulePackage IDEPackage
        {
            get
            {
                return this.m_module.IDEPackage;
            }
        }

        #endregion

        #region Common Data

        /// <summary>
        /// Gadgets of the one shared tile selection window. They are assigned in CreateTileWindow
        /// and looked up by layout name, so each one may be null if the layout lacks it.
        /// TileEditing_OnWindowClose nulls the window, display, macro page and brush settings.
        /// </summary>
        private static Window ms_tileWindow;
        private static RoomEditor_TileDisplay ms_tileDisplay;
        private static RoomEditor_TileEditing_BrushSettings ms_brushSettings;
        private static RoomEditor_TileEditing_MacroPage ms_macroPage;
        private static RoomEditor_TileEditing_AnimationLibrary ms_animations;
        private static RoomEditor_TileEditing_AutoTileLibrary ms_autotiles;
        private static SolbeTec.GUI.Gadgets.ScrollPanel ms_noLayerPanel;
        private static SolbeTec.GUI.Gadgets.ScrollPanel ms_selectTileSetPanel;
        private static SolbeTec.GUI.Gadgets.Label ms_invalidLayerLabel;
        private static TabControl ms_tabControl;
        private static TabItem ms_standardTab, ms_macroTab, ms_libraryTab;
        
        /// <summary>
        /// Maps each tileset to its brush and brush size. SetBrushSize never stores a size below 1,
        /// and SetBrushSelectionForTileSet keeps an existing size or starts at 1.
        /// </summary>
        private static Dictionary<SolbeTec.Resources.GMTileSet, Tuple<TileBrush, int>> ms_selection = new Dictionary<SolbeTec.Resources.GMTileSet, Tuple<TileBrush, int>>();
        /// <summary>
        /// Maps each tile layer to its live layer gadget. When the last gadget is destroyed, the
        /// shared window is closed.
        /// </summary>
        private static Dictionary<SolbeTec.Resources.GMRTileLayer, RoomEditor_TileLayer> ms_activeLayers = new Dictionary<SolbeTec.Resources.GMRTileLayer, RoomEditor_TileLayer>();
        /// <summary>
        /// The instance currently driving the shared window. It is set by ActivateTileSelectWindow
        /// and RoomFocused, and cleared when the last layer gadget goes away.
        /// </summary>
        private static RoomEditor_TileEditing ms_activeTool = null;
        /// <summary>
        /// The current value tracks which tab has focus. The last-active value remembers it while
        /// UpdateEditorWindowTabs forces the standard tab, so that the tab can be restored later.
        /// </summary>
        private static eTileEditingFocus ms_currentTileEditingFocus, ms_lastActiveTileEditingFocus;
        private static Button ms_toggleMacroEditing;

        protected TileBrush m_mask = null;
        private GMAutoTileSet m_currentautotiles = null;

        private RoomEditorModule m_module = null;
        /// <summary>
        /// Assign through the BoundLayer property so that the change subscription follows the
        /// layer.
        /// </summary>
        private SolbeTec.Resources.GMRTileLayer m_boundLayer = null;
        /// <summary>
        /// The selected animation and auto-tile set are watched for edits through their property
        /// setters. Both are written only from the library tree callbacks in CreateTileWindow.
        /// </summary>
        private SolbeTec.Resources.GMTileAnimation m_selectedAnim = null;
        private SolbeTec.Resources.GMAutoTileSet m_selectedAutoTileSet = null;
        
        /// <summary>
        /// Stores the module, loads the tool context menu and wires its entries to the same actions
        /// as the keyboard shortcuts. It then creates the tool and brush instances and subscribes
        /// to the shared brush event. Each call adds another subscription.
        /// </summary>
        public void Initialise(RoomEditorModule _module)
        {
            this.m_module = _module;
            IWindowInterface windowManager = this.m_module.IDEPackage.WindowManager;
            List<IGadget> loadedInfoPanel = null;
            List<IGadget> loadedItems = windowManager.CreateLayout("RoomEditorTileEditing_Menu");
            if (loadedInfoPanel != null && loadedInfoPanel.Count > 0)
            {
                this.ToolInfoPanel = (loadedInfoPanel[0] as SolbeTec.GUI.GUIBase);
            }
            if (loadedItems != null && loadedItems.Count > 0)
            {
                this.ToolMenu = (loadedItems[0] as ContextMenu);
                if (this.ToolMenu != null)
                {
                    // Entries missing from the layout come back null and are simply left unwired
                    // below.
                    MenuEntry menuEntry = this.ToolMenu.RetrieveEntry("clear_selection", true);
                    MenuEntry menuEntry2 = this.ToolMenu.RetrieveEntry("invert_selection", true);
                    MenuEntry menuEntry3 = this.ToolMenu.RetrieveEntry("copy_selection", true);
                    MenuEntry menuEntry4 = this.ToolMenu.RetrieveEntry("cut_selection", true);
                    MenuEntry menuEntry5 = this.ToolMenu.RetrieveEntry("delete_selection", true);
                    MenuEntry menuEntry6 = this.ToolMenu.RetrieveEntry("open_tile_window", true);
                    if (menuEntry != null)
                    {
                        menuEntry.OnButtonClick.DoEveryTime(delegate()
                        {
                            this.ClearSelection();
                        });
                    }
                    if (menuEntry2 != null)
                    {
                        menuEntry2.OnButtonClick.DoEveryTime(delegate()
                        {
                            this.InvertSelection();
                        });
                    }
                    if (menuEntry3 != null)
                    {
                        menuEntry3.OnButtonClick.DoEveryTime(delegate()
                        {
                            this.CopySelection(false);
                        });
                    }
                    if (menuEntry4 != null)
                    {
                        menuEntry4.OnButtonClick.DoEveryTime(delegate()
                        {
                            this.CopySelection(true);
                        });
                    }
                    if (menuEntry5 != null)
                    {
                        menuEntry5.OnButtonClick.DoEveryTime(delegate()
                        {
                            this.DeleteSelection();
                        });
                    }
                    if (menuEntry6 != null)
                    {
                        menuEntry6.OnButtonClick.DoEveryTime(delegate()
                        {
                            ActivateTileSelectWindow(this, true, false);
                        });
                    }
                }
            }

            // Tools are created before the brush event subscription. The first tool and brush are
            // activated without that handler yet attached.
            this.InstantiateTools();
            OnTileSetBrushSelectionChanged.DoEveryTime(new TileSetBrushSelectionChanged(this.TileEditing_BrushSelectionChanged));
        }

        /// <summary>
        /// Creates one instance of each collected type. Activator.CreateInstance needs an
        /// accessible parameterless constructor. The lists are sorted by Priority and then by type
        /// name, and the first entry of each list is activated. Example: two tools with equal
        /// Priority named "PaintTool" and "EraseTool" sort as EraseTool and then PaintTool, so
        /// EraseTool becomes the active tool.
        /// </summary>
        public void InstantiateTools()
        {
            foreach (Type type in ToolTypes)
            {
                IRoomEditor_TileTool tileTool = (IRoomEditor_TileTool)Activator.CreateInstance(type);
                m_tools.Add(tileTool);
                m_toolsByType.Add(type, tileTool);
                // Delegate.Combine appends to any handler the tool already has, so pinch-zoom
                // handling is added without removing other listeners.
                tileTool.OnBeginUse = (IRoomEditor_TileTool.OnToolUseDelegate)Delegate.Combine(tileTool.OnBeginUse, new IRoomEditor_TileTool.OnToolUseDelegate(this.OnToolBeginUse));
                tileTool.OnEndUse = (IRoomEditor_TileTool.OnToolUseDelegate)Delegate.Combine(tileTool.OnEndUse, new IRoomEditor_TileTool.OnToolUseDelegate(this.OnToolEndUse));
            }
            foreach (Type brushType in BrushTypes)
            {
                IRoomEditor_TileBrush tileBrush = (IRoomEditor_TileBrush)Activator.CreateInstance(brushType);
                m_brushes.Add(tileBrush);
                m_brushesByType.Add(brushType, tileBrush);
            }
            if (m_tools.Count > 0)
            {
                m_tools.Sort(delegate(IRoomEditor_TileTool _a, IRoomEditor_TileTool _b)
                {
                    if (_a.Priority != _b.Priority)
                    {
                        // The Priority values are cast to int and subtracted, so a lower Priority
                        // sorts first.
                        return (int)_a.Priority - (int)_b.Priority;
                    }
                    return string.Compare(_a.GetType().Name, _b.GetType().Name);
                });
                ActivateTileTool(m_tools[0]);
            }
            if (m_brushes.Count > 0)
            {
                m_brushes.Sort(delegate(IRoomEditor_TileBrush _a, IRoomEditor_TileBrush _b)
                {
                    if (_a.Priority != _b.Priority)
                    {
                        return (int)_a.Priority - (int)_b.Priority;
                    }
                    return string.Compare(_a.GetType().Name, _b.GetType().Name);
                });
                ActivateTileBrush(m_brushes[0]);
            }
        }

        /// <summary>
        /// Casts the layer to GMRTileLayer, so any other layer type throws InvalidCastException. A
        /// second gadget for the same layer replaces the first in ms_activeLayers. The identity
        /// check in the destroy handler then keeps the older gadget's destruction from removing the
        /// newer entry.
        /// </summary>
        public SolbeTec.GUI.GUIBase CreateLayerGadget(RoomEditor_Room _parentRoom, SolbeTec.Resources.GMRLayer _layer, out bool _requiresMouse, out bool _clipToParent)
        {
            RoomEditor_TileLayer layer = new RoomEditor_TileLayer(this, true);
            layer.ParentContainer = _parentRoom;
            _requiresMouse = true;
            _clipToParent = false;
            ms_activeLayers[(SolbeTec.Resources.GMRTileLayer)_layer] = layer;
            layer.OnDestroyed.DoEveryTime(delegate(GUIBase _destroy)
            {
                RoomEditor_TileLayer roomEditor_TileLayer;
                if (ms_activeLayers.TryGetValue((SolbeTec.Resources.GMRTileLayer)_layer, out roomEditor_TileLayer) && roomEditor_TileLayer == _destroy)
                {
                    ms_activeLayers.Remove((SolbeTec.Resources.GMRTileLayer)_layer);
                    // Once no tile layer gadget remains anywhere, the shared window is closed and
                    // the driving instance forgotten, so the next activation rebuilds both.
                    if (ms_activeLayers.Count == 0)
                    {
                        if (ms_tileWindow != null)
                        {
                            ms_activeTool = null;
                            ms_tileWindow.Close(eWindowCloseReason.NotClosed);
                        }
                    }
                }
            });
            return layer;
        }

        /// <summary>
        /// Activation order matters. The mask is cleared while any previous layer is still bound,
        /// so that layer's EditMask is reset. The new layer is bound before the tool and brush are
        /// notified, so they see it. The window is activated before the auto-tile library and
        /// buttons are refreshed, because ActivateTileSelectWindow makes this instance
        /// ms_activeTool and pushes its brush to the shared views.
        /// </summary>
        public void ActivateTool(SolbeTec.Resources.GMRLayer _mainLayer, SolbeTec.Resources.ResourceList<SolbeTec.Resources.GMRLayer> _allLayers, RoomEditor_Room _parentRoom)
        {
            this.Shortcuts = this.CreateShortcuts();
            // Runs the MaskSelection setter while the old BoundLayer is still set, so that layer's
            // maps lose their EditMask.
            this.MaskSelection = null;
            this.BoundLayer = (_mainLayer as SolbeTec.Resources.GMRTileLayer);
            if (this.SelectedTileTool != null)
            {
                this.SelectedTileTool.ToolSelected(this);
            }
            if (this.SelectedTileBrush != null)
            {
                this.SelectedTileBrush.BrushSelected(this.ResizedBrushSelection, this.BoundLayer);
            }
            ActivateTileSelectWindow(this, false, true);
            this.UpdateAutoTileLibrary();
            this.UpdateToolButtons();
        }

        /// <summary>
        /// Undoes ActivateTool: clears the mask, tells the tool and brush they are deselected,
        /// stops watching the layer, and returns the shared window to its no-layer state.
        /// </summary>
        public void DeactivateTool()
        {
            this.MaskSelection = null;
            if (this.SelectedTileTool != null)
            {
                this.SelectedTileTool.ToolDeselected();
            }
            if (this.SelectedTileBrush != null)
            {
                this.SelectedTileBrush.BrushDeselected();
            }
            if (this.BoundLayer != null)
            {
                this.BoundLayer.StopWatchingForChange(new ChangedEventCallback(this.TileEditing_BoundLayerChanged), null);
            }
            // Setting null also runs UpdateTileInheritanceActive. With no layer, that leaves the
            // inheritance button active.
            this.BoundLayer = null;
            if (ms_tileWindow != null)
            {
                ((GUIBase)ms_tileWindow).UnbindModelObject();
                // Passing null shows the no-layer placeholder and disables the macro and library
                // tabs.
                UpdateEditorWindowTabs(null);
            }
            this.Shortcuts = null;
        }

        /// <summary>
        /// The setter moves the change subscription from the old layer to the new one and then
        /// refreshes the inheritance tool button. Assigning the same layer unsubscribes and
        /// resubscribes it.
        /// </summary>
        private SolbeTec.Resources.GMRTileLayer BoundLayer
        {
            get
            {
                return this.m_boundLayer;
            }
            set
            {
                if (this.m_boundLayer != null)
                {
                    this.m_boundLayer.StopWatchingForChange(new ChangedEventCallback(this.TileEditing_BoundLayerChanged), null);
                }
                this.m_boundLayer = value;
                if (this.m_boundLayer != null)
                {
                    this.m_boundLayer.StartWatchingForChange(new ChangedEventCallback(this.TileEditing_BoundLayerChanged), null);
                }
                this.UpdateTileInheritanceActive();
            }
        }

        /// <summary>
        /// Only the instance that drives the shared window reacts. An exact "tilesetId" change or
        /// any property name containing "spriteId" refreshes the tabs. Any name containing
        /// "tilesetId" re-pushes the brush stored for the new tileset. "inheritedLayer" re-checks
        /// whether the inheritance tool is usable.
        /// </summary>
        private void TileEditing_BoundLayerChanged(object _sender, string _propertyName)
        {
            if (ms_activeTool == this && _sender != null && _sender == this.BoundLayer)
            {
                if (_propertyName == "tilesetId" || _propertyName.Contains("spriteId"))
                {
                    UpdateEditorWindowTabs(this.BoundLayer);
                }
                if (_propertyName.Contains("tilesetId"))
                {
                    this.TileEditing_BrushSelectionChanged(this.BoundLayer.tilesetId, this.BrushSelection);
                }
                if (_propertyName == "inheritedLayer")
                {
                    this.UpdateTileInheritanceActive();
                }
            }
        }

        /// <summary>
        /// Shared window state machine. An invalid layer (none, no tileset, or a tileset without a
        /// sprite) shows a placeholder, forces the standard tab, and disables the macro and library
        /// tabs. A valid layer arriving after an invalid one re-enables them and restores the
        /// remembered tab. Example: the user is on the library tab, then binds a layer without a
        /// tileset, so LibraryPage is remembered and the standard tab is shown. Binding a valid
        /// layer afterwards reopens the library tab.
        /// </summary>
        private static void UpdateEditorWindowTabs(SolbeTec.Resources.GMRTileLayer _layer)
        {
            if (ms_tileWindow == null)
            {
                return;
            }
            if (_layer != null)
            {
                ((GUIBase)ms_tileWindow).BindModelObject(_layer);
            }
            else
            {
                ((GUIBase)ms_tileWindow).UnbindModelObject();
            }
            if (_layer == null || _layer.tilesetId == null || _layer.tilesetId.spriteId == null)
            {
                // layerBound is true when a layer is bound but its tileset or the tileset's sprite is
                // missing. It picks which of the two placeholder panels stays visible: the
                // no-layer panel or the select-tileset panel.
                bool layerBound = _layer != null;
                if (ms_noLayerPanel != null)
                {
                    ((GUIBase)ms_noLayerPanel).RequestDisabled = layerBound;
                }
                if (ms_selectTileSetPanel != null)
                {
                    ((GUIBase)ms_selectTileSetPanel).RequestDisabled = !layerBound;
                }
                if (layerBound && ms_invalidLayerLabel != null)
                {
                    // Distinguishes a layer with no tileset at all from a tileset that exists but
                    // has no sprite.
                    ms_invalidLayerLabel.LocalisationCaption = ((_layer.tilesetId == null) ? "RoomEditor_NoTilesetMessage" : "RoomEditor_InvalidTileSet");
                }
                ms_lastActiveTileEditingFocus = ms_currentTileEditingFocus;
                ms_tabControl.ActivateTab(ms_standardTab);
                ms_currentTileEditingFocus = eTileEditingFocus.TileDisplay;
                ((GUIBase)ms_macroTab).RequestDisabled = true;
                ((GUIBase)ms_libraryTab).RequestDisabled = true;
                return;
            }
            // A disabled macro tab marks that the previous call left the window invalid. Only in
            // that case are the placeholders hidden and the remembered tab restored.
            if (((GUIBase)ms_macroTab).RequestDisabled)
            {
                if (ms_noLayerPanel != null)
                {
                    ((GUIBase)ms_noLayerPanel).RequestDisabled = true;
                }
                if (ms_selectTileSetPanel != null)
                {
                    ((GUIBase)ms_selectTileSetPanel).RequestDisabled = true;
                }
                ((GUIBase)ms_macroTab).RequestDisabled = false;
                ((GUIBase)ms_libraryTab).RequestDisabled = false;
                TabItem tabItem;
                if (ms_lastActiveTileEditingFocus == eTileEditingFocus.TileDisplay)
                {
                    tabItem = ms_standardTab;
                }
                else if (ms_lastActiveTileEditingFocus == eTileEditingFocus.LibraryPage)
                {
                    tabItem = ms_libraryTab;
                }
                else
                {
                    tabItem = ms_macroTab;
                }
                // The focus value is copied only when the tab actually changes, which keeps it in
                // step with the tab that is shown.
                if (ms_tabControl.ActiveTab != tabItem)
                {
                    ms_tabControl.ActivateTab(tabItem);
                    ms_currentTileEditingFocus = ms_lastActiveTileEditingFocus;
                }
            }
        }

        /// <summary>
        /// Destroying the window lets the OnDestroyed handler from CreateTileWindow null the shared
        /// references, so ActivateTileSelectWindow builds a fresh window. Without _active, the
        /// window stays absent until the next activation.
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
        /// Appends the shared window if one exists. The list is not cleared.
        /// </summary>
        public void GetWindows(List<Window> _windows)
        {
            if (ms_tileWindow != null)
            {
                _windows.Add(ms_tileWindow);
            }
        }

        /// <summary>
        /// On focus with a bound layer, this room takes over the window. Otherwise this instance
        /// still becomes ms_activeTool, but the window is unbound, reassigned to this room's
        /// workspace and shown in its no-layer state.
        /// </summary>
        public void RoomFocused(bool _active)
        {
            if (ms_tileWindow != null)
            {
                if (_active && this.BoundLayer != null)
                {
                    ActivateTileSelectWindow(this, false, true);
                    return;
                }
                ms_activeTool = this;
                ((GUIBase)ms_tileWindow).UnbindModelObject();
                this.m_module.IDEPackage.WindowManager.SetOwner(ms_tileWindow);
                ms_tileWindow.LinkedWorkspace = this.m_module.RoomTab;
                UpdateEditorWindowTabs(null);
            }
        }

        /// <summary>
        /// The room name is the localisation argument of the window title, and that argument is set
        /// the same way when the window is created.
        /// </summary>
        public void UpdateRoomName(string _name)
        {
            if (ms_tileWindow != null)
            {
                ms_tileWindow.WindowTitleBar.LocalisationArguments = new string[]
                {
                    _name
                };
            }
        }

        /// <summary>
        /// Writes the window layout under a "TileSet" child, which is the element CreateTileWindow
        /// reads back when _loadxml is true. The data is stored under this.GetType(), while the
        /// load side asks for typeof(RoomEditor_TileEditing).
        /// </summary>
        public void SaveRoomWindowLayout(int _defaultDesktop)
        {
            if (ms_tileWindow != null)
            {
                XmlDocument document = new XmlDocument();
                XmlElement root = document.CreateElement("RoomEditor_TileEditing");
                document.AppendChild(root);
                RoomEditorModule.SaveRoomWindowLayout(document, root, _defaultDesktop, ms_tileWindow, "TileSet");
                SolbeTec.User.UserPrefs.ProjectLayout.RegisterModuleData(this.GetType(), document);
            }
        }

        public void OnRoomEditorDisposed()
        {
            this.Shortcuts?.Dispose();
        }

        /// <summary>
        /// A null tileset is ignored. The stored size for the tileset is kept, or set to 1 for a
        /// new entry. Unless the change comes from the animation library, the animation tree
        /// selection is cleared so it no longer claims to be the brush source.
        /// </summary>
        public void SetBrushSelectionForTileSet(SolbeTec.Resources.GMTileSet _tileset, TileBrush _brush)
        {
            if (_tileset != null)
            {
                int item = 1;
                Tuple<TileBrush, int> tuple;
                if (ms_selection.TryGetValue(_tileset, out tuple))
                {
                    item = tuple.Item2;
                }
                // The whole tuple is replaced, so ms_selection entries are never mutated in place.
                ms_selection[_tileset] = new Tuple<TileBrush, int>(_brush, item);
                this.UpdateBrush();
                if (!ms_animationselected && ms_animations != null)
                {
                    ms_animations.ClearSelectedNodes();
                }
            }
        }

        /// <summary>
        /// Runs when the watched animation is edited. If it still has frames, its first frame
        /// becomes the brush again. The flag keeps the animation node selected during that call.
        /// </summary>
        private void OnSelectedAnimationChanged(object _sender, string _property)
        {
            if (_property == "frames" && this.m_selectedAnim != null && this.m_selectedAnim.frames.Count > 0)
            {
                ms_animationselected = true;
                this.SelectSingleTileBrush(this.m_selectedAnim.frames[0], false, false);
                ms_animationselected = false;
            }
        }
        /// <summary>
        /// Runs when the watched auto-tile set is edited. If it still has tiles, its first tile
        /// becomes the brush again.
        /// </summary>
        private void OnSelectedAutoTilesChanged(object _sender, string _property)
        {
            if (_property == "tiles" && this.m_selectedAutoTileSet != null && this.m_selectedAutoTileSet.tiles.Count > 0)
            {
                this.SelectSingleTileBrush(this.m_selectedAutoTileSet.tiles[0], false, false);
            }
        }

        /// <summary>
        /// Write-only. A different value moves the change subscription to the new animation, and
        /// assigning the same value does nothing.
        /// </summary>
        protected SolbeTec.Resources.GMTileAnimation SelectedAnimation
        {
            set
            {
                if (this.m_selectedAnim != value)
                {
                    if (this.m_selectedAnim != null)
                    {
                        this.m_selectedAnim.StopWatchingForChange(new ChangedEventCallback(this.OnSelectedAnimationChanged), null);
                    }
                    this.m_selectedAnim = value;
                    if (this.m_selectedAnim != null)
                    {
                        this.m_selectedAnim.StartWatchingForChange(new ChangedEventCallback(this.OnSelectedAnimationChanged), null);
                    }
                }
            }
        }
        /// <summary>
        /// Same pattern as SelectedAnimation, applied to the auto-tile set and
        /// OnSelectedAutoTilesChanged.
        /// </summary>
        protected GMAutoTileSet SelectedAutoTileSet
        {
            set
            {
                if (this.m_selectedAutoTileSet != value)
                {
                    if (this.m_selectedAutoTileSet != null)
                    {
                        this.m_selectedAutoTileSet.StopWatchingForChange(new ChangedEventCallback(this.OnSelectedAutoTilesChanged), null);
                    }
                    this.m_selectedAutoTileSet = value;
                    if (this.m_selectedAutoTileSet != null)
                    {
                        this.m_selectedAutoTileSet.StartWatchingForChange(new ChangedEventCallback(this.OnSelectedAutoTilesChanged), null);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing without a bound tileset. The size is clamped to at least 1. An unchanged
        /// size returns before UpdateBrush, so no event fires. Example: with (brush, 3) stored,
        /// setting 3 returns at once. Setting 5 stores (brush, 5) and raises the update. With no
        /// entry yet, the brush stored is null.
        /// </summary>
        protected void SetBrushSize(int _size, bool _updatebrush = true)
        {
            SolbeTec.Resources.GMTileSet gmtileSet = ((this.BoundLayer != null) ? this.BoundLayer.tilesetId : null);
            if (gmtileSet != null)
            {
                _size = Math.Max(_size, 1);
                Tuple<TileBrush, int> tuple;
                TileBrush tileBrush = null;
                if (ms_selection.TryGetValue(gmtileSet, out tuple))
                {
                    if (_size == tuple.Item2)
                    {
                        return;
                    }
                    tileBrush = tuple.Item1;
                }
                ms_selection[gmtileSet] = new Tuple<TileBrush, int>(tileBrush, _size);
                if (_updatebrush)
                {
                    UpdateBrush();
                }
            }
        }

        /// <summary>
        /// Called on every initialised instance through the shared event. Only the instance whose
        /// bound tileset matches refreshes its brush, and of those only ms_activeTool also updates
        /// the shared tile display and macro page.
        /// </summary>
        protected void TileEditing_BrushSelectionChanged(SolbeTec.Resources.GMTileSet _tileset, TileBrush _brush)
        {
            SolbeTec.Resources.GMTileSet gmtileSet = ((this.BoundLayer != null) ? this.BoundLayer.tilesetId : null);
            if (gmtileSet != null && gmtileSet == _tileset)
            {
                if (this.SelectedTileBrush != null)
                {
                    this.SelectedTileBrush.UpdateBrush(this.ResizedBrushSelection, this.BoundLayer);
                }
                if (this == ms_activeTool)
                {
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
        /// After the base switches tools, the info panel and the auto-tile library selection are
        /// refreshed, since both depend on the selected tool.
        /// </summary>
        public override void ActivateTileTool(IRoomEditor_TileTool _tool)
        {
            base.ActivateTileTool(_tool);
            this.UpdateInfoPanel();
            this.UpdateAutoTileLibrary();
        }

        public override void ActivateTileBrush(IRoomEditor_TileBrush _brush)
        {
            base.ActivateTileBrush(_brush);
            this.UpdateInfoPanel();
        }

        /// <summary>
        /// Hides the whole panel when no tool is selected. The brush label and display appear only
        /// when more than one brush is registered, the tool uses the brush, and a brush is
        /// selected. Example: with a single registered brush, they stay hidden for every tool.
        /// </summary>
        protected void UpdateInfoPanel()
        {
            if (this.ToolInfoPanel != null)
            {
                if (this.SelectedTileTool != null)
                {
                    this.ToolInfoPanel.RequestDisabled = false;
                    GUIBase brushLabel = this.ToolInfoPanel.FindGadget("brush_label", true);
                    GUIBase brushDisplay = this.ToolInfoPanel.FindGadget("brush_display", true);
                    GUIBase toolDisplay = this.ToolInfoPanel.FindGadget("tool_display", true);
                    if (toolDisplay != null)
                    {
                        toolDisplay.RequestDisabled = false;
                        toolDisplay.StyleName = this.SelectedTileTool.ButtonStyle;
                    }
                    bool showBrush = this.m_brushes.Count > 1 && this.SelectedTileTool.UsesSelectedBrush && this.SelectedTileBrush != null;
                    if (brushLabel != null)
                    {
                        brushLabel.RequestDisabled = !showBrush;
                    }
                    if (brushDisplay != null)
                    {
                        brushDisplay.RequestDisabled = !showBrush;
                        if (showBrush)
                        {
                            brushDisplay.StyleName = this.SelectedTileBrush.ButtonStyle;
                            return;
                        }
                    }
                }
                else
                {
                    this.ToolInfoPanel.RequestDisabled = true;
                }
            }
        }

        /// <summary>
        /// Only the auto-tile tool selects a node: the current auto-tile set, or else the bound
        /// tileset's first one. Any other tool passes null to SelectNode.
        /// </summary>
        protected void UpdateAutoTileLibrary()
        {
            if (ms_autotiles != null)
            {
                SolbeTec.Resources.GMAutoTileSet autotileset = null;
                if (this.SelectedTileTool is RoomEditor_AutoTileTool)
                {
                    autotileset = this.CurrentAutoTileSet;
                    if (this.CurrentAutoTileSet == null)
                    {
                        SolbeTec.Resources.GMTileSet gmtileSet = ((this.BoundLayer != null) ? this.BoundLayer.tilesetId : null);
                        autotileset = ((gmtileSet != null && gmtileSet.autoTileSets.Count > 0) ? gmtileSet.autoTileSets[0] : null);
                    }
                }
                ms_autotiles.SelectNode(autotileset);
            }
        }
        
        /// <summary>
        /// ms_activeTool is set first, because CreateTileWindow reads the module from it. A
        /// floating window is disabled while room editor windows are inactive. All shared gadgets
        /// are then pointed at this instance, and its brush is replayed so the views match this
        /// room.
        /// </summary>
        protected static void ActivateTileSelectWindow(RoomEditor_TileEditing _tool, bool _focus, bool _loadxml)
        {
            ms_activeTool = _tool;
            if (ms_tileWindow == null)
            {
                CreateTileWindow(_loadxml);
            }
            if (ms_tileWindow != null)
            {
                if (_focus)
                {
                    ms_activeTool.m_module.IDEPackage.WindowManager.SetFocus(ms_tileWindow, true, false, false);
                }
                ((GUIBase)ms_tileWindow).RequestDisabled = (!ms_tileWindow.Docked && !RoomEditorModule.RoomEditorWindowsActive);
                ms_activeTool.m_module.IDEPackage.WindowManager.SetOwner(ms_tileWindow);
                ms_tileWindow.LinkedWorkspace = ms_activeTool.m_module.RoomTab;
                UpdateEditorWindowTabs(_tool.BoundLayer);
                ms_tileDisplay.EditingTool = ms_activeTool;
                ms_brushSettings.EditingTool = ms_activeTool;
                ms_macroPage.EditingTool = ms_activeTool;
                ms_activeTool.TileEditing_BrushSelectionChanged(ms_activeTool.BoundLayer.tilesetId, ms_activeTool.BrushSelection);
            }
        }

        /// <summary>
        /// Builds the shared window from its layout and caches its gadgets in static fields. Close
        /// and destroy are both routed to TileEditing_OnWindowClose. Tab focus is tracked, library
        /// tree selections are forwarded to whatever ms_activeTool is at click time, and the saved
        /// position is optionally restored. The macro and library tabs start disabled until
        /// UpdateEditorWindowTabs sees a valid layer.
        /// </summary>
        protected static void CreateTileWindow(bool _loadxml)
        {
            RoomEditorModule module = ms_activeTool.m_module;
            List<IGadget> loadedItems = module.IDEPackage.WindowManager.CreateLayout("RoomEditor_TileSelectionWindow");
            if (loadedItems != null && loadedItems.Count > 0)
            {
                ms_tileWindow = (loadedItems[0] as Window);
                if (ms_tileWindow != null)
                {
                    ms_tileWindow.WindowTitleBar.LocalisationArguments = new string[]
                    {
                        (module.RoomId != null) ? module.RoomId.name : ""
                    };

                    // Handling both close and destroy clears the static references whichever way
                    // the window goes away.
                    ms_tileWindow.OnCloseBegin.DoEveryTime(new Window.OnCloseDelegate(TileEditing_OnWindowClose));
                    ((GUIBase)ms_tileWindow).OnDestroyed.DoEveryTime(delegate(GUIBase _destroyed)
                    {
                        if (_destroyed == ms_tileWindow)
                        {
                            TileEditing_OnWindowClose();
                        }
                    });

                    ms_tileDisplay = ((GUIBase)ms_tileWindow).FindGadget<RoomEditor_TileDisplay>("display_panel", true);
                    ms_brushSettings = ((GUIBase)ms_tileWindow).FindGadget<RoomEditor_TileEditing_BrushSettings>("brush_settings", true);
                    ms_macroPage = ((GUIBase)ms_tileWindow).FindGadget<RoomEditor_TileEditing_MacroPage>("macro_page", true);
                    ms_noLayerPanel = ((GUIBase)ms_tileWindow).FindGadget<SolbeTec.GUI.Gadgets.ScrollPanel>("no_tilelayer", true);
                    ms_selectTileSetPanel = ((GUIBase)ms_tileWindow).FindGadget<SolbeTec.GUI.Gadgets.ScrollPanel>("select_tileset", true);
                    ms_invalidLayerLabel = ((GUIBase)ms_tileWindow).FindGadget<SolbeTec.GUI.Gadgets.Label>("invalid_tilelayer_message", true);
                    Window window = ((GUIBase)ms_tileWindow).FindGadget<Window>("autotile_library_panel", true);
                    Window window2 = ((GUIBase)ms_tileWindow).FindGadget<Window>("animation_library_panel", true);
                    // The user buttons open the bound tileset's editor on its auto-tile or
                    // animation page, and need an active tool with a bound tileset.
                    if (window != null && window.UserButton != null)
                    {
                        window.UserButton.OnButtonClick.DoEveryTime(delegate()
                        {
                            if (ms_activeTool != null && ms_activeTool.BoundLayer != null && ms_activeTool.BoundLayer.tilesetId != null)
                            {
                                ResourcesHelper.OpenResourceEditor(ms_activeTool.BoundLayer.tilesetId, null, "AutoTile");
                            }
                        });
                    }
                    if (window2 != null && window2.UserButton != null)
                    {
                        window2.UserButton.OnButtonClick.DoEveryTime(delegate()
                        {
                            if (ms_activeTool != null && ms_activeTool.BoundLayer != null && ms_activeTool.BoundLayer.tilesetId != null)
                            {
                                ResourcesHelper.OpenResourceEditor(ms_activeTool.BoundLayer.tilesetId, null, "Animation");
                            }
                        });
                    }
                    // The toggle starts off for each new window. Turning it off clears the
                    // selection, so a mask made in macro mode does not carry over.
                    ms_toggleMacroEditing = ((GUIBase)ms_tileWindow).FindGadget<Button>("editing_mode", true);
                    if (ms_toggleMacroEditing != null)
                    {
                        MacroEditingModeButtonState = false;
                        ms_toggleMacroEditing.OnButtonStateChange.DoEveryTime(delegate(bool _state)
                        {
                            if (!_state)
                            {
                                if (ms_activeTool != null)
                                {
                                    ms_activeTool.ClearSelection();
                                }
                            }
                        });
                    }
                }
            }

            ms_tabControl = ms_tileWindow.ClientPanel.FindGadget<TabControl>("editingdisplay_tabcontrol", true);
            if (ms_tileDisplay != null)
            {
                ms_currentTileEditingFocus = eTileEditingFocus.TileDisplay;
                ms_tileDisplay.EditingTool = ms_activeTool;
                ms_standardTab = ((GUIBase)ms_tabControl).FindGadget<TabItem>("standard_tab", true);
                if (ms_standardTab != null)
                {
                    ((GUIBase)ms_standardTab).OnFocus.DoEveryTime(delegate(bool _focus)
                    {
                        if (_focus)
                        {
                            ms_currentTileEditingFocus = eTileEditingFocus.TileDisplay;
                        }
                    });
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
                // Without a tile display, the macro page is the initial focus. Otherwise
                // selections in the display are forwarded to the macro page.
                if (ms_tileDisplay == null)
                {
                    ms_currentTileEditingFocus = eTileEditingFocus.MacroPage;
                }
                else
                {
                    ms_tileDisplay.OnSelectionChanged.DoEveryTime(new BrushSelection(ms_macroPage.UpdateBrush));
                }
                ms_macroTab = ((GUIBase)ms_tabControl).FindGadget<TabItem>("macro_tab", true);
                if (ms_macroTab != null)
                {
                    ((GUIBase)ms_macroTab).OnFocus.DoEveryTime(delegate(bool _focus)
                    {
                        if (_focus)
                        {
                            ms_currentTileEditingFocus = eTileEditingFocus.MacroPage;
                        }
                    });
                    ((GUIBase)ms_macroTab).RequestDisabled = true;
                }
            }
            ms_libraryTab = ((GUIBase)ms_tabControl).FindGadget<TabItem>("library_tab", true);
            ms_animations = ((GUIBase)ms_tabControl).FindGadget<RoomEditor_TileEditing_AnimationLibrary>("animation_library", true);
            ms_autotiles = ((GUIBase)ms_tabControl).FindGadget<RoomEditor_TileEditing_AutoTileLibrary>("autotile_library", true);
            if (ms_libraryTab != null)
            {
                ((GUIBase)ms_libraryTab).OnFocus.DoEveryTime(delegate(bool _focus)
                {
                    if (_focus)
                    {
                        ms_currentTileEditingFocus = eTileEditingFocus.LibraryPage;
                    }
                });
                ((GUIBase)ms_libraryTab).RequestDisabled = true;
            }
            if (ms_animations != null)
            {
                ms_animations.OnSelectedNodesChanged.DoEveryTime(delegate(List<TreeViewNode> _nodes)
                {
                    if (ms_activeTool != null)
                    {
                        // Only the first selected node counts, and a node whose Tag is not an
                        // animation gives null.
                        ms_activeTool.SelectedAnimation = ((_nodes != null && _nodes.Count > 0) ? (((GUIBase)_nodes[0]).Tag as SolbeTec.Resources.GMTileAnimation) : null);
                        if (ms_activeTool.m_selectedAnim != null && ms_activeTool.m_selectedAnim.frames.Count > 0)
                        {
                            // The flag stops SetBrushSelectionForTileSet from clearing this same
                            // tree selection while the first frame becomes the brush.
                            ms_animationselected = true;
                            ms_activeTool.SelectSingleTileBrush(ms_activeTool.m_selectedAnim.frames[0], true, true);
                            ms_animationselected = false;
                        }
                    }
                });
            }
            if (ms_autotiles != null)
            {
                ms_autotiles.OnSelectedNodesChanged.DoEveryTime(delegate(List<TreeViewNode> _nodes)
                {
                    if (ms_activeTool != null)
                    {
                        // Only the first selected node counts, and a Tag that is not an auto-tile
                        // set gives null, which skips SelectAutoTileSet.
                        ms_activeTool.SelectedAutoTileSet = ((_nodes != null && _nodes.Count > 0) ? (((GUIBase)_nodes[0]).Tag as SolbeTec.Resources.GMAutoTileSet) : null);
                        if (ms_activeTool.m_selectedAutoTileSet != null)
                        {
                            ms_activeTool.SelectAutoTileSet(ms_activeTool.m_selectedAutoTileSet);
                        }
                    }
                });
            }
            // Seeds the remembered focus before the first UpdateEditorWindowTabs call, so an
            // initially invalid layer records the starting tab.
            ms_lastActiveTileEditingFocus = ms_currentTileEditingFocus;
            UpdateEditorWindowTabs(ms_activeTool.BoundLayer);

            if (ms_tileWindow != null)
            {
                ms_tileWindow.LinkedWorkspace = module.RoomTab;
                XmlElement element = null;
                if (_loadxml)
                {
                    // The saved element is read from the project layout only when asked. Otherwise
                    // AddWindow receives null.
                    XmlElement moduleData = SolbeTec.User.UserPrefs.ProjectLayout.RetrieveModuleData(typeof(RoomEditor_TileEditing));
                    element = ((moduleData != null) ? (moduleData.SelectSingleNode("TileSet") as XmlElement) : null);
                }
                module.AddWindow(ms_tileWindow, element);
            }
            // Subscribed on each creation, and TileEditing_OnWindowClose removes it with a newly
            // constructed delegate for the same static method.
            SolbeTec.GUI.WindowManager.OnFocusChange.DoEveryTime(new FocusChangeEvent(TileEditing_OnFocusChanged));
            UndoManager.RegisterContextFreeWindow(ms_tileWindow);
        }

        /// <summary>
        /// Clears the window and its main gadgets so that the next ActivateTileSelectWindow call
        /// builds them again.
        /// </summary>
        protected static void TileEditing_OnWindowClose()
        {
            ms_tileWindow = null;
            ms_tileDisplay = null;
            ms_macroPage = null;
            ms_brushSettings = null;
            SolbeTec.GUI.WindowManager.OnFocusChange.Remove(new FocusChangeEvent(TileEditing_OnFocusChanged));
        }

        protected static void TileEditing_OnFocusChanged(GUIBase _activeGadget, GUIBase _activeWindow)
        {
        }
        
        /// <summary>
        /// Inverts the mask over the full width and height of the masked map, then assigns the mask
        /// to itself so the EditMask is applied again and OnMaskSelected fires.
        /// </summary>
        private void InvertSelection()
        {
            if (this.MaskSelection != null && this.MaskSelectionTileMap != null)
            {
                this.MaskSelection.InvertSelection(this.MaskSelectionTileMap.Width, this.MaskSelectionTileMap.Height);
                this.MaskSelection = this.MaskSelection;
            }
        }

        /// <summary>
        /// Needs a mask, a bound layer and a masked map. Cutting runs inside an undoable action.
        /// Copying reads the map without an undo step. A non-empty result becomes the brush at size
        /// 1, with the default tool selected. The mask is cleared in every case.
        /// </summary>
        public void CopySelection(bool _cutFromMap)
        {
            if (this.MaskSelection != null && this.BoundLayer != null && this.MaskSelectionTileMap != null)
            {
                if (_cutFromMap)
                {
                    // The extra undo argument is null when the mask is on the layer's own tiles
                    // and is the masked map otherwise, for example the macro page.
                    TileMap tileMap = ((this.MaskSelectionTileMap != this.BoundLayer.tiles) ? this.MaskSelectionTileMap : null);
                    UndoManager.DoUndoableAction("Cut Tiles", this.MaskSelectionTileMap, delegate()
                    {
                        this.MaskSelection.UpdateSelectionFromMap(this.MaskSelectionTileMap, _cutFromMap, true, true, null);
                    }, tileMap);
                }
                else
                {
                    this.MaskSelection.UpdateSelectionFromMap(this.MaskSelectionTileMap, _cutFromMap, true, true, null);
                }
                if (this.MaskSelection.Height > 0 && this.MaskSelection.Width > 0)
                {
                    this.SelectBrush(this.MaskSelection, true, null);
                    this.SelectToolDefaults(false);
                    this.ShowSelectionOnTileSet = false;
                }
                this.MaskSelection = null;
            }
        }
        /// <summary>
        /// Deletes the masked tiles inside an undoable action, using the same extra map argument as
        /// cut. Unlike copy and cut, the mask stays in place afterwards.
        /// </summary>
        public void DeleteSelection()
        {
            if (this.MaskSelection != null && this.MaskSelectionTileMap != null && this.BoundLayer != null)
            {
                TileMap tileMap = ((this.MaskSelectionTileMap != this.BoundLayer.tiles) ? this.MaskSelectionTileMap : null);
                UndoManager.DoUndoableAction("Delete Tiles", this.MaskSelectionTileMap, delegate()
                {
                    this.MaskSelection.DeleteSelectionFromMap(this.MaskSelectionTileMap, null);
                }, tileMap);
            }
        }
        
        /// <summary>
        /// Resets the size without its own update, so SetBrushSelectionForTileSet raises exactly
        /// one UpdateBrush. A null tileset falls back to the bound layer's tileset. If there is
        /// neither, the call stores nothing.
        /// </summary>
        public override void SelectBrush(TileBrush _brush, bool _resetSize = true, SolbeTec.Resources.GMTileSet _tileset = null)
        {
            if (_resetSize)
            {
                this.SetBrushSize(1, false);
            }
            if (_tileset == null && this.BoundLayer != null && this.BoundLayer.tilesetId != null)
            {
                _tileset = this.BoundLayer.tilesetId;
            }
            this.SetBrushSelectionForTileSet(_tileset, _brush);
        }

        /// <summary>
        /// Raises the instance event with the raw and resized brush. It then raises the shared
        /// event for the bound tileset, so every instance bound to that tileset refreshes its
        /// brush.
        /// </summary>
        protected override void UpdateBrush()
        {
            TileBrush brushSelection = this.BrushSelection;
            TileBrush resizedBrushSelection = this.ResizedBrushSelection;
            if (this.OnBrushSelectionUpdated.HasListeners)
            {
                this.OnBrushSelectionUpdated.Throw(new object[]
                {
                    brushSelection,
                    resizedBrushSelection
                });
            }
            SolbeTec.Resources.GMTileSet gmtileSet = ((this.BoundLayer != null) ? this.BoundLayer.tilesetId : null);
            if (gmtileSet != null && OnTileSetBrushSelectionChanged.HasListeners)
            {
                OnTileSetBrushSelectionChanged.Throw(new object[]
                {
                    gmtileSet,
                    brushSelection
                });
            }
        }
        
        /// <summary>
        /// Keeps the inheritance tool usable only when the bound layer has a parent tile layer.
        /// With no bound layer, the button stays active.
        /// </summary>
        protected void UpdateTileInheritanceActive()
        {
            // noParentTileLayer is true when the bound layer has no parent tile layer. The inheritance tool
            // then has nothing to inherit from, so its button is deactivated and, if it was
            // selected, the default tool is chosen.
            bool noParentTileLayer = this.m_boundLayer != null && (this.m_boundLayer.parent as SolbeTec.Resources.GMRTileLayer) == null;
            foreach (Button button in this.ButtonInstances)
            {
                // Only the first button whose layout name matches is updated.
                if (button.LayoutID != null && button.LayoutID.Name == RoomEditor_TileInheritanceTool.ToolButton_LayoutID)
                {
                    button.Deactivated = noParentTileLayer;
                    break;
                }
            }
            // A selected inheritance tool with nothing to inherit from is swapped for the default
            // tool.
            if (noParentTileLayer && this.SelectedTileTool is RoomEditor_TileInheritanceTool)
            {
                this.SelectToolDefaults(true);
            }
        }

        /// <summary>
        /// Pinch-to-zoom is turned off while a tool is in use and back on in OnToolEndUse, so
        /// gestures during painting do not zoom the room.
        /// </summary>
        protected void OnToolBeginUse(IRoomEditor_TileTool tool)
        {
            this.m_module.GetPanArea().AllowPinchToZoom = false;
        }

        protected void OnToolEndUse(IRoomEditor_TileTool tool)
        {
            this.m_module.GetPanArea().AllowPinchToZoom = true;
        }

        #endregion
    }
}
