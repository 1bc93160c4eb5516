/*
 * Wraps a GMExtensionFunction_Model in two ways: a controller that reads and writes its fields,
 * and a view that only reads them. Both reach the model through the m_pObject held by their base
 * class. The controller's setters do nothing while the model's locked flag is true, and the name
 * setter also requires Validation.Validate to pass. The args list is copied on every read and
 * write, so callers never hold the model's own list instance.
 */
namespace SolbeTec.MVCFormat
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.Serialization.Json;
	using SolbeTec.Core;
	using SolbeTec.Inspector;
	using SolbeTec.MVC;
	using SolbeTec.Resources;
	using SolbeTec.Utils;
		
	[Inspectable (
		"GMExtensionFunction",
		null,
		1842,
		IsLocalised = false
	)]
	public class GMExtensionFunction_Controller : ControllerBase
	{
		/// <summary>
		/// The as cast yields null when the held object is not a GMExtensionFunction_Model, and
		/// every member below then throws a NullReferenceException.
		/// </summary>
		private GMExtensionFunction_Model objectModel
		{
			get
			{
				return m_pObject as GMExtensionFunction_Model;
			}
		}

		internal override Type	ModelType
		{
			get
			{
				return typeof(GMExtensionFunction_Model);
			}
		}
		/// <summary>
		/// Returns the view already attached to the same model object rather than creating one, or
		/// null if that view is not a GMExtensionFunction_View.
		/// </summary>
		public GMExtensionFunction_View			view
		{
			get
			{
				return m_pObject.view as GMExtensionFunction_View;
			}
		}
		
		public Type parentType
		{
			get 
			{
				return typeof(ControllerBase);
			}
		}
		
		public ControllerBase parent
		{
			get
			{
				return (this as ControllerBase);
			}
		}
	
		[Inspectable (
			"externalName",
			"Inspector_Tooltip_externalName",
			1871,
			IsLocalised = false
		)]
		public String externalName
		{
			get
			{
				return objectModel.externalName;
			}
			set
			{
				// A locked model drops the write without raising an error, so the setter alone
				// does not tell a caller whether the value changed.
				if (objectModel.locked == false)
				{
					objectModel.externalName = value;
				}
			}
		}
	
		[Inspectable (
			"kind",
			"Inspector_Tooltip_kind",
			1881,
			IsLocalised = false
		)]
		public Int32 kind
		{
			get
			{
				return objectModel.kind;
			}
			set
			{
				if (objectModel.locked == false)
				{
					objectModel.kind = value;
				}
			}
		}
	
		/// <summary>
		/// The setter finds this property by the literal string "name". Renaming the property
		/// without updating that string makes GetProperty return null.
		/// </summary>
		[LocalisedUniqueExtensionFunction (LocaliseErrorMessage = "Validate_UniqueExtensionFunctionName")]
		[Inspectable (
			"name",
			"Inspector_Tooltip_name",
			1892,
			IsLocalised = false
		)]
		public String name
		{
			get
			{
				return objectModel.name;
			}
			set
			{
				// The locked check runs first, so validation is skipped for locked models. If
				// validation fails, the previous name is kept.
				if (objectModel.locked == false
				    && Validation.Validate(value, GetType().GetProperty("name"), m_pObject, true))
				{
					objectModel.name = value;
				}
			}
		}
	
		[Inspectable (
			"help",
			"Inspector_Tooltip_help",
			1902,
			IsLocalised = false
		)]
		public String help
		{
			get
			{
				return objectModel.help;
			}
			set
			{
				if (objectModel.locked == false)
				{
					objectModel.help = value;
				}
			}
		}
	
		[Inspectable (
			"hidden",
			"Inspector_Tooltip_hidden",
			1912,
			IsLocalised = false
		)]
		public Boolean hidden
		{
			get
			{
				return objectModel.hidden;
			}
			set
			{
				if (objectModel.locked == false)
				{
					objectModel.hidden = value;
				}
			}
		}
	
		[Inspectable (
			"returnType",
			"Inspector_Tooltip_returnType",
			1922,
			IsLocalised = false
		)]
		public Int32 returnType
		{
			get
			{
				return objectModel.returnType;
			}
			set
			{
				if (objectModel.locked == false)
				{
					objectModel.returnType = value;
				}
			}
		}
	
		[Inspectable (
			"argCount",
			"Inspector_Tooltip_argCount",
			1932,
			IsLocalised = false
		)]
		public Int32 argCount
		{
			get
			{
				return objectModel.argCount;
			}
			set
			{
				if (objectModel.locked == false)
				{
					objectModel.argCount = value;
				}
			}
		}
	
		[Inspectable (
			"args",
			"Inspector_Tooltip_args",
			1942,
			IsLocalised = false
		)]
		public List<Int32> args
		{
			get
			{
				// A null list stays null instead of becoming empty. Otherwise a fresh copy is
				// returned, so edits to it do not reach the model, and changes must be assigned
				// back through the setter.
				if (objectModel.args == null)
                    return null;
                return new List<Int32>(objectModel.args);
			}
			set
			{
				if (objectModel.locked == false)
				{
                    // Copying the value means later edits to the caller's list leave the model
                    // unchanged.
                    if (value == null)
                        objectModel.args = null;
                    else
					    objectModel.args = new List<Int32>(value);
				}
			}
		}

		public GMExtensionFunction_Controller(GMExtensionFunction_Model _model)
			: base(_model)	
		{
		}

		public GMExtensionFunction_Controller Clone()
		{
			// Throws InvalidCastException if base.Clone returns an object of another type.
			return (GMExtensionFunction_Controller)base.Clone();
		}
			
		public String GetArgsString()
		{
			return objectModel.GetArgsString();
		}
	}

	/// <summary>
	/// Read-only counterpart of the controller over the same model values, with no setters and
	/// therefore no lock or validation checks.
	/// </summary>
	public class GMExtensionFunction_View : ViewBase
	{
		private GMExtensionFunction_Model objectModel
		{
			get
			{
				return m_pObject as GMExtensionFunction_Model;
			}
		}

		internal override Type	ModelType
		{
			get
			{
				return typeof(GMExtensionFunction_Model);
			}
		}
		
		public Type parentType
		{
			get 
			{
				return typeof(ViewBase);
			}
		}
		
		public ViewBase parent
		{
			get
			{
				return (this as ViewBase);
			}
		}
	
		public String externalName
		{
			get
			{
				return objectModel.externalName;
			}
		}
	
		public Int32 kind
		{
			get
			{
				return objectModel.kind;
			}
		}
	
		public String name
		{
			get
			{
				return objectModel.name;
			}
		}
	
		public String help
		{
			get
			{
				return objectModel.help;
			}
		}
	
		public Boolean hidden
		{
			get
			{
				return objectModel.hidden;
			}
		}
	
		public Int32 returnType
		{
			get
			{
				return objectModel.returnType;
			}
		}
	
		public Int32 argCount
		{
			get
			{
				return objectModel.argCount;
			}
		}
	
		public List<Int32> args
		{
			get
			{
                // Uses the same null-preserving copy as the controller's args getter.
                if (objectModel.args == null)
                    return null;
				return new List<Int32>(objectModel.args);
			}
		}

		public GMExtensionFunction_View(GMExtensionFunction_Model _model)
			: base(_model)	
		{
		}

		public GMExtensionFunction_View Clone()
		{
			return (GMExtensionFunction_View)base.Clone();
		}
	}
}
