/*
 * Extends the point controller with one writable speed value backed by a GMPathPoint_Model.
 */
using System;
using SolbeTec.Inspector;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    [Inspectable("GMPathPoint", null, 210, IsLocalised = false)]
    public class GMPathPoint_Controller : GMPoint_Controller
    {
        private GMPathPoint_Model objectModel { get { return m_pObject as GMPathPoint_Model; } }
        /// <summary>
        /// Must agree with the cast in objectModel above; a mismatched m_pObject makes speed throw
        /// NullReferenceException.
        /// </summary>
        internal override Type ModelType { get { return typeof(GMPathPoint_Model); } }
    
        // Our strongly typed view of our model.
        public new GMPathPoint_View view { get { return m_pObject.view as GMPathPoint_View; } }

        #region

        // Our inherited members from GMPoint
        public Type parentType { get { return typeof(GMPoint_Controller); } }
        /// <summary>
        /// Returns this instance typed as the point controller, not a separate object.
        /// </summary>
        public GMPoint_Controller parent { get { return this; } }
        #endregion

        // Model interface wrapping
        [Inspectable("speed", "Inspector_Tooltip_speed", 239, IsLocalised = false)]
        public float speed
        {
            get { return objectModel.speed; }
            // The lock is checked here and again in the model's setter, which also ends the call
            // for deleted models and unchanged values.
            set { if (!objectModel.locked)
                    { objectModel.speed = value; } }
        }

        
        public GMPathPoint_Controller(GMPathPoint_Model _model) : base(_model)
        {
        }
        
        public new GMPathPoint_Controller Clone()
        {
            // The cast throws InvalidCastException if base.Clone returns another controller type.
            return (GMPathPoint_Controller)base.Clone();
        }
    }
}
