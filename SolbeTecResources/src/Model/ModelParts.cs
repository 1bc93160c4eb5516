using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using SolbeTec.Inspector;

namespace SolbeTec
{
	/// <summary>
	/// The platforms a game is built for, one bit each; a set of them says where a file, group or
	/// extension is copied to.
	/// </summary>
	[Flags]
	public enum eTargetPlatforms : long
	{
		eTargetPlatform_Windows = 1L << 1,
		eTargetPlatform_MacOS = 1L << 2,
		eTargetPlatform_iOS = 1L << 3,
		eTargetPlatform_Android = 1L << 4,
		eTargetPlatform_HTML5 = 1L << 5,
		eTargetPlatform_Linux = 1L << 7,
		eTargetPlatform_tvOS = 1L << 9,
		eTargetPlatform_PlayStation_4 = 1L << 10,
		eTargetPlatform_Switch = 1L << 11,
		eTargetPlatform_PlayStation_5 = 1L << 12,
		eTargetPlatform_Xbox_Series_XS = 1L << 13,
		eTargetPlatform_TormeVia = 1L << 14,
		eTargetPlatform_YYC_Windows = 1L << 32,
		eTargetPlatform_YYC_MacOS = 1L << 33,
		eTargetPlatform_YYC_iOS = 1L << 34,
		eTargetPlatform_YYC_Android = 1L << 35,
		eTargetPlatform_YYC_Linux = 1L << 36,
		eTargetPlatform_YYC_tvOS = 1L << 37,
		eTargetPlatform_YYC_PlayStation_4 = 1L << 38,
		eTargetPlatform_YYC_Switch = 1L << 39,
		eTargetPlatform_YYC_PlayStation_5 = 1L << 40,
		eTargetPlatform_YYC_Xbox_Series_XS = 1L << 41,
		All = -1L,
	}
}

namespace SolbeTec.MVC.Sequences
{
	/// <summary>
	/// The parameter a sequence track animates when it is one the program knows.
	/// </summary>
	public enum eBuiltinTrack
	{
		UserDefined,
		Gain,
		Pitch,
		Falloff,
		Rotation,
		BlendAdd,
		BlendMultiply,
		Mask,
		Subject,
		Position,
		Scale,
		Origin,
		ImageSpeed,
		ImageIndex,
		ClippingMask,
		Group,
		FrameSize,
		CharacterSpacing,
		LineSpacing,
		ParagraphSpacing,
		Width,
		Height,
		ImageAngle,
		ImageBlend,
		FrameSpeed,
		EffectCentrePosition,
		ParticlePosition,
		// The SDF text tracks, numbered contiguously from TextCaretChar to TextMeshShearY.
		TextCaretChar,
		TextEffectThickness,
		TextEffectCoreColour,
		TextEffectGlowStart,
		TextEffectGlowEnd,
		TextEffectGlowColour,
		TextEffectOutlineDist,
		TextEffectOutlineColour,
		TextEffectShadowSoftness,
		TextEffectShadowOffset,
		TextEffectShadowColour,
		TextMeshShearY,
		AudioFxBus,
		AudioFxBitcrusher,
		AudioFxCompressor,
		AudioFxDelay,
		AudioFxGain,
		AudioFxHishelf,
		AudioFxHpf2,
		AudioFxLoshelf,
		AudioFxLpf2,
		AudioFxPeakeq,
		AudioFxReverb1,
		AudioFxTremolo,
	}
}

namespace SolbeTec.Resources
{
	/// <summary>The state of a resource's files in source control.</summary>
	public enum ResourceSCMState
	{
		none,
		ControlledUnmodified,
		ControlledModified,
		Clean,
		Dirty,
		changed,
		pending,
	}

	/// <summary>Where a sprite's origin sits.</summary>
	public enum eOrigin
	{
		TopLeft,
		TopCentre,
		TopRight,
		MiddleLeft,
		MiddleCentre,
		MiddleRight,
		BottomLeft,
		BottomCentre,
		BottomRight,
		Custom,
	}

	/// <summary>A tag a sequence track can carry (disabled, hidden, locked, linked).</summary>
	public interface IModifier : IJSONSerialise
	{
		string LocalisedName { get; }
		string LocalisedDescription { get; }
		string Icon { get; }
		bool Vectorized { get; }
		IModifier DeepClone();
	}

	/// <summary>Checks on the names of folders.</summary>
	public static class CoreValidation
	{
		private static readonly char[] InvalidFolderChars = System.IO.Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).Distinct().ToArray();

		/// <summary>A variable name starts with a letter or underscore and holds only letters, digits and underscores.</summary>
		public static bool IsValidVariableName(string _name)
		{
			return !string.IsNullOrEmpty(_name) && (char.IsLetter(_name[0]) || _name[0] == '_') && _name.All(c => char.IsLetterOrDigit(c) || c == '_');
		}

		/// <summary>A folder name is not blank, holds no path characters and is unique among its siblings.</summary>
		public static bool CheckValidFolderName(IResourceContainer _parent, string _name)
		{
			if (string.IsNullOrWhiteSpace(_name) || _name.IndexOfAny(InvalidFolderChars) >= 0) return false;
			if (_parent == null) return true;
			return !_parent.GetResources(ContainerSorting.None, false).Any(r => r is GMFolder && string.Equals(r.name, _name, StringComparison.OrdinalIgnoreCase));
		}

		public static bool FolderNameValidator(ResourceBase _resource, string _newName, bool _broadcast)
		{
			if (string.IsNullOrWhiteSpace(_newName) || _newName.IndexOfAny(InvalidFolderChars) >= 0)
			{
				if (_broadcast) MessageIO.ShowWarning("Invalid folder name: " + _newName);
				return false;
			}
			var siblings = (_resource.parent as IResourceContainer)?.GetResources(ContainerSorting.None, false) ?? Enumerable.Empty<ResourceBase>();
			bool unique = !siblings.Any(r => r != _resource && r is GMFolder && string.Equals(r.name, _newName, StringComparison.OrdinalIgnoreCase));
			if (!unique && _broadcast) MessageIO.ShowWarning("A folder with that name already exists: " + _newName);
			return unique;
		}

		/// <summary>
		/// Every character a variable name can't hold becomes '_', and a name that would start with
		/// a digit (or is empty) gets a leading '_'.
		/// </summary>
		public static string MakeValidVariableName(string _name)
		{
			string name = new string((_name ?? string.Empty).Select(c => char.IsAsciiLetterOrDigit(c) || c == '_' ? c : '_').ToArray());
			return IsValidVariableName(name) ? name : "_" + name;
		}

		/// <summary>Not empty, and no character the platform forbids in file names.</summary>
		public static bool IsValidFilename(string _name)
		{
			return !string.IsNullOrEmpty(_name) && _name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0;
		}

		/// <summary>
		/// No other resource of the resource's project (or of the current one, for a resource not
		/// yet added) has the name; resources whose names need not be unique always pass.
		/// </summary>
		public static bool ValidateResourceNameIsUnique(ResourceBase _resource, string _name)
		{
			if (_resource != null && !_resource.NameMustBeUnique()) return true;
			GMProject project = _resource?.project ?? ProjectInfo.Current;
			ResourceBase other = project?.FindResourceByName(_name, _resource?.GetType());
			return other == null || other == _resource;
		}

		/// <summary>The folder name rules of FolderNameValidator, without any message.</summary>
		public static bool ValidateFolderName(ResourceBase _resource, string _name)
		{
			return FolderNameValidator(_resource, _name, false);
		}
	}

	/// <summary>
	/// A node of the room order: a room, or a named group of nodes (a group has a children list,
	/// a room has none).
	/// </summary>
	[DataContract]
	public class GMRoomOrderNode
	{
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		public GMRoom roomId { get; set; }

		[DataMember]
		public string groupName { get; set; }

		[DataMember]
		public ResourceList<GMRoomOrderNode> children { get; set; }

		public bool ShouldSerializegroupName() => IsGroupNode;
		public bool ShouldSerializechildren() => IsGroupNode;

		/// <summary>The group this node sits in; null at the top of the order.</summary>
		public GMRoomOrderNode parent { get; set; }

		public bool IsGroupNode => children != null;

		public GMRoomOrderNode() { }
		public GMRoomOrderNode(GMRoom _room) { roomId = _room; }
		public GMRoomOrderNode(string _groupName) { groupName = _groupName; children = new ResourceList<GMRoomOrderNode>(); }

		/// <summary>Links the nodes of a group to it after loading.</summary>
		public void PostDeserialise(GMRoomOrderNode _parent)
		{
			parent = _parent;
			if (children == null) return;
			children.RemoveAll(c => c == null || (c.roomId == null && !c.IsGroupNode));
			foreach (var child in children) child.PostDeserialise(this);
		}

		/// <summary>Adds the nodes under this one (groups and rooms, depth first) to the list.</summary>
		public void CollectChildNodes(List<GMRoomOrderNode> _nodes)
		{
			if (children == null) return;
			foreach (var child in children)
			{
				_nodes.Add(child);
				child.CollectChildNodes(_nodes);
			}
		}

		/// <summary>Adds the rooms under this node to the list, in order.</summary>
		public void CollectRoomIds(List<GMRoom> _rooms)
		{
			if (!IsGroupNode)
			{
				if (roomId != null) _rooms.Add(roomId);
				return;
			}
			foreach (var child in children) child.CollectRoomIds(_rooms);
		}
	}

	/// <summary>A build configuration and the configs derived from it.</summary>
	[DataContract]
	public class GMProjectConfig
	{
		[DataMember]
		public string name { get; set; } = GMProject.DefaultConfigName;

		[DataMember]
		public ResourceList<GMProjectConfig> children { get; set; } = new ResourceList<GMProjectConfig>();
	}

	/// <summary>A point with change notification.</summary>
	[DataContract]
	public class Point : IChangeable
	{
		protected float mX;
		protected float mY;

		[DataMember]
		public float x { get { return Changeable.GetValue(mX); } set { Changeable.SetValueAndThrowChangeIn(value, ref mX, this, nameof(x), true); } }

		[DataMember]
		public float y { get { return Changeable.GetValue(mY); } set { Changeable.SetValueAndThrowChangeIn(value, ref mY, this, nameof(y), true); } }

		public Point() { }
		public Point(float _x, float _y) { mX = _x; mY = _y; }

		public override string ToString() => "(" + mX + ", " + mY + ")";

		private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();
		[InspectableIgnore][UndoDisable][IgnoreDataMember] public IChangeable Owner { get; set; }
		bool IChangeable.EventsSuppressed { get; set; }
		void IChangeable.PreUndo() { Owner?.PreUndo(); }
		object IChangeable.Undo() { return this; }
		void IChangeable.PostUndo() { Owner?.PostUndo(); }
		void IChangeable.PreRedo() { Owner?.PreRedo(); }
		object IChangeable.Redo() { return this; }
		void IChangeable.PostRedo() { Owner?.PostRedo(); }
		void IChangeable.StoreUndoCommand(IUndoCommand _cmd) { if (_cmd != null) Owner?.StoreUndoCommand(_cmd); }
		public void Throw_Change([System.Runtime.CompilerServices.CallerMemberName] string _property = null, object _object = null, bool _setDirty = true)
		{
			if (_object == null) _object = this;
			Changeable.ThrowChangeIn(watchedProperties, _property, _object);
			Owner?.Throw_Change(_property, _object, _setDirty);
		}
		void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string _property) { Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property); }
		void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string _property) { Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property); }
	}

	/// <summary>A point of a path and the speed there (100 = the path's own speed).</summary>
	[DataContract]
	public class PathPoint : Point
	{
		protected float mSpeed = 100f;

		[DataMember]
		public float speed { get { return Changeable.GetValue(mSpeed); } set { Changeable.SetValueAndThrowChangeIn(value, ref mSpeed, this, nameof(speed), true); } }

		public PathPoint() { }
		public PathPoint(float _x, float _y, float _speed) : base(_x, _y) { mSpeed = _speed; }
	}

	/// <summary>One character of a font's texture page.</summary>
	[DataContract]
	public class Glyph
	{
		[DataMember] public int x { get; set; }
		[DataMember] public int y { get; set; }
		[DataMember] public int w { get; set; }
		[DataMember] public int h { get; set; }
		[DataMember] public int character { get; set; }
		[DataMember] public int shift { get; set; }
		[DataMember] public int offset { get; set; }
	}

	/// <summary>The spacing change between two characters of a font.</summary>
	[DataContract]
	public class KerningPair
	{
		[DataMember] public int first { get; set; }
		[DataMember] public int second { get; set; }
		[DataMember] public int amount { get; set; }
	}

	/// <summary>A range of characters a font includes.</summary>
	[DataContract]
	public class FontRange
	{
		[DataMember] public int lower { get; set; }
		[DataMember] public int upper { get; set; }

		public FontRange() { }
		public FontRange(int _lower, int _upper) { lower = _lower; upper = _upper; }
	}

	/// <summary>Shapes of a vector sprite drawn with the same styles.</summary>
	[DataContract]
	public class GMStyleGroup
	{
		[DataMember] public List<GMSubShape> shapes { get; set; } = new List<GMSubShape>();
		/// <summary>The fill styles the shapes' fillStyle0/fillStyle1 index into.</summary>
		[DataMember] public List<FillStyleData> fillStyles { get; set; } = new List<FillStyleData>();
		/// <summary>The line styles the shapes' lineStyle indexes into.</summary>
		[DataMember] public List<LineStyleData> lineStyleData { get; set; } = new List<LineStyleData>();
	}

	/// <summary>How the inside of a vector shape is filled; the style group holds a list of them.</summary>
	public class FillStyleData
	{
	}

	/// <summary>How the outline of a vector shape is drawn; FillStyle indexes the group's fills.</summary>
	public class LineStyleData
	{
		public int width = 1;
		public eLineJoinStyle JoinStyle = eLineJoinStyle.Miter;
		public eLineCapStyle EndCapStyle;
		public float MiterLimitFactor;
		public int FillStyle = -1;
	}

	/// <summary>A sound emitter of an audio track of a sequence.</summary>
	[DataContract]
	public class GMAudioEmitter : ResourceBase
	{
		private bool m_isSpatialEmitter;
		[DataMember]
		public bool isSpatialEmitter { get { return GetValue(m_isSpatialEmitter); } set { SetValueAndThrowChange(value, ref m_isSpatialEmitter); } }

		public GMAudioEmitter() { }
		public GMAudioEmitter(bool isSpatialEmitter) { m_isSpatialEmitter = isSpatialEmitter; }

		public override bool NameMustBeUnique() => false;
	}

	/// <summary>
	/// A grid of tiles, each a tile index with bits for mirror (28), flip (29), rotate (30) and
	/// one more (31) the room editor uses for tiles taken from a parent layer. Saved as its size and
	/// the cells row by row.
	/// </summary>
	[DataContract]
	public class TileMap : IChangeable
	{
		public const uint TileIndexMask = 0x0007FFFFu;
		public const uint MirrorBit = 0x10000000u;
		public const uint FlipBit = 0x20000000u;
		public const uint RotateBit = 0x40000000u;
		public const uint InheritBit = 0x80000000u;

		public event TileMapChanged OnChange;
		public event TileMapRestored OnRestore;
		public event TileMapSizeIncreased OnSizeIncrease;

		public uint[,] Tiles { get; set; }
		public int Width => Tiles?.GetLength(0) ?? 0;
		public int Height => Tiles?.GetLength(1) ?? 0;
		public Guid UndoActionId { get; set; }

		public TileMap() : this(0, 0) { }
		public TileMap(int _width, int _height) { Tiles = new uint[Math.Max(0, _width), Math.Max(0, _height)]; }
		/// <summary>A copy of another map with its own tile array (a cloned layer's tiles).</summary>
		public TileMap(TileMap _other) : this(0, 0) { if (_other?.Tiles != null) Tiles = (uint[,])_other.Tiles.Clone(); }
		public TileMap(uint[,] _tiles) { Tiles = _tiles ?? new uint[0, 0]; }

		/// <summary>One cell; an undo snapshot takes the cells through Tiles.</summary>
		[UndoDisable]
		public uint this[int _x, int _y]
		{
			get { return Tiles[_x, _y]; }
			set { Tiles[_x, _y] = value; Changed(); }
		}

		[DataMember] public int SerialiseWidth { get { return Width; } set { Resize(value, Height); } }
		[DataMember] public int SerialiseHeight { get { return Height; } set { Resize(Width, value); } }

		[DataMember]
		public List<uint> TileSerialiseData
		{
			get
			{
				var data = new List<uint>(Width * Height);
				for (int y = 0; y < Height; ++y)
					for (int x = 0; x < Width; ++x) data.Add(Tiles[x, y]);
				return data;
			}
			set
			{
				if (value == null) return;
				for (int i = 0; i < value.Count && Width > 0; ++i)
				{
					int x = i % Width, y = i / Width;
					if (y < Height) Tiles[x, y] = value[i];
				}
			}
		}

		private void Resize(int _width, int _height)
		{
			var tiles = new uint[Math.Max(0, _width), Math.Max(0, _height)];
			for (int x = 0; x < Math.Min(Width, _width); ++x)
				for (int y = 0; y < Math.Min(Height, _height); ++y) tiles[x, y] = Tiles[x, y];
			Tiles = tiles;
		}

		public void AddColumns(int _count, bool _atStart)
		{
			int w = Width, h = Height;
			var tiles = new uint[w + _count, h];
			for (int x = 0; x < w; ++x) for (int y = 0; y < h; ++y) tiles[_atStart ? x + _count : x, y] = Tiles[x, y];
			Tiles = tiles;
			OnSizeIncrease?.Invoke(_atStart ? _count : 0, 0, Width, Height);
			Changed();
		}

		public void AddRows(int _count, bool _atStart)
		{
			int w = Width, h = Height;
			var tiles = new uint[w, h + _count];
			for (int x = 0; x < w; ++x) for (int y = 0; y < h; ++y) tiles[x, _atStart ? y + _count : y] = Tiles[x, y];
			Tiles = tiles;
			OnSizeIncrease?.Invoke(0, _atStart ? _count : 0, Width, Height);
			Changed();
		}

		public void Restore(uint[,] _tiles, object _userData)
		{
			Tiles = _tiles;
			OnRestore?.Invoke(this, _userData);
			Changed();
		}

		public static uint GetTileIndex(uint _tile) => _tile & TileIndexMask;
		public uint GetTileIndex(int _x, int _y) => GetTileIndex(Tiles[_x, _y]);
		public static bool CheckBits(uint _tile, uint _bits) => (_tile & _bits) == _bits;
		public static bool IsTileMirrored(uint _tile) => CheckBits(_tile, MirrorBit);
		public static bool IsTileFlipped(uint _tile) => CheckBits(_tile, FlipBit);
		public static bool IsTileRotated(uint _tile) => CheckBits(_tile, RotateBit);
		public bool IsTileInherited(int _x, int _y) => CheckBits(Tiles[_x, _y], InheritBit);
		public bool CanEdit(int _x, int _y) => _x >= 0 && _y >= 0 && _x < Width && _y < Height && (EditMask == null || (_x < EditMask.GetLength(0) && _y < EditMask.GetLength(1) && EditMask[_x, _y]));

		/// <summary>While a selection is active, only the tiles it holds can be edited (null: all).</summary>
		public bool[,] EditMask { get; set; }

		/// <summary>Grows the map so that both (0, 0) and the area at (_x, _y) of _width by _height fit, adding at the start for a negative coordinate.</summary>
		public void AdjustToZero(int _x, int _y, int _width, int _height)
		{
			if (_x < 0) AddColumns(-_x, true);
			if (_y < 0) AddRows(-_y, true);
			int right = Math.Max(0, _x) + _width, bottom = Math.Max(0, _y) + _height;
			if (right > Width) AddColumns(right - Width, false);
			if (bottom > Height) AddRows(bottom - Height, false);
		}

		/// <summary>Makes the map _width by _height; the tile at (_srcX + i, _srcY + j) goes to (_destX + i, _destY + j), what falls outside is lost.</summary>
		public void ResizeMap(int _srcX, int _srcY, int _destX, int _destY, int _width, int _height)
		{
			var tiles = new uint[Math.Max(0, _width), Math.Max(0, _height)];
			for (int x = _srcX; x < Width; ++x)
				for (int y = _srcY; y < Height; ++y)
				{
					int dx = x - _srcX + _destX, dy = y - _srcY + _destY;
					if (dx >= 0 && dy >= 0 && dx < tiles.GetLength(0) && dy < tiles.GetLength(1)) tiles[dx, dy] = Tiles[x, y];
				}
			Tiles = tiles;
			Changed();
		}

		/// <summary>Every inherited tile takes the tile of the parent layer's map at its place (an empty tile where the parent has none).</summary>
		public void UpdateInheritance(TileMap _parent)
		{
			for (int x = 0; x < Width; ++x)
				for (int y = 0; y < Height; ++y)
					if (IsTileInherited(x, y))
						Tiles[x, y] = InheritBit | (_parent != null && x < _parent.Width && y < _parent.Height ? _parent.Tiles[x, y] & ~InheritBit : 0u);
			Changed();
		}

		internal void Changed()
		{
			OnChange?.Invoke(this);
			Throw_Change(nameof(Tiles));
		}

		private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();
		[InspectableIgnore][UndoDisable][IgnoreDataMember] public IChangeable Owner { get; set; }
		bool IChangeable.EventsSuppressed { get; set; }
		void IChangeable.PreUndo() { Owner?.PreUndo(); }
		object IChangeable.Undo() { return this; }
		void IChangeable.PostUndo() { Owner?.PostUndo(); }
		void IChangeable.PreRedo() { Owner?.PreRedo(); }
		object IChangeable.Redo() { return this; }
		void IChangeable.PostRedo() { Owner?.PostRedo(); }
		void IChangeable.StoreUndoCommand(IUndoCommand _cmd) { if (_cmd != null) Owner?.StoreUndoCommand(_cmd); }
		public void Throw_Change([System.Runtime.CompilerServices.CallerMemberName] string _property = null, object _object = null, bool _setDirty = true)
		{
			if (_object == null) _object = this;
			Changeable.ThrowChangeIn(watchedProperties, _property, _object);
			Owner?.Throw_Change(_property, _object, _setDirty);
		}
		void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string _property) { Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property); }
		void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string _property) { Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property); }
	}

	/// <summary>
	/// The tile animations of a tile set flattened for the runner: every animation padded to the
	/// same number of frames, one after another.
	/// </summary>
	[DataContract]
	public class TileAnimation
	{
		[DataMember] public List<uint> FrameData { get; set; } = new List<uint>();
		[DataMember] public int SerialiseFrameCount { get; set; } = 1;

		public event TileAnimationChanged OnChange;

		public TileAnimation() { }
		public TileAnimation(List<uint> _frameData) { FrameData = _frameData ?? new List<uint>(); }

		public List<uint> GetFrameData() => FrameData;
		public int GetFrameCount() => SerialiseFrameCount;

		/// <summary>
		/// The tile drawn for tile _tile at frame _frame: FrameData holds SerialiseFrameCount entries
		/// per tile of the set. A tile outside the data is drawn as itself.
		/// </summary>
		public uint this[int _tile, int _frame]
		{
			get
			{
				int count = Math.Max(1, SerialiseFrameCount);
				int index = _tile * count + (_frame % count);
				return _tile >= 0 && index < FrameData.Count ? FrameData[index] : (uint)_tile;
			}
		}

		/// <summary>
		/// Every tile shows itself on every frame, but the first tile of an animation, which plays
		/// the animation's frames (repeated up to the longest animation's length).
		/// </summary>
		public void RegenerateFrameData(GMTileSet _tileSet)
		{
			var anims = _tileSet?.tileAnimationFrames?.Where(a => a?.frames != null && a.frames.Count != 0).ToList() ?? new List<GMTileAnimation>();
			int count = Math.Max(1, anims.Count == 0 ? 1 : anims.Max(a => a.frames.Count));
			int tileCount = Math.Max(0, _tileSet?.tile_count ?? 0);
			var data = new List<uint>(tileCount * count);
			for (int tile = 0; tile < tileCount; ++tile)
				for (int i = 0; i < count; ++i) data.Add((uint)tile);
			foreach (var anim in anims)
			{
				if (anim.frames[0] >= tileCount) continue;
				for (int i = 0; i < count; ++i) data[(int)anim.frames[0] * count + i] = anim.frames[i % anim.frames.Count];
			}
			FrameData = data;
			SerialiseFrameCount = count;
			OnChange?.Invoke(this);
		}

		public void OnDeserialised(GMTileSet _tileSet)
		{
			if (FrameData == null || FrameData.Count == 0) RegenerateFrameData(_tileSet);
		}
	}
}

namespace SolbeTec.Resources
{
	public static class GMProjectExtensions
	{
		/// <summary>
		/// Puts a new resource into a project: under its container (a folder or the project), then
		/// into the project's storage, live. False when the container or the project refuses it
		/// (e.g. a name already in use).
		/// </summary>
		public static bool AddResourceToProject(this GMProject _project, ResourceBase _res, IResourceContainer _container, bool _isRandom = true, bool _setDirty = true)
		{
			if (_project == null || _res == null) return false;
			_container ??= _project;
			if (_container == _project)
			{
				if (!_project.AddResource(_res)) return false;
			}
			else if (!_container.AddResource(_res)) return false;
			if (_container != _project && _res.parent == null) _res.parent = _container as ResourceBase;
			_res.project = _project;
			if (!_project.AddResourceToStorage(_res, _isRandom))
			{
				_container.RemoveResource(_res);
				return false;
			}
			_res.State = ResourceState.Active;
			if (_setDirty) _res.SetDirty();
			return true;
		}
	}
}

namespace SolbeTec.Resources
{
	/// <summary>
	/// The full paths on disk of the files resources keep beside their .yy.
	/// </summary>
	public static class ResourceFilePaths
	{
		private static string ProjectDir(ResourceBase _res) => FileIO.FolderName(ProjectInfo.GetProjectPath(_res.project) ?? string.Empty);

		public static string GetFullScriptPath(this GMScript _script, string _name = null)
			=> FileIO.PathCombine(ProjectDir(_script), _script.GetDirectory(_name), _script.GetScriptPath(_name));

		public static string GetFullVertexPath(this GMShader _shader, string _name = null)
			=> FileIO.PathCombine(ProjectDir(_shader), _shader.GetDirectory(_name), _shader.GetVertexShader(_name));

		public static string GetFullFragmentPath(this GMShader _shader, string _name = null)
			=> FileIO.PathCombine(ProjectDir(_shader), _shader.GetDirectory(_name), _shader.GetFragmentShader(_name));

		public static string GetFullSoundPath(this GMSound _sound, string _name = null)
			=> FileIO.PathCombine(ProjectDir(_sound), _sound.GetDirectory(_name), _sound.GetSoundPath(_name));

		public static string GetFullNotesPath(this GMNotes _notes, string _name = null)
			=> FileIO.PathCombine(ProjectDir(_notes), _notes.GetDirectory(_name), _notes.GetNotesPath(_name));

		public static string GetFullFontTexturePath(this GMFont _font, string _name = null)
			=> FileIO.PathCombine(ProjectDir(_font), _font.GetDirectory(_name), _font.GetFontTexturePath(_name));
	}
}
