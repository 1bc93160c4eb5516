/*
 * Gives inspector editing access to one curve point: x and value forward to the model, while
 * controlPoints copies lists in both directions so the caller and the model never share a List.
 * Every setter does nothing while the model is locked, and the InspectableAttribute entries give
 * the class and each property a name, a tooltip key and a number.
 */
namespace SolbeTec.MVCFormat;

using System;
using SolbeTec.MVC;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using System.Collections.Generic;

    [InspectableAttribute("GMCurvePoint", null, 294, IsLocalised = false)]
    public class GMCurvePoint_Controller : ControllerBase
    {
        /// <summary>
        /// Null when m_pObject is not a GMCurvePoint_Model, which makes every accessor below throw.
        /// </summary>
        private GMCurvePoint_Model objectModel
        {
            get {
                return m_pObject as GMCurvePoint_Model;
            }
        }
    
        internal override Type ModelType
        {
            get {
                return typeof(GMCurvePoint_Model);
            }
        }
    
        public GMCurvePoint_View view
        {
            get {
                return m_pObject.view as GMCurvePoint_View;
            }
        }
    
        public Type parentType
        {
            get {
                return typeof(ControllerBase);
            }
        }
    
        public ControllerBase parent
        {
            get {
                return this;
            }
        }
    
        
            [InspectableAttribute("x", "Inspector_Tooltip_x", 323, IsLocalised = false ) ]
            public float x
            {
                get { return objectModel.x; }
                // A locked model drops the assignment silently.
                set {
                    if (objectModel.locked)
                        return;
                    objectModel.x = value;
                }
            }
        
            [InspectableAttribute("value", "Inspector_Tooltip_value", 333, IsLocalised = false ) ]
            public float value
            {
                get { return objectModel.value; }
                set {
                    if (objectModel.locked)
                        return;
                    objectModel.value = value;
                }
            }
        
            [InspectableAttribute("controlPoints", "Inspector_Tooltip_controlPoints", 343, IsLocalised = false ) ]
            public List<point> controlPoints
            {
                // Returns a new list, so callers can add or remove entries without altering the
                // model's list; null stays null.
                get {
                    if(objectModel.controlPoints == null)
                        return null;
                    return new List<point> (objectModel.controlPoints); 
                }
                set {
                    if (objectModel.locked)
                        return;
                    // The assigned list is copied before storing, so later changes to the caller's
                    // list do not reach the model; null clears the model's list.
                    if(value == null)
                        objectModel.controlPoints = null;
                    else
                        objectModel.controlPoints = new List<point> (value);
                }
            }
        
        public GMCurvePoint_Controller(GMCurvePoint_Model _model)
            : base(_model)
        {
        }
        
        /// <summary>
        /// Narrows the base clone to this type.
        /// </summary>
        public GMCurvePoint_Controller Clone()
        {
            return (GMCurvePoint_Controller)base.Clone();
        }
    }
