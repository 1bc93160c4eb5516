/*
 * Exposes a sprite graphic item's settings through two wrappers over one GMRSpriteGraphic_Model
 * held in the inherited m_pObject. GMRSpriteGraphic_Controller offers inspectable read-write
 * properties. Each getter reads the model field directly. Each setter writes only while the model
 * is not locked, and most setters also need Validation.Validate to accept the value first.
 * GMRSpriteGraphic_View offers the same fields read-only and reads the same model, so a write made
 * through the controller shows up in the view at once. The controller reaches its view through the
 * model's view reference rather than holding one itself.
 */
using System;
using Newtonsoft.Json;
using System.ComponentModel;
using SolbeTec.Core;
using SolbeTec.Core.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// Setters in this class fail silently. A write that is rejected, or made while the model is
    /// locked, leaves the model unchanged and raises nothing, so a caller that needs to know must
    /// read the property back.
    /// </summary>
    [Inspectable("GMRSpriteGraphic", null, 1908, IsLocalised=false)]
    public class GMRSpriteGraphic_Controller : GMRItem_Controller
    {
        /// <summary>
        /// Typed access to the inherited model object. The as cast yields null when m_pObject holds
        /// another type, and every property below would then throw NullReferenceException on first
        /// access.
        /// </summary>
        private GMRSpriteGraphic_Model objectModel
        {
            get { return m_pObject as GMRSpriteGraphic_Model; }
        }

        /// <summary>
        /// Overrides the base member so the base class sees GMRSpriteGraphic_Model; the view class
        /// below returns the same type.
        /// </summary>
        internal override Type ModelType
        {
            get { return typeof(GMRSpriteGraphic_Model); }
        }

        /// <summary>
        /// Because of the as cast, this is null when the model's view is not a
        /// GMRSpriteGraphic_View. Otherwise it is the view object that exposes this same model
        /// read-only.
        /// </summary>
        public GMRSpriteGraphic_View view
        {
            get { return m_pObject.view as GMRSpriteGraphic_View; }
        }

        
		/// <summary>
		/// Returns the GMRItem_Controller type, not this class's own type, and does so for
		/// subclasses too.
		/// </summary>
		public System.Type parentType
        {
            get { return typeof(GMRItem_Controller); }
        }
		
        /// <summary>
        /// Returns this same object typed as GMRItem_Controller, so callers get base-level members
        /// without casting; no separate parent object is involved.
        /// </summary>
        public GMRItem_Controller parent
        {
            get { return this; }
        }

        

        

        /// <summary>
        /// Unlike most properties here, parentItem carries no frozen-check attributes and makes no
        /// Validation.Validate call. Its setter checks only the lock, so when the model is unlocked
        /// any value, null included, is passed straight to the model.
        /// </summary>
        [Inspectable("parentItem", "Inspector_Tooltip_parentItem", 1937, IsLocalised=false)]
		public GMRSpriteGraphic_View parentItem
        {
            get { return (objectModel.parentItem); }
            set
            {
                if (!objectModel.locked)
                {
					GMRSpriteGraphic_View propVal = value;

                    objectModel.parentItem = propVal;
                }
            }
        }

        
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("sprView", "Inspector_Tooltip_sprView", 1949, IsLocalised=false)]
		public GMSprite_View sprView
        {
            get { return (objectModel.sprView); }
            set
            {
                // The order of the && matters: when the model is locked, Validate is never called,
                // so none of its checks run. The PropertyInfo is looked up by name on the runtime
                // type at every set, so renaming the property without changing the string makes
                // GetProperty return null.
                if (!objectModel.locked && Validation.Validate<GMSprite_View>(value, this.GetType().GetProperty("sprView"), m_pObject, true))
                {
					GMSprite_View propVal = value;

                    objectModel.sprView = propVal;
                }
            }
        }

        

        /// <summary>
        /// spriteId is gated only by the lock, like parentItem, with no validation and no
        /// frozen-check attributes. It is a Guid kept beside sprView, and nothing in this class
        /// keeps the two in step.
        /// </summary>
        [Inspectable("spriteId", "Inspector_Tooltip_spriteId", 1959, IsLocalised=false)]
		public Guid spriteId
        {
            get { return (objectModel.spriteId); }
            set
            {
                if (!objectModel.locked)
                {
					Guid propVal = value;

                    objectModel.spriteId = propVal;
                }
            }
        }

        
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("headPosition", "Inspector_Tooltip_headPosition", 1971, IsLocalised=false)]
		public float headPosition
        {
            get { return (objectModel.headPosition); }
            set
            {
                // Example: with the model unlocked, setting headPosition to 0.5 stores 0.5 only if
                // Validate returns true. With the model locked, the same call returns with no
                // effect and headPosition keeps its old value.
                if (!objectModel.locked && Validation.Validate<float>(value, this.GetType().GetProperty("headPosition"), m_pObject, true))
                {
					float propVal = value;

                    objectModel.headPosition = propVal;
                }
            }
        }

        
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("colour", "Inspector_Tooltip_colour", 1983, IsLocalised=false)]
		public SolbeTec.Core.Utils.Colour colour
        {
            get { return (objectModel.colour); }
            set
            {
                if (!objectModel.locked && Validation.Validate<SolbeTec.Core.Utils.Colour>(value, this.GetType().GetProperty("colour"), m_pObject, true))
                {
					SolbeTec.Core.Utils.Colour propVal = value;

                    objectModel.colour = propVal;
                }
            }
        }

        
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("rotation", "Inspector_Tooltip_rotation", 1995, IsLocalised=false)]
		public float rotation
        {
            get { return (objectModel.rotation); }
            set
            {
                // rotation follows the same lock-then-validate gate, so an out-of-range or locked
                // write leaves the previous angle in the model.
                if (!objectModel.locked && Validation.Validate<float>(value, this.GetType().GetProperty("rotation"), m_pObject, true))
                {
					float propVal = value;

                    objectModel.rotation = propVal;
                }
            }
        }

        
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("scaleX", "Inspector_Tooltip_scaleX", 2007, IsLocalised=false)]
		public float scaleX
        {
            get { return (objectModel.scaleX); }
            set
            {
                // scaleX and scaleY are validated and stored separately, so setting one never
                // changes the other. A uniform scale needs two sets, and the first can succeed
                // while the second is rejected, leaving the two axes different.
                if (!objectModel.locked && Validation.Validate<float>(value, this.GetType().GetProperty("scaleX"), m_pObject, true))
                {
					float propVal = value;

                    objectModel.scaleX = propVal;
                }
            }
        }

        
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("scaleY", "Inspector_Tooltip_scaleY", 2019, IsLocalised=false)]
		public float scaleY
        {
            get { return (objectModel.scaleY); }
            set
            {
                if (!objectModel.locked && Validation.Validate<float>(value, this.GetType().GetProperty("scaleY"), m_pObject, true))
                {
					float propVal = value;

                    objectModel.scaleY = propVal;
                }
            }
        }

        
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("flipX", "Inspector_Tooltip_flipX", 2031, IsLocalised=false)]
		public bool flipX
        {
            get { return (objectModel.flipX); }
            set
            {
                // The flip flags are booleans stored apart from scaleX and scaleY; this class
                // never derives one from the other.
                if (!objectModel.locked && Validation.Validate<bool>(value, this.GetType().GetProperty("flipX"), m_pObject, true))
                {
					bool propVal = value;

                    objectModel.flipX = propVal;
                }
            }
        }

        
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("flipY", "Inspector_Tooltip_flipY", 2043, IsLocalised=false)]
		public bool flipY
        {
            get { return (objectModel.flipY); }
            set
            {
                if (!objectModel.locked && Validation.Validate<bool>(value, this.GetType().GetProperty("flipY"), m_pObject, true))
                {
					bool propVal = value;

                    objectModel.flipY = propVal;
                }
            }
        }

        
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("animationFPS", "Inspector_Tooltip_animationFPS", 2055, IsLocalised=false)]
		public float animationFPS
        {
            get { return (objectModel.animationFPS); }
            set
            {
                // animationFPS, animationSpeedType and userdefined_animFPS are each set on their
                // own here. This class does not recompute one when another changes, so any link
                // between them lives outside this controller.
                if (!objectModel.locked && Validation.Validate<float>(value, this.GetType().GetProperty("animationFPS"), m_pObject, true))
                {
					float propVal = value;

                    objectModel.animationFPS = propVal;
                }
            }
        }

        
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("animationSpeedType", "Inspector_Tooltip_animationSpeedType", 2067, IsLocalised=false)]
		public SolbeTec.MVCFormat.eAnimSpeedType animationSpeedType
        {
            get { return (objectModel.animationSpeedType); }
            set
            {
                if (!objectModel.locked && Validation.Validate<SolbeTec.MVCFormat.eAnimSpeedType>(value, this.GetType().GetProperty("animationSpeedType"), m_pObject, true))
                {
					SolbeTec.MVCFormat.eAnimSpeedType propVal = value;

                    objectModel.animationSpeedType = propVal;
                }
            }
        }

        
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("userdefined_animFPS", "Inspector_Tooltip_userdefined_animFPS", 2079, IsLocalised=false)]
		public bool userdefined_animFPS
        {
            get { return (objectModel.userdefined_animFPS); }
            set
            {
                // Validate is called with T as bool, the same as for the flip flags; every
                // validated setter passes true as its last argument.
                if (!objectModel.locked && Validation.Validate<bool>(value, this.GetType().GetProperty("userdefined_animFPS"), m_pObject, true))
                {
					bool propVal = value;

                    objectModel.userdefined_animFPS = propVal;
                }
            }
        }

        /// <summary>
        /// The model goes only to the base constructor. This class keeps no field of its own and
        /// reads everything back through m_pObject.
        /// </summary>
        public GMRSpriteGraphic_Controller(GMRSpriteGraphic_Model _model) : base(_model)
        {}

        /// <summary>
        /// Hides the base Clone rather than overriding it, so the typed result comes back only when
        /// Clone is called through a GMRSpriteGraphic_Controller reference. The explicit cast
        /// throws InvalidCastException if base.Clone returns another type.
        /// </summary>
        public new GMRSpriteGraphic_Controller Clone()
        {
            return (GMRSpriteGraphic_Controller)base.Clone();
        }
        /// <summary>
        /// Delegates straight to the model with no lock check, unlike the property setters, so at
        /// this level it is not stopped by the locked flag.
        /// </summary>
        public void CopyGraphicSettings(GMRItem_Controller _copyItem)
        {
            objectModel.CopyGraphicSettings(_copyItem);
        }

    }

    /// <summary>
    /// Read-only counterpart over the same model. It has no setters, so edits must go through the
    /// controller, and every getter returns the model's current value.
    /// </summary>
    public class GMRSpriteGraphic_View : GMRItem_View
    {
        /// <summary>
        /// Same as cast as in the controller: if m_pObject is another type, this is null and each
        /// getter below throws NullReferenceException.
        /// </summary>
        private GMRSpriteGraphic_Model objectModel
        {
            get { return m_pObject as GMRSpriteGraphic_Model; }
        }

        internal override Type ModelType
        {
            get { return typeof(GMRSpriteGraphic_Model); }
        }

        /// <summary>
        /// Fixed to GMRItem_View, mirroring the controller's parentType; parent below likewise
        /// returns this object typed as its base.
        /// </summary>
        public System.Type parentType
        {
            get { return typeof(GMRItem_View); }
        }
        public GMRItem_View parent
        {
            get { return this; }
        }

        /// <summary>
        /// Returns a GMRSpriteGraphic_View, the same type the controller exposes, so both wrappers
        /// hand out the parent as a view.
        /// </summary>
        public GMRSpriteGraphic_View parentItem
        {
            get { return (objectModel.parentItem); }
        }

        public GMSprite_View sprView
        {
            get { return (objectModel.sprView); }
        }

        /// <summary>
        /// The Guid and sprView below are read independently from the model, so they can disagree
        /// if the controller set only one of them.
        /// </summary>
        public Guid spriteId
        {
            get { return (objectModel.spriteId); }
        }

        public float headPosition
        {
            get { return (objectModel.headPosition); }
        }

        public SolbeTec.Core.Utils.Colour colour
        {
            get { return (objectModel.colour); }
        }

        public float rotation
        {
            get { return (objectModel.rotation); }
        }

        public float scaleX
        {
            get { return (objectModel.scaleX); }
        }

        public float scaleY
        {
            get { return (objectModel.scaleY); }
        }

        public bool flipX
        {
            get { return (objectModel.flipX); }
        }

        public bool flipY
        {
            get { return (objectModel.flipY); }
        }

        public float animationFPS
        {
            get { return (objectModel.animationFPS); }
        }

        public SolbeTec.MVCFormat.eAnimSpeedType animationSpeedType
        {
            get { return (objectModel.animationSpeedType); }
        }

        public bool userdefined_animFPS
        {
            get { return (objectModel.userdefined_animFPS); }
        }

        /// <summary>
        /// Like the controller, this passes the model only to the base constructor and adds no
        /// state.
        /// </summary>
        public GMRSpriteGraphic_View(GMRSpriteGraphic_Model _model) : base(_model)
        {}

        /// <summary>
        /// Also hides the base Clone; the cast throws InvalidCastException if base.Clone does not
        /// return a GMRSpriteGraphic_View.
        /// </summary>
        public new GMRSpriteGraphic_View Clone()
        {
            return (GMRSpriteGraphic_View)base.Clone();
        }

    }

}
