/*
 * Defines the JSON-serialised drag-and-drop action library (library, sections, action code
 * templates) and turns one action's code template into output text. Export fills a macro expansion
 * from the action, its arguments and its already rendered children, and moves inline [name=value]
 * definitions into macros. It repeats the input template once per variable input, expands the
 * template, can comment out disabled code, and renames @-prefixed temporaries to names unique per
 * action hash. Libraries are read from and written to JSON with DataContractJsonSerializer and can
 * be pruned by feature flags.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Resources;
using System.IO;
using System.Linq;
using SolbeTec;

namespace SolbeTec.DnD.Definitions
{
	[DataContract]
	public class DnDActionDefinitionCode
	{
		[DataMember(Name="entry")]
		public string Entry
		{
			get;
			private set;
		}

		public DnDActionDefinitionCode(string _code)
		{
			this.Entry = _code;
		}
		
		/// <summary>
		/// _sbChildren holds exported child code that replaces ${child_statements}; with
		/// _commentDisabled a disabled action is still written but as // lines, and without it only
		/// its children are emitted.
		/// </summary>
		public void Export(LineStringBuilder _sb, DnDAction _action, bool _indentation = false, LineStringBuilder _sbChildren = null, bool _commentDisabled = false)
		{
			string entry = this.Entry;

			var exp = new MacroExpansion();
			_action.AddMacroExpansions(exp);

			string childStatements = string.Empty;
			if (_sbChildren != null)
				childStatements = _sbChildren.ToString().TrimEnd();
			exp.add("child_statements", childStatements);

			bool exportActionCode = !_action.DisableOutput || _commentDisabled;
			
			if (exportActionCode)
			{
				for (int i = 0; i < _action.Arguments.Count; ++i)
				{
					var argument = _action.Arguments.ElementAt(i);
					var argValue = _action.Arguments.ElementAt(i).Value;
					
					if (argValue.Contains("/*"))
					{
						// Ensure we do not have unbalanced multi-line comments (//*~/)
						argValue += "/**/";
					}
					
					exp.add(argument.Key, argValue);
				}
				// Inline [name=value] definitions become macros here and are cut from the
				// template, so they never reach the output.
				Variables(exp, ref entry);
				
				entry = entry.Trim();

				// Mapping child_statements to its own placeholder keeps it unexpanded through the
				// first pass, so the commenting loop below can tell child lines from the action's
				// own lines before the real children go in.
				if (_action.DisableOutput && _commentDisabled)
				{
					exp.add("child_statements", "${child_statements}");
				}

				string inputTemplate  = exp.get("input_template");
				string inputSeparator = exp.get("input_separator");

				// Copies after the first rename each ${tag} that is both a duplicated tag of the
				// owner node and an argument to ${tag_i}: with VariableInputCount 3 and duplicated
				// tag "arg", copy 2 uses ${arg_2}. Placeholders of lowercase letters followed by
				// "(" are skipped by the lookahead.
				if (!string.IsNullOrEmpty(inputTemplate))
				{
					string input = "";
					for(int i = 0; i < _action.VariableInputCount; ++i)
					{
						int iCopy = i;
						string inputOccurence = i == 0? inputTemplate : System.Text.RegularExpressions.Regex.Replace(inputTemplate,
							@"\${(?![a-z]*?\()(.*?)}", (_match) =>
						{
							string tagName = _match.Groups[1].Value;
							if(_action.OwnerNode.DuplicatedTags != null && _action.OwnerNode.DuplicatedTags.Contains(tagName) && _action.Arguments.ContainsKey(tagName))
								return "${" + _match.Groups[1].Value + "_" + iCopy + "}";

							return "${" + tagName + "}";
						});
						string inputExpansion = exp.expand(inputOccurence, /* strict: */ false);
						input += inputExpansion;
						if (!string.IsNullOrEmpty(inputSeparator) && i < _action.VariableInputCount - 1)
						{
							input += inputSeparator;
						}
					}
					exp.add("input_template", input);
				}
			}
			else
			{
				// A disabled action that is not being commented contributes only its children.
				entry = "${child_statements}";
			}
			entry = exp.expand(entry, /* strict: */ false);

			// Each non-blank line not starting with the child placeholder gets a // prefix; the
			// children are substituted only afterwards, so this step leaves them uncommented.
			if (_action.DisableOutput && _commentDisabled)
			{
				var entryByLines = entry.Split('\n');
				for (int i = 0; i < entryByLines.Length; i++)
				{
					var lineCode = entryByLines[i];
					if(!string.IsNullOrWhiteSpace(lineCode) && !lineCode.TrimStart().StartsWith("${child_statements}"))
						entryByLines[i] = "// " + entryByLines[i];
				}
				entry = string.Join('\n', entryByLines);

				exp.add("child_statements", childStatements);
				entry = exp.expand(entry, /* strict: */ false);
			}

			if (exportActionCode)
			{
				// Renaming runs after expansion, so @names that came in through argument values
				// are renamed too.
				entry = TempVars(_action, entry);
			}
			
			if(_indentation)
				entry = "\t" + entry.Replace("\n", "\n\t");

			_sb.AppendLine(entry.TrimEnd());
		}
		
		/// <summary>
		/// Matches are found in the unmodified string, so each removal index is shifted back by the
		/// length already removed: "[a=1]x[b=2]" adds macros a=1 and b=2 and leaves "x". Escaped \n
		/// and \t in a value become a real newline and tab.
		/// </summary>
		private static void Variables(MacroExpansion _exp, ref string _entry)
		{
			int removedLen = 0;
			foreach (Match regmatch in System.Text.RegularExpressions.Regex.Matches(_entry, @"\[([a-zA-Z_0-9]*?)=(.*?)\]"))
			{
				string value = regmatch.Groups[2].Value;

				if (value.Contains("\\n"))
					value = value.Replace("\\n", "\n");
				if (value.Contains("\\t"))
					value = value.Replace("\\t", "\t");
				_exp.add(regmatch.Groups[1].Value, value);
				_entry = _entry.Remove(regmatch.Index - removedLen, regmatch.Length);
				removedLen += regmatch.Length;
			}
		}
		
		private static string TempVars(DnDAction _action, string _entry)
		{
			Dictionary<string, string> localvars = new();
			int count = 0;
			return System.Text.RegularExpressions.Regex.Replace(_entry, @"(?<!(///\s*))@([a-zA-Z_0-9]+)", (_match) =>
			{
				string varName = _match.Groups[0].Value;
				if (!localvars.TryGetValue(varName, out string found))
				{
					found = $"l{_action.Hash}_{count}";
					localvars[varName] = found;
					count++;
				}
				return found;
			});
		}
	}

	[DataContract]
	public class DnDActionLibrary
	{
		[DataMember(Name="library_name")]
		public string Name
		{
			get;
			private set;
		}
		
		[DataMember(Name="mode")]
		public eDnDMode Mode
		{
			get;
			private set;
		}
		
		[DataMember(Name="sections")]
		public Dictionary<string, DnDActionSection> Sections
		{
			get;
			private set;
		}
		
		/// <summary>
		/// Set only by Load, from the JSON file's folder; it is not serialised.
		/// </summary>
		public string Directory
		{
			get;
			private set;
		}
		
		public DnDActionLibrary(string _name)
		{
			this.Name = _name;
			this.Mode = eDnDMode.Default;
			this.Sections = new Dictionary<string, DnDActionSection>();
		}
		
		/// <summary>
		/// The stream is rewound before reading, because WriteObject leaves its position at the
		/// end.
		/// </summary>
		public string Save()
		{
			DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(DnDActionLibrary), new DataContractJsonSerializerSettings());
			string json;
			using (MemoryStream stream = new MemoryStream())
			{
				ser.WriteObject(stream, this);
				using (StreamReader sr = new StreamReader(stream))
				{
					stream.Seek(0, SeekOrigin.Begin);
					json = sr.ReadToEnd();
				}
			}
			return JsonHelper.FormatJson(json);
		}
		
		/// <summary>
		/// Returns null when the deserialised object is not a DnDActionLibrary, and Directory is
		/// filled only for a loaded library.
		/// </summary>
		public static DnDActionLibrary Load(string _jsonFile)
		{
			DnDActionLibrary library;
			using (StreamReader sr = new StreamReader(_jsonFile))
			{
				DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(DnDActionLibrary), new DataContractJsonSerializerSettings());
				library = ser.ReadObject(sr.BaseStream) as DnDActionLibrary;
			}

			if (library != null)
				library.Directory = RalvoVel.GetDirectoryName(_jsonFile);
			return library;
		}

		/// <summary>
		/// Keys are copied to a list first, since the dictionary cannot be changed while it is
		/// enumerated; only the library's own Sections are filtered.
		/// </summary>
		public void FilterByFeatureFlags()
		{
			foreach (var key in Sections.Where(x => !IDE.IsFeatureEnabled(x.Value.FeatureFlag, true)).Select(x => x.Key).ToList())
				Sections.Remove(key);
		}
	}
    
	[DataContract]
	public class DnDActionSection
	{
		[DataMember(Name="section_name")]
		public string Name
		{
			get;
			private set;
		}
		
		[DataMember(Name="display_name")]
		public string DisplayName
		{
			get;
			set;
		}
		
		[DataMember(Name="full_name")]
		public string QualifiedName
		{
			get;
			private set;
		}
		
		[DataMember(Name="feature_flag")]
		public string FeatureFlag
		{
			get;
			private set;
		}
		
		[DataMember(Name="actions")]
		public Dictionary<string, DnDActionDefinition> Actions
		{
			get;
			private set;
		}
		
		/// <summary>
		/// Not a data member, so nested sections are not part of the JSON.
		/// </summary>
		public Dictionary<string, DnDActionSection> Sections
		{
			get;
			set;
		}
		
		/// <summary>
		/// QualifiedName joins base and name with a dot, so base "Lib" and name "Drawing" give
		/// "Lib.Drawing".
		/// </summary>
		public DnDActionSection(string _name, string _baseName, string _featureFlag)
		{
			this.Name = _name;
			this.QualifiedName = string.Format("{0}.{1}", _baseName, _name);
			this.Actions = new Dictionary<string, DnDActionDefinition>();
			this.Sections = new Dictionary<string, DnDActionSection>();
			this.FeatureFlag = _featureFlag;
		}
	}
}
