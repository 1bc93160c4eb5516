/*
 * Read-only counterpart of the options controller over the same model type. It exposes no values
 * of its own and forwards SupportsConfigs and GetPreferenceList to the model exactly as the
 * controller does.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    public class GMOptionsBase_View : GMResource_View
    {
        private GMOptionsBase_Model objectModel {get {return m_pObject as GMOptionsBase_Model;}}
        internal override Type ModelType {get { return typeof(GMOptionsBase_Model); }}

        #region Model Accessors
        // Our inherited members from GMResource
        public Type parentType { get { return typeof(GMResource_View); } }
        /// <summary>
        /// Returns this instance typed as the base view.
        /// </summary>
        public GMResource_View parent { get { return this; } }

        #endregion
        

        #region Constructor
        public GMOptionsBase_View(GMOptionsBase_Model _model) : base(_model)
        {
        }

        public new GMOptionsBase_View Clone()
        {
            // The cast throws if base.Clone yields another view type.
            return (GMOptionsBase_View)base.Clone();
        }

        #endregion
        #region Model Interface Wrapping
        internal override bool SupportsConfigs() {
            // The model's answer replaces the base one, the same as in the controller.
            return objectModel.SupportsConfigs();
        }

        public List<Preference> GetPreferenceList() {
            // Returns whatever list the model produces, passed through unchanged.
            return objectModel.GetPreferenceList();
        }
        #endregion
    }
}
