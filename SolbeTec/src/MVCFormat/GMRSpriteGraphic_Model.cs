/*
 * Holds the saved settings of one sprite placed in a room: which sprite it shows, its head
 * position, colour, rotation, scale, flips and animation speed. Each property getter first returns
 * the parent item's value when inheritItemSettings is on and a parent exists, and otherwise reads
 * its backing field through GetConfigProperty. Each setter does nothing while the item is locked
 * or deleted or when the value is unchanged; otherwise it turns inheritance off, stores the value
 * and raises a change event. The sprite is held both as a view and as an id, and a handler
 * attached in LinkProperties keeps the two in step. Copy, CopyParent and OverwriteWithModel move
 * values field by field without going through the setters, while CopyGraphicSettings uses the
 * setters. After loading, Finalise resolves the sprite view from its id, and FixDeprecatedValues
 * converts a legacy frame index into a head position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// Represents the model for the GMRSpriteGraphic_Model - Saveable sprite's resource
    /// </summary>
    [DataContract]
    public class GMRSpriteGraphic_Model : GMRItem_Model
    {
        /// <summary>
        /// Parsed from the literal on every read; the two non-clone constructors stamp this version
        /// onto m_mvcversion.
        /// </summary>
        internal static SolbeTec.MVC.MVCVersion LatestMVCVersion
        {
            get
            {
                return MVC.MVCVersion.Parse("1.0");
            }
        }
        /// <summary>
        /// Created lazily on first access through CreateController; the as-cast yields null if the
        /// stored object is of another type.
        /// </summary>
        public GMRSpriteGraphic_Controller controller { 
            get {
              if (m_controller == null) {
                CreateController();
              }
              return m_controller as GMRSpriteGraphic_Controller;
            }
          }
          /// <summary>
          /// Created lazily on first access through CreateView, in the same way as controller.
          /// </summary>
          public GMRSpriteGraphic_View view { 
            get {
              if (m_view == null) {
                CreateView();
              }
              return m_view as GMRSpriteGraphic_View;
            }
          }
          public Type parentType { 
            get {
                return typeof(SolbeTec.MVCFormat.GMRItem_Model);
            }
          }
          /// <summary>
          /// Typed as the base class, so member access through parent reaches the base type's
          /// members rather than the ones declared again in this class.
          /// </summary>
          public SolbeTec.MVCFormat.GMRItem_Model parent { 
            get {
                return this;
            }
          }
          /// <summary>
          /// Going through parent makes this read and write the base type's parentItem instead of
          /// recursing into this property; the as-cast yields null when the parent is not a sprite
          /// graphic view.
          /// </summary>
          public SolbeTec.MVCFormat.GMRSpriteGraphic_View parentItem { 
            get {
              return parent.parentItem as SolbeTec.MVCFormat.GMRSpriteGraphic_View;
            }
            set {
              // The same guard used by every setter: no change while the item is locked or
              // deleted, or when the new value compares equal to the current one.
              if (!locked && !deleted && !ComparePropertyValue(value, parentItem)) {
                parent.parentItem = value;
              }
            }
          }
          /// <summary>
          /// Resolved through the parent only while inheriting; a parent's own getter may in turn
          /// resolve further up the chain.
          /// </summary>
          public SolbeTec.MVCFormat.GMSprite_View sprView { 
            get {
              if (inheritItemSettings && parentItem != null) {
                return parentItem.sprView;
              }
              return (SolbeTec.MVCFormat.GMSprite_View)GetConfigProperty("sprView",m_sprView);
            }
            // Assigning any value, including null, turns inheritance off so the item keeps its own
            // sprite from then on.
            set {
              if (!locked && !deleted && !ComparePropertyValue(value, sprView)) {
                if (inheritItemSettings) {
                  inheritItemSettings = false;
                }
                // The handlers move from the old sprite to the new one so that only the current
                // sprite's change and delete events reach this item.
                if (m_sprView != null) {
                  m_sprView.OnChange -= new MVC.ChangedEventCallback(SprViewChanged);
                  m_sprView.OnDelete -= new MVC.DeleteEventCallback(sprViewDeleted);
                }
                m_sprView = value;
                if (m_sprView != null) {
                  m_sprView.OnChange += new MVC.ChangedEventCallback(SprViewChanged);
                  m_sprView.OnDelete += new MVC.DeleteEventCallback(sprViewDeleted);
                }
                // The sprite view has no DataMember attribute; it is marked dirty here and is
                // persisted through spriteId, which the LinkProperties handler updates on the
                // "sprView" event.
                Dirty = true;
                Throw_OnChange("sprView");
                // While the frame rate is not user defined, animationFPS reads the sprite's speed,
                // so a new sprite also changes that value.
                if (!userdefined_animFPS) {
                  Throw_OnChange("animationFPS");
                }
              }
            }
          }
          /// <summary>
          /// Relays every change on the sprite as a change named "sprView.&lt;property&gt;", for
          /// example "sprView.sequenceSpeed", unless this item is deleted.
          /// </summary>
          private void sprViewChanged(object _sender, string _property) {
            if (!deleted) {
             Throw_OnChange("sprView."+_property);
            }
          }
          /// <summary>
          /// Deleting the referenced sprite deletes this item as well.
          /// </summary>
          private void sprViewDeleted(object _sender) {
            DeleteItem();
          }
          /// <summary>
          /// The persisted form of the sprite reference; Guid.Empty means no sprite.
          /// </summary>
          [DataMember]
          public System.Guid spriteId { 
            get {
              if (inheritItemSettings && parentItem != null) {
                return parentItem.spriteId;
              }
              return (System.Guid)GetConfigProperty("spriteId",m_spriteId);
            }
            // Writes go through SetConfigProperty with the backing field by ref; every other
            // serialised setter below stores its value the same way.
            set {
              if (!locked && !deleted && !ComparePropertyValue(value, spriteId)) {
                if (inheritItemSettings) {
                  inheritItemSettings = false;
                }
                this.SetConfigProperty("spriteId",value,ref m_spriteId);
                Throw_OnChange("spriteId");
              }
            }
          }
          [DataMember]
          public float headPosition { 
            get {
              if (inheritItemSettings && parentItem != null) {
                return parentItem.headPosition;
              }
              return (float)GetConfigProperty("headPosition",m_headPosition);
            }
            set {
              if (!locked && !deleted && !ComparePropertyValue(value, headPosition)) {
                if (inheritItemSettings) {
                  inheritItemSettings = false;
                }
                this.SetConfigProperty("headPosition",value,ref m_headPosition);
                Throw_OnChange("headPosition");
              }
            }
          }
          [DataMember]
          public Colour colour { 
            get {
              if (inheritItemSettings && parentItem != null) {
                return parentItem.colour;
              }
              return (Colour)GetConfigProperty("colour",m_colour);
            }
            set {
              if (!locked && !deleted && !ComparePropertyValue(value, colour)) {
                if (inheritItemSettings) {
                  inheritItemSettings = false;
                }
                this.SetConfigProperty("colour",value,ref m_colour);
                Throw_OnChange("colour");
              }
            }
          }
          [DataMember]
          public float rotation { 
            get {
              if (inheritItemSettings && parentItem != null) {
                return parentItem.rotation;
              }
              return (float)GetConfigProperty("rotation",m_rotation);
            }
            set {
              if (!locked && !deleted && !ComparePropertyValue(value, rotation)) {
                if (inheritItemSettings) {
                  inheritItemSettings = false;
                }
                this.SetConfigProperty("rotation",value,ref m_rotation);
                Throw_OnChange("rotation");
              }
            }
          }
          /// <summary>
          /// Its sign drives flipX: a negative scale sets the flip and a positive one clears it.
          /// </summary>
          [DataMember]
          public float scaleX { 
            get {
              if (inheritItemSettings && parentItem != null) {
                return parentItem.scaleX;
              }
              return (float)GetConfigProperty("scaleX",m_scaleX);
            }
            set {
              if (!locked && !deleted && !ComparePropertyValue(value, scaleX)) {
                if (inheritItemSettings) {
                  inheritItemSettings = false;
                }
                this.SetConfigProperty("scaleX",value,ref m_scaleX);
                Throw_OnChange("scaleX");
                // Setting scaleX to -2 makes Math.Sign return -1, so flipX becomes true; the flipX
                // setter then sees matching signs and leaves the scale alone, which stops the
                // exchange after one round.
                flipX = Math.Sign(value) < 0;
              }
            }
          }
          [DataMember]
          public float scaleY { 
            get {
              if (inheritItemSettings && parentItem != null) {
                return parentItem.scaleY;
              }
              return (float)GetConfigProperty("scaleY",m_scaleY);
            }
            set {
              if (!locked && !deleted && !ComparePropertyValue(value, scaleY)) {
                if (inheritItemSettings) {
                  inheritItemSettings = false;
                }
                this.SetConfigProperty("scaleY",value,ref m_scaleY);
                Throw_OnChange("scaleY");
                flipY = Math.Sign(value) < 0;
              }
            }
          }
          /// <summary>
          /// Not marked DataMember; when scaleX is serialised, its sign carries the same
          /// information.
          /// </summary>
          public bool flipX { 
            get {
              if (inheritItemSettings && parentItem != null) {
                return parentItem.flipX;
              }
              return (bool)GetConfigProperty("flipX",m_flipX);
            }
            set {
              if (!locked && !deleted && !ComparePropertyValue(value, flipX)) {
                if (inheritItemSettings) {
                  inheritItemSettings = false;
                }
                this.SetConfigProperty("flipX",value,ref m_flipX);
                Throw_OnChange("flipX");
                // Maps true to -1 and false to 1 and compares that with the sign of the scale. For
                // example, with scaleX 2, setting flipX true gives -1 against 1, so scaleX becomes
                // -2, whose setter then finds flipX already true.
                if ((value?-1:1) != Math.Sign(scaleX)) {
                  scaleX = -scaleX;
                }
              }
            }
          }
          public bool flipY { 
            get {
              if (inheritItemSettings && parentItem != null) {
                return parentItem.flipY;
              }
              return (bool)GetConfigProperty("flipY",m_flipY);
            }
            set {
              if (!locked && !deleted && !ComparePropertyValue(value, flipY)) {
                if (inheritItemSettings) {
                  inheritItemSettings = false;
                }
                this.SetConfigProperty("flipY",value,ref m_flipY);
                Throw_OnChange("flipY");
                // Mirrors flipX: the scale is negated only when its sign disagrees with the new
                // flip.
                if ((value?-1:1) != Math.Sign(scaleY)) {
                  scaleY = -scaleY;
                }
              }
            }
          }
          /// <summary>
          /// Resolution order: the parent while inheriting, then the sprite's sequenceSpeed while
          /// the rate is not user defined and a sprite is set, and the stored field only after
          /// that.
          /// </summary>
          [DataMember]
          public float animationFPS { 
            get {
              if (inheritItemSettings && parentItem != null) {
                return parentItem.animationFPS;
              }
              // In this case the stored m_animationFPS is ignored, so a value written here has no
              // visible effect until userdefined_animFPS is turned on.
              if (!userdefined_animFPS && sprView != null) {
                return sprView.sequenceSpeed;
              }
              return (float)GetConfigProperty("animationFPS",m_animationFPS);
            }
            set {
              if (!locked && !deleted && !ComparePropertyValue(value, animationFPS)) {
                if (inheritItemSettings) {
                  inheritItemSettings = false;
                }
                this.SetConfigProperty("animationFPS",value,ref m_animationFPS);
                Throw_OnChange("animationFPS");
              }
            }
          }
          [DataMember]
          public eAnimSpeedType animationSpeedType { 
            get {
              if (inheritItemSettings && parentItem != null) {
                return parentItem.animationSpeedType;
              }
              // Follows the same userdefined_animFPS switch as animationFPS and takes the sprite's
              // playback speed type instead of the stored one.
              if (!userdefined_animFPS && sprView != null) {
                return sprView.sequencePlaybackSpeedType;
              }
              return (eAnimSpeedType)GetConfigProperty("animationSpeedType",m_animationSpeedType);
            }
            set {
              if (!locked && !deleted && !ComparePropertyValue(value, animationSpeedType)) {
                if (inheritItemSettings) {
                  inheritItemSettings = false;
                }
                this.SetConfigProperty("animationSpeedType",value,ref m_animationSpeedType);
                Throw_OnChange("animationSpeedType");
              }
            }
          }
          /// <summary>
          /// Selects whether animationFPS and animationSpeedType come from the sprite or from this
          /// item's own stored values.
          /// </summary>
          [DataMember]
          public bool userdefined_animFPS { 
            get {
              if (inheritItemSettings && parentItem != null) {
                return parentItem.userdefined_animFPS;
              }
              return (bool)GetConfigProperty("userdefined_animFPS",m_userdefined_animFPS);
            }
            set {
              if (!locked && !deleted && !ComparePropertyValue(value, userdefined_animFPS)) {
                if (inheritItemSettings) {
                  inheritItemSettings = false;
                }
                this.SetConfigProperty("userdefined_animFPS",value,ref m_userdefined_animFPS);
                Throw_OnChange("userdefined_animFPS");
                // When the flag is turned on, the sprite's current speed is copied in so the
                // displayed rate does not jump; this runs after the flag is stored, so the
                // animationFPS setter compares against the old stored field rather than the sprite
                // value.
                if (userdefined_animFPS && sprView != null) {
                  animationFPS = sprView.sequenceSpeed;
                } else if (!userdefined_animFPS){
                  Throw_OnChange("animationFPS");
                }
              }
            }
          }
        /// <summary>
        /// Not serialised; Finalise rebuilds it from spriteId.
        /// </summary>
        private GMSprite_View m_sprView = null;
        private System.Guid m_spriteId = Guid.Empty;
        private float m_headPosition = 0;
        private Colour m_colour = new Colour("#ffffffff");
        private float m_rotation = 0;
        private float m_scaleX = 1;
        private float m_scaleY = 1;
        private bool m_flipX = false;
        private bool m_flipY = false;
        /// <summary>
        /// Only used once userdefined_animFPS is true, or when there is no sprite to take the speed
        /// from.
        /// </summary>
        private float m_animationFPS = 30;
        private eAnimSpeedType m_animationSpeedType;
        private bool m_userdefined_animFPS = false;
          /// <summary>
          /// Constructor - using defaults appropriate for use with a MVCWindow_Manager
          /// </summary>
          public GMRSpriteGraphic_Model(GMRoom_View _ownerRoom) : base(_ownerRoom){
              // Both non-clone constructors set the model name and version, then attach the
              // spriteId and sprView sync handler.
              m_modelName = "GMRSpriteGraphic";
              m_mvcversion = LatestMVCVersion;
              LinkProperties();
          }
          /// <summary>
          /// Constructor - for use with MVC.CreateModel
          /// </summary>
          public GMRSpriteGraphic_Model(Guid _id, SolbeTec.MVC.ModelManager _pModelManager, GMRoom_View _ownerRoom) : base(_id, _pModelManager, _ownerRoom){
              m_modelName = "GMRSpriteGraphic";
              m_mvcversion = LatestMVCVersion;
              LinkProperties();
          }
          /// <summary>
          /// Constructor - for use with ModelManager.CopyObject (ie: Cloning)
          /// </summary>
          public GMRSpriteGraphic_Model(Guid _id, SolbeTec.MVC.ModelManager _pModelManager, GMRSpriteGraphic_Model _cloneModel) : base(_id, _pModelManager, _cloneModel){
              // Sets only the model name; the base constructor receives the model being cloned.
              m_modelName = "GMRSpriteGraphic";
          }
    /// <summary>
    /// Copies backing fields straight from the source, so the setters' lock check, inheritance
    /// switch-off and flip-to-scale sync are all bypassed; with _sendEvents true, a change event is
    /// raised only for fields whose values differ.
    /// </summary>
    public override void Copy(SolbeTec.MVC.ModelBase _copyModel, bool _sendEvents=true)
    {
      base.Copy(_copyModel, _sendEvents);
      var _tSource = _copyModel as GMRSpriteGraphic_Model;
      // A source of another model type is ignored here after the base class has copied its own
      // part.
      if (_tSource != null)
      {
        if (m_spriteId != _tSource.m_spriteId)
        {
          m_spriteId = _tSource.m_spriteId;
          if (_sendEvents)
          {
            Throw_OnChange("spriteId");
          }
        }
        if (m_headPosition != _tSource.m_headPosition)
        {
          m_headPosition = _tSource.m_headPosition;
          if (_sendEvents)
          {
            Throw_OnChange("headPosition");
          }
        }
        if (m_colour != _tSource.m_colour)
        {
          m_colour = _tSource.m_colour;
          if (_sendEvents)
          {
            Throw_OnChange("colour");
          }
        }
        if (m_rotation != _tSource.m_rotation)
        {
          m_rotation = _tSource.m_rotation;
          if (_sendEvents)
          {
            Throw_OnChange("rotation");
          }
        }
        if (m_scaleX != _tSource.m_scaleX)
        {
          m_scaleX = _tSource.m_scaleX;
          if (_sendEvents)
          {
            Throw_OnChange("scaleX");
          }
        }
        if (m_scaleY != _tSource.m_scaleY)
        {
          m_scaleY = _tSource.m_scaleY;
          if (_sendEvents)
          {
            Throw_OnChange("scaleY");
          }
        }
        if (m_flipX != _tSource.m_flipX)
        {
          m_flipX = _tSource.m_flipX;
          if (_sendEvents)
          {
            Throw_OnChange("flipX");
          }
        }
        if (m_flipY != _tSource.m_flipY)
        {
          m_flipY = _tSource.m_flipY;
          if (_sendEvents)
          {
            Throw_OnChange("flipY");
          }
        }
        if (m_animationFPS != _tSource.m_animationFPS)
        {
          m_animationFPS = _tSource.m_animationFPS;
          if (_sendEvents)
          {
            Throw_OnChange("animationFPS");
          }
        }
        if (m_animationSpeedType != _tSource.m_animationSpeedType)
        {
          m_animationSpeedType = _tSource.m_animationSpeedType;
          if (_sendEvents)
          {
            Throw_OnChange("animationSpeedType");
          }
        }
        if (m_userdefined_animFPS != _tSource.m_userdefined_animFPS)
        {
          m_userdefined_animFPS = _tSource.m_userdefined_animFPS;
          if (_sendEvents)
          {
            Throw_OnChange("userdefined_animFPS");
          }
        }
      }
    }
    public override void CopyParent(bool _sendEvents=true)
    {
      base.CopyParent(_sendEvents);
      // Copies the parent's resolved values into the local fields so they hold the parent's
      // settings if inheritance is later turned off; sprView is copied with the event handlers
      // moved to the new sprite.
      if (parentItem != null && inheritItemSettings)
      {
        // Each comparison reads the parent's resolved getter, so a parent that itself inherits
        // hands down its own parent's value.
        if (m_sprView != parentItem.sprView)
        {
          if (m_sprView != null) {
            m_sprView.OnChange -= new MVC.ChangedEventCallback(SprViewChanged);
            m_sprView.OnDelete -= new MVC.DeleteEventCallback(sprViewDeleted);
          }
          m_sprView = parentItem.sprView;
          if (m_sprView != null) {
            m_sprView.OnChange += new MVC.ChangedEventCallback(SprViewChanged);
            m_sprView.OnDelete += new MVC.DeleteEventCallback(sprViewDeleted);
          }
          if (_sendEvents)
          {
            Throw_OnChange("sprView");
          }
        }
        if (m_spriteId != parentItem.spriteId)
        {
          m_spriteId = parentItem.spriteId;
          if (_sendEvents)
          {
            Throw_OnChange("spriteId");
          }
        }
        if (m_headPosition != parentItem.headPosition)
        {
          m_headPosition = parentItem.headPosition;
          if (_sendEvents)
          {
            Throw_OnChange("headPosition");
          }
        }
        if (m_colour != parentItem.colour)
        {
          m_colour = parentItem.colour;
          if (_sendEvents)
          {
            Throw_OnChange("colour");
          }
        }
        if (m_rotation != parentItem.rotation)
        {
          m_rotation = parentItem.rotation;
          if (_sendEvents)
          {
            Throw_OnChange("rotation");
          }
        }
        if (m_scaleX != parentItem.scaleX)
        {
          m_scaleX = parentItem.scaleX;
          if (_sendEvents)
          {
            Throw_OnChange("scaleX");
          }
        }
        if (m_scaleY != parentItem.scaleY)
        {
          m_scaleY = parentItem.scaleY;
          if (_sendEvents)
          {
            Throw_OnChange("scaleY");
          }
        }
        if (m_flipX != parentItem.flipX)
        {
          m_flipX = parentItem.flipX;
          if (_sendEvents)
          {
            Throw_OnChange("flipX");
          }
        }
        if (m_flipY != parentItem.flipY)
        {
          m_flipY = parentItem.flipY;
          if (_sendEvents)
          {
            Throw_OnChange("flipY");
          }
        }
        if (m_animationFPS != parentItem.animationFPS)
        {
          m_animationFPS = parentItem.animationFPS;
          if (_sendEvents)
          {
            Throw_OnChange("animationFPS");
          }
        }
        if (m_animationSpeedType != parentItem.animationSpeedType)
        {
          m_animationSpeedType = parentItem.animationSpeedType;
          if (_sendEvents)
          {
            Throw_OnChange("animationSpeedType");
          }
        }
        if (m_userdefined_animFPS != parentItem.userdefined_animFPS)
        {
          m_userdefined_animFPS = parentItem.userdefined_animFPS;
          if (_sendEvents)
          {
            Throw_OnChange("userdefined_animFPS");
          }
        }
      }
    }
    /// <summary>
    /// Works like Copy but raises no events; each field that differs is recorded in _changeList
    /// instead, in the order the fields are checked.
    /// </summary>
    internal override void OverwriteWithModel(SolbeTec.MVC.ModelBase _copyModel, List<SolbeTec.MVC.ModelPropertyChange> _changeList)
    {
      base.OverwriteWithModel(_copyModel, _changeList);
      var _tSource = _copyModel as GMRSpriteGraphic_Model;
      if (_tSource != null)
      {
        if (m_spriteId != _tSource.m_spriteId)
        {
          m_spriteId = _tSource.m_spriteId;
          _changeList.Add(new MVC.ModelPropertyChange(this, "spriteId"));
        }
        if (m_headPosition != _tSource.m_headPosition)
        {
          m_headPosition = _tSource.m_headPosition;
          _changeList.Add(new MVC.ModelPropertyChange(this, "headPosition"));
        }
        if (m_colour != _tSource.m_colour)
        {
          m_colour = _tSource.m_colour;
          _changeList.Add(new MVC.ModelPropertyChange(this, "colour"));
        }
        if (m_rotation != _tSource.m_rotation)
        {
          m_rotation = _tSource.m_rotation;
          _changeList.Add(new MVC.ModelPropertyChange(this, "rotation"));
        }
        if (m_scaleX != _tSource.m_scaleX)
        {
          m_scaleX = _tSource.m_scaleX;
          _changeList.Add(new MVC.ModelPropertyChange(this, "scaleX"));
        }
        if (m_scaleY != _tSource.m_scaleY)
        {
          m_scaleY = _tSource.m_scaleY;
          _changeList.Add(new MVC.ModelPropertyChange(this, "scaleY"));
        }
        if (m_flipX != _tSource.m_flipX)
        {
          m_flipX = _tSource.m_flipX;
          _changeList.Add(new MVC.ModelPropertyChange(this, "flipX"));
        }
        if (m_flipY != _tSource.m_flipY)
        {
          m_flipY = _tSource.m_flipY;
          _changeList.Add(new MVC.ModelPropertyChange(this, "flipY"));
        }
        if (m_animationFPS != _tSource.m_animationFPS)
        {
          m_animationFPS = _tSource.m_animationFPS;
          _changeList.Add(new MVC.ModelPropertyChange(this, "animationFPS"));
        }
        if (m_animationSpeedType != _tSource.m_animationSpeedType)
        {
          m_animationSpeedType = _tSource.m_animationSpeedType;
          _changeList.Add(new MVC.ModelPropertyChange(this, "animationSpeedType"));
        }
        if (m_userdefined_animFPS != _tSource.m_userdefined_animFPS)
        {
          m_userdefined_animFPS = _tSource.m_userdefined_animFPS;
          _changeList.Add(new MVC.ModelPropertyChange(this, "userdefined_animFPS"));
        }
      }
    }
    /// <summary>
    /// Adds no models of its own to the base class's list.
    /// </summary>
    public override List<SolbeTec.MVC.ModelBase> AllSubMVCModels(){
        return base.AllSubMVCModels();
    }
    /// <summary>
    /// Create the controller for this model
    /// </summary>
    protected override void CreateController(){
      // CreateAccess builds the typed wrapper that the controller property stores and casts.
      m_controller = CreateAccess(typeof(GMRSpriteGraphic_Controller));
    }
    /// <summary>
    /// Create the view for this model
    /// </summary>
    protected override void CreateView(){
      m_view = CreateAccess(typeof(GMRSpriteGraphic_View));
    }
    /// <summary>
    /// This and the next three overrides add nothing to the base class behaviour.
    /// </summary>
    internal override void DeleteMVCObjectReferences() {
      base.DeleteMVCObjectReferences();
    }
    internal override void DestroyMVCObjectReferences() {
      base.DestroyMVCObjectReferences();
    }
      /// <summary>
      /// Dispose of any MVC references that could be causing memory leaks
      /// </summary>
      internal override void DisposeMVCObjectReferences(){
          base.DisposeMVCObjectReferences();
      }
    internal override void PushConfig_Collections(string _configName) {
        base.PushConfig_Collections(_configName);
    }
    internal override void PopConfig_Collections() {
        base.PopConfig_Collections();
    }
    /// <summary>
    /// Empty: this model adds no behaviour here.
    /// </summary>
    protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params) {
    }
      /// <summary>
      /// Empty: this model contributes no deltas of its own.
      /// </summary>
      protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, MVC.ConfigDelta>> _configDeltas) {
    }
      /// <summary>
      /// Called after parsing the data for this model from JSON. 
      /// </summary>
      public override void Finalise(){
        // The field is set directly rather than through the sprView setter, so loading does not
        // turn inheritance off, mark the item dirty or raise events; when no resource matches
        // spriteId, it stays null.
        m_sprView = MVC.ResourceManager.RetrieveResourceView<GMSprite_View>(spriteId);
        if (m_sprView != null) {
          m_sprView.OnChange += new MVC.ChangedEventCallback(SprViewChanged);
          m_sprView.OnDelete += new MVC.DeleteEventCallback(sprViewDeleted);
        }
        // The two non-clone constructors already call LinkProperties, so the handler is attached
        // here only when m_loaded is false.
        if (!m_loaded) {
          LinkProperties();
        }
        base.Finalise();
      }
      /// <summary>
      /// Returns a legacy value for "frameIndex", that would've been saved 
      /// with the original GMRSpriteGraphic_Model. This was used to store 
      /// what frame in a given sprite should be used when dropping the 
      /// sprite into the room. This was replaced with "headPosition", so 
      /// this serialised value is only used for compatibility reasons.
      /// </summary>
      [DataContract]
      internal class OriginalFormat
      {
        public OriginalFormat()
        {
        }
        /// <summary>
        /// The "frameIndex" value as saved in the GMRSpriteGraphic_Model.OriginalFormat.
        /// </summary>
        [DataMember]
        internal int frameIndex { get; set; }
      }
      /// <summary>
      /// Needs m_sprView to be resolved first, as Finalise does, because the legacy frame index is
      /// converted through the sprite.
      /// </summary>
      public override void FixDeprecatedValues() {
        // When the data has a frameIndex but no sprite is resolved, the legacy value is ignored.
        if (HasExtensionData("frameIndex") && m_sprView != null) {
          var _tDataOriginal = ParseExtensionData(typeof(OriginalFormat), GetType()) as OriginalFormat;
          // Written through the headPosition setter, so it is skipped on a locked or deleted item,
          // turns inheritance off and raises a change event.
          headPosition = m_sprView.GetHeadAtFrameIndex(_tDataOriginal.frameIndex);
        }

        base.FixDeprecatedValues();
      }
      /// <summary>
      /// Links up model properties with sub-property handling functions, so threw your IDE's "Go to reference" function 
      /// and look at the bodies of those various functions to trace how any given property's value propagates through the system.
      /// </summary>
      private void LinkProperties() {
        // The handler acts only while the item is not inheriting; with inheritance on, both
        // getters return the parent's values.
        OnChange +=
          (object _sender, string _property) => {
            if (!inheritItemSettings) {
              if ("spriteId" == _property) {
                // A spriteId with no matching sprite model clears sprView to null.
                var _tModel = IDE.ms_ModelManager.FindObject<GMSprite_Model>(spriteId);
                var _tValue = _tModel == null ? null : _tModel.view;
                // The inequality checks end the back-and-forth: setting sprView raises "sprView",
                // the branch below then computes the same id, finds it equal to spriteId and
                // stops.
                if (_tValue != sprView) {
                  sprView = _tValue;
                }
              }
              else if ("sprView" == _property) {
                // A null sprite maps to Guid.Empty, so clearing the sprite also clears the saved
                // id.
                var _tValue = sprView != null ? sprView.id : System.Guid.Empty;
                if (_tValue != spriteId) {
                  spriteId = _tValue;
                }
              }
            }
          };
      }
    /// <summary>
    /// return a correctly typed copy of this model by cloning it
    /// </summary>
    public GMRSpriteGraphic_Model Clone()
    {
      // The cast relies on the base Clone returning an object of this class.
      return (GMRSpriteGraphic_Model)base.Clone();
    }
    /// <summary>
    /// Registered on the current sprite as its change handler, alongside sprViewDeleted for
    /// deletion.
    /// </summary>
    public void SprViewChanged(object _sender, string _property) {
      if (!userdefined_animFPS) {
          // While the rate is not user defined, animationFPS and animationSpeedType pass the
          // sprite's values through, so changes to those sprite properties are reported as changes
          // on this item and mark it dirty.
          if (_property=="sequenceSpeed") {
            Dirty = true;
            Throw_OnChange("animationFPS");
        }
        if (_property=="sequencePlaybackSpeedType") {
            Dirty = true;
            Throw_OnChange("animationSpeedType");
        }
      } 
      // Every sprite change, including the two above, is also forwarded under its "sprView."
      // prefixed name.
      sprViewChanged(_sender, _property);
    }

    /// <summary>
    /// Only a GMRSpriteGraphic_Controller source is used; any other item type is ignored. Each
    /// value goes through this item's setters, so the lock and deleted checks apply and inheritance
    /// is turned off on the first changed value.
    /// </summary>
    public void CopyGraphicSettings(GMRItem_Controller _copyItem)
    {
      var ctrl = _copyItem as GMRSpriteGraphic_Controller;
      if(ctrl != null) {
        // The sprite is assigned first; while this item is not inheriting, the LinkProperties
        // handler then sets spriteId to match.
        sprView = ctrl.sprView;
        x = ctrl.x;
        y = ctrl.y;
        // The scale setters also set flipX and flipY from the signs, so the flips follow the
        // source's scale.
        scaleX = ctrl.scaleX;
        scaleY = ctrl.scaleY;
        rotation = ctrl.rotation;
        headPosition = ctrl.headPosition;
        // Set before animationFPS; turning on the user flag copies the sprite's speed, which the
        // copied FPS then replaces.
        userdefined_animFPS = ctrl.userdefined_animFPS;
        animationFPS = ctrl.animationFPS;
        // A new Colour is constructed from the source's colour instead of assigning the source's
        // colour value directly.
        colour = new Colour(ctrl.colour);
      }
    }
  }
}
