/*
 * Holds the editable data of a tile set and keeps two lists of child models, auto tile sets and
 * tile animation frames, in step with it. Each scalar property reads through the active
 * configuration with GetConfigProperty and writes through SetConfigProperty. A write raises a
 * change event only when the model is unlocked, not deleted and the value really differs. Copy and
 * OverwriteWithModel take values from another tile set, one reporting changes as events and the
 * other as a change list. Most of the remaining overrides walk both child lists in the same order,
 * auto tile sets first and then animation frames, skipping null entries. That walk carries
 * registration, dirty state, configuration deltas and teardown to every child as well as to the
 * base class.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	#region Model

	/// <summary>
	/// Data of a GMTileSet: the values its controller (GMTileSet_Controller) edits and its view
	/// (GMTileSet_View) shows.
	/// </summary>
	[DataContract]
	public partial class GMTileSet_Model : GMResource_Model
	{
		/// <summary>
		/// Parsed anew on each read. The new modifier hides the base class value so tile sets carry
		/// their own version, which the first two constructors stamp on each model they build.
		/// </summary>
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// The sprite is kept both as a view reference here and as an id in m_spriteId. They are
		/// separate properties, and neither setter updates the other.
		/// </summary>
		private GMSprite_View m_spriteView;
		private Guid m_spriteId;
		private int m_tilewidth;
		private int m_tileheight;
		private int m_tilexoff;
		private int m_tileyoff;
		private int m_tilehsep;
		private int m_tilevsep;
		private bool m_sprite_no_export;
		private Guid m_textureGroupId;
		private int m_out_tilehborder;
		private int m_out_tilevborder;
		private int m_out_columns;
		private int m_tile_count;
		private float m_tile_animation_speed;
		private TileAnimation m_tile_animation;
		private TileMap m_macroPageTiles;
		private bool m_regen_tilemap;
		/// <summary>
		/// Starts as an empty list rather than null, but Copy and OverwriteWithModel set it to null
		/// when the source list is null, so every walker below checks for null before looping.
		/// </summary>
		private List<GMAutoTileSet_Model> m_auto_tile_sets = new List<GMAutoTileSet_Model>();
		/// <summary>
		/// Same rules as m_auto_tile_sets: empty at construction, null after a copy from a model
		/// whose list is null.
		/// </summary>
		private List<GMTileAnimation_Model> m_tile_animation_frames = new List<GMTileAnimation_Model>();

		/// <summary>
		/// Created on first access and cached in m_controller. The new modifier hides the base
		/// member so callers get the tile set controller type, and the as cast gives null if the
		/// created object is of another type.
		/// </summary>
		public new GMTileSet_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMTileSet_Controller; } }
		/// <summary>
		/// Same lazy pattern as controller, for the view cached in m_view.
		/// </summary>
		public new GMTileSet_View view { get { if (m_view == null) { CreateView(); } return m_view as GMTileSet_View; } }

		public new Type parentType { get { return typeof(GMResource_Model); } }
		/// <summary>
		/// Returns the model itself, while parentType names the base resource model type rather
		/// than this one.
		/// </summary>
		public new GMResource_Model parent { get { return this; } }

		#region Construction
		/// <summary>
		/// Names the model and stamps the latest version on it.
		/// </summary>
		public GMTileSet_Model() : base()
		{
			m_modelName = "GMTileSet";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// Used when an id and a model manager are supplied; sets the same name and version as the
		/// default constructor.
		/// </summary>
		public GMTileSet_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMTileSet";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// Clone constructor: only the model name is set here, and unlike the other two
		/// constructors it does not stamp LatestMVCVersion.
		/// </summary>
		public GMTileSet_Model(Guid _id, ModelManager _pModelManager, GMTileSet_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMTileSet";
		}

		#endregion Construction

		#region Properties
		/// <summary>
		/// Every scalar property follows this pattern. The getter asks GetConfigProperty, with the
		/// field as the fallback value. The setter does nothing when the model is locked or
		/// deleted, or when ComparePropertyValue finds the value equal to the current one.
		/// Otherwise it stores the value through SetConfigProperty and raises a change named after
		/// the property.
		/// </summary>
		[DataMember]
		public GMSprite_View spriteView
		{
			get { return (GMSprite_View)GetConfigProperty("spriteView", m_spriteView); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, spriteView)) { SetConfigProperty("spriteView", value, ref m_spriteView); Throw_OnChange("spriteView"); } }
		}

		[DataMember]
		public Guid spriteId
		{
			get { return (Guid)GetConfigProperty("spriteId", m_spriteId); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, spriteId)) { SetConfigProperty("spriteId", value, ref m_spriteId); Throw_OnChange("spriteId"); } }
		}

		[DataMember]
		public int tilewidth
		{
			get { return (int)GetConfigProperty("tilewidth", m_tilewidth); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tilewidth)) { SetConfigProperty("tilewidth", value, ref m_tilewidth); Throw_OnChange("tilewidth"); } }
		}

		[DataMember]
		public int tileheight
		{
			get { return (int)GetConfigProperty("tileheight", m_tileheight); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tileheight)) { SetConfigProperty("tileheight", value, ref m_tileheight); Throw_OnChange("tileheight"); } }
		}

		[DataMember]
		public int tilexoff
		{
			get { return (int)GetConfigProperty("tilexoff", m_tilexoff); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tilexoff)) { SetConfigProperty("tilexoff", value, ref m_tilexoff); Throw_OnChange("tilexoff"); } }
		}

		[DataMember]
		public int tileyoff
		{
			get { return (int)GetConfigProperty("tileyoff", m_tileyoff); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tileyoff)) { SetConfigProperty("tileyoff", value, ref m_tileyoff); Throw_OnChange("tileyoff"); } }
		}

		[DataMember]
		public int tilehsep
		{
			get { return (int)GetConfigProperty("tilehsep", m_tilehsep); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tilehsep)) { SetConfigProperty("tilehsep", value, ref m_tilehsep); Throw_OnChange("tilehsep"); } }
		}

		[DataMember]
		public int tilevsep
		{
			get { return (int)GetConfigProperty("tilevsep", m_tilevsep); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tilevsep)) { SetConfigProperty("tilevsep", value, ref m_tilevsep); Throw_OnChange("tilevsep"); } }
		}

		[DataMember]
		public bool sprite_no_export
		{
			get { return (bool)GetConfigProperty("sprite_no_export", m_sprite_no_export); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, sprite_no_export)) { SetConfigProperty("sprite_no_export", value, ref m_sprite_no_export); Throw_OnChange("sprite_no_export"); } }
		}

		[DataMember]
		public Guid textureGroupId
		{
			get { return (Guid)GetConfigProperty("textureGroupId", m_textureGroupId); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, textureGroupId)) { SetConfigProperty("textureGroupId", value, ref m_textureGroupId); Throw_OnChange("textureGroupId"); } }
		}

		[DataMember]
		public int out_tilehborder
		{
			get { return (int)GetConfigProperty("out_tilehborder", m_out_tilehborder); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, out_tilehborder)) { SetConfigProperty("out_tilehborder", value, ref m_out_tilehborder); Throw_OnChange("out_tilehborder"); } }
		}

		[DataMember]
		public int out_tilevborder
		{
			get { return (int)GetConfigProperty("out_tilevborder", m_out_tilevborder); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, out_tilevborder)) { SetConfigProperty("out_tilevborder", value, ref m_out_tilevborder); Throw_OnChange("out_tilevborder"); } }
		}

		[DataMember]
		public int out_columns
		{
			get { return (int)GetConfigProperty("out_columns", m_out_columns); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, out_columns)) { SetConfigProperty("out_columns", value, ref m_out_columns); Throw_OnChange("out_columns"); } }
		}

		/// <summary>
		/// Stored as given; nothing here checks it against the sprite, the tile size or the
		/// out_columns value.
		/// </summary>
		[DataMember]
		public int tile_count
		{
			get { return (int)GetConfigProperty("tile_count", m_tile_count); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tile_count)) { SetConfigProperty("tile_count", value, ref m_tile_count); Throw_OnChange("tile_count"); } }
		}

		[DataMember]
		public float tile_animation_speed
		{
			get { return (float)GetConfigProperty("tile_animation_speed", m_tile_animation_speed); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tile_animation_speed)) { SetConfigProperty("tile_animation_speed", value, ref m_tile_animation_speed); Throw_OnChange("tile_animation_speed"); } }
		}

		[DataMember]
		public TileAnimation tile_animation
		{
			get { return (TileAnimation)GetConfigProperty("tile_animation", m_tile_animation); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tile_animation)) { SetConfigProperty("tile_animation", value, ref m_tile_animation); Throw_OnChange("tile_animation"); } }
		}

		[DataMember]
		public TileMap macroPageTiles
		{
			get { return (TileMap)GetConfigProperty("macroPageTiles", m_macroPageTiles); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, macroPageTiles)) { SetConfigProperty("macroPageTiles", value, ref m_macroPageTiles); Throw_OnChange("macroPageTiles"); } }
		}

		[DataMember]
		public bool regen_tilemap
		{
			get { return (bool)GetConfigProperty("regen_tilemap", m_regen_tilemap); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, regen_tilemap)) { SetConfigProperty("regen_tilemap", value, ref m_regen_tilemap); Throw_OnChange("regen_tilemap"); } }
		}

		/// <summary>
		/// Unlike the scalar setters, the list setters skip the equality check, so assigning even
		/// the same list raises an auto_tile_sets change while the model is unlocked and not
		/// deleted.
		/// </summary>
		[DataMember]
		public List<GMAutoTileSet_Model> auto_tile_sets
		{
			get { return (List<GMAutoTileSet_Model>)GetConfigProperty("auto_tile_sets", m_auto_tile_sets); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("auto_tile_sets", value, ref m_auto_tile_sets); Throw_OnChange("auto_tile_sets"); } }
		}

		/// <summary>
		/// Same rule as auto_tile_sets: every permitted assignment raises a tile_animation_frames
		/// change.
		/// </summary>
		[DataMember]
		public List<GMTileAnimation_Model> tile_animation_frames
		{
			get { return (List<GMTileAnimation_Model>)GetConfigProperty("tile_animation_frames", m_tile_animation_frames); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("tile_animation_frames", value, ref m_tile_animation_frames); Throw_OnChange("tile_animation_frames"); } }
		}

		#endregion Properties

		#region MVC Functions
		/// <summary>
		/// The base class is copied first. Then each scalar is copied only when it differs from the
		/// source, and its event is raised only then and only when _sendEvents is true.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMTileSet_Model copyModel = _copyModel as GMTileSet_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_spriteView, copyModel.m_spriteView)) { m_spriteView = copyModel.m_spriteView; if (_sendEvents) { Throw_OnChange("spriteView"); } }
				if (!ComparePropertyValue(m_spriteId, copyModel.m_spriteId)) { m_spriteId = copyModel.m_spriteId; if (_sendEvents) { Throw_OnChange("spriteId"); } }
				if (!ComparePropertyValue(m_tilewidth, copyModel.m_tilewidth)) { m_tilewidth = copyModel.m_tilewidth; if (_sendEvents) { Throw_OnChange("tilewidth"); } }
				if (!ComparePropertyValue(m_tileheight, copyModel.m_tileheight)) { m_tileheight = copyModel.m_tileheight; if (_sendEvents) { Throw_OnChange("tileheight"); } }
				if (!ComparePropertyValue(m_tilexoff, copyModel.m_tilexoff)) { m_tilexoff = copyModel.m_tilexoff; if (_sendEvents) { Throw_OnChange("tilexoff"); } }
				if (!ComparePropertyValue(m_tileyoff, copyModel.m_tileyoff)) { m_tileyoff = copyModel.m_tileyoff; if (_sendEvents) { Throw_OnChange("tileyoff"); } }
				if (!ComparePropertyValue(m_tilehsep, copyModel.m_tilehsep)) { m_tilehsep = copyModel.m_tilehsep; if (_sendEvents) { Throw_OnChange("tilehsep"); } }
				if (!ComparePropertyValue(m_tilevsep, copyModel.m_tilevsep)) { m_tilevsep = copyModel.m_tilevsep; if (_sendEvents) { Throw_OnChange("tilevsep"); } }
				if (!ComparePropertyValue(m_sprite_no_export, copyModel.m_sprite_no_export)) { m_sprite_no_export = copyModel.m_sprite_no_export; if (_sendEvents) { Throw_OnChange("sprite_no_export"); } }
				if (!ComparePropertyValue(m_textureGroupId, copyModel.m_textureGroupId)) { m_textureGroupId = copyModel.m_textureGroupId; if (_sendEvents) { Throw_OnChange("textureGroupId"); } }
				if (!ComparePropertyValue(m_out_tilehborder, copyModel.m_out_tilehborder)) { m_out_tilehborder = copyModel.m_out_tilehborder; if (_sendEvents) { Throw_OnChange("out_tilehborder"); } }
				if (!ComparePropertyValue(m_out_tilevborder, copyModel.m_out_tilevborder)) { m_out_tilevborder = copyModel.m_out_tilevborder; if (_sendEvents) { Throw_OnChange("out_tilevborder"); } }
				if (!ComparePropertyValue(m_out_columns, copyModel.m_out_columns)) { m_out_columns = copyModel.m_out_columns; if (_sendEvents) { Throw_OnChange("out_columns"); } }
				if (!ComparePropertyValue(m_tile_count, copyModel.m_tile_count)) { m_tile_count = copyModel.m_tile_count; if (_sendEvents) { Throw_OnChange("tile_count"); } }
				if (!ComparePropertyValue(m_tile_animation_speed, copyModel.m_tile_animation_speed)) { m_tile_animation_speed = copyModel.m_tile_animation_speed; if (_sendEvents) { Throw_OnChange("tile_animation_speed"); } }
				if (!ComparePropertyValue(m_tile_animation, copyModel.m_tile_animation)) { m_tile_animation = copyModel.m_tile_animation; if (_sendEvents) { Throw_OnChange("tile_animation"); } }
				if (!ComparePropertyValue(m_macroPageTiles, copyModel.m_macroPageTiles)) { m_macroPageTiles = copyModel.m_macroPageTiles; if (_sendEvents) { Throw_OnChange("macroPageTiles"); } }
				if (!ComparePropertyValue(m_regen_tilemap, copyModel.m_regen_tilemap)) { m_regen_tilemap = copyModel.m_regen_tilemap; if (_sendEvents) { Throw_OnChange("regen_tilemap"); } }
				// The child lists are deep copied: each non-null child is cloned, so this model
				// never shares children with the source. A null entry stays null, and a null
				// source list leaves this list null. The change event is raised even when nothing
				// differed.
				m_auto_tile_sets = copyModel.m_auto_tile_sets?.ConvertAll(_m => _m != null ? (GMAutoTileSet_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("auto_tile_sets"); }
				// Same deep copy as auto tile sets, cloning each non-null animation frame.
				m_tile_animation_frames = copyModel.m_tile_animation_frames?.ConvertAll(_m => _m != null ? (GMTileAnimation_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("tile_animation_frames"); }
			}
		}

		/// <summary>
		/// Same field-by-field rule as Copy, but each change is appended to _changeList as a
		/// ModelPropertyChange instead of being raised as an event.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMTileSet_Model copyModel = _copyModel as GMTileSet_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_spriteView, copyModel.m_spriteView)) { m_spriteView = copyModel.m_spriteView; _changeList.Add(new ModelPropertyChange(this, "spriteView")); }
				if (!ComparePropertyValue(m_spriteId, copyModel.m_spriteId)) { m_spriteId = copyModel.m_spriteId; _changeList.Add(new ModelPropertyChange(this, "spriteId")); }
				if (!ComparePropertyValue(m_tilewidth, copyModel.m_tilewidth)) { m_tilewidth = copyModel.m_tilewidth; _changeList.Add(new ModelPropertyChange(this, "tilewidth")); }
				if (!ComparePropertyValue(m_tileheight, copyModel.m_tileheight)) { m_tileheight = copyModel.m_tileheight; _changeList.Add(new ModelPropertyChange(this, "tileheight")); }
				if (!ComparePropertyValue(m_tilexoff, copyModel.m_tilexoff)) { m_tilexoff = copyModel.m_tilexoff; _changeList.Add(new ModelPropertyChange(this, "tilexoff")); }
				if (!ComparePropertyValue(m_tileyoff, copyModel.m_tileyoff)) { m_tileyoff = copyModel.m_tileyoff; _changeList.Add(new ModelPropertyChange(this, "tileyoff")); }
				if (!ComparePropertyValue(m_tilehsep, copyModel.m_tilehsep)) { m_tilehsep = copyModel.m_tilehsep; _changeList.Add(new ModelPropertyChange(this, "tilehsep")); }
				if (!ComparePropertyValue(m_tilevsep, copyModel.m_tilevsep)) { m_tilevsep = copyModel.m_tilevsep; _changeList.Add(new ModelPropertyChange(this, "tilevsep")); }
				if (!ComparePropertyValue(m_sprite_no_export, copyModel.m_sprite_no_export)) { m_sprite_no_export = copyModel.m_sprite_no_export; _changeList.Add(new ModelPropertyChange(this, "sprite_no_export")); }
				if (!ComparePropertyValue(m_textureGroupId, copyModel.m_textureGroupId)) { m_textureGroupId = copyModel.m_textureGroupId; _changeList.Add(new ModelPropertyChange(this, "textureGroupId")); }
				if (!ComparePropertyValue(m_out_tilehborder, copyModel.m_out_tilehborder)) { m_out_tilehborder = copyModel.m_out_tilehborder; _changeList.Add(new ModelPropertyChange(this, "out_tilehborder")); }
				if (!ComparePropertyValue(m_out_tilevborder, copyModel.m_out_tilevborder)) { m_out_tilevborder = copyModel.m_out_tilevborder; _changeList.Add(new ModelPropertyChange(this, "out_tilevborder")); }
				if (!ComparePropertyValue(m_out_columns, copyModel.m_out_columns)) { m_out_columns = copyModel.m_out_columns; _changeList.Add(new ModelPropertyChange(this, "out_columns")); }
				if (!ComparePropertyValue(m_tile_count, copyModel.m_tile_count)) { m_tile_count = copyModel.m_tile_count; _changeList.Add(new ModelPropertyChange(this, "tile_count")); }
				if (!ComparePropertyValue(m_tile_animation_speed, copyModel.m_tile_animation_speed)) { m_tile_animation_speed = copyModel.m_tile_animation_speed; _changeList.Add(new ModelPropertyChange(this, "tile_animation_speed")); }
				if (!ComparePropertyValue(m_tile_animation, copyModel.m_tile_animation)) { m_tile_animation = copyModel.m_tile_animation; _changeList.Add(new ModelPropertyChange(this, "tile_animation")); }
				if (!ComparePropertyValue(m_macroPageTiles, copyModel.m_macroPageTiles)) { m_macroPageTiles = copyModel.m_macroPageTiles; _changeList.Add(new ModelPropertyChange(this, "macroPageTiles")); }
				if (!ComparePropertyValue(m_regen_tilemap, copyModel.m_regen_tilemap)) { m_regen_tilemap = copyModel.m_regen_tilemap; _changeList.Add(new ModelPropertyChange(this, "regen_tilemap")); }
				// Unlike Copy, only the list is new here. It holds the same child model objects as
				// the source, so both models share those children afterwards. An entry for each
				// list is always added to _changeList.
				m_auto_tile_sets = copyModel.m_auto_tile_sets != null ? new List<GMAutoTileSet_Model>(copyModel.m_auto_tile_sets) : null; _changeList.Add(new ModelPropertyChange(this, "auto_tile_sets"));
				m_tile_animation_frames = copyModel.m_tile_animation_frames != null ? new List<GMTileAnimation_Model>(copyModel.m_tile_animation_frames) : null; _changeList.Add(new ModelPropertyChange(this, "tile_animation_frames"));
			}
		}

		/// <summary>
		/// Extends the base list depth first: each non-null child is followed directly by its own
		/// sub-models, auto tile sets before animation frames. For example, one auto tile set and
		/// two frames give the base entries, then the set and whatever it returns, then frame one
		/// and its sub-models, then frame two and its sub-models.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			if (m_auto_tile_sets != null) { foreach (GMAutoTileSet_Model subModel in m_auto_tile_sets) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			if (m_tile_animation_frames != null) { foreach (GMTileAnimation_Model subModel in m_tile_animation_frames) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			return submodels;
		}

		/// <summary>
		/// Called by the lazy controller getter; the object from CreateAccess is cached in
		/// m_controller.
		/// </summary>
		protected override void CreateController() { m_controller = CreateAccess(typeof(GMTileSet_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMTileSet_View)); }

		/// <summary>
		/// Deletes every non-null child before the base class clears its own references, walking
		/// the live lists directly.
		/// </summary>
		internal override void DeleteMVCObjectReferences()
		{
			if (m_auto_tile_sets != null) { foreach (GMAutoTileSet_Model subModel in m_auto_tile_sets) { if (subModel != null) { subModel.Delete(); } } }
			if (m_tile_animation_frames != null) { foreach (GMTileAnimation_Model subModel in m_tile_animation_frames) { if (subModel != null) { subModel.Delete(); } } }
			base.DeleteMVCObjectReferences();
		}

		internal override void DestroyMVCObjectReferences()
		{
			// Destroy walks a copy of each list, so the loop goes on even if destroying a child
			// removes it from the live list. A foreach over the live list would throw if the list
			// changed during the loop.
			if (m_auto_tile_sets != null) { foreach (GMAutoTileSet_Model subModel in new List<GMAutoTileSet_Model>(m_auto_tile_sets)) { if (subModel != null) { subModel.Destroy(); } } }
			if (m_tile_animation_frames != null) { foreach (GMTileAnimation_Model subModel in new List<GMTileAnimation_Model>(m_tile_animation_frames)) { if (subModel != null) { subModel.Destroy(); } } }
			base.DestroyMVCObjectReferences();
		}

		internal override void DisposeMVCObjectReferences()
		{
			// Dispose uses the same snapshot of each list as Destroy, then lets the base dispose
			// its own references.
			if (m_auto_tile_sets != null) { foreach (GMAutoTileSet_Model subModel in new List<GMAutoTileSet_Model>(m_auto_tile_sets)) { if (subModel != null) { subModel.Dispose(); } } }
			if (m_tile_animation_frames != null) { foreach (GMTileAnimation_Model subModel in new List<GMTileAnimation_Model>(m_tile_animation_frames)) { if (subModel != null) { subModel.Dispose(); } } }
			base.DisposeMVCObjectReferences();
		}

		/// <summary>
		/// Saved list changes for the named configuration, if a delta exists for it, are put back
		/// onto both child lists before the base class switches configuration. The fields are
		/// passed directly, so the stored lists are used rather than the values the properties
		/// would resolve.
		/// </summary>
		internal override void PushConfig_Collections(string _configName)
		{
			ConfigDelta config;
			if (ConfigDeltas.TryGetValue(_configName, out config))
			{
				config.RestoreListChanges(m_auto_tile_sets, "auto_tile_sets");
				config.RestoreListChanges(m_tile_animation_frames, "tile_animation_frames");
			}
			base.PushConfig_Collections(_configName);
		}

		/// <summary>
		/// Records the list changes of both children into the delta on top of the stack without
		/// removing it, so the base pop still finds it there. With an empty stack the recording is
		/// skipped, but the base is still called.
		/// </summary>
		internal override void PopConfig_Collections()
		{
			if (ConfigStack.Count > 0)
			{
				ConfigDelta config = ConfigStack.Peek();
				config.EnumerateListChanges(m_auto_tile_sets, "auto_tile_sets");
				config.EnumerateListChanges(m_tile_animation_frames, "tile_animation_frames");
			}
			base.PopConfig_Collections();
		}

		/// <summary>
		/// Adds the name of each child list that holds delta changes for _configName to the names
		/// found by the base; a list with none is left out.
		/// </summary>
		protected override List<string> CollectionsWithDeltaChanges(string _configName)
		{
			List<string> fieldNames = base.CollectionsWithDeltaChanges(_configName);
			if (ListHasDeltaChanges(m_auto_tile_sets, _configName)) { fieldNames.Add("auto_tile_sets"); }
			if (ListHasDeltaChanges(m_tile_animation_frames, _configName)) { fieldNames.Add("tile_animation_frames"); }
			return fieldNames;
		}

		/// <summary>
		/// Invokes the given method by reflection on every non-null child with the same arguments.
		/// This way a configuration call made on the tile set reaches each auto tile set and
		/// animation frame. The tile set itself is not invoked here.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
			if (m_auto_tile_sets != null) { foreach (GMAutoTileSet_Model subModel in m_auto_tile_sets) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
			if (m_tile_animation_frames != null) { foreach (GMTileAnimation_Model subModel in m_tile_animation_frames) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
		}

		/// <summary>
		/// Each non-null child merges its own deltas into the one shared dictionary passed in,
		/// keyed by string and then by Guid.
		/// </summary>
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
			if (m_auto_tile_sets != null) { foreach (GMAutoTileSet_Model subModel in m_auto_tile_sets) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
			if (m_tile_animation_frames != null) { foreach (GMTileAnimation_Model subModel in m_tile_animation_frames) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
		}

		/// <summary>
		/// Clears the named configuration's delta on every non-null child before the base clears
		/// its own.
		/// </summary>
		protected override void ClearSubMVCConfigDeltas(string _config)
		{
			if (m_auto_tile_sets != null) { foreach (GMAutoTileSet_Model subModel in m_auto_tile_sets) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			if (m_tile_animation_frames != null) { foreach (GMTileAnimation_Model subModel in m_tile_animation_frames) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			base.ClearSubMVCConfigDeltas(_config);
		}

		/// <summary>
		/// Stops at the first dirty child and returns true. Auto tile sets are checked before
		/// frames, and the base is asked only when no child is dirty.
		/// </summary>
		protected override bool CheckSubMVCDirty()
		{
			if (m_auto_tile_sets != null) { foreach (GMAutoTileSet_Model subModel in m_auto_tile_sets) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			if (m_tile_animation_frames != null) { foreach (GMTileAnimation_Model subModel in m_tile_animation_frames) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			return base.CheckSubMVCDirty();
		}

		/// <summary>
		/// Passes the same flag to every non-null child, with true as the second argument, then
		/// sets the base state.
		/// </summary>
		protected override void SetSubMVCDirty(bool _dirty)
		{
			if (m_auto_tile_sets != null) { foreach (GMAutoTileSet_Model subModel in m_auto_tile_sets) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			if (m_tile_animation_frames != null) { foreach (GMTileAnimation_Model subModel in m_tile_animation_frames) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			base.SetSubMVCDirty(_dirty);
		}

		/// <summary>
		/// Registers each non-null child with the model manager, then its own sub-models, so nested
		/// children are registered right after their parent. When ModelManager is null the
		/// registration call is skipped, but the recursion into children still runs.
		/// </summary>
		public override void RegisterSubMVCModels()
		{
			if (m_auto_tile_sets != null) { foreach (GMAutoTileSet_Model subModel in m_auto_tile_sets) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			if (m_tile_animation_frames != null) { foreach (GMTileAnimation_Model subModel in m_tile_animation_frames) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			base.RegisterSubMVCModels();
		}

		/// <summary>
		/// Same walk as RegisterSubMVCModels, using ReregisterObject for each non-null child.
		/// </summary>
		internal override void ReregisterSubMVCModels()
		{
			if (m_auto_tile_sets != null) { foreach (GMAutoTileSet_Model subModel in m_auto_tile_sets) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			if (m_tile_animation_frames != null) { foreach (GMTileAnimation_Model subModel in m_tile_animation_frames) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			base.ReregisterSubMVCModels();
		}

		/// <summary>
		/// Finalises every non-null child before the base finalises this model.
		/// </summary>
		public override void Finalise()
		{
			if (m_auto_tile_sets != null) { foreach (GMAutoTileSet_Model subModel in m_auto_tile_sets) { if (subModel != null) { subModel.Finalise(); } } }
			if (m_tile_animation_frames != null) { foreach (GMTileAnimation_Model subModel in m_tile_animation_frames) { if (subModel != null) { subModel.Finalise(); } } }
			base.Finalise();
		}

		/// <summary>
		/// The cast throws if the base clone is not a tile set model. The auto tile set's Clone
		/// uses as instead and would return null.
		/// </summary>
		public new GMTileSet_Model Clone() { return (GMTileSet_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
