/*
 * Shows a source image in a pan-and-zoom view and draws a tile grid over it. Assigning Image swaps
 * the reference-counted image and its texture. An image larger than the maximum texture size is
 * not kept; a warning is drawn instead, and panning and zooming are locked. The grid is derived
 * from tile size and edges, and the zoom widget's settings panel edits its colour and alpha.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.ToolWidget;
using SolbeTec.Graphics;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    public class RoomEditor_PNGTileMapInputDisplay : PanArea
    {
        /// <summary>
        /// Tile size and edges in image pixels. The right and bottom edges are inclusive, and only
        /// whole tiles between the edges are gridded.
        /// </summary>
        public int TileWidth { get; set; }
        public int TileHeight { get; set; }
        public int LeftEdge { get; set; }
        public int TopEdge { get; set; }
        public int RightEdge { get; set; }
        public int BottomEdge { get; set; }

        protected TextureRef m_texture = null;
        private bool error_image = false;

        private ImageRef m_Image;
        public ImageRef Image
        {
            get { return m_Image; }
            set
            {
                // Assigning the current image again does nothing, and null clears the view.
                if (value != null && value == m_Image)
                    return;

                // The old image's reference and texture are released before anything new is taken.
                if (m_Image != null)
                    m_Image.DecRefCount();

                if (m_texture != null)
                    m_texture.Dispose();

                m_texture = null;
                m_Image = null;
                error_image = false;

                if (value != null)
                {
                    // An oversized image gets no texture and no reference; error_image makes the
                    // render draw a message instead.
                    int max_size = DesktopManager.CurrentMaxTextureSize;
                    if (value.width > max_size || value.height > max_size)
                    {
                        error_image = true;

                        // Disable panning
                        AllowZooming = false;
                        AllowHorizontalScrolling = false;
                        AllowVerticalScrolling = false;

                        // Disable zooming
                        MinScale = 1;
                        MaxScale = 1;
                    }
                    else
                    {
                        // enable panning
                        AllowZooming = true;
                        AllowHorizontalScrolling = true;
                        AllowVerticalScrolling = true;

                        // enable zooming
                        MinScale = 0.01f;
                        MaxScale = 40.0f;

                        m_Image = value;

                        // The reference is held until the image is replaced or cleared.
                        m_Image.IncRefCount();
                        m_texture = TextureManager.Create(m_Image);
                    }
                }
            }
        }

        /// <summary>
        /// Starts as white with alpha 80. The settings panel edits the alpha in place and replaces
        /// the colour while keeping its alpha.
        /// </summary>
        public Colour GridColour = new Colour(255, 255, 255, 80);

        public RoomEditor_PNGTileMapInputDisplay() :
            base()
        {
            this.StyleName = "tileset_editor_tile_display";
            OnClientRender += InputDisplay_Render;
            OnRender += InputDisplay_RenderBackground;

            TileWidth = 16;
            TileHeight = 16;
            LeftEdge = 0;
            TopEdge = 0;
            RightEdge = 0;
            BottomEdge = 0;

            // The grid starts visible.
            if (ZoomWidget != null)
            {
                Button gridToggle = ZoomWidget.GridToggleButton;

                if (gridToggle != null)
                    gridToggle.Pressed = true;

                ZoomWidget.OnGridSettingsOpened += InputDisplay_OnGridWidgetSettingsOpened;
            }
        }

        /// <summary>
        /// The fit area is the texture centred on its middle, or a 1×1 area at the origin when
        /// there is no texture.
        /// </summary>
        protected override void GetCentreFitArea(out float _width, out float _height, out float _centreX, out float _centreY)
        {
            if (m_texture == null)
            {
                _width = 1;
                _height = 1;
                _centreX = 0;
                _centreY = 0;
            }
            else
            {
                _width = m_texture.width;
                _height = m_texture.height;
                _centreX = _width * 0.5f;
                _centreY = _height * 0.5f;
            }
        }

        protected void InputDisplay_TextureLoaded(ImageRef _sender)
        {
            RequireRender = true;
        }

        protected void InputDisplay_Render(TimeSpan _delta, rect _content)
        {
            if (error_image)
            {
                FontTTF font = IDE.Font;
                String warning = Core.Utils.Language.GetString("PNG2Tileset_ImageTooLarge");
                // The warning is centred in the visible view.
                rect frame = Scene.CalculateRelativeView();
                float x = (frame.right - frame.left) / 2;
                float y = (frame.bottom - frame.top) / 2;
                font.DrawOrderedText(warning, x, y, 1, 1, eFontAlign.Centre, eFontAlign.Centre, Colour.White);
                return;
            }

            if (m_texture != null)
            {
                Scene.DrawTexturedQuad(m_texture, new point(0, 0), null, false);

                if (ZoomWidget != null && ZoomWidget.GridToggleButton != null && ZoomWidget.GridToggleButton.Pressed)
                {
                    int W = TileWidth;
                    int H = TileHeight;

                    PrimitiveBuilder gridlines = new PrimitiveBuilder(ePrimType.LineList, null, VertexFormat.Standard2D_NoTexture, 4 * 2, "RoomEditor_PNGTileImporter::Render");

                    // Counts whole tiles only. For example, LeftEdge 0, RightEdge 63 and W 16 give
                    // xc = 64 / 16 = 4 and ex = 64, so five vertical lines are drawn at x = 0, 16,
                    // 32, 48 and 64. Max keeps a zero tile size from dividing by zero.
                    int xc = (RightEdge + 1 - LeftEdge) / Math.Max(W, 1);
                    int yc = (BottomEdge + 1 - TopEdge) / Math.Max(H, 1);

                    int ex = LeftEdge + xc * W;
                    int ey = TopEdge + yc * H;

                    // Falls back to white if GridColour is null.
                    Colour gridcolour = GridColour ?? Colour.White;

                    // Draw the vertical grid lines
                    for (int i = 0; i < xc + 1; i++)
                    {
                        int x = LeftEdge + i * W;

                        gridlines.Position(x, TopEdge);
                        gridlines.Colour(gridcolour);
                        gridlines.Position(x, ey);
                        gridlines.Colour(gridcolour);
                    }

                    // Draw the horizontal grid lines
                    for (int j = 0; j < yc + 1; j++)
                    {
                        int y = TopEdge + j * H;

                        gridlines.Position(LeftEdge, y);
                        gridlines.Colour(gridcolour);
                        gridlines.Position(ex, y);
                        gridlines.Colour(gridcolour);
                    }

                    gridlines.End(true);
                }
            }
        }

        protected void InputDisplay_RenderBackground(TimeSpan _delta, rect _renderArea)
        {
        }

        /// <summary>
        /// Opening the settings turns the grid on, loads the slider with the current alpha and
        /// routes the slider and palette changes to this view.
        /// </summary>
        private void InputDisplay_OnGridWidgetSettingsOpened(ZoomWidget.GridSettings _gridSet)
        {
            Button gridToggle = ZoomWidget.GridToggleButton;
            if (gridToggle != null && !gridToggle.Pressed)
                gridToggle.ClickButton(false);

            _gridSet.AlphaSlider.SliderValue = (float)GridColour.alpha;
            _gridSet.AlphaSlider.OnSliderValueChanged += InputDisplay_UpdateGridAlpha;
            _gridSet.ColourPalette.OnColourChange += InputDisplay_UpdateGridColour;
        }

        protected void InputDisplay_UpdateGridAlpha(float _val)
        {
            // The alpha is changed on the shared colour object and truncated to an integer.
            GridColour.alpha = (int)_val;
            RequireRender = true;
        }

        protected void InputDisplay_UpdateGridColour(Colour _colour)
        {
            // The palette supplies only red, green and blue; the current alpha is kept.
            GridColour = new Colour(_colour.red, _colour.green, _colour.blue, GridColour.alpha);
            RequireRender = true;
        }
    }
}
