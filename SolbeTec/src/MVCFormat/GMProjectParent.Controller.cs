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
    /// The class is registered with the inspector under its own id, and each property below carries
    /// its own id as well.
    /// </summary>
    [Inspectable("GMProjectParent", null, InspectableID.GMProjectParent, IsLocalised = false)]
    public class GMProjectParent_Controller : ControllerBase
    {
        /// <summary>
        /// Every member relies on this cast, so m_pObject must be a GMProjectParent_Model.
        /// </summary>
        private GMProjectParent_Model objectModel { get { return m_pObject as GMProjectParent_Model; } }
        internal override Type ModelType { get { return typeof(GMProjectParent_Model); } }
        /// <summary>
        /// The view is reached through the same underlying object, so it reads the state this
        /// controller writes.
        /// </summary>
        public GMProjectParent_View view { get { return m_pObject.view as GMProjectParent_View; } }
        public Type parentType { get { return typeof(ControllerBase); } }
        public ControllerBase parent { get { return this; } }

		// ----------------------------------------------------------------------
		// **** Start of Generated Properties
		[Inspectable("projectPath", "Inspector_Tooltip_projectPath", InspectableID.GMProjectParent__projectPath, IsLocalised = false)]
		public string projectPath {
			get { return objectModel.projectPath; }
			set {
				// The new path is ignored without notice while the model is locked.
				if (!objectModel.locked) {
					objectModel.projectPath = value;
				}
			}
		}

		[Inspectable("hiddenResources", "Inspector_Tooltip_hiddenResources", InspectableID.GMProjectParent__hiddenResources, IsLocalised = false)]
		public List<Guid> hiddenResources {
			get {
				if (objectModel.hiddenResources == null)
					return null;
				// A copy is returned. For example, removing an id from the returned list leaves
				// that resource hidden in the model until the list is assigned back.
				return new List<Guid>(objectModel.hiddenResources);
			}
			set {
				if (!objectModel.locked) {
					// null clears the stored list; any other list is copied so the caller's later
					// edits stay out of the model.
					if (value == null)
						objectModel.hiddenResources = null;
					else
						objectModel.hiddenResources = new List<Guid>(value);
				}
			}
		}

		[Inspectable("alteredResources", "Inspector_Tooltip_alteredResources", InspectableID.GMProjectParent__alteredResources, IsLocalised = false)]
		public Dictionary<Guid,GMResourceInfo_Controller> alteredResources {
			get {
				if (objectModel.alteredResources == null)
					return null;
				// Unlike the project's resources, alteredResources is a plain Dictionary, so the
				// returned map has no sorted key order.
				Dictionary<Guid,GMResourceInfo_Controller> mvc=new Dictionary<Guid,GMResourceInfo_Controller>();
				foreach (KeyValuePair<Guid,GMResourceInfo_Model> pair in objectModel.alteredResources)
					mvc.Add(pair.Key,pair.Value.controller);
				return mvc;
			}
			set {
				if (!objectModel.locked) {
					if (value == null) {
						objectModel.alteredResources = null;
					} else {
						// Each controller is turned back into its model by id through the model
						// manager, and the finished map replaces the stored one as a whole.
						Dictionary<Guid,GMResourceInfo_Model> mvc=new Dictionary<Guid,GMResourceInfo_Model>();
						foreach (KeyValuePair<Guid,GMResourceInfo_Controller> pair in value)
							mvc.Add(pair.Key,m_pObject.ModelManager.FindObject<GMResourceInfo_Model>(pair.Value.id));
						objectModel.alteredResources = mvc;
					}
				}
			}
		}

		// **** End of Generated Properties
		// ----------------------------------------------------------------------

        public GMProjectParent_Controller(GMProjectParent_Model _model)
        :
            base(_model)
        {
        }

        public GMProjectParent_Controller Clone()
        {
            // The base clone is narrowed to this controller type.
            return (GMProjectParent_Controller)base.Clone();
        }
    }

}
