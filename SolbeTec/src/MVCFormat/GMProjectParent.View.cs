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
    /// This is the read-only counterpart of the parent controller: it returns copies and views of
    /// the same model fields, and it has no setters or lock checks.
    /// </summary>
    public class GMProjectParent_View : ViewBase
    {
        /// <summary>
        /// The same precondition applies: m_pObject must be a GMProjectParent_Model.
        /// </summary>
        private GMProjectParent_Model objectModel { get { return m_pObject as GMProjectParent_Model; } }
        internal override Type ModelType { get { return typeof(GMProjectParent_Model); } }
        public Type parentType { get { return typeof(ViewBase); } }
        public ViewBase parent { get { return this; } }

		// ----------------------------------------------------------------------
		// **** Start of Generated Properties
		// InspectableID.GMProjectParent__projectPath = 473;
		public string projectPath {
			get { return objectModel.projectPath; }
		}

		// InspectableID.GMProjectParent__hiddenResources = 483;
		public List<Guid> hiddenResources {
			get {
				if (objectModel.hiddenResources == null)
					return null;
				// The list is copied on read, so the hidden ids cannot be changed through the
				// view.
				return new List<Guid>(objectModel.hiddenResources);
			}
		}

		// InspectableID.GMProjectParent__alteredResources = 493;
		public Dictionary<Guid,GMResourceInfo_View> alteredResources {
			get {
				if (objectModel.alteredResources == null)
					return null;
				// Each altered model is mapped to its view under the same key, and the order
				// follows the plain Dictionary rather than being sorted.
				Dictionary<Guid,GMResourceInfo_View> mvc=new Dictionary<Guid,GMResourceInfo_View>();
				foreach (KeyValuePair<Guid,GMResourceInfo_Model> pair in objectModel.alteredResources)
					mvc.Add(pair.Key,pair.Value.view);
				return mvc;
			}
		}


		// **** End of Generated Properties
		// ----------------------------------------------------------------------

        public GMProjectParent_View(GMProjectParent_Model _model)
        :
            base(_model)
        {
        }

        public GMProjectParent_View Clone()
        {
            // The base clone is narrowed to this view type.
            return (GMProjectParent_View)base.Clone();
        }
    }

}
