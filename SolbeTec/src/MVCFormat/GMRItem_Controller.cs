/*
 * Wraps a GMRItem_Model so its item settings (frozen, ignore, name, parent item, inherit flag and
 * x/y position) can be read and edited through the inspector. Every getter reads straight from the
 * model. Most setters first refuse the change when the model is locked, then call
 * Validation.Validate with the new value, this property's PropertyInfo and the model, and write to
 * the model only if that returns true. parentItem is the exception and skips validation. A
 * rejected or locked write is dropped silently, with no exception and no return value.
 */
using System;

using SolbeTec.Resources;
using SolbeTec.Core;
using SolbeTec.MVC;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
    #region ControllerClass

    [Inspectable("GMRItem", IsLocalised = false)]
    public class GMRItem_Controller : ControllerBase
    {
        #region PrivateVariables

        /// <summary>
        /// Uses `as`, so if m_pObject is not a GMRItem_Model this returns null, and every property
        /// and method below then throws NullReferenceException.
        /// </summary>
        private GMRItem_Model objectModel
        {
            // set up the local objectModel to point to the one in the ModelBase class with the correct conversion
            get { return m_pObject as GMRItem_Model; }
        }

        #endregion

        #region ConstructorDestructor

        /// <param name="_model">Pass in a new'ed up model which this controller will take ownership of</param>
        public GMRItem_Controller(GMRItem_Model _model) : base(_model)
        {
            
        }

        #endregion

        #region Properties

        // the controller's type of its associated partner model
        internal override Type ModelType
        {
            get
            {
                // Names the model type this controller pairs with. It matches the constructor's
                // parameter type.
                return typeof(GMRItem_Model);
            }
        }

        // get the view from the model without having to explicitly cast it
        public GMRItem_View view
        {
            // Also uses `as`: this yields null when the model's view is not a GMRItem_View.
            get { return m_pObject.view as GMRItem_View; }
        }

        // get the parent type from the ModelVariableListView
        public Type parentType
        {
            // Reports the base type ControllerBase, not GMRItem_Controller, even though parent
            // returns this instance.
            get { return typeof(ControllerBase); }
        }

        // get the parent object from the ModelVariableListView
        public ControllerBase parent
        {
            get { return this; } // just return self until we get the correct base type
        }

        #endregion
        #region IsSerializable
        
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm" )]
	    [Inspectable("frozen", "Inspector_Tooltip_frozen", IsLocalised = false)]
        public bool frozen
        {
            get { return objectModel.frozen;}
            // Checks locked before Validate, so a locked model never reaches validation. The
            // string passed to GetProperty must match the property name exactly: after a rename it
            // would pass a null PropertyInfo. For example, with locked true, setting frozen to
            // true leaves the model's value unchanged.
            set { if(!objectModel.locked && Validation.Validate<Boolean>(value, this.GetType().GetProperty("frozen"), m_pObject, true)) objectModel.frozen = value;}
        }


        /// <summary>
        /// Unlike frozen, this property also carries LocalisedRoomItemFrozenCheck alongside the
        /// owner-layer check.
        /// </summary>
        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm" )]
	    [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm" )]
	    [Inspectable("ignore", "Inspector_Tooltip_ignore", IsLocalised = false)]
        public bool ignore
        {
            get { return objectModel.ignore;}
            set { if(!objectModel.locked && Validation.Validate<Boolean>(value, this.GetType().GetProperty("ignore"), m_pObject, true)) objectModel.ignore = value;}
        }


        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm" )]
	    [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm" )]
	    [LocalisedUniqueResourceName(LocaliseErrorMessage = "Validate_UniqueName")]
        [Inspectable("name", "Inspector_Tooltip_name", IsLocalised = false)]
	
	    public string name
	    {
            get { return objectModel.name;}
            // Only this property carries LocalisedUniqueResourceName. The value is validated as
            // String and written unchanged when validation passes.
            set { if(!objectModel.locked && Validation.Validate<String>(value, this.GetType().GetProperty("name"), m_pObject, true)) objectModel.name = value;}
        }


        [Inspectable("parentItem", "Inspector_Tooltip_parentItem", IsLocalised = false)]
	    public GMRItem_View parentItem
	    {
            get { return objectModel.parentItem;}
            // Has no Validate call and no check attributes: any view, including null, is stored as
            // long as the model is unlocked.
            set { if(!objectModel.locked)objectModel.parentItem = value; }
        }


        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm" )]
	    [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm" )]
	    [Inspectable("inheritItemSettings", "Inspector_Tooltip_inheritItemSettings", IsLocalised = false)]
        public bool inheritItemSettings
        {
            get { return objectModel.inheritItemSettings;}
            // Same lock-then-validate pattern, validated as Boolean.
            set { if(!objectModel.locked && Validation.Validate<Boolean>(value, this.GetType().GetProperty("inheritItemSettings"), m_pObject, true)) objectModel.inheritItemSettings = value;}
        }


        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm" )]
	    [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm" )]
        [Inspectable("x", "Inspector_Tooltip_x", IsLocalised = false)]
        public float x
        {
            get { return objectModel.x;}
            // Validated as float. x and y are separate properties, so moving both coordinates
            // takes two validated writes, and one can succeed while the other is rejected.
            set { if(!objectModel.locked && Validation.Validate<float>(value, this.GetType().GetProperty("x"), m_pObject, true)) objectModel.x = value;}
        }


        [LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm" )]
	    [LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm" )]
        [Inspectable("y", "Inspector_Tooltip_y", IsLocalised = false)]
        public float y
        {
            get { return objectModel.y;}
            set { if(!objectModel.locked && Validation.Validate<float>(value, this.GetType().GetProperty("y"), m_pObject, true)) objectModel.y = value;}
        }
	    #endregion

        #region PublicMethods

        // override of the Clone method to explicitly cast the clone returned
        public new GMRItem_Controller Clone()
        {
            // `new` hides the base Clone rather than overriding it: a call made through a
            // ControllerBase reference runs the base version and gets no cast. The cast throws
            // InvalidCastException if the base returns another type.
            return (GMRItem_Controller)base.Clone();
        }

        public string RootParentItemInfo()
        {
            // Passes straight to the model, with no lock check or validation.
            return objectModel.RootParentItemInfo();
        }

        public GMRLayer_View OwnerLayer()
        {
            // Returns the model's owner layer view unchanged.
            return objectModel.OwnerLayer();
        }

        public bool CanEdit()
        {
            // Read-only query forwarded to the model. The setters above test locked directly and
            // do not call this method.
            return objectModel.CanEdit();
        }


        #endregion
    }

    #endregion
}
