/*
 * Turns an imported bitmap into a room tile layer. The user picks an image through a file dialog,
 * then sets tile size, crop edges, sheet width, names and a colour to clear in a properties
 * window, and one button click cuts the cropped area into tiles. Each tile's pixels are hashed
 * with MD5, so a repeated tile, or a flipped, mirrored or rotated copy of an earlier one, reuses a
 * single index, with the transform recorded in bits 28 to 30 of that index. Only the base tiles
 * and a blank tile at index 0 are packed into a new sprite. That sprite backs a new tileset, and a
 * new layer holding the indices is inserted first in the room's layer list. The tile dictionaries,
 * counter and removal colour are shared fields that each generation run resets, and most members
 * rely on the module reference set by Initialise.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins.RoomEditor;
using SolbeTec.Plugins.RoomEditor.Tools;
using SolbeTec.Resources;

#endregion

namespace SolbeTec.Plugins.RoomEditor
{
    public class RoomPNG2TilemapTool : IGlobalRoomEditorTool
    {
        /// <summary>
        /// Set while the file dialog, image load or properties window is in progress, and
        /// ImportBitmapAsTiles returns early while it is set. The cancel, error, failed-load and
        /// window-destroyed paths each clear it.
        /// </summary>
        private bool ImportPNGMapActive = false;
        private IOpenFileDialog OpenFileDialog;
        /// <summary>
        /// The properties window built by DoImportDialog; OnRoomEditorDisposed closes it only while
        /// an import is active.
        /// </summary>
        private Window m_PNG2Tileset_layout = null;

        /// <summary>
        /// Bounds in pixels that the tile width and tile height boxes accept.
        /// </summary>
        private const int MIN_TILE_SIZE = 4;
        private const int MAX_TILE_SIZE = 512;
        /// <summary>
        /// Sprite and tileset names are made unique from these prefixes, while LayerName is used as
        /// is. The name boxes only store values that pass IsValidVariableName.
        /// </summary>
        private string SpritePrefix = null;
        private string TilesetPrefix = null;
        private string LayerName = null;
        /// <summary>
        /// Compared with whole raw pixel values in GetTile, top byte included, so a pixel is
        /// cleared only when all four bytes match. The generate button sets it from the chosen
        /// colour before each run.
        /// </summary>
        private uint Colour2Remove = 0x000000;
        private Core.Utils.ImageRef ms_png;
        /// <summary>
        /// Next index to give a new base tile. GenerateTilemap starts it at 1 because index 0 is
        /// the blank tile, so after a run it equals the number of entries in m_TileData.
        /// </summary>
        private uint m_tile_index = 0;
        /// <summary>
        /// A tile's pixels, row by row, with the tile index it maps to; that index may carry
        /// transform bits.
        /// </summary>
        private struct sTileGen
        {
            public uint index;
            public uint[] Image;
        }
        /// <summary>
        /// Keyed by the hex MD5 of a tile's pixels. It holds each base tile and its seven
        /// transformed variants, so a later tile matching a variant gets the earlier index plus
        /// that variant's transform bits.
        /// </summary>
        private Dictionary<string, sTileGen> m_TileMap;
        /// <summary>
        /// Holds only untransformed tiles, in index order starting with the blank tile;
        /// GenerateNewSprite draws exactly these into the sheet.
        /// </summary>
        private List<sTileGen> m_TileData;

        /// <summary>
        /// The room that receives the new layer and size changes, read from the module on each
        /// access.
        /// </summary>
        private GMRoom RoomResource 
        {
            get 
            {
                return m_module.RoomId;
            }
        }

        private RoomEditorModule m_module;
        /// <summary>
        /// Filled by Initialise with the single menu entry for this tool.
        /// </summary>
        public List<IGlobalRoomEditorTool.ToolMenuEntryData> MenuEntries { get; private set; } = new();

        private const string generateTileMapShortcutString = "Generate Tile Map From Image";
        public RoomPNG2TilemapTool()
        {

        }

        /// <summary>
        /// Stores the module, registers the shortcut and builds a menu entry whose click executes
        /// that same shortcut. Menu and hotkey therefore share one path into ImportBitmapAsTiles.
        /// </summary>
        public void Initialise(RoomEditorModule _module)
        {
            m_module = _module;
            m_shortcuts = RegisterShortcuts();

            var shortcut = m_shortcuts.FirstOrDefault(s => s.HotkeyName == generateTileMapShortcutString);
            MenuEntries.Add(new IGlobalRoomEditorTool.ToolMenuEntryData()
            {
                LocalisationCaption = "RoomEditor_GenerateTileMapFromImage",
                Hotkey = KeyboardShortcutManager.GetHotkeyByName(shortcut.HotkeyName),
                OnButtonCLick = new ButtonClick(() =>
                        {
                            shortcut.Execute();
                        })
            });
        }

        /// <summary>
        /// Closes an open properties window, then unregisters the shortcuts. Setting the array to
        /// null makes a second call skip unregistering.
        /// </summary>
        public void OnRoomEditorDisposed()
        {
            if (ImportPNGMapActive)
            {
                m_PNG2Tileset_layout.Close(eWindowCloseReason.NotClosed);
            }

            UnregisterShortcuts(m_shortcuts);
            m_shortcuts = null;
        }

        uint[] test;
        int error = 0;

        /// <summary>
        /// Copies the tile whose top-left pixel is (_x, _y) out of the image's row-major raw pixels
        /// into a new row-major array, turning any pixel equal to Colour2Remove into 0. Example: in
        /// an image 64 wide, the tile at (16, 32) starts at raw offset 64*32+16 = 2064, and each
        /// following row starts 64 further on. The tile must lie inside the image; GenerateTilemap
        /// only asks for whole tiles within the edges.
        /// </summary>
        private uint[] GetTile(int _x, int _y, int _tile_width, int _tile_height, Core.Utils.ImageRef _image)
        {
            uint[] img = new uint[_tile_width * _tile_height];
            int idx = (_image.width * _y) + _x;
            int cnt = 0;
            uint[] RAW_img = _image.Raw;
            for (int h = 0; h < _tile_height; h++)
            {
                int o_src = idx + (h * _image.width);

                for(int w = 0; w < _tile_width; w++)
                {
                    uint _p = RAW_img[o_src++];
                    if (_p == Colour2Remove) 
                    {
                        _p = 0;
                    }

                    img[cnt++] = _p;
                }
            }
            return img;
        }

        /// <summary>
        /// Vertical flip: the pixel order inside each row is kept, but source rows are written from
        /// the last destination row upwards. Example with height 3: rows 0, 1, 2 land in rows 2, 1,
        /// 0.
        /// </summary>
        private uint[] FlipTile(uint[] _tile, int _tile_width, int _tile_height)
        {
            uint[] img = new uint[_tile_width * _tile_height];
            int s = 0;
            int d = (_tile_height - 1) * _tile_width;

            for (int h = 0; h < _tile_height; h++)
            {
                int o_src = s;
                int o_dst = d;
                for (int w = 0; w < _tile_width; w++) 
                {
                    img[o_dst++] = _tile[o_src++];
                }

                s += _tile_width;
                d -= _tile_width;
            }
            return img;
        }
        /// <summary>
        /// Horizontal mirror: within each row the destination walks left to right while the source
        /// walks right to left. Example with width 4: a row a b c d becomes d c b a.
        /// </summary>
        private uint[] MirrorTile(uint[] _tile, int _tile_width, int _tile_height)
        {
            uint[] img = new uint[_tile_width * _tile_height];

            for (int h = 0; h < _tile_height; h++)
            {
                int s = h * _tile_width;
                int d = s + _tile_width - 1;
                for (int w = 0; w < _tile_width; w++)
                {
                    img[s++] = _tile[d--];
                }
            }
            return img;
        }
        /// <summary>
        /// Source pixel (row h, column w) goes to (row w, column height-1-h) of a result that is
        /// height pixels wide, which is a quarter turn clockwise.
        /// </summary>
        private uint[] RotateTile(uint[] _tile, int _tile_width, int _tile_height)
        {
            uint[] img = new uint[_tile_width * _tile_height];
            int s = 0;
            // The destination column for source row h starts at height-1 and moves left one per
            // row, and each step of _tile_height moves down one result row. Example, 2 by 2 tile a
            // b / c d: a goes to index 1, b to 3, c to 0 and d to 2, giving c a / d b.
            int d = _tile_height - 1;

            for (int h = 0; h < _tile_height; h++)
            {
                int o_src = s;
                int o_dst = d;
                for (int w = 0; w < _tile_width; w++)
                {
                    img[o_dst] = _tile[o_src];
                    o_dst += _tile_height;
                    o_src++;
                }

                s += _tile_width;
                d--;
            }
            return img;
        }

        /// <summary>
        /// Copies each uint as four bytes in the machine's byte order, hashes them and returns the
        /// 16-byte MD5 as 32 upper-case hex characters. This string is the dictionary key, so equal
        /// pixel arrays always give the same key.
        /// </summary>
        public string CalculateMd5(System.Security.Cryptography.MD5 _md5, uint[] _tile)
        {
            byte[] _byte = new byte[_tile.Length * 4];
            Buffer.BlockCopy(_tile, 0, _byte, 0, _tile.Length * 4);

            var md5Hash = _md5.ComputeHash(_byte);
            var builder = new System.Text.StringBuilder(128);

            foreach (var b in md5Hash)
            {
                builder.AppendFormat("{0:X2}", b);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns the tile index for the tile at (_x, _y), adding it as a new base tile when its
        /// hash is unseen. A tile where no pixel has a non-zero top byte counts as empty and gets 0
        /// without being hashed. A tile matching an earlier tile, or one of its stored variants,
        /// returns that stored index with any transform bits.
        /// </summary>
        private uint AddTile(System.Security.Cryptography.MD5 _md5, int _x, int _y, int _tile_width, int _tile_height, Core.Utils.ImageRef _image)
        {
            uint[] img = GetTile(_x, _y, _tile_width, _tile_height, _image);

            bool uniq = false;
            for (int i = ((_tile_width * _tile_height) - 1); i >= 0; i--) 
            {
                if ((img[i] & 0xff000000) != 0) 
                {
                    uniq = true;
                    break;
                }
            }
            if (uniq == false)
            {
                return 0;
            }

            string md5 = CalculateMd5(_md5, img);

            sTileGen tilegen = new sTileGen();
            // When the hash is found, TryGetValue fills tilegen with the stored entry, and that
            // entry's index is returned below. Otherwise tilegen is a default struct that is
            // filled in here.
            if (m_TileMap.TryGetValue(md5, out tilegen) == false) //New Tile -> Add to Dict and List
            {
                tilegen.Image = img;
                tilegen.index = m_tile_index;
                m_TileMap.Add(md5, tilegen);
                m_TileData.Add(tilegen);

                // Registers the seven transform combinations i = 1..7 under the same base index.
                // Bit 28 mirrors, bit 29 flips and bit 30 rotates, applied in the order flip,
                // mirror, rotate. Example: i = 6 flips then rotates, and for base index 5 the
                // stored index is 5 | 0x60000000.
                for(uint i = 1; i < 8; i ++) //Check Transform Options
                {
                    uint[] tile = img;
                    uint op = i << 28;// op is the operation that needs to be performed to get the transformed sprite

                    if ((op & ((uint)2 << 28)) != 0) // Flip Vertically
                    {
                        tile = FlipTile(tile, _tile_width, _tile_height);
                    }
                    if ((op & ((uint)1 << 28)) != 0) // Mirror
                    {
                        tile = MirrorTile(tile, _tile_width, _tile_height);
                    }
                    if ((op & ((uint)4 << 28)) != 0) // Rotate
                    {
                        tile = RotateTile(tile, _tile_width, _tile_height);
                    }


                    md5 = CalculateMd5(_md5, tile);
                    sTileGen tilex = new sTileGen();
                    tilex.Image = tile;
                    tilex.index = m_tile_index | op;
                    // A variant whose hash is already present keeps the earlier entry. So the
                    // variants of a symmetric tile, which hash the same as the base, stay mapped
                    // to the plain index, and earlier tiles win over later ones.
                    if (m_TileMap.TryGetValue(md5, out _) == false) 
                    {
                        m_TileMap.Add(md5, tilex);
                    }
                }

                // Only a new base tile advances the counter; its variants share the number.
                m_tile_index += 1;
            }

            // Return Tile Index
            return tilegen.index;
        }

        /// <summary>
        /// Draws every tile in m_TileData into a new sprite added to the project. By default the
        /// sheet is a square grid of ceil(sqrt(m_tile_index)) tiles per side. A dest width of at
        /// least one tile switches to rows of that width, as long as the resulting height stays
        /// under 2048 pixels.
        /// </summary>
        private GMSprite GenerateNewSprite(int _tile_width, int _tile_height, int _dest_width)
        {
            // Rounds the square root up to a whole count. Example: 10 tiles (blank included) give
            // sqrt 3.16, so 4, and with 16 by 16 tiles a 64 by 64 sheet.
            double square = Math.Sqrt(m_tile_index);
            if (Math.Floor(square) != square) 
            {
                square = Math.Floor(square) + 1;
            }

            int nw = ((int)square) * _tile_width;
            int nh = ((int)square) * _tile_height;

            if (_dest_width >= _tile_width) 
            {
                // Example: a dest width of 100 with 16 pixel tiles fits 6 tiles per row, and 10
                // tiles need (10 + 5) / 6 = 2 rows. That gives a 100 by 32 sheet whose last 4
                // columns of pixels are never written.
                int w_cnt = _dest_width / _tile_width;
                int h_cnt = ((int)m_tile_index + (w_cnt-1)) / w_cnt;
                h_cnt *= _tile_height;

                // A sheet 2048 pixels or taller keeps the square layout instead.
                if (h_cnt < 2048) 
                {
                    nw = _dest_width;
                    nh = h_cnt;
                }
            }
            
            ResourceBase spriteResource = IDEAssetData.GetData<GMSprite>().metaData.createResource();
            GMSprite spr = spriteResource as GMSprite;

            GMProject proj = ProjectInfo.Current;
            spr.name = proj.MakeUniqueResourceName(SpritePrefix, spr.GetType());
            spr.width = nw;
            spr.height = nh;
            spr.type = eGMSpriteType.Bitmap;

            // The sprite goes into the room's folder when the room's parent is a resource
            // container, and otherwise into the project root.
            IResourceContainer folder = RoomResource.parent as IResourceContainer ?? proj;
            proj.AddResourceToProject(spriteResource, folder, true, true);

            GMSpriteFrame frame = spr.frames[0];
            GMSpriteBitmap bmp1 = (GMSpriteBitmap)frame.images[0];
            GMSpriteBitmap bmp2 = (GMSpriteBitmap)frame.compositeImage;

            // Both the frame's first image and its composite are resized to the sheet size. Pixels
            // are written into the first image only, before RecompositeFrames is called on the
            // sprite.
            bmp1.adapter<GMSpriteBitmapAdapter>().ImageRef.resize(spr.width, spr.height);
            bmp2.adapter<GMSpriteBitmapAdapter>().ImageRef.resize(spr.width, spr.height);
            uint[] RAW_img = bmp1.adapter<GMSpriteBitmapAdapter>().ImageRef.Raw;

            // Tiles per sheet row, the count used to place each index.
            int cnt = nw / _tile_width;
            foreach (var td in m_TileData)
            {
                uint[] tile = td.Image;

                // x holds the tile's row and y its column in the sheet. Example: with 4 per row,
                // index 6 is row 1, column 2. With 16 by 16 tiles on a 64 wide sheet it starts at
                // raw offset 64*1*16 + 2*16 = 1056, and the blank tile at index 0 fills the
                // top-left slot.
                int x = (int)td.index / cnt;
                int y = (int)td.index % cnt;
                int o_src = (spr.width * x * _tile_height) + (y * _tile_width);
                int o_dst = 0;
                for (int h = 0; h < _tile_height; h++) 
                {
                    int srs = o_src + (h * spr.width);
                    for (int w = 0; w < _tile_width; w++)
                    {
                        RAW_img[srs++] = tile[o_dst++];
                    }
                }
            }

            spr.adapter<GMSpriteAdapter>().RecompositeFrames(true);
            return spr;
        }
        /// <summary>
        /// Creates a tileset over the sprite with the given tile size and adds it beside the room.
        /// Its tile count is the number of whole tiles that fit across times the number that fit
        /// down the sprite. Example: a 100 by 32 sheet with 16 pixel tiles gives 6 by 2 = 12, even
        /// if fewer slots hold pixels.
        /// </summary>
        public GMTileSet GenerateTileset(GMSprite _spr, int _tile_width, int _tile_height)
        {
            GMProject proj = ProjectInfo.Current;

            ResourceBase tilesetResource = IDEAssetData.GetData<GMTileSet>().metaData.createResource();
            GMTileSet tileSet = tilesetResource as GMTileSet;

            tileSet.name = proj.MakeUniqueResourceName(TilesetPrefix, tileSet.GetType());
            tileSet.tileHeight = _tile_height;
            tileSet.tileWidth = _tile_width;
            tileSet.spriteId = _spr;

            GMSprite spr = _spr;
            int x = spr.width / _tile_width;
            int y = spr.height / _tile_height;

            tileSet.tile_count = x * y;
            tileSet.tileAnimation.RegenerateFrameData(tileSet);

            IResourceContainer folder = RoomResource.parent as IResourceContainer ?? proj;
            proj.AddResourceToProject(tilesetResource, folder, true, true);

            return tileSet;
        }

        /// <summary>
        /// Builds a tile layer named LayerName that uses the tileset, then copies the indices,
        /// transform bits included, into a new map of the same size; both arrays are indexed [x,
        /// y].
        /// </summary>
        public GMRTileLayer GenerateTileLayer(GMTileSet _tiles, uint[,] _TileMap, int _map_width, int _map_height) 
        {
            GMRTileLayer _tilelayer = new GMRTileLayer();
            _tilelayer.name = LayerName;
            _tilelayer.parent = _tiles;

            TileMap aTile = new TileMap(_map_width, _map_height);
            _tilelayer.tiles = aTile;
            _tilelayer.tilesetId = _tiles;

            uint[,] aTileMap = aTile.Tiles;
            for (int y = 0; y < _map_height; y++) 
            {
                for (int x = 0; x < _map_width; x++) 
                {
                    aTileMap[x, y] = _TileMap[x, y];
                }
            }

            return _tilelayer;
        }

        /// <summary>
        /// Runs the whole conversion. It resets the shared tile state, cuts the area between the
        /// edges (both inclusive) into whole tiles and collects their indices, then builds the
        /// sprite, tileset and layer, grows the room if needed and requests a project save.
        /// Example: left 0, right 99 and 16 pixel tiles give 100 pixels, so 6 columns, and the last
        /// 4 pixels are skipped.
        /// </summary>
        public void GenerateTilemap(Core.Utils.ImageRef _image, int _tile_width, int _tile_height, int _left_edge, int _top_edge, int _right_edge, int _bottom_edge, int _dest_width)
        {
            m_tile_index = 1;// Reset Tile Index to Init State
            // Fresh collections each run, so tiles from an earlier import never match.
            m_TileData = new List<sTileGen>();
            m_TileMap = new Dictionary<string, sTileGen>();

            int tile_width = _tile_width;
            int tile_height = _tile_height;

            int w = _right_edge + 1 - _left_edge;
            int h = _bottom_edge + 1 - _top_edge;

            int w_cnt = w / tile_width;
            int h_cnt = h / tile_height;

            uint[,] tileMap = new uint[w_cnt, h_cnt];

            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();

            // Init Null Tile
            uint[] nulltile = new uint[tile_width * tile_height];
            string md5null = CalculateMd5(md5, nulltile);

            // Registered first, at index 0, so slot 0 of the sheet is blank, and empty cells,
            // which AddTile gives 0, point to it.
            sTileGen nulltilegen = new sTileGen();
            nulltilegen.Image = nulltile;
            nulltilegen.index = 0;
            m_TileMap.Add(md5null, nulltilegen);
            m_TileData.Add(nulltilegen);

            // Rows are scanned top to bottom and each row left to right, so new tiles are numbered
            // in order of first appearance.
            for (int y = 0; y < h_cnt; y++) 
            {
                for (int x = 0; x < w_cnt; x++) 
                {
                    uint tile = AddTile(md5, _left_edge + (x * tile_width), _top_edge + (y * tile_height), tile_width, tile_height, _image);
                    tileMap[x, y] = tile;
                }
            }

            GMSprite tileSprite = GenerateNewSprite(tile_width, tile_height, _dest_width);
            GMTileSet tiles = GenerateTileset(tileSprite, _tile_width, _tile_height);

            GMRoom room = RoomResource;
            int total_width = w_cnt * tile_width;
            int total_height = h_cnt * tile_height;

            // The room only grows to fit the layer; it is never shrunk here.
            if (total_width > room.roomSettings.Width) 
            {
                room.roomSettings.Width = total_width;
            }
            if (total_height > room.roomSettings.Height) 
            {
                room.roomSettings.Height = total_height;
            }

            GMRTileLayer tilelayer = GenerateTileLayer(tiles, tileMap, w_cnt, h_cnt);

            // Inserting at index 0 puts the new layer first in the list, which is then assigned
            // back to the room.
            var layerList = room.layers;
            layerList.Insert(0, tilelayer);
            room.layers = layerList;

            // Finalise and the map size update run after the layer has been added to the room.
            tilelayer.Finalise();
            tilelayer.adapter<GMRTileLayerAdapter>().UpdateMapSize();

            FileIO.RequestProjectSave();
        }

        /// <summary>
        /// Forwards its arguments unchanged to GenerateTilemap.
        /// </summary>
        private void StartProcess(Core.Utils.ImageRef _image, int _tile_width, int _tile_height, int _left_edge, int _top_edge, int _right_edge, int _bottom_edge, int _dest_width)
        {
            GenerateTilemap(_image, _tile_width, _tile_height, _left_edge, _top_edge, _right_edge, _bottom_edge, _dest_width);
        }

        /// <summary>
        /// Accepts names that start with a letter or underscore and continue with letters, digits
        /// and underscores only; null or empty fails. Example: tiles_2 passes, while 2tiles and
        /// my-tiles fail.
        /// </summary>
        private bool IsValidVariableName(string _name)
        {
            if (string.IsNullOrEmpty(_name)) return false;

            // Regular expression to match valid GameMaker variable names
            var regex = new System.Text.RegularExpressions.Regex(@"^[a-zA-Z_][a-zA-Z0-9_]*$");

            return regex.IsMatch(_name);
        }
        /// <summary>
        /// Returns the box's text as an integer, or _src when the text does not parse, so a bad
        /// entry falls back to the current value in the callers' range checks.
        /// </summary>
        private int SetValue(NumericTextBox _box, int _src)
        {
            int val = 0;
            if (int.TryParse(_box.Text, out val) == false) 
            {
                return _src;
            }
            return val;
        }

        /// <summary>
        /// Load callback for the chosen image. On failure it ends the import; on success it opens
        /// the properties window for the image. The settings are locals captured by the handlers
        /// below, so each accepted edit updates them and the generate button reads the latest
        /// values. Defaults are 16 by 16 tiles over the whole image with a dest width of 0, which
        /// keeps the square sheet layout.
        /// </summary>
        public void DoImportDialog(Core.Utils.ImageRef _image, bool _bSuccess)
        {
            if (_bSuccess == false)
            {
                ImportPNGMapActive = false;
                return;
            }

            IWindowInterface windowManager = this.m_module.IDEPackage.WindowManager;
            ms_png = null;

            m_TileMap = null;

            int tile_width = 16;
            int tile_height = 16;
            int left_edge = 0;
            int top_edge = 0;
            int right_edge = _image.width - 1;
            int bottom_edge = _image.height - 1;
            int dest_width = 0;

            List<IGadget> parent = windowManager.CreateLayout("PNG2Tilemap_Properties");
            m_PNG2Tileset_layout = parent[0] as Window;

            // On close, the image reference held in ms_png is released and both tile collections
            // are dropped.
            m_PNG2Tileset_layout.OnCloseBegin.DoEveryTime(delegate ()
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

            Button button = m_PNG2Tileset_layout.FindGadget<Button>("gen_button");

            RoomEditor_PNGTileMapInputDisplay pan_area = m_PNG2Tileset_layout.FindGadget<RoomEditor_PNGTileMapInputDisplay>("png_inputdisplay");
            
            TextBox SpriteResource = m_PNG2Tileset_layout.FindGadget<TextBox>("sprite_name_id");
            TextBox TilesetResource = m_PNG2Tileset_layout.FindGadget<TextBox>("tileset_name_id");
            TextBox LayerNameBox = m_PNG2Tileset_layout.FindGadget<TextBox>("layer_name_id");
            ColourSelectButton ColourButton = m_PNG2Tileset_layout.FindGadget<ColourSelectButton>("remove_colour_id");

            // The name fields start from their defaults every time the window opens.
            SpritePrefix = "sprite";
            TilesetPrefix = "tileset";
            LayerName = "ImportedMap";
            SpriteResource.Text = SpritePrefix;
            TilesetResource.Text = TilesetPrefix;
            LayerNameBox.Text = LayerName;
            ColourButton.SelectedColour = Core.Utils.Colour.NOALPHA_Black;

            // An invalid name puts the last accepted one back in the box; a valid one becomes the
            // new prefix.
            SpriteResource.OnInputComplete.DoEveryTime((_value) => 
            {
                if (IsValidVariableName(_value) == false) 
                {
                    SpriteResource.Text = SpritePrefix;
                    return;
                }

                SpritePrefix = SpriteResource.Text;
            });
            TilesetResource.OnInputComplete.DoEveryTime((_value) => 
            {
                if (IsValidVariableName(_value) == false)
                {
                    TilesetResource.Text = TilesetPrefix;
                    return;
                }
                TilesetPrefix = TilesetResource.Text;
            });
            LayerNameBox.OnInputComplete.DoEveryTime((_value) => 
            {
                if (IsValidVariableName(_value) == false) 
                {
                    LayerNameBox.Text = LayerName;
                    return;
                }
                LayerName = LayerNameBox.Text;
            });


            // On destroy the preview drops the image, the image's reference count is decreased,
            // and the import is marked finished so a new one can start.
            m_PNG2Tileset_layout.OnDestroyed.DoEveryTime((gadget) =>
            {
                pan_area.Image = null;

                if (_image != null)
                {
                    _image.DecRefCount();
                }
                _image = null;

                m_PNG2Tileset_layout.Close(eWindowCloseReason.NotClosed);
                ImportPNGMapActive = false;
            });

            button.OnButtonClick.DoEveryTime(() => 
            {
                // Swaps the lowest and third bytes of the chosen colour and keeps the second and
                // top bytes, matching the byte order of the raw pixels it is compared with.
                // Example: 0xFF112233 becomes 0xFF332211.
                var colour = ColourButton.SelectedColour.Value;
                Colour2Remove = ((colour & 0xFF00FF00)) | ((colour >> 16) & 0x00FF) | ((colour & 0x00FF) << 16);
                // Runs with the captured values as they stand now, then closes the window.
                StartProcess(_image, tile_width, tile_height, left_edge, top_edge, right_edge, bottom_edge, dest_width);
                m_PNG2Tileset_layout.Close(eWindowCloseReason.NotClosed);
                return;
            });

            box_tile_width.Text = tile_width.ToString();
            box_tile_height.Text = tile_height.ToString();
            box_left_edge.Text = left_edge.ToString();
            box_top_edge.Text = top_edge.ToString();
            box_right_edge.Text = right_edge.ToString();
            box_bottom_edge.Text = bottom_edge.ToString();
            box_dest_width.Text = dest_width.ToString();

            // The preview gadget gets the tile size and edges, and each accepted edit below
            // updates it.
            pan_area.Image = _image;
            pan_area.TileWidth = tile_width;
            pan_area.TileHeight = tile_height;
            pan_area.LeftEdge = left_edge;
            pan_area.TopEdge = top_edge;
            pan_area.RightEdge = right_edge;
            pan_area.BottomEdge = bottom_edge;

            windowManager.AddWindow(m_PNG2Tileset_layout, false, false);

            // Tile width must be 4 to 512 and below the image width; rejected input restores the
            // last accepted value.
            box_tile_width.OnInputComplete.DoEveryTime((_value) =>
            {
                int val = SetValue(box_tile_width, tile_width);
                if ((val < MIN_TILE_SIZE) || (val >= _image.width) || (val > MAX_TILE_SIZE))
                {
                    box_tile_width.Text = tile_width.ToString();
                    return;
                }

                tile_width = val;
                pan_area.TileWidth = tile_width;
            });
            // Tile height must be 4 to 512 and no more than the image height.
            box_tile_height.OnInputComplete.DoEveryTime((_value) =>
            {
                int val = SetValue(box_tile_height, tile_height);
                if ((val < MIN_TILE_SIZE) || (val > _image.height) || (val > MAX_TILE_SIZE)) 
                {
                    box_tile_height.Text = tile_height.ToString();
                    return;
                }

                tile_height = val;
                pan_area.TileHeight = tile_height;
            });

            box_left_edge.OnInputComplete.DoEveryTime((_value) => 
            {
                int val = SetValue(box_left_edge, left_edge);
                // The left edge must stay below the right edge minus the tile width. Example:
                // right edge 99 with 16 pixel tiles allows 0 to 82.
                if ((val < 0) || (val >= (right_edge - tile_width))) 
                {
                    box_left_edge.Text = left_edge.ToString();
                    return;
                }

                left_edge = val;
                pan_area.LeftEdge = val;
            });
            // The top edge follows the same rule against the bottom edge and tile height.
            box_top_edge.OnInputComplete.DoEveryTime((_value) =>
            {
                int val = SetValue(box_top_edge, top_edge);
                if ((val < 0) || (val >= (bottom_edge - tile_height)))
                {
                    box_top_edge.Text = top_edge.ToString();
                    return;
                }

                top_edge = val;
                pan_area.TopEdge = val;
            });
            box_right_edge.OnInputComplete.DoEveryTime((_value) =>
            {
                int val = SetValue(box_right_edge, right_edge);
                // The right edge must leave room for one tile after the left edge and stay below
                // the image's last column. Example: left 0, 16 pixel tiles and a 200 pixel wide
                // image allow 15 to 198.
                if ((val < 0) || (val < (left_edge + tile_width - 1)) || (val >= (_image.width - 1)))
                {
                    box_right_edge.Text = right_edge.ToString();
                    return;
                }

                right_edge = val;
                pan_area.RightEdge = val;
            });
            // The bottom edge follows the same rule against the top edge, tile height and image
            // height.
            box_bottom_edge.OnInputComplete.DoEveryTime((_value) =>
            {
                int val = SetValue(box_bottom_edge, bottom_edge);
                if ((val < 0) || (val < (top_edge + tile_height - 1)) || (val >= (_image.height -1)))
                {
                    box_bottom_edge.Text = bottom_edge.ToString();
                    return;
                }

                bottom_edge = val;
                pan_area.BottomEdge = val;
            });
            box_dest_width.OnInputComplete.DoEveryTime((_value) =>
            {
                int val = SetValue(box_dest_width, dest_width);
                // 0 is always accepted and turns the custom sheet width off; any other value must
                // lie between the tile width and 2048.
                if (val == 0) 
                {
                    dest_width = 0;
                    return;
                }
                if ((val < 0) || (val > 2048) || (val < tile_width)) 
                {
                    box_dest_width.Text = dest_width.ToString();
                    return;
                }

                dest_width = val;
            });
        }
        /// <summary>
        /// Starts an import unless one is already running. It sets the busy flag, shows an open
        /// dialog for PNG, GIF, BMP and JPG files, and loads the chosen file, whose load callback
        /// continues in DoImportDialog. No file name or a file error clears the flag.
        /// </summary>
        public void ImportBitmapAsTiles()
        {
            if (ImportPNGMapActive) return;

            ImportPNGMapActive = true;
            string strInfo = Core.Utils.Language.GetString("FileFilters_Info");
            this.OpenFileDialog = SolbeTec.FileAPI.FileSystem.OpenFileDialog();
            
            this.OpenFileDialog.Filters.Add(new Tuple<string, string>(Core.Utils.Language.GetString("FileFilters_AllSupported"), "*.png;*.gif;*.bmp;*.jpg"));
            this.OpenFileDialog.Filters.Add(new Tuple<string, string>(string.Format(strInfo, "PNG"), "*.png"));
            this.OpenFileDialog.Filters.Add(new Tuple<string, string>(string.Format(strInfo, "GIF"), "*.gif"));
            this.OpenFileDialog.Filters.Add(new Tuple<string, string>(string.Format(strInfo, "BMP"), "*.bmp"));
            this.OpenFileDialog.Filters.Add(new Tuple<string, string>(string.Format(strInfo, "JPG"), "*.jpg"));

            this.OpenFileDialog.ShowDialog((object _srcFile, object _destinationFolder) =>
            {
                string filename = _srcFile as string;
                if (filename is null)
                {
                    ImportPNGMapActive = false;
                    return;
                }

                // The reference returned by the loader is kept in ms_png, which the window's close
                // handler releases.
                ms_png = Core.Utils.ImageManager.Load(filename, (_image, _success, _manualUpdate, _dirtyRect) => DoImportDialog(_image, _success));
            }, (FileError error, string errorMessage, object param) =>
            {
                ImportPNGMapActive = false;
            });
        }
        private KeyboardShortcuts.Shortcut[] m_shortcuts;
        /// <summary>
        /// Builds this tool's shortcut list, registers each entry with the global manager and
        /// returns the array, so the same objects can be unregistered later.
        /// </summary>
        public KeyboardShortcuts.Shortcut[] RegisterShortcuts() 
        {
            var shortcuts = new List<KeyboardShortcuts.Shortcut>() 
            {
                new ModuleShortcut(generateTileMapShortcutString, ImportBitmapAsTiles, this.m_module),
            };

            //Remove null shortcuts as a sleazy way of dealing with optional shortcuts
            shortcuts.RemoveAll(shortcut => shortcut == null);
            shortcuts.ForEach(KeyboardShortcutManager.RegisterShortcut);

            return shortcuts.ToArray();
        }

        /// <summary>
        /// Unregisters each given shortcut; a null array does nothing.
        /// </summary>
        public void UnregisterShortcuts(KeyboardShortcuts.Shortcut[] shortcuts) 
        {
            if (shortcuts is null) 
                return;

            foreach (var shortcut in shortcuts) 
            {
                KeyboardShortcutManager.UnregisterShortcut(shortcut);
            }
        }
    }
}
