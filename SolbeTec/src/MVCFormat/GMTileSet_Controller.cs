using System;
using System.Collections.Generic;
using SolbeTec.MVC;
using SolbeTec.Inspector;
#pragma warning disable CS1591


namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// Controller for a tile set: edits go through the model only while it is not locked, and a
	/// rejected edit is dropped silently with no error.
	/// </summary>
	[InspectableAttribute("GMTileSet", null, 1429, IsLocalised = false)]
	public class GMTileSet_Controller : GMResource_Controller
	{
		/// <summary>
		/// The cast gives null if the wrapped object is not a GMTileSet_Model, and every member
		/// below would then throw on use.
		/// </summary>
		GMTileSet_Model objectModel {
			get {
				return m_pObject as GMTileSet_Model;
			}
		}
		internal override Type ModelType {
			get {
				return typeof(GMTileSet_Model);
			}
		}
		public GMTileSet_View view {
			get {
				return m_pObject.view as GMTileSet_View;
			}
		}
		/// <summary>
		/// The new modifier hides the base member, so code holding this as a GMResource_Controller
		/// sees the base value instead.
		/// </summary>
		public new Type parentType {
			get {
				return typeof(GMResource_Controller);
			}
		}
		/// <summary>
		/// Returns this same object typed as its base, not a separate parent instance.
		/// </summary>
		public GMResource_Controller parent {
			get {
				return this;
			}
		}
		[InspectableAttribute("spriteView", "Inspector_Tooltip_spriteView", 1458, IsLocalised = false)]
		public GMSprite_View spriteView {
			get {
				return objectModel.spriteView;
			}
			set {
				if (!objectModel.locked)
				{
					objectModel.spriteView = value;
				}
			}
		}
		[InspectableAttribute("spriteId", "Inspector_Tooltip_spriteId", 1468, IsLocalised = false)]
		public Guid spriteId {
			get {
				return objectModel.spriteId;
			}
			set {
				if (!objectModel.locked)
				{
					objectModel.spriteId = value;
				}
			}
		}		[LocalisedRange(1, 99999, LocaliseErrorMessage="Validate_Range")]
		[InspectableAttribute("tilewidth", "Inspector_Tooltip_tilewidth", 1479, IsLocalised = false)]
		public int tilewidth {
			get {
				return objectModel.tilewidth;
			}
			set {
				// The lock is checked first, so validation never runs on a locked model. Only
				// values from 1 to 99999 pass the range on this property.
				if (!objectModel.locked && Validation.Validate<int>(value, GetType().GetProperty("tilewidth"), m_pObject, true) == true)
				{
					objectModel.tilewidth = value;
				}
			}
		}
		[LocalisedRange(1, 99999, LocaliseErrorMessage="Validate_Range")]
		[InspectableAttribute("tileheight", "Inspector_Tooltip_tileheight", 1490, IsLocalised = false)]
		public int tileheight {
			get {
				return objectModel.tileheight;
			}
			set {
				// Same rule as tilewidth: the lock is checked first, then the value must be in 1
				// to 99999, or the edit is dropped.
				if (!objectModel.locked && Validation.Validate<int>(value, GetType().GetProperty("tileheight"), m_pObject, true) == true)
				{
					objectModel.tileheight = value;
				}
			}
		}
		/// <summary>
		/// Offsets and separations have no range attribute, so zero and negative values are stored
		/// as given.
		/// </summary>
		[InspectableAttribute("tilexoff", "Inspector_Tooltip_tilexoff", 1500, IsLocalised = false)]
		public int tilexoff {
			get {
				return objectModel.tilexoff;
			}
			set {
				if (!objectModel.locked)
				{
					objectModel.tilexoff = value;
				}
			}
		}
		[InspectableAttribute("tileyoff", "Inspector_Tooltip_tileyoff", 1510, IsLocalised = false)]
		public int tileyoff {
			get {
				return objectModel.tileyoff;
			}
			set {
				if (!objectModel.locked)
				{
					objectModel.tileyoff = value;
				}
			}
		}
		[InspectableAttribute("tilehsep", "Inspector_Tooltip_tilehsep", 1520, IsLocalised = false)]
		public int tilehsep {
			get {
				return objectModel.tilehsep;
			}
			set {
				if (!objectModel.locked)
				{
					objectModel.tilehsep = value;
				}
			}
		}
		[InspectableAttribute("tilevsep", "Inspector_Tooltip_tilevsep", 1530, IsLocalised = false)]
		public int tilevsep {
			get {
				return objectModel.tilevsep;
			}
			set {
				if (!objectModel.locked)
				{
					objectModel.tilevsep = value;
				}
			}
		}
		[InspectableAttribute("sprite_no_export", "Inspector_Tooltip_sprite_no_export", 1540, IsLocalised = false)]
		public bool sprite_no_export {
			get {
				return objectModel.sprite_no_export;
			}
			set {
				if (!objectModel.locked)
				{
					objectModel.sprite_no_export = value;
				}
			}
		}
		[InspectableAttribute("textureGroupId", "Inspector_Tooltip_textureGroupId", 1550, IsLocalised = false)]
		public Guid textureGroupId {
			get {
				return objectModel.textureGroupId;
			}
			set {
				if (!objectModel.locked)
				{
					objectModel.textureGroupId = value;
				}
			}
		}
		[InspectableAttribute("out_tilehborder", "Inspector_Tooltip_out_tilehborder", 1560, IsLocalised = false)]
		public int out_tilehborder {
			get {
				return objectModel.out_tilehborder;
			}
			set {
				if (!objectModel.locked)
				{
					objectModel.out_tilehborder = value;
				}
			}
		}
		[InspectableAttribute("out_tilevborder", "Inspector_Tooltip_out_tilevborder", 1570, IsLocalised = false)]
		public int out_tilevborder {
			get {
				return objectModel.out_tilevborder;
			}
			set {
				if (!objectModel.locked)
				{
					objectModel.out_tilevborder = value;
				}
			}
		}
		[InspectableAttribute("out_columns", "Inspector_Tooltip_out_columns", 1580, IsLocalised = false)]
		public int out_columns {
			get {
				return objectModel.out_columns;
			}
			set {
				if (!objectModel.locked)
				{
					objectModel.out_columns = value;
				}
			}
		}
		/// <summary>
		/// Read only here: the tile count is only changed through the model, for example by
		/// UpdateGeneratedTileMap.
		/// </summary>
		[InspectableAttribute("tile_count", "Inspector_Tooltip_tile_count", 1590, IsLocalised = false)]
		public int tile_count {
			get {
				return objectModel.tile_count;
			}
		}
		[InspectableAttribute("auto_tile_sets", "Inspector_Tooltip_auto_tile_sets", 1599, IsLocalised = false)]
		public List<GMAutoTileSet_Controller> auto_tile_sets {
			// A null model list stays null, so callers must tell "no list" apart from an empty
			// one.
			get {
				if (objectModel.auto_tile_sets == null)
					return null;
				// A new list is built on each read. Adding to or removing from it leaves the model
				// unchanged; assign the property to store changes.
				List<GMAutoTileSet_Controller> _list = new List<GMAutoTileSet_Controller>();
				foreach (GMAutoTileSet_Model _model in objectModel.auto_tile_sets)
				{
					// Null entries are skipped, so this list can be shorter than the model list,
					// and its indices need not match.
					if (_model != null)
						_list.Add(_model.controller);
				}
				return _list;
			}
			set {
				if (!objectModel.locked)
				{
					// Assigning null clears the collection rather than emptying it.
					if (value == null) {
						objectModel.auto_tile_sets = null;
						return;
					}
					List<GMAutoTileSet_Model> _list = new List<GMAutoTileSet_Model>();
					// Each controller is resolved back to its model by id. If the lookup finds
					// nothing, whatever it returns is stored in that slot, and the getter then
					// skips null entries.
					foreach (GMAutoTileSet_Controller _item in value)
						_list.Add(m_pObject.ModelManager.FindObject<GMAutoTileSet_Model>(_item.id));
					objectModel.auto_tile_sets = _list;
				}
			}
		}
		[InspectableAttribute("tile_animation_frames", "Inspector_Tooltip_tile_animation_frames", 1609, IsLocalised = false)]
		public List<GMTileAnimation_Controller> tile_animation_frames {
			get {
				if (objectModel.tile_animation_frames == null)
					return null;
				List<GMTileAnimation_Controller> _list = new List<GMTileAnimation_Controller>();
				foreach (GMTileAnimation_Model _model in objectModel.tile_animation_frames)
				{
					if (_model != null)
						_list.Add(_model.controller);
				}
				return _list;
			}
			set {
				if (!objectModel.locked)
				{
					if (value == null) {
						objectModel.tile_animation_frames = null;
						return;
					}
					List<GMTileAnimation_Model> _list = new List<GMTileAnimation_Model>();
					// Frames are resolved by id the same way as auto tile sets; the order of the
					// given list is kept.
					foreach (GMTileAnimation_Controller _item in value)
						_list.Add(m_pObject.ModelManager.FindObject<GMTileAnimation_Model>(_item.id));
					objectModel.tile_animation_frames = _list;
				}
			}
		}
		[InspectableAttribute("tile_animation_speed", "Inspector_Tooltip_tile_animation_speed", 1619, IsLocalised = false)]
		public float tile_animation_speed {
			get {
				return objectModel.tile_animation_speed;
			}
			set {
				if (!objectModel.locked)
				{
					objectModel.tile_animation_speed = value;
				}
			}
		}
		/// <summary>
		/// No setter: the animation data is only reachable through the model.
		/// </summary>
		[InspectableAttribute("tile_animation", "Inspector_Tooltip_tile_animation", 1629, IsLocalised = false)]
		public TileAnimation tile_animation {
			get {
				return objectModel.tile_animation;
			}
		}
		[InspectableAttribute("macroPageTiles", "Inspector_Tooltip_macroPageTiles", 1638, IsLocalised = false)]
		public TileMap macroPageTiles {
			get {
				return objectModel.macroPageTiles;
			}
			set {
				if (!objectModel.locked)
				{
					objectModel.macroPageTiles = value;
				}
			}
		}
		[InspectableAttribute("regen_tilemap", "Inspector_Tooltip_regen_tilemap", 1648, IsLocalised = false)]
		public bool regen_tilemap {
			get {
				return objectModel.regen_tilemap;
			}
			set {
				if (!objectModel.locked)
				{
					objectModel.regen_tilemap = value;
				}
			}
		}

		public GMTileSet_Controller(GMTileSet_Model _model) : base(_model)
		{
		}

		#region Methods
		///<summary>
		///<para>Creates a new GMTileSet_Controller that is a clone of the model that this controller accesses.</para>
		///</summary>
		public GMTileSet_Controller Clone()
		{
			return base.Clone() as GMTileSet_Controller;
		}

		internal void PatchProperty(string _property, params object[] _args)
		{
			objectModel.PatchProperty(_property, _args);
		}

		///<summary>
		///<para>Determines if this tileset should use the generated tilemap, or an externally managed tile map.</para>
		///</summary>
		public bool UseGeneratedTileMap()
		{
			return objectModel.UseGeneratedTileMap();
		}

		///<summary>
		///<para>Returns the name of the generated tilemap page item.</para>
		///</summary>
		public string GeneratedTileMap(string _config = null)
		{
			// The _config argument is not passed on, so the result is the same for every
			// configuration.
			return objectModel.GeneratedTileMap();
		}

		///<summary>
		///<para>Updates the macroPageTiles as a generated output for this tile set.</para>
		///<param name="_width">The width of the resulting tilemap and texture.</param>
		///<param name="_height">The height of the resulting tilemap and texture.</param>
		///<param name="_data">The data that represents each tile to display (or 0xFFFFFFFF for no tile)</param>
		///<param name="_tileCount">The amount of valid tiles (or data that will be used for tiles)</param>
		///</summary>
		public void UpdateGeneratedTileMap(int _width, int _height, uint[] _data, int _tileCount)
		{
			// Each entry in _data is a tile value, or 0xFFFFFFFF for an empty cell. _tileCount
			// says how many tiles are valid.
			objectModel.UpdateGeneratedTileMap(_width, _height, _data, _tileCount);
		}

		///<summary>
		///<para>Regenerates the tilemap for a tilesheet.</para>
		///<para>This reloads the pre-generated texture or fills in according to the tilemap text dialog</para>
		///</summary>
		public void ReloadGeneratedTileMap()
		{
			objectModel.ReloadGeneratedTileMap();
		}

		///<summary>
		///<para>Retrieves an approximation of the output texture (columns/row/tiles) for a given size of spritesheet</para>
		///</summary>
		///<returns>The approximated output layout if the sprite is being generated</para>
		///</returns>
		///<param name="sw">The width of the sprite sheet</param>
		///<param name="sh">The height of the sprite sheet</param>
		///<param name="columns">The number of columns that would be generated</param>
		///<param name="rows">The number of rows that would be generated</param>
		///<param name="tiles">The number of tiles that would be generated</param>
		public void RetrieveOutputTextureLayout(int _sw, int _sh, out int _columns, out int _rows, out int _tiles)
		{
			// Forwards to the model. For example, a 256x128 sheet gives the columns, rows and tile
			// count the model would produce.
			objectModel.RetrieveOutputTextureLayout(_sw, _sh, out _columns, out _rows, out _tiles);
		}
		#endregion
	}
}
#pragma warning restore CS1591
