/*
 * Models a folder in an image layer tree: it is itself a layer and owns a list of child layers,
 * which may be folders again, so the tree nests to any depth. Copying, registration, dirty
 * tracking, config deltas, deletion, destruction, disposal and finalisation recurse through
 * m_layers into every non-null child. The user-code helpers add children by building a new list
 * and assigning it through the layers property. Because of that, additions follow the same lock
 * checks and change events as any other write.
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
	/// Data of a GMImageFolderLayer: the values its controller (GMImageFolderLayer_Controller) edits and its view
	/// (GMImageFolderLayer_View) shows.
	/// </summary>
	[DataContract]
	public class GMImageFolderLayer_Model : GMImageLayer_Model
	{
		/// <summary>
		/// Parsed on every read. Only the two non-cloning constructors stamp m_mvcversion with it.
		/// </summary>
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// Owned child layers, in order. Entries may be plain layers or nested folders.
		/// </summary>
		private List<GMImageLayer_Model> m_layers = new List<GMImageLayer_Model>();

		/// <summary>
		/// Controller and view are created lazily on first read. The as-cast yields null if the
		/// created object has another type.
		/// </summary>
		public new GMImageFolderLayer_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMImageFolderLayer_Controller; } }
		public new GMImageFolderLayer_View view { get { if (m_view == null) { CreateView(); } return m_view as GMImageFolderLayer_View; } }

		public new Type parentType { get { return typeof(GMImageLayer_Model); } }
		public new GMImageLayer_Model parent { get { return this; } }

		#region Construction
		public GMImageFolderLayer_Model() : base()
		{
			m_modelName = "GMImageFolderLayer";
			m_mvcversion = LatestMVCVersion;
		}

		public GMImageFolderLayer_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMImageFolderLayer";
			m_mvcversion = LatestMVCVersion;
		}

		public GMImageFolderLayer_Model(Guid _id, ModelManager _pModelManager, GMImageFolderLayer_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMImageFolderLayer";
		}

		#endregion Construction

		#region Properties
		[DataMember]
		public List<GMImageLayer_Model> layers
		{
			get { return (List<GMImageLayer_Model>)GetConfigProperty("layers", m_layers); }
			// No equality check, so every accepted assignment raises a change event. Writes are
			// silently dropped while the model is locked or deleted.
			set { if (!m_locked && !m_deleted) { SetConfigProperty("layers", value, ref m_layers); Throw_OnChange("layers"); } }
		}

		#endregion Properties

		#region MVC Functions
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			GMImageFolderLayer_Model copyModel = _copyModel as GMImageFolderLayer_Model;
			if (copyModel != null)
			{
				// Each child is replaced by its own Clone, with nulls kept, so nested folders are
				// duplicated rather than shared.
				m_layers = copyModel.m_layers?.ConvertAll(_m => _m != null ? (GMImageLayer_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("layers"); }
			}
		}

		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMImageFolderLayer_Model copyModel = _copyModel as GMImageFolderLayer_Model;
			if (copyModel != null)
			{
				// Unlike Copy, the new list holds the source's own layer objects, so both folders
				// reference the same children.
				m_layers = copyModel.m_layers != null ? new List<GMImageLayer_Model>(copyModel.m_layers) : null; _changeList.Add(new ModelPropertyChange(this, "layers"));
			}
		}

		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> submodels = base.AllSubMVCModels();
			// Depth first: each child is followed by all its descendants. For a folder holding
			// layer A and folder B with layer C, the result is the base list, then A, B, C.
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in m_layers) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMImageFolderLayer_Controller)); }

		protected override void CreateView() { m_view = CreateAccess(typeof(GMImageFolderLayer_View)); }

		internal override void DeleteMVCObjectReferences()
		{
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in m_layers) { if (subModel != null) { subModel.Delete(); } } }
			base.DeleteMVCObjectReferences();
		}

		internal override void DestroyMVCObjectReferences()
		{
			// Iterates a snapshot, so changes to m_layers made while a child is destroyed cannot
			// break the loop. Disposal below does the same.
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in new List<GMImageLayer_Model>(m_layers)) { if (subModel != null) { subModel.Destroy(); } } }
			base.DestroyMVCObjectReferences();
		}

		internal override void DisposeMVCObjectReferences()
		{
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in new List<GMImageLayer_Model>(m_layers)) { if (subModel != null) { subModel.Dispose(); } } }
			base.DisposeMVCObjectReferences();
		}

		internal override void PushConfig_Collections(string _configName)
		{
			ConfigDelta config;
			if (ConfigDeltas.TryGetValue(_configName, out config))
			{
				// Restores list changes only when a delta exists under _configName, then defers to
				// the base.
				config.RestoreListChanges(m_layers, "layers");
			}
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			if (ConfigStack.Count > 0)
			{
				ConfigDelta config = ConfigStack.Peek();
				// Records current list changes into the top delta without removing it.
				config.EnumerateListChanges(m_layers, "layers");
			}
			base.PopConfig_Collections();
		}

		protected override List<string> CollectionsWithDeltaChanges(string _configName)
		{
			List<string> fieldNames = base.CollectionsWithDeltaChanges(_configName);
			if (ListHasDeltaChanges(m_layers, _configName)) { fieldNames.Add("layers"); }
			return fieldNames;
		}

		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
			// Invokes the reflected method on each non-null child with one shared argument array.
			// The base version is not called.
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in m_layers) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
		}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in m_layers) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
		}

		protected override void ClearSubMVCConfigDeltas(string _config)
		{
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in m_layers) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			base.ClearSubMVCConfigDeltas(_config);
		}

		protected override bool CheckSubMVCDirty()
		{
			// Stops at the first dirty child. The base check runs only if none is dirty.
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in m_layers) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			return base.CheckSubMVCDirty();
		}

		protected override void SetSubMVCDirty(bool _dirty)
		{
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in m_layers) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			base.SetSubMVCDirty(_dirty);
		}

		public override void RegisterSubMVCModels()
		{
			// A null ModelManager skips registration, but each child still registers its own
			// sub-models.
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in m_layers) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			base.RegisterSubMVCModels();
		}

		internal override void ReregisterSubMVCModels()
		{
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in m_layers) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			base.ReregisterSubMVCModels();
		}

		public override void Finalise()
		{
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in m_layers) { if (subModel != null) { subModel.Finalise(); } } }
			base.Finalise();
		}

		public new GMImageFolderLayer_Model Clone() { return (GMImageFolderLayer_Model)base.Clone(); }
		#endregion MVC Functions

		#region User Code
		/// <summary>
		/// Adds a new image layer at the end of this folder.
		/// </summary>
		public GMImageLayer_Controller AddLayer()
		{
			// Creates the layer through ModelManager when one is attached, or with the plain
			// constructor otherwise. The new layer's controller is returned.
			return AddChild(ModelManager != null ? ModelManager.CreateObject<GMImageLayer_Model>("GMImageLayer") : new GMImageLayer_Model()).controller;
		}

		/// <summary>
		/// Adds a new, empty folder at the end of this folder.
		/// </summary>
		public GMImageFolderLayer_Controller AddLayerFolder()
		{
			// The cast back to a folder holds because AddChild returns the very object it was
			// given.
			return ((GMImageFolderLayer_Model)AddChild(ModelManager != null ? ModelManager.CreateObject<GMImageFolderLayer_Model>("GMImageFolderLayer") : new GMImageFolderLayer_Model())).controller;
		}

		private GMImageLayer_Model AddChild(GMImageLayer_Model _layer)
		{
			// Builds a new list instead of adding to the current one. Assigning it through the
			// setter then raises the layers change event, which an in-place Add would not.
			List<GMImageLayer_Model> children = layers != null ? new List<GMImageLayer_Model>(layers) : new List<GMImageLayer_Model>();
			children.Add(_layer);
			// While the folder is locked or deleted the setter drops this write, but the layer is
			// still returned to the caller.
			layers = children;
			return _layer;
		}

		/// <summary>
		/// The controllers of the layers directly in this folder, in order.
		/// </summary>
		public List<GMImageLayer_Controller> GetChildLayers()
		{
			List<GMImageLayer_Controller> children = new List<GMImageLayer_Controller>();
			if (layers != null)
			{
				foreach (GMImageLayer_Model layer in layers)
				{
					// Null entries are skipped, so the result can be shorter than the layers list.
					// Each controller is created on first access.
					if (layer == null) continue;
					children.Add(layer.controller);
				}
			}
			return children;
		}
		#endregion User Code
	}

	#endregion Model
}
