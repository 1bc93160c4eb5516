/*
 * Exposes one room sequence graphic item's settings through two wrappers over the same underlying
 * model object: an editable controller and a read-only view. Both reach the model by casting the
 * inherited m_pObject to GMRSequenceGraphic_Model, so every property reads or writes that shared
 * object and neither wrapper keeps a copy of its own. Controller setters first check the model's
 * locked flag and, for most properties, then pass the new value with the property's reflected
 * metadata to Validation.Validate; when either check fails the setter simply skips the assignment.
 * The view only forwards getters, and the controller's view property returns the view object
 * attached to the same model.
 */
using System;
using System.ComponentModel;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// Sequence Graphic Item
    /// </summary>
    [Inspectable("GMRSequenceGraphic", null, IsLocalised = false)]
    public class GMRSequenceGraphic_Controller : GMRItem_Controller
    {

        /// <summary>
        /// Every accessor in this controller goes through this cast; because it uses "as", a model
        /// of another type yields null and the next member access throws NullReferenceException.
        /// </summary>
        private GMRSequenceGraphic_Model objectModel { get { return m_pObject as GMRSequenceGraphic_Model; } }

        /// <summary>
        /// Reports the same model type that objectModel casts to, so the two must be kept in step
        /// if the model type changes.
        /// </summary>
        internal override System.Type ModelType { get { return typeof(GMRSequenceGraphic_Model); } }

        /// <summary>
        /// Reads the view stored on the model and casts it; the result is null if that view is not
        /// a GMRSequenceGraphic_View.
        /// </summary>
        public GMRSequenceGraphic_View view { get { return m_pObject.view as GMRSequenceGraphic_View; } }

        /// <summary>
        /// parentType names the base controller type, while parent returns this same instance typed
        /// as the base, not a separate parent object.
        /// </summary>
        public System.Type parentType { get { return typeof(GMRItem_Controller); } }
        public GMRItem_Controller parent { get { return this; } }

        /// <summary>
        /// Parent Item View.
        /// </summary>
        [Inspectable("parentItem", "Inspector_Tooltip_parentItem", IsLocalised = false)]
        public new GMRSequenceGraphic_View parentItem
        {
            // Because the property is declared with "new", code holding a GMRItem_Controller
            // reference reaches the base member instead of this one.
            get
            {
                return objectModel.parentItem;
            }
            set
            {
                // Unlike most setters here, this one checks only the locked flag and skips
                // Validate, and it carries no frozen-check attributes.
                if (!objectModel.locked)
                {
                    objectModel.parentItem = value;
                }
            }
        }
        
        /// <summary>
        /// Sequence Resource View.
        /// </summary>
        [Inspectable("sequenceView", "Inspector_Tooltip_sequenceView", IsLocalised = false)]        
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        public GMSequence_View sequenceView
        {
            get
            {
        	return objectModel.sequenceView;
            }
            set 
            {
                // The && short-circuits, so Validate is never called for a locked item. The string
                // passed to GetProperty must match the property name exactly, or the lookup
                // returns null instead of this property's attributes.
                if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("sequenceView"), m_pObject) )
                {
                    objectModel.sequenceView = value;
                }
            }
        }
        
        /// <summary>
        /// Sequence Resource ID.
        /// </summary>
        [Inspectable("sequenceId", "Inspector_Tooltip_sequenceId", IsLocalised = false)]
        public Guid sequenceId
        {
            get
            {
        	return objectModel.sequenceId;
            }
            set 
            {
                // Only the locked flag is checked here, with no Validate call; this setter writes
                // sequenceId alone and does not touch sequenceView in this code.
                if (!objectModel.locked )
                {
                    objectModel.sequenceId = value;
                }
            }
        }
        
        /// <summary>
        /// Head Position of the animation.
        /// </summary>
        [Inspectable("headPosition", "Inspector_Tooltip_headPosition", IsLocalised = false)]        
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        public int headPosition
        {
            get
            {
        	return objectModel.headPosition;
            }
            set 
            {
                // Same pattern as the other validated setters: locked check first, then Validate
                // with this property's reflected attributes, then the write.
                if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("headPosition"), m_pObject) )
                {
                    objectModel.headPosition = value;
                }
            }
        }
        
        /// <summary>
        /// Colour/Tint the instance.
        /// </summary>
        [Inspectable("colour", "Inspector_Tooltip_colour", IsLocalised = false)]        
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        public Colour colour
        {
            get
            {
        	return objectModel.colour;
            }
            set 
            {
                if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("colour"), m_pObject) )
                {
                    objectModel.colour = value;
                }
            }
        }
        
        /// <summary>
        /// The setter itself applies no range check or normalisation to the angle; any limit comes
        /// from Validate or the model.
        /// </summary>
        [Inspectable("rotation", "Inspector_Tooltip_rotation", IsLocalised = false)]        
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        public float rotation
        {
            get
            {
        	return objectModel.rotation;
            }
            set 
            {
                // A value such as 450 is passed through to the model unchanged by this controller.
                if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("rotation"), m_pObject) )
                {
                    objectModel.rotation = value;
                }
            }
        }
        
        /// <summary>
        /// The x-axis scale of the instance.
        /// </summary>
        [Inspectable("scaleX", "Inspector_Tooltip_scaleX", IsLocalised = false)]        
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        public float scaleX
        {
            get
            {
        	return objectModel.scaleX;
            }
            set 
            {
                // Zero or negative scales are not rejected by this setter; they reach the model
                // unless Validate refuses them.
                if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("scaleX"), m_pObject) )
                {
                    objectModel.scaleX = value;
                }
            }
        }
        
        /// <summary>
        /// This y-axis scalse of the instance.
        /// </summary>
        [Inspectable("scaleY", "Inspector_Tooltip_scaleY", IsLocalised = false)]        
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        public float scaleY
        {
            get
            {
        	return objectModel.scaleY;
            }
            set 
            {
                if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("scaleY"), m_pObject) )
                {
                    objectModel.scaleY = value;
                }
            }
        }
        
        /// <summary>
        /// The flip flags go through Validate as well, so the frozen checks declared in the
        /// attributes apply to boolean toggles too.
        /// </summary>
        [Inspectable("flipX", "Inspector_Tooltip_flipX", IsLocalised = false)]        
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        public bool flipX
        {
            get
            {
        	return objectModel.flipX;
            }
            set 
            {
                if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("flipX"), m_pObject) )
                {
                    objectModel.flipX = value;
                }
            }
        }
        
        [Inspectable("flipY", "Inspector_Tooltip_flipY", IsLocalised = false)]        
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        public bool flipY
        {
            get
            {
        	return objectModel.flipY;
            }
            set 
            {
                if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("flipY"), m_pObject) )
                {
                    objectModel.flipY = value;
                }
            }
        }

        /// <summary>
        /// The playback speed of the animation.
        /// </summary>
        [Inspectable("animationFPS", "Inspector_Tooltip_animationFPS", IsLocalised = false)]
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        public float animationFPS
        {
            get
            {
                return objectModel.animationFPS;
            }
            set
            {
                // Writing a speed here does not set userdefined_animFPS; a caller that wants its
                // own speed to take effect has to set both properties.
                if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("animationFPS"), m_pObject))
                {
                    objectModel.animationFPS = value;
                }
            }
        }

        /// <summary>
        /// Tells us if the user has chosen to use their own animFPS, or to use the sequence's recorded value.
        /// </summary>
        [Inspectable("userdefined_animFPS", "Inspector_Tooltip_userdefined_animFPS", IsLocalised = false)]
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        public bool userdefined_animFPS
        {
            get
            {
                return objectModel.userdefined_animFPS;
            }
            set
            {
                // This flag is stored independently of animationFPS; changing it leaves the stored
                // speed as it was.
                if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("userdefined_animFPS"), m_pObject))
                {
                    objectModel.userdefined_animFPS = value;
                }
            }
        }

        /// <summary>
        /// All accessors reach the model through m_pObject, so the model passed here is the object
        /// this controller reads and edits.
        /// </summary>
        public GMRSequenceGraphic_Controller(GMRSequenceGraphic_Model _model) : base(_model)
        {
        }

        /// <summary>
        /// Calls the base clone and casts the result; the cast throws InvalidCastException if the
        /// base returns an object of another type.
        /// </summary>
        public GMRSequenceGraphic_Controller Clone()
        {
            return (GMRSequenceGraphic_Controller)base.Clone();
        }

        public void CopyGraphicSettings(GMRItem_Controller _copyItem)
        {
            // Delegates to the model without the locked check that the property setters perform,
            // so it can change a locked item's settings.
            objectModel.CopyGraphicSettings(_copyItem);
        }
    }

    /// <summary>
    /// View structure that wraps GMRSequenceGraphic_Model, passed from Model to Controller.
    /// A read-only wrapper.
    /// </summary>
    public class GMRSequenceGraphic_View : GMRItem_View
    {
        /// <summary>
        /// Same cast as the controller's; a model of another type makes every getter below throw
        /// NullReferenceException.
        /// </summary>
        private GMRSequenceGraphic_Model objectModel { get { return m_pObject as GMRSequenceGraphic_Model; } }

        /// <summary>
        /// Must match the controller's ModelType so both wrappers accept the same model.
        /// </summary>
        internal override System.Type ModelType { get { return typeof(GMRSequenceGraphic_Model); } }

        /// <summary>
        /// parent returns this view itself typed as GMRItem_View, mirroring the controller's parent
        /// property.
        /// </summary>
        public System.Type parentType { get { return typeof(GMRItem_View); } }
        public GMRItem_View parent { get { return this; } }

        /// <summary>
        /// Parent Item View.
        /// </summary>
        public new GMRSequenceGraphic_View parentItem
        {
            // Hides the base parentItem with "new", so callers using a GMRItem_View reference get
            // the base member instead.
            get
            {
                return objectModel.parentItem;
            }
        }

        /// <summary>
        /// Sequence Resource View.
        /// </summary>
        public GMSequence_View sequenceView
        {
            // The view exposes getters only; changes must go through the controller, which applies
            // the locked and validation checks.
            get
            {
        	return objectModel.sequenceView;
            }
        }
        
        /// <summary>
        /// Sequence Resource ID.
        /// </summary>
        public Guid sequenceId
        {
            get
            {
        	// Returns the stored id directly; it is a separate stored value from sequenceView, so
        	// the two are read independently.
        	return objectModel.sequenceId;
            }
        }
        
        /// <summary>
        /// Head Position of the animation.
        /// </summary>
        public int headPosition
        {
            get
            {
        	return objectModel.headPosition;
            }
        }
        /// <summary>
        /// Returns whatever the model holds for the tint; this wrapper neither copies nor alters
        /// it.
        /// </summary>
        public Colour colour
        {
            get
            {
        	return objectModel.colour;
            }
        }
        public float rotation
        {
            get
            {
        	// Reads the rotation exactly as the controller stored it, with no wrapping of the
        	// angle.
        	return objectModel.rotation;
            }
        }
        public float scaleX
        {
            get
            {
        	return objectModel.scaleX;
            }
        }
        public float scaleY
        {
            get
            {
        	return objectModel.scaleY;
            }
        }
        public bool flipX
        {
            get
            {
        	return objectModel.flipX;
            }
        }
        public bool flipY
        {
            get
            {
        	return objectModel.flipY;
            }
        }
        /// <summary>
        /// Animation FPS.
        /// </summary>
        public float animationFPS
        {
            get
            {
                // Reports the stored speed even when userdefined_animFPS is false; callers decide
                // which speed applies by checking that flag.
                return objectModel.animationFPS;
            }
        }

        /// <summary>
        /// Returns if user ever manually speed animFPS value.
        /// </summary>
        public bool userdefined_animFPS
        {
            get
            {
                // True only if the model's flag was set, which the controller does through its own
                // setter.
                return objectModel.userdefined_animFPS;
            }
        }

        /// <summary>
        /// The model passed here becomes the object every getter reads, the same one a controller
        /// may be editing.
        /// </summary>
        public GMRSequenceGraphic_View(GMRSequenceGraphic_Model _model) : base(_model)
        {
        }

        public GMRSequenceGraphic_View Clone()
        {
            // Calls the base clone and casts it; the cast throws InvalidCastException if the base
            // returns another type.
            return (GMRSequenceGraphic_View)base.Clone();
        }
    }
}
