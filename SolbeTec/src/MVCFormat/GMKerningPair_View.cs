/*
 * Exposes a kerning pair's first, second and amount read-only, each read going straight to the
 * current model value.
 */
using System;

using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    public class GMKerningPair_View : ViewBase
    {
        /// <summary>
        /// Null for a model that is not a kerning pair, which makes each accessor throw.
        /// </summary>
        private GMKerningPair_Model objectModel => m_pObject as GMKerningPair_Model;
        internal override System.Type ModelType => typeof(GMKerningPair_Model);

        #region MVC Config
        public Type parentType => typeof(ViewBase);
        public new ViewBase parent => this;

        #region Accessibles
        public int first => objectModel.first;
        public int second => objectModel.second;
        public int amount => objectModel.amount;
        #endregion
        #endregion

        #region Constructors/Factory
        //Default Constructor
        public GMKerningPair_View(GMKerningPair_Model _model) : base(_model)
        {
        }
        #endregion

        #region Destructors/Clone/Dispose
        /// <summary>
        /// The cast throws InvalidCastException if the base Clone returns another view type.
        /// </summary>
        public new GMKerningPair_View Clone()
        {
            return (GMKerningPair_View)base.Clone();
        }
        #endregion
    }
}
