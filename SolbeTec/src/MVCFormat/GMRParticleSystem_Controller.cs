/*
 * Exposes a particle-system room item to the inspector by passing each property through to the
 * GMRParticleSystem_Model held in m_pObject. Reads go straight to the model. Writes first check
 * the model's locked flag. For every property except parentItem, a write must also pass
 * Validation.Validate on the reflected property before the value is stored, so a rejected edit
 * leaves the model unchanged and the setter does not throw. Clone and CopyGraphicSettings hand
 * their work to the base class and the model.
 */
using System;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
    /// <summary>
    /// Registers the class with the inspector with no tooltip key and a display name that is not
    /// localised; each property below carries its own Inspectable entry in the same form.
    /// </summary>
    [Inspectable("GMRParticleSystem", null, 4239, IsLocalised = false)]
    public class GMRParticleSystem_Controller : GMRItem_Controller
    {
        #region Fields

        /// <summary>
        /// The `as` cast yields null when m_pObject holds another model type, and every property
        /// below would then throw NullReferenceException on first access. The constructor accepts
        /// only GMRParticleSystem_Model, which keeps the cast valid as long as that argument is
        /// what ends up in m_pObject.
        /// </summary>
        private GMRParticleSystem_Model objectModel { get { return m_pObject as GMRParticleSystem_Model; } }

        #endregion

        #region Properties
        internal override Type ModelType { get { return typeof(GMRParticleSystem_Model); } }
        /// <summary>
        /// Null when the model's view is not a GMRParticleSystem_View, because of the `as` cast.
        /// </summary>
        public GMRParticleSystem_View view { get { return m_pObject.view as GMRParticleSystem_View; } }
		/// <summary>
		/// parentType reports the base controller type, not this runtime type, while parent returns
		/// this same instance.
		/// </summary>
		public Type parentType { get { return typeof(GMRItem_Controller); } }
        public GMRItem_Controller parent { get { return this; } }

        /// <summary>
        /// Unlike the properties below, parentItem is guarded only by the locked flag: it has no
        /// Validate call and no frozen-check attributes.
        /// </summary>
        [Inspectable("parentItem", "Inspector_Tooltip_parentItem", 4268, IsLocalised = false)]
        public GMRParticleSystem_View parentItem { get { return objectModel.parentItem; } set { if(!objectModel.locked) objectModel.parentItem = value; } }
        /// <summary>
        /// Every setter from here on follows this pattern. The &amp;&amp; short-circuits, so
        /// Validate is never reached on a locked model. GetProperty looks the property up by its
        /// string name, so renaming a property without updating that string makes GetProperty
        /// return null for the validator.
        /// </summary>
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("timeOffset", "Inspector_Tooltip_timeOffset", 4280, IsLocalised = false)]
        public float timeOffset { get { return objectModel.timeOffset; } set { if(!objectModel.locked && Validation.Validate(value, GetType().GetProperty("timeOffset"), m_pObject, true)) objectModel.timeOffset = value; } }
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("automaticUpdate", "Inspector_Tooltip_automaticUpdate", 4292, IsLocalised = false)]
        public bool automaticUpdate { get { return objectModel.automaticUpdate; } set { if(!objectModel.locked && Validation.Validate(value, GetType().GetProperty("automaticUpdate"), m_pObject, true)) objectModel.automaticUpdate = value; } }
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("automaticDraw", "Inspector_Tooltip_automaticDraw", 4304, IsLocalised = false)]
        public bool automaticDraw { get { return objectModel.automaticDraw; } set { if(!objectModel.locked && Validation.Validate(value, GetType().GetProperty("automaticDraw"), m_pObject, true)) objectModel.automaticDraw = value; } }
        /// <summary>
        /// The colour value is stored exactly as given once the lock and validation gate passes.
        /// </summary>
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("colour", "Inspector_Tooltip_colour", 4316, IsLocalised = false)]
        public Colour colour { get { return objectModel.colour; } set { if(!objectModel.locked && Validation.Validate(value, GetType().GetProperty("colour"), m_pObject, true)) objectModel.colour = value; } }
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("rotation", "Inspector_Tooltip_rotation", 4328, IsLocalised = false)]
        public float rotation { get { return objectModel.rotation; } set { if(!objectModel.locked && Validation.Validate(value, GetType().GetProperty("rotation"), m_pObject, true)) objectModel.rotation = value; } }
        /// <summary>
        /// scaleX and scaleY are stored independently, and nothing here checks for zero or negative
        /// values, so any range limit comes only from Validate.
        /// </summary>
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("scaleX", "Inspector_Tooltip_scaleX", 4340, IsLocalised = false)]
        public float scaleX { get { return objectModel.scaleX; } set { if(!objectModel.locked && Validation.Validate(value, GetType().GetProperty("scaleX"), m_pObject, true)) objectModel.scaleX = value; } }
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("scaleY", "Inspector_Tooltip_scaleY", 4352, IsLocalised = false)]
        public float scaleY { get { return objectModel.scaleY; } set { if(!objectModel.locked && Validation.Validate(value, GetType().GetProperty("scaleY"), m_pObject, true)) objectModel.scaleY = value; } }
        /// <summary>
        /// The flip flags are separate booleans and do not alter scaleX or scaleY.
        /// </summary>
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("flipX", "Inspector_Tooltip_flipX", 4364, IsLocalised = false)]
        public bool flipX { get { return objectModel.flipX; } set { if(!objectModel.locked && Validation.Validate(value, GetType().GetProperty("flipX"), m_pObject, true)) objectModel.flipX = value; } }
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("flipY", "Inspector_Tooltip_flipY", 4376, IsLocalised = false)]
        public bool flipY { get { return objectModel.flipY; } set { if(!objectModel.locked && Validation.Validate(value, GetType().GetProperty("flipY"), m_pObject, true)) objectModel.flipY = value; } }
        /// <summary>
        /// animationFPS and userdefined_animFPS are set separately; changing one leaves the other
        /// as it was.
        /// </summary>
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("animationFPS", "Inspector_Tooltip_animationFPS", 4388, IsLocalised = false)]
        public float animationFPS { get { return objectModel.animationFPS; } set { if(!objectModel.locked && Validation.Validate(value, GetType().GetProperty("animationFPS"), m_pObject, true)) objectModel.animationFPS = value; } }
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
        [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
        [Inspectable("userdefined_animFPS", "Inspector_Tooltip_userdefined_animFPS", 4400, IsLocalised = false)]
        public bool userdefined_animFPS { get { return objectModel.userdefined_animFPS; } set { if(!objectModel.locked && Validation.Validate(value, GetType().GetProperty("userdefined_animFPS"), m_pObject, true)) objectModel.userdefined_animFPS = value; } }
        #endregion

        /// <summary>
        /// Taking the typed model here is what keeps the objectModel and view casts meaningful for
        /// this controller.
        /// </summary>
        public GMRParticleSystem_Controller(GMRParticleSystem_Model _model) : base(_model)
        {
        }

        /// <summary>
        /// This hides the base Clone for calls made through this type. The cast throws
        /// InvalidCastException if base.Clone returns anything other than a
        /// GMRParticleSystem_Controller.
        /// </summary>
        public GMRParticleSystem_Controller Clone()
        {
            return (GMRParticleSystem_Controller)base.Clone();
        }

        /// <summary>
        /// Passes straight to the model with no locked check, unlike the property setters, so it
        /// can change settings on a locked item.
        /// </summary>
        public void CopyGraphicSettings(GMRItem_Controller _copyItem)
        {
            objectModel.CopyGraphicSettings(_copyItem);
        }
    }
}
