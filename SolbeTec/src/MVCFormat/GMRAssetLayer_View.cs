/*
 * Read-only counterpart to the asset layer controller, presenting the same model as view objects
 * with no setters and no lock or validation checks.
 */
using System;
using System.Collections.Generic;
using SolbeTec.MVC;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
    public class GMRAssetLayer_View : GMRLayer_View
    {
        private GMRAssetLayer_Model objectModel
        {
            get { return m_pObject as GMRAssetLayer_Model; }
        }

        internal override Type ModelType { get { return typeof(GMRAssetLayer_Model); } }

        public Type parentType
        {
            get { return typeof(GMRLayer_View);}
        }

        public new GMRLayer_View parent
        {
            get
            {
                return (GMRLayer_View)this;
            }
        }

        public GMRAssetLayer_View parentLayer
        {
            get { return objectModel.parentLayer; }
        }

        public List<GMRItem_View> assets
        {
            get
            {
                // Mirrors the controller's getter: it returns null when the model has no list, and
                // otherwise a fresh list of each non-null model's view, so [A, null, B] yields two
                // views.
                if (objectModel.assets == null)
                    return null;
                List<GMRItem_View> _items_ = new List<GMRItem_View>();
                foreach (GMRItem_Model mod in objectModel.assets)
                {
                    if (mod != null)
                        _items_.Add(mod.view);
                }
                return _items_;
            }            
        }

        public new GMRAssetLayer_View Clone()
        {
            return (GMRAssetLayer_View)base.Clone();
        }

        public GMRAssetLayer_View(GMRAssetLayer_Model _model) : base(_model)
        {}
    }
}
