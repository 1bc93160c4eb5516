/*
 * Gives read-only access to one curve point, reading x, value and controlPoints from the model on
 * each access.
 */
namespace SolbeTec.MVCFormat;

using System;
using SolbeTec.MVC;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using System.Collections.Generic;


    public class GMCurvePoint_View : ViewBase
    {
        /// <summary>
        /// Null when m_pObject is not a GMCurvePoint_Model, so every getter would then throw.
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
    
        public Type parentType
        {
            get {
                return typeof(ViewBase);
            }
        }
    
        public ViewBase parent
        {
            get {
                return this;
            }
        }
    
        public float x
        {
            get { return objectModel.x; }
        }
        
        public float value
        {
            get { return objectModel.value; }
        }
        
        public List<point> controlPoints
        {
            // Returns a new list, so the caller can change it freely without affecting the model;
            // null stays null.
            get  {
                if(objectModel.controlPoints == null)
                    return null;
                return new List<point> (objectModel.controlPoints); 
            }
        }
        
        
        public GMCurvePoint_View(GMCurvePoint_Model _model)
            : base(_model)
        {
        }
        
        public GMCurvePoint_View Clone()
        {
            return (GMCurvePoint_View)base.Clone();
        }
    }
