/*
 * Drives one sprite editor window per instance. Initialise reads its first parameter to choose
 * between restoring a saved layout, following a bookmark or opening sprite ids, and
 * CreateEditorWindow then builds the window, binds it and its dope sheet to the GMSprite and its
 * sequence, wires the settings gadgets and creates the preview canvas. Model edits come back
 * through property-change watching into Controller_OnChange, which refreshes labels, combos and
 * canvases, while gadget and dope-sheet handlers write to the sprite inside UndoManager actions.
 * Expanding the nine-slice settings panel switches on a second canvas and guide handlers that drag
 * the nine-slice insets on the preview. The static OpenEditors map and the static copy buffer are
 * shared by every instance, so a sprite that is already open gets focused instead of reopened, and
 * frames can be pasted between editors. Destroying the window unwinds the subscriptions, clears
 * the sprite binding and deactivates the plugin instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Gadgets.Sprite;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.CorePlugins.SpriteEditor.Addons;
using SolbeTec.Plugins.CorePlugins.SpriteEditor.Resize;
using SolbeTec.Plugins.CorePlugins.SpriteUtils;
using SolbeTec.Resources;
using SolbeTec.Sequences.Extensions;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using SolbeTec.Utils.Extensions;

namespace SolbeTec.Plugins.CorePlugins.SpriteEditor
{
    /// <summary>
    /// Each instance serves at most one sprite. Instances that find nothing to open, or whose
    /// sprite is already open elsewhere, deactivate themselves through PluginManager.
    /// </summary>
    [ModuleName("Sprite Editor", "Allows editing of sprites")]
    internal class SpriteEditorModule : IModule, IDisposable, IResourceEditor
    {
        #region Gadgets
        /// <summary>
        /// True while the nine-slice column, canvas and guide mouse handlers are attached.
        /// ToggleNinesliceMode compares against it, so a repeated restore or minimize does nothing.
        /// </summary>
        private bool m_bNinesliceMode;

        /// <summary>
        /// Preview grid found in NinesliceInit. Nine-slice mode inserts column 1 for the second
        /// canvas and removes it again when the mode turns off.
        /// </summary>
        private Grid m_previewGrid;

        private ComboBox m_highlightCombo;
        private ColourSelectButton m_highlightColourButton;
        /// <summary>
        /// Holds Undefined first and then each slice, so a list index is the slice value plus one.
        /// SelectedSlice and OnSliceComboSelected both rely on that offset.
        /// </summary>
        private ComboBox m_selectedSliceCombo;
        /// <summary>
        /// Filled from the eTileMode enum in order, so OnTileModeSelected casts its list index
        /// straight to a tile mode. It is deactivated whenever no slice is selected.
        /// </summary>
        private ComboBox m_tileModeCombo;

        /// <summary>
        /// Exists only while nine-slice mode is on. ToggleNinesliceMode creates it, and destroys
        /// and nulls it when the mode turns off.
        /// </summary>
        private SequenceCanvas m_nineSliceCanvas;
        /// <summary>
        /// Last dope-sheet head shown on the nine-slice canvas. Canvas_OnMouseMove compares against
        /// it so that DisplaySequence runs only when the head has moved.
        /// </summary>
        private float m_nineSliceHead;

        /// <summary>
        /// Gets or sets whether the nineslice area has focus for pan and zoom
        /// </summary>
        private bool NineslicePanAreaFocus { get; set; }

        /// <summary>
        /// Created anew each time nine-slice mode turns on. Its collapsed state decides whether
        /// RecentreViews also fits the nine-slice canvas.
        /// </summary>
        private DockSplitter m_splitter;

        // guide lines/cursor stuff
        private readonly List<SpritePreviewAddon> Addons = new List<SpritePreviewAddon>();

        /// <summary>
        /// Guide under the cursor while no button is held, as found by Canvas_OnMouseMove. A mouse
        /// down while it is set starts a drag instead of a slice selection.
        /// </summary>
        private GMNineSliceData.eSlice m_overGuide = GMNineSliceData.eSlice.Undefined;
        /// <summary>
        /// Guide being dragged between mouse down and mouse up. While it is set, mouse moves write
        /// the guide position instead of testing for hover.
        /// </summary>
        private GMNineSliceData.eSlice m_dragGuide = GMNineSliceData.eSlice.Undefined;

        /// <summary>
        /// Percent width of the nine-slice column. It is static, so it carries over to the next
        /// editor opened, and it is refreshed from the grid when the nine-slice canvas is
        /// destroyed. With the default of 40, the preview takes the remaining width.
        /// </summary>
        private static float m_gridSplitPC = 40;
        /// <summary>
        /// Grab distance in screen pixels. Canvas_OnMouseMove divides it by ClipScale to get sprite
        /// pixels, so at ClipScale 4 a guide can be grabbed within 2 sprite pixels.
        /// </summary>
        static int ms_grabPixelDist = 8;

        /// <summary>
        /// Id of the undo action opened when a guide drag starts and closed on mouse up, so a whole
        /// drag undoes as one step.
        /// </summary>
        Guid ninesliceGuideUndo;
        point m_mousePos = new point();

        // using os cursor system
        const string kHCursor = "HorizontalSplitter";
        const string kVCursor = "VerticalSplitter";
        /// <summary>
        /// Id returned by WindowInterface.AddCursor for the cursor now shown. m_cursorType keeps
        /// its name and is null while the default cursor is in use.
        /// </summary>
        private int m_cursorId;
        private string m_cursorType;

        private GMNineSliceData.eSlice m_selectedSlice = GMNineSliceData.eSlice.Undefined;
        /// <summary>
        /// The setter acts only on a real change. For a slice, it enables the tile-mode combo and
        /// loads that slice's stored tile mode into it; for Undefined, it deactivates the combo. It
        /// then syncs the slice combo and asks the preview to re-render so the highlight follows.
        /// </summary>
        private GMNineSliceData.eSlice SelectedSlice
        {
            get { return m_selectedSlice; }
            set
            {
                if (value != m_selectedSlice)
                {
                    m_selectedSlice = value;

                    if (value == GMNineSliceData.eSlice.Undefined)
                    {
                        m_tileModeCombo.Deactivated = true;
                    }
                    else
                    {
                        m_tileModeCombo.Deactivated = false;

                        GMNineSliceData ns = SpriteResource.nineSlice;
                        if (ns != null && m_selectedSlice != GMNineSliceData.eSlice.Undefined)
                        {
                            GMNineSliceData.eTileMode tileMode = ns.tileMode[(int)m_selectedSlice];
                            m_tileModeCombo.SelectionListBox.SelectListItem((int)tileMode, true);
                        }
                    }

                    // The slice combo lists Undefined first, hence the plus one. If this selection
                    // raises OnSliceComboSelected, the setter sees an unchanged value and stops
                    // there.
                    m_selectedSliceCombo.SelectionListBox.SelectListItem((int)m_selectedSlice + 1, true);
                    m_previewCanvas.RequireRender = true;
                }
            }
        }

        /// <summary>
        /// Watcher callback for the nine-slice tileMode property. It copies the selected slice's
        /// stored mode back into the combo so that undo or other edits show up, and ignores changes
        /// while no slice is selected.
        /// </summary>
        void OnTileModeChanged(object _sender, string _property)
        {
            if (m_selectedSlice == GMNineSliceData.eSlice.Undefined)
                return;
            GMNineSliceData.eTileMode tileMode = SpriteResource.nineSlice.tileMode[(int)m_selectedSlice];
            m_tileModeCombo.SelectionListBox.SelectListItem((int)tileMode, true);
        }

        /// <summary>
        /// Removes the tileMode watch set up by NinesliceInit or by ToggleNinesliceMode. It must
        /// run while SpriteResource is still bound, which is why the close path calls it before
        /// clearing Sprite.
        /// </summary>
        void NinesliceShutdown()
        {
            SpriteResource.nineSlice?.StopWatchingForChange(OnTileModeChanged, "tileMode");
        }

        /// <summary>
        /// Called once from CreateEditorWindow, after the settings windows are found and minimized.
        /// When the sprite has no nine-slice data yet, the tileMode watch is left to
        /// ToggleNinesliceMode, which creates that data.
        /// </summary>
        void NinesliceInit()
        {
            SpriteResource.nineSlice?.StartWatchingForChange(OnTileModeChanged, "tileMode");

            m_previewGrid = m_window.FindGadget<Grid>("sprite_preview_grid");
            // Makes the splitter between the preview and the nine-slice canvas thicker, so the
            // divider is easy to grab.
            m_previewGrid.SplitterThickness = new GUIAlignmentInput(12, eGUIAlignmentMode.Absolute);

            if (m_ninesliceWin != null)
            {
                // The nine-slice settings panel drives the mode: restoring it turns nine-slice
                // editing on and minimizing it turns it off. These handlers are hooked after the
                // panel was first minimized, so that initial minimize toggles nothing.
                m_ninesliceWin.OnRestoreWindow += () => ToggleNinesliceMode(true);
                m_ninesliceWin.OnMinimizeWindow += () => ToggleNinesliceMode(false);

                // check nineslice ui and enable or disable accordingly
                m_highlightCombo = m_ninesliceWin.FindGadget<ComboBox>("ns_highlight_combo");
                m_highlightColourButton = m_ninesliceWin.FindGadget<ColourSelectButton>("ns_highlight_colour");

                m_selectedSliceCombo = m_ninesliceWin.FindGadget<ComboBox>("ns_selected_combo");
                if (m_selectedSliceCombo != null)
                {
                    ListBox list = m_selectedSliceCombo.SelectionListBox;

                    Type enumType = typeof(GMNineSliceData.eSlice);
                    // Adds entries from Undefined upwards while the slice value is below 5. This
                    // puts the Undefined entry first and the real slices after it in enum order.
                    for (GMNineSliceData.eSlice slice = GMNineSliceData.eSlice.Undefined; (int)slice < 5; ++slice)
                    {
                        string name = Enum.GetName(enumType, slice);
                        list.AddListItem(ListBox.MakeEnumItem(enumType, name));
                    }

                    // Starts on the first entry, Undefined, matching the initial value of
                    // m_selectedSlice.
                    m_selectedSliceCombo.SelectionListBox.SelectFirstItem(true);
                    m_selectedSliceCombo.OnSelectionChange += OnSliceComboSelected;
                }

                m_tileModeCombo = m_ninesliceWin.FindGadget<ComboBox>("ns_tilemode_combo");
                if (m_tileModeCombo != null)
                {
                    // The null argument adds every value of the enum in declaration order.
                    m_tileModeCombo.SelectionListBox.AddEnumList(typeof(GMNineSliceData.eTileMode), null);
                    m_tileModeCombo.OnSelectionChange += OnTileModeSelected;
                }
            }
        }

        /// <summary>
        /// Disabling minimizes the panel and deactivates it. Enabling reactivates only the title
        /// bar and leaves the panel minimized until the user opens it.
        /// </summary>
        private void EnableNineSliceControls(bool _enable)
        {
            if (m_ninesliceWin != null)
            {
                if (_enable == false)
                {
                    m_ninesliceWin.Minimize(true);

                    m_ninesliceWin.Deactivated = true;
                }
                else
                {
                    m_ninesliceWin.WindowTitleBar.Deactivated = false;
                }
            }
        }

        /// <summary>
        /// Writes the chosen mode for the selected slice through the adapter. The resulting
        /// tileMode change reaches OnTileModeChanged, which reselects the same item. Nothing
        /// happens when no slice is selected or when the item is not in the list.
        /// </summary>
        void OnTileModeSelected(GUIBase _g)
        {
            if (m_selectedSlice != GMNineSliceData.eSlice.Undefined)
            {
                int selection = m_tileModeCombo.SelectionListBox.GetListItemIndex(_g);
                if (selection >= 0)
                {
                    var newMode = (GMNineSliceData.eTileMode)selection;

                    // Done like this for property change event to run
                    SpriteResource.adapter<GMSpriteAdapter>().SetNinesliceTileMode(m_selectedSlice, newMode);
                }
            }
        }

        /// <summary>
        /// Turns a list index back into a slice by subtracting one, so index 0 becomes Undefined. A
        /// negative index means the item was not found, and it is ignored.
        /// </summary>
        void OnSliceComboSelected(GUIBase _g)
        {
            int selection = m_selectedSliceCombo.SelectionListBox.GetListItemIndex(_g);
            if (selection >= 0)
            {
                SelectedSlice = (GMNineSliceData.eSlice)(selection - 1);
            }
        }

        /// <summary>
        /// Switches nine-slice editing on or off. The guide mouse handlers, the client render and
        /// the second canvas are added and removed together, so the preview canvas subscriptions
        /// stay balanced.
        /// </summary>
        void ToggleNinesliceMode(bool _on)
        {
            if (m_bNinesliceMode == _on)
                return;
            m_bNinesliceMode = _on;

            // Turning off removes the splitter and column 1, destroys the nine-slice canvas and
            // detaches every guide handler. It then refits the preview, which now has the full
            // width.
            if (!m_bNinesliceMode)
            {
                NineslicePanAreaFocus = false;
                m_previewGrid.RemoveSplitters();
                m_previewGrid.RemoveColumn(1);
                m_nineSliceCanvas?.Destroy();
                m_nineSliceCanvas = null;
                m_previewCanvas.OnMouseDown -= Canvas_OnMouseDown;
                m_previewCanvas.OnMouseUp -= Canvas_OnMouseUp;
                m_previewCanvas.OnMouseMove -= Canvas_OnMouseMove;
                m_previewCanvas.OnClientRender -= Canvas_ClientRender;

                RecentreViews();
            }
            else
            {
                // The first time the mode turns on for a sprite without nine-slice data, default
                // data is created. The panel is rebound so its gadgets see the new object, and the
                // tileMode watch that NinesliceInit could not set up is started here.
                if (SpriteResource.nineSlice == null)
                {
                    GMNineSliceData newNineSlice = SpriteResource.adapter<GMSpriteAdapter>().CreateDefaultNineslice();

                    SpriteResource.nineSlice = newNineSlice;
                    m_ninesliceWin.BindModelObject(SpriteResource);
                    SpriteResource.nineSlice.StartWatchingForChange(OnTileModeChanged, "tileMode");
                }

                // Column 1 plus a horizontal dock splitter between columns 0 and 1 give the
                // nine-slice canvas its area.
                m_previewGrid.InsertColumn(1, new GridLayout());
                m_splitter = m_previewGrid.AddDockSplitter(eGUIDirection.Horizontal, 0, 1, 1, 1);

                m_previewGrid[1, 0].StyleName = "bordered_scrollpanel_dark";

                // Column 1 takes the saved percentage and column 0 fills what is left. With
                // m_gridSplitPC at 40, the nine-slice canvas gets 40 percent.
                m_previewGrid.GridColumnLayout[1] = new GridLayout(m_gridSplitPC, eGridLayoutMode.Percent, false);
                m_previewGrid.GridColumnLayout[0] = new GridLayout(1f, eGridLayoutMode.Auto, false);
                if (m_nineSliceCanvas == null)
                {
                    CreateNineSliceCanvas();

                    // wait a frame for canvas to process; once done, reveal preview canvas to start rendering
                    m_nineSliceCanvas.OnPostLayoutUpdate += (a, b, c) =>
                    {
                        m_nineSliceCanvas.OnPostLayoutUpdate.RemoveThis();
                        m_previewCanvas.OnClientRender += Canvas_ClientRender;
                    };

                    RecentreViews();

                    // keep grid size
                    m_nineSliceCanvas.OnDestroyed += (g) =>
                    {
                        GridLayout c0x = m_previewGrid.GridColumnLayout[0];
                        if (c0x.mode == eGridLayoutMode.Percent && c0x.value > 0 && c0x.value < 100)
                        {
                            m_gridSplitPC = 100 - c0x.value;
                        }
                    };
                }
                // Places the canvas in row 0, column 1 of the grid.
                m_previewGrid.AddChildGadget(m_nineSliceCanvas, 0, 1);

                m_previewCanvas.OnMouseDown += Canvas_OnMouseDown;
                m_previewCanvas.OnMouseUp += Canvas_OnMouseUp;
                m_previewCanvas.OnMouseMove += Canvas_OnMouseMove;

                // m_splitter is a new splitter on each activation, so this handler is never added
                // twice to the same one.
                m_splitter.OnSplitterMoved += OnSplitterMoved;
            }
        }

        /// <summary>
        /// Keeps both views centred while the split moves. It records the preview width, and on the
        /// next layout update splits the width change evenly into each canvas's ClipOffsetX in
        /// content units. If the preview grows by 100 pixels at ClipScale 2, its offset drops by
        /// 25, and the other canvas, at ClipScale 1, gains 50.
        /// </summary>
        void OnSplitterMoved()
        {
            if (m_previewCanvas != null && m_nineSliceCanvas != null)
            {
                float lastSize = m_previewCanvas.RelativeContentRect.w;
                m_previewCanvas.OnLayoutUpdate += (_updated, _contentArea, _clipArea) =>
                {
                    // The handler unhooks itself, so later layout updates do not shift the views
                    // again.
                    m_previewCanvas.OnLayoutUpdate.RemoveThis();

                    float offset = _contentArea.w - lastSize;
                    if (offset != 0)
                    {
                        float clipScale1 = m_previewCanvas.Layout.ClipScale;
                        float clipScale2 = m_nineSliceCanvas.Layout.ClipScale;

                        // Fix clipoffset to not resize nineslice canvas clipoffset
                        m_previewCanvas.Layout.ClipOffsetX -= offset * 0.5f / clipScale1;
                        m_nineSliceCanvas.Layout.ClipOffsetX += offset * 0.5f / clipScale2;
                    }
                };
            }
        }

        /// <summary>
        /// Fit-to-view is deferred to the next post-layout update because the canvas sizes are not
        /// final yet, and each handler unhooks itself. The nine-slice canvas is fitted only while
        /// it exists and its splitter is not collapsed.
        /// </summary>
        void RecentreViews()
        {
            m_previewCanvas.OnPostLayoutUpdate += (a, b, c) =>
            {
                m_previewCanvas.OnPostLayoutUpdate.RemoveThis();
                m_previewCanvas.ZoomCentreFit(false);
            };

            if (m_nineSliceCanvas != null && m_splitter.IsCollapsed == false)
            {
                m_nineSliceCanvas.OnPostLayoutUpdate += (a, b, c) =>
                {
                    m_nineSliceCanvas.OnPostLayoutUpdate.RemoveThis();
                    m_nineSliceCanvas.ZoomCentreFit(false);
                };
            }
        }

        /// <summary>
        /// Returns the value from GMNineSliceData.GetGuideValue and puts the guide's position in
        /// sprite pixels into _coord. Right and bottom values are insets from the far edge, so a
        /// 64-pixel-wide sprite with a right value of 16 has its guide at x 48. Without nine-slice
        /// data both are 0 and the colour is NOALPHA_Black.
        /// </summary>
        int GetGuideValue(GMNineSliceData.eSlice _slice, out int _coord, out Colour _colour)
        {
            GMNineSliceData ns = SpriteResource?.nineSlice;
            if(ns != null)
            {
                _colour = new Colour(ns.guideColour[(int)_slice]);

                // Get clamped coordinate
                int coord = ns.GetGuideValue(_slice);

                // Get unclamped
                _coord = coord;
                if (_slice == GMNineSliceData.eSlice.Right)
                    _coord = SpriteResource.width - coord;
                else if (_slice == GMNineSliceData.eSlice.Bottom)
                    _coord = SpriteResource.height - coord;

                return coord;
            }

            _colour = Colour.NOALPHA_Black;
            _coord = 0;
            return 0;
        }

        /// <summary>
        /// Draws the four guides as lines in sprite space across the visible area. When a slice is
        /// selected, it then fills either that cell or every other cell, depending on the highlight
        /// style.
        /// </summary>
        void Canvas_ClientRender(TimeSpan _deltatime, rect _contentArea)
        {
            int spriteWidth = SpriteResource.width;
            int spriteHeight = SpriteResource.height;

            // Line list with room for 100 vertices; the four guides need 8.
            PrimitiveBuilder pb = new PrimitiveBuilder(ePrimType.LineList, null, VertexFormat.Standard2D_NoTexture, 100, "NineSliceGuides");

            var layout = m_previewCanvas.Layout;

            // draw guilds lines
            for (int i = 0; i < 4; ++i)
            {
                GMNineSliceData.eSlice slice = (GMNineSliceData.eSlice)i;
                Colour colour;

                int coord;
                GetGuideValue(slice, out coord, out colour);

                float p0x, p0y, p1x, p1y;
                // Even indices are the vertical guides with a fixed x, and odd ones are horizontal
                // with a fixed y. The visible extent is the clip offset plus the content size
                // divided by ClipScale: an offset of 10 and a 200-pixel-tall area at ClipScale 2
                // give a line from y 10 to y 110.
                if ((i & 1) == 0)
                {
                    p0x = p1x = coord;
                    p0y = layout.ClipOffsetY;
                    p1y = p0y + _contentArea.h / layout.ClipScale;
                }
                else
                {
                    p0x = layout.ClipOffsetX;
                    p1x = p0x + _contentArea.w / layout.ClipScale;
                    p0y = p1y = coord;
                }
                pb.Position(p0x, p0y);
                pb.Colour(colour);
                pb.Position(p1x, p1y);
                pb.Colour(colour);
            }

            pb.End(true);

            // draw area fill for current slice focus
            if (m_selectedSlice != GMNineSliceData.eSlice.Undefined)
            {
                GMNineSliceData ns = SpriteResource.nineSlice;
                // With no nine-slice data there is nothing to highlight, so the guides drawn above
                // are the whole output.
                if (ns == null)
                    return;

                Colour highlight = new Colour(ns.highlightColour);
                // InverseHighlight fills the eight cells around the selected one instead of the
                // selected cell itself.
                bool inv = ns.highlightStyle == GMNineSliceData.eHighlightStyle.InverseHighlight;

                //dividers
                int[] x0 = { 0, ns.left, spriteWidth - ns.right, spriteWidth };
                // Column and row edges of the 3 by 3 grid. A 64-pixel-wide sprite with left 8 and
                // right 16 gives 0, 8, 48, 64, so cell x spans x0[x] to x0[x + 1].
                int[] y0 = { 0, ns.top, spriteHeight - ns.bottom, spriteHeight };

                pb = new PrimitiveBuilder(ePrimType.TriList, null, VertexFormat.Standard2D_NoTexture, 6, "Scene::DrawQuad");

                // SliceEnumToIndex gives the row-major cell number, which the loop below rebuilds
                // as y * 3 + x.
                int selectedIdx = NineSliceHelper.SliceEnumToIndex(m_selectedSlice);

                for (int y = 0; y < 3; ++y)
                    for (int x = 0; x < 3; ++x)
                    {
                        int i = y * 3 + x;
                        if ((inv && i != selectedIdx) || (!inv && i == selectedIdx))
                            Scene.DrawQuad(
                            (float)x0[x], (float)y0[y],
                            (float)(x0[x + 1] - x0[x]), (float)(y0[y + 1] - y0[y]),
                            highlight, pb);
                    }

                pb.End(true);
            }
        }

        /// <summary>
        /// Responds to the left or right button only. Over a guide, either button starts a drag
        /// wrapped in an undo action that captures the sprite and its nine-slice data. The early
        /// return keeps that click from also changing the slice selection.
        /// </summary>
        void Canvas_OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if ((_buttons & (eMouseButtons.Left | eMouseButtons.Right)) == 0)
                return;

            if (m_overGuide != GMNineSliceData.eSlice.Undefined)
            {
                m_dragGuide = m_overGuide;

                ninesliceGuideUndo = UndoManager.StartUndoableAction("move nineslice guide", (object)new object[] { SpriteResource, SpriteResource.nineSlice });
                return;
            }

            // A right click away from the guides selects the cell under the cursor. Right-clicking
            // the selected cell again clears the selection.
            if ((_buttons).HasFlag(eMouseButtons.Right))
            {
                // Check region of clicked location
                int x = 0;
                int y = 0;

                GMSpriteAdapter spriteAdapter = SpriteResource.adapter<GMSpriteAdapter>();
                int spriteWidth = SpriteResource.width;
                int spriteHeight = SpriteResource.height;
                float pointX;
                float pointY;
                m_previewCanvas.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out pointX, out pointY);

                // Column test: past width minus the right inset is column 2, at or past the left
                // inset is column 1, and anything else is column 0. For width 64, left 8 and right
                // 16, x 50 gives 2, x 8 gives 1 and x 7.9 gives 0. The row test uses a strict
                // comparison against the top inset, so a y equal to it stays in row 0.
                if (pointX > spriteWidth - spriteAdapter.ninesliceRight)
                {
                    x = 2;
                }
                else if (pointX >= spriteAdapter.ninesliceLeft)
                {
                    x = 1;
                }

                if (pointY > spriteHeight - spriteAdapter.ninesliceBottom)
                {
                    y = 2;
                }
                else if (pointY > spriteAdapter.ninesliceTop)
                {
                    y = 1;
                }

                // Turns the row-major cell index, 0 to 8, into the slice enum.
                GMNineSliceData.eSlice slice = NineSliceHelper.SliceIndexToEnum(x + (y * 3));
                if (slice != GMNineSliceData.eSlice.Undefined && slice == SelectedSlice)
                {
                    SelectedSlice = GMNineSliceData.eSlice.Undefined;
                }
                else
                {
                    SelectedSlice = slice;
                }
            }
        }

        /// <summary>
        /// Ends a guide drag. It restores the default cursor and closes the undo action opened on
        /// mouse down, so all the positions written during the drag undo together.
        /// </summary>
        void Canvas_OnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_dragGuide != GMNineSliceData.eSlice.Undefined)
            {
                SetCursor(null);
                m_dragGuide = GMNineSliceData.eSlice.Undefined;

                UndoManager.EndUndoableAction(ninesliceGuideUndo);
            }
        }

        /// <summary>
        /// Moves the dragged guide, or otherwise finds which guide the cursor is over and sets a
        /// splitter cursor. It also keeps the nine-slice canvas on the dope sheet's head. It is
        /// attached only while nine-slice mode is on, when m_nineSliceCanvas exists.
        /// </summary>
        void Canvas_OnMouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            GMSpriteAdapter adapter = SpriteResource.adapter<GMSpriteAdapter>();

            float pointX;
            float pointY;
            m_previewCanvas.Layout.ConvertRelativePositionToChildSpace(_mousex, _mousey, out pointX, out pointY);


            if (m_dragGuide != GMNineSliceData.eSlice.Undefined)
            {
                // Rounds to whole pixels. Right and bottom are stored as insets, so on a
                // 64-pixel-wide sprite a drag to x 47.6 rounds to 48 and sets ninesliceRight to
                // 16. Each write goes through the adapter inside the open undo action.
                int x = (int)Math.Round(pointX);
                int y = (int)Math.Round(pointY);

                switch (m_dragGuide)
                {
                    case GMNineSliceData.eSlice.Left:
                        adapter.ninesliceLeft = x;
                        break;
                    case GMNineSliceData.eSlice.Top:
                        adapter.ninesliceTop = y;
                        break;
                    case GMNineSliceData.eSlice.Right:
                        adapter.ninesliceRight = SpriteResource.width - x;
                        break;
                    case GMNineSliceData.eSlice.Bottom:
                        adapter.ninesliceBottom = SpriteResource.height - y;
                        break;
                }
            }
            else
            {
                // Hover is recomputed on every move, so leaving a guide clears it before the next
                // mouse down.
                m_overGuide = GMNineSliceData.eSlice.Undefined;

                int coord;
                Colour colour;
                string cursor = null;

                // on-mouse only events
                if (m_previewCanvas.RelativeContentRect.Contains(_mousex, _mousey))
                {
                    // The pointer is over the preview, so zoom shortcuts go back to the preview
                    // canvas. Guides are tested only when no button is held, no zoom gesture is
                    // shown and the mask addon does not hold mouse input, so grabbing a guide does
                    // not compete with zooming or bounding-box editing.
                    NineslicePanAreaFocus = false;

                    // hover over guide - change cursor
                    if ((_buttons & (eMouseButtons.Left | eMouseButtons.Right | eMouseButtons.Middle)) == 0 && // no button held
                        m_previewCanvas.DisplayedMouseAction != eUserInteraction.Zoom &&
                        !m_maskAddon.HasMouseInputFocus)
                    {
                        // Converts the screen grab distance into sprite pixels for the proximity
                        // test below.
                        float distanceFromGuide = ms_grabPixelDist / m_previewCanvas.Layout.ClipScale;

                        // check line proximity
                        for (int i = 0; i < 4; ++i)
                        {
                            GMNineSliceData.eSlice slice = (GMNineSliceData.eSlice)i;

                            GetGuideValue(slice, out coord, out colour);

                            // Even indices are vertical guides, compared against x, and get the
                            // vertical splitter cursor. Because of the break, the first guide in
                            // index order that is within range wins.
                            bool position = (i & 1) == 0;

                            if ((position ? Math.Abs(pointX - coord) : Math.Abs(pointY - coord)) < distanceFromGuide)
                            {
                                m_overGuide = slice;
                                cursor = position ? kVCursor : kHCursor;
                                break;
                            }
                        }
                    }
                }
                // Passing null when no guide is near restores the default cursor.
                SetCursor(cursor);
            }

            // Keeps the nine-slice canvas showing the same time as the dope sheet, calling
            // DisplaySequence only when the head has changed.
            if (m_dopesheet.SequenceDisplayHead != m_nineSliceHead)
            {
                m_nineSliceHead = m_dopesheet.SequenceDisplayHead;
                m_nineSliceCanvas.DisplaySequence(m_nineSliceHead);
            }
        }

        /// <summary>
        /// Swaps the OS cursor only when the requested name differs. The previous cursor id is
        /// removed, then a new one is added unless the name is null, which leaves the default
        /// cursor.
        /// </summary>
        private void SetCursor(string _cursor)
        {
            if (_cursor != m_cursorType)
            {
                if (m_cursorId >= 0)
                {
                    WindowInterface.RemoveCursor(m_cursorId);
                }

                if (_cursor != null)
                {
                    m_cursorId = WindowInterface.AddCursor(_cursor);
                }

                m_cursorType = _cursor;
            }
        }
        #endregion Gadgets

        #region Preferences

        /// <summary>
        /// Preference settings for the editor, registered by type. Each attribute gives the
        /// preference key, its description, its localisation key and its type, and the constants
        /// below repeat the keys for code that looks them up by string.
        /// </summary>
        public class SpriteEditorPrefs
        {
            [Preferences.Prefs("cloud.Sprite Editor.Confirm Dialogs.Confirm Import Dialog", "Automatic dialog choice on file import", "SpriteEditorPref_ImportImages", Preferences.ePrefType.Enum, new object[] { false, false })]
            public ConfirmDialog.eStandardConfirmPreference ConfirmImportPref
            {
                get; set;
            }

            [Preferences.Prefs("cloud.Sprite Editor.Confirm Dialogs.Failed To Load Choice", "Automatic choice for images that failed to load", "SpriteEditorPref_FailedToLoadImages", Preferences.ePrefType.Enum, new object[] { false, false })]
            public ConfirmDialog.eStandardAcceptancePreference ChoiceFailedToLoad
            {
                get; set;
            }

            [Preferences.Prefs("cloud.Sprite Editor.ResizeOrigin", "Apply resize and scale to sprite origin", "SpritePref_ResizeOrigin", Preferences.ePrefType.boolean, new object[] { })]
            public bool ResizeApplyToOrigin { get; set; } = true;

            /// <summary>
            /// Both dialog choices start at None; ResizeApplyToOrigin defaults to true through its
            /// initializer.
            /// </summary>
            public SpriteEditorPrefs()
            {
                ConfirmImportPref = ConfirmDialog.eStandardConfirmPreference.None;
                ChoiceFailedToLoad = ConfirmDialog.eStandardAcceptancePreference.None;
            }

            /// <summary>
            /// Must match the key in the attribute above. ImportImageFiles passes the same key to
            /// ConfirmDialog as the preference for its confirmation.
            /// </summary>
            public const string ConfirmImport = "cloud.Sprite Editor.Confirm Dialogs.Confirm Import Dialog";
            public const string FailedToLoad = "cloud.Sprite Editor.Confirm Dialogs.Failed To Load Choice";
            public const string ResizeOrigin = "cloud.Sprite Editor.ResizeOrigin";
        }

        /// <summary>
        /// Static and set by PluginInitialised; it stays null until that has run.
        /// </summary>
        public static SpriteEditorPrefs PrefSettings { get; private set; }

        /// <summary>
        /// Registration must come before Get, so the manager knows the settings type it is asked
        /// for.
        /// </summary>
        public static void PluginInitialised()
        {
            // Register settings object
            Preferences.PreferencesManager.Register(typeof(SpriteEditorPrefs));

            // Set up static settings object for easy access
            PrefSettings = Preferences.PreferencesManager.Get<SpriteEditorPrefs>();
        }
        #endregion Preferences

        #region IResourceEditor Implementation

        public ModulePackage Package { get { return ModulePackage; } }

        /// <summary>
        /// Returns the single sprite this editor shows, which is null before a sprite is bound.
        /// </summary>
        public IReadOnlyList<IdReference> GetResourceIds()
        {
            return new[] { m_sprite };
        }

        /// <summary>
        /// Command name used to reopen this editor from saved layouts and bookmarks, and to open
        /// further sprites when one request names several.
        /// </summary>
        public string OpenCommand { get { return "open_sprite_editor"; } }
        #endregion

        #region ZEUS INTERFACE STUFF
        public bool IsSequencePlaying { get { return m_dopesheet.IsSequencePlaying; } }

        IWindowInterface WindowInterface { get { return ModulePackage.WindowManager; } }

        /// <summary>
        /// Null whenever no sprite is bound; SpriteResource below is also null when the reference
        /// does not hold a GMSprite. Most handlers dereference these without checks, so they assume
        /// a sprite is bound.
        /// </summary>
        public GMSequence SequenceResource { get { return SpriteResource?.sequence; } }

        GMSprite SpriteResource { get { return m_sprite?.resource as GMSprite; } }

        /// <summary>
        /// Rebinding order matters. The old resource's watchers and bindings are removed before the
        /// new reference is stored. Then the new sprite is watched and, once the window exists, the
        /// window and dope sheet are bound to the sprite and its sequence.
        /// </summary>
        public IdReference Sprite
        {
            get { return m_sprite; }
            set
            {
                if (m_sprite != null)                                                                         // if not first time associated
                {
                    m_sprite.resource.StopWatchingForChange(Controller_OnChange);                  // stop listening for changes
                    m_sprite.resource.OnDeleted -= Controller_OnDelete;
                    if (m_window != null)
                    {
                        m_window.UnbindModelObject();
                        m_dopesheet.UnbindModelObject();
                    }
                }
                m_sprite = value;
                if (SpriteResource != null)
                {
                    //ensure the sprite frame array is up to date
                    //force update in case corrupted project
                    var sprframes = SpriteResource.frames;
                    // A sprite with no frames gets one before anything binds to it, so the dope
                    // sheet and canvases have a frame to show.
                    if (sprframes == null || !sprframes.Any())
                    {
                        m_sprite.adapter<GMSpriteAdapter>().AddFrame();
                    }
                    SpriteResource.StartWatchingForChange(Controller_OnChange);    // init relevant properties
                    SpriteResource.OnDeleted += Controller_OnDelete;
                    UpdateWindowTitleBars();
                }
                // The window and dope sheet exist only after CreateEditorWindow has built them,
                // which is why that method sets Sprite after creating the dope sheet.
                if ((m_window != null) && (m_sprite != null))
                {
                    m_window.BindModelObject(SpriteResource);                                     // bind to sprite
                    m_dopesheet.BindModelObject(SequenceResource);                                     // bind to sequence
                    // The first dope-sheet track, when there is one, does not accept keys before
                    // time zero.
                    var firstTrack = m_dopesheet.Tracks?.TrackPanel?.Tracks?.FirstOrDefault();
                    if (firstTrack != null)
                        firstTrack.AllowNegativeKey = false;
                }
            }
        }

        /// <summary>
        /// Params[0] picks the entry path: an XmlNode restores a saved layout, a SpriteBookmark
        /// follows a bookmark, and anything else is treated as a list of sprite ids. Each path
        /// returns once it has taken over; falling through to the end deactivates this instance.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            ModulePackage = _ide;
            if (_ide?.Params == null)
                return;

            var layoutNode = (_ide.Params)[0] as XmlNode;
            if (layoutNode != null)
            {
                LoadProjectLayout(layoutNode);
                return;
            }

            SpriteBookmark bookmark = (_ide.Params)[0] as SpriteBookmark;
            if (bookmark != null)
            {
                GetBookmark(bookmark);
                return;
            }

            var idReferences = (IReadOnlyList<IdReference>)(_ide.Params)[0];
            if (idReferences != null)
            {
                List<IdReference> toOpenList = new List<IdReference>();

                // Sprites that are already open are only focused, and their existing editor gets
                // the requested init action. The rest are queued for opening.
                foreach (IdReference id in idReferences)
                {
                    SpriteEditorModule editor;
                    if (OpenEditors.TryGetValue(id, out editor))
                    {
                        Window editorWindow = editor.m_window;
                        if (editorWindow != null)
                        {
                            ModulePackage.WindowManager.SetFocus(editorWindow);
                            ModulePackage.WindowManager.PanToGadget(editorWindow);
                            editor.PerformInitAction(_ide.Params);
                        }
                    }
                    else
                    {
                        toOpenList.Add(id);
                    }
                }

                // This instance opens the first queued sprite itself. The rest re-issue
                // open_sprite_editor one id at a time, so each gets its own module instance. The
                // workspace is Params[2] when it is a TabItem, and the current workspace
                // otherwise.
                if (toOpenList.Count > 0)
                {
                    //get workspace
                    TabItem workspace = (_ide.Params.Length > 2 ? (_ide.Params[2] as TabItem) : null) ??
                                        _ide.WindowManager.CurrentWorkspace;

                    CreateEditorWindow(toOpenList[0], workspace);
                    PerformInitAction(_ide.Params);

                    foreach (var id in toOpenList.Skip(1))
                    {
                        Command.execute("open_sprite_editor", new List<IdReference>() { id }, null, workspace);
                    }

                    return;
                }
            }

            // Reached when every id was already open or there was nothing usable to open, which
            // leaves this instance without a window.
            PluginManager.DeactivatePlugin(GetType(), this);
        }

        /// <summary>
        /// A fourth parameter names a follow-up step. Resize opens the resize dialog, for PNG
        /// sprites only; Import starts a file import; any other value does nothing.
        /// </summary>
        void PerformInitAction(object[] _params)
        {
            if (_params != null && _params.Length >= 4)
            {
                // we have a value in the params - perform resize or import action
                switch ((string)_params[3])
                {
                    case "Resize":
                        if (SpriteResource?.type == eGMSpriteType.PNG)
                        {
                            OpenResizeDialog(true, true, true);
                        }
                        break;

                    case "Import":
                        Import();
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the editor from the SpriteEditorWindow layout, returning null when that layout
        /// yields no Window. Order matters: the dope sheet exists before Sprite is set so that it
        /// gets bound, the sprite is bound before the resize dialog and gadgets read it, and the
        /// preview canvas exists before the dope-sheet toolbar and the mask addon use it.
        /// </summary>
        Window CreateEditorWindow(IdReference _id, TabItem _workspace, WorkspaceChainInfo _chainInfo = null)
        {
            List<IGadget> layout = ModulePackage.WindowManager.CreateLayout("SpriteEditorWindow");
            if (layout == null || layout.Count == 0)
                return null;

            var window = layout[0] as Window;
            if (window == null)
                return null;

            m_window = window;

            // Destroying the window disposes this module. A second destroy handler further down
            // runs the close clean-up.
            m_window.OnDestroyed += _ => Dispose();

            m_dopesheet = new SpriteDopeSheet(this);
            m_dopesheet.OnHeaderMouseDown += DopeSheet_HeaderMouseDown;
            m_dopesheet.OnKeyMoved += DopeSheet_KeyMoved;
            m_dopesheet.OnKeyResized += DopeSheet_KeyResized;
            m_dopesheet.OnOSDnd += DopeSheet_OnOsDndEvent;
            m_dopesheet.OnBroadcast += DopeSheet_BroadcastEvent;

            // Fill layout
            window.FindGadget("sprite_frames_container", true).AddChildGadget(m_dopesheet);

            // bind
            Sprite = _id;

            // setup resize dialog & overview
            m_spriteResizeDialog = new SpriteResizeDialog(ModulePackage.WindowManager, SpriteResource);

            // sort out gadgets
            SubscribeToGadgets(window);

            // setup canvas area
            CreateCanvasArea();

            // Needs the preview canvas made by CreateCanvasArea just above.
            m_dopesheet.InitialiseToolbar(m_previewCanvas);

            UpdateCollisionKind(SpriteResource.collisionKind);
            UpdateWindowTitleBars();
            UpdateTextureGroups();
            ToggleBboxUI();

            // The editor leaves OpenEditors as soon as closing begins, and again on destroy. The
            // second time, TryRemoveOpenEditor finds nothing and returns.
            window.OnCloseBegin += TryRemoveOpenEditor;
            window.OnDestroyed += _reason => { EditorWindow_OnCloseBegin(); };

            ModulePackage.WindowManager.AddChainRoot(window, _workspace);
            ModulePackage.WindowManager.SetFocus(window);
            ModulePackage.WindowManager.PanToGadget(window);
            
            if (_chainInfo != null)
            {
                //do this AFTER setting the Model as this will create the extended layout
                ModulePackage.WindowManager.FindParentChain(m_window).RestoreWorkspaceChainInfo(_chainInfo);
            }

            // layout stuff
            ProjectLayout.RegisterForSave(window, this, (d, n) => SaveProjectLayout(d, n), "open_sprite_editor");
            // Registers this editor with the open_sprite_editor command as a bookmark type, so
            // SetBookmark and GetBookmark are used for it.
            Command.execute("register_bookmark_type", this, "open_sprite_editor");

            // Dictionary.Add throws on a duplicate id. Initialise and GetBookmark look the id up
            // first and focus the existing editor instead.
            OpenEditors.Add(_id, this);

            // Fits the preview on every layout update until the window has been restored once;
            // after that, the handler removes itself on its next run. Sprites with a sequence are
            // centre-fitted, and others are panned to minimum zoom.
            if (0 < SpriteResource.frames.Count)
            {
                bool restored = false;
                m_window.OnRestoreWindow += () =>
                    {
                        m_window.OnRestoreWindow.RemoveThis();
                        restored = true;
                    };
                m_window.OnLayoutUpdate += (up, crect, cliprect) =>
                {
                    if (restored)
                        m_window.OnLayoutUpdate.RemoveThis();

                    if (SpriteResource.frames.Count == 0)
                    {
                        return;                 // might have disappered since (user is fast, frames is array or is weird in this case)
                    }
                    if (SequenceResource != null)
                        m_previewCanvas.ZoomCentreFit(false);
                    else
                        m_previewCanvas.PanAreaZoom(PanDestination.MinZoom, 0, 0, 0);
                };
            }
            
            m_nameTextBox = m_window.FindGadget<TextBox>("textbox_name");

            m_texSettingsWin = m_window.FindGadget<Window>("texsettings_window");
            m_ninesliceWin = m_window.FindGadget<Window>("nslice_settings_window");

            // Both settings panels start minimized, before NinesliceInit hooks their restore and
            // minimize events, so this minimize does not switch nine-slice mode.
            m_texSettingsWin?.Minimize(true);
            m_ninesliceWin?.Minimize(true);
            NinesliceInit();

            // Applies the type-dependent enabling now that all the gadgets it touches have been
            // found.
            OnSpriteTypeChanged(SpriteResource.type);

            // These project subscriptions are undone in EditorWindow_OnCloseBegin.
            var project = SpriteResource.project.resource as GMProject;
            project.OnResourceAdded += Project_OnResourceAddedRemoved;
            project.OnResourceRemoved += Project_OnResourceAddedRemoved;
            project.OnActiveConfigChanged += Project_OnActiveConfigChanged;

            return window;
        }

        /// <summary>
        /// Only texture group resources affect the texture group combo, so other additions and
        /// removals are ignored.
        /// </summary>
        void Project_OnResourceAddedRemoved(IdReference _id)
        {
            if (_id.resource is GMTextureGroup)
                UpdateTextureGroups();
        }

        void Project_OnActiveConfigChanged(string _newConfig)
        {
            UpdateTextureGroups();
        }

        /// <summary>
        /// SWF and Spine sprites freeze their frames: the dope sheet becomes read-only and the
        /// frame commands return early. Nine-slice settings apply to PNG only, and image editing,
        /// resizing and texture settings need an editor, as HasEditor decides. Types other than SWF
        /// and Spine disable the type label.
        /// </summary>
        void OnSpriteTypeChanged(eGMSpriteType _type)
        {
            m_freezeFrames = _type == eGMSpriteType.SWF || _type == eGMSpriteType.Spine;
            m_dopesheet.ReadOnly = m_freezeFrames;

            DeactivateSection(m_ninesliceWin, _type != eGMSpriteType.PNG);

            bool hasEditor = HasEditor(SpriteResource.type);
            m_editImages.Deactivated = !hasEditor;
            m_btnResize.Deactivated = !hasEditor;
            DeactivateSection(m_texSettingsWin, !hasEditor);

            if (m_spriteTypeLabel != null)
            {
                switch (_type)
                {
                    case eGMSpriteType.SWF:
                        m_spriteTypeLabel.LocalisationCaption = "SpriteEditor_SWFLabel";
                        m_spriteTypeLabel.ToolTipLocalisationCaption = "SpriteEditor_SWFLabelTT";
                        break;
                    case eGMSpriteType.Spine:
                        m_spriteTypeLabel.LocalisationCaption = "SpriteEditor_SpineLabel";
                        m_spriteTypeLabel.ToolTipLocalisationCaption = "SpriteEditor_SpineLabelTT";
                        break;
                    default:
                        m_spriteTypeLabel.RequestDisabled = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Changes nothing when the window is null or already in the requested state. Deactivating
        /// minimizes first, and reactivating leaves the window minimized. The minimize button,
        /// title bar and title label follow the window's state.
        /// </summary>
        private void DeactivateSection(Window _window, bool _deactivate)
        {
            if (_window != null && _window.Deactivated != _deactivate)
            {
                if (_deactivate)
                {
                    _window.Minimize(true);
                    
                }

                _window.Deactivated = _deactivate;
                if (_window.MinimizeButton != null)
                    _window.MinimizeButton.Deactivated = _deactivate;
                _window.WindowTitleBar.Deactivated = _deactivate;
                _window.WindowTitleBar.TitleLabel.Deactivated = _deactivate;
            }
        }

        /// <summary>
        /// Manual bounding-box inputs are enabled only in Manual mode. The tolerance slider is
        /// enabled in Automatic mode, for Precise collision, or for PrecisePerFrame unless the mode
        /// is FullImage. So FullImage with Precise enables it, while FullImage with PrecisePerFrame
        /// does not.
        /// </summary>
        void ToggleBboxUI()
        {
            ToggleEnableBboxInput(SpriteResource.bboxMode == eBboxMode.Manual);
            ToggleSliderControls(
                SpriteResource.bboxMode == eBboxMode.Automatic ||
                (SpriteResource.collisionKind == eSpriteColKind.Precise ||
                 (SpriteResource.collisionKind == eSpriteColKind.PrecisePerFrame &&
                  SpriteResource.bboxMode != eBboxMode.FullImage)));
        }

        /// <summary>
        /// Maps an SWF precision to a 1 to 100 slider quality with two linear pieces that meet at
        /// precision 0.5 and quality 50. Precision is clamped to 0.05 to 5, where 0.05 gives 100
        /// and 5 gives 1. For example, 0.275 gives fraction 0.5 and quality 75, and 2.75 gives
        /// quality 25.5.
        /// </summary>
        private float GetSWFQualityValueFromPrecision(float _precision)
        {
            // interpolates between range to make precision match (appproximation of swf_math_get_quality)
            if (_precision > SWF_MIN_PRECISION)
            {
                _precision = SWF_MIN_PRECISION;
            }

            if (_precision < SWF_MAX_PRECISION)
            {
                _precision = SWF_MAX_PRECISION;
            }

            float value = SWF_DEFAULT_QUALITY;
            if (_precision < SWF_DEFAULT_PRECISION)
            {
                float fraction = (_precision - SWF_DEFAULT_PRECISION) / (SWF_MAX_PRECISION - SWF_DEFAULT_PRECISION);
                value = (SWF_MAX_QUALITY - SWF_DEFAULT_QUALITY) * fraction + SWF_DEFAULT_QUALITY;
            }
            else
            {
                float fraction = (_precision - SWF_DEFAULT_PRECISION) / (SWF_MIN_PRECISION - SWF_DEFAULT_PRECISION);
                value = (SWF_MIN_QUALITY - SWF_DEFAULT_QUALITY) * fraction + SWF_DEFAULT_QUALITY;
            }
            return value;
        }

        /// <summary>
        /// Inverse of GetSWFQualityValueFromPrecision: quality is clamped to 1 to 100 and mapped
        /// back. Quality 75 gives precision 0.275, and quality 50 gives 0.5.
        /// </summary>
        private float GetSWFPrecisionValueFromQuality(float _quality)
        {
            // interpolates between range to make precision match (appproximation of swf_math_get_quality)
            if (_quality < SWF_MIN_QUALITY)
            {
                _quality = SWF_MIN_QUALITY;
            }

            if (_quality > SWF_MAX_QUALITY)
            {
                _quality = SWF_MAX_QUALITY;
            }

            float value = SWF_DEFAULT_PRECISION;
            if (_quality > SWF_DEFAULT_QUALITY)
            {
                float fraction = (_quality - SWF_DEFAULT_QUALITY) / (SWF_MAX_QUALITY - SWF_DEFAULT_QUALITY);
                value = (SWF_MAX_PRECISION - SWF_DEFAULT_PRECISION) * fraction + SWF_DEFAULT_PRECISION;
            }
            else
            {
                float fraction = (_quality - SWF_DEFAULT_QUALITY) / (SWF_MIN_QUALITY - SWF_DEFAULT_QUALITY);
                value = (SWF_MIN_PRECISION - SWF_DEFAULT_PRECISION) * fraction + SWF_DEFAULT_PRECISION;
            }
            return value;
        }
        #endregion

        #region INTERNAL STUFF

        private GUIBase m_bboxInputArea;

        /// <summary>
        /// The editor window, which stays null for instances that never open one. CloseSpriteEditor
        /// uses that to decide whether to close a window or just deactivate.
        /// </summary>
        private Window m_window;

        private Label m_widthLabel;
        private SpriteResizeDialog m_spriteResizeDialog;
        private Button m_btnResize;
        /// <summary>
        /// Holds the tolerance slider and textbox. It may be null, which ToggleSliderControls
        /// checks.
        /// </summary>
        private GUIBase m_toleranceStack;

        private ComboBox m_collisionMode;

        /// <summary>
        /// The pending delete confirmation, kept so that a new delete request closes the previous
        /// dialog first.
        /// </summary>
        private ConfirmDialog m_deleteDialog;

        /// <summary>
        /// SWF-only controls are detached from their parent for other types and reinserted when the
        /// type changes to SWF. The parent and index are captured once in SubscribeToGadgets so the
        /// controls can be put back.
        /// </summary>
        private GUIBase m_swfControls;
        private GUIBase m_swfControlsParent;
        private int m_swfControlsIndex;

        private ComboBox m_originCombo;
        private NumericTextBox m_textboxOrigX;
        private NumericTextBox m_textboxOrigY;

        // SWF Settings slider values
        const float SWF_DEFAULT_PRECISION = 0.5f;
        /// <summary>
        /// These precision values run the opposite way to their names: MAX is the smallest number
        /// and MIN the largest, so a finer setting means a smaller precision and a higher quality.
        /// </summary>
        const float SWF_MAX_PRECISION = 0.05f;
        const float SWF_MIN_PRECISION = 5;
        const float SWF_MIN_QUALITY = 1;
        const float SWF_MAX_QUALITY = 100;
        const float SWF_DEFAULT_QUALITY = 50;

        #region ZEUS STUFF
        private ComboBox m_comboCollisionType;
        private ComboBox m_comboTextureGroups;
        /// <summary>
        /// Main preview, created in CreateCanvasArea. It hosts the guide drawing, the mask addon
        /// and the origin handle.
        /// </summary>
        private SequenceCanvas m_previewCanvas;

        private SpriteDopeSheet m_dopesheet;
        
        /// <summary>
        /// Set by OnSpriteTypeChanged for SWF and Spine sprites. Frame editing commands return
        /// early while it is true.
        /// </summary>
        bool m_freezeFrames;

        private Label m_heightLabel;

        /// <summary>
        /// True while a resize dialog opened by an import is showing. OpenImageEditor leaves such a
        /// dialog alone and only hands over a dialog the user opened.
        /// </summary>
        private bool m_importImagesResizeDialogActive;

        private bool m_skipeSpriteColKind;                                  // for preventing updateCollisionKind() calls to SetCollisionKind()

        private IdReference m_sprite; // the sprite to preview

        internal ModulePackage ModulePackage;
        #endregion ZEUS STUFF

        #region COPY/PASTE
        /// <summary>
        /// Static, so frames copied in one sprite editor can be pasted into another. m_copySprite
        /// records the source sprite for the type and size checks in PasteFrames.
        /// </summary>
        static IList<CopyItem> m_copyBuffer;
        static IdReference m_copySprite;

        #endregion

        #region Export
        private Label m_spriteexport;
        #endregion

        private Label m_spriteTypeLabel;

        private bool m_disposed;

        private Button m_editImages;

        /// <summary>
        /// Set while the collision mode combo handler writes bboxMode, so the combo reselection
        /// that the change triggers is ignored.
        /// </summary>
        private bool m_ignoreColMode;

        private CheckBox m_tileHCheckbox;
        private CheckBox m_tileVCheckbox;
        private CheckBox m_preMultiplyCheckbox;
        private CheckBox m_use3DCheckbox;
        private CheckBox m_edgeFilteringCheckbox;

        private GUIBase m_texgroupLabel;

        #region Bounding Box UI

        /// <summary>
        /// Bounding-box addon on the preview. Its mouse focus blocks guide hovering, and its
        /// enabled state, together with Manual mode, turns preview zoom off.
        /// </summary>
        private SpritePreviewMaskAddon m_maskAddon;

        #endregion

        private TextBox m_nameTextBox;
        private Window m_ninesliceWin;
        private Window m_texSettingsWin;

        private static Colour kBBoxColour = new Colour(0x80808080);

        /// <summary>
        /// Whether the pointer is over the nine-slice canvas. Its mouse up handler uses this to
        /// hide the transform handles after a drag that ended outside.
        /// </summary>
        private bool m_bPreviewMouseOver;
        private bool m_bShowTransformHandles;

        private MessageDialog m_importFailedDialog;

        /// <summary>
        /// Shows or hides the transform handles by selecting or deselecting the canvas sprite on
        /// the nine-slice canvas. While either of them is absent, a change only updates the flag.
        /// </summary>
        bool ShowTransformHandles
        {
            get
            {
                return m_bShowTransformHandles;
            }
            set
            {
                if (value != m_bShowTransformHandles)
                {
                    m_bShowTransformHandles = value;
                    if (m_canvasSprite != null)
                    {
                        if (m_nineSliceCanvas != null)
                        {
                            if (m_bShowTransformHandles)
                            {
                                m_nineSliceCanvas.SelectItem(m_canvasSprite, true);
                            }
                            else
                            {
                                m_nineSliceCanvas.DeselectAll();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sprite element of the nine-slice canvas, taken from its first child in
        /// CreateNineSliceCanvas.
        /// </summary>
        CanvasSprite m_canvasSprite;

        /// <summary>
        /// Builds the second canvas, bound to the sequence head and rendering with the nine-slice
        /// filter. Translate, rotate and scale are the allowed interactions, gizmos are off, and
        /// the sprite element uses a centre origin.
        /// </summary>
        void CreateNineSliceCanvas()
        {
            m_nineSliceCanvas = new SequenceCanvas(true, false, true, ModulePackage.WindowManager);
            m_nineSliceCanvas.BindPropertyName = "headPosition";
            m_nineSliceCanvas.BindModelObject(SequenceResource);
            m_nineSliceCanvas.ReadOnly = true;
            m_nineSliceCanvas.GizmosEnabled = false;
            m_nineSliceCanvas.AllowedInteractions = eUserInteraction.Translate | eUserInteraction.Rotate | eUserInteraction.Scale;

            m_nineSliceCanvas.ShowZoomWidget = true;
            m_nineSliceCanvas.ZoomWidget.ToolFlags = 0;

            m_nineSliceCanvas.BackdropStyleName = null;
            m_nineSliceCanvas.BackdropFitMargin = null;
            m_nineSliceCanvas.CacheInView = false;
            m_nineSliceCanvas.EnableNineSlice = SequenceCanvas.eNineSliceRenderMode.Filter;
            m_nineSliceCanvas.RotateThickness = new GUIAlignmentInput(50, eGUIAlignmentMode.Absolute);
            m_nineSliceCanvas.CentreFitBuffer = 100f;

            var CanvasSprite = m_nineSliceCanvas.ChildElements[0] as CanvasSprite;
            if (CanvasSprite != null)
            {
                m_canvasSprite = CanvasSprite;
                CanvasSprite.UseCentreOrigin = true;
            }

            // Hovering the nine-slice canvas sends zoom shortcuts to it; moving back over the
            // preview clears this focus again.
            m_nineSliceCanvas.OnMouseOver += (x, y, buttons) => NineslicePanAreaFocus = true;
            m_nineSliceCanvas.OnEnter += (x, y, buttons) =>
            {
                m_bPreviewMouseOver = true;
                ShowTransformHandles = true;
            };
            m_nineSliceCanvas.OnLeave += (x, y, buttons) =>
            {
                m_bPreviewMouseOver = false;

                //translate and rotate happen on mouse down
                if (m_nineSliceCanvas.MouseAction <= eUserInteraction.SelectMultiple)
                {
                    // The handles are hidden right away only for interactions up to
                    // SelectMultiple. During a translate, rotate or scale they stay until the
                    // mouse up handler below hides them.
                    ShowTransformHandles = false;
                }
            };
            m_nineSliceCanvas.OnMouseUp += (x, y, buttons) =>
            {
                if (!m_bPreviewMouseOver)
                {
                    ShowTransformHandles = false;
                }
            };
        }

        #endregion INTERNAL STUFF

        #region IDisposable Support

        /// <summary>
        /// Dispatches property changes of the bound sprite to the gadgets that show them. Changes
        /// that arrive after the window is destroyed, that lack a sender or property, or that come
        /// from another object are ignored.
        /// </summary>
        private void Controller_OnChange(object _sender, string _property)
        {
            if (_sender == null || _property == null || m_window == null || m_window.Destroyed) return;
            if (_sender != SpriteResource) return;      //not for us

            switch (_property)
            {
                // SWF controls come out for other types and go back in for SWF. The resize button
                // is set after OnSpriteTypeChanged, so it ends up active for PNG only.
                case "type":

                    // Specifics
                    if (SpriteResource.type != eGMSpriteType.SWF && m_swfControls.parent != null)
                    {
                        m_swfControls.RemoveFromParent();
                    }

                    OnSpriteTypeChanged(SpriteResource.type);

                    if (SpriteResource.type == eGMSpriteType.PNG)
                    {
                        // enable resize
                        m_btnResize.Deactivated = false;
                    }
                    else
                    {
                        if (SpriteResource.type == eGMSpriteType.SWF)
                        {
                            m_swfControlsParent.AddChildGadget(m_swfControls, m_swfControlsIndex - 1);
                        }
                        m_btnResize.Deactivated = true;
                    }

                    m_spriteResizeDialog.UpdateResizeDialogSprite();

                    break;

                case "frames":
                    // Redisplays both canvases at the current head, so they show the new frame
                    // list.
                    m_previewCanvas.DisplaySequence(m_previewCanvas.Head);
                    m_nineSliceCanvas?.DisplaySequence(m_previewCanvas.Head);
                    m_spriteResizeDialog.UpdateResizeDialogSprite();
                    break;

                case "name":
                    UpdateWindowTitleBars();                                    // Dope sheet needs renaming too
                    break;

                case "bboxMode":
                    // After the bounding-box UI and combo are refreshed, zoom on the preview is
                    // turned off while the mask addon is enabled in Manual mode, which leaves
                    // mouse input to the addon. OnMaskAddonToggleChanged applies the same rule.
                    ToggleBboxUI();

                    m_collisionMode.SelectionListBox.SelectListItem((int)SpriteResource.bboxMode, true);

                    // toggle interactions with nslice off if NM mode; must be interactions to allow override
                    bool mask = m_maskAddon != null && m_maskAddon.Enabled && SpriteResource.bboxMode == eBboxMode.Manual;
                    m_previewCanvas.AllowedInteractions = mask ? eUserInteraction.None : eUserInteraction.Zoom;
                    
                    break;

                case "width":
                    //check for sprite resize

                    if (m_widthLabel != null)
                    {
                        // The width label's localisation argument follows the sprite, and the
                        // resize dialog is refreshed for the new size; height is handled the same
                        // way below.
                        m_widthLabel.LocalisationArguments = new[] { SpriteResource.width.ToString() };
                    }

                    m_spriteResizeDialog.UpdateResizeDialogSprite();

                    break;

                case "height":
                    //check for sprite resize

                    if (m_heightLabel != null)
                    {
                        m_heightLabel.LocalisationArguments = new[] { SpriteResource.height.ToString() };
                    }

                    m_spriteResizeDialog.UpdateResizeDialogSprite();

                    break;

                case "textureGroupId":
                    UpdateTextureGroups();                                     // update
                    break;

                case "lockOrigin":
                    if (m_originCombo != null)
                    {
                        // A locked origin disables the origin preset combo and both origin
                        // textboxes.
                        m_originCombo.Deactivated = m_sprite.adapter<GMSpriteAdapter>().lockOrigin;
                    }
                    if (m_textboxOrigX != null)
                    {
                        m_textboxOrigX.Deactivated = m_sprite.adapter<GMSpriteAdapter>().lockOrigin;
                    }
                    if (m_textboxOrigY != null)
                    {
                        m_textboxOrigY.Deactivated = m_sprite.adapter<GMSpriteAdapter>().lockOrigin;
                    }
                    break;

                case "For3D":
                    if (m_comboTextureGroups != null)
                    {
                        // 3D sprites have no texture group choice, so the combo and its label are
                        // deactivated.
                        m_comboTextureGroups.Deactivated = SpriteResource.For3D;
                    }

                    if (m_texgroupLabel != null)
                    {
                        m_texgroupLabel.Deactivated = SpriteResource.For3D;
                    }

                    break;

                case "collisionKind":
                    UpdateCollisionKind(SpriteResource.collisionKind);
                    ToggleBboxUI();
                    break;

                case "sprite_export":
                    UpdateSpriteExportState();
                    break;
            }
        }

        /// <summary>
        /// PNG sprites have the built-in editor. SWF and Spine count as editable only when their
        /// external editor path preference is set, and any other type has none.
        /// </summary>
        private bool HasEditor(eGMSpriteType _type)
        {
            switch (_type)
            {
                case eGMSpriteType.PNG:
                    return true;
                case eGMSpriteType.SWF:
                    return !string.IsNullOrEmpty(Preferences.PreferencesManager.Get<string>("machine.General Settings.Paths.External Editors.SWF_Editor"));
                case eGMSpriteType.Spine:
                    return !string.IsNullOrEmpty(Preferences.PreferencesManager.Get<string>("machine.General Settings.Paths.External Editors.Spine_Editor"));
            }

            return false;
        }

        /// <summary>
        /// When GetExportState returns true, the export label is disabled. Otherwise it is enabled
        /// with a tooltip listing the names of the returned tile sets, so two sets named a and b
        /// show as "a, b".
        /// </summary>
        private void UpdateSpriteExportState()
        {
            if (m_spriteexport != null)
            {
                List<GMTileSet> _exporting;
                if (m_sprite.adapter<GMSpriteAdapter>().GetExportState(out _exporting))
                {
                    m_spriteexport.RequestDisabled = true;
                }
                else
                {
                    m_spriteexport.RequestDisabled = false;
                    m_spriteexport.ToolTipLocalisationCaption = "SpriteEditor_ToolTip_NoExport";
                    string names = "";
                    foreach (GMTileSet tset in _exporting)
                    {
                        if (names.Length > 0)
                        {
                            names += ", ";
                        }
                        names += tset.name;
                    }
                    m_spriteexport.ToolTipLocalisationArguments = new string[] { names };
                }
            }
        }

        /// <summary>
        /// Closing the window when the bound sprite is deleted runs the normal close clean-up.
        /// </summary>
        private void Controller_OnDelete(object _sender)
        {
            if (_sender == SpriteResource)
            {
                m_window.Close();
            }
        }

        /// <summary>
        /// Selects the combo item whose gadget id matches the collision kind. The guard flag is
        /// held for the whole call, so a combo change raised by this selection returns early in
        /// SetCollisionKind instead of writing the same kind back. When no gadget has that id it is
        /// logged; an unmapped kind logs a critical error and breaks into the debugger.
        /// </summary>
        private void UpdateCollisionKind(eSpriteColKind _colKind)
        {
            if (m_skipeSpriteColKind) return;
            m_skipeSpriteColKind = true;

            string collisionName = null;

            switch (_colKind)
            {
                case eSpriteColKind.Precise:
                    collisionName = "precise";
                    break;
                case eSpriteColKind.PrecisePerFrame:
                    collisionName = "preciseperframe";
                    break;
                case eSpriteColKind.RectangleRotation:
                    collisionName = "rectanglerotation";
                    break;
                case eSpriteColKind.Rectangle:
                    collisionName = "rectangle";
                    break;
                case eSpriteColKind.Ellipse:
                    collisionName = "ellipse";
                    break;
                case eSpriteColKind.Diamond:
                    collisionName = "diamond";
                    break;
            }

            if (collisionName != null)
            {
                // for all combo boxes...
                var item = m_comboCollisionType.FindGadget(collisionName);
                if (item != null)
                {
                    m_comboCollisionType.SelectionListBox.SelectListItem(m_comboCollisionType.SelectionListBox.GetListItemIndex(item));
                }
                else
                {
                    Log.WriteLine(eLog.Default, "Cannot set sprite collision kind, no gadget with ID '{0}'", collisionName);
                }
            }
            else
            {
                Log.WriteLine(eLog.Critical, "Cannot set sprite collision kind, wrong entry set");

                YYDebug.BreakDebugger();
            }

            m_skipeSpriteColKind = false;
        }

        /// <summary>
        /// Sets the collisionKind data from selection
        /// </summary>
        /// <param name="_item"></param>
        private void SetCollisionKind(GUIBase _item)
        {
            // Same guard as in UpdateCollisionKind, so a model change made here does not push a
            // selection back into the combo. Each known gadget id becomes one undoable change of
            // collisionKind, and an unknown id or an item without one is logged.
            if (m_skipeSpriteColKind) return;
            m_skipeSpriteColKind = true;

            if (_item.LayoutID != null)
            {
                switch (_item.LayoutID.Name)
                {
                    case "precise":
                        UndoManager.DoUndoableAction("Changed sprite collision type", SpriteResource, () => SpriteResource.collisionKind = eSpriteColKind.Precise);
                        break;
                    case "preciseperframe":
                        UndoManager.DoUndoableAction("Changed sprite collision type", SpriteResource, () => SpriteResource.collisionKind = eSpriteColKind.PrecisePerFrame);
                        break;
                    case "rectangle":
                        UndoManager.DoUndoableAction("Changed sprite collision type", SpriteResource, () => SpriteResource.collisionKind = eSpriteColKind.Rectangle);
                        break;
                    case "rectanglerotation":
                        UndoManager.DoUndoableAction("Changed sprite collision type", SpriteResource, () => SpriteResource.collisionKind = eSpriteColKind.RectangleRotation);
                        break;
                    case "ellipse":
                        UndoManager.DoUndoableAction("Changed sprite collision type", SpriteResource, () => SpriteResource.collisionKind = eSpriteColKind.Ellipse);
                        break;
                    case "diamond":
                        UndoManager.DoUndoableAction("Changed sprite collision type", SpriteResource, () => SpriteResource.collisionKind = eSpriteColKind.Diamond);
                        break;
                    default:
                        Log.WriteLine(eLog.Default, "Cannot set sprite collision kind, gadget does not specify an ID: rectangle/ellipse/diamond/precise/preciseperframe");
                        YYDebug.BreakDebugger();
                        break;
                }
            }
            else
            {
                Log.WriteLine(eLog.Default, "Cannot set sprite collision kind, gadget does not specify an ID: rectangle/ellipse/diamond/precise/preciseperframe");

                YYDebug.BreakDebugger();
            }
            m_skipeSpriteColKind = false;
        }

        /// <summary>
        /// Returns early when already in the requested state. Otherwise the area, its four labels
        /// and its four textboxes change together, so all eight gadgets must exist in the layout.
        /// </summary>
        private void ToggleEnableBboxInput(bool _enable)
        {
            if (m_bboxInputArea.Deactivated == !_enable)
                return;

            m_bboxInputArea.Deactivated = !_enable;
            m_bboxInputArea.FindGadget("label_bbleft").Deactivated = !_enable;
            m_bboxInputArea.FindGadget("label_bbtop").Deactivated = !_enable;
            m_bboxInputArea.FindGadget("label_bbright").Deactivated = !_enable;
            m_bboxInputArea.FindGadget("label_bbbottom").Deactivated = !_enable;
            m_bboxInputArea.FindGadget("textbox_numleft").Deactivated = !_enable;
            m_bboxInputArea.FindGadget("textbox_numtop").Deactivated = !_enable;
            m_bboxInputArea.FindGadget("textbox_numright").Deactivated = !_enable;
            m_bboxInputArea.FindGadget("textbox_numbottom").Deactivated = !_enable;
        }

        /// <summary>
        /// Same pattern for the tolerance slider and its textbox, skipped when the stack was not
        /// found.
        /// </summary>
        private void ToggleSliderControls(bool _enable)
        {
            if (m_toleranceStack == null)
                return;

            if (m_toleranceStack.Deactivated == !_enable)
                return;

            m_toleranceStack.Deactivated = !_enable;
            m_toleranceStack.FindGadget("slider_tolerance").Deactivated = !_enable;
            m_toleranceStack.FindGadget("textbox_tolerance").Deactivated = !_enable;
        }

        /// <summary>
        /// Looks up every settings gadget and connects it to the sprite. It reads SpriteResource
        /// and m_window, so it must run after Sprite is bound and the window is stored. The
        /// shortcut buttons registered here are unregistered again in Dispose.
        /// </summary>
        private void SubscribeToGadgets(GUIBase _window)
        {
            if (_window == null)
                return;

            var button_import = _window.FindGadget<Button>("btn_import");
            m_editImages = _window.FindGadget<Button>("btn_edit");

            KeyboardShortcutManager.RegisterButton("Sprite Editor", "edit_image", m_editImages, this);
            KeyboardShortcutManager.RegisterButton("Sprite Editor", "import_image", button_import, this);

            m_tileHCheckbox = _window.FindGadget<CheckBox>("tileh_checkbox");
            m_tileVCheckbox = _window.FindGadget<CheckBox>("tilev_checkbox");
            m_preMultiplyCheckbox = _window.FindGadget<CheckBox>("premultiply_checkbox");
            m_use3DCheckbox = _window.FindGadget<CheckBox>("use3d_checkbox");
            m_edgeFilteringCheckbox = _window.FindGadget<CheckBox>("edgefiltering_checkbox");

            var btnOk = _window.FindGadget<Button>("btn_ok");

            m_comboCollisionType = _window.FindGadget<ComboBox>("combo_collisiontype");
            m_comboTextureGroups = _window.FindGadget<ComboBox>("combo_texturegroup");

            m_bboxInputArea = _window.FindGadget("grid_colmask_manual");

            m_texgroupLabel = _window.FindGadget("texgroup_label");

            m_widthLabel = _window.FindGadget<Label>("label_width");
            m_heightLabel = _window.FindGadget<Label>("label_height");

            m_collisionMode = _window.FindGadget<ComboBox>("combo_colmode");

            m_textboxOrigX = _window.FindGadget<NumericTextBox>("textbox_xorig");
            m_textboxOrigY = _window.FindGadget<NumericTextBox>("textbox_yorig");
            m_originCombo = _window.FindGadget<ComboBox>("combobox_origin");

            // Parent and index are recorded before the SWF controls may be detached below, so the
            // type-change handler can reinsert them.
            m_swfControls = _window.FindGadget("swf_controls");
            m_swfControlsParent = m_swfControls.FocusParent;
            m_swfControlsIndex = _window.FindGadget("controls_panel").ChildGadgets.IndexOf(m_swfControls);

            var swfSlider = _window.FindGadget<Slider>("swf_slider");
            // The slider shows quality while the sprite stores precision. The value is converted
            // on the way in here and on the way out in SwfPrecisionSlider_ChangeComplete.
            swfSlider.SliderValue = GetSWFQualityValueFromPrecision(SpriteResource.swfPrecision);
            swfSlider.OnSliderChangeComplete += SwfPrecisionSlider_ChangeComplete;

            if (SpriteResource.type != eGMSpriteType.SWF)
            {
                m_swfControls.RemoveFromParent();
            }

            if (m_widthLabel != null)
            {
                m_widthLabel.LocalisationArguments = new[] { SpriteResource.width.ToString() };
            }

            if (m_heightLabel != null)
            {
                m_heightLabel.LocalisationArguments = new[] { SpriteResource.height.ToString() };
            }

            m_btnResize = _window.FindGadget<Button>("btn_resize");
            if (m_btnResize != null)
            {
                m_btnResize.Deactivated = SpriteResource.type != eGMSpriteType.PNG;
                m_btnResize.OnButtonClick += () => { OpenResizeDialog(true, true, true); };
            }
            KeyboardShortcutManager.RegisterButton("Sprite Editor", "resize_image", m_btnResize, this);

            m_toleranceStack = m_window.FindGadget("stack_tolerance");

            m_spriteexport = _window.FindGadget<Label>("sprite_export");
            if (m_spriteexport != null)
            {
                m_spriteexport.HandleMouseEvents = true;
            }
            UpdateSpriteExportState();

            m_spriteTypeLabel = _window.FindGadget<Label>("sprite_type_label");

            if (m_originCombo != null)
            {
                m_originCombo.Deactivated = m_sprite.adapter<GMSpriteAdapter>().lockOrigin;
            }

            if (m_textboxOrigX != null)
            {
                m_textboxOrigX.Deactivated = m_sprite.adapter<GMSpriteAdapter>().lockOrigin;
            }

            if (m_textboxOrigY != null)
            {
                m_textboxOrigY.Deactivated = m_sprite.adapter<GMSpriteAdapter>().lockOrigin;
            }

            if (m_collisionMode != null)
            {
                m_collisionMode.SelectionListBox.SelectListItem((int)SpriteResource.bboxMode, true);

                // The list index is cast to eBboxMode, so the combo items must follow the enum
                // order, as the initial selection above also assumes. When an undo action is
                // already open, the mode is written directly so it joins that action rather than
                // starting a new one.
                m_collisionMode.OnSelectionChange += item =>
                {
                    if (m_ignoreColMode) return;

                    int index = m_collisionMode.SelectionListBox.GetListItemIndex(item);

                    m_ignoreColMode = true;
                    if (UndoManager.CurrentAction == null)
                    {
                        UndoManager.DoUndoableAction("Changed sprite collision mode", SpriteResource, () => SpriteResource.bboxMode = (eBboxMode) index);
                    }
                    else
                    {
                        SpriteResource.bboxMode = (eBboxMode) index;
                    }
                    m_ignoreColMode = false;
                };
            }

            if (m_comboCollisionType != null)
            {
                // Uses the first selected item of the collision type list.
                m_comboCollisionType.OnValueChanged += _ => SetCollisionKind(m_comboCollisionType.SelectionListBox.GadgetSelections[0]);
            }

            if (m_comboTextureGroups != null)
            {
                m_comboTextureGroups.RequestDisabled = SpriteResource.For3D;

                if (m_texgroupLabel != null)
                {
                    m_texgroupLabel.RequestDisabled = SpriteResource.For3D;
                }

                // Removing before adding keeps the handler from being attached twice if the
                // gadgets are wired again.
                m_comboTextureGroups.OnSelectionChange -= TextureGroupSelected;
                m_comboTextureGroups.OnSelectionChange += TextureGroupSelected;
            }

            if (btnOk != null)
            {
                btnOk.OnButtonClick += () => m_window.Close(eWindowCloseReason.OK);
            }

            if (button_import != null)
            {
                button_import.OnButtonClick += Import;
            }

            if (m_editImages != null)
            {
                m_editImages.OnButtonClick += OpenImageEditor;
            }
        }

        /// <summary>
        /// The item's Tag holds the GMTextureGroup set by CreateNewTextureGroupItem, and the change
        /// is undoable.
        /// </summary>
        private void TextureGroupSelected(GUIBase _selection)
        {
            if (m_sprite == null) return;

            UndoManager.DoUndoableAction("Changed sprite texture group", SpriteResource, () => SpriteResource.textureGroupId = ((GMTextureGroup)_selection.Tag).id);
        }

        private void SwfPrecisionSlider_ChangeComplete(float _newvalue)
        {
            SpriteResource.swfPrecision = GetSWFPrecisionValueFromQuality(_newvalue);
        }

        /// <summary>
        /// An already open resize dialog is just focused. When allowed, and the sprite is open in
        /// the image editor, the resize is handed to the image editor; otherwise the dialog opens
        /// on the desktop that holds this editor.
        /// </summary>
        void OpenResizeDialog(bool _allowCancel, bool allowChangeSize, bool _allowOpenInImageEditor)
        {
            if (m_spriteResizeDialog.IsOpen)
            {
                ModulePackage.WindowManager.SetFocus(m_spriteResizeDialog.Window);
            }
            else
            {
                if (_allowOpenInImageEditor)
                {
                    var res = Command.execute("is_open_in_image_editor", m_sprite);
                    if (res != null && ((bool)res))
                    {
                        Command.execute("open_image_editor_resize", m_sprite, _allowCancel, allowChangeSize);
                        return;
                    }
                }

                m_spriteResizeDialog.OpenResizeDialog(ModulePackage.WindowManager.FindContainingDesktop(m_window), _allowCancel, allowChangeSize);
            }
        }

        private void OnConfigChanging(string _newcfg, string _oldcfg) { }

        /// <summary>
        /// Update texture groups selection combo
        /// </summary>
        private void UpdateTextureGroups()
        {
            // A sprite with no texture group is given the first group of the current project
            // before the list is built.
            if (null == SpriteResource.textureGroupId)
                SpriteResource.textureGroupId = ProjectInfo.Current?.TextureGroups.FirstOrDefault()?.id;

            // Rebuilds the list from the project's groups. TextureGroupSelected is detached while
            // the current group is shown, so that if showing it raises OnSelectionChange, the same
            // id is not written back as an undoable change.
            m_comboTextureGroups.SelectionListBox.RemoveAllListItems();
            foreach (var item in ProjectInfo.Current.TextureGroups)
            {
                var group_item = CreateNewTextureGroupItem(item);
                m_comboTextureGroups.AddItem(group_item);
                if (item.id == SpriteResource.textureGroupId)
                {
                    m_comboTextureGroups.OnSelectionChange -= TextureGroupSelected;
                    m_comboTextureGroups.SetDisplayGadget(group_item);
                    m_comboTextureGroups.OnSelectionChange += TextureGroupSelected;
                }
            }
        }

        /// <summary>
        /// Creates the items for m_comboTextureGroups selection box
        /// </summary>
        private GUIBase CreateNewTextureGroupItem(GMTextureGroup _textureGroup)
        {
            // Each item is a layout instance bound to its group, with the group kept in Tag for
            // TextureGroupSelected.
            GUIBase item = (GUIBase)ModulePackage.WindowManager.CreateLayout("SpriteEditor_TextureGroup_Item")[0];
            item.BindModelObject(_textureGroup);
            item.Tag = _textureGroup;

            return item;
        }

        /// <summary>
        /// Creates the preview canvas inside sprite_preview_container. When no container is found
        /// or no sprite is bound, m_previewCanvas stays null. The preview only zooms and shows no
        /// nine-slice rendering; Canvas_ClientRender draws the guides instead.
        /// </summary>
        private void CreateCanvasArea()
        {
            var canvas_container = m_window.FindGadget("sprite_preview_container");
            if (canvas_container == null || m_sprite == null)
                return;

            canvas_container.OnOSDnd += OnOsDndEvent;

            m_previewCanvas = new SequenceCanvas(true, false, true, ModulePackage.WindowManager);
            m_previewCanvas.BindPropertyName = "headPosition";
            m_previewCanvas.BindModelObject(SequenceResource);
            m_previewCanvas.ReadOnly = true;
            m_previewCanvas.AllowedInteractions = eUserInteraction.Zoom;
            m_previewCanvas.OnOSDnd += OnOsDndEvent;

            m_previewCanvas.ShowZoomWidget = true;
            m_previewCanvas.ZoomWidget.ToolFlags = 0;

            m_previewCanvas.BackdropStyleName = null;
            m_previewCanvas.BackdropFitMargin = null;
            m_previewCanvas.CacheInView = false;
            m_previewCanvas.EnableNineSlice = SequenceCanvas.eNineSliceRenderMode.Disabled;

            canvas_container.AddChildGadget(m_previewCanvas);

            // Dragging the origin on the canvas copies the new position into the origin textboxes.
            m_previewCanvas.OnOriginDragged += (_ox, _oy) =>
            {
                m_textboxOrigX.Value = _ox;
                m_textboxOrigY.Value = _oy;
            };

            // since this is early, just draw, as using the canvas border style uses a lot of boilerplate code; ideally actual object would use style
            m_previewCanvas.OnRender += (deltatime, view) =>
            {
                // The border rectangle is in screen pixels. The sprite's top-left sits at minus
                // the clip offset times the scale, floored, and its size is scaled and rounded. At
                // ClipScale 2 with ClipOffsetX -10.3, x is 20, and a 64-pixel-wide sprite draws
                // 128 pixels wide.
                float clipscale = m_previewCanvas.Layout.ClipScale;
                float clipx = m_previewCanvas.Layout.ClipOffsetX;
                float clipy = m_previewCanvas.Layout.ClipOffsetY;

                // image boundary must be rounded or we get a blur on edge pixels
                Scene.DrawBox(
                    (float)Math.Floor(clipscale * -clipx), (float)Math.Floor(clipscale * -clipy),
                    (float)Math.Round(SpriteResource.width * clipscale), (float)Math.Round(SpriteResource.height * clipscale), kBBoxColour);
            };

            // The mask addon goes through AddAddon like any other addon, and is also added to the
            // container as a gadget.
            m_maskAddon = new SpritePreviewMaskAddon(m_window, m_previewCanvas, SpriteResource);
            AddAddon(m_maskAddon);
            canvas_container.AddChildGadget(m_maskAddon);

            m_maskAddon.OnToggleChanged += OnMaskAddonToggleChanged;
        }

        /// <summary>
        /// Zoom is disabled while the mask is active in Manual mode, so the addon gets the mouse.
        /// </summary>
        private void OnMaskAddonToggleChanged(bool _active)
        {
            var mask = _active && SpriteResource.bboxMode == eBboxMode.Manual;
            m_previewCanvas.AllowedInteractions = mask ? eUserInteraction.None : eUserInteraction.Zoom;
        }

        /// <summary>
        /// Hooks an addon to the preview once; a repeat call returns early. The addon gets the
        /// frame index at the dope-sheet head and the zoom through callbacks, renders after the
        /// client render, and receives mouse positions already converted into sprite space.
        /// </summary>
        public void AddAddon(SpritePreviewAddon _addon)
        {
            if (Addons.Contains(_addon))
            {
                return;
            }

            _addon.GetCurrentFrame += () => m_sprite.adapter<GMSpriteAdapter>().GetFrameIndexAtHead(m_dopesheet.SequenceDisplayHead);
            _addon.GetZoom += () => m_previewCanvas.Zoom;

            // render
            m_previewCanvas.OnPostClientRender += _addon.OnRender;

            // I/O
            Action<float, float, eMouseButtons, Action<float, float, eMouseButtons>> mouseEvent = (_x, _y, _b, _event) =>
            {
                // Converts canvas-relative coordinates into sprite pixels before the addon sees
                // them.
                m_previewCanvas.Layout.ConvertRelativePositionToChildSpace(_x, _y, out _x, out _y);
                _event(_x, _y, _b);
            };

            m_previewCanvas.OnMouseDown += (_x, _y, _b) => mouseEvent(_x, _y, _b, _addon.MouseDown);
            m_previewCanvas.OnMouseOver += (_x, _y, _b) => mouseEvent(_x, _y, _b, _addon.MouseOver);
            m_previewCanvas.OnMouseUp += (_x, _y, _b) => mouseEvent(_x, _y, _b, _addon.MouseUp);

            Addons.Add(_addon);
        }

        /// <summary>
        /// A drop on the preview replaces the images through ImportImageFiles. Each file must pass
        /// TelvoTia.HasSupportedExtension or end in .swf or .json; otherwise an invalid-format
        /// message is shown. An empty list passes the All test and then stops at the empty check in
        /// ImportImageFiles.
        /// </summary>
        private void OnOsDndEvent(global::Core.CoreOS.System.eOSDndEventType _type, float _mousex, float _mousey, IReadOnlyList<string> _filenames)
        {
            if (_type == global::Core.CoreOS.System.eOSDndEventType.Drop)
            {
                if (_filenames != null && _filenames.All(_f => TelvoTia.HasSupportedExtension(_f) || _f.EndsWith(".swf") || _f.EndsWith(".json")))
                {
                    ImportImageFiles(_filenames);
                    return;
                }

                // The group message is used when more than one file was dropped, and the
                // single-file one otherwise.
                string dialogName = (_filenames != null && _filenames.Count > 1) ? "ImageEditor_InvalidFileGroup" : "ImageEditor_InvalidFileSingle";
                ConfirmDialog.ShowDialog("MessageDialog", null, dialogName, "SpriteEditor_InvalidFileFormat_Title", null, true);
            }
        }

        /// <summary>
        /// A drop on the dope sheet appends the files as frames through AddImageFiles instead of
        /// replacing them. The file check is the same as for the preview.
        /// </summary>
        private void DopeSheet_OnOsDndEvent(global::Core.CoreOS.System.eOSDndEventType _type, float _mousex, float _mousey, IReadOnlyList<string> _filenames)
        {
            if (_type == global::Core.CoreOS.System.eOSDndEventType.Drop)
            {
                if (_filenames != null && _filenames.All(_f => TelvoTia.HasSupportedExtension(_f) || _f.EndsWith(".swf") || _f.EndsWith(".json")))
                {
                    AddImageFiles(_filenames);
                    return;
                }

                string dialogName = (_filenames != null && _filenames.Count > 1) ? "ImageEditor_InvalidFileGroup" : "ImageEditor_InvalidFileSingle";
                ConfirmDialog.ShowDialog("MessageDialog", null, dialogName, "SpriteEditor_InvalidFileFormat_Title", null, true);
            }
        }

        /// <summary>
        /// Frame commands from the dope sheet reach the same methods as the keyboard shortcuts;
        /// unknown messages are ignored.
        /// </summary>
        private void DopeSheet_BroadcastEvent(DopeSheet _sender, string _message, params object[] _params)
        {
            switch (_message)
            {
                case "Sprite_AddFrame":
                    AddFrame();
                    break;
                case "Sprite_InsertFrame":
                    InsertFrame();
                    break;
                case "Sprite_CutSelected":
                    CutFrames();
                    break;
                case "Sprite_CopyFrames":
                    CopySelectedFrames();
                    break;
                case "Sprite_PasteFrames":
                    PasteFrames();
                    break;
                case "Sprite_DeleteFrames":
                    DeleteFrames();
                    break;
            }
        }

        /// <summary>
        /// Runs the move inside an undoable action and discards that action when no frame moved.
        /// For a sprite frame key, it finds the keyframe now at the new time, that keyframe's
        /// index, and the sprite frame with the same id, then moves the frame to that index. Frames
        /// A, B, C, with A's key now third, become B, C, A.
        /// </summary>
        private void DopeSheet_KeyMoved(DopeSheetKey _key, float _newkey, bool _snapped)
        {
            bool cancelUndo = true;
            UndoManager.DoUndoableAction("Moved key", SpriteResource, () =>
            {
                if (_key is SpriteFrameDopeKey)
                {
                    // re-order key to match frame
                    var framesTrack = SequenceResource.adapter<GMSequenceAdapter>().getRootTrackByName("frames");
                    var keyframeStore = (KeyframeStore<SpriteFrameKeyframe>)framesTrack.adapter<GMTrackAdapter>().getKeyframeStore();

                    // Takes the frame id stored at the key's new time; FindIndex then locates the
                    // keyframe that holds it in the track's order.
                    var frameKeyFromId = keyframeStore.GetThisOrNull(_newkey).First();
                    var frameKeyIdx = keyframeStore.Keyframes.FindIndex(_kf => _kf.GetValue(0) == frameKeyFromId);

                    var frames = SpriteResource.frames;                     // get reference
                    var sprite = frames.FirstOrDefault(f => f.id == frameKeyFromId.Id);
                    var spriteIdx = frames.IndexOf(sprite);

                    // try to move it in the frames array first
                    if (sprite != null
                        && frameKeyIdx != spriteIdx
                        && frames.Remove(sprite))
                    {
                        frames.Insert(frameKeyIdx, sprite);                 // move it
                        SpriteResource.frames = frames;          // safe update for undo
                        cancelUndo = false;                                 // no longer a dummy action (i.e. moved all frames + moved key -> don't cancel)
                    }
                }
            });

            if (cancelUndo)
            {
                UndoManager.DiscardLastAction();
            }
        }

        private void DopeSheet_KeyResized(DopeSheetKey _key, float _newlength, bool _snapped) { }

        /// <summary>
        /// Moves the head to the clicked time. When not clamped, mouse events are passed to the
        /// head pin, so the same drag keeps scrubbing.
        /// </summary>
        private void DopeSheet_HeaderMouseDown(float _key, bool _clamped)
        {
            m_dopesheet.SetSequenceHead(_key);
            if (!_clamped)
            {
                ModulePackage.WindowManager.TransferGadgetMouseEvents(m_dopesheet.HeadPin);
            }
        }

        #endregion

        #region ZEUS COMMAND METHODS
        /// <summary>
        /// The zoom commands act on the nine-slice canvas while it has pan focus, and on the
        /// preview otherwise. The null check covers a canvas that has not been created.
        /// </summary>
        [Function("pan_area_zoomin", "", "zoom in pan area", "command", null)]
        [InputDefault("CTRL+Equals", eInputLevel.App, "", "Zoom In")]
        public void PanAreaZoomIn()
        {
            PanArea pa = NineslicePanAreaFocus ? m_nineSliceCanvas : m_previewCanvas;
            pa?.ZoomIn();
        }

        [Function("pan_area_zoomout", "", "zoom in pan area", "command", null)]
        [InputDefault("CTRL+Minus", eInputLevel.App, "", "Zoom Out")]
        public void PanAreaZoomOut()
        {
            PanArea pa = NineslicePanAreaFocus ? m_nineSliceCanvas : m_previewCanvas;
            pa?.ZoomOut();
        }

        [Function("pan_area_reset", "", "zoom reset pan area", "command", null)]
        [InputDefault("CTRL+Enter", eInputLevel.App, "", "Zoom Reset")]
        public void PanAreaZoomReset()
        {
            PanArea pa = NineslicePanAreaFocus ? m_nineSliceCanvas : m_previewCanvas;
            pa?.ZoomReset();
        }

        /// <summary>
        /// Starts playback when stopped and stops it when playing, based on the dope sheet's state.
        /// </summary>
        [Function("sequence_editor_toggle_play", "", "Toggle play mode", "command", null)]
        [InputDefault("Space", eInputLevel.App, "", "Play")]
        public void TogglePlay()
        {
            if (!IsSequencePlaying)
                m_dopesheet.PlaySequence();
            else
                m_dopesheet.StopSequence();
        }

        /// <summary>
        /// Selects every keyframe on every track, not only the frame track.
        /// </summary>
        [Function("select_all_frames", "", "select all frames in the frame view.", "command", null)]
        [InputDefault("CTRL+A", eInputLevel.App, "", "Select All")]
        public void SelectAllFrames()
        {
            // Flattens the keyframes of all dope-sheet items into one list for SelectKeys.
            var list = m_dopesheet.Items.SelectMany(track => track.Keyframes).ToList();
            ((DopeSheet)m_dopesheet).SelectKeys(list);
        }

        /// <summary>
        /// Adds a broadcast message key through the dope sheet, if there is one.
        /// </summary>
        [Function("sprite_add_broadcast_message", "", "add broadcast message", "command", null)]
        [InputDefault("CTRL+Number8", eInputLevel.App, "", "")]
        public void ShortCut_AddBroadcastMessage()
        {
            m_dopesheet?.AddNewBroadcastMessage();
        }

        /// <summary>
        /// Does nothing for frozen sprites or an empty selection. The selection is copied before
        /// the confirmation dialog, so a later change of selection does not alter what gets
        /// deleted. The preference key lets the dialog's answer be remembered.
        /// </summary>
        [Function("delete_frames", "", "delete selected frames in the frame view.", "command", null)]
        [InputDefault("Delete", eInputLevel.App, "", "Delete")]
        public void DeleteFrames()
        {
            if (m_freezeFrames)
            {
                return;
            }

            IList<SequenceDopeSheetKey> selectedKeys = GetSelectedKeys().ToList();
            if (selectedKeys.Count == 0)
            {
                return;
            }

            if (m_deleteDialog != null)
            {
                m_deleteDialog.Close();
            }

            m_deleteDialog = ConfirmDialog.ShowDialog("OKCancelDialog", _result =>
            {
                if (_result == ConfirmDialog.eResult.OK)
                {
                    // The whole deletion, including the replacement frame added when none remain,
                    // is one undoable action named with the key count.
                    UndoManager.DoUndoableAction(string.Format("Delete {0} keys", selectedKeys.Count), SpriteResource, () =>
                    {
                        var frames = SpriteResource.frames;                     // get reference for update after

                        bool changedFrames = false;
                        foreach (var key in selectedKeys)
                        {
                            var frameKey = key as SpriteFrameDopeKey;
                            if (frameKey != null)                                             // if key is sprite frame
                            {
                                // A frame key removes its sprite frame along with that frame's
                                // data; other keys only lose their keyframe.
                                RemoveSpriteFrame((frameKey.Keyframe.First() as SpriteFrameKeyframe).Id, frames);    // remove data + frame
                                changedFrames = true;
                            }
                            else
                            {
                                key.Track.adapter<GMTrackAdapter>().removeKeyframe(key.Key);         // remove just the key            
                            }
                        }

                        if (changedFrames)
                        {
                            // The frame list is assigned back once after the loop, so the change
                            // is recorded in the undo action.
                            SpriteResource.frames = frames;             // update
                        }

                        if (SpriteResource.frames.Count == 0)
                        {
                            Sprite.adapter<GMSpriteAdapter>().AddFrame();          // SPECIAL: Cannot have 0 frames: can get into invalid state; ensure 1 atleast
                        }
                    });

                    ((DopeSheet)m_dopesheet).DeselectAll();
                }
            }, "Dialog_DeleteFrame_Query", "Dialog_Confirm", "cloud.Image Editor.Confirm Dialogs.frameDeleteConfirm");

            // When a dialog window is returned, it is added, focused and owned. Clearing the field
            // as it starts closing stops the next delete from closing a dialog that is already
            // gone.
            if (m_deleteDialog != null)
            {
                m_deleteDialog.OnCloseBegin += () => { m_deleteDialog = null; };
                ModulePackage.WindowManager.AddWindow(m_deleteDialog, false);
                ModulePackage.WindowManager.SetFocus(m_deleteDialog);
                ModulePackage.WindowManager.SetOwner(m_deleteDialog);
            }
        }

        /// <summary>
        /// Appends an empty frame as an undoable action; ignored for frozen sprites.
        /// </summary>
        [Function("add_sprite_frame", "", "add empty frame", "command", null)]
        [InputDefault("SHIFT+A", eInputLevel.App, "", "")]
        public void AddFrame()
        {
            if (m_freezeFrames)
            {
                return;
            }

            UndoManager.DoUndoableAction("Add frame", SpriteResource, () => m_sprite.adapter<GMSpriteAdapter>().AddFrame());
        }

        /// <summary>
        /// Inserts an empty frame after the last selected frame key, or at the end when none is
        /// selected. A selected index of 2 inserts at 3, and no selection on five frames inserts at
        /// 5.
        /// </summary>
        [Function("insert_sprite_frame", "", "insert empty frame", "command", null)]
        [InputDefault("Insert", eInputLevel.App, "", "")]
        public void InsertFrame()
        {
            if (m_freezeFrames)
            {
                return;
            }

            int selectedIx = GetSelectedFrameIndex();
            int index = selectedIx == -1 ? SpriteResource.frames.Count : selectedIx + 1;

            UndoManager.DoUndoableAction("Insert frame at " + index, SpriteResource, () => m_sprite.adapter<GMSpriteAdapter>().AddFrame(index));
        }


        /// <summary>
        /// Replaces the shared buffer with the selected keys. CopyKey creates the buffer on the
        /// first key and records this sprite as the source. With nothing selected, the buffer stays
        /// null and paste does nothing.
        /// </summary>
        [Function("copy_frames", "", "copy all selected frames.", "command", null)]
        [InputDefault("CTRL+C", eInputLevel.App, "", "Copy")]
        public void CopySelectedFrames()
        {
            if (m_freezeFrames)
            {
                return;
            }

            m_copyBuffer = null;
            foreach (DopeSheetKey key in ((DopeSheet)m_dopesheet).Tracks.SelectedKeys)
            {
                CopyKey((SequenceDopeSheetKey)key);
            }
        }

        // Fallback to ctrl+insert on windows only. Ctrl+c works best on mac
        [Function("copy_frames_win", "", "copy all selected frames.", "command", null)]
        [InputDefault("CTRL+Insert", eInputLevel.App, "", "")]
        public void CopySelectedFrames_Win()
        {
            if (global::Core.CoreOS.System.Platform.OSType != 1)
                CopySelectedFrames();
        }

        /// <summary>
        /// Pastes into this sprite only when the buffer has items and its source sprite has the
        /// same type. Frames go after the last selected frame, or at the end, each one after the
        /// previous so their order is kept. With the last selected frame at index 1, three copied
        /// frames land at 2, 3 and 4.
        /// </summary>
        [Function("paste_frames", "", "paste all copied frames.", "command", null)]
        [InputDefault("CTRL+V", eInputLevel.App, "", "Paste")]
        public void PasteFrames()
        {
            if (m_freezeFrames)
            {
                return;
            }

            if (m_copyBuffer == null || m_copyBuffer.Count == 0 || m_copySprite == null
                || m_sprite.type != m_copySprite.type
                )
            {
                return;
            }

            // All pasted frames form one undoable action.
            UndoManager.DoUndoableAction("Paste", SpriteResource, () =>
            {
                // Check add position
                int framePosition = GetSelectedFrameIndex();
                if (framePosition == -1)
                    framePosition = SpriteResource.frames.Count;
                else
                    framePosition += 1;

                // Iterate through copy buffer (scope adding + deleting)
                foreach (var copyItem in m_copyBuffer.ToList())
                {
                    // The loop runs over a copy, so entries whose track or frame no longer
                    // resolves can be dropped from the shared buffer during the loop.
                    var key = copyItem.Key;
                    var spriteFrame = copyItem.Frame?.resource as GMSpriteFrame;
                    GMBaseTrack track = key.Track;
                    if (track == null || spriteFrame == null)
                    {
                        // abort
                        m_copyBuffer.Remove(copyItem);
                        continue;
                    }

                    var spriteFrameKey = key as SpriteFrameDopeKey;
                    if (spriteFrameKey != null) // sprite frame
                    {
                        var oldKeyframe = (SpriteFrameKeyframe)spriteFrameKey.Keyframe.First();

                        if (spriteFrame == null)
                        {
                            YYDebug.BreakDebugger();
                            Log.WriteLine(eLog.Critical, "Trying to delete missing sprite frame with id " + oldKeyframe.Id);
                        }
                        else
                        {
                            var copyFromSprite = m_copySprite.resource as GMSprite;
                            // Clamped to the current frame count, so the index stays valid for the
                            // insert.
                            var frameIndex = MathHelper.Clamp(framePosition++, 0, SpriteResource.frames.Count);
                            // When the source sprite has a different size, each frame is resized
                            // to fit. Same-sized frames are added directly with the copied key's
                            // stretch and length.
                            if (copyFromSprite.width != SpriteResource.width || copyFromSprite.height != SpriteResource.height)
                            {
                                ImageGallery.ResizeAndCopyFrameToSprite(spriteFrame, frameIndex, copyFromSprite, SpriteResource);
                            }
                            else
                            {
                                m_sprite.adapter<GMSpriteAdapter>().AddFrame(spriteFrame, frameIndex, spriteFrameKey.Stretch, spriteFrameKey.Length);
                            }
                        }
                    }
                }
            });
        }

        // Fallback to shift+insert on windows only. Ctrl+v works best on mac
        [Function("paste_frames_win", "", "paste all copied frames.", "command", null)]
        [InputDefault("SHIFT+Insert", eInputLevel.App, "", "")]
        public void PasteFrames_Win()
        {
            if (global::Core.CoreOS.System.Platform.OSType != 1)
                PasteFrames();
        }

        /// <summary>
        /// Copies, then deletes. DeleteFrames asks for confirmation, so cancelling leaves the
        /// copied frames in the buffer and the sprite unchanged.
        /// </summary>
        [Function("cut_frames", "", "cut all selected frames.", "command", null)]
        [InputDefault("CTRL+X", eInputLevel.App, "", "Cut")]
        public void CutFrames()
        {
            if (m_freezeFrames)
            {
                return;
            }

            CopySelectedFrames();
            DeleteFrames();
        }

        // Fallback to shift+delete on windows only. Ctrl+X works best on mac
        [Function("cut_frames_win", "", "cut all selected frames.", "command", null)]
        [InputDefault("SHIFT+Delete", eInputLevel.App, "", "")]
        public void CutFrames_Win()
        {
            if (global::Core.CoreOS.System.Platform.OSType != 1)
                CutFrames();
        }

        /// <summary>
        /// Escape asks every registered addon to cancel its current action.
        /// </summary>
        [Function("cancel_current_action", "", "cancel any current undoable action.", "command", null)]
        [InputDefault("Escape", eInputLevel.App, "", "Cancel")]
        public void CancelAction()
        {
            foreach (var addon in Addons)
            {
                // Cancel any ongoing action
                addon.CancelAction();
            }
        }

        /// <summary>
        /// Focuses the name textbox and selects its text, so typing replaces the name at once.
        /// </summary>
        [Function("rename_sprite", "", "rename the current focused sprite", "command", null)]
        [InputDefault("F2", eInputLevel.App, "", "Rename")]
        public void Rename()
        {
            ModulePackage.WindowManager.SetFocus(m_nameTextBox);                // ...force focus to name box
            m_nameTextBox.SelectAll();
        }

        #endregion

        #region IMPORT METHODS

        /// <summary>通过文件挑选器导入图像</summary>
        private void Import()
        {
            // Lets the user pick several sprite files, starting in the default import folder. Any
            // exception while importing them closes an earlier failure warning and shows a new
            // one.
            var fileDlg = FileSystem.OpenFileDialog();
            fileDlg.Filters = ResourcesHelper.GetSpriteFileFilters();
            fileDlg.MultiSelect = true;
            fileDlg.SelectFolder = false;
            fileDlg.InitialDirectory = IDE.DefaultFileImportPath;

            fileDlg.ShowDialog((_result, _data) =>
            {
                try
                {
                    List<string> files = _result as List<string>;
                    if (files != null && files.Any())
                    {
                        ImportImageFiles(files);
                    }
                }
                catch (Exception)
                {
                    if (m_importFailedDialog != null)
                    {
                        m_importFailedDialog.Close();
                    }

                    m_importFailedDialog = MessageDialog.ShowWarning(
                        "Dialog_ImportFailed_Title",
                        "Dialog_ImportFailed_Msg"
                        );
                }
            }, (_result, _message, _data) =>
            {
            });
        }

        /// <summary>导入所有挑选的文件</summary>
        public void ImportImageFiles(IReadOnlyList<string> _filenames)
        {
            // Replaces the sprite's images after a confirmation whose answer may be remembered
            // under the import preference. The first file's extension decides the kind.
            if (!_filenames.Any())
            {
                return;
            }

            string extension = RalvoVel.GetExtension(_filenames[0]).ToLower();
            if (extension == ".swf" || extension == ".json")
            {
                if (SpriteResource.type == eGMSpriteType.PNG)
                {
                    // SWF or JSON files going into a PNG sprite that a tile set uses are refused,
                    // with a warning naming that tile set.
                    var ts = ResourcesHelper.RetrieveResourceListByType<GMTileSet>().FirstOrDefault(_ts => _ts.spriteId == m_sprite);
                    if (ts != null)
                    {
                        MessageDialog.ShowWarning(
                            "SpriteEditor_ImportImagesTitle",
                            "SpriteEditor_ImportSpineSwfBlocked",
                            new[] {ts.name}
                        );

                        return;
                    }
                }
            }

            // check whether to replace unpresented results with dialog;
            var dialog = ConfirmDialog.ShowDialog("YesNoDialog", _result =>
            {
                // On OK, every addon action is cancelled and the undo context cleared, so the
                // replacement cannot be undone. If the resize-dialog path does not take the
                // import, the images are imported directly, the preview is refitted, and PNG
                // sprites are saved.
                if (_result == ConfirmDialog.eResult.OK)
                {
                    foreach (var addon in Addons)
                    {
                        // Cancel any ongoing action
                        addon.CancelAction();
                    }

                    // Remove any ongoing actions
                    UndoManager.ClearContext();

                    if (!AddImagesWithResizeDialog(_filenames, true))
                    {
                        m_sprite.adapter<GMSpriteAdapter>().ImportImageFiles(_filenames);

                        // recentre canvases after update - note, call centrefit, which checks scope and is delayed process - must perform after import
                        m_previewCanvas.ZoomCentreFit(true);
                        if (SpriteResource.type == eGMSpriteType.PNG)
                        {
                            IDE.SaveSelectedResources(new List<ResourceBase>() { SpriteResource });
                        }
                    }
                }
            }, "SpriteEditor_ImportImages", "SpriteEditor_ImportImagesTitle", "cloud.Sprite Editor.Confirm Dialogs.Confirm Import Dialog", true);

            if (dialog != null)
            {
                ModulePackage.WindowManager.SetOwner(dialog);
            }
        }

        /// <summary>再导入文件，弹出调整大小的窗口</summary>
        public void AddImageFiles(IReadOnlyList<string> _filenames)
        {
            // Appends the files as frames, using the resize-dialog path as an import when the
            // sprite has no frames. If that path does not take them, they are added directly and
            // the sprite is saved.
            if (_filenames.Any() && !AddImagesWithResizeDialog(_filenames, SpriteResource.frames.Count == 0))
            {
                m_sprite.adapter<GMSpriteAdapter>().AddImages(_filenames);
                IDE.SaveSelectedResources(new List<ResourceBase>() { SpriteResource });
            }
        }

        /// <summary>
        /// Hands the sizing decision to SpriteResizeHelper with two callbacks: one opens the resize
        /// dialog and reports whether it opened, and the other finishes once the dialog is done.
        /// The return value tells callers whether the helper took over.
        /// </summary>
        bool AddImagesWithResizeDialog(IReadOnlyList<string> _filenames, bool _import)
        {
            m_importImagesResizeDialogActive = false;
            return SpriteResizeHelper.AddImagesWithResizeDialog(
                SpriteResource, m_spriteResizeDialog, _filenames, _import,
                () =>
                {
                    // Any open resize dialog is closed first. Imports reopen it with size change
                    // allowed and no cancel, appends with cancel allowed and no size change, and
                    // neither is routed to the image editor.
                    if (m_spriteResizeDialog.IsOpen)
                    {
                        m_spriteResizeDialog.Close();
                    }

                    // open with cancelable + changesize enabled
                    OpenResizeDialog(!_import, _import, false);

                    if (m_spriteResizeDialog.IsOpen)
                    {
                        m_importImagesResizeDialogActive = true;
                        return true;
                    }

                    return false;
                },
                () =>
                {
                    // cancel import images
                    if (m_disposed || m_window == null || m_window.Destroyed || m_window.Closing || m_sprite == null)
                        return;

                    // Skipped once the editor has closed or lost its sprite. Otherwise it clears
                    // the import flag, refits the preview after an import, and saves the sprite.
                    m_importImagesResizeDialogActive = false;

                    // re-centre first frame if import
                    if (_import)
                    {
                        m_previewCanvas.ZoomCentreFit(true);
                    }

                    IDE.SaveSelectedResources(new List<ResourceBase>() { SpriteResource });
                });
        }

        /// <summary>打开图像编辑器</summary>
        private void OpenImageEditor()
        {
            // PNG sprites open in the built-in image editor, and a resize dialog the user opened
            // here moves over to the image editor's resize, while an import-driven dialog stays.
            // Other types go to the external editor.
            if (SpriteResource.type == eGMSpriteType.PNG)
            {
                Command.execute("open_image_editor", m_sprite);
                if (!m_importImagesResizeDialogActive && m_spriteResizeDialog != null && m_spriteResizeDialog.IsOpen)
                {
                    m_spriteResizeDialog.Close();
                    Command.execute("open_image_editor_resize", m_sprite, true, true);
                }
            }
            else
            {
                Command.execute("open_external_editor", m_sprite);
            }
        }

        #endregion

        #region Sprite Controller Methods

        /// <summary>
        /// The window title shows the sprite name as its localisation argument; nothing happens
        /// until both the sprite and the window exist.
        /// </summary>
        private void UpdateWindowTitleBars()
        {
            if (m_sprite != null && m_window != null)
            {
                m_window.WindowTitleBar.LocalisationArguments = new[] { m_sprite.name };
            }
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// Despite its name, this runs when the window is destroyed. NinesliceShutdown runs before
        /// Sprite is cleared because it reads SpriteResource. Clearing Sprite then removes the
        /// sprite watchers, and deactivation comes last.
        /// </summary>
        private void EditorWindow_OnCloseBegin()
        {
            TryRemoveOpenEditor();
            var project = (SpriteResource?.project.resource as GMProject);
            if (project != null)
            {
                project.OnResourceAdded -= Project_OnResourceAddedRemoved;
                project.OnResourceRemoved -= Project_OnResourceAddedRemoved;
                project.OnActiveConfigChanged -= Project_OnActiveConfigChanged;
            }

            NinesliceShutdown();
            Sprite = null;  // deregister

            PluginManager.DeactivatePlugin(GetType(), this);
        }

        /// <summary>
        /// Searches by value because the key is not at hand. The list copy allows removal during
        /// the loop, and the loop stops at the first match.
        /// </summary>
        private void TryRemoveOpenEditor()
        {
            foreach (var pair in OpenEditors.ToList())
            {
                if (pair.Value == this)
                {
                    OpenEditors.Remove(pair.Key);
                    break;
                }
            }
        }

        #endregion

        #region Layout saving loading

        /// <summary>
        /// Writes the sprite by name rather than by id, plus the window chain layout under
        /// WorkspaceChain. LoadProjectLayout reads the same attribute and node names.
        /// </summary>
        private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            if (SpriteResource == null)
            {
                return;
            }

            XmlElement spriteElement = _xmlDoc.CreateElement("SpriteEditor");
            _layoutNode.AppendChild(spriteElement);
            spriteElement.SetAttribute("SpriteEditor_Id", m_sprite.name);
            
            var chain = ModulePackage.WindowManager.FindParentChain(m_window);
            if (chain != null)
            {
                var extendedLayout = new WorkspaceChainInfo(chain, "WorkspaceChain");
                extendedLayout.SaveLayout(_xmlDoc, spriteElement);
            }
        }

        /// <summary>
        /// Window creation waits for IDE.OnCompleteLayoutRestore, when project resources can be
        /// looked up, and the sprite is then found by its saved name. An absent id attribute or an
        /// unknown sprite name deactivates this instance.
        /// </summary>
        private void LoadProjectLayout(XmlNode _xmlNode)
        {
            var xmlToFind = _xmlNode;
            if (xmlToFind.Attributes == null)
            {
                return;
            }

            // load the resources Id
            XmlAttribute spriteId = xmlToFind.Attributes["SpriteEditor_Id"];
            if (spriteId == null)
            {
                PluginManager.DeactivatePlugin(GetType(), this);
                return;
            }

            string spriteName = spriteId.Value;
            var workspace = ModulePackage.WindowManager.CurrentWorkspace;

            // load the layout, will restore window positions
            XmlNode layoutNode = xmlToFind.SelectSingleNode("WorkspaceChain");
            WorkspaceChainInfo chainInfo = null;

            if (layoutNode != null)
            {
                chainInfo = new WorkspaceChainInfo("WorkspaceChain");
                chainInfo.LoadLayout(layoutNode);
            }

            Action onCompleteRestore = null;
            // Runs once: it unhooks itself and clears the variable, which tells the project-closed
            // handler there is nothing left to remove.
            onCompleteRestore = () =>
            {
                IDE.OnCompleteLayoutRestore.RemoveThis();

                var findId = Resources.ProjectInfo.Current?.GetResourcesByType<GMSprite>()?.Find(x => x.name == spriteName)?.id;
                
                if (findId != null)
                {
                    CreateEditorWindow(findId, workspace, chainInfo);
                }
                else
                {
                    PluginManager.DeactivatePlugin(GetType(), this);
                }

                onCompleteRestore = null;
            };

            IDE.OnCompleteLayoutRestore += onCompleteRestore;

            // remove hook if the project is closed (not going to be defined on new project open 
            IDE.OnProjectClosed += () =>
            {
                // If the project closes before layout restore completes, the pending restore
                // handler is removed so it never opens an editor.
                IDE.OnProjectClosed.RemoveThis();

                if (onCompleteRestore != null)
                {
                    IDE.OnCompleteLayoutRestore -= onCompleteRestore;
                    onCompleteRestore = null;
                }
            };
        }

        [Function("close_sprite_editor", "close_project_layout", "Close sprite editor", "function", null)]
        public void CloseSpriteEditor()
        {
            // When there is a window, closing it leads to deactivation through the destroy
            // handler; without one, the instance deactivates directly.
            if (m_window != null)
                m_window.Close();
            else
                PluginManager.DeactivatePlugin(GetType(), this);
        }

        #endregion

        #region Bookmarking

        /// <summary>
        /// Bookmark for a sprite editor. Two bookmarks are equal when they refer to the same sprite
        /// id, compared with ==.
        /// </summary>
        public class SpriteBookmark : Bookmark, IEquatable<SpriteBookmark>
        {
            public IdReference _spriteId;

            public override bool Equals(object obj)
            {
                var other = obj as SpriteBookmark;
                if (other == null)
                    return false;

                return Equals(other);
            }

            public override int GetHashCode()
            {
                return _spriteId.GetHashCode().GetHashCode();
            }

            public bool Equals(SpriteBookmark _rhs)
            {
                if (_rhs == null)
                    return false;

                if (ReferenceEquals(this, _rhs))
                    return true;

                if (_spriteId == _rhs._spriteId)
                    return true;

                return false;
            }
        }

        [Function("set_bookmark", "", "Set a bookmark", "function", null)]
        public SpriteBookmark SetBookmark()
        {
            // Records the focused gadget, falling back to the active window, with this editor as
            // the owner.
            var bm = new SpriteBookmark()
            {
                _gadget = ModulePackage.WindowManager.ActiveGadget ?? ModulePackage.WindowManager.ActiveWindow,
                _owner = this,
                _spriteId = m_sprite
            };

            return bm;
        }

        /// <summary>
        /// One entry per open sprite, added in CreateEditorWindow and removed when its window
        /// starts closing or is destroyed.
        /// </summary>
        public static readonly Dictionary<IdReference, SpriteEditorModule> OpenEditors = new Dictionary<IdReference, SpriteEditorModule>();

        /// <summary>
        /// If an editor is already open for the bookmarked sprite, it is focused and this instance
        /// deactivates; otherwise this instance opens the sprite. The bookmark's owner is then
        /// taken from the window, and the bookmark is updated.
        /// </summary>
        public void GetBookmark(Bookmark _bookmark)
        {
            var spriteBM = _bookmark as SpriteBookmark;
            if (spriteBM == null)
            {
                return;
            }

            SpriteEditorModule id;
            Window window;
            if (OpenEditors.TryGetValue(spriteBM._spriteId, out id))
            {
                window = id.m_window;
                if (window != null)
                {
                    ModulePackage.WindowManager.SetFocus(window);
                    ModulePackage.WindowManager.PanToGadget(window);
                }

                PluginManager.DeactivatePlugin(GetType(), this);
            }
            else
            {
                TabItem workspace = ModulePackage.WindowManager.CurrentWorkspace;


                if (null != spriteBM._spriteId)
                {
                    window = CreateEditorWindow(spriteBM._spriteId, workspace);
                }
                else
                {
                    PluginManager.DeactivatePlugin(GetType(), this);
                    return;
                }
            }

            spriteBM._owner = window.Owner;

            Command.execute("update_bookmark", spriteBM);
        }

        #endregion

        /// <summary>
        /// Dispose pattern: managed clean-up runs here, and the finalizer is then suppressed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~SpriteEditorModule()
        {
            Dispose(false);
        }

        private void Dispose(bool _alsoManaged)
        {
            // Shortcut buttons are unregistered on both paths. The cursor and dialogs are handled
            // only when _alsoManaged is true, which also sets m_disposed for the completion
            // callback in AddImagesWithResizeDialog.
            if (m_disposed)
                return;

            KeyboardShortcutManager.UnregisterModuleButtons("Sprite Editor", this);
            
            if (_alsoManaged)
            {
                SetCursor(null);

                if (m_importFailedDialog != null)
                {
                    m_importFailedDialog.Close();
                }

                m_disposed = true;

                if (m_spriteResizeDialog != null)
                {
                    m_spriteResizeDialog.Close();
                }
            }
        }

        /// <summary>
        /// The first key copied creates the buffer and records this sprite as the source. Sprite
        /// frame keys keep their frame id; other keys are stored with a null frame, which
        /// PasteFrames drops.
        /// </summary>
        private void CopyKey(SequenceDopeSheetKey _key)
        {
            if (m_copyBuffer == null)
            {
                m_copyBuffer = new List<CopyItem>(8);
                m_copySprite = m_sprite;
            }

            var frames = SpriteResource.frames;

            SpriteFrameDopeKey spriteKey = _key as SpriteFrameDopeKey;
            if (spriteKey != null)
            {
                var id = (spriteKey.Keyframe.First() as SpriteFrameKeyframe).Id;
                m_copyBuffer.Add(new CopyItem() { Key = _key, Frame = id });
            }
            else
            {
                m_copyBuffer.Add(new CopyItem() { Key = _key, Frame = null });
            }
        }

        /// <summary>
        /// Returns the index, within the first track's keyframes, of the last sprite frame key in
        /// the selection list, or -1 when nothing or no frame key is selected.
        /// </summary>
        private int GetSelectedFrameIndex()
        {
            if (((DopeSheet)m_dopesheet).SelectedKeys == null || ((DopeSheet)m_dopesheet).SelectedKeys.Count == 0)
            {
                return -1;
            }

            SpriteFrameDopeKey key = ((DopeSheet)m_dopesheet).SelectedKeys.OfType<SpriteFrameDopeKey>().LastOrDefault();
            return key != null ? ((DopeSheet)m_dopesheet).Items[0].Keyframes.IndexOf(key) : -1;
        }

        /// <summary>
        /// Casts each selected key. The result is lazy, which is why DeleteFrames copies it into a
        /// list before showing its dialog.
        /// </summary>
        private IEnumerable<SequenceDopeSheetKey> GetSelectedKeys()
        {
            if (((DopeSheet)m_dopesheet).SelectedKeys == null)
            {
                return new List<SequenceDopeSheetKey>();
            }
            else
            {
                return ((DopeSheet)m_dopesheet).SelectedKeys.Select((DopeSheetKey kf) => (SequenceDopeSheetKey)kf);
            }
        }

        /// <summary>
        /// Finds the frame by id in the list the caller passes. The caller assigns that list back
        /// to SpriteResource.frames afterwards, so the removal is recorded.
        /// </summary>
        private void RemoveSpriteFrame(IdReference frameId, IList<GMSpriteFrame> frames)
        {
            IdReference id = frameId;
            GMSpriteFrame sprite = frames.FirstOrDefault(f => f.id == id);

            YYDebug.Assert(sprite != null, "Failed to find frame id from keyframe referenced id");

            //The frame we are deleting might not actually be loaded here so load it to make ii unloadable
            sprite.adapter<GMSpriteFrameAdapter>().EnsureLoaded();

            //Remove the data from the sprite before removing from the project
            SpriteResource.DeleteFrameData(sprite);

            //Remove from sprite frame resource set, which will force a delete of the sprite frame resource
            //and will also handle deleting of the keyframe
            frames.Remove(sprite);
        }
    }
}
