/*
 * Exposes a background layer's model for inspector editing. Each public property reads straight
 * from the GMRBackgroundLayer_Model held in m_pObject, and writes back only when the model is
 * unlocked. Most setters also pass the new value, its PropertyInfo and the model to
 * Validation.Validate, and assign only when that returns true; parentLayer and spriteId skip that
 * call. GMRBackgroundLayer_View exposes the same fields read-only, so this controller is the path
 * by which they change.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	[Inspector.Inspectable("GMRBackgroundLayer", null, 949, IsLocalised = false)]
	public class GMRBackgroundLayer_Controller : GMRLayer_Controller
	{
		/// <summary>
		/// The cast uses as, so a model of any other type yields null instead of throwing, and
		/// every accessor below then throws NullReferenceException.
		/// </summary>
		private GMRBackgroundLayer_Model	objectModel	{ get { return m_pObject as GMRBackgroundLayer_Model; } }
		/// <summary>
		/// Reports the background-layer model type in place of the base layer controller's value.
		/// </summary>
		internal override Type 				ModelType   { get { return typeof(GMRBackgroundLayer_Model); } }

		
		/// <summary>
		/// Goes through the model's view, which the model creates on demand; as yields null if that
		/// view is not a GMRBackgroundLayer_View.
		/// </summary>
		public GMRBackgroundLayer_View		view		{ get { return m_pObject.view as GMRBackgroundLayer_View; } }
		
		
		/// <summary>
		/// Paired with parent, which returns this same object typed as the base controller, not a
		/// separate owning controller.
		/// </summary>
		public Type					parentType		{ get { return typeof(GMRLayer_Controller); } }
		public GMRLayer_Controller	parent			{ get { return this; } }
		
		[Inspector.Inspectable("parentLayer", "Inspector_Tooltip_parentLayer", 978, IsLocalised = false)]
		public	GMRBackgroundLayer_View		parentLayer	{ get { return objectModel.parentLayer;  }
													  // Only the lock is checked: no Validation.Validate
													  // call runs, and a locked model silently keeps its
													  // old value.
													  set { if (!objectModel.locked) { objectModel.parentLayer = value; } } }
		
		[MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage = "Validation_LayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		[Inspector.Inspectable("spriteView", "Inspector_Tooltip_spriteView", 989, IsLocalised = false)]
		public	GMSprite_View		spriteView	{ get { return objectModel.spriteView;  }
													  // && short-circuits, so Validate runs only on an
													  // unlocked model. The property is looked up by name
													  // on the runtime type, so Validate receives the
													  // PropertyInfo carrying the attributes above. A
													  // false result leaves the model unchanged.
													  set { if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("spriteView"), m_pObject, true)) { objectModel.spriteView = value; } } }
		
		[Inspector.Inspectable("spriteId", "Inspector_Tooltip_spriteId", 999, IsLocalised = false)]
		public	System.Guid		spriteId	{ get { return objectModel.spriteId;  }
													  // Guarded by the lock only, with no validation, so
													  // any Guid value reaches the model.
													  set { if (!objectModel.locked) { objectModel.spriteId = value; } } }
		
		[MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage = "Validation_LayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		[Inspector.Inspectable("colour", "Inspector_Tooltip_colour", 1010, IsLocalised = false)]
		public	SolbeTec.Core.Utils.Colour		colour	{ get { return objectModel.colour;  }
													  set { if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("colour"), m_pObject, true)) { objectModel.colour = value; } } }
		
		[MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage = "Validation_LayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		[Inspector.Inspectable("x", "Inspector_Tooltip_x", 1021, IsLocalised = false)]
		public	int		x	{ get { return objectModel.x;  }
													  // The string given to GetProperty must match the
													  // property name exactly; a stale name would hand
													  // Validate a null PropertyInfo.
													  set { if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("x"), m_pObject, true)) { objectModel.x = value; } } }
		
		[MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage = "Validation_LayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		[Inspector.Inspectable("y", "Inspector_Tooltip_y", 1032, IsLocalised = false)]
		public	int		y	{ get { return objectModel.y;  }
													  set { if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("y"), m_pObject, true)) { objectModel.y = value; } } }
		
		[MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage = "Validation_LayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		[Inspector.Inspectable("htiled", "Inspector_Tooltip_htiled", 1043, IsLocalised = false)]
		public	bool		htiled	{ get { return objectModel.htiled;  }
													  // htiled and vtiled are separate flags; nothing in
													  // this controller ties them to each other or to
													  // stretch.
													  set { if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("htiled"), m_pObject, true)) { objectModel.htiled = value; } } }
		
		[MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage = "Validation_LayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		[Inspector.Inspectable("vtiled", "Inspector_Tooltip_vtiled", 1054, IsLocalised = false)]
		public	bool		vtiled	{ get { return objectModel.vtiled;  }
													  set { if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("vtiled"), m_pObject, true)) { objectModel.vtiled = value; } } }
		
		[MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage = "Validation_LayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		[Inspector.Inspectable("hspeed", "Inspector_Tooltip_hspeed", 1065, IsLocalised = false)]
		public	float		hspeed	{ get { return objectModel.hspeed;  }
													  // hspeed and vspeed are stored as given; any range
													  // check can come only from Validate.
													  set { if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("hspeed"), m_pObject, true)) { objectModel.hspeed = value; } } }
		
		[MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage = "Validation_LayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		[Inspector.Inspectable("vspeed", "Inspector_Tooltip_vspeed", 1076, IsLocalised = false)]
		public	float		vspeed	{ get { return objectModel.vspeed;  }
													  set { if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("vspeed"), m_pObject, true)) { objectModel.vspeed = value; } } }
		
		[MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage = "Validation_LayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		[Inspector.Inspectable("stretch", "Inspector_Tooltip_stretch", 1087, IsLocalised = false)]
		public	bool		stretch	{ get { return objectModel.stretch;  }
													  set { if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("stretch"), m_pObject, true)) { objectModel.stretch = value; } } }
		
		[MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage = "Validation_LayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		[Inspector.Inspectable("animationFPS", "Inspector_Tooltip_animationFPS", 1098, IsLocalised = false)]
		public	float		animationFPS	{ get { return objectModel.animationFPS;  }
													  set { if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("animationFPS"), m_pObject, true)) { objectModel.animationFPS = value; } } }
		
		[MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage = "Validation_LayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		[Inspector.Inspectable("animationSpeedType", "Inspector_Tooltip_animationSpeedType", 1109, IsLocalised = false)]
		public	eAnimSpeedType		animationSpeedType	{ get { return objectModel.animationSpeedType;  }
													  // animationFPS, animationSpeedType and
													  // userdefined_animFPS are each set on their own;
													  // this controller does not keep them consistent with
													  // one another.
													  set { if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("animationSpeedType"), m_pObject, true)) { objectModel.animationSpeedType = value; } } }
		
		[MVC.LocalisedRoomLayerFrozenCheck(LocaliseErrorMessage = "Validation_LayerFrozen", DontShowWarningPreference = "cloud.Room Editor.Confirm Dialogs.LayerFrozenConfirm")]
		[Inspector.Inspectable("userdefined_animFPS", "Inspector_Tooltip_userdefined_animFPS", 1120, IsLocalised = false)]
		public	bool		userdefined_animFPS	{ get { return objectModel.userdefined_animFPS;  }
													  set { if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("userdefined_animFPS"), m_pObject, true)) { objectModel.userdefined_animFPS = value; } } }
		
		/// <summary>
		/// Passes the model to the base layer controller; the properties above read it back through
		/// m_pObject.
		/// </summary>
		public GMRBackgroundLayer_Controller(GMRBackgroundLayer_Model _model) : base(_model)
		{
		}

			
		/// <summary>
		/// new hides the base Clone with a typed result. The cast throws InvalidCastException if
		/// base.Clone returns another type, and a call through a base-typed reference runs the base
		/// version instead.
		/// </summary>
		public new GMRBackgroundLayer_Controller Clone() {
			return (GMRBackgroundLayer_Controller)base.Clone();
		}
	}
}
