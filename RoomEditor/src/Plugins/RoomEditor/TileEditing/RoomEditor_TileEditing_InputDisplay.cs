/*
 * A pan-and-zoom view of the first frame of the tile set's source sprite, with an optional tile
 * grid built from the tile set's offsets, tile sizes and separations. It also shows an error panel
 * when the output tile layout would exceed the maximum texture size. It watches the bound tile
 * set: most property changes reload the texture and recheck the layout, but a sprite rename
 * postpones the reload until the next successful project save. The grid colour and alpha are
 * edited through the zoom widget's grid settings.
 */
using System;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Undo;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.RoomEditor.TileEditing
{
    public class RoomEditor_TileEditing_InputDisplay : PanArea, Inspector.IInspectorPreviewGadget
    {
        protected GUIBase m_errorpanel;
        protected TextureRef m_texture = null;
        protected GMTileSet m_tileset;

        /// <summary>
        /// Stops the save handler from being attached twice. It is cleared when the handler fires
        /// or the display is destroyed.
        /// </summary>
        private bool m_saveEventAttached = false;

        /// <summary>
        /// Same watcher swap as in the brush display; the texture path is recomputed even when the
        /// same tile set is assigned again.
        /// </summary>
        internal GMTileSet TileSet
        {
            get
            {
                return m_tileset;
            }
            set
            {
                if (m_tileset != value)
                {
                    if (m_tileset != null)
                    {
                        m_tileset.StopWatchingForChange(InputDisplay_TileSetChanged);
                    }
                    m_tileset = value;
                    if (m_tileset != null)
                    {
                        m_tileset.StartWatchingForChange(InputDisplay_TileSetChanged);
                    }
                }

                UpdateTextureRef();
            }
        }

        /// <summary>
        /// A tile layer is shown through its tile set; any other object that is not a tile set
        /// clears the view.
        /// </summary>
        public void SetSource(object _tileset)
        {
            if (_tileset is GMRTileLayer)
            {
                TileSet = (_tileset as GMRTileLayer).tilesetId;
            }
            else
            {
                TileSet = _tileset as GMTileSet;
            }
        }

        public bool ReadOnly
        {
            get;
            set;
        }
        public bool DrawEmptyBG
        {
            get;
            set;
        }

        public Colour GridColour = Colour.White;
        /// <summary>
        /// The grid toggle starts pressed, and destroying the display detaches a save handler that
        /// is still pending.
        /// </summary>
        public RoomEditor_TileEditing_InputDisplay()
        {
            StyleName = "tileset_editor_tile_display";

            OnClientRender.DoEveryTime(InputDisplay_Render);
            OnRender.DoEveryTime(InputDisplay_RenderBackground);
            if (ZoomWidget != null)
            {
                Button gridbtn = ZoomWidget.GridToggleButton;
                if (gridbtn != null)
                {
                    gridbtn.Pressed = true;
                }
                ZoomWidget.OnGridSettingsOpened.DoEveryTime(InputDisplay_OnGridWidgetSettingsOpened);
            }
            OnLayoutCreated.DoEveryTime(InputDisplay_OnLayoutCreated);
            OnDestroyed.DoEveryTime(delegate(GUIBase _destroy)
            {
                if (m_saveEventAttached == true)
                {
                    IDE.OnProjectSaved.Remove(ProjectSavedEvent);
                    m_saveEventAttached = false;
                }
            });
        }

        protected void InputDisplay_OnLayoutCreated()
        {
            // The error panel starts hidden until CheckValid finds a layout that is too large.
            m_errorpanel = FindGadget("tileset_outputerror", true);
            if (m_errorpanel != null)
            {
                m_errorpanel.RequestDisabled = true;
            }
        }

        /// <summary>
        /// The fit area is the texture's size, centred on its middle, or zero when no texture is
        /// bound.
        /// </summary>
        protected override void GetCentreFitArea(out float _width, out float _height, out float _centreX, out float _centreY)
        {
            _width = (m_texture != null ? m_texture.width : 0);
            _height = (m_texture != null ? m_texture.height : 0);
            _centreX = _width * 0.5f;
            _centreY = _height * 0.5f;
        }

        public override void BindModelObject(IChangeable _obj)
        {
            base.BindModelObject(_obj);

            // Binding anything that is not a tile set clears TileSet.
            TileSet = _obj as GMTileSet;
        }
        public override void UnbindModelObject()
        {
            TileSet = null;
            base.UnbindModelObject();
        }

        /// <summary>
        /// The path stays empty without a tile set, sprite or frame; otherwise it is the
        /// macro-expanded composite path of the first frame. A redraw and recheck happen here only
        /// when UpdateTextureRef returns true, and a load that finishes later is handled by
        /// InputDisplay_TextureLoaded.
        /// </summary>
        protected void UpdateTextureRef()
        {
            string path = "";

            GMSprite sprite = m_tileset?.spriteId;

            if (m_tileset != null && sprite != null && 0 < sprite.frames.Count)
            {
                path = MacroExpansion.Expand(sprite.frames[0].GetFullCompositePath());
            }

            if (TextureRef.UpdateTextureRef(path, ref m_texture, InputDisplay_TextureLoaded))
            {
                RequireRender = true;
                CheckValid();
            }
        }

        /// <summary>
        /// Reloads only after a successful save. The flag is cleared either way, so a later rename
        /// can attach the handler again.
        /// </summary>
        protected void ProjectSavedEvent(bool _success, Exception _serialiseException)
        {
            if (_success)
            {
                UpdateTextureRef();
            }

            m_saveEventAttached = false;
        }

        protected void AttachProjectSavedEvent()
        {
            if (m_saveEventAttached == false)
            {
                m_saveEventAttached = true;
                IDE.OnProjectSaved.DoOnce(ProjectSavedEvent);
            }
        }

        /// <summary>
        /// A sprite rename waits for the next project save before reloading; every other property
        /// change reloads and rechecks at once.
        /// </summary>
        protected void InputDisplay_TileSetChanged(object _sender, string _property)
        {
            if(_property == "spriteView.name")
            {
                AttachProjectSavedEvent();
            }
            else
            {
                UpdateTextureRef();
                RequireRender = true;
                CheckValid();
            }
        }

        protected void InputDisplay_TextureLoaded(ImageRef _sender)
        {
            RequireRender = true;
            CheckValid();
        }

        /// <summary>
        /// Shows the error panel when the output grid of padded tiles is larger than the maximum
        /// texture size on either axis. Example: 16 px tiles with a border of 2 take 20 px each, so
        /// 100 columns need 2000 px. The panel stays hidden while the texture is missing or not yet
        /// loaded.
        /// </summary>
        protected void CheckValid()
        {
            if(m_errorpanel != null)
            {
                if(m_texture == null || m_texture.IsLoaded == false)
                {
                    m_errorpanel.RequestDisabled = true;
                    return;
                }

                int tilehspace = m_tileset.tileWidth + m_tileset.out_tilehborder * 2;
                int tilevspace = m_tileset.tileHeight + m_tileset.out_tilevborder * 2;

                int hcells, vcells, intiles;
                m_tileset.adapter<GMTileSetAdapter>().RetrieveOutputTextureLayout(m_texture.width, m_texture.height, out hcells, out vcells, out intiles);

                int maxtile = TextureHelper.GetTextureMaxSize();
                if(hcells * tilehspace > maxtile || vcells * tilevspace > maxtile)
                {
                    m_errorpanel.RequestDisabled = false;
                }
                else
                {
                    m_errorpanel.RequestDisabled = true;
                }
            }
        }

        protected void InputDisplay_Render(TimeSpan _delta, rect _content)
        {
            if (m_texture != null)
            {
                Scene.DrawTexturedQuad(m_texture, new point(), null, false);

                if (ZoomWidget != null && ZoomWidget.GridToggleButton != null && ZoomWidget.GridToggleButton.Pressed == true)
                {
                    int tilexoff = m_tileset.tilexoff;
                    int tileyoff = m_tileset.tileyoff;
                    int tilewidth = m_tileset.tileWidth;
                    int tileheight = m_tileset.tileHeight;
                    int tileseph = m_tileset.tilehsep;
                    int tilesepw = m_tileset.tilevsep;

                    PrimitiveBuilder<VertexFormatXYC> gridlines = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, 8, "TileSetEditor_InputDisplay::Render");

                    // Tile counts use the source offsets and separations, with the step clamped to
                    // at least 1 to avoid division by zero. Example: width 100, offset 2, tile 16,
                    // separation 4 gives (100-2+4)/20 = 5 columns, and maxx = 2-4+5×20 = 98.
                    int tilepercolumn = (m_texture.width - tilexoff + tileseph) / Math.Max(tilewidth + tileseph, 1);
                    int tilesperrow = (m_texture.height - tileyoff + tilesepw) / Math.Max(tileheight + tilesepw, 1);

                    int maxcolumn = tilepercolumn - 1;
                    int maxrow = tilesperrow - 1;

                    int maxx = tilexoff - tileseph + tilepercolumn * (tilewidth + tileseph);
                    int maxy = tileyoff - tilesepw + tilesperrow * (tileheight + tilesepw);

                    bool hsepvalid = tileseph != 0;
                    bool wsepvalid = tilesepw != 0;

                    // White is used if no grid colour is set.
                    Colour col = GridColour != null ? GridColour : Colour.White;

                    for (int i = 0; i < tilepercolumn; ++i)
                    {
                        for (int j = 0; j < tilesperrow; ++j)
                        {
                            // Every tile is visited, including (0,0), so the first row and column
                            // start their lines at the top-left corner of the grid.
                            {
                                // With zero separation, neighbouring tiles share edges. Vertical
                                // lines then come only from the first row and span to maxy, and
                                // horizontal lines only from the first column and span to maxx.
                                // Right and bottom edges are drawn only by the last column or row.
                                // With a separation, each tile gets its own outline.
                                bool drawh = (wsepvalid || j == 0);
                                bool draww = (hsepvalid || i == 0);

                                int tilex1 = tilexoff + (tilewidth + tileseph) * i;
                                int tilex2 = tilex1 + tilewidth;
                                int tiley1 = tileyoff + (tileheight + tilesepw) * j;
                                int tiley2 = tiley1 + tileheight;

                                if (drawh == true)
                                {
                                    int fmaxy = (wsepvalid ? tiley2 : maxy);

                                    gridlines.AddXYC(tilex1, tiley1, col);
                                    gridlines.AddXYC(tilex1, fmaxy, col);

                                    if (hsepvalid || i == maxcolumn)
                                    {
                                        gridlines.AddXYC(tilex2, tiley1, col);
                                        gridlines.AddXYC(tilex2, fmaxy, col);
                                    }
                                }

                                if (draww == true)
                                {
                                    int fmaxx = (hsepvalid ? tilex2 : maxx);

                                    gridlines.AddXYC(tilex1, tiley1, col);
                                    gridlines.AddXYC(fmaxx, tiley1, col);
                                    if (wsepvalid || j == maxrow)
                                    {
                                        gridlines.AddXYC(tilex1, tiley2, col);
                                        gridlines.AddXYC(fmaxx, tiley2, col);
                                    }
                                }
                            }
                        }
                    }

                    gridlines.End();
                }
            }
        }
        protected void InputDisplay_RenderBackground(TimeSpan _delta, rect _renderArea)
        {
            if(ContentColour.Value != 0u)
            {
                // && binds tighter than ||, so DrawEmptyBG draws the background even without a
                // tile set or sprite.
                if (TileSet != null && TileSet.spriteId != null || DrawEmptyBG == true)
                {
                    Scene.DrawTexturedQuadRegion(Frame.FrameTexture, _renderArea, new rect(0, 0, _renderArea.w, _renderArea.h), ContentColour);
                }
            }
        }

        /// <summary>
        /// Opening the grid settings turns the grid on if it is off, seeds the alpha slider with
        /// the current alpha and hooks the alpha and colour handlers.
        /// </summary>
        void InputDisplay_OnGridWidgetSettingsOpened(ZoomWidget.GridSettings _gridSet)
        {
            Button gridbtn = ZoomWidget.GridToggleButton;
            if (gridbtn != null && !gridbtn.Pressed)
            {
                gridbtn.ClickButton(false);
            }
            _gridSet.AlphaSlider.SliderValue = GridColour.alpha;
            _gridSet.AlphaSlider.OnSliderValueChanged.DoEveryTime(InputDisplay_UpdateGridAlpha);
            _gridSet.ColourPalette.OnColourChange += InputDisplay_UpdateGridColour;
        }
        protected void InputDisplay_UpdateGridAlpha(float _val)
        {
            // The slider value is truncated to an int.
            GridColour.alpha = (int)_val;
            RequireRender = true;
        }

        protected void InputDisplay_UpdateGridColour(Colour _colour)
        {
            // A palette pick replaces the RGB channels and keeps the current alpha.
            GridColour = new Colour(_colour.red, _colour.green, _colour.blue, GridColour.alpha);
            RequireRender = true;
        }
    }
}
