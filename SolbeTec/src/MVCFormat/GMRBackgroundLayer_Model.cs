/*
 * Holds the settings of a background layer: a sprite, a tint colour, an offset, tiling flags,
 * scroll speeds, a stretch flag and an animation speed. Each value is read and written through the
 * config-aware GetConfigProperty/SetConfigProperty pair, and each change is announced with
 * Throw_OnChange. While inheritLayerSettings is on and a parent layer exists, each setting's
 * getter returns the parent's value, and any setter that actually changes a value first switches
 * inheritance off. The sprite is kept twice: as the serialized spriteId and as the live
 * spriteView. A handler installed by LinkProperties keeps the two matched, Finalise resolves the
 * view from the id, and the OnSerializing hook writes the id back from the view. Copy, CopyParent
 * and OverwriteWithModel move the raw fields between models, either raising events or recording
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using SolbeTec.Core.Utils;
using SolbeTec.MVC;
using SolbeTec.Resources;

namespace SolbeTec.MVCFormat;

/// <summary>
/// Serialized through the DataMember properties below rather than through the backing fields, so
/// each saved value is whatever the getter returns at that moment, which may be inherited or
/// derived from the sprite.
/// </summary>
[DataContract]
public class GMRBackgroundLayer_Model : GMRLayer_Model
{
    // Model variables
    private Colour m_colour = new(0xFF181818u);

    /// <summary>
    /// Live sprite reference with OnChange/OnDelete handlers attached. It is not a DataMember;
    /// after loading it is rebuilt from spriteId in Finalise.
    /// </summary>
    private GMSprite_View m_spriteView;

    /// <summary>
    /// Serialized sprite identity. Guid.Empty stands for no sprite, as the LinkProperties handler
    /// and the OnSerializing hook both show.
    /// </summary>
    private Guid m_spriteId;

    private int m_x;

    private int m_y;

    private bool m_htiled;

    private bool m_vtiled;

    private float m_hspeed;

    private float m_vspeed;

    private bool m_stretch;

    /// <summary>
    /// Stored speed, used only when userdefined_animFPS is true. Otherwise the animationFPS getter
    /// reads the sprite's sequenceSpeed instead.
    /// </summary>
    private float m_animationFPS = 15.0f;

    private eAnimSpeedType m_animationSpeedType;

    /// <summary>
    /// Chooses between the model's own animationFPS/animationSpeedType and the values taken from
    /// the attached sprite.
    /// </summary>
    private bool m_userdefined_animFPS;

    /// <summary>
    /// Expression-bodied, so a new MVCVersion is parsed on each access. The constructors stamp it
    /// into m_mvcversion.
    /// </summary>
    internal static MVCVersion LatestMVCVersion => MVCVersion.Parse("1.0");

    // Accessors
    public GMRBackgroundLayer_Controller controller {
        get {
            // Created lazily on first access through the overridden CreateController, then cast to
            // the concrete controller type.
            if (m_controller == null)
            {
                CreateController();
            }
            return m_controller as GMRBackgroundLayer_Controller;
        }
    }
    public GMRBackgroundLayer_View view {
        get {
            // Same lazy pattern as controller, going through CreateView.
            if (m_view == null)
            {
                CreateView();
            }
            return m_view as GMRBackgroundLayer_View;
        }
    }

    public Type parentType => typeof(GMRLayer_Model);
    /// <summary>
    /// Returns this instance typed as the base class. Member access through it therefore reaches
    /// GMRLayer_Model's own members rather than the ones this class declares with the same name.
    /// </summary>
    public GMRLayer_Model parent => this;

    // Properties
    public GMRBackgroundLayer_View parentLayer {
        // Reads the base class's parentLayer through parent. That avoids calling this property
        // again, and the cast yields null when the parent layer is not a background layer, which
        // turns off inheritance in every getter below.
        get => parent.parentLayer as GMRBackgroundLayer_View;
        set {
            if (!m_locked && !m_deleted)
            {
                // Writes happen only when the value differs, so setting the same parent again
                // raises no change.
                if (!ComparePropertyValue<GMRBackgroundLayer_View>(value, parentLayer))
                {
                    parent.parentLayer = value;
                }
            }
        }
    }
    public GMSprite_View spriteView {
        // Falls back to the parent layer's sprite only when inheriting and a parent exists.
        // Otherwise the value may come from the active config through GetConfigProperty before
        // m_spriteView is used.
        get => inheritLayerSettings && parentLayer != null ? parentLayer.spriteView : (GMSprite_View)GetConfigProperty(nameof(spriteView), m_spriteView);
        set {
            if (!m_locked && !m_deleted)
            {
                // The comparison is against the getter, which may be the inherited sprite.
                // Assigning the parent's own sprite while inheriting is therefore a no-op and
                // leaves inheritance on.
                if (!ComparePropertyValue(value, spriteView))
                {
                    if (inheritLayerSettings)
                    {
                        inheritLayerSettings = false;
                    }

                    // Handlers are moved from the old view to the new one, so a replaced sprite
                    // can no longer push change or delete events into this layer.
                    GMSprite_View oldValue = m_spriteView;
                    if (oldValue != null)
                    {
                        oldValue.OnChange -= SpriteViewChanged;
                        oldValue.OnDelete -= spriteViewDeleted;
                    }

                    // Unlike the other settings, the sprite view is assigned straight to the field
                    // and is not routed through SetConfigProperty.
                    m_spriteView = value;
                    GMSprite_View newValue = m_spriteView;
                    if (newValue != null)
                    {
                        newValue.OnChange += SpriteViewChanged;
                        newValue.OnDelete += spriteViewDeleted;
                    }

                    Dirty = true;
                    Throw_OnChange(nameof(spriteView));
                    // When the animation speed is not user-defined, animationFPS and
                    // animationSpeedType are read from the sprite. Swapping the sprite therefore
                    // changes them as well, and listeners are told.
                    if (!userdefined_animFPS)
                    {
                        Throw_OnChange(nameof(animationFPS));
                        Throw_OnChange(nameof(animationSpeedType));
                    }

                    // The first time a sprite is attached (null to non-null), the tint is reset to
                    // white. This is skipped while an undo or redo is replaying, so the colour
                    // recorded in that action is not overwritten.
                    if (oldValue == null && newValue != null)
                    {
                        if (UndoManager.CurrentAction == null || (UndoManager.CurrentAction.ActionState != eUndoActionState.Undoing && UndoManager.CurrentAction.ActionState != eUndoActionState.Redoing))
                        {
                            colour = Colour.White;
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Re-raises a sprite property change as a nested name. For example, a change to the sprite's
    /// "name" is announced as "spriteView.name". Nothing is raised once this model is deleted.
    /// </summary>
    private void spriteViewChanged(object _sender, string _property)
    {
        if (!m_deleted)
        {
            Throw_OnChange(nameof(spriteView) + @"." + _property);
        }
    }
    /// <summary>
    /// Runs when the attached sprite is deleted and clears it through the setter. That detaches the
    /// handlers, but the setter ignores the write while the model is locked or deleted.
    /// </summary>
    private void spriteViewDeleted(object _sender)
    {
        spriteView = null;
    }

    [DataMember]
    public Guid spriteId {
        // The same inherit-or-own pattern as spriteView. Setting the id here does not touch
        // spriteView directly; the LinkProperties handler does that in response to the change
        // event.
        get => inheritLayerSettings && parentLayer != null ? parentLayer.spriteId : (Guid)GetConfigProperty(nameof(spriteId), m_spriteId);
        set {
            if (!m_locked && !m_deleted)
            {
                if (!ComparePropertyValue(value, spriteId))
                {
                    if (inheritLayerSettings)
                    {
                        inheritLayerSettings = false;
                    }

                    SetConfigProperty(nameof(spriteId), value, ref m_spriteId);
                    Throw_OnChange(nameof(spriteId));
                }
            }
        }
    }
    [DataMember]
    public Colour colour {
        // The same inherit-or-own pattern as spriteId. The remaining settings down to stretch
        // follow the same shape: a guard on locked and deleted, a no-op when the value is
        // unchanged, inheritance switched off, a config-aware store, and then a change event.
        get => inheritLayerSettings && parentLayer != null ? parentLayer.colour : (Colour)GetConfigProperty(nameof(colour), m_colour);
        set {
            if (!m_locked && !m_deleted)
            {
                if (!ComparePropertyValue(value, colour))
                {
                    if (inheritLayerSettings)
                    {
                        inheritLayerSettings = false;
                    }

                    SetConfigProperty(nameof(colour), value, ref m_colour);
                    Throw_OnChange(nameof(colour));
                }
            }
        }
    }
    [DataMember]
    public int x {
        get => inheritLayerSettings && parentLayer != null ? parentLayer.x : (int)GetConfigProperty(nameof(x), m_x);
        set {
            if (!m_locked && !m_deleted)
            {
                if (!ComparePropertyValue(value, x))
                {
                    if (inheritLayerSettings)
                    {
                        inheritLayerSettings = false;
                    }

                    SetConfigProperty(nameof(x), value, ref m_x);
                    Throw_OnChange(nameof(x));
                }
            }
        }
    }
    [DataMember]
    public int y {
        get => inheritLayerSettings && parentLayer != null ? parentLayer.y : (int)GetConfigProperty(nameof(y), m_y);
        set {
            if (!m_locked && !m_deleted)
            {
                if (!ComparePropertyValue(value, y))
                {
                    if (inheritLayerSettings)
                    {
                        inheritLayerSettings = false;
                    }

                    SetConfigProperty(nameof(y), value, ref m_y);
                    Throw_OnChange(nameof(y));
                }
            }
        }
    }
    [DataMember]
    public bool htiled {
        get => inheritLayerSettings && parentLayer != null ? parentLayer.htiled : (bool)GetConfigProperty(nameof(htiled), m_htiled);
        set {
            if (!m_locked && !m_deleted)
            {
                if (!ComparePropertyValue(value, htiled))
                {
                    if (inheritLayerSettings)
                    {
                        inheritLayerSettings = false;
                    }

                    SetConfigProperty(nameof(htiled), value, ref m_htiled);
                    Throw_OnChange(nameof(htiled));
                }
            }
        }
    }
    [DataMember]
    public bool vtiled {
        get => inheritLayerSettings && parentLayer != null ? parentLayer.vtiled : (bool)GetConfigProperty(nameof(vtiled), m_vtiled);
        set {
            if (!m_locked && !m_deleted)
            {
                if (!ComparePropertyValue(value, vtiled))
                {
                    if (inheritLayerSettings)
                    {
                        inheritLayerSettings = false;
                    }

                    SetConfigProperty(nameof(vtiled), value, ref m_vtiled);
                    Throw_OnChange(nameof(vtiled));
                }
            }
        }
    }
    [DataMember]
    public float hspeed {
        get => inheritLayerSettings && parentLayer != null ? parentLayer.hspeed : (float)GetConfigProperty(nameof(hspeed), m_hspeed);
        set {
            if (!m_locked && !m_deleted)
            {
                if (!ComparePropertyValue(value, hspeed))
                {
                    if (inheritLayerSettings)
                    {
                        inheritLayerSettings = false;
                    }

                    SetConfigProperty(nameof(hspeed), value, ref m_hspeed);
                    Throw_OnChange(nameof(hspeed));
                }
            }
        }
    }
    [DataMember]
    public float vspeed {
        get => inheritLayerSettings && parentLayer != null ? parentLayer.vspeed : (float)GetConfigProperty(nameof(vspeed), m_vspeed);
        set {
            if (!m_locked && !m_deleted)
            {
                if (!ComparePropertyValue(value, vspeed))
                {
                    if (inheritLayerSettings)
                    {
                        inheritLayerSettings = false;
                    }

                    SetConfigProperty(nameof(vspeed), value, ref m_vspeed);
                    Throw_OnChange(nameof(vspeed));
                }
            }
        }
    }
    [DataMember]
    public bool stretch {
        get => inheritLayerSettings && parentLayer != null ? parentLayer.stretch : (bool)GetConfigProperty(nameof(stretch), m_stretch);
        set {
            if (!m_locked && !m_deleted)
            {
                if (!ComparePropertyValue(value, stretch))
                {
                    if (inheritLayerSettings)
                    {
                        inheritLayerSettings = false;
                    }

                    SetConfigProperty(nameof(stretch), value, ref m_stretch);
                    Throw_OnChange(nameof(stretch));
                }
            }
        }
    }
    [DataMember]
    public new float animationFPS {
        // Three-way choice. Inheriting with a parent returns the parent's value. Otherwise, if the
        // speed is not user-defined and a sprite is attached, the sprite's sequenceSpeed is
        // returned, for example 30 even though m_animationFPS still holds 15. Only in the
        // remaining cases is the stored value returned.
        get => inheritLayerSettings && parentLayer != null ? parentLayer.animationFPS : !userdefined_animFPS && spriteView != null ? spriteView.sequenceSpeed : (float)GetConfigProperty(nameof(animationFPS), m_animationFPS);
        set {
            if (!m_locked && !m_deleted)
            {
                // While the sprite supplies the speed, the comparison is against the sprite's
                // value. Writing a number equal to it is ignored, and any other number is stored
                // but stays hidden until userdefined_animFPS becomes true.
                if (!ComparePropertyValue(value, animationFPS))
                {
                    if (inheritLayerSettings)
                    {
                        inheritLayerSettings = false;
                    }

                    SetConfigProperty(nameof(animationFPS), value, ref m_animationFPS);
                    Throw_OnChange(nameof(animationFPS));
                }
            }
        }
    }
    [DataMember]
    public eAnimSpeedType animationSpeedType {
        // Resolved with the same three-way rule as animationFPS, using the sprite's
        // sequencePlaybackSpeedType.
        get => inheritLayerSettings && parentLayer != null ? parentLayer.animationSpeedType : !userdefined_animFPS && spriteView != null ? spriteView.sequencePlaybackSpeedType : (eAnimSpeedType)GetConfigProperty(nameof(animationSpeedType), m_animationSpeedType);
        set {
            if (!m_locked && !m_deleted)
            {
                if (!ComparePropertyValue(value, animationSpeedType))
                {
                    if (inheritLayerSettings)
                    {
                        inheritLayerSettings = false;
                    }

                    SetConfigProperty(nameof(animationSpeedType), value, ref m_animationSpeedType);
                    Throw_OnChange(nameof(animationSpeedType));
                }
            }
        }
    }
    [DataMember]
    public bool userdefined_animFPS {
        // Can itself be inherited, so a child layer's choice between the sprite speed and its own
        // speed follows the parent while inheriting.
        get => inheritLayerSettings && parentLayer != null ? parentLayer.userdefined_animFPS : (bool)GetConfigProperty(nameof(userdefined_animFPS), m_userdefined_animFPS);
        set {
            if (!m_locked && !m_deleted)
            {
                if (!ComparePropertyValue(value, userdefined_animFPS))
                {
                    if (inheritLayerSettings)
                    {
                        inheritLayerSettings = false;
                    }

                    SetConfigProperty(nameof(userdefined_animFPS), value, ref m_userdefined_animFPS);
                    Throw_OnChange(nameof(userdefined_animFPS));

                    // Switching on copies the sprite's current speed and speed type into the
                    // stored values, so the visible speed does not jump. For example, with the
                    // sprite at 30 and the stored value at 15, the stored value becomes 30.
                    // Switching off stores nothing, because the getters now read the sprite;
                    // listeners are simply told the values changed.
                    if (userdefined_animFPS && spriteView != null)
                    {
                        animationFPS = spriteView.sequenceSpeed;
                        animationSpeedType = spriteView.sequencePlaybackSpeedType;
                    }
                    else if (!userdefined_animFPS)
                    {
                        Throw_OnChange(nameof(animationFPS));
                        Throw_OnChange(nameof(animationSpeedType));
                    }
                }
            }
        }
    }

    // Constructors
    public GMRBackgroundLayer_Model(GMRoom_View _ownerRoom) : base(_ownerRoom)
    {
        // Name and version are stamped before the defaults are applied.
        m_modelName = "GMRBackgroundLayer";
        m_mvcversion = LatestMVCVersion;

        // Set defaults
        colour = Colour.White;

        // Installs the spriteId/spriteView sync handler. m_linked stops Finalise from adding it a
        // second time.
        LinkProperties();
    }
    /// <summary>
    /// Same setup as the constructor above, for a model with a given id that is registered with the
    /// supplied model manager.
    /// </summary>
    public GMRBackgroundLayer_Model(Guid _id, ModelManager _pModelManager, GMRoom_View _ownerRoom) : base(_id, _pModelManager, _ownerRoom)
    {
        m_modelName = "GMRBackgroundLayer";
        m_mvcversion = LatestMVCVersion;

        // Set defaults
        colour = Colour.White;

        LinkProperties();
    }
    // Clone
    public GMRBackgroundLayer_Model(Guid _id, ModelManager _pModelManager, GMRBackgroundLayer_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
    {
        // Unlike the other constructors, it neither applies the white colour default nor calls
        // LinkProperties. Finalise adds the handler later when m_loaded is false.
        m_modelName = "GMRBackgroundLayer";
    }

    // Copy
    public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
    {
        // The base class copies its own state first, then each field here is assigned directly,
        // bypassing the locked/deleted guards, inheritance and the config store. An event is
        // raised only for fields that actually differed.
        base.Copy(_copyModel, _sendEvents);
        // Only spriteId is copied, not spriteView. A copied model's view is matched to the new id
        // only through the spriteId change event or a later Finalise.
        if (_copyModel is GMRBackgroundLayer_Model copyModel)
        {
            if (m_spriteId != copyModel.m_spriteId)
            {
                m_spriteId = copyModel.m_spriteId;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(spriteId));
                }
            }
            if (m_colour != copyModel.m_colour)
            {
                m_colour = copyModel.m_colour;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(colour));
                }
            }
            if (m_x != copyModel.m_x)
            {
                m_x = copyModel.m_x;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(x));
                }
            }
            if (m_y != copyModel.m_y)
            {
                m_y = copyModel.m_y;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(y));
                }
            }
            if (m_htiled != copyModel.m_htiled)
            {
                m_htiled = copyModel.m_htiled;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(htiled));
                }
            }
            if (m_vtiled != copyModel.m_vtiled)
            {
                m_vtiled = copyModel.m_vtiled;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(vtiled));
                }
            }
            if (m_hspeed != copyModel.m_hspeed)
            {
                m_hspeed = copyModel.m_hspeed;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(hspeed));
                }
            }
            if (m_vspeed != copyModel.m_vspeed)
            {
                m_vspeed = copyModel.m_vspeed;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(vspeed));
                }
            }
            if (m_stretch != copyModel.m_stretch)
            {
                m_stretch = copyModel.m_stretch;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(stretch));
                }
            }
            if (m_animationFPS != copyModel.m_animationFPS)
            {
                m_animationFPS = copyModel.m_animationFPS;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(animationFPS));
                }
            }
            if (m_animationSpeedType != copyModel.m_animationSpeedType)
            {
                m_animationSpeedType = copyModel.m_animationSpeedType;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(animationSpeedType));
                }
            }
            if (m_userdefined_animFPS != copyModel.m_userdefined_animFPS)
            {
                m_userdefined_animFPS = copyModel.m_userdefined_animFPS;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(userdefined_animFPS));
                }
            }
        }
    }
    public override void CopyParent(bool _sendEvents = true)
    {
        base.CopyParent(_sendEvents);
        // Does nothing unless a parent layer exists and inheritance is on. It then snapshots the
        // parent's values into this model's own fields, so they survive if inheritance is later
        // switched off.
        if (parentLayer != null && inheritLayerSettings)
        {
            // The sprite view is rewired here, unlike in Copy. Handlers move to the parent's
            // sprite so that its change and delete events reach this layer.
            if (m_spriteView != parentLayer.spriteView)
            {
                if (m_spriteView != null)
                {
                    m_spriteView.OnChange -= SpriteViewChanged;
                    m_spriteView.OnDelete -= spriteViewDeleted;
                }
                m_spriteView = parentLayer.spriteView;
                if (m_spriteView != null)
                {
                    m_spriteView.OnChange += SpriteViewChanged;
                    m_spriteView.OnDelete += spriteViewDeleted;
                }
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(spriteView));
                }
            }
            if (m_spriteId != parentLayer.spriteId)
            {
                m_spriteId = parentLayer.spriteId;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(spriteId));
                }
            }
            if (m_colour != parentLayer.colour)
            {
                m_colour = parentLayer.colour;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(colour));
                }
            }
            if (m_x != parentLayer.x)
            {
                m_x = parentLayer.x;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(x));
                }
            }
            if (m_y != parentLayer.y)
            {
                m_y = parentLayer.y;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(y));
                }
            }
            if (m_htiled != parentLayer.htiled)
            {
                m_htiled = parentLayer.htiled;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(htiled));
                }
            }
            if (m_vtiled != parentLayer.vtiled)
            {
                m_vtiled = parentLayer.vtiled;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(vtiled));
                }
            }
            if (m_hspeed != parentLayer.hspeed)
            {
                m_hspeed = parentLayer.hspeed;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(hspeed));
                }
            }
            if (m_vspeed != parentLayer.vspeed)
            {
                m_vspeed = parentLayer.vspeed;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(vspeed));
                }
            }
            if (m_stretch != parentLayer.stretch)
            {
                m_stretch = parentLayer.stretch;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(stretch));
                }
            }
            // Reads the parent's animationFPS getter, which may be the parent sprite's speed
            // rather than the parent's stored value.
            if (m_animationFPS != parentLayer.animationFPS)
            {
                m_animationFPS = parentLayer.animationFPS;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(animationFPS));
                }
            }
            if (m_animationSpeedType != parentLayer.animationSpeedType)
            {
                m_animationSpeedType = parentLayer.animationSpeedType;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(animationSpeedType));
                }
            }
            if (m_userdefined_animFPS != parentLayer.userdefined_animFPS)
            {
                m_userdefined_animFPS = parentLayer.userdefined_animFPS;
                if (_sendEvents)
                {
                    Throw_OnChange(nameof(userdefined_animFPS));
                }
            }
        }
    }
    // Overwrite with a model, stores the changes in the changeList
    internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
    {
        // Same field-by-field copy as Copy, but instead of raising events it appends one
        // ModelPropertyChange per field that differed, for the caller to handle. As in Copy,
        // spriteView is not changed.
        base.OverwriteWithModel(_copyModel, _changeList);
        if (_copyModel is GMRBackgroundLayer_Model copyModel)
        {
            if (m_spriteId != copyModel.m_spriteId)
            {
                m_spriteId = copyModel.m_spriteId;
                _changeList.Add(new ModelPropertyChange(this, nameof(spriteId)));
            }
            if (m_colour != copyModel.m_colour)
            {
                m_colour = copyModel.m_colour;
                _changeList.Add(new ModelPropertyChange(this, nameof(colour)));
            }
            if (m_x != copyModel.m_x)
            {
                m_x = copyModel.m_x;
                _changeList.Add(new ModelPropertyChange(this, nameof(x)));
            }
            if (m_y != copyModel.m_y)
            {
                m_y = copyModel.m_y;
                _changeList.Add(new ModelPropertyChange(this, nameof(y)));
            }
            if (m_htiled != copyModel.m_htiled)
            {
                m_htiled = copyModel.m_htiled;
                _changeList.Add(new ModelPropertyChange(this, nameof(htiled)));
            }
            if (m_vtiled != copyModel.m_vtiled)
            {
                m_vtiled = copyModel.m_vtiled;
                _changeList.Add(new ModelPropertyChange(this, nameof(vtiled)));
            }
            if (m_hspeed != copyModel.m_hspeed)
            {
                m_hspeed = copyModel.m_hspeed;
                _changeList.Add(new ModelPropertyChange(this, nameof(hspeed)));
            }
            if (m_vspeed != copyModel.m_vspeed)
            {
                m_vspeed = copyModel.m_vspeed;
                _changeList.Add(new ModelPropertyChange(this, nameof(vspeed)));
            }
            if (m_stretch != copyModel.m_stretch)
            {
                m_stretch = copyModel.m_stretch;
                _changeList.Add(new ModelPropertyChange(this, nameof(stretch)));
            }
            if (m_animationFPS != copyModel.m_animationFPS)
            {
                m_animationFPS = copyModel.m_animationFPS;
                _changeList.Add(new ModelPropertyChange(this, nameof(animationFPS)));
            }
            if (m_animationSpeedType != copyModel.m_animationSpeedType)
            {
                m_animationSpeedType = copyModel.m_animationSpeedType;
                _changeList.Add(new ModelPropertyChange(this, nameof(animationSpeedType)));
            }
            if (m_userdefined_animFPS != copyModel.m_userdefined_animFPS)
            {
                m_userdefined_animFPS = copyModel.m_userdefined_animFPS;
                _changeList.Add(new ModelPropertyChange(this, nameof(userdefined_animFPS)));
            }
        }
    }
    /// <summary>
    /// Contributes no sub-models of its own beyond those the base class reports.
    /// </summary>
    public override List<ModelBase> AllSubMVCModels() => base.AllSubMVCModels();
    protected override void CreateController()
    {
        // Called lazily from the controller accessor when m_controller is null.
        m_controller = CreateAccess(typeof(GMRBackgroundLayer_Controller));
    }

    protected override void CreateView()
    {
        // Called lazily from the view accessor when m_view is null.
        m_view = CreateAccess(typeof(GMRBackgroundLayer_View));
    }

    /// <summary>
    /// The reference-cleanup, config-collection and delta overrides below add nothing beyond the
    /// base class behaviour, because this model owns no sub-models or collections.
    /// </summary>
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
    /// Intentionally empty: there are no nested models to which config calls could be forwarded.
    /// </summary>
    protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
    {
    }

    /// <summary>
    /// Contributes no deltas, as there are no sub-models.
    /// </summary>
    protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
    {
    }

    public override void Finalise()
    {
        // Resolves the live view from the serialized id and attaches the handlers directly.
        // Because the spriteView setter is bypassed, loading does not set Dirty, reset the colour
        // to white or switch inheritance off.
        m_spriteView = ResourceManager.RetrieveResourceView<GMSprite_View>(spriteId);
        if (m_spriteView != null)
        {
            m_spriteView.OnChange += SpriteViewChanged;
            m_spriteView.OnDelete += spriteViewDeleted;
        }

        // LinkProperties is called here only when m_loaded is false; it registers the sync handler
        // only once, so a model that already has it from its constructor does not get it twice.
        if (!m_loaded)
        {
            LinkProperties();
        }

        // The base class finalises last, after the sprite view and the sync handler are in place.
        base.Finalise();
    }

    private bool m_linked;
    private void LinkProperties()
    {
        // Guard so that repeated calls, from a constructor and then from Finalise, register the
        // handler only once.
        if (m_linked) return;
        m_linked = true;
        OnChange += (_sender, _property) =>
                    {
                        // Skipped while inheriting, because the getters then return the parent's
                        // sprite values and writing them through the setters would switch
                        // inheritance off.
                        if (!inheritLayerSettings)
                        {
                            if (nameof(spriteId) == _property)
                            {
                                // An id change resolves the matching model and takes its view. An
                                // id with no model found gives a null view, which detaches the
                                // current sprite.
                                GMSprite_Model sprite = IDE.ms_ModelManager.FindObject<GMSprite_Model>(spriteId);
                                GMSprite_View newView = sprite == null ? null : sprite.view;
                                // These inequality checks end the round trip. Setting spriteView
                                // raises a spriteView change, which writes spriteId. That raises a
                                // spriteId change, whose lookup finds the same view and stops.
                                if (newView != spriteView)
                                {
                                    spriteView = newView;
                                }
                            }
                            else if (nameof(spriteView) == _property)
                            {
                                // A view change writes its id back, with Guid.Empty when the
                                // sprite is cleared.
                                Guid newId = spriteView == null ? Guid.Empty : spriteView.id;
                                if (newId != spriteId)
                                {
                                    spriteId = newId;
                                }
                            }
                        }
                    };
    }

    // Actions
    public new GMRBackgroundLayer_Model Clone() => (GMRBackgroundLayer_Model)base.Clone();
    /// <summary>
    /// Handler attached to the sprite view's OnChange. While the speed is not user-defined, changes
    /// to the sprite's speed or speed type are re-announced as this layer's own animationFPS or
    /// animationSpeedType and mark the layer dirty. Every change is then forwarded as a nested
    /// spriteView.&lt;property&gt; event.
    /// </summary>
    public void SpriteViewChanged(object _sender, string _property)
    {
        if (!userdefined_animFPS)
        {
            if (_property == nameof(GMSprite_Model.sequenceSpeed))
            {
                Dirty = true;
                Throw_OnChange(nameof(animationFPS));
            }
            if (_property == nameof(GMSprite_Model.sequencePlaybackSpeedType))
            {
                Dirty = true;
                Throw_OnChange(nameof(animationSpeedType));
            }
        }
        spriteViewChanged(_sender, _property);
    }

    // Serialisation Tweaks
    [OnSerializing]
    public void OnBackgroundLayerSerialize(StreamingContext context)
    {
        // Runs just before serialization, so the saved spriteId always matches the live view. A
        // cleared view saves Guid.Empty. The write goes through the setter, so it is skipped on a
        // locked or deleted model, and a change switches inheritance off.
        Guid id = spriteView == null ? Guid.Empty : spriteView.id;
        if (spriteId != id)
        {
            spriteId = id;
        }
    }
}
