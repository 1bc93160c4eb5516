/*
 * Wraps one ParentTestClass_Model, reached through the inherited m_pObject, in a controller and a
 * view. The controller exposes the model's fields as read/write properties; its setters skip the
 * write when the model is locked, and attributed ones store the value only when
 * Validation.Validate returns true. Member references are kept in the model as
 * MemberTestClass_Model objects: setters look them up by id through ModelManager, and getters hand
 * back their controller or view. The view gives read access to the same fields, with
 * myPublicProperty as its only setter. Both classes forward Multiply, Divide and SupportsConfigs
 * to the model, and list properties always return copies.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Inspector;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// Every setter in this class checks objectModel.locked first, so a write to a locked model is
    /// dropped silently: the setter neither throws nor reports it.
    /// </summary>
    [Inspectable("ParentTestClass", null, 935, IsLocalised = false)]
    public class ParentTestClass_Controller : GMResource_Controller
    {
        /// <summary>
        /// The cast uses as, so if m_pObject is not a ParentTestClass_Model this yields null and
        /// the first member access in any accessor below throws NullReferenceException.
        /// </summary>
        private ParentTestClass_Model objectModel
        {
            get
            {
                return m_pObject as ParentTestClass_Model;
            }
        }

        internal override Type ModelType
        {
            get
            {
                return typeof(ParentTestClass_Model);
            }
        }

        /// <summary>
        /// Cast with as, so this is null when the attached view is not a ParentTestClass_View.
        /// </summary>
        public ParentTestClass_View view
        {
            get
            {
                return m_pObject.view as ParentTestClass_View;
            }
        }

        public Type parentType
        {
            get
            {
                return typeof(GMResource_Controller);
            }
        }

        /// <summary>
        /// Returns this same instance typed as the base controller; parentType names that base
        /// type.
        /// </summary>
        public GMResource_Controller parent
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// Despite its name this is public through the controller, readable and, when unlocked,
        /// writable.
        /// </summary>
        [Inspectable("myProtectedProperty", "Inspector_Tooltip_myProtectedProperty", 964, IsLocalised = false)]
        public float myProtectedProperty
        {
            get
            {
                return objectModel.myProtectedProperty;
            }

            set
            {
                if (!objectModel.locked)
                {
                    objectModel.myProtectedProperty = value;
                }
            }
        }

        /// <summary>
        /// Only a getter is given here, so the controller cannot change nameProperty.
        /// </summary>
        [Inspectable("nameProperty", "Inspector_Tooltip_nameProperty", 974, IsLocalised = false)]
        public string nameProperty
        {
            get
            {
                return objectModel.nameProperty;
            }
        }

        [Inspectable("listProperty", "Inspector_Tooltip_listProperty", 983, IsLocalised = false)]
        public List<System.Guid> listProperty
        {
            get
            {
                if (objectModel.listProperty == null)
                {
                    return null;
                }

                // A new list is returned so callers can add or remove items without touching the
                // model's list; a null list stays null rather than becoming empty.
                return new List<System.Guid>(objectModel.listProperty);
            }

            set
            {
                if (!objectModel.locked)
                {
                    if (value == null)
                    {
                        objectModel.listProperty = null;
                    }
                    else
                    {
                        // The incoming list is copied too, so later changes to the caller's list
                        // do not reach the model.
                        objectModel.listProperty = new List<System.Guid>(value);
                    }
                }
            }
        }

        [Inspectable("hierarchicalProperty", "Inspector_Tooltip_hierarchicalProperty", 993, IsLocalised = false)]
        public MemberTestClass_Controller hierarchicalProperty
        {
            get
            {
                if (objectModel.hierarchicalProperty == null)
                {
                    return null;
                }

                // The model holds a MemberTestClass_Model; callers get that model's controller,
                // not the model itself.
                return objectModel.hierarchicalProperty.controller;
            }

            set
            {
                if (!objectModel.locked)
                {
                    // The passed controller is not stored; its id is resolved through
                    // ModelManager, and the model keeps whatever FindObject returns for that id.
                    objectModel.hierarchicalProperty = value == null ? null : m_pObject.ModelManager.FindObject<MemberTestClass_Model>(value.id);
                }
            }
        }

        [Inspectable("hierarchicalListProperty", "Inspector_Tooltip_hierarchicalListProperty", 1003, IsLocalised = false)]
        public List<MemberTestClass_Controller> hierarchicalListProperty
        {
            get
            {
                if (objectModel.hierarchicalListProperty == null)
                {
                    return null;
                }

                List<MemberTestClass_Controller> list = new List<MemberTestClass_Controller>();

                // Null entries are skipped, so the result can be shorter than the model's list: a
                // model list of A, null, B gives A's and B's controllers only.
                foreach (MemberTestClass_Model obj in objectModel.hierarchicalListProperty)
                {
                    if (obj != null)
                    {
                        list.Add(obj.controller);
                    }
                }

                return list;
            }

            set
            {
                if (!objectModel.locked)
                {
                    if (value == null)
                    {
                        objectModel.hierarchicalListProperty = null;
                    }
                    else
                    {
                        List<MemberTestClass_Model> list = new List<MemberTestClass_Model>();

                        foreach (MemberTestClass_Controller obj in value)
                        {
                            // Each controller is resolved by id in input order, one entry per
                            // element, and the finished list replaces the model's list in one
                            // assignment.
                            list.Add(m_pObject.ModelManager.FindObject<MemberTestClass_Model>(obj.id));
                        }

                        objectModel.hierarchicalListProperty = list;
                    }
                }
            }
        }

        /// <summary>
        /// Maximum length 20 and required; Validate reads these attributes through the PropertyInfo
        /// passed to it below.
        /// </summary>
        [LocalisedStringLength(20, LocaliseErrorMessage = "Validate_StringLength")]
        [LocalisedRequired(LocaliseErrorMessage = "Validate_Required")]
        [Inspectable("validatestring", "Inspector_Tooltip_validatestring", 1015, IsLocalised = false)]
        public string validatestring
        {
            get
            {
                return objectModel.validatestring;
            }

            set
            {
                if (!objectModel.locked)
                {
                    // The property is looked up by its name as a string, so renaming the property
                    // without changing the string would pass a null PropertyInfo; a false result
                    // leaves the old value in place.
                    if (SolbeTec.MVC.Validation.Validate<string>(value, GetType().GetProperty("validatestring"), m_pObject, true))
                    {
                        objectModel.validatestring = value;
                    }
                }
            }
        }

        [LocalisedStringLength(20, LocaliseErrorMessage = "Validate_StringLength")]
        [LocalisedRequired(LocaliseErrorMessage = "Validate_Required")]
        [Inspectable("othervalidatestring", "Inspector_Tooltip_othervalidatestring", 1027, IsLocalised = false)]
        public string othervalidatestring
        {
            get
            {
                return objectModel.othervalidatestring;
            }

            set
            {
                if (!objectModel.locked)
                {
                    // Same rule as validatestring: the value is stored only when Validate returns
                    // true.
                    if (SolbeTec.MVC.Validation.Validate<string>(value, GetType().GetProperty("othervalidatestring"), m_pObject, true))
                    {
                        objectModel.othervalidatestring = value;
                    }
                }
            }
        }

        /// <summary>
        /// The range attribute gives 0 to 500; a value such as 600 is stored only if Validate
        /// returns true for it.
        /// </summary>
        [LocalisedRange(0, 500, LocaliseErrorMessage = "Validate_Range")]
        [Inspectable("w", "Inspector_Tooltip_w", 1038, IsLocalised = false)]
        public float w
        {
            get
            {
                return objectModel.w;
            }

            set
            {
                if (!objectModel.locked)
                {
                    // Validate receives this property's PropertyInfo, so the range attribute above
                    // is available to it.
                    if (SolbeTec.MVC.Validation.Validate<float>(value, GetType().GetProperty("w"), m_pObject, true))
                    {
                        objectModel.w = value;
                    }
                }
            }
        }

        /// <summary>
        /// No validation attribute, so unlike w an unlocked model takes any float directly.
        /// </summary>
        [Inspectable("h", "Inspector_Tooltip_h", 1048, IsLocalised = false)]
        public float h
        {
            get
            {
                return objectModel.h;
            }

            set
            {
                if (!objectModel.locked)
                {
                    objectModel.h = value;
                }
            }
        }

        /// <summary>
        /// Integer counterpart of h, set directly with only the lock check.
        /// </summary>
        [Inspectable("h_int", "Inspector_Tooltip_h_int", 1058, IsLocalised = false)]
        public int h_int
        {
            get
            {
                return objectModel.h_int;
            }

            set
            {
                if (!objectModel.locked)
                {
                    objectModel.h_int = value;
                }
            }
        }

        /// <summary>
        /// Same pattern as hierarchicalProperty: stored as a model, returned as its controller, set
        /// by id lookup.
        /// </summary>
        [Inspectable("memberModel", "Inspector_Tooltip_memberModel", 1068, IsLocalised = false)]
        public MemberTestClass_Controller memberModel
        {
            get
            {
                if (objectModel.memberModel == null)
                {
                    return null;
                }

                return objectModel.memberModel.controller;
            }

            set
            {
                if (!objectModel.locked)
                {
                    objectModel.memberModel = value == null ? null : m_pObject.ModelManager.FindObject<MemberTestClass_Model>(value.id);
                }
            }
        }

        /// <summary>
        /// Typed as the IModelAccess interface rather than a concrete controller, with the type
        /// attribute naming MemberTestClass.
        /// </summary>
        [LocalisedMVCType("MemberTestClass", false, LocaliseErrorMessage = "Validate_MVCType")]
        [Inspectable("otherMemberModel", "Inspector_Tooltip_otherMemberModel", 1079, IsLocalised = false)]
        public SolbeTec.MVC.IModelAccess otherMemberModel
        {
            get
            {
                if (objectModel.otherMemberModel == null)
                {
                    return null;
                }

                return objectModel.otherMemberModel.controller;
            }

            set
            {
                if (!objectModel.locked)
                {
                    if (SolbeTec.MVC.Validation.Validate<SolbeTec.MVC.IModelAccess>(value, GetType().GetProperty("otherMemberModel"), m_pObject, true))
                    {
                        // After validation the id is looked up as a plain ModelBase, so the stored
                        // object is not narrowed to MemberTestClass_Model here.
                        objectModel.otherMemberModel = m_pObject.ModelManager.FindObject<SolbeTec.MVC.ModelBase>(value.id);
                    }
                }
            }
        }

        [Inspectable("myPublicProperty", "Inspector_Tooltip_myPublicProperty", 1089, IsLocalised = false)]
        public float myPublicProperty
        {
            get
            {
                return objectModel.myPublicProperty;
            }

            set
            {
                if (!objectModel.locked)
                {
                    objectModel.myPublicProperty = value;
                }
            }
        }

        /// <summary>
        /// The constructor only forwards the model to the base constructor.
        /// </summary>
        public ParentTestClass_Controller(ParentTestClass_Model _model) : base(_model)
        {
        }

        public ParentTestClass_Controller Clone()
        {
            // The base result is cast directly, so an object of another type would throw
            // InvalidCastException.
            return (ParentTestClass_Controller)base.Clone();
        }

        public float GetArea()
        {
            return objectModel.GetArea();
        }

        /// <summary>
        /// Unlike the setters, Multiply and Divide do not check locked at this level; they forward
        /// straight to the model.
        /// </summary>
        public void Multiply()
        {
            objectModel.Multiply();
        }

        public void Divide(float divide)
        {
            objectModel.Divide(divide);
        }

        /// <summary>
        /// Delegates the config support decision to the model.
        /// </summary>
        internal override bool SupportsConfigs()
        {
            return objectModel.SupportsConfigs();
        }
    }

    /// <summary>
    /// Read-side mirror of the controller that returns MemberTestClass_View objects where the
    /// controller returns controllers; it carries no validation attributes.
    /// </summary>
    public class ParentTestClass_View : GMResource_View
    {
        private ParentTestClass_Model objectModel
        {
            get
            {
                return m_pObject as ParentTestClass_Model;
            }
        }

        /// <summary>
        /// Reports the same model type as the controller, so both wrap one kind of model.
        /// </summary>
        internal override Type ModelType
        {
            get
            {
                return typeof(ParentTestClass_Model);
            }
        }

        public Type parentType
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
                return this;
            }
        }

        public float myProtectedProperty
        {
            get
            {
                return objectModel.myProtectedProperty;
            }
        }

        public string nameProperty
        {
            get
            {
                return objectModel.nameProperty;
            }
        }

        public List<System.Guid> listProperty
        {
            get
            {
                if (objectModel.listProperty == null)
                {
                    return null;
                }

                // Copied like the controller's list, so view callers cannot change the model's
                // list either.
                return new List<System.Guid>(objectModel.listProperty);
            }
        }

        public MemberTestClass_View hierarchicalProperty
        {
            get
            {
                if (objectModel.hierarchicalProperty == null)
                {
                    return null;
                }

                // Returns the member model's view rather than its controller.
                return objectModel.hierarchicalProperty.view;
            }
        }

        public List<MemberTestClass_View> hierarchicalListProperty
        {
            get
            {
                if (objectModel.hierarchicalListProperty == null)
                {
                    return null;
                }

                List<MemberTestClass_View> list = new List<MemberTestClass_View>();

                // Null entries are skipped here as well, so counts can differ from the model's
                // list.
                foreach (MemberTestClass_Model obj in objectModel.hierarchicalListProperty)
                {
                    if (obj != null)
                    {
                        list.Add(obj.view);
                    }
                }

                return list;
            }
        }

        public string validatestring
        {
            get
            {
                return objectModel.validatestring;
            }
        }

        public string othervalidatestring
        {
            get
            {
                return objectModel.othervalidatestring;
            }
        }

        public float w
        {
            get
            {
                return objectModel.w;
            }
        }

        public float h
        {
            get
            {
                return objectModel.h;
            }
        }

        public int h_int
        {
            get
            {
                return objectModel.h_int;
            }
        }

        public MemberTestClass_View memberModel
        {
            get
            {
                if (objectModel.memberModel == null)
                {
                    return null;
                }

                return objectModel.memberModel.view;
            }
        }

        public SolbeTec.MVC.IModelAccess otherMemberModel
        {
            get
            {
                if (objectModel.otherMemberModel == null)
                {
                    return null;
                }

                // The reference is typed only as IModelAccess, and its view is returned the same
                // way.
                return objectModel.otherMemberModel.view;
            }
        }

        public float myPublicProperty
        {
            get
            {
                return objectModel.myPublicProperty;
            }

            // The only setter on the view, guarded by the same lock check as the controller's.
            set
            {
                if (!objectModel.locked)
                {
                    objectModel.myPublicProperty = value;
                }
            }
        }

        public ParentTestClass_View(ParentTestClass_Model _model) : base(_model)
        {
        }

        /// <summary>
        /// Casts the base clone in the same way as the controller's Clone.
        /// </summary>
        public ParentTestClass_View Clone()
        {
            return (ParentTestClass_View)base.Clone();
        }

        /// <summary>
        /// Mutating methods are exposed on the view as well; GetArea is not.
        /// </summary>
        public void Multiply()
        {
            objectModel.Multiply();
        }

        public void Divide(float divide)
        {
            objectModel.Divide(divide);
        }

        /// <summary>
        /// Delegates to the model in the same way as the controller's override.
        /// </summary>
        internal override bool SupportsConfigs()
        {
            return objectModel.SupportsConfigs();
        }
    }
}
