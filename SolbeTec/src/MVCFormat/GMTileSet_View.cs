using System;
using System.Collections.Generic;
using SolbeTec.MVC;
#pragma warning disable CS1591


namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// Read only view of a tile set. The one writable member is regen_tilemap, and it still honours
	/// the lock.
	/// </summary>
	public class GMTileSet_View : GMResource_View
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
		/// <summary>
		/// The new modifier hides the base member, so callers holding a GMResource_View see the
		/// base value instead.
		/// </summary>
		public new Type parentType {
			get {
				return typeof(GMResource_View);
			}
		}
		public GMResource_View parent {
			get {
				return this;
			}
		}
		public GMSprite_View spriteView {
			get {
				return objectModel.spriteView;
			}
		}
		public Guid spriteId {
			get {
				return objectModel.spriteId;
			}
		}
		public int tilewidth {
			get {
				return objectModel.tilewidth;
			}
		}
		public int tileheight {
			get {
				return objectModel.tileheight;
			}
		}
		public int tilexoff {
			get {
				return objectModel.tilexoff;
			}
		}
		public int tileyoff {
			get {
				return objectModel.tileyoff;
			}
		}
		public int tilehsep {
			get {
				return objectModel.tilehsep;
			}
		}
		public int tilevsep {
			get {
				return objectModel.tilevsep;
			}
		}
		public bool sprite_no_export {
			get {
				return objectModel.sprite_no_export;
			}
		}
		public Guid textureGroupId {
			get {
				return objectModel.textureGroupId;
			}
		}
		public int out_tilehborder {
			get {
				return objectModel.out_tilehborder;
			}
		}
		public int out_tilevborder {
			get {
				return objectModel.out_tilevborder;
			}
		}
		public int out_columns {
			get {
				return objectModel.out_columns;
			}
		}
		public int tile_count {
			get {
				return objectModel.tile_count;
			}
		}
		/// <summary>
		/// Built fresh on each read, with null entries skipped. A null model list returns null, not
		/// an empty list.
		/// </summary>
		public List<GMAutoTileSet_View> auto_tile_sets {
			get {
				if (objectModel.auto_tile_sets == null)
					return null;
				List<GMAutoTileSet_View> _list = new List<GMAutoTileSet_View>();
				foreach (GMAutoTileSet_Model _model in objectModel.auto_tile_sets)
				{
					if (_model != null)
						_list.Add(_model.view);
				}
				return _list;
			}
		}
		/// <summary>
		/// Same rules as auto_tile_sets: a new list on each read, nulls skipped, and null passed
		/// through.
		/// </summary>
		public List<GMTileAnimation_View> tile_animation_frames {
			get {
				if (objectModel.tile_animation_frames == null)
					return null;
				List<GMTileAnimation_View> _list = new List<GMTileAnimation_View>();
				foreach (GMTileAnimation_Model _model in objectModel.tile_animation_frames)
				{
					if (_model != null)
						_list.Add(_model.view);
				}
				return _list;
			}
		}
		public float tile_animation_speed {
			get {
				return objectModel.tile_animation_speed;
			}
		}
		public TileAnimation tile_animation {
			get {
				return objectModel.tile_animation;
			}
		}
		public TileMap macroPageTiles {
			get {
				return objectModel.macroPageTiles;
			}
		}
		/// <summary>
		/// The only setter on the view, so a flag to regenerate the tile map can be set from read
		/// only code, but not while the model is locked.
		/// </summary>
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

		public GMTileSet_View(GMTileSet_Model _model) : base(_model)
		{
		}

		#region Methods
		///<summary>
		///<para>Creates a new GMTileSet_View that is a clone of the model that this view accesses.</para>
		///</summary>
		public GMTileSet_View Clone()
		{
			return base.Clone() as GMTileSet_View;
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
			// _config is ignored, so the name is the same for every configuration.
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
			// This writes to the model through a view, and nothing here checks the lock before the
			// call is passed on.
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
			// Forwards unchanged. The outputs are an estimate for the given sheet size, not the
			// stored layout.
			objectModel.RetrieveOutputTextureLayout(_sw, _sh, out _columns, out _rows, out _tiles);
		}
		#endregion
	}
}
#pragma warning restore CS1591
