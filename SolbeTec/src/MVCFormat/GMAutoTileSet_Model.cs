using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec;
using SolbeTec.MVC;
using System.Reflection;
using System.Runtime.Serialization;

#pragma warning disable CS1591

namespace SolbeTec.MVCFormat
{
	#region GMAutoTileSet_Model
	/// <summary>
	/// Auto tile set: a named list of tile indices. Its length sets the auto tile type.
	/// </summary>
	[DataContract]
	public class GMAutoTileSet_Model : ModelBase
	{
		/// A reference to the owner tileset object
        public GMTileSet_Model m_ownerTileSet = null;

/// <summary>
		/// The latest version of the model to use when creating new objects
		/// </summary>
		internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }		public GMAutoTileSet_Controller controller {
			get {
				if (m_controller == null)
					CreateController();
				return m_controller as GMAutoTileSet_Controller;
			}
		}
		public GMAutoTileSet_View view {
			get {
				if (m_view == null)
					CreateView();
				return m_view as GMAutoTileSet_View;
			}
		}
		public Type parentType { get { return typeof(ModelBase); } }
		public ModelBase parent { get { return this; } }
		[DataMember]
		public string name
		{
			get
			{
				return (string)GetConfigProperty("name", m_name);
			}
			set
			{
				if (!this.m_locked && !this.m_deleted) {
					if(!ComparePropertyValue(value, name)) {
						SetConfigProperty<string>("name", value, ref m_name);
						Throw_OnChange("name");
					}
				}
			}
		}
		[DataMember]
		public List<uint> tiles
		{
			get
			{
				return (List<uint>)GetConfigProperty("tiles", m_tiles);
			}
			set
			{
				if (!this.m_locked && !this.m_deleted) {
					// No equality check here, so every assignment raises a "tiles" change.
					SetConfigProperty<List<uint>>("tiles", value, ref m_tiles);
					Throw_OnChange("tiles");
				}
			}
		}
		[DataMember]
		public bool closed_edge
		{
			get
			{
				return (bool)GetConfigProperty("closed_edge", m_closed_edge);
			}
			set
			{
				if (!this.m_locked && !this.m_deleted) {
					if(!ComparePropertyValue(value, closed_edge)) {
						SetConfigProperty<bool>("closed_edge", value, ref m_closed_edge);
						Throw_OnChange("closed_edge");
					}
				}
			}
		}
		public GMTileSet_View ownerTileSet {
			get {
				if (m_ownerTileSet == null)
					return null;
				return m_ownerTileSet.view;
			}
		}

		private string m_name = "autotile_";
		private List<uint> m_tiles = new List<uint>();
		private bool m_closed_edge = false;

		/// <summary>
		/// The owner is looked up by the id of _ownertileset and recorded.
		/// </summary>
		public GMAutoTileSet_Model(GMTileSet_View _ownertileset) : base()
		{
			m_modelName = "GMAutoTileSet";
			m_mvcversion = LatestMVCVersion;
			m_ownerTileSet = (_ownertileset == null) ? (null) : (IDE.ms_ModelManager.FindObject<GMTileSet_Model>(_ownertileset.id));
		}
		public GMAutoTileSet_Model(Guid _id, ModelManager _pModelManager, GMTileSet_View _ownertileset) : base(_id, _pModelManager)
		{
			m_modelName = "GMAutoTileSet";
			m_mvcversion = LatestMVCVersion;
			// The owner is looked up by id, so the reference points to the model rather than the
			// view.
			m_ownerTileSet = (_ownertileset == null) ? (null) : (ModelManager.FindObject<GMTileSet_Model>(_ownertileset.id));
		}
		public GMAutoTileSet_Model(Guid _id, ModelManager _pModelManager, GMAutoTileSet_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMAutoTileSet";
		}
		#region Common Methods
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMAutoTileSet_Model _model = _copyModel as GMAutoTileSet_Model;
			if (_model != null)
			{
				if (m_name != _model.m_name) {
					m_name = _model.m_name;

					if (_sendEvents)
						Throw_OnChange("name");
				}
				// The list is copied so that the two models never share it. A "tiles" change is
				// raised even when the contents match.
				m_tiles = (_model.m_tiles != null) ? (new List<uint>(_model.m_tiles)) : (null);

				if (_sendEvents)
					Throw_OnChange("tiles");
				if (m_closed_edge != _model.m_closed_edge)
				{
					m_closed_edge = _model.m_closed_edge;

					if (_sendEvents)
						Throw_OnChange("closed_edge");
				}
			}
		}
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMAutoTileSet_Model _model = _copyModel as GMAutoTileSet_Model;
			if (_model != null)
			{
				if (m_name != _model.m_name) {
					m_name = _model.m_name;

					_changeList.Add(new ModelPropertyChange(this, "name"));
				}
				// "tiles" is always added to the change list, even with no difference.
				m_tiles = (_model.m_tiles != null) ? (new List<uint>(_model.m_tiles)) : (null);

				_changeList.Add(new ModelPropertyChange(this, "tiles"));
				if (m_closed_edge != _model.m_closed_edge)
				{
					m_closed_edge = _model.m_closed_edge;

					_changeList.Add(new ModelPropertyChange(this, "closed_edge"));
				}
			}
		}
public override List<ModelBase> AllSubMVCModels()
		{
			return base.AllSubMVCModels();
		}protected override void CreateController()
		{
			m_controller = CreateAccess(typeof(GMAutoTileSet_Controller));
		}
		protected override void CreateView()
		{
			m_view = CreateAccess(typeof(GMAutoTileSet_View));
		}
		///<summary>
		///<para>When the model has had DeleteGraph called this function is called to clear the graph</para>
		///<para>When implementing you should set all references to sub-parts of the MVC model to null ready for the model to be destroyed</para>
		///</summary>
		internal override void DeleteMVCObjectReferences()
		{
		}
		///<summary>
		///<para>When the model has had DestroyGraph called this function is called to clear the graph</para>
		///<para>When implementing you should set all references to sub-parts of the MVC model to null ready for the model to be destroyed</para>
		///</summary>
		internal override void DestroyMVCObjectReferences()
		{
		}
		///<summary>
		///<para>When the model has had DisposeGraph called this function is called to clear the graph</para>
		///<para>When implementing you should set all references to sub-parts of the MVC model to null ready for the model to be destroyed</para>
		///</summary>
		internal override void DisposeMVCObjectReferences()
		{
		}
		internal override void PushConfig_Collections(string _configName)
		{
			ConfigDelta _pDelta;
			if (ConfigDeltas.TryGetValue(_configName, out _pDelta))
			{
				// Saved list changes for the configuration are put back onto tiles before the base
				// class switches configuration.
				_pDelta.RestoreListChanges(tiles, "tiles");
			}
			base.PushConfig_Collections(_configName);
		}
		internal override void PopConfig_Collections()
		{
			if (ConfigStack.Count == 0) return;
			// The delta is popped only to record changes to tiles, then pushed back so the base
			// pop still finds it.
			ConfigDelta _pDelta = ConfigStack.Pop();
			_pDelta.EnumerateListChanges(tiles, "tiles");
			ConfigStack.Push(_pDelta);
			base.PopConfig_Collections();
		}

		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}

		#endregion
		#region Methods
		///<summary>
		///<para>Creates a new GMAutoTileSet_Model that is a clone of this object.</para>
		///</summary>
		public GMAutoTileSet_Model Clone()
		{
			return base.Clone() as GMAutoTileSet_Model;
		}///<summary>
		///<para>Retrieve the autotiling type of this sprite.</para>
		///</summary>
		///<returns> The autotiling type.</para>
		///</returns>
		public eAutoTileType GetAutoTileType()
		{
			// Only 16 tiles give Transition and only 47 give Full. Any other count, including 0,
			// gives None. For example, 48 tiles gives None. A null tiles list throws here.
			eAutoTileType type = eAutoTileType.None;
			switch (tiles.Count)
			{
				case 16:
					type = eAutoTileType.Transition;
					break;
				case 47:
					type = eAutoTileType.Full;
					break;
				default:
					break;
			}
			return type;
		}
		#endregion
	}
	#endregion
}
#pragma warning restore CS1591
