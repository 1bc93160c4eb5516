/*
 * Links a property on one game object back to a GMObjectProperty it inherits, keeping only an
 * optional override of that property's value. propertyId names the source property, and
 * propertyView holds that property's view, whose change and delete events this model listens to.
 * The link is resolved in Finalise, and linkViews re-resolves it whenever propertyId changes.
 * varName and varTypeLabel always come from the source; value comes from the source until this
 * model stores one of its own. Events from the source are forwarded under the same names, plus a
 * "GMObjectProperty." prefixed copy, and deleting the source deletes this override.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	//
	// MODEL
	//
	[DataContract]
	public class GMOverriddenProperty_Model : ModelBase
	{
		internal static new MVCVersion       LatestMVCVersion  { get { return MVCVersion.Parse("1.0"); } }
		
		// Construct property specific controller
		public  GMOverriddenProperty_Controller controller { get { if (m_controller == null) CreateController(); return m_controller as GMOverriddenProperty_Controller; } }
		
		// Construct property specific view
		public  GMOverriddenProperty_View view { get { if (m_view == null) CreateView(); return m_view as GMOverriddenProperty_View; } }
		
		////////////////////////////////////////////////////////////////////////////////////////////////////////////
		
		// Constructors
		public GMOverriddenProperty_Model()                                                             { m_modelName = "GMOverriddenProperty"; m_mvcversion = LatestMVCVersion; linkViews(); }
		/// <summary>
		/// linkViews attaches the propertyId handler; the cloning constructor below leaves that to
		/// Finalise.
		/// </summary>
		public GMOverriddenProperty_Model(Guid _id, ModelManager _pModelManager)                        : base(_id, _pModelManager)           { m_modelName = "GMOverriddenProperty"; m_mvcversion = LatestMVCVersion; linkViews(); }
		public GMOverriddenProperty_Model(Guid _id, ModelManager _pModelManager, GMOverriddenProperty_Model _cloneModel) : base(_id, _pModelManager, _cloneModel) { m_modelName = "GMOverriddenProperty"; }
		
		////////////////////////////////////////////////////////////////////////////////////////////////////////////
		
		// Parent stuff; We are our own parent
		public Type        parentType { get { return typeof(ModelBase); } }
		public ModelBase   parent     { get { return this;               } }

		/// <summary>
		/// Holds the linked source view; switching it moves the event handlers from the old view to
		/// the new one.
		/// </summary>
		public GMObjectProperty_View propertyView
		{
			get { return m_propertyView; }
			set
			{
				if (m_locked || m_deleted) return;
				if (!ComparePropertyValue(value, propertyView))
				{
					// Unhook the old view if it exists
					if (m_propertyView != null)
					{
						// Detach first so a replaced source no longer drives this model's events
						// or deletes it.
						m_propertyView.OnDelete -= ParentPropertyDeleted;
						m_propertyView.OnChange -= ParentPropertyChanged;
					}

					// Assign the new value
					m_propertyView = value;

					// Hook up the new view if it exists
					if (m_propertyView != null)
					{
						m_propertyView.OnDelete += ParentPropertyDeleted;
						m_propertyView.OnChange += ParentPropertyChanged;

						// Listeners are told the inherited fields may differ now. Setting the view
						// to null raises none of these events.
						Throw_OnChange($"varTypeLabel");
						Throw_OnChange($"varName");
						Throw_OnChange($"value");
					}
				}
			}
		}
		private GMObjectProperty_View m_propertyView;

		private void propertyViewChanged(object _sender, string _property)
		{
			if (!m_deleted)
				Throw_OnChange($"propertyView.{_property}");
		}

		private void propertyViewDeleted(object _sender)
		{
			propertyView = null;
		}

		private Guid  m_propertyId = Guid.Empty;
		[DataMember]
		public Guid propertyId { get { return (Guid)GetConfigProperty($"propertyId", m_propertyId); } set {
			if (m_locked || m_deleted || ComparePropertyValue(value, propertyId)) return;
			SetConfigProperty($"propertyId", value, ref m_propertyId);
			Throw_OnChange($"propertyId");
		} }

		private Guid m_objectId = Guid.Empty;
		[DataMember]
		public Guid objectId { get { return (Guid)GetConfigProperty($"objectId", m_objectId); } set {
			if (m_locked || m_deleted || ComparePropertyValue(value, objectId)) return;
			SetConfigProperty($"objectId", value, ref m_objectId);
			Throw_OnChange($"objectId");
		} }

		private string m_varName;
		/// <summary>
		/// The getter reads the source view's name, so it needs propertyView to be set. The setter
		/// compares against that inherited name.
		/// </summary>
		public string varName { get { return propertyView.varName; } set {
			if (m_locked || m_deleted || ComparePropertyValue(value, varName)) return;
			m_varName = value;
			Dirty = true;
			Throw_OnChange($"varName");
		} }

		private string m_varTypeLabel;
		/// <summary>
		/// Like varName, the getter reads the source view's label and needs a linked view.
		/// </summary>
		public string varTypeLabel { get { return propertyView.varTypeLabel; } set {
			if (m_locked || m_deleted || ComparePropertyValue(value, varTypeLabel)) return;
			m_varTypeLabel = value;
			Dirty = true;
			Throw_OnChange($"varTypeLabel");
		} }

		private string m_value;
		[DataMember]
		public string value
		{
			get {
				// A null m_value means no override, so the source property's value is shown while
				// a view is linked.
				if (m_value == null && m_propertyView != null)
					return m_propertyView.value;
				return (string)GetConfigProperty($"value", m_value);
			}
			set {
				// No equality check: every unlocked assignment is stored through the config layer
				// and raises "value".
				if (m_locked || m_deleted)
					return;
				SetConfigProperty($"value", value, ref m_value);
				Throw_OnChange($"value");
			}
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////////////

		// Copy all data from another model
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			// Copies only propertyId, objectId and value; the view link is rebuilt from propertyId
			// by other code.
			base.Copy(_copyModel, _sendEvents);
			var other = _copyModel as GMOverriddenProperty_Model;
			if (other == null)
				return;

			if (m_propertyId != other.m_propertyId) { m_propertyId = other.m_propertyId; if (_sendEvents) Throw_OnChange($"propertyId"); }
			if (m_objectId != other.m_objectId)     { m_objectId = other.m_objectId;     if (_sendEvents) Throw_OnChange($"objectId"); }
			if (m_value != other.m_value)           { m_value = other.m_value;           if (_sendEvents) Throw_OnChange($"value"); }
		}

		// Overwrite data with another model, recording each change
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			// Same three fields as Copy, recorded in _changeList instead of raising events.
			base.OverwriteWithModel(_copyModel, _changeList);
			var other = _copyModel as GMOverriddenProperty_Model;
			if (other == null)
				return;

			if (m_propertyId != other.m_propertyId) { m_propertyId = other.m_propertyId; _changeList.Add(new ModelPropertyChange(this, $"propertyId")); }
			if (m_objectId != other.m_objectId)     { m_objectId = other.m_objectId;     _changeList.Add(new ModelPropertyChange(this, $"objectId")); }
			if (m_value != other.m_value)           { m_value = other.m_value;           _changeList.Add(new ModelPropertyChange(this, $"value")); }
		}

		public override List<ModelBase> AllSubMVCModels() { return base.AllSubMVCModels(); }

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMOverriddenProperty_Controller)); }
		protected override void CreateView()       { m_view = CreateAccess(typeof(GMOverriddenProperty_View)); }

		internal override void DeleteMVCObjectReferences()  {}
		internal override void DestroyMVCObjectReferences() {}
		internal override void DisposeMVCObjectReferences() {}

		internal override void PushConfig_Collections(string _configName) { base.PushConfig_Collections(_configName); }
		internal override void PopConfig_Collections()                    { base.PopConfig_Collections(); }

		protected override void MVCConfigsFunction(MethodBase _method, object[] _params) {}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas) {}

		public override void Finalise()
		{
			// Resolves the saved id to the source model and links its view. If no model is found,
			// propertyView is left unchanged.
			if (m_propertyId != Guid.Empty)
			{
				var property = IDE.ms_ModelManager.FindObject<GMObjectProperty_Model>(m_propertyId);
				if (property != null)
					propertyView = property.view;
			}
			// linkViews runs here only when m_loaded is false; the first two constructors call it
			// themselves.
			if (!m_loaded)
				linkViews();
			base.Finalise();
		}

		public GMOverriddenProperty_Model Clone()
		{
			return (GMOverriddenProperty_Model)base.Clone();
		}

		public void linkViews()
		{
			// The handler listens to this model's own OnChange and reacts only to "propertyId".
			ChangedEventCallback changedProperty = (_sender, _property) =>
			{
				if (_property != "propertyId") return;
				// When the id points to no model, the link is cleared.
				GMObjectProperty_View newView = m_propertyId == Guid.Empty ? null : IDE.ms_ModelManager.FindObject<GMObjectProperty_Model>(m_propertyId)?.view;
				// An empty id, or an id that finds no model, gives a null view and unhooks the old
				// source. The setter runs only when the view actually differs.
				if (newView != propertyView)
					propertyView = newView;
			};

			OnChange += changedProperty;
		}

		/// <summary>
		/// Deleting the source property also deletes this override.
		/// </summary>
		public void ParentPropertyDeleted(object _sender) { Delete(); }
		
		public void ParentPropertyChanged(object _sender, string _property)
		{
			// Source value changes are forwarded only while this model has no value of its own.
			// Name and label always come from the source, so they are always forwarded. Every
			// event is also re-raised with a "GMObjectProperty." prefix, e.g. "rangeMin" also
			// raises "GMObjectProperty.rangeMin".
			if (m_value == null && _property == "value") Throw_OnChange("value");
			if (_property == "varTypeLabel") Throw_OnChange("varTypeLabel");
			if (_property == "varName")      Throw_OnChange("varName");
			Throw_OnChange($"GMObjectProperty.{_property}");
		}
	}
}
