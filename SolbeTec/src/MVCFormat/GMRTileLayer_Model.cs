/*
 * Holds the editable state of a tile layer on top of the general layer model: parent layer and
 * tileset references, an x/y position, the tile map and two prev_ tile sizes. Every property read
 * goes through GetConfigProperty, and every accepted write goes through SetConfigProperty and then
 * a Throw_OnChange event named after the property. Because of that, one name string per property
 * ties the getter, setter, Copy and OverwriteWithModel together. Controller and view objects are
 * built on first access through CreateAccess. The lifecycle and config overrides only defer to the
 * base class, because this layer keeps no child models of its own.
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
	/// Data of a GMRTileLayer: the values its controller (GMRTileLayer_Controller) edits and its view
	/// (GMRTileLayer_View) shows.
	/// </summary>
	[DataContract]
	public class GMRTileLayer_Model : GMRLayer_Model
	{
		/// <summary>
		/// Declared new, so it hides the base type's version. The string is parsed again on every
		/// read, and the first two constructors store the result in m_mvcversion.
		/// </summary>
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// The properties read these backing fields only through GetConfigProperty. Copy and
		/// OverwriteWithModel assign them directly, which skips the lock, deleted and config
		/// handling in the setters.
		/// </summary>
		private GMRTileLayer_View m_parentLayer;
		private GMTileSet_View m_tilesetView;
		private Guid m_tilesetId;
		private int m_x;
		private int m_y;
		private TileMap m_tiles;
		private int m_prev_tilewidth;
		private int m_prev_tileheight;

		/// <summary>
		/// Built lazily: the first read calls CreateController, which stores a CreateAccess result
		/// in m_controller. The as-cast yields null rather than throwing if that object is not a
		/// GMRTileLayer_Controller. The view getter below works the same way with CreateView.
		/// </summary>
		public new GMRTileLayer_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMRTileLayer_Controller; } }
		public new GMRTileLayer_View view { get { if (m_view == null) { CreateView(); } return m_view as GMRTileLayer_View; } }

		/// <summary>
		/// Both members hide base members. parentType reports the base model type, and parent
		/// returns this same object typed as its base, not a separate parent model.
		/// </summary>
		public new Type parentType { get { return typeof(GMRLayer_Model); } }
		public new GMRLayer_Model parent { get { return this; } }

		#region Construction
		public GMRTileLayer_Model() : base()
		{
			m_modelName = "GMRTileLayer";
			m_mvcversion = LatestMVCVersion;
		}

		public GMRTileLayer_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMRTileLayer";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// The clone constructor sets only the model name. Unlike the other two constructors, it
		/// leaves m_mvcversion as the base clone constructor set it.
		/// </summary>
		public GMRTileLayer_Model(Guid _id, ModelManager _pModelManager, GMRTileLayer_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMRTileLayer";
		}

		#endregion Construction

		#region Properties
		/// <summary>
		/// Each setter does nothing while the model is locked or deleted. It also does nothing when
		/// ComparePropertyValue finds the new value equal to the current one, so re-assigning a
		/// value raises no event. Otherwise the value goes through SetConfigProperty into the field
		/// and Throw_OnChange fires with the property name. That name must match the string used in
		/// the getter, Copy and OverwriteWithModel.
		/// </summary>
		[DataMember]
		public GMRTileLayer_View parentLayer
		{
			get { return (GMRTileLayer_View)GetConfigProperty("parentLayer", m_parentLayer); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, parentLayer)) { SetConfigProperty("parentLayer", value, ref m_parentLayer); Throw_OnChange("parentLayer"); } }
		}

		[DataMember]
		public GMTileSet_View tilesetView
		{
			get { return (GMTileSet_View)GetConfigProperty("tilesetView", m_tilesetView); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tilesetView)) { SetConfigProperty("tilesetView", value, ref m_tilesetView); Throw_OnChange("tilesetView"); } }
		}

		[DataMember]
		public Guid tilesetId
		{
			get { return (Guid)GetConfigProperty("tilesetId", m_tilesetId); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tilesetId)) { SetConfigProperty("tilesetId", value, ref m_tilesetId); Throw_OnChange("tilesetId"); } }
		}

		[DataMember]
		public int x
		{
			get { return (int)GetConfigProperty("x", m_x); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, x)) { SetConfigProperty("x", value, ref m_x); Throw_OnChange("x"); } }
		}

		[DataMember]
		public int y
		{
			get { return (int)GetConfigProperty("y", m_y); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, y)) { SetConfigProperty("y", value, ref m_y); Throw_OnChange("y"); } }
		}

		[DataMember]
		public TileMap tiles
		{
			get { return (TileMap)GetConfigProperty("tiles", m_tiles); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, tiles)) { SetConfigProperty("tiles", value, ref m_tiles); Throw_OnChange("tiles"); } }
		}

		[DataMember]
		public int prev_tilewidth
		{
			get { return (int)GetConfigProperty("prev_tilewidth", m_prev_tilewidth); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, prev_tilewidth)) { SetConfigProperty("prev_tilewidth", value, ref m_prev_tilewidth); Throw_OnChange("prev_tilewidth"); } }
		}

		[DataMember]
		public int prev_tileheight
		{
			get { return (int)GetConfigProperty("prev_tileheight", m_prev_tileheight); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, prev_tileheight)) { SetConfigProperty("prev_tileheight", value, ref m_prev_tileheight); Throw_OnChange("prev_tileheight"); } }
		}

		#endregion Properties

		#region MVC Functions
		/// <summary>
		/// Runs the base copy first, then copies each field that differs and raises its event only
		/// when _sendEvents is true. If _copyModel is not a GMRTileLayer_Model, only the base part
		/// is copied. Values are assigned as they are, so reference-typed values end up shared with
		/// the source rather than cloned.
		/// </summary>
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMRTileLayer_Model copyModel = _copyModel as GMRTileLayer_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_parentLayer, copyModel.m_parentLayer)) { m_parentLayer = copyModel.m_parentLayer; if (_sendEvents) { Throw_OnChange("parentLayer"); } }
				if (!ComparePropertyValue(m_tilesetView, copyModel.m_tilesetView)) { m_tilesetView = copyModel.m_tilesetView; if (_sendEvents) { Throw_OnChange("tilesetView"); } }
				if (!ComparePropertyValue(m_tilesetId, copyModel.m_tilesetId)) { m_tilesetId = copyModel.m_tilesetId; if (_sendEvents) { Throw_OnChange("tilesetId"); } }
				if (!ComparePropertyValue(m_x, copyModel.m_x)) { m_x = copyModel.m_x; if (_sendEvents) { Throw_OnChange("x"); } }
				if (!ComparePropertyValue(m_y, copyModel.m_y)) { m_y = copyModel.m_y; if (_sendEvents) { Throw_OnChange("y"); } }
				if (!ComparePropertyValue(m_tiles, copyModel.m_tiles)) { m_tiles = copyModel.m_tiles; if (_sendEvents) { Throw_OnChange("tiles"); } }
				if (!ComparePropertyValue(m_prev_tilewidth, copyModel.m_prev_tilewidth)) { m_prev_tilewidth = copyModel.m_prev_tilewidth; if (_sendEvents) { Throw_OnChange("prev_tilewidth"); } }
				if (!ComparePropertyValue(m_prev_tileheight, copyModel.m_prev_tileheight)) { m_prev_tileheight = copyModel.m_prev_tileheight; if (_sendEvents) { Throw_OnChange("prev_tileheight"); } }
			}
		}

		/// <summary>
		/// Does the same field-by-field transfer as Copy, but raises no events. For each field that
		/// actually differed, it appends one ModelPropertyChange to _changeList so the caller can
		/// handle all changes together.
		/// </summary>
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMRTileLayer_Model copyModel = _copyModel as GMRTileLayer_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_parentLayer, copyModel.m_parentLayer)) { m_parentLayer = copyModel.m_parentLayer; _changeList.Add(new ModelPropertyChange(this, "parentLayer")); }
				if (!ComparePropertyValue(m_tilesetView, copyModel.m_tilesetView)) { m_tilesetView = copyModel.m_tilesetView; _changeList.Add(new ModelPropertyChange(this, "tilesetView")); }
				if (!ComparePropertyValue(m_tilesetId, copyModel.m_tilesetId)) { m_tilesetId = copyModel.m_tilesetId; _changeList.Add(new ModelPropertyChange(this, "tilesetId")); }
				if (!ComparePropertyValue(m_x, copyModel.m_x)) { m_x = copyModel.m_x; _changeList.Add(new ModelPropertyChange(this, "x")); }
				if (!ComparePropertyValue(m_y, copyModel.m_y)) { m_y = copyModel.m_y; _changeList.Add(new ModelPropertyChange(this, "y")); }
				if (!ComparePropertyValue(m_tiles, copyModel.m_tiles)) { m_tiles = copyModel.m_tiles; _changeList.Add(new ModelPropertyChange(this, "tiles")); }
				if (!ComparePropertyValue(m_prev_tilewidth, copyModel.m_prev_tilewidth)) { m_prev_tilewidth = copyModel.m_prev_tilewidth; _changeList.Add(new ModelPropertyChange(this, "prev_tilewidth")); }
				if (!ComparePropertyValue(m_prev_tileheight, copyModel.m_prev_tileheight)) { m_prev_tileheight = copyModel.m_prev_tileheight; _changeList.Add(new ModelPropertyChange(this, "prev_tileheight")); }
			}
		}

		/// <summary>
		/// Adds nothing to the base list, because this model holds no child models.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMRTileLayer_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMRTileLayer_View)); }

		internal override void DeleteMVCObjectReferences()
		{
			base.DeleteMVCObjectReferences();
		}

		internal override void DestroyMVCObjectReferences()
		{
			base.DestroyMVCObjectReferences();
		}

		internal override void DisposeMVCObjectReferences()
		{
			base.DisposeMVCObjectReferences();
		}

		internal override void PushConfig_Collections(string _configName)
		{
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}

		/// <summary>
		/// Empty and without a base call, so a config method passed down the model tree goes no
		/// further here. AddSubMVCDeltas below is empty in the same way.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}

		/// <summary>
		/// Hides the base Clone to return the concrete type. The cast throws InvalidCastException
		/// if base.Clone yields any other type.
		/// </summary>
		public new GMRTileLayer_Model Clone() { return (GMRTileLayer_Model)base.Clone(); }
		#endregion MVC Functions
	}

	#endregion Model
}
