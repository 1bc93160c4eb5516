using System;
using System.Collections.Generic;
using SolbeTec;
using SolbeTec.MVC;
using System.Reflection;
using System.Runtime.Serialization;

#pragma warning disable CS1591

namespace SolbeTec.MVCFormat
{
	#region GMTileAnimation_Model
	/// <summary>
	/// One named animation of a tile set. Its frames are stored as uint values in playback order.
	/// </summary>
	[DataContract]
	public class GMTileAnimation_Model : ModelBase
	{
		/// A reference to the owner tileset object
        public GMTileSet_Model m_ownerTileSet = null;

/// <summary>
		/// The latest version of the model to use when creating new objects
		/// </summary>
		internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }		public GMTileAnimation_Controller controller {
			get {
				if (m_controller == null)
					CreateController();
				return m_controller as GMTileAnimation_Controller;
			}
		}
		public GMTileAnimation_View view {
			get {
				if (m_view == null)
					CreateView();
				return m_view as GMTileAnimation_View;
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
		public List<uint> frames
		{
			get
			{
				return (List<uint>)GetConfigProperty("frames", m_frames);
			}
			set
			{
				if (!this.m_locked && !this.m_deleted) {
					// Unlike name, frames are not compared first, so every assignment raises a
					// change, even with the same contents.
					SetConfigProperty<List<uint>>("frames", value, ref m_frames);
					Throw_OnChange("frames");

					// make sure to regenerate frame data
					if (m_ownerTileSet != null)
						m_ownerTileSet.tile_animation.RegenerateFrameData(m_ownerTileSet);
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

		private string m_name = "animation_";
		private List<uint> m_frames = new List<uint>();

		/// <summary>
		/// The owner is looked up by the id of _ownertileset and recorded.
		/// </summary>
		public GMTileAnimation_Model(GMTileSet_View _ownertileset) : base()
		{
			m_modelName = "GMTileAnimation";
			m_mvcversion = LatestMVCVersion;
			m_ownerTileSet = (_ownertileset == null) ? (null) : (IDE.ms_ModelManager.FindObject<GMTileSet_Model>(_ownertileset.id));
		}
		public GMTileAnimation_Model(Guid _id, ModelManager _pModelManager, GMTileSet_View _ownertileset) : base(_id, _pModelManager)
		{
			m_modelName = "GMTileAnimation";
			m_mvcversion = LatestMVCVersion;
			// The owner is looked up by id in the model manager, so ownership points to the model
			// and not to the view that was passed in.
			m_ownerTileSet = (_ownertileset == null) ? (null) : (ModelManager.FindObject<GMTileSet_Model>(_ownertileset.id));
		}
		public GMTileAnimation_Model(Guid _id, ModelManager _pModelManager, GMTileAnimation_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMTileAnimation";
		}
		#region Common Methods
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMTileAnimation_Model _model = _copyModel as GMTileAnimation_Model;
			if (_model != null)
			{
				if (m_name != _model.m_name) {
					m_name = _model.m_name;

					if (_sendEvents)
						Throw_OnChange("name");
				}
				// The list is copied so that the two models never share it. A "frames" change is
				// raised even when the contents match.
				m_frames = (_model.m_frames != null) ? (new List<uint>(_model.m_frames)) : (null);

				if (_sendEvents)
					Throw_OnChange("frames");
			}
		}
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMTileAnimation_Model _model = _copyModel as GMTileAnimation_Model;
			if (_model != null)
			{
				if (m_name != _model.m_name) {
					m_name = _model.m_name;

					_changeList.Add(new ModelPropertyChange(this, "name"));
				}
				// Unlike name, "frames" is always added to the change list, whether or not the
				// contents differ.
				m_frames = (_model.m_frames != null) ? (new List<uint>(_model.m_frames)) : (null);

				_changeList.Add(new ModelPropertyChange(this, "frames"));
			}
		}
public override List<ModelBase> AllSubMVCModels()
		{
			return base.AllSubMVCModels();
		}protected override void CreateController()
		{
			m_controller = CreateAccess(typeof(GMTileAnimation_Controller));
		}
		protected override void CreateView()
		{
			m_view = CreateAccess(typeof(GMTileAnimation_View));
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
				// The configuration's saved list changes are restored onto frames before the base
				// class switches configuration.
				_pDelta.RestoreListChanges(frames, "frames");
			}
			base.PushConfig_Collections(_configName);
		}
		internal override void PopConfig_Collections()
		{
			if (ConfigStack.Count == 0) return;
			// The top delta is popped only to record list changes, then pushed back, so the base
			// pop below still finds it.
			ConfigDelta _pDelta = ConfigStack.Pop();
			_pDelta.EnumerateListChanges(frames, "frames");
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
		///<para>Creates a new GMTileAnimation_Model that is a clone of this object.</para>
		///</summary>
		public GMTileAnimation_Model Clone()
		{
			return base.Clone() as GMTileAnimation_Model;
		}///<summary>
		///<para>Retrieve the amount of frames for a given layout of the spritesheet.</para>
		///</summary>
		///<returns> The amount of frames for this animation.</para>
		///</returns>
		public int GetFrameCount()
		{
			// This reads the frames property, so configuration overrides apply, and a null list
			// counts as no frames.
			List<uint> _frames = frames;
			return (_frames != null) ? (_frames.Count) : (0);
		}
		#endregion
	}
	#endregion
}
#pragma warning restore CS1591
