/*
 * A pan and zoom area that shows an image as a texture, with an optional tile grid drawn over it.
 * Setting Image releases the previous image and texture and takes a reference on the new one. An
 * image larger than the maximum texture size is not kept: instead the area shows an error message
 * and locks zoom and scrolling. The grid comes from the tile size and edge properties and is drawn
 * in GridColour. The grid settings of the zoom widget update GridColour's colour and alpha.
 */
using System;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.ToolWidget;

namespace SolbeTec.Plugins.RoomEditor
{
    public class RoomEditor_PNGTileMapInputDisplay : PanArea
    {
        /// <summary>
        /// Created from m_Image and disposed whenever Image is replaced.
        /// </summary>
        protected   TextureRef              m_texture;
        /// <summary>
        /// Set when the last assigned image exceeded the texture size limit, and cleared on every
        /// assignment.
        /// </summary>
        private     bool                    error_image;
        public      int                     TileWidth           { get; set; }
        public      int                     TileHeight          { get; set; }
        public      int                     LeftEdge            { get; set; }
        public      int                     TopEdge             { get; set; }
        public      int                     RightEdge           { get; set; }
        public      int                     BottomEdge          { get; set; }
        /// <summary>
        /// The alpha slider changes this instance in place, while a palette change replaces it with
        /// a new Colour.
        /// </summary>
        public      Colour                  GridColour          = new Colour( 255, 255, 255, 80 );
        private     ImageRef                m_Image;
        public      ImageRef                Image
        {
            get
            {
                return m_Image;
            }
            set
            {
                // Reassigning the current non-null image does nothing. Assigning null always
                // clears the image and texture.
                if( value != null && value == m_Image )
                {
                    return;
                }
                // The old image and texture are released before the size check, so an oversized
                // image leaves the display empty.
                if( m_Image != null )
                {
                    m_Image.DecRefCount();
                }
                if( m_texture != null )
                {
                    m_texture.Dispose();
                }
                m_texture                       = null;
                m_Image                         = null;
                error_image                     = false;
                if( value != null )
                {
                    int max_texture_width      = DesktopManager.CurrentMaxTextureSize;
                    // Width and height are both checked against the same limit.
                    if( value.width > max_texture_width || value.height > max_texture_width )
                    {
                        error_image             = true;
                        this.AllowZooming       = false;
                        this.AllowHorizontalScrolling = false;
                        this.AllowVerticalScrolling = false;
                        this.MinScale           = 1.0f;
                        this.MaxScale           = 1.0f;

                        return;
                    }
                    else
                    {
                        this.AllowZooming       = true;
                        this.AllowHorizontalScrolling = true;
                        this.AllowVerticalScrolling = true;
                        // Normal images allow zoom from 0.01x to 40x.
                        this.MinScale           = 0.01f;
                        this.MaxScale           = 40.0f;
                    }

                    m_Image                     = value;
                    // This reference is released by the DecRefCount above on the next assignment.
                    m_Image.IncRefCount();
                    m_texture                   = TextureManager.Create( m_Image );
                }
            }
        }

        public RoomEditor_PNGTileMapInputDisplay()
        {
            StyleName                       = "tileset_editor_tile_display";

            OnClientRender                  .DoEveryTime(InputDisplay_Render);
            OnRender                        .DoEveryTime(InputDisplay_RenderBackground);

            // Defaults are 16x16 tiles with every edge at 0.
            TileWidth                       = 16;
            TileHeight                      = 16;
            LeftEdge                        = 0;
            TopEdge                         = 0;
            RightEdge                       = 0;
            BottomEdge                      = 0;

            if( ZoomWidget != null )
            {
                Button      gridToggleBtn   = ZoomWidget.GridToggleButton;
                if( gridToggleBtn != null )
                {
                    // The grid toggle starts pressed, so the grid is visible by default.
                    gridToggleBtn.Pressed           = true;
                }

                ZoomWidget.OnGridSettingsOpened .DoEveryTime( InputDisplay_OnGridWidgetSettingsOpened );
            }
        }

        protected override void GetCentreFitArea(out float _width, out float _height, out float _centreX, out float _centreY)
        {
            // With no texture, a 1x1 area at the origin is used as the fit area.
            if( m_texture == null )
            {
                _width      = 1.0f;
                _height     = 1.0f;
                _centreX    = 0.0f;
                _centreY    = 0.0f;
                return;
            }

            _width          = m_texture.width;
            _height         = m_texture.height;
            _centreX        = _width  * 0.5f;
            _centreY        = _height * 0.5f;
        }

        protected void InputDisplay_TextureLoaded( ImageRef _sender )
        {
            RequireRender   = true;
        }

        protected void InputDisplay_Render( TimeSpan _delta, rect _content )
        {
            // The error text is centred in the current view, and nothing else is drawn.
            if( error_image )
            {
                FontTTF         font        = IDE.Font;
                string          txt         = SolbeTec.Core.Utils.Language.GetString( "PNG2Tileset_ImageTooLarge" );
                rect            content     = Scene.CalculateRelativeView();
                float           half_width  = ( content.right - content.left ) / 2.0f;
                float           half_height = ( content.bottom - content.top ) / 2.0f;
                font.FontForCurrentDPI().DrawOrderedText( txt, half_width, half_height, 1.0f, 1.0f, eFontAlign.Centre, eFontAlign.Centre, Colour.White );
                return;
            }

            if( m_texture != null )
            {
                // The texture is drawn at the origin.
                Scene.DrawTexturedQuad( m_texture, new point(), null, false );


                if( ZoomWidget != null &&
                    ZoomWidget.GridToggleButton != null &&
                    ZoomWidget.GridToggleButton.Pressed == true )
                {
                    int             xInterval   = TileWidth;
                    int             yInterval   = TileHeight;

                    PrimitiveBuilder<VertexFormatXYC> pb = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.LineList, 8, "RoomEditor_PNGTileImporter::Render");

                    // Only whole tiles count, and Math.Max prevents division by zero. For example,
                    // LeftEdge 0, RightEdge 63 and TileWidth 16 give 64 / 16 = 4 columns, so lines
                    // are drawn at 0, 16, 32, 48 and 64.
                    int             xCount      = ( ( ( RightEdge + 1 ) - LeftEdge ) / Math.Max( xInterval, 1 ) );
                    int             yCount      = ( ( ( BottomEdge + 1 ) - TopEdge ) / Math.Max( yInterval, 1 ) );

                    // Grid lines stop at the last whole tile boundary, not at RightEdge.
                    int             endX        = LeftEdge + xCount * xInterval;
                    int             endY        = TopEdge  + yCount * yInterval;

                    Colour          gridColour  = GridColour ?? Colour.White;

                    // Each line adds two vertices to the line list, giving count + 1 lines per
                    // axis.
                    for( int ix = 0; ix < xCount + 1; ++ix )
                    {
                        int         x           = LeftEdge + ix * xInterval;
                        pb.AddXYC( x, TopEdge, gridColour );
                        pb.AddXYC( x, endY, gridColour );
                    }
                    for( int iy = 0; iy < yCount + 1; ++iy )
                    {
                        int         y           = TopEdge + iy * yInterval;
                        pb.AddXYC( LeftEdge, y, gridColour );
                        pb.AddXYC( endX, y, gridColour );
                    }

                    pb.End();
                }
            }
        }

        protected void InputDisplay_RenderBackground( TimeSpan _delta, rect _renderArea )
        {
        }

        private void InputDisplay_OnGridWidgetSettingsOpened( ZoomWidget.GridSettings _gridSet )
        {
            // Opening the grid settings turns the grid on if it is currently off.
            Button      gridToggleBtn   = ZoomWidget.GridToggleButton;
            if( gridToggleBtn != null && gridToggleBtn.Pressed == false )
                gridToggleBtn.ClickButton( false );
            
            // The slider starts at the current grid alpha.
            _gridSet.AlphaSlider        .SliderValue            = GridColour.alpha;
            _gridSet.AlphaSlider        .OnSliderValueChanged   .DoEveryTime( InputDisplay_UpdateGridAlpha );
            _gridSet.ColourPalette      .OnColourChange         += InputDisplay_UpdateGridColour;
        }

        protected void InputDisplay_UpdateGridAlpha( float _val )
        {
            // The slider value is truncated to an int and written into the existing GridColour.
            GridColour.alpha            = (int)_val;
            RequireRender               = true;
        }

        protected void InputDisplay_UpdateGridColour( Colour _colour )
        {
            // The new colour keeps the current grid alpha.
            GridColour                  = new Colour( _colour.red, _colour.green, _colour.blue, GridColour.alpha );
            RequireRender               = true;
        }
    }
}
