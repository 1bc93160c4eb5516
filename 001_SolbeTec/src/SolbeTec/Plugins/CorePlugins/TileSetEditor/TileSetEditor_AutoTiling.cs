/*
 * Edits the auto-tile sets of a bound tile set. One layout frame per set is kept in a stacked list
 * inside a pan area, and each set's slot grid is drawn over that list. Mouse clicks and drags
 * become selection, slot assignment and reordering. Binding a tile set subscribes to its changes,
 * and an "autoTileSets" change grows or shrinks m_autotileSetGadgets so gadget i always shows
 * autoTileSets[i]. The selected set index and m_currentTile are shared state that every undoable
 * edit snapshots before and after, so undo and redo restore the selection. Scrolling to that tile
 * waits for the list's next layout pass.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins.TileSetEditor
{
    using TileSet = GMTileSet;

    /// <summary>
    /// Grid-based gadget whose member gadgets come from a named layout, so most fields stay null
    /// until the layout-created hook runs.
    /// </summary>
    internal class TileSetEditor_AutoTiling : Grid
    {
        /// <summary>
        /// Found by name when the layout is created; mouse, scroll and render handling all go
        /// through it, so it must exist before input arrives.
        /// </summary>
        private PanArea m_autotilePanArea;    // Pan Area to contain the AutoTileSets

        private StackPanel m_autotileList;    // Stack Panel holding the AutoTileSets

        /// <summary>
        /// Guide squares, the tile set's generated tile image and the invalid-tile marker;
        /// rendering draws nothing unless all three are loaded.
        /// </summary>
        protected TextureRef m_autotileguidetexture;
        protected TextureRef m_generatedtexture;
        protected TextureRef m_invalidtexture;

        /// <summary>
        /// Guid.Empty means no reorder undo action is open; the first reorder step of a drag opens
        /// one and the release closes it and resets this.
        /// </summary>
        private Guid m_dragUndoID;
        /// <summary>
        /// Set only by a left press that lands on an entry, so MouseMove can tell a drag from plain
        /// hovering and detect the release.
        /// </summary>
        private bool m_bMouseIsDown;

        /// <summary>
        /// Index into both TileSet.autoTileSets and m_autotileSetGadgets; -1 means no set is
        /// selected.
        /// </summary>
        private int m_selectedautotile;
        /// <summary>
        /// Slot within the selected set that the next tile pick writes to; MouseUpOnTileDisplay
        /// advances it after each write.
        /// </summary>
        private int m_currentTile;
        /// <summary>
        /// Earliest time the next drag reorder may happen; pushed forward by ListReorderDelay after
        /// a press and after each reorder step.
        /// </summary>
        private DateTime m_listNextReorderTime;
        /// <summary>
        /// Driven by the guide toggle button; when true the guide square is drawn over every slot,
        /// otherwise only over empty slots.
        /// </summary>
        private bool m_bShowGuideTiles;

        /// <summary>
        /// Created in the constructor and readonly, so the style and adjustment properties can read
        /// them before the layout exists.
        /// </summary>
        private readonly VerticalScrollBar m_vertScrollbar;
        private readonly HorizontalScrollBar m_horScrollbar;
        private readonly GUIBase m_cornerCover;

        /// <summary>
        /// Thrown with the selected GMAutoTileSet, or null when the selection is out of range,
        /// whenever the selected index changes.
        /// </summary>
        public WeakEvent<AutoTileSelected> OnAutoTileSetSelected;

        [CSS(Label = "guide_tile_image", Description = "the texture file path for the auto tile guide")]
        public string AutoTileGuideTextureFile
        {
            get
            {
                // Reports an empty path both when no reference exists and when the reference has
                // not resolved to a texture.
                if ((m_autotileguidetexture == null) || (m_autotileguidetexture.GetActualTexture() == null))
                    return "";

                return m_autotileguidetexture.GetActualTexture().ImageRef.filename;
            }

            set
            {
                // The style path is resolved before loading, and the update callback requests a
                // re-render once the image changes.
                TextureRef.UpdateTextureRef(GUIStyle.ResolveGUIPath(value), ref m_autotileguidetexture, AutoTile_ImageRefUpdated);
            }
        }

        protected string GeneratedTextureFile
        {
            set
            {
                // Used as given, without GUI path resolution; the tile set code passes an empty
                // string when no generated tile map is in use.
                TextureRef.UpdateTextureRef(value, ref m_generatedtexture, AutoTile_ImageRefUpdated);
            }
        }

        private Colour m_selectedTileHighlight;

        [CSS(Label = "selected_tile_highlight", Description = "the colour for highlighting the selected autotile tile")]
        public Colour SelectedTileHighlight
        {
            get
            {
                return m_selectedTileHighlight;
            }
            set
            {
                m_selectedTileHighlight = new Colour(value);
            }
        }

        private Colour m_selectedEntryHighlight;

        [CSS(Label = "selected_entry_highlight", Description = "the colour for highlighting the selected autotile entry")]
        public Colour SelectedEntryHighlight
        {
            get
            {
                return m_selectedEntryHighlight;
            }
            set
            {
                m_selectedEntryHighlight = new Colour(value);
            }
        }

        protected int TotalGeneratedTileColumns
        {
            get
            {
                if (m_generatedtexture == null)
                    return 0;

                // Each generated cell is a tile plus its border on both sides; a 256-pixel-wide
                // image with 16-pixel tiles and a border of 2 gives 256 / 20 = 12 columns. The
                // floor of 1 keeps the modulo and division in the renderer from dividing by zero
                // when the image is narrower than one cell.
                return Math.Max(1, m_generatedtexture.width / (m_tileset.tileWidth + m_tileset.out_tilehborder * 2));
            }
        }

        [CSS(Label = "invalid_tile_image", Description = "the texture file path for rendering an invalid tile index")]
        public string InvalidTileTexture
        {
            get
            {
                if ((m_invalidtexture == null) || (m_invalidtexture.GetActualTexture() == null))
                    return "";

                return m_invalidtexture.GetActualTexture().ImageRef.filename;
            }

            set
            {
                TextureRef.UpdateTextureRef(GUIStyle.ResolveGUIPath(value), ref m_invalidtexture, AutoTile_ImageRefUpdated);
            }
        }

        /// <summary>
        /// Pixel size of one square in the guide texture; it sets both the source rectangle size
        /// and how many guide squares fit in a row.
        /// </summary>
        [CSS(Label = "tile_guide_entry_size", Description = "the width/height of the tile guide texture's individual guide square size")]
        public int TileGuideEntrySize
        {
            get;
            set;
        }

        /// <summary>
        /// The Full and Transition guides sit at different heights in the same guide texture, and
        /// the renderer chooses between these two offsets by set length.
        /// </summary>
        [CSS(Label = "full_guide_y_offset", Description = "the y-offset within the texture AutoTileGuideTextureFile that the full type auto tiling guide starts")]
        public int TileGuideFullTypeOffset
        {
            get;
            set;
        }

        [CSS(Label = "transition_guide_y_offset", Description = "the y-offset within the texture AutoTileGuideTextureFile that the transition type auto tiling guide starts")]
        public int TileGuideTransitionTypeOffset
        {
            get;
            set;
        }

        private int m_tileDisplayBorderWidth;

        [CSS(Label = "tile_display_border_width", Description = "the width of the display entry")]
        public int TileDisplayBorderWidth
        {
            get
            {
                return m_tileDisplayBorderWidth;
            }
            set
            {
                // Every part of the cell pitch goes through a setter that recomputes
                // TileDisplayEntryTotalSize, so the pitch never goes stale.
                m_tileDisplayBorderWidth = value;
                UpdateTileDisplayEntryTotalSize();
            }
        }

        private int m_tileDisplayBorderHeight;
        [CSS(Label = "tile_display_border_height", Description = "the height of the display entry")]
        public int TileDisplayBorderHeight
        {
            get
            {
                return m_tileDisplayBorderHeight;
            }
            set
            {
                m_tileDisplayBorderHeight = value;
                UpdateTileDisplayEntryTotalSize();
            }
        }

        private GUIAlignmentInput m_tileDisplayEntrySize;
        [CSS(Label = "tile_display_size", Description = "the width/height of the display entry")]
        public GUIAlignmentInput TileDisplayEntrySize
        {
            get
            {
                return m_tileDisplayEntrySize;
            }
            set
            {
                // Only the value part of the alignment input is used, treated as pixels, when
                // sizing cells.
                m_tileDisplayEntrySize = value;
                UpdateTileDisplayEntryTotalSize();
            }
        }


        /// <summary>
        /// Pitch of one slot cell in the grid, the entry size plus the border on each axis; the
        /// defaults give 32 + 5 = 37 pixels both ways. Hit testing, scrolling, rendering and the
        /// sizing of each tile display all step by this value.
        /// </summary>
        private ipoint TileDisplayEntryTotalSize;

        /// <summary>
        /// Pixels the selected cell's background quad extends on every side, also kept as a margin
        /// above and left of a row when scrolling to it.
        /// </summary>
        [CSS(Label = "tile_display_highlight_size", Description = "the width/height of the current display entry highlight")]
        public int TileDisplayHighlightSize
        {
            get;
            set;
        }

        /// <summary>
        /// Slot n sits at row n / TileDisplayColumns and column n % TileDisplayColumns; it is an
        /// integer divisor in hit testing and scrolling, so it has to be positive.
        /// </summary>
        [CSS(Label = "tile_display_columns", Description = "the number of columns the Tile Display should use to show the Auto Tiles")]
        public int TileDisplayColumns
        {
            get;
            set;
        }

        protected TileSet m_tileset;
        public TileSet TileSet
        {
            get
            {
                return m_tileset;
            }
            set
            {
                // A re-render is requested even when the same tile set is assigned again.
                RequireRender = true;

                if (m_tileset != value)
                {
                    // The old tile set stops notifying this editor before the field is replaced,
                    // so changes to it no longer rebuild these gadgets.
                    if (m_tileset != null)
                        m_tileset.StopWatchingForChange(AutoTiling_OnChange);

                    m_tileset = value;

                    if (m_tileset != null)
                    {
                        // The generated texture follows the new tile set only when its adapter
                        // reports a generated map, and is cleared otherwise.
                        GeneratedTextureFile = m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ? m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";
                        // Runs the change handler directly so frames are built for the sets that
                        // already exist, before watching for later changes.
                        AutoTiling_OnChange(m_tileset, "autoTileSets");
                        m_tileset.StartWatchingForChange(AutoTiling_OnChange);
                    }
                    else
                        GeneratedTextureFile = "";
                }
            }
        }

        // this is not safe to use outside what's needed for TileSetEditorModule
        protected int SelectedAutoTileIndex
        {
            // Exposed only to derived code; external callers go through SelectAutoTileSet or
            // DeselectAutoTileSet.
            get
            {
                return m_selectedautotile;
            }
            set
            {
                // Only a real change re-renders, throws the selection event and restyles the
                // entries; assigning the same index does nothing.
                if (m_selectedautotile != value)
                {
                    RequireRender = true;
                    m_selectedautotile = value;
                    ThrowSelectedEvent();
                    UpdateEntryStyles();
                }
            }
        }

        [CSS(Label = "list_reorder_delay", Description = "the number of milliseconds that must elapse between list reordering (prevents the page scrolling as often)")]
        public int ListReorderDelay
        {
            get;
            set;
        }

        [CSS(Label = "vertical_scrollbar_style", Description = "Style applied to vertical scrollbar")]
        public string VerticalScrollbarStyleName
        {
            get
            {
                return m_vertScrollbar.StyleName;
            }
            set
            {
                // Null or empty style names are ignored, so a missing style entry keeps the
                // constructor's default style.
                if (m_vertScrollbar != null && !string.IsNullOrEmpty(value))
                {
                    m_vertScrollbar.StyleName = value;
                }
            }
        }

        [CSS(Label = "horizontal_scrollbar_style", Description = "Style applied to horizontal scrollbar")]
        public string HorizontalScrollbarStyleName
        {
            get
            {
                return m_horScrollbar.StyleName;
            }
            set
            {
                if (m_horScrollbar != null && !string.IsNullOrEmpty(value))
                {
                    m_horScrollbar.StyleName = value;
                }
            }
        }

        private float m_horizontalScrollBarAdjustAmount
        {
            get
            {
                // Extra pixels the horizontal scroll range gains while the vertical bar is shown,
                // so content under that bar can still be scrolled into view; zero when that bar is
                // disabled.
                if (!m_vertScrollbar.RequestDisabled)
                {
                    var adjust = m_vertScrollbar.OpposingAdjustment_ScrollArea;
                    if (adjust.mode != eGUIAlignmentMode.ePercent)
                    {
                        return adjust.value;
                    }

                    // A percentage adjustment is turned into pixels against the bar's parent
                    // dimension x; pixel adjustments are returned as they are.
                    return GUILayout.ConvertPercentageToPixel(adjust.value, m_vertScrollbar.ParentDimensions.x);
                }

                return 0.0f;
            }
        }

        private float m_verticalScrollBarAdjustAmount
        {
            get
            {
                // The same conversion for the vertical scroll range, taken from the horizontal
                // bar's opposing adjustment while that bar is enabled.
                if (!m_horScrollbar.RequestDisabled)
                {
                    var adjust = m_horScrollbar.OpposingAdjustment_ScrollArea;
                    if (adjust.mode != eGUIAlignmentMode.ePercent)
                    {
                        return adjust.value;
                    }

                    return GUILayout.ConvertPercentageToPixel(adjust.value, m_horScrollbar.ParentDimensions.x);
                }

                return 0.0f;
            }
        }

        private ModulePackage Module
        {
            get
            {
                // The owning module is reached through the parent window; without a parent window
                // owned by TileSetEditorModule this is null, and the change handler cannot create
                // entry layouts.
                var window = GetParentWindow();
                var plugin = (window != null ? window.Owner as TileSetEditorModule : null);
                if (plugin == null)
                    return null;

                return plugin.IDEPackage;
            }
        }

        public TileSetEditor_AutoTiling()
        {
            // Guid.Empty marks that no drag reorder is in progress.
            m_dragUndoID = Guid.Empty;
            m_autotileSetGadgets = new List<AutoTileSet>();
            // Starts with no selection, so rendering highlights nothing and scrolling goes to the
            // top.
            m_selectedautotile = -1;

            m_cornerCover = new GUIBase();

            // Set through the properties so each setter recomputes TileDisplayEntryTotalSize;
            // after the last of these the pitch is 37 by 37.
            TileDisplayEntrySize = new GUIAlignmentInput(32.0f, eGUIAlignmentMode.ePixel, true);
            TileDisplayBorderWidth = 5;
            TileDisplayBorderHeight = 5;
            TileDisplayColumns = 8;
            TileDisplayHighlightSize = 2;

            m_vertScrollbar = new VerticalScrollBar();
            m_vertScrollbar.StyleName = "window_scroll_bar_vertical";
            m_horScrollbar = new HorizontalScrollBar();
            m_horScrollbar.StyleName = "window_scroll_bar_horizontal";
            m_cornerCover.StyleName = "corner_cover";
            // The corner cover draws only its own styled content, filling the square where the two
            // scrollbars would overlap.
            m_cornerCover.OnRender += m_cornerCover.RenderContent;

            OnLayoutCreated += AutoTiling_OnLayoutCreated;
        }

        /// <summary>
        /// Finds the named gadgets in the created layout and wires mouse, scroll, render and button
        /// handlers; each gadget that is not found is left unwired.
        /// </summary>
        private void AutoTiling_OnLayoutCreated()
        {
            m_autotileList = FindGadget<StackPanel>("autotileset_list");
            m_autotilePanArea = FindGadget<PanArea>("autotile_panarea");

            if (null != m_autotileList)
            {
                // Tiles are drawn after the list renders its client area, so the grids appear on
                // top of the entry frames.
                m_autotileList.OnPostClientRender += AutoTiling_RenderTiles;
            }

            if (null != m_autotilePanArea)
            {
                m_autotilePanArea.OnMouseDown += AutoTiling_MouseDown;
                m_autotilePanArea.OnMouseMove += AutoTiling_MouseMove;
                m_autotilePanArea.OnScroll += Autotiling_OnScroll;

                // The cover and both scrollbars become children of the pan area, so they are laid
                // out and scrolled with it.
                m_autotilePanArea.AddGadget(m_cornerCover);
                m_autotilePanArea.AddGadget(m_vertScrollbar);
                m_autotilePanArea.AddGadget(m_horScrollbar);
            }

            // Each bar knows its opposite, so each can reserve space for the other through its
            // opposing adjustment.
            m_vertScrollbar.OpposingScrollBar = m_horScrollbar;
            m_horScrollbar.OpposingScrollBar = m_vertScrollbar;

            // After each layout pass of a bar, its current value is sent through
            // Autotiling_OnScroll to be clamped to the content.
            m_vertScrollbar.OnPostLayoutUpdate += AutoTiling_VerticalScroll;
            m_horScrollbar.OnPostLayoutUpdate += AutoTiling_HorizontalScroll;

            // Each button is optional; any that is missing from the layout simply gets no handler
            // and no shortcut.
            Button addFullAutoTileSetButton = FindGadget<Button>("add_fullautotileset_button");
            Button addTransitionAutoTileSetButton = FindGadget<Button>("add_transitionautotileset_button");
            Button deleteAutoTileSetButton = FindGadget<Button>("delete_autotileset_button");
            Button showAutoTileGuideButton = FindGadget<Button>("show_guide_tiles");

            if (addFullAutoTileSetButton != null)
            {
                addFullAutoTileSetButton.OnButtonClick += AddNewFullAutoTileSet;
            }
            if (addTransitionAutoTileSetButton != null)
            {
                addTransitionAutoTileSetButton.OnButtonClick += AddNewTransitionAutoTileSet;
            }
            if (deleteAutoTileSetButton != null)
            {
                deleteAutoTileSetButton.OnButtonClick += DeleteCurrentAutoTileSet;
            }
            if (showAutoTileGuideButton != null)
            {
                showAutoTileGuideButton.OnButtonStateChange += ShowAutoTileGuideStateChange;
            }

            // Shortcut registration waits for the window manager's next post-layout pass; the
            // handler removes itself first so it runs only once.
            WindowManager.OnPostLayout += delegate()
            {
                WindowManager.OnPostLayout.RemoveThis();
                RegisterKeyboardShortcuts();
            };


            // what a pain, but otherwise the manager will be null at this point in time ;(
            UpdateTileDisplayEntryTotalSize();
            // The slot cursor starts at the first slot of whatever set gets selected.
            m_currentTile = 0;
        }

        private void RegisterKeyboardShortcuts()
        {
            Button addFullAutoTileSetButton = FindGadget<Button>("add_fullautotileset_button");
            Button addTransitionAutoTileSetButton = FindGadget<Button>("add_transitionautotileset_button");
            Button deleteAutoTileSetButton = FindGadget<Button>("delete_autotileset_button");
            Button showAutoTileGuideButton = FindGadget<Button>("show_guide_tiles");
            // Shortcuts are scoped to the owning module, so the same bindings in another editor
            // instance do not collide.
            object window = FindOwnerModule();

            if (addFullAutoTileSetButton != null)
            {
                // Only buttons found in the layout are registered; the ids match the ones
                // UnregisterKeyboardShortcuts removes.
                KeyboardShortcutManager.RegisterButton("Tileset Editor", "autotile_add_full_set", addFullAutoTileSetButton, window);
            }
            if (addTransitionAutoTileSetButton != null)
            {
                KeyboardShortcutManager.RegisterButton("Tileset Editor", "autotile_add_transition_set", addTransitionAutoTileSetButton, window);
            }
            if (deleteAutoTileSetButton != null)
            {
                KeyboardShortcutManager.RegisterButton("Tileset Editor", "autotile_delete_set", deleteAutoTileSetButton, window);
            }
            if (showAutoTileGuideButton != null)
            {
                KeyboardShortcutManager.RegisterButton("Tileset Editor", "autotile_show_guide", showAutoTileGuideButton, window);
            }
        }

        public void UnregisterKeyboardShortcuts()
        {
            // All four ids are removed for the owner module, whether or not their buttons were
            // registered.
            object window = FindOwnerModule();
            KeyboardShortcutManager.UnregisterButton("Tileset Editor", "autotile_add_full_set", window);
            KeyboardShortcutManager.UnregisterButton("Tileset Editor", "autotile_add_transition_set", window);
            KeyboardShortcutManager.UnregisterButton("Tileset Editor", "autotile_delete_set", window);
            KeyboardShortcutManager.UnregisterButton("Tileset Editor", "autotile_show_guide", window);
        }

        private void UpdateTileDisplayEntryTotalSize()
        {
            // Entry size plus border on each axis; an entry of 32 with borders of 5 and 5 gives
            // (37, 37).
            TileDisplayEntryTotalSize = new ipoint(TileDisplayEntrySize.value + TileDisplayBorderWidth, TileDisplayEntrySize.value + TileDisplayBorderHeight);
        }

        public void AddNewFullAutoTileSet()
        {
            AddNewAutoTileSet(eAutoTileType.Full);
        }

        public void AddNewTransitionAutoTileSet()
        {
            AddNewAutoTileSet(eAutoTileType.Transition);
        }

        public void AddNewAutoTileSet(eAutoTileType _autoTileSetType)
        {
            // The whole add runs as one undoable action on the tile set, with selection snapshots
            // taken inside it.
            UndoManager.DoUndoableAction("Add AutoTile Set", m_tileset, delegate()
            {
                var undoState = CreateUndoActionData();

                var autotileset = new GMAutoTileSet();
                // The slot count is the enum value of the chosen type, and every slot starts at 0,
                // meaning empty.
                var count = (int)_autoTileSetType;
                var listEntries = new List<uint>(count);
                for (var i = 0; i < count; ++i)
                    listEntries.Add(0);

                autotileset.tiles = listEntries;

                // Generage a non-conflicting name
                var prefix = "autotile_";
                // The new name is one past the largest number found after the prefix; with
                // autotile_1, autotile_4 and grass present it becomes autotile_5, and with none it
                // stays autotile_1.
                var prefixLength = prefix.Length;
                var nameIndex = 1;
                foreach (var tileset in m_tileset.autoTileSets)
                {
                    var name = tileset.name;
                    // The length test skips a name that is exactly the prefix, which would leave
                    // an empty suffix to parse.
                    if (name.StartsWith(prefix) && prefixLength < name.Length)
                    {
                        var suffix = name.Substring(prefixLength);
                        // Suffixes that are not integers are ignored; a negative suffix cannot
                        // lower the index below 1 because of the Math.Max.
                        if (int.TryParse(suffix, out var parsedNumber))
                        {
                            nameIndex = Math.Max(nameIndex, parsedNumber + 1);                        
                        }
                    }
                }

                autotileset.name = prefix + nameIndex;
                // The new set records its owning tile set's id.
                autotileset.parent = m_tileset.id;

                // add to tileset
                var list = m_tileset.autoTileSets;
                list.Add(autotileset);

                // The mutated list is assigned back through the property rather than only changed
                // in place.
                m_tileset.autoTileSets = list;

                // need to update the current selection
                SelectedAutoTileIndex = list.Count - 1;
                // The new set is selected with its slot cursor on the first slot.
                m_currentTile = 0;

                // The new frame has no position until the list lays out again, so scrolling to it
                // waits for that one-shot handler.
                m_autotileList.OnPostLayoutUpdate += AutoTiling_AutoTileListLayoutUpdated;

                // The after-snapshot is taken inside the action, so redo restores the selection as
                // it stood right after the add.
                var redoState = CreateUndoActionData();
                UndoManager.CurrentAction.OnUndoActionComplete += delegate { RestoreState(undoState); };
                UndoManager.CurrentAction.OnRedoActionComplete += delegate { RestoreState(redoState); };
            });
        }

        public void DeleteCurrentAutoTileSet()
        {
            // Deleting needs both a selection and at least one frame; otherwise the button does
            // nothing and no undo action is recorded.
            if (SelectedAutoTileIndex >= 0 && m_autotileSetGadgets.Count > 0)
            {
                UndoManager.DoUndoableAction("Delete Auto Tile Set", m_tileset, delegate()
                {
                    var undoState = CreateUndoActionData();

                    var list = TileSet.autoTileSets;
                    var index = SelectedAutoTileIndex;
                    var autotileset = list[index];

                    // The set is removed from the model list before its own Delete is called.
                    list.RemoveAt(index);

                    TileSet.autoTileSets = list;

                    autotileset.Delete();

                    // update selected index
                    SelectedAutoTileIndex = Math.Min(index, m_autotileSetGadgets.Count - 1);
                    // Clamped against the gadget count; with two frames left, deleting at index 2
                    // gives Math.Min(2, 1) = 1, and with none left it gives -1, meaning no
                    // selection.
                    m_currentTile = 0;

                    // As with adding, scrolling to the new selection waits for the next layout
                    // pass of the list.
                    m_autotileList.OnPostLayoutUpdate += AutoTiling_AutoTileListLayoutUpdated;

                    var redoState = CreateUndoActionData();
                    UndoManager.CurrentAction.OnUndoActionComplete += delegate { RestoreState(undoState); };
                    UndoManager.CurrentAction.OnRedoActionComplete += delegate { RestoreState(redoState); };
                });
            }
        }

        public void DeselectAutoTileSet()
        {
            // The slot cursor is reset before the index, so the selection event fires with the
            // slot cursor already at 0.
            m_currentTile = 0;
            SelectedAutoTileIndex = -1;
            m_autotilePanArea.RequireRender = true;
        }

        /// <summary>
        /// The toggle only changes drawing, so no undo action is recorded.
        /// </summary>
        private void ShowAutoTileGuideStateChange(bool _state)
        {
            m_bShowGuideTiles = _state;
            m_autotilePanArea.RequireRender = true;
        }

        /// <summary>
        /// Selects the entry under a left click and the slot cell under it, scrolls that cell into
        /// view and arms a possible drag.
        /// </summary>
        private void AutoTiling_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (_buttons.HasFlag(eMouseButtons.Left))
            {
                // Converts the click into the pan area's child space, the scrolled content
                // coordinates that frame rectangles use.
                m_autotilePanArea.Style.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out var pointX, out var pointY);

                // Picks the first frame whose bottom lies below the click; -1 only when there are
                // no frames.
                var listPosition = GetListPosition(pointY);
                if (listPosition >= 0)
                {
                    SelectedAutoTileIndex = listPosition;

                    var choiceFrame = m_autotileSetGadgets[listPosition].Frame;
                    var scrollPanel = choiceFrame.FindGadget<ScrollPanel>("autotile_tile_display");

                    // Offsets of the click from the top-left of that entry's tile display, floored
                    // the same way the renderer places cells.
                    var colonTilePosition = (int)(pointX - Math.Floor(choiceFrame.RelativeContentRect.x + scrollPanel.RelativeContentRect.x));
                    var rowTilePosition = (int)(pointY - Math.Floor(choiceFrame.RelativeContentRect.y + scrollPanel.RelativeContentRect.y));

                    // Column from the cell pitch, clamped to the last column; with pitch 37 and 8
                    // columns, x = 100 gives column 2 and x = 400 gives min(10, 7) = 7.
                    var colonDivValue = Math.Min(colonTilePosition / TileDisplayEntryTotalSize.x, TileDisplayColumns - 1);

                    var currentAutoTileSetLength = TileSet.autoTileSets[listPosition].tiles.Count;
                    // Row count of the grid; a 20-slot set with 8 columns has ceil(20 / 8) = 3
                    // rows, so the row is clamped to 2.
                    var childLength = (int)Math.Ceiling((float)currentAutoTileSetLength / (float)TileDisplayColumns);
                    var rowDivValue = Math.Min(rowTilePosition / TileDisplayEntryTotalSize.y, childLength - 1);
                    // The final clamp catches clicks past the last slot of a short last row; with
                    // 20 slots, row 2 and column 7 gives 23, clamped to 19. It also turns a click
                    // left of or above the grid into slot 0.
                    m_currentTile = MathHelper.Clamp(rowDivValue * TileDisplayColumns + colonDivValue, 0, currentAutoTileSetLength - 1);

                    // The drag is armed only after a hit, so presses outside any entry never start
                    // a reorder.
                    m_bMouseIsDown = true;
                    AutoTiling_ScrollToTile(SelectedAutoTileIndex, m_currentTile);

                    // The first reorder step is held back for one ListReorderDelay, so a plain
                    // click does not move the set.
                    m_listNextReorderTime = DateTime.Now.AddMilliseconds(ListReorderDelay);
                    m_autotilePanArea.RequireRender = true;
                }
            }
        }

        /// <summary>
        /// While the left button stays down after a hit, the drag moves the selected set one place
        /// at a time; when the button is no longer reported, the drag ends.
        /// </summary>
        private void AutoTiling_MouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (_buttons.HasFlag(eMouseButtons.Left) && m_bMouseIsDown)
            {
                m_autotilePanArea.Style.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out var pointX, out var pointY);

                int index;
                // Above the visible page the target is one place up, and below it one place down,
                // so holding the cursor past an edge keeps stepping toward that edge.
                if (pointY < m_autotilePanArea.VerticalScrollValue)
                {
                    index = SelectedAutoTileIndex - 1;
                }
                else if (pointY > m_autotilePanArea.VerticalScrollValue + m_autotilePanArea.VerticalPageSize)
                {
                    index = SelectedAutoTileIndex + 1;
                }
                else
                {
                    // Inside the page, the target comes from the frame midpoints under the cursor.
                    index = GetNewDragListPosition(pointY);
                }

                // A step needs both a different target and an elapsed delay, so a long drag moves
                // at most one place per ListReorderDelay milliseconds.
                if (index != SelectedAutoTileIndex && m_listNextReorderTime < DateTime.Now)
                {
                    // Start a new reordering undo action
                    if (m_dragUndoID == Guid.Empty)
                    {
                        // firstly store the current state
                        var dragUndoList = new List<ResourceBase>() { m_tileset };
                        dragUndoList.AddRange(m_tileset.autoTileSets);
                        // The first step of a drag opens an undo action over the tile set and
                        // every auto-tile set, since reordering touches them all.
                        m_dragUndoID = UndoManager.StartUndoableAction("Reorder Auto Tile Sets", dragUndoList);
                        // The undo snapshot is taken before the first move, so undo restores the
                        // selection as it stood before the drag.
                        var undo = CreateUndoActionData();
                        UndoManager.CurrentAction.OnUndoActionComplete += delegate { RestoreState(undo); };
                    }

                    // only top index is out of bounds:
                    index = Math.Max(index, 0);

                    // Only the sign of the difference is used, so each step moves one place even
                    // when the target is further away.
                    AutoTiling_ReorderAutoTileEntries(index - SelectedAutoTileIndex);
                    m_autotilePanArea.RequireRender = true;
                }
            }
            else if (m_bMouseIsDown)
            {
                // A drag that never reordered anything opened no undo action, so there is nothing
                // to close.
                if (m_dragUndoID != Guid.Empty)
                {
                    // The redo snapshot is added only now, so redo restores the selection as it
                    // stood after the last step of the drag.
                    var redoState = CreateUndoActionData();
                    UndoManager.CurrentAction.OnRedoActionComplete += delegate { RestoreState(redoState); };

                    UndoManager.EndUndoableAction(m_dragUndoID);
                    m_dragUndoID = Guid.Empty;
                }

                // Clearing the flag ends the drag, so later moves without a fresh press are
                // ignored.
                m_bMouseIsDown = false;
                m_autotilePanArea.RequireRender = true;
            }
        }

        /// <summary>
        /// Clamps each scroll of the pan area to its content and shows the corner cover only while
        /// both bars are enabled; rotation scrolls are ignored.
        /// </summary>
        private void Autotiling_OnScroll(eGUIDirection _scrollDirection, float _scrollValue)
        {
            if (_scrollDirection != eGUIDirection.Rotate)
            {
                if (!m_horScrollbar.RequestDisabled && !m_vertScrollbar.RequestDisabled)
                {
                    m_cornerCover.RequestDisabled = false;
                }
                else
                {
                    m_cornerCover.RequestDisabled = true;
                }

                // The list's content rectangle gives the full scrollable width and height.
                rect contentArea = m_autotileList.RelativeContentRect;

                float value = _scrollValue;
                if (_scrollDirection == eGUIDirection.Horizontal)
                {
                    // The upper bound is content size minus page size plus room for the opposite
                    // bar; content 500, page 300 and no bar room allow 0 to 200, so a request of
                    // 250 becomes 200.
                    value = MathHelper.Clamp(_scrollValue, 0.0f, contentArea.w - m_autotilePanArea.HorizontalPageSize + m_horizontalScrollBarAdjustAmount);
                }
                else if (_scrollDirection == eGUIDirection.Vertical)
                {
                    value = MathHelper.Clamp(_scrollValue, 0.0f, contentArea.h - m_autotilePanArea.VerticalPageSize + m_verticalScrollBarAdjustAmount);
                }

                // The pan area is scrolled again only when clamping changed the value; a value
                // already in range is left alone.
                if (_scrollValue != value)
                {
                    m_autotilePanArea.Scroll(_scrollDirection, value);
                    m_autotilePanArea.RequireRender = true;
                }
            }
        }

        private void AutoTiling_VerticalScroll(bool _updated, rect _contentArea, rect _clipArea)
        {
            // Runs after each layout of the vertical bar, so its value is clamped the same way as
            // a direct scroll.
            Autotiling_OnScroll(eGUIDirection.Vertical, m_vertScrollbar.VerticalScrollValue);
        }

        private void AutoTiling_HorizontalScroll(bool _updated, rect _contentArea, rect _clipArea)
        {
            Autotiling_OnScroll(eGUIDirection.Horizontal, m_horScrollbar.HorizontalScrollValue);
        }

        private void AutoTiling_ReorderAutoTileEntries(int _dragDirection)
        {
            // The target is one place from the current selection in the direction of the sign;
            // zero counts as up.
            int index = SelectedAutoTileIndex;
            if (_dragDirection > 0)
            {
                ++index;
            }
            else
            {
                --index;
            }

            var list = TileSet.autoTileSets;
            // A target outside the list leaves the order untouched, which is what stops a drag at
            // either end.
            if (index >= 0 && index < list.Count)
            {
                var autotile = list[SelectedAutoTileIndex];
                list.RemoveAt(SelectedAutoTileIndex);

                // The field is written directly rather than through the property, so no selection
                // event fires and entry styles are not refreshed here.
                m_selectedautotile = index;

                list.Insert(index, autotile);

                // The reordered list is assigned back through the property.
                m_tileset.autoTileSets = list;

                // Each step restarts the delay, so the next step waits another ListReorderDelay.
                m_listNextReorderTime = DateTime.Now.AddMilliseconds(ListReorderDelay);

                AutoTiling_ScrollToTile(SelectedAutoTileIndex, m_currentTile);
            }
        }

        /// <summary>
        /// Maps a child-space y to the entry containing it by scanning frames top to bottom.
        /// </summary>
        private int GetListPosition(float _mousey)
        {
            int count = m_autotileSetGadgets.Count;
            for (int i = 0; i < count; ++i)
            {
                var frame = m_autotileSetGadgets[i].Frame;
                rect rect = frame.RelativeContentRect;
                // Only bottoms are compared, so a y above the first frame still maps to entry 0.
                if (_mousey < rect.bottom)
                {
                    return i;
                }
            }
            // Below every frame the last entry is returned; with no frames this is -1, which the
            // mouse handler ignores.
            return count - 1;
        }

        /// <summary>
        /// Finds where the dragged entry would land if dropped at this y, using frame midpoints so
        /// the swap happens halfway across a neighbour.
        /// </summary>
        private int GetNewDragListPosition(float _mousey)
        {
            int count = m_autotileSetGadgets.Count;
            for (int i = 0; i < count; ++i)
            {
                var frame = m_autotileSetGadgets[i].Frame;
                rect rect = frame.RelativeContentRect;
                // The first frame whose midpoint lies below the cursor decides the slot.
                if (_mousey < (rect.top + rect.bottom) * 0.5)
                {
                    // indices higher than the selected autotile index
                    // mean a smaller choice in the list
                    if (i > SelectedAutoTileIndex)
                    {
                        // Frames after the selection move up by one once the selection is taken
                        // out, so their index is reduced by one; with set 1 selected, a cursor
                        // above the midpoint of frame 3 gives 2.
                        return i - 1;
                    }

                    return i;
                }
            }

            // greater or equal to length
            return count - 1;
        }

        // tiledisplay usercallback due to being unable to track the childframe with the given defaulttileset
        public void MouseUpOnTileDisplay(uint _tileValue)
        {
            // Writes a picked tile into the selected set's current slot and moves the cursor to
            // the next slot, so repeated picks fill the set in order.
            if (SelectedAutoTileIndex >= 0)
            {
                var autotileset = TileSet.autoTileSets[SelectedAutoTileIndex];
                int autoTileSetLength = autotileset.tiles.Count;

                // Once the cursor has passed the last slot, further picks are ignored until a slot
                // is chosen again; with 4 slots, writing slot 3 leaves the cursor at 4 and the
                // next pick does nothing.
                if (m_currentTile < autoTileSetLength)
                {
                    // The action is recorded on the auto-tile set itself, not on the tile set.
                    UndoManager.DoUndoableAction("Set Auto Tile", autotileset, delegate()
                    {
                        var undoState = CreateUndoActionData();

                        var list = autotileset.tiles;
                        // The tile list is taken, changed and assigned back through the property.
                        list[m_currentTile] = _tileValue;
                        autotileset.tiles = list;

                        // The cursor advances inside the action, so the redo snapshot taken below
                        // already holds the next slot.
                        m_currentTile++;

                        // I really don't want to start auto scrolling after undo / redo actions,
                        // or when a clicking the array directly :/ Only while dragging the mouse is acceptible
                        if (m_currentTile < autoTileSetLength)
                        {
                            AutoTiling_ScrollToTile(SelectedAutoTileIndex, m_currentTile);
                        }

                        var redoState = CreateUndoActionData();
                        UndoManager.CurrentAction.OnUndoActionComplete += delegate { RestoreState(undoState); };
                        UndoManager.CurrentAction.OnRedoActionComplete += delegate { RestoreState(redoState); };

                        // A single changed tile can change the set's validity, so only its entry
                        // style is refreshed.
                        UpdateEntryStyle(SelectedAutoTileIndex, autotileset);
                    });

                    // Runs after the action, so the pan area redraws with the new tile.
                    m_autotilePanArea.RequireRender = true;
                }
            }
        }

        /// <summary>
        /// Selection snapshot stored by undo and redo handlers: the selected set index and the slot
        /// cursor.
        /// </summary>
        internal struct AutoTiling_UndoActionData
        {
            public int ListPosition;
            public int TilePosition;
        }

        private AutoTiling_UndoActionData CreateUndoActionData()
        {
            // Captures the live values at this moment, so the before and after snapshots of one
            // action differ.
            return new AutoTiling_UndoActionData()
            {
                ListPosition = SelectedAutoTileIndex,
                TilePosition = m_currentTile,
            };
        }

        private void RestoreState(AutoTiling_UndoActionData _stateValues)
        {
            // Goes through the property, so a restored selection also throws the selection event.
            SelectedAutoTileIndex = _stateValues.ListPosition;
            m_currentTile = _stateValues.TilePosition;
            // Scrolling to the restored tile waits for the list's next layout, since undo may just
            // have rebuilt the frames.
            m_autotileList.OnPostLayoutUpdate += AutoTiling_AutoTileListLayoutUpdated;

            m_autotilePanArea.RequireRender = true;
            // Styles are refreshed even when the index did not change, since undo may have changed
            // a set's tiles.
            UpdateEntryStyles();
        }

        public override void BindModelObject(IChangeable _obj)
        {
            // Anything that is not a GMTileSet becomes null, which unbinds the current tile set.
            TileSet = _obj as GMTileSet;
        }

        public override void UnbindModelObject()
        {
            // The tile set is cleared first, so the change subscription is removed before the base
            // class unbinds.
            TileSet = null;
            base.UnbindModelObject();
        }

        /// <summary>
        /// Pairs an entry frame with its tile display scroll panel, found inside the frame by name.
        /// </summary>
        internal struct AutoTileSet
        {
            public GUIBase Frame;
            public ScrollPanel TileDisplay;
        }

        // so that when we use this for transition tiles, we can show a larger list
        // of tiles
        private List<AutoTileSet> m_autotileSetGadgets;

        private void AutoTiling_AutoTileListLayoutUpdated(bool _updated, rect _contentArea, rect _clipArea)
        {
            // Removes itself first, so each registration scrolls once after the next layout, when
            // frame rectangles are current.
            m_autotileList.OnPostLayoutUpdate.RemoveThis();
            AutoTiling_ScrollToTile(SelectedAutoTileIndex, m_currentTile);
        }

        /// <summary>
        /// Scrolls the pan area so the given slot of the given entry is visible, moving as little
        /// as the rules below allow.
        /// </summary>
        private void AutoTiling_ScrollToTile(int _listPosition, int _tilePosition)
        {
            // With no frames there is nothing to align to, so the scroll stays where it is.
            if (m_autotileSetGadgets.Count == 0)
                return;

            rect list_contentArea = m_autotileList.RelativeContentRect;
            float scale = m_autotilePanArea.Style.Layout.ClipScale;

            float verticalDelta = m_verticalScrollBarAdjustAmount;
            float horizontalDelta = m_horizontalScrollBarAdjustAmount;

            // Largest scroll on each axis: content size minus page size plus room for the opposite
            // bar.
            float maxScrollVertical = list_contentArea.h - m_autotilePanArea.VerticalPageSize + verticalDelta;
            float maxScrollHorizontal = list_contentArea.w - m_autotilePanArea.HorizontalPageSize + horizontalDelta;

            // Grid cell of the slot; slot 18 with 8 columns is row 2, column 2.
            int rowPosition = _tilePosition / TileDisplayColumns;
            int colPosition = _tilePosition % TileDisplayColumns;

            // Starts from the current scroll clamped to the range, so an entry already in view
            // leaves the scroll unchanged.
            float newScrollVertical = MathHelper.Clamp(m_autotilePanArea.VerticalScrollValue, 0.0f, maxScrollVertical);
            float newScrollHorizontal = MathHelper.Clamp(m_autotilePanArea.HorizontalScrollValue, 0.0f, maxScrollHorizontal);

            if (_listPosition == -1)
            {
                // when no selection, just show top
                newScrollVertical = 0.0f;
                m_autotilePanArea.Scroll(eGUIDirection.Horizontal, 0.0f); // always just go back
            }
            else
            {
                // The list position indexes the gadget list directly, so it must be below its
                // count.
                var child = m_autotileSetGadgets[_listPosition].Frame;
                var childScroll = m_autotileSetGadgets[_listPosition].TileDisplay;

                rect child_contentArea = child.RelativeContentRect;
                rect childScroll_contentArea = childScroll.RelativeContentRect;

                // True when the page is shorter than the entry's frame.
                bool canShowAllInSinglePage = m_autotilePanArea.VerticalPageSize < child_contentArea.h;

                // work out where to show the selected tile

                // work out where the new tile is, positioned in the middle of the row (well, top-ish of)
                // if it's already on screen, then no new scroll!

                // in vertical space
                float beginSelectionTopVertical = Math.Max(child_contentArea.y + childScroll_contentArea.y - TileDisplayHighlightSize, 0.0f);
                // Scroll value that would put the bottom of the entry at the bottom of the page,
                // capped at the maximum.
                float endSelectionTopVertical = Math.Min(child_contentArea.bottom - m_autotilePanArea.VerticalPageSize + verticalDelta, maxScrollVertical);

                // First the entry is aligned: to its top when the page is shorter than the frame
                // or the entry starts at or above the current scroll, otherwise to its bottom when
                // that position lies at or past the current scroll.
                if (canShowAllInSinglePage || beginSelectionTopVertical <= m_autotilePanArea.VerticalScrollValue)
                {
                    // beginning of the list is already equal or less than the top
                    newScrollVertical = beginSelectionTopVertical;
                }
                else if (endSelectionTopVertical >= m_autotilePanArea.VerticalScrollValue)
                {
                    // end of the list is already equal or greater than the top
                    newScrollVertical = endSelectionTopVertical;
                }

                // precise row
                float beginRowTop = Math.Max(child_contentArea.y + childScroll_contentArea.y - TileDisplayHighlightSize + rowPosition * TileDisplayEntryTotalSize.y, 0.0f);
                // Then the row decides: with the entry at y 100, a display offset of 20, highlight
                // 2, pitch 37, row 3 and page 300, the row top is 229 and the bottom-aligned value
                // is 100 + 20 + 148 - 300 = -32.
                float endRowTop = Math.Min(child_contentArea.y + childScroll_contentArea.y + ((rowPosition + 1) * TileDisplayEntryTotalSize.y) - m_autotilePanArea.VerticalPageSize, maxScrollVertical);

                // From a scroll of 150 neither test passes for that row, because 229 > 150 and -32
                // < 150, so the scroll stays put while the row sits at 229 to 266 inside the
                // visible 150 to 450.
                if (beginRowTop <= newScrollVertical)
                {
                    newScrollVertical = beginRowTop;
                }
                else if (endRowTop > newScrollVertical)
                {
                    newScrollVertical = endRowTop;
                }

                // in horizontal space
                // work out where in world space it first starts, and ends, with some extra overlap padding for selection highlights
                float begin_column = Math.Max(child_contentArea.x + childScroll_contentArea.x - TileDisplayHighlightSize + colPosition * TileDisplayEntryTotalSize.x, 0.0f);
                // The same test on columns, keeping the highlight margin left of the cell and the
                // opposite bar's room at the right edge.
                float end_column = Math.Min(child_contentArea.x + childScroll_contentArea.x + ((colPosition + 1) * TileDisplayEntryTotalSize.x) - m_autotilePanArea.HorizontalPageSize + horizontalDelta, maxScrollHorizontal);

                if (begin_column < m_autotilePanArea.HorizontalScrollValue)
                {
                    newScrollHorizontal = begin_column;
                }
                else if (end_column > m_autotilePanArea.HorizontalScrollValue)
                {
                    newScrollHorizontal = end_column;
                }
            }

            // Vertical and horizontal are applied separately, each with its own computed value.
            m_autotilePanArea.Scroll(eGUIDirection.Vertical, newScrollVertical);

            // reset horizontal
            m_autotilePanArea.Scroll(eGUIDirection.Horizontal, newScrollHorizontal);
        }

        /// <summary>
        /// Draws every slot of every set over the list: a background cell, the assigned tile or an
        /// invalid marker, and the guide square where needed.
        /// </summary>
        private void AutoTiling_RenderTiles(TimeSpan _delta, rect _renderArea)
        {
            // must have a tileset currently bound to us, may not get this for a bit
            // until the window is bound
            if (TileSet == null || TileSet.autoTileSets.Count == 0)
                return;

            // Drawing needs the tile set and all three textures; if any of them is missing,
            // nothing is drawn.
            if (m_tileset != null)
            {
                if (m_autotileguidetexture != null &&
                    m_generatedtexture != null &&
                    m_invalidtexture != null)
                {
                    // Each builder's capacity grows with the number of sets.
                    int primitiveNumber = 282 * m_autotileSetGadgets.Count;

                    // build all the primitives
                    PrimitiveBuilder bgPrimitives = new PrimitiveBuilder(ePrimType.TriList, null, VertexFormat.Standard2D_NoTexture, primitiveNumber, "TileSetEditor_AutoTiling Coloured Quads");
                    // One builder per texture, plus an untextured one for backgrounds, so each
                    // group is batched and flushed on its own.
                    PrimitiveBuilder objPrimitives = new PrimitiveBuilder(ePrimType.TriList, m_generatedtexture, VertexFormat.Standard2D, primitiveNumber, "TileSetEditor_Autotiling Selected Tiles");
                    PrimitiveBuilder guidePrimitives = new PrimitiveBuilder(ePrimType.TriList, m_autotileguidetexture, VertexFormat.Standard2D, primitiveNumber, "TileSetEditor_Autotiling Guide Tiles");
                    PrimitiveBuilder invalidPrimitives = new PrimitiveBuilder(ePrimType.TriList, m_invalidtexture, VertexFormat.Standard2D, primitiveNumber, "TileSetEditor_Autotiling Invalid Tiles");

                    Colour colour;
                    Colour colour_Highlight = SelectedTileHighlight;
                    Colour colour_Background = TileSetEditorModule.TileSetEditorSettings.AutoTilingTileBackgroundColour;

                    // Columns of the generated image, used to find each tile's cell in it.
                    int columns = TotalGeneratedTileColumns;
                    int tilewidth = m_tileset.tileWidth;
                    int tileheight = m_tileset.tileHeight;
                    int tilehspacing = m_tileset.out_tilehborder;
                    int tilevspacing = m_tileset.out_tilevborder;
                    int totaltilewidth = tilewidth + tilehspacing * 2;
                    int totaltileheight = tileheight + tilevspacing * 2;
                    int tilecount = (int)m_tileset.tile_count;
                    int x, y;

                    // Source rectangle of one tile inside its bordered cell; only x and y change
                    // per tile.
                    rect texrect = new rect(tilehspacing, tilevspacing, tilewidth, tileheight, true);

                    // do the dimensions for the new tile size
                    float newscale = CalculateNewTileDisplayScale();
                    // Tiles are scaled uniformly to fit the entry; an entry of 32 and 16 by 24
                    // tiles gives min(2, 1.333) = 1.333, so 21.3 by 32.
                    float newwidth = (tilewidth * newscale);
                    float newheight = (tileheight * newscale);

                    // position values to place the tile
                    rect temporaryrect = new rect(0.0f, 0.0f, newwidth, newheight, true);

                    // The whole invalid texture is used as the source region.
                    rect tileminirect = m_invalidtexture != null ? new rect(0.0f, 0.0f, m_invalidtexture.width, m_invalidtexture.height, false) : new rect();

                    // what value's left over to offset the tile
                    float xoffset = (TileDisplayEntrySize.value - temporaryrect.w) * 0.5f;
                    // Centres the scaled tile in the entry; the example above gives xoffset (32 -
                    // 21.3) / 2 = 5.3 and yoffset 0.
                    float yoffset = (TileDisplayEntrySize.value - temporaryrect.h) * 0.5f;

                    // where in the image to find the guide type
                    int guideTypesPerRow = m_autotileguidetexture.width / TileGuideEntrySize;

                    // Only x and y of this guide source rectangle change per slot.
                    rect guideRect = new rect(0, 0, TileGuideEntrySize, TileGuideEntrySize, true);

                    // now, go through each autotile set and draw the shit
                    int totalCount = m_autotileSetGadgets.Count;
                    for (int i = 0; i < totalCount; ++i)
                    {
                        var frame = m_autotileSetGadgets[i].Frame;
                        // regardless, the area for a scrollpanel is always the full size of the frame
                        var tiledisplayrect = m_autotileSetGadgets[i].TileDisplay.RelativeContentRect;
                        // Top-left of this entry's tile display in list space, floored the same
                        // way the click handler floors its offsets.
                        x = (int)Math.Floor(frame.RelativeContentRect.x + tiledisplayrect.x);
                        y = (int)Math.Floor(frame.RelativeContentRect.y + tiledisplayrect.y);

                        // The gadget index and the model index must agree, which the change
                        // handler maintains.
                        var autotileSetTiles = TileSet.autoTileSets[i].tiles;

                        if (autotileSetTiles != null)
                        {
                            int listLength = autotileSetTiles.Count;

                            // now look for the offset matching the right type
                            int guideOffset = 0;
                            // The guide block is chosen by list length; a length matching neither
                            // type uses offset 0.
                            if (listLength == (int)eAutoTileType.Full)
                            {
                                guideOffset = TileGuideFullTypeOffset;
                            }
                            else if (listLength == (int)eAutoTileType.Transition)
                            {
                                guideOffset = TileGuideTransitionTypeOffset;
                            }

                            int childLength = (int)Math.Ceiling((float)listLength / (float)TileDisplayColumns);
                            for (int c = 0; c < TileDisplayColumns; ++c)
                            {
                                for (int r = 0; r < childLength; ++r)
                                {
                                    // Slot number from column and row; the loops cover full rows,
                                    // so cells past the end of a short last row are skipped.
                                    int thisTileNumber = c + r * TileDisplayColumns;
                                    if (thisTileNumber < listLength)
                                    {
                                        // render the selected tile differently
                                        bool selectedTile = SelectedAutoTileIndex == i && m_currentTile == thisTileNumber;

                                        // just reorder into rows/columns
                                        temporaryrect.x = x + xoffset + c * TileDisplayEntryTotalSize.x;
                                        // Cells step by the pitch, so each slot lands in the cell
                                        // that hit testing maps back to it.
                                        temporaryrect.y = y + yoffset + r * TileDisplayEntryTotalSize.y;

                                        colour = selectedTile ? colour_Highlight : colour_Background;
                                        int highlightSize = selectedTile ? TileDisplayHighlightSize : 0;
                                        // Every slot gets a background quad; the selected slot's
                                        // quad is larger by the highlight size on each side, so
                                        // the highlight shows as a frame.
                                        Scene.DrawQuad(temporaryrect.x - highlightSize, temporaryrect.y - highlightSize, temporaryrect.w + 2 * highlightSize, temporaryrect.h + 2 * highlightSize, colour, bgPrimitives);

                                        // The stored slot value is reduced to a tile index through
                                        // TileMap; 0 means empty, and any index above the tile
                                        // count draws the invalid marker.
                                        var tileNum = (int)TileMap.GetTileIndex(autotileSetTiles[thisTileNumber]);
                                        // sanity, must be referencing tile 0 or a tile in the range of the tilemap
                                        if (tileNum > tilecount)
                                        {
                                            // invalid, draw the generic invalid logo
                                            Scene.DrawTexturedQuadRegion(m_invalidtexture, temporaryrect, tileminirect, null, invalidPrimitives);
                                        }
                                        else if (tileNum > 0)
                                        {
                                            // we can reference the current texture, render away!
                                            // texrect has constant x,(y) offset of the hborder and vspacing
                                            int tileCol = (tileNum % columns);
                                            // Cell of the tile in the generated image; with 12
                                            // columns, tile 14 is column 2, row 1, so with
                                            // 16-pixel tiles and a border of 2 the source x is 2 +
                                            // 2 * 20 = 42.
                                            int tileRow = (tileNum / columns);
                                            texrect.x = tilehspacing + tileCol * totaltilewidth;
                                            texrect.y = tilevspacing + tileRow * totaltileheight;

                                            Scene.DrawTexturedQuadRegion(m_generatedtexture, temporaryrect, texrect, null, objPrimitives);
                                        }


                                        // render the guide if asked, or if the tile is referencing nothing (null)
                                        if (m_bShowGuideTiles || tileNum == 0)
                                        {
                                            // guideRect defines the size of the tiles inside the autotile guide
                                            guideRect.x = (thisTileNumber % guideTypesPerRow) * TileGuideEntrySize;
                                            // Guide square for this slot; with a 256-wide guide
                                            // and 32-pixel squares there are 8 per row, so slot 10
                                            // reads from x 64, y 32 plus the type offset.
                                            guideRect.y = (thisTileNumber / guideTypesPerRow) * TileGuideEntrySize + guideOffset;

                                            Scene.DrawTexturedQuadRegion(m_autotileguidetexture, temporaryrect, guideRect, null, guidePrimitives);
                                        }
                                    }
                                }// end foreach child
                            }// end foreach column
                        }// end if valid tile set
                    }// end foreach autotile child

                    // Closing each builder submits its batch; backgrounds go first so the tiles
                    // and guides appear over them.
                    bgPrimitives.End();
                    objPrimitives.End();
                    invalidPrimitives.End();
                    guidePrimitives.End();
                }// end if valid texture
            }// end if tileset
        }

        /// <summary>
        /// Reacts to changes on the bound tile set: a changed source image reloads the generated
        /// texture, and a changed set list resizes and rebinds the entry frames.
        /// </summary>
        public void AutoTiling_OnChange(object _sender, string _property)
        {
            // Notifications from any other sender are ignored.
            if (_sender == TileSet)
            {
                if (_property == "spriteId" || _property == "generated_map")
                {
                    GeneratedTextureFile = TileSet.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ? TileSet.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";
                }
                else if (_property == "autoTileSets")
                {
                    // resize the internal gadget holding structure
                    var autoTileSets = TileSet.autoTileSets;
                    // The number of frames is brought up or down to match the number of model sets
                    // before any frame is rebound.
                    int autoTileSetCount = TileSet.autoTileSets.Count;
                    int gadgetCount = m_autotileSetGadgets.Count;

                    // needs more gadgets
                    if (autoTileSetCount > gadgetCount)
                    {
                        while (gadgetCount < autoTileSetCount)
                        {
                            // Each missing set gets a frame made from the entry layout; this
                            // depends on Module, so it needs the owning module to be reachable.
                            var layout = Module.WindowManager.CreateLayout("TileSetEditor_AutoTileEntry");
                            if (layout != null && layout[0] is GUIBase)
                            {
                                GUIBase choiceframe = (GUIBase)layout[0];

                                var scrollable = choiceframe.FindGadget<ScrollPanel>("autotile_tile_display");
                                AutoTileSet current = new AutoTileSet() { Frame = choiceframe, TileDisplay = scrollable };

                                m_autotileSetGadgets.Add(current);
                                // New frames are appended to the list in order, so gadget i lines
                                // up with autoTileSets[i].
                                m_autotileList.AddChildGadget(m_autotileSetGadgets[gadgetCount].Frame);

                                // The display is as wide as a full grid row; 8 columns at pitch 37
                                // give 296 pixels.
                                current.TileDisplay.Width = new GUIAlignmentInput(TileDisplayColumns * TileDisplayEntryTotalSize.x, eGUIAlignmentMode.ePixel);
                                // Its height is the row count times the pitch; 20 slots in 8
                                // columns give 3 rows, or 111 pixels.
                                int childLength = (int)Math.Ceiling((float)autoTileSets[gadgetCount].tiles.Count / (float)TileDisplayColumns);
                                scrollable.Height = new GUIAlignmentInput(childLength * TileDisplayEntryTotalSize.y, eGUIAlignmentMode.ePixel);

                                gadgetCount++;
                            }
                        }
                    }
                    else if (gadgetCount > autoTileSetCount)
                    {
                        // needs less structure
                        while (gadgetCount > autoTileSetCount)
                        {
                            gadgetCount--;
                            // Extra frames are destroyed from the end, so the frames that remain
                            // keep their indices.
                            m_autotileSetGadgets[gadgetCount].Frame.Destroy();
                            m_autotileSetGadgets.RemoveAt(gadgetCount);
                        }
                    }

                    // currently wipes frames and bindings on everything => that's completely uneccessary

                    for (int i = 0; i < gadgetCount; ++i)
                    {
                        // for now, necesitates full column update
                        var childLength = (int)Math.Ceiling((float)TileSet.autoTileSets[i].tiles.Count / (float)TileDisplayColumns);
                        // Every frame is re-heighted and rebound, so reordering, adding or
                        // deleting shows the right set in each row.
                        m_autotileSetGadgets[i].TileDisplay.Height = new GUIAlignmentInput(childLength * TileDisplayEntryTotalSize.y, eGUIAlignmentMode.ePixel);
                        m_autotileSetGadgets[i].Frame.BindModelObject(TileSet.autoTileSets[i]);
                    }

                    m_autotilePanArea.RequireRender = true;
                }

                // Runs for every tile set notification, so validity styles follow tile count
                // changes as well.
                UpdateEntryStyles();
            }
        }

        private float CalculateNewTileDisplayScale()
        {
            // how big to make the tiles
            float widthScalar = (float)TileDisplayEntrySize.value / (float)TileSet.tileWidth;
            // The smaller of the two ratios is used, so a tile keeps its aspect ratio and fits
            // within the entry.
            float heightScalar = (float)TileDisplayEntrySize.value / (float)TileSet.tileHeight;

            return Math.Min(widthScalar, heightScalar);
        }

        protected void AutoTile_ImageRefUpdated(SolbeTec.Core.Utils.ImageRef _image)
        {
            // Any of the three textures finishing a reload redraws the editor.
            RequireRender = true;
        }

        protected void ThrowSelectedEvent()
        {
            // Nothing is thrown without listeners or a bound tile set; an out-of-range index sends
            // null.
            if (OnAutoTileSetSelected != null && m_tileset != null)
            {
                OnAutoTileSetSelected.Throw(
                    SelectedAutoTileIndex >= 0 && SelectedAutoTileIndex < m_tileset.autoTileSets.Count
                        ? m_tileset.autoTileSets[SelectedAutoTileIndex]
                        : null
                    );
            }
        }

        protected void UpdateEntryStyles()
        {
            // Without a bound tile set no styles are touched.
            var autotilesets = m_tileset?.autoTileSets;

            if (autotilesets != null)
            {
                int count = autotilesets.Count;

                for (int setIter = 0; setIter < m_autotileSetGadgets.Count; ++setIter)
                {
                    // Frames beyond the model's list get null, which makes them inactive or active
                    // rather than invalid.
                    UpdateEntryStyle(setIter, setIter < count ? autotilesets[setIter] : null);
                }
            }
        }

        protected void UpdateEntryStyle(int _index, GMAutoTileSet _autotileset)
        {
            // An invalid set shows as invalid even while selected; otherwise the selection decides
            // between active and inactive.
            var style = "inactive_autotile_entry";

            if (_autotileset != null && !IsAutoTileSetValid(_autotileset))
            {
                style = "invalid_autotile_entry";
            }
            else if (_index == SelectedAutoTileIndex)
            {
                style = "active_autotile_entry";
            }

            // The index must be a valid frame index.
            m_autotileSetGadgets[_index].Frame.StyleName = style;
        }

        // validates that the autotileset has a 'not 0' tile value that's first
        // furthermore, no non-0 tile's should have duplicates, and they can't be out of
        // the range of the tileset
        protected bool IsAutoTileSetValid(GMAutoTileSet _autotileset)
        {
            // A null set counts as valid; otherwise the set is rejected on the first rule it
            // breaks.
            if (_autotileset != null)
            {
                var tiles = _autotileset.tiles;
                int listCount = tiles.Count;
                // Tile values are checked against the tile set's tile count; a value equal to it
                // already fails.
                int tileCount = m_tileset.tile_count;
                // When the first slot is empty, any non-zero slot later in the list makes the set
                // invalid.
                bool leadingZeroes = tiles[0] == 0;

                for (int i = 0; i < listCount; ++i)
                {
                    // if end of leading 0;s encounterd, make sure we don't start zeroes again
                    uint current = tiles[i];
                    // Empty slots are always accepted, repeated or not; only non-zero values are
                    // checked.
                    if (current > 0)
                    {
                        if (leadingZeroes)
                        {
                            return false;
                        }

                        // must be within the range of the tileset itself
                        if (current >= tileCount)
                        {
                            // With a tile count of 40, a slot holding 40 fails here, while 39
                            // passes.
                            return false;
                        }

                        // while not 0, duplicates are not allowed
                        for (int j = 0; j < i; ++j)
                        {
                            // Each value is compared with all earlier slots; zeros never match
                            // because the current value is non-zero, so [5, 0, 5] fails while [5,
                            // 0, 7] passes.
                            if (tiles[j] == current)
                            {
                                return false;
                            }
                        }
                    }
                }
            }

            return true;
        }

        public void SelectAutoTileSet(GMAutoTileSet _autotile)
        {
            // Both a set and a bound tile set are needed; otherwise the selection is cleared.
            if (_autotile != null && m_tileset != null)
            {
                // A set not in the list gives IndexOf -1, which clears the selection, and the
                // scroll below then goes to the top.
                SelectedAutoTileIndex = m_tileset.autoTileSets.IndexOf(_autotile);
                m_currentTile = 0;
                AutoTiling_ScrollToTile(SelectedAutoTileIndex, m_currentTile);
            }
            else
            {
                // Resets the slot cursor and index and redraws, without scrolling.
                DeselectAutoTileSet();
            }
        }
    }
}
