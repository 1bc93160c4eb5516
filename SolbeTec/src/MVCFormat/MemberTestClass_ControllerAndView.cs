/*
 * Pairs a controller and a view over the same MemberTestClass_Model, which both reach through
 * m_pObject. The controller exposes myenum, x, y, z2 and halfZ for reading, and for writing while
 * the model's locked flag is false. The view exposes the same five values read-only. Both cast
 * m_pObject to the model on every access, so they always read live model state and keep no copies
 * of their own.
 */
using System;
using SolbeTec.MVC;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// Controller for MemberTestClass; setters forward to the model unless it is locked.
    /// </summary>
    [SolbeTec.Inspector.InspectableAttribute("MemberTestClass", null, 330, IsLocalised = false)]
    public class MemberTestClass_Controller : GMResource_Controller
    {
        /// <summary>
        /// The cast uses as on every call, so if m_pObject is not a MemberTestClass_Model this
        /// yields null and every property below throws NullReferenceException.
        /// </summary>
        private MemberTestClass_Model objectModel
        {
            get
            {
                return m_pObject as MemberTestClass_Model;
            }
        }
        internal override System.Type ModelType
        {
            get
            {
                return typeof(MemberTestClass_Model);
            }
        }
        public MemberTestClass_View view
        {
            get
            {
                // Returns the view that m_pObject hands out rather than building one, and gives
                // null when that view is not a MemberTestClass_View.
                return m_pObject.view as MemberTestClass_View;
            }
        }
        public System.Type parentType
        {
            get
            {
                return typeof(GMResource_Controller);
            }
        }
        public GMResource_Controller parent
        {
            get
            {
                // Returns this same instance, typed as the base controller.
                return this;
            }
        }
        [SolbeTec.Inspector.InspectableAttribute("myenum", "Inspector_Tooltip_myenum", 359, IsLocalised = false)]
        public eTestEnum myenum
        {
            get
            {
                return objectModel.myenum;
            }
            set
            {
                // A write while the model is locked is dropped with no error or notice, and every
                // setter below follows the same rule. For example, setting x to 5 on a locked
                // model and reading x back still gives the old value.
                if (!objectModel.locked)
                {
                    objectModel.myenum = value;
                }
            }
        }
        [SolbeTec.Inspector.InspectableAttribute("x", "Inspector_Tooltip_x", 369, IsLocalised = false)]
        public int x
        {
            get
            {
                return objectModel.x;
            }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.x = value;
                }
            }
        }
        [SolbeTec.Inspector.InspectableAttribute("y", "Inspector_Tooltip_y", 379, IsLocalised = false)]
        public int y
        {
            get
            {
                return objectModel.y;
            }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.y = value;
                }
            }
        }
        [SolbeTec.Inspector.InspectableAttribute("z2", "Inspector_Tooltip_z2", 389, IsLocalised = false)]
        public int z2
        {
            get
            {
                return objectModel.z2;
            }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.z2 = value;
                }
            }
        }
        [SolbeTec.Inspector.InspectableAttribute("halfZ", "Inspector_Tooltip_halfZ", 399, IsLocalised = false)]
        public float halfZ
        {
            get
            {
                return objectModel.halfZ;
            }
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.halfZ = value;
                }
            }
        }
        public MemberTestClass_Controller(MemberTestClass_Model _model) : base(_model)
        {
            
        }
        /// <summary>
        /// Because new hides the base Clone, only callers holding this exact type get the typed
        /// copy. The as cast gives null if the base clone is some other type.
        /// </summary>
        public new MemberTestClass_Controller Clone()
        {
            return base.Clone() as MemberTestClass_Controller;
        }
        /// <summary>
        /// Asks the model, which always answers true.
        /// </summary>
        internal override bool SupportsConfigs()
        {
            return objectModel.SupportsConfigs();
        }
    }
    /// <summary>
    /// Read-only view of MemberTestClass_Model values.
    /// </summary>
    public class MemberTestClass_View : GMResource_View
    {
        /// <summary>
        /// Uses the same per-call cast as the controller, so a mismatched m_pObject makes every
        /// getter throw.
        /// </summary>
        private MemberTestClass_Model objectModel
        {
            get
            {
                return m_pObject as MemberTestClass_Model;
            }
        }
        internal override System.Type ModelType
        {
            get
            {
                return typeof(MemberTestClass_Model);
            }
        }
        /// <summary>
        /// There are no setters and no lock check here, so every change must go through the
        /// controller.
        /// </summary>
        public eTestEnum myenum
        {
            get
            {
                return objectModel.myenum;
            }
        }
        public int x
        {
            get
            {
                return objectModel.x;
            }
        }
        public int y
        {
            get
            {
                return objectModel.y;
            }
        }
        public int z2
        {
            get
            {
                return objectModel.z2;
            }
        }
        public float halfZ
        {
            get
            {
                return objectModel.halfZ;
            }
        }
        public System.Type parentType
        {
            get
            {
                return typeof(GMResource_View);
            }
        }
        public GMResource_View parent
        {
            get
            {
                // This is an upcast of this, so it never yields null.
                return this as GMResource_View;
            }
        }
        public MemberTestClass_View(MemberTestClass_Model _model) : base(_model)
        {
            
        }
        /// <summary>
        /// Hides the base Clone in the same way as the controller's Clone, and likewise gives null
        /// if the base copy is not a MemberTestClass_View.
        /// </summary>
        public new MemberTestClass_View Clone()
        {
            return base.Clone() as MemberTestClass_View;
        }
    }
}
