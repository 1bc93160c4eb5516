/*
 * Adjusts drag-and-drop actions saved by older projects to fit the installed library. Patch files
 * of lines "old -> new", where # starts a comment, fill a shared rename table that PatchActionName
 * follows. PatchArgument splits a saved argument into tag and value. When the saved action version
 * differs from the definition's, it rewrites known old per-action numeric values into named
 * constants or new tags.
 */
using System.Collections.Generic;
using System.IO;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;

namespace SolbeTec.DnD
{
	internal static class DnDPatcher
	{
		/// <summary>
		/// Unknown means no "-&gt;" was found on the line.
		/// </summary>
		private enum ePatch
		{
			Unknown,
			Move
		}
		
		/// <summary>
		/// Shared by all loaded patch files and only ever added to; a second line with the same old
		/// name makes Dictionary.Add throw.
		/// </summary>
		private static IDictionary<string, string> ActionMoveTable = new Dictionary<string, string>();
		
		/// <summary>
		/// Parsing runs inside the FileSystem callbacks and only when the stream result is a
		/// StreamReader; the failure callback logs the file name to the studio console.
		/// </summary>
		public static void LoadPatchFile(string _filename)
		{
			FileSystem.FileExists(_filename, (p1, p2) =>
			{
				FileSystem.GetStream(_filename, (_result, _data) =>
				{
					if (!(_result is StreamReader reader)) return;
					ParsePatchFile(_filename, reader);
				}, (a, b, c) =>
				{
					StudioConsole.WriteLine("Failed to load patch file '{0}' for DnD library.", _filename);
				}, -999, null);
			}, null);
		}

		/// <summary>
		/// Text before the first "-&gt;" is the old name, text after it the new one, and '#' ends
		/// the line, so "A.B -&gt; A.C # moved" maps A.B to A.C. A line with no "-&gt;", including
		/// a blank or comment-only line, logs an unknown-action message; the reader is disposed at
		/// the end.
		/// </summary>
		private static void ParsePatchFile(string _filename, StreamReader _stream)
		{
			using (_stream)
			{
				string line;
				while ((line = _stream.ReadLine()) is not null)
				{
					ePatch patch = ePatch.Unknown;
					string internalName = string.Empty;
					string userValue = string.Empty;
					for (int i = 0; i < line.Length; i++)
					{
						char c = line[i];
						if (c == '#') break;
						else if (c == '-' && i + 1 < line.Length && line[i + 1] == '>')
						{
							patch = ePatch.Move;
							++i;
						}
						else if (patch == ePatch.Unknown)
							internalName += c;
						else
							userValue += c;
					}

					internalName = internalName.Trim();
					userValue = userValue.Trim();
					
					if (patch == ePatch.Move)
					{
						ActionMoveTable.Add(internalName, userValue);
					}
					else
					{
						StudioConsole.WriteLine("Unknown DnD library patch action in '{0}'", _filename);
					}
				}
			}
		}

		/// <summary>
		/// Follows renames in a chain until a name has no entry, so A→B plus B→C turns A into C.
		/// </summary>
		public static string PatchActionName(string _actionName)
		{
			if (ActionMoveTable == null) return _actionName;
			while (ActionMoveTable.TryGetValue(_actionName, out string newValue))
				_actionName = newValue;
			return _actionName;
		}

		/// <summary>
		/// From version 1.0 on, an unquoted value may carry its tag before a three-character "\"
		/// \"" separator, so halign" "0 yields tag "halign" and value "0"; version 0.0 values have
		/// no tag, leaving it null. "$(13_10)" becomes a newline.
		/// </summary>
		public static System.Tuple<string, string> PatchArgument(DnDAction _action, string _value)
		{
			string argTag = null;
			if (_action.Version > _action.Definition.Version)
			{
				StudioConsole.WriteLine("Cannot load DnD: version is newer than the installed library. Update the library to load this project.");
			}
			string argValue;
			if (_action.Version == 0.0)
			{
				// Versions earlier than 1.0 had simply one type of argument
				argValue = DnDManager.RemoveQuotation(_value);
			}
			else
			{
				// Other versions have tagged arguments
				argValue = DnDManager.RemoveQuotation(_value);
				int quotationPos = argValue.IndexOf("\" \"", System.StringComparison.Ordinal);
				if (quotationPos > -1)
				{
					argTag = argValue.Substring(0, quotationPos);
					argValue = argValue.Remove(0, argTag.Length + 3);
				}
			}
			
			argValue = argValue.Replace("$(13_10)", "\n");

			// Fixups run only when saved and definition versions differ; each case also skips
			// actions saved at 1.1 or later.
			if (_action.Version != _action.Definition.Version)
			{
				FixActionSpecificArgument(_action, ref argTag, ref argValue);
			}
			return new System.Tuple<string, string>(argTag, argValue);
		}
		
		/// <summary>
		/// Chooses the fixup by the action's qualified name and rewrites an old number to the named
		/// constant the newer definition uses; values not listed are left as they are.
		/// </summary>
		private static void FixActionSpecificArgument(DnDAction _action, ref string _tag, ref string _value)
		{
			string fullName = _action.QualifiedName;
			switch (fullName)
			{
				case "EvdaRen Games.Drawing.Set_Alignment":
					if (_action.Version >= 1.1) break;

					// Any tag other than halign, null included, gets the vertical constant.
					if (_value == "0") { _value = _tag == "halign" ? "fa_left" : "fa_top"; }
					else if (_value == "1") { _value = _tag == "halign" ? "fa_center" : "fa_middle"; }
					else if (_value == "2") { _value = _tag == "halign" ? "fa_right" : "fa_bottom"; }	
					break;
				case "EvdaRen Games.Gamepad.Get_Gamepad_Axis_Value":
					if (_action.Version >= 1.1 || _tag != "axis") break;
					if (_value == "0") { _value = "gp_axislh"; }
					else if (_value == "1") { _value = "gp_axislv"; }
					else if (_value == "2") { _value = "gp_axisrh"; }
					else if (_value == "3") { _value = "gp_axisrv"; }
					break;
				case "EvdaRen Games.Gamepad.Get_Gamepad_Trigger_Value":
					if (_action.Version >= 1.1 || _tag != "trigger") break;
					if (_value == "0") { _value = "gp_shoulderlb"; }
					else if (_value == "1") { _value = "gp_shoulderrb"; }
					break;
				case "EvdaRen Games.Gamepad.If_Gamepad_Button_Down":
				case "EvdaRen Games.Gamepad.If_Gamepad_Button_Pressed":
				case "EvdaRen Games.Gamepad.If_Gamepad_Button_Released":
					if (_action.Version >= 1.1 || _tag != "btn") break;
					if (_value == "0") { _value = "gp_face4"; }
					else if (_value == "1") { _value = "gp_face3"; }
					else if (_value == "2") { _value = "gp_face1"; }
					else if (_value == "3") { _value = "gp_face2"; }
					else if (_value == "4") { _value = "gp_shoulderl"; }
					else if (_value == "5") { _value = "gp_shoulderr"; }
					else if (_value == "6") { _value = "gp_padu"; }
					else if (_value == "7") { _value = "gp_padl"; }
					else if (_value == "8") { _value = "gp_padd"; }
					else if (_value == "9") { _value = "gp_padr"; }
					else if (_value == "10") { _value = "gp_stickl"; }
					else if (_value == "11") { _value = "gp_stickr"; }
					else if (_value == "12") { _value = "gp_select"; }
					else if (_value == "13") { _value = "gp_start"; }
					break;
				case "EvdaRen Games.Paths.Start_Path":
					if (_action.Version >= 1.1) break;
					if (_tag == "atend")
					{
						if (_value == "0") { _value = "path_action_stop"; }
						else if (_value == "1") { _value = "path_action_restart"; }
						else if (_value == "2") { _value = "path_action_continue"; }
						else if (_value == "3") { _value = "path_action_reverse"; }
					}
					else if (_tag == "relative")
					{
						if (_value == "0") { _value = "false"; }
						else if (_value == "1") { _value = "true"; }
					}
					break;
				// A missing seek argument first gets "0"; an old pos_relative argument is then
				// renamed to seek and the stored seek removed, so the returned pair carries the
				// only seek value.
				case "EvdaRen Games.Buffers.Buffer_Seek":
					if (_action.Version >= 1.1) break;

					if (!_action.Arguments.ContainsKey("seek"))
					{
						_action.Arguments["seek"] = "0";
					}
					
					if (_tag == "pos_relative")
					{
						_tag = "seek";
						_action.Arguments.Remove("seek");
					}
					break;
				// Old arg1 to arg3 tags become arg_1 to arg_3 and each raises VariableInputCount,
				// matching the ${arg_i} names Export gives repeated input copies.
				case "EvdaRen Games.Common.Execute_Script":
					if (_action.Version >= 1.1) break;

					switch (_tag)
					{
						case "arg0":
							_tag = "arg";
							break;
						case "arg1":
							_tag = "arg_1";
							++_action.VariableInputCount;
							break;
						case "arg2":
							_tag = "arg_2";
							++_action.VariableInputCount;
							break;
						case "arg3":
							_tag = "arg_3";
							++_action.VariableInputCount;
							break;
					}
					break;
				// Unlike the other cases, the value here is remapped whatever its tag.
				case "EvdaRen Games.Mouse & Keyboard.If_Mouse_Down":
				case "EvdaRen Games.Mouse & Keyboard.If_Mouse_Pressed":
				case "EvdaRen Games.Mouse & Keyboard.If_Mouse_Released":
					if (_action.Version >= 1.1) break;
					
					switch (_value)
					{
						case "0":
							_value = "mb_left";
							break;
						case "1":
							_value = "mb_middle";
							break;
						case "2":
							_value = "mb_right";
							break;
						case "3":
							_value = "mb_any";
							break;
						case "4":
							_value = "mb_none";
							break;
					}

					break;
				// The value is a comma-separated list and each old bit value becomes the angle in
				// this table, so "4,32" becomes "90,0"; a part not listed adds no text.
				case "EvdaRen Games.Movement.Set_Direction_Random":
				case "EvdaRen Games.Movement.Set_Direction_Fixed":
					if (_action.Version >= 1.1) break;

					var newValue = "";
					var args = _value.Split(',');
					for(int i = 0; i < args.Length; ++i)
					{
						var intPart = args[i];
						
						if(!string.IsNullOrEmpty(newValue))
							newValue += ",";

						switch (intPart)
						{
							case "1":
								newValue += "-1";
								break;
							case "2":
								newValue += "135";
								break;
							case "4":
								newValue += "90";
								break;
							case "8":
								newValue += "45";
								break;
							case "16":
								newValue += "180";
								break;
							case "32":
								newValue += "0";
								break;
							case "64":
								newValue += "225";
								break;
							case "128":
								newValue += "270";
								break;
							case "256":
								newValue += "315";
								break;
						}
					}
					_value = newValue;
					break;
			}
		}
		
		/// <summary>
		/// Logs the newer-version warning, then delegates to PatchArgument, which checks and logs
		/// it again.
		/// </summary>
		public static System.Tuple<string, string> PatchSaveInfo(DnDAction _action, string _value)
		{
			if (_action.Version > _action.Definition.Version)
			{
				StudioConsole.WriteLine("Cannot load DnD: version is newer than the installed library. Update the library to load this project.");
			}

			return PatchArgument(_action, _value);
		}
	}
}
