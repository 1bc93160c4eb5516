/*
 * Works out the rectangle a pan area should fit and centre on, in pixels: the bounding box of
 * every occupied cell in the macro page tile map of the attached tile layer's tile set. The
 * rectangle is returned through the out parameters of the GetCentreFitArea override. With no
 * layer, no tile set, no macro map or no occupied cell, it returns an empty rectangle at the
 * origin.
 */
using System;

using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.RoomEditor.Tools;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor.TileEditing
{
    public class RoomEditor_BrushBuilderArea : PanArea
    {
        /// <summary>
        /// Layer whose tile set supplies the macro tiles and the tile size; while it is null the
        /// fit area is empty.
        /// </summary>
        public RoomEditor_TileLayer TileLayer
        {
            get;
            set;
        }
        
        protected override void GetCentreFitArea(out float _width, out float _height, out float _centreX, out float _centreY)
        {
            GMTileSet tileSet = TileLayer != null ? TileLayer.TileSet : null;
            TileMap macroTiles = tileSet != null ? tileSet.macroPageTiles : null;
            if (macroTiles != null)
            {
                int minYTiles = int.MaxValue;
                int maxYTiles = int.MinValue;
                int minXTiles = int.MaxValue;
                int maxXTiles = int.MinValue;
                // Set once any occupied cell has been found; until then the min and max values are
                // still their sentinels.
                bool first = false;
                
                for (int macX = 0;  macX < macroTiles.Width;  ++macX)
                {
                    for (int macY = 0;  macY < macroTiles.Height;  ++macY)
                    {
                        // Only indices above zero count as occupied, so zero cells never widen the
                        // box; every cell of the map is visited.
                        if (macroTiles.GetTileIndex(macX, macY) > 0)
                        {
                            minXTiles = Math.Min(minXTiles, macX);
                            maxXTiles = Math.Max(maxXTiles, macX);
                            
                            minYTiles = Math.Min(minYTiles, macY);
                            maxYTiles = Math.Max(maxYTiles, macY);
                            
                            first = true;
                        }
                    }
                }
                
                if (first)
                {
                    // Counts are inclusive. With occupied cells at (2,1) and (4,3) and 16 by 16
                    // tiles, tilesX and tilesY are 3, so the size is 48 by 48 and the centre is
                    // 16*(2+1.5)=56 by 16*(1+1.5)=40.
                    int tilesX = maxXTiles - minXTiles + 1;
                    int tilesY = maxYTiles - minYTiles + 1;
                    
                    _width = tileSet.tileWidth * tilesX;
                    _height = tileSet.tileHeight * tilesY;
                    
                    _centreX = (float)tileSet.tileWidth * (minXTiles + tilesX * 0.5f);
                    _centreY = (float)tileSet.tileHeight * (minYTiles + tilesY * 0.5f);
                    
                    return;
                }
            }
            
            // Reached when nothing is occupied or any link in the layer to tile set to macro map
            // chain is null.
            _width = 0.0f;
            _height = 0.0f;
            _centreX = 0.0f;
            _centreY = 0.0f;
        }
    }
}
