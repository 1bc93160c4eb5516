//---
// Code Defines
//---

#define MVC_VALIDATE_CODE

namespace SolbeTec.MVCFormat
{
    //---
    // MVC Version Code
    //---
    using System;
    using System.Collections.Generic;
    using SolbeTec.MVC;
    #region Internal

    using System.Reflection;
    using System.Runtime.Serialization;
    //---
    // Model Class
    //---
    [DataContract]
    public class ParentTestClass_Model : GMResource_Model
    {
        internal static MVCVersion LatestMVCVersion
        {
            get
            {
                return MVCVersion.Parse("1.0");
            }
        }

        //---
        // Accessors
        //---
#region accessors
        #region MVC Safe [Do Not Change this Code!]
        public ParentTestClass_Controller controller
        {
            get
            {
                if (this.m_controller == null)
                    this.CreateController();
                return this.m_controller as ParentTestClass_Controller;
            }
        }

        public ParentTestClass_View view
        {
            get
            {
                if (this.m_view == null)
                    this.CreateView();
                return this.m_view as ParentTestClass_View;
            }
        }
        #endregion
#endregion
        //---
        // MVC Parent Information
        //---
#region parent properties
        public Type parentType { get { return typeof(GMResource_Model); } }
        public GMResource_Model parent { get { return this; } }
#endregion

        /*-----------------------------------------------
         

         ParentTestClass_Model
         

         -----------------------------------------------*/

        //---
        // Hidden Members
        //---
#region Hidden Member Variables
        private float m_myPrivateProperty;
        private float m_myProtectedProperty;
        private MemberTestClass_Model m_hierarchicalProperty;
        private float m_w;
        private float m_h;
        private MemberTestClass_Model m_memberModel;
        private ModelBase m_otherMemberModel;
        private string m_nameProperty = "my test name";
        private List<Guid> m_listProperty = new List<Guid>();
        private List<MemberTestClass_Model> m_hierarchicalListProperty = new List<MemberTestClass_Model>();
        private string m_validatestring = "validate me";
        private string m_othervalidatestring = "validate me too";
#endregion

        //---
        // Visible Members
        //---
#region Visible Members
        [DataMember] private float m_multiply;

        [DataMember] public float m_publicvar;

        [DataMember]
        public float myPrivateProperty
        {
            get
            {
                return (float)base.GetConfigProperty("myPrivateProperty", this.m_myPrivateProperty);
            }
            set
            {
                if (this.m_locked || this.m_deleted || this.ComparePropertyValue(value, this.myPrivateProperty))
                {
                    return;
                }
                this.SetConfigProperty<float>("myPrivateProperty", value, ref this.m_myPrivateProperty);
                base.Throw_OnChange("myPrivateProperty");
            }
        }

        [DataMember]
        public float myProtectedProperty
        {
            get
            {
                return (float)base.GetConfigProperty("myProtectedProperty", this.m_myProtectedProperty);
            }
            set
            {
                if (this.m_locked || this.m_deleted || this.ComparePropertyValue(value, this.myProtectedProperty))
                {
                    return;
                }
                this.SetConfigProperty<float>("myProtectedProperty", value, ref this.m_myProtectedProperty);
                base.Throw_OnChange("myProtectedProperty");
            }
        }

        [DataMember]
        public string nameProperty
        {
            get
            {
                return (string)base.GetConfigProperty("nameProperty", this.m_nameProperty);
            }
            set
            {
                if (this.m_locked || this.m_deleted || this.ComparePropertyValue(value, this.nameProperty))
                {
                    return;
                }
                this.SetConfigProperty<string>("nameProperty", value, ref this.m_nameProperty);
                base.Throw_OnChange("nameProperty");
            }
        }

        [DataMember]
        public List<Guid> listProperty
        {
            get
            {
                return (List<Guid>)base.GetConfigProperty("listProperty", this.m_listProperty);
            }
            set
            {
                if (this.m_locked || this.m_deleted)
                {
                    return;
                }
                this.SetConfigProperty<List<Guid>>("listProperty", value, ref this.m_listProperty);
                base.Throw_OnChange("listProperty");
            }
        }

        [DataMember]
        public MemberTestClass_Model hierarchicalProperty
        {
            get
            {
                return (MemberTestClass_Model)base.GetConfigProperty("hierarchicalProperty", this.m_hierarchicalProperty);
            }
            set
            {
                if (this.m_locked || this.m_deleted || this.ComparePropertyValue(value, this.hierarchicalProperty))
                {
                    return;
                }
                this.SetConfigProperty<MemberTestClass_Model>("hierarchicalProperty", value, ref this.m_hierarchicalProperty);
                base.Throw_OnChange("hierarchicalProperty");
            }
        }

        [DataMember]
        public List<MemberTestClass_Model> hierarchicalListProperty
        {
            get
            {
                return (List<MemberTestClass_Model>)base.GetConfigProperty("hierarchicalListProperty", this.m_hierarchicalListProperty);
            }
            set
            {
                if (this.m_locked || this.m_deleted)
                {
                    return;
                }
                this.SetConfigProperty<List<MemberTestClass_Model>>("hierarchicalListProperty", value, ref this.m_hierarchicalListProperty);
                base.Throw_OnChange("hierarchicalListProperty");
            }
        }

        [DataMember]
        public string validatestring
        {
            get
            {
                return (string)base.GetConfigProperty("validatestring", this.m_validatestring);
            }
            set
            {
                if (this.m_locked || this.m_deleted || this.ComparePropertyValue(value, this.validatestring))
                {
                    return;
                }
                this.SetConfigProperty<string>("validatestring", value, ref this.m_validatestring);
                base.Throw_OnChange("validatestring");
            }
        }

        [DataMember]
        public string othervalidatestring
        {
            get
            {
                return (string)base.GetConfigProperty("othervalidatestring", this.m_othervalidatestring);
            }
            set
            {
                if (this.m_locked || this.m_deleted || this.ComparePropertyValue(value, this.othervalidatestring))
                {
                    return;
                }
                this.SetConfigProperty<string>("othervalidatestring", value, ref this.m_othervalidatestring);
                base.Throw_OnChange("othervalidatestring");
            }
        }

        [DataMember]
        public float w
        {
            get
            {
                return (float)base.GetConfigProperty("w", this.m_w);
            }
            set
            {
                if (this.m_locked || this.m_deleted || this.ComparePropertyValue(value, this.w))
                {
                    return;
                }
                this.SetConfigProperty<float>("w", value, ref this.m_w);
                base.Throw_OnChange("w");
            }
        }

        [DataMember]
        public float h
        {
            get
            {
                return (float)base.GetConfigProperty("h", this.m_h);
            }
            set
            {
                if (this.m_locked || this.m_deleted || this.ComparePropertyValue(value, this.h))
                {
                    return;
                }
                this.SetConfigProperty<float>("h", value, ref this.m_h);
                base.Throw_OnChange("h");
            }
        }

        [DataMember]
        public int h_int
        {
            get
            {
                return (int)this.m_h;
            }
            set
            {
                if (this.m_locked || this.m_deleted || this.ComparePropertyValue(value, this.h_int))
                {
                    return;
                }
                this.h = (float)value;
                base.Throw_OnChange("h_int");
            }
        }

        [DataMember]
        public MemberTestClass_Model memberModel
        {
            get
            {
                return this.m_memberModel;
            }
            set
            {
                if (this.m_locked || this.m_deleted || this.ComparePropertyValue(value, this.memberModel))
                {
                    return;
                }
                this.m_memberModel = value;
                base.Throw_OnChange("memberModel");
            }
        }

        [DataMember]
        public ModelBase otherMemberModel
        {
            get
            {
                return (ModelBase)base.GetConfigProperty("otherMemberModel", this.m_otherMemberModel);
            }
            set
            {
                if (this.m_locked || this.m_deleted || this.ComparePropertyValue(value, this.otherMemberModel))
                {
                    return;
                }
                this.SetConfigProperty<ModelBase>("otherMemberModel", value, ref this.m_otherMemberModel);
                base.Throw_OnChange("otherMemberModel");
            }
        }

        [DataMember]
        public float myPublicProperty
        {
            get
            {
                return (float)base.GetConfigProperty("myPublicProperty", this.m_publicvar);
            }
            set
            {
                if (this.m_locked || this.m_deleted || this.ComparePropertyValue(value, this.myPublicProperty))
                {
                    return;
                }
                this.SetConfigProperty<float>("myPublicProperty", value, ref this.m_publicvar);
                base.Throw_OnChange("myPublicProperty");
            }
        }
#endregion

        //---
        // Init
        //---
#region initialisation
        public ParentTestClass_Model(int _multiply)
        {
            this.m_modelName = "ParentTestClass";
            this.m_mvcversion = LatestMVCVersion;

            this.m_multiply = _multiply;
        }

        public ParentTestClass_Model(Guid _id, ModelManager _pModelManager, int _multiply)
            : base(_id, _pModelManager)
        {
            this.m_modelName = "ParentTestClass";
            this.m_mvcversion = LatestMVCVersion;

            this.m_multiply = _multiply;
        }

        public ParentTestClass_Model(Guid _id, ModelManager _pModelManager, ParentTestClass_Model _cloneModel)
            : base(_id, _pModelManager, _cloneModel)
        {
            this.m_modelName = "ParentTestClass";
        }

        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        {
            base.Copy(_copyModel, _sendEvents);

            ParentTestClass_Model copyModel = _copyModel as ParentTestClass_Model;
            if (copyModel != null)
            {
                this.m_multiply = copyModel.m_multiply;
                if (this.m_publicvar != copyModel.m_publicvar)
                {
                    this.m_publicvar = copyModel.m_publicvar;
                    if (_sendEvents)
                        Throw_OnChange("myPublicProperty");
                }
                if (this.m_myPrivateProperty != copyModel.m_myPrivateProperty)
                {
                    this.m_myPrivateProperty = copyModel.m_myPrivateProperty;
                    if (_sendEvents)
                        Throw_OnChange("myPrivateProperty");
                }
                if (this.m_myProtectedProperty != copyModel.m_myProtectedProperty)
                {
                    this.m_myProtectedProperty = copyModel.m_myProtectedProperty;
                    if (_sendEvents)
                        Throw_OnChange("myProtectedProperty");
                }
                if (this.m_nameProperty != copyModel.m_nameProperty)
                {
                    this.m_nameProperty = copyModel.m_nameProperty;
                    if (_sendEvents)
                        Throw_OnChange("nameProperty");
                }
                this.m_listProperty = ((copyModel.m_listProperty != null) ? new List<Guid>(copyModel.m_listProperty) : null);
                if (_sendEvents)
                    Throw_OnChange("listProperty");
                if (this.m_hierarchicalProperty != copyModel.m_hierarchicalProperty)
                {
                    this.m_hierarchicalProperty = copyModel.m_hierarchicalProperty?.Clone();
                    if (_sendEvents)
                        Throw_OnChange("hierarchicalProperty");
                }
                this.m_hierarchicalListProperty = ((copyModel.m_hierarchicalListProperty != null) ? new List<MemberTestClass_Model>(copyModel.m_hierarchicalListProperty) : null);
                if (this.m_hierarchicalListProperty != null)
                {
                    List<MemberTestClass_Model> oldList = new List<MemberTestClass_Model>(this.m_hierarchicalListProperty);
                    for (int i = 0; i < oldList.Count; i++)
                    {
                        this.m_hierarchicalListProperty[i] = this.m_hierarchicalListProperty[i].Clone();
                    }
                }
                if (_sendEvents)
                    Throw_OnChange("hierarchicalListProperty");
                if (this.m_validatestring != copyModel.m_validatestring)
                {
                    this.m_validatestring = copyModel.m_validatestring;
                    if (_sendEvents)
                        Throw_OnChange("validatestring");
                }
                if (this.m_othervalidatestring != copyModel.m_othervalidatestring)
                {
                    this.m_othervalidatestring = copyModel.m_othervalidatestring;
                    if (_sendEvents)
                        Throw_OnChange("othervalidatestring");
                }
                if (this.m_w != copyModel.m_w)
                {
                    this.m_w = copyModel.m_w;
                    if (_sendEvents)
                        Throw_OnChange("w");
                }
                if (this.m_h != copyModel.m_h)
                {
                    this.m_h = copyModel.m_h;
                    if (_sendEvents)
                    {
                        Throw_OnChange("h");
                        Throw_OnChange("h_int");
                    }
                }
                if (this.m_memberModel != copyModel.m_memberModel)
                {
                    this.m_memberModel = copyModel.m_memberModel?.Clone();
                    if (_sendEvents)
                        Throw_OnChange("memberModel");
                }
                if (this.m_otherMemberModel != copyModel.m_otherMemberModel)
                {
                    this.m_otherMemberModel = copyModel.m_otherMemberModel?.Clone();
                    if (_sendEvents)
                        Throw_OnChange("otherMemberModel");
                }
            }
        }

        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            base.OverwriteWithModel(_copyModel, _changeList);

            ParentTestClass_Model copyModel = _copyModel as ParentTestClass_Model;
            if (copyModel != null)
            {
                this.m_multiply = copyModel.m_multiply;
                if (this.m_publicvar != copyModel.m_publicvar)
                {
                    this.m_publicvar = copyModel.m_publicvar;
                    _changeList.Add(new ModelPropertyChange(this, "myPublicProperty"));
                }
                if (this.m_myPrivateProperty != copyModel.m_myPrivateProperty)
                {
                    this.m_myPrivateProperty = copyModel.m_myPrivateProperty;
                    _changeList.Add(new ModelPropertyChange(this, "myPrivateProperty"));
                }
                if (this.m_myProtectedProperty != copyModel.m_myProtectedProperty)
                {
                    this.m_myProtectedProperty = copyModel.m_myProtectedProperty;
                    _changeList.Add(new ModelPropertyChange(this, "myProtectedProperty"));
                }
                if (this.m_nameProperty != copyModel.m_nameProperty)
                {
                    this.m_nameProperty = copyModel.m_nameProperty;
                    _changeList.Add(new ModelPropertyChange(this, "nameProperty"));
                }
                this.m_listProperty = ((copyModel.m_listProperty != null) ? new List<Guid>(copyModel.m_listProperty) : null);
                _changeList.Add(new ModelPropertyChange(this, "listProperty"));
                if (this.m_hierarchicalProperty != copyModel.m_hierarchicalProperty)
                {
                    this.m_hierarchicalProperty = copyModel.m_hierarchicalProperty;
                    _changeList.Add(new ModelPropertyChange(this, "hierarchicalProperty"));
                }
                if (copyModel.m_hierarchicalListProperty == null)
                {
                    this.m_hierarchicalListProperty = null;
                }
                else
                {
                    List<MemberTestClass_Model> updatedModels = new List<MemberTestClass_Model>(copyModel.m_hierarchicalListProperty.Count);
                    foreach (MemberTestClass_Model newModel in copyModel.m_hierarchicalListProperty)
                    {
                        MemberTestClass_Model model = this.m_hierarchicalListProperty?.Find((MemberTestClass_Model _model) => _model.id == newModel.id);
                        if (model != null)
                        {
                            model.OverwriteWithModel(newModel, _changeList);
                            updatedModels.Add(model);
                        }
                        else
                        {
                            updatedModels.Add(newModel);
                        }
                    }
                    this.m_hierarchicalListProperty = updatedModels;
                }
                _changeList.Add(new ModelPropertyChange(this, "hierarchicalListProperty"));
                if (this.m_validatestring != copyModel.m_validatestring)
                {
                    this.m_validatestring = copyModel.m_validatestring;
                    _changeList.Add(new ModelPropertyChange(this, "validatestring"));
                }
                if (this.m_othervalidatestring != copyModel.m_othervalidatestring)
                {
                    this.m_othervalidatestring = copyModel.m_othervalidatestring;
                    _changeList.Add(new ModelPropertyChange(this, "othervalidatestring"));
                }
                if (this.m_w != copyModel.m_w)
                {
                    this.m_w = copyModel.m_w;
                    _changeList.Add(new ModelPropertyChange(this, "w"));
                }
                if (this.m_h != copyModel.m_h)
                {
                    this.m_h = copyModel.m_h;
                    _changeList.Add(new ModelPropertyChange(this, "h"));
                    _changeList.Add(new ModelPropertyChange(this, "h_int"));
                }
                if (this.m_memberModel != copyModel.m_memberModel)
                {
                    this.m_memberModel = copyModel.m_memberModel;
                    _changeList.Add(new ModelPropertyChange(this, "memberModel"));
                }
                if (this.m_otherMemberModel != copyModel.m_otherMemberModel)
                {
                    this.m_otherMemberModel = copyModel.m_otherMemberModel;
                    _changeList.Add(new ModelPropertyChange(this, "otherMemberModel"));
                }
            }
        }

        public override List<ModelBase> AllSubMVCModels()
        {
            List<ModelBase> allModels = base.AllSubMVCModels();
            if (this.m_hierarchicalProperty != null)
            {
                allModels.Add(this.m_hierarchicalProperty);
                allModels.AddRange(this.m_hierarchicalProperty.AllSubMVCModels());
            }
            if (this.m_hierarchicalListProperty != null)
            {
                foreach (MemberTestClass_Model propertyModel in this.m_hierarchicalListProperty)
                {
                    if (propertyModel != null)
                    {
                        allModels.Add(propertyModel);
                        allModels.AddRange(propertyModel.AllSubMVCModels());
                    }
                }
            }
            if (this.m_memberModel != null)
            {
                allModels.Add(this.m_memberModel);
                allModels.AddRange(this.m_memberModel.AllSubMVCModels());
            }
            if (this.m_otherMemberModel != null)
            {
                allModels.Add(this.m_otherMemberModel);
                allModels.AddRange(this.m_otherMemberModel.AllSubMVCModels());
            }
            return allModels;
        }
        #endregion
        //---
        // MVC Safe [Do Not Change this Code!]
        //---
#region MVC Safe
        protected override void CreateController()
        {
            this.m_controller = this.CreateAccess(typeof(ParentTestClass_Controller));
        }

        protected override void CreateView()
        {
            this.m_view = this.CreateAccess(typeof(ParentTestClass_View));
        }

        internal override void DeleteMVCObjectReferences()
        {
            if (this.m_hierarchicalProperty != null)
            {
                this.m_hierarchicalProperty.Delete();
            }
            if (this.m_hierarchicalListProperty != null)
            {
                foreach (MemberTestClass_Model propertyModel in this.m_hierarchicalListProperty)
                {
                    if (propertyModel != null)
                    {
                        propertyModel.Delete();
                    }
                }
            }
            if (this.m_memberModel != null)
            {
                this.m_memberModel.Delete();
            }
            if (this.m_otherMemberModel != null)
            {
                this.m_otherMemberModel.Delete();
            }

            base.DeleteMVCObjectReferences();
        }

        internal override void DestroyMVCObjectReferences()
        {
            if (this.m_hierarchicalProperty != null)
            {
                this.m_hierarchicalProperty.Destroy();
            }
            if (this.m_hierarchicalListProperty != null)
            {
                foreach (MemberTestClass_Model propertyModel in new List<MemberTestClass_Model>(this.m_hierarchicalListProperty))
                {
                    if (propertyModel != null)
                    {
                        propertyModel.Destroy();
                    }
                }
            }
            if (this.m_memberModel != null)
            {
                this.m_memberModel.Destroy();
            }
            if (this.m_otherMemberModel != null)
            {
                this.m_otherMemberModel.Destroy();
            }
            
            base.DestroyMVCObjectReferences();
        }

        internal override void DisposeMVCObjectReferences()
        {
            if (this.m_hierarchicalProperty != null)
            {
                this.m_hierarchicalProperty.Dispose();
            }
            if (this.m_hierarchicalListProperty != null)
            {
                foreach (MemberTestClass_Model propertyModel in new List<MemberTestClass_Model>(this.m_hierarchicalListProperty))
                {
                    if (propertyModel != null)
                    {
                        propertyModel.Dispose();
                    }
                }
            }
            if (this.m_memberModel != null)
            {
                this.m_memberModel.Dispose();
            }
            if (this.m_otherMemberModel != null)
            {
                this.m_otherMemberModel.Dispose();
            }
            
            base.DisposeMVCObjectReferences();
        }

        protected override List<string> CollectionsWithDeltaChanges(string _configName)
        {
            List<string> fieldNames = new List<string>();

            if (this.ListHasDeltaChanges<MemberTestClass_Model>(this.hierarchicalListProperty, _configName))
            {
                fieldNames.Add("hierarchicalListProperty");
            }

            return fieldNames;
        }

        internal override void PushConfig_Collections(string _configName)
        {
            ConfigDelta config;
            if (this.ConfigDeltas.TryGetValue(_configName, out config))
            {
                config.RestoreListChanges(this.listProperty, "listProperty");
                config.RestoreListChanges(this.hierarchicalListProperty, "hierarchicalListProperty");
            }
            base.PushConfig_Collections(_configName);
        }

        internal override void PopConfig_Collections()
        {
            if (this.ConfigStack.Count == 0)
            {
                return;
            }

            ConfigDelta config = this.ConfigStack.Pop();
            config.EnumerateListChanges(this.listProperty, "listProperty");
            config.EnumerateListChanges(this.hierarchicalListProperty, "hierarchicalListProperty");
            
            this.ConfigStack.Push(config);
            base.PopConfig_Collections();
        }

#if MVC_VALIDATE_CODE
            protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
            {
                if (this.hierarchicalProperty != null)
                {
                    _method.Invoke(this.hierarchicalProperty, _params);
                }
                if (this.hierarchicalListProperty != null)
                {
                    foreach (MemberTestClass_Model propertyModel in this.hierarchicalListProperty)
                    {
                        if (propertyModel != null)
                        {
                            _method.Invoke(propertyModel, _params);
                        }
                    }
                }
                if (this.memberModel != null)
                {
                    _method.Invoke(this.memberModel, _params);
                }
                if (this.otherMemberModel != null)
                {
                    _method.Invoke(this.otherMemberModel, _params);
                }
            }

            protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
            {
                if (this.hierarchicalProperty != null)
                {
                    this.hierarchicalProperty.AbsorbConfigDeltas(_configDeltas);
                }
                if (this.hierarchicalListProperty != null)
                {
                    foreach (MemberTestClass_Model propertyModel in this.hierarchicalListProperty)
                    {
                        if (propertyModel != null)
                        {
                            propertyModel.AbsorbConfigDeltas(_configDeltas);
                        }
                    }
                }
                if (this.memberModel != null)
                {
                    this.memberModel.AbsorbConfigDeltas(_configDeltas);
                }
                if (this.otherMemberModel != null)
                {
                    this.otherMemberModel.AbsorbConfigDeltas(_configDeltas);
                }
            }
#endif

        protected override bool CheckSubMVCDirty()
        {
            if (this.m_hierarchicalProperty != null && this.m_hierarchicalProperty.CheckDirty())
            {
                return true;
            }
            if (this.m_hierarchicalListProperty != null)
            {
                foreach (MemberTestClass_Model propertyModel in this.m_hierarchicalListProperty)
                {
                    if (propertyModel != null && propertyModel.CheckDirty())
                    {
                        return true;
                    }
                }
            }
            if (this.m_memberModel != null && this.m_memberModel.CheckDirty())
            {
                return true;
            }
            if (this.m_otherMemberModel != null && this.m_otherMemberModel.CheckDirty())
            {
                return true;
            }
            
            return base.CheckSubMVCDirty();
        }

        protected override void SetSubMVCDirty(bool _dirty)
        {
            if (this.m_hierarchicalProperty != null)
            {
                this.m_hierarchicalProperty.SetDirty(_dirty, true);
            }
            if (this.m_hierarchicalListProperty != null)
            {
                foreach (MemberTestClass_Model propertyModel in this.m_hierarchicalListProperty)
                {
                    if (propertyModel != null)
                    {
                        propertyModel.SetDirty(_dirty, true);
                    }
                }
            }
            if (this.m_memberModel != null)
            {
                this.m_memberModel.SetDirty(_dirty, true);
            }
            if (this.m_otherMemberModel != null)
            {
                this.m_otherMemberModel.SetDirty(_dirty, true);
            }
            
            base.SetSubMVCDirty(_dirty);
        }

        public override void RegisterSubMVCModels()
        {
            if (this.m_hierarchicalProperty != null)
            {
                this.ModelManager.RegisterObject(this.m_hierarchicalProperty);
                this.m_hierarchicalProperty.RegisterSubMVCModels();
            }
            if (this.m_hierarchicalListProperty != null)
            {
                foreach (MemberTestClass_Model propertyModel in this.m_hierarchicalListProperty)
                {
                    if (propertyModel != null)
                    {
                        this.ModelManager.RegisterObject(propertyModel);
                        propertyModel.RegisterSubMVCModels();
                    }
                }
            }
            if (this.m_memberModel != null)
            {
                this.ModelManager.RegisterObject(this.m_memberModel);
                this.m_memberModel.RegisterSubMVCModels();
            }
            if (this.m_otherMemberModel != null)
            {
                this.ModelManager.RegisterObject(this.m_otherMemberModel);
                this.m_otherMemberModel.RegisterSubMVCModels();
            }
            
            base.RegisterSubMVCModels();
        }

        internal override void ReregisterSubMVCModels()
        {
            if (this.m_hierarchicalProperty != null)
            {
                this.ModelManager.ReregisterObject(this.m_hierarchicalProperty);
                this.m_hierarchicalProperty.ReregisterSubMVCModels();
            }
            if (this.m_hierarchicalListProperty != null)
            {
                foreach (MemberTestClass_Model propertyModel in this.m_hierarchicalListProperty)
                {
                    if (propertyModel != null)
                    {
                        this.ModelManager.ReregisterObject(propertyModel);
                        propertyModel.ReregisterSubMVCModels();
                    }
                }
            }
            if (this.m_memberModel != null)
            {
                this.ModelManager.ReregisterObject(this.m_memberModel);
                this.m_memberModel.ReregisterSubMVCModels();
            }
            if (this.m_otherMemberModel != null)
            {
                this.ModelManager.ReregisterObject(this.m_otherMemberModel);
                this.m_otherMemberModel.ReregisterSubMVCModels();
            }
            
            base.ReregisterSubMVCModels();
        }

        protected override void ClearSubMVCConfigDeltas(string _config)
        {
            if (this.hierarchicalProperty != null)
            {
                this.hierarchicalProperty.ClearConfigDelta(_config);
            }
            if (this.hierarchicalListProperty != null)
            {
                foreach (MemberTestClass_Model propertyModel in this.hierarchicalListProperty)
                {
                    if (propertyModel != null)
                    {
                        propertyModel.ClearConfigDelta(_config);
                    }
                }
            }
            if (this.memberModel != null)
            {
                this.memberModel.ClearConfigDelta(_config);
            }
            if (this.otherMemberModel != null)
            {
                this.otherMemberModel.ClearConfigDelta(_config);
            }
            
            base.ClearSubMVCConfigDeltas(_config);
        }

        public override void Finalise()
        {
            if (this.m_hierarchicalProperty != null)
            {
                this.m_hierarchicalProperty.Finalise();
            }
            if (this.m_hierarchicalListProperty != null)
            {
                foreach (MemberTestClass_Model propertyModel in this.m_hierarchicalListProperty)
                {
                    if (propertyModel != null)
                    {
                        propertyModel.Finalise();
                    }
                }
            }
            if (this.m_memberModel != null)
            {
                this.m_memberModel.Finalise();
            }
            if (this.m_otherMemberModel != null)
            {
                this.m_otherMemberModel.Finalise();
            }
            
            base.Finalise();
        }

        public new ParentTestClass_Model Clone()
        {
            return (ParentTestClass_Model)base.Clone();
        }
        #endregion
        //---
        // Instance Functions
        //---
#region instancing
        #region Custom Code
        public void MyPrivateFunction()
        {
        }
        #endregion
#endregion

        //---
        // User Functions
        //---

        /*-----------------------------------------------
         

         Custom Model Functions
         

         -----------------------------------------------*/
#region custom functions
        public float GetArea()
        {
            return this.w * this.h;
        }

        public void Multiply()
        {
            this.w *= this.m_multiply;
            this.h *= this.m_multiply;
        }

        public void Divide(float divide)
        {
            this.w /= divide;
            this.h /= divide;
        }
#endregion

        //---
        // Delete
        //---
#region delete
        public override void Delete()
        {
            base.Delete();
        }
#endregion

        internal override bool SupportsConfigs()
        {
            return true;
        }
        
        protected override bool IsPropConfigurable(string _name)
        {
            return true;
        }
    }
    #endregion
}
