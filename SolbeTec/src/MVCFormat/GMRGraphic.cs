/*
 * Exposes the data of one graphic room item through two wrappers: a controller that can read and
 * write it, and a view that can only read it. Each wrapper finds its model by casting the
 * inherited m_pObject field to GMRGraphic_Model, so each property here passes straight through to
 * a model field. Controller setters write only while the model's locked flag is false. Most
 * setters also need Validation.Validate to accept the value for the named property before writing.
 * The controller's view property returns the model's own view object, and Clone on each type casts
 * the base clone back to the subclass.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	[Inspectable("GMRGraphic", IsLocalised = false)]
	public class GMRGraphic_Controller : GMRItem_Controller
	{
		#region objectModel

		/// <summary>
		/// Uses an 'as' cast, so if m_pObject holds some other model type this is null and every
		/// property below throws NullReferenceException on first use.
		/// </summary>
		private new GMRGraphic_Model objectModel
		{
			get { return m_pObject as GMRGraphic_Model; }
		}

		/// <summary>
		/// Reports GMRGraphic_Model as the model type this controller wraps, overriding the base
		/// class's answer.
		/// </summary>
		internal override Type ModelType
		{
			get
			{
				return typeof(GMRGraphic_Model);
			}
		}

		#endregion objectModel

		#region view

		/// <summary>
		/// Hides the base view property; yields null when the model's view is not a
		/// GMRGraphic_View.
		/// </summary>
		public new GMRGraphic_View view
		{
			get
			{
				return m_pObject.view as GMRGraphic_View;
			}
		}

		#endregion view

		#region parentType

		/// <summary>
		/// Always reports the base controller type rather than anything computed from the instance.
		/// </summary>
		public Type parentType
		{
			get
			{
				return typeof(GMRItem_Controller);
			}
		}

		/// <summary>
		/// Returns this same instance typed as the base controller, not a separate parent object.
		/// </summary>
		public GMRItem_Controller parent
		{
			get { return this; }
		}

		#endregion parentType

		#region parentItem

		/// <summary>
		/// Unlike sprView and the size, texture and colour properties, this setter checks only the
		/// lock and never calls Validation, and it carries no frozen-check attributes.
		/// </summary>
		[Inspectable("parentItem", "Inspector_Tooltip_parentItem", IsLocalised = false)]
		public GMRGraphic_View parentItem
		{
			set
			{
				if (!objectModel.locked)
				{
					objectModel.parentItem = value;
				}
			}
			get
			{
				return objectModel.parentItem;
			}
		}

		#endregion parentItem

		#region sprView

		[LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
		[LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
		[Inspectable("sprView", "Inspector_Tooltip_sprView", IsLocalised = false)]
		public GMSprite_View sprView
		{
			set
			{
				// The lock test and validation must both pass; if either fails the new value is
				// silently dropped with no exception. The PropertyInfo is looked up by its string
				// name on the runtime type, so renaming the property without changing the string
				// hands Validate a null.
				if (!objectModel.locked && Validation.Validate<GMSprite_View>(value, GetType().GetProperty("sprView"), m_pObject, true))
				{
					objectModel.sprView = value;
				}
			}
			get
			{
				return objectModel.sprView;
			}
		}

		#endregion sprView

		#region spriteId

		[Inspectable("spriteId", "Inspector_Tooltip_spriteId", IsLocalised = false)]
		public Guid spriteId
		{
			// Only the lock is checked here, and setting spriteId does not change sprView, which
			// is stored in its own model field.
			set
			{
				if (!objectModel.locked)
				{
					objectModel.spriteId = value;
				}
			}
			get
			{
				return objectModel.spriteId;
			}
		}

		#endregion spriteId

		#region w

		[LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
		[LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
		[Inspectable("w", "Inspector_Tooltip_w", IsLocalised = false)]
		public int w
		{
			set
			{
				// Same guarded pattern as sprView: an unlocked model and a passing Validate are
				// both required, otherwise the old width stays.
				if (!objectModel.locked && Validation.Validate<int>(value, GetType().GetProperty("w"), m_pObject, true))
				{
					objectModel.w = value;
				}
			}
			get
			{
				return objectModel.w;
			}
		}

		#endregion w

		#region h

		[LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
		[LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
		[Inspectable("h", "Inspector_Tooltip_h", IsLocalised = false)]
		public int h
		{
			set
			{
				// Height follows the same rule; w and h are validated one at a time, so nothing
				// here checks them as a pair.
				if (!objectModel.locked && Validation.Validate<int>(value, GetType().GetProperty("h"), m_pObject, true))
				{
					objectModel.h = value;
				}
			}
			get
			{
				return objectModel.h;
			}
		}

		#endregion h

		#region u0

		[LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
		[LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
		[Inspectable("u0", "Inspector_Tooltip_u0", IsLocalised = false)]
		public int u0
		{
			set
			{
				// u0, v0, u1 and v1 are each validated and stored separately, so a rejected value
				// leaves the other three unchanged.
				if (!objectModel.locked && Validation.Validate<int>(value, GetType().GetProperty("u0"), m_pObject, true))
				{
					objectModel.u0 = value;
				}
			}
			get
			{
				return objectModel.u0;
			}
		}

		#endregion u0

		#region v0

		[LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
		[LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
		[Inspectable("v0", "Inspector_Tooltip_v0", IsLocalised = false)]
		public int v0
		{
			set
			{
				if (!objectModel.locked && Validation.Validate<int>(value, GetType().GetProperty("v0"), m_pObject, true))
				{
					objectModel.v0 = value;
				}
			}
			get
			{
				return objectModel.v0;
			}
		}

		#endregion v0

		#region u1

		[LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
		[LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
		[Inspectable("u1", "Inspector_Tooltip_u1", IsLocalised = false)]
		public int u1
		{
			set
			{
				if (!objectModel.locked && Validation.Validate<int>(value, GetType().GetProperty("u1"), m_pObject, true))
				{
					objectModel.u1 = value;
				}
			}
			get
			{
				return objectModel.u1;
			}
		}

		#endregion u1

		#region v1

		[LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
		[LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
		[Inspectable("v1", "Inspector_Tooltip_v1", IsLocalised = false)]
		public int v1
		{
			set
			{
				if (!objectModel.locked && Validation.Validate<int>(value, GetType().GetProperty("v1"), m_pObject, true))
				{
					objectModel.v1 = value;
				}
			}
			get
			{
				return objectModel.v1;
			}
		}

		#endregion v1

		#region colour

		[LocalisedRoomItemOwnerLayerFrozenCheck(LocaliseErrorMessage = "Validation_ItemOwnerLayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemOwnerLayerFrozenConfirm")]
		[LocalisedRoomItemFrozenCheck(LocaliseErrorMessage = "Validation_ItemFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.ItemFrozenConfirm")]
		[Inspectable("colour", "Inspector_Tooltip_colour", IsLocalised = false)]
		public Colour colour
		{
			set
			{
				// Colour is validated through the same reflection lookup, keyed by the string
				// "colour".
				if (!objectModel.locked && Validation.Validate<Colour>(value, GetType().GetProperty("colour"), m_pObject, true))
				{
					objectModel.colour = value;
				}
			}
			get
			{
				return objectModel.colour;
			}
		}

		#endregion colour

		/// <summary>
		/// Passes the model on to the base constructor; no graphic-specific setup happens here.
		/// </summary>
		public GMRGraphic_Controller(GMRGraphic_Model _model)
			: base(_model)
		{
		}

		#region Clone

		/// <summary>
		/// Hides the base Clone and casts its result with an explicit cast, which throws
		/// InvalidCastException if the base returns a different type.
		/// </summary>
		public new GMRGraphic_Controller Clone()
		{
			return (GMRGraphic_Controller)base.Clone();
		}

		#endregion Clone

		/// <summary>
		/// Hands the copy to the model without checking the locked flag that every setter in this
		/// class checks.
		/// </summary>
		public void CopyGraphicSettings(GMRItem_Controller _copyItem)
		{
			objectModel.CopyGraphicSettings(_copyItem);
		}
	}

	/// <summary>
	/// Read-only counterpart of the controller: it offers the same graphic properties as getters
	/// only, so changes go through the controller.
	/// </summary>
	public class GMRGraphic_View : GMRItem_View
	{
		#region objectModel

		/// <summary>
		/// Same 'as' cast as the controller, so the getters below throw if m_pObject is not a
		/// GMRGraphic_Model.
		/// </summary>
		private new GMRGraphic_Model objectModel
		{
			get { return m_pObject as GMRGraphic_Model; }
		}

		internal override Type ModelType
		{
			get
			{
				return typeof(GMRGraphic_Model);
			}
		}

		#endregion objectModel

		#region parentType

		/// <summary>
		/// Always reports the base view type.
		/// </summary>
		public Type parentType
		{
			get
			{
				return typeof(GMRItem_View);
			}
		}

		/// <summary>
		/// Returns this same instance typed as the base view.
		/// </summary>
		public GMRItem_View parent
		{
			get { return this; }
		}

		#endregion parentType

		#region parentItem

		/// <summary>
		/// Getter only; unlike the controller, there is no lock check or setter here.
		/// </summary>
		public GMRGraphic_View parentItem
		{
			get
			{
				return objectModel.parentItem;
			}
		}

		#endregion parentItem

		#region sprView

		public GMSprite_View sprView
		{
			get
			{
				return objectModel.sprView;
			}
		}

		#endregion sprView

		#region spriteId

		public Guid spriteId
		{
			get
			{
				return objectModel.spriteId;
			}
		}

		#endregion spriteId

		#region w

		public int w
		{
			get
			{
				return objectModel.w;
			}
		}

		#endregion w

		#region h

		public int h
		{
			get
			{
				return objectModel.h;
			}
		}

		#endregion h

		#region u0

		public int u0
		{
			get
			{
				return objectModel.u0;
			}
		}

		#endregion u0

		#region v0

		public int v0
		{
			get
			{
				return objectModel.v0;
			}
		}

		#endregion v0

		#region u1

		public int u1
		{
			get
			{
				return objectModel.u1;
			}
		}

		#endregion u1

		#region v1

		public int v1
		{
			get
			{
				return objectModel.v1;
			}
		}

		#endregion v1

		#region colour

		public Colour colour
		{
			get
			{
				return objectModel.colour;
			}
		}

		#endregion colour

		/// <summary>
		/// Passes the model on to the base constructor without further setup.
		/// </summary>
		public GMRGraphic_View(GMRGraphic_Model _model)
			: base(_model)
		{
		}

		#region Clone

		/// <summary>
		/// Hides the base Clone and casts the result back to GMRGraphic_View; a base clone of
		/// another type throws InvalidCastException.
		/// </summary>
		public new GMRGraphic_View Clone()
		{
			return (GMRGraphic_View)base.Clone();
		}

		#endregion Clone
	}
}
