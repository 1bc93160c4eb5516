/*
 * Wraps a GMOptionsBase_Model for editing code and adds no properties beyond the shared base
 * members. Its two model calls, config support and the preference list, are forwarded straight to
 * the model, so their results depend entirely on it.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Inspector;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    [Inspectable("GMOptionsBase", null, 256, IsLocalised = false)]
    public class GMOptionsBase_Controller : GMResource_Controller
    {
        /// <summary>
        /// If m_pObject is not a GMOptionsBase_Model this is null, and both forwarded calls then
        /// throw.
        /// </summary>
        private GMOptionsBase_Model objectModel { get { return m_pObject as GMOptionsBase_Model; } }
        internal override Type ModelType { get { return typeof(GMOptionsBase_Model); } }
    
        // Our strongly typed view of our model.
        public new GMOptionsBase_View view { get { return m_pObject.view as GMOptionsBase_View; } }

        #region

        // Our inherited members from GMResource
        public Type parentType { get { return typeof(GMResource_Controller); } }
        /// <summary>
        /// Returns this instance typed as the base controller, not a separate object.
        /// </summary>
        public GMResource_Controller parent { get { return this; } }
        #endregion

        
        public GMOptionsBase_Controller(GMOptionsBase_Model _model) : base(_model)
        {
        }
        
        public new GMOptionsBase_Controller Clone()
        {
            // The cast throws if base.Clone yields a different controller type.
            return (GMOptionsBase_Controller)base.Clone();
        }

        #region Model Interface Wrapping
        internal override bool SupportsConfigs() {
            // Replaces the base answer with the model's SupportsConfigs result.
            return objectModel.SupportsConfigs();
        }

        public List<Preference> GetPreferenceList() {
            return objectModel.GetPreferenceList();
        }
        #endregion
    }
}
