/*
 * Holds one image layer's settings in a model, lets a controller edit them and a view read them,
 * and adds a controller for folders of layers. Every model setter ignores writes while the model
 * is locked or deleted and skips values equal to the current one. Otherwise it stores the value
 * through SetConfigProperty and only then raises Throw_OnChange. Controllers and views keep no
 * state of their own: each property reads or writes the model reached through m_pObject. The model
 * builds its controller and view on first access, and Copy or OverwriteWithModel bring in another
 * layer's fields, reporting each changed one as an event or as a list entry.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.Inspector;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// One layer of a sprite's images: its name, visibility, lock, blend mode and opacity.
	/// </summary>
	[DataContract]
	public class GMImageLayer_Model : ModelBase
	{
		/// <summary>
		/// Parsed from text on every read; both constructors that make a fresh model stamp it into
		/// m_mvcversion.
		/// </summary>
		internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// Built by CreateController on first access and cached in m_controller; the as cast yields
		/// null rather than throwing if the cached object is of another type.
		/// </summary>
		public new GMImageLayer_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMImageLayer_Controller; } }
		public new GMImageLayer_View view { get { if (m_view == null) { CreateView(); } return m_view as GMImageLayer_View; } }

		public Type parentType { get { return typeof(ModelBase); } }
		/// <summary>
		/// parent returns this same object, not a separate owner, and parentType names the base
		/// class it is typed as.
		/// </summary>
		public ModelBase parent { get { return this; } }

		public GMImageLayer_Model() : base()
		{
			m_modelName = "GMImageLayer";
			m_mvcversion = LatestMVCVersion;
		}

		public GMImageLayer_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMImageLayer";
			m_mvcversion = LatestMVCVersion;
		}

		/// <summary>
		/// The clone constructor sets only the model name; unlike the other two it leaves
		/// m_mvcversion as the base constructor set it.
		/// </summary>
		public GMImageLayer_Model(Guid _id, ModelManager _pModelManager, GMImageLayer_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMImageLayer";
		}

		/// <summary>
		/// A new layer starts with an empty name, visible, not locked, the zero value of
		/// eLayerBlendType as blend mode, and opacity 100.
		/// </summary>
		private string m_name = "";
		[DataMember]
		public string name
		{
			// The getter reads through GetConfigProperty with the key and the backing field rather
			// than returning m_name directly, while Copy and OverwriteWithModel compare and assign
			// the raw fields.
			get { return (string)GetConfigProperty("name", m_name); }
			// Setter order: lock and deleted checks, then an equality test against the getter's
			// value so a repeated set raises no event, then the store through SetConfigProperty by
			// ref, and the change event last so listeners read the new value.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, name)) { SetConfigProperty("name", value, ref m_name); Throw_OnChange("name"); } }
		}

		private bool m_visible = true;
		[DataMember]
		public bool visible
		{
			get { return (bool)GetConfigProperty("visible", m_visible); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, visible)) { SetConfigProperty("visible", value, ref m_visible); Throw_OnChange("visible"); } }
		}

		private bool m_isLocked;
		[DataMember]
		public bool isLocked
		{
			get { return (bool)GetConfigProperty("isLocked", m_isLocked); }
			// isLocked is a plain layer value: the setters here test m_locked and m_deleted, not
			// isLocked, so setting it true does not by itself block the other model setters.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, isLocked)) { SetConfigProperty("isLocked", value, ref m_isLocked); Throw_OnChange("isLocked"); } }
		}

		private eLayerBlendType m_blendMode;
		[DataMember]
		public eLayerBlendType blendMode
		{
			get { return (eLayerBlendType)GetConfigProperty("blendMode", m_blendMode); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, blendMode)) { SetConfigProperty("blendMode", value, ref m_blendMode); Throw_OnChange("blendMode"); } }
		}

		private float m_opacity = 100.0f;
		[DataMember]
		public float opacity
		{
			// The object from GetConfigProperty must be a boxed float; a boxed double or int would
			// fail the unboxing cast with InvalidCastException.
			get { return (float)GetConfigProperty("opacity", m_opacity); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, opacity)) { SetConfigProperty("opacity", value, ref m_opacity); Throw_OnChange("opacity"); } }
		}

		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			// Base fields are copied first; if _copyModel is not a GMImageLayer_Model the cast
			// gives null and only those base fields change.
			base.Copy(_copyModel, _sendEvents);
			GMImageLayer_Model copyModel = _copyModel as GMImageLayer_Model;
			if (copyModel != null)
			{
				// Fields are assigned directly, without the lock checks or SetConfigProperty, and
				// an event fires only for a field that differed and only when _sendEvents is true.
				// Copying a layer at opacity 50 onto one at 100, with the other fields equal,
				// raises just the opacity event.
				if (!ComparePropertyValue(m_name, copyModel.m_name)) { m_name = copyModel.m_name; if (_sendEvents) { Throw_OnChange("name"); } }
				if (!ComparePropertyValue(m_visible, copyModel.m_visible)) { m_visible = copyModel.m_visible; if (_sendEvents) { Throw_OnChange("visible"); } }
				if (!ComparePropertyValue(m_isLocked, copyModel.m_isLocked)) { m_isLocked = copyModel.m_isLocked; if (_sendEvents) { Throw_OnChange("isLocked"); } }
				if (!ComparePropertyValue(m_blendMode, copyModel.m_blendMode)) { m_blendMode = copyModel.m_blendMode; if (_sendEvents) { Throw_OnChange("blendMode"); } }
				if (!ComparePropertyValue(m_opacity, copyModel.m_opacity)) { m_opacity = copyModel.m_opacity; if (_sendEvents) { Throw_OnChange("opacity"); } }
			}
		}

		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			// This is the same field-by-field transfer as Copy, but each difference is added to
			// _changeList as a ModelPropertyChange instead of being fired, which leaves publishing
			// to the caller. The list must be non-null whenever any field differs.
			base.OverwriteWithModel(_copyModel, _changeList);
			GMImageLayer_Model copyModel = _copyModel as GMImageLayer_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_name, copyModel.m_name)) { m_name = copyModel.m_name; _changeList.Add(new ModelPropertyChange(this, "name")); }
				if (!ComparePropertyValue(m_visible, copyModel.m_visible)) { m_visible = copyModel.m_visible; _changeList.Add(new ModelPropertyChange(this, "visible")); }
				if (!ComparePropertyValue(m_isLocked, copyModel.m_isLocked)) { m_isLocked = copyModel.m_isLocked; _changeList.Add(new ModelPropertyChange(this, "isLocked")); }
				if (!ComparePropertyValue(m_blendMode, copyModel.m_blendMode)) { m_blendMode = copyModel.m_blendMode; _changeList.Add(new ModelPropertyChange(this, "blendMode")); }
				if (!ComparePropertyValue(m_opacity, copyModel.m_opacity)) { m_opacity = copyModel.m_opacity; _changeList.Add(new ModelPropertyChange(this, "opacity")); }
			}
		}

		/// <summary>
		/// The object CreateAccess returns for the given type is cached; the controller and view
		/// properties call these only while the cached field is null.
		/// </summary>
		protected override void CreateController() { m_controller = CreateAccess(typeof(GMImageLayer_Controller)); }
		protected override void CreateView() { m_view = CreateAccess(typeof(GMImageLayer_View)); }

		public new GMImageLayer_Model Clone() { return (GMImageLayer_Model)base.Clone(); }
	}

	[Inspectable("GMImageLayer", null, IsLocalised = false)]
	public class GMImageLayer_Controller : ControllerBase
	{
		/// <summary>
		/// The model is resolved on each access; if m_pObject is not a layer model this is null and
		/// every property below throws NullReferenceException.
		/// </summary>
		private GMImageLayer_Model objectModel { get { return m_pObject as GMImageLayer_Model; } }
		internal override Type ModelType { get { return typeof(GMImageLayer_Model); } }
		public new GMImageLayer_View view { get { return m_pObject.view as GMImageLayer_View; } }

		[Inspectable("name", "Inspector_Tooltip_name", IsLocalised = false)]
		public string name
		{
			get { return objectModel.name; }
			// Controller setters check the model's base lock before writing; the model setter then
			// repeats that check along with the deleted check, so a write to a deleted model is
			// dropped there.
			set { if (!objectModel.locked) { objectModel.name = value; } }
		}

		[Inspectable("visible", "Inspector_Tooltip_visible", IsLocalised = false)]
		public bool visible
		{
			get { return objectModel.visible; }
			set { if (!objectModel.locked) { objectModel.visible = value; } }
		}

		[Inspectable("isLocked", "Inspector_Tooltip_isLocked", IsLocalised = false)]
		public bool isLocked
		{
			get { return objectModel.isLocked; }
			set { if (!objectModel.locked) { objectModel.isLocked = value; } }
		}

		[Inspectable("blendMode", "Inspector_Tooltip_blendMode", IsLocalised = false)]
		public eLayerBlendType blendMode
		{
			get { return objectModel.blendMode; }
			set { if (!objectModel.locked) { objectModel.blendMode = value; } }
		}

		[Inspectable("opacity", "Inspector_Tooltip_opacity", IsLocalised = false)]
		public float opacity
		{
			get { return objectModel.opacity; }
			set { if (!objectModel.locked) { objectModel.opacity = value; } }
		}

		public GMImageLayer_Controller(GMImageLayer_Model _model) : base(_model) { }

		public new GMImageLayer_Controller Clone() { return (GMImageLayer_Controller)base.Clone(); }
	}

	public class GMImageLayer_View : ViewBase
	{
		/// <summary>
		/// The view is a read-only mirror: each property returns the model's getter, so it shows
		/// what GetConfigProperty yields at the moment of the call.
		/// </summary>
		private GMImageLayer_Model objectModel { get { return m_pObject as GMImageLayer_Model; } }
		internal override Type ModelType { get { return typeof(GMImageLayer_Model); } }

		public string name { get { return objectModel.name; } }
		public bool visible { get { return objectModel.visible; } }
		public bool isLocked { get { return objectModel.isLocked; } }
		public eLayerBlendType blendMode { get { return objectModel.blendMode; } }
		public float opacity { get { return objectModel.opacity; } }

		public GMImageLayer_View(GMImageLayer_Model _model) : base(_model) { }

		public new GMImageLayer_View Clone() { return (GMImageLayer_View)base.Clone(); }
	}

	/// <summary>
	/// Edits a folder of image layers: its own layer values and its child layers.
	/// </summary>
	[Inspectable("GMImageFolderLayer", null, IsLocalised = false)]
	public class GMImageFolderLayer_Controller : GMImageLayer_Controller
	{
		/// <summary>
		/// Hides the base class's private accessor so this class can reach the folder-only members
		/// layers, AddLayer, AddLayerFolder and GetChildLayers.
		/// </summary>
		private GMImageFolderLayer_Model objectModel { get { return m_pObject as GMImageFolderLayer_Model; } }
		internal override Type ModelType { get { return typeof(GMImageFolderLayer_Model); } }
		public new GMImageFolderLayer_View view { get { return m_pObject.view as GMImageFolderLayer_View; } }

		public List<GMImageLayer_Controller> layers
		{
			get
			{
				// A null model list comes back as null rather than as an empty list, so callers
				// can tell the two apart.
				if (objectModel.layers == null) return null;
				List<GMImageLayer_Controller> _layers = new List<GMImageLayer_Controller>();
				// A new list is built on every read, so adding to the returned list changes
				// nothing, and null entries are skipped. Models [A, null, B] give controllers [A,
				// B].
				foreach (GMImageLayer_Model _layer in objectModel.layers)
				{
					if (_layer != null) _layers.Add(_layer.controller);
				}
				return _layers;
			}
			set
			{
				if (!objectModel.locked)
				{
					// Controllers are mapped back to models by id through the ModelManager,
					// keeping their order; a null value sets the model's list to null. Nothing
					// changes while the model is locked.
					objectModel.layers = value?.ConvertAll(_layer => m_pObject.ModelManager.FindObject<GMImageLayer_Model>(_layer.id));
				}
			}
		}

		public GMImageFolderLayer_Controller(GMImageFolderLayer_Model _model) : base(_model) { }

		public new GMImageFolderLayer_Controller Clone() { return (GMImageFolderLayer_Controller)base.Clone(); }

		/// <summary>
		/// These three hand the work to the folder model and return what it creates.
		/// </summary>
		public GMImageLayer_Controller AddLayer() { return objectModel.AddLayer(); }

		public GMImageFolderLayer_Controller AddLayerFolder() { return objectModel.AddLayerFolder(); }

		public List<GMImageLayer_Controller> GetChildLayers() { return objectModel.GetChildLayers(); }
	}
}
