/*
 * Read-only counterpart of the shader controller: it exposes the model's type without a setter and
 * forwards menu construction to the GMShader_Model in m_pObject. The menu entries still change the
 * model's type when checked, because the model's menu callbacks use the model's setter.
 */
using SolbeTec.MVC;
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// ModelBase code for GMShader
    /// </summary>
    public class GMShader_View : GMResource_View
    {
        private GMShader_Model objectModel { get { return m_pObject as GMShader_Model; } }
        internal override Type ModelType { get { return typeof(GMShader_Model); } }

        /// <summary>
        /// The type of the parent View
        /// </summary>
        public Type parentType { get { return typeof(GMResource_View); } }

        /// <summary>
        /// The reference to the parent View
        /// </summary>
        public GMResource_View parent { get { return this; } }

        public eShaderType type
        {
            get { return objectModel.type; }
        }

        public GMShader_View(GMShader_Model _model)
            : base(_model)
        { }

        public new GMShader_View Clone()
        {
            return (GMShader_View)base.Clone();
        }

        public MenuEntry AddShaderTypeMenu(ContextMenu _menu, Action<eShaderType> _setCallback)
        { return objectModel.AddShaderTypeMenu(_menu, _setCallback); }
    }
}
