/*
 * Turns an image file into room tiles: a file dialog loads an image for a settings window, and
 * that window's generate button cuts the chosen rectangle into tiles. Each tile is keyed by an MD5
 * of its pixels, and the flipped, mirrored and rotated forms of each new tile are keyed too, so
 * repeats map to one tile number plus transform bits. The unique tiles are drawn into a new
 * sprite, a tileset is built on that sprite, and a tile layer holding the grid of numbers is put
 * at index 0 of the room's layers. GenerateTilemap resets the shared tile fields before AddTile
 * fills them and GenerateNewSprite reads them.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Plugins.CorePlugins.RoomEditorTools;
using System;

using global::Core.CoreOS.FileAPI;

namespace SolbeTec.Plugins.CorePlugins
{
    public class RoomPNG2TilemapTool : IGlobalRoomEditorTool
    {
		/// <summary>
		/// True from the moment an import starts until the file dialog reports an error, the image
		/// load fails, or the settings window is destroyed; ImportBitmapAsTiles returns early while
		/// it is set, so only one import runs at a time.
		/// </summary>
		private bool ImportPNGMapActive = false;
		private IOpenFileDialog OpenFileDialog;
		private Window m_PNG2Tileset_layout;
		
		/// <summary>
		/// Bounds for the tile width and height typed into the settings window; a value outside
		/// them is rejected and the box shows the previous value again.
		/// </summary>
		private const int MIN_TILE_SIZE = 4;
		private const int MAX_TILE_SIZE = 512;
		
		/// <summary>
		/// One tile entry: index is the tile number, with bits 28 to 30 set for transformed
		/// variants, and Image holds its pixels row by row.
		/// </summary>
		private struct sTileGen
		{
			public uint index;
			public uint[] Image;
		}
		
		private string SpritePrefix;
		private string TilesetPrefix;
		private string LayerName;
		/// <summary>
		/// Pixel value that GetTile turns into 0; set from the colour button, with its lowest and
		/// third bytes swapped, when generation starts.
		/// </summary>
		private uint Colour2Remove;

		ImageRef ms_png = null;
		/// <summary>
		/// Next free tile number; GenerateTilemap starts it at 1 because 0 is the empty tile, so
		/// after a run it equals the number of tiles drawn into the sprite.
		/// </summary>
		uint m_tile_index;
		/// <summary>
		/// Maps a pixel hash to its tile entry; holds each base tile plus its transformed variants,
		/// which share the base number with transform bits added.
		/// </summary>
		Dictionary<string,sTileGen> m_TileMap;
		/// <summary>
		/// Base tiles only, in number order and starting with the empty tile 0; these are the tiles
		/// GenerateNewSprite draws.
		/// </summary>
		List<sTileGen> m_TileData;
		RoomEditorModule m_module		= null;
		GMRoom RoomResource				{ get { return m_module.RoomResource; } }
        uint[] test;
        int error;
		
		/// <summary>
		/// Binds Ctrl+Alt+G in the room editor to start an import on this tool instance, with
		/// AutoActivateTool off.
		/// </summary>
		public static List<ToolKeyboardShortcut> ToolKeyboardShortcuts
		{
			get
			{
				return new List<ToolKeyboardShortcut>()
				{
					new ToolKeyboardShortcut()
					{
						KeyboardShortcut = "CTRL+ALT+G",
						MenuEntryLocalisationCaption = "RoomEditor_GenerateTileMapFromImage",
						Callback = delegate(object _tool)
						{
							((RoomPNG2TilemapTool)_tool).ImportBitmapAsTiles();
						},
						AutoActivateTool = false
					}
				};
			}
		}
		
        public RoomPNG2TilemapTool()
        {
        }

        public void Initialise(RoomEditorModule _module)
        {
            m_module = _module;
        }

        public void OnRoomEditorDisposed()
        {
			// Closes the settings window when an import is still open as the room editor goes
			// away.
			if (ImportPNGMapActive)
			{
				m_PNG2Tileset_layout.Close(SolbeTec.GUI.Gadgets.eWindowCloseReason.Manual);
			}
        }

        /// <summary>
        /// Copies a tile_width by tile_height block whose top-left pixel is (_x, _y) into a new
        /// row-major array, turning Colour2Remove pixels into 0; in an image 100 wide, (16, 32)
        /// starts at raw index 32*100+16 = 3216. The block must lie inside the image, since no
        /// index here is bounds-checked.
        /// </summary>
        uint[] GetTile(int _x, int _y, int _tile_width, int _tile_height, ImageRef _image)
        {
            uint[] _tile = new uint[_tile_width * _tile_height];

            int src_image_start = _image.width * _y + _x;
            int image_pos = 0;
            uint[] raw = _image.Raw;
            for (int j = 0; j < _tile_height; j++)
            {
                int this_src_image_start = src_image_start + j * _image.width;
                for (int i = 0; i < _tile_width; i++)
                {
                    uint pixel = raw[this_src_image_start++];

                    if (pixel == Colour2Remove)
                        pixel = 0;

                     _tile[image_pos++] = pixel;
                }
            }

            return _tile;
        }
        
        /// <summary>
        /// Turns the tile upside down: row k goes to row height-1-k, so in a 16 by 16 tile row 0
        /// lands at offset 15*16 = 240 and row 15 at offset 0.
        /// </summary>
        uint[] FlipTile(uint[] _tile, int _tile_width, int _tile_height)
        {
            uint[] _ret = new uint[_tile_width * _tile_height];

            int _start = 0;
		    int _inv_start = (_tile_height - 1) * _tile_width;

            for (int k = 0; k < _tile_height; k++)
            {
			    int _idx = _start;
			    int _inv_idx = _inv_start;
			    for (int i = 0; i < _tile_width; i++)
			    {
				    _ret[_inv_idx++] = _tile[_idx++];
			    }
                _start += _tile_width;
                _inv_start -= _tile_width;
            }
            
            return _ret;
        }
        
        /// <summary>
        /// Reverses each row left to right: pixel j of a row is read from position width-1-j of the
        /// same row.
        /// </summary>
        uint[] MirrorTile(uint[] _tile, int _tile_width, int _tile_height)
        {
            uint[] _ret = new uint[_tile_width * _tile_height];

		    for (int i = 0; i < _tile_height; i++)
		    {
			    int _start = i * _tile_width;		
			    int _idx = _start;
			    int _src_idx = _start + _tile_width - 1;

			    for (int j = 0; j < _tile_width; j++)
			    {
				    _ret[_idx++] = _tile[_src_idx--];
			    }
		    }
            
            return _ret;
        }
        
        /// <summary>
        /// Writes source row i into destination column tile_height-1-i, a 90 degree clockwise turn.
        /// The destination is laid out tile_height wide and tile_width high.
        /// </summary>
        uint[] RotateTile(uint[] _tile, int _tile_width, int _tile_height)
        {
            uint[] _ret = new uint[_tile_width * _tile_height];

            int _src_row_pos = 0;
		    int _dest_col_pos = _tile_height - 1;
		
		    for (int i = 0; i < _tile_height; i++)
		    { 
			    int _src_idx = _src_row_pos;
			    int _dest_idx = _dest_col_pos;
		
			    for (int j = 0; j < _tile_width; j++)
			    {
				    _ret[_dest_idx] = _tile[_src_idx];
				    _src_idx++;
				    // Stepping by tile_height moves down one destination row; for a 16 by 8 tile,
				    // source row 0 fills column 7 at indices 7, 15, 23 and so on up to 127.
				    _dest_idx += _tile_height;
			    }
		
			    _src_row_pos += _tile_width;
			    _dest_col_pos--;
		    }
		
		    return _ret;
        }

        public string CalculateMd5(MD5 _md5, uint[] _tile)
        {
            // BlockCopy lays out each pixel as its four bytes in memory order, so equal pixel
            // arrays give equal hashes.
            byte[] tile_conv = new byte[_tile.Length * 4];
            Buffer.BlockCopy(_tile, 0, tile_conv, 0, _tile.Length * 4);

            byte[] dat = _md5.ComputeHash(tile_conv);

            // The 16-byte digest becomes 32 uppercase hex characters, which serve as the m_TileMap
            // key.
            StringBuilder sb = new StringBuilder(128);
            foreach (byte b in dat)
            {
                sb.AppendFormat("{0:X2}", b);
            }

            return sb.ToString();
        }
        
        /// <summary>
        /// Returns the number for the block at (_x, _y): 0 when every pixel has zero alpha, the
        /// stored index when the hash is already known, and otherwise a new number after the tile
        /// and its variants are registered. A block that equals an earlier tile's variant gets that
        /// tile's number with the variant's transform bits.
        /// </summary>
        uint AddTile(MD5 _md5, int _x, int _y, int _tile_width, int _tile_height, ImageRef _image)
        {
            uint[] _tile = GetTile(_x, _y, _tile_width, _tile_height, _image);
            bool bFound = false;
            int _this = _tile_width * _tile_height - 1;
            
            // Scans back from the last pixel and stops at the first one with a non-zero top
            // (alpha) byte.
            for (int i = _this; i >= 0; i--)
            {
                if ((_tile[i] & 0xFF000000) != 0)
                {
                    bFound = true;
                    break;
                }
            }
            
            if (!bFound)
            {
                return 0;
            }
            
            string hash = CalculateMd5(_md5, _tile);
            sTileGen _gen = new sTileGen();
            // On a hit _gen becomes the stored entry and its index is returned as is; on a miss
            // TryGetValue leaves it default and it is filled in below.
            if (!m_TileMap.TryGetValue(hash, out _gen))
            {
                _gen.Image = _tile;
                _gen.index = m_tile_index;
                m_TileMap.Add(hash, _gen);
                m_TileData.Add(_gen);
                
                sTileGen _data;
                sTileGen _existing;
                // j runs 1 to 7 so flag covers each non-empty mix of bit 28 (mirror), bit 29
                // (flip) and bit 30 (rotate); j = 3 gives 0x30000000, flip then mirror, and j = 5
                // gives 0x50000000, mirror then rotate.
                for (uint j = 1; j < 8; j++)
                {
                    uint[] _newtile = _tile;
                    uint flag = (uint)(j << 28);
                    
                    if ((flag & 0x20000000u) != 0)
                    {
                        _newtile = FlipTile(_newtile, _tile_width, _tile_height);
                    }
                    
                    if ((flag & 0x10000000u) != 0)
                    {
                        _newtile = MirrorTile(_newtile, _tile_width, _tile_height);
                    }
                    
                    if ((flag & 0x40000000u) != 0)
                    {
                        _newtile = RotateTile(_newtile, _tile_width, _tile_height);
                    }
                    
                    hash = CalculateMd5(_md5, _newtile);
                    _data = new sTileGen();
                    _data.Image = _newtile;
                    _data.index = m_tile_index | flag;
                    
                    // A hash already present keeps its first entry, so a symmetric tile whose
                    // variant equals the tile itself, or an earlier pattern, is not overwritten.
                    if (!m_TileMap.TryGetValue(hash, out _existing))
                    {
                        m_TileMap.Add(hash, _data);
                    }
                }

                // Only new base tiles take a number; their variants reuse it.
                m_tile_index++;
            }
            
            return _gen.index;
        }
        
        /// <summary>
        /// Lays the base tiles out in a grid on a new bitmap sprite. By default the grid is square
        /// with ceil(sqrt(m_tile_index)) tiles per side, so 10 tiles of 16 pixels give a 64 by 64
        /// sprite. A nonzero _dest_width fixes the width instead, as long as the resulting height
        /// stays under 2048 pixels.
        /// </summary>
        GMSprite GenerateNewSprite(int _tile_width, int _tile_height, int _dest_width)
        {
            double sqrt = Math.Sqrt(m_tile_index);
            if (Math.Floor(sqrt) != sqrt)
                sqrt = Math.Floor(sqrt) + 1;
            
            int width = (int)sqrt * _tile_width;
            int height = (int)sqrt * _tile_height;
            
            if (_dest_width != 0)
            {
                // With _dest_width 100 and 16-pixel tiles this gives 6 tiles per row, and 10 tiles
                // need (10+5)/6 = 2 rows, a height of 32; the width stays 100, leaving 4 unused
                // pixel columns.
                int num_tiles_wide = _dest_width / _tile_width;
                int num_tiles_high = (int)(m_tile_index + (num_tiles_wide - 1)) / num_tiles_wide;
                num_tiles_high *= _tile_height;
                if (num_tiles_high < 2048)
                {
                    width = _dest_width;
                    height = num_tiles_high;
                }
            }

            ResourceBase _new_rbase = IDEAssetData.GetData<GMSprite>().metaData.createResource();
            GMSprite _new_sprite = _new_rbase as GMSprite;
            _new_sprite.name        = ResourcesHelper.MakeUniqueResourceName( ProjectInfo.Current, SpritePrefix, _new_sprite.GetType());
            _new_sprite.width       = width;
            _new_sprite.height      = height;
            _new_sprite.type        = eGMSpriteType.Bitmap;

            // The sprite goes into the room's parent when that is a resource container, otherwise
            // into the project itself.
            IResourceContainer newResContainer = RoomResource.parent?.resource as IResourceContainer ?? ProjectInfo.Current;
            ProjectManager.AddResourceToProject(ProjectInfo.Current, _new_rbase.id, newResContainer);

            GMSpriteFrame frame = _new_sprite.frames[0];
            GMSpriteBitmap img = frame.images[0] as GMSpriteBitmap;
            GMSpriteBitmap cimg = frame.compositeImage;

            // Both the layer image and the composite image are sized to the sprite before any
            // pixels are written.
            img.adapter<GMSpriteBitmapAdapter>().ImageRef.resize(_new_sprite.width, _new_sprite.height);
            cimg.adapter<GMSpriteBitmapAdapter>().ImageRef.resize(_new_sprite.width, _new_sprite.height);
            

            uint[] imgRaw = img.adapter<GMSpriteBitmapAdapter>().ImageRef.Raw;

            // Taken from the final width, so a _dest_width that isn't a multiple of the tile width
            // still holds whole tiles per row.
            int tiles_wide = width / _tile_width;
            foreach (sTileGen containedTileData in m_TileData)
            {
                uint[] _tile = containedTileData.Image;

                int nTileIndex = (int)containedTileData.index;

                // x is the tile's row and y its column; tile 7 with 6 tiles per row sits at row 1,
                // column 1, starting at pixel width*1*tile_height + 1*tile_width.
                int x = nTileIndex / tiles_wide;
                int y = nTileIndex % tiles_wide;

                int _start = _new_sprite.width * x * _tile_height + y * _tile_width;
                int _idx = 0;

                for (int j = 0; j < _tile_height; j++)
                {
                    int _this_idx = _start + j * _new_sprite.width;
                    for (int i = 0; i < _tile_width; i++)
                    imgRaw[_this_idx++] = _tile[_idx++];
                }
            }

            _new_sprite.adapter<GMSpriteAdapter>().RecompositeFrames(true);

            return _new_sprite;
        }
        
        /// <summary>
        /// Builds a tileset over the whole sprite: tile_count is full tiles across times full tiles
        /// down, so a 100 by 32 sprite with 16-pixel tiles gives 6*2 = 12, counting the empty tile
        /// 0 and any unused grid cells.
        /// </summary>
        public GMTileSet GenerateTileset(IdReference _spr, int _tile_width, int _tile_height)
        {
            GMProject _proj = ProjectInfo.Current;
            ResourceBase _new_base = IDEAssetData.GetData<GMTileSet>().metaData.createResource();
            GMTileSet _new_tileset = _new_base as GMTileSet;
            _new_tileset.name = ResourcesHelper.MakeUniqueResourceName(_proj, TilesetPrefix, _new_tileset.GetType());
            _new_tileset.tileHeight = _tile_height;
            _new_tileset.tileWidth = _tile_width;
            _new_tileset.spriteId = _spr;
            
            GMSprite _sprite = _spr.resource as GMSprite;
            int num_tiles_wide = _sprite.width / _tile_width;
            int num_tiles_high = _sprite.height / _tile_height;
            _new_tileset.tile_count = num_tiles_wide * num_tiles_high;
            _new_tileset.tileAnimation.RegenerateFrameData(_new_tileset);
			
			IResourceContainer newResContainer = RoomResource.parent?.resource as IResourceContainer ?? _proj;
			ProjectManager.AddResourceToProject(_proj, _new_base.id, newResContainer);
			
			return _new_tileset;
        }
        
        /// <summary>
        /// Copies the [column, row] grid of tile numbers, transform bits included, into a new tile
        /// layer named LayerName that refers to the tileset.
        /// </summary>
        public GMRTileLayer GenerateTileLayer(IdReference _tiles, uint[,] _TileMap, int _map_width, int _map_height)
        {
            GMRTileLayer _new_layer = new GMRTileLayer();
            _new_layer .name = LayerName;
            _new_layer.parent = _tiles;
            
            TileMap tilemap = new TileMap(_map_width, _map_height);
            _new_layer.tiles = tilemap;
            _new_layer.tilesetId = _tiles;
            
            uint[,] _Tiles = tilemap.Tiles;
            
            for (int j = 0; j < _map_height; j++)
            {
                for (int i = 0; i < _map_width; i++)
                {
                    _Tiles[i,j] = _TileMap[i,j];
                }
            }
            
            return _new_layer;
        }


        /// <summary>
        /// Runs a full import: resets the tile fields, fills the grid through AddTile, then builds
        /// the sprite, tileset and layer in that order, each taking the id of the one before.
        /// </summary>
        public void GenerateTilemap(ImageRef _image, int _tile_width, int _tile_height, 
                                            int _left_edge, int _top_edge, int _right_edge, int _bottom_edge, int _dest_width)
        {
            m_tile_index = 1;

            m_TileData = new List<sTileGen>();
            m_TileMap = new Dictionary<string, sTileGen>();

            int tile_width = _tile_width;
            int tile_height = _tile_height;
            // Edges are inclusive, so left 0 and right 99 give 100 pixels; with 16-pixel tiles
            // that is 6 columns, and the 4 leftover pixels are dropped.
            int width = _right_edge + 1 - _left_edge;
            int height = _bottom_edge + 1 - _top_edge;
            int map_width = width / tile_width;
            int map_height = height / tile_height;

            uint[,] _TileMap = new uint[map_width, map_height];
            // One MD5 instance serves every hash in this run.
            MD5 _md5 = MD5.Create();


            // Seeds number 0 with an all-zero tile so the empty tile holds slot 0 of m_TileData
            // and the first sprite cell stays zero; AddTile returns 0 for fully transparent blocks
            // without hashing them.
            uint[] _tile = new uint[tile_width * tile_height];
            string hash = CalculateMd5(_md5, _tile);
            sTileGen _gen;
            _gen.Image = _tile;
            _gen.index = 0;
            m_TileMap.Add(hash, _gen);
            m_TileData.Add(_gen);

            for (int j = 0; j < map_height; j++)
            {
                for (int i = 0; i < map_width; i++)
                {
                    uint index = AddTile(_md5, _left_edge + i * tile_width, _top_edge + j * tile_height, tile_width, tile_height, _image);
                    _TileMap[i,j] = index;
                }
            }

            GMSprite _sprite = GenerateNewSprite(tile_width, tile_height, _dest_width);
            GMTileSet _tileset = GenerateTileset(_sprite.id, tile_width, tile_height);
            
            GMRoom room = RoomResource;
            int room_width = map_width * tile_width;
            int room_height = map_height * tile_height;
            
            // The room only grows to fit the layer; a room already large enough keeps its size.
            if (room_width > room.roomSettings.Width)
            {
                room.roomSettings.Width = room_width;
            }
            if (room_height > room.roomSettings.Height)
            {
                room.roomSettings.Height = room_height;
            }
            
            GMRTileLayer _tilelayer = GenerateTileLayer(_tileset.id, _TileMap, map_width, map_height);
            var layers = room.layers;
            layers.Insert(0, _tilelayer);
            room.layers = layers;
            _tilelayer.Finalise();
            _tilelayer.adapter<GMRTileLayerAdapter>().UpdateMapSize();
            FileIO.RequestProjectSave();
        }

        void StartProcess(ImageRef _image, int _tile_width, int _tile_height, 
                                            int _left_edge, int _top_edge, int _right_edge, int _bottom_edge, int _dest_width)
        {
            GenerateTilemap(_image, _tile_width, _tile_height, _left_edge, _top_edge, _right_edge, _bottom_edge, _dest_width);
        }
        
        /// <summary>
        /// Accepts a letter or underscore followed by letters, digits or underscores: "spr_1"
        /// passes, "1spr" and "my sprite" fail, and null or empty gives false.
        /// </summary>
        bool IsValidVariableName(string _name)
        {
            if (!string.IsNullOrEmpty(_name))
            {
                Regex _regex = new Regex(@"^[a-zA-Z_][a-zA-Z0-9_]*$");
                return _regex.IsMatch(_name);
            }
            return false;
        }
        
        /// <summary>
        /// Returns the box text as an int, or _src when it doesn't parse, so "abc" keeps the
        /// previous value.
        /// </summary>
        int SetValue(NumericTextBox _box, int _src)
        {
            int _dst = 0;
            if (!int.TryParse(_box.Text, out _dst))
            {
                return _src;
            }
            return _dst;
        }

        /// <summary>
        /// Called by ImageManager.Load once the image is loaded. Builds the settings window, holds
        /// the current settings in locals that its handlers capture, and checks each edited value,
        /// putting the old value back in the box when it is rejected. The generate button passes
        /// whatever those locals hold when it is clicked.
        /// </summary>
        public void DoImportDialog(ImageRef _image, bool _bSuccess)
        {
			// A failed load ends the import so a new one can start.
			if (!_bSuccess) 
			{
				ImportPNGMapActive = false;
				return;
			}

			IWindowInterface _wti = m_module.IDEPackage.WindowManager;
			ms_png = null;
			m_TileMap = null;
			
			// Defaults: 16 by 16 tiles over the whole image, and dest_width 0 for the square
			// sprite layout.
			int tile_width = 16;
			int tile_height = 16;
			int left_edge = 0;
			int top_edge = 0;
			int right_edge = _image.width - 1;
			int bottom_edge = _image.height - 1;
			int dest_width = 0;
			
			List<IGadget> _props = _wti.CreateLayout("PNG2Tilemap_Properties");
			m_PNG2Tileset_layout = _props[0] as Window;
			// Closing drops the ms_png reference and the tile data kept from the last run.
			m_PNG2Tileset_layout.OnCloseBegin += new OnCloseDelegate(delegate()
			{
				if (ms_png != null)
				{
					ms_png.DecRefCount();
					ms_png = null;
				}
				m_TileMap = null;
                m_TileData = null;
			});
			
			NumericTextBox box_tile_width = m_PNG2Tileset_layout.FindGadget<NumericTextBox>("tile_width");
			NumericTextBox box_tile_height = m_PNG2Tileset_layout.FindGadget<NumericTextBox>("tile_height");
			
			NumericTextBox box_left_edge = m_PNG2Tileset_layout.FindGadget<NumericTextBox>("left_edge");
			NumericTextBox box_top_edge = m_PNG2Tileset_layout.FindGadget<NumericTextBox>("top_edge");
			NumericTextBox box_right_edge = m_PNG2Tileset_layout.FindGadget<NumericTextBox>("right_edge");
			NumericTextBox box_bottom_edge = m_PNG2Tileset_layout.FindGadget<NumericTextBox>("bottom_edge");
			NumericTextBox box_dest_width = m_PNG2Tileset_layout.FindGadget<NumericTextBox>("dest_width");

			Button btn_gen = m_PNG2Tileset_layout.FindGadget<Button>("gen_button");
			
			RoomEditor_PNGTileMapInputDisplay pan_area = m_PNG2Tileset_layout.FindGadget<RoomEditor_PNGTileMapInputDisplay>("png_inputdisplay");
			
			TextBox SpriteResource = m_PNG2Tileset_layout.FindGadget<TextBox>("sprite_name_id");
			TextBox TilesetResource = m_PNG2Tileset_layout.FindGadget<TextBox>("tileset_name_id");
			TextBox LayerNameBox = m_PNG2Tileset_layout.FindGadget<TextBox>("layer_name_id");
			ColourSelectButton ColourButton = m_PNG2Tileset_layout.FindGadget<ColourSelectButton>("remove_colour_id");

			// Name fields start from these defaults; their handlers keep the last valid name and
			// refuse anything IsValidVariableName rejects.
			SpritePrefix = "sprite";
			TilesetPrefix = "tileset";
			LayerName = "ImportedMap";
			SpriteResource.Text = SpritePrefix;
			TilesetResource.Text = TilesetPrefix;
			LayerNameBox.Text = LayerName;
			ColourButton.SelectedColour = Colour.NOALPHA_Black;
			
			SpriteResource.OnInputComplete += delegate(string _value)
			{
				if (!IsValidVariableName(_value))
				{
					SpriteResource.Text = SpritePrefix;
				}
				else
				{
					SpritePrefix = SpriteResource.Text;
				}
			};

			TilesetResource.OnInputComplete += delegate(string _value)
			{
				if (!IsValidVariableName(_value))
				{
					TilesetResource.Text = TilesetPrefix;
				}
				else
				{
					TilesetPrefix = TilesetResource.Text;
				}
			};

			LayerNameBox.OnInputComplete += delegate(string _value)
			{
				if (!IsValidVariableName(_value))
				{
					LayerNameBox.Text = LayerName;
				}
				else
				{
					LayerName = LayerNameBox.Text;
				}
			};
			
			// On destruction the preview lets go of the image, this handler drops its reference
			// count, and the import flag clears so a new import can start.
			m_PNG2Tileset_layout.OnDestroyed += delegate(GUIBase _gadget)
            {
				pan_area.Image = null;
				
				if (_image != null) 
				{
					_image.DecRefCount();
				}
				_image = null;
				m_PNG2Tileset_layout.Close(SolbeTec.GUI.Gadgets.eWindowCloseReason.Manual);
				ImportPNGMapActive = false;
			};
			
			btn_gen.OnButtonClick += delegate()
			{
				// Swaps the lowest and third bytes of the chosen colour and keeps the other two,
				// so 0x00112233 becomes 0x00332211 before GetTile compares pixels with it.
				uint Colour = ColourButton.SelectedColour.Value;
				Colour2Remove = ((Colour & 0xFF00FF00)
								| ((Colour >> 16) & 0x000000FF)
								| ((Colour & 0x000000FF) << 16));
				
				StartProcess(_image, tile_width, tile_height, left_edge, top_edge, right_edge, bottom_edge, dest_width);
				
				m_PNG2Tileset_layout.Close(SolbeTec.GUI.Gadgets.eWindowCloseReason.Manual);
			};
						
			box_tile_width.Text = tile_width.ToString();
			box_tile_height.Text = tile_height.ToString();
			box_left_edge.Text = left_edge.ToString();
			box_top_edge.Text = top_edge.ToString();
			box_right_edge.Text = right_edge.ToString();
			box_bottom_edge.Text = bottom_edge.ToString();
			box_dest_width.Text = dest_width.ToString();
			
			pan_area.Image = _image;
			pan_area.TileWidth = tile_width;
			pan_area.TileHeight = tile_height;
			pan_area.LeftEdge = left_edge;
			pan_area.TopEdge = top_edge;
			pan_area.RightEdge = right_edge;
			pan_area.BottomEdge = bottom_edge;

			_wti.AddWindow(m_PNG2Tileset_layout);

			// Width must be at least MIN_TILE_SIZE, at most MAX_TILE_SIZE and below the image
			// width; height is checked the same way but may equal the image height.
			box_tile_width.OnInputComplete += delegate(string _value)
			{
				int param = SetValue(box_tile_width, tile_width);
				if (param < MIN_TILE_SIZE || param >= _image.width || param > MAX_TILE_SIZE)
				{
					box_tile_width.Text = tile_width.ToString();
				}
				else
				{
					tile_width = param;
					pan_area.TileWidth = tile_width;
				}
			};

			box_tile_height.OnInputComplete += delegate(string _value)
			{
				int param = SetValue(box_tile_height, tile_height);
				if (param < MIN_TILE_SIZE || param > _image.height || param > MAX_TILE_SIZE)
				{
					box_tile_height.Text = tile_height.ToString();
				}
				else
				{
					tile_height = param;
					pan_area.TileHeight = tile_height;
				}
			};

			// Left edge must be at least 0 and below right_edge - tile_width; with right_edge 99
			// and 16-pixel tiles it can go up to 82. Top edge follows the same rule with
			// bottom_edge and tile_height.
			box_left_edge.OnInputComplete += delegate(string _value)
			{
				int param = SetValue(box_left_edge, left_edge);
				if (param < 0 || param >= right_edge - tile_width)
				{
					box_left_edge.Text = left_edge.ToString();
				}
				else
				{
					left_edge = param;
					pan_area.LeftEdge = param;
				}
			};

			box_top_edge.OnInputComplete += delegate(string _value)
			{
				int param = SetValue(box_top_edge, top_edge);
				if (param < 0 || param >= bottom_edge - tile_height)
				{
					box_top_edge.Text = top_edge.ToString();
				}
				else
				{
					top_edge = param;
					pan_area.TopEdge = param;
				}
			};

			// Right edge is accepted from left_edge + tile_width - 1 up to image width - 2, so
			// with left 0, 16-pixel tiles and an image 100 wide the range is 15 to 98; bottom edge
			// works the same way vertically.
			box_right_edge.OnInputComplete += delegate(string _value)
			{
				int param = SetValue(box_right_edge, right_edge);
				if (param < 0 || param < left_edge + tile_width - 1 || param >= _image.width-1)
				{
					box_right_edge.Text = right_edge.ToString();
				}
				else
				{
					right_edge = param;
					pan_area.RightEdge = param;
				}
			};

			box_bottom_edge.OnInputComplete += delegate(string _value)
			{
				int param = SetValue(box_bottom_edge, bottom_edge);
				if (param < 0 || param < top_edge + tile_height - 1 || param >= _image.height-1)
				{
					box_bottom_edge.Text = bottom_edge.ToString();
				}
				else
				{
					bottom_edge = param;
					pan_area.BottomEdge = param;
				}
			};

			// 0 switches back to the square layout; any other value must lie between tile_width
			// and 2048.
			box_dest_width.OnInputComplete += delegate(string _value)
			{
				int param = SetValue(box_dest_width, dest_width);
				if (param == 0)
                {
                    dest_width = 0;
                    return;
                }
                

				if (param < 0 || param > 2048 || param < tile_width)
				{
					box_dest_width.Text = dest_width.ToString();
                    return;
				}
				dest_width = param;
			};
			
		}
	
		/// <summary>
		/// Opens a file dialog for PNG, GIF, BMP or JPG images and hands the chosen path to
		/// ImageManager.Load with DoImportDialog as its callback; a file error clears the import
		/// flag.
		/// </summary>
		public void ImportBitmapAsTiles()
		{
			if (ImportPNGMapActive) 
			{
				return;
			}
			
			ImportPNGMapActive = true;
			string info_str = Language.GetString("FileFilters_Info");
			OpenFileDialog = SolbeTec.FileAPI.FileSystem.OpenFileDialog();
			OpenFileDialog.Filters.Add(new Tuple<string, string>(Language.GetString("FileFilters_AllSupported"), "*.png;*.gif;*.bmp;*.jpg"));
			OpenFileDialog.Filters.Add(new Tuple<string, string>(string.Format(info_str, "PNG"), "*.png"));
			OpenFileDialog.Filters.Add(new Tuple<string, string>(string.Format(info_str, "GIF"), "*.gif"));
			OpenFileDialog.Filters.Add(new Tuple<string, string>(string.Format(info_str, "BMP"), "*.bmp"));
			OpenFileDialog.Filters.Add(new Tuple<string, string>(string.Format(info_str, "JPG"), "*.jpg"));

			OpenFileDialog.ShowDialog
			(
				(object a, object b) =>
				{
					string path = a as string;
					if (path == null) { return; }

					ms_png = ImageManager.Load(path, DoImportDialog);
				},
				(FileError a, string b, object c) =>
				{
					ImportPNGMapActive = false;
				}
			);
		}
    }
}
