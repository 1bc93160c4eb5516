/*
 * Exposes one GMOverriddenProperty_Model through two wrappers built over the same model object: an
 * inspectable controller that can edit some fields and a view that can only read them. Both reach
 * the model through the inherited m_pObject and cast it on every access, so neither keeps a copy
 * of the data. Controller setters write straight into the model, but only while the model's locked
 * flag is false. The controller finds its view through the model's view member rather than holding
 * one itself.
 */
using System;




using SolbeTec.Core;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.Resources;
using SolbeTec.Utils;

#pragma warning disable 1591

namespace SolbeTec.MVCFormat
{
    [SolbeTec.Inspector.InspectableAttribute("GMOverriddenProperty", null, 1220, IsLocalised = false)]
    public class GMOverriddenProperty_Controller : SolbeTec.MVC.ControllerBase
    {
        GMOverriddenProperty_Model objectModel
        {
            // The as cast yields null when m_pObject holds any other type, and every property
            // below would then throw NullReferenceException.
            get { return m_pObject as GMOverriddenProperty_Model; }
        }
    
        internal override System.Type ModelType { get { return typeof(GMOverriddenProperty_Model); } }
    
        public GMOverriddenProperty_View view
        {
            // Returns null when the model's view is not a GMOverriddenProperty_View.
            get { return m_pObject.view as GMOverriddenProperty_View; }
        }
    
        public System.Type parentType { get { return typeof(SolbeTec.MVC.ControllerBase); } }
        /// <summary>
        /// Returns this same instance, typed as the base class named by parentType.
        /// </summary>
        public SolbeTec.MVC.ControllerBase parent { get { return this; } }
    


        [SolbeTec.Inspector.InspectableAttribute("propertyView", "Inspector_Tooltip_propertyView", 1249, IsLocalised = false)]
        public GMObjectProperty_View propertyView
        {
            get { return objectModel.propertyView; }
            // A write while the model is locked is dropped silently: nothing is thrown and the old
            // value stays.
            set { if (!objectModel.locked) objectModel.propertyView= value; }
        }

        [SolbeTec.Inspector.InspectableAttribute("propertyId", "Inspector_Tooltip_propertyId", 1259, IsLocalised = false)]
        public System.Guid propertyId
        {
            get { return objectModel.propertyId; }
            set { if (!objectModel.locked) objectModel.propertyId= value; }
        }

        [SolbeTec.Inspector.InspectableAttribute("objectId", "Inspector_Tooltip_objectId", 1269, IsLocalised = false)]
        public System.Guid objectId
        {
            get { return objectModel.objectId; }
            set { if (!objectModel.locked) objectModel.objectId= value; }
        }

        /// <summary>
        /// No setter, so varName and varTypeLabel cannot be changed through the controller.
        /// </summary>
        [SolbeTec.Inspector.InspectableAttribute("varName", "Inspector_Tooltip_varName", 1279, IsLocalised = false)]
        public string varName
        {
            get { return objectModel.varName; }
        }

        [SolbeTec.Inspector.InspectableAttribute("varTypeLabel", "Inspector_Tooltip_varTypeLabel", 1288, IsLocalised = false)]
        public string varTypeLabel
        {
            get { return objectModel.varTypeLabel; }
        }

        [SolbeTec.Inspector.InspectableAttribute("value", "Inspector_Tooltip_value", 1297, IsLocalised = false)]
        public string value
        {
            get { return objectModel.value; }
            set { if (!objectModel.locked) objectModel.value= value; }
        }


    
        /// <summary>
        /// The model passed in becomes m_pObject, which every property reads.
        /// </summary>
        public GMOverriddenProperty_Controller(GMOverriddenProperty_Model _model) : base (_model) {}



        public GMOverriddenProperty_Controller Clone()
        {
            // Throws InvalidCastException if base.Clone returns an object of another type.
            return (GMOverriddenProperty_Controller)base.Clone();
        }
    }
}

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// Mirrors the controller's fields as read-only properties, with no locked check because
    /// nothing is written.
    /// </summary>
    public class GMOverriddenProperty_View : SolbeTec.MVC.ViewBase
    {
        GMOverriddenProperty_Model objectModel
        {
            get { return m_pObject as GMOverriddenProperty_Model; }
        }
    
        internal override System.Type ModelType { get { return typeof(GMOverriddenProperty_Model); } }
    
        public System.Type parentType { get { return typeof(SolbeTec.MVC.ViewBase); } }
        public SolbeTec.MVC.ViewBase parent { get { return this; } }
    


        public GMObjectProperty_View propertyView
        {
            get { return objectModel.propertyView; }
        }

        public System.Guid propertyId
        {
            get { return objectModel.propertyId; }
        }

        public System.Guid objectId
        {
            get { return objectModel.objectId; }
        }

        public string varName
        {
            get { return objectModel.varName; }
        }

        public string varTypeLabel
        {
            get { return objectModel.varTypeLabel; }
        }

        public string value
        {
            get { return objectModel.value; }
        }


    
    
        public GMOverriddenProperty_View(GMOverriddenProperty_Model _model) : base (_model) {}

        public GMOverriddenProperty_View Clone()
        {
            // Same cast rule as the controller's Clone: a result of another type throws.
            return (GMOverriddenProperty_View)base.Clone();
        }
    }
}

#pragma warning restore 1591
