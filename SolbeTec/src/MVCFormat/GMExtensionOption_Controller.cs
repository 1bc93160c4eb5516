/*
 * Exposes every field of a GMExtensionOption_Model to the inspector. Each getter reads the model,
 * and each setter writes only while the model is unlocked. No property is validated before the
 * write; the model's own setters still apply their locked, deleted and unchanged-value checks. The
 * parameters property copies lists in both directions, so callers never hold the model's own list.
 */
using System;
using System.Collections.Generic;
using SolbeTec.MVC;
using SolbeTec.Inspector;
using SolbeTec.Core;

namespace SolbeTec.MVCFormat
{
	[Inspectable("GMExtensionOption", null, 1171, IsLocalised = false)]
	public class GMExtensionOption_Controller : ControllerBase
	{
		private GMExtensionOption_Model		objectModel { get { return m_pObject as GMExtensionOption_Model; } }
		internal override Type			ModelType			{ get { return typeof(GMExtensionOption_Model); } }
		/// <summary>
		/// Casts with as, so this is null when the model's view is of another type.
		/// </summary>
		public new GMExtensionOption_View			view { get { return (m_pObject.view as GMExtensionOption_View); } }

		public Type						parentType			{ get { return typeof(ControllerBase); } }
		public ControllerBase			parent				{ get { return this; } }

	#region [Inspectable Properties]
	// Inspectable properties that map to the model, but that are never saved, with special setters used to modify the model in memory

		[Inspectable("extensionId", "Inspector_Tooltip_extensionId", 1200, IsLocalised = false)]
		public Guid          extensionId { get { return objectModel.extensionId; } set { if (!objectModel.locked) { objectModel.extensionId = value; } } }
		[Inspectable("name", "Inspector_Tooltip_name", 1210, IsLocalised = false)]
		public string        name { get { return objectModel.name; } set { if (!objectModel.locked) { objectModel.name = value; } } }
		[Inspectable("displayName", "Inspector_Tooltip_displayName", 1220, IsLocalised = false)]
		public string        displayName { get { return objectModel.displayName; } set { if (!objectModel.locked) { objectModel.displayName = value; } } }
		[Inspectable("description", "Inspector_Tooltip_description", 1230, IsLocalised = false)]
		public string        description { get { return objectModel.description; } set { if (!objectModel.locked) { objectModel.description = value; } } }
		[Inspectable("type", "Inspector_Tooltip_type", 1240, IsLocalised = false)]
		public string        type { get { return objectModel.type; } set { if (!objectModel.locked) { objectModel.type = value; } } }
		[Inspectable("default_value", "Inspector_Tooltip_default_value", 1250, IsLocalised = false)]
		public string        default_value { get { return objectModel.default_value; } set { if (!objectModel.locked) { objectModel.default_value = value; } } }
		/// <summary>
		/// Both directions copy: the getter returns a new list, and the setter stores a fresh copy.
		/// Adding to a returned list therefore changes nothing until it is assigned back. Null
		/// passes through as null both ways.
		/// </summary>
		[Inspectable("parameters", "Inspector_Tooltip_parameters", 1260, IsLocalised = false)]
		public List<string> parameters { get { return (objectModel.parameters == null) ? null : new List<string>(objectModel.parameters); } set { if (!objectModel.locked) { if (value == null) { objectModel.parameters = null; } else { objectModel.parameters = new List<string>(value); } } } }
		[Inspectable("output_dir", "Inspector_Tooltip_output_dir", 1270, IsLocalised = false)]
		public string        output_dir { get { return objectModel.output_dir; } set { if (!objectModel.locked) { objectModel.output_dir = value; } } }
		/// <summary>
		/// Passed through as a long with no range check here; the model starts it at -1.
		/// </summary>
		[Inspectable("copyToTargets", "Inspector_Tooltip_copyToTargets", 1280, IsLocalised = false)]
		public long copyToTargets { get { return objectModel.copyToTargets; } set { if (!objectModel.locked) { objectModel.copyToTargets = value; } } }
		/// <summary>
		/// Reading returns default_value while no value is stored. Writing a value equal to
		/// default_value is stored as null by the model, so the option keeps following later
		/// changes to the default.
		/// </summary>
		[Inspectable("value", "Inspector_Tooltip_value", 1290, IsLocalised = false)]
		public string value { get { return objectModel.value; } set { if (!objectModel.locked) { objectModel.value = value; } } }

	#endregion


		public GMExtensionOption_Controller(GMExtensionOption_Model _model) : base(_model) 
		{ 
		}

		/// <summary>
		/// Casts with as, so this returns null if the base clone is of another type.
		/// </summary>
		public new GMExtensionOption_Controller Clone()
		{
			return base.Clone() as GMExtensionOption_Controller;
		}
	}
}
