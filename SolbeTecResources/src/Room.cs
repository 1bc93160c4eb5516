/*
 * Defines room data types: a background layer, an effect property, an effect layer and a graphic
 * item, serialised through DataContract and Json attributes. The layer and graphic properties
 * share one pattern. Reads fall through to the inherited layer or item while inheritance is
 * switched on. Writes first break inheritance, then store the value through helpers that raise
 * change notifications. Setting a sprite on an active background layer also rewrites its colour
 * and, unless the rate is locked, its playback settings. GMEffectProp forwards undo, redo and
 * change events up its Owner chain, and after deserialisation the layers and the graphic hand
 * their reference patches to their parent.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
  #region GMRBackgroundLayer
  /// <summary>
  /// Every CanInherit property here reads from inheritedBackgroundLayer when inheritLayerSettings
  /// is true and such a layer exists. Otherwise it reads its own field through GetValue.
  /// </summary>
  [DataContract]
  public class GMRBackgroundLayer : GMRLayer
  {
    /// <summary>
    /// Starting colour of a layer; the spriteId setter replaces it with opaque white once a sprite
    /// is assigned on an active layer.
    /// </summary>
    private uint mColour = 0xFF181818;
    private GMSprite mSprite = null;
    private int mX;
    private int mY;
    private bool mHtiled = false;
    private bool mVtiled = false;
    private float mHspeed = 0.0f;
    private float mVspeed = 0.0f;
    private bool mStretch = false;
    /// <summary>
    /// Default rate, overwritten by the sprite's playback speed when a sprite is assigned or the
    /// lock is cleared while userdefinedAnimFPS is false.
    /// </summary>
    private float mAnimationFPS = 15.0f;
    private eAnimSpeedType mAnimationSpeedType;
    private bool mUserdefinedAnimFPS = false;

    /// <summary>
    /// Null when there is no inherited layer or it is not a background layer, so every getter then
    /// falls back to this layer's own field.
    /// </summary>
    private GMRBackgroundLayer inheritedBackgroundLayer { get { return (inheritedLayer as GMRBackgroundLayer); } }

    #region Properties
    [CanInheritAttribute]
    [InspectableAssetRef(typeof(GMSprite), "Inspector_AssetRefFW", Sticky = true, Order = 2)]
    [JsonConverter(typeof(ResourceLinkConverter))]
    [DataMember]
    public GMSprite spriteId
    {
      get
      {
        if (inheritLayerSettings && inheritedBackgroundLayer != null)
          return inheritedBackgroundLayer.spriteId;

        return this.GetValue(mSprite, "spriteId");
      }
      set
      {
        // Runs whenever an inherited background layer exists, without checking
        // inheritLayerSettings, so a write always comes before any later read of this layer's own
        // field.
        if (inheritedBackgroundLayer != null)
          BreakInheritance();
        // The previous sprite is kept so SetListener can receive both the old and the new
        // reference after the field has changed.
        GMSprite old = mSprite;
        this.UpdateResourceReference<GMSprite>(value, ref mSprite, "spriteId");
        SetListener(old);
        // Assigning null leaves the colour as it was; a non-null sprite while loading keeps the
        // stored colour because State is not yet Active.
        if (value != null && State == ResourceState.Active) //Only update colour if we're deserialised
          colour = 0xFFFFFFFF; //opaque white
        // Example: a sprite whose sequence has playbackSpeed 30, on an active layer with the lock
        // off, sets animationFPS to 30 and copies its speed type. Each value goes through its own
        // setter and raises its own change.
        if (!userdefinedAnimFPS && value != null && State == ResourceState.Active)
        {
          GMSprite s = value as GMSprite;
          animationFPS = s.sequence.playbackSpeed;
          animationSpeedType = s.sequence.playbackSpeedType;
        }
      }
    }

    [CanInheritAttribute]
    [Inspectable("RoomProperties_Colour", CustomLayout = "Inspector_Colour", Order = 100, Category = "Inspector_Category_Properties")]
    [DataMember]
    public uint colour
    {
      get
      {
        if (inheritLayerSettings && inheritedBackgroundLayer != null)
          return inheritedBackgroundLayer.colour;

        return this.GetValue(mColour, "colour");
      }
      set
      {
        if (inheritedBackgroundLayer != null)
          BreakInheritance();
        // SetValueAndThrowChange stores into the backing field and raises a change under the given
        // property name; the other properties below follow the same read and write pattern.
        this.SetValueAndThrowChange(value, ref mColour, "colour");
      }
    }

    /// <summary>
    /// x and y are stored as separate properties but share the "Inspector_Offset" label, so the
    /// inspector shows them as one offset pair.
    /// </summary>
    [CanInheritAttribute]
    [Inspectable("Inspector_Offset", FieldName = "Inspector_Field_X", Order = 140, Category = "Inspector_Category_Properties")]
    [DataMember]
    public int x
    {
      get
      {
        if (inheritLayerSettings && inheritedBackgroundLayer != null)
          return inheritedBackgroundLayer.x;
        return this.GetValue(mX, "x");
      }
      set
      {
        if (inheritedBackgroundLayer != null)
          BreakInheritance();
        this.SetValueAndThrowChange(value, ref mX, "x");
      }
    }

    [CanInheritAttribute]
    [Inspectable("Inspector_Offset", FieldName = "Inspector_Field_Y", Order = 150, Category = "Inspector_Category_Properties")]
    [DataMember]
    public int y
    {
      get
      {
        if (inheritLayerSettings && inheritedBackgroundLayer != null)
          return inheritedBackgroundLayer.y;
        return this.GetValue(mY, "y");
      }
      set
      {
        if (inheritedBackgroundLayer != null)
          BreakInheritance();
        this.SetValueAndThrowChange(value, ref mY, "y");
      }
    }

    /// <summary>
    /// htiled, vtiled and stretch are independent flags; nothing in this class stops stretch and
    /// tiling being set together.
    /// </summary>
    [CanInheritAttribute]
    [Inspectable("BackgroundLayer_HTile", Order = 110, Category = "Inspector_Category_Properties")]
    [DataMember]
    public bool htiled
    {
      get
      {
        if (inheritLayerSettings && inheritedBackgroundLayer != null)
          return inheritedBackgroundLayer.htiled;

        return this.GetValue(mHtiled, "htiled");
      }
      set
      {
        if (inheritedBackgroundLayer != null)
          BreakInheritance();
        this.SetValueAndThrowChange(value, ref mHtiled, "htiled");
      }
    }

    [CanInheritAttribute]
    [Inspectable("BackgroundLayer_VTile", SameLine = true, Order = 120, Category = "Inspector_Category_Properties")]
    [DataMember]
    public bool vtiled
    {
      get
      {
        if (inheritLayerSettings && inheritedBackgroundLayer != null)
          return inheritedBackgroundLayer.vtiled;

        return this.GetValue(mVtiled, "vtiled");
      }
      set
      {
        if (inheritedBackgroundLayer != null)
          BreakInheritance();
        this.SetValueAndThrowChange(value, ref mVtiled, "vtiled");
      }
    }

    /// <summary>
    /// hspeed and vspeed share one "RoomProperties_Speed" label and are stored as floats with a
    /// default of 0.
    /// </summary>
    [CanInheritAttribute]
    [Inspectable("RoomProperties_Speed", FieldName = "Inspector_Field_X", Order = 160, Category = "Inspector_Category_Properties")]
    [DataMember]
    public float hspeed
    {
      get
      {
        if (inheritLayerSettings && inheritedBackgroundLayer != null)
          return inheritedBackgroundLayer.hspeed;

        return this.GetValue(mHspeed, "hspeed");
      }
      set
      {
        if (inheritedBackgroundLayer != null)
          BreakInheritance();
        this.SetValueAndThrowChange(value, ref mHspeed, "hspeed");
      }
    }

    [CanInheritAttribute]
    [Inspectable("RoomProperties_Speed", FieldName = "Inspector_Field_Y", Order = 170, Category = "Inspector_Category_Properties")]
    [DataMember]
    public float vspeed
    {
      get
      {
        if (inheritLayerSettings && inheritedBackgroundLayer != null)
          return inheritedBackgroundLayer.vspeed;

        return this.GetValue(mVspeed, "vspeed");
      }
      set
      {
        if (inheritedBackgroundLayer != null)
          BreakInheritance();
        this.SetValueAndThrowChange(value, ref mVspeed, "vspeed");
      }
    }

    [CanInheritAttribute]
    [Inspectable("BackgroundLayer_Stretch", Order = 130, Category = "Inspector_Category_Properties")]
    [DataMember]
    public bool stretch
    {
      get
      {
        if (inheritLayerSettings && inheritedBackgroundLayer != null)
          return inheritedBackgroundLayer.stretch;

        return this.GetValue(mStretch, "stretch");
      }
      set
      {
        if (inheritedBackgroundLayer != null)
          BreakInheritance();
        this.SetValueAndThrowChange(value, ref mStretch, "stretch");
      }
    }

    [CanInheritAttribute]
    [Inspectable("GraphicProperties_AnimationSpeed", Order = 180, Category = "Inspector_Category_Properties")]
    [DataMember]
    public float animationFPS
    {
      get
      {
        if (inheritLayerSettings && inheritedBackgroundLayer != null)
          return inheritedBackgroundLayer.animationFPS;

        return this.GetValue(mAnimationFPS, "animationFPS");
      }
      set
      {
        if (inheritedBackgroundLayer != null)
          BreakInheritance();
        this.SetValueAndThrowChange(value, ref mAnimationFPS, "animationFPS");
      }
    }

    [CanInheritAttribute]
    [Inspectable("Inspector_TimeUnits", Order = 190, Category = "Inspector_Category_Properties")]
    [DataMember]
    public eAnimSpeedType animationSpeedType
    {
      get
      {
        if (inheritLayerSettings && inheritedBackgroundLayer != null)
          return inheritedBackgroundLayer.animationSpeedType;

        return this.GetValue(mAnimationSpeedType, "animationSpeedType");
      }
      set
      {
        if (inheritedBackgroundLayer != null)
          BreakInheritance();
        this.SetValueAndThrowChange(value, ref mAnimationSpeedType, "animationSpeedType");
      }
    }

    /// <summary>
    /// Acts as a lock: while true, neither assigning a sprite nor clearing this flag touches
    /// animationFPS or animationSpeedType.
    /// </summary>
    [CanInheritAttribute]
    [Inspectable("", SameLine = true, CustomLayout = "Inspector_LockCheckbox", Order = 185, Category = "Inspector_Category_Properties")]
    [DataMember]
    public bool userdefinedAnimFPS
    {
      get
      {
        if (inheritLayerSettings && inheritedBackgroundLayer != null)
          return inheritedBackgroundLayer.userdefinedAnimFPS;

        return this.GetValue(mUserdefinedAnimFPS, "userdefinedAnimFPS");
      }
      set
      {
        if (inheritedBackgroundLayer != null)
          BreakInheritance();
        this.SetValueAndThrowChange(value, ref mUserdefinedAnimFPS, "userdefinedAnimFPS");
        // Only clearing the lock resyncs the rate from the current sprite. Setting it to true
        // keeps whatever values are present, and nothing happens if there is no sprite or the
        // layer is not active.
        if (!value && spriteId != null && State == ResourceState.Active)
        {
          animationFPS = spriteId.sequence.playbackSpeed;
          animationSpeedType = spriteId.sequence.playbackSpeedType;
        }
      }
    }
    #endregion

    #region Change Events
    /// <summary>
    /// Hands both the old and the current sprite to SetReferencedResourceListener for the "frames"
    /// and "name" properties. Both use the same handler.
    /// </summary>
    private void SetListener(GMSprite oldSprite)
    {
      SetReferencedResourceListener(oldSprite, mSprite, SpriteChanged_frames, "frames");
      SetReferencedResourceListener(oldSprite, mSprite, SpriteChanged_frames, "name");
    }

    /// <summary>
    /// Relays a sprite change as a change of this layer, prefixed with "spriteId.", for example a
    /// rename arrives as "spriteId.name". It passes a null object and false for _setDirty.
    /// </summary>
    private void SpriteChanged_frames(object _sender, string _property)
    {
      Throw_Change("spriteId." + _property, null, false);
    }

    #endregion

    /// <summary>
    /// Base work runs first, then inheritance is resolved. Pending reference patches are appended
    /// to the parent's list before bad references are removed; a layer with no parent keeps them
    /// only in its own list.
    /// </summary>
    public override void PostDeserialise(GMProject _project)
    {
      base.PostDeserialise(_project);
      UpdateInheritance();

      if (parent != null)
        parent.m_refPatchList.AddRange(m_refPatchList);
      RemoveBadReferences();

      // Null is passed as the old sprite because nothing was hooked before loading, so only the
      // loaded sprite gets listeners.
      SetListener(null);
    }
  }
  #endregion

  #region GMEffectProp
  /// <summary>
  /// A single effect parameter made of a type, a name and a string value. It has no inheritance
  /// logic of its own and relies on its owning layer for that.
  /// </summary>
  [DataContract]
  public class GMEffectProp : IChangeable
  {
    private eEffectPropType mType;
    private string mName;
    private string mValue;

    public GMEffectProp() { }

    /// <summary>
    /// The fields are set directly, so constructing a property raises no change events.
    /// </summary>
    public GMEffectProp(eEffectPropType _type, string _name, string _value)
    {
      this.mType = _type;
      this.mName = _name;
      this.mValue = _value;
    }

    /// <summary>
    /// Copies only the three data fields; Owner and the watcher table are not copied, so the new
    /// instance starts detached.
    /// </summary>
    public GMEffectProp(GMEffectProp _other)
    {
      this.mType = _other.mType;
      this.mName = _other.mName;
      this.mValue = _other.mValue;
    }

    [DataMember]
    public eEffectPropType type
    {
      // Reads and writes go through the static Changeable helpers, which raise changes on this
      // instance via SetValueAndThrowChangeIn.
      get { return Changeable.GetValue(mType); }
      set { Changeable.SetValueAndThrowChangeIn(value, ref mType, this, "type"); }
    }

    [DataMember]
    public string name
    {
      get { return Changeable.GetValue(mName); }
      set { Changeable.SetValueAndThrowChangeIn(value, ref mName, this, "name"); }
    }

    [DataMember]
    public string value
    {
      get { return Changeable.GetValue(mValue); }
      set
      {
        // The layer is found two Owner steps up. If either step is null or the result is not a
        // GMRLayer, the value is written without touching inheritance.
        GMRLayer l = this.Owner?.Owner as GMRLayer;
        // Unlike the background layer setters, this checks inheritLayerSettings too, so a layer
        // that already stopped inheriting is left alone.
        if (l != null && l.inheritedLayer != null && l.inheritLayerSettings)
        {
          l.BreakInheritance(true);
        }
        Changeable.SetValueAndThrowChangeIn(value, ref mValue, this, "value");
      }
    }

    /// <summary>
    /// Writes the field directly instead of using the value setter, so the owning layer's
    /// inheritance is not broken. A change for "value" is still raised, and a null source is
    /// ignored.
    /// </summary>
    internal void CopyValue(GMEffectProp _prop)
    {
      if (_prop != null)
      {
        this.mValue = _prop.value;
        this.Throw_Change("value");
      }
    }

    #region IChangeable

    /// <summary>
    /// Not serialised, inspected or recorded for undo. Until a container sets it, changes, undo
    /// hooks and stored commands stop at this instance.
    /// </summary>
    [Inspector.InspectableIgnore]
    [UndoDisableAttribute]
    [IgnoreDataMember]
    public IChangeable Owner { get; set; }

    bool IChangeable.EventsSuppressed { get; set; }
    /// <summary>
    /// The pre and post hooks are forwarded to Owner, while Undo and Redo just return this
    /// instance. With no owner they do nothing.
    /// </summary>
    void IChangeable.PreUndo() { Owner?.PreUndo(); }
    object IChangeable.Undo() { return this; }
    void IChangeable.PostUndo() { Owner?.PostUndo(); }
    void IChangeable.PreRedo() { Owner?.PreRedo(); }
    object IChangeable.Redo() { return this; }
    void IChangeable.PostRedo() { Owner?.PostRedo(); }

    /// <summary>
    /// Null commands are dropped here; others go to Owner and are lost if there is none.
    /// </summary>
    void IChangeable.StoreUndoCommand(IUndoCommand _cmd)
    {
      if (_cmd == null)
        return;

      Owner?.StoreUndoCommand(_cmd);
    }
    /// <summary>
    /// Local watchers are notified first, then the same property name goes to Owner with this
    /// instance as the default object. Called from a property without arguments, CallerMemberName
    /// supplies that property's name.
    /// </summary>
    public void Throw_Change([System.Runtime.CompilerServices.CallerMemberName] string _property = null, object _object = null, bool _setDirty = true)
    {
      if (_object == null)
        _object = this;
      Changeable.ThrowChangeIn(watchedProperties, _property, _object);
      Owner?.Throw_Change(_property, _object, _setDirty);
    }    
    /// <summary>
    /// Callbacks per property name for this instance only. The field carries no DataMember and is
    /// rebuilt empty with each new object.
    /// </summary>
    readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

    /// <summary>
    /// Registration and removal both delegate to the Changeable helpers, which operate on the
    /// watchedProperties table.
    /// </summary>
    void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string _property)
    {
      Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property);
    }

    void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string _property)
    {
      Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property);
    }

    #endregion
  }
  #endregion

  #region GMREffectLayer
  /// <summary>
  /// Adds no data of its own; it only repeats the background layer's post-load steps, without any
  /// sprite listener.
  /// </summary>
  [DataContract]
  public class GMREffectLayer : GMRLayer, IResourceContainer
  {
    public override void PostDeserialise(GMProject _project)
    {
      base.PostDeserialise(_project);
      UpdateInheritance();

      if (parent != null)
        parent.m_refPatchList.AddRange(m_refPatchList);
      RemoveBadReferences();
    }
  }
  #endregion

  #region GMRGraphic
  /// <summary>
  /// Graphic item whose CanInherit properties read from inheritedGraphic while inheritItemSettings
  /// is true. Every write calls BreakInheritance whenever an inherited graphic exists.
  /// </summary>
  [DataContract]
  public class GMRGraphic : GMRItem
  {
    /// <summary>
    /// Defaults to opaque white, unlike the background layer's default colour.
    /// </summary>
    private uint mColour = 0xFFFFFFFF;
    private GMSprite mSprite;
    private int mW;
    private int mH;
    private int mU0;
    private int mV0;
    private int mU1;
    private int mV1;

    private GMRGraphic inheritedGraphic { get { return (inheritedItem as GMRGraphic); } }


    [CanInheritAttribute]
    [JsonConverter(typeof(ResourceLinkConverter))]
    [DataMember]
    public GMSprite spriteId
    {
      get
      {
        if (inheritItemSettings && inheritedGraphic != null)
          return inheritedGraphic.spriteId;
        return this.GetValue(mSprite, "spriteId");
      }
      set
      {
        if (inheritedGraphic != null)
          BreakInheritance();
        // DeleteOnNullId receives the incoming sprite before the reference is stored; PostImport
        // makes the same call with the current sprite.
        DeleteOnNullId(value);
        this.UpdateResourceReference(value, ref mSprite, "spriteId");
      }
    }

    [CanInheritAttribute]
    [DataMember]
    public int w
    {
      get
      {
        if (inheritItemSettings && inheritedGraphic != null)
          return inheritedGraphic.w;
        return this.GetValue(mW, "w");
      }
      set
      {
        if (inheritedGraphic != null)
          BreakInheritance();
        this.SetValueAndThrowChange(value, ref mW, "w");
      }
    }

    [CanInheritAttribute]
    [DataMember]
    public int h
    {
      get
      {
        if (inheritItemSettings && inheritedGraphic != null)
          return inheritedGraphic.h;
        return this.GetValue(mH, "h");
      }
      set
      {
        if (inheritedGraphic != null)
          BreakInheritance();
        this.SetValueAndThrowChange(value, ref mH, "h");
      }
    }

    [CanInheritAttribute]
    [DataMember]
    public int u0 { 
      get
      {
        if (inheritItemSettings && inheritedGraphic != null)
          return inheritedGraphic.u0;
        return this.GetValue(mU0, "u0");
      } 
      set
      {
        if (inheritedGraphic != null)
          BreakInheritance();
        this.SetValueAndThrowChange(value, ref mU0, "u0");
      }
    }

    [CanInheritAttribute]
    [DataMember]
    public int v0
    {
      get
      {
        if (inheritItemSettings && inheritedGraphic != null)
          return inheritedGraphic.v0;
        return this.GetValue(mV0, "v0");
      }
      set
      {
        if (inheritedGraphic != null)
          BreakInheritance();
        this.SetValueAndThrowChange(value, ref mV0, "v0");
      }
    }

    [CanInheritAttribute]
    [DataMember]
    public int u1
    {
      get
      {
        if (inheritItemSettings && inheritedGraphic != null)
          return inheritedGraphic.u1;
        return this.GetValue(mU1, "u1");
      }
      set
      {
        if (inheritedGraphic != null)
          BreakInheritance();
        this.SetValueAndThrowChange(value, ref mU1, "u1");
      }
    }

    [CanInheritAttribute]
    [DataMember]
    public int v1
    {
      get
      {
        if (inheritItemSettings && inheritedGraphic != null)
          return inheritedGraphic.v1;
        return this.GetValue(mV1, "v1");
      }
      set
      {
        if (inheritedGraphic != null)
          BreakInheritance();
        this.SetValueAndThrowChange(value, ref mV1, "v1");
      }
    }

    [CanInheritAttribute]
    [DataMember]
    public uint colour { 
      get
      {
        if (inheritItemSettings && inheritedGraphic != null)
          return inheritedGraphic.colour;
        return this.GetValue(mColour, "colour");
      }
      set
      {
        if (inheritedGraphic != null)
          BreakInheritance();
        this.SetValueAndThrowChange(value, ref mColour, "colour");
      } 
    }

    /// <summary>
    /// Returns early unless the item is active. This means it does nothing during loading, before
    /// State becomes Active.
    /// </summary>
    public override void UpdateInheritance()
    {
      if (ResourceState.Active != State)
        return;

      base.UpdateInheritance();
      if (inheritedItemId == null)
        inheritedItemId = (OwnerLayer?.inheritedLayer as GMRAssetLayer)?.assets.Find((x) => x.name == name);
      // Only switches inheritItemSettings on, when both an inherited item and owner layer
      // inheritance exist. It never switches it off here.
      if (inheritedItem != null && (OwnerLayer?.inheritLayerSettings == true))
        inheritItemSettings = true;
    }    

    /// <summary>
    /// Only passes reference patches to the parent. Unlike the layers, it calls neither
    /// UpdateInheritance nor RemoveBadReferences itself.
    /// </summary>
    public override void PostDeserialise(GMProject _project)
    {
      base.PostDeserialise(_project);

      if (parent != null)
        parent.m_refPatchList.AddRange(m_refPatchList);
    }

    public override void PostImport(GMProject _project)
    {
      base.PostImport(_project);
      // The spriteId getter is used here, so an item that inherits settings passes its inherited
      // item's sprite rather than its own field.
      DeleteOnNullId(spriteId);
    }
  }
  #endregion
}
