/*
 * Keeps per-language symbol tables (keywords, functions, variables, constants, struct members,
 * obsolete and hidden entries, with American and UK spelling variants), fills them by parsing
 * line-based definition text, and copies them into sorted lists for code completion. Editor
 * queries read those tables and the document's colour spans to classify words, match brackets and
 * quotes, and build argument hints for the status bar. Syntax checking is debounced: Dirty and
 * MarkAsDirty queue work and stamp the time, and a static tick event that every instance joins in
 * its constructor runs Tick, which flushes the queues after the configured quiet period. The Add
 * methods must run before BuildSymbolLists, and UpdateFunctionList needs the built-in list that
 * BuildSymbolLists saves.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FendaRen.Text;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;

namespace FendaRen.Config
{
	public class CodeDefinition
	{
		/// <summary>
		/// Signature of the feature-flag test used by TrimByFeatureFlag, which passes only the
		/// feature name, so the optional flag keeps its default of false.
		/// </summary>
		public delegate bool FeatureEnabledCheckStrategy(string _feature, bool enabledIfFlagIsNullOrEmpty = false);

		#region DirtySyntax

		/// <summary>
		/// Pairs a resource with the file contents queued for it by MarkAsDirty; Tick hands both to
		/// SpawnTask.
		/// </summary>
		public class ParsableDoc
		{
			public ResourceBase docRef;
			public string       docFile;

			public ParsableDoc(ResourceBase _res, string _contents)
			{
				docRef  = _res;
				docFile = _contents;
			}
		}

		/// <summary>
		/// Milliseconds (ticks divided by ticks per millisecond) of the latest Dirty or MarkAsDirty
		/// call. Both queues share it, so any new insert delays the flush of both.
		/// </summary>
		private long                                  m_lastInsertTime;
		/// <summary>
		/// Keyed by resource, and MarkAsDirty only adds missing keys, so the contents first queued
		/// for a resource are the ones passed to SpawnTask, even if later calls arrive before the
		/// flush.
		/// </summary>
		private Dictionary<ResourceBase, ParsableDoc> docsToParse = new Dictionary<ResourceBase, ParsableDoc>();

		/// <summary>
		/// Documents waiting for ParseSyntax; Dirty keeps each document in the list at most once.
		/// </summary>
		private List<Document> m_docsToCheck = new List<Document>();

		public WeakEventStruct<Action<string>> OnDocumentParsed = new WeakEventStruct<Action<string>>();
		public WeakEventStruct<Action>         OnReferencesBuilt = new WeakEventStruct<Action>();
		/// <summary>
		/// Fallback for GetStatusBarString: it is invoked with a function name that no table knows,
		/// and its result is cast to string and used as the argument hint.
		/// </summary>
		public WeakEventStruct<Func<string, string>> OnFunctionArgsNotFound = new WeakEventStruct<Func<string, string>>();

		/// <summary>
		/// Quiet period in milliseconds; stays 2000 until the preference is read on load or change.
		/// </summary>
		private int m_checkDelayMs = 2000;

		//Static Ticker
		private static event TickCodeDef OnTickCodeDef = () => { };

		/// <summary>
		/// Each instance adds its Tick in the constructor, so one call ticks every subscribed
		/// instance.
		/// </summary>
		public static void DoTick()
		{
			OnTickCodeDef();
		}

		#endregion

		/// <summary>
		/// Plain set of names with no argument text; adding a name twice keeps one copy.
		/// </summary>
		public class SymbolSet
		{
			public HashSet<string> m_symbols = new HashSet<string>();

			public void Add(string _name)
			{
				m_symbols.Add(_name);
			}

			public bool Find(string _name)
			{
				return m_symbols.Contains(_name);
			}
		}

		//----------------------------------------------------------

		public struct FunctionDef
		{
			public string Name;
			public string Args;

			public FunctionDef(string _name, string _args)
			{
				Name = _name;
				Args = _args;
			}
		}

		/// <summary>
		/// Maps a name to its argument text, such as "(x, y)"; names added without arguments map to
		/// an empty string, and adding a name again overwrites its arguments.
		/// </summary>
		public class FunctionSet
		{
			public Dictionary<string, string> m_functions =
				new Dictionary<string, string>();

			public void Add(string _fname)
			{
				m_functions[_fname] = string.Empty;
			}

			public void Add(string _fname, string _args)
			{
				m_functions[_fname] = _args;
			}

			public bool Find(string _fname)
			{
				return m_functions.ContainsKey(_fname);
			}

			public bool Find(string _fname, out string _args)
			{
				_args = null;
				return m_functions.TryGetValue(_fname, out _args);
			}

			/// <summary>
			/// Returns a snapshot sorted by Name with string.CompareTo, which is culture-sensitive;
			/// later changes to the set do not reach the returned list.
			/// </summary>
			internal List<FunctionDef> BuildFunctionList()
			{
				List<FunctionDef> outList =
					new List<FunctionDef>(m_functions.Count);

				foreach (KeyValuePair<string, string> pair in m_functions)
				{
					outList.Add(new FunctionDef(pair.Key, pair.Value));
				}

				outList.Sort((a, b) => { return (a.Name.CompareTo(b.Name)); });

				return (outList);
			}
		}

		/// <summary>
		/// Line range of a foldable region and its tag.
		/// </summary>
		public class RegionDef
		{
			public int    StartLine;
			public int    EndLine;
			public string Tag;

			public RegionDef(string _tag, int _startLine, int _endLine)
			{
				Tag       = _tag;
				StartLine = _startLine;
				EndLine   = _endLine;
			}

			/// <summary>
			/// Orders by StartLine via subtraction: a region starting on 10 against one starting on
			/// 4 gives 6, so the earlier region sorts first.
			/// </summary>
			public int CompareTo(RegionDef _other)
			{
				return (StartLine - _other.StartLine);
			}
		}

		/// <summary>
		/// Result of GetSymbolMatch: OFF when the cursor is not on a matchable character or is in a
		/// comment or string, FAILED when no partner is found, SUCCESS when the partner's line and
		/// column are set.
		/// </summary>
		public enum ESymbolMatchType
		{
			E_MATCH_OFF,
			E_MATCH_FAILED,
			E_MATCH_SUCCESS
		}

		/// <summary>
		/// Members of a struct opened by a "??Name" line in AddSymbols, split into plain, '$'
		/// (American) and '£' (British) member sets.
		/// </summary>
		public class StructDef
		{
			public string      Name;
			public FunctionSet Members;
			public FunctionSet MembersAmerican;
			public FunctionSet MembersBritish;

			public StructDef(string _name)
			{
				Name           = _name;
				Members        = new FunctionSet();
				MembersAmerican = new FunctionSet();
				MembersBritish = new FunctionSet();
			}
		};

		public CodeDefinition()
		{
			m_functions         = new FunctionSet();
			m_functionsAmerican = new FunctionSet();
			m_functionsUK       = new FunctionSet();
			m_variables         = new FunctionSet();
			m_variableInstance  = new FunctionSet();
			m_constants         = new SymbolSet();
			m_variablesAmerican = new FunctionSet();
			m_constantsAmerican = new SymbolSet();
			m_variablesUK       = new FunctionSet();
			m_constantsUK       = new SymbolSet();
			m_keywords          = new FunctionSet();
			m_obsoletes         = new FunctionSet();
			m_obsoletesAmerican = new FunctionSet();
			m_hiddenFunctions   = new FunctionSet();
			m_obsoletesUK       = new FunctionSet();
			m_structs           = new Dictionary<string, StructDef>();
			m_functionsUser     = new Dictionary<string, FunctionSet>();

			m_lineCommentString = "//";

			// Index 0 holds the block-comment opener and index 1 the closer, read by the two
			// properties below.
			m_globalCommentString    = new string[2];
			m_globalCommentString[0] = "/*";
			m_globalCommentString[1] = "*/";

			// The delay preference is re-read whenever preferences load, and on change only when
			// that key is among the changed names.
			PreferencesManager.OnLoaded.DoEveryTime(() =>
			{
				m_checkDelayMs = PreferencesManager.Get<int>("cloud.Text Editors.SyntaxCheckingDelay");
			});

			PreferencesManager.OnChange.DoEveryTime(_changes =>
			{
				if (_changes.Contains("cloud.Text Editors.SyntaxCheckingDelay"))
				{
					m_checkDelayMs = PreferencesManager.Get<int>("cloud.Text Editors.SyntaxCheckingDelay");
				}
			});
			
			// Joining the static event is what lets DoTick reach this instance's queues.
			OnTickCodeDef += Tick;
		} // CodeDefinition

		~CodeDefinition()
		{
			OnTickCodeDef -= Tick;
		}

		public string LineCommentString
		{
			get { return (m_lineCommentString); }
		}

		public string GlobalCommentStartString
		{
			get { return (m_globalCommentString[0]); }
		}

		public string GlobalCommentEndString
		{
			get { return (m_globalCommentString[1]); }
		}

		//------------------------------------------------------------------------------
		protected bool m_USSpelling;

		//------------------------------------------------------------------------------
		protected Dictionary<string, FunctionSet> m_functionsUser;
		/// <summary>
		/// Built-in functions parsed from symbol text; the per-key user sets in m_functionsUser are
		/// merged with them by UpdateFunctionList.
		/// </summary>
		protected FunctionSet                     m_functions;
		protected FunctionSet                     m_functionsAmerican;
		protected FunctionSet                     m_functionsUK;

		/// <summary>
		/// Plain built-in variables; m_variableInstance holds entries tagged with '@'.
		/// </summary>
		protected FunctionSet m_variables;
		protected FunctionSet m_variableInstance;
		protected FunctionSet m_variablesAmerican;
		protected FunctionSet m_variablesUK;

		protected SymbolSet m_constants;
		protected SymbolSet m_constantsAmerican;
		protected SymbolSet m_constantsUK;

		protected FunctionSet m_keywords;
		protected FunctionSet m_hiddenFunctions;
		protected FunctionSet m_obsoletes;
		protected FunctionSet m_obsoletesUK;
		protected FunctionSet m_obsoletesAmerican;

		protected Dictionary<string, StructDef> m_structs;

		/// <summary>
		/// Sorted snapshots made by BuildSymbolLists for code completion; they are null until then,
		/// which AddMatchingSymbols tolerates by skipping.
		/// </summary>
		protected List<FunctionDef> m_varList;
		protected List<FunctionDef> m_varInstanceList;
		protected List<FunctionDef> m_varAmericanList;
		protected List<FunctionDef> m_varUKList;

		protected List<string> m_constantList;
		protected List<string> m_constantAmericanList;
		protected List<string> m_constantUKList;

		protected List<FunctionDef> m_keywordList;
		protected List<FunctionDef> m_functionList;

		/// <summary>
		/// Copy of the built-in function list, kept so UpdateFunctionList can restart from it and
		/// user functions do not pile up across calls.
		/// </summary>
		protected List<FunctionDef> m_builtinFunctionList;

		protected List<FunctionDef> m_functionAmericanList;
		protected List<FunctionDef> m_functionUKList;

		protected List<FunctionDef> m_obsoleteList;
		protected List<FunctionDef> m_obsoleteUKList;
		protected List<FunctionDef> m_obsoleteAmericanList;

		protected string m_lineCommentString;
		protected string[] m_globalCommentString;
		public string m_extension;

		//------------------------------------------------------------------------------
		protected IEnumerable<string> GetLines(string _text)
		{
			// StringReader.ReadLine splits on \n, \r or \r\n and the lines are yielded lazily; the
			// reader is disposed when enumeration ends or is abandoned.
			using (var sr = new StringReader(_text))
			{
				string line;
				while ((line = sr.ReadLine()) != null)
					yield return line;
			}
		}

		//------------------------------------------------------------------------------
		protected virtual void AddKeywords(string _keywords)
		{
			foreach (string line in GetLines(_keywords))
			{
				// The test runs on the untrimmed line, so only lines whose very first characters
				// are // count as comments.
				if (line.StartsWith("//"))
					continue;

				string content = line.Trim();
				if (content.Length > 0)
				{
					int bracketIdx = 0;

					// A '(' after at least one character splits name and arguments:
					// "repeat(count)" gives name "repeat" with "(count)". A line starting with '('
					// has index 0 and is stored whole as a name.
					if ((bracketIdx = content.IndexOf('(')) > 0)
					{
						string funcname = content.Substring(0, bracketIdx);
						string funcargs = content.Substring(bracketIdx);

						m_keywords.Add(funcname, funcargs);
					}
					else
						m_keywords.Add(content);
				}
			}
		}

		//------------------------------------------------------------------------------
		protected virtual void AddSymbols_Basic(string _symbols)
		{
			foreach (string line in GetLines(_symbols))
			{
				string content = line.Trim();
				if (content.Length > 0)
				{
					// Lines starting with '#' or '/' are comments in this format.
					switch (content[0])
					{
						case '#' : continue;
						case '/' : continue;
					}

					// Lines ending in '&' mark obsolete entries, which this basic format drops
					// entirely.
					if (content[content.Length - 1] == '&')
						continue;

					{
						int bracketIdx = 0;

						// Markers are tried in order '#', '*', '(', "[0..": "red#" becomes
						// constant "red", "x*" variable "x", "arr[0..9]" variable "arr" with
						// "[0..9]" as its arguments, and anything else a plain variable.
						if ((bracketIdx = content.IndexOf('#')) > 0)
						{
							m_constants.Add(content.Substring(0, bracketIdx));
						}
						else if ((bracketIdx = content.IndexOf('*')) > 0)
						{
							m_variables.Add(content.Substring(0, bracketIdx));
						}
						else if ((bracketIdx = content.IndexOf('(')) > 0)
						{
							string funcname = content.Substring(0, bracketIdx);
							string funcargs = content.Substring(bracketIdx);

							m_functions.Add(funcname, funcargs);
						}
						else if ((bracketIdx = content.IndexOf("[0..")) > 0)
						{
							string varname = content.Substring(0, bracketIdx);
							string varargs = content.Substring(bracketIdx);

							m_variables.Add(varname, varargs);
						}
						else
							m_variables.Add(content);
					}
				}
			}
		}

		/// <summary>
		/// Reads one entry per line; a trailing '&amp;' or '^' routes the entry to the obsolete or
		/// hidden sets, and otherwise the first marker found ('?', '#', '(', '*', "[0..") picks
		/// struct member, constant, function or variable. A '$' or '£' after the first character
		/// picks the American or UK set, and '@' picks instance variables.
		/// </summary>
		protected virtual void AddSymbols(string _symbols)
		{
			// Stays set across lines: every member line after a "??Name" header goes to that
			// struct until the next header, and member lines before any header are dropped.
			StructDef currentStruct = null;

			//----------------------------------------
			foreach (string line in GetLines(_symbols))
			{
				string content = line.Trim();
				if (content.Length > 0)
				{
					char firstChar = content[0];

					switch (firstChar)
					{
						case '#' : continue;
						case '/' : continue;
					}

					// "??Vec" opens struct "Vec"; the length test requires a non-empty name, and
					// Dictionary.Add throws ArgumentException if the same struct name appears
					// twice.
					if (content.Length > 2 && firstChar == '?' && content[1] == '?')
					{
						currentStruct = new StructDef(content.Substring(2));
						m_structs.Add(currentStruct.Name, currentStruct);
						continue;
					}

					// "sym^feature" becomes "sym" when the feature is enabled and "sym^" when it
					// is not, so symbols of a disabled feature fall into the hidden branch below.
					content = TrimByFeatureFlag(content);

					//----------------------------------------

					bool isHidden = content[content.Length - 1] == '^';
					// A trailing '&' marks an obsolete entry and a trailing '^' a hidden one; the
					// obsolete test is taken first.
					bool isObsolete = content[content.Length - 1] == '&';

					int bracketIdx = 0;

					if (isObsolete)
					{
						FunctionSet func_set = m_obsoletes;

						// The spelling tag only counts after the first character, and Replace
						// removes every copy of it before the trailing '&' is cut.
						if (content.IndexOf('$') > 0)
						{
							content = content.Replace("$", "");
							func_set = m_obsoletesAmerican;
						}
						else if (content.IndexOf('£') > 0)
						{
							content = content.Replace("£", "");
							func_set = m_obsoletesUK;
						}

						// For example "paint$(c)&" becomes "paint(c)", stored in the American
						// obsolete set as "paint" with "(c)".
						content = content.Substring(0, content.Length - 1);

						if ((bracketIdx = content.IndexOf('(')) > 0)
						{
							string funcname = content.Substring(0, bracketIdx);
							string funcargs = content.Substring(bracketIdx);

							func_set.Add(funcname, funcargs);
						}
						else if ((bracketIdx = content.IndexOf("[0..")) > 0)
						{
							string varname = content.Substring(0, bracketIdx);
							string varargs = content.Substring(bracketIdx);

							func_set.Add(varname, varargs);
						}
						else if ((bracketIdx = content.IndexOf('#')) > 0)
							func_set.Add(content.Substring(0, bracketIdx), "");
						else
							func_set.Add(content);
					}
					else if (isHidden)
					{
						// Hidden entries have no spelling split, and any '$' or '£' stays in the
						// stored text.
						FunctionSet func_set = m_hiddenFunctions;

						content = content.Substring(0, content.Length - 1);

						if ((bracketIdx = content.IndexOf('(')) > 0)
						{
							string funcname = content.Substring(0, bracketIdx);
							string funcargs = content.Substring(bracketIdx);

							func_set.Add(funcname, funcargs);
						}
						else if ((bracketIdx = content.IndexOf("[0..")) > 0)
						{
							string varname = content.Substring(0, bracketIdx);
							string varargs = content.Substring(bracketIdx);

							func_set.Add(varname, varargs);
						}
						else if ((bracketIdx = content.IndexOf('#')) > 0)
							func_set.Add(content.Substring(0, bracketIdx), "");
						else
							func_set.Add(content);
					}
					else if ((bracketIdx = content.IndexOf('?')) > 0)
					{
						// Text before the first '?' is the member name: "x?" after "??Vec" adds
						// "x" to Vec's plain members; "y$?" adds "y" to its American members.
						if (content.IndexOf('$') > 0)
						{
							if (currentStruct != null)
								currentStruct.MembersAmerican.Add(content.Substring(0, bracketIdx).Replace("$", ""));
						}
						else if (content.IndexOf('£') > 0)
						{
							if (currentStruct != null)
								currentStruct.MembersBritish.Add(content.Substring(0, bracketIdx).Replace("£", ""));
						}
						else
						{
							if (currentStruct != null)
								currentStruct.Members.Add(content.Substring(0, bracketIdx));
						}
					}
					else if ((bracketIdx = content.IndexOf('#')) > 0)
					{
						// Constant entries: "red#" adds "red" to m_constants, while "grey$#" adds
						// "grey" to the American constants.
						if (content.IndexOf('$') > 0)
						{
							m_constantsAmerican.Add(content.Substring(0, bracketIdx).Replace("$", ""));
						}
						else if (content.IndexOf('£') > 0)
						{
							m_constantsUK.Add(content.Substring(0, bracketIdx).Replace("£", ""));
						}
						else
						{
							m_constants.Add(content.Substring(0, bracketIdx));
						}
					}
					else if ((bracketIdx = content.IndexOf('(')) > 0)
					{
						string funcname = content.Substring(0, bracketIdx);
						string funcargs = content.Substring(bracketIdx);
						// '!' is removed from the arguments; the spelling tag is removed from the
						// argument text only, while the name is kept exactly as cut before '('.
						funcargs = funcargs.Replace("!", "");


						if (content.IndexOf('$') > 0)
						{
							m_functionsAmerican.Add(funcname, funcargs.Replace("$", ""));
						}
						else if (content.IndexOf('£') > 0)
						{
							m_functionsUK.Add(funcname, funcargs.Replace("£", ""));
						}
						else
							m_functions.Add(funcname, funcargs);
					}
					else if (content.Contains('*'))
					{
						// The name is everything before the last '*', and no argument text is
						// stored for these variables.
						bracketIdx = content.LastIndexOf('*');

						if (content.IndexOf('$') > 0)
						{
							m_variablesAmerican.Add(content.Substring(0, bracketIdx).Replace("$", ""));
						}
						else if (content.IndexOf('£') > 0)
						{
							m_variablesUK.Add(content.Substring(0, bracketIdx).Replace("£", ""));
						}
						else if (content.IndexOf('@') > 0)
						{
							m_variableInstance.Add(content.Substring(0, bracketIdx).Replace("@", ""));
						}
						else
							m_variables.Add(content.Substring(0, bracketIdx));
					}
					else if ((bracketIdx = content.IndexOf("[0..")) > 0)
					{
						// The "[0.." bounds are kept as arguments for plain, '$' and '£' entries,
						// but '@' entries keep only the name.
						string varname = content.Substring(0, bracketIdx);
						string varargs = content.Substring(bracketIdx);

						if (content.IndexOf('$') > 0)
						{
							m_variablesAmerican.Add(varname, varargs.Replace("$", ""));
						}
						else if (content.IndexOf('£') > 0)
						{
							m_variablesUK.Add(varname, varargs.Replace("£", ""));
						}
						else if (content.IndexOf('@') > 0)
						{
							m_variableInstance.Add(content.Substring(0, bracketIdx).Replace("@", ""));
						}
						else
							m_variables.Add(varname, varargs);
					}
					else
					{
						// No marker: a plain variable name, with any spelling or instance tag
						// stripped from the whole text.
						if (content.IndexOf('$') > 0)
						{
							m_variablesAmerican.Add(content.Replace("$", ""));
						}
						else if (content.IndexOf('£') > 0)
						{
							m_variablesUK.Add(content.Replace("£", ""));
						}
						else if (content.IndexOf('@') > 0)
						{
							m_variableInstance.Add(content.Replace("@", ""));
						}
						else
							m_variables.Add(content);
					}
				}
			}
		} // AddSymbols

		/// <summary>
		/// Static and shared by every instance; it must be set before AddSymbols reads a line with
		/// exactly one '^', or TrimByFeatureFlag invokes a null delegate.
		/// </summary>
		public static FeatureEnabledCheckStrategy featureEnabledCheckStrategy { get; set; }

		/// <summary>
		/// Only text that splits into exactly two parts on '^' is changed; zero or several '^'
		/// return it unchanged. A bare trailing '^', as in "foo^", splits into "foo" and an empty
		/// feature, so the strategy decides that case too, and a true result drops the hidden
		/// marker.
		/// </summary>
		public static string TrimByFeatureFlag(string definition)
		{
			string[] arr = definition.Split('^');

			if (arr.Length != 2)
				return definition;

			string sym     = arr[0];
			string feature = arr[1];

			if (featureEnabledCheckStrategy(feature))
				return sym;
			else
			{
				return sym + "^";
			}
		} // TrimByFeatureFlag

		//------------------------------------------------------------------------------
		public virtual void CloseProject()
		{
		}

		/// <summary>
		/// The base class has no description for any file.
		/// </summary>
		public virtual string GetCodeDescription(string _filename)
		{
			return (string.Empty);
		}

		//------------------------------------------------------------------------------
		public virtual eSymbolType GetSymbolType(string _name, string _context, Document _doc, int _indexStart = 0,
			int _lineNum = 0)
		{
			// Precedence is keyword, constant, variable, then base, American, UK and user
			// functions; a name that is both keyword and function gives eKeyword. American and UK
			// variables and constants, obsolete and hidden entries are not checked, and the
			// context, document and position arguments are unused here.
			if (m_keywords.Find(_name)) return (eSymbolType.eKeyword);
			if (m_constants.Find(_name)) return (eSymbolType.eConstant);
			if (m_variables.Find(_name)) return (eSymbolType.eBuiltInVariable);
			string param;
			if (m_functions.Find(_name, out param)) return (eSymbolType.eFunction);
			if (m_functionsAmerican.Find(_name, out param)) return (eSymbolType.eFunction);
			if (m_functionsUK.Find(_name, out param)) return (eSymbolType.eFunction);
			foreach (FunctionSet set in m_functionsUser.Values)
			{
				if (set.Find(_name, out param)) return (eSymbolType.eFunction);
			}

			return (eSymbolType.eNone);
		}

		/// <summary>
		/// The base class resolves no symbol to a resource and returns zero positions and an empty
		/// script name.
		/// </summary>
		public virtual object GetResourceForSymbol(eSymbolType _type, string _word, string _context, out string _script,
			out int _line, out int _column)
		{
			_line   = 0;
			_column = 0;
			_script = "";
			return null;
		}

		//------------------------------------------------------------------------------
		protected List<string> BuildSymbolList(SymbolSet _source)
		{
			// Sorted copy using the default string comparer.
			List<string> outList = new List<string>(_source.m_symbols.Count);
			foreach (string str in _source.m_symbols)
				outList.Add(str);
			outList.Sort();
			return (outList);
		}

		/// <summary>
		/// Must run after the Add calls; each list is a snapshot, so symbols added later appear
		/// only after another call.
		/// </summary>
		protected void BuildSymbolLists()
		{
			m_varList          = m_variables.BuildFunctionList();
			m_varInstanceList  = m_variableInstance.BuildFunctionList();
			m_varAmericanList  = m_variablesAmerican.BuildFunctionList();
			m_varUKList        = m_variablesUK.BuildFunctionList();
			m_constantList     = BuildSymbolList(m_constants);
			m_constantAmericanList = BuildSymbolList(m_constantsAmerican);
			m_constantUKList   = BuildSymbolList(m_constantsUK);
			m_keywordList      = m_keywords.BuildFunctionList();
			m_functionList     = m_functions.BuildFunctionList();

			// Saves the built-in functions before UpdateFunctionList appends user functions to
			// m_functionList.
			m_builtinFunctionList = new List<FunctionDef>(m_functionList);

			m_functionAmericanList     = m_functionsAmerican.BuildFunctionList();
			m_functionUKList   = m_functionsUK.BuildFunctionList();
			m_obsoleteList     = m_obsoletes.BuildFunctionList();
			m_obsoleteUKList   = m_obsoletesUK.BuildFunctionList();
			m_obsoleteAmericanList = m_obsoletesAmerican.BuildFunctionList();
		}

		/// <summary>
		/// Each user set is sorted on its own and appended after the built-ins, so the combined
		/// list is not sorted as a whole and names present in several sets are kept twice. Needs
		/// BuildSymbolLists first, since copying a null list throws ArgumentNullException.
		/// </summary>
		protected void UpdateFunctionList()
		{
			m_functionList = new List<FunctionDef>(m_builtinFunctionList);

			foreach (var userpair in m_functionsUser)
			{
				if (userpair.Value.m_functions.Count > 0)
				{
					List<FunctionDef> temp = userpair.Value.BuildFunctionList();

					m_functionList.AddRange(temp);
				}
			}
		}

		//------------------------------------------------------------------------------
		protected List<string> FindMatchingSymbols(List<string> _source, string _candidate)
		{
			// Case-sensitive prefix match, unlike the case-insensitive substring match in
			// AddMatchingSymbols.
			List<string> outList = new List<string>();
			foreach (string str in _source)
			{
				if (str.StartsWith(_candidate))
					outList.Add(str);
			}

			return (outList);
		}

		/// <summary>
		/// Searches only m_functionList, which holds built-ins plus user functions once
		/// UpdateFunctionList has run; whole-name mode needs an exact, case-sensitive match.
		/// </summary>
		public List<FunctionDef> FindMatchingFunctions(string _candidate, bool _matchWholeName)
		{
			List<FunctionDef> outList = new List<FunctionDef>();
			foreach (FunctionDef itr in m_functionList)
			{
				if (_matchWholeName)
				{
					if (itr.Name.Equals(_candidate))
						outList.Add(itr);
				}
				else if (itr.Name.StartsWith(_candidate))
					outList.Add(itr);
			}

			return (outList);
		}

		//------------------------------------------------------------------------------
		protected void AddMatchingSymbols(List<CodeCompItem> _dest, eSymbolType _type, List<string> _source,
			string _candidate)
		{
			// Substring match ignoring case: "col" matches "colour" and "COLOR". This overload
			// adds no duplicate check, unlike the FunctionDef overload.
			if (_source != null)
			{
				foreach (string str in _source)
				{
					if (str.IndexOf(_candidate, StringComparison.OrdinalIgnoreCase) >= 0)
					{
						lock (_dest)
						{
							_dest.Add(new CodeCompItem(_type, str, string.Empty, null));
						}
					}
				}
			}
		}

		/// <summary>
		/// Linear scan with ordinal, case-sensitive name equality, made under a lock on the list
		/// itself.
		/// </summary>
		public static bool CheckCCList(List<CodeCompItem> _cc, string _value)
		{
			bool found = false;
			lock (_cc)
			{
				foreach (CodeCompItem data in _cc)
				{
					if (data.Name == _value)
					{
						found = true;
						break;
					}
				}
			}

			return found;
		}

		/// <summary>
		/// Names already in the list are skipped, so in GetCodeCompletionList a name that is both
		/// keyword and function appears once, typed by whichever list was added first.
		/// </summary>
		protected void AddMatchingSymbols(List<CodeCompItem> _dest, eSymbolType _type, List<FunctionDef> _source,
			string _candidate)
		{
			if (_source != null)
			{
				foreach (FunctionDef str in _source)
				{
					if (str.Name.IndexOf(_candidate, StringComparison.OrdinalIgnoreCase) >= 0)
					{
						if (!CheckCCList(_dest, str.Name))
						{
							lock (_dest)
							{
								_dest.Add(new CodeCompItem(_type, str.Name, str.Args, null));
							}
						}
					}
				}
			}
		}

		//------------------------------------------------------------------------------
		public virtual List<CodeCompItem> GetCodeCompletionList(Document _doc, string _candidate, string _context,
			TextPos _wordPos, bool _bShowObsoletes = false)
		{
			// Keywords go first so duplicates keep eKeyword; constants use the string overload and
			// get no dedupe. American and UK lists are never offered, and obsolete entries only on
			// request.
			List<CodeCompItem> outList = new List<CodeCompItem>();

			// these all do their own tests...
			AddMatchingSymbols(outList, eSymbolType.eKeyword, m_keywordList, _candidate);
			AddMatchingSymbols(outList, eSymbolType.eFunction, m_functionList, _candidate);
			AddMatchingSymbols(outList, eSymbolType.eBuiltInVariable, m_varList, _candidate);
			AddMatchingSymbols(outList, eSymbolType.eBuiltInVariable, m_varInstanceList, _candidate);
			AddMatchingSymbols(outList, eSymbolType.eConstant, m_constantList, _candidate);
			if (_bShowObsoletes) AddMatchingSymbols(outList, eSymbolType.eObsolete, m_obsoleteList, _candidate);

			return (outList);
		}

		/// <summary>
		/// The user-only path ignores the candidate and returns every user function, rebuilt on
		/// each call with no dedupe; otherwise m_functionList is filtered by substring.
		/// </summary>
		public virtual List<CodeCompItem> GetFunctionsCodeCompletionList(string _candidate, bool _userFunctionsOnly)
		{
			List<CodeCompItem> outList = new List<CodeCompItem>();

			if (!_userFunctionsOnly)
				AddMatchingSymbols(outList, eSymbolType.eFunction, m_functionList, _candidate);
			else
			{
				foreach (var userpair in m_functionsUser)
				{
					var userList = userpair.Value.BuildFunctionList();
					foreach (var funcdef in userList)
					{
						outList.Add(new CodeCompItem(eSymbolType.eFunction, funcdef.Name, funcdef.Args, null));
					}
				}
			}

			return (outList);
		}

		/// <summary>
		/// The base class always offers resources and scripts in code completion.
		/// </summary>
		public virtual bool ShouldCodeCompleteOfferResources(string _context)
		{
			return (true);
		}

		public virtual bool ShouldCodeCompleteOfferScripts(string _context)
		{
			return (true);
		}

		//------------------------------------------------------------------------------
		public virtual ESymbolMatchType GetSymbolMatch(Document doc, CursorPos _cp, out int line, out int col)
		{
			// Walks the document iterator forward or backward from the bracket or quote under the
			// cursor, counting nesting until the partner is reached, using the colour spans to
			// ignore comments and strings.
			TextPos    _tp   = _cp.GetPos();
			string     code  = doc.GetTextForLine(_tp.Line);
			TextPos    text;
			Document.TextSnapshotIterator iter = doc.GetIterator(_tp);

			line = 0;
			col  = 0;


			//Don't match anything outside the line.
			if (_tp.Column >= code.Length)
			{
				// Catches a cursor past the end of the line, including any position on an empty
				// line.
				return (ESymbolMatchType.E_MATCH_OFF);
			}

			if (code.Length > 0)
			{
				// Clamps a negative column to the first character.
				int    x   = Math.Max(_tp.Column, 0);
				x = Math.Min(x, code.Length - 1);

				char chMatch    = '\0';
				char chMatchRev = '\0';
				int  dir        = 0;
				bool strCommentCheck = true;
				if (DocumentIsInsideComment(doc, _tp.Line, _tp.Column))
				{
					return (ESymbolMatchType.E_MATCH_OFF);
				}

				switch (code[x])
				{
					case '"':
					{
						// A double quote inside a single-quoted string is plain text and has no
						// partner.
						if (DocumentIsInsideSingleQuotedString(doc, _tp))
						{
							return (ESymbolMatchType.E_MATCH_OFF);
						}

						chMatch    = '\0';
						chMatchRev = '"';
						// If the characters on both sides are inside a double-quoted string, this
						// quote sits mid-string. If only the next one is, it opens the string and
						// the search goes forward; otherwise it closes it and the search goes
						// backward.
						iter.QueryNext(out TextPos nextTextPos);
						iter.QueryPrev(out TextPos prevTextPos);

						if (DocumentIsInsideDoubleQuotedString(doc, nextTextPos) &&
						    DocumentIsInsideDoubleQuotedString(doc, prevTextPos))
						{
							return ESymbolMatchType.E_MATCH_OFF;
						}

						if (DocumentIsInsideDoubleQuotedString(doc, nextTextPos))
						{
							dir = 1;
						}
						else
						{
							dir = -1;
						}

						// The partner quote itself lies in a string span, so this search skips
						// only comments; chMatch stays '\0', so the first matching quote found
						// ends it.
						strCommentCheck = false;
						break;
					}
					case '\'':
					{
						if (DocumentIsInsideDoubleQuotedString(doc, _tp))
						{
							return (ESymbolMatchType.E_MATCH_OFF);
						}

						chMatch    = '\0';
						chMatchRev = '\'';
						iter.QueryNext(out TextPos nextTextPos);
						iter.QueryPrev(out TextPos prevTextPos);

						if (DocumentIsInsideSingleQuotedString(doc, nextTextPos) &&
						    DocumentIsInsideSingleQuotedString(doc, prevTextPos))
						{
							return ESymbolMatchType.E_MATCH_OFF;
						}

						if (DocumentIsInsideSingleQuotedString(doc, nextTextPos))
						{
							dir = 1;
						}
						else
						{
							dir = -1;
						}

						strCommentCheck = false;
						break;
					}
					// For brackets, chMatch equals the cursor character, so nested copies raise
					// the level. In "f(a(b))" with the cursor on the first '(', the level goes 2
					// at the inner '(', 1 and then 0 at the two ')', and the last ')' is the
					// match.
					case '(':
						chMatch    = '(';
						chMatchRev = ')';
						dir        = 1;
						break;
					case ')':
						chMatch    = ')';
						chMatchRev = '(';
						dir        = -1;
						break;
					case '[':
						chMatch    = '[';
						chMatchRev = ']';
						dir        = 1;
						break;
					case ']':
						chMatch    = ']';
						chMatchRev = '[';
						dir        = -1;
						break;
					case '{':
						chMatch    = '{';
						chMatchRev = '}';
						dir        = 1;
						break;
					case '}':
						chMatch    = '}';
						chMatchRev = '{';
						dir        = -1;
						break;

					default:
						return (ESymbolMatchType.E_MATCH_OFF);
				}
				// Brackets inside strings or comments are not matched.
				if (strCommentCheck && DocumentIsInsideString(doc, _tp.Line, _tp.Column))
				{
					return (ESymbolMatchType.E_MATCH_OFF);
				}

				if (chMatchRev != '\0' && dir != 0)
				{
					// The first step moves off the cursor character; a '\0' from the iterator ends
					// the search.
					char ch = dir == 1 ? iter.GetNext(out text) : iter.GetPrev(out text);

					int nLevel = 1;

					while (ch != '\0' && nLevel > 0)
					{
						TextPos tp = iter.GetTextPos();
						// Bracket searches ignore characters in comments or strings; quote
						// searches ignore only comments.
						if (strCommentCheck && !DocumentIsInsideCommentOrString(doc, tp.Line, tp.Column) ||
						    !strCommentCheck && !DocumentIsInsideComment(doc, tp.Line, tp.Column))
						{
							if (ch == chMatchRev)
							{
								nLevel--;
							}

							if (ch == chMatch)
							{
								nLevel++;
							}
							if (nLevel == 0)
								break;
						}
						ch = dir == 1 ? iter.GetNext(out text) : iter.GetPrev(out text);
					}

					// text holds the position of the last character read, and it is the match only
					// if the loop stopped on the partner character.
					if (ch == chMatchRev)
					{
						col  = text.Column;
						line = text.Line;
					}
					else
					{
						return ESymbolMatchType.E_MATCH_FAILED;
					}

					return (ESymbolMatchType.E_MATCH_SUCCESS);
				}
			}

			return (ESymbolMatchType.E_MATCH_FAILED);
		}

		/// <summary>
		/// Word characters are letters, digits and underscore.
		/// </summary>
		private bool IsWordChar(char ch)
		{
			return (char.IsLetterOrDigit(ch) || ch == '_');
		}
		
		/// <summary>
		/// Moves left to the first character of the word containing pos: in "abc def" pos 5 gives
		/// 4. A pos on a non-word character is returned unchanged, as is one at or past the end.
		/// </summary>
		private int WordStart(string str, int pos)
		{
			if (pos >= str.Length) return (pos);
			for (int p = pos; p >= 0 && IsWordChar(str[p]); p--)
				pos = p;
			return (pos);
		}

		/// <summary>
		/// First skips left over non-word characters, then to the start of that word: for "foo("
		/// with pos 3 it steps to 2 and returns 0.
		/// </summary>
		private int WordStartLeft(string str, int pos)
		{
			if (pos >= str.Length)
				return (pos);
			while ((pos > 0) && !IsWordChar(str[pos]))
				pos--;
			for (int p = pos; p >= 0 && IsWordChar(str[p]); p--)
				pos = p;
			return (pos);
		}


		/// <summary>
		/// Returns the index of the word's last character, inclusive, so callers add 1 to get a
		/// length; a pos on a non-word character comes back unchanged.
		/// </summary>
		private int WordEnd(string str, int pos)
		{
			if (pos >= str.Length) return (pos);
			for (int p = pos; p < str.Length && IsWordChar(str[p]); p++)
				pos = p;

			return (pos);
		}

		//------------------------------------------------------------------------------
		public virtual bool DocumentIsInsideComment(Document _doc, int row, int col)
		{
			// Reads the colour spans from highlighting; a line with no data or a position with no
			// span counts as outside. Folded region tags count as comments.
			LineData lineData = _doc.GetDataForLine(row);
			if (lineData == null)
				return (false);
			ColourSpan span;
			if (!lineData.GetSpanForPos(col, out span))
				return (false);
			return ((span.type == eColourType.Comment) || (span.type == eColourType.GlobalComment) || span.type == eColourType.FoldedRegionTag);
		}

		public virtual bool DocumentIsInsideSingleQuotedString(Document _doc, TextPos tp)
		{
			// Forwards the TextPos to the row and column overload; the double-quoted pair below
			// does the same.
			return DocumentIsInsideSingleQuotedString(_doc, tp.Line, tp.Column);
		}
		public virtual bool DocumentIsInsideSingleQuotedString(Document _doc, int row, int col)
		{
			LineData lineData = _doc.GetDataForLine(row);
			if (lineData == null)
				return (false);
			ColourSpan span;
			if (!lineData.GetSpanForPos(col, out span))
				return (false);
			return ((span.type == eColourType.SingleQuotedString));
		}
		public virtual bool DocumentIsInsideDoubleQuotedString(Document _doc, TextPos tp)
		{
			return DocumentIsInsideDoubleQuotedString(_doc, tp.Line, tp.Column);
		}
		public virtual bool DocumentIsInsideDoubleQuotedString(Document _doc, int row, int col)
		{
			LineData lineData = _doc.GetDataForLine(row);
			if (lineData == null)
				return (false);
			ColourSpan span;
			if (!lineData.GetSpanForPos(col, out span))
				return (false);
			return ((span.type == eColourType.DoubleQuotedString));
		}
        /// <summary>
        /// Any of the four string span kinds counts as inside a string.
        /// </summary>
        public virtual bool DocumentIsInsideString(Document _doc, int row, int col)
        {
            LineData lineData = _doc.GetDataForLine(row);
            if (lineData == null)
                return (false);
            ColourSpan span;
            if (!lineData.GetSpanForPos(col, out span))
                return (false);
            return ((span.type == eColourType.String) || (span.type == eColourType.TemplateQuotedString) || (span.type == eColourType.SingleQuotedString) || (span.type == eColourType.DoubleQuotedString));
        }
        /// <summary>
        /// Union of the string kinds and the comment kinds, including folded region tags.
        /// </summary>
        public virtual bool DocumentIsInsideCommentOrString(Document _doc, int row, int col)
		{
			LineData lineData = _doc.GetDataForLine(row);
			if (lineData == null)
				return (false);
			ColourSpan span;
			if (!lineData.GetSpanForPos(col, out span))
				return (false);
			return ((span.type == eColourType.String) || (span.type == eColourType.TemplateQuotedString) ||
			        (span.type == eColourType.SingleQuotedString) || (span.type == eColourType.DoubleQuotedString) ||
			        (span.type == eColourType.GlobalComment) || (span.type == eColourType.Comment) || span.type == eColourType.FoldedRegionTag);
		}

		/// <summary>
		/// First tries the word under the cursor. Failing that, it scans back to the unclosed '('
		/// of the call enclosing the cursor, looks up that function's arguments, counts top-level
		/// commas to find which argument the cursor is in, and returns the hint with that argument
		/// coloured. A single space means no hint.
		/// </summary>
		public virtual string GetStatusBarString(Document _doc, int row, int column, Colour _labelColour)
		{
			string hint;
			string str = "";

			string curr = _doc.GetTextForLine(row);
			// Clamps the column so WordStart and WordEnd stay within the line.
			if (column > curr.Length)
				column = curr.Length;
			if (curr.Length > 0)
			{
				// end minus start must be positive, so a one-character word gets no hint from this
				// step.
				int start = WordStart(curr, column);
				int end = WordEnd(curr, column);
				if (end - start > 0 && !DocumentIsInsideCommentOrString(_doc, row, start))
				{
					//this is the one we have;
					str = curr.Substring(start, end - start + 1);

					// A keyword gives a hint only if it has argument text; a function gives one
					// even with empty arguments, returning just the name.
					if (m_keywords.Find(str, out hint) && !string.IsNullOrEmpty(hint))
						return (str + hint);

					if (m_functions.Find(str, out hint))
						return (str + hint);
					if (m_functionsAmerican.Find(str, out hint))
						return (str + hint);
					if (m_functionsUK.Find(str, out hint))
						return (str + hint);
					foreach (KeyValuePair<string, FunctionSet> user in m_functionsUser)
					{
						if (user.Value.Find(str, out hint))
							return (str + hint);
					}
				}
			}

			// bcount rises on ')' and falls on '(', so it goes negative at the '(' that is still
			// open at the cursor.
			int bcount = 0;
			int t = column;
			int _row = row;
			for (; ; )
			{
				t--;
				// Steps back to the end of the previous line, looping past empty lines; running
				// out of lines on row 0 means no enclosing call.
				while (t < 0)
				{
					if (_row == 0) //don't look any further
						return (" ");
					_row--;
					t = _doc.GetTextForLine(_row).Length - 1;
				}

				string cr = _doc.GetTextForLine(_row);
				if (!DocumentIsInsideCommentOrString(_doc, _row, t))
				{
					// A ';' outside comments and strings ends the statement, so no call encloses
					// the cursor.
					if (cr[t] == ';')
						return (" ");
					if (cr[t] == ')')
						bcount++;
					if (cr[t] == '(')
					{
						bcount--;
						if (bcount < 0)
						{
							// If the text before the '(' does not end in a word character, the
							// bracket is only grouping and the search continues with bcount reset.
							// For "foo(a, (b" with the cursor after b, the inner '(' yields "a, ",
							// which is rejected, and the outer one yields "foo".
							int start2 = WordStartLeft(cr, t); // find function name (guaranteed to exist)
							str = cr.Substring(start2, t - start2);
							if (str.Length > 0)
							{
								char end2 = str[str.Length - 1];
								if (IsWordChar(end2))
									break;
							}
							bcount = 0;
						}
					}
				}
			}
			//get the function name...

			bool funcfound = m_functions.Find(str, out hint) ||
				m_functionsAmerican.Find(str, out hint) ||
				m_functionsUK.Find(str, out hint) ||
				((m_keywords.Find(str, out hint)) && (!string.IsNullOrEmpty(hint)));

			// User function sets are tried only after the built-in tables.
			if (!funcfound)
			{
				foreach (KeyValuePair<string, FunctionSet> user in m_functionsUser)
				{
					if (user.Value.Find(str, out hint))
					{
						funcfound = true;
						break;
					}
				}
			}

			if (!funcfound)
			{
				// With no listener, or an empty answer from one, there is no hint.
				if (OnFunctionArgsNotFound.HasNoListeners)
					return " ";
				else
				{
					hint = (string)OnFunctionArgsNotFound.Throw(str);
					if (string.IsNullOrEmpty(hint))
						return " ";
				}
			}

			// str now holds the name followed by its argument text, e.g. "draw(x, y, z)".
			str += hint;

			// work out how many commas we have...
			bcount = 0;
			// Scans forward from the chosen '(' to the cursor. Closing brackets raise bcount and
			// opening ones lower it, so commas inside nested brackets leave it negative and are
			// not counted: in "foo(a, b[1,2], c" the cursor at the end gives cnum 2, the third
			// argument.
			int cnum = 0;
			for (; ; )
			{
				t++;

				if (_row > row || (_row == row && t >= column))
					break;

				// Moves past the end of each line, skipping empty ones, and stops at the end of
				// the document.
				while (_row < _doc.GetLineCount() && t >= _doc.GetTextForLine(_row).Length)
				{
					_row++;
					t = 0;
				}
				if (_row >= _doc.GetLineCount())
					break;

				if (!DocumentIsInsideCommentOrString(_doc, _row, t))
				{
					curr = _doc.GetTextForLine(_row);
					if (curr[t] == ')') bcount++;
					if (curr[t] == '(') bcount--;
					if (curr[t] == ']') bcount++;

					if (curr[t] == '[') bcount--;

					if (curr[t] == ',')
						if (bcount == 0)
							cnum++;
				}
			}

			// acount becomes 0 at the hint's '(' and rises at each comma. The selected colour
			// starts after the separator before argument cnum, the other colour after the one
			// following it, and the label colour returns before ')'. For "draw(x, y, z)" with cnum
			// 1, x and z get the other colour and y the selected one.
			int acount = -1;
			int i = 0;
			Colour highlightSelected = PreferencesManager.Get<Colour>("cloud.Text Editors.Code Editor.Colours.StatusBarTextSelected");
			Colour highlightOthers = PreferencesManager.Get<Colour>("cloud.Text Editors.Code Editor.Colours.StatusBarTextLeft");
			// Colour markers are "$c" followed by the colour's string form, inserted straight into
			// the returned text.
			string strHighlightSelected = "$c" + highlightSelected;
			string strHighlightOthers = "$c" + highlightOthers;
			StringBuilder strOut = new StringBuilder();
			for (; i < str.Length; i++)
			{
				char c = str[i];
				if (c == ')')
				{
					strOut.Append("$c" + _labelColour);
				}
				strOut.Append(c);
				if ((c == ',') || (c == '('))
				{
					acount++;
					if (acount == 0 && cnum > 0 || acount == cnum + 1)
						strOut.Append(strHighlightOthers);
					else if (acount == cnum)
						strOut.Append(strHighlightSelected);
				}
			}

			return (strOut.ToString());
		}

		//------------------------------------------------------------------------------
		public virtual bool CurrentlyCompiles(Document doc)
		{
			return (true);
		}

		/// <summary>
		/// Base parse does nothing; Tick calls ParseSyntax on each document's own CodeDef, which
		/// may be another instance.
		/// </summary>
		public virtual void ParseSyntax(Document doc)
		{
		}

		/// <summary>
		/// Base task spawn does nothing; Tick calls it for each queued resource.
		/// </summary>
		public virtual void SpawnTask(ResourceBase _resource, string filename, bool _suppressSyntaxError = false)
		{

		}

		/// <summary>
		/// Ignores null documents and those that disallow syntax checks; each call restarts the
		/// quiet period.
		/// </summary>
		public void Dirty(Document _doc)
		{
			if (_doc == null || !_doc.AllowSyntaxCheck )
				return;

			m_lastInsertTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

			if (!m_docsToCheck.Contains(_doc))
				m_docsToCheck.Add(_doc);
		}

		/// <summary>
		/// Parses at once without waiting, and only if the document was queued; removing it first
		/// keeps Tick from parsing it again. It calls this instance's ParseSyntax, not the
		/// document's CodeDef.
		/// </summary>
		public void ParseIfDirty(Document _doc)
		{
			if (m_docsToCheck.Remove(_doc))
			{
				Console.WriteLine("parsing: {0}", _doc.SourceFile);
				ParseSyntax(_doc);
			}
		}

		/// <summary>
		/// Restarts the quiet period; a resource already queued keeps its first contents.
		/// </summary>
		public void MarkAsDirty(ResourceBase _sender, string _docFile)
		{
			m_lastInsertTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

			if (!docsToParse.ContainsKey(_sender))
				docsToParse.Add(_sender, new ParsableDoc(_sender, _docFile));
		}

		/// <summary>
		/// Parameterless form that matches the tick event's delegate type.
		/// </summary>
		private void Tick()
		{
			Tick(false);
		}

		private delegate void TickCodeDef();

		/// <summary>
		/// With a 2000 ms delay and the last insert at 10000 ms, queued work runs on the first tick
		/// at or after 12000 ms, and any insert before then pushes it back; a forced update skips
		/// the wait. The index loop re-reads Count, so a document queued while parsing is handled
		/// in the same pass before Clear. Adding a new resource to docsToParse from SpawnTask would
		/// make the foreach throw InvalidOperationException.
		/// </summary>
		public void Tick(bool _bForceUpdate)
		{
			if (m_docsToCheck.Count > 0)
			{
				long now = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
				if (_bForceUpdate || now >= m_lastInsertTime + m_checkDelayMs)
				{
					//For each doc we need to check. Parse them.
					for (int i = 0; i < m_docsToCheck.Count; ++i)
					{
						Document doc = m_docsToCheck[i];
						doc?.CodeDef.ParseSyntax(doc);
					}
					m_docsToCheck.Clear();
				}
			}

			if (docsToParse.Count > 0)
			{
				long now = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
				if (_bForceUpdate || now >= m_lastInsertTime + m_checkDelayMs)
				{
					foreach (KeyValuePair<ResourceBase, ParsableDoc> item in docsToParse)
						SpawnTask(item.Value.docRef, item.Value.docFile);
					docsToParse.Clear();
				}
			}
		}

		/// <summary>
		/// This and the query hooks after it return neutral results in the base class: null, zero,
		/// empty or false.
		/// </summary>
		public virtual object GetInfoForScript(string _name)
		{
			return (null);
		}

		public virtual object GetParsedScriptResource(string _name)
		{
			return (null);
		}

		public virtual object GetParsedCodeInfo(string _filename)
		{
			return (null);
		}

		public virtual int GetNumArgsForScript(string _name)
		{
			return (0);
		}

		public virtual string GetFunctionArgs(string _name)
		{
			return (string.Empty);
		}

		public virtual bool IsBuiltinFunction(string _name)
		{
			return (false);
		}

		public virtual bool IsBuiltinConstant(string _name)
		{
			return (false);
		}

		public virtual bool IsBuiltinVariable(string _name)
		{
			return (false);
		}
		/// <summary>
		/// Reports no match: line and column become -1, and filename is emptied only when it is not
		/// null.
		/// </summary>
		public virtual ResourceBase FindUserFunction(string word, ref string filename, out int line, out int column, out string dndHash, ResourceBase _contextRes = null)
		{
			line = column = -1;
			dndHash = null;
			if (filename != null) { filename = string.Empty; }
			return (null);
		}

		public virtual IEnumerable<KeyValuePair<string, FunctionSet>> GetUserFunctions()
		{
			return (null);
		}

		/// <summary>
		/// Code folding is allowed in the base class.
		/// </summary>
		public virtual bool AllowCodeFolding()
		{
			return (true);
		}

		/// <summary>
		/// The base class has no regions and reports zero errors of either kind.
		/// </summary>
		public virtual List<RegionDef> GetRegionsForScript(string _name, out int _numErrors, out int _numRegionErrors)
		{
			_numErrors = _numRegionErrors = 0;
			return (null);
		}

		public virtual bool IsParsed(string _scriptFile)
		{
			return (false);
		}

		public virtual bool ManualRegionParse()
		{
			return (false);
		}

		/// <summary>
		/// Base reference building does nothing.
		/// </summary>
		public virtual void RequestBuildReferences()
		{
		}
	} // CodeDefinition
} // FendaRen
