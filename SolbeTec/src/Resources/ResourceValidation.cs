/*
 * Checks proposed names for resources, room layers, UI layers, notes, folders, room-order groups
 * and extension members. Each validator returns true when the name is acceptable. When the
 * broadcast flag is set, it also raises OnValidationError with a localised message describing the
 * failure. The checks run in a fixed order, and the first failure decides the message. Several
 * validators return false for a blank name without raising any message. Uniqueness rules differ
 * between validators: some lookups use case-sensitive equality and others ignore case.
 */
using System;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GMLParserLibrary;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.TextEditor;
using System.Linq;

namespace SolbeTec.Resources
{
	public static class ResourceValidation
	{
		public delegate void ValidationErrorCallback(string _errorMsg);
		/// <summary>
		/// Raised only when a validator is called with _broadcast true and the name fails.
		/// Subscribers receive the already formatted message.
		/// </summary>
		public static event ValidationErrorCallback OnValidationError;

		/// <summary>
		/// The checks run in this order: valid identifier characters, uniqueness in the project,
		/// not a built-in GML function, constant or variable, and not a keyword. A built-in name
		/// gets the same "InvalidName_NameInUse" message as a genuine duplicate.
		/// </summary>
		public static bool UniqueResourceNameValidator(ResourceBase _resource, string value, bool _broadcast)
		{
			string validationResponse = null;
			
			if (CoreValidation.IsValidVariableName(value))
			{
				if (CoreValidation.ValidateResourceNameIsUnique(_resource, value))
				{
					if (IsBuiltInGMLName(value))
					{
						validationResponse = string.Format(Language.GetString("InvalidName_NameInUse"), value);
					}
					else if (IsValueKeyword(value))
					{
						validationResponse = string.Format(Language.GetString("InvalidName_KeywordReserved"), value);
					}
				}
				else
				{
					validationResponse = string.Format(Language.GetString("InvalidName_NameInUse"), value);
				}
			}
			else
			{
				validationResponse = string.Format(Language.GetString("InvalidName_InvalidCharacters"), value);
			}
			
			if (validationResponse != null && _broadcast)
				OnValidationError?.Invoke(validationResponse);
			
			return (validationResponse == null);
		}

		/// <summary>
		/// Adds one rule to the general name check: a room instance may not share its name with any
		/// layer of its own room, compared case-sensitively. Resources that are not instances, or
		/// have no room, skip this step.
		/// </summary>
		public static bool RoomInstanceNameValidator(ResourceBase _resource, string value, bool _broadcast)
		{
			bool retVal = UniqueResourceNameValidator(_resource, value, _broadcast);
			if (retVal)
			{
				var room = (_resource as GMRInstance)?.OwnerRoom;
				if (room != null)
				{
					if (room.AllLayers().FirstOrDefault(_layer => _layer.name == value) != null)
					{
						if (_broadcast)
							OnValidationError?.Invoke(string.Format(Language.GetString("InvalidName_NameInUse"), value));
						retVal = false;
					}
				}
			}		
			return retVal;
		}

		public static bool IsBuiltInGMLName(string _name)
		{
			if (TextEditorManager.CodeDef.IsBuiltinFunction(_name))
				return true;
			if (TextEditorManager.CodeDef.IsBuiltinConstant(_name))
				return true;
			if (TextEditorManager.CodeDef.IsBuiltinVariable(_name))
				return true;
			return false;

		}

		/// <summary>
		/// Note names must be valid file names rather than identifiers, and must be unique among
		/// resources.
		/// </summary>
		public static bool NotesNameValidator(ResourceBase _resource, string _name, bool _broadcast)
		{
			if (string.IsNullOrWhiteSpace(_name))
				return false;

			if (!(CoreValidation.IsValidFilename(_name)))
			{
				if (_broadcast)
				{
					string str = string.Format(Language.GetString("Validate_InvalidFilename"), _name);
					OnValidationError?.Invoke(str);
				}

				return false;
			}

			if (!(CoreValidation.ValidateResourceNameIsUnique(_resource, _name)))
			{
				if (_broadcast)
				{
					string str = string.Format(Language.GetString("InvalidName_NameInUse"), _name);
					OnValidationError?.Invoke(str);
				}

				return false;
			}

			return true;
		}

		public static bool FolderNameValidator(ResourceBase _resource, string _name, bool _broadcast)
		{
			if (string.IsNullOrWhiteSpace(_name))
				return false;
			
			if (!(CoreValidation.ValidateFolderName(_resource, _name)))
			{
				if (_broadcast)
				{
					string formatting;
					// Telling the two failures apart changes only the message. A folder among the
					// parent's folder children with the same name gives the duplicate-child
					// message, and any other failure gives the invalid group name message.
					if (((_resource.parent as IResourceContainer).GetResources(ContainerSorting.FoldersOnly, false).FirstOrDefault(_folder => _folder.name == _name) != null))
					{
						formatting = "InvalidMove_DuplicateChildName";
					}
					else
					{
						formatting = "InvalidName_InvalidGroupName";
					}
					var str = string.Format(Language.GetString(formatting, _name));
					OnValidationError?.Invoke(str);
				}

				return false;
			}
			return true;
		}

		/// <summary>
		/// A node that is null or not a group is rejected silently. Groups with no parent are
		/// compared against the project's top-level room order nodes. Only group siblings with the
		/// same name, compared case-sensitively, count as duplicates.
		/// </summary>
		public static bool RoomOrderGroupNameValidator(GMRoomOrderNode _groupNode, string _name, bool _broadcast)
		{
			if (_groupNode == null || !_groupNode.IsGroupNode)
				return false;

			if (string.IsNullOrWhiteSpace(_name))
				return false;

			var siblingNodes = _groupNode.parent?.children ?? ProjectInfo.Current.RoomOrderNodes;
			if (siblingNodes.Any(_node => _node.IsGroupNode && _node.groupName == _name))
			{
				if (_broadcast)
				{
					var str = string.Format(Language.GetString("InvalidName_DuplicateGroupName", _name));
					OnValidationError?.Invoke(str);
				}
				return false;
			}
			return true;
		}
		
		public static bool RoomLayerNameValidator(ResourceBase _resource, string _name, bool _broadcast)
		{
			string validationResponse = null;

			if (!(CoreValidation.IsValidVariableName(_name)))
			{
				validationResponse = string.Format(Language.GetString("InvalidName_InvalidCharacters"), _name);
			}
			else
			{
				GMRLayer rlayer = _resource as GMRLayer;
				// A layer that is not a GMRLayer is passed as null with a null room, so only the
				// project-wide checks in IsValidRoomLayerName apply to it.
				if (!IsValidRoomLayerName(_resource as GMRLayer, _name, rlayer?.OwnerRoom))
				{
					validationResponse = string.Format(Language.GetString("Validate_UniqueLayerName"), _name);
				}
				
			}

			if (_broadcast && validationResponse != null)
				OnValidationError?.Invoke(validationResponse);

			return (validationResponse == null);
		}

		/// <summary>
		/// Returns true only if the name passes all three checks in turn. It must not match any UI
		/// layer name, ignoring case. It must be unique among the owner room's layers. It must not
		/// resolve to a project instance whose room is the owner room. Once one check fails, the
		/// later checks are skipped.
		/// </summary>
		public static bool IsValidRoomLayerName(GMRLayer _rlayer, string _name, GMRoom _ownerRoom)
		{
			bool keepLooking = true;
			GMRoomUI uiManager = ProjectInfo.Current?.GetResourcesByType<GMRoomUI>()?.FirstOrDefault() as GMRoomUI;
			if (uiManager?.GetUILayers().FirstOrDefault(_uilayer => _name.Equals(_uilayer.name, StringComparison.OrdinalIgnoreCase)) != null)
			{
				keepLooking = false;
			}

			if (keepLooking && _ownerRoom != null)
			{
				if (!GMRoom.ValidateLayerNameIsUnique(_name, _rlayer, _ownerRoom))
				{
					keepLooking = false;
				}
			}
			if (keepLooking)
			{
				if ((ProjectInfo.Current?.FindResourceByName(_name) as GMRInstance)?.OwnerRoom == _ownerRoom)
				{
					keepLooking = false;
				}
			}
			return keepLooking;
		}

		/// <summary>
		/// Conflict checks run only for GMRUILayer resources. Any other resource passes if its name
		/// has valid characters.
		/// </summary>
		public static bool RoomUILayerNameValidator(ResourceBase _resource, string _name, bool _broadcast)
		{
			string validationResponse = null;

			if (!(CoreValidation.IsValidVariableName(_name)))
			{
				validationResponse = string.Format(Language.GetString("InvalidName_InvalidCharacters"), _name);
			}
			else
			{
				bool isConflict = false;
				if (_resource is GMRUILayer)
				{
					// These two names are reserved for UI layers regardless of case, so
					// "instances" is also rejected.
					if (_name.Equals("Instances", StringComparison.OrdinalIgnoreCase) ||
						_name.Equals("Background", StringComparison.OrdinalIgnoreCase))
					{
						isConflict = true;
					}
					else
					{
						GMRoomUI uiManager =
							ProjectInfo.Current?.GetResourcesByType<GMRoomUI>()?.FirstOrDefault() as GMRoomUI;
						if (uiManager != null)
						{
							// The layer itself is excluded, so re-confirming a UI layer's current
							// name does not count as a clash with itself.
							if (uiManager.GetUILayers().FirstOrDefault(_uilayer => _uilayer != _resource &&
																				   _name.Equals(_uilayer.name,
																					   StringComparison.OrdinalIgnoreCase)) !=
								null)
							{
								isConflict = true;
							}

							if (!isConflict)
							{
								// After the UI layers, every layer in every room is also checked,
								// ignoring case. The first match found stops the scan.
								var rooms = ProjectInfo.Current?.GetResourcesByType<GMRoom>().Select(_res => (GMRoom) _res);
								foreach (var room in rooms)
								{
									if (room.AllLayers().Any(_layer =>
										_name.Equals(_layer.name, StringComparison.OrdinalIgnoreCase)))
									{
										isConflict = true;
										break;
									}

								}
							}
						}
					}
				}

				if (isConflict)
				{
					validationResponse = string.Format(Language.GetString("InvalidName_NameInUse"), _name);
				}
			}

			if (_broadcast && validationResponse != null)
				OnValidationError?.Invoke(validationResponse);

			return (validationResponse == null);
		}

		/// <summary>
		/// Unlike general resources, extension functions are checked only against other extension
		/// functions. Finding the resource itself under that name is allowed, so an unchanged name
		/// passes.
		/// </summary>
		public static bool ExtensionFunctionNameValidator(ResourceBase _resource, string _name, bool _broadcast)
		{
			string validationResponse = null;

			if (string.IsNullOrWhiteSpace(_name))
				return false;

			if (!(CoreValidation.IsValidVariableName(_name)))
			{
				validationResponse = string.Format(Language.GetString("InvalidName_InvalidCharacters"), _name);
			}
			else
			{
				GMExtensionFunction function = ResourcesHelper.FindExtensionFunction(_name);
				if ((function != null) && (function != _resource))
				{
					validationResponse = string.Format(Language.GetString("InvalidName_NameInUse"), _name);
				}
			}

			if (_broadcast && validationResponse != null)
				OnValidationError?.Invoke(validationResponse);

			return (validationResponse == null);
		}

		/// <summary>
		/// Mirrors the function check, using the extension constant lookup instead.
		/// </summary>
		public static bool ExtensionConstantNameValidator(ResourceBase _resource, string _name, bool _broadcast)
		{
			string validationResponse = null;

			if (string.IsNullOrWhiteSpace(_name))
				return false;

			if (!(CoreValidation.IsValidVariableName(_name)))
			{
				validationResponse = string.Format(Language.GetString("InvalidName_InvalidCharacters"), _name);
			}
			else
			{
				GMExtensionConstant constant = ResourcesHelper.FindExtensionConstant(_name);
				if (constant != null && constant != _resource)
				{
					validationResponse = string.Format(Language.GetString("InvalidName_NameInUse"), _name);
				}
			}

			if (_broadcast && validationResponse != null)
				OnValidationError?.Invoke(validationResponse);

			return (validationResponse == null);
		}

		/// <summary>
		/// Parses the name as an expression with the project's active parser and treats any parse
		/// error as meaning the name is reserved, since a plain identifier parses cleanly. With no
		/// current project the check is skipped and the name is not treated as a keyword.
		/// </summary>
		private static bool IsValueKeyword(string _value)
		{
			bool retVal = true;
			if(ProjectManager.Current != null)
				if(ProjectManager.Current.isEcma)
					retVal = new JavaScriptParser().ParseExpression( _value ).m_errors.Count != 0;
			else
				retVal = GMLParserFactory.New().ParseExpression(_value, false, false).m_errors.Count != 0;
			else
				retVal = false;
			
			return retVal;
		}
	}
}
