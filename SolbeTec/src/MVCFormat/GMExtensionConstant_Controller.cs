/*
 * Exposes the three fields of a GMExtensionConstant_Model to the inspector as editable properties.
 * Each getter reads straight from the model, and each setter writes back only while the model is
 * not locked. Only constantName is validated first: it passes its own PropertyInfo and the model
 * to MVC.Validation.Validate, and a rejected name leaves the model unchanged. The model's own
 * setters then apply their own locked, deleted and unchanged-value checks, so a write that passes
 * here can still be ignored.
 */
using System;
using SolbeTec.MVC;
using SolbeTec.Inspector;
using SolbeTec.Core;

namespace SolbeTec.MVCFormat
{
	[Inspectable("GMExtensionConstant", null, 602, IsLocalised = false)]
	public class GMExtensionConstant_Controller : ControllerBase
	{
		/// <summary>
		/// Yields null when the wrapped object is not a GMExtensionConstant_Model, and every
		/// property below would then throw on access.
		/// </summary>
		private GMExtensionConstant_Model		objectModel { get { return m_pObject as GMExtensionConstant_Model; } }
		internal override Type			ModelType			{ get { return typeof(GMExtensionConstant_Model); } }
		/// <summary>
		/// Casts with as, so this is null when the model's view is of another type.
		/// </summary>
		public new GMExtensionConstant_View			view { get { return (m_pObject.view as GMExtensionConstant_View); } }

		public Type						parentType			{ get { return typeof(ControllerBase); } }
		/// <summary>
		/// Returns this controller itself, not an enclosing object.
		/// </summary>
		public ControllerBase			parent				{ get { return this; } }

	#region [Inspectable Properties]
	// Inspectable properties that map to the model, but that are never saved, with special setters used to modify the model in memory

		[LocalisedUniqueExtensionConstant(LocaliseErrorMessage="Validate_UniqueExtensionConstantName")]
		[Inspectable("constantName", "Inspector_Tooltip_constantName", 632, IsLocalised = false)]
		public string		constantName		{ get { return objectModel.constantName; } set { if (!objectModel.locked && MVC.Validation.Validate(value, GetType().GetProperty("constantName"), m_pObject, true)) { objectModel.constantName = value; } } }
		[Inspectable("value", "Inspector_Tooltip_value", 642, IsLocalised = false)]
		public string		value		{ get { return objectModel.value; } set { if (!objectModel.locked) { objectModel.value = value; } } }
		[Inspectable("hidden", "Inspector_Tooltip_hidden", 652, IsLocalised = false)]
		public bool       hidden { get { return objectModel.hidden; } set { if (!objectModel.locked) { objectModel.hidden = value; } } }

	#endregion


		public GMExtensionConstant_Controller(GMExtensionConstant_Model _model) : base(_model) 
		{ 
		}

		/// <summary>
		/// Casts with as, so this returns null if the base clone is not a
		/// GMExtensionConstant_Controller.
		/// </summary>
		public new GMExtensionConstant_Controller Clone()
		{
			return base.Clone() as GMExtensionConstant_Controller;
		}
	}
}
