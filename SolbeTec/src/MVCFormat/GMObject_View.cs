/*
 * Gives read-only access to a GMObject_Model through the inherited m_pObject. Scalar members
 * return the model's values directly. List members turn child models into their views, skip null
 * entries, build a new list on every read, and return null when the model's list is null. The view
 * has no setters and no lock checks, yet it forwards the same model operations as the controller
 * except ChildrenUpdated, including those that add events and properties.
 */
using System;
using System.Collections.Generic;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    public class GMObject_View : GMResource_View
    {
        /// <summary>
        /// Uses the same as-cast as the controller; if m_pObject is not a GMObject_Model, every
        /// accessor throws NullReferenceException.
        /// </summary>
        private GMObject_Model objectModel {get {return m_pObject as GMObject_Model;}}
        internal override Type ModelType {get { return typeof(GMObject_Model); }}

        #region Model Accessors
        // Our inherited members from GMResource
        public Type parentType { get { return typeof(GMResource_View); } }
        /// <summary>
        /// Returns this instance typed as the base view, not a separate object.
        /// </summary>
        public GMResource_View parent { get { return this; } }

        /// <summary>
        /// Each accessor reads the model on every call, so nothing is cached and values always
        /// follow the model.
        /// </summary>
        public GMSprite_View spriteModelView { get { return objectModel.spriteModelView; } }
        public bool solid { get { return objectModel.solid; } }
        public bool visible { get { return objectModel.visible; } }
        public GMSprite_View maskSpriteView { get { return objectModel.maskSpriteView; } }
        public bool persistent { get { return objectModel.persistent; } }
        /// <summary>
        /// The parent is returned exactly as the model stores it, already as a view.
        /// </summary>
        public GMObject_View parentObjectView { get { return objectModel.parentObjectView; } }
        public bool physicsObject { get { return objectModel.physicsObject; } }
        public bool physicsSensor { get { return objectModel.physicsSensor; } }
        public int physicsShape { get { return objectModel.physicsShape; } }
        public int physicsGroup { get { return objectModel.physicsGroup; } }
        public float physicsDensity { get { return objectModel.physicsDensity; } }
        public float physicsRestitution { get { return objectModel.physicsRestitution; } }
        public float physicsLinearDamping { get { return objectModel.physicsLinearDamping; } }
        public float physicsAngularDamping { get { return objectModel.physicsAngularDamping; } }
        public float physicsFriction { get { return objectModel.physicsFriction; } }
        public bool physicsStartAwake { get { return objectModel.physicsStartAwake; } }
        public bool physicsKinematic { get { return objectModel.physicsKinematic; } }

        public List<GMPoint_View> physicsShapePoints
        {
            get
            {
                // A null model list stays null and is not turned into an empty list.
                if (objectModel.physicsShapePoints == null)
                {
                    return null;
                }
                
                // A new list is built on each read. Changing it has no effect on the model, and
                // the view has no setter to write it back.
                List<GMPoint_View> viewList = new List<GMPoint_View>();
                foreach (GMPoint_Model o in objectModel.physicsShapePoints)
                {
                    // Null model entries are dropped, so [a, null, b] yields two views.
                    if (o != null)
                    { viewList.Add(o.view); }
                }
                return viewList;
            }
        }

        public List<GMEvent_View> eventList
        {
            get
            {
                // Uses the same conversion as physicsShapePoints, producing event views.
                if (objectModel.eventList == null)
                {
                    return null;
                }
                
                List<GMEvent_View> viewList = new List<GMEvent_View>();
                foreach (GMEvent_Model o in objectModel.eventList)
                {
                    if (o != null)
                    { viewList.Add(o.view); }
                }
                return viewList;
            }
        }

        public List<GMObjectProperty_View> properties
        {
            get
            {
                // Property views are built the same way; a null model list passes through as null.
                if (objectModel.properties == null)
                {
                    return null;
                }
                
                List<GMObjectProperty_View> viewList = new List<GMObjectProperty_View>();
                foreach (GMObjectProperty_Model o in objectModel.properties)
                {
                    if (o != null)
                    { viewList.Add(o.view); }
                }
                return viewList;
            }
        }

        public List<GMOverriddenProperty_View> overriddenProperties
        {
            get
            {
                // Overridden property views follow the same null handling and fresh-list rule.
                if (objectModel.overriddenProperties == null)
                {
                    return null;
                }
                
                List<GMOverriddenProperty_View> viewList = new List<GMOverriddenProperty_View>();
                foreach (GMOverriddenProperty_Model o in objectModel.overriddenProperties)
                {
                    if (o != null)
                    { viewList.Add(o.view); }
                }
                return viewList;
            }
        }

        public List<ControllerBase> inheritedProperties
        {
            get
            {
                if (objectModel.inheritedProperties == null)
                {
                    return null;
                }
                // Copied without null filtering and returned as ControllerBase items even here,
                // the same list type the controller exposes.
                return new List<ControllerBase>(objectModel.inheritedProperties);
            }
        }

        #endregion
        

        #region Constructor
        /// <summary>
        /// Passes the model to the base constructor, which the accessors then reach through
        /// m_pObject.
        /// </summary>
        public GMObject_View(GMObject_Model _model) : base(_model)
        {
        }

        public new GMObject_View Clone()
        {
            // The cast throws InvalidCastException if base.Clone returns any other view type.
            return (GMObject_View)base.Clone();
        }

        #endregion
        #region Model Interface Wrapping
        public List<GMObject_View> RetrieveChildren() {
            return objectModel.RetrieveChildren();
        }

        public GMEvent_View FindInheritedEvent(GMEvent_Controller _event, out GMObject_View _parentObject) {
            // The model fills the out parameter, and it is passed straight back.
            return objectModel.FindInheritedEvent(_event, out _parentObject);
        }

        public GMEvent_Controller FindEvent(int _eventNum, int _subEventNum, GMObject_View _collisionObject) {
            return objectModel.FindEvent(_eventNum, _subEventNum, _collisionObject);
        }

        public GMEvent_Controller AddNewEvent(int _eventNum, int _subEventNum, GMObject_View _collisionObject, object _undoContext) {
            // Changing operations are forwarded just as on the controller, with no check in the
            // view; only its property surface is read-only.
            return objectModel.AddNewEvent(_eventNum, _subEventNum, _collisionObject, _undoContext);
        }

        public void SetDefaultPhysicsShape() {
            objectModel.SetDefaultPhysicsShape();
        }

        public bool IsPropertyNameUnique(string _name, GMObjectProperty_Controller _except) {
            return objectModel.IsPropertyNameUnique(_name, _except);
        }

        public GMObjectProperty_Controller AddNewProperty() {
            return objectModel.AddNewProperty();
        }

        public GMOverriddenProperty_Controller OverrideProperty(Guid _propertyId, Guid _objectId) {
            return objectModel.OverrideProperty(_propertyId, _objectId);
        }
        #endregion
    }
}
