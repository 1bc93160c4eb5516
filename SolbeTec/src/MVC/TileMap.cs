using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC
{
	/// <summary>
	/// The cells of a tile layer (or a tile set's generated page): one uint per cell, the tile
	/// index in the low bits and the mirror/flip/rotate/inherit flags in the high bits. Saved as
	/// its size and the cells row by row (RoomSaver.OutputTilemap writes the same fields).
	/// </summary>
	[DataContract]
	public class TileMap
	{
		public const uint TileIndexMask = 0x0007FFFFu;
		public const uint MirrorBit = 0x10000000u;
		public const uint FlipBit = 0x20000000u;
		public const uint RotateBit = 0x40000000u;
		public const uint InheritBit = 0x80000000u;

		public event TileMapChanged OnChange;
		public event TileMapRestored OnRestore;
		public event TileMapSizeIncreased OnSizeIncrease;
		public event TileMapSizeDecreased OnSizeDecrease;

		public uint[,] Tiles { get; set; }
		public int Width { get { return Tiles?.GetLength(0) ?? 0; } }
		public int Height { get { return Tiles?.GetLength(1) ?? 0; } }

		public TileMap() : this(0, 0) { }
		public TileMap(int _width, int _height) { Tiles = new uint[Math.Max(0, _width), Math.Max(0, _height)]; }

		public uint this[int _x, int _y]
		{
			get { return Tiles[_x, _y]; }
			set { Tiles[_x, _y] = value; OnChange?.Invoke(this); }
		}

		[DataMember] public int SerialiseWidth { get { return Width; } set { Resize(value, Height); } }
		[DataMember] public int SerialiseHeight { get { return Height; } set { Resize(Width, value); } }

		[DataMember]
		public List<uint> TileSerialiseData
		{
			get
			{
				List<uint> data = new List<uint>(Width * Height);
				for (int y = 0; y < Height; ++y) { for (int x = 0; x < Width; ++x) { data.Add(Tiles[x, y]); } }
				return data;
			}
			set
			{
				if (value == null || Width == 0) { return; }
				for (int i = 0; i < value.Count; ++i)
				{
					int x = i % Width, y = i / Width;
					if (y < Height) { Tiles[x, y] = value[i]; }
				}
			}
		}

		/// <summary>
		/// Keeps the cells that still fit; a smaller size tells OnSizeDecrease, a larger one
		/// OnSizeIncrease (cells added on the right and bottom).
		/// </summary>
		public void Resize(int _width, int _height)
		{
			int oldWidth = Width, oldHeight = Height;
			uint[,] tiles = new uint[Math.Max(0, _width), Math.Max(0, _height)];
			for (int x = 0; x < Math.Min(oldWidth, _width); ++x) { for (int y = 0; y < Math.Min(oldHeight, _height); ++y) { tiles[x, y] = Tiles[x, y]; } }
			Tiles = tiles;
			if (_width < oldWidth || _height < oldHeight) { OnSizeDecrease?.Invoke(oldWidth, oldHeight, Width, Height); }
			if (_width > oldWidth || _height > oldHeight) { OnSizeIncrease?.Invoke(0, 0, Width, Height); }
		}

		public void Restore(uint[,] _tiles, object _userData)
		{
			Tiles = _tiles;
			OnRestore?.Invoke(this, _userData);
			OnChange?.Invoke(this);
		}

		public static uint GetTileIndex(uint _tile) { return _tile & TileIndexMask; }
		public bool IsTileInherited(int _x, int _y) { return (Tiles[_x, _y] & InheritBit) == InheritBit; }
	}

	/// <summary>
	/// The tile animations of a tile set flattened for the runner: every animation padded to the
	/// frame count of the longest, one after another.
	/// </summary>
	[DataContract]
	public class TileAnimation
	{
		[DataMember] public List<uint> FrameData { get; set; } = new List<uint>();
		[DataMember] public int SerialiseFrameCount { get; set; } = 1;

		public event TileAnimationChanged OnChange;

		public void RegenerateFrameData(GMTileSet_Model _tileSet)
		{
			List<GMTileAnimation_Model> anims = _tileSet?.tile_animation_frames?.Where(_a => _a?.frames != null && _a.frames.Count != 0).ToList() ?? new List<GMTileAnimation_Model>();
			int count = anims.Count == 0 ? 1 : anims.Max(_a => _a.frames.Count);
			List<uint> data = new List<uint>();
			foreach (GMTileAnimation_Model anim in anims)
			{
				for (int i = 0; i < count; ++i) { data.Add(anim.frames[i % anim.frames.Count]); }
			}
			FrameData = data;
			SerialiseFrameCount = count;
			OnChange?.Invoke(this);
		}
	}
}
