/*
 * Read-only counterpart of the graphics-options controller, exposing the model's texture groups as
 * their views instead of controllers. There is no setter, so changes to the list must go through
 * the controller.
 */
using System.Collections.Generic;
using SolbeTec.MVC;
using SolbeTec.Core;

namespace SolbeTec.MVCFormat
{

    public class GMGraphicsOptions_View : GMOptionsBase_View
    {
        private GMGraphicsOptions_Model objectModel
        {
            get { return m_pObject as GMGraphicsOptions_Model; }
        }


        internal override System.Type ModelType
        {
            get { return typeof(GMGraphicsOptions_Model); }
        }

        public new System.Type parentType { get { return typeof(GMOptionsBase_View); } }

        public new GMOptionsBase_View parent { get { return this; } }

        public System.Collections.Generic.List<GMTextureGroup_View> textureGroups
        {
            get
            {
                // A null model list gives null; otherwise a fresh list is built on each read,
                // skipping null model entries, so [A, null, B] yields [A.view, B.view].
                if (objectModel.textureGroups == null)
                    return null;

                System.Collections.Generic.List<GMTextureGroup_View> ret = new System.Collections.Generic.List<GMTextureGroup_View>();

                foreach (GMTextureGroup_Model target in objectModel.textureGroups)
                {
                    if (target != null)
                        ret.Add(target.view);
                }
                return ret;
            }
        }

        public GMGraphicsOptions_View(GMGraphicsOptions_Model _model) : base(_model)
        {

        }

        /// <summary>
        /// Returns null when the base clone is not a GMGraphicsOptions_View.
        /// </summary>
        public new GMGraphicsOptions_View Clone()
        {
            return base.Clone() as GMGraphicsOptions_View;
        }
    }
}
