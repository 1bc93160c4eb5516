using System;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// The tile set functions its controller and view forward to: the layout of the output
	/// texture and the generated tile map (macroPageTiles) that places each tile on it.
	/// </summary>
	public partial class GMTileSet_Model
	{
		public const uint NO_TILE = 0xFFFFFFFFu;

		/// <summary>
		/// The generated map is used unless the tile set holds a map of its own that is not to be
		/// regenerated.
		/// </summary>
		public bool UseGeneratedTileMap()
		{
			return regen_tilemap || macroPageTiles == null;
		}

		/// <summary>
		/// The file of the generated tile map page.
		/// </summary>
		public string GeneratedTileMap()
		{
			return ResourceManager.GetTileMapPath(id);
		}

		/// <summary>
		/// The tiles a sprite sheet of _sw x _sh holds (from the tile size, offsets and
		/// separations) and the columns and rows they take on the output texture (out_columns
		/// wide, or as many as the sheet has).
		/// </summary>
		public void RetrieveOutputTextureLayout(int _sw, int _sh, out int _columns, out int _rows, out int _tiles)
		{
			int stepX = tilewidth + tilehsep;
			int stepY = tileheight + tilevsep;
			int across = stepX > 0 ? Math.Max(0, (_sw - tilexoff + tilehsep) / stepX) : 0;
			int down = stepY > 0 ? Math.Max(0, (_sh - tileyoff + tilevsep) / stepY) : 0;
			_tiles = across * down;
			_columns = out_columns > 0 ? out_columns : Math.Max(1, across);
			_rows = _columns > 0 ? (_tiles + _columns - 1) / _columns : 0;
		}

		/// <summary>
		/// Stores the generated map: _data row by row, NO_TILE for an empty cell.
		/// </summary>
		public void UpdateGeneratedTileMap(int _width, int _height, uint[] _data, int _tileCount)
		{
			TileMap map = new TileMap(_width, _height);
			for (int i = 0; _data != null && i < _data.Length && i < _width * _height; ++i)
			{
				map.Tiles[i % _width, i / _width] = _data[i];
			}
			macroPageTiles = map;
			tile_count = _tileCount;
		}

		/// <summary>
		/// Rebuilds the generated map from the sprite: tiles in order, out_columns wide.
		/// </summary>
		public void ReloadGeneratedTileMap()
		{
			GMSprite_Model sprite = spriteView?.BaseModel as GMSprite_Model;
			if (sprite == null) { return; }
			int columns, rows, tiles;
			RetrieveOutputTextureLayout(sprite.width, sprite.height, out columns, out rows, out tiles);
			uint[] data = new uint[columns * rows];
			for (int i = 0; i < data.Length; ++i) { data[i] = i < tiles ? (uint)i : NO_TILE; }
			UpdateGeneratedTileMap(columns, rows, data, tiles);
		}
	}
}
