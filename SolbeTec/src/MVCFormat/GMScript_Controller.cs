/*
 * Exposes a script model's two flags to the inspector, forwarding reads to the model and passing
 * writes through only while the model is not locked. The model held by the base class is cast on
 * each access, and the model's own setter decides whether a change event is raised.
 */
using System;
using System.ComponentModel.Design;

using SolbeTec.Core;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVCFormat
{
    #region Controller

    [Inspectable("GMScript", null, 224, IsLocalised = false)]
    public class GMScript_Controller : GMResource_Controller
    {
        private GMScript_Model objectModel {get{return m_pObject as GMScript_Model;}}
        internal override Type ModelType {get{return typeof(GMScript_Model);} }
        public GMScript_View view {get{return m_pObject.view as GMScript_View;} }

        public System.Type parentType {get{return typeof(GMResource_Controller);} }
        public GMResource_Controller parent {get{return this;} }

        public GMScript_Controller(GMScript_Model _model) : base(_model) { }


        [Inspectable("IsCompatibility", "Inspector_Tooltip_IsCompatibility", 253, IsLocalised = false)]
        public bool IsCompatibility
        {
            get { return objectModel.IsCompatibility; }
            // Writes to a locked model are dropped silently, and no error reaches the inspector.
            set { if(objectModel.locked == false) objectModel.IsCompatibility = value; }
        }


        [Inspectable("IsDnD", "Inspector_Tooltip_IsDnD", 263, IsLocalised = false)]
        public bool IsDnD
        {
            get { return objectModel.IsDnD; }
            set { if(objectModel.locked == false) objectModel.IsDnD = value; }
        }

        public new GMScript_Controller Clone() { return (GMScript_Controller)base.Clone(); }
    }

    #endregion Controller
}
