/*
 * Draws a grid over the room editor and keeps its display, snap, colour and spacing settings in
 * step with module preferences, a per-key settings cache, a bound layer and the zoom widget's grid
 * controls. Grid spacing comes from the bound layer's gridX and gridY, or, for tile layers, from
 * the tile size. Lines along an axis are drawn only when their on-screen spacing reaches
 * MinSpacing. Setting changes pass through UpdateProperties or ThrowGridChanged, which request a
 * redraw and raise OnGridChanged. Destroy writes the settings back to the cache under
 * GridSettingsKey.
 */
using System;

using SolbeTec.Core.Editor.PropertyEditors;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    public class RoomEditor_Grid : GUIBase
    {
        /// <summary>
        /// Raised by ThrowGridChanged with this grid as the argument, after any change to display,
        /// snap, colour, spacing or position.
        /// </summary>
        public WeakEvent<GridChangedEvent> OnGridChanged = new WeakEvent<GridChangedEvent>();

        /// <summary>
        /// Grid_Render compares this with the grid spacing multiplied by the layout's absolute
        /// scale. The constructor sets it to 10.
        /// </summary>
        [CSS("min_pixel_spacing", "The minimum pixels between grid row/columns for it to render")]
        public int MinSpacing { get; set; }

        private GMRLayer m_boundLayer = null;
        /// <summary>
        /// The setter moves the change watcher from the old layer to the new one, so only the
        /// current layer's changes reach Layer_OnChanged. It then calls UpdateProperties to take
        /// the new layer's position and spacing. Assigning the same layer again does nothing.
        /// </summary>
        public GMRLayer BoundLayer
        {
            get
            {
                return m_boundLayer;
            }
            set
            {
                if (value != m_boundLayer)
                {
                    if (m_boundLayer != null)
                    {
                        m_boundLayer.StopWatchingForChange(Layer_OnChanged);
                    }

                    m_boundLayer = value;

                    if (m_boundLayer != null)
                    {
                        m_boundLayer.StartWatchingForChange(Layer_OnChanged);
                    }

                    UpdateProperties();
                }
            }
        }

        /// <summary>
        /// Setting goes through Grid_OnGridToggled, so the toolbar toggle and the disabled state
        /// stay in step with the flag.
        /// </summary>
        public bool DisplayGrid
        {
            get
            {
                return m_gridSettings.DisplayGrid;
            }
            set
            {
                Grid_OnGridToggled(value);
            }
        }

        /// <summary>
        /// Reads true only while the grid is also displayed. A stored snap flag stays set but reads
        /// as false while the grid is hidden.
        /// </summary>
        public bool SnapToGrid
        {
            get
            {
                return m_gridSettings.SnapToGrid && m_gridSettings.DisplayGrid;
            }
            set
            {
                m_gridSettings.SnapToGrid = value;
                if (m_settingsgadgets != null) { m_settingsgadgets.SnapToGrid.Checked = value; }

                //turn display grid on if snap to grid is on
                if (value)
                {
                    // Turning snap on also turns display on. That path ends in UpdateProperties,
                    // which already raises the change event, so only the off branch raises it
                    // directly.
                    DisplayGrid = true;
                }
                else
                {
                    ThrowGridChanged();
                }
            }
        }

        public int XSpacing { get { return m_gridSettings.XSpacing; } }
        public int YSpacing { get { return m_gridSettings.YSpacing; } }

        /// <summary>
        /// The controls of the zoom widget's grid settings panel. This stays null until
        /// Grid_OnGridSettingsOpened receives them.
        /// </summary>
        private ZoomWidget.GridSettings m_settingsgadgets = null;
        private GridSettings            m_gridSettings;

        private Button                  m_gridToggle = null;

        private string                  m_gridSettingsKey;

        /// <summary>
        /// The setter loads cached settings for the key into m_gridSettings. The toggle button is
        /// updated only if that load succeeds. Destroy stores the settings under the same key.
        /// </summary>
        internal string GridSettingsKey
        {
            get
            {
                return m_gridSettingsKey;
            }

            set
            {
                m_gridSettingsKey = value;

                if (GridSettingsCache.LoadSettings(m_gridSettingsKey, m_gridSettings))
                {
                    if (m_gridToggle != null)
                    {
                        m_gridToggle.Pressed = m_gridSettings.DisplayGrid;
                    }
                }
            }
        }

        /////////////////////////////////////////////////////////////////////////////////////////
        public RoomEditor_Grid(ZoomWidget _zoomWidget) : base("room_grid")
        {
            //register callbacks
            OnRender += Grid_Render;
            // A module-wide preference change replaces the local settings. Destroy unsubscribes
            // this handler.
            RoomEditorModule.OnGridSettingsChanged += Grid_PreferencesChanged;

            // Starts from the module's grid display settings. Later edits change this instance.
            m_gridSettings = new GridSettings(RoomEditorModule.RoomEditorSettings.GridDisplaySettings);

            //update
            UpdateProperties();

            //register to widget callbacks
            if (_zoomWidget != null)
            {
                m_gridToggle = _zoomWidget.GridToggleButton;
                _zoomWidget.OnGridSettingsOpened += Grid_OnGridSettingsOpened;

                if (m_gridToggle != null)
                {
                    m_gridToggle.Pressed = m_gridSettings.DisplayGrid;
                    // Pressing the toolbar toggle routes into Grid_OnGridToggled, which is the
                    // same path the DisplayGrid setter uses.
                    m_gridToggle.OnButtonStateChange += Grid_OnGridToggled;
                }
            }

            //default
            MinSpacing = 10;

            //css
            StyleName = "room_editor_grid";
        }

        public override void Destroy()
        {
            base.Destroy();

            RoomEditorModule.OnGridSettingsChanged -= Grid_PreferencesChanged;
            // Saves the current settings so a later grid given the same GridSettingsKey can
            // restore them.
            GridSettingsCache.StoreSettings(m_gridSettingsKey, m_gridSettings);
        }

        //////////////////////////////////////////////////////////////////////////
        protected void ThrowGridChanged()
        {
            // Requests a redraw even when nothing is subscribed to OnGridChanged.
            RequireRender = true;
            if (OnGridChanged != null) { OnGridChanged.Throw(this); }
        }

        /////////////////////////////////////////////////////////////////////////////////////////
        //// callbacks
        protected void Grid_PreferencesChanged(GridSettings _newsettings)
        {
            // Preferences replace every local setting, including the display flag.
            // UpdateProperties then lays the bound layer's spacing back over the preference
            // spacing.
            m_gridSettings = new GridSettings(_newsettings);

            UpdateProperties();

            if (m_gridToggle != null)
            {
                m_gridToggle.Pressed = m_gridSettings.DisplayGrid;
            }
        }

        protected void Grid_OnGridToggled(bool _state)
        {
            m_gridSettings.DisplayGrid = _state;
            // When the call comes from the button itself, Pressed already matches, so it is
            // written only when the two differ.
            if (m_gridToggle != null && m_gridToggle.Pressed != _state) { m_gridToggle.Pressed = _state; }

            UpdateProperties();
        }

        /// <summary>
        /// Opening the settings panel turns the grid on and fills the panel from the current
        /// settings. It then subscribes handlers that write the panel's edits back and raise the
        /// change event.
        /// </summary>
        protected void Grid_OnGridSettingsOpened(ZoomWidget.GridSettings _gridSet)
        {
            m_settingsgadgets = _gridSet;

            //set initial values from current grid settings
            m_gridSettings.DisplayGrid = true;
            if (m_gridToggle != null)
            {
                m_gridToggle.Pressed = true;
            }
            UpdateProperties();

            _gridSet.AlphaSlider.SliderValue = m_gridSettings.GridColour.alpha;
            _gridSet.SnapToGrid.Checked = m_gridSettings.SnapToGrid;
            
            int gridxgui;
            int gridygui;
            bool uneditable;
            // The size fields are disabled when no layer is bound or the layer is a tile layer. In
            // those cases the spacing comes from preferences or the tile size, not from the
            // fields.
            GetGridSpacing(out gridxgui, out gridygui, out uneditable);

            _gridSet.GridSizeX.Text = gridxgui.ToString();
            _gridSet.GridSizeY.Text = gridygui.ToString();
            _gridSet.GridSizeX.Deactivated = uneditable;
            _gridSet.GridSizeY.Deactivated = uneditable;

            //////////////////////////////////////////////////////////////////////////////
            //register callbacks
            _gridSet.AlphaSlider.OnSliderValueChanged += delegate(float _val)
            {
                // A colour picked in the palette takes priority. The stored colour is used only
                // when the palette has no selection.
                Colour currentcolour = _gridSet.ColourPalette.ColourSelection ?? m_gridSettings.GridColour;

                m_gridSettings.GridColour = new Colour(currentcolour.red, currentcolour.green, currentcolour.blue, (int)_val);
                ThrowGridChanged();
            };

            _gridSet.ColourPalette.OnColourChange += delegate(Colour _newColour)
            {
                Colour currentcolour = _newColour;

                // The palette changes only red, green and blue. The existing alpha is kept.
                m_gridSettings.GridColour = new Colour(currentcolour.red, currentcolour.green, currentcolour.blue, m_gridSettings.GridColour.alpha);
                ThrowGridChanged();
            };

            _gridSet.GridSizeX.TextBox.OnDelayedTextChanged += delegate(string _text)
            {
                int x;
                // Text that is not an integer is ignored. Any integer that parses is accepted as
                // it stands.
                if (int.TryParse(_text, out x))
                {
                    m_gridSettings.XSpacing = x;

                    if (BoundLayer != null)
                    {
                        // Written to the layer as well, because UpdateProperties copies the
                        // layer's gridX over XSpacing and would otherwise undo this edit.
                        BoundLayer.gridX = x;
                    }

                    ThrowGridChanged();
                }
            };

            _gridSet.GridSizeY.TextBox.OnDelayedTextChanged += delegate(string _text)
            {
                int y;
                if (int.TryParse(_text, out y))
                {
                    m_gridSettings.YSpacing = y;

                    if (BoundLayer != null)
                    {
                        BoundLayer.gridY = y;
                    }

                    ThrowGridChanged();
                }
            };

            // Unlike the SnapToGrid setter, this checkbox stores the flag without forcing the grid
            // display on.
            _gridSet.SnapToGrid.OnUpdated += delegate(bool _checked)
            {
                m_gridSettings.SnapToGrid = _checked;

                ThrowGridChanged();
            };
        }

        private void Layer_OnChanged(object _sender, string _property)
        {
            // Notifications from other senders are ignored. Any property change on the bound layer
            // triggers a full refresh.
            if (_sender == BoundLayer)
            {
                UpdateProperties();
            }
        }

        /////////////////////////////////////////////////////////////////////////////////////////
        protected void UpdateProperties()
        {
            var bindObj = BoundLayer;

            // A tile layer shifts the grid to the layer's x and y. Any other layer, or no layer,
            // places the grid at 0,0.
            GMRTileLayer tileLayer = bindObj as GMRTileLayer;
            if (tileLayer != null)
            {
                Left = new GUIAlignmentInput(tileLayer.x, eGUIAlignmentMode.ePixel);
                Top = new GUIAlignmentInput(tileLayer.y, eGUIAlignmentMode.ePixel);
            }
            else
            {
                Left = new GUIAlignmentInput(0, eGUIAlignmentMode.ePixel);
                Top = new GUIAlignmentInput(0, eGUIAlignmentMode.ePixel);
            }

            if(BoundLayer!=null)
            {
                // The bound layer's spacing overrides the stored spacing, so cached or preference
                // spacing applies only when no layer is bound.
                m_gridSettings.XSpacing = BoundLayer.gridX;
                m_gridSettings.YSpacing = BoundLayer.gridY;
            }
            // The grid gadget is disabled while display is off, and re-enabled when it is turned
            // back on.
            RequestDisabled = !m_gridSettings.DisplayGrid;
            
            ThrowGridChanged();
        }

        /// <summary>
        /// Chooses the spacing and whether the panel may edit it. A tile layer uses its tileset's
        /// tile size, or prevTileWidth and prevTileHeight when the tileset reference does not
        /// resolve to a GMTileSet. For example, a layer with no tileset and previous sizes 32 and
        /// 16 gives spacing 32 by 16. A tile layer without a tileset and without positive previous
        /// sizes falls back to the stored spacing.
        /// </summary>
        protected void GetGridSpacing(out int _x, out int _y, out bool _uneditable)
        {
            var bindObj = BoundLayer;

            GMRTileLayer tileLayer = bindObj as GMRTileLayer;
            if (tileLayer != null && (tileLayer.tilesetId != null || (tileLayer.prevTileWidth > 0 && tileLayer.prevTileHeight > 0)))
            {
                GMTileSet tilesetResource = tileLayer.tilesetId?.resource as GMTileSet;
                _x = tilesetResource != null ? tilesetResource.tileWidth : tileLayer.prevTileWidth;
                _y = tilesetResource != null ? tilesetResource.tileHeight : tileLayer.prevTileHeight;
            }
            else
            {
                _x = m_gridSettings.XSpacing;
                _y = m_gridSettings.YSpacing;
            }

            // Uneditable when nothing is bound or the layer is a tile layer, even when the tile
            // layer fell back to the stored spacing.
            _uneditable = bindObj == null || tileLayer != null;
        }

        protected void Grid_Render(TimeSpan _deltatime, rect _render)
        {
            int gridx;
            int gridy;
            bool uneditable;
            GetGridSpacing(out gridx, out gridy, out uneditable);

            float absoluteScale = m_layout.AbsoluteScale;
            // With gridx 8 and scale 1, 8 is below 10, so vertical lines are skipped. At scale 2,
            // 16 reaches 10, so they are drawn. Each axis is decided on its own.
            bool drawXGrid = gridx * absoluteScale >= MinSpacing;
            bool drawYGrid = gridy * absoluteScale >= MinSpacing;

            SolbeTec.Graphics.Scene.DrawGrid(_render, gridx, gridy, drawXGrid, drawYGrid, m_gridSettings.GridColour);
        }

        /////////////////////////////////////////////////////////////////////////////////////////
        //// delegates
        public delegate void GridChangedEvent(RoomEditor_Grid _grid);
    }
}
