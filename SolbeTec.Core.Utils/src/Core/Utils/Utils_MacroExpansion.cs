/*
 * Expands ${...} references in text using a table of names and values. A process-wide table is
 * seeded from the platform's special folders, temp path and executable path. expand runs the text
 * through MELex and passes each ${ token to extractMacro, which resolves a plain name, a %VAR%
 * environment reference or a function call (ifeq, ifstartswith, ifcontains, switch). Passes repeat
 * until no ${ remains or the output stops changing. collapse does the reverse, and Initialise must
 * run before the static helpers other than Expand and IsReady.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using Core.CoreOS;

#pragma warning disable 8632

namespace SolbeTec.Core.Utils
{
    /// <summary>
    /// Returns one token per call: an identifier run, a quoted string (only while InsideExpansion
    /// is set), the pair ${, or any other single character. The end of input is a string holding
    /// one NUL character.
    /// </summary>
    public sealed class MELex
    {
        readonly private string LexString;
        readonly private int m_pEnd;
        /// <summary>
        /// At end of input TakeChar keeps moving this past m_pEnd, and PeekChar reports every such
        /// position as NUL.
        /// </summary>
        private int m_pCurrent;

        public MELex(string _str)
        {
            LexString = _str;
            m_pCurrent = 0;
            m_pEnd = LexString.Length;
            
            // if this token is in a macro expansion
            InsideExpansion = false;
        }

        /// <summary>
        /// extractMacro sets this between ${ and the closing brace so a quoted argument comes back
        /// as one token. Outside it, quotes are ordinary characters.
        /// </summary>
        public bool InsideExpansion { get; set; }

        public string getNextTokenNoWS()
        {
            var _token = getNextToken();
            // Whitespace arrives as one-character tokens, so they are skipped one at a time until
            // a non-blank token or the end marker.
            while (_token != "\0")
            {
                if (_token.Trim().Length != 0) {
					break;
				}

                _token = getNextToken();
            }

            return _token;
        }

        public string getNextToken()
        {
            char ch = PeekChar(0);
            // An identifier starts with an ASCII letter or underscore; later characters may also
            // be digits or the two zero-width joiners. For example, "ab_1}" yields ab_1 and leaves
            // }.
            if (Char.IsAsciiLetter(ch) || ch == '_') //simple variable names only
            {
                int _start = m_pCurrent;
                while (m_pCurrent < m_pEnd)
                {
                    char ch2 = PeekChar(0);
                    if (Char.IsAsciiLetter(ch2) || ch2 == '_' || Char.IsDigit(ch2) || ch2 == 0x200C/* ZWNJ */ || ch2 == 0x200D/* ZWJ */)
                        TakeChar();
                    else break;
                }
                return LexString.Substring(_start, m_pCurrent - _start);
            }
            
            if(InsideExpansion)
            {
                // Either quote kind is accepted, but the token is always rebuilt in double quotes
                // with escapes already decoded. A missing closing quote ends the string at end of
                // input.
                if(ch == '\"' || ch == '\'')
                {
                    StringBuilder sb = new StringBuilder();
                    char qouteChar = TakeChar();
                    sb.Append('\"');

                    while(true)
                    {
                        ch = TakeChar();

                        if(ch == 0 || ch == qouteChar)
                        {
                            break;
                        }
                        else if(ch == '\\')
                        {
                            ch = TakeChar();
                            switch(ch)
                            {
                                // A backslash before a line break drops both, joining the lines.
                                // TakeChar has already folded \r\n into \n.
                                case '\n': break;
                                case 'a': sb.Append('\a'); break;
                                case 'n': sb.Append('\n'); break;
                                case 'r': sb.Append('\r'); break;
                                case 'b': sb.Append('\b'); break;
                                case 'f': sb.Append('\f'); break;
                                case 't': sb.Append('\t'); break;
                                case 'v': sb.Append('\v'); break;

                                case 'u': // Unicode sequence, \uNNNN, where a N = a hex digit
                                    {
                                        int wideChar = 0;
                                        
                                        // Don't be lenient beyond what we need to
                                        for(int i = 0; isHexadecimal(PeekChar(0)) && i < 4; i++)
                                        {
                                            ch = TakeChar();
                                            wideChar *= 16;
                                    
                                            if(Char.IsDigit(ch))
                                                wideChar += ch - '0';
                                            else
                                                wideChar += Char.ToLower(ch) - 'a' + 10;
                                        }
                                        sb.Append((char)wideChar);
                                    }
                                    break;

                                case 'x': // ANSI sequence, hex, 2 char sequence \xNN where N = hex digit
                                    {
                                        ch = TakeChar();
                                        // Reads one or two hex digits: \x41 parses 41 in base 16
                                        // as 65, while \x4z takes only the 4. A non-hex character
                                        // after \x is consumed and nothing is appended.
                                        if(isHexadecimal(ch))
                                        {
                                            char[] tmpBuf = new char[3] { ch, '\0', '\0' };
                                            
                                            for(int i = 1; i < 2 && isHexadecimal(PeekChar(0)); ++i)
                                            {
                                                ch = TakeChar();
                                                tmpBuf[i] = ch;
                                            }
                                            sb.Append((char)Convert.ToInt32(new string(tmpBuf).TrimEnd('\0'), 16));
                                        }
                                    }
                                    break;

                                default: // fallthroughs
                                    // Reads up to three octal digits, for example \101 =
                                    // 1*64+0*8+1 = 65. Any other escaped character, such as a
                                    // quote or a backslash, is appended as itself.
                                    if(isOctal(ch)) 
                                    {
                                        char[] tmpBuf = new char[4] { ch, '\0', '\0', '\0' };
                                        
                                        for(int i = 1; i < 3 && isOctal(PeekChar(0)); ++i)
                                        {
                                            ch = TakeChar();
                                            tmpBuf[i] = ch;
                                        }
                                        sb.Append((char)Convert.ToInt32(new string(tmpBuf).TrimEnd('\0'), 8));
                                    }
                                    else
                                    {
                                        sb.Append(ch);  // as in not an escape
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            sb.Append(ch);
                        }
                    }

                    sb.Append("\"");
                    return sb.ToString();
                }
            }

            // Any other character is a one-character token. ${ is merged into one token so callers
            // detect a macro start with one comparison.
            TakeChar();
            if (ch == '$' && PeekChar(0) == '{') 
            { 
                TakeChar(); 
                return "${"; 
            }
            return ch.ToString();
        }

        /// <summary>
        /// Folds a lone \r or the pair \r\n into a single \n, so tokens never contain \r.
        /// </summary>
        private char TakeChar()
        {
            char ch = PeekChar(0);
            m_pCurrent++;
            if (ch == '\r')
            {
                if (PeekChar(0) == '\n') m_pCurrent++;
                ch = '\n';
            }
            return ch;
        }

        /// <summary>
        /// Returns NUL for any position at or past the end instead of throwing.
        /// </summary>
        private char PeekChar(int offset)
        {
            offset += m_pCurrent;
            if (offset >= m_pEnd) return '\0';
            else return LexString[offset];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
        private static bool isHexadecimal(char ch) 
        { 
            return Char.IsAsciiHexDigit(ch);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
        private static bool isOctal(char ch) 
        { 
            return ch >= '0' && ch <= '7';
        }
    }

	public class MacroExpansion
	{
        /// <summary>
        /// One builder shared by all threads. Interlocked.Exchange takes it and leaves null, so a
        /// concurrent or nested expand allocates its own builder.
        /// </summary>
        private static StringBuilder s_spare_StringBuilder;
		
		/// <summary>
		/// When true, an unknown ${name} is left as written. When false it becomes the bare name,
		/// so ${foo} turns into foo.
		/// </summary>
		public bool IgnoreUnrecognisedMacros { get; set; }

		public MacroExpansion()
		{
			Lookups = new Dictionary<string, string>();
			IgnoreUnrecognisedMacros = false;
		}

		/// <summary>
		/// Null or empty names are ignored and an existing name is overwritten. Values may contain
		/// ${...} themselves, which later passes resolve.
		/// </summary>
		public void add(string _macro, string _def)
		{
			if(!string.IsNullOrEmpty(_macro))
				Lookups[_macro] = _def;
		}

		public string get(string _macro)
		{
			string _ret;
			if (!Lookups.TryGetValue(_macro, out _ret))
				return null;
			return _ret;
		}

		/// <summary>
		/// Returns a copy, so callers cannot change the table through it.
		/// </summary>
		public Dictionary<string, string> get_all()
		{
			return new Dictionary<string, string>(Lookups);
		}

		public void remove(string _macro)
		{
			if (_macro == null)
				return;
			Lookups.Remove(_macro);
		}

		public bool isdefined(string _macro)
		{
			return Lookups.ContainsKey(_macro);
		}

		
		/// <summary>
		/// Each pass lexes the current text and rebuilds it with every ${...} resolved. With A =
		/// ${B} and B = x, ${A} becomes ${B} and then x. With A = ${B} and B = ${A}, the second
		/// pass gives ${A}, which was already seen, so the loop stops and returns it.
		/// </summary>
		public string expand(string _text, bool _keepCustomMacros = false)
		{
			if(string.IsNullOrEmpty(_text))
				return _text;
			
			string _previousCast = _text;
			var _cast = _text;
			if (_cast.Contains("${"))
			{
				StringBuilder _sbMacro = System.Threading.Interlocked.Exchange(ref s_spare_StringBuilder, null) ?? new StringBuilder(_text.Length);
				_sbMacro.Clear();
				// Holds every intermediate result so mutually referring macros cannot repeat
				// forever.
				var _seenCasts = new HashSet<string> { _text };
				
				do
				{
					MELex _melex = new MELex(_cast);
					_previousCast = _cast;
					_sbMacro.Clear();
										
					while (true)
					{
						string _token = _melex.getNextToken();
						if (_token == "${")
							extractMacro(_melex, _sbMacro, _token, _keepCustomMacros);
						else if (_token == "\0")
							break;
						else
							_sbMacro.Append(_token);
					}
					_cast = _sbMacro.ToString();
				} while (_cast.Contains("${") && _cast != _previousCast && _seenCasts.Add(_cast));
                // Returns the builder for reuse after ToString has copied the result out.
                System.Threading.Volatile.Write(ref s_spare_StringBuilder, _sbMacro);
			}
			return _cast;
		}

		/// <summary>
		/// For a comma-separated source this tests for an exact element, so ("a,bc", "b") is false
		/// and ("a,bc", "bc") is true. Otherwise, or when the check is a comma, it is a plain
		/// substring test.
		/// </summary>
		bool CheckContains(string _source, string _check)
		{
			bool _result = false;
			
			if(_check != "," && _source.Contains(","))
			{
				string[] split = _source.Split(',');
				for(int i=split.Length-1; !_result && i>=0; i--)
					_result = split[i] == _check;
			}
			else
			{
				_result = _source.Contains(_check);
			}
			
			return _result;
		}

		/// <summary>
		/// Puts references back: every occurrence of the macro's value becomes ${name}. With
		/// TempPath = /tmp, "/tmp/x" becomes "${TempPath}/x". Empty values are skipped because
		/// String.Replace rejects an empty search string.
		/// </summary>
		public string collapse(string _macro, string _source)
		{
			string _result = "";
			if (Lookups.TryGetValue(_macro, out _result) && !string.IsNullOrEmpty(_result) && _source.Contains(_result))
			{
				return _source.Replace(_result, "${" + _macro + "}");
			}
			return _source;
		}
		public string collapse(string _macro, string _source, bool ignoreCase)
		{
			var type = ignoreCase ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture;
			string _result = "";
			if (Lookups.TryGetValue(_macro, out _result) && !string.IsNullOrEmpty(_result) && _source.Contains(_result, type))
			{
				return _source.Replace(_result, "${" + _macro + "}", type);
			}
			return _source;
		}

		/// <summary>
		/// ms_macros is assigned first because the Linux steps below call Expand and
		/// VerifyAndCreateLocalApplicationData, which both read it.
		/// </summary>
		public static void Initialise()
		{
			ms_macros = new MacroExpansion();
			var folders = Enum.GetValues(typeof(Environment.SpecialFolder));
			
			// default to these
			foreach (Environment.SpecialFolder item in folders)
			{
				string _epath = Environment.GetFolderPath(item);
				ms_macros.add(item.ToString(), _epath);
			}
	
			if (global::Core.CoreOS.System.OSType.Linux == global::Core.CoreOS.System.Platform.OSType)
			{
				if(!VerifyAndCreateLocalApplicationData())
				{
					// A false result means the directory was just created, so every folder path is
					// read again.
					foreach (Environment.SpecialFolder item in folders)
					{
						string _epath = Environment.GetFolderPath(item);
						ms_macros.add(item.ToString(), _epath);
					}

				}

				ms_macros.add("TempPath", "/tmp");
				// Stored unexpanded, so it follows whatever LocalApplicationData holds at each
				// Expand.
				ms_macros.add("CommonApplicationData", "${LocalApplicationData}");
				// Expanded now, so the value is fixed as the current MyDocuments path with
				// /Documents appended.
				ms_macros.add("MyDocuments", Expand("${MyDocuments}/Documents"));
			}
			
			if (global::Core.CoreOS.System.OSType.MacOS == global::Core.CoreOS.System.Platform.OSType)
			{
				ms_macros.add("TempPath", "/tmp");
				ms_macros.add("CommonApplicationData", "/Users/Shared");
			}

			if (global::Core.CoreOS.System.OSType.Windows == global::Core.CoreOS.System.Platform.OSType)
			{
				string tempPath = RalvoVel.GetTempPath();
				ms_macros.add("TempPath", RalvoVel.GetDirectoryName(tempPath));
			}
			
			Assembly exeAssem = Assembly.GetEntryAssembly();
			// GetEntryAssembly can return null, and in that case exe_path stays undefined.
			if (exeAssem != null)
			{
				string exeFolder = RalvoVel.GetDirectoryName(exeAssem.Location);
				ms_macros.add("exe_path", exeFolder);
			}
		}
		
		/// <summary>
		/// After this, Expand returns its input unchanged and IsReady is false. The other static
		/// helpers need Initialise again.
		/// </summary>
		public static void Quit()
		{
			ms_macros = null;
		}
		
		/// <summary>
		/// This wrapper and the ones below act on the shared table without a null check.
		/// </summary>
		public static void Add(string _text, string _value)
		{
			ms_macros.add(_text, _value);
		}

		public static bool IsDefined(string _macro)
		{
			return ms_macros.isdefined(_macro);
		}

		public static void Remove(string _text)
		{
			ms_macros.remove(_text);
		}
		
		/// <summary>
		/// Before Initialise or after Quit the text comes back unchanged. Otherwise this always
		/// expands plain names too.
		/// </summary>
		public static string Expand(string _text)
		{
			if (ms_macros == null) {
				return _text;
			}
			return ms_macros.expand(_text, false);
		}

		public static string Collapse(string _macro, string _source)
		{
			return ms_macros.collapse(_macro, _source);
		}
		public static string Collapse(string macro, string source, bool ignoreCase)
		{
			return ms_macros.collapse(macro, source, ignoreCase);
		}
		
		public static bool IsReady() => ms_macros != null;

		public static Dictionary<string, string> GetMacros()
		{
			return new Dictionary<string, string>(ms_macros.Lookups);
		}

		/// <summary>
		/// Called right after a ${ token. It reads the rest of the macro through its closing brace
		/// and appends the replacement to sbMacro. InsideExpansion is restored on exit because the
		/// junk branch nests calls.
		/// </summary>
		private void extractMacro(MELex me, StringBuilder sbMacro, string token, bool _keepCustomLookups)
		{           
			var wasInsideExpansion = me.InsideExpansion;
			me.InsideExpansion = true;

			token = me.getNextToken();

			// %ENVVAR%
			var isEnvVar = token == "%";
			if (isEnvVar) {
				token = me.getNextToken();
			}
			
			string next = me.getNextToken();

			// %
			if (isEnvVar) {
				if (next != "%") {
					// Problems are written into the output text rather than thrown.
					sbMacro.Append("Error :: environment reference not closed correctly");
				}
				else {
					string environmentVariable = Environment.GetEnvironmentVariable(token);
					if (environmentVariable == null) {
						environmentVariable = string.Format("Error :: Unable to find environment variable {0}", token);
					}
					sbMacro.Append(environmentVariable);
					next = me.getNextToken();
					// A missing closing brace is reported in the text, and the token read in its
					// place is consumed.
					if (next != "}") {
						sbMacro.AppendFormat("expected '}}' but got '{0}'", next);
					}
				}
			}
			else if(next == "}")
			{
				string lookup = string.Empty;

				//try to replace the defines, if we can't find them, keep them
				if(_keepCustomLookups)
				{	
					// Plain names are written back as ${name}, so only environment references and
					// functions are evaluated. expand stops once a pass leaves the text unchanged.
					lookup = "${"+token+"}";
				}
				else if(!Lookups.TryGetValue(token, out lookup))
				{
					if(IgnoreUnrecognisedMacros)
						lookup = "${"+token+"}";
					else
						lookup = token;
				}
				sbMacro.Append(lookup);
			}
			else if(next == "(") // macro call eg. startswith(, etc.
			{
				// Assume its a built in command and try and find the closing brace
				string function = token;
				// Every non-blank token except a comma becomes its own argument. So ifeq(a b,c)
				// has three arguments: a, b and c. Text with spaces or punctuation must be quoted.
				List<string> args = new List<string>();
	
				bool firstToken = true;
				string testToken = me.getNextTokenNoWS();

                void evaluateTestToken()
                {
                    testToken = testToken.Trim();
                    if (testToken != ")" && testToken != "")
                    {
                        if (testToken.StartsWith("\"") && testToken.EndsWith("\"")) // if its quoted, unquote it
                            testToken = testToken.Substring(1, testToken.Length - 2);

                        // A quoted argument may hold its own ${...}. The first argument is always
                        // fully expanded, while later ones keep plain references when
                        // _keepCustomLookups is set.
                        testToken = expand(testToken, (_keepCustomLookups && !firstToken)); // expand anything that needs expanding
                        args.Add(testToken);
                        firstToken = false;
                    }

                    testToken = me.getNextTokenNoWS();
                    if (testToken == ",")
                        testToken = me.getNextToken();
                }

                do
                {
                    // The loop ends at ) or at end of input, so an unclosed call uses the
                    // arguments read so far.
                    evaluateTestToken();
                }
                while (testToken != "\0" && testToken != ")");
            
				string dodgyStr = string.Empty;
				switch(function)
				{	
					// ifeq(a,b,then[,else]) uses ordinal equality: ifeq(x,x,yes,no) gives yes and
					// ifeq(x,y,yes) gives nothing. Too few arguments, or an unknown function,
					// leave the replacement empty.
					case "ifeq":
					{
						if(args.Count >= 3 && args[0] == args[1])
							dodgyStr = args[2];
						else if(args.Count == 4 && args[0] != args[1])
							dodgyStr = args[3];
					}
					break;
					
					case "ifstartswith":
					{
						if(args.Count >= 3 && args[0].StartsWith(args[1]))
							dodgyStr = args[2];
						else if(args.Count == 4 && !args[0].StartsWith(args[1]))
							dodgyStr = args[3];
					}
					break;
				
					case "ifcontains":
					{
						// Uses CheckContains, so a comma-separated first argument is matched by
						// whole element.
						if(args.Count >= 3 && CheckContains(args[0], args[1]))
							dodgyStr = args[2];
						else if(args.Count == 4 && !CheckContains(args[0], args[1]))
							dodgyStr = args[3];
					}
					break;
					
					case "switch":
					{
						// switch(i,v0,v1,...) picks a value by zero-based index: switch(1,a,b)
						// gives b. A non-numeric index parses as 0, and an index past the end puts
						// a message in the text. At least one argument is required.
						int index = 0;
						
						int.TryParse(args[0], out index);
						if(index + 1 < args.Count)
							dodgyStr = args[index+1];
						else
							dodgyStr = string.Format("switch index '{0}' exceeded argument count '{1}'", index, args.Count);
					}
					break;
				}
				
				sbMacro.Append(dodgyStr);
				
				// read and sanity check the trailling brace
				next = me.getNextTokenNoWS();
				if(next != "}")
				{
					sbMacro.AppendFormat("expected '}}' but got '{0}'", next);
				}
			}
			else
			{
				// this is junk, and we don't know what it is!
				StringBuilder sbJunk = new StringBuilder();
				// Any other token after the name, as in ${a.b}, is copied back up to the next }
				// with nested macros still resolved. The ${ stays in the output, so expand's
				// change and repeat checks end the passes.
				sbJunk.Append("${");
				sbJunk.Append(token);
				sbJunk.Append(next);
				
				do
				{
					token = me.getNextToken();
					if (token == "\0")
						break;
					else if(token == "${")
						extractMacro(me, sbJunk, token, _keepCustomLookups);
					else
						sbJunk.Append(token);
				}
				while (token != "}");
				
				sbMacro.Append(sbJunk.ToString());
			}

			// restore the lexer mode
			me.InsideExpansion = wasInsideExpansion;
		}
		
		/// <summary>
		/// Null until Initialise and after Quit.
		/// </summary>
		static MacroExpansion ms_macros;
		/// <summary>
		/// Maps names to raw, unexpanded values, compared ordinally and case-sensitively.
		/// </summary>
		readonly Dictionary<string, string> Lookups;

		/// <summary>
		/// Returns true if the expanded LocalApplicationData directory exists, and false after
		/// creating it. A blank value falls back to .local/share under UserProfile. A failed create
		/// is rethrown with the path and the original message.
		/// </summary>
		private static bool VerifyAndCreateLocalApplicationData()
		{
			var dest = Expand("${LocalApplicationData}");

			if (Directory.Exists(dest))
				return true;

			if (string.IsNullOrWhiteSpace(dest))
				dest = Expand("${UserProfile}/.local/share");

			try
			{
				Directory.CreateDirectory(dest);
			}
			catch (Exception e)
			{
				throw new Exception("The app data directory (" + dest +
				                    ") does not exist. Attempt to create the directory threw an exception: " + e.Message);
			}

			return false;
		}
	}
}
