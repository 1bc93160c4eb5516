/*
 * Gives the view read-only access to the script flags by reading them from the model on every
 * call, so it always shows the model's current values and offers no way to change them.
 */
using System;
using SolbeTec.MVC;
using SolbeTec.Resources;

namespace SolbeTec.MVCFormat
{
    #region View

    public class GMScript_View : GMResource_View
    {
        private GMScript_Model objectModel { get { return m_pObject as GMScript_Model; } }
        internal override Type ModelType { get { return typeof(GMScript_Model); } }

        public System.Type parentType { get { return typeof(GMResource_View); } }
        public GMResource_View parent { get { return this; } }

        public GMScript_View(GMScript_Model _model) : base(_model) { }

        public new GMScript_View Clone() { return (GMScript_View)base.Clone(); }

        public bool IsCompatibility {get{return objectModel.IsCompatibility; } }

        public bool IsDnD {get{return objectModel.IsDnD; } }
    }

    #endregion View
}
