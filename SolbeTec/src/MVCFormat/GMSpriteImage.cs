/*
 * Represents one image in a sprite frame. FrameId ties it to its frame and LayerId ties it to one
 * of that frame's layers, while GMSpriteImage_Controller passes file path, texture and copy
 * requests on to the model. Whenever the model needs the layer path or texture, it resolves its
 * frame through the global model manager. On disposal, the SelfDisposed handler removes the image
 * from that frame's images list. UpgradeToBitmap replaces this image with a new
 * GMSpriteBitmap_Model that takes over its id, frame and layer.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolbeTec.Core;
using SolbeTec.MVC;
using SolbeTec.Inspector;
using SolbeTec.Core.Utils;
using System.Runtime.Serialization;
using Microsoft.Win32;
using SolbeTec;
using SolbeTec.Graphics;

namespace SolbeTec.MVCFormat
{
  /// <summary>
  /// The KnownType attribute points at SerializationTypes, which lists GMSpriteBitmap_Model, so the
  /// data contract serializer accepts that subclass wherever this model type is declared.
  /// </summary>
  [DataContract]
  [KnownType("SerializationTypes")]
  public class GMSpriteImage_Model : ModelBase
  {
    /// <summary>
    /// These are plain public fields outside the data contract and the configuration layer; Copy
    /// and OverwriteWithModel copy them unconditionally and report no change for them.
    /// </summary>
    public int maskDataTolerance;
    public irect maskData;

    public GMSpriteImage_Controller controller
    {
      get
      {
        if (m_controller == null)
          CreateController();
        return m_controller as GMSpriteImage_Controller;
      }
    }
    public GMSpriteImage_View view
    {
      get
      {
        if (m_view == null)
          CreateView();
        return m_view as GMSpriteImage_View;
      }
    }
    public Type parentType
    {
      get
      {
        return typeof(ModelBase);
      }
    }
    public ModelBase parent
    {
      get
      {
        return this;
      }
    }

    [DataMember]
    public Guid LayerId
    {
      get
      {
        return (Guid) GetConfigProperty("LayerId", (object) m_LayerId);
      }
      set
      {
        if (m_locked || m_deleted || ComparePropertyValue((object) value, (object) this.LayerId))
          return;
        SetConfigProperty<Guid>("LayerId", value, ref m_LayerId);
        Throw_OnChange("LayerId");
      }
    }

    [DataMember]
    public Guid FrameId
    {
      get
      {
        return (Guid) GetConfigProperty("FrameId", (object) m_FrameId);
      }
      set
      {
        if (m_locked || m_deleted || ComparePropertyValue((object) value, (object) this.FrameId))
          return;
        SetConfigProperty<Guid>("FrameId", value, ref m_FrameId);
        Throw_OnChange("FrameId");
      }
    }

    /// <summary>
    /// The base getter reports Bitmap; because the property is virtual, a derived model can report
    /// its own type.
    /// </summary>
    public virtual eGMSpriteType type
    {
      get
      {
        return eGMSpriteType.Bitmap;
      }
      set
      {
        if (m_locked || m_deleted || ComparePropertyValue((object) value, (object) this.type))
          return;
        SetConfigProperty<eGMSpriteType>("type", value, ref m_type);
        Throw_OnChange("type");
      }
    }

    private Guid m_LayerId;
    private Guid m_FrameId;
    private eGMSpriteType m_type;

    internal static SolbeTec.MVC.MVCVersion LatestMVCVersion
    {
      get
      {
        return SolbeTec.MVC.MVCVersion.Parse("1.1");
      }
    }

    /// <summary>
    /// This constructor and the next one subscribe SelfDisposed to OnDispose. The cloning
    /// constructor does not, and Finalise adds the subscription for models whose m_loaded flag is
    /// false.
    /// </summary>
    public GMSpriteImage_Model()
    {
      m_modelName = "GMSpriteImage";
      m_mvcversion = LatestMVCVersion;
      OnDispose += new DeleteEventCallback(SelfDisposed);
    }
    public GMSpriteImage_Model(Guid _id, ModelManager _pModelManager)
      : base(_id, _pModelManager)
    {
      m_modelName = "GMSpriteImage";
      m_mvcversion = LatestMVCVersion;
      OnDispose += new DeleteEventCallback(SelfDisposed);
    }
    public GMSpriteImage_Model(Guid _id, ModelManager _pModelManager, GMSpriteImage_Model _cloneModel)
      : base(_id, _pModelManager, (ModelBase) _cloneModel)
    {
      m_modelName = "GMSpriteImage";
    }
    public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
    {
      base.Copy(_copyModel, _sendEvents);
      GMSpriteImage_Model spriteImageModel = _copyModel as GMSpriteImage_Model;
      if (spriteImageModel == null)
        return;
      // The mask fields are assigned before the id checks and without any comparison, so they are
      // copied even when no event fires.
      maskDataTolerance = spriteImageModel.maskDataTolerance;
      maskData = spriteImageModel.maskData;
      if (m_LayerId != spriteImageModel.m_LayerId)
      {
        m_LayerId = spriteImageModel.m_LayerId;
        if (_sendEvents)
          Throw_OnChange("LayerId");
      }
      // Written as an early return, so any new field check must be placed above it.
      if (!(m_FrameId != spriteImageModel.m_FrameId))
        return;
      m_FrameId = spriteImageModel.m_FrameId;
      if (!_sendEvents)
        return;
      Throw_OnChange("FrameId");
    }
    internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
    {
      base.OverwriteWithModel(_copyModel, _changeList);
      GMSpriteImage_Model spriteImageModel = _copyModel as GMSpriteImage_Model;
      if (spriteImageModel == null)
        return;
      maskDataTolerance = spriteImageModel.maskDataTolerance;
      maskData = spriteImageModel.maskData;
      if (m_LayerId != spriteImageModel.m_LayerId)
      {
        m_LayerId = spriteImageModel.m_LayerId;
        _changeList.Add(new ModelPropertyChange((ModelBase) this, "LayerId"));
      }
      if (!(m_FrameId != spriteImageModel.m_FrameId))
        return;
      m_FrameId = spriteImageModel.m_FrameId;
      _changeList.Add(new ModelPropertyChange((ModelBase) this, "FrameId"));
    }

    public override List<ModelBase> AllSubMVCModels()
    {
      return base.AllSubMVCModels();
    }

    protected override void CreateController()
    {
      m_controller = CreateAccess(typeof(GMSpriteImage_Controller));
    }

    protected override void CreateView()
    {
      m_view = CreateAccess(typeof(GMSpriteImage_View));
    }

    internal override void DeleteMVCObjectReferences()
    {
    }
    internal override void DestroyMVCObjectReferences()
    {
    }
    internal override void DisposeMVCObjectReferences()
    {
    }
    internal override void PushConfig_Collections(string _configName)
    {
      base.PushConfig_Collections(_configName);
    }
    internal override void PopConfig_Collections()
    {
      base.PopConfig_Collections();
    }
    protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
    {
    }
    protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
    {
    }
    public override void Finalise()
    {
      if (!m_loaded)
        OnDispose += new DeleteEventCallback(SelfDisposed);
      base.Finalise();
    }
    public GMSpriteImage_Model Clone()
    {
      return (GMSpriteImage_Model) base.Clone();
    }

    /// <summary>
    /// Replaces this image with a bitmap model under the same identity. The bitmap is created and
    /// released from the manager, and this image's id, frame and layer are saved. This image is
    /// then deleted, destroyed and given a fresh Guid, so its old id passes to the bitmap, which is
    /// registered under it and returned.
    /// </summary>
    public GMSpriteBitmap_Model UpgradeToBitmap()
    {
      GMSpriteBitmap_Model bitmapModel = IDE.ModelManager.CreateObject<GMSpriteBitmap_Model>("GMSpriteBitmap");
      IDE.ModelManager.ReleaseObject(bitmapModel.id);
      // The three ids are read while this model is still intact, before Delete and Destroy run.
      Guid id = this.id;
      Guid frameId = this.FrameId;
      Guid layerid = this.LayerId;
      Delete();
      Destroy();
      // Giving this model a new Guid before the bitmap takes the old one means the two objects
      // never carry the same id when the bitmap is registered.
      this.id = Guid.NewGuid();
      bitmapModel.id = id;
      bitmapModel.FrameId = frameId;
      bitmapModel.LayerId = layerid;
      IDE.ModelManager.RegisterObject((SolbeTec.MVC.ModelBase) bitmapModel);
      return bitmapModel;
    }

    public static IEnumerable<Type> SerializationTypes()
    {
      List<Type> types = new List<Type>();
      types.Add(typeof(GMSpriteBitmap_Model));
      return types;
    }

    public void SelfDisposed(object _sender)
    {
      // Skips the frame cleanup when the frame id no longer resolves.
      GMSpriteFrame_Model objectModel = SolbeTec.IDE.ms_ModelManager.FindObject<GMSpriteFrame_Model>(m_FrameId);
      // The list is fetched, edited and assigned back through the images setter, rather than being
      // left as an in-place edit of the list that was returned.
      if (objectModel != null && objectModel.images.Contains(this))
      {
        List<GMSpriteImage_Model> images = objectModel.images;
        images.Remove(this);
        objectModel.images = images;
      }
      this.OnDispose.RemoveThis();
    }

    /// <summary>
    /// Virtual and empty here, so the controller's CopyFrom has no effect on this base model unless
    /// a subclass overrides it.
    /// </summary>
    public virtual void CopyFrom(GMSpriteImage_Controller _from)
    {
    }

    /// <summary>
    /// Resolves the frame by FrameId and asks it for the path of the layer named by LayerId; if the
    /// frame cannot be found, the result is an empty string rather than null.
    /// </summary>
    public string GetFilePath()
    {
      GMSpriteFrame_Model objectModel = SolbeTec.IDE.ms_ModelManager.FindObject<GMSpriteFrame_Model>(FrameId);
      if (objectModel != null)
        return objectModel.GetLayerPath(LayerId);
      return string.Empty;
    }

    /// <summary>
    /// Loads a texture from the same layer path that GetFilePath returns, using the default
    /// renderer flags, and returns null when the frame cannot be found. The method is virtual, so
    /// derived models can supply the texture another way.
    /// </summary>
    public virtual TextureRef GetTexture()
    {
      GMSpriteFrame_Model objectModel = SolbeTec.IDE.ms_ModelManager.FindObject<GMSpriteFrame_Model>(FrameId);
      if (objectModel != null)
        return TextureManager.Load(objectModel.GetLayerPath(LayerId), global::Core.CoreOS.Graphics.RendererTextureFlags.Default);
      return null;
    }
  }
  [Inspectable("GMSpriteImage", null, 440, IsLocalised = false)]
  public class GMSpriteImage_Controller : ControllerBase
  {
    private GMSpriteImage_Model objectModel
    {
      get
      {
        return m_pObject as GMSpriteImage_Model;
      }
    }
    internal override Type ModelType
    {
      get
      {
        return typeof(GMSpriteImage_Model);
      }
    }
    public GMSpriteImage_View view
    {
      get
      {
        return m_pObject.view as GMSpriteImage_View;
      }
    }
    public Type parentType
    {
      get
      {
        return typeof(ControllerBase);
      }
    }
    public ControllerBase parent
    {
      get
      {
        return this;
      }
    }

    /// <summary>
    /// Exposed read-only: the controller offers the model's type to the inspector without a setter.
    /// </summary>
    [Inspectable("type", "Inspector_Tooltip_type", 469, IsLocalised = false)]
    public eGMSpriteType type
    {
      get
      {
        return objectModel.type;
      }
    }

    public GMSpriteImage_Controller(GMSpriteImage_Model _model)
      : base((ModelBase) _model)
    {
    }
    public GMSpriteImage_Controller Clone()
    {
      return (GMSpriteImage_Controller) base.Clone();
    }

    /// <summary>
    /// Passes the source controller unchanged to the model's CopyFrom, which does the actual work.
    /// </summary>
    public virtual void CopyFrom(GMSpriteImage_Controller _from)
    {
      objectModel.CopyFrom(_from);
    }

    public string GetFilePath()
    {
      return objectModel.GetFilePath();
    }

    public virtual TextureRef GetTexture()
    {
      return objectModel.GetTexture();
    }
  }
}
