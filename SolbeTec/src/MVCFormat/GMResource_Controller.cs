/*
 * Controller for the base resource model. Its one editable property, name, writes through to
 * GMResource_Model only when the model is unlocked and Validation.Validate accepts the value; the
 * two user-code methods forward to the model.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	public class GMResource_Controller : ControllerBase
	{
		private GMResource_Model			objectModel	{ get { return m_pObject as GMResource_Model; } }
		internal override Type 				ModelType   { get { return typeof(GMResource_Model); } }

		
		public GMResource_View		view		{ get { return m_pObject.view as GMResource_View; } }
		
		
		public Type					parentType		{ get { return typeof(ControllerBase); } }
		public ControllerBase		parent			{ get { return this; } }
		
		[LocalisedUniqueResourceName( LocaliseErrorMessage = "Validate_UniqueName" )]
		[LocalisedStringLength(1, 50, LocaliseErrorMessage = "Validate_NameLength")]
		[Inspector.InspectableNoCoalesce("name", "Inspector_Tooltip_name", 250, IsLocalised = false)]
		public	string		name	{ get { return objectModel.name;  }
													  // Validate receives the PropertyInfo for name, which
													  // carries the unique-name and 1 to 50 character
													  // length attributes; a failed check keeps the old
													  // name.
													  set { if (!objectModel.locked && Validation.Validate(value, GetType().GetProperty("name"), m_pObject, true)) { objectModel.name = value; } } }
		
		public GMResource_Controller(GMResource_Model _model) : base(_model)
		{
		}
		/// <summary>
		/// Accepts any ModelBase. If it is not a GMResource_Model, objectModel is null and name,
		/// resourceDirectory and resourceName throw.
		/// </summary>
		public GMResource_Controller(ModelBase _model) : base(_model)
		{
		}

			
		public new GMResource_Controller Clone() {
			return (GMResource_Controller)base.Clone();
		}


		# region User Code
		/// <summary>
		/// Forwards to the model, which asks ResourceManager for its destination directory.
		/// </summary>
		public string resourceDirectory()
		{
			return objectModel.resourceDirectory();
		}

		public virtual string resourceName()
		{
			return objectModel.resourceName();
		}
		# endregion

	}
}
