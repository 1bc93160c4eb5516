/*
 * Supplies the controller and view types for AttributeTestClass_Model, both built on the
 * ParentTestClass classes. Each one holds its model in the inherited m_pObject and casts it back
 * to AttributeTestClass_Model. Each one reports that model type through ModelType, and its parent
 * type and itself typed as that parent. Constructors hand the model straight to the parent
 * constructors, and each Clone hides the base Clone and casts what it returns.
 */
using System;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// Adds no members; it exists so the attribute class has its own controller and view types.
    /// </summary>
    [SolbeTec.Inspector.InspectableAttribute("AttributeTestClass", null, 662, IsLocalised = false)]
    public class AttributeTestClass_Controller : ParentTestClass_Controller
    {
        /// <summary>
        /// The as cast yields null, not an exception, if m_pObject holds some other model type.
        /// </summary>
        private AttributeTestClass_Model objectModel
        {
            get
            {
                return m_pObject as AttributeTestClass_Model;
            }
        }
        /// <summary>
        /// Overridden so the base sees this class's model type, not ParentTestClass_Model.
        /// </summary>
        internal override System.Type ModelType
        {
            get
            {
                return typeof(AttributeTestClass_Model);
            }
        }
        public AttributeTestClass_View view
        {
            get
            {
                // The model's view getter creates the view on first access, so this can trigger
                // its creation.
                return m_pObject.view as AttributeTestClass_View;
            }
        }
        public System.Type parentType
        {
            get
            {
                return typeof(ParentTestClass_Controller);
            }
        }
        /// <summary>
        /// The controller itself, typed as its parent.
        /// </summary>
        public ParentTestClass_Controller parent
        {
            get
            {
                return this;
            }
        }
        public AttributeTestClass_Controller(AttributeTestClass_Model _model) : base(_model)
        {
            
        }
        /// <summary>
        /// Hides the base Clone only for callers holding this type; the as cast gives null if the
        /// base returns a different type.
        /// </summary>
        public new AttributeTestClass_Controller Clone()
        {
            return base.Clone() as AttributeTestClass_Controller;
        }
    }
    /// <summary>
    /// View with no members of its own beyond its type links.
    /// </summary>
    public class AttributeTestClass_View : ParentTestClass_View
    {
        private AttributeTestClass_Model objectModel
        {
            get
            {
                return m_pObject as AttributeTestClass_Model;
            }
        }
        internal override System.Type ModelType
        {
            get
            {
                return typeof(AttributeTestClass_Model);
            }
        }
        public System.Type parentType
        {
            get
            {
                return typeof(ParentTestClass_View);
            }
        }
        public ParentTestClass_View parent
        {
            get
            {
                // Casting to a base type cannot fail, so this is never null.
                return this as ParentTestClass_View;
            }
        }
        public AttributeTestClass_View(AttributeTestClass_Model _model) : base(_model)
        {
            
        }
        /// <summary>
        /// Same as the controller's Clone: null if the base clone is not an
        /// AttributeTestClass_View.
        /// </summary>
        public new AttributeTestClass_View Clone()
        {
            return base.Clone() as AttributeTestClass_View;
        }
    }
}
