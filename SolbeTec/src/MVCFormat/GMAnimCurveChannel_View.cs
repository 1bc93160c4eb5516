/*
 * Gives read-only access to an animation curve channel: the scalar getters read the model each
 * time, and points wraps each point model in a new GMCurvePoint_View.
 */
namespace SolbeTec.MVCFormat;

using System;
using SolbeTec.MVC;
using SolbeTec.Core;
using SolbeTec.Inspector;
using System.Collections.Generic;
using SolbeTec.Core.Utils;


    public class GMAnimCurveChannel_View : ViewBase
    {
        /// <summary>
        /// Null if m_pObject is not a GMAnimCurveChannel_Model, in which case every getter throws
        /// NullReferenceException.
        /// </summary>
        private GMAnimCurveChannel_Model objectModel
        {
            get {
                return m_pObject as GMAnimCurveChannel_Model;
            }
        }
    
        internal override Type ModelType
        {
            get {
                return typeof(GMAnimCurveChannel_Model);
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
    
        public string description
        {
            get { return objectModel.description; }
        }
        
        public eAnimCurveType function
        {
            get { return objectModel.function; }
        }
        
        public ushort iterations
        {
            get { return objectModel.iterations; }
        }
        
        /// <summary>
        /// Builds a new GMCurvePoint_View for each point on every read instead of using the model's
        /// cached view, so two reads give different view objects over the same point models; a null
        /// list yields null.
        /// </summary>
        public List<GMCurvePoint_View> points
        {
            get  {
                if(objectModel.points == null)
                    return null;
                var children = new List<GMCurvePoint_View>(objectModel.points.Count); 
                foreach(var model in objectModel.points )
                    children.Add( new GMCurvePoint_View(model) ); 
                return children; 
            }
        }
        
        
        public GMAnimCurveChannel_View(GMAnimCurveChannel_Model _model)
            : base(_model)
        {
        }
        
        /// <summary>
        /// Narrows the base clone to this type.
        /// </summary>
        public GMAnimCurveChannel_View Clone()
        {
            return (GMAnimCurveChannel_View)base.Clone();
        }
    }
