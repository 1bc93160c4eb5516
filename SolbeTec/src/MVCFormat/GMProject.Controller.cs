// Generated file

using System;
using System.Collections.Generic;
using SolbeTec;
using SolbeTec.MVC;
using SolbeTec.Core.Undo;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// The attribute registers the class with the inspector under its own id, and each property
    /// below carries a separate id so the inspector can address that property on its own.
    /// </summary>
    [Inspectable("GMProject", null, InspectableID.GMProject, IsLocalised = false)]
    public class GMProject_Controller : ControllerBase
    {
        /// <summary>
        /// Every member below reads through this cast, so m_pObject must be a GMProject_Model;
        /// otherwise as yields null and each dereference of objectModel throws.
        /// </summary>
        private GMProject_Model objectModel { get { return m_pObject as GMProject_Model; } }
        internal override Type ModelType { get { return typeof(GMProject_Model); } }
        /// <summary>
        /// The view is built on the same underlying object, so the controller and the view see the
        /// same model state.
        /// </summary>
        public GMProject_View view { get { return m_pObject.view as GMProject_View; } }
        public Type parentType { get { return typeof(ControllerBase); } }
        /// <summary>
        /// parent returns the instance itself typed as its base class, and parentType reports that
        /// base type.
        /// </summary>
        public ControllerBase parent { get { return this; } }

		// ----------------------------------------------------------------------
		// **** Start of Generated Properties
		[Inspectable("parentProject", "Inspector_Tooltip_parentProject", InspectableID.GMProject__parentProject, IsLocalised = false)]
		public GMProjectParent_Controller parentProject {
			get {
				// A missing parent gives null; otherwise the getter hands back the parent's
				// controller, not its model, so callers stay in the controller layer.
				if (objectModel.parentProject == null)
					return null;
				else
					return objectModel.parentProject.controller;
			}
			set {
				// Writes are dropped without notice while the model is locked; nothing tells the
				// caller that the value was ignored.
				if (!objectModel.locked) {
					// The model stores model objects, so the incoming controller is resolved back
					// to its model through the model manager by its id.
					objectModel.parentProject = m_pObject.ModelManager.FindObject<GMProjectParent_Model>(value.id);
				}
			}
		}

		[Inspectable("configs", "Inspector_Tooltip_configs", InspectableID.GMProject__configs, IsLocalised = false)]
		public List<string> configs {
			get {
				if (objectModel.configs == null)
					return null;
				// A copy is returned. For example, adding a third entry to a returned two-entry
				// list leaves the model at two entries until the list is assigned back through the
				// setter.
				return new List<string>(objectModel.configs);
			}
			set {
				if (!objectModel.locked) {
					// null clears the stored list; any other list is copied, so later changes the
					// caller makes to its own list do not reach the model.
					if (value == null)
						objectModel.configs = null;
					else
						objectModel.configs = new List<string>(value);
				}
			}
		}

		[Inspectable("script_order", "Inspector_Tooltip_script_order", InspectableID.GMProject__script_order, IsLocalised = false)]
		public List<Guid> script_order {
			get {
				if (objectModel.script_order == null)
					return null;
				// The same copy-on-read rule as for configs applies, and the stored order of the
				// Guids is kept.
				return new List<Guid>(objectModel.script_order);
			}
			set {
				if (!objectModel.locked) {
					if (value == null)
						objectModel.script_order = null;
					else
						objectModel.script_order = new List<Guid>(value);
				}
			}
		}

		[Inspectable("resources", "Inspector_Tooltip_resources", InspectableID.GMProject__resources, IsLocalised = false)]
		public SortedDictionary<Guid,GMResourceInfo_Controller> resources {
			get {
				if (objectModel.resources == null)
					return null;
				// This builds a fresh map under the same Guid keys, with each model swapped for
				// its controller. The keys come from a dictionary, so Add never meets a duplicate,
				// and the SortedDictionary keeps the entries in Guid order.
				SortedDictionary<Guid,GMResourceInfo_Controller> mvc=new SortedDictionary<Guid,GMResourceInfo_Controller>();
				foreach (KeyValuePair<Guid,GMResourceInfo_Model> pair in objectModel.resources)
					mvc.Add(pair.Key,pair.Value.controller);
				return mvc;
			}
			set {
				if (!objectModel.locked) {
					if (value == null) {
						objectModel.resources = null;
					} else {
						// This reverses the getter: each controller is resolved to its model by
						// id. The assembled map then replaces the stored one as a whole rather
						// than being merged into it.
						SortedDictionary<Guid,GMResourceInfo_Model> mvc=new SortedDictionary<Guid,GMResourceInfo_Model>();
						foreach (KeyValuePair<Guid,GMResourceInfo_Controller> pair in value)
							mvc.Add(pair.Key,m_pObject.ModelManager.FindObject<GMResourceInfo_Model>(pair.Value.id));
						objectModel.resources = mvc;
					}
				}
			}
		}

		[Inspectable("allresources", "Inspector_Tooltip_allresources", InspectableID.GMProject__allresources, IsLocalised = false)]
		public SortedDictionary<Guid,GMResourceInfo_Controller> allresources {
			get {
				if (objectModel.allresources == null)
					return null;
				// This uses the same mapping as resources, but over the model's allresources
				// field, which is held apart from resources.
				SortedDictionary<Guid,GMResourceInfo_Controller> mvc=new SortedDictionary<Guid,GMResourceInfo_Controller>();
				foreach (KeyValuePair<Guid,GMResourceInfo_Model> pair in objectModel.allresources)
					mvc.Add(pair.Key,pair.Value.controller);
				return mvc;
			}
			set {
				if (!objectModel.locked) {
					if (value == null) {
						objectModel.allresources = null;
					} else {
						// allresources is replaced as a whole, with each entry looked up through
						// its controller's id.
						SortedDictionary<Guid,GMResourceInfo_Model> mvc=new SortedDictionary<Guid,GMResourceInfo_Model>();
						foreach (KeyValuePair<Guid,GMResourceInfo_Controller> pair in value)
							mvc.Add(pair.Key,m_pObject.ModelManager.FindObject<GMResourceInfo_Model>(pair.Value.id));
						objectModel.allresources = mvc;
					}
				}
			}
		}

		[Inspectable("IsDnDProject", "Inspector_Tooltip_IsDnDProject", InspectableID.GMProject__IsDnDProject, IsLocalised = false)]
		public bool IsDnDProject {
			get { return objectModel.IsDnDProject; }
			// This is a plain pass-through to the model, subject to the same lock check as every
			// other setter here.
			set {
				if (!objectModel.locked) {
					objectModel.IsDnDProject = value;
				}
			}
		}

		[Inspectable("option_ecma", "Inspector_Tooltip_option_ecma", InspectableID.GMProject__option_ecma, IsLocalised = false)]
		public bool option_ecma {
			get { return objectModel.option_ecma; }
			set {
				if (!objectModel.locked) {
					objectModel.option_ecma = value;
				}
			}
		}

		[Inspectable("tutorial", "Inspector_Tooltip_tutorial", InspectableID.GMProject__tutorial, IsLocalised = false)]
		public string tutorial {
			get { return objectModel.tutorial; }
			set {
				if (!objectModel.locked) {
					objectModel.tutorial = value;
				}
			}
		}

		// **** End of Generated Properties
		// ----------------------------------------------------------------------

        public GMProject_Controller(GMProject_Model _model)
        :
            base(_model)
        {
        }

        public GMProject_Controller Clone()
        {
            // The base clone is narrowed to this type so callers need no cast.
            return (GMProject_Controller)base.Clone();
        }

        public override bool OnDeserialize()
        {
            // The deserialization work is left to the model, and its result is passed back
            // unchanged.
            return objectModel.OnDeserialize();
        }

		/// <summary>
		/// This internal hook forwards to the model, so code in this assembly can mark a resource
		/// inactive without going through the inspectable properties.
		/// </summary>
		internal void SetResourceInactive(Guid _id, GMResourceInfo_Model _resInfo)
		{
			objectModel.SetResourceInactive(_id, _resInfo);
		}

    }

}
