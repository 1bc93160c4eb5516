/*
 * Wraps an instance layer model in two access objects: a controller that can change the layer's
 * parent layer and its list of instances, and a read-only view of the same data. Both read from
 * the one model held in m_pObject. On each read, both turn the model's list of instance models
 * into a fresh list of those instances' controllers or views.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Inspector;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	[Inspectable("GMRInstanceLayer", null, 469, IsLocalised = false)]
	public class GMRInstanceLayer_Controller : GMRLayer_Controller
	{
		private GMRInstanceLayer_Model objectModel => m_pObject as GMRInstanceLayer_Model;
		internal override Type ModelType => typeof(GMRInstanceLayer_Model);

		
		public GMRInstanceLayer_View view => m_pObject.view as GMRInstanceLayer_View;

		public Type parentType => typeof(GMRLayer_Controller);
		public GMRLayer_Controller parent => this;

		[Inspectable("parentLayer", "Inspector_Tooltip_parentLayer", 498, IsLocalised = false)]
		public GMRInstanceLayer_View parentLayer
		{
			// Writes are dropped while the model is locked, and no event or error is raised here.
			get => objectModel.parentLayer;
			set
			{
				if(!objectModel.locked)
					objectModel.parentLayer = value;
			}
		}
		
		/// <summary>
		/// Every read builds a new list, so editing the returned list does not change the model.
		/// Null model entries are skipped, and a null model list gives null rather than an empty
		/// list.
		/// </summary>
		[LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage = "Validation_LayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		[Inspectable("instances", "Inspector_Tooltip_instances", 509, IsLocalised = false)]
		public List<GMRInstance_Controller> instances
		{
			get
			{
				if(objectModel.instances == null) return null;
				List<GMRInstance_Controller> reflist = new List<GMRInstance_Controller>();
				foreach(var item in objectModel.instances)
				{
					if(item != null)
					reflist.Add(item.controller);
				}
				return reflist;
			}
			set
			{
				// The incoming list is checked against this property's validation attributes
				// first. If the model is locked or the list is rejected, the old list stays.
				if(!objectModel.locked && Validation.Validate(value, GetType().GetProperty("instances"), m_pObject, true))
				{
					if(value == null)
					{
						objectModel.instances = null;
						return;
					}
					List<GMRInstance_Model> refList = new List<GMRInstance_Model>();
					foreach(var item in value)
					{
						// Each controller is mapped back to its model by id through the model
						// manager, so the model stores models, not the controllers passed in.
						refList.Add(m_pObject.ModelManager.FindObject<GMRInstance_Model>(item.id));
					}
					objectModel.instances = refList;
				}
			}
		}
		public GMRInstanceLayer_Controller(GMRInstanceLayer_Model _model)
		: base(_model)
		{ }
		public GMRInstanceLayer_Controller Clone()
		{
			return (GMRInstanceLayer_Controller)base.Clone();
		}
	}

	public class GMRInstanceLayer_View : GMRLayer_View
	{
		private GMRInstanceLayer_Model objectModel => m_pObject as GMRInstanceLayer_Model;
		
		internal override Type ModelType => typeof(GMRInstanceLayer_Model);
		
		public Type parentType => typeof(GMRLayer_View);
		public GMRLayer_View parent => this;

		public GMRInstanceLayer_View parentLayer
		{
			get => objectModel.parentLayer;
		}
		
		public List<GMRInstance_View> instances
		{
			get
			{
				// Same conversion as the controller's getter, except that it yields views.
				if(objectModel.instances == null) return null;
				List<GMRInstance_View> reflist = new List<GMRInstance_View>();
				foreach(var item in objectModel.instances)
				{
					if(item != null)
					reflist.Add(item.view);
				}
				return reflist;
			}
		}
		public GMRInstanceLayer_View(GMRInstanceLayer_Model _model)
		: base(_model)
		{ }
		public GMRInstanceLayer_View Clone()
		{
			return (GMRInstanceLayer_View)base.Clone();
		}
	}
}
