/*
 * Exposes a shader resource's model to the inspector and other callers. Every member reads from,
 * or forwards to, the GMShader_Model held in m_pObject, so no state is kept here. The type
 * property is the only inspectable value, and the shader-type menu is built entirely by the model.
 */
using SolbeTec.MVC;
using SolbeTec.Inspector;
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// ModelBase code for GMShader
    /// </summary>
    [Inspectable("GMShader", null, 268, IsLocalised = false)]
    public class GMShader_Controller : GMResource_Controller
    {
        /// <summary>
        /// Null when m_pObject is not a GMShader_Model, and members that use it then throw a
        /// NullReferenceException.
        /// </summary>
        private GMShader_Model objectModel { get { return m_pObject as GMShader_Model; } }
        internal override Type ModelType { get { return typeof(GMShader_Model); } }

        /// <summary>
        /// Gets the view instance for this controller.
        /// </summary>
        public new GMShader_View view { get { return m_pObject.view as GMShader_View; } }

        /// <summary>
        /// The type of the parent Controller
        /// </summary>
        public Type parentType { get { return typeof(GMResource_Controller); } }

        /// <summary>
        /// The reference to the parent Controller
        /// </summary>
        public GMResource_Controller parent { get { return this; } }

        /// <summary>
        /// Writes are dropped while the model is locked. The model's own setter checks the lock
        /// again and also ignores deleted models and unchanged values.
        /// </summary>
        [Inspectable("type", "Inspector_Tooltip_type", 297, IsLocalised = false)]
        public eShaderType type
        {
            get { return objectModel.type; }
            set { if (!objectModel.locked) { objectModel.type = value; } }
        }


        public GMShader_Controller(GMShader_Model _model)
            : base(_model)
        { }

        public new GMShader_Controller Clone()
        {
            return (GMShader_Controller)base.Clone();
        }

        public MenuEntry AddShaderTypeMenu(ContextMenu _menu, Action<eShaderType> _setCallback)
        { return objectModel.AddShaderTypeMenu(_menu, _setCallback); }
    }
}
