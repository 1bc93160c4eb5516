/*
 * Holds the data for one variable defined on a game object (name, type, default value, numeric
 * range, list items, multiselect flag and resource filter) and exposes it through a model, a
 * controller and a view. The model is the only holder of state: the controller reads it and
 * forwards edits only while the model is unlocked, and the view reads it without writing. Each
 * model setter skips locked, deleted or unchanged input, stores the value through the config layer
 * and raises OnChange with the property name. Changing varType raises an event that SelfChanged
 * turns into a new varTypeLabel. GetLocallyUniqueName adds numeric suffixes to a name until it
 * clashes with nothing in scope.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.Resources;
using SolbeTec.TextEditor;

namespace SolbeTec.MVCFormat
{
	//
	// MODEL
	//
	[DataContract]
	public class GMObjectProperty_Model : ModelBase
	{
		/// <summary>
		/// Serialization format version reported by every constructor except the cloning one.
		/// </summary>
		internal static new MVCVersion       LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }
		
		// Construct property specific controller
		public  GMObjectProperty_Controller controller { get { if (m_controller == null) CreateController(); return m_controller as GMObjectProperty_Controller; } }
		
		// Construct property specific view
		public  GMObjectProperty_View view { get { if (m_view == null) CreateView(); return m_view as GMObjectProperty_View; } }
		
		////////////////////////////////////////////////////////////////////////////////////////////////////////////
		
		// Constructors
		public GMObjectProperty_Model(Guid _owner)                                                       { m_modelName = "GMObjectProperty"; m_mvcversion = LatestMVCVersion; objectId = _owner; OnChange += SelfChanged; varName = GetLocallyUniqueName(varName); varTypeLabel = $"ListBoxEnum_eObjectPropertyType_{varType}";                                                           }
		/// <summary>
		/// objectId must be assigned before GetLocallyUniqueName runs, because the uniqueness check
		/// looks up the owning object by that id. The default varName "variable_name" is the name
		/// that gets made unique.
		/// </summary>
		public GMObjectProperty_Model(Guid _id, ModelManager _pModelManager, Guid _owner)               : base(_id, _pModelManager)           { m_modelName = "GMObjectProperty"; m_mvcversion = LatestMVCVersion; objectId = _owner; OnChange += SelfChanged; varName = GetLocallyUniqueName(varName); varTypeLabel = $"ListBoxEnum_eObjectPropertyType_{varType}"; }
		/// <summary>
		/// The cloning constructor leaves the version, the SelfChanged hook and the label to the
		/// base clone and to Finalise.
		/// </summary>
		public GMObjectProperty_Model(Guid _id, ModelManager _pModelManager, GMObjectProperty_Model _cloneModel) : base(_id, _pModelManager, _cloneModel) { m_modelName = "GMObjectProperty";                                                                                                                                                }
		
		////////////////////////////////////////////////////////////////////////////////////////////////////////////
		
		// Parent stuff; We are our own parent
		public Type        parentType { get { return typeof(ModelBase); } }
		/// <summary>
		/// The model is its own parent, so parent-walking code stops here.
		/// </summary>
		public ModelBase   parent     { get { return this;               } }
		
		
		// Like parent accesses
		
		[DataMember]
		public string varName { get { return (string)GetConfigProperty($"varName", m_varName); } set {
			// This guard is shared by the setters below: locked or deleted models ignore writes,
			// and equal values raise no change event, so listeners only see real edits.
			if (m_locked || m_deleted || ComparePropertyValue(value, varName)) return;
			SetConfigProperty($"varName", value, ref m_varName);
			Throw_OnChange($"varName");
		} }
		
		[DataMember]
		public eObjectPropertyType varType { get { return (eObjectPropertyType)GetConfigProperty($"varType", m_varType); } set {
			if (m_locked || m_deleted || ComparePropertyValue(value, varType)) return;
			SetConfigProperty($"varType", value, ref m_varType);
			Throw_OnChange($"varType");
		} }
		
		/// <summary>
		/// varTypeLabel is not a DataMember, so it is not saved; Finalise and SelfChanged rebuild
		/// it from varType. It bypasses the config layer and just marks the model Dirty.
		/// </summary>
		public string varTypeLabel { get { return m_varTypeLabel; } set {
			if (m_locked || m_deleted || ComparePropertyValue(value, varTypeLabel)) return;
			m_varTypeLabel = value;
			Dirty = true;
			Throw_OnChange($"varTypeLabel");
		} }
		
		[DataMember]
		public string value { get { return (string)GetConfigProperty($"value", m_value); } set {
			if (m_locked || m_deleted || ComparePropertyValue(value, this.value)) return;
			SetConfigProperty($"value", value, ref m_value);
			Throw_OnChange($"value");
		} }
		
		[DataMember]
		public bool rangeEnabled { get { return (bool)GetConfigProperty($"rangeEnabled", m_rangeEnabled); } set {
			if (m_locked || m_deleted || ComparePropertyValue(value, rangeEnabled)) return;
			SetConfigProperty($"rangeEnabled", value, ref m_rangeEnabled);
			Throw_OnChange($"rangeEnabled");
		} }
		
		[DataMember]
		public float rangeMin { get { return (float)GetConfigProperty($"rangeMin", m_rangeMin); } set {
			if (m_locked || m_deleted || ComparePropertyValue(value, rangeMin)) return;
			SetConfigProperty($"rangeMin", value, ref m_rangeMin);
			Throw_OnChange($"rangeMin");
		} }
		
		[DataMember]
		public float rangeMax { get { return (float)GetConfigProperty($"rangeMax", m_rangeMax); } set {
			if (m_locked || m_deleted || ComparePropertyValue(value, rangeMax)) return;
			SetConfigProperty($"rangeMax", value, ref m_rangeMax);
			Throw_OnChange($"rangeMax");
		} }
		
		[DataMember]
		public List<string> listItems { get { return (List<string>)GetConfigProperty($"listItems", m_listItems); } set {
			// Unlike the other setters there is no equality check, so every assignment is stored
			// and reported even if the list contents are identical.
			if (m_locked || m_deleted) return;
			SetConfigProperty($"listItems", value, ref m_listItems);
			Throw_OnChange($"listItems");
		} }
		
		[DataMember]
		public bool multiselect { get { return (bool)GetConfigProperty($"multiselect", m_multiselect); } set {
			if (m_locked || m_deleted || ComparePropertyValue(value, multiselect)) return;
			SetConfigProperty($"multiselect", value, ref m_multiselect);
			Throw_OnChange($"multiselect");
		} }
		
		[DataMember]
		public eResource resourceFilter { get { return (eResource)GetConfigProperty($"resourceFilter", m_resourceFilter); } set {
			if (m_locked || m_deleted || ComparePropertyValue(value, resourceFilter)) return;
			SetConfigProperty($"resourceFilter", value, ref m_resourceFilter);
			Throw_OnChange($"resourceFilter");
		} }
		
		/// <summary>
		/// objectId is not a DataMember and raises no change event; it only marks the model Dirty.
		/// </summary>
		public Guid objectId { get { return m_objectId; } set {
			if (m_locked || m_deleted || ComparePropertyValue(value, objectId)) return;
			m_objectId = value;
			Dirty = true;
		} }
		
		
		// Private members
		
		private string               m_varName                 = "variable_name";
		private eObjectPropertyType   m_varType;
		private              string               m_varTypeLabel;
		private string               m_value                   = "0";
		
		private bool                 m_rangeEnabled            = false;
		private float                m_rangeMin                = 0.0f;
		private float                m_rangeMax                = 10.0f;
		private List<string>         m_listItems               = null;
		private bool                 m_multiselect             = false;
		
		/// <summary>
		/// Default filter includes ten resource kinds; ClearResourceFilter restores this same set,
		/// so "clear" means allow all of these rather than none.
		/// </summary>
		private eResource            m_resourceFilter          = eResource.TileSet | eResource.Sprite | eResource.Sound | eResource.Path | eResource.Script | eResource.Shader | eResource.Font | eResource.Timeline | eResource.Object | eResource.Room;
		private				 Guid                 m_objectId                = Guid.Empty;
		
		////////////////////////////////////////////////////////////////////////////////////////////////////////////
		
		// Copy all data from another model
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			// Copies the fields directly, not through the setters, so locking and config overrides
			// are bypassed. Each changed field raises its event only when _sendEvents is true.
			// varTypeLabel and objectId are not copied here.
			base.Copy(_copyModel, _sendEvents);
			var other = _copyModel as GMObjectProperty_Model;
			if (other == null)
				return;
			
			if (m_varName != other.m_varName)               { m_varName = other.m_varName;               if (_sendEvents) Throw_OnChange($"varName"); }
			if (m_varType != other.m_varType)               { m_varType = other.m_varType;               if (_sendEvents) Throw_OnChange($"varType"); }
			if (m_value != other.m_value)                   { m_value = other.m_value;                   if (_sendEvents) Throw_OnChange($"value"); }
			if (m_rangeEnabled != other.m_rangeEnabled)     { m_rangeEnabled = other.m_rangeEnabled;     if (_sendEvents) Throw_OnChange($"rangeEnabled"); }
			if (m_rangeMin != other.m_rangeMin)             { m_rangeMin = other.m_rangeMin;             if (_sendEvents) Throw_OnChange($"rangeMin"); }
			if (m_rangeMax != other.m_rangeMax)             { m_rangeMax = other.m_rangeMax;             if (_sendEvents) Throw_OnChange($"rangeMax"); }
			// The list is always replaced by a fresh copy (or null) and always reported, so the
			// two models never share one List instance.
			m_listItems = other.m_listItems == null ? null : new List<string>(other.m_listItems);
			if (_sendEvents) Throw_OnChange($"listItems");
			if (m_multiselect != other.m_multiselect)       { m_multiselect = other.m_multiselect;       if (_sendEvents) Throw_OnChange($"multiselect"); }
			if (m_resourceFilter != other.m_resourceFilter) { m_resourceFilter = other.m_resourceFilter; if (_sendEvents) Throw_OnChange($"resourceFilter"); }
		}
		
		// Overwrite data with another model, recording each change
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			// Same field-by-field copy as Copy, but each change is recorded in _changeList instead
			// of raising an event; listItems is always recorded.
			base.OverwriteWithModel(_copyModel, _changeList);
			var other = _copyModel as GMObjectProperty_Model;
			if (other == null)
				return;
			
			if (m_varName != other.m_varName)               { m_varName = other.m_varName;               _changeList.Add(new ModelPropertyChange(this, $"varName")); }
			if (m_varType != other.m_varType)               { m_varType = other.m_varType;               _changeList.Add(new ModelPropertyChange(this, $"varType")); }
			if (m_value != other.m_value)                   { m_value = other.m_value;                   _changeList.Add(new ModelPropertyChange(this, $"value")); }
			if (m_rangeEnabled != other.m_rangeEnabled)     { m_rangeEnabled = other.m_rangeEnabled;     _changeList.Add(new ModelPropertyChange(this, $"rangeEnabled")); }
			if (m_rangeMin != other.m_rangeMin)             { m_rangeMin = other.m_rangeMin;             _changeList.Add(new ModelPropertyChange(this, $"rangeMin")); }
			if (m_rangeMax != other.m_rangeMax)             { m_rangeMax = other.m_rangeMax;             _changeList.Add(new ModelPropertyChange(this, $"rangeMax")); }
			m_listItems = other.m_listItems == null ? null : new List<string>(other.m_listItems);
			_changeList.Add(new ModelPropertyChange(this, $"listItems"));
			if (m_multiselect != other.m_multiselect)       { m_multiselect = other.m_multiselect;       _changeList.Add(new ModelPropertyChange(this, $"multiselect")); }
			if (m_resourceFilter != other.m_resourceFilter) { m_resourceFilter = other.m_resourceFilter; _changeList.Add(new ModelPropertyChange(this, $"resourceFilter")); }
		}
		
		public override List<ModelBase> AllSubMVCModels() { return base.AllSubMVCModels(); }
		
		protected override void CreateController() { m_controller = CreateAccess(typeof(GMObjectProperty_Controller)); }
		protected override void CreateView()       { m_view = CreateAccess(typeof(GMObjectProperty_View)); }
		
		internal override void DeleteMVCObjectReferences()  {}
		internal override void DestroyMVCObjectReferences() {}
		internal override void DisposeMVCObjectReferences() {}
		
		internal override void PushConfig_Collections(string _configName)
		{
			// If a delta exists for this config name, its stored list edits are reapplied to
			// listItems before the base class does its part.
			if (ConfigDeltas.TryGetValue(_configName, out ConfigDelta delta))
				delta.RestoreListChanges(listItems, $"listItems");
			base.PushConfig_Collections(_configName);
		}
		
		internal override void PopConfig_Collections()
		{
			// With no config on the stack there is nothing to pop, and the base call is skipped as
			// well.
			if (ConfigStack.Count == 0)
				return;
			// The top delta is popped only to record listItems changes into it and is pushed
			// straight back, so the base class still finds the stack unchanged.
			ConfigDelta delta = ConfigStack.Pop();
			delta.EnumerateListChanges(listItems, $"listItems");
			ConfigStack.Push(delta);
			base.PopConfig_Collections();
		}
		
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params) {}
		
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas) {}
		
		public override void Finalise()
		{
			// Rebuilds the unsaved label after loading, e.g. a varType of X gives
			// "ListBoxEnum_eObjectPropertyType_X".
			varTypeLabel = $"ListBoxEnum_eObjectPropertyType_{varType}";
			// SelfChanged is attached here only when m_loaded is false; the first two constructors
			// attach it themselves.
			if (!m_loaded)
				OnChange += SelfChanged;
			base.Finalise();
		}
		
		public GMObjectProperty_Model Clone()
		{
			return (GMObjectProperty_Model)base.Clone();
		}
		
		
		/// <summary>
		/// Keeps varTypeLabel in step with varType. Setting the label raises a "varTypeLabel" event
		/// that comes back here and is ignored, so there is no loop.
		/// </summary>
		public void SelfChanged(object _sender, string _property)
		{
			if (_property == $"varType")
				varTypeLabel = $"ListBoxEnum_eObjectPropertyType_{varType}";
		}
		
		
		
		//Helpers
		
		// Ensure name is unique within the object it belongs to
		public string GetLocallyUniqueName(string _name)
		{
			// Without a resolvable owner object the name is returned as given, with no checks.
			var gmobject = ResourceManager.RetrieveResourceController<GMObject_Controller>(objectId);
			if (gmobject == null)
				return _name;
			
			string prefix = _name;
			string uniqueName = _name;
			int suffix = 1;
			
			bool unique = false;
			// Each pass tests the current candidate against global resource names, room item
			// names, built-in functions and constants, inherited properties and the object's own
			// properties. A clash in any of them makes the next candidate and starts a new pass.
			// Suffixes go on the original prefix, so "hp" that clashes becomes "hp1", and if that
			// clashes too it becomes "hp2", not "hp12".
			while (!unique)
			{
				unique = true;
				if (ResourceManager.RetrieveResourceByName(uniqueName) != null || !ResourceManager.IsRoomItemNameUnique(uniqueName, null))
				{
					uniqueName = prefix + (suffix++).ToString();
					unique = false;
				}
				else if (TextEditorManager.CodeDef.IsBuiltinFunction(uniqueName) || TextEditorManager.CodeDef.IsBuiltinConstant(uniqueName))
				{
					uniqueName = prefix + (suffix++).ToString();
					unique = false;
				}
				else
				{
					// The inherited list must hold only GMObjectProperty_Controller or
					// GMOverriddenProperty_Controller entries; the direct casts throw for any
					// other type.
					var inheritedProperties = gmobject.inheritedProperties;
					if (inheritedProperties != null)
					{
						for (int i = 0; i < inheritedProperties.Count; ++i)
						{
							string existingName;
							if (inheritedProperties[i] is GMObjectProperty_Controller)
								existingName = ((GMObjectProperty_Controller)inheritedProperties[i]).varName;
							else
								existingName = ((GMOverriddenProperty_Controller)inheritedProperties[i]).varName;

							if (uniqueName == existingName)
							{
								uniqueName = prefix + (suffix++).ToString();
								unique = false;
								break;
							}
						}
					}

					// Passing this property's own controller to IsPropertyNameUnique reads the
					// controller property, which creates the controller on first use.
					if (!gmobject.IsPropertyNameUnique(uniqueName, controller))
					{
						uniqueName = prefix + (suffix++).ToString();
						unique = false;
					}
				}
			}

			return uniqueName;
		}
		
		// Clear resource filter
		public void ClearResourceFilter()
		{
			// Resets to the same ten-kind default as m_resourceFilter and goes through the setter,
			// so a locked model ignores it and an unchanged filter raises no event.
			resourceFilter = eResource.TileSet | eResource.Sprite | eResource.Sound | eResource.Path | eResource.Script | eResource.Shader | eResource.Font | eResource.Timeline | eResource.Object | eResource.Room;
		}
	}
	
	
	//
	// CONTROLLER
	//
	[Inspectable("GMObjectProperty", null, 564, IsLocalised = false)]
	public class GMObjectProperty_Controller : ControllerBase
	{
		/// <summary>
		/// Tells the MVC base which model type this controller wraps.
		/// </summary>
		internal override Type ModelType { get { return typeof(GMObjectProperty_Model); } }
		
		
		// Model access and object access
		private  GMObjectProperty_Model objectModel { get { return m_pObject as GMObjectProperty_Model; } }
		
		// Retrieve correct view
		public   GMObjectProperty_View view { get { return m_pObject.view as GMObjectProperty_View; } }
		
		////////////////////////////////////////////////////////////////////////////////////////////////////////////
		
		// Constructors
		public GMObjectProperty_Controller(GMObjectProperty_Model _model) : base(_model) {}
		
		////////////////////////////////////////////////////////////////////////////////////////////////////////////
		
		// All model data accessible and configurable via Inspectors
		
		
		// Parent stuff; We are our own parent
		public Type        parentType { get { return typeof(ControllerBase); } }
		public ControllerBase parent     { get { return this;               } }

		/// <summary>
		/// Each inspectable setter checks the model's lock before forwarding; the model setter then
		/// applies its own lock, deleted and equality checks.
		/// </summary>
		[Inspectable("varName", "Inspector_Tooltip_varName", 593, IsLocalised = false)]
		public string varName
		{
			get { return objectModel.varName; }
			set { if (!objectModel.locked) objectModel.varName = value; }
		}
		
		[Inspectable("varType", "Inspector_Tooltip_varType", 603, IsLocalised = false)]
		public eObjectPropertyType varType
		{
			get { return objectModel.varType; }
			set { if (!objectModel.locked) objectModel.varType = value; }
		}

		/// <summary>
		/// Read-only in the inspector: the label only changes through varType.
		/// </summary>
		[Inspectable("varTypeLabel", "Inspector_Tooltip_varTypeLabel", 613, IsLocalised = false)]
		public string varTypeLabel
		{
			get { return objectModel.varTypeLabel; }
		}
		
		[Inspectable("value", "Inspector_Tooltip_value", 622, IsLocalised = false)]
		public string value
		{
			get { return objectModel.value; }
			set { if (!objectModel.locked) objectModel.value = value; }
		}
		
		[Inspectable("rangeEnabled", "Inspector_Tooltip_rangeEnabled", 632, IsLocalised = false)]
		public bool rangeEnabled
		{
			get { return objectModel.rangeEnabled; }
			set { if (!objectModel.locked) objectModel.rangeEnabled = value; }
		}
		
		[Inspectable("rangeMin", "Inspector_Tooltip_rangeMin", 642, IsLocalised = false)]
		public float rangeMin
		{
			get { return objectModel.rangeMin; }
			set { if (!objectModel.locked) objectModel.rangeMin = value; }
		}
		
		[Inspectable("rangeMax", "Inspector_Tooltip_rangeMax", 652, IsLocalised = false)]
		public float rangeMax
		{
			get { return objectModel.rangeMax; }
			set { if (!objectModel.locked) objectModel.rangeMax = value; }
		}
		
		[Inspectable("listItems", "Inspector_Tooltip_listItems", 662, IsLocalised = false)]
		public List<string> listItems
		{
			// Both directions copy the list, so inspector edits to a returned list do not reach
			// the model until assigned back through the setter, which raises the change event.
			get { return objectModel.listItems == null ? null : new List<string>(objectModel.listItems); }
			set
			{
				if (objectModel.locked)
					return;
				if (value == null)
					objectModel.listItems = null;
				else
					objectModel.listItems = new List<string>(value);
			}
		}
		
		[Inspectable("multiselect", "Inspector_Tooltip_multiselect", 672, IsLocalised = false)]
		public bool multiselect
		{
			get { return objectModel.multiselect; }
			set { if (!objectModel.locked) objectModel.multiselect = value; }
		}
		
		[Inspectable("resourceFilter", "Inspector_Tooltip_resourceFilter", 682, IsLocalised = false)]
		public eResource resourceFilter
		{
			get { return objectModel.resourceFilter; }
			set { if (!objectModel.locked) objectModel.resourceFilter = value; }
		}
		
		/// <summary>
		/// Read-only here; only the model can move a property to another owner.
		/// </summary>
		[Inspectable("objectId", "Inspector_Tooltip_objectId", 692, IsLocalised = false)]
		public Guid objectId
		{
			get { return objectModel.objectId; }
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////////////
		
		public GMObjectProperty_Controller Clone()
		{
			return (GMObjectProperty_Controller)base.Clone();
		}
		
		
		// Ensure name is unique within the object it belongs to
		public string GetLocallyUniqueName(string _name)
		{
			// Delegates to the model, which checks names against the model's own owner object.
			return objectModel.GetLocallyUniqueName(_name);
		}

		// Clear resource filter
		public void ClearResourceFilter()
		{
			objectModel.ClearResourceFilter();
		}
	}
	
	
	//
	// VIEW
	//
	public class GMObjectProperty_View : ViewBase
	{
		/// <summary>
		/// Tells the MVC base which model type this view reads.
		/// </summary>
		internal override Type ModelType { get { return typeof(GMObjectProperty_Model); } }
		
		
		// Model access
		private  GMObjectProperty_Model objectModel { get { return m_pObject as GMObjectProperty_Model; } }
		
		////////////////////////////////////////////////////////////////////////////////////////////////////////////
		
		// Constructors
		public GMObjectProperty_View(GMObjectProperty_Model _model) : base(_model) {}
		
		////////////////////////////////////////////////////////////////////////////////////////////////////////////
		
		// Parent stuff; We are our own parent
		public Type        parentType        { get { return typeof(ViewBase);        } }
		public ViewBase parent            { get { return this;                        } }
		
		
		// Model data accessible and configurable by the view; no setters (obviously)
		
		public string varName { get { return objectModel.varName; } }
		
		public eObjectPropertyType varType { get { return objectModel.varType; } }

		public string varTypeLabel { get { return objectModel.varTypeLabel; } }
		
		public string value { get { return objectModel.value; } }
		
		public bool rangeEnabled { get { return objectModel.rangeEnabled; } }
		
		public float rangeMin { get { return objectModel.rangeMin; } }
		
		public float rangeMax { get { return objectModel.rangeMax; } }
		
		/// <summary>
		/// Returns a copy so view consumers cannot change the model's list.
		/// </summary>
		public List<string> listItems { get { return objectModel.listItems == null ? null : new List<string>(objectModel.listItems); } }
		
		public bool multiselect { get { return objectModel.multiselect; } }
		
		public eResource resourceFilter { get { return objectModel.resourceFilter; } }
		
		public Guid objectId { get { return objectModel.objectId; } }


		////////////////////////////////////////////////////////////////////////////////////////////////////////////
		
		public GMObjectProperty_View Clone()
		{
			return (GMObjectProperty_View)base.Clone();
		}
	}
}
