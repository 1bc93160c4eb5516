using System;
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins.TileSetEditor
{
    /// <summary>Editor interface for managing Tile Set Auto Tiling markup. Manages rendering of the entire list with teh gridded entries for each defined Auto Tile Set.</summary>
    internal class TileSetEditor_AutoTiling : Grid, IImageLoadCompletionListener
    {
        private PanArea m_autotilePanArea;                          // the page pan area that wraps the list of auto tileset entries (and their gridded render)
        private StackPanel m_autotileList;                          // the list of auto tileset entries with gridded system data

        private readonly VerticalScrollBar m_vertScrollbar;         // the vertical scrollbar for the list of auto tile set entries
        private readonly HorizontalScrollBar m_horScrollbar;        // the horizontal scrollbar for the list of auto tile set entries
        private readonly GUIBase m_cornerCover;						// the scrollbar corner cover

		private Guid m_dragUndoID;									// the unique ID for the undoable entry for the following drag operation
        private bool m_bMouseIsDown;                                // if the LMB is down over the editor

        internal struct AutoTileSet
        {
            public GUIBase Frame;                                   // the frame info for the individual AutoTile Set info (just in case we need it later, more info per tile set)
            public ScrollPanel TileDisplay;                         // the gridded display of the auto tile set of tiles info
        };
        private List<AutoTileSet> m_autotileSetGadgets;             // the list of individual information for each auto tile set

        protected TextureRef m_autotileguidetexture;                // the guide texture for painting into the Auto Tile Set
        [CSS("guide_tile_image", "the texture file path for the auto tile guide", eCSSMode.Style)]
        public string AutoTileGuideTextureFile
        {
            get { return m_autotileguidetexture == null || m_autotileguidetexture.GetActualTexture() == null ? "" : m_autotileguidetexture.GetActualTexture().ImageRef.filename; }
            set { TextureRef.UpdateTextureRef(GUIStyle.ResolveGUIPath(value), ref m_autotileguidetexture); }
        }
        protected TextureRef m_generatedtexture;                    // the generated tileset for rendering
        protected string GeneratedTextureFile
        {
            set { TextureRef.UpdateTextureRef(value, ref m_generatedtexture); }
        }
        private Colour m_selectedTileHighlight;                     // the highlight colour for the currently selected tile in the Auto Tile Set.
        [CSS("selected_tile_highlight", "the colour for highlighting the selected autotile tile", eCSSMode.Style)]
        public Colour SelectedTileHighlight
        {
            get => m_selectedTileHighlight;
            set { m_selectedTileHighlight = new Colour(value); }
        }
        private Colour m_selectedEntryHighlight;                    // the highlight colour for the currently selected auto tile set in the Auto Tile Set list
        [CSS("selected_entry_highlight", "the colour for highlighting the selected autotile entry", eCSSMode.Style)]
        public Colour SelectedEntryHighlight
        {
            get => m_selectedEntryHighlight;
            set { m_selectedEntryHighlight = new Colour(value); }
        }
        /// <summary>
        /// Columns in the generated texture, where each cell is the tile plus a border on both
        /// sides. For example, a 256 px wide texture with 16 px tiles and a 2 px border gives 256 /
        /// 20 = 12 columns. Math.Max(1) keeps the later index % columns and index / columns from
        /// dividing by zero on a texture narrower than one cell.
        /// </summary>
        protected int TotalGeneratedTileColumns => m_generatedtexture == null ? 0 : Math.Max(1, m_generatedtexture.width / (m_tileset.tileWidth + (m_tileset.out_tilehborder * 2)));

        protected TextureRef m_invalidtexture;
        [CSS("invalid_tile_image", "the texture file path for rendering an invalid tile index", eCSSMode.Style)]
        public string InvalidTileTexture
        {
            get { return m_invalidtexture == null || m_invalidtexture.GetActualTexture() == null ? "" : m_invalidtexture.GetActualTexture().ImageRef.filename; }
            set { TextureRef.UpdateTextureRef(GUIStyle.ResolveGUIPath(value), ref m_invalidtexture); }
        }

        [CSS("tile_guide_entry_size", "the width/height of the tile guide texture's individual guide square size", eCSSMode.Style)]
        public int TileGuideEntrySize { get; set; }
        [CSS("full_guide_y_offset", "the y-offset within the texture AutoTileGuideTextureFile that the full type auto tiling guide starts", eCSSMode.Style)]
        public int TileGuideFullTypeOffset { get; set; }
        [CSS("transition_guide_y_offset", "the y-offset within the texture AutoTileGuideTextureFile that the transition type auto tiling guide starts", eCSSMode.Style)]
        public int TileGuideTransitionTypeOffset { get; set; }

        private int m_tileDisplayBorderWidth;
        [CSS("tile_display_border_width", "the width of the display entry", eCSSMode.Style)]
        public int TileDisplayBorderWidth
        {
            get => m_tileDisplayBorderWidth;
            set { m_tileDisplayBorderWidth = value; UpdateTileDisplayEntryTotalSize(); }
        }
        private int m_tileDisplayBorderHeight;
        [CSS("tile_display_border_height", "the height of the display entry", eCSSMode.Style)]
        public int TileDisplayBorderHeight
        {
            get => m_tileDisplayBorderHeight;
            set { m_tileDisplayBorderHeight = value; UpdateTileDisplayEntryTotalSize(); }
        }
        private GUIMeasurement m_tileDisplayEntrySize;
        [CSS("tile_display_size", "the width/height of the display entry", eCSSMode.Style)]
        public GUIMeasurement TileDisplayEntrySize
        {
            get => m_tileDisplayEntrySize;
            set { m_tileDisplayEntrySize = value; UpdateTileDisplayEntryTotalSize(); }
        }

        [CSS("tile_display_highlight_size", "the width/height of the current display entry highlight", eCSSMode.Style)]
        public int TileDisplayHighlightSize { get; set; }

        [CSS("tile_display_columns", "the number of columns the Tile Display should use to show the Auto Tiles", eCSSMode.Style)]
        public int TileDisplayColumns { get; set; }

        private ipoint TileDisplayEntryTotalSize;

        protected GMTileSet m_tileset;
        public GMTileSet TileSet
        {
            get => m_tileset;
            set
            {
                // A render is requested even when the same tileset is assigned again.
                RequireRender = true;
                if (m_tileset != value)
                {
                    // kill the old change notifications
                    if (m_tileset != null) m_tileset.StopWatchingForChange(AutoTiling_OnChange);

                    // set and process the new tileset
                    m_tileset = value;

                    // check if the tileset is valid
                    if (m_tileset != null)
                    {
                        // update the generated tileset
                        GeneratedTextureFile = m_tileset.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ? m_tileset.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";

                        // perform the first run on the tile set
                        AutoTiling_OnChange(m_tileset, "autoTileSets");

                        // start the listening to the tile set for changes
                        m_tileset.StartWatchingForChange(AutoTiling_OnChange);
                    }
                    else
                    {
                        // blank the generated tileset
                        GeneratedTextureFile = "";
                    }
                }
            }
        }

        private int m_selectedautotile;
        protected int SelectedAutoTileIndex
        {
            get { return m_selectedautotile; }
            set
            {
                // if the value changed, update
                if (m_selectedautotile != value)
                {
                    // Any change raises the selected event and restyles every entry, so internal
                    // moves that must avoid this write m_selectedautotile directly.
                    RequireRender = true;
                    m_selectedautotile = value;
                    ThrowSelectedEvent();
                    UpdateEntryStyles();
                }
            }
        }
        internal IEnumerable<GadgetShortcut> Shortcuts
        {
            get
            {
                var module = this.Module;
                return new List<GadgetShortcut>() {
                    new GadgetShortcut("Add 47 Tile Set", AddNewFullAutoTileSet, this, module),
                    new GadgetShortcut("Add 16 Tile Set", AddNewTransitionAutoTileSet, this, module),
                    new GadgetShortcut("Toggle Auto Tile Guide Overlay", () => m_toggleGuideOverlayButton.ClickButton(false), this, module),
                    new GadgetShortcut("Delete", DeleteCurrentAutoTileSet, this, module),
                    new GadgetShortcut("Backspace", DeleteCurrentAutoTileSet, this, module)
                };
            }
        }

        [CSS("list_reorder_delay", "the number of milliseconds that must elapse between list reordering (prevents the page scrolling as often)", eCSSMode.Style)]
        public int ListReorderDelay { get; set; }
        private DateTime m_listNextReorderTime;

        [CSS("vertical_scrollbar_style", "Style applied to vertical scrollbar", eCSSMode.Style)]
        public string VerticalScrollbarStyleName
        {
            get => m_vertScrollbar.StyleName;
            set
            {
                if ((m_vertScrollbar != null) && (!String.IsNullOrEmpty(value)))
                {
                    m_vertScrollbar.StyleName = value;
                }
            }
        }

        [CSS("horizontal_scrollbar_style", "Style applied to horizontal scrollbar", eCSSMode.Style)]
        public string HorizontalScrollbarStyleName
        {
            get => m_horScrollbar.StyleName;
            set
            {
                if ((m_horScrollbar != null) && (!String.IsNullOrEmpty(value)))
                {
                    m_horScrollbar.StyleName = value;
                }
            }
        }
        private bool m_bShowGuideTiles;
        private ToggleButton m_toggleGuideOverlayButton;

        /// <summary>
        /// Thickness of the vertical bar while it is shown, and 0 otherwise. It extends the
        /// horizontal scroll range so the last column is not hidden under the bar.
        /// </summary>
        private float m_horizontalScrollBarAdjustAmount => !m_vertScrollbar.RequestDisabled ? m_vertScrollbar.Thickness : 0.0f;
        private float m_verticalScrollBarAdjustAmount => !m_horScrollbar.RequestDisabled ? m_horScrollbar.Thickness : 0.0f;

        public WeakEventStruct<AutoTileSelected> OnAutoTileSetSelected;             // Event to be thrown when the selected autotile is valid

        private TileSetEditorModule Module => GetParentWindow()?.Owner as TileSetEditorModule;
        private ModulePackage ModulePackage => Module?.IDEPackage;

        /// <summary>The Auto Tiling Constructor. Sets default values and pulls in the required ancestor objects.</summary>
        public TileSetEditor_AutoTiling()
            :base()
        {
            m_dragUndoID = Guid.Empty;
            m_autotileSetGadgets = new List<AutoTileSet>();
            // -1 means no set is selected.
            m_selectedautotile = -1;
            m_cornerCover = new GUIBase();
            OnAutoTileSetSelected = new WeakEventStruct<AutoTileSelected>();

            TileDisplayEntrySize = GUIMeasurement.DpiPixels(32);        // default size of the individual entry
            TileDisplayBorderWidth = 5;                                 // default width of the entry border
            TileDisplayBorderHeight = 5;                                // default height of the entry border
            TileDisplayColumns = 8;                                     // default number of columns in the display before wrapping around
            TileDisplayHighlightSize = 2;

            // create the scrollbars of the list panarea
            m_vertScrollbar = new VerticalScrollBar();
            m_vertScrollbar.StyleName = "window_scroll_bar_vertical";

            m_horScrollbar = new HorizontalScrollBar();
            m_horScrollbar.StyleName = "window_scroll_bar_horizontal";

            // create the scrollbar cover
            m_cornerCover.StyleName = "corner_cover";
            m_cornerCover.OnRender.DoEveryTime(m_cornerCover.RenderContent);

            OnLayoutCreated.DoEveryTime(AutoTiling_OnLayoutCreated);
        }
        private void AutoTiling_OnLayoutCreated()
        {
            m_autotileList = FindGadget<StackPanel>("autotileset_list", true);
            m_autotilePanArea = FindGadget<PanArea>("autotile_panarea", true);

            // add the stuff that needs to be rendered and managed once the layout is built
            if (m_autotileList != null)
            {
                m_autotileList.OnPostClientRender.DoEveryTime(AutoTiling_RenderTiles);
            }

            // add the various gadgets to the page that need to be shown to help navigate and manage the list
            if (m_autotilePanArea != null)
            {
                m_autotilePanArea.OnMouseDown.DoEveryTime(AutoTiling_MouseDown);
                m_autotilePanArea.OnMouseMove.DoEveryTime(AutoTiling_MouseMove);
                m_autotilePanArea.OnScroll.DoEveryTime(Autotiling_OnScroll);
                m_autotilePanArea.AddGadget(m_cornerCover);
                m_autotilePanArea.AddGadget(m_vertScrollbar);
                m_autotilePanArea.AddGadget(m_horScrollbar);
            }

            m_vertScrollbar.OpposingScrollBar = m_horScrollbar;
            m_horScrollbar.OpposingScrollBar = m_vertScrollbar;
            m_vertScrollbar.OnPostLayoutUpdate.DoEveryTime(AutoTiling_VerticalScroll);
            m_horScrollbar.OnPostLayoutUpdate.DoEveryTime(AutoTiling_HorizontalScroll);

            // attach processing for the other gadgets

            // add autotile set
            Button addFullAutoTileSetButton = FindGadget<Button>("add_fullautotileset_button", true);
            if (addFullAutoTileSetButton != null)        addFullAutoTileSetButton.OnButtonClick.DoEveryTime(AddNewFullAutoTileSet);
            Button addTransiitonAutoTileSetButton = FindGadget<Button>("add_transitionautotileset_button", true);
            if (addTransiitonAutoTileSetButton != null)  addTransiitonAutoTileSetButton.OnButtonClick.DoEveryTime(AddNewTransitionAutoTileSet);
            // delete autotile set
            Button deleteAutoTileSetButton = FindGadget<Button>("delete_autotileset_button", true);
            if (deleteAutoTileSetButton != null)          deleteAutoTileSetButton.OnButtonClick.DoEveryTime(DeleteCurrentAutoTileSet);

            m_toggleGuideOverlayButton = FindGadget<ToggleButton>("show_guide_tiles", true);
            if (m_toggleGuideOverlayButton != null)     m_toggleGuideOverlayButton.OnButtonStateChange.DoEveryTime(ShowAutoTileGuideStateChange);

            // manage the sizes
            UpdateTileDisplayEntryTotalSize();
            // Resets the tile cursor to the first slot of the selected set.
            m_currentTile = 0;
        }
        /// <summary>
        /// Cell pitch of the tile grid: the entry size in pixels plus the border. With the defaults
        /// that is 32 + 5 = 37 px on each axis. Hit testing, scrolling and rendering all step by
        /// this value, so it is recomputed whenever any of its three inputs change.
        /// </summary>
        private void UpdateTileDisplayEntryTotalSize()      { TileDisplayEntryTotalSize = new ipoint(TileDisplayEntrySize.ToPixels(this) + TileDisplayBorderWidth, TileDisplayEntrySize.ToPixels(this) + TileDisplayBorderHeight); }

        public void AddNewFullAutoTileSet()                 { AddNewAutoTileSet(eAutoTileType.Full); }
        public void AddNewTransitionAutoTileSet()           { AddNewAutoTileSet(eAutoTileType.Transition); }
        public void AddNewAutoTileSet(eAutoTileType _autoTileSetType)
        {
            UndoManager.DoUndoableAction("Add AutoTile Set", m_tileset, () =>
            {
                // grab the undo information
                AutoTiling_UndoActionData undoState = CreateUndoActionData();
                // cerate the new tile set with default blank values
                var currAutoTileSet = new GMAutoTileSet();
                // The enum's numeric value is used directly as the number of slots in the new set,
                // and every slot starts at 0, which is an empty slot.
                int tileCount = ((int)_autoTileSetType);
                List<uint> tiles = new List<uint>(tileCount);
                for (int i = 0; i < tileCount; ++i)
                {
                    tiles.Add(0);
                }
                currAutoTileSet.tiles = tiles;
                // create a unique name for the new tile set
                const string nameHeader = "autotile_";
                // Must equal nameHeader.Length. The new name is one more than the highest numeric
                // suffix already in use. For example, autotile_3 and autotile_7 give autotile_8,
                // while a name like "autotile_x" is ignored. With no matches the name is
                // autotile_1.
                const int nameHeaderLength = 9;
                int nameValue = 1;
                ResourceList<GMAutoTileSet> autoTiles = m_tileset.autoTileSets;
                foreach (GMAutoTileSet autoTile in autoTiles)
                {
                    string autoTileName = autoTile.name;
                    if (autoTileName.StartsWith(nameHeader) && autoTileName.Length > nameHeaderLength)
                    {
                        int val;
                        if (int.TryParse(autoTileName.Substring(nameHeaderLength), out val))
                        {
                            nameValue = Math.Max(nameValue, val + 1);
                        }
                    }
                }
                currAutoTileSet.name = nameHeader + nameValue.ToString();
                currAutoTileSet.parent = m_tileset;
                // add the new tile set to the tile set and get the structure setup
                autoTiles.Add(currAutoTileSet);
                // Written back through the property rather than only changed in place. The gadget
                // list is rebuilt in AutoTiling_OnChange when the tileset reports an
                // "autoTileSets" change.
                m_tileset.autoTileSets = autoTiles;
                SelectedAutoTileIndex = autoTiles.Count - 1;
                m_currentTile = 0;
                // The new frame has no layout yet, so scrolling to it waits for the next layout
                // pass of the list.
                m_autotileList.OnPostLayoutUpdate.DoOnce(AutoTiling_AutoTileListLayoutUpdated);
                // generate some new function to allow for the restoration of the data once complete
                AutoTiling_UndoActionData redoState = CreateUndoActionData();
                // Selection and current tile are state of this editor, so each direction restores
                // the snapshot taken before or after the change.
                UndoManager.CurrentAction.OnUndoActionComplete.DoEveryTime(() =>
                {
                    RestoreState(undoState);
                });
                UndoManager.CurrentAction.OnRedoActionComplete.DoEveryTime(() =>
                {
                    RestoreState(redoState);
                });
            });
        }
        public void DeleteCurrentAutoTileSet()
        {
            // Requires a selection and at least one entry gadget. Otherwise the press is ignored
            // and no undo step is recorded.
            if (SelectedAutoTileIndex >= 0 && m_autotileSetGadgets.Count > 0)
            {
                UndoManager.DoUndoableAction("Delete Auto Tile Set", m_tileset, () =>
                {
                    // grab the undo information
                    AutoTiling_UndoActionData undoState = CreateUndoActionData();
                    // get the autotilesets
                    ResourceList<GMAutoTileSet> autoTiles = TileSet.autoTileSets;
                    int removalIndex = SelectedAutoTileIndex;
                    // get the selected autotile
                    GMAutoTileSet autoTile = autoTiles[removalIndex];
                    autoTiles.RemoveAt(removalIndex);
                    TileSet.autoTileSets = autoTiles;
                    autoTile.Delete();
                    // setup the new selected tile
                    SelectedAutoTileIndex = Math.Min(removalIndex, m_autotileSetGadgets.Count - 1);
                    m_currentTile = 0;
                    m_autotileList.OnPostLayoutUpdate.DoOnce(AutoTiling_AutoTileListLayoutUpdated);
                    // generate some new function to allow for the restoration of the data once complete
                    AutoTiling_UndoActionData redoState = CreateUndoActionData();
                    UndoManager.CurrentAction.OnUndoActionComplete.DoEveryTime(() =>
                    {
                        RestoreState(undoState);
                    });
                    UndoManager.CurrentAction.OnRedoActionComplete.DoEveryTime(() =>
                    {
                        RestoreState(redoState);
                    });
                });
            }
        }
        public void DeselectAutoTileSet()
        {
            // clear the current tile value and the autotile value
            m_currentTile = 0;
            SelectedAutoTileIndex = -1;
            // require a render just in case
            m_autotilePanArea.RequireRender = true;
        }
        private void ShowAutoTileGuideStateChange(bool _state)
        {
            m_bShowGuideTiles = _state;
            m_autotilePanArea.RequireRender = true;
        }

        // mouse processing for the autotile list
        int m_currentTile;                      // the currently selected tile entry in the list
        private void AutoTiling_MouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (_buttons.HasFlag(eMouseButtons.Left))
            {
                // convert from grid space to list space
                m_autotilePanArea.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out float listx, out float listy);
                // Only the y position picks the entry. Clicks below the last entry select the last
                // one.
                int findTile = GetListPosition(listy);
                if (findTile >= 0)
                {
                    SelectedAutoTileIndex = findTile;
                    GUIBase frame = m_autotileSetGadgets[findTile].Frame;
                    ScrollPanel tileDisplay = frame.FindGadget<ScrollPanel>("autotile_tile_display", true);
                    
                    // this is relative to item space
                    int relativeToTileDisplayx = (int)(listx - Math.Floor(frame.RelativeContentRect.x + tileDisplay.RelativeContentRect.x));
                    int relativeToTileDisplayy = (int)(listy - Math.Floor(frame.RelativeContentRect.y + tileDisplay.RelativeContentRect.y));

                    // convert to the grid column and row based on the size of the tile set entry size
                    int gridMaxColumnIndex = Math.Min(relativeToTileDisplayx / TileDisplayEntryTotalSize.x, TileDisplayColumns - 1);
                    int totalTiles = TileSet.autoTileSets[findTile].tiles.Count;
                    // For example, a 47-tile set over 8 columns needs ceil(47 / 8) = 6 rows.
                    int maxRows = (int)Math.Ceiling((float)totalTiles / (float)TileDisplayColumns);
                    int gridRowIndex = Math.Min(relativeToTileDisplayy / TileDisplayEntryTotalSize.y, maxRows - 1);

                    // Row-major slot index, clamped to the last real slot. For example, row 5,
                    // column 7 gives 47, which clamps to 46 because the last row of a 47 set is
                    // partly empty.
                    m_currentTile = MathHelper.Clamp((gridRowIndex * TileDisplayColumns + gridMaxColumnIndex), 0, totalTiles - 1);
                    m_bMouseIsDown = true;
                    AutoTiling_ScrollToTile(SelectedAutoTileIndex, m_currentTile);
                    // updating the list position these will reoccur (which in the case of spacers means the list reorder can occur rather quickly)
                    m_listNextReorderTime = DateTime.Now.AddMilliseconds(ListReorderDelay);
                    m_autotilePanArea.RequireRender = true;
                }
            }
        }
        /// <summary>
        /// Returns the first entry whose bottom lies below the y position, or the last entry if
        /// none does. An empty list gives -1, which callers treat as no hit.
        /// </summary>
        private int GetListPosition(float _mousey)
        {
            // get the number of items in the list that we want to display
            int listCount = m_autotileSetGadgets.Count;

            // look through the list of items to determine the list position
            rect l;
            for (int i = 0; i < listCount; ++i)
            {
                l = m_autotileSetGadgets[i].Frame.RelativeContentRect;
                if (_mousey < l.bottom)
                {
                    return i;
                }
            }

            // past the end of the list, so return the last item
            return listCount - 1;
        }
        private void AutoTiling_MouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (_buttons.HasFlag(eMouseButtons.Left) && m_bMouseIsDown)
            {
                // convert mouse movement position to render space
                m_autotilePanArea.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out float autotilex, out float autotiley);

                // handle scroll
                int listPosition;
                // Dragging above the visible page moves the entry one step up, and dragging below
                // it moves the entry one step down, so the list scrolls along with the drag.
                if (autotiley < m_autotilePanArea.VerticalScrollValue)
                {
                    listPosition = SelectedAutoTileIndex - 1;
                }
                else if (autotiley > (m_autotilePanArea.VerticalScrollValue + m_autotilePanArea.VerticalPageSize))
                {
                    listPosition = SelectedAutoTileIndex + 1;
                }
                else
                {
                    listPosition = GetNewDragListPosition(autotiley);
                }
                // Reorders are throttled to one per ListReorderDelay ms, and each reorder resets
                // the timer.
                if ((listPosition != SelectedAutoTileIndex) && (m_listNextReorderTime < DateTime.Now))
                {
                    // One undo action spans the whole drag. It is opened on the first actual move,
                    // capturing the pre-drag selection, and closed when the button is released in
                    // the branch below.
                    if (m_dragUndoID == Guid.Empty)
                    {
                        // for the undo the move, we'll need to track the full list related to the tileset, so leverage the entire items here
                        List<ResourceBase> resources = new List<ResourceBase>() { m_tileset };
                        resources.AddRange(m_tileset.autoTileSets);
                        // perform the action
                        m_dragUndoID = UndoManager.StartUndoableAction("Reorder Auto Tile Sets", resources);
                        // record this dragged state for the undo operation
                        AutoTiling_UndoActionData undo = CreateUndoActionData();
                        UndoManager.CurrentAction.OnUndoActionComplete.DoEveryTime(() =>
                        {
                            RestoreState(undo);
                        });
                    }
                    // Only the lower bound is clamped here. AutoTiling_ReorderAutoTileEntries
                    // ignores moves past the end.
                    listPosition = Math.Max(listPosition, 0);
                    // Only the sign of the difference is used, so the entry moves by exactly one
                    // place per call.
                    AutoTiling_ReorderAutoTileEntries(listPosition - SelectedAutoTileIndex);
                    m_autotilePanArea.RequireRender = true;
                }
            }
            else if (m_bMouseIsDown)
            {
                // update the drag undoable action for the item order
                if (m_dragUndoID != Guid.Empty)
                {
                    AutoTiling_UndoActionData redoState = CreateUndoActionData();
                    UndoManager.CurrentAction.OnRedoActionComplete.DoEveryTime(() =>
                    {
                        RestoreState(redoState);
                    });
                    UndoManager.EndUndoableAction(m_dragUndoID);
                    m_dragUndoID = Guid.Empty;
                }
                m_bMouseIsDown = false;
                m_autotilePanArea.RequireRender = true;
            }
        }
        private void Autotiling_OnScroll(eGUIDirection _scrollDirection, float _scrollValue)
        {
            // Only single-axis scrolls are clamped.
            if(_scrollDirection != eGUIDirection.Total )
            {
                // The corner cover is shown only when both scrollbars are shown, filling the
                // square where they meet.
                if(!m_horScrollbar.RequestDisabled && !m_vertScrollbar.RequestDisabled)
                {
                    m_cornerCover.RequestDisabled = false;

                }
                else
                {
                    m_cornerCover.RequestDisabled = true;
                }
                rect contentArea = m_autotileList.RelativeContentRect;
                float newScrollVal = _scrollValue;
                // clamp the horizontal scroll value
                if (_scrollDirection == eGUIDirection.Horizontal)
                {
                    // The largest scroll is the content width minus the page width plus the
                    // vertical bar thickness. For example, 600 - 400 + 16 = 216.
                    newScrollVal = MathHelper.Clamp(_scrollValue, 0.0f, Math.Max(0.0f, contentArea.w - m_autotilePanArea.HorizontalPageSize + m_horizontalScrollBarAdjustAmount));
                }
                // clamp the vertical scroll value
                else if (_scrollDirection == eGUIDirection.Vertical)
                {
                    newScrollVal = MathHelper.Clamp(_scrollValue, 0.0f, Math.Max(0.0f, contentArea.h - m_autotilePanArea.VerticalPageSize + m_verticalScrollBarAdjustAmount));
                 }
                // The pan area is rescrolled only when the value had to be clamped.
                if (_scrollValue != newScrollVal)
                {
                    m_autotilePanArea.Scroll(_scrollDirection, newScrollVal);
                    m_autotilePanArea.RequireRender = true;
                }
            }
        }
        private void AutoTiling_VerticalScroll(bool _updated, rect _contentArea, rect _clipArea)
        {
            Autotiling_OnScroll(eGUIDirection.Vertical, m_vertScrollbar.VerticalScrollValue);
        }
        private void AutoTiling_HorizontalScroll(bool _updated, rect _contentArea, rect _clipArea)
        {
            Autotiling_OnScroll(eGUIDirection.Horizontal, m_horScrollbar.HorizontalScrollValue);

        }
        /// <summary>
        /// Moves the selected set one place up or down in the tileset's list. Moves past either end
        /// are ignored.
        /// </summary>
        private void AutoTiling_ReorderAutoTileEntries(int _dragDirection)
        {
            int listPosition = SelectedAutoTileIndex;
            if (_dragDirection > 0)
            {
                listPosition++;
            }
            else
            {
                listPosition--;
            }

            ResourceList<GMAutoTileSet> autoTiles = TileSet.autoTileSets;
            if (listPosition >= 0 && listPosition < autoTiles.Count)
            {
                GMAutoTileSet tile = autoTiles[SelectedAutoTileIndex];  // the tile we're going to move
                autoTiles.RemoveAt(SelectedAutoTileIndex);              // remove the tile from the list
                // Sets the field rather than the property, so no selected event or restyle fires
                // in the middle of a move.
                m_selectedautotile = listPosition;                      // update the overall selected autotile
                autoTiles.Insert(listPosition, tile);
                m_tileset.autoTileSets = autoTiles;
                m_listNextReorderTime = DateTime.Now.AddMilliseconds(ListReorderDelay);
                AutoTiling_ScrollToTile(SelectedAutoTileIndex, m_currentTile);
            }
        }
        private int GetNewDragListPosition(float _mousey)
        {
            // get the number of items in the list that we want to display
            int listCount = m_autotileSetGadgets.Count;

            // look through the list of items to determine the list position
            rect l;
            for (int i = 0; i < listCount; ++i)
            {
                l = m_autotileSetGadgets[i].Frame.RelativeContentRect;
                // The entry moves once the cursor passes an entry's midpoint. Positions after the
                // selected entry are shifted down by one, because the selected entry is removed
                // before it is reinserted. For example, with entry 1 selected and the cursor above
                // the midpoint of entry 3, the result is 2.
                if (_mousey < ((l.top + l.bottom) * 0.5))
                {

                    if(i > SelectedAutoTileIndex )
                    {
                        return i - 1;
                    }
                    return i;
                }
            }

            // past the end of the list, so return the last item
            return listCount - 1;
        }

        // this is generally triggered from the gridded tile entry image rendering within the auto tile set display, as eventthrow
        public void MouseUpOnTileDisplay(uint _tileValue)
        {
            if (SelectedAutoTileIndex >= 0)
            {
                GMAutoTileSet autotileset = TileSet.autoTileSets[SelectedAutoTileIndex];
                int autoTileSetLength = autotileset.tiles.Count;
                // After the last slot is filled, m_currentTile equals the set length, and further
                // placements are ignored until another slot is picked.
                if (m_currentTile < autoTileSetLength)
                {
                    UndoManager.DoUndoableAction("Set Auto Tile", autotileset, () =>
                    {
                        // grab the undo information
                        AutoTiling_UndoActionData undoState = CreateUndoActionData();
                        // modify the value
                        List<uint> tiles = autotileset.tiles;
                        tiles[m_currentTile] = _tileValue;
                        autotileset.tiles = tiles;
                        // advance to the next position
                        m_currentTile++;
                        if (m_currentTile < autoTileSetLength)
                        {
                            AutoTiling_ScrollToTile(SelectedAutoTileIndex, m_currentTile);
                        }
                        // generate some new function to allow for the restoration of the data once complete
                        AutoTiling_UndoActionData redoState = CreateUndoActionData();
                        UndoManager.CurrentAction.OnUndoActionComplete.DoEveryTime(() =>
                        {
                            RestoreState(undoState);
                        });
                        UndoManager.CurrentAction.OnRedoActionComplete.DoEveryTime(() =>
                        {
                            RestoreState(redoState);
                        });
                        UpdateEntryStyle(SelectedAutoTileIndex, autotileset);
                    });
                    m_autotilePanArea.RequireRender = true;
                }
            }
        }

        internal struct AutoTiling_UndoActionData
        {
            public int ListPosition;
            public int TilePosition;
        };
        /// <summary>
        /// Captures only the selection and cursor. The set data itself is left to the undo manager.
        /// </summary>
        private AutoTiling_UndoActionData CreateUndoActionData()
        {
            AutoTiling_UndoActionData data = new AutoTiling_UndoActionData();
            // record the values we wish to restore on an undo
            data.ListPosition = SelectedAutoTileIndex;
            data.TilePosition = m_currentTile;
            // return the data
            return data;
        }
        private void RestoreState(AutoTiling_UndoActionData _stateValues)
        {
            SelectedAutoTileIndex = _stateValues.ListPosition;
            m_currentTile = _stateValues.TilePosition;
            // Scrolling waits for the list layout, because restored sets may not have frames laid
            // out yet.
            m_autotileList.OnPostLayoutUpdate.DoOnce(AutoTiling_AutoTileListLayoutUpdated);
            m_autotilePanArea.RequireRender = true;
            UpdateEntryStyles();
        }

		public override void BindModelObject(IChangeable _obj)
        {
            TileSet = _obj as GMTileSet;
        }
        public override void UnbindModelObject()
        {
            TileSet = null;
            base.UnbindModelObject();
        }

        /// <summary>Callback for when we want to scroll to the currently selected auto tile set after changing the list structure.</summary>
        /// <param name="_updated">Whether the layout of the gadget and its children have been updated or not.</param>
        /// <param name="_contentArea">The full content area of the layout for its children.</param>
        /// <param name="_clipArea">The actual area of the viable user space on the layout.</param>
        private void AutoTiling_AutoTileListLayoutUpdated(bool _updated, rect _contentArea, rect _clipArea)
        {
            AutoTiling_ScrollToTile(SelectedAutoTileIndex, m_currentTile);
        }
        private void AutoTiling_ScrollToTile(int _listPosition, int _tilePosition)
        {
            if (m_autotileSetGadgets.Count == 0)
            {
                return;
            }

            rect contentArea = m_autotileList.RelativeContentRect;
            float verticalScrollArea = m_verticalScrollBarAdjustAmount;
            float horizontalScrollArea = m_horizontalScrollBarAdjustAmount;
            // determine too far to scroll past the bottom
            float sidecarIndent = contentArea.h - m_autotilePanArea.VerticalPageSize + verticalScrollArea;
            // determine too far to scroll past the right side
            float rightIndent = contentArea.w - m_autotilePanArea.HorizontalPageSize + horizontalScrollArea;

            // determine the target columnm and row
            int targetColumn = _tilePosition % TileDisplayColumns;
            int targetRow = _tilePosition / TileDisplayColumns;

            // overridden scroll values
            float vertScrollPosition = MathHelper.Clamp(m_autotilePanArea.VerticalScrollValue, 0.0f, sidecarIndent);
            float horScrollPosition = MathHelper.Clamp(m_autotilePanArea.HorizontalScrollValue, 0.0f, rightIndent);

            // if the selected tile position is -1 then set it to the top
            if (_listPosition == -1)
            {
                vertScrollPosition = 0.0f;
                m_autotilePanArea.Scroll(eGUIDirection.Horizontal, 0.0f);
            }
            // else scroll to the position of the tile entry
            else
            {
                GUIBase frame = m_autotileSetGadgets[_listPosition].Frame;
                ScrollPanel tileDisplay = m_autotileSetGadgets[_listPosition].TileDisplay;
                rect frameArea = frame.RelativeContentRect;
                rect displayArea = tileDisplay.RelativeContentRect;
                // When the entry is taller than the page, its top is always used, because it
                // cannot fit entirely in view.
                bool tileDisplayScrollable = m_autotilePanArea.VerticalPageSize < frameArea.h ? true : false;

                // set the scroll position the selected position of the list structure
                // top of the entry
                float verticalPosition = Math.Max(frameArea.y + displayArea.y - TileDisplayHighlightSize, 0.0f);
                // bottom of the entry
                float verticalBottomPosition = Math.Min((frameArea.bottom - m_autotilePanArea.VerticalPageSize) + verticalScrollArea, sidecarIndent);
                // Scrolls up to the entry's top if that is above the view. Otherwise it scrolls
                // down just far enough to show the entry's bottom.
                if (tileDisplayScrollable || verticalPosition <= m_autotilePanArea.VerticalScrollValue)
                {
                    vertScrollPosition = verticalPosition;
                }
                else if (verticalBottomPosition >= m_autotilePanArea.VerticalScrollValue)
                {
                    vertScrollPosition = verticalBottomPosition;
                }

                // set the scroll position within the tile display area of the list structure to snap to row position
                float verticalDisplayPosition = Math.Max(frameArea.y + displayArea.y - TileDisplayHighlightSize + (targetRow * TileDisplayEntryTotalSize.y), 0.0f);
                float verticalBottomDisplayPosition = Math.Min((frameArea.y + displayArea.y + ((targetRow + 1) * TileDisplayEntryTotalSize.y)) - m_autotilePanArea.VerticalPageSize, sidecarIndent);
                if (verticalDisplayPosition <= vertScrollPosition)
                {
                    vertScrollPosition = verticalDisplayPosition;
                }
                else if (verticalBottomDisplayPosition > vertScrollPosition)
                {
                    vertScrollPosition = verticalBottomDisplayPosition;
                }
                // set the scroll position within the tile display area of the list structure to snap to column position
                float horDisplayPosition = Math.Max(frameArea.x + displayArea.x - TileDisplayHighlightSize + (targetColumn * TileDisplayEntryTotalSize.x), 0.0f);
                float horDisplayRightPosition = Math.Min((frameArea.x + displayArea.x) + ((targetColumn + 1) * TileDisplayEntryTotalSize.x) - m_autotilePanArea.HorizontalPageSize + horizontalScrollArea, rightIndent);
                if (horDisplayPosition < m_autotilePanArea.HorizontalScrollValue)
                {
                    horScrollPosition = horDisplayPosition;
                }
                else if (horDisplayRightPosition > m_autotilePanArea.HorizontalScrollValue)
                {
                    horScrollPosition = horDisplayRightPosition;
                }
            }
            // update the scroll area
            m_autotilePanArea.Scroll(eGUIDirection.Vertical, vertScrollPosition);
            m_autotilePanArea.Scroll(eGUIDirection.Horizontal, horScrollPosition);
        }

        /// <summary>The rendering function for the autotile list for the rendering of the render of the actual tiles within the tileset.</summary>
        /// <param name="_delta">TimeSpan</param>
        /// <param name="_renderArea">rect</param>
        private void AutoTiling_RenderTiles(TimeSpan _delta, rect _renderArea)
        {
            // make sure the minimum listpreview items are present
            if (TileSet == null || TileSet.autoTileSets.Count == 0)
            {
                return;
            }

            // if we have a valid tile set, a valid auto tile guide texture and a valid generated tile texture, render away
            if (m_tileset != null && m_autotileguidetexture != null && m_generatedtexture != null && m_invalidtexture != null)
            {
                // Capacity of 6 vertices (two triangles) for each of 47 slots per entry, which is
                // sized for the larger set type.
                int totalTiles = m_autotileSetGadgets.Count * (47 * 6);
                PrimitiveBuilder<VertexFormatXYC> renderBacking = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, totalTiles, "TileSetEditor_AutoTiling Coloured Quads");

                // tile display variables
                PrimitiveBuilder<VertexFormatXYCUV> tileBuilder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, totalTiles, "TileSetEditor_Autotiling Selected Tiles");
                PrimitiveBuilder<VertexFormatXYCUV> tileGuideBuilder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, totalTiles, "TileSetEditor_Autotiling Guide Tiles");
                PrimitiveBuilder<VertexFormatXYCUV> invalidTileBuilder = new PrimitiveBuilder<VertexFormatXYCUV>(ePrimType.TriList, totalTiles, "TileSetEditor_Autotiling Invalid Tiles");

                Colour selectedHighlight = SelectedTileHighlight;
                Colour entryBackground = TileSetEditorModule.TileSetEditorSettings.AutoTilingTileBackgroundColour;

                // tileset rendering variables
                int columns = TotalGeneratedTileColumns;
                int tileWidth = m_tileset.tileWidth;
                int tileHeight = m_tileset.tileHeight;
                int borderX = m_tileset.out_tilehborder;
                int borderY = m_tileset.out_tilevborder;
                int fullTileW = tileWidth + borderX * 2;
                int fullTileH = tileHeight + borderY * 2;
                int startX = 0;
                int startY = 0;
                int totalGeneratedTileCount = m_tileset.tile_count;
                rect renderSrc = new rect(borderX, borderY, tileWidth, tileHeight, true);
                // The smaller axis scale keeps the whole tile inside the square entry. For
                // example, a 16x32 tile in a 32 px entry scales by min(2, 1) = 1.
                float tileScale = CalculateNewTileDisplayScale();
                float renderTileWidth = (tileWidth * tileScale);
                float renderTileHeight = (tileHeight * tileScale);
                rect renderDst = new rect(0, 0, renderTileWidth, renderTileHeight, true);
                rect invalidRenderSrc = (m_invalidtexture != null ? new rect(0, 0, m_invalidtexture.width, m_invalidtexture.height, false) : new rect());
                // Centers the scaled tile within its cell.
                float marginX = (TileDisplayEntrySize.ToPixels(this) - renderDst.w) * 0.5f;
                float marginY = ((TileDisplayEntrySize.ToPixels(this) - renderDst.h) * 0.5f);

                // guide display variables
                int tileGuideColumns = m_autotileguidetexture.width / TileGuideEntrySize;
                rect guideSrc = new rect(0, 0, TileGuideEntrySize, TileGuideEntrySize, true);


                int listCount = m_autotileSetGadgets.Count;
                for (int listIndex = 0; listIndex < listCount; ++listIndex)
                {
                    rect frameArea = m_autotileSetGadgets[listIndex].Frame.RelativeContentRect;
                    rect displayArea = m_autotileSetGadgets[listIndex].TileDisplay.RelativeContentRect;
                    startX = (int)Math.Floor(frameArea.x + displayArea.x);
                    startY = (int)Math.Floor(frameArea.y + displayArea.y);

                    GMAutoTileSet autoTileSet = TileSet.autoTileSets[listIndex];
                    List<uint> tiles = autoTileSet.tiles;
                    if (tiles != null)
                    {
                        int totalTileCount = tiles.Count;

                        // get the tile guide offset to account for multiple tile guides within the texture
                        // 47  tile set is defined as G4 from GamerMaker_Auto_Tiling_Guide in the images directory
                        // 16 tile set is defined as G1 from GamerMaker_Auto_Tiling_Guide in the images directory
                        int tileGuideOffset = 0;
                        // Any other length uses guide rows from offset 0.
                        if(totalTileCount == 47)
                        {
                            tileGuideOffset = TileGuideFullTypeOffset;
                        }
                        else if(totalTileCount == 16)
                        {
                            tileGuideOffset = TileGuideTransitionTypeOffset;
                        }
                        int maxCurrentRowCount = (int)Math.Ceiling((float)totalTileCount / (float)TileDisplayColumns);
                        // Loops run column by column, but the slot index is row-major to match the
                        // hit testing in AutoTiling_MouseDown.
                        for (int i = 0; i < TileDisplayColumns; ++i)
                        {
                            for (int j = 0; j < maxCurrentRowCount; ++j)
                            {
                                int listPosition = i + (j * TileDisplayColumns);
                                if(listPosition < totalTileCount)
                                {
                                    bool bActiveBacking = SelectedAutoTileIndex == listIndex && m_currentTile == listPosition;
                                    renderDst.x = startX + marginX + (i * TileDisplayEntryTotalSize.x);
                                    renderDst.y = startY + marginY + (j * TileDisplayEntryTotalSize.y);
                                    Colour bgCol = bActiveBacking ? selectedHighlight : entryBackground;
                                    int padding = bActiveBacking ? TileDisplayHighlightSize : 0;
                                    Scene.DrawQuad(renderDst.x - padding, renderDst.y - padding, renderDst.w + (2 * padding), renderDst.h + (2 * padding), bgCol, renderBacking);

                                    // The tile value is passed through TileMap.GetTileIndex before
                                    // being used as an index.
                                    uint autotilevalue = TileMap.GetTileIndex(tiles[listPosition]);
                                    int index = (int)autotilevalue;
                                    // Indices beyond tile_count are drawn with the invalid
                                    // texture. Index 0 is an empty slot, so no tile is drawn for
                                    // it.
                                    if (index > totalGeneratedTileCount)
                                    {
                                        Scene.AddTexturedQuadRegion(invalidTileBuilder, m_invalidtexture, renderDst, invalidRenderSrc, null);
                                    }
                                    else if (index > 0)
                                    {
                                        // For example, index 14 in a 12-column texture is cell (2,
                                        // 1), and the source x is borderX + 2 * fullTileW,
                                        // skipping the cell borders.
                                        int renderIndexX = index % columns;
                                        int renderIndexY = index / columns;

                                        renderSrc.x = borderX + (renderIndexX * fullTileW);
                                        renderSrc.y = borderY + (renderIndexY * fullTileH);
                                        Scene.AddTexturedQuadRegion(tileBuilder, m_generatedtexture, renderDst, renderSrc, null);
                                    }
                                    // The guide is always drawn on empty slots. On filled slots it
                                    // is drawn only while the overlay toggle is on.
                                    if (m_bShowGuideTiles || index == 0)
                                    {
                                        // guide overlay showing place for the currently selected entry
                                        guideSrc.x = (listPosition % tileGuideColumns) * TileGuideEntrySize;
                                        guideSrc.y = (listPosition / tileGuideColumns) * TileGuideEntrySize + tileGuideOffset;
                                        Scene.AddTexturedQuadRegion(tileGuideBuilder, m_autotileguidetexture, renderDst, guideSrc, null);
                                    }
                                }
                            }
                        }
                    }
                }

                // Backing quads are ended first, then tiles, invalid markers and guides, so the
                // later layers draw over the earlier ones.
                renderBacking.End();
                tileBuilder.End();
                invalidTileBuilder.End();
                tileGuideBuilder.End();
            }
        }

        /// <summary>Callback for when something in the linked tile set changes. Require an update in the event that the auto tiling guide image was changed.</summary>
        /// <param name="_sender">The sender of the call back. This will be the tileset.</param>
        /// <param name="_property">The name of the property that changed.</param>
        public void AutoTiling_OnChange(object _sender, string _property)
        {
            if (_sender == TileSet)
            {
                // if the change is to the sprite id then update
                if (_property == "spriteId" || _property == "generated_map")
                {
                    GeneratedTextureFile = TileSet.adapter<GMTileSetAdapter>().UseGeneratedTileMap() ? TileSet.adapter<GMTileSetAdapter>().GeneratedTileMap() : "";
                }
                else if (_property == "autoTileSets")
                {
                    ResourceList<GMAutoTileSet> tileSets = TileSet.autoTileSets;
                    int currentListCount = TileSet.autoTileSets.Count;
                    int prevListCount = m_autotileSetGadgets.Count;
                    // if we have additional auto tile sets then add new list entries and guide entries
                    if (currentListCount > prevListCount)
                    {
                        // Gadgets are only added or removed at the end. The loop after this
                        // rebinds every frame to its set by index, so reorders need no gadget
                        // moves.
                        while (prevListCount < currentListCount)
                        {
                            // add a new entry
                            List<IGadget> layoutChildren = ModulePackage.WindowManager.CreateLayout("TileSetEditor_AutoTileEntry");
                            if (layoutChildren != null && layoutChildren[0] is GUIBase)
                            {
                                GUIBase frame = (GUIBase)layoutChildren[0];
                                ScrollPanel tileDisplay = frame.FindGadget<ScrollPanel>("autotile_tile_display", true);
                                AutoTileSet newTileSet = new AutoTileSet() { Frame = frame, TileDisplay = tileDisplay };
                                m_autotileSetGadgets.Add(newTileSet);
                                m_autotileList.AddChildGadget(m_autotileSetGadgets[prevListCount].Frame);
                                // setup the size for each display entry
                                newTileSet.TileDisplay.Width = new GUIMeasurement(TileDisplayColumns * TileDisplayEntryTotalSize.x, eGUIMeasurementMode.Pixel);
                                // calculate the height from the number of rows
                                int maxRows = (int)Math.Ceiling((float)tileSets[prevListCount].tiles.Count / (float)TileDisplayColumns);
                                tileDisplay.Height = new GUIMeasurement((maxRows * TileDisplayEntryTotalSize.y), eGUIMeasurementMode.Pixel);
                                prevListCount++;
                            }
                        }
                    }
                    // else if we removed this then remove the last autotileset'ish things
                    else if (prevListCount > currentListCount)
                    {
                        while (prevListCount > currentListCount)
                        {
                            // destroy the old frame 
                            prevListCount--;
                            // Frames are removed from the end and destroyed before their list
                            // entry is dropped.
                            m_autotileSetGadgets[prevListCount].Frame.Destroy();
                            m_autotileSetGadgets.RemoveAt(prevListCount);
                        }
                    }
                    //  update the entry contents
                    for (int i = 0; i < prevListCount; ++i)
                    {
                        int maxRows = (int)Math.Ceiling((float)TileSet.autoTileSets[i].tiles.Count / (float)TileDisplayColumns);
                        m_autotileSetGadgets[i].TileDisplay.Height = new GUIMeasurement((maxRows * TileDisplayEntryTotalSize.y), eGUIMeasurementMode.Pixel);
                        m_autotileSetGadgets[i].Frame.BindModelObject(TileSet.autoTileSets[i]);
                    }
                    // update the render because something definitely changed
                    m_autotilePanArea.RequireRender = true;
                }
                // Restyles on every tileset change, since tile edits can change whether a set is
                // valid.
                UpdateEntryStyles();
            }
        }
        private float CalculateNewTileDisplayScale()
        {
            float widthScale = TileDisplayEntrySize.ToPixels(this) / TileSet.tileWidth;
            float heightScale = TileDisplayEntrySize.ToPixels(this) / TileSet.tileHeight;
            // use the smaller of the width or height individual scale to make sure the render is full
            return Math.Min(widthScale, heightScale);
        }

        protected void ThrowSelectedEvent()
        {
            if (OnAutoTileSetSelected.HasListeners && m_tileset != null)
            {
                OnAutoTileSetSelected.Throw(SelectedAutoTileIndex >= 0 && SelectedAutoTileIndex < m_tileset.autoTileSets.Count ? m_tileset.autoTileSets[SelectedAutoTileIndex] : null);
            }
        }
        protected void UpdateEntryStyles()
        {
            // Does nothing without a bound tileset.
            ResourceList<GMAutoTileSet> autotilesets = m_tileset?.autoTileSets;
            if (autotilesets != null)
            {
                int autotilesetsCount = autotilesets.Count;
                for (int i = 0; i < m_autotileSetGadgets.Count; ++i)
                {
                    UpdateEntryStyle(i, (i < autotilesetsCount ? autotilesets[i] : null));
                }
            }
        }
        protected void UpdateEntryStyle(int _index, GMAutoTileSet _autotileset)
        {
            // get the name of the style (and the style is dynamic so the val will be different given the current index)
            string styleName = "inactive_autotile_entry";
            // Invalid takes priority over active, so a selected invalid set still shows as
            // invalid.
            if (_autotileset != null && !IsAutoTileSetValid(_autotileset))
            {
                styleName = "invalid_autotile_entry";
            }
            else if (_index == SelectedAutoTileIndex)
            {
                styleName = "active_autotile_entry";
            }

            // update the style changes
            m_autotileSetGadgets[_index].Frame.StyleName = styleName;
        }
        protected bool IsAutoTileSetValid(GMAutoTileSet _autotileset)
        {
            if (_autotileset != null)
            {
                List<uint> tiles = _autotileset.tiles;
                int tileCount = tiles.Count;
                int tileSetTotalCount = m_tileset.tile_count;
                bool bHasNonNewTile = false;
                // check for invalidation
                for (int i = 0; i < tileCount; ++i)
                {
                    uint val = tiles[i];
                    // is the tile something the user has placed and not a position backing spacer?
                    if (val > 0)
                    {
                        // is the value out of the range of the tile set?
                        if (bHasNonNewTile)
                        {
                            return false;
                        }
                        else if (val >= tileSetTotalCount)
                        {
                            return false;
                        }
                        // is this a repeat of a tile that is already in the tile set (not counting spacers)?
                        for (int j = 0; j < i; ++j)
                        {
                            if (tiles[j] == val)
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
            if (_autotile != null && (m_tileset != null))
            {
                // select the tile set
                SelectedAutoTileIndex = m_tileset.autoTileSets.IndexOf(_autotile);
                // select the first tile 
                m_currentTile = 0;
                AutoTiling_ScrollToTile(SelectedAutoTileIndex, this.m_currentTile);
            }
            else
            {
                // A null set or missing tileset clears the selection instead.
                DeselectAutoTileSet();
            }
        }
    }
}
