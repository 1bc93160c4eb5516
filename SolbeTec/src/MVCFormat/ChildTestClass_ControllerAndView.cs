/*
 * Controller and view wrappers over a ChildTestClass_Model, each reaching the model through
 * m_pObject cast by objectModel. Controller getters copy model collections or map member models to
 * their controllers, so callers never hold the model's own collections. Setters build a fresh
 * collection, resolving each controller back to a model by id through the ModelManager, and
 * replace the model's field in one assignment. Every controller setter does nothing while the
 * model is locked, and some also require Validation.Validate to pass. The view mirrors each getter
 * read-only, mapping models to views instead.
 */
using System;
using System.Collections.Generic;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    [SolbeTec.Inspector.InspectableAttribute("ChildTestClass", null, 2463, IsLocalised = false)]
    public class ChildTestClass_Controller : ParentTestClass_Controller
    {
        /// <summary>
        /// Yields null when m_pObject is not a ChildTestClass_Model, so every property below
        /// depends on the wrapped object having that type.
        /// </summary>
        private ChildTestClass_Model objectModel
        {
            get
            {
                return m_pObject as ChildTestClass_Model;
            }
        }
        /// <summary>
        /// Reports the model type this controller wraps; the view overrides the same member with
        /// the same type.
        /// </summary>
        internal override System.Type ModelType
        {
            get
            {
                return typeof(ChildTestClass_Model);
            }
        }
        /// <summary>
        /// Fetched through m_pObject on each call and cast, giving null if that object's view is
        /// not a ChildTestClass_View.
        /// </summary>
        public ChildTestClass_View view
        {
            get
            {
                return m_pObject.view as ChildTestClass_View;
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
        /// Returns this same object typed as the base controller, and parentType above reports that
        /// base type; no separate parent object exists.
        /// </summary>
        public ParentTestClass_Controller parent
        {
            get
            {
                return this;
            }
        }
        /// <summary>
        /// Returns a new list on each call, so adding to or removing from it changes nothing in the
        /// model until the list is assigned back.
        /// </summary>
        [SolbeTec.Inspector.InspectableAttribute("myMemberModels", "Inspector_Tooltip_myMemberModels", 2492, IsLocalised = false)]
        public List<MemberTestClass_Controller> myMemberModels
        {
            get
            {
                // A null model list stays null rather than becoming empty; an empty model list
                // gives an empty list.
                if (objectModel.myMemberModels == null)
                {
                    return null;
                }
                List<MemberTestClass_Controller> _items = new List<MemberTestClass_Controller>();
                foreach (MemberTestClass_Model _m in objectModel.myMemberModels)
                {
                    // Null entries are dropped, so the result can be shorter than the model list:
                    // models [a, null, b] give [a.controller, b.controller].
                    if (_m != null)
                    {
                        _items.Add(_m.controller);
                    }
                }
                return _items;
            }
            set
            {
                // A locked model silently ignores the assignment; no exception is thrown and no
                // change is made.
                if (!objectModel.locked)
                {
                    if (value == null)
                    {
                        objectModel.myMemberModels = null;
                    }
                    else
                    {
                        // The new list is filled before it is assigned, so if a lookup throws
                        // partway the model keeps its old list. Each element must be non-null
                        // because its id is read.
                        List<MemberTestClass_Model> _items = new List<MemberTestClass_Model>();
                        foreach (MemberTestClass_Controller _m in value)
                        {
                            // Each controller is resolved to a model by id through the model
                            // manager, so the stored list holds models rather than the controllers
                            // passed in.
                            _items.Add(m_pObject.ModelManager.FindObject<MemberTestClass_Model>(_m.id));
                        }
                        objectModel.myMemberModels = _items;
                    }
                }
            }
        }
        [SolbeTec.Inspector.InspectableAttribute("myStrings", "Inspector_Tooltip_myStrings", 2502, IsLocalised = false)]
        public List<string> myStrings
        {
            get
            {
                if (objectModel.myStrings == null)
                {
                    return null;
                }
                // Copies out, so callers cannot alter the model's list through the returned
                // instance.
                return new List<string>(objectModel.myStrings);
            }
            set
            {
                if (!objectModel.locked)
                {
                    if (value == null)
                    {
                        objectModel.myStrings = null;
                    }
                    else
                    {
                        // Copies in, so later changes to the caller's list do not reach the model.
                        objectModel.myStrings = new List<string>(value);
                    }
                }
            }
        }
        /// <summary>
        /// Same copy-in, copy-out handling as myStrings, over a separate model list.
        /// </summary>
        [SolbeTec.Inspector.InspectableAttribute("myOtherStrings", "Inspector_Tooltip_myOtherStrings", 2512, IsLocalised = false)]
        public List<string> myOtherStrings
        {
            get
            {
                if (objectModel.myOtherStrings == null)
                {
                    return null;
                }
                return new List<string>(objectModel.myOtherStrings);
            }
            set
            {
                if (!objectModel.locked)
                {
                    if (value == null)
                    {
                        objectModel.myOtherStrings = null;
                    }
                    else
                    {
                        objectModel.myOtherStrings = new List<string>(value);
                    }
                }
            }
        }
        /// <summary>
        /// The PropertyInfo handed to Validate in the setter carries the attributes here, including
        /// LocalisedMaxLength with 20.
        /// </summary>
        [SolbeTec.Inspector.InspectableAttribute("myfloats", "Inspector_Tooltip_myfloats", 2523, IsLocalised = false)]
        [SolbeTec.MVC.LocalisedMaxLength(20, LocaliseErrorMessage = "Validate_MaxLength")]
        public List<float> myfloats
        {
            get
            {
                if (objectModel.myfloats == null)
                {
                    return null;
                }
                return new List<float>(objectModel.myfloats);
            }
            set
            {
                // The && keeps Validate from running on a locked model. The property is found by
                // its name string through reflection, so renaming it without changing the string
                // would hand Validate a null PropertyInfo. Null values also reach Validate, before
                // the null check below.
                if (!objectModel.locked && Validation.Validate<List<float>>(value, this.GetType().GetProperty("myfloats"), m_pObject, true))
                {
                    if (value == null)
                    {
                        objectModel.myfloats = null;
                    }
                    else
                    {
                        objectModel.myfloats = new List<float>(value);
                    }
                }
            }
        }
        /// <summary>
        /// Copied in and out like the string lists, so the model's dictionary is never shared with
        /// a caller.
        /// </summary>
        [SolbeTec.Inspector.InspectableAttribute("mydictionary", "Inspector_Tooltip_mydictionary", 2533, IsLocalised = false)]
        public Dictionary<float, int> mydictionary
        {
            get
            {
                if (objectModel.mydictionary == null)
                {
                    return null;
                }
                return new Dictionary<float, int>(objectModel.mydictionary);
            }
            set
            {
                if (!objectModel.locked)
                {
                    if (value == null)
                    {
                        objectModel.mydictionary = null;
                    }
                    else
                    {
                        objectModel.mydictionary = new Dictionary<float, int>(value);
                    }
                }
            }
        }
        /// <summary>
        /// Keys are translated between member models and their controllers in both directions, with
        /// the int values carried over unchanged.
        /// </summary>
        [SolbeTec.Inspector.InspectableAttribute("myModelDictionary", "Inspector_Tooltip_myModelDictionary", 2543, IsLocalised = false)]
        public Dictionary<MemberTestClass_Controller, int> myModelDictionary
        {
            get
            {
                if (objectModel.myModelDictionary == null)
                {
                    return null;
                }
                Dictionary<MemberTestClass_Controller, int> _items = new Dictionary<MemberTestClass_Controller, int>();
                foreach (KeyValuePair<MemberTestClass_Model, int> _kp in objectModel.myModelDictionary)
                {
                    // Unlike the list getters there is no null filter here; Dictionary keys cannot
                    // be null in the first place.
                    _items.Add(_kp.Key.controller, _kp.Value);
                }
                return _items;
            }
            set
            {
                if (!objectModel.locked)
                {
                    if (value == null)
                    {
                        objectModel.myModelDictionary = null;
                    }
                    else
                    {
                        // Dictionary.Add throws on a repeated key, so two controllers resolving to
                        // the same model raise ArgumentException; since _newValue is assigned only
                        // after the loop, the model's dictionary is then left as it was.
                        Dictionary<MemberTestClass_Model, int> _newValue = new Dictionary<MemberTestClass_Model, int>();
                        foreach (KeyValuePair<MemberTestClass_Controller, int> _kp in value)
                        {
                            _newValue.Add(m_pObject.ModelManager.FindObject<MemberTestClass_Model>(_kp.Key.id), _kp.Value);
                        }
                        objectModel.myModelDictionary = _newValue;
                    }
                }
            }
        }
        /// <summary>
        /// Both sides are converted: keys are any ModelBase surfaced through its controller as
        /// IModelAccess, and values are member models surfaced as their controllers.
        /// </summary>
        [SolbeTec.Inspector.InspectableAttribute("myOtherModelDictionary", "Inspector_Tooltip_myOtherModelDictionary", 2553, IsLocalised = false)]
        public Dictionary<SolbeTec.MVC.IModelAccess, MemberTestClass_Controller> myOtherModelDictionary
        {
            get
            {
                if (objectModel.myOtherModelDictionary == null)
                {
                    return null;
                }
                Dictionary<SolbeTec.MVC.IModelAccess, MemberTestClass_Controller> _items = new Dictionary<SolbeTec.MVC.IModelAccess, MemberTestClass_Controller>();
                foreach (KeyValuePair<ModelBase, MemberTestClass_Model> _kp in objectModel.myOtherModelDictionary)
                {
                    _items.Add(_kp.Key.controller, _kp.Value.controller);
                }
                return _items;
            }
            set
            {
                if (!objectModel.locked)
                {
                    if (value == null)
                    {
                        objectModel.myOtherModelDictionary = null;
                    }
                    else
                    {
                        Dictionary<ModelBase, MemberTestClass_Model> _newValue = new Dictionary<ModelBase, MemberTestClass_Model>();
                        foreach (KeyValuePair<SolbeTec.MVC.IModelAccess, MemberTestClass_Controller> _kp in value)
                        {
                            // The key is looked up as a plain ModelBase, so any model type stored
                            // under that id fits, while the value is looked up as a
                            // MemberTestClass_Model.
                            _newValue.Add(m_pObject.ModelManager.FindObject<ModelBase>(_kp.Key.id), m_pObject.ModelManager.FindObject<MemberTestClass_Model>(_kp.Value.id));
                        }
                        objectModel.myOtherModelDictionary = _newValue;
                    }
                }
            }
        }
        /// <summary>
        /// Validate receives this property's metadata with a LocalisedMVCType attribute naming
        /// ParentTestClass; this list and myParentOrChildModels differ in the shown code only by
        /// that attribute's second argument, false here and true there.
        /// </summary>
        [SolbeTec.Inspector.InspectableAttribute("myParentModels", "Inspector_Tooltip_myParentModels", 2564, IsLocalised = false)]
        [SolbeTec.MVC.LocalisedMVCType("ParentTestClass", false, LocaliseErrorMessage = "Validate_MVCTypeList")]
        public List<SolbeTec.MVC.IModelAccess> myParentModels
        {
            get
            {
                if (objectModel.myParentModels == null)
                {
                    return null;
                }
                List<SolbeTec.MVC.IModelAccess> _items = new List<SolbeTec.MVC.IModelAccess>();
                // Entries are enumerated as ModelBase and exposed through their controller; null
                // entries are skipped as in myMemberModels.
                foreach (ModelBase _m in objectModel.myParentModels)
                {
                    if (_m != null)
                    {
                        _items.Add(_m.controller);
                    }
                }
                return _items;
            }
            set
            {
                if (!objectModel.locked && Validation.Validate<List<SolbeTec.MVC.IModelAccess>>(value, this.GetType().GetProperty("myParentModels"), m_pObject, true))
                {
                    if (value == null)
                    {
                        objectModel.myParentModels = null;
                    }
                    else
                    {
                        List<ModelBase> _items = new List<ModelBase>();
                        foreach (SolbeTec.MVC.IModelAccess _m in value)
                        {
                            // Stored entries are typed only as ModelBase, so nothing in this loop
                            // checks what kind of model an id resolves to.
                            _items.Add(m_pObject.ModelManager.FindObject<ModelBase>(_m.id));
                        }
                        objectModel.myParentModels = _items;
                    }
                }
            }
        }
        [SolbeTec.Inspector.InspectableAttribute("myParentOrChildModels", "Inspector_Tooltip_myParentOrChildModels", 2575, IsLocalised = false)]
        [SolbeTec.MVC.LocalisedMVCType("ParentTestClass", true, LocaliseErrorMessage = "Validate_MVCTypeList")]
        public List<SolbeTec.MVC.IModelAccess> myParentOrChildModels
        {
            get
            {
                if (objectModel.myParentOrChildModels == null)
                {
                    return null;
                }
                List<SolbeTec.MVC.IModelAccess> _items = new List<SolbeTec.MVC.IModelAccess>();
                foreach (ModelBase _m in objectModel.myParentOrChildModels)
                {
                    if (_m != null)
                    {
                        _items.Add(_m.controller);
                    }
                }
                return _items;
            }
            set
            {
                // Same locked-then-validate order as myParentModels, looking up this property by
                // its own name.
                if (!objectModel.locked && Validation.Validate<List<SolbeTec.MVC.IModelAccess>>(value, this.GetType().GetProperty("myParentOrChildModels"), m_pObject, true))
                {
                    if (value == null)
                    {
                        objectModel.myParentOrChildModels = null;
                    }
                    else
                    {
                        List<ModelBase> _items = new List<ModelBase>();
                        foreach (SolbeTec.MVC.IModelAccess _m in value)
                        {
                            _items.Add(m_pObject.ModelManager.FindObject<ModelBase>(_m.id));
                        }
                        objectModel.myParentOrChildModels = _items;
                    }
                }
            }
        }
        /// <summary>
        /// Passes the model to the base constructor; this controller adds no fields of its own.
        /// </summary>
        public ChildTestClass_Controller(ChildTestClass_Model _model) : base(_model)
        {
            
        }
        /// <summary>
        /// Hides rather than overrides the base Clone, so a call through a
        /// ParentTestClass_Controller reference runs the base method; the cast yields null if the
        /// clone is not a ChildTestClass_Controller.
        /// </summary>
        public new ChildTestClass_Controller Clone()
        {
            return base.Clone() as ChildTestClass_Controller;
        }
    }
    /// <summary>
    /// Read-only counterpart of the controller: the same collections come back, but member and
    /// parent models are exposed through their view objects, and there are no setters.
    /// </summary>
    public class ChildTestClass_View : ParentTestClass_View
    {
        private ChildTestClass_Model objectModel
        {
            get
            {
                return m_pObject as ChildTestClass_Model;
            }
        }
        internal override System.Type ModelType
        {
            get
            {
                return typeof(ChildTestClass_Model);
            }
        }
        /// <summary>
        /// Mirrors the controller getter, including null staying null and null entries being
        /// dropped, but collects each model's view.
        /// </summary>
        public List<MemberTestClass_View> myMemberModels
        {
            get
            {
                if (objectModel.myMemberModels == null)
                {
                    return null;
                }
                List<MemberTestClass_View> _items = new List<MemberTestClass_View>();
                foreach (MemberTestClass_Model _m in objectModel.myMemberModels)
                {
                    if (_m != null)
                    {
                        _items.Add(_m.view);
                    }
                }
                return _items;
            }
        }
        /// <summary>
        /// Copied out like the controller's myStrings, so holders of the view cannot change the
        /// model's list.
        /// </summary>
        public List<string> myStrings
        {
            get
            {
                if (objectModel.myStrings == null)
                {
                    return null;
                }
                return new List<string>(objectModel.myStrings);
            }
        }
        public List<string> myOtherStrings
        {
            get
            {
                if (objectModel.myOtherStrings == null)
                {
                    return null;
                }
                return new List<string>(objectModel.myOtherStrings);
            }
        }
        public List<float> myfloats
        {
            get
            {
                if (objectModel.myfloats == null)
                {
                    return null;
                }
                return new List<float>(objectModel.myfloats);
            }
        }
        public Dictionary<float, int> mydictionary
        {
            get
            {
                if (objectModel.mydictionary == null)
                {
                    return null;
                }
                return new Dictionary<float, int>(objectModel.mydictionary);
            }
        }
        /// <summary>
        /// Each member model key is replaced by its view; values are copied unchanged.
        /// </summary>
        public Dictionary<MemberTestClass_View, int> myModelDictionary
        {
            get
            {
                if (objectModel.myModelDictionary == null)
                {
                    return null;
                }
                Dictionary<MemberTestClass_View, int> _items = new Dictionary<MemberTestClass_View, int>();
                foreach (KeyValuePair<MemberTestClass_Model, int> _kp in objectModel.myModelDictionary)
                {
                    _items.Add(_kp.Key.view, _kp.Value);
                }
                return _items;
            }
        }
        public Dictionary<SolbeTec.MVC.IModelAccess, MemberTestClass_View> myOtherModelDictionary
        {
            get
            {
                if (objectModel.myOtherModelDictionary == null)
                {
                    return null;
                }
                Dictionary<SolbeTec.MVC.IModelAccess, MemberTestClass_View> _items = new Dictionary<SolbeTec.MVC.IModelAccess, MemberTestClass_View>();
                foreach (KeyValuePair<ModelBase, MemberTestClass_Model> _kp in objectModel.myOtherModelDictionary)
                {
                    // Keys use the ModelBase's view typed as IModelAccess, while values use the
                    // member model's view.
                    _items.Add(_kp.Key.view, _kp.Value.view);
                }
                return _items;
            }
        }
        /// <summary>
        /// Each non-null entry contributes its view typed as IModelAccess; myParentOrChildModels
        /// below follows the same rule.
        /// </summary>
        public List<SolbeTec.MVC.IModelAccess> myParentModels
        {
            get
            {
                if (objectModel.myParentModels == null)
                {
                    return null;
                }
                List<SolbeTec.MVC.IModelAccess> _items = new List<SolbeTec.MVC.IModelAccess>();
                foreach (ModelBase _m in objectModel.myParentModels)
                {
                    if (_m != null)
                    {
                        _items.Add(_m.view);
                    }
                }
                return _items;
            }
        }
        public List<SolbeTec.MVC.IModelAccess> myParentOrChildModels
        {
            get
            {
                if (objectModel.myParentOrChildModels == null)
                {
                    return null;
                }
                List<SolbeTec.MVC.IModelAccess> _items = new List<SolbeTec.MVC.IModelAccess>();
                foreach (ModelBase _m in objectModel.myParentOrChildModels)
                {
                    if (_m != null)
                    {
                        _items.Add(_m.view);
                    }
                }
                return _items;
            }
        }
        public System.Type parentType
        {
            get
            {
                return typeof(ParentTestClass_View);
            }
        }
        /// <summary>
        /// Returns this same object typed as its base view; the cast always succeeds since
        /// ChildTestClass_View derives from ParentTestClass_View.
        /// </summary>
        public ParentTestClass_View parent
        {
            get
            {
                return this as ParentTestClass_View;
            }
        }
        public ChildTestClass_View(ChildTestClass_Model _model) : base(_model)
        {
            
        }
        /// <summary>
        /// Hides the base Clone as the controller does, so only a call on a ChildTestClass_View
        /// reference reaches this cast.
        /// </summary>
        public new ChildTestClass_View Clone()
        {
            return base.Clone() as ChildTestClass_View;
        }
    }
}
