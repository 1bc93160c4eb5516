/*
 * Data-annotation attributes that validate edits to editor models. Each IsValid reads the value as
 * a string and the edited object from the ValidationContext, runs its checks in a fixed order, and
 * returns ValidationResult.Success or a result with a message from Language.GetString, usually
 * also written to StudioConsole. The frozen-state checks share LocalisedOwnerModelCheckAttribute,
 * whose IsValid leaves the decision and the reported name to each subclass's CheckModel.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Text.RegularExpressions;
using SolbeTec.Core.Utils;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC
{
	/// <summary>
	/// A value passes only when it is non-empty, holds none of the platform's invalid file-name
	/// characters, and is not a name that Validation.IsReservedFileName rejects.
	/// LocaliseErrorMessage supplies the text for the character failure.
	/// </summary>
	public class LocalisedValidFilenameAttribute : ValidationAttribute
	{
		public string LocaliseErrorMessage { get; set; }

		/// <summary>
		/// IndexOfAny returns -1 only when no listed character occurs. For "a/b" it returns 1,
		/// because '/' is an invalid file-name character, so the name fails. Null and empty names
		/// fail before the scan.
		/// </summary>
		public bool IsValidFilename(string _name)
		{
			if (string.IsNullOrEmpty(_name))
			{
				return false;
			}
			return -1 == _name.IndexOfAny(Path.GetInvalidFileNameChars());
		}

		protected override ValidationResult IsValid(object _value, ValidationContext _context)
		{
			string input = _value as string;
			ModelBase modelBase = _context.ObjectInstance as ModelBase;
			// An empty error means every check passed; any failure below replaces it.
			String error = string.Empty;
			if (modelBase != null)
			{
				if (!IsValidFilename(input))
				{
					// Characters are checked first, so the reserved-name message only appears for
					// names that are otherwise valid file names.
					error = Language.GetString(LocaliseErrorMessage, input);
				}
				else if (Validation.IsReservedFileName(input))
				{
					error = Language.GetString("InvalidName_KeywordReserved", input);
				}
			}
			else
			{
				error = Language.GetString("InvalidName_InvalidModel");
			}

			if (error == string.Empty)
			{
				return ValidationResult.Success;
			}

			StudioConsole.WriteLine(error);
			return new ValidationResult(error);
		}

	}

	/// <summary>
	/// Passes when the name is a valid variable name and not a keyword, using the checks inherited
	/// from ValidationAttributeAndName. The edited object must be a ModelBase.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class LocalisedValidGroupNameAttribute : ValidationAttributeAndName
	{
		public string LocaliseErrorMessage { get; set; }

		protected override ValidationResult IsValid(object _value, ValidationContext _context)
		{
			string input = _value as string;
			ModelBase modelBase = _context.ObjectInstance as ModelBase;
			String error = string.Empty;
			if (modelBase != null)
			{
				if (IsValidVariableName(input))
				{
					// A name with valid syntax can still be rejected here, which gives the
					// reserved-keyword message instead of the invalid-characters one.
					if (IsValueKeyword(input))
					{
						//valid but reserved
						error = String.Format(Language.GetString("InvalidName_KeywordReserved"), input);
					}
					else
					{
						return ValidationResult.Success;
					}
				
				}
				else
				{
					//invalid variable name
					error = String.Format(Language.GetString("InvalidName_InvalidCharacters"), input);
				}
			} 
			else
			{
				error = Language.GetString("InvalidName_InvalidModel");
			}
				
			StudioConsole.WriteLine(error);
			return new ValidationResult(error);
		}
	}

	/// <summary>
	/// Accepts any name whose characters all lie in U+0000 to U+024F. The error text comes from
	/// LocaliseErrorMessage, with the name as {0}.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class LocalisedValidFolderNameAttribute : ValidationAttributeAndName
	{
		public string LocaliseErrorMessage { get; set; }

		protected override ValidationResult IsValid(object _value, ValidationContext _context)
		{
			string input = _value as string;
			ModelBase modelBase = _context.ObjectInstance as ModelBase;
			String error = string.Empty;
			if (modelBase != null)
			{
				//Only allow characters in the latin set
				Regex containsDisallowedCharacters = new Regex(@"^[\u0000-\u024F]*$");

				if (containsDisallowedCharacters.IsMatch(input) )
				{
					return ValidationResult.Success;
				}
				else
				{
					//invalid variable name
					error = String.Format(Language.GetString(LocaliseErrorMessage), input);
				}
			}
			else
			{
				error = Language.GetString("InvalidName_InvalidModel");
			}
				
			StudioConsole.WriteLine(error);
			return new ValidationResult(error);
		}
	}

	/// <summary>
	/// Checks run in this order, and the first failure decides the message: reserved file name,
	/// ModelBase instance, variable-name syntax, uniqueness among resources, then keywords.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class LocalisedUniqueResourceNameAttribute : ValidationAttributeAndName, IEvdaRenValidationAttribute
	{
		public LocalisedUniqueResourceNameAttribute()
		{
		}

		public string LocaliseErrorMessage { get; set; }


		public string DontShowWarningPreference { get; set; }

		/// <summary>
		/// When LocaliseErrorMessage is not the empty string, the localised text overwrites
		/// ErrorMessage before the name is substituted for {0}.
		/// </summary>
		public override string FormatErrorMessage(string _name)
		{
			if (LocaliseErrorMessage != "")
			{
				ErrorMessage = Language.GetString(LocaliseErrorMessage);
			}

			return String.Format(ErrorMessage, _name);
		}

		protected override ValidationResult IsValid(object _value, ValidationContext _context)
		{
			string input = _value as string;
			ModelBase modelBase = _context.ObjectInstance as ModelBase;	
			string error = string.Empty;
			// The reserved file name test runs before the model type is checked, so it applies
			// whatever the edited object is.
			if (!Validation.IsReservedFileName(input))
			{
				if (modelBase != null)
				{
					if (IsValidVariableName(input))
					{
						// Uniqueness is tested before keywords, so a name that is both in use and
						// a keyword reports the in-use message.
						if (!ResourceHelper.ValidateResourceNameIsUnique(input, modelBase.controller as ControllerBase))
						{
							//invalid name is in use by another resource
							error = String.Format(Language.GetString("InvalidName_NameInUse"), input);
						}
						else
						{
							if (IsValueKeyword(input))
							{
								//valid but reserved
								error = String.Format(Language.GetString("InvalidName_KeywordReserved"), input);
							}
							else
							{
								return ValidationResult.Success;
							}
						}
					}
					else
					{
						//invalid variable name
						error = String.Format(Language.GetString("InvalidName_InvalidCharacters"), input);
					}
				}
				else
				{
					error = Language.GetString("InvalidName_InvalidModel");
				}
			}
			else
			{
				//reserved file name
				error = String.Format(Language.GetString("InvalidName_KeywordReserved"), input);
			}

			StudioConsole.WriteLine(error);
			return new ValidationResult(error);
		}

	}

	/// <summary>
	/// Works on layer models: the name's characters are checked first, then its uniqueness.
	/// Failures here are returned without being logged to the console.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class LocalisedUniqueLayerNameAttribute : ValidationAttributeAndName, IEvdaRenValidationAttribute
	{
		public string LocaliseErrorMessage { get; set; }

		public string DontShowWarningPreference { get; set; }

		public override string FormatErrorMessage(string _name)
		{
			if (LocaliseErrorMessage != "")
			{
				ErrorMessage = Language.GetString(LocaliseErrorMessage);
			}

			return String.Format(ErrorMessage, _name);
		}

		protected override ValidationResult IsValid(object _value, ValidationContext _context)
		{
			string newName = _value as string;
			GMRLayer_Model layer = _context.ObjectInstance as GMRLayer_Model;

			if (!IsValidVariableName(newName))
			{
				return new ValidationResult(String.Format(Language.GetString("InvalidName_InvalidCharacters"), newName));
			}

			// A non-layer instance also fails here, with the FormatErrorMessage text rather than
			// an invalid-model message. For a layer, GMRoomHelper decides uniqueness against the
			// owning room's controller.
			if (layer == null || !GMRoomHelper.ValidateLayerNameIsUnique(newName, layer.controller, layer.m_ownerRoom.controller))
			{
				return new ValidationResult(FormatErrorMessage(newName));
			}
			
			return ValidationResult.Success;
		}
	}

	/// <summary>
	/// Same chain as the resource-name check but without the reserved file name step; uniqueness is
	/// tested by ResourceHelper.ValidateFunctionNameIsUnique.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class LocalisedUniqueExtensionFunctionAttribute : ValidationAttributeAndName, IEvdaRenValidationAttribute
	{
		public LocalisedUniqueExtensionFunctionAttribute()
		{
		}

		public string LocaliseErrorMessage { get; set; }


		public string DontShowWarningPreference { get; set; }

		public override string FormatErrorMessage(string _name)
		{
			if (LocaliseErrorMessage != "")
			{
				ErrorMessage = Language.GetString(LocaliseErrorMessage);
			}

			return String.Format(ErrorMessage, _name);
		}

		protected override ValidationResult IsValid(object _value, ValidationContext _context)
		{
			string input = _value as string;
			ModelBase modelBase = _context.ObjectInstance as ModelBase;	
			string error = string.Empty;
			if (modelBase != null)
			{
				if (IsValidVariableName(input))
				{
					if (!ResourceHelper.ValidateFunctionNameIsUnique(input, modelBase.controller as ControllerBase))
					{
						//invalid name is in use by another resource
						error = String.Format(Language.GetString("InvalidName_NameInUse"), input);
					}
					else
					{
						if (IsValueKeyword(input))
						{
							//valid but reserved
							error = String.Format(Language.GetString("InvalidName_KeywordReserved"), input);
						}
						else
						{
							return ValidationResult.Success;
						}
					}
				}
				else
				{
					//invalid variable name
					error = String.Format(Language.GetString("InvalidName_InvalidCharacters"), input);
				}
			}
			else
			{
				error = Language.GetString("InvalidName_InvalidModel");
			}

			StudioConsole.WriteLine(error);
			return new ValidationResult(error);
		}
	}

	/// <summary>
	/// Keeps an extension file's extension. A rename passes when the file has no name yet, or when
	/// the old and new extensions returned by RalvoVel.GetExtension match ignoring case.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class LocalisedMaintainFileExtensionAttribute : ValidationAttributeAndName, IEvdaRenValidationAttribute
	{
		public LocalisedMaintainFileExtensionAttribute()
		{
		}

		public string LocaliseErrorMessage { get; set; }


		public string DontShowWarningPreference { get; set; }
		
		protected override ValidationResult IsValid(object _value, ValidationContext _context)
		{
			string input = _value as string;
			ModelBase modelBase = _context.ObjectInstance as ModelBase;	
			string error = string.Empty;
			if (modelBase != null)
			{
				GMExtensionFile_Model extensionFile = modelBase as GMExtensionFile_Model;

				// A file with no current name has no extension to keep, so any input passes.
				if (string.IsNullOrEmpty(extensionFile.filename))
				{
					return ValidationResult.Success;
				}

				var oldExtension = RalvoVel.GetExtension(extensionFile.filename);
				var newExtension = RalvoVel.GetExtension(input);

				// The third argument makes the comparison case-insensitive, so extensions that
				// differ only in letter case count as equal.
				if (String.Compare(oldExtension, newExtension, true) == 0)
				{
					return ValidationResult.Success;
				}
				else
				{
					// The message receives the old extension as {0} and the new one as {1}.
					error = String.Format(Language.GetString(LocaliseErrorMessage), oldExtension, newExtension);
				}

			}
			else
			{
				error = Language.GetString("InvalidName_InvalidModel");
			}

			StudioConsole.WriteLine(error);
			return new ValidationResult(error);
		}
	}

	/// <summary>
	/// Same chain as the function-name check, with uniqueness tested by
	/// ResourceHelper.ValidateConstantNameIsUnique.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class LocalisedUniqueExtensionConstantAttribute : ValidationAttributeAndName, IEvdaRenValidationAttribute
	{
		public LocalisedUniqueExtensionConstantAttribute()
		{
		}

		public string LocaliseErrorMessage { get; set; }


		public string DontShowWarningPreference { get; set; }

		public override string FormatErrorMessage(string _name)
		{
			if (LocaliseErrorMessage != "")
			{
				ErrorMessage = Language.GetString(LocaliseErrorMessage);
			}

			return string.Format(ErrorMessage, _name);
		}

		protected override ValidationResult IsValid(object _value, ValidationContext _context)
		{
			string input = _value as string;
			ModelBase modelBase = _context.ObjectInstance as ModelBase;
			String error = string.Empty;
			if (modelBase != null)
			{
				if (IsValidVariableName(input))
				{
					if (!ResourceHelper.ValidateConstantNameIsUnique(input, modelBase.controller as ControllerBase) )
					{
						//invalid name is in use by another resource
						error = String.Format(Language.GetString("InvalidName_NameInUse"), input);
					}
					else
					{
						if (IsValueKeyword(input))
						{
							//valid but reserved
							error = String.Format(Language.GetString("InvalidName_KeywordReserved"), input);
						}
						else
						{
							return ValidationResult.Success;
						}
					}
				}
				else
				{
					//invalid variable name
					error = String.Format(Language.GetString("InvalidName_InvalidCharacters"), input);
				}
			} 
			else
			{
				error = Language.GetString("InvalidName_InvalidModel");
			}
				
			StudioConsole.WriteLine(error);
			return new ValidationResult(error);
		}

	}

	/// <summary>
	/// Rejects a filename that another file of the extension owning this file already uses,
	/// ignoring case.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class LocalisedUniqueExtFilenameAttribute : ValidationAttributeAndName
	{
		public string LocaliseErrorMessage { get; set; }

		protected override ValidationResult IsValid(object _value, ValidationContext _context)
		{
			string value = _value as string;
			ModelBase modelBase = _context.ObjectInstance as ModelBase;
			// Here null, not empty, marks "no conflict", and it is tested after the scan.
			String error = null;
			if (modelBase != null)
			{
				var exts = ResourceManager.RetrieveResourceListByType<GMExtension_Controller>();
				foreach (GMExtension_Controller ext in exts)
				{
					// Only extensions whose file list contains this file's controller are
					// searched.
					if (ext.files.Contains(modelBase.controller as GMExtensionFile_Controller))
					{
						GMExtensionFile_Controller efile = ext.files.Find(fc => fc.filename.Equals(value, StringComparison.OrdinalIgnoreCase));
						// A match on the file itself does not count. Example: with files a.dll and
						// b.dll, renaming b.dll to A.DLL finds a.dll and fails, while renaming it
						// to B.dll finds itself and passes.
						if (efile != null && efile != modelBase.controller)
						{
							error = Language.GetString("InvalidName_NameInUse");
							break;
						}
					}
				}
				
				if (error == null)
				{
					return ValidationResult.Success;
				}
			}
			else
			{
				error = Language.GetString("InvalidName_InvalidModel");
			}

			StudioConsole.WriteLine(error);
			return new ValidationResult(error);
		}
	}

	/// <summary>
	/// Base for checks on the edited object rather than the value. IsValid calls CheckModel and,
	/// when it returns false, formats the error with the name CheckModel reports.
	/// </summary>
	public abstract class LocalisedOwnerModelCheckAttribute : ValidationAttribute, IEvdaRenValidationAttribute
	{
		public string LocaliseErrorMessage { get; set; }

		public string DontShowWarningPreference { get; set; }

		public override string FormatErrorMessage(string _name)
		{
			if (LocaliseErrorMessage != "")
			{
				ErrorMessage = Language.GetString(LocaliseErrorMessage);
			}

			return String.Format(ErrorMessage, _name);
		}

		/// <summary>
		/// Returns true when the model may be edited. _modelName fills {0} in the error message and
		/// must be assigned on every path.
		/// </summary>
		protected abstract bool CheckModel(object _model, out string _modelName);

		protected override ValidationResult IsValid(object _value, ValidationContext _context)
		{
			string modelName;
			if (!CheckModel(_context.ObjectInstance, out modelName))
			{
				return new ValidationResult(FormatErrorMessage(modelName));
			}

			return ValidationResult.Success;
		}
	}

	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class LocalisedRoomLayerFrozenCheckAttribute : LocalisedOwnerModelCheckAttribute
	{
		/// <summary>
		/// Fails for anything that is not a layer model and for a layer whose hierarchy is frozen,
		/// reporting the layer's name.
		/// </summary>
		protected override bool CheckModel(object _model, out string _modelName)
		{
			GMRLayer_Model layerModel = _model as GMRLayer_Model;
			_modelName = layerModel != null ? layerModel.name : "";
			return layerModel != null && !layerModel.hierarchyFrozen;
		}
	}

	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class LocalisedRoomItemOwnerLayerFrozenCheckAttribute : LocalisedOwnerModelCheckAttribute
	{
		/// <summary>
		/// Fails only when the item's owning layer has a frozen hierarchy, and then reports the
		/// layer's name. Non-items and items without an owner layer view pass.
		/// </summary>
		protected override bool CheckModel(object _model, out string _modelName)
		{
			GMRItem_Model itemModel = _model as GMRItem_Model;
			if (itemModel != null)
			{
				GMRLayer_View layerView = itemModel.OwnerLayer();
				if (layerView != null && layerView.hierarchyFrozen)
				{
					_modelName = layerView.name;
					return false;
				}
			}

			_modelName = "";
			return true;
		}
	}

	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class LocalisedRoomItemFrozenCheckAttribute : LocalisedOwnerModelCheckAttribute
	{
		/// <summary>
		/// Fails for non-items and for items that are frozen themselves, reporting the item's name.
		/// </summary>
		protected override bool CheckModel(object _model, out string _modelName)
		{
			GMRItem_Model itemModel = _model as GMRItem_Model;
			_modelName = itemModel != null ? itemModel.name : "";
			return itemModel != null && !itemModel.frozen;
		}
	}
}
