// Generated file

using System;
using System.Collections.Generic;
using SolbeTec.MVC;
using SolbeTec.Core.Undo;
using SolbeTec.Resources;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// This is a read-only mirror of the project model. It exposes the same fields as the
    /// controller but has no setters, so the lock flag never matters here, and related objects come
    /// back as their views.
    /// </summary>
    public class GMProject_View : ViewBase
    {
        /// <summary>
        /// The same precondition as in the controller applies: m_pObject must be a GMProject_Model.
        /// </summary>
        private GMProject_Model objectModel { get { return m_pObject as GMProject_Model; } }
        internal override Type ModelType { get { return typeof(GMProject_Model); } }
        public Type parentType { get { return typeof(ViewBase); } }
        public ViewBase parent { get { return this; } }

		// ----------------------------------------------------------------------
		// **** Start of Generated Properties
		// InspectableID.GMProject__parentProject = 942;
		public GMProjectParent_View parentProject {
			get {
				// A missing parent gives null; otherwise the getter returns the parent's view, not
				// its controller.
				if (objectModel.parentProject == null)
					return null;
				else
					return objectModel.parentProject.view;
			}
		}

		// InspectableID.GMProject__configs = 952;
		public List<string> configs {
			get {
				if (objectModel.configs == null)
					return null;
				// The list is copied on read, so callers cannot alter the model's list through the
				// view.
				return new List<string>(objectModel.configs);
			}
		}

		// InspectableID.GMProject__script_order = 962;
		public List<Guid> script_order {
			get {
				if (objectModel.script_order == null)
					return null;
				return new List<Guid>(objectModel.script_order);
			}
		}

		// InspectableID.GMProject__resources = 972;
		public SortedDictionary<Guid,GMResourceInfo_View> resources {
			get {
				if (objectModel.resources == null)
					return null;
				// Each model is swapped for its view under the same Guid key, and the
				// SortedDictionary keeps the entries in Guid order.
				SortedDictionary<Guid,GMResourceInfo_View> mvc=new SortedDictionary<Guid,GMResourceInfo_View>();
				foreach (KeyValuePair<Guid,GMResourceInfo_Model> pair in objectModel.resources)
					mvc.Add(pair.Key,pair.Value.view);
				return mvc;
			}
		}

		// InspectableID.GMProject__allresources = 982;
		public SortedDictionary<Guid,GMResourceInfo_View> allresources {
			get {
				if (objectModel.allresources == null)
					return null;
				// This is the same mapping as for resources, applied to the separate allresources
				// field.
				SortedDictionary<Guid,GMResourceInfo_View> mvc=new SortedDictionary<Guid,GMResourceInfo_View>();
				foreach (KeyValuePair<Guid,GMResourceInfo_Model> pair in objectModel.allresources)
					mvc.Add(pair.Key,pair.Value.view);
				return mvc;
			}
		}

		// InspectableID.GMProject__IsDnDProject = 992;
		public bool IsDnDProject {
			get { return objectModel.IsDnDProject; }
		}

		// InspectableID.GMProject__option_ecma = 1002;
		public bool option_ecma {
			get { return objectModel.option_ecma; }
		}

		// InspectableID.GMProject__tutorial = 1012;
		public string tutorial {
			get { return objectModel.tutorial; }
		}


		// **** End of Generated Properties
		// ----------------------------------------------------------------------

        public GMProject_View(GMProject_Model _model)
        :
            base(_model)
        {
        }

        public GMProject_View Clone()
        {
            // The base clone is narrowed to this view type.
            return (GMProject_View)base.Clone();
        }
    }

}
