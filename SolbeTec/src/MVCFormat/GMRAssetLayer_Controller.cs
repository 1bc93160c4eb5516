/*
 * Exposes an asset layer model to the editor, translating between the model's list of
 * GMRItem_Model entries and the controller objects that callers work with. Reads build a fresh
 * controller list from the models, and writes map each controller back to its model by id through
 * the model manager. Writes are dropped while the model is locked or when Validation rejects the
 * new value.
 */
using System;
using System.Collections.Generic;
using SolbeTec.MVC;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
    [Inspectable("GMRAssetLayer", null, 465, IsLocalised = false)]
    public class GMRAssetLayer_Controller : GMRLayer_Controller
    {
        private GMRAssetLayer_Model objectModel
        {
            get { return m_pObject as GMRAssetLayer_Model; }
        }

        internal override Type ModelType { get { return typeof(GMRAssetLayer_Model); } }

        public new GMRAssetLayer_View view
        {
            get{ return m_pObject.view as GMRAssetLayer_View;}
        }

        public Type parentType
        {
            get { return typeof(GMRLayer_Controller);}
        }

        public new GMRLayer_Controller parent
        {
            get
            {
                return (GMRLayer_Controller)this;
            }
        }

        [Inspectable("parentLayer", "Inspector_Tooltip_parentLayer", 494, IsLocalised = false)]
        public GMRAssetLayer_View parentLayer
        {
            // Typed as the view class on both sides, so the controller stores and returns view
            // objects for the parent layer unchanged, with only the lock guarding the setter.
            get { return objectModel.parentLayer; }
            set { if (!objectModel.locked) objectModel.parentLayer = value; }
        }

        [LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage="Validation_LayerFrozen", DontShowWarningPreference="cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
        [Inspectable("assets", "Inspector_Tooltip_assets", 505, IsLocalised = false)]
        public List<GMRItem_Controller> assets
        {
            // Builds a new list on every read and skips null models, so the count can be smaller:
            // models [A, null, B] give [A.controller, B.controller]. Editing the returned list
            // does not change the model; assign the property to persist a change.
            get
            {
                if (objectModel.assets == null)
                    return null;
                List<GMRItem_Controller> _items_ = new List<GMRItem_Controller>();
                foreach (GMRItem_Model mod in objectModel.assets)
                {
                    if (mod != null)
                        _items_.Add(mod.controller);
                }
                return _items_;
            }  
            set 
            { 
                if (objectModel.locked) return; 
                // The lock is checked first, so a locked model never reaches Validation.Validate;
                // a rejected value leaves the stored list untouched.
                if (!Validation.Validate(value, GetType().GetProperty("assets"), m_pObject, true)) return;
                if (value == null) objectModel.assets = null;
                else 
                {
                    List<GMRItem_Model> _items_ = new List<GMRItem_Model>();
                    foreach (GMRItem_Controller con in value)
                    {
                        // Looks up each model by the controller's id rather than taking it from
                        // the controller, so the stored list holds whatever the model manager
                        // returns for that id.
                        _items_.Add(m_pObject.ModelManager.FindObject<GMRItem_Model>(con.id));
                    }
                    objectModel.assets = _items_;
                }
            }
        }

        public new GMRAssetLayer_Controller Clone()
        {
            return (GMRAssetLayer_Controller)base.Clone();
        }

        public GMRAssetLayer_Controller(GMRAssetLayer_Model _model) : base(_model)
        {}
    }
}
