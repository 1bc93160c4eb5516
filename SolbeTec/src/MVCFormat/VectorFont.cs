using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SolbeTec.Core;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// Serialized kerning pair: an adjustment applied between a left and a right character code.
    /// </summary>
    [DataContract]
    public class GMVectorKerning_Model : ModelBase
    {
      // local data
      private int m_leftChar;
      /// <summary>
      /// The backing fields hold base values; the getters may return a different value supplied by
      /// the active config.
      /// </summary>
      private int m_rightChar;
      private float m_adjustment;

      // model version access
      internal new static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }
      
      // set up controller and view acessors
      
      /// <summary>Returns the Model's Controller <para>(created on first use)</para></summary>
      public GMVectorKerning_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMVectorKerning_Controller; } }
      /// <summary>Returns the Model's View <para>(created on first use)</para></summary>
      public GMVectorKerning_View view { get { if (m_view == null) { CreateView(); } return m_view as GMVectorKerning_View; } }
      
      // parent
      
      /// <summary>Enables access to the parent class type</summary>
      public Type parentType { get { return typeof(ModelBase); } }
      
      /// <summary>Enables easy access to the parent object</summary>
      public ModelBase parent { get { return this; } }
      
      
      // local data accessors

      /// <summary>Game Maker property: "leftChar"</summary>
      [DataMember]
      public int leftChar
      {
        // GetConfigProperty may return an override for the current config, falling back to the
        // field.
        get { return (int)GetConfigProperty("leftChar", m_leftChar); }
        set 
        {
          // The comparison uses the effective (config-aware) value, so a write that matches it
          // raises no event. Locked or deleted models ignore writes.
          if (!m_locked && !m_deleted && !ComparePropertyValue(value, leftChar)) 
          { 
            // SetConfigProperty decides whether the value goes to the field or to the active
            // config.
            SetConfigProperty<int>("leftChar", value, ref m_leftChar); 
            // The event fires only after the value has been stored, so listeners read the new
            // value.
            Throw_OnChange("leftChar"); 
          }
        }
      }

      /// <summary>Game Maker property: "rightChar"</summary>
      [DataMember]
      public int rightChar
      {
        get { return (int)GetConfigProperty("rightChar", m_rightChar); }
        set 
        {
          if (!m_locked && !m_deleted && !ComparePropertyValue(value, rightChar)) 
          { 
            SetConfigProperty<int>("rightChar", value, ref m_rightChar); 
            Throw_OnChange("rightChar"); 
          }
        }
      }

      /// <summary>Game Maker property: "adjustment"</summary>
      [DataMember]
      public float adjustment
      {
        // Unboxing with (float) works only if the stored object is a float; a boxed double would
        // throw here.
        get { return (float)GetConfigProperty("adjustment", m_adjustment); }
        set 
        {
          // The check goes through ComparePropertyValue, not plain float equality.
          if (!m_locked && !m_deleted && !ComparePropertyValue(value, adjustment)) 
          { 
            SetConfigProperty<float>("adjustment", value, ref m_adjustment); 
            Throw_OnChange("adjustment"); 
          }
        }
      }

      /// <summary>
      /// Parameterless constructor, used for serialization; it marks the model with the latest
      /// version.
      /// </summary>
      public GMVectorKerning_Model()
      {
        // generic 
        m_modelName = "GMVectorKerning";

        // version
        m_mvcversion = LatestMVCVersion;
      }

      /// <summary>Define the way that this model will be created</summary> 
      public GMVectorKerning_Model(System.Guid _id, SolbeTec.MVC.ModelManager _pModelManager) :
            base(_id, _pModelManager)
      {
        // generic 
        m_modelName = "GMVectorKerning";

        // version
        m_mvcversion = LatestMVCVersion;
      }

      /// <summary>Define the way that this model will be created (for cloning)</summary> 
      public GMVectorKerning_Model(System.Guid _id, SolbeTec.MVC.ModelManager _pModelManager, GMVectorKerning_Model _cloneModel) :
            base(_id, _pModelManager, _cloneModel)
      {
        // generic 
        m_modelName = "GMVectorKerning";
      }

      /// <summary>Creates a copy of the passed Model <para>(updates anywhere that uses it - unlike Clone)</para> <para> (unlike Clone, Copy does not create a new Model)</para></summary>
      /// <param name="_copyModel">Model to be copied from</param>
      /// <param name="_sendEvents">If to send events if a property is changed</param>
      public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
      {
        // The base class copies its own state first, then the fields of this type.
        base.Copy(_copyModel, _sendEvents);

        // If the source is a different model type, only the base state is copied.
        var pGMVectorKerning_Model = _copyModel as GMVectorKerning_Model;
        if (pGMVectorKerning_Model != null)
        {
          // Copy works on the raw fields: it bypasses config overrides and lock checks, and raises
          // events only for fields that actually changed.
          if (m_leftChar != pGMVectorKerning_Model.m_leftChar)
          {
            m_leftChar = pGMVectorKerning_Model.m_leftChar;
            if (_sendEvents) { Throw_OnChange("leftChar"); }
          }
          if (m_rightChar != pGMVectorKerning_Model.m_rightChar)
          {
            m_rightChar = pGMVectorKerning_Model.m_rightChar;
            if (_sendEvents) { Throw_OnChange("rightChar"); }
          }
          // Exact float inequality decides whether an event fires, so any bit difference counts as
          // a change.
          if (m_adjustment != pGMVectorKerning_Model.m_adjustment)
          {
            m_adjustment = pGMVectorKerning_Model.m_adjustment;
            if (_sendEvents) { Throw_OnChange("adjustment"); }
          }
        }
      }
      
      /// <summary>Copies changes from Model to this one <para> (does not generate change events)</para></summary>
      /// <param name="_copyModel">Model to be copied from</param>
      /// <param name="_changeList">List to be added to with changes</param>
      internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
      {
        // Same field-level copy as Copy, but changes are recorded in _changeList instead of firing
        // events; the caller must dispatch them.
        base.OverwriteWithModel(_copyModel, _changeList);

        var pGMVectorKerning_Model = _copyModel as GMVectorKerning_Model;
        if (pGMVectorKerning_Model != null)
        {
          if (m_leftChar != pGMVectorKerning_Model.m_leftChar)
          {
            m_leftChar = pGMVectorKerning_Model.m_leftChar;
            _changeList.Add(new ModelPropertyChange(this, "leftChar"));
          }
          if (m_rightChar != pGMVectorKerning_Model.m_rightChar)
          {
            m_rightChar = pGMVectorKerning_Model.m_rightChar;
            _changeList.Add(new ModelPropertyChange(this, "rightChar"));
          }
          if (m_adjustment != pGMVectorKerning_Model.m_adjustment)
          {
            m_adjustment = pGMVectorKerning_Model.m_adjustment;
            _changeList.Add(new ModelPropertyChange(this, "adjustment"));
          }
        }
      }
      
      #region MVC internal management

      /// <summary>
      /// Kerning pairs have no child models, so only the base list is returned.
      /// </summary>
      public override List<ModelBase> AllSubMVCModels()
      {
        return base.AllSubMVCModels(); 
      }

      /// <summary>
      /// Created on first access through the controller property.
      /// </summary>
      protected override void CreateController()
      {
        // create the controller
        this.m_controller = this.CreateAccess(typeof(GMVectorKerning_Controller));
      }

      protected override void CreateView()
      {
        // create the view
        this.m_view = this.CreateAccess(typeof(GMVectorKerning_View));
      }

      #region Deletion, destroying
      /// <summary>
      /// There are no child references to release, so these cleanup hooks are empty.
      /// </summary>
      internal override void DeleteMVCObjectReferences()
      {
      }

      internal override void DestroyMVCObjectReferences()
      {
      }

      internal override void DisposeMVCObjectReferences()
      {
      }
      #endregion
      #endregion

      /// <summary>
      /// There are no collections to push config into, so only the base is delegated to.
      /// </summary>
      internal override void PushConfig_Collections(string _configName)
      {
        base.PushConfig_Collections(_configName);
      }
      internal override void PopConfig_Collections()
      {
        base.PopConfig_Collections();
      }

      /// <summary>
      /// Left empty because this model has no sub-models to forward config calls to.
      /// </summary>
      protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
      {
      }

      protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
      {
      }

      /// <summary>Returns a typed clone of this Model</summary>
      public new GMVectorKerning_Model Clone()
      {
            // The cast relies on the base Clone returning this runtime type.
            return (GMVectorKerning_Model)base.Clone();
      }
    }

    /// <summary>
    /// Inspector entry for a kerning pair; its setters follow the same lock rule as the options
    /// controller.
    /// </summary>
    [SolbeTec.Inspector.InspectableAttribute("GMVectorKerning", null, 259, IsLocalised=false)]
    public class GMVectorKerning_Controller : ControllerBase
    {
      // model
      
      /// <summary>Returns the Model this Controller is assigned to</summary>
      private GMVectorKerning_Model objectModel { get { return m_pObject as GMVectorKerning_Model; } }
      
      /// <summary>Returns the Type of the Model that the Controller works on</summary>
      internal override Type ModelType { get { return typeof(GMVectorKerning_Model); } }

      // view
      
      /// <summary>Enables easy access to the relevant view</summary>
      public new GMVectorKerning_View view { get { return (m_pObject.view as GMVectorKerning_View); } }
      
      // parent
      
      /// <summary>Enables access to the parent class type</summary>
      public Type parentType { get { return typeof(ControllerBase); } }
      
      /// <summary>Enables easy access to the parent object</summary>
      public ControllerBase parent { get { return this; } }
      
      
      // local data accessors

      /// <summary>Game Maker property: "leftChar" <para>Tooltip value:"Inspector_Tooltip_leftChar"</para></summary>
      [SolbeTec.Inspector.InspectableAttribute("leftChar", "Inspector_Tooltip_leftChar", 288, IsLocalised=false)]
      public int leftChar
      {
        get { return objectModel.leftChar; }
        set
        {
          // A write to a locked model is dropped here; the model setter checks the lock again and
          // also checks the deleted flag.
          if (!objectModel.locked) { objectModel.leftChar = value; }
        }
      }

      /// <summary>Game Maker property: "rightChar" <para>Tooltip value:"Inspector_Tooltip_rightChar"</para></summary>
      [SolbeTec.Inspector.InspectableAttribute("rightChar", "Inspector_Tooltip_rightChar", 298, IsLocalised=false)]
      public int rightChar
      {
        get { return objectModel.rightChar; }
        set
        {
          if (!objectModel.locked) { objectModel.rightChar = value; }
        }
      }

      /// <summary>Game Maker property: "adjustment" <para>Tooltip value:"Inspector_Tooltip_adjustment"</para></summary>
      [SolbeTec.Inspector.InspectableAttribute("adjustment", "Inspector_Tooltip_adjustment", 308, IsLocalised=false)]
      public float adjustment
      {
        get { return objectModel.adjustment; }
        set
        {
          if (!objectModel.locked) { objectModel.adjustment = value; }
        }
      }

      public GMVectorKerning_Controller(GMVectorKerning_Model _model)
        :       
        base(_model)
      {
      }

      /// <summary>Returns a typed clone of this Controller</summary>
      public new GMVectorKerning_Controller Clone()
      {
            return (GMVectorKerning_Controller)base.Clone();
      }
    }

    public class GMVectorKerning_View : ViewBase
    {
      // model
      
      /// <summary>Returns the Model this View is assigned to</summary>
      private GMVectorKerning_Model objectModel { get { return m_pObject as GMVectorKerning_Model; } }
      
      /// <summary>Returns the Type of the Model that the View works on</summary>
      internal override Type ModelType { get { return typeof(GMVectorKerning_Model); } }

      // parent
      
      /// <summary>Enables access to the parent class type</summary>
      public Type parentType { get { return typeof(ViewBase); } }
      
      /// <summary>Enables easy access to the parent object</summary>
      public ViewBase parent { get { return this; } }
      
      
      /// <summary>Game Maker property: "leftChar"</summary>
      public int leftChar
      {
        get { return objectModel.leftChar; }
      }

      /// <summary>Game Maker property: "rightChar"</summary>
      public int rightChar
      {
        get { return objectModel.rightChar; }
      }

      /// <summary>Game Maker property: "adjustment"</summary>
      public float adjustment
      {
        get { return objectModel.adjustment; }
      }

      public GMVectorKerning_View(GMVectorKerning_Model _model)
        :       
        base(_model)
      {

      }

      /// <summary>Returns a typed clone of this View</summary>
      public new GMVectorKerning_View Clone()
      {
            return (GMVectorKerning_View)base.Clone();
      }
    }

    /// <summary>
    /// Serialized per-glyph transform: a glyph index paired with a Matrix3d.
    /// </summary>
    [DataContract]
    public class GMVectorGlyph_Model : ModelBase
    {
      // local data
      private int m_glyphIndex;
      /// <summary>
      /// If Matrix3d is a reference type, the getter and Copy share the instance rather than
      /// copying it.
      /// </summary>
      private SolbeTec.Core.Utils.Matrix3d m_matrix;

      // model version access
      internal new static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }
      
      // set up controller and view acessors
      
      /// <summary>Returns the Model's Controller <para>(created on first use)</para></summary>
      public GMVectorGlyph_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMVectorGlyph_Controller; } }
      /// <summary>Returns the Model's View <para>(created on first use)</para></summary>
      public GMVectorGlyph_View view { get { if (m_view == null) { CreateView(); } return m_view as GMVectorGlyph_View; } }
      
      // parent
      
      /// <summary>Enables access to the parent class type</summary>
      public Type parentType { get { return typeof(ModelBase); } }
      
      /// <summary>Enables easy access to the parent object</summary>
      public ModelBase parent { get { return this; } }
      
      
      // local data accessors

      /// <summary>Game Maker property: "glyphIndex"</summary>
      [DataMember]
      public int glyphIndex
      {
        get { return (int)GetConfigProperty("glyphIndex", m_glyphIndex); }
        set 
        {
          if (!m_locked && !m_deleted && !ComparePropertyValue(value, glyphIndex)) 
          { 
            SetConfigProperty<int>("glyphIndex", value, ref m_glyphIndex); 
            Throw_OnChange("glyphIndex"); 
          }
        }
      }

      /// <summary>Game Maker property: "matrix"</summary>
      [DataMember]
      public SolbeTec.Core.Utils.Matrix3d matrix
      {
        // The config-aware getter may return an override matrix instead of the field.
        get { return (SolbeTec.Core.Utils.Matrix3d)GetConfigProperty("matrix", m_matrix); }
        set 
        {
          // Whether an equal matrix suppresses the event depends on ComparePropertyValue for
          // Matrix3d.
          if (!m_locked && !m_deleted && !ComparePropertyValue(value, matrix)) 
          { 
            SetConfigProperty<SolbeTec.Core.Utils.Matrix3d>("matrix", value, ref m_matrix); 
            Throw_OnChange("matrix"); 
          }
        }
      }

      public GMVectorGlyph_Model()
      {
        // generic 
        m_modelName = "GMVectorGlyph";

        // version
        m_mvcversion = LatestMVCVersion;
      }

      /// <summary>Define the way that this model will be created</summary> 
      public GMVectorGlyph_Model(System.Guid _id, SolbeTec.MVC.ModelManager _pModelManager) :
            base(_id, _pModelManager)
      {
        // generic 
        m_modelName = "GMVectorGlyph";

        // version
        m_mvcversion = LatestMVCVersion;
      }

      /// <summary>Define the way that this model will be created (for cloning)</summary> 
      public GMVectorGlyph_Model(System.Guid _id, SolbeTec.MVC.ModelManager _pModelManager, GMVectorGlyph_Model _cloneModel) :
            base(_id, _pModelManager, _cloneModel)
      {
        // generic 
        m_modelName = "GMVectorGlyph";
      }

      /// <summary>Creates a copy of the passed Model <para>(updates anywhere that uses it - unlike Clone)</para> <para> (unlike Clone, Copy does not create a new Model)</para></summary>
      /// <param name="_copyModel">Model to be copied from</param>
      /// <param name="_sendEvents">If to send events if a property is changed</param>
      public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
      {
        base.Copy(_copyModel, _sendEvents);

        var pGMVectorGlyph_Model = _copyModel as GMVectorGlyph_Model;
        if (pGMVectorGlyph_Model != null)
        {
          if (m_glyphIndex != pGMVectorGlyph_Model.m_glyphIndex)
          {
            m_glyphIndex = pGMVectorGlyph_Model.m_glyphIndex;
            if (_sendEvents) { Throw_OnChange("glyphIndex"); }
          }
          // != here uses whatever equality Matrix3d defines, which may be reference equality.
          if (m_matrix != pGMVectorGlyph_Model.m_matrix)
          {
            // The source's matrix is assigned directly, so whether the two models then share one
            // instance depends on what kind of type Matrix3d is.
            m_matrix = pGMVectorGlyph_Model.m_matrix;
            if (_sendEvents) { Throw_OnChange("matrix"); }
          }
        }
      }
      
      /// <summary>Copies changes from Model to this one <para> (does not generate change events)</para></summary>
      /// <param name="_copyModel">Model to be copied from</param>
      /// <param name="_changeList">List to be added to with changes</param>
      internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
      {
        base.OverwriteWithModel(_copyModel, _changeList);

        var pGMVectorGlyph_Model = _copyModel as GMVectorGlyph_Model;
        if (pGMVectorGlyph_Model != null)
        {
          if (m_glyphIndex != pGMVectorGlyph_Model.m_glyphIndex)
          {
            m_glyphIndex = pGMVectorGlyph_Model.m_glyphIndex;
            _changeList.Add(new ModelPropertyChange(this, "glyphIndex"));
          }
          // As in Copy, the matrix counts as changed according to Matrix3d's != operator.
          if (m_matrix != pGMVectorGlyph_Model.m_matrix)
          {
            m_matrix = pGMVectorGlyph_Model.m_matrix;
            _changeList.Add(new ModelPropertyChange(this, "matrix"));
          }
        }
      }
      
      #region MVC internal management

      public override List<ModelBase> AllSubMVCModels()
      {
        return base.AllSubMVCModels(); 
      }

      protected override void CreateController()
      {
        // create the controller
        this.m_controller = this.CreateAccess(typeof(GMVectorGlyph_Controller));
      }

      protected override void CreateView()
      {
        // create the view
        this.m_view = this.CreateAccess(typeof(GMVectorGlyph_View));
      }

      #region Deletion, destroying
      internal override void DeleteMVCObjectReferences()
      {
      }

      internal override void DestroyMVCObjectReferences()
      {
      }

      internal override void DisposeMVCObjectReferences()
      {
      }
      #endregion
      #endregion

      internal override void PushConfig_Collections(string _configName)
      {
        base.PushConfig_Collections(_configName);
      }
      internal override void PopConfig_Collections()
      {
        base.PopConfig_Collections();
      }

      protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
      {
      }

      protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
      {
      }

      /// <summary>Returns a typed clone of this Model</summary>
      public new GMVectorGlyph_Model Clone()
      {
            return (GMVectorGlyph_Model)base.Clone();
      }
    }
}
