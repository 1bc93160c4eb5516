/*
 * Gives editing code and the inspector a writable, strongly typed face over the GMObject_Model
 * held in the inherited m_pObject. Each scalar property reads straight from the model. Each setter
 * writes only while the model is unlocked and silently drops the value otherwise. The list
 * properties convert between the model's child models and their controllers: getters build fresh
 * controller lists, and setters look each controller's id up in the model's ModelManager and store
 * the models found. The remaining methods forward one to one to the model, and this class adds no
 * checks of its own to them.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Inspector;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    [Inspectable("GMObject", null, 3299, IsLocalised = false)]
    public class GMObject_Controller : GMResource_Controller
    {
        /// <summary>
        /// Casts the shared base-class object on every access. If m_pObject is not a GMObject_Model
        /// the cast yields null, and every member below then throws NullReferenceException.
        /// </summary>
        private GMObject_Model objectModel { get { return m_pObject as GMObject_Model; } }
        /// <summary>
        /// Names the model type this controller wraps; it must agree with the cast in objectModel
        /// above.
        /// </summary>
        internal override Type ModelType { get { return typeof(GMObject_Model); } }
    
        // Our strongly typed view of our model.
        public new GMObject_View view { get { return m_pObject.view as GMObject_View; } }

        #region

        // Our inherited members from GMResource
        public Type parentType { get { return typeof(GMResource_Controller); } }
        /// <summary>
        /// Returns this same instance typed as the base controller, not a separate parent object;
        /// parentType above names that base type.
        /// </summary>
        public GMResource_Controller parent { get { return this; } }
        #endregion

        // Model interface wrapping
        [Inspectable("spriteModelView", "Inspector_Tooltip_spriteModelView", 3328, IsLocalised = false)]
        public GMSprite_View spriteModelView
        {
            get { return objectModel.spriteModelView; }
            // A locked model drops the write without error, so the setter gives no sign of whether
            // the value took effect; read it back to check. Every setter in this class, list
            // setters included, keeps this rule.
            set { if (!objectModel.locked)
                    { objectModel.spriteModelView = value; } }
        }

        [Inspectable("solid", "Inspector_Tooltip_solid", 3338, IsLocalised = false)]
        public bool solid
        {
            // Nothing is cached in the controller, so each read reflects the model's current
            // value.
            get { return objectModel.solid; }
            set { if (!objectModel.locked)
                    { objectModel.solid = value; } }
        }

        [Inspectable("visible", "Inspector_Tooltip_visible", 3348, IsLocalised = false)]
        public bool visible
        {
            get { return objectModel.visible; }
            set { if (!objectModel.locked)
                    { objectModel.visible = value; } }
        }

        [Inspectable("maskSpriteView", "Inspector_Tooltip_maskSpriteView", 3358, IsLocalised = false)]
        public GMSprite_View maskSpriteView
        {
            get { return objectModel.maskSpriteView; }
            set { if (!objectModel.locked)
                    { objectModel.maskSpriteView = value; } }
        }

        [Inspectable("persistent", "Inspector_Tooltip_persistent", 3368, IsLocalised = false)]
        public bool persistent
        {
            get { return objectModel.persistent; }
            set { if (!objectModel.locked)
                    { objectModel.persistent = value; } }
        }

        [Inspectable("parentObjectView", "Inspector_Tooltip_parentObjectView", 3378, IsLocalised = false)]
        public GMObject_View parentObjectView
        {
            get { return objectModel.parentObjectView; }
            // The parent is passed and stored as a GMObject_View, so a parent controller must be
            // turned into its view before it is assigned.
            set { if (!objectModel.locked)
                    { objectModel.parentObjectView = value; } }
        }

        [Inspectable("physicsObject", "Inspector_Tooltip_physicsObject", 3388, IsLocalised = false)]
        public bool physicsObject
        {
            get { return objectModel.physicsObject; }
            set { if (!objectModel.locked)
                    { objectModel.physicsObject = value; } }
        }

        [Inspectable("physicsSensor", "Inspector_Tooltip_physicsSensor", 3398, IsLocalised = false)]
        public bool physicsSensor
        {
            get { return objectModel.physicsSensor; }
            set { if (!objectModel.locked)
                    { objectModel.physicsSensor = value; } }
        }

        [Inspectable("physicsShape", "Inspector_Tooltip_physicsShape", 3408, IsLocalised = false)]
        public int physicsShape
        {
            get { return objectModel.physicsShape; }
            // The value is passed through as a plain int with no range check in this class.
            set { if (!objectModel.locked)
                    { objectModel.physicsShape = value; } }
        }

        [Inspectable("physicsGroup", "Inspector_Tooltip_physicsGroup", 3418, IsLocalised = false)]
        public int physicsGroup
        {
            get { return objectModel.physicsGroup; }
            set { if (!objectModel.locked)
                    { objectModel.physicsGroup = value; } }
        }

        [Inspectable("physicsDensity", "Inspector_Tooltip_physicsDensity", 3428, IsLocalised = false)]
        public float physicsDensity
        {
            // The float physics values are forwarded unvalidated; any limits are left to the
            // model.
            get { return objectModel.physicsDensity; }
            set { if (!objectModel.locked)
                    { objectModel.physicsDensity = value; } }
        }

        [Inspectable("physicsRestitution", "Inspector_Tooltip_physicsRestitution", 3438, IsLocalised = false)]
        public float physicsRestitution
        {
            get { return objectModel.physicsRestitution; }
            set { if (!objectModel.locked)
                    { objectModel.physicsRestitution = value; } }
        }

        [Inspectable("physicsLinearDamping", "Inspector_Tooltip_physicsLinearDamping", 3448, IsLocalised = false)]
        public float physicsLinearDamping
        {
            get { return objectModel.physicsLinearDamping; }
            set { if (!objectModel.locked)
                    { objectModel.physicsLinearDamping = value; } }
        }

        [Inspectable("physicsAngularDamping", "Inspector_Tooltip_physicsAngularDamping", 3458, IsLocalised = false)]
        public float physicsAngularDamping
        {
            get { return objectModel.physicsAngularDamping; }
            set { if (!objectModel.locked)
                    { objectModel.physicsAngularDamping = value; } }
        }

        [Inspectable("physicsFriction", "Inspector_Tooltip_physicsFriction", 3468, IsLocalised = false)]
        public float physicsFriction
        {
            get { return objectModel.physicsFriction; }
            set { if (!objectModel.locked)
                    { objectModel.physicsFriction = value; } }
        }

        [Inspectable("physicsStartAwake", "Inspector_Tooltip_physicsStartAwake", 3478, IsLocalised = false)]
        public bool physicsStartAwake
        {
            get { return objectModel.physicsStartAwake; }
            set { if (!objectModel.locked)
                    { objectModel.physicsStartAwake = value; } }
        }

        [Inspectable("physicsKinematic", "Inspector_Tooltip_physicsKinematic", 3488, IsLocalised = false)]
        public bool physicsKinematic
        {
            get { return objectModel.physicsKinematic; }
            set { if (!objectModel.locked)
                    { objectModel.physicsKinematic = value; } }
        }

        [Inspectable("physicsShapePoints", "Inspector_Tooltip_physicsShapePoints", 3498, IsLocalised = false)]
        public List<GMPoint_Controller> physicsShapePoints
        {
            get
            {
                // A null model list is returned as null, not as an empty list, so callers must
                // handle both cases.
                if (objectModel.physicsShapePoints == null)
                {
                    return null;
                }
                
                // A new list is built on every read. Adding to or removing from it does not change
                // the model, so edits must be assigned back through the setter.
                List<GMPoint_Controller> ctrlList = new List<GMPoint_Controller>();
                foreach (GMPoint_Model o in objectModel.physicsShapePoints)
                {
                    // Null model entries are skipped, so the result can be shorter than the model
                    // list: model entries [a, null, b] give two controllers.
                    if (o != null)
                    { ctrlList.Add(o.controller); }
                }
                return ctrlList;
            }
            set
            {
                // A locked model ignores the whole assignment, including an assignment of null.
                if (objectModel.locked) { return; }

                if (value == null)
                {
                    // Assigning null sets the model's list to null, which the getter then returns
                    // as null.
                    objectModel.physicsShapePoints = null;
                }
                else
                {
                    // Each controller is mapped back to its model by id through the model manager,
                    // in the same order. Each element is read for its id, so a null element
                    // throws.
                    List<GMPoint_Model> models = new List<GMPoint_Model>();
                    foreach (GMPoint_Controller c in value)
                    { models.Add(m_pObject.ModelManager.FindObject<GMPoint_Model>(c.id)); }
                    // The model receives this freshly built list, not the caller's. Reading and
                    // then writing back drops nulls: model [a, null, b] becomes [a, b].
                    objectModel.physicsShapePoints = models;
                }
            }
        }

        [Inspectable("eventList", "Inspector_Tooltip_eventList", 3508, IsLocalised = false)]
        public List<GMEvent_Controller> eventList
        {
            get
            {
                // Uses the same conversion as physicsShapePoints: null stays null, null entries
                // are skipped, and each read builds a new list.
                if (objectModel.eventList == null)
                {
                    return null;
                }
                
                List<GMEvent_Controller> ctrlList = new List<GMEvent_Controller>();
                foreach (GMEvent_Model o in objectModel.eventList)
                {
                    if (o != null)
                    { ctrlList.Add(o.controller); }
                }
                return ctrlList;
            }
            set
            {
                // A locked model again ignores the whole assignment; otherwise each event
                // controller is resolved to its model by id.
                if (objectModel.locked) { return; }

                if (value == null)
                {
                    objectModel.eventList = null;
                }
                else
                {
                    List<GMEvent_Model> models = new List<GMEvent_Model>();
                    foreach (GMEvent_Controller c in value)
                    { models.Add(m_pObject.ModelManager.FindObject<GMEvent_Model>(c.id)); }
                    objectModel.eventList = models;
                }
            }
        }

        [Inspectable("properties", "Inspector_Tooltip_properties", 3518, IsLocalised = false)]
        public List<GMObjectProperty_Controller> properties
        {
            get
            {
                // Object properties follow the same null-skipping, fresh-list read as the other
                // child lists.
                if (objectModel.properties == null)
                {
                    return null;
                }
                
                List<GMObjectProperty_Controller> ctrlList = new List<GMObjectProperty_Controller>();
                foreach (GMObjectProperty_Model o in objectModel.properties)
                {
                    if (o != null)
                    { ctrlList.Add(o.controller); }
                }
                return ctrlList;
            }
            set
            {
                if (objectModel.locked) { return; }

                if (value == null)
                {
                    objectModel.properties = null;
                }
                else
                {
                    // Each property controller is looked up by id, so the order of the given list
                    // becomes the model's order.
                    List<GMObjectProperty_Model> models = new List<GMObjectProperty_Model>();
                    foreach (GMObjectProperty_Controller c in value)
                    { models.Add(m_pObject.ModelManager.FindObject<GMObjectProperty_Model>(c.id)); }
                    objectModel.properties = models;
                }
            }
        }

        [Inspectable("overriddenProperties", "Inspector_Tooltip_overriddenProperties", 3528, IsLocalised = false)]
        public List<GMOverriddenProperty_Controller> overriddenProperties
        {
            get
            {
                // Overridden properties are read the same way; a null list passes through
                // unchanged.
                if (objectModel.overriddenProperties == null)
                {
                    return null;
                }
                
                List<GMOverriddenProperty_Controller> ctrlList = new List<GMOverriddenProperty_Controller>();
                foreach (GMOverriddenProperty_Model o in objectModel.overriddenProperties)
                {
                    if (o != null)
                    { ctrlList.Add(o.controller); }
                }
                return ctrlList;
            }
            set
            {
                if (objectModel.locked) { return; }

                if (value == null)
                {
                    objectModel.overriddenProperties = null;
                }
                else
                {
                    // Each element is resolved through FindObject by its id, so a null element
                    // throws before the model is touched.
                    List<GMOverriddenProperty_Model> models = new List<GMOverriddenProperty_Model>();
                    foreach (GMOverriddenProperty_Controller c in value)
                    { models.Add(m_pObject.ModelManager.FindObject<GMOverriddenProperty_Model>(c.id)); }
                    objectModel.overriddenProperties = models;
                }
            }
        }

        [Inspectable("inheritedProperties", "Inspector_Tooltip_inheritedProperties", 3538, IsLocalised = false)]
        public List<ControllerBase> inheritedProperties
        {
            get
            {
                if (objectModel.inheritedProperties == null)
                {
                    return null;
                }
                // Copies the model's collection into a new list without filtering nulls, unlike
                // the other list getters. This controller has no setter for it.
                return new List<ControllerBase>(objectModel.inheritedProperties);
            }
        }

        
        /// <summary>
        /// Hands the model to the base constructor; the accessors above reach it only through
        /// m_pObject.
        /// </summary>
        public GMObject_Controller(GMObject_Model _model) : base(_model)
        {
        }
        
        public new GMObject_Controller Clone()
        {
            // Hides the base Clone to return the concrete type. The cast throws
            // InvalidCastException if base.Clone yields any other controller type.
            return (GMObject_Controller)base.Clone();
        }

        #region Model Interface Wrapping
        public void ChildrenUpdated() {
            // Only the controller offers this call; GMObject_View has no counterpart.
            objectModel.ChildrenUpdated();
        }

        public List<GMObject_View> RetrieveChildren() {
            return objectModel.RetrieveChildren();
        }

        public GMEvent_View FindInheritedEvent(GMEvent_Controller _event, out GMObject_View _parentObject) {
            // The model fills the out parameter, and it is handed back to the caller unchanged.
            return objectModel.FindInheritedEvent(_event, out _parentObject);
        }

        public GMEvent_Controller FindEvent(int _eventNum, int _subEventNum, GMObject_View _collisionObject) {
            // The collision object is passed as a view, while the match comes back as a
            // controller.
            return objectModel.FindEvent(_eventNum, _subEventNum, _collisionObject);
        }

        public GMEvent_Controller AddNewEvent(int _eventNum, int _subEventNum, GMObject_View _collisionObject, object _undoContext) {
            // _undoContext is forwarded untouched. Unlike the property setters, this class makes
            // no lock check before the call.
            return objectModel.AddNewEvent(_eventNum, _subEventNum, _collisionObject, _undoContext);
        }

        public void SetDefaultPhysicsShape() {
            objectModel.SetDefaultPhysicsShape();
        }

        public bool IsPropertyNameUnique(string _name, GMObjectProperty_Controller _except) {
            // _except is forwarded as given, so the model decides how a null exception is treated.
            return objectModel.IsPropertyNameUnique(_name, _except);
        }

        public GMObjectProperty_Controller AddNewProperty() {
            return objectModel.AddNewProperty();
        }

        public GMOverriddenProperty_Controller OverrideProperty(Guid _propertyId, Guid _objectId) {
            // Both ids go to the model as Guids rather than as controllers or views.
            return objectModel.OverrideProperty(_propertyId, _objectId);
        }
        #endregion
    }
}
