/*
 * Defines the sound resource as three cooperating classes: GMSound_Model holds the data,
 * GMSound_Controller offers inspectable, lock-checked setters over it, and GMSound_View offers
 * read-only getters. Each model property reads through the configuration layer, with its backing
 * field as the fallback. On a real change, each setter writes through SetConfigProperty and raises
 * Throw_OnChange with the property name. Copy and OverwriteWithModel move the backing fields over
 * from another sound model, reporting changes either as events or as entries in a list the caller
 * supplies. FixDeprecatedValues turns an older stored audio group index into the audioGroupGuid
 * reference.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolbeTec.Core;
using SolbeTec.MVC;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using System.Runtime.Serialization;
using SolbeTec;

namespace SolbeTec.MVCFormat
{
  [DataContract]
  public class GMSound_Model : GMResource_Model
  {
    /// <summary>
    /// Shape of the older serialized form, used only to read the integer audioGroup index out of
    /// extension data during FixDeprecatedValues.
    /// </summary>
    [DataContract]
    internal class OriginalFormat
    {
      [DataMember]
      internal int audioGroup { get; set; }
    }

    /// <summary>
    /// The controller and view are created on first access and then reused from m_controller and
    /// m_view.
    /// </summary>
    public GMSound_Controller controller
    {
      get
      {
        if (m_controller == null)
          CreateController();
        return m_controller as GMSound_Controller;
      }
    }
    public GMSound_View view
    {
      get
      {
        if (m_view == null)
          CreateView();
        return m_view as GMSound_View;
      }
    }
    public Type parentType
    {
      get
      {
        return typeof(GMResource_Model);
      }
    }
    public GMResource_Model parent
    {
      get
      {
        return this;
      }
    }
    /// <summary>
    /// Every property below follows the same pattern. The getter asks the configuration layer for
    /// the value under the property name, passing the backing field as the fallback. The setter
    /// returns early when the model is locked or deleted or when the new value equals the current
    /// one, so a no-op write raises no change event.
    /// </summary>
    [DataMember]
    public eGMSoundCompression kind
    {
      get
      {
        return (eGMSoundCompression) GetConfigProperty("kind", (object) m_kind);
      }
      set
      {
        if (m_locked || m_deleted || ComparePropertyValue((object) value, (object) this.kind))
          return;
        SetConfigProperty<eGMSoundCompression>("kind", value, ref m_kind);
        Throw_OnChange("kind");
      }
    }

    [DataMember]
    public float volume
    {
      get
      {
        return (float) GetConfigProperty("volume", (object) m_volume);
      }
      set
      {
        if (m_locked || m_deleted || ComparePropertyValue((object) value, (object) this.volume))
          return;
        SetConfigProperty("volume", value, ref m_volume);
        Throw_OnChange("volume");
      }
    }

    [DataMember]
    public bool preload
    {
      get
      {
        return (bool) GetConfigProperty("preload", (object) m_preload);
      }
      set
      {
        if (m_locked || m_deleted || ComparePropertyValue((object) value, (object) this.preload))
          return;
        SetConfigProperty("preload", value, ref m_preload);
        Throw_OnChange("preload");
      }
    }

    [DataMember]
    public int bitRate
    {
      get
      {
        return (int) GetConfigProperty("bitRate", (object) m_bitRate);
      }
      set
      {
        if (m_locked || m_deleted || ComparePropertyValue((object) value, (object) this.bitRate))
          return;
        SetConfigProperty("bitRate", value, ref m_bitRate);
        Throw_OnChange("bitRate");
      }
    }

    [DataMember]
    public int sampleRate
    {
      get
      {
        return (int) GetConfigProperty("sampleRate", (object) m_sampleRate);
      }
      set
      {
        if (m_locked || m_deleted || ComparePropertyValue((object) value, (object) this.sampleRate))
          return;
        SetConfigProperty("sampleRate", value, ref m_sampleRate);
        Throw_OnChange("sampleRate");
      }
    }

    [DataMember]
    public eGMSoundType type
    {
      get
      {
        return (eGMSoundType) GetConfigProperty("type", (object) m_type);
      }
      set
      {
        if (m_locked || m_deleted || ComparePropertyValue((object) value, (object) this.type))
          return;
        SetConfigProperty<eGMSoundType>("type", value, ref m_type);
        Throw_OnChange("type");
      }
    }

    [DataMember]
    public eGMSoundBitDepth bitDepth
    {
      get
      {
        return (eGMSoundBitDepth) GetConfigProperty("bitDepth", (object) m_bitDepth);
      }
      set
      {
        if (m_locked || m_deleted || ComparePropertyValue((object) value, (object) this.bitDepth))
          return;
        SetConfigProperty<eGMSoundBitDepth>("bitDepth", value, ref m_bitDepth);
        Throw_OnChange("bitDepth");
      }
    }

    /// <summary>
    /// Starts as Guid.Empty and is set either through this setter or directly by
    /// FixDeprecatedValues when an older index is converted.
    /// </summary>
    [DataMember]
    [Configurable("audioGroupGuid")]
    public Guid audioGroupGuid
    {
      get
      {
        return (Guid) GetConfigProperty("audioGroupGuid", (object) m_audioGroupGuid);
      }
      set
      {
        if (m_locked || m_deleted || ComparePropertyValue((object) value, (object) this.audioGroupGuid))
          return;
        SetConfigProperty<Guid>("audioGroupGuid", value, ref m_audioGroupGuid);
        Throw_OnChange("audioGroupGuid");
      }
    }

    /// <summary>
    /// Backing fields and their defaults for a new sound: volume 1, bit rate 128, sample rate
    /// 44100, 16-bit depth and an empty audio group Guid. The remaining fields take their type's
    /// default value.
    /// </summary>
    private eGMSoundCompression m_kind;
    private float m_volume = 1f;
    private bool m_preload;
    private int m_bitRate = 128;
    private int m_sampleRate = 44100;
    private eGMSoundType m_type;
    private eGMSoundBitDepth m_bitDepth = eGMSoundBitDepth._16bit;
    private Guid m_audioGroupGuid = Guid.Empty;

    /// <summary>
    /// Version stamped onto new models by the parameterless constructor and the id-and-manager
    /// constructor.
    /// </summary>
    internal static SolbeTec.MVC.MVCVersion LatestMVCVersion
    {
      get
      {
        return SolbeTec.MVC.MVCVersion.Parse("1.0");
      }
    }

    public GMSound_Model()
    {
      m_modelName = "GMSound";
      m_mvcversion = LatestMVCVersion;
    }

    public GMSound_Model(Guid _id, ModelManager _pModelManager)
      : base(_id, _pModelManager)
    {
      m_modelName = "GMSound";
      m_mvcversion = LatestMVCVersion;
    }

    /// <summary>
    /// Cloning constructor: it sets the model name but, unlike the other two constructors, assigns
    /// no m_mvcversion here.
    /// </summary>
    public GMSound_Model(Guid _id, ModelManager _pModelManager, GMSound_Model _cloneModel)
      : base(_id, _pModelManager, (GMResource_Model) _cloneModel)
    {
      m_modelName = "GMSound";
    }

    /// <summary>
    /// After the base copy, copies the raw backing fields (not the configured values) from another
    /// sound model. Each field is assigned only when it differs, and its change event is raised
    /// only if _sendEvents is true. A model that is not a sound leaves these fields untouched.
    /// </summary>
    public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
    {
      base.Copy(_copyModel, _sendEvents);
      GMSound_Model gmSoundModel = _copyModel as GMSound_Model;
      if (gmSoundModel == null)
        return;
      if (m_kind != gmSoundModel.m_kind)
      {
        m_kind = gmSoundModel.m_kind;
        if (_sendEvents)
          Throw_OnChange("kind");
      }
      if (m_volume != gmSoundModel.m_volume)
      {
        m_volume = gmSoundModel.m_volume;
        if (_sendEvents)
          Throw_OnChange("volume");
      }
      if (m_preload != gmSoundModel.m_preload)
      {
        m_preload = gmSoundModel.m_preload;
        if (_sendEvents)
          Throw_OnChange("preload");
      }
      if (m_bitRate != gmSoundModel.m_bitRate)
      {
        m_bitRate = gmSoundModel.m_bitRate;
        if (_sendEvents)
          Throw_OnChange("bitRate");
      }
      if (m_sampleRate != gmSoundModel.m_sampleRate)
      {
        m_sampleRate = gmSoundModel.m_sampleRate;
        if (_sendEvents)
          Throw_OnChange("sampleRate");
      }
      if (m_type != gmSoundModel.m_type)
      {
        m_type = gmSoundModel.m_type;
        if (_sendEvents)
          Throw_OnChange("type");
      }
      if (m_bitDepth != gmSoundModel.m_bitDepth)
      {
        m_bitDepth = gmSoundModel.m_bitDepth;
        if (_sendEvents)
          Throw_OnChange("bitDepth");
      }
      // This comparison is written as an early return, so it must stay the last step; any field
      // check added after it would be skipped whenever the Guids already match.
      if (!(m_audioGroupGuid != gmSoundModel.m_audioGroupGuid))
        return;
      m_audioGroupGuid = gmSoundModel.m_audioGroupGuid;
      if (!_sendEvents)
        return;
      Throw_OnChange("audioGroupGuid");
    }

    /// <summary>
    /// Does the same field-by-field transfer as Copy, but instead of raising events it appends a
    /// ModelPropertyChange for each property that actually changed. For example, if only volume and
    /// type differ, exactly those two entries are added to _changeList.
    /// </summary>
    internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
    {
      base.OverwriteWithModel(_copyModel, _changeList);
      GMSound_Model gmSoundModel = _copyModel as GMSound_Model;
      if (gmSoundModel == null)
        return;
      if (m_kind != gmSoundModel.m_kind)
      {
        m_kind = gmSoundModel.m_kind;
        _changeList.Add(new ModelPropertyChange((ModelBase) this, "kind"));
      }
      if (m_volume != gmSoundModel.m_volume)
      {
        m_volume = gmSoundModel.m_volume;
        _changeList.Add(new ModelPropertyChange((ModelBase) this, "volume"));
      }
      if (m_preload != gmSoundModel.m_preload)
      {
        m_preload = gmSoundModel.m_preload;
        _changeList.Add(new ModelPropertyChange((ModelBase) this, "preload"));
      }
      if (m_bitRate != gmSoundModel.m_bitRate)
      {
        m_bitRate = gmSoundModel.m_bitRate;
        _changeList.Add(new ModelPropertyChange((ModelBase) this, "bitRate"));
      }
      if (m_sampleRate != gmSoundModel.m_sampleRate)
      {
        m_sampleRate = gmSoundModel.m_sampleRate;
        _changeList.Add(new ModelPropertyChange((ModelBase) this, "sampleRate"));
      }
      if (m_type != gmSoundModel.m_type)
      {
        m_type = gmSoundModel.m_type;
        _changeList.Add(new ModelPropertyChange((ModelBase) this, "type"));
      }
      if (m_bitDepth != gmSoundModel.m_bitDepth)
      {
        m_bitDepth = gmSoundModel.m_bitDepth;
        _changeList.Add(new ModelPropertyChange((ModelBase) this, "bitDepth"));
      }
      // Same early-return layout as in Copy, so new field checks belong above this line.
      if (!(m_audioGroupGuid != gmSoundModel.m_audioGroupGuid))
        return;
      m_audioGroupGuid = gmSoundModel.m_audioGroupGuid;
      _changeList.Add(new ModelPropertyChange((ModelBase) this, "audioGroupGuid"));
    }

    public override List<ModelBase> AllSubMVCModels()
    {
      return base.AllSubMVCModels();
    }

    protected override void CreateController()
    {
      m_controller = CreateAccess(typeof(GMSound_Controller));
    }
    protected override void CreateView()
    {
      m_view = CreateAccess(typeof(GMSound_View));
    }
    internal override void DeleteMVCObjectReferences()
    {
      base.DeleteMVCObjectReferences();
    }
    internal override void DestroyMVCObjectReferences()
    {
      base.DestroyMVCObjectReferences();
    }
    internal override void DisposeMVCObjectReferences()
    {
      base.DisposeMVCObjectReferences();
    }
    internal override void PushConfig_Collections(string _configName)
    {
      base.PushConfig_Collections(_configName);
    }
    internal override void PopConfig_Collections()
    {
      base.PopConfig_Collections();
    }
    /// <summary>
    /// Left empty: the sound model adds no config handling of its own here and contributes no
    /// sub-model deltas.
    /// </summary>
    protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
    {
    }
    protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
    {
    }
    /// <summary>
    /// Runs only while extension data still carries the older audioGroup entry. The stored index is
    /// mapped to a group in the project's audio options and that group's id goes into
    /// m_audioGroupGuid; the base class then does its own fix-ups.
    /// </summary>
    public override void FixDeprecatedValues()
    {
      if (HasExtensionData("audioGroup"))
      {
        // Takes the first main-options resource found by type, reads its audio options and uses
        // their controller as the source of the audio group list; this step assumes at least one
        // main-options resource exists.
        GMAudioOptions_Controller controller = (ResourceManager.RetrieveResource(ResourceManager.RetrieveResourceListByType<GMMainOptions_Controller>()[0].id) as GMMainOptions_Model).audio_options.controller;
        GMSound_Model.OriginalFormat originalFormat = ParseExtensionData(typeof(GMSound_Model.OriginalFormat), this.GetType()) as GMSound_Model.OriginalFormat;
        // An index past the end of the list falls back to the first group. With three groups, a
        // stored index of 5 becomes 0, while an index of 2 is kept.
        if (controller.audioGroups.Count <= originalFormat.audioGroup)
          originalFormat.audioGroup = 0;
        GMAudioGroup_View group = controller.audioGroups[originalFormat.audioGroup].view;
        // Assigns the field directly rather than through the property, so the lock check, the
        // configuration layer and the change event are all bypassed.
        if (group != null)
          m_audioGroupGuid = group.id;
      }
      base.FixDeprecatedValues();
    }
    public GMSound_Model Clone()
    {
      return (GMSound_Model) base.Clone();
    }
  }
  [Inspectable("GMSound", null, 448, IsLocalised = false)]
  public class GMSound_Controller : GMResource_Controller
  {
    private GMSound_Model objectModel
    {
      get
      {
        return m_pObject as GMSound_Model;
      }
    }
    internal override Type ModelType
    {
      get
      {
        return typeof(GMSound_Model);
      }
    }
    public GMSound_View view
    {
      get
      {
        return m_pObject.view as GMSound_View;
      }
    }
    public Type parentType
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
        return this;
      }
    }
    [Inspectable("kind", "Inspector_Tooltip_kind", 477, IsLocalised = false)]
    public eGMSoundCompression kind
    {
      get
      {
        return objectModel.kind;
      }
      set
      {
        // The controller checks the lock before delegating, and the model setter then checks lock,
        // deleted state and equality again; every controller setter below follows this pattern.
        if (objectModel.locked)
          return;
        objectModel.kind = value;
      }
    }
    [Inspectable("volume", "Inspector_Tooltip_volume", 487, IsLocalised = false)]
    public float volume
    {
      get
      {
        return objectModel.volume;
      }
      set
      {
        if (objectModel.locked)
          return;
        objectModel.volume = value;
      }
    }
    [Inspectable("preload", "Inspector_Tooltip_preload", 497, IsLocalised = false)]
    public bool preload
    {
      get
      {
        return objectModel.preload;
      }
      set
      {
        if (objectModel.locked)
          return;
        objectModel.preload = value;
      }
    }
    [Inspectable("bitRate", "Inspector_Tooltip_bitRate", 507, IsLocalised = false)]
    public int bitRate
    {
      get
      {
        return objectModel.bitRate;
      }
      set
      {
        if (objectModel.locked)
          return;
        objectModel.bitRate = value;
      }
    }
    [Inspectable("sampleRate", "Inspector_Tooltip_sampleRate", 517, IsLocalised = false)]
    public int sampleRate
    {
      get
      {
        return objectModel.sampleRate;
      }
      set
      {
        if (objectModel.locked)
          return;
        objectModel.sampleRate = value;
      }
    }
    [Inspectable("type", "Inspector_Tooltip_type", 527, IsLocalised = false)]
    public eGMSoundType type
    {
      get
      {
        return objectModel.type;
      }
      set
      {
        if (objectModel.locked)
          return;
        objectModel.type = value;
      }
    }
    [Inspectable("bitDepth", "Inspector_Tooltip_bitDepth", 537, IsLocalised = false)]
    public eGMSoundBitDepth bitDepth
    {
      get
      {
        return objectModel.bitDepth;
      }
      set
      {
        if (objectModel.locked)
          return;
        objectModel.bitDepth = value;
      }
    }
    [Inspectable("audioGroupGuid", "Inspector_Tooltip_audioGroupGuid", 547, IsLocalised = false)]
    public Guid audioGroupGuid
    {
      get
      {
        return objectModel.audioGroupGuid;
      }
      set
      {
        if (objectModel.locked)
          return;
        objectModel.audioGroupGuid = value;
      }
    }

    public GMSound_Controller(GMSound_Model _model)
      : base((ModelBase) _model)
    {
    }
    public GMSound_Controller Clone()
    {
      return (GMSound_Controller) base.Clone();
    }
  }
  /// <summary>
  /// Read-only mirror of the controller's properties: each getter reads straight from the model,
  /// and no setters exist.
  /// </summary>
  public class GMSound_View : GMResource_View
  {
    private GMSound_Model objectModel
    {
      get
      {
        return m_pObject as GMSound_Model;
      }
    }

    internal override Type ModelType
    {
      get
      {
        return typeof(GMSound_Model);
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
    public eGMSoundCompression kind
    {
      get
      {
        return objectModel.kind;
      }
    }
    public float volume
    {
      get
      {
        return objectModel.volume;
      }
    }
    public bool preload
    {
      get
      {
        return objectModel.preload;
      }
    }
    public int bitRate
    {
      get
      {
        return objectModel.bitRate;
      }
    }
    public int sampleRate
    {
      get
      {
        return objectModel.sampleRate;
      }
    }
    public eGMSoundType type
    {
      get
      {
        return objectModel.type;
      }
    }
    public eGMSoundBitDepth bitDepth
    {
      get
      {
        return objectModel.bitDepth;
      }
    }
    public Guid audioGroupGuid
    {
      get
      {
        return objectModel.audioGroupGuid;
      }
    }

    public GMSound_View(GMSound_Model _model)
      : base((ModelBase) _model)
    {
    }
    public GMSound_View Clone()
    {
      return (GMSound_View) base.Clone();
    }
  }
}
