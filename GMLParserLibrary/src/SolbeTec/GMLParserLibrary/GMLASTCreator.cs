/*
 * Builds an abstract syntax tree of YYGMLAstNode objects from the tokens of a GMLLexer by
 * recursive descent, and at the same time fills a GMLInfo with references, locals, globals,
 * statics, enums, macros, folding regions, errors and one nested GMLInfo per function body.
 * Expression parsing goes down one method per precedence level, from the conditional and nullish
 * level to the primary level. Each expression taken through parseExpression is then walked by the
 * validate methods, which render every subtree as text on a stack paired with a side-effect flag.
 * Statement parsing dispatches on the current token in parseStatement, and
 * parseStatementWithErrorRecovery skips tokens after an error so parsing can resume at a later
 * statement. Folding regions move through two stacks: one is closed by explicit ends such as
 * #endregion, and the other holds the pending region of a statement body, which parseBlock takes
 * over.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SolbeTec.GMLParserLibrary
{
	/// <summary>
	/// An instance parses one source. Construct it, call parseCode or ParseExpression once, then
	/// read m_info. None of the collections filled during the parse are cleared again by this
	/// class.
	/// </summary>
	internal class GMLASTCreator
	{
		private IServicesToGMLASTCreator m_services;
		private GMLLexer m_lex;
		/// <summary>
		/// Receives everything the parse learns. While a function body is parsed, parseFunctionDecl
		/// swaps in a fresh GMLInfo and restores this one afterwards, so every helper that writes
		/// here writes into the innermost function being parsed.
		/// </summary>
		public GMLInfo m_info;
		/// <summary>
		/// parseCode attaches each top-level statement here, and ParseExpression attaches its
		/// single expression.
		/// </summary>
		public YYGMLAstNode m_root;
		/// <summary>
		/// When false, parseMacro also publishes each macro into the shared ms_macros table, and
		/// the constructor first removes this file's earlier entries from that table.
		/// </summary>
		public bool m_expandMacros;
		/// <summary>
		/// Regions that close at an explicit end: #region/#endregion pairs, plus struct literals
		/// and switch bodies when folding is on. parseCode reports anything still open at the end
		/// of input as a missing end region, anchored at the region's start.
		/// </summary>
		public Stack<GMLRegion> m_regionStack;
		/// <summary>
		/// Pending region for one statement body. parseStatementWithCodeFolding and
		/// parseFunctionDecl push it. If the body is a block, parseBlock pops it and reuses it as
		/// the block's region, so the pusher compares the stack count before and after the body to
		/// see whether the region was already taken.
		/// </summary>
		public Stack<GMLRegion> m_regionLangStack;

		/// <summary>
		/// Tokens that begin a statement on their own. Error recovery stops in front of one of
		/// these, so that the statement is then parsed normally.
		/// </summary>
		private List<int> m_tokensToStartNewStatement = new List<int>()
		{
			(int)GMLLexer.ELexTypes.LEX_PRE_REGION, (int)GMLLexer.ELexTypes.LEX_R_VAR, (int)GMLLexer.ELexTypes.LEX_R_IF, (int)GMLLexer.ELexTypes.LEX_R_WHILE, (int)GMLLexer.ELexTypes.LEX_R_DO,
			(int)GMLLexer.ELexTypes.LEX_R_FOR, (int)GMLLexer.ELexTypes.LEX_R_WITH, (int)GMLLexer.ELexTypes.LEX_R_REPEAT, (int)GMLLexer.ELexTypes.LEX_R_EXIT, (int)GMLLexer.ELexTypes.LEX_R_RETURN,
			(int)GMLLexer.ELexTypes.LEX_R_SWITCH, (int)GMLLexer.ELexTypes.LEX_R_GLOBALVAR, (int)GMLLexer.ELexTypes.LEX_R_ENUM, (int)GMLLexer.ELexTypes.LEX_R_STRUCT, (int)GMLLexer.ELexTypes.LEX_R_FUNCTION,
			(int)GMLLexer.ELexTypes.LEX_R_TRY, (int)GMLLexer.ELexTypes.LEX_R_THROW, (int)GMLLexer.ELexTypes.LEX_R_STATIC
		};

		/// <summary>
		/// Tokens at which error recovery stops skipping freely: the statement starters plus ';',
		/// '}' and 0, which marks the end of input.
		/// </summary>
		private List<int> m_tokensToEnd = new List<int>()
		{
			(int)GMLLexer.ELexTypes.LEX_PRE_REGION, (int)GMLLexer.ELexTypes.LEX_R_VAR, (int)GMLLexer.ELexTypes.LEX_R_IF, (int)GMLLexer.ELexTypes.LEX_R_WHILE, (int)GMLLexer.ELexTypes.LEX_R_DO,
			(int)GMLLexer.ELexTypes.LEX_R_FOR, (int)GMLLexer.ELexTypes.LEX_R_WITH, (int)GMLLexer.ELexTypes.LEX_R_REPEAT, (int)GMLLexer.ELexTypes.LEX_R_EXIT, (int)GMLLexer.ELexTypes.LEX_R_RETURN,
			(int)GMLLexer.ELexTypes.LEX_R_SWITCH, (int)GMLLexer.ELexTypes.LEX_R_GLOBALVAR, (int)GMLLexer.ELexTypes.LEX_R_ENUM, (int)GMLLexer.ELexTypes.LEX_R_STRUCT, (int)GMLLexer.ELexTypes.LEX_R_FUNCTION,
			(int)GMLLexer.ELexTypes.LEX_R_TRY, (int)GMLLexer.ELexTypes.LEX_R_THROW, (int)GMLLexer.ELexTypes.LEX_R_STATIC,
			';', '}', 0
		};

		/// <summary>
		/// Lazily filled cache of the minimum and maximum argument count of built-in functions,
		/// keyed by function name.
		/// </summary>
		private Dictionary<string, SArgCount> BuiltInFuncArgCounts = new Dictionary<string, SArgCount>();
		/// <summary>
		/// Read through the services on every use. Code that pushes a region and pops it later
		/// checks this twice, and expects the same answer both times.
		/// </summary>
		private bool StatementFolding { get => m_services.IsStatementFoldingEnabled(); }
		
		/// <summary>
		/// The lexer gets the macro setting before any token is parsed by this object.
		/// </summary>
		public GMLASTCreator(GMLLexer gml, string _name, bool _isScript, bool _expandMacros, IServicesToGMLASTCreator services)
		{
			m_services = services;
			m_lex = gml;
			m_root = new YYGMLAstNode();
			m_info = new GMLInfo(_name, _isScript);
			m_regionStack = new Stack<GMLRegion>();
			m_regionLangStack = new Stack<GMLRegion>();

			m_expandMacros = _expandMacros;
			m_lex.MacroExpansion = m_expandMacros;
			// Clearing this file's old entries means a re-parse republishes its macros from
			// scratch rather than leaving entries from a previous parse beside the new ones.
			if (!m_expandMacros)
			{
				RemoveMacrosForFile(gml.m_pos.m_pName);
			}
		}

		/// <summary>
		/// Static, so every parser instance shares it. The outer key is the macro prefix: an empty
		/// string for a plain macro, or "X:" for a macro written as #macro X:NAME. The inner key is
		/// the macro name. MacroExists searches every bucket.
		/// </summary>
		public static ConcurrentDictionary<string, ConcurrentDictionary<string, GMLMacro>> ms_macros = new ConcurrentDictionary<string, ConcurrentDictionary<string, GMLMacro>>();

		/// <summary>
		/// Parses a literal, identifier, array literal, parenthesised expression or struct literal
		/// and consumes its tokens. When the current token starts none of these, it returns null
		/// and records an error; callers test for that null to report a missing expression.
		/// </summary>
		private YYGMLAstNode parsePrimary()
		{
			YYGMLAstNode pNode = null;
			if (m_lex._is((int)GMLLexer.ELexTypes.LEX_STR, (int)GMLLexer.ELexTypes.LEX_INT, (int)GMLLexer.ELexTypes.LEX_FLOAT))
			{
				// The template list is read before getNextToken, so the list taken is the one that
				// belongs to this string token.
				List<Tuple<string, YYLexPos>> pTemplates = null;
				if (m_lex._is((int)GMLLexer.ELexTypes.LEX_STR))
				{
					if (m_lex.m_templates != null)
					{
						pTemplates = m_lex.m_templates;
					}
				}

				// The node takes its position from m_posToken, the start of the token, rather than
				// from the lexer's current position.
				pNode = new YYGMLAstNode(m_lex.m_tk, m_lex.m_pTokenString, m_lex.m_posToken);
				m_lex.getNextToken();

				// Tokenize and create AST for string templates
				if (pTemplates != null)
				{
					// Each template piece is parsed with a temporary lexer built from the piece's
					// text and source line and column, with the outer lexer passed in. m_lex is
					// swapped so that every parse method reads from it. The parsed nodes are not
					// attached to the string node; what the parse leaves behind is the references
					// recorded in m_info and the errors copied back. m_lex must be restored before
					// the method returns.
					GMLLexer prevLex = m_lex;

					foreach (Tuple<string, YYLexPos> pTemplate in pTemplates)
					{
						// Create a copy of the lexer, but for the tokens inside the template
						m_lex = new GMLLexer(pTemplate.Item1, pTemplate.Item2.m_line, pTemplate.Item2.m_column, 0, prevLex);
						parseExpression();

						if (m_lex.Error)
						{
							prevLex.m_errors.AddRange(m_lex.m_errors);
						}
					}

					m_lex = prevLex;
				}
			}
			else if (m_lex._is((int)GMLLexer.ELexTypes.LEX_ID))
			{
				// An identifier is stored as a leaf node and recorded as a reference, with the
				// final argument true.
				pNode = new YYGMLAstNode(m_lex); // constant
				m_lex.getNextToken();
				m_info.AddReference(pNode.m_tokString, pNode.m_pos, true);
			}
			else if (m_lex._is('[')) // ArrayDataDefinition := [(Expression (',' Expression)* |  'NoElement')]
			{
				// The children are the element expressions followed by a node for the closing
				// bracket. Commas are skipped wherever they appear, so "[ , 1,, 2, ]" yields the
				// children 1, 2, ']' with no empty placeholders.
				pNode = new YYGMLAstNode((int)GMLLexer.ELexTypes.LEX_T_ARRAY_LITERAL, m_lex.m_pTokenString, m_lex.m_pos);
				m_lex.getNextToken();

				while (!m_lex.Error && !m_lex._is(']', 0))
				{
					if (m_lex._is(','))
					{
						m_lex.match(',');
						continue;
					}

					if (m_lex._is(']'))
					{
						break;
					}

					YYGMLAstNode pExpr = parseExpression(false);
					if (pExpr != null)
					{
						pNode.AddChild(pExpr);
						if (m_lex._is(','))
						{
							m_lex.match(',');
							continue;
						}
					}
					else
					{
						m_lex.error("SyntaxError_ExpectedExp");
					}
				}

				// The ']' node is added even when the loop ended at end of input; match then
				// records the missing bracket.
				YYGMLAstNode pNode2 = new YYGMLAstNode(m_lex);
				pNode.AddChild(pNode2);
				m_lex.match(']');
			}
			else if (m_lex._is('('))
			{
				// In 1X-compatible mode the parentheses stay in the tree as a '(' node with two
				// children, the inner expression and a ')' node; CheckVariableRef and
				// validateExpression both handle that shape. Otherwise the inner expression is
				// returned directly and the parentheses leave no trace. If the inner expression is
				// null, pNode stays null and the unexpected-token error below is recorded.
				if (GMLParser.Compatible1X)
				{
					pNode = new YYGMLAstNode(m_lex); // Create a temporary node to hold the parentheses
				}
				m_lex.getNextToken();
				YYGMLAstNode pSubExp = parseExpression();
				if (GMLParser.Compatible1X)
				{
					pNode.AddChild(pSubExp);
					pNode.AddChild(new YYGMLAstNode(m_lex)); // Add the last parentheses to it
				}
				else
				{
					pNode = pSubExp;
				}
				m_lex.match(')');
			}
			else if (m_lex._is('{'))
			{
				// Struct literal. The children are the member name nodes in order, and each name
				// node ends up with exactly one child, its value. When a member has no ": value",
				// a node built from the name node itself becomes that child, because
				// validateStructLiteral rejects a member without a child. The closing '}' is not
				// added as a child.
				pNode = new YYGMLAstNode((int)GMLLexer.ELexTypes.LEX_T_STRUCT_LITERAL, m_lex.m_pTokenString, m_lex.m_pos);
				m_lex.getNextToken();

				GMLRegion pStructRegion = null;
				// When folding is on, the literal gets a region on m_regionStack that is closed
				// below at the '}' token.
				if (StatementFolding)
				{
					pStructRegion = new GMLRegion(pNode, "struct");
					m_regionStack.Push(pStructRegion);
				}

				if (!m_lex._is('}'))
				{
					while (!m_lex.Error && !m_lex._is('}', 0))
					{
						// Region directives inside the literal are consumed here and attached to
						// the struct node, so they are not read as member names.
						if (m_lex._is((int)GMLLexer.ELexTypes.LEX_PRE_REGION, (int)GMLLexer.ELexTypes.LEX_PRE_ENDREGION))
						{
							while (m_lex._is((int)GMLLexer.ELexTypes.LEX_PRE_ENDREGION, (int)GMLLexer.ELexTypes.LEX_PRE_REGION))
							{
								switch (m_lex.m_tk)
								{
									case (int)GMLLexer.ELexTypes.LEX_PRE_REGION:
										parseRegion(pNode);
										break;
									case (int)GMLLexer.ELexTypes.LEX_PRE_ENDREGION:
										parseEndRegion(pNode);
										break;
								}
							}
							continue;
						}

						YYGMLAstNode pName = new YYGMLAstNode(m_lex);
						m_lex.getNextToken();
						pNode.AddChild(pName);

						// If we're assigning a function to a struct member, we note it in the 
						// LVar ref map too, so we can do nice coloring.
						List<YYLexPos> pRefList = SetLVarRef(pName);
						if (pRefList != null)
						{
							YYLexPos refPos = new YYLexPos(pName.m_pos);
							pRefList.Add(pName.m_pos);
						}

						// The name is also added to the general reference map, with the final
						// argument true, like a plain identifier.
						m_info.AddReference(pName.m_tokString, pName.m_pos, true);
						if (m_lex._is(':'))
						{
							m_lex.match(':');
							YYGMLAstNode pExpr = parseExpression(false);
							pName.AddChild(pExpr);
						}
						else
						{
							YYGMLAstNode pNone = new YYGMLAstNode(pName);
							pName.AddChild(pNone);
						}

						// A comma after a member is optional, so "{a:1 b:2}" is accepted as two
						// members.
						if (m_lex._is(','))
						{
							m_lex.match(',');
						}
					}
				}

				// The region ends at a node made from the closing '}' token before it is matched.
				if (StatementFolding)
				{
					YYGMLAstNode pEnd = new YYGMLAstNode(m_lex);
					m_regionStack.Pop();
					pStructRegion.End = pEnd;
					m_info.m_regions.Add(pStructRegion);
				}

				m_lex.match('}');
			}

			if (pNode == null)
			{
				// Derive a more helpful error message from the unexpected token
				if (m_lex._is('\''))
				{
					m_lex.m_errors.Add(new YYLexError("Syntax Error", m_lex.m_pos, "SyntaxError_SingleQuotes", null, m_lex.CurrentDnDAction));
				}
				else
				{
					m_lex.m_errors.Add(new YYLexError("Syntax Error", m_lex.m_pos, "SyntaxError_Unexpected", null, m_lex.CurrentDnDAction));
				}
			}

			return pNode;
		}

		/// <summary>
		/// Allowed argument range for a call. A Max of -1 means the count is unknown or variadic,
		/// and the arity warning is then skipped.
		/// </summary>
		private struct SArgCount
		{
			public int Min;
			public int Max;

			public SArgCount(int _min, int _max)
			{
				Min = _min;
				Max = _max;
			}
		}

		/// <summary>
		/// Works out the allowed argument range for a called name. For a built-in, the range comes
		/// from the services' signature text and is cached. For a user script, it comes from that
		/// script's GMLInfo. Anything else gets (-1, -1).
		/// </summary>
		private SArgCount GetNumArgumentsForFunctionCall(string _name)
		{
			SArgCount count = new SArgCount(-1, -1);

			bool isBuiltIn = m_services.IsBuiltinFunction(_name);
			if (isBuiltIn)
			{
				if (!BuiltInFuncArgCounts.TryGetValue(_name, out count))
				{
					string _sArgs = m_services.GetFunctionArgs(_name);
					int numOptionals = 0;
					int numArgs = -1;

					// A variadic signature such as "(a, ...)" gives Max -1, and Min becomes -1 as
					// well because there are no optionals to subtract.
					if (_sArgs.Contains("..."))
					{
						numArgs = -1;
					}
					else if (_sArgs.Replace(" ", "") == "()")
					{
						numArgs = 0;
					}
					else
					{
						// Any args with brackets around them are optional args, so we should count those separately to get our actual required argument count
						numArgs = _sArgs.Count((_c) => _c == ',') + 1;
						int brace = _sArgs.IndexOf('[');
						if (brace != -1)
						{
							// Everything from the first '[' on is treated as optional. Worked
							// example: "(x, y, [z, w])" has 3 commas, so numArgs is 4; the text
							// from '[' is "[z, w])" with 1 comma, so numOptionals is 2, giving Min
							// 2 and Max 4.
							numOptionals = _sArgs.Substring(brace).Count((_c) => _c == ',') + 1;
						}
					}

					count.Max = numArgs;
					count.Min = numArgs - numOptionals;

					BuiltInFuncArgCounts.Add(_name, count);
				}
			}
			else
			{
				GMLInfo pScriptGMLInfo = m_services.GetInfoForScript(_name);
				if (pScriptGMLInfo != null)
				{
					// Tally up our min/max args
					int numReqArgs = 0;
					// An argument node with a child carries a default value, and the count stops
					// at the first one. Example: for "function f(a, b, c = 1)", the nodes a and b
					// have no children and c has one, so Min is 2.
					for (; numReqArgs < pScriptGMLInfo.m_args.Count; numReqArgs++)
					{
						if (pScriptGMLInfo.m_args[numReqArgs].m_node.m_numChildren > 0)
						{
							// We've reached the first argument with a default value, anything after this is optional
							break;
						}
					}

					count.Min = numReqArgs;
					count.Max = pScriptGMLInfo.GetNumArgumentsForScript();
				}
			}

			return count;
		}

		/// <summary>
		/// Parses a primary (or new, or a function expression), then loops over suffixes from left
		/// to right, each one wrapping the expression built so far. "a.b[1](x)" becomes a '.' node
		/// (a, b), then a '[' node around it, then a call node around that. With _allowNewFunction
		/// false, as parseDelete uses it, no new, function expression or call is accepted, so only
		/// '.' and index suffixes follow.
		/// </summary>
		private YYGMLAstNode parseMemberExpression(bool _insideNew = false, bool _allowNewFunction = true)
		{
			YYGMLAstNode pExpression = null;

			// Handle new/static functions (Called before other statements so that these can only be attached far down)
			if (_allowNewFunction && m_lex._is((int)GMLLexer.ELexTypes.LEX_R_NEW))
			{
				// new wraps whatever member expression follows, call included: "new Foo(1)" gives
				// new → call(Foo, 1, ')').
				pExpression = new YYGMLAstNode(m_lex);
				m_lex.getNextToken();
				YYGMLAstNode pListNode = parseMemberExpression(true);
				pExpression.AddChild(pListNode);
			}
			else if (_allowNewFunction && m_lex._is((int)GMLLexer.ELexTypes.LEX_R_FUNCTION))
			{
				pExpression = parseFunctionDecl(true);
			}
			else
			{
				// Handle primary expression
				pExpression = parsePrimary();
			}

			// Handle member/function call on primary expression
			while (!m_lex.Error && m_lex._is('.', '[', '(', (int)GMLLexer.ELexTypes.LEX_STRUCT_ARRAY_OPEN, (int)GMLLexer.ELexTypes.LEX_LIST_ARRAY_OPEN, (int)GMLLexer.ELexTypes.LEX_MAP_ARRAY_OPEN, (int)GMLLexer.ELexTypes.LEX_GRID_ARRAY_OPEN, (int)GMLLexer.ELexTypes.LEX_BASE_ARRAY_OPEN))
			{
				if (m_lex._is('.'))
				{
					// slot accessor
					YYGMLAstNode pStruct = new YYGMLAstNode(m_lex);
					pStruct.AddChild(pExpression);
					m_lex.getNextToken();

					YYGMLAstNode member = new YYGMLAstNode((int)GMLLexer.ELexTypes.LEX_ID, m_lex.m_pTokenString, m_lex.m_posToken);
					m_lex.getNextToken();
					m_info.AddReference(member.m_tokString, member.m_pos, false);

					pStruct.AddChild(member);

					pExpression = pStruct;
				}
				else if (_allowNewFunction && m_lex._is('(')) // function call
				{
					// funcName is the token text of the callee node; for a callee like "a.b" that
					// is the text of the '.' node, not b.
					string funcName = pExpression.m_tokString;

					// approximate check to catch dereferenced objects as function names
					if (m_info.m_references.ContainsKey(funcName) && !m_info.m_referenceFuncs.ContainsKey(funcName))
					{
						m_info.m_referenceFuncs.Add(funcName, m_info.m_references[funcName]);
					}

					// reparent the expression as the function name child of a function call
					YYGMLAstNode pFunCall = new YYGMLAstNode(m_lex);
					pFunCall.m_token = (int)GMLLexer.ELexTypes.LEX_FUNCTION_CALL;
					pFunCall.AddChild(pExpression);
					pExpression = pFunCall;

					m_lex.getNextToken();
					// With no arguments the ')' is consumed without adding a ')' node, so the node
					// has 1 child and the arity is Max(1 - 2, 0) = 0.
					if (m_lex._is(')')) // no args
					{
						m_lex.getNextToken();
					}
					else // parse args
					{
						while (!m_lex.Error)
						{
							if (m_lex._is(',', ')'))
							{
								// With the nullish feature on, an empty argument slot before a
								// comma becomes an "undefined" identifier node. "f(,1)" gets the
								// children f, undefined, 1, ')', so 2 arguments. A trailing empty
								// slot is not filled: "f(1,)" counts 1 argument. Without the
								// feature, empty slots add nothing.
								if (m_services.IsNullishFeatureEnabled() && m_lex._is(','))
								{
									// Add "undefined" as an argument placeholder
									YYGMLAstNode pUndef = new YYGMLAstNode(m_lex);
									pUndef.m_tokString = "undefined";
									pUndef.m_token = (int)GMLLexer.ELexTypes.LEX_ID;
									pFunCall.AddChild(pUndef);
								}
							}
							else
							{
								YYGMLAstNode expr = parseExpression();
								if (expr != null)
								{
									pFunCall.AddChild(expr);
								}
								else
								{
									m_lex.error("SyntaxError_ExpectedExp");
								}
							}

							if (m_lex._is(')'))
							{
								YYGMLAstNode pRParen = new YYGMLAstNode(m_lex);
								pFunCall.AddChild(pRParen);
								m_lex.match(')');
								break;
							}

							m_lex.match(',');
						}
					}

					// Check arg count against builtin/user function args
					int numArgs = Math.Max(pFunCall.m_numChildren - 2, 0);
					YYLexPos errPos = pFunCall.m_pos;
					IList<GMLLexer.YYDocEntry> currentDocEntries = m_lex.CurrentDnDAction;

					// The check is registered on m_info and not run here. It produces warnings,
					// not errors, and it stays silent when Max is -1. If Min equals Max, the
					// message shows a single expected count; otherwise it shows the range.
					m_info.AddPostAllScriptsLoaded(
						delegate (GMLInfo g, IList<YYLexError> e, IList<YYLexError> w)
						{
							SArgCount count = GetNumArgumentsForFunctionCall(funcName);
							if (count.Max >= 0)
							{
								if (numArgs < count.Min || numArgs > count.Max)
								{
									if (count.Min == count.Max)
										w.Add(new YYLexError("Syntax Warning", errPos, "SyntaxError_ArgCount", new string[] { count.Min.ToString(), numArgs.ToString(), funcName }, currentDocEntries));
									else
										w.Add(new YYLexError("Syntax Warning", errPos, "SyntaxError_ArgCountRange", new string[] { count.Min.ToString(), count.Max.ToString(), numArgs.ToString(), funcName }, currentDocEntries));
								}
							}
						}
					);
				}
				else // indexing
				{
					// Indexing: the base must pass the variable-reference check, with errors
					// reported. The node's children are the base, the index expression, an
					// optional second index and a ']' node. "a[1]" has 3 children, and "g[# 1, 2]"
					// has 4.
					CheckVariableRef(pExpression, true, false); // Ensures we have a valid start of an index

					int nodetype = m_lex.m_tk;
					YYGMLAstNode pIndex = new YYGMLAstNode(m_lex);
					pIndex.AddChild(pExpression);
					m_lex.getNextToken();	// get to the meat of the index
					YYGMLAstNode pNode2 = parseExpression();
					if (pNode2 != null)
					{
						pIndex.AddChild(pNode2);
					}
					else
					{
						m_lex.error("SyntaxError_ExpectedExp");
					}

					// A grid accessor always takes the second index, even without a comma, in
					// which case match records the missing comma.
					if (nodetype == (int)GMLLexer.ELexTypes.LEX_GRID_ARRAY_OPEN || m_lex._is(','))	// embedded comma!  [ x , y ]
					{
						m_lex.match(',');
						YYGMLAstNode pNode3 = parseExpression();
						pIndex.AddChild(pNode3);
					}

					pExpression = pIndex;
					YYGMLAstNode prbracket = new YYGMLAstNode(m_lex);
					pExpression.AddChild(prbracket);

					m_lex.match(']');
				}
			}

			// check to see if member expression is attached to 'global' (Lookup for global variables)
			if (pExpression != null && pExpression.m_token == '.' && pExpression.m_numChildren == 2)
			{
				YYGMLAstNode pScope = pExpression.m_pChild;
				if (pScope.m_token == (int)GMLLexer.ELexTypes.LEX_ID && pScope.m_tokString == "global")
				{
					YYGMLAstNode pName = pScope.m_pNext;
					if (pName.m_token == (int)GMLLexer.ELexTypes.LEX_ID)
					{
						string _varName = pName.m_tokString;
						m_info.m_globals[_varName] = "global." + _varName;
					}
				}
			}

			return pExpression;
		}

		/// <summary>
		/// Used as the target parser for postfix operators and for 1X-mode var names.
		/// </summary>
		private YYGMLAstNode parseLeftHandSide()
		{
			return parseMemberExpression();
		}

		/// <summary>
		/// Wraps the operand in a post-increment or post-decrement node only when the operand
		/// passes the variable-reference check silently and ++ or -- follows. For "3++", the check
		/// fails and the ++ is left unconsumed for the caller.
		/// </summary>
		private YYGMLAstNode parsePostfix()
		{
			YYGMLAstNode pNode = parseLeftHandSide();

			if (CheckVariableRef(pNode, false, false) && m_lex._is((int)GMLLexer.ELexTypes.LEX_PLUSPLUS, (int)GMLLexer.ELexTypes.LEX_MINUSMINUS))
			{
				CheckVariableRef(pNode, true, false);

				YYGMLAstNode pPostIncrement = new YYGMLAstNode(m_lex);
				// The node was built from the ++ or -- token, and its token is switched to the
				// post variant so the validators can tell postfix from prefix.
				pPostIncrement.m_token = (pPostIncrement.m_token == (int)GMLLexer.ELexTypes.LEX_PLUSPLUS) ? (int)GMLLexer.ELexTypes.LEX_PLUSPLUS_POST : (int)GMLLexer.ELexTypes.LEX_MINUSMINUS_POST;
				pPostIncrement.AddChild(pNode);

				m_lex.getNextToken();
				pNode = pPostIncrement;
			}

			return pNode;
		}

		/// <summary>
		/// Prefix operators form a chain: each operator node is the child of the one before it, and
		/// the operand hangs off the last. "-!x" returns '-' → '!' → x. If any operator in the
		/// chain is ++ or --, the operand must be a valid variable reference, so "++x" is checked
		/// while "-x" is not.
		/// </summary>
		private YYGMLAstNode parseUnary()
		{
			YYGMLAstNode pUnary = null; // first list node in the chain
			YYGMLAstNode pPrev = null;
			bool fNeedsDeref = false;

			while (!m_lex.Error && m_lex._is((int)GMLLexer.ELexTypes.LEX_PLUSPLUS, (int)GMLLexer.ELexTypes.LEX_MINUSMINUS, '+', '-', '~', '!', (int)GMLLexer.ELexTypes.LEX_R_NOT))
			{
				// need to check for a pattern of (++||--)* deref (postfix)*
				fNeedsDeref = fNeedsDeref || m_lex.m_tk == (int)GMLLexer.ELexTypes.LEX_PLUSPLUS || m_lex.m_tk == (int)GMLLexer.ELexTypes.LEX_MINUSMINUS;

				YYGMLAstNode unop = new YYGMLAstNode(m_lex);
				m_lex.match(m_lex.m_tk);
				if (pPrev != null)
				{
					pPrev.AddChild(unop);
				}
				else
				{
					pUnary = unop;
				}
				pPrev = unop;
			}

			YYGMLAstNode pChildNode = parsePostfix();
			
			if (pPrev != null)
			{
				// check for pattern (++||--)* deref (postfix)*
				if (fNeedsDeref)
				{
					CheckVariableRef(pChildNode, true, false);
				}

				pPrev.AddChild(pChildNode);
				pChildNode = pUnary;
			}

			return pChildNode;
		}

		/// <summary>
		/// Binary levels are left-associative loops: "a * b / c" becomes '/'('*'(a, b), c). Each
		/// operator node has exactly two children, which validateBinaryExpression expects. The loop
		/// stops as soon as the lexer reports an error, even when another operator follows.
		/// </summary>
		private YYGMLAstNode parseMultiplicative()
		{
			YYGMLAstNode left = parseUnary();

			while (m_lex._is('*', '/', '%', (int)GMLLexer.ELexTypes.LEX_R_DIV, (int)GMLLexer.ELexTypes.LEX_R_MOD))
			{
				YYGMLAstNode op = new YYGMLAstNode(m_lex);
				op.AddChild(left);
				m_lex.match(m_lex.m_tk);
				left = parseUnary();
				op.AddChild(left);
				left = op;
				if (m_lex.Error)
				{
					break;
				}
			}

			return left;
		}

		/// <summary>
		/// Same loop one level up: + and - bind less tightly than the multiplicative operators.
		/// </summary>
		private YYGMLAstNode parseAdditive()
		{
			YYGMLAstNode left = parseMultiplicative();

			while (m_lex._is('+', '-'))
			{
				YYGMLAstNode op = new YYGMLAstNode(m_lex);
				op.AddChild(left);
				m_lex.match(m_lex.m_tk);
				left = parseMultiplicative();
				op.AddChild(left);
				left = op;
				if (m_lex.Error)
				{
					break;
				}
			}

			return left;
		}

		/// <summary>
		/// Shift operators sit between the additive and bitwise levels.
		/// </summary>
		private YYGMLAstNode parseShift()
		{
			YYGMLAstNode left = parseAdditive();

			while (m_lex._is((int)GMLLexer.ELexTypes.LEX_LSHIFT, (int)GMLLexer.ELexTypes.LEX_RSHIFT))
			{
				YYGMLAstNode op = new YYGMLAstNode(m_lex);
				op.AddChild(left);
				m_lex.match(m_lex.m_tk);
				left = parseAdditive();
				op.AddChild(left);
				left = op;
				if (m_lex.Error)
				{
					break;
				}
			}

			return left;
		}

		/// <summary>
		/// |, &amp; and ^ share one level here, so "a | b &amp; c" parses as '&amp;'('|'(a, b), c).
		/// </summary>
		private YYGMLAstNode parseBitwise()
		{
			YYGMLAstNode left = parseShift();

			while (m_lex._is('|', '&', '^'))
			{
				YYGMLAstNode op = new YYGMLAstNode(m_lex);
				op.AddChild(left);
				m_lex.match(m_lex.m_tk);
				left = parseShift();
				op.AddChild(left);
				left = op;
				if (m_lex.Error)
				{
					break;
				}
			}

			return left;
		}

		/// <summary>
		/// Inside an expression a single '=' means comparison: its node token is rewritten to
		/// LEX_EQUAL. In a statement, parseAssignmentExpression consumes the first '=' as an
		/// assignment before this level is reached.
		/// </summary>
		private YYGMLAstNode parseRelational()
		{
			YYGMLAstNode left = parseBitwise();

			while (m_lex._is((int)GMLLexer.ELexTypes.LEX_LEQUAL, (int)GMLLexer.ELexTypes.LEX_GEQUAL, (int)GMLLexer.ELexTypes.LEX_EQUAL,
							(int)GMLLexer.ELexTypes.LEX_NEQUAL, '<', '>', '='))
			{
				YYGMLAstNode op = new YYGMLAstNode(m_lex);
				op.AddChild(left);
				if (op.m_token == '=')
				{
					op.m_token = (int)GMLLexer.ELexTypes.LEX_EQUAL;
				}
				m_lex.match(m_lex.m_tk);
				left = parseBitwise();
				op.AddChild(left);
				left = op;
				if (m_lex.Error)
				{
					break;
				}
			}

			return left;
		}

		/// <summary>
		/// Only the first xor operator is handled here; doLogicXOR takes any further ones.
		/// </summary>
		private YYGMLAstNode parseLogicXOR()
		{
			YYGMLAstNode pNode = parseRelational();

			if (m_lex._is((int)GMLLexer.ELexTypes.LEX_XORXOR, (int)GMLLexer.ELexTypes.LEX_R_XOR))
			{
				pNode = doLogicXOR(pNode);
			}

			return pNode;
		}

		/// <summary>
		/// Builds a right-nested chain with two children per node. "a ^^ b ^^ c" becomes head(a,
		/// op2(b, c)): each new operator node is added as the second child of the previous one, and
		/// the last operand closes the innermost node.
		/// </summary>
		private YYGMLAstNode doLogicXOR(YYGMLAstNode pNode)
		{
			YYGMLAstNode pLogOR = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_XORXOR, (int)GMLLexer.ELexTypes.LEX_R_XOR);
			pLogOR.AddChild(pNode);
			YYGMLAstNode pHeadNode = pLogOR;

			//
			// We'll parse right side here, because
			// left side is the higher precedence.
			//
			pNode = parseRelational();

			while (!m_lex.Error && m_lex._is((int)GMLLexer.ELexTypes.LEX_XORXOR, (int)GMLLexer.ELexTypes.LEX_R_XOR))
			{
				YYGMLAstNode pTempNode01 = new YYGMLAstNode(m_lex);

				pLogOR.AddChild(pTempNode01);

				m_lex.match((int)GMLLexer.ELexTypes.LEX_XORXOR, (int)GMLLexer.ELexTypes.LEX_R_XOR);

				pTempNode01.AddChild(pNode);

				pNode = parseRelational();

				pLogOR = pTempNode01;
			}

			pLogOR.AddChild(pNode);
			pNode = pHeadNode;

			return pNode;
		}

		private YYGMLAstNode parseLogicAND()
		{
			YYGMLAstNode pNode = parseLogicXOR();

			if (m_lex._is((int)GMLLexer.ELexTypes.LEX_ANDAND, (int)GMLLexer.ELexTypes.LEX_R_AND))
			{
				pNode = doLogicAND(pNode);
			}

			return pNode;
		}

		/// <summary>
		/// Same right-nested shape as doLogicXOR, with xor expressions as the operands: "a
		/// &amp;&amp; b &amp;&amp; c" becomes head(a, op2(b, c)).
		/// </summary>
		private YYGMLAstNode doLogicAND(YYGMLAstNode pNode)
		{
			YYGMLAstNode pLogAND = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_ANDAND, (int)GMLLexer.ELexTypes.LEX_R_AND);
			pLogAND.AddChild(pNode);
			YYGMLAstNode pHeadNode = pLogAND;

			//
			// We'll parse right side here, because
			// left side is the higher precedence.
			//
			pNode = parseLogicXOR();

			while (!m_lex.Error && m_lex._is((int)GMLLexer.ELexTypes.LEX_ANDAND, (int)GMLLexer.ELexTypes.LEX_R_AND))
			{
				YYGMLAstNode pTempNode01 = new YYGMLAstNode(m_lex);

				pLogAND.AddChild(pTempNode01);

				m_lex.match((int)GMLLexer.ELexTypes.LEX_ANDAND, (int)GMLLexer.ELexTypes.LEX_R_AND);

				pTempNode01.AddChild(pNode);

				pNode = parseLogicXOR();

				pLogAND = pTempNode01;
			}

			pLogAND.AddChild(pNode);
			pNode = pHeadNode;

			return pNode;
		}

		private YYGMLAstNode parseLogicOR()
		{
			YYGMLAstNode pNode = parseLogicAND();

			if (m_lex._is((int)GMLLexer.ELexTypes.LEX_OROR, (int)GMLLexer.ELexTypes.LEX_R_OR))
			{
				pNode = doLogicOR(pNode);
			}
			return pNode;
		}

		/// <summary>
		/// Same right-nested shape, with and expressions as the operands: "a || b || c" becomes
		/// head(a, op2(b, c)).
		/// </summary>
		private YYGMLAstNode doLogicOR(YYGMLAstNode _pNode)
		{
			YYGMLAstNode pLogOR = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_OROR, (int)GMLLexer.ELexTypes.LEX_R_OR);
			pLogOR.AddChild(_pNode);
			YYGMLAstNode pHeadNode = pLogOR;

			//
			// We'll parse right side here, because
			// left side is the higher precedence.
			//
			YYGMLAstNode pNextNode = parseLogicAND();

			while (!m_lex.Error && m_lex._is((int)GMLLexer.ELexTypes.LEX_OROR, (int)GMLLexer.ELexTypes.LEX_R_OR))
			{
				YYGMLAstNode pTempNode01 = new YYGMLAstNode(m_lex);

				pLogOR.AddChild(pTempNode01);

				m_lex.match((int)GMLLexer.ELexTypes.LEX_OROR, (int)GMLLexer.ELexTypes.LEX_R_OR);

				pTempNode01.AddChild(pNextNode);

				pNextNode = parseLogicAND();

				pLogOR = pTempNode01;
			}

			pLogOR.AddChild(pNextNode);
			pNextNode = pHeadNode;

			return pNextNode;
		}

		/// <summary>
		/// Returns whether the node can stand as a variable reference: an identifier, a member
		/// access, an index, a call, or a 1X '(' node reached through a member access. A null node
		/// returns false with no message. fReportErrors only silences this method's own messages;
		/// the nested validate calls can still add errors.
		/// </summary>
		private bool CheckVariableRef(YYGMLAstNode _pNode, bool fReportErrors = true, bool fDeref = false)
		{
			bool fResult = (_pNode != null) ? true : false;

			if (_pNode != null)
			{
				switch (_pNode.m_token)
				{
					case (int)GMLLexer.ELexTypes.LEX_ID:		// simple variable reference
						// An identifier used as a reference must be a leaf.
						if (_pNode.m_numChildren > 0)
						{
							if (fReportErrors) m_lex.m_errors.Add(new YYLexError("Syntax Error", _pNode.m_pos, "SyntaxError_MalformedID", new string[] { _pNode.m_tokString }));
							fResult = false;
						}
						break;

					// A call is accepted as a reference base when its callee and arguments
					// validate, so "f().x" and "f()[0]" pass. Fresh stacks are used because their
					// contents are not needed here.
					case (int)GMLLexer.ELexTypes.LEX_FUNCTION_CALL:		// function call: check for parameter expressions
						var scriptsEval = new Stack<string>();
						var scriptsSideEffects = new Stack<bool>();

						fResult = validateFunctionCall(_pNode, scriptsEval, scriptsSideEffects);
						break;

					case '.': // obj.field
						// The result for '.' depends only on having two children; checking each
						// side adds errors when reporting is on, and passes fDeref so 1X
						// parentheses are allowed there.
						if (_pNode.m_numChildren == 2)
						{
							CheckVariableRef(_pNode.m_pChild, fReportErrors, true);
							CheckVariableRef(_pNode.m_pChild.m_pNext, fReportErrors, true);
						}
						else
						{
							if (fReportErrors) m_lex.m_errors.Add(new YYLexError("Syntax Error", _pNode.m_pos, "SyntaxError_MalformedRef", new string[] { _pNode.m_tokString }));
							fResult = false;
						}
						break;

					case '[': // var[expr]
					case (int)GMLLexer.ELexTypes.LEX_LIST_ARRAY_OPEN: // var[|expr]
					case (int)GMLLexer.ELexTypes.LEX_MAP_ARRAY_OPEN: // var[?expr]
					case (int)GMLLexer.ELexTypes.LEX_GRID_ARRAY_OPEN: // var[#expr1, expr2]
					case (int)GMLLexer.ELexTypes.LEX_STRUCT_ARRAY_OPEN: // var[$expr]
					case (int)GMLLexer.ELexTypes.LEX_BASE_ARRAY_OPEN: // var[@expr]
						// The count excludes the trailing ']' child. "a[1]" has children a, 1,
						// ']', giving case 2, which validates a and 1.
						switch (_pNode.m_numChildren - 1)	// Child Nodes include ']' as the last one.
						{
							case 1:		// var[expr]
								validateExpression(_pNode.m_pChild);
								break;
							case 2:		// var[expr1, expr2]
								validateExpression(_pNode.m_pChild);
								validateExpression(_pNode.m_pChild.m_pNext);
								break;
							case 3:		// var[expr1, expr2, expr3]
								validateExpression(_pNode.m_pChild);
								validateExpression(_pNode.m_pChild.m_pNext);
								validateExpression(_pNode.m_pChild.m_pNext.m_pNext);
								break;
							default:
								if (fReportErrors) m_lex.m_errors.Add(new YYLexError("Syntax Error", _pNode.m_pos, "SyntaxError_MalformedArray", new String[] { _pNode.m_tokString }));
								fResult = false;
								break;
						}
						break;

					case '(':
						// A '(' node exists only in 1X mode. It is allowed only as a side of a
						// member access, and its inner expression is then checked without fDeref.
						if (fDeref) // Allow parens to be deref'd
						{
							fResult = CheckVariableRef(_pNode.m_pChild, fReportErrors, false);
						}
						else // error out
						{
							if (fReportErrors) m_lex.m_errors.Add(new YYLexError("Syntax Error", _pNode.m_pos, "SyntaxError_MalformedVarRef", new string[] { _pNode.m_tokString }));
							fResult = false;
						}
						break;

					default:
						if (fReportErrors) m_lex.m_errors.Add(new YYLexError("Syntax Error", _pNode.m_pos, "SyntaxError_MalformedVarRef", new string[] { _pNode.m_tokString }));
						fResult = false;
						break;
				} // end switch
			}

			return fResult;
		}

		/// <summary>
		/// The right side of ?? goes through parseExpression, so chains nest to the right, "a ?? b
		/// ?? c" becoming '??'(a, '??'(b, c)), and a ternary on the right is included whole.
		/// </summary>
		private YYGMLAstNode parseNullish()
		{
			YYGMLAstNode pNode = parseLogicOR();
			if (m_lex._is((int)GMLLexer.ELexTypes.LEX_R_NULLLISH))
			{
				YYGMLAstNode pTernarynode = new YYGMLAstNode(m_lex);
				pTernarynode.AddChild(pNode);
				m_lex.match((int)GMLLexer.ELexTypes.LEX_R_NULLLISH);
				if (!m_lex.Error)
				{
					YYGMLAstNode pNode2 = parseExpression();
					pTernarynode.AddChild(pNode2);
					pNode = pTernarynode;
				}
			}
			return pNode;
		}

		/// <summary>
		/// The ternary node's children are the condition, the true branch and the false branch;
		/// with three children, validateExpression routes it to validateTernaryExpression. Both
		/// branches go through parseExpression, so nested ternaries on either side nest to the
		/// right.
		/// </summary>
		private YYGMLAstNode parseCondition()
		{
			YYGMLAstNode pNode = m_services.IsNullishFeatureEnabled() ? parseNullish() : parseLogicOR();
			if (m_lex._is('?'))
			{
				YYGMLAstNode pTernarynode = new YYGMLAstNode(m_lex);
				pTernarynode.AddChild(pNode);
				m_lex.match('?');
				if (!m_lex.Error)
				{
					YYGMLAstNode pNode2 = parseExpression();
					pTernarynode.AddChild(pNode2);
					m_lex.match(':');
					if (!m_lex.Error)
					{
						YYGMLAstNode pNode3 = parseExpression();
						pTernarynode.AddChild(pNode3);
					}
					pNode = pTernarynode;
				}
			}
			return pNode;
		}

		private bool isRelationalToken(YYGMLAstNode _pNode)
		{
			return (_pNode != null) && (
				_pNode.m_token == (int)GMLLexer.ELexTypes.LEX_LEQUAL || _pNode.m_token == (int)GMLLexer.ELexTypes.LEX_GEQUAL ||
				_pNode.m_token == (int)GMLLexer.ELexTypes.LEX_EQUAL || _pNode.m_token == (int)GMLLexer.ELexTypes.LEX_NEQUAL ||
				_pNode.m_token == '<' || _pNode.m_token == '>' || _pNode.m_token == '='
			);
		}

		/// <summary>
		/// Accepts a relational node only if none of its direct children is relational as well; any
		/// other node passes. After "a = b = c", the value is '=='(b, c) and passes. After "a = b =
		/// c = d", the left-associative value is '=='('=='(b, c), d), which fails and is reported
		/// as a multiple assignment.
		/// </summary>
		private bool validateAssignmentExpression(YYGMLAstNode _pNode)
		{
			bool fResult = true;

			if (isRelationalToken(_pNode))
			{
				YYGMLAstNode pCurrent = _pNode.m_pChild;
				int i = 0;

				// walk the arg list to check for all the evil bugs that lurk in the darkness to bite ...
				while (fResult && (i < _pNode.m_numChildren))
				{
					if (fResult)
					{
						fResult = fResult && !(isRelationalToken(pCurrent));
					}

					i++;
					pCurrent = pCurrent.m_pNext;
				}
			}

			return fResult;
		}

		/// <summary>
		/// Returns the position list in m_referencesLVars for the identifier at the core of an
		/// assignable expression, creating the list on first use; callers append a position to it.
		/// For "a.b.c", each left part is registered and c's list is returned. For an index, the
		/// base's list is returned. A call or any other node gives null. The node must not be null.
		/// </summary>
		private List<YYLexPos> SetLVarRef(YYGMLAstNode _pNode)
		{
			List<YYLexPos> vars = null;

			switch (_pNode.m_token)
			{
				case (int)GMLLexer.ELexTypes.LEX_ID:		// simple variable reference
					if (!m_info.m_referencesLVars.TryGetValue(_pNode.m_tokString, out vars))
					{
						vars = new List<YYLexPos>();
						m_info.m_referencesLVars.Add(_pNode.m_tokString, vars);
					}
					break;

				case '.': { // (obj.)*field
						// Check our left scope goes to a vref
						if (_pNode.m_numChildren == 2)
						{
							// The left side is registered for its own sake; only the field's list
							// is returned.
							SetLVarRef(_pNode.m_pChild);
							YYGMLAstNode pField = _pNode.m_pChild.m_pNext;
							vars = SetLVarRef(pField);
						}
					};  break;
				
				case '[': // var[expr]
				case (int)GMLLexer.ELexTypes.LEX_LIST_ARRAY_OPEN: // var[|expr]
				case (int)GMLLexer.ELexTypes.LEX_MAP_ARRAY_OPEN: // var[?expr]
				case (int)GMLLexer.ELexTypes.LEX_GRID_ARRAY_OPEN: // var[#expr1, expr2]
				case (int)GMLLexer.ELexTypes.LEX_STRUCT_ARRAY_OPEN: // var[$expr]
				case (int)GMLLexer.ELexTypes.LEX_BASE_ARRAY_OPEN: { // var[@expr]
						int numArgs = _pNode.m_numChildren - 1;	// Child Nodes include ']' as the last one.
						switch (numArgs)
						{
							// var[expr]
							// var[expr1, expr2]
							// var[expr1, expr2, expr3]
							case 1:
							case 2:
							case 3:
								{
									vars = SetLVarRef(_pNode.m_pChild);
								}
								break;
						}
					}; break;
				
				case '(': { // Allow parens to be SetLVarRef
						if (_pNode.m_pChild != null)
						{
							vars = SetLVarRef(_pNode.m_pChild);
						}
					} break;

				case (int)GMLLexer.ELexTypes.LEX_FUNCTION_CALL:	break; // Dont descend into functions, any dereferencing if needed is at runtime
			}

			return vars;
		}

		/// <summary>
		/// Parses one statement expression. The target is parsed with parseUnary, so it cannot
		/// contain a binary operator. If an assignment operator follows, the target is checked, its
		/// position is recorded, and the value is parsed with parseCondition, so any further '=' in
		/// the value is a comparison. Otherwise the unary expression, such as a call, is returned
		/// unchanged.
		/// </summary>
		private YYGMLAstNode parseAssignmentExpression()
		{
			YYGMLAstNode pNode = parseUnary();

			if (m_lex._is('=', (int)GMLLexer.ELexTypes.LEX_PLUSEQUAL, (int)GMLLexer.ELexTypes.LEX_MINUSEQUAL,
				(int)GMLLexer.ELexTypes.LEX_ASTERISKEQUAL, (int)GMLLexer.ELexTypes.LEX_SLASHEQUAL, (int)GMLLexer.ELexTypes.LEX_PERCENTEQUAL, (int)GMLLexer.ELexTypes.LEX_LSHIFTEQUAL,
				(int)GMLLexer.ELexTypes.LEX_RSHIFTEQUAL, (int)GMLLexer.ELexTypes.LEX_ANDEQUAL, (int)GMLLexer.ELexTypes.LEX_OREQUAL, (int)GMLLexer.ELexTypes.LEX_XOREQUAL) 
				|| (m_services.IsNullishFeatureEnabled() && m_lex._is((int)GMLLexer.ELexTypes.LEX_R_NULLLISH_ASSIGN)))
			{

				if (pNode != null)
				{

					// Errors are recorded, but the assignment node is still built so parsing can
					// continue.
					CheckVariableRef(pNode, true, false); // Ensures we have a valid assignment

					List<YYLexPos> refPos = SetLVarRef(pNode);
					if (refPos != null)
					{
						YYLexPos d = new YYLexPos(pNode.m_pos);
						d.m_lone = (pNode.m_token == '.') ? false : true;
						refPos.Add(pNode.m_pos);
					}

					// The assignment node is built from the operator token, so it carries "=",
					// "+=" and so on. Its children are the target and the value, which
					// validateBinaryExpression relies on.
					YYGMLAstNode pAssign = new YYGMLAstNode(m_lex);
					pAssign.AddChild(pNode);
					m_lex.getNextToken();
					pNode = parseCondition();

					if (!validateAssignmentExpression(pNode))
					{
						m_lex.m_errors.Add(new YYLexError("Syntax Error", pNode.m_pos, "SyntaxError_MultiAssignment", null));
					}

					pAssign.AddChild(pNode);
					pNode = pAssign;

				}
				else
				{
					// An operator with no target is reported, and the operator is left unconsumed.
					m_lex.m_errors.Add(new YYLexError("Syntax Error", m_lex.m_pos, "SyntaxError_MultiAssignment", null));
				}
			}

			return pNode;
		}

		/// <summary>
		/// Handles nodes with three or four children: a ternary, and index nodes whose third child
		/// is ']' or a second index. It validates the first three children, pops each one's single
		/// stack entry, and pushes one combined entry: "c ? 1 : 2" renders as "(c ? 1,2)" with the
		/// three side-effect flags OR-ed together. A fourth child is not visited.
		/// </summary>
		private bool validateTernaryExpression(YYGMLAstNode _pNode, Stack<string> _eval, Stack<bool> _sideEffects)
		{
			var fResult = true;

			switch (_pNode.m_token)
			{
				case '?':													// ternary op
				case '[':													// array index
				case (int)GMLLexer.ELexTypes.LEX_LIST_ARRAY_OPEN:	// list index
				case (int)GMLLexer.ELexTypes.LEX_MAP_ARRAY_OPEN:	// map index
				case (int)GMLLexer.ELexTypes.LEX_GRID_ARRAY_OPEN:	// grid index
				case (int)GMLLexer.ELexTypes.LEX_STRUCT_ARRAY_OPEN:	// struct access
				case (int)GMLLexer.ELexTypes.LEX_BASE_ARRAY_OPEN:	// array accessor
					{
						fResult = validateExpression(_pNode.m_pChild, _eval, _sideEffects);
						if (!fResult) break;

						var condition = _eval.Pop();
						var condition_sideEffects = _sideEffects.Pop();

						fResult = fResult && validateExpression(_pNode.m_pChild.m_pNext, _eval, _sideEffects);
						if (!fResult) break;

						var argument0 = _eval.Pop();
						var argument0_sideEffects = _sideEffects.Pop();

						fResult = fResult && validateExpression(_pNode.m_pChild.m_pNext.m_pNext, _eval, _sideEffects);
						if (!fResult) break;

						var argument1 = _eval.Pop();
						var argument1_sideEffects = _sideEffects.Pop();

						_eval.Push(string.Format("({0} {1} {2},{3})", condition, _pNode.m_tokString, argument0, argument1));
						_sideEffects.Push(condition_sideEffects || argument0_sideEffects || argument1_sideEffects);
					} break;

				case (int)GMLLexer.ELexTypes.LEX_R_FUNCTION:
					break;

				default:
					m_lex.m_errors.Add(new YYLexError("Syntax Error", _pNode.m_pos, "SyntaxError_UnexpectedTernaryOp", new string[] { _pNode.m_tokString }));
					fResult = false;
					break;
			}

			return fResult;
		}

		/// <summary>
		/// For operators, it validates both children, pops their entries and pushes one: "a + 1"
		/// gives "(a + 1)" with side effect false. For assignments, both sides are validated and
		/// their entries popped, with nothing pushed, so a statement "x = 1" leaves the stacks
		/// empty and parseExpression never reports it as unnecessary.
		/// </summary>
		private bool validateBinaryExpression(YYGMLAstNode _pNode, Stack<string> _eval, Stack<bool> _sideEffects)
		{
			var fResult = true;

			switch (_pNode.m_token)
			{
				case (int)GMLLexer.ELexTypes.LEX_OROR:         // or
				case (int)GMLLexer.ELexTypes.LEX_R_OR:        // or
				case (int)GMLLexer.ELexTypes.LEX_XORXOR:        // xor
				case (int)GMLLexer.ELexTypes.LEX_R_XOR:       // xor
				case (int)GMLLexer.ELexTypes.LEX_ANDAND:        // and
				case (int)GMLLexer.ELexTypes.LEX_R_AND:       // and
				case (int)GMLLexer.ELexTypes.LEX_LEQUAL:      // less or equal
				case (int)GMLLexer.ELexTypes.LEX_GEQUAL:   // greater or equal
				case (int)GMLLexer.ELexTypes.LEX_EQUAL:    // equal
				case (int)GMLLexer.ELexTypes.LEX_NEQUAL: // not equal
				case '<':                         // less than
				case '>':                         // greater than
				case (int)GMLLexer.ELexTypes.LEX_LSHIFT:     // binary shift
				case (int)GMLLexer.ELexTypes.LEX_RSHIFT:     // binary shift
				case '|':                         // bitwise or
				case '&':                         // bitwise and
				case '^':                         // bitwise xor
				case '+':							// plus
				case '-':							// minus
				case '*':							// star
				case '/':							// divide
				case '%':							// modulus
				case (int)GMLLexer.ELexTypes.LEX_R_DIV:		// integer divide
				case (int)GMLLexer.ELexTypes.LEX_R_MOD:		// modulus
				case '[':							// array index on left
				case (int)GMLLexer.ELexTypes.LEX_LIST_ARRAY_OPEN:	// list index on left
				case (int)GMLLexer.ELexTypes.LEX_MAP_ARRAY_OPEN:	// map index on left
				case (int)GMLLexer.ELexTypes.LEX_STRUCT_ARRAY_OPEN:	// struct access on left
				case (int)GMLLexer.ELexTypes.LEX_BASE_ARRAY_OPEN:	// array accessor on left
				case '.':							// data accessor on left
				case (int)GMLLexer.ELexTypes.LEX_R_NULLLISH:
					{
						fResult = validateExpression(_pNode.m_pChild, _eval, _sideEffects);
						if (!fResult) break;

						var left = _eval.Pop();
						var left_sideEffects = _sideEffects.Pop();

						fResult = fResult && validateExpression(_pNode.m_pChild.m_pNext, _eval, _sideEffects);
						if (!fResult) break;

						var right = _eval.Pop();
						var right_sideEffects = _sideEffects.Pop();

						_eval.Push(string.Format("({0} {1} {2})", left, _pNode.m_tokString, right));
						_sideEffects.Push(right_sideEffects || left_sideEffects);
					}
					break;

				case '=':							// assign
				case (int)GMLLexer.ELexTypes.LEX_PLUSEQUAL:		// plus equals
				case (int)GMLLexer.ELexTypes.LEX_MINUSEQUAL:     // minus equals
				case (int)GMLLexer.ELexTypes.LEX_ASTERISKEQUAL:      // star equals
				case (int)GMLLexer.ELexTypes.LEX_SLASHEQUAL:       // divide equals
				case (int)GMLLexer.ELexTypes.LEX_PERCENTEQUAL:      // modulus equals
				case (int)GMLLexer.ELexTypes.LEX_LSHIFTEQUAL:    // shift left equals
				case (int)GMLLexer.ELexTypes.LEX_RSHIFTEQUAL:    // shift right equals
				case (int)GMLLexer.ELexTypes.LEX_ANDEQUAL:       // and equals
				case (int)GMLLexer.ELexTypes.LEX_XOREQUAL:       // xor equals
				case (int)GMLLexer.ELexTypes.LEX_OREQUAL:        // or equals
				case (int)GMLLexer.ELexTypes.LEX_R_NULLLISH_ASSIGN:
					{
						fResult = validateExpression(_pNode.m_pChild, _eval, _sideEffects);
						if (!fResult) break;
						if (_eval.Count > 0)
						{
							_eval.Pop();
						}
						if (_sideEffects.Count > 0)
						{
							_sideEffects.Pop();
						}

						fResult = fResult && validateExpression(_pNode.m_pChild.m_pNext, _eval, _sideEffects);
						if (!fResult) break;
						if (_eval.Count > 0)
						{
							_eval.Pop();
						}
						if (_sideEffects.Count > 0)
						{
							_sideEffects.Pop();
						}
					}
					break;

				case (int)GMLLexer.ELexTypes.LEX_R_FUNCTION:
					break;

				default:
					m_lex.m_errors.Add(new YYLexError("Syntax Error", _pNode.m_pos, "SyntaxError_UnexpectedBinaryOp", new string[] { _pNode.m_tokString }));
					fResult = false;
					break;
			}

			return fResult;
		}

		/// <summary>
		/// ++ and -- in either form mark a side effect. The other accepted operators take their
		/// side effect from the operand, so "new Foo()" counts because the call inside it does.
		/// "-x" renders as "(- x)".
		/// </summary>
		private bool validateUnaryExpression(YYGMLAstNode _pNode, Stack<string> _eval, Stack<bool> _sideEffects)
		{
			var fResult = true;
			var sideEffect = false;

			switch (_pNode.m_token)
			{
				case (int)GMLLexer.ELexTypes.LEX_PLUSPLUS:
				case (int)GMLLexer.ELexTypes.LEX_MINUSMINUS:
				case (int)GMLLexer.ELexTypes.LEX_PLUSPLUS_POST:
				case (int)GMLLexer.ELexTypes.LEX_MINUSMINUS_POST:
					sideEffect = true;
					break;

				case '!':
				case (int)GMLLexer.ELexTypes.LEX_R_NOT:
				case '~':
				case '-':
				case '+':
				case (int)GMLLexer.ELexTypes.LEX_R_NEW:
					break;

				default:
					m_lex.m_errors.Add(new YYLexError("Syntax Error", _pNode.m_pos, "SyntaxError_UnexpectedUnaryOp", new string[] { _pNode.m_tokString }));
					fResult = false;
					break;
			}

			if (fResult)
			{
				fResult = validateExpression(_pNode.m_pChild, _eval, _sideEffects);
				if (fResult)
				{
					var child = _eval.Pop();
					var child_sideEffects = _sideEffects.Pop();

					_eval.Push(string.Format("({0} {1})", _pNode.m_tokString, child));
					_sideEffects.Push(child_sideEffects || sideEffect);
				}
			}

			return fResult;
		}

		/// <summary>
		/// Leaves push their own token text and no side effect. ')' and ']' leaves are accepted
		/// because calls, index nodes and 1X parentheses end with such bracket nodes.
		/// </summary>
		private bool validateTerminalExpression(YYGMLAstNode _pNode, Stack<string> _eval, Stack<bool> _sideEffects)
		{
			var fResult = true;

			switch (_pNode.m_token)
			{
				case (int)GMLLexer.ELexTypes.LEX_ID:		// topmost references...
				case (int)GMLLexer.ELexTypes.LEX_STR:
				case (int)GMLLexer.ELexTypes.LEX_INT:
				case (int)GMLLexer.ELexTypes.LEX_FLOAT:
				case '(':
				case ')':
				case ']':
					break;

				default:
					m_lex.m_errors.Add(new YYLexError("Syntax Error", _pNode.m_pos, "SyntaxError_UnexpectedTerminalOp", new string[] { _pNode.m_tokString }, m_lex.CurrentDnDAction));
					fResult = false;
					break;
			}

			if (fResult)
			{
				_eval.Push(_pNode.m_tokString);
				_sideEffects.Push(false);
			}

			return fResult;
		}

		/// <summary>
		/// Validates the callee, then each argument up to the ')' node, and pushes one entry. "f(a,
		/// 1)" renders as "f(a,1)". The callee's and arguments' side-effect flags are dropped, and
		/// the call itself is marked as having a side effect, so a call alone is always a useful
		/// statement.
		/// </summary>
		private bool validateFunctionCall(YYGMLAstNode _pNode, Stack<string> _eval, Stack<bool> _sideEffects)
		{
			bool fResult = true;

			var sb = new StringBuilder();

			var arg = _pNode.m_pChild;

			fResult = fResult && validateExpression(arg, _eval, _sideEffects);

			// check validity of symbol
			if (fResult)
			{
				sb.AppendFormat("{0}(", _eval.Pop());
				_sideEffects.Pop();
			}

			arg = arg.m_pNext;

			// walk the arg list to check for all the evil bugs that lurk in the darkness to bite ...
			var iArgCounter = 0;
			while (fResult && (arg != null) && (arg.m_token != ')'))
			{
				fResult = fResult && validateExpression(arg, _eval, _sideEffects);

				// check valdity of expression
				if (fResult)
				{
					if (iArgCounter != 0)
					{
						sb.Append(",");
					}
					sb.AppendFormat("{0}", _eval.Pop());
					_sideEffects.Pop();
				}

				arg = arg.m_pNext;
				iArgCounter++;
			}

			if (fResult)
			{
				sb.Append(")");
				_eval.Push(sb.ToString());
				_sideEffects.Push(true);
			}

			return fResult;
		}

		// DataDefinition -> ArrayDataDefinition
		private bool validateArrayLiteral(YYGMLAstNode _pNode, Stack<string> _eval, Stack<bool> _sideEffects)
		{
			var fResult = true;

			var sb = new StringBuilder();
			var pChildNode = _pNode.m_pChild;
			// create [ ...items... ]
			sb.Append("[");
			int iArgCounter = 0;
			bool sideEffects = false;
			while (fResult && pChildNode != null)
			{
				fResult = fResult && validateExpression(pChildNode, _eval, _sideEffects);

				// check valdity of expression
				if (fResult)
				{
					if (iArgCounter != 0)
					{
						sb.Append(",");
					}
					sb.AppendFormat("{0}", _eval.Pop());
					sideEffects = sideEffects || _sideEffects.Pop();
				}

				pChildNode = pChildNode.m_pNext;
				iArgCounter++;
			}

			if (fResult)
			{
				sb.Append("]");
				_eval.Push(sb.ToString());
				_sideEffects.Push(sideEffects);
			}

			return fResult;
		}

		// StructLiteral -> struct { }
		private bool validateStructLiteral(YYGMLAstNode _pNode, Stack<string> _eval, Stack<bool> _sideEffects)
		{
			var fResult = true;

			var sb = new StringBuilder();
			var pChildNode = _pNode.m_pChild;
			// create { ...items... }
			sb.Append("{");
			int iArgCounter = 0;
			bool sideEffects = false;
			while (fResult && pChildNode != null)
			{
				sb.AppendFormat("{0} : ", pChildNode.m_tokString);
				fResult = fResult && pChildNode.m_pChild != null && validateExpression(pChildNode.m_pChild, _eval, _sideEffects);

				// check valdity of expression
				if (fResult)
				{
					if (iArgCounter != 0)
					{
						sb.Append(",");
					}
					sb.AppendFormat("{0}", _eval.Pop());
					sideEffects = sideEffects || _sideEffects.Pop();
				}

				pChildNode = pChildNode.m_pNext;
				iArgCounter++;
			}

			if (fResult)
			{
				sb.Append("}");
				_eval.Push(sb.ToString());
				_sideEffects.Push(sideEffects);
			}

			return fResult;
		}

		/// <summary>
		/// Dispatches one subtree and returns false for a null node without pushing anything. On
		/// success, each subtree pushes exactly one entry onto both stacks, except assignments,
		/// which push none, and function expressions, which push the placeholder "function" with no
		/// side effect. Nodes without a dedicated branch are routed by child count: 3 or 4 ternary
		/// or index, 2 binary, 1 unary, 0 leaf.
		/// </summary>
		private bool validateExpression(YYGMLAstNode _pNode, Stack<string> _eval, Stack<bool> _sideEffects)
		{
			bool fResult = false;

			if (_pNode != null)
			{
				fResult = true;

				// anonymous function?
				if (_pNode.m_token == (int)GMLLexer.ELexTypes.LEX_R_FUNCTION)
				{
					// Annoying special case ...
					// Functions can't be assigned, so make it the string "function" for now ...
					_eval.Push(string.Format("function"));
					_sideEffects.Push(false);
				}
				else if (_pNode.m_token == (int)GMLLexer.ELexTypes.LEX_FUNCTION_CALL)
				{
					fResult = validateFunctionCall(_pNode, _eval, _sideEffects);
				}
				else if (_pNode.m_token == '(')
				{
					// A 1X '(' node holds the inner expression and a ')' node, so the loop runs
					// over all children but the last: one pass for the usual two-child node.
					var pChildNode = _pNode.m_pChild;

					fResult = pChildNode != null;
					if (fResult)
					{
						var i = 0;
						do
						{
							fResult = validateExpression(pChildNode, _eval, _sideEffects);

							i++;
							pChildNode = pChildNode.m_pNext; 
							if (!fResult)
							{
								break;
							}
						}
						while (i < _pNode.m_numChildren - 1);
					}
				}
				else if (_pNode.m_token == (int)GMLLexer.ELexTypes.LEX_T_ARRAY_LITERAL) // DataDefinition -> ArrayDataDefinition
				{
					fResult = validateArrayLiteral(_pNode, _eval, _sideEffects);
				}
				else if (_pNode.m_token == (int)GMLLexer.ELexTypes.LEX_T_STRUCT_LITERAL) // StructLiteral -> struct { }
				{
					fResult = validateStructLiteral(_pNode, _eval, _sideEffects);
				}
				else
				{
					switch (_pNode.m_numChildren)
					{
						// ternary operator
						case 3:
						case 4:
							fResult = validateTernaryExpression(_pNode, _eval, _sideEffects);
							break;

						// binary operator
						case 2:
							fResult = validateBinaryExpression(_pNode, _eval, _sideEffects);
							break;

						// unary operator
						case 1:
							fResult = validateUnaryExpression(_pNode, _eval, _sideEffects);
							break;

						// terminal
						case 0:
							fResult = validateTerminalExpression(_pNode, _eval, _sideEffects);
							break;

						default:
							m_lex.m_errors.Add(new YYLexError("Syntax Error", _pNode.m_pos, "SyntaxError_UnexpectedNode", new string[] { _pNode.m_tokString}));
							fResult = false;
							break;
					}
				}
			}

			return fResult;
		}

		/// <summary>
		/// Convenience form with throw-away stacks, used where only errors matter.
		/// </summary>
		private bool validateExpression(YYGMLAstNode _pNode)
		{
			var eval = new Stack<string>();
			var sideEffects = new Stack<bool>();
			return validateExpression(_pNode, eval, sideEffects);
		}

		/// <summary>
		/// Searches every prefix bucket of the shared macro table and stops at the first bucket
		/// that contains the name.
		/// </summary>
		private bool MacroExists(string _name)
		{
			bool fExists = false;

			foreach (var entry in ms_macros)
			{
				var dict = entry.Value;
				fExists = dict.ContainsKey(_name);
				if (fExists)
				{
					break;
				}
			}

			return fExists;
		}

		/// <summary>
		/// Parses an expression, as a statement when _statement is set, then validates it. Outside
		/// 1X mode, a statement whose top entry carries no side effect is reported as unnecessary:
		/// "a + 1;" is reported, while "f();", "x = 1;" (empty stack) and a lone known macro name
		/// such as "MYMACRO;" are not. Validation errors go straight into the lexer's error list.
		/// </summary>
		private YYGMLAstNode parseExpression(bool _statement = false)
		{
			var pNode = (_statement) ? parseAssignmentExpression() : parseCondition();

			var eval = new Stack<string>();
			var sideEffects = new Stack<bool>();

			validateExpression(pNode, eval, sideEffects);

			if (!GMLParser.Compatible1X & _statement && eval.Count != 0 && !sideEffects.Peek())
			{
				if (eval.Count != 1 || !MacroExists(eval.Peek()))
				{
					m_lex.m_errors.Add(new YYLexError("Syntax Error", pNode.m_pos, "SyntaxError_UnnecessaryExp", new string[] { eval.Peek() }));
				}
			}

			return pNode;
		}

		/// <summary>
		/// A single-keyword statement becomes a leaf node; parseStatement consumes any ';' after
		/// it.
		/// </summary>
		private void parseBreak(YYGMLAstNode _parent)
		{
			YYGMLAstNode pNode = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_R_BREAK);
			_parent.AddChild(pNode);
		}

		private void parseContinue(YYGMLAstNode _parent)
		{
			YYGMLAstNode pNode = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_R_CONTINUE);
			_parent.AddChild(pNode);
		}

		private void parseExit(YYGMLAstNode _parent)
		{
			YYGMLAstNode pNode = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_R_EXIT);
			_parent.AddChild(pNode);
		}

		/// <summary>
		/// Builds enum(name, entries) where entries is a node made at the '{' token holding one
		/// node per member, each with its value expression as an optional child. The enum is
		/// registered in m_enums before the members are read, with the same values dictionary that
		/// the loop fills. A duplicate enum name is reported and not registered, but its members
		/// are still parsed.
		/// </summary>
		private void parseEnum(YYGMLAstNode _parent)
		{
			YYGMLAstNode pNode = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_R_ENUM);
			_parent.AddChild(pNode);

			// Adding the source index to the region name keeps the names of different enums
			// distinct. This region is recorded whether or not folding is on.
			GMLRegion region = new GMLRegion(pNode, "enum" + pNode.m_pos.m_index.ToString());

			YYGMLAstNode pName = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_ID);
			pNode.AddChild(pName);

			var values = new Dictionary<string, YYGMLAstNode>();
			if (m_info.m_enums.ContainsKey(pName.m_tokString))
			{
				m_lex.error("SyntaxError_DuplicateEnum");
			}
			else
			{
				m_info.m_enums.Add(pName.m_tokString, new GMLEnum(pName, values));
			}

			YYGMLAstNode pEntry = new YYGMLAstNode(m_lex);
			pNode.AddChild(pEntry);
			m_lex.match('{');
			while (!m_lex.Error && !m_lex._is('}', 0))
			{
				// Region directives between members are attached to the enum's parent, not to the
				// enum.
				if (m_lex._is((int)GMLLexer.ELexTypes.LEX_PRE_REGION, (int)GMLLexer.ELexTypes.LEX_PRE_ENDREGION))
				{
					while (m_lex._is((int)GMLLexer.ELexTypes.LEX_PRE_ENDREGION, (int)GMLLexer.ELexTypes.LEX_PRE_REGION))
					{
						switch (m_lex.m_tk)
						{
							case (int)GMLLexer.ELexTypes.LEX_PRE_REGION:
								parseRegion(_parent);
								break;
							case (int)GMLLexer.ELexTypes.LEX_PRE_ENDREGION:
								parseEndRegion(_parent);
								break;
						}
					}
					continue;
				}

				YYGMLAstNode pMember = new YYGMLAstNode(m_lex);
				m_lex.match((int)GMLLexer.ELexTypes.LEX_ID);
				pEntry.AddChild(pMember);
				// A repeated member is reported, and the later node replaces the earlier one in
				// the values map.
				if (values.ContainsKey(pMember.m_tokString))
				{
					m_lex.error("SyntaxError_DuplicateEnumEntry");
				}
				values[pMember.m_tokString] = pMember;

				if (m_lex._is('='))
				{
					m_lex.match('=');
					YYGMLAstNode pExpr = parseExpression();
					if (pExpr != null)
					{
						pMember.AddChild(pExpr);
					}
					else
					{
						m_lex.error("SyntaxError_ExpectedExp");
					}
				}

				// A comma is needed between members but not before '}', the end of input or a
				// region directive, so "enum E { A, B = 2 }" and "enum E { A, }" both parse.
				if (!m_lex._is('}', 0, (int)GMLLexer.ELexTypes.LEX_PRE_REGION, (int)GMLLexer.ELexTypes.LEX_PRE_ENDREGION))
				{
					m_lex.match(',');
				}
			}

			YYGMLAstNode pEnd = new YYGMLAstNode(m_lex);
			m_lex.match('}');
			region.End = pEnd;
			m_info.m_regions.Add(region);
		}

		private void parseReturn(YYGMLAstNode _parent)
		{
			YYGMLAstNode pNode = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_R_RETURN);
			_parent.AddChild(pNode);

			// The value is optional; "return;" and a return directly before '}' produce a node
			// with no children.
			if (!m_lex._is(';', '}'))
			{
				YYGMLAstNode pExpr = parseExpression();
				if (pExpr != null)
				{
					pNode.AddChild(pExpr);
				}
				else
				{
					m_lex.error("SyntaxError_ExpectedExp");
				}
			}
		}

		/// <summary>
		/// The switch node's children are the switched expression, then one node per case or
		/// default label; statements are added as children of the most recent label. Each pass of
		/// the outer loop reads one label and then statements until the next label or '}'.
		/// </summary>
		private void parseSwitch(YYGMLAstNode _parent)
		{
			YYGMLAstNode pNode = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_R_SWITCH);
			_parent.AddChild(pNode);

			if (!m_lex.Error)
			{
				YYGMLAstNode pSwitchExp = parseExpression();
				if (pSwitchExp != null)
				{
					pNode.AddChild(pSwitchExp);
				}
				else
				{
					m_lex.error("SyntaxError_ExpectedExp");
				}

				GMLRegion pSwitchRegion = null;
				if (StatementFolding)
				{
					pSwitchRegion = new GMLRegion(pNode, "switch");
					m_regionStack.Push(pSwitchRegion);
				}

				m_lex.match('{');
				while (!m_lex.Error && !m_lex._is('}', 0))
				{
					YYGMLAstNode pCase = null;
					if (m_lex._is((int)GMLLexer.ELexTypes.LEX_R_CASE))
					{
						pCase = new YYGMLAstNode(m_lex);
						m_lex.match((int)GMLLexer.ELexTypes.LEX_R_CASE);
						pNode.AddChild(pCase);

						YYGMLAstNode pCaseCond = parseExpression();
						if (pCaseCond != null)
						{
							pCase.AddChild(pCaseCond);
						}
						else
						{
							m_lex.error("SyntaxError_ExpectedExp");
						}

						m_lex.match(':');
					}
					else if (m_lex._is((int)GMLLexer.ELexTypes.LEX_R_DEFAULT))
					{
						pCase = new YYGMLAstNode(m_lex);
						m_lex.match((int)GMLLexer.ELexTypes.LEX_R_DEFAULT);
						pNode.AddChild(pCase);
						m_lex.match(':');
					}
					else if (m_lex._is((int)GMLLexer.ELexTypes.LEX_PRE_REGION, (int)GMLLexer.ELexTypes.LEX_PRE_ENDREGION))
					{
						// Region directives between cases are attached to the switch's parent.
						while (m_lex._is((int)GMLLexer.ELexTypes.LEX_PRE_ENDREGION, (int)GMLLexer.ELexTypes.LEX_PRE_REGION))
						{
							switch (m_lex.m_tk)
							{
								case (int)GMLLexer.ELexTypes.LEX_PRE_REGION:
									parseRegion(_parent);
									break;
								case (int)GMLLexer.ELexTypes.LEX_PRE_ENDREGION:
									parseEndRegion(_parent);
									break;
							}
						}
					}
					else
					{
						// Anything else where a label is expected is reported through the failed
						// match, and the error then ends both loops.
						m_lex.match((int)GMLLexer.ELexTypes.LEX_R_CASE, (int)GMLLexer.ELexTypes.LEX_R_DEFAULT);
					}

					while (!m_lex.Error && !m_lex._is('}', (int)GMLLexer.ELexTypes.LEX_R_CASE, (int)GMLLexer.ELexTypes.LEX_R_DEFAULT, 0))
					{
						parseStatement(pCase);
					}
				}

				if (StatementFolding)
				{
					YYGMLAstNode pEnd = new YYGMLAstNode(m_lex);
					m_regionStack.Pop();
					pSwitchRegion.End = pEnd;
					m_info.m_regions.Add(pSwitchRegion);
				}

				m_lex.match('}');
			}
		}

		/// <summary>
		/// The with node's children are the instance expression and the body; "do" after the
		/// expression is optional. A ';' directly after the expression is reported as an empty
		/// body, yet it is still parsed as an empty statement.
		/// </summary>
		private void parseWith(YYGMLAstNode _parent)
		{
			YYGMLAstNode pNode = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_R_WITH);
			_parent.AddChild(pNode);

			if (!m_lex.Error)
			{
				YYGMLAstNode pParam = parseExpression();
				if (pParam != null)
				{
					if (!m_lex.Error)
					{
						pNode.AddChild(pParam);
						if (m_lex._is((int)GMLLexer.ELexTypes.LEX_R_DO))
						{
							m_lex.match((int)GMLLexer.ELexTypes.LEX_R_DO);
						}
						if (m_lex._is(';'))
						{
							m_lex.error("SyntaxError_EmptyStatement", new string[] { YYGMLAstNode.getTokenString(pNode.m_token) });
						}
						parseStatementWithCodeFolding(pNode, pNode, "with");
					}
				}
				else
				{
					m_lex.error("SyntaxError_ExpectedExp");
				}
			}
		}

		/// <summary>
		/// The do node's children are the body and then the until-condition. When folding is on,
		/// the region runs from the do token to the until token; it is not pushed on any stack and
		/// is recorded only after the condition is parsed.
		/// </summary>
		private void parseDo(YYGMLAstNode _parent)
		{
			YYGMLAstNode pNode = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_R_DO);
			_parent.AddChild(pNode);

			if (!m_lex.Error)
			{
				if (m_lex._is(';'))
				{
					m_lex.error("SyntaxError_EmptyStatement", new string[] { YYGMLAstNode.getTokenString(pNode.m_token) });
				}

				GMLRegion pDoRegion = null;
				if (StatementFolding)
				{
					pDoRegion = new GMLRegion(pNode, "do" + pNode.m_pos.m_index.ToString());
				}

				parseStatement(pNode);

				YYGMLAstNode pUntil = new YYGMLAstNode(m_lex);
				m_lex.match((int)GMLLexer.ELexTypes.LEX_R_UNTIL);
				if (!m_lex.Error)
				{
					YYGMLAstNode pParam = parseExpression();
					if (pParam != null)
					{
						pNode.AddChild(pParam);
					}
					else
					{
						m_lex.error("SyntaxError_ExpectedExp");
					}
				}

				if (pDoRegion != null)
				{
					pDoRegion.End = pUntil;
					m_info.m_regions.Add(pDoRegion);
				}
			}
		}

		/// <summary>
		/// The for node always gets four children in this order: initialiser, condition, increment,
		/// body. Missing parts get placeholders: ';' nodes for the initialiser and increment, and
		/// an INT "1" for the condition, so "for (;;) {}" becomes for(';', 1, ';', block). In 1X
		/// mode the two ';' separators are optional.
		/// </summary>
		private void parseFor(YYGMLAstNode _parent)
		{
			YYGMLAstNode pNode = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_R_FOR);
			_parent.AddChild(pNode);

			m_lex.match('(');

			// local variable declarations within 'for'
			if (m_lex._is((int)GMLLexer.ELexTypes.LEX_R_VAR))
			{
				// A single var keyword may declare a comma list; each name becomes a local, a
				// reference and a local-variable position, with an optional initialiser as its
				// child.
				YYGMLAstNode pVarDecl = new YYGMLAstNode(m_lex);
				m_lex.match((int)GMLLexer.ELexTypes.LEX_R_VAR);
				pNode.AddChild(pVarDecl);

				YYGMLAstNode decl = new YYGMLAstNode(m_lex);
				m_info.m_locals[decl.m_tokString] = decl.m_tokString;
				m_lex.match((int)GMLLexer.ELexTypes.LEX_ID);
				pVarDecl.AddChild(decl);
				m_info.AddReference(decl.m_tokString, decl.m_pos, true);
				List<YYLexPos> refPoss = SetLVarRef(decl);
				if (refPoss != null)
				{
					// Here a copy of the position, marked m_lone, is what goes into the list.
					YYLexPos d = new YYLexPos(decl.m_pos);
					d.m_lone = true;
					refPoss.Add(d);
				}

				if (m_lex._is('='))
				{
					m_lex.getNextToken();
					YYGMLAstNode pExpr = parseExpression();
					if (pExpr != null)
					{
						decl.AddChild(pExpr);
					}
					else
					{
						m_lex.error("SyntaxError_ExpectedExp");
					}
				}

				while (!m_lex.Error && m_lex._is(','))
				{
					m_lex.match(',');
					YYGMLAstNode decl2 = new YYGMLAstNode(m_lex);
					m_info.m_locals[decl2.m_tokString] = decl2.m_tokString;
					m_lex.match((int)GMLLexer.ELexTypes.LEX_ID);
					pVarDecl.AddChild(decl2);
					m_info.AddReference(decl2.m_tokString, decl2.m_pos, true);
					refPoss = SetLVarRef(decl2);
					if (refPoss != null)
					{
						YYLexPos d = new YYLexPos(decl2.m_pos);
						d.m_lone = true;
						refPoss.Add(d);
					}

					if (m_lex._is('='))
					{
						m_lex.getNextToken();
						YYGMLAstNode pExpr = parseExpression();
						if (pExpr != null)
						{
							decl2.AddChild(pExpr);
						}
						else
						{
							m_lex.error("SyntaxError_ExpectedExp");
						}
					}
				}
			}
			else if (!m_lex._is(';'))
			{
				// A plain initialiser is parsed as a statement expression, so an assignment is
				// allowed and a side-effect-free initialiser is reported.
				YYGMLAstNode pInit = parseExpression(true);
				if (pInit != null)
				{
					pNode.AddChild(pInit);
				}
				else
				{
					m_lex.error("SyntaxError_ExpectedExp");
				}
			}

			if (GMLParser.Compatible1X && m_lex._is(';')) m_lex.match(';');
			else if (!GMLParser.Compatible1X) m_lex.match(';');

			// order needs to be maintained, but the initialiser is optional, so add an empty node when it is missing
			if (pNode.m_numChildren == 0)
			{
				YYGMLAstNode pError = new YYGMLAstNode(';', ";", m_lex.m_pos);
				pNode.AddChild(pError);
			}

			if (!m_lex._is(';', ')'))
			{
				YYGMLAstNode pCond = parseExpression();
				if (pCond != null)
				{
					pNode.AddChild(pCond);
				}
				else
				{
					m_lex.error("SyntaxError_ExpectedExp");
				}
			}
			else
			{
				YYGMLAstNode pCond = new YYGMLAstNode((int)GMLLexer.ELexTypes.LEX_INT, "1", m_lex.m_pos); // nothing was parsed, use a default of true to keep us in the loop
				pNode.AddChild(pCond);
			}

			if (GMLParser.Compatible1X && m_lex._is(';')) m_lex.match(';');
			else if (!GMLParser.Compatible1X) m_lex.match(';');

			// order needs to be maintained, but the increment statement is optional.
			if (!m_lex.Error && !m_lex._is(')'))
			{
				// The increment is parsed as a full statement, so "i += 1" works, and a ';' after
				// it is consumed as well.
				parseStatement(pNode);
			}
			else // let the evaluator know it needs to add an 'empty' expression
			{
				YYGMLAstNode pInc = new YYGMLAstNode(';', ";", m_lex.m_pos);
				pNode.AddChild(pInc);
			}

			m_lex.match(')');

			if (!m_lex.Error)
			{
				if (m_lex._is(';'))
				{
					m_lex.error("SyntaxError_EmptyStatement", new string[] { YYGMLAstNode.getTokenString(pNode.m_token) });
				}
				parseStatementWithCodeFolding(pNode, pNode, "for");
			}
		}

		/// <summary>
		/// The while node's children are the condition and the body; "do" after the condition is
		/// optional.
		/// </summary>
		private void parseWhile(YYGMLAstNode _parent)
		{
			YYGMLAstNode pNode = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_R_WHILE);
			_parent.AddChild(pNode);

			YYGMLAstNode pCond = parseExpression();
			if (pCond != null)
			{
				pNode.AddChild(pCond);
			}
			else
			{
				m_lex.error("SyntaxError_ExpectedExp");
			}

			if (m_lex._is((int)GMLLexer.ELexTypes.LEX_R_DO))
			{
				m_lex.match((int)GMLLexer.ELexTypes.LEX_R_DO);
			}

			if (!m_lex.Error)
			{
				if (m_lex._is(';'))
				{
					m_lex.error("SyntaxError_EmptyStatement", new string[] { YYGMLAstNode.getTokenString(pNode.m_token) });
				}
				parseStatementWithCodeFolding(pNode, pNode, "while");
			}
		}

		/// <summary>
		/// The try node's children are the try body, an optional catch node and an optional finally
		/// node. The catch node holds the caught variable's node and the catch body; that variable
		/// becomes a local and is recorded as a reference before it is matched.
		/// </summary>
		private void parseTry(YYGMLAstNode _parent)
		{
			YYGMLAstNode node = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_R_TRY);
			_parent.AddChild(node);

			parseStatementWithCodeFolding(node, node, "try");

			if (m_lex._is((int)GMLLexer.ELexTypes.LEX_R_CATCH))
			{
				YYGMLAstNode catchNode = new YYGMLAstNode(m_lex);
				m_lex.match((int)GMLLexer.ELexTypes.LEX_R_CATCH);
				node.AddChild(catchNode);

				m_lex.match('(');

				// Add reference
				m_info.AddReference(m_lex.m_pTokenString, m_lex.m_pos, true);

				// Add local
				YYGMLAstNode node2 = new YYGMLAstNode(m_lex);
				m_lex.match((int)GMLLexer.ELexTypes.LEX_ID);
				catchNode.AddChild(node2);
				string name = node2.m_tokString;
				m_info.m_locals[name] = name;
				List<YYLexPos> parsPoss = SetLVarRef(node2);
				if (parsPoss != null)
				{
					// The position added is the lexer's current position after the identifier has
					// been matched, not the identifier node's own position.
					YYLexPos lexParens = new YYLexPos(m_lex.m_pos);
					lexParens.m_lone = true;
					parsPoss.Add(lexParens);
				}

				m_lex.match(')');

				parseStatementWithCodeFolding(catchNode, catchNode, "catch");
			}

			if (m_lex._is((int)GMLLexer.ELexTypes.LEX_R_FINALLY))
			{
				YYGMLAstNode pFinalNode = new YYGMLAstNode(m_lex);
				m_lex.match((int)GMLLexer.ELexTypes.LEX_R_FINALLY);
				node.AddChild(pFinalNode);
				parseStatementWithCodeFolding(pFinalNode, pFinalNode, "finally");
			}
		}

		private void parseIf(YYGMLAstNode _parent)
		{
			// special case: get rid of the region of the previous 'if' if we start a new 'if' instead of an 'else if'
			if (StatementFolding)
			{
				// For "else if" on one line, the pending else region on m_regionLangStack is
				// marked not to be recorded, so an if/else-if chain does not get an extra region
				// for each else. The line compared is that of the most recently created node,
				// which at this point is the else node.
				if (m_lex.m_lastTk == (int)GMLLexer.ELexTypes.LEX_R_ELSE)
				{
					int curLine = m_lex.m_posToken.m_line;
					var curLastAstNode = YYGMLAstNode.ms_lastCreated;
					int? pLastAstLine = curLastAstNode?.m_pos.m_line;
					if ((curLine == pLastAstLine) && (m_regionLangStack.Count > 0))
					{
						m_regionLangStack.Peek().DontAdd = true;
					}
				}
			}

			// The if node's children are the condition, the then-body and an optional else-body.
			// The else node only anchors the else region and is never attached to the tree. "then"
			// after the condition is optional.
			YYGMLAstNode pIf = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_R_IF);
			_parent.AddChild(pIf);
			YYGMLAstNode pCond = parseExpression();
			if (pCond != null)
			{
				pIf.AddChild(pCond);
			}
			else
			{
				m_lex.error("SyntaxError_ExpectedExp");
			}

			if (!m_lex.Error)
			{
				if (m_lex._is((int)GMLLexer.ELexTypes.LEX_R_THEN))
				{
					m_lex.match((int)GMLLexer.ELexTypes.LEX_R_THEN);
				}

				if (m_lex._is(';'))
				{
					m_lex.error("SyntaxError_EmptyStatement", new string[] { YYGMLAstNode.getTokenString(pIf.m_token) });
				}
				parseStatementWithCodeFolding(pIf, pIf, "if");

				// Region directives between the then-body and else are consumed here, so they do
				// not hide a following else; they attach to the if's parent.
				while (m_lex._is((int)GMLLexer.ELexTypes.LEX_PRE_ENDREGION, (int)GMLLexer.ELexTypes.LEX_PRE_REGION))
				{
					switch (m_lex.m_tk)
					{
						case (int)GMLLexer.ELexTypes.LEX_PRE_REGION:
							parseRegion(_parent);
							break;
						case (int)GMLLexer.ELexTypes.LEX_PRE_ENDREGION:
							parseEndRegion(_parent);
							break;
					}
				}

				if (m_lex._is((int)GMLLexer.ELexTypes.LEX_R_ELSE))
				{
					YYGMLAstNode pElse = new YYGMLAstNode(m_lex);
					m_lex.match((int)GMLLexer.ELexTypes.LEX_R_ELSE);
					if (!m_lex.Error)
					{
						if (m_lex._is(';'))
						{
							m_lex.error("SyntaxError_EmptyStatement", new string[] { YYGMLAstNode.getTokenString((int)GMLLexer.ELexTypes.LEX_R_ELSE) });
						}
						parseStatementWithCodeFolding(pIf, pElse, "else");
					}
				}
			}
		}

		/// <summary>
		/// Parses one statement body with a pending region pushed on m_regionLangStack. If the body
		/// is a block, parseBlock pops the region and uses it, which leaves the count below
		/// cur_cnt. Otherwise the region is popped here, ended at the last created node, and
		/// recorded unless parseIf marked it.
		/// </summary>
		private void parseStatementWithCodeFolding(YYGMLAstNode _pParent, YYGMLAstNode _pFoldingNode, string _baseName)
		{
			if (StatementFolding)
			{
				GMLRegion statementRegion = new GMLRegion(_pFoldingNode, _baseName + _pFoldingNode.m_pos.m_index.ToString());

				m_regionLangStack.Push(statementRegion);
			}

			// The count is taken after the push, so an unchanged count after parsing means the
			// body did not use the region.
			int cur_cnt = m_regionLangStack.Count;

			parseStatement(_pParent);

			// only perform this if there wasn't a block statement, which would already have removed our statement context
			if (StatementFolding && (m_regionLangStack.Count == cur_cnt))
			{
				GMLRegion statementRegion = m_regionLangStack.Pop();

				statementRegion.End = YYGMLAstNode.ms_lastCreated;

				if (!statementRegion.DontAdd)
				{
					m_info.m_regions.Add(statementRegion);
				}
			}
		}

		/// <summary>
		/// The repeat node's children are the count expression and the body; a ';' right after the
		/// count is reported as an empty body.
		/// </summary>
		private void parseRepeat(YYGMLAstNode _parent)
		{
			YYGMLAstNode pNode = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_R_REPEAT);
			_parent.AddChild(pNode);

			if (!m_lex.Error)
			{
				YYGMLAstNode pParam = parseExpression();
				if (pParam != null)
				{
					// The count expression is the first child of the repeat node.
					pNode.AddChild(pParam);
				}
				else
				{
					m_lex.error("SyntaxError_ExpectedExp");
				}

				if (!m_lex.Error)
				{
					if (m_lex._is(';'))
					{
						m_lex.error("SyntaxError_EmptyStatement", new string[] { YYGMLAstNode.getTokenString(pNode.m_token) });
					}
					parseStatementWithCodeFolding(pNode, pNode, "repeat");
				}
			}
		}

		/// <summary>
		/// Parses "globalvar a, (b), c;". Each name may be in parentheses and is added to
		/// m_globalVars once a ',' or ';' follows it. A list can go over several lines, because a
		/// name on a new line is still read. If a non-name token appears on a later line, the list
		/// ends without error; on the same line, a ',' or ';' there is reported as a missing name.
		/// </summary>
		private void parseGlobalVar(YYGMLAstNode _parent)
		{
			YYGMLAstNode pNode = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_R_GLOBALVAR);
			_parent.AddChild(pNode);

			int iLastLine = pNode.m_pos.m_line;

			bool fGotComma = false;
			bool fGotError = false;
			YYGMLAstNode pName = null;

			do
			{
				bool fWithParens = m_lex._is('(');
				if (fWithParens)
				{
					m_lex.match('(');
				}

				if (m_lex._is((int)GMLLexer.ELexTypes.LEX_ID))
				{
					pName = new YYGMLAstNode(m_lex);
					pNode.AddChild(pName);
					m_lex.match((int)GMLLexer.ELexTypes.LEX_ID);
					iLastLine = pName.m_pos.m_line;
				}
				else if (m_lex.m_posToken.m_line != iLastLine)
				{
					break; // out of the do loop
				}

				if (fWithParens)
				{
					m_lex.match(')');
				}

				if (m_lex._is(',', ';'))
				{
					if (pName == null)
					{
						m_lex.error("SyntaxError_MissingGlobalVarName");
					}
					else
					{
						m_info.m_globalVars[pName.m_tokString] = pName.m_tokString;
						pName = null;
					}

					fGotComma = m_lex._is(',');
					if (m_lex._is(','))
					{
						m_lex.match(',');
					}
				}
				else
				{
					fGotError = true;
				}
			} while (!fGotError && !m_lex.Error && fGotComma);

			// A name followed by neither ',' nor ';' ends the loop, but that name is still
			// registered: "globalvar a b" registers a.
			if (fGotError)
			{
				if (pName != null)
				{
					m_info.m_globalVars[pName.m_tokString] = pName.m_tokString;
				}
			}
		}

		/// <summary>
		/// Parses "var a = 1, (b), c;" into var(a(1), b, c). Each name becomes a local, a reference
		/// and a local-variable position, and its initialiser becomes its child. In 1X mode a name
		/// is parsed as a full member expression. The line rule for ending the list is the same as
		/// in parseGlobalVar.
		/// </summary>
		private void parseVar(YYGMLAstNode _parent)
		{
			YYGMLAstNode pNode = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_R_VAR);
			_parent.AddChild(pNode);

			int iLastLine = pNode.m_pos.m_line;

			bool fGotComma = false;
			bool fGotError = false;
			YYGMLAstNode pExpr = null;

			do
			{
				bool fWithParens = m_lex._is('(');
				if (fWithParens)
				{
					m_lex.match('(');
				}

				if (!m_lex.Error && m_lex._is((int)GMLLexer.ELexTypes.LEX_ID))
				{
					m_info.AddReference(m_lex.m_pTokenString, m_lex.m_pos, true);
					if (GMLParser.Compatible1X)
					{
						pExpr = parseLeftHandSide();
					}
					else
					{
						pExpr = new YYGMLAstNode(m_lex);
						m_lex.match((int)GMLLexer.ELexTypes.LEX_ID);
					}
					List<YYLexPos> pRefPoss = SetLVarRef(pExpr);
					if (pRefPoss != null)
					{
						// The position recorded is the lexer's current position after the name,
						// marked m_lone.
						YYLexPos pRefPos = new YYLexPos(m_lex.m_pos);
						pRefPos.m_lone = true;
						pRefPoss.Add(pRefPos);
					}

					pNode.AddChild(pExpr);
					iLastLine = pExpr.m_pos.m_line;
				}
				else if (m_lex.m_posToken.m_line != iLastLine)
				{
					break; // got out of the do loop
				}

				if (fWithParens)
				{
					m_lex.match(')');
				}

				if (m_lex._is('='))
				{
					m_lex.match('=');
					if (pExpr == null)
					{
						m_lex.error("SyntaxError_MissingVarName");
					}
					else
					{
						YYGMLAstNode pRight = parseExpression();
						if (pRight != null)
						{
							pExpr.AddChild(pRight);
						}
						else
						{
							m_lex.error("SyntaxError_ExpectedExp");
						}
					}
				}

				// A declaration not followed by ',' or ';', such as "var a" just before '}', ends
				// the loop as an error case, and the name is still recorded as a local below.
				if (!m_lex.Error && m_lex._is(',', ';') && (pExpr != null))
				{
					m_info.m_locals[pExpr.m_tokString] = pExpr.m_tokString;
					pExpr = null;
					fGotComma = m_lex._is(',');
					if (m_lex._is(','))
					{
						m_lex.match(',');
					}
				}
				else
				{
					fGotError = true;
				}
			} while (!fGotError && !m_lex.Error && fGotComma);

			if (fGotError)
			{
				if (pExpr != null)
				{
					m_info.m_locals[pExpr.m_tokString] = pExpr.m_tokString;
				}
			}
		}

		/// <summary>
		/// Same shape as parseVar, without parentheses, and every name must be followed by '=' and
		/// a value; the names go into m_statics. The line rule for ending the list is the same as
		/// in parseVar.
		/// </summary>
		private void parseStatic(YYGMLAstNode _parent)
		{
			YYGMLAstNode node = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_R_STATIC);
			_parent.AddChild(node);

			int lastLine = node.m_pos.m_line;

			bool gotComma = false;
			bool gotError = false;
			YYGMLAstNode pVar = null;

			do
			{
				if (!m_lex.Error && m_lex._is((int)GMLLexer.ELexTypes.LEX_ID))
				{
					m_info.AddReference(m_lex.m_pTokenString, m_lex.m_pos, true);
					pVar = new YYGMLAstNode(m_lex);
					m_lex.match((int)GMLLexer.ELexTypes.LEX_ID);
					List<YYLexPos> pRefPoss = SetLVarRef(pVar);
					if (pRefPoss != null)
					{
						YYLexPos pRefPos = new YYLexPos(m_lex.m_pos);
						pRefPos.m_lone = true;
						pRefPoss.Add(pRefPos);
					}

					node.AddChild(pVar);
					lastLine = pVar.m_pos.m_line;
				}
				else if (m_lex.m_posToken.m_line != lastLine)
				{
					// out of the do loop
					break;
				}

				m_lex.match('=');
				if (pVar == null)
				{
					m_lex.error("SyntaxError_MissingVarName");
				}
				else
				{
					YYGMLAstNode pRight = parseExpression();
					if (pRight != null)
					{
						pVar.AddChild(pRight);
					}
					else
					{
						m_lex.error("SyntaxError_ExpectedExp");
					}
				}

				if (!m_lex.Error && m_lex._is(',', ';') && (pVar != null))
				{
					m_info.m_statics[pVar.m_tokString] = pVar.m_tokString;
					pVar = null;
					gotComma = m_lex._is(',');
					if (m_lex._is(','))
					{
						m_lex.match(',');
					}
				}
				else
				{
					gotError = true;
				}

			} while (!gotError && !m_lex.Error && gotComma);

			if (gotError)
			{
				if (pVar != null)
				{
					m_info.m_statics[pVar.m_tokString] = pVar.m_tokString;
				}
			}
		}

		// FunctionDeclaration := 'function' Identifier '(' Param ')' '{' Block '}'
		// FunctionExpression := 'function' identifier? '(' Param ')' '{' Block '}'
		// function(arg) { }
		// function(arg) constructor { }
		// function name(arg): ParentClass() { }
		// function name(a...): p(a...) { }
		private YYGMLAstNode parseFunctionDecl(bool fIsExpression = false)
		{
			YYGMLAstNode node = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_R_FUNCTION);

			string name = string.Empty;
			// A named function is recorded as a reference and a local-variable position in the
			// enclosing info, before the switch to the new info.
			if (m_lex._is((int)GMLLexer.ELexTypes.LEX_ID))
			{
				YYGMLAstNode pTmp = new YYGMLAstNode(m_lex);
				node.AddChild(pTmp);
				name = pTmp.m_tokString;
				m_lex.match((int)GMLLexer.ELexTypes.LEX_ID);
				m_info.AddReference(pTmp.m_tokString, pTmp.m_pos, true);
				List<YYLexPos> pRefPosList = SetLVarRef(pTmp);
				if (pRefPosList != null)
				{
					YYLexPos d = new YYLexPos(pTmp.m_pos);
					d.m_lone = (pTmp.m_token == '.') ? false : true;
					pRefPosList.Add(pTmp.m_pos);
				}
			}
			else if (!fIsExpression)
			{
				// a name is required for a function declaration
				m_lex.match((int)GMLLexer.ELexTypes.LEX_ID);
			}

			List<GMLArgument> args = new List<GMLArgument>();
			if (!m_lex.Error)
			{
				YYGMLAstNode pArgs = new YYGMLAstNode(m_lex);
				m_lex.match('(');
				node.AddChild(pArgs);
				if (!m_lex._is(')'))
				{
					while (!m_lex.Error)
					{
						YYGMLAstNode pArg = new YYGMLAstNode(m_lex);
						GMLArgument arg = new GMLArgument(pArg.m_tokString, pArg);
						// A repeated parameter name is reported but still added, so the argument
						// count includes it.
						if (args.Any(n => (n.m_name == pArg.m_tokString)))
						{
							m_lex.error(pArg.m_pos, "SyntaxError_SameArgument", new string[] { pArg.m_tokString });
						}
						args.Add(arg);
						pArgs.AddChild(pArg);
						m_lex.match((int)GMLLexer.ELexTypes.LEX_ID);

						// A default value becomes the parameter node's child, which is how
						// GetNumArgumentsForFunctionCall tells required arguments from optional
						// ones.
						if (m_lex._is('='))
						{
							m_lex.match('=');
							YYGMLAstNode pVal = parseExpression();
							pArg.AddChild(pVal);
						}

						// match returns the token it consumed, and the loop ends on ')'. "(a, b =
						// 2)" yields argument nodes a and b, with 2 as b's child.
						if (m_lex.match(',', ')') == ')')
						{
							break;
						}
					}
				}
				else
				{
					m_lex.getNextToken();
				}

				// More than 16 named parameters is reported, but parsing continues.
				if (args.Count > 16)
				{
					m_lex.error("SyntaxError_Only16NamedArgs");
				}

				//
				// Inheritance ...
				//

				bool fIsConstructor = false;
				YYGMLAstNode pParent = null;
				// A ':' after the parameters means the function inherits from a parent
				// constructor, which is valid only if the "constructor" modifier follows.
				if (m_lex._is(':'))
				{
					pParent = new YYGMLAstNode(m_lex);
					m_lex.match(':');
					node.AddChild(pParent);
					fIsConstructor = true;

					YYGMLAstNode pParentName = new YYGMLAstNode(m_lex);
					pParent.AddChild(pParentName);

					m_info.AddReference(pParentName.m_tokString, pParentName.m_pos, true);

					m_lex.match((int)GMLLexer.ELexTypes.LEX_ID);

					YYGMLAstNode pNode2 = new YYGMLAstNode(m_lex);
					m_lex.match('(');
					pParent.AddChild(pNode2);

					// parse any arg list ...

					List<YYGMLAstNode> parentArgs = new List<YYGMLAstNode>();

					if (!m_lex._is(')'))
					{
						while (!m_lex.Error)
						{
							// Empty slots in the parent call are skipped with no placeholder.
							if (!m_lex._is(','))
							{
								YYGMLAstNode pParentArg = parseExpression();
								parentArgs.Add(pParentArg);
								pNode2.AddChild(pParentArg);
							}

							if (m_lex.match(',', ')') == ')')
							{
								break;
							}
						}
					}
					else
					{
						m_lex.getNextToken();
					}

					//
					// Lets check that all dereferenced arg value(s) are valid
					//

					bool fOK = true;
					string sError = string.Empty;

					// Every identifier in the parent-call arguments must be a parameter of this
					// function, a built-in variable or constant, a macro or enum name, a script,
					// or a resource. Array and struct literals are not searched. Only the first
					// name that fails is reported.
					foreach (var pParentArg in parentArgs)
					{
						pParentArg.Visit(f =>
						{
							var fDescend = true;

							switch (f.m_token)
							{
								case (int)GMLLexer.ELexTypes.LEX_ID:
									if (fOK)
									{
										fOK = args.Any(aa => (aa.m_name == f.m_tokString)) ||
											m_services.IsBuiltinVariable(f.m_tokString) ||
											m_services.IsBuiltInConstant(f.m_tokString) ||
											m_services.IsMacroEnumName(f.m_tokString) ||
											m_services.GetInfoForScript(f.m_tokString) != null ||
											m_services.ResourceExists(f.m_tokString)
											;
										if (!fOK)
										{
											sError = f.m_tokString;
										}
									}
									break;
								
								case (int)GMLLexer.ELexTypes.LEX_T_ARRAY_LITERAL:		// dont descend into array or struct literals
								case (int)GMLLexer.ELexTypes.LEX_T_STRUCT_LITERAL:
									fDescend = false;
									break;
							}

							return fDescend;
						});

						if (!fOK)
						{
							break;
						}
					}

					if (!fOK)
					{
						m_lex.error("SyntaxError_InheritedFunctionArguments", new string[] { sError });
					}
				}

				// reaffirm "constructor" attribute ...
				bool fConstructor = false;
				// The only identifier accepted after the parameters is "constructor"; any other
				// identifier is reported as an invalid modifier.
				if (m_lex._is((int)GMLLexer.ELexTypes.LEX_ID))
				{
					YYGMLAstNode attr = new YYGMLAstNode(m_lex);
					m_lex.match((int)GMLLexer.ELexTypes.LEX_ID);
					if (attr.m_tokString == "constructor")
					{
						fConstructor = true;
					}
					else
					{
						m_lex.error("SyntaxError_InvalidFunctionModifier", new string[] { attr.m_tokString });
					}
				}

				// check for wayward parent func attachment ...
				if (fIsConstructor && !fConstructor)
				{
					m_lex.error(pParent.m_pos, "SyntaxError_ConstructorsOnly", false);
				}

				// store the existing info is this a sub function, so we can create a subinfo structure and make the code
				// completely reentrant ...
				GMLInfo thisInfo = m_info;
				GMLInfo subInfo = new GMLInfo(name, true);
				subInfo.m_root = node;

				// store current doc entries, and create a new doc entry list for the sub function parsing
				List<GMLLexer.YYDocEntry> currentDocEntries = new List<GMLLexer.YYDocEntry>();
				List<GMLLexer.YYDocEntry> subDocEntries = new List<GMLLexer.YYDocEntry>();
				foreach (var docEntry in m_lex.m_docEntries)
				{
					// Doc entries of any type up to and including JSDescription stay with the
					// enclosing info; later types go to the function's info. The lexer starts the
					// body with an empty list.
					if (((int)docEntry.Type < (int)GMLLexer.EDocTypes.JSDescription) || (docEntry.Type == GMLLexer.EDocTypes.JSDescription))
					{
						currentDocEntries.Add(docEntry);
					}
					else
					{
						subDocEntries.Add(docEntry);
					}
				}
				subInfo.m_docEntries = subDocEntries;
				m_lex.m_docEntries = new List<GMLLexer.YYDocEntry>();

				// switch to the sub func info
				m_info = subInfo;
				m_info.m_args = args;

				// add references for the args ...
				foreach (var arg in args)
				{
					m_info.AddReference(arg.m_name, arg.m_node.m_pos, true);
					List<YYLexPos> pRefPosList = SetLVarRef(arg.m_node);
					if (pRefPosList != null)
					{
						YYLexPos d = new YYLexPos(arg.m_node.m_pos);
						d.m_lone = (arg.m_node.m_token == '.') ? false : true;
						pRefPosList.Add(arg.m_node.m_pos);
					}
				}

				// parse the function sub body
				if (StatementFolding)
				{
					GMLRegion pFunctionRegion = new GMLRegion(node, "function" + node.m_pos.m_index.ToString());
					m_regionLangStack.Push(pFunctionRegion);
				}
				int cur_cnt = m_regionLangStack.Count;
				// The body's closing token is left in place so the end node below can be created
				// at it after the enclosing info is restored.
				parseBlock(node, false);
				if (StatementFolding && (m_regionLangStack.Count == cur_cnt))
				{
					GMLRegion pFunctionRegion = m_regionLangStack.Pop();
					pFunctionRegion.End = YYGMLAstNode.ms_lastCreated;
					m_info.m_regions.Add(pFunctionRegion);
				}
				// Doc entries found inside the body are added to the function's info, and the
				// lexer then gets back the entries kept for the enclosing info.
				subInfo.m_docEntries.AddRange(m_lex.m_docEntries);

				// back to the regular info
				m_info = thisInfo;
				m_info.m_subFuncs.Add(subInfo);

				// back to the current doc entries
				m_lex.m_docEntries = currentDocEntries;

				YYGMLAstNode pEFbE = new YYGMLAstNode(m_lex);// End FunctionBody END

				node.AddChild(pEFbE);

				// The function's range covers its whole node, including the end node just added.
				subInfo.m_rootRangeInfo = node.GetRangeIncChildren();

				m_lex.match('}', (int)GMLLexer.ELexTypes.LEX_R_END);
			}

			return node;
		}

		private void parseDelete(YYGMLAstNode _parent)
		{
			YYGMLAstNode pNode = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_R_DELETE);
			_parent.AddChild(pNode);

			// The operand may be an accessor chain but not a call, new or function expression, and
			// it is checked as a variable reference with errors reported.
			YYGMLAstNode pExpr = parseMemberExpression(false, false);
			CheckVariableRef(pExpr);
			if (pExpr != null)
			{
				pNode.AddChild(pExpr);
			}
			else
			{
				m_lex.error("SyntaxError_ExpectedExp");
			}
		}

		private void parseThrow(YYGMLAstNode _parent)
		{
			YYGMLAstNode pNode = new YYGMLAstNode(m_lex);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_R_THROW);
			_parent.AddChild(pNode);

			// The thrown value is required; a missing expression is reported.
			YYGMLAstNode pExpr = parseExpression();
			if (pExpr != null)
			{
				pNode.AddChild(pExpr);
			}
			else
			{
				m_lex.error("SyntaxError_ExpectedExp");
			}
		}

		/// <summary>
		/// Parses statements between '{' or begin and '}' or end, each with error recovery. It also
		/// stops at end of input, where the final match records the missing close. With
		/// _fDoLastMatch false, the closing token is left for the caller.
		/// </summary>
		private void parseBlock(YYGMLAstNode _parent, bool _fDoLastMatch = true)
		{
			YYGMLAstNode node = new YYGMLAstNode(m_lex);
			_parent.AddChild(node);
			m_lex.match('{', (int)GMLLexer.ELexTypes.LEX_R_BEGIN);

			GMLRegion region = null;
			// Taking over the pending statement region means "if (c) { }" gives one region rather
			// than one for the if and another for the block.
			if (m_regionLangStack.Count > 0)
			{
				region = m_regionLangStack.Pop(); // Use the context of our parent (statement or nothing) to properly handle one statement if's and the like
			}
			else if (StatementFolding)
			{
				region = new GMLRegion(node, "block" + node.m_pos.m_index.ToString());
			}

			while (!m_lex.Error && !m_lex._is('}', (int)GMLLexer.ELexTypes.LEX_R_END, 0))
			{
				parseStatementWithErrorRecovery(node);
			}

			if (StatementFolding)
			{
				YYGMLAstNode pEnd = new YYGMLAstNode(m_lex);
				region.End = pEnd;
				if (!region.DontAdd) // Don't add in cases like a { } block, where the block and the statement both have the same range data
				{
					m_info.m_regions.Add(region);
				}
			}

			if (_fDoLastMatch)
			{
				m_lex.match('}', (int)GMLLexer.ELexTypes.LEX_R_END);
			}
		}

		/// <summary>
		/// Parses "#macro NAME tokens" or "#macro PREFIX:NAME tokens". Each body token becomes a
		/// child node of the macro node, and the macro is stored in m_info.m_macros under the
		/// prefix key ("" or "PREFIX:"), and in ms_macros as well when macros are not expanded.
		/// </summary>
		private void parseMacro(YYGMLAstNode _parent)
		{
			// Consume everything, while doing proper reference resolution
			YYGMLAstNode pMacro = new YYGMLAstNode(m_lex);
			_parent.AddChild(pMacro);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_PRE_MACRO);
			int line = m_lex.m_pos.m_line;
			YYGMLAstNode pChild = new YYGMLAstNode(m_lex);
			YYGMLAstNode pEnum = null;

			m_lex.match((int)GMLLexer.ELexTypes.LEX_ID);
			if (m_lex._is(':'))
			{
				YYGMLAstNode pEnumParent = new YYGMLAstNode(m_lex);
				pEnumParent.AddChild(pChild);
				m_lex.match(':');
				pEnum = pChild;
				pChild = new YYGMLAstNode(m_lex);
				m_lex.match((int)GMLLexer.ELexTypes.LEX_ID);
			}
			else
			{
				pMacro.AddChild(pChild);
			}

			// Consume everything part of the macro (This also ensures our macro is indexed)
			YYGMLAstNode pLast = null;

			// We must ensure we keep track of the number of macros, so if we encounter a #macro inside a macro, we can stop correctly
			int numMacros = m_lex.m_macroNumber;

			// The body ends when the lexer leaves the preprocessor line, input ends, or a new
			// #macro starts, which is seen as a change in m_macroNumber.
			while (!m_lex.Error && m_lex.m_tk != 0 && m_lex.m_fInsidePreProc && (numMacros == m_lex.m_macroNumber))
			{
				// A backslash continues the macro: the rest of that line is skipped, and the next
				// line's tokens are read as body tokens.
				if (m_lex.m_tk == '\\')
				{
					while (m_lex.m_tk != 0 && line == m_lex.m_pos.m_line)
					{
						m_lex.getNextToken();
					}
					line = m_lex.m_pos.m_line;
				}

				if (m_lex.m_tk != '\\')
				{
					pLast = new YYGMLAstNode(m_lex);
					pMacro.AddChild(pLast);
				}
				m_lex.getNextToken();
			}

			var macro = new GMLMacro(pMacro);

			// Store Macro to lookup position later...

			ConcurrentDictionary<string, GMLMacro> pGlobalMacros = null;

			Dictionary<string, GMLMacro> pLocalMacros = null;
			string prefix = (pEnum != null) ? pEnum.m_tokString + ":" : string.Empty;
			if (!m_info.m_macros.TryGetValue(prefix, out pLocalMacros))
			{
				pLocalMacros = new Dictionary<string, GMLMacro>();
				m_info.m_macros.Add(prefix, pLocalMacros);
			}

			if (!m_expandMacros && !ms_macros.TryGetValue(prefix, out pGlobalMacros))
			{
				pGlobalMacros = new ConcurrentDictionary<string, GMLMacro>();
				ms_macros.AddOrUpdate(prefix, pGlobalMacros, delegate (string key, ConcurrentDictionary<string, GMLMacro> curr)
				{
					return pGlobalMacros;
				});
			}

			// A second definition under the same prefix in this info is reported, but it still
			// replaces the first.
			if (pLocalMacros.ContainsKey(pChild.m_tokString))
			{
				m_lex.error(pMacro.m_pos, "SyntaxError_MacroExists", new string[] { pChild.m_tokString });
			}

			pLocalMacros[pChild.m_tokString] = macro;

			// In the shared table the newest definition replaces any existing one with the same
			// name.
			pGlobalMacros?.AddOrUpdate(pChild.m_tokString, macro, delegate (string key, GMLMacro curr)
			{
				return macro;
			});
		}

		/// <summary>
		/// The region name is the rest of the directive's line after the directive text, trimmed:
		/// "#region  Movement" gives "Movement". The region is pushed onto m_regionStack and closed
		/// by parseEndRegion.
		/// </summary>
		private void parseRegion(YYGMLAstNode _parent)
		{
			YYGMLAstNode pNode = new YYGMLAstNode(m_lex);
			_parent.AddChild(pNode);
			int nameStart = pNode.m_pos.m_index + pNode.m_tokString.Length;
			int nameEnd = m_lex.gotoEndOfLine(nameStart, pNode.m_pos.m_line);
			string name = pNode.m_pos.m_pData.Substring(nameStart, nameEnd - nameStart).Trim();
			GMLRegion region = new GMLRegion(pNode, name);
			m_regionStack.Push(region);
		}

		/// <summary>
		/// Skips any tokens after #endregion on its line, then closes the innermost open region at
		/// the #endregion node. With no open region, it reports a missing region.
		/// </summary>
		private void parseEndRegion(YYGMLAstNode _parent)
		{
			YYGMLAstNode pNode = new YYGMLAstNode(m_lex);
			_parent.AddChild(pNode);
			m_lex.match((int)GMLLexer.ELexTypes.LEX_PRE_ENDREGION);
			int iLineNumber = pNode.m_pos.m_line;
			while (m_lex.m_tk != 0 && iLineNumber == m_lex.m_pos.m_line)
			{
				m_lex.getNextToken();
			}

			if (m_regionStack.Count > 0)
			{
				GMLRegion region = m_regionStack.Pop();
				region.End = pNode;
				m_info.m_regions.Add(region);
			}
			else
			{
				m_lex.error(pNode.m_pos, "SyntaxError_MissingRegion", true);
			}
		}

		/// <summary>
		/// Dispatches on the current token, and afterwards consumes a ';' if one follows, whatever
		/// the statement was. Anything that is not a keyword statement is parsed as a statement
		/// expression. End of input, token 0, does nothing.
		/// </summary>
		private void parseStatement(YYGMLAstNode _parent)
		{
			switch (m_lex.m_tk)
			{
				case '{':
				case (int)GMLLexer.ELexTypes.LEX_R_BEGIN:						// begin ... end
					parseBlock(_parent, true);
					break;

				case ';':
					m_lex.getNextToken();
					break;

				case (int)GMLLexer.ELexTypes.LEX_R_VAR:						// var x [= 0]
					parseVar(_parent);
					break;

				case (int)GMLLexer.ELexTypes.LEX_R_STATIC:					// static f = 0
					// In 1X mode, static is parsed as a statement expression rather than a
					// declaration.
					if (!GMLParser.Compatible1X)				// Since static is used in function bodies, parsing 1X code will erroneously match this branch
					{
						parseStatic(_parent);
					}
					else
					{
						YYGMLAstNode pNode = parseExpression(true);
						if (pNode != null)
						{
							_parent.AddChild(pNode);
						}
					}
					break;

				case (int)GMLLexer.ELexTypes.LEX_R_GLOBALVAR:					// globalvar g [= 20]
					parseGlobalVar(_parent);
					break;

				case (int)GMLLexer.ELexTypes.LEX_R_REPEAT:						// repeat cond { ... }
					parseRepeat(_parent);
					break;

				case (int)GMLLexer.ELexTypes.LEX_R_IF:						// if cond (then)? { ... } else { ... }
					parseIf(_parent);
					break;

				case (int)GMLLexer.ELexTypes.LEX_R_WHILE:						// while cond (do)? { ... }
					parseWhile(_parent);
					break;

				case (int)GMLLexer.ELexTypes.LEX_R_FOR:						// for ( decl; expr; expr )
					parseFor(_parent);
					break;

				case (int)GMLLexer.ELexTypes.LEX_R_DO:						// do stmt until cond;
					parseDo(_parent);
					break;

				case (int)GMLLexer.ELexTypes.LEX_R_WITH:						// with instanceExpr (do)? stmt
					parseWith(_parent);
					break;

				case (int)GMLLexer.ELexTypes.LEX_R_SWITCH:						// switch expr { ... }
					parseSwitch(_parent);
					break;

				case (int)GMLLexer.ELexTypes.LEX_R_RETURN:						// return expr;
					parseReturn(_parent);
					break;

				case (int)GMLLexer.ELexTypes.LEX_R_FUNCTION:						// function a(x0, x1, .. xn) { ... }
				{
					// A function in statement position must have a name, and the node is attached
					// to the parent here because parseFunctionDecl returns it.
					YYGMLAstNode pNode = parseFunctionDecl(false);	// always a declaration with a statement
					_parent.AddChild(pNode);
				}
				break;

				case (int)GMLLexer.ELexTypes.LEX_R_ENUM:						// enum a { x0, x1, .. xn}
					parseEnum(_parent);
					break;

				case (int)GMLLexer.ELexTypes.LEX_R_EXIT:						// exit
					parseExit(_parent);
					break;

				case (int)GMLLexer.ELexTypes.LEX_R_CONTINUE:						// continue
					parseContinue(_parent);
					break;

				case (int)GMLLexer.ELexTypes.LEX_R_BREAK:						// break
					parseBreak(_parent);
					break;

				case (int)GMLLexer.ELexTypes.LEX_R_TRY:						// try { } catch (exp) { } finally { }
					parseTry(_parent);
					break;

				case (int)GMLLexer.ELexTypes.LEX_R_THROW:						// throw exp
					parseThrow(_parent);
					break;

				case (int)GMLLexer.ELexTypes.LEX_R_DELETE:						// delete exp;
					parseDelete(_parent);
					break;

				case (int)GMLLexer.ELexTypes.LEX_PRE_MACRO:						// #macro a b
					parseMacro(_parent);
					break;

				case (int)GMLLexer.ELexTypes.LEX_PRE_REGION:						// #region a
					parseRegion(_parent);
					break;

				case (int)GMLLexer.ELexTypes.LEX_PRE_ENDREGION:
					parseEndRegion(_parent);						// #endregion a
					break;

				case 0:
					break;

				default:						// parse assignment statement
				{
					YYGMLAstNode pNode = parseExpression(true);
					if (pNode != null)
					{
						_parent.AddChild(pNode);
					}
				}
				break;
			}

			if (m_lex._is(';'))
			{
				m_lex.match(';');
			}
		}

		/// <summary>
		/// Any exception from the statement is recorded as an error with its text instead of
		/// escaping. If the lexer is in an error state afterwards, tokens are skipped so that
		/// parsing resumes at a later statement.
		/// </summary>
		private void parseStatementWithErrorRecovery(YYGMLAstNode _pNode)
		{
			try
			{
				parseStatement(_pNode);
			}
			catch (Exception e)
			{
				m_lex.m_errors.Add(new YYLexError("Error", m_lex.m_pos, "SyntaxError_ExceptionParsing", new string[] { e.ToString() }, m_lex.CurrentDnDAction));
			}
			finally
			{
				if (m_lex.Error)
				{
					m_lex.m_lastErrorCount = m_lex.m_errors.Count; // Since we have some error recovery ahead of us, don't worry about fixing the position for those errors 

					// skip tokens until the start of a new statement, making sure that
					// any block entered during recovery is parsed entirely first
					int iStackParse = 0;
					while (true)
					{
						if (!m_lex._is(m_tokensToEnd))
						{
							if (m_lex._is('{'))
							{
								iStackParse++;
							}

							m_lex.getNextToken();
							continue;
						}

						// A statement keyword is left unconsumed so that the next parse starts
						// from it.
						if (m_lex._is(m_tokensToStartNewStatement))
						{
							break;
						}

						if (m_lex._is('}'))
						{
							iStackParse--;
						}

						m_lex.getNextToken();

						// After a ';' or '}' at depth 0, skipping continues if else, case or
						// default follows, because those cannot start a statement of their own.
						if (m_lex._is(0) || ((iStackParse == 0) && !m_lex._is((int)GMLLexer.ELexTypes.LEX_R_ELSE, (int)GMLLexer.ELexTypes.LEX_R_CASE, (int)GMLLexer.ELexTypes.LEX_R_DEFAULT)))
						{
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Parses statements until end of input, drains the lexer, reports every region still open
		/// at its start token, then copies the comment and string ranges, errors, doc entries, root
		/// and root range into m_info.
		/// </summary>
		public void parseCode()
		{
			while (m_lex.m_tk != 0)
			{
				parseStatementWithErrorRecovery(m_root);
			}

			m_lex.m_lastErrorCount = 0; // Skip error fixes

			while (!m_lex._is(0))
			{
				m_lex.getNextToken();
			}

			while (m_regionStack.Count > 0)
			{
				GMLRegion region = m_regionStack.Pop();
				m_lex.error(region.Start.m_pos, "SyntaxError_MissingEndRegion", true);
			}

			m_info.m_comments = m_lex.m_commentRanges;
			m_info.m_strings = m_lex.m_stringRanges;
			m_info.m_errors = m_lex.m_errors;
			m_info.m_docEntries = m_lex.m_docEntries;
			m_info.m_root = m_root;
			m_info.m_rootRangeInfo = m_root.GetRangeIncChildren();
		}

		/// <summary>
		/// Parses one expression into m_root, as a statement when _statement is set, and records
		/// any exception as an error. Unlike parseCode, it copies no doc entries, and unclosed
		/// regions are not reported.
		/// </summary>
		public void ParseExpression(bool _statement = false)
		{
			try
			{
				var pNode = parseExpression(_statement);
				m_root.AddChild(pNode);
			}
			catch (Exception e)
			{
				m_lex.m_errors.Add(new YYLexError("Error", m_lex.m_pos, "SyntaxError_ExceptionParsing", new string[] { e.ToString() }, m_lex.CurrentDnDAction));
			}

			m_info.m_comments = m_lex.m_commentRanges;
			m_info.m_strings = m_lex.m_stringRanges;
			m_info.m_errors = m_lex.m_errors;
			m_info.m_root = m_root;
			m_info.m_rootRangeInfo = m_root.GetRangeIncChildren();
		}

		/// <summary>
		/// Visits every prefix bucket of the shared table and removes the macros whose macro node
		/// position names this file. Names are collected before they are removed from each bucket.
		/// </summary>
		private static void RemoveMacrosForFile(string _pFileName)
		{
			// Remove macros already defined in this file (They should be tied to the index so this is safe)
			List<string> removeList = new List<string>();
			foreach (var entry in ms_macros)
			{
				var dict = entry.Value;

				removeList.Clear();
				foreach (var item in dict)
				{
					if (item.Value.Macro.m_pos.m_pName == _pFileName)
					{
						removeList.Add(item.Key);
					}
				}

				foreach (var item in removeList)
				{
					GMLMacro gmlmacro;
					dict.TryRemove(item, out gmlmacro);
				}
			}
		}
	}
}
