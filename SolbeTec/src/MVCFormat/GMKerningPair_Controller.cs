/*
 * Gives editing access to one kerning pair model: first, second and amount pass straight through,
 * and writes are dropped while the model is locked.
 */
using System;

using SolbeTec.MVC;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
    [Inspectable(Name = "GMKerningPair", Order = 259, IsLocalised = false)]
    public class GMKerningPair_Controller : ControllerBase
    {
        /// <summary>
        /// The as-cast yields null for any other model type, and each accessor would then throw.
        /// </summary>
        private GMKerningPair_Model objectModel => m_pObject as GMKerningPair_Model;
        internal override System.Type ModelType => typeof(GMKerningPair_Model);
        public new GMKerningPair_View view => m_pObject.view as GMKerningPair_View;

        #region MVC Config
        public Type parentType => typeof(ControllerBase);
        public new ControllerBase parent => this;

        #region Accessibles
        /// <summary>
        /// The three ints are stored independently; nothing here ties first and second to glyph
        /// keys or bounds amount.
        /// </summary>
        [Inspectable(
              Name = "first",
              DisplayName = "Inspector_Tooltip_first",
              Order = 288,
              IsLocalised = false)]
        public int first
        {
            get { return objectModel.first; }
            set
            {
                // A locked model keeps its old value, and nothing reports the ignored write; the
                // same guard covers second and amount.
                if (!objectModel.locked)
                {
                    objectModel.first = value;
                }
            }
        }

        [Inspectable(
              Name = "second",
              DisplayName = "Inspector_Tooltip_second",
              Order = 298,
              IsLocalised = false)]
        public int second
        {
            get { return objectModel.second; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.second = value;
                }
            }
        }

        [Inspectable(
              Name = "amount",
              DisplayName = "Inspector_Tooltip_amount",
              Order = 308,
              IsLocalised = false)]
        public int amount
        {
            get { return objectModel.amount; }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.amount = value;
                }
            }
        }
        #endregion
        #endregion

        #region Constructors/Factory
        //Default Constructor
        public GMKerningPair_Controller(GMKerningPair_Model _model) : base(_model)
        {
        }
        #endregion

        #region Destructors/Clone/Dispose
        /// <summary>
        /// Throws InvalidCastException if the base Clone returns another controller type.
        /// </summary>
        public new GMKerningPair_Controller Clone()
        {
            return (GMKerningPair_Controller)base.Clone();
        }
        #endregion
    }
}
