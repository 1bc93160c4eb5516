#undef ASSERTIONS_ENABLED

#undef USE_DEBUGGER

using System;
using System.Collections.Generic;
using System.Linq;
using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Rewriting;
using DalroMex.Feather.Utility;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets;
using System.Diagnostics;
using SolbeTec;
using SolbeTec.Core.Utils.Preferences;

namespace DalroMex.Feather.Rule.Compiler
{
	/// <summary>
	/// One instance compiles one ResourceContext. State in the counters, stacks and narrowing
	/// fields carries over from visit to visit, so every visit that raises a counter or pushes a
	/// context must undo it before returning.
	/// </summary>
	public sealed class GmlCompiler : IExpressionVisitor<GmlType>
	{
		/// <summary>
		/// The context being compiled; lint messages, quick fixes, parameters, documentation and
		/// local variables are all recorded on it.
		/// </summary>
		public ResourceContext Context { get; }
		public ResourceContext LocalContext => Context;
		/// <summary>
		/// Top of contextStack, the scope whose instance and static variables unqualified names
		/// resolve against. Stack.Peek throws on an empty stack, so both root visits push a context
		/// before visiting any child.
		/// </summary>
		public ResourceContext SelfContext => contextStack.Peek();
		/// <summary>
		/// Second entry of contextStack, or null when only one scope is pushed; for collision
		/// events ScriptExpression pushes the collision object first so that it lands here.
		/// </summary>
		public ResourceContext OtherContext => contextStack.Skip(1).FirstOrDefault();
		/// <summary>
		/// Set only by the root FunctionExpression visit, from Context.CallingContext; identifier
		/// lookup falls back to its static and instance variables after self's own tables miss.
		/// </summary>
		public ResourceContext CallingContext { get; private set;}

		/// <summary>
		/// These tables are live dictionaries on context metadata, so adding or replacing entries
		/// here changes what later lookups, and later compiles reading the same metadata, will see.
		/// </summary>
		public Dictionary<string, GmlVariable> LocalVariables  => LocalContext.Meta.LocalVariables;
		
		/// <summary>
		/// Instance and static tables follow SelfContext, so they switch whenever contextStack is
		/// pushed, for example inside a with body, a dot dereference or a narrowed self branch.
		/// </summary>
		[DebuggerDisplay("{Values}")]
		public Dictionary<string, GmlVariable> InstanceVariables =>  SelfContext.Meta.InstanceVariables;
		public Dictionary<string, GmlVariable> StaticVariables => SelfContext.Meta.StaticVariables;

		/// <summary>
		/// Each flag is true while its counter is above zero; counters rather than booleans let
		/// nested constructs, such as a call inside a call's arguments, undo only their own level.
		/// </summary>
		private bool InLoopStatement => loopStack > 0;
		private bool IsConditional => conditionalStack > 0;
		private bool IsAssignment => assignmentStack > 0;
		private bool IsDereferencing => derefStack > 0;
		private bool InFunctionCall => functionCallStack > 0;
		private bool InWithContext => withStack > 0;
		private bool InNewExpression => newStack > 0;
		private bool IsRetainingArrayReference => retainArrayReferenceStack > 0;

		/// <summary>
		/// Indexed [parameter type ordinal, argument type ordinal] over the first eight eGmlType
		/// values. ValidateLegalParameterArgumentTypesMatch reads it only when both ordinals are
		/// below 8, and treats 0 as a match, 1 as a GM1029 message and 2 as a GM1041 message.
		/// </summary>
		private static readonly int[,] ParameterArgumentMatchTable = { { 0, 2, 2, 2, 2, 2, 2, 2 }
																		, { 2, 0, 1, 0, 2, 2, 1, 1 } 
																		, { 2, 1, 0, 0, 2, 2, 2, 2 }
																		, { 1, 2, 0, 0, 2, 1, 1, 1 }
																		, { 2, 2, 2, 2, 0, 2, 2, 2 }
																		, { 2, 2, 2, 2, 2, 0, 2, 2 }
																		, { 0, 2, 2, 2, 2, 2, 0, 2 }
																		, { 2, 2, 2, 2, 2, 2, 2, 0 }
																	};
		/// <summary>
		/// One pending narrowing of a variable. Before a commit gmlType holds the narrowed type;
		/// after CommitNarrowingScopeExt it holds the variable's original type, so
		/// ResetNarrowingScope can swap it back. Inverted narrows apply to the else branch instead
		/// of the then branch.
		/// </summary>
		private sealed class NarrowingType
		{
			public GmlVariable gmlVar;
			public GmlType gmlType;
			public bool committed;
			public bool inverted;

			private NarrowingType() { }
			public NarrowingType(GmlVariable variable, GmlType replacement)
			{
				gmlVar = variable;
				gmlType = replacement;

				committed = false;
				inverted = false;
			}
		}

		/// <summary>
		/// Facts collected while one condition is visited: per-variable narrows plus optional
		/// narrowed types for self and other, whose contexts are pushed on contextStack while the
		/// then branch is visited. selfCommitted records that those two pushes happened and must be
		/// popped again.
		/// </summary>
		private sealed class NarrowingScope
		{
			public readonly List<NarrowingType> narrows;
			public GmlType narrowSelf;
			public GmlType narrowOther;

			public bool selfCommitted;

			public NarrowingScope(GmlCompiler gmlCompiler)
			{
				narrows = new List<NarrowingType>(4);
				narrowSelf = null;
				narrowOther = null;

				selfCommitted = false;
			}
		}
		
		private int loopStack = 0;
		private int conditionalStack = 0;
		private int assignmentStack = 0;
		private int derefStack = 0;
		private int functionCallStack = 0;
		private int withStack = 0;
		private int newStack = 0;
		private int retainArrayReferenceStack = 0;

		/// <summary>
		/// Name a function literal is registered under, set by a plain assignment to an identifier
		/// or by a var declaration with a function initializer. FunctionExpression uses it instead
		/// of the literal's own name; calls and struct literals park it while visiting their
		/// contents, so literals nested there keep their own names.
		/// </summary>
		private string currentVarDeclIdent = null;
		
		/// <summary>
		/// narrowingScope is non-null only while a condition is visited with narrowing allowed.
		/// narrowingFunction and narrowingVar are left behind by a call to a built-in spec function
		/// and its last plain-variable argument, so an enclosing == or != can narrow on a typeof or
		/// instanceof result.
		/// </summary>
		private NarrowingScope narrowingScope = null;
		private GMLSpecFunction narrowingFunction = null;
		private GmlVariable narrowingVar = null;
		
		/// <summary>
		/// variableStack carries the variable behind the last visited expression back to AcceptVar;
		/// contextStack holds the self and other scopes.
		/// </summary>
		private readonly Stack<GmlVariable> variableStack;
		private readonly Stack<ResourceContext> contextStack;

		/// <summary>
		/// Only checks and stores the context; the stacks start empty and receive their first scope
		/// when the root script or function expression is visited.
		/// </summary>
		public GmlCompiler(ResourceContext context)
		{
			Context = context ?? throw new ArgumentNullException("context");

			variableStack = new Stack<GmlVariable>(16);
			contextStack = new Stack<ResourceContext>(8);
			
			narrowingScope = null;
			narrowingFunction = null;
		}

		/// <summary>
		/// Types a binary operator by kind: plain assignment, compound assignment, comparison and
		/// logical operators, arithmetic and bitwise operators, and dot member access. Besides
		/// returning the result type it writes inferred types back onto the variables on either
		/// side and raises lint messages; any other operator token throws. After the switch, a
		/// literal zero divisor for division or modulo is linted.
		/// </summary>
		public GmlType Visit(BinaryOperatorExpression expression)
		{
			// Both assignment cases leave this Undefined, since they never set result.
			var result = (GmlType)eGmlType.Undefined;
			var tokenType = expression.Operator;
			switch (tokenType)
			{
				case TokenType.Assign:
				{
					if (expression.Left is IdentifierExpression left)
					{
						// Remembered so that `name = function() {}` registers the function under
						// name; it is cleared again once both sides are visited.
						currentVarDeclIdent = left.Value;
					}

					// The left side is visited as an assignment target, where an unknown
					// identifier becomes a new instance variable; the right side is also a read,
					// so unknown names there are linted instead of created.
					assignmentStack++;
					var (lhsType, lhsVar) = AcceptVar(expression.Left);
					conditionalStack++;
					var (rhsType, rhsVar) = AcceptVar(expression.Right);
					conditionalStack--;
					assignmentStack--;

					currentVarDeclIdent = null;
					
					// Type reconciliation runs only when the target resolved to a variable; a null
					// target falls through to the GM1007 check at the end of this case.
					if (lhsVar != null)
					{
						if (rhsType == eGmlType.ArgumentIdentity)
						{
							// If the left hand side is not an argument identity, that means it knows
							// what it is and doesn't need to be promoted. otherwise, if the left hand
							// side is an ArgumentIdentity as well, we don't want to resolve to an argument
							// identity if we are merely assigning one type to another. Consider the
							// example of the built-in ds_*_add functions, where the caller assigning them
							// is an argument identity -- the builtin is of type Array<Real>, and we just want
							// to ignore the call had it been written in script as `_my_arg[0] = ds_list_find_value(arg0, 0);`
							if (!GmlType.IsCollectionType(lhsType) || !IsCollectionOperation(expression.Left))
							{
								rhsType = eGmlType.Any;
							}
						}
						else if (GmlType.GetPromotedIndexType(rhsType, lhsType, expression.Right) is {} promoted)
						{
							// When the right type can be promoted to an index type of the left
							// (GetPromotedIndexType returns non-null), the promoted type is used
							// for the checks that follow.
							rhsType = promoted;
						}

						// Exactly one adjustment of this chain runs: first an untyped right-hand
						// variable takes the target's element type or whole type, then an indexed
						// collection write grows the element type, then a plain target is widened,
						// narrowed or linted.
						if (rhsVar != null && GmlType.IsCollectionType(lhsType) && lhsType.ElementType != null && GmlType.IsPromotable(rhsType, lhsType.ElementType))
						{
							rhsVar.Type = lhsType.ElementType ?? eGmlType.Undefined;
						}
						else if (rhsVar != null && !IsCollectionOperation(expression.Left) && GmlType.IsPromotable(rhsType, lhsType))
						{
							rhsVar.Type = lhsType;
						}
						else if (GmlType.IsCollectionType(lhsType) && IsCollectionOperation(expression.Left))
						{
							if (lhsType == eGmlType.ArgumentIdentity)
							{
								lhsType = GetTypeForCollectionExpression(expression.Left);
							}

							if (lhsType != null)
							{
								if (lhsType.ElementType == null || lhsType.ElementType == eGmlType.Undefined || lhsType.ElementType == eGmlType.ArgumentIdentity)
								{
									// Unknown element type: an indexed target becomes an array
									// nested once per index level, otherwise lhsType with the
									// right type as element. Example: `a[i][j] = 1.5` gives
									// Array<Array<Real>> through ExpandArrayExpressionType.
									lhsVar.Type = ExpandArrayExpressionType(expression.Left, rhsType) ?? new GmlType(lhsType, rhsType);
								}
								else if (lhsType.ElementType != eGmlType.Any && lhsType.ElementType != rhsType)
								{
									// A clashing known element type raises GM1043 except for
									// ds_map targets, and the element type becomes Any either way,
									// so the condition above no longer holds on later writes.
									if (lhsType != GmlType.DsMap)
									{
										Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, "GM1043", lhsVar.Type.ElementType, rhsType);
									}
									lhsVar.Type = new GmlType(lhsType, eGmlType.Any);
								}
							}
							else
							{
								lhsVar.Type = eGmlType.Any;
							}
						}
						else if (expression.Left is ArrayExpression lhsArr && lhsType.Type != eGmlType.Array)
						{
							// Indexing a variable not yet typed as an array turns it into nested
							// arrays of the assigned type.
							lhsVar.Type = ExpandArrayExpressionType(expression.Left, rhsType);
						}
						else if (GmlType.IsCollectionType(lhsType) && lhsType.Type == rhsType.Type && lhsType.ElementType != null && rhsType.ElementType == null)
						{
							// the known element type is kept as it is
						}
						else if (GmlType.IsPromotable(lhsType, rhsType))
						{
							// If the left type can be promoted to the right one, the variable
							// takes the right-hand type.
							lhsVar.Type = rhsType;
						}
						else if (lhsVar.Type != eGmlType.Any && rhsType != eGmlType.Any && lhsVar.Type != rhsType)
						{
							// Two concrete, different types: GM1043 is raised and the variable is
							// widened to Any.
							Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, "GM1043", lhsVar.Type, rhsType);
							lhsVar.Type = eGmlType.Any;
						}

						// A documentation ignore marker in the whitespace before the target adds
						// the variable's name to this context's ignored variables.
						if (DalroMex.Feather.Utility.JsDocParser.IsVariableIgnored(expression.Left.StartToken.Whitespace))
						{
							Context.Meta.Documentation.IgnoredVariables.Add(lhsVar.Identifier);
						}

						// Raises GM2016 when code in an event whose type isn't 0 assigns a
						// variable owned by a different event context (one not of type 0), unless
						// self is an object and the name is a built-in, or the variable is one of
						// this context's own locals.
						if (Context.Type == ContextType.Event)
						{
							if (!((Context.Container as GMEvent)?.eventType == 0))
							{
								if (!ReferenceEquals(lhsVar.Context, SelfContext))
								{
									if ((lhsVar.Context.Container as GMEvent)?.eventType != 0)
									{
										if (lhsVar.Context.Type == ContextType.Event)
										{
											if ((SelfContext.Type != ContextType.Object ||
												!LanguageSpec.Spec.IsBuiltInIdentifier(lhsVar.Identifier)) &&
												!Context.Meta.LocalVariables.ContainsValue(lhsVar))
											{
												Context.RaiseLintMessage(expression.Left.StartToken, expression.Left.EndToken, "GM2016", lhsVar.Identifier);
											}
										}
									}
								}
							}
						}

						// Writes to a read-only built-in visible in the target's context raise
						// GM1008; otherwise non-indexed writes to a constant or to the name of an
						// existing asset raise GM1031.
						if (LanguageSpec.Spec.IsReadOnlyVariable(lhsVar.Identifier) && LanguageSpec.Spec.IsVariableVisibleIn(lhsVar.Identifier, lhsVar.Context))
						{
							Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, "GM1008", lhsVar.Identifier);
						}
						else if (!IsCollectionOperation(expression.Left))
						{
							// special case to allow overloading (2.3 feature)
							if ((lhsVar.Type.Type == eGmlType.Asset && ProjectInfo.Current.FindResourceByName(lhsVar.Identifier, null) is { } _) || LanguageSpec.Spec.IsConstant(lhsVar.Identifier))
							{
								Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, "GM1031", lhsVar.Identifier);
							}
						}
					}

					// A target that resolved to nothing, or to an enum member, cannot be assigned
					// and raises GM1007.
					if (lhsVar == null || lhsVar.Context.Type == ContextType.Enum)
					{
						Context.RaiseLintMessage(expression.Left.StartToken, expression.Left.EndToken, "GM1007");
					}
				} break;

				// Compound assignments read and write the target, so both sides are typed as in
				// plain assignment, and the combined operation is also checked by
				// TryGetLintMessageForBinaryOperation.
				case TokenType.AddAssign:
				case TokenType.SubAssign:
				case TokenType.MulAssign:
				case TokenType.DivAssign:
				case TokenType.ModAssign:
				case TokenType.BitLeftShiftAssign:
				case TokenType.BitRightShiftAssign:
				case TokenType.NullishCoalesceAssign:
				case TokenType.BitOrAssign:
				case TokenType.BitAndAssign:
				case TokenType.BitXorAssign:
				{
					assignmentStack++;
					var (lhsType, lhsVar) = AcceptVar(expression.Left);
					conditionalStack++;
					var (rhsType, rhsVar) = AcceptVar(expression.Right);
					conditionalStack--;
					assignmentStack--;

					if (lhsVar != null)
					{
						// A write to a variable of the project's global context registers its name
						// as a global used by this context.
						if (lhsVar.Context == Context.Project.Global)
						{
							Context.Meta.AddGlobal(lhsVar.Identifier);
						}

						// Indexed writes to anything but the built-in `argument` array update the
						// collection's element type; lhsType then becomes that element type, so
						// the operator check below compares the element with the right side.
						if (GmlType.IsCollectionType(lhsType) && IsCollectionOperation(expression.Left) && lhsVar.Identifier != "argument")
						{
							if (lhsType == eGmlType.ArgumentIdentity)
							{
								lhsType = GetTypeForCollectionExpression(expression.Left);
							}

							if (lhsType != null)
							{
								if (lhsType.ElementType == null || lhsType.ElementType == eGmlType.Undefined || lhsType.ElementType == eGmlType.ArgumentIdentity)
								{
									lhsVar.Type = new GmlType(lhsType, rhsType);
								}
								else if (lhsType.ElementType != eGmlType.Any && lhsType.ElementType != rhsType)
								{
									if (lhsType != GmlType.DsMap)
									{
										Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, "GM1043", lhsVar.Type.ElementType, rhsType);
									}
									lhsVar.Type = new GmlType(lhsType, eGmlType.Any);
								}

								lhsType = lhsVar.Type.ElementType ?? eGmlType.Undefined;
							}
							else
							{
								lhsVar.Type = eGmlType.Any;
								lhsType = lhsVar.Type;
							}
						}

						if (GmlType.TryGetLintMessageForBinaryOperation(expression.Operator, lhsType, rhsType, out var lintMessage, out var lintMessageArgs))
						{
							Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, lintMessage, lintMessageArgs);
						}

						// Whichever side is still Undefined or ArgumentIdentity adopts the other
						// side's type, the left side first. Example: `n += 1` with n untyped makes
						// n Real.
						if (lhsVar != null && (lhsType == eGmlType.Undefined || lhsType == eGmlType.ArgumentIdentity) && rhsType != eGmlType.Undefined)
						{
							lhsVar.Type = rhsType;
						}
						else if (rhsVar != null && (rhsType == eGmlType.Undefined || rhsType == eGmlType.ArgumentIdentity) && lhsType != eGmlType.Undefined)
						{
							rhsVar.Type = lhsType;
						}

						if (LanguageSpec.Spec.IsReadOnlyVariable(lhsVar.Identifier) && LanguageSpec.Spec.IsVariableVisibleIn(lhsVar.Identifier, Context))
						{
							Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, "GM1008", lhsVar.Identifier);
						}
						else
						{
							// special case to allow overloading (2.3 feature)
							if ((lhsVar.Type.Type == eGmlType.Asset && ProjectInfo.Current.FindResourceByName(lhsVar.Identifier, null) is { } _) || LanguageSpec.Spec.IsConstant(lhsVar.Identifier))
							{
								Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, "GM1031", lhsVar.Identifier);
							}
						}

						// `p ??= value` on a local of this context marks the parameter named p as
						// maybe optional.
						if (ReferenceEquals(lhsVar.Context, LocalContext) && expression.Token.Type == TokenType.NullishCoalesceAssign)
						{
							MarkParameterIgnored(lhsVar.Identifier);
						}
					}

					if (lhsVar == null || lhsVar.Context.Type == ContextType.Enum)
					{
						Context.RaiseLintMessage(expression.Left.StartToken, expression.Left.EndToken, "GM1007");
					}
				} break;

				// Comparison and logical operators always yield Bool, whatever the operand types.
				case TokenType.EqualTo:
				case TokenType.NotEqualTo:
				case TokenType.GreaterThan:
				case TokenType.GreaterThanOrEqual:
				case TokenType.LesserThan:
				case TokenType.LesserThanOrEqual:
				case TokenType.ConditionalAnd:
				case TokenType.ConditionalOr:
				case TokenType.ConditionalXor:
				{
					// Only && keeps the narrowing scope active inside both operands, so
					// `is_real(a) && is_string(b)` narrows a and b together; operands of
					// comparisons and the other logical operators are visited with narrowing off.
					var isShortCircuit = expression.Operator == TokenType.ConditionalAnd;
					// Cleared so that a call inside either operand can leave its own function and
					// argument for the typeof and instanceof check below.
					narrowingFunction = null;
					narrowingVar = null;

					assignmentStack++;
					conditionalStack++;
					var (lhsType, lhsVar) = AcceptVar(expression.Left, isShortCircuit);
					var (rhsType, rhsVar) = AcceptVar(expression.Right, isShortCircuit);
					conditionalStack--;
					assignmentStack--;

					#region Type Narrowing
					if (narrowingScope != null)
					{
						if (expression.Operator == TokenType.EqualTo || expression.Operator == TokenType.NotEqualTo)
						{
							bool inverted = expression.Operator == TokenType.NotEqualTo;

							#region With method
							// Example: in `typeof(x) == "string"` the call leaves
							// narrowingFunction as typeof and narrowingVar as x, and the string
							// literal on either side supplies the target, so x narrows to String;
							// with != the narrow is marked inverted and applies to the else branch
							// instead.
							if (narrowingFunction != null && narrowingVar != null &&
								(expression.Left is CallExpression || expression.Right is CallExpression))
							{
								string targetType = null;
								if (expression.Right is StringExpression findRight)
								{
									targetType = findRight.Value;
								}
								else if (expression.Left is StringExpression findLeft)
								{
									targetType = findLeft.Value;
								}

								// typeof strings map to broad base types and unrecognised strings
								// produce no narrow; instanceof maps "struct" and "function" to
								// those types and any other name to the struct type that
								// GmlType.FromString builds from "Struct." plus the name.
								if (targetType != null)
								{
									// narrowing allows stronger type guarantees.
									var narrowType = narrowingFunction.Name switch
									{
										"typeof" => targetType switch
										{
											"number" => eGmlType.Real,
											"int32" => eGmlType.Real,
											"int64" => eGmlType.Real,
											"string" => eGmlType.String,

											"array" => eGmlType.Array,
											"vec3" => eGmlType.Array,
											"vec4" => eGmlType.Array,

											"bool" => eGmlType.Bool,
											"ptr" => eGmlType.Pointer,
											"undefined" => eGmlType.Undefined,
											"null" => eGmlType.Unset,
											"method" => eGmlType.Function,
											"struct" => eGmlType.Struct,
											"unknown" => eGmlType.Any,
											_ => (GmlType)null,
										},
										"instanceof" => targetType switch
										{
											"struct" => eGmlType.Struct,
											"function" => eGmlType.Function,
											null => eGmlType.Struct,
											_ => GmlType.FromString("Struct." + targetType)
										},
										_ => null,
									};

									if (narrowType != null)
									{
										narrowingScope.narrows.Add(new NarrowingType(narrowingVar, narrowType) { inverted = inverted });
									}
								}
							}
							#endregion
							#region With equality with variable
							else if (!inverted)
							{
								// Without a call, `self == X`, `object_index == X` or `other ==
								// X`, in either order, records X's type as the narrowed self or
								// other; CommitNarrowingScopeExt pushes X's context while the then
								// branch is visited. != comparisons are ignored here.
								var leftName = (expression.Left as IdentifierExpression)?.Value;
								var rightName = (expression.Right as IdentifierExpression)?.Value;
								var hasSelfLeft = leftName == "object_index" || leftName == "self";
								var hasSelfRight = rightName == "object_index" || rightName == "self";

								var hasOtherLeft = leftName == "other";
								var hasOtherRight = rightName == "other";

								if (hasSelfLeft != hasSelfRight)
								{
									narrowingScope.narrowSelf = hasSelfLeft ? rhsType : lhsType;
								}
								else if (hasOtherLeft != hasOtherRight)
								{
									narrowingScope.narrowOther = hasOtherLeft ? rhsType : lhsType;
								}
							}
							#endregion
						}
					}
					#endregion

					// Index promotion is tried on the right side first, and only when that fails
					// on the left side.
					if (GmlType.GetPromotedIndexType(rhsType, lhsType, expression.Right) is {} promotedRhs)
					{
						rhsType = promotedRhs;
					}
					else if (GmlType.GetPromotedIndexType(lhsType, rhsType, expression.Left) is {} promotedLhs)
					{
						lhsType = promotedLhs;
					}

					// Logical operators check each operand for implicit bool conversion on its
					// own; comparisons check the operand pair together.
					if (expression.Operator is TokenType.ConditionalAnd or TokenType.ConditionalOr or TokenType.ConditionalXor)
					{
						if (GmlType.TryGetLintMessageForImplicitBoolCast(lhsType, out var lintMessageLhs, out var lintMessageArgsLhs))
						{
							Context.RaiseLintMessage(expression.Left.StartToken, expression.Left.EndToken, lintMessageLhs, lintMessageArgsLhs);
						}
						if (GmlType.TryGetLintMessageForImplicitBoolCast(rhsType, out var lintMessageRhs, out var lintMessageArgsRhs))
						{
							Context.RaiseLintMessage(expression.Right.StartToken, expression.Right.EndToken, lintMessageRhs, lintMessageArgsRhs);
						}
					}
					else if (GmlType.TryGetLintMessageForBinaryOperation(expression.Operator, lhsType, rhsType, out var lintMessage, out var lintMessageArgs))
					{
						Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, lintMessage, lintMessageArgs);
					}

					// Mutual inference as in the arithmetic case, skipped when the left side is an
					// indexed access. Comparing a local with `undefined`, as in `if (p ==
					// undefined)`, marks the parameter named p as maybe optional.
					if (!IsCollectionOperation(expression.Left))
					{
						if (lhsVar != null && (lhsType == eGmlType.Undefined || lhsType == eGmlType.ArgumentIdentity) && rhsType != eGmlType.Undefined)
						{
							lhsVar.Type = rhsType;
						}
						else if (rhsVar != null && (rhsType == eGmlType.Undefined || rhsType == eGmlType.ArgumentIdentity) && lhsType != eGmlType.Undefined)
						{
							rhsVar.Type = lhsType;
						}
						
						if (lhsVar != null && ReferenceEquals(lhsVar.Context, LocalContext))
						{
							if (expression.Right is IdentifierExpression { Value: "undefined" })
							{
								MarkParameterIgnored(lhsVar.Identifier);
							}
						}
					}

					result = eGmlType.Bool;
					break;
				}

				// Arithmetic, bitwise and nullish operators: the left side is visited in the
				// current position and the right side as a read; the result type comes from
				// GetTypeForBinaryOperation on the left type after any element adjustment.
				case TokenType.Add:
				case TokenType.Subtract:
				case TokenType.Multiply:
				case TokenType.Divide:
				case TokenType.Modulo:
				case TokenType.BitLeftShift:
				case TokenType.BitRightShift:
				case TokenType.NullishCoalesce:
				case TokenType.BitAnd:
				case TokenType.BitOr:
				case TokenType.BitXor:
				{
					var (lhsType, lhsVar) = AcceptVar(expression.Left);
					conditionalStack++;
					var (rhsType, rhsVar) = AcceptVar(expression.Right);
					conditionalStack--;

					if (GmlType.IsCollectionType(lhsType) && IsCollectionOperation(expression.Left) && lhsVar?.Identifier != "argument")
					{
						if (lhsType == eGmlType.ArgumentIdentity)
						{
							lhsType = GetTypeForCollectionExpression(expression.Left);
						}

						if (lhsType != null)
						{
							if (lhsType.ElementType == null || lhsType.ElementType == eGmlType.Undefined || lhsType.ElementType == eGmlType.ArgumentIdentity)
							{
								lhsVar.Type = new GmlType(lhsType, rhsType);
							}
							else if (lhsType.ElementType != eGmlType.Any && lhsType.ElementType != rhsType)
							{
								if (lhsType != GmlType.DsMap)
								{
									Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, "GM1043", lhsVar.Type.ElementType, rhsType);
								}
								lhsVar.Type = new GmlType(lhsType, eGmlType.Any);
							}

							lhsType = lhsVar.Type.ElementType ?? eGmlType.Undefined;
						}
						else
						{
							lhsVar.Type = eGmlType.Any;
							lhsType = lhsVar.Type;
						}
					}

					result = GmlType.GetTypeForBinaryOperation(expression.Operator, lhsType, rhsType);
					if (GmlType.TryGetLintMessageForBinaryOperation(expression.Operator, lhsType, rhsType, out var lintMessage, out var lintMessageArgs))
					{
						Context.RaiseLintMessage(expression.Left.StartToken, expression.Right.EndToken, lintMessage, lintMessageArgs);
					}

					if (lhsVar != null && (lhsType == eGmlType.Undefined || lhsType == eGmlType.ArgumentIdentity) && rhsType != eGmlType.Undefined)
					{
						lhsVar.Type = rhsType;
					}
					else if (rhsVar != null && (rhsType == eGmlType.Undefined || rhsType == eGmlType.ArgumentIdentity) && lhsType != eGmlType.Undefined)
					{
						rhsVar.Type = lhsType;
					}

					// `p ?? fallback` on a local of this context marks the parameter named p as
					// maybe optional.
					if (lhsVar != null && ReferenceEquals(lhsVar.Context, LocalContext) && expression.Token.Type == TokenType.NullishCoalesce)
					{
						MarkParameterIgnored(lhsVar.Identifier);
					}
				} break;
				// Member access: the member is resolved inside the left side's type context,
				// pushed as self while the dereference counter is raised, so identifier lookup
				// skips locals, constants, functions, enums and globals.
				case TokenType.Dot:
				{
					var (lhsType, lhsVar) = AcceptVar(expression.Left);
					var member = expression.Right as IdentifierExpression;
					// The context comes from the left type, or from the variable's type when the
					// left type has none; enum names rely on this, since their visit returns Real
					// but pushes a variable of the enum's struct type.
					var derefTypeCtx = lhsType?.Context ?? lhsVar?.Type.Context;
					GmlVariable rhsVar;

					if (derefTypeCtx != null || member == null)
					{
						derefStack++;
						contextStack.Push(derefTypeCtx ?? SelfContext);
						rhsVar = AcceptVar(expression.Right).Variable;
						contextStack.Pop();
						derefStack--;
					}
					else
					{
						// No known context for a plain member: a free Any-typed variable is made
						// without adding it to any context's tables.
						rhsVar = new GmlVariable(member.Value, eGmlType.Any, SelfContext);
						result = rhsVar.Type;
					}

					// A missing variable on either side raises GM1012, except for struct literals
					// and grouped number literals on the left; the break skips pushing a member
					// variable, so the caller sees none.
					if ((lhsVar == null || rhsVar == null) && ((!expression.Left.IsGrouped || expression.Left is not NumberExpression) && expression.Left is not StructLiteralExpression))
					{
						Context.RaiseLintMessage(expression.Left.Token, expression.Right.Token, "GM1012");
						break;
					}

					// `other.x` in code whose self is an event, where other's type carries no
					// context, raises GM1048.
					if (lhsVar?.Identifier == "other" && lhsType.Context == null && SelfContext.Type == ContextType.Event)
					{
						Context.RaiseLintMessage(expression.Left.Token, "GM1048");
					}

					// A member of an untyped or Any receiver has its stored type forced to Any.
					if (lhsType == eGmlType.ArgumentIdentity || lhsType == eGmlType.Any)
					{
						rhsVar.Type = eGmlType.Any;
					}

					// The member variable is pushed so an enclosing assignment or call sees it as
					// the operand's variable.
					variableStack.Push(rhsVar);
					result = rhsVar.Type;
				} break;
				default:
					throw new InvalidOperationException($"INTERNAL FEATHER ERROR -- BINOP {expression.Token} NOT IMPLEMENTED");
			}

			// Division and modulo by a literal 0 or -0 raise GM1015; comparing the absolute value
			// against double.Epsilon means only an exact zero counts.
			if (expression.Operator == TokenType.Divide || expression.Operator == TokenType.Modulo)
			{
				var divBy = expression.Right as NumberExpression;
				if (expression.Right is PrefixOperatorExpression { Token: { Type: TokenType.Subtract } } pre)
					divBy = pre.Right as NumberExpression;
				if (divBy != null && Math.Abs(divBy.Value) < double.Epsilon)
				{
					Context.RaiseLintMessage(expression.Left.Token, expression.Right.Token, "GM1015");
				}
			}

			return result;
		}

		/// <summary>
		/// Types a call: resolves the callee, takes a signature (argument types, count limits,
		/// return type, purity) from whichever source knows the callee, checks argument count and
		/// purity, types each argument against its expected type and deduces generic return and
		/// coerced argument types from the arguments. The result is pushed as a variable named
		/// $$return_value$$ and returned.
		/// </summary>
		public GmlType Visit(CallExpression expression)
		{
			IList<GmlCompositeType> expectedArgTypes = null;
			IList<bool> expectedOptionalArgs = null;
			GmlType returnType;
			// A value of -1 in either count means no limit is checked; every branch below assigns
			// both before the count checks.
			int minParamCount; // =0
			int maxParamCount; // = <unlimited>
			bool purity;

			GMEvent currentEvent = null;
			ResourceContext resultingCallStruct = null;
			// Index of the spec parameter marked Coerce, whose argument variable is retyped from
			// the other arguments after the loop; -1 when there is none.
			var currentIdentityStructIdx = -1;

			// The call counter stays raised until an early return or the end, so identifiers in
			// the callee and arguments aren't linted as bare statements.
			functionCallStack++;
			// Cleared on entry; only a built-in spec callee sets it again below.
			narrowingFunction = null;

			conditionalStack++;
			var (exprType, funcVar) = AcceptVar(expression.FunctionExpression);
			conditionalStack--;

			var functionName = funcVar?.Identifier ?? "<unknown>";

			// User functions and script assets take the signature from the callee context's
			// metadata, reparsed first when dirty. Example: parameters (a, b, c = 0) give
			// minParamCount 2 and maxParamCount 3 with c flagged in expectedOptionalArgs; a
			// var-arg parameter sets both limits to -1 and stops the counting.
			if ((exprType.Type == eGmlType.Function || exprType == GmlType.ScriptAsset) && exprType.Context != null)
			{
				var cMeta = exprType.Context.Meta;
				if (exprType.Context.IsDirty)
				{
					exprType.Context.Parse(false);
				}
				if (cMeta.Documentation.Deprecated)
				{
					Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1017", expression.Function);
				}

				// A non-constructor called with new raises GM1058 and returns early, undoing the
				// call counter first.
				if (InNewExpression && !cMeta.IsConstructor)
				{
					Context.RaiseLintMessage(expression.FunctionExpression.StartToken, expression.FunctionExpression.EndToken, "GM1058", functionName);
					functionCallStack--;
					return eGmlType.Undefined;
				}

				// gmlspec functions are easier to describe in JSON, so these are manually mapped into an expected types array
				expectedArgTypes = new GmlCompositeType[cMeta.Parameters.Count];
				minParamCount = 0;
				maxParamCount = cMeta.Parameters.Count;

				for (int i = 0; i < cMeta.Parameters.Count; ++i)
				{
					var argMeta = cMeta.Parameters[i];
					expectedArgTypes[i] = argMeta.Type;
					
					if (minParamCount != -1)
					{
						if (argMeta.IsVarArg)
						{
							minParamCount = -1;
							maxParamCount = -1;
						}
						else if (argMeta.Initializer == null && !argMeta.IsOptional)
						{
							minParamCount++;
						}
					}
					
					if (argMeta.Initializer != null)
					{
						expectedOptionalArgs ??= new bool[cMeta.Parameters.Count];
						expectedOptionalArgs[i] = true;
					}
				}

				purity = cMeta.Documentation.Pure;
				functionName = exprType.Context.Name;

				returnType = cMeta.ReturnType;
				resultingCallStruct = cMeta.Context;
				// Records which context calls this function: calls from events are recorded under
				// the owning object's name, anything else under the calling context's own name.
				if (!Context.Project.FunctionParentContexts.TryGetValue(cMeta.Context.Name, out var names))
				{
					names = new HashSet<string>();
					Context.Project.FunctionParentContexts.Add(cMeta.Context.Name, names);
				}
				
				if (Context.Type == ContextType.Event)
				{
					if (Context.Project.Contexts.TryGetObjectFromEvent(Context, out var objCtxEvent))
					{
						names.Add(objCtxEvent.Name);
					}
				}
				else
				{
					names.Add(Context.Name);
				}
			}
			else if (exprType.Type == eGmlType.Function && exprType.Specifier is { } specifier && LanguageSpec.Spec.TryGetFunction(specifier, out var function))
			{
				// Built-in spec functions take the signature from the spec entry and are
				// remembered as narrowingFunction for typeof, instanceof and is_* narrowing.
				narrowingFunction = function;

				if (function.Deprecated)
				{
					Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1017", expression.Function);
				}

				expectedArgTypes = new GmlCompositeType[function.Parameters.Count];
				for (int i=0; i<function.Parameters.Count; ++i)
				{
					var fp = function.Parameters[i];
					expectedArgTypes[i] = fp.ToRuntimeType();

					if (fp.Coerce)
					{
						currentIdentityStructIdx = i;
					}
				}

				minParamCount = function.MinArguments;
				maxParamCount = function.MaxArguments;

				returnType = function.GetReturnRuntimeType();
				purity = function.Pure;
				
				// special cases for event_inherited, event_perform and event_user
				if (Context.Container is GMEvent containerEvent && containerEvent.eventType == 0)
				{
					// Inside a type-0 event, event_inherited, event_perform and event_user resolve
					// the event they run, so that event's object becomes resultingCallStruct and
					// its instance variables flow into this scope. Example: `event_user(3)` looks
					// up event type 7, number 13 on the current object, falling back to the event
					// inherited by the current one.
					var currentObject = containerEvent.parent.adapter<GMObjectAdapter>();
					if (function.Name == "event_inherited")
					{
						currentEvent = currentObject.FindInheritedEvent(containerEvent, out _);
					}
					else if (function.Name == "event_perform" && expression.Arguments.Count >= 2)
					{
						currentEvent = ObjectUtility.EventFromExpressions(
							expression.Arguments[0],
							expression.Arguments[1]
						);
					}
					else if (function.Name == "event_user" && expression.Arguments.Count >= 1)
					{
						var userNum = (expression.Arguments[0] as NumberExpression)?.Value;
						if (userNum != null)
						{
							currentEvent = currentObject.FindEvent(7, (int)userNum + 10);
							if (currentEvent == null)
							{
								currentEvent = currentObject.FindInheritedEvent(containerEvent, out _);
							}
						}
					}

					if (currentEvent != null)
					{
						if (Context.Project.Contexts[currentEvent] is { } acClazz)
						{
							Context.Project.Contexts.TryGetObjectFromEvent(acClazz, out resultingCallStruct);
						}
					}
				}
			}
			else if (exprType.Type == eGmlType.Function && exprType.Specifier is { } specifier2 && Context.Project.ExtensionFunctions.TryGetValue(specifier2, out var ext))
			{
				// Extension functions: no minimum is checked, the maximum is unlimited when the
				// extension has documentation or is var-arg and otherwise equals its parameter
				// count, and documented defaults mark parameters optional.
				minParamCount = -1;
				if (ext.Documentation != null)
				{ maxParamCount = -1; }
				else
				{ maxParamCount = ext.IsVarArg ? -1 : ext.Parameters.Count; }

				expectedArgTypes = new GmlCompositeType[ext.Parameters.Count];
				for (int i = 0; i < ext.Parameters.Count; ++i)
				{						
					var param = ext.Documentation?.Parameters.ElementAtOrDefault(i);

					var argType = ext.Parameters[i];
					expectedArgTypes[i] = argType;

					if (minParamCount != -1 && param != null)
					{
						if (param.Name == "...")
						{
							minParamCount = -1;
							maxParamCount = -1;
						}
						else if (string.IsNullOrEmpty(param.Default) && !param.IsOptional)
						{
							minParamCount++;
						}
					}

					if (!string.IsNullOrEmpty(param?.Default))
					{
						expectedOptionalArgs ??= new bool[ext.Parameters.Count];
						expectedOptionalArgs[i] = true;
					}
				}

				returnType = ext.ReturnType;
				purity = ext.IsPure;
			}
			else if (exprType.Type == eGmlType.Function || exprType.Type == eGmlType.Any)
			{
				// A callee typed only as Function or Any has no signature: any argument count, an
				// Any result, and not pure.
				expectedArgTypes = null;
				minParamCount = -1;
				maxParamCount = -1;

				returnType = eGmlType.Any;
				purity = false;
			}
			else if (funcVar != null && (exprType.Type == eGmlType.ArgumentIdentity || exprType.Type == eGmlType.Undefined || exprType.Type == eGmlType.Real))
			{
				// Calling a variable whose type is ArgumentIdentity, Undefined or Real turns it
				// into a Function (Real also raises GM1060) and treats the call as unchecked.
				if (exprType.Type == eGmlType.Real)
				{
					Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1060", exprType.Type);
				}
				funcVar.Type = new GmlType(eGmlType.Function);
				expectedArgTypes = null;
				minParamCount = -1;
				maxParamCount = -1;
				returnType = eGmlType.Any;
				purity = false;
			}
			else
			{
				// Anything else cannot be called: GM1021 is raised and the result is Undefined.
				functionCallStack--;
				Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1021", functionName);
				return eGmlType.Undefined;
			}

			// With new, the result is a struct typed by the constructor's context, or by a fresh
			// anonymous struct context named after the call's line and column; clearing
			// resultingCallStruct stops the block below from copying the constructor's instance
			// variables into the caller.
			bool isNew = InNewExpression;
			if (isNew)
			{
				if (resultingCallStruct != null)
				{
					returnType = new GmlType(eGmlType.Struct, functionName, resultingCallStruct);
				}
				else
				{
					var anonStruct = new ResourceContext(ContextType.Struct, Context, Context.Container, Context.Project, $"anon_struct_{expression.Token.Line}_{expression.Token.Column}");
					returnType = new GmlType(eGmlType.Struct, functionName, anonStruct);
				}
				resultingCallStruct = null;
			}

			// For calls that run in another context, instance variables of that context missing
			// from the caller's scope are copied in. The scope is this function context,
			// SelfContext for scripts, or the object owning an event; in events whose type isn't
			// 0, each copied name also raises GM2016.
			if (resultingCallStruct != null && !ReferenceEquals(Context, resultingCallStruct))
			{
				ResourceContext local;
				if (Context.Type == ContextType.Function)
				{
					local = Context;
				}
				else if (Context.Type == ContextType.Script)
				{
					// this means that function definitions in `create` events get proper instance var types.
					local = SelfContext;
				}
				else
				{
					Context.Project.Contexts.TryGetObjectFromEvent(Context, out local);
				}
				if (local != null && !ReferenceEquals(resultingCallStruct, local))
				{
					foreach (var iVal in resultingCallStruct.Meta.InstanceVariables.Values)
					{
						if (!local.Meta.InstanceVariables.ContainsKey(iVal.Identifier))
						{
							local.Meta.InstanceVariables[iVal.Identifier] = new GmlVariable(iVal);

							if (Context.Container is GMEvent hostEvent && hostEvent.eventType != 0)
							{
								Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM2016", iVal.Identifier);
							}
						}
					}
				}


				// Handle event adding methods to instance vars.
				if (local != null && currentEvent != null && currentEvent.eventType == 7)
				{
					// Event numbers 10 through 25 are where we want anything special to happen.
					var ourNum = currentEvent.eventNum;
					// Numbers 10 to 25 are what event_user(n) looks up as n + 10 for n from 0 to
					// 15. Functions declared in such an event, other than anonymous ones and
					// constructors, become Function-typed instance variables of the caller's
					// scope, their registered names cut to the part after the last $$, since
					// nested functions are registered as prefix$$name.
					if (ourNum >= 10 && ourNum <= 25)
					{
						if (Context.Project.Contexts[currentEvent] is { } acClazz && !ReferenceEquals(acClazz, local))
						{
							foreach (var fVal in acClazz.Meta.Functions)
							{
								if (fVal.Meta.IsAnonymous || fVal.Meta.IsConstructor)
								{
									// Don't pollute with anything anonymous or a constructor
									continue;
								}

								var fName = fVal.Name;
								var documentStartIdx = fName.LastIndexOf("$$", StringComparison.Ordinal);
								if (documentStartIdx > 0)
								{
									fName = fName.Substring(documentStartIdx + 2, fName.Length - documentStartIdx - 2);
								}
								if (!local.Meta.InstanceVariables.ContainsKey(fName))
								{
									local.Meta.InstanceVariables[fName] = new GmlVariable(fName, new GmlType(eGmlType.Function, fVal), local);
								}
							}
						}
					}
				}
			}

			// Too many arguments raise GM1019 and otherwise too few raise GM1020, so a call gets
			// at most one of the two.
			if (maxParamCount != -1 && expression.Arguments.Count > maxParamCount)
			{
				Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1019", functionName, maxParamCount, expression.Arguments.Count);
			}
			else if (minParamCount != -1 && expression.Arguments.Count < minParamCount)
			{
				Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1020", functionName, minParamCount, expression.Arguments.Count);
			}

			// A pure function with a non-Undefined return whose result is discarded, the call
			// being neither in an assignment nor in a read position, raises GM2022.
			if (!(IsAssignment || IsConditional) && purity && returnType != eGmlType.Undefined)
			{
				Context.RaiseLintMessage(expression.FunctionToken, expression.EndToken, "GM2022");
			}

			// Arguments are visited as reads; the new counter is lowered so a call passed as an
			// argument of `new F(...)` isn't typed as a constructor call, and currentVarDeclIdent
			// is parked so function literals passed as arguments keep their own names. All three
			// are restored after the loop.
			conditionalStack++;

			if (isNew) newStack--;

			var currentVarDeclIdentBk = currentVarDeclIdent;
			currentVarDeclIdent = null;

			GmlVariable resultIdentityStructVar = null;
			GmlType resultIdentityStructType = null;

			// slight hack to allow types of external functions to be determinable, especially within var decls.
			var returnTypeSwap = returnType;
			for (var i = 0; i < expression.Arguments.Count; i++)
			{
				var currArg = expression.Arguments[i];
				var expectedType = expectedArgTypes != null && i < expectedArgTypes.Count ? expectedArgTypes[i] : null;
				// Past the end of a signature with no maximum, each extra argument is expected as
				// ArgumentIdentity.
				if (expectedType == null && maxParamCount == -1)
				{
					expectedType = eGmlType.ArgumentIdentity;
				}

				GmlType currType;
				GmlVariable currVar;
				GmlType narrow;
				// While a condition is being narrowed, each is_* check maps to the type the
				// argument is known to have when the call returns true.
				if (narrowingFunction != null && narrowingScope != null)
				{
					narrow = narrowingFunction.Name switch
					{
						"is_string" => eGmlType.String,

						"is_real" => eGmlType.Real,
						"is_numeric" => eGmlType.Real,
						"is_int32" => eGmlType.Real,
						"is_int64" => eGmlType.Real,
						"is_nan" => eGmlType.Real,
						"is_infinity" => eGmlType.Real,

						"is_bool" => eGmlType.Bool,

						"is_array" => eGmlType.Array,
						"is_vec3" => eGmlType.Array,
						"is_vec4" => eGmlType.Array,
						"is_matrix" => eGmlType.Array,

						"is_struct" => eGmlType.Struct,
						"is_method" => eGmlType.Function,
						"is_ptr" => eGmlType.Pointer,
						"is_undefined" => eGmlType.Undefined,
						_ => null
					};
				}
				else
				{
					narrow = null;
				}

				if (narrow != null)
				{
					// While the retain counter is up, an indexed argument keeps the array's own
					// type instead of being unwrapped to its element type, and no GM1028 is raised
					// for it.
					retainArrayReferenceStack++;
				}
				{
					var (currVarType, currentVariable) = AcceptVar(currArg);
					currType = currVarType;
					currVar = currentVariable;
				}
				if (narrow != null)
				{
					retainArrayReferenceStack--;
				}

				// An argument that yields no type is skipped entirely: no narrowing, deduction or
				// type check.
				if (currType == null)
				{
					continue;
				}

				// Each plain-variable argument of a spec function becomes narrowingVar, so after
				// the loop it holds the last one; indexed arguments leave it unchanged and narrow
				// to their collection kind with Any elements.
				if (narrowingFunction != null && currVar != null)
				{
					var isCollectionExpr = currArg is ArrayExpression or AccessorExpression;
					if (!isCollectionExpr)
					{
						narrowingVar = currVar;
					}

					if (narrow != null && narrowingVar != null)
					{
						if (isCollectionExpr)
						{
							narrow = new GmlType(GmlType.IsCollectionType(currType.Type) ? currType.Type : eGmlType.Array, eGmlType.Any);
						}
						narrowingScope.narrows.Add(new NarrowingType(narrowingVar, narrow));
					}
				}

				if (returnTypeSwap == GmlType.Instance &&
					expectedType != null && expectedType.Any(GmlType.ObjectAsset) &&
					currType == GmlType.ObjectAsset)
				{
					// If we're calling a function that takes either an Instance
					// or an Object as a parameter, and we receive or ObjectAsset,
					// promote the return type to an Instance.
					returnType = new GmlType(eGmlType.Id, "Instance", currType.Context);
				}

				// Generic return for arguments expected as ArgumentIdentity: a return of
				// ArgumentIdentity copies the argument's type, ArrayArgIdentity wraps it in an
				// array, and a later argument not comparable with the type found so far turns the
				// return into Any. Example: a Real argument gives Real, or Array<Real> for the
				// array form.
				if (returnTypeSwap == eGmlType.ArgumentIdentity || returnTypeSwap == GmlType.ArrayArgIdentity)
				{
					if (expectedType == null || expectedType.IsOnly(eGmlType.ArgumentIdentity))
					{
						if (returnType == GmlType.ArrayArgIdentity)
						{
							returnType = new GmlType(eGmlType.Array, currType, Context);
						}
						else if (returnType == eGmlType.ArgumentIdentity)
						{
							returnType = currType;
						}
						else if (!GmlType.IsLegallyComparableAtRuntime(TokenType.Identifier, returnType, currType))
						{
							returnType = eGmlType.Any;
						}
					}
					else if (expectedType.IsOnly(eGmlType.Constant))
					{
						// A Constant-only parameter gives the backing type of the constant named
						// by the argument.
						string constExpr = (currArg as IdentifierExpression)?.Value;
						if (LanguageSpec.Spec.TryGetConstant(constExpr, out var constant))
						{
							returnType = constant.BackingType;
						}
					}
					else if (expectedType.Types.Count == 1 && GmlType.IsCollectionType(expectedType.Types[0]) && GmlType.IsCollectionType(currType))
					{
						// A single-collection parameter passed a collection gives that
						// collection's element type, Any when it has none.
						returnType = currType.ElementType ?? eGmlType.Any;
					}
				}

				// The variable passed at the Coerce position is remembered. Types of
				// ArgumentIdentity-only arguments fold into resultIdentityStructType, which
				// becomes Any when two disagree; a first parameter declared only Any supplies its
				// declared type instead.
				if (currentIdentityStructIdx == i)
				{
					resultIdentityStructVar = currVar;
				}

				if (currentIdentityStructIdx != -1 && expectedType != null)
				{
					// don't bother deducing type if the parameter can be understood from args.
					if (expectedType.IsOnly(eGmlType.ArgumentIdentity))
					{
						if (resultIdentityStructType == null)
						{
							resultIdentityStructType = currType;
						}
						else if (resultIdentityStructType.Type != eGmlType.Any && resultIdentityStructType != currType)
						{
							resultIdentityStructType = eGmlType.Any;
						}
					}
					else if (i == 0 && expectedType.IsOnly(eGmlType.Any))
					{
						// yyStruct is treated as the *first* parameter in this context. just
						// give yyStruct the actual passed type.
						resultIdentityStructType = expectedType.Types[0];
					}
				}

				// Identifier arguments to parameters that accept a resource class may get a quick
				// fix to create the missing asset.
				ValidateArgumentResourceReference(expectedType, currVar, currArg);

				// An argument variable whose type promotes to a single expected type is retyped to
				// it before the match check.
				if (currVar != null && expectedType != null && expectedType.Types.Count == 1 && currType != eGmlType.Undefined && GmlType.IsPromotable(currType, expectedType.Types[0]))
				{
					currVar.Type = expectedType.Types[0];
					currType = currVar.Type;
				}

				// Undefined or non-variable arguments to parameters that have a default are
				// allowed to be undefined in the match check.
				var isUndefinable = expectedOptionalArgs != null && i < expectedOptionalArgs.Count && expectedOptionalArgs[i] && (currVar == null || currType == eGmlType.Undefined);
				ValidateLegalParameterArgumentTypesMatch(expectedType, currType, currArg, isUndefinable);

				// `is_undefined(p)` on a local of this context marks the parameter named p as
				// maybe optional.
				if (functionName == "is_undefined" && i == 0 && currVar != null && ReferenceEquals(currVar.Context, LocalContext))
				{
					MarkParameterIgnored(currVar.Identifier);
				}
			}

			// After all arguments, the coerced variable takes the folded type: a collection gets
			// it as element type, a clashing known element type raises GM1043 (unless that
			// variable is also being narrowed) and widens the elements to Any, and a
			// non-collection takes it when promotable.
			if (resultIdentityStructVar != null && resultIdentityStructType != null)
			{
				if (GmlType.IsCollectionType(resultIdentityStructVar.Type))
				{
					if (resultIdentityStructVar.Type.ElementType == null || GmlType.IsPromotable(resultIdentityStructVar.Type.ElementType, resultIdentityStructType))
					{
						resultIdentityStructVar.Type = new GmlType(resultIdentityStructVar.Type, resultIdentityStructType);
					}
					else if (resultIdentityStructVar.Type.ElementType != eGmlType.Any && resultIdentityStructVar.Type.ElementType != resultIdentityStructType)
					{
						var anyDstAnions = new GmlType(resultIdentityStructVar.Type, eGmlType.Any);
						if (!ReferenceEquals(narrowingVar, resultIdentityStructVar))
						{
							Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1043", resultIdentityStructVar.Type, anyDstAnions);
						}
						resultIdentityStructVar.Type = anyDstAnions;
					}
				}
				else if (GmlType.IsPromotable(resultIdentityStructVar.Type, resultIdentityStructType))
				{
					resultIdentityStructVar.Type = resultIdentityStructType;
				}
			}

			// An array-generic return that no argument specialised becomes a plain Array.
			if (returnType == GmlType.ArrayArgIdentity)
			{
				returnType = eGmlType.Array;
			}

			currentVarDeclIdent = currentVarDeclIdentBk;
			if (isNew) newStack++;
			conditionalStack--;
			functionCallStack--;
			// The result travels as a synthetic variable that DeleteExpression recognises by this
			// name; types written to it by callers touch no real variable.
			variableStack.Push(new GmlVariable("$$return_value$$", returnType, Context));

			return returnType;
		}

		/// <summary>
		/// Types struct, array, list, map and grid accessors: checks the accessor kind against the
		/// receiver's type, infers the kind of an untyped receiver, and yields the element or
		/// property type when read.
		/// </summary>
		public GmlType Visit(AccessorExpression expression)
		{
			conditionalStack++;
			var (exprType, exprVar) = AcceptVar(expression.Left);
			conditionalStack--;

			// Instance ids count as structs for accessor purposes.
			var isAccessorStruct = exprType.Type == eGmlType.Struct || exprType == GmlType.Instance;

			// A mismatched accessor on a known receiver raises GM1028 naming the kind it expected;
			// Any and ArgumentIdentity receivers are not checked.
			if (exprType != eGmlType.Any && exprType != eGmlType.ArgumentIdentity)
			{
				if (expression.Type == TokenType.AccessorStruct && !isAccessorStruct)
				{
					Context.RaiseLintMessage(expression.Left.StartToken, expression.EndToken, "GM1028", eGmlType.Struct, exprType);
				}
				else if (expression.Type == TokenType.AccessorArray && exprType.Type != eGmlType.Array)
				{
					Context.RaiseLintMessage(expression.Left.StartToken, expression.EndToken, "GM1028", eGmlType.Array, exprType);
				}
				else if (expression.Type == TokenType.AccessorList && (exprType.Type != eGmlType.Id || exprType.Specifier != "DsList"))
				{
					Context.RaiseLintMessage(expression.Left.StartToken, expression.EndToken, "GM1028", GmlType.DsList, exprType);
				}
				else if (expression.Type == TokenType.AccessorMap && (exprType.Type != eGmlType.Id || exprType.Specifier != "DsMap"))
				{
					Context.RaiseLintMessage(expression.Left.StartToken, expression.EndToken, "GM1028", GmlType.DsMap, exprType);
				}
				else if (expression.Type == TokenType.AccessorGrid && (exprType.Type != eGmlType.Id || exprType.Specifier != "DsGrid"))
				{
					Context.RaiseLintMessage(expression.Left.StartToken, expression.EndToken, "GM1028", GmlType.DsGrid, exprType);
				}

				// In a read position a non-struct access yields the element type, or
				// ArgumentIdentity when the element type is unknown.
				if (!isAccessorStruct && IsConditional)
				{
					exprType = exprType.ElementType ?? eGmlType.ArgumentIdentity;
				}
			}

			// An untyped receiver variable is given the kind its accessor implies; for example, an
			// ArgumentIdentity variable read through the list accessor becomes a DsList whose
			// element is the current exprType.
			if (exprVar != null && (exprVar.Type != exprType || IsConditional && expression.Type != TokenType.AccessorArray))
			{
				if (exprVar.Type == eGmlType.ArgumentIdentity)
				{
					exprVar.Type = expression.Type switch
					{
						TokenType.AccessorStruct => eGmlType.Struct,
						TokenType.AccessorArray => new GmlType(eGmlType.Array, exprType),
						TokenType.AccessorList => new GmlType(GmlType.DsList, exprType),
						TokenType.AccessorMap => GmlType.DsMap,
						TokenType.AccessorGrid => new GmlType(GmlType.DsGrid, exprType),
						_ => (GmlType)eGmlType.ArgumentIdentity,
					};
				}
			}

			if (!isAccessorStruct)
			{
				if (IsConditional && GmlType.IsCollectionType(exprType))
				{
					exprType = exprType.ElementType;
				}

				if (exprType == null)
				{
					exprType = eGmlType.ArgumentIdentity;
				}
			}

			conditionalStack++;
			var indexXType = AcceptVarType(expression.IndexX);
			// Struct access with a literal key resolves the property in the struct's context,
			// adding an Undefined-typed instance variable when the key is new; numeric keys use
			// the "G" format, so 3 becomes "3". Without a literal key or a context the result is
			// Any.
			if (isAccessorStruct)
			{
				var property = (expression.IndexX as NumberExpression)?.Value.ToString("G") ??
							   (expression.IndexX as StringExpression)?.Value;
				if (!string.IsNullOrEmpty(property) && exprType.Context is { } ctx)
				{
					if (!ctx.Meta.InstanceVariables.TryGetValue(property, out exprVar))
					{
						exprVar = new GmlVariable(property, eGmlType.Undefined, ctx);
						ctx.Meta.InstanceVariables.Add(property, exprVar);
					}

					exprType = exprVar.Type;
				}
				else
				{
					exprType = eGmlType.Any;
				}
			}
			var indexYType = AcceptVarType(expression.IndexY);
			conditionalStack--;

			// A type differing from the stored one is pushed on a new variable object, so type
			// writes by the caller don't reach the receiver's own variable.
			if (exprVar != null)
			{
				if (exprVar.Type != exprType)
					exprVar = new GmlVariable(exprVar.Identifier, exprType, exprVar.Context);

				variableStack.Push(exprVar);
			}

			return exprType;
		}

		/// <summary>
		/// Types `name[i]` and `name[i, j]`: treats the built-in `argument` array as parameter
		/// access, and otherwise unwraps one element level per index when read.
		/// </summary>
		public GmlType Visit(ArrayExpression expression)
		{
			// Brackets with no index raise GM1036, as does a second index on `argument`.
			if (expression.IndexX == null && expression.IndexY == null)
			{
				Context.RaiseLintMessage(expression.Left.Token, "GM1036");
			}

			GmlType accessedType = null;
			GmlVariable accessedVar = null;

			bool isArg, useArgumentMagic;
			// `argument[n]` registers or finds parameter n on this context. With a literal index
			// its local variable itself is pushed, so writes retype the parameter; with a computed
			// index a new detached variable is pushed.
			if ((expression.Left as IdentifierExpression)?.Value == "argument")
			{
				var idx = (expression.IndexX as NumberExpression)?.Value; 
				var param = Context.Meta.AddParameter(((IdentifierExpression)expression.Left).Token, (int?)idx);
				accessedVar = param?.Local;
				accessedType = param?.Type.AsSingleOrDefault(eGmlType.Any);
				isArg = true;
				useArgumentMagic = idx != null;
				if (expression.IndexY != null)
				{
					Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1036");
				}
			}
			else
			{
				isArg = false;
				useArgumentMagic = false;
			}

			// Falls back to normal visiting when the name isn't `argument` or AddParameter gave
			// nothing.
			if (accessedType == null || accessedVar == null)
			{
				(accessedType, accessedVar) = AcceptVar(expression.Left);
			}

			int idxCount = 0;

			conditionalStack++;
			if (expression.IndexX != null)
			{
				AcceptVar(expression.IndexX);
				idxCount++;
			}
			if (expression.IndexY != null)
			{
				AcceptVar(expression.IndexY);
				idxCount++;
			}
			conditionalStack--;

			// Indexing an untyped variable makes it an Array.
			if (!isArg && accessedVar != null && accessedType == eGmlType.ArgumentIdentity)
			{
				accessedVar.Type = eGmlType.Array;
			}

			// Example: with a Array<Array<Real>>, reading `a[i, j]` unwraps twice to Real. Reading
			// a known non-array type raises GM1028 and continues as Any; an array without element
			// type uses its specifier when set, otherwise ArgumentIdentity.
			while (!isArg && idxCount-- > 0)
			{
				if (!IsRetainingArrayReference && IsConditional && accessedType.Type != eGmlType.Array && accessedType.Type != eGmlType.ArgumentIdentity && accessedType.Type != eGmlType.Any)
				{
					Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1028", eGmlType.Array, accessedType);
					accessedType = eGmlType.Any;
				}

				if (!IsRetainingArrayReference && IsConditional && accessedType.Type == eGmlType.Array)
				{
					if (accessedType.ElementType != null)
					{
						accessedType = accessedType.ElementType;
					}
					else if (accessedType.Specifier != null)
					{
						accessedType = GmlType.FromString(accessedType.Specifier, Context.Project);
					}
					else
					{
						accessedType = null;
					}
				}

				if (accessedType == null)
				{
					accessedType = eGmlType.ArgumentIdentity;
				}
			}

			if (accessedVar != null)
			{
				// A new variable carrying the element type is pushed so callers retyping it don't
				// retype the array, unless the left side is itself indexed.
				if ((accessedVar.Type != accessedType && !IsCollectionOperation(expression.Left)) || (isArg && !useArgumentMagic))
				{
					accessedVar = new GmlVariable(accessedVar.Identifier, accessedType, accessedVar.Context);
				}

				variableStack.Push(accessedVar);
			}

			return accessedType;
		}

		/// <summary>
		/// A postfix operator needs an assignable operand, meaning an identifier, dot access,
		/// bracket indexing or accessor, otherwise GM1026; the operand is visited as an assignment
		/// target and its type returned unchanged.
		/// </summary>
		public GmlType Visit(PostfixOperatorExpression expression)
		{
			var parentBinop = expression.Left as BinaryOperatorExpression;
			if (parentBinop != null && parentBinop.Operator != TokenType.Dot)
			{
				parentBinop = null;
			}

			var parentAccessor = expression.Left as ArrayExpression;
			var parentDecl = expression.Left as IdentifierExpression;
			var parentField = expression.Left as AccessorExpression;
			if (parentDecl == null && parentBinop == null && parentAccessor == null && parentField == null)
			{
				Context.RaiseLintMessage(expression.Left.Token, expression.Token, "GM1026");
			}

			assignmentStack++;
			var subExpr = expression.Left.Accept(this);
			assignmentStack--;

			return subExpr;
		}

		public GmlType Visit(PrefixOperatorExpression expression)
		{
			// For `!` in a narrowed condition over a call or another prefix, the last narrow its
			// operand adds is flipped, so `!is_string(x)` narrows x in the else branch and
			// `!!is_string(x)` flips it back.
			var doNarrow = narrowingScope != null && expression.Operation == TokenType.Not;
			if (doNarrow)
			{
				var right = expression.Right;
				doNarrow = right is CallExpression || right is PrefixOperatorExpression;
			}

			var narrowingStart = doNarrow ? narrowingScope.narrows.Count : -1;

			assignmentStack++;
			var sub = AcceptVarType(expression.Right, doNarrow);
			assignmentStack--;

			if (narrowingStart != -1 && narrowingStart != narrowingScope.narrows.Count)
			{
				var narrow = narrowingScope.narrows[^1];
				narrow.inverted = !narrow.inverted;
			}

			// A negated number literal is reported as ArgumentIdentity rather than Real.
			if (expression.Operation == TokenType.Subtract && expression.Right is NumberExpression)
			{
				sub = eGmlType.ArgumentIdentity;
			}

			return sub;
		}

		/// <summary>
		/// Resolves a name in a fixed order, pushing the variable found: visible spec variables,
		/// spec constants, spec and project functions, spec and project enums, locals, self's
		/// instance variables, static variables of self and of the calling context, the calling
		/// context's instance variables, globals, assets, then extension constants and functions.
		/// An unknown name is linted in read positions and created as a new variable.
		/// </summary>
		public GmlType Visit(IdentifierExpression expression)
		{
			// A bare identifier outside assignments, reads and calls raises GM1022.
			if (!IsConditional && !IsAssignment && !InFunctionCall)
			{
				Context.RaiseLintMessage(expression.Token, "GM1022");
			}

			GmlVariable variable;
			if (LanguageSpec.Spec.IsVariableVisibleIn(expression.Value, SelfContext, LocalContext) &&
				LanguageSpec.Spec.TryGetVariable(expression.Value, out var specVariable))
			{
				if (specVariable.Deprecated)
				{
					Context.RaiseLintMessage(expression.Token, "GM1024", expression.Value);
				}

				// Argument literals are registered on the parameter list and yield the parameter's
				// local variable.
				if (LanguageSpec.Spec.IsArgumentLiteral(expression.Value))
				{
					var param = Context.Meta.AddParameter(expression.Token);
					if (param != null)
					{
						variableStack.Push(param.Local);
						return param.Type.AsSingleOrDefault(eGmlType.Any);
					}
				}

				GmlType varType;
				// `id` is typed as an instance of self's object, or of the calling context's
				// object when self isn't one.
				if (expression.Value == "id" && SelfContext.Type == ContextType.Object)
				{
					varType = new GmlType(eGmlType.Id, "Instance", SelfContext);
				}
				else if (expression.Value == "id" && CallingContext?.Type == ContextType.Object)
				{
					varType = new GmlType(eGmlType.Id, "Instance", CallingContext);
				}
				else
				{
					varType = specVariable.ToRuntimeType();
				}

				variableStack.Push(new GmlVariable(specVariable.Name, varType, SelfContext));
				return varType;
			}

			// After a dot, constants, functions, enums, locals, globals, assets and extension
			// names are skipped, so `a.x` never resolves to a local x.
			if (!IsDereferencing && LanguageSpec.Spec.TryGetConstant(expression.Value, out var constant))
			{
				if (constant.Deprecated)
				{
					Context.RaiseLintMessage(expression.Token, "GM1023", expression.Value);
				}

				GmlType constType;
				// `self` inside a function is a struct of the constructor (itself or its parent),
				// an instance when the parent is an event, else a plain struct; outside functions
				// it is an instance of self. `other` uses OtherContext and `global` the project's
				// global struct.
				if (expression.Value == "self")
				{
					if (SelfContext.Type == ContextType.Function)
					{
						var scopeCtx = SelfContext.Meta.IsConstructor ? SelfContext : Context.ParentContext;
						if (scopeCtx.Meta.IsConstructor)
						{
							constType = new GmlType(eGmlType.Struct, scopeCtx.Name, scopeCtx);
						}
						else if (scopeCtx.Type == ContextType.Event)
						{
							constType = new GmlType(eGmlType.Id, "Instance", SelfContext);
						}
						else
						{
							constType = eGmlType.Struct;
						}
					}
					else
					{
						constType = new GmlType(eGmlType.Id, "Instance", SelfContext);
					}
				}
				else if (expression.Value == "other")
				{
					constType = new GmlType(eGmlType.Id, "Instance", OtherContext);
				}
				else if (expression.Value == "global")
				{
					constType = new GmlType(eGmlType.Struct, Context.Project.Global);
				}
				else
				{
					constType = constant.ToRuntimeType();
				}

				variableStack.Push(new GmlVariable(constant.Name, constType, SelfContext));
				return constType;
			}
			else if (!IsDereferencing && LanguageSpec.Spec.TryGetFunction(expression.Value, out var function))
			{
				var funcType = new GmlType(eGmlType.Function, expression.Value);
				variableStack.Push(new GmlVariable(expression.Value, funcType, SelfContext));
				return funcType;
			}
			else if (!IsDereferencing && Context.Project.Contexts.TryGetNamedFunction(expression.Value, out var nFunc))
			{
				var funcType = new GmlType(eGmlType.Function, nFunc);
				variableStack.Push(new GmlVariable(expression.Value, funcType, SelfContext));
				return funcType;
			}
			else if (!IsDereferencing && LanguageSpec.Spec.TryGetEnumeration(expression.Value, out var enumeration))
			{
				// Enums return Real but push a variable of the enum's struct type, which the dot
				// operator uses to resolve members.
				var enumType = enumeration.ToGmlType(Context);
				variableStack.Push(new GmlVariable(expression.Value, enumType, enumType.Context));
				return eGmlType.Real;
			}
			else if (!IsDereferencing && Context.Project.Enums.TryGetValue(expression.Value, out var enumContext))
			{
				var enumType = new GmlType(eGmlType.Struct, enumContext);
				variableStack.Push(new GmlVariable(expression.Value, enumType, enumContext));
				return eGmlType.Real;
			}
			else if (!IsDereferencing && LocalVariables.TryGetValue(expression.Value, out variable))
			{
				variableStack.Push(variable);
				return variable.Type;
			}
			else if (InstanceVariables.TryGetValue(expression.Value, out variable))
			{
				variableStack.Push(variable);
				return variable.Type;
			}

			// Static variables are searched when not dereferencing, or when the pushed self is an
			// object, event or constructor; the calling context's statics follow the same rule.
			if (!IsDereferencing
				|| SelfContext?.Type is ContextType.Object or ContextType.Event
				|| SelfContext is { Type: ContextType.Function, Meta.IsConstructor: true })
			{
				if (StaticVariables.TryGetValue(expression.Value, out variable))
				{
					variableStack.Push(variable);
					return variable.Type;
				}
			}

			if (!IsDereferencing
				|| CallingContext?.Type is ContextType.Object or ContextType.Event
				|| CallingContext is { Type: ContextType.Function, Meta.IsConstructor: true })
			{
				if (CallingContext != null)
				{
					if (CallingContext.Meta.StaticVariables.TryGetValue(expression.Value, out variable))
					{
						variableStack.Push(variable);
						return variable.Type;
					}
				}
			}

			if (CallingContext != null)
			{
				if (CallingContext.Meta.InstanceVariables.TryGetValue(expression.Value, out variable))
				{
					variableStack.Push(variable);
					return variable.Type;
				}
			}

			// A name may be an implicit argument inside a with body, inside a function compiled
			// without calling context, or while self is the global context; unresolved names there
			// become ArgumentIdentity instead of Undefined and aren't linted.
			bool isCtxMaybeImplicitArg = InWithContext || Context.Type == ContextType.Function && CallingContext == null || ReferenceEquals(SelfContext, Context.Project.Global);

			// hack for global variables accessed within scripts.
			if (!IsDereferencing && Context.Project.Global.Meta.LocalVariables.TryGetValue(expression.Value, out variable))
			{
				variableStack.Push(variable);
				return variable.Type;
			}

			// Asset names: room instances become instances of their object, and other resource
			// kinds except extensions become Asset types carrying the resource's context.
			if (!IsDereferencing && ProjectInfo.Current.FindResourceByName(expression.Value, null) is {} res)
			{
				GmlType s;
				switch (res)
				{
					case GMRInstance ges:
						Context.Project.Contexts.TryGetObject(ges.objectId, out var gesClass);
						s = new GmlType(eGmlType.Id, "Instance", gesClass);
						break;
					case { } when res.GetType() != typeof(GMExtension):
						ResourceContext resCtx;
						if (res.GetType() == typeof(GMObject))
							Context.Project.Contexts.TryGetObject(res, out resCtx);
						else resCtx = Context.Project.Contexts[res];
						s = new GmlType(eGmlType.Asset, res.resourceType, resCtx);
						break;
					default:
						s = null;
						break;
				}

				if (s != null)
				{
					variableStack.Push(new GmlVariable(res.name, s, Context));
					return s;
				}
			}

			if (!IsDereferencing && Context.Project.ExtensionConstants.TryGetValue(expression.Value, out var cres))
			{
				var t = eGmlType.Any;
				variableStack.Push(new GmlVariable(cres.name, t, SelfContext));
				return t;
			}
			else if (!IsDereferencing && Context.Project.ExtensionFunctions.ContainsKey(expression.Value))
			{
				var funcType = new GmlType(eGmlType.Function, expression.Value);
				variableStack.Push(new GmlVariable(expression.Value, funcType, SelfContext));
				return funcType;
			}

			bool maybeImplicitArg = isCtxMaybeImplicitArg;

			// Unresolved reads raise GM1013 with quick fixes (plus GM1030 for illegal names
			// outside functions), unresolved members of an enum raise GM1014, and a dereferenced
			// read whose target scope has a local of that name raises GM1050.
			if (IsConditional && !IsDereferencing && !maybeImplicitArg)
			{
				if (Context.Type != ContextType.Function && !LanguageSpec.Spec.IsLegalVariableName(expression.Value))
				{
					Context.RaiseLintMessage(expression.Token, "GM1030", expression.Value);
				}
				Context.RaiseLintMessage(expression.Token, "GM1013", expression.Value, Context.Name);
				RaiseGM1013QuickFixes(expression);
			}
			else if (IsDereferencing && SelfContext.Type == ContextType.Enum)
			{
				Context.RaiseLintMessage(expression.Token, "GM1014", SelfContext.Name, expression.Value);
			}
			else if (IsDereferencing)
			{
				if (!IsAssignment || IsConditional)
				{
					if (SelfContext.Meta.LocalVariables.ContainsKey(expression.Value))
					{
						Context.RaiseLintMessage(expression.Token, "GM1050", expression.Value);
					}
				}
			}

			variable = new GmlVariable(expression.Value, isCtxMaybeImplicitArg ? eGmlType.ArgumentIdentity : eGmlType.Undefined, SelfContext);
			variableStack.Push(variable);

			// If we're not conditional, we're creating a new instance variable out of thin air
			if (IsAssignment && !IsConditional)
			{
				// Dictionary.Add throws on a duplicate key; it is reached only after the lookup in
				// this same table missed.
				InstanceVariables.Add(expression.Value, variable);
			}
			// Otherwise, if we're conditional and not an argument, add a new local variable out of thin air
			else if (IsConditional && isCtxMaybeImplicitArg && !LocalVariables.ContainsKey(expression.Value))
			{
				LocalVariables.Add(expression.Value, variable);
			}

			return variable.Type;
		}

		/// <summary>
		/// Builds an anonymous struct context named anon_struct_line_column, types each member
		/// value as a read and stores it as that context's instance variable, giving method values
		/// the struct as parent context. Returns a Struct type over that context.
		/// </summary>
		public GmlType Visit(StructLiteralExpression expression)
		{
			var anonStructName = $"anon_struct_{expression.Token.Line}_{expression.Token.Column}";

			var anonStruct = new ResourceContext(ContextType.Struct, Context, Context.Container, Context.Project, anonStructName);
			Context.Meta.Intellisense.MarkScope(expression, Context, anonStruct);

			var declIdentBk = currentVarDeclIdent;
			currentVarDeclIdent = null;

			foreach (var def in expression.Definitions)
			{
				// Members missing a key or value are skipped.
				if (def.Key == null || def.Value == null)
				{
					continue;
				}

				conditionalStack++;
				var (defType, _) = AcceptVar(def.Value);
				conditionalStack--;

				var newVar = new GmlVariable(def.Key, defType, anonStruct);
				anonStruct.Meta.InstanceVariables[def.Key] = newVar;

				// HACK HACK HACK
				// add context to method functions
				if (defType.Type == eGmlType.Function && defType.Context != null)
				{
					defType.Context.HACK_SetParentContext(anonStruct);
				}
			}

			currentVarDeclIdent = declIdentBk;

			return new GmlType(eGmlType.Struct, anonStruct);
		}

		/// <summary>
		/// The element type is the first element's type while every element matches it, otherwise
		/// Any; an empty literal gives an Array with a null element. Example: [1, "a"] gives
		/// Array&lt;Any&gt;.
		/// </summary>
		public GmlType Visit(ArrayLiteralExpression expression)
		{
			GmlType accType = null;

			foreach (var def in expression.Expressions)
			{
				var defType = AcceptVarType(def);
				if (accType == null)
				{
					accType = defType;
				}
				else if (accType.Type != eGmlType.Any && accType != defType)
				{
					accType = eGmlType.Any;
				}
			}

			return new GmlType(eGmlType.Array, accType, Context);
		}

		public GmlType Visit(BooleanExpression expression)
		{
			// A boolean literal outside a read position raises GM1016.
			if (!IsConditional)
			{
				Context.RaiseLintMessage(expression.Token, "GM1016");
			}

			return eGmlType.Bool;
		}

		public GmlType Visit(NumberExpression expression)
		{
			// A number literal outside a read position raises GM1025.
			if (!IsConditional)
			{
				Context.RaiseLintMessage(expression.Token, "GM1025");
			}

			return eGmlType.Real;
		}

		public GmlType Visit(StringExpression expression)
		{
			// A string literal outside a read position raises GM1027.
			if (!IsConditional)
			{
				Context.RaiseLintMessage(expression.Token, "GM1027");
			}

			return eGmlType.String;
		}

		/// <summary>
		/// Raises the new counter while the constructor call is visited, so Visit(CallExpression)
		/// types the result as a struct.
		/// </summary>
		public GmlType Visit(NewExpression expression)
		{
			newStack++;
			var type = expression.FunctionExpression.Accept(this);
			newStack--;
			return type;
		}

		public GmlType Visit(EndOfScriptExpression expression)
		{
			return eGmlType.Unset;
		}

		/// <summary>
		/// Root visit for scripts, events and room instance code: sets up self and other, seeds
		/// instance variables, visits every top-level statement, then validates the parameter list
		/// and macros.
		/// </summary>
		public GmlType Visit(ScriptExpression expression)
		{
			variableStack.Clear();
			contextStack.Clear();

			// Collision events push the collision object first, so it becomes OtherContext once
			// self is pushed.
			if (Context.Container is GMEvent {eventType: 4, collisionObjectId: { } } collisionEvent &&
				Context.Project.Contexts.TryGetObject(collisionEvent.collisionObjectId, out var collisionObject))
			{
				contextStack.Push(collisionObject);
			}

			// Self is the instance's object for room instance code (this context when that object
			// has none), the owning object for events, the global context for scripts and this
			// context otherwise.
			if (Context.Container is GMRInstance { ObjectResource: { } } roomInstance)
			{
				if (Context.Project.Contexts.TryGetObject(roomInstance.ObjectResource, out var instanceObject))
				{
					contextStack.Push(instanceObject);
				}
				else
				{
					contextStack.Push(Context);
				}
			}
			else if (Context.Container is GMEvent && Context.Project.Contexts.TryGetObjectFromEvent(Context, out var objCtx))
			{
				contextStack.Push(objCtx);
			}
			else if (Context.Type == ContextType.Script)
			{
				// dirty hack
				contextStack.Push(Context.Project.Global);
			}
			else
			{
				contextStack.Push(Context);
			}
			
			if (SelfContext == null) Debugger.Break();

			// Object variable definitions are seeded as instance variables for the type-0 (create)
			// event, for other events of objects lacking one, and for room instance code.
			ResourceContext objClass = null;
			// HACK hack hack - make VarTypes useful everywhere ROUND 2
			if (Context.Container is GMEvent { eventType: 0 })
			{
				Context.Project.Contexts.TryGetObject(((GMEvent)Context.Container).parent, out objClass);
			}
			else if (Context.Container is GMEvent)
			{
				if (!Context.Project.Contexts.TryGetEvent(((GMEvent)Context.Container).parent, 0, out _))
				{
					Context.Project.Contexts.TryGetObject(((GMEvent)Context.Container).parent, out objClass);
				}
			}
			else if (Context.Container is GMRInstance gInst)
			{
				Context.Project.Contexts.TryGetObject(gInst.ObjectResource, out objClass);
			}

			var gMObject = (GMObject)(objClass?.Container);
			// Walks the object and then each parent object, typing every named property by its
			// kind.
			while (gMObject != null)
			{
				for (var i = 0; i < gMObject.properties.Count; i++)
				{
					var prop = gMObject.properties[i];
					if (!string.IsNullOrWhiteSpace(prop.varName))
					{
						GmlType propType;
						if (prop.varType == eObjectPropertyType.Integer || prop.varType == eObjectPropertyType.Real)
						{
							propType = eGmlType.Real;
						}
						else if (prop.varType == eObjectPropertyType.String)
						{
							propType = eGmlType.String;
						}
						else if (prop.varType == eObjectPropertyType.Boolean)
						{
							propType = eGmlType.Bool;
						}
						else if (prop.varType == eObjectPropertyType.Resource && prop.filters.Count==1)
						{
							propType = new GmlType(eGmlType.Asset, prop.filters[0]);
						}
						else if (prop.varType == eObjectPropertyType.List)
						{
							propType = eGmlType.Array;
						}
						else if (prop.varType == eObjectPropertyType.Color)
						{
							propType = GmlType.ColorConstant;
						}
						else
						{
							propType = eGmlType.Undefined;
						}

						// Properties of other kinds that have a value are typed by resolving the
						// value as an identifier; the raised call counter keeps this synthetic
						// identifier from raising GM1022.
						if (propType == eGmlType.Undefined && !string.IsNullOrWhiteSpace(prop.value))
						{
							functionCallStack++;
							var expr = new IdentifierExpression(new Token(TokenType.Identifier, prop.value, "", Context.Container, -1, 0, -1000));
							propType = AcceptVarType(expr);
							functionCallStack--;
						}

						var vVal = new GmlVariable(prop.varName, propType, objClass);
						objClass.Meta.InstanceVariables[prop.varName] = vVal;
					}
				}

				gMObject = gMObject.parentObjectId;
			}
			
			// Non-create events of an object with no create event copy the instance variables of
			// the nearest ancestor that has one, overwriting same-named entries.
			if (Context.Container is GMEvent ccev && ccev.eventType != 0)
			{
				// add variables from the create event of the nearest parent that has one

				if (!Context.Project.Contexts.TryGetEvent(ccev.parent, 0, out _) && Context.Project.Contexts.TryGetObject(ccev.parent, out objClass))
				{
					var parentObj = ((GMObject)objClass.Container).parentObjectId;
					while (parentObj != null)
					{
						if (Context.Project.Contexts.TryGetObject(parentObj, out var parentObjCtx))
						{
							if (Context.Project.Contexts.TryGetEvent(parentObjCtx.Container, 0, out _))
							{
								foreach (var variable in parentObjCtx.Meta.InstanceVariables.Values)
								{
									InstanceVariables[variable.Identifier] = new GmlVariable(variable);
								}
								break;
							}
						}

						parentObj = parentObj.parentObjectId;
					}
				}
			}

			Context.Meta.Intellisense.MarkScope(expression, Context, SelfContext, OtherContext);

			// Statements are visited in order, so types inferred by earlier statements are what
			// later statements see.
			for (var i = 0; i < expression.Expressions.Count; i++)
			{
				AcceptVarType(expression.Expressions[i]);
			}

			Context.Meta.ValidateParameterList();
			Context.Meta.ValidateMacros();

			return null;
		}

		/// <summary>
		/// As the root of the compiled context it compiles the function itself: scope, parameters,
		/// base constructor call and body. Otherwise it is a function literal inside other code,
		/// and only looks up the function context it was registered as and returns its Function
		/// type.
		/// </summary>
		public GmlType Visit(FunctionExpression expression)
		{
			// handle function constructors
			if (ReferenceEquals(Context.RootExpression, expression))
			{
				variableStack.Clear();
				contextStack.Clear();

				// Self becomes the nearest enclosing object or constructor, found by climbing
				// parent contexts with events replaced by their object; the climb stops at the
				// last context with no parent.
				CallingContext = Context.CallingContext;

				var newCtx = Context;
				while (newCtx != null)
				{
					var parent = newCtx.ParentContext;
					if (newCtx.Type is ContextType.Object || (newCtx.Type == ContextType.Function && newCtx.Meta.IsConstructor) || parent == null)
					{
						break;
					}

					ResourceContext eventObject;
					if (newCtx.Type == ContextType.Event && Context.Project.Contexts.TryGetObjectFromEvent(newCtx, out eventObject))
					{
						newCtx = eventObject;
					}
					else
					{

						newCtx = parent;
					}
				}

				contextStack.Push(newCtx);

				Context.ParentContext.Meta.Intellisense.MarkScope(expression, Context, SelfContext);

				// A default value's type is used when the documented type is only
				// ArgumentIdentity, otherwise the documented single type or Any; enum struct types
				// become Real, and any default marks the parameter optional. Example: `n = 0` with
				// n documented as ArgumentIdentity types n as Real.
				for (var i=0; i<expression.Parameters.Count; ++i)
				{
					var param = expression.Parameters[i];
					var paramMeta = Context.Meta.Parameters.ElementAtOrDefault(i);

					conditionalStack++;
					var initType = AcceptVarType(param.Initializer);
					conditionalStack--;
					
					// just use a dummy.
					// unsure if better to report an error.
					if (paramMeta != null)
					{
						var t = initType != null && initType != eGmlType.Undefined && paramMeta.Type.IsOnly(eGmlType.ArgumentIdentity) ? initType : paramMeta.Type.AsSingleOrDefault(eGmlType.Any);
						if (t != null && t.Type == eGmlType.Struct)
						{
							if (t.Context?.Type == ContextType.Enum)
							{
								t = eGmlType.Real;
							}
						}

						paramMeta.Local.Type = t;

						if (param.Initializer != null)
						{
							paramMeta.IsOptional = true;
						}
					}
				}

				// The base constructor is resolved with the parent scope pushed as self (the
				// owning object for type-0 events). A constructor naming itself as base raises
				// GM1057, and a base that isn't a known function raises GM1054.
				if (expression.Base != null)
				{
					GmlType funcType;
					if (SelfContext.ParentContext != null)
					{
						functionCallStack++;
						var ctx = SelfContext.ParentContext;
						if ((ctx.Container as GMEvent)?.eventType == 0 && Context.Project.Contexts.TryGetObjectFromEvent(ctx, out var objCtx))
						{
							contextStack.Push(objCtx);
						}
						else
						{
							contextStack.Push(ctx);
						}
						funcType = AcceptVarType(expression.Base.FunctionExpression);
						contextStack.Pop();
						functionCallStack--;
					}
					else
					{
						funcType = null;
					}

					var funcCtx = funcType?.Context;
					if (expression.FunctionName == expression.Base.Function)
					{
						Context.RaiseLintMessage(expression.Base.FunctionToken, "GM1057", expression.Base.Function);
					}
					else
					{
						// no dereferenced id workie
						if (funcType?.Type != eGmlType.Function || funcCtx == null)
						{
							Context.RaiseLintMessage(expression.Base.FunctionToken, "GM1054", expression.Base.Function);
						}
						else
						{
							var cMeta = funcCtx.Meta;

							if (cMeta.Documentation.Deprecated)
							{
								Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1017", expression.Base.Function);
							}
							
							// Checks the base call's argument count as Visit(CallExpression) does,
							// then copies the base's instance and static variables into this scope
							// before typing the arguments.
							var expectedArgTypes = new GmlCompositeType[cMeta.Parameters.Count];
							var minParamCount = 0;
							var maxParamCount = cMeta.Parameters.Count;
							
							for (var i=0; i < cMeta.Parameters.Count; ++i)
							{
								var argMeta = cMeta.Parameters[i];
								expectedArgTypes[i] = argMeta.Type;

								if (minParamCount != -1)
								{
									if (argMeta.IsVarArg)
									{
										minParamCount = -1;
										maxParamCount = -1;
									}
									else if (argMeta.Initializer == null && !argMeta.IsOptional)
									{
										minParamCount++;
									}
								}
							}

							if (maxParamCount != -1 && expression.Base.Arguments.Count > maxParamCount)
							{
								Context.RaiseLintMessage(expression.Base.StartToken, expression.Base.EndToken, "GM1019", expression.Base.Function, maxParamCount, expression.Base.Arguments.Count);
							}
							else if (minParamCount != -1 && expression.Base.Arguments.Count < minParamCount)
							{
								Context.RaiseLintMessage(expression.Base.StartToken, expression.Base.EndToken, "GM1020", expression.Base.Function, minParamCount, expression.Base.Arguments.Count);
							}

							foreach (var iv in funcCtx.Meta.InstanceVariables.Values)
							{
								InstanceVariables[iv.Identifier] = new GmlVariable(iv);
							}

							foreach (var iv in funcCtx.Meta.StaticVariables.Values)
							{
								StaticVariables[iv.Identifier] = new GmlVariable(iv);
							}

							functionCallStack++;
							conditionalStack++;

							for (var i = 0; i < expression.Base.Arguments.Count; i++)
							{
								var currArg = expression.Base.Arguments[i];
								var expectedType = i < expectedArgTypes.Length ? expectedArgTypes[i] : null;

								if (expectedType == null && maxParamCount == -1)
								{
									expectedType = eGmlType.ArgumentIdentity;
								}

								var argT = AcceptVarType(currArg);

								if (variableStack.Count > 0)
								{
									variableStack.Pop();
								}

								// Base arguments are checked with isUndefinable set, so Undefined
								// arguments never mismatch.
								ValidateLegalParameterArgumentTypesMatch(expectedType, argT, currArg, true);
							}
							conditionalStack--;
							functionCallStack--;
						}
					}
				}

				AcceptVarType(expression.Body);

				Context.Meta.ValidateParameterList();
				Context.Meta.ValidateMacros();

				// no need to do any special returns, since its "root" anyway.
				return null;
			}
			else
			{
				// The literal is looked up under its registered name: Ctx$$name inside a function,
				// Object_EventShortName$$name inside an event, otherwise the bare name, where name
				// is the var or assignment target when set. Example: `var f = function() {}` in a
				// function context named g looks up g$$f.
				string refer;
				if (Context.Type == ContextType.Function)
				{
					refer = Context.Name + "$$";
					refer += (currentVarDeclIdent ?? expression.FunctionName);
				}
				else if (Context.Type == ContextType.Event && Context.Project.Contexts.TryGetObjectFromEvent(Context, out var objCtx))
				{
					refer = objCtx.Name + "_" + EventNames.GetShortName((GMEvent)Context.Container, out _, out _) + "$$";
					refer += (currentVarDeclIdent ?? expression.FunctionName);
				}
				else
				{
					refer = currentVarDeclIdent ?? expression.FunctionName;
				}

				// Without a registered context it returns a plain Function type.
				if (!Context.Project.Contexts.TryGetFunction(refer, out var funCtx))
				{
					Debugger.Break();
					return new GmlType(eGmlType.Function);
				}

				// In a script, a named function registered under a different parent raises GM1064.
				if (!ReferenceEquals(funCtx.ParentContext, Context) && !funCtx.Meta.IsAnonymous && Context.Type == ContextType.Script)
				{
					Context.RaiseLintMessage(expression.Identifier ?? expression.FunctionToken, "GM1064", refer, funCtx.ParentContext.Name);
				}

				// Named declarations inside functions and events also become instance variables
				// holding the function, unless one of that name exists.
				if (!expression.IsAnonymous)
				{
					if (Context.Type == ContextType.Function || Context.Type == ContextType.Event)
					{
						if (!InstanceVariables.ContainsKey(expression.FunctionName))
						{
							InstanceVariables.Add(expression.FunctionName, new GmlVariable(expression.FunctionName, new GmlType(eGmlType.Function, funCtx), Context) { Token = expression.Identifier });
						}
					}
				}
				
				Context.Meta.Intellisense.MarkScope(expression, funCtx, SelfContext);
				return new GmlType(eGmlType.Function, funCtx);
			}
		}

		public GmlType Visit(DeleteExpression expression)
		{
			conditionalStack++;
			var (delType, delVar) = AcceptVar(expression.Expression);
			conditionalStack--;

			// The operand must be a real variable, not a call result, typed Struct or Any;
			// anything else raises GM1052.
			if (delVar == null || delVar.Identifier == "$$return_value$$")
			{
				Context.RaiseLintMessage(expression.Token, "GM1052");
			}
			else if (delType == null || (delType.Type != eGmlType.Struct && delType.Type != eGmlType.Any))
			{
				Context.RaiseLintMessage(expression.Token, "GM1052");
			}

			return null;
		}

		public GmlType Visit(TryCatchFinallyExpression expression)
		{
			AcceptVarType(expression.Try);

			if (expression.Catch != null)
			{
				if (expression.CatchCapture != null)
				{
					var structType = GmlType.ExceptionStruct;

					// The catch variable is a local of this context typed as the exception struct,
					// replacing any earlier local of that name.
					LocalVariables[expression.CatchCapture] = new GmlVariable(expression.CatchCapture, structType, LocalContext);
				}

				AcceptVarType(expression.Catch);
			}

			AcceptVarType(expression.Finally);
			return null;
		}

		public GmlType Visit(ThrowExpression expression)
		{
			// The thrown value is visited as a read, so unknown names in it are linted.
			conditionalStack++;
			AcceptVarType(expression.Expression);
			conditionalStack--;
			return null;
		}

		public GmlType Visit(BreakExpression expression)
		{
			// break and continue are legal inside loops, switch branch bodies and with bodies,
			// which all raise the loop counter.
			if (!InLoopStatement)
			{
				Context.RaiseLintMessage(expression.Token, "GM1000");
			}

			return null;
		}

		public GmlType Visit(ContinueExpression expression)
		{
			if (!InLoopStatement)
			{
				Context.RaiseLintMessage(expression.Token, "GM1001");
			}

			return null;
		}

		public GmlType Visit(DoUntilExpression expression)
		{
			// The body is visited before the condition, and the condition is not narrowed. An
			// untyped condition variable becomes Bool; one that can't convert implicitly raises
			// the lint and becomes Any.
			loopStack++;
			AcceptVarType(expression.Body);
			loopStack--;

			conditionalStack++;
			var (condType, condVar) = AcceptVar(expression.Conditional);
			conditionalStack--;

			if (condType != eGmlType.Bool)
			{
				if (condType == eGmlType.ArgumentIdentity)
				{
					if (condVar != null)
					{
						condVar.Type = eGmlType.Bool;
					}
				}
				else if (GmlType.TryGetLintMessageForImplicitBoolCast(condType, out var lintMessage, out var lintMessageArgs))
				{
					Context.RaiseLintMessage(expression.Conditional.StartToken, expression.Conditional.EndToken, lintMessage, lintMessageArgs);
					if (condVar != null)
					{
						condVar.Type = eGmlType.Any;
					}
				}
			}

			return null;
		}


		public GmlType Visit(ExitExpression expression)
		{
			return null;
		}

		public GmlType Visit(ForExpression expression)
		{
			// The initializer runs outside the loop counter, so break in it is linted; narrowing
			// from the condition covers both the body and the step statement.
			AcceptVarType(expression.Initializer);

			conditionalStack++;
			var narrowBackup = PushNarrowingScope();
			var (condType, condVar) = AcceptVar(expression.Conditional, true);
			// PopNarrowingScope only clears the field; narrowBackup keeps the collected narrows
			// for the commit and reset calls below.
			PopNarrowingScope();
			conditionalStack--;

			if (expression.Conditional != null && condType != eGmlType.Bool)
			{
				if (condType == eGmlType.ArgumentIdentity)
				{
					if (condVar != null)
					{
						condVar.Type = eGmlType.Bool;
					}
				}
				else if (GmlType.TryGetLintMessageForImplicitBoolCast(condType, out var lintMessage, out var lintMessageArgs))
				{
					Context.RaiseLintMessage(expression.Conditional.StartToken, expression.Conditional.EndToken, lintMessage, lintMessageArgs);
					if (condVar != null)
					{
						condVar.Type = eGmlType.Any;
					}
				}
			}

			loopStack++;
			CommitNarrowingScope(narrowBackup, expression.Body, expression.Statement);
			AcceptVarType(expression.Body);
			AcceptVarType(expression.Statement);
			ResetNarrowingScope(narrowBackup);
			loopStack--;

			return null;
		}

		/// <summary>
		/// The then branch sees committed narrows and the else branch the inverted ones; each reset
		/// restores the original variable types and pops any pushed self and other before the next
		/// branch.
		/// </summary>
		public GmlType Visit(IfExpression expression)
		{
			conditionalStack++;
			var narrowBackup = PushNarrowingScope();
			var (condType, condVar) = AcceptVar(expression.Conditional, true);
			PopNarrowingScope();
			conditionalStack--;

			if (GmlType.TryGetLintMessageForImplicitBoolCast(condType, out var lintMessage, out var lintMessageArgs))
			{
				Context.RaiseLintMessage(expression.Conditional.StartToken, expression.Conditional.EndToken, lintMessage, lintMessageArgs);
			}

			// suppress problems with optional parameters where if conditional was `if (param)` (unset)
			// or `if (param = value)` (identifier)
			if (condVar != null && condType == eGmlType.Unset)
			{
				condVar.Type = eGmlType.Any;
			}

			CommitNarrowingScope(narrowBackup, expression.Then);
			AcceptVarType(expression.Then);
			ResetNarrowingScope(narrowBackup);

			CommitNarrowingScopeInverse(narrowBackup, expression.Else);
			AcceptVarType(expression.Else);
			ResetNarrowingScope(narrowBackup);

			return null;
		}

		/// <summary>
		/// The count must be Real: an untyped count variable becomes Real, and other non-Any types
		/// raise GM1041 and become Any.
		/// </summary>
		public GmlType Visit(RepeatExpression expression)
		{
			conditionalStack++;
			var narrowBackup = PushNarrowingScope();
			var (condType, condVar) = AcceptVar(expression.Conditional, true);
			PopNarrowingScope();
			conditionalStack--;

			if (condType != eGmlType.Real)
			{
				if (condType == eGmlType.ArgumentIdentity)
				{
					if (condVar != null)
					{
						condVar.Type = eGmlType.Real;
					}
				}
				else if (condType != eGmlType.Any)
				{
					Context.RaiseLintMessage(expression.Conditional.StartToken, expression.Conditional.EndToken, "GM1041", eGmlType.Real, condType);
					if (condVar != null)
					{
						condVar.Type = eGmlType.Any;
					}
				}
			}

			loopStack++;
			CommitNarrowingScope(narrowBackup, expression.Body);
			AcceptVarType(expression.Body);
			ResetNarrowingScope(narrowBackup);
			loopStack--;

			return null;
		}

		/// <summary>
		/// The first return sets the return type when the documentation names at most one type. A
		/// later differing return is tested by index promotion against each documented type, and
		/// raises GM1045 when none promotes and, for a single type, neither side is Any. Example:
		/// `return 1;` then `return "x";` with no documentation raises GM1045.
		/// </summary>
		public GmlType Visit(ReturnExpression expression)
		{
			conditionalStack++;
			var returnType = AcceptVarType(expression.Body) ?? eGmlType.Undefined;
			conditionalStack--;

			var ot = Context.Meta.Documentation.ReturnType.Type;
			var multiReturn = ot.Count > 1;
			if (!multiReturn && (Context.Meta.ReturnType == eGmlType.Undefined || Context.Meta.ReturnType == eGmlType.ArgumentIdentity))
			{
				Context.Meta.ReturnType = returnType;
			}
			else if (Context.Meta.ReturnType != returnType)
			{
				bool promoted = false;

				for (var i=0; !promoted && i<ot.Count; ++i)
				{
					if (GmlType.GetPromotedIndexType(returnType, ot[i], expression.Body) != null)
					{
						promoted = true;
					}
				}

				// A documented return of Unset raises GM1035 on any differing return and widens
				// the return type to Any.
				if (ot.AsSingleOrDefault(eGmlType.Any) == eGmlType.Unset)
				{
					Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1035");
					Context.Meta.ReturnType = eGmlType.Any;
				}
				else if (!promoted)
				{
					if ((multiReturn && !ot.Any(returnType)) || (!multiReturn && returnType != eGmlType.Any && Context.Meta.ReturnType != eGmlType.Any))
					{
						Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1045", returnType, Context.Meta.ReturnType);
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Case values are visited as reads, and default labels have none; each branch body raises
		/// the loop counter so break is legal there.
		/// </summary>
		public GmlType Visit(SwitchExpression expression)
		{
			conditionalStack++;
			AcceptVarType(expression.Conditional);
			conditionalStack--;

			for (int i = 0; i < expression.Branches.Count; i++)
			{
				var branch = expression.Branches[i];
				for (int j = 0; j < branch.Conditionals.Count; j++)
				{
					var condition = branch.Conditionals[j];

					if (condition.CaseToken.Type != TokenType.Default)
					{
						conditionalStack++;
						AcceptVarType(condition.Expression);
						conditionalStack--;
					}
				}

				loopStack++;
				AcceptVarType(branch.Body);
				loopStack--;
			}


			return null;
		}

		/// <summary>
		/// Declarations go to the global variables for globalvar, self's static table for static,
		/// otherwise this context's locals; each entry is replaced, typed by its initializer or
		/// Unset without one.
		/// </summary>
		public GmlType Visit(VarExpression expression)
		{
			HashSet<string> ignores;
			Dictionary<string, GmlVariable> target;
			if (expression.Type == VarExpression.VarDeclType.Global)
			{
				ignores = Context.Project.Global.Meta.Documentation.IgnoredVariables;
				target = Context.Project.Global.Meta.LocalVariables;
			}
			else if (expression.Type == VarExpression.VarDeclType.Static)
			{
				ignores = Context.Meta.Documentation.IgnoredVariables;
				target = StaticVariables;
			}
			else
			{
				ignores = Context.Meta.Documentation.IgnoredVariables;
				target = LocalVariables;
			}

			// A documentation ignore marker before the keyword adds every declared name to the
			// matching ignore list; otherwise ignores is null and nothing is added.
			if (!JsDocParser.IsVariableIgnored(expression.Token.Whitespace))
			{
				// Not an ignore
				ignores = null;
			}

			assignmentStack++;
			for (int i = 0; i < expression.Declarations.Count; i++)
			{
				var declaration = expression.Declarations[i];

				if (declaration.Name == null)
				{
					continue;
				}

				// If the name is a well-known innate variable, output an error
				if (!LanguageSpec.Spec.IsLegalVariableName(declaration.Name))
				{
					Context.RaiseLintMessage(declaration.Token, declaration.EndToken, "GM1030", declaration.Name);
				}

				GmlType init;
				if (declaration.Initializer != null)
				{
					// A function initializer is registered under the declared name; the name is
					// cleared after each declaration.
					if (declaration.Initializer is FunctionExpression)
					{
						currentVarDeclIdent = declaration.Name;
					}
					
					if (expression.Type == VarExpression.VarDeclType.Global)
					{
						Context.RaiseLintMessage(expression.Token, "GM1002");
					}
					conditionalStack++;
					init = AcceptVarType(declaration.Initializer);
					conditionalStack--;
				}
				else
				{
					init = eGmlType.Unset;
				}

				if (expression.Type == VarExpression.VarDeclType.Global)
				{
					Context.Meta.AddGlobal(declaration.Name);
				}
				
				// The variable's context is this context even when it is stored in the static or
				// global table.
				target[declaration.Name] = new GmlVariable(declaration.Name, init, LocalContext) { Token = declaration.Token };
				ignores?.Add(declaration.Name);

				currentVarDeclIdent = null;
			}
			assignmentStack--;

			return null;
		}

		public GmlType Visit(WhileExpression expression)
		{
			conditionalStack++;
			var narrowBackup = PushNarrowingScope();
			var (condType, condVar) = AcceptVar(expression.Conditional, true);
			PopNarrowingScope();
			conditionalStack--;

			if (expression.Conditional != null && condType != eGmlType.Bool)
			{
				if (condType == eGmlType.ArgumentIdentity)
				{
					if (condVar != null)
					{
						condVar.Type = eGmlType.Bool;
					}
				}
				else if (GmlType.TryGetLintMessageForImplicitBoolCast(condType, out var lintMessage, out var lintMessageArgs))
				{
					Context.RaiseLintMessage(expression.Conditional.StartToken, expression.Conditional.EndToken, lintMessage, lintMessageArgs);
					if (condVar != null)
					{
						condVar.Type = eGmlType.Any;
					}
				}
			}

			loopStack++;
			CommitNarrowingScope(narrowBackup, expression.Body);
			AcceptVarType(expression.Body);
			ResetNarrowingScope(narrowBackup);
			loopStack--;

			return null;
		}

		/// <summary>
		/// The target's context becomes self for the body, and the previous self becomes other;
		/// unknown targets get a fresh anonymous object or struct context. Targets that aren't
		/// struct, id, Any, asset, ArgumentIdentity or the all constant raise GM1049.
		/// </summary>
		public GmlType Visit(WithExpression expression)
		{
			conditionalStack++;
			var (instType, instVar) = AcceptVar(expression.Capture);
			conditionalStack--;

			var targetType = instType ?? instVar?.Type;
			var isDontKnow = targetType.Type == eGmlType.Struct ||
							 targetType.Type == eGmlType.Id ||
							 targetType.Type == eGmlType.Any || 
							 targetType.Type == eGmlType.Asset ||
							 targetType.Type == eGmlType.ArgumentIdentity ||
							 targetType == GmlType.AllConstant;
							
			if (!isDontKnow)
			{
				Context.RaiseLintMessage(expression.Capture.StartToken, expression.Capture.EndToken, "GM1049");
			}

			// Allow for completion in the body of the 'with' statement, while making
			// sure the base 'with' argument can properly complete only within the
			// outer context
			if (targetType?.Context != null)
			{
				contextStack.Push(targetType.Context);
			}
			else if (targetType == GmlType.Instance)
			{
				contextStack.Push(new ResourceContext(ContextType.Object, null, Context.Project, "$$anon_object$$"));
			}
			else if (targetType?.Type == eGmlType.Struct)
			{
				contextStack.Push(new ResourceContext(ContextType.Struct, Context, Context.Container, Context.Project, $"anon_struct_{expression.Token.Line}_{expression.Token.Column}"));
			}
			else
			{
				contextStack.Push(new ResourceContext(ContextType.Object, null, Context.Project, "$$anon_object$$"));
			}

			Context.Meta.Intellisense.MarkScope(expression.Body, Context, SelfContext, OtherContext);

			// The loop counter lets break and continue appear in the body; the with counter makes
			// unresolved names possible implicit arguments.
			loopStack++;
			withStack++;

			AcceptVarType(expression.Body);

			withStack--;
			loopStack--;
			contextStack.Pop();

			return null;
		}
		
		/// <summary>
		/// Narrows like an if statement and returns the then branch's type.
		/// </summary>
		public GmlType Visit(TernaryExpression expression)
		{
			conditionalStack++;
			var narrowBackup = PushNarrowingScope();
			var (cType, cVar) = AcceptVar(expression.Conditional, true);
			PopNarrowingScope();
			conditionalStack--;

			if (cType != eGmlType.Bool)
			{
				if (cType == eGmlType.ArgumentIdentity)
				{
					if (cVar != null)
					{
						cVar.Type = eGmlType.Bool;
					}
				}
				else if (GmlType.TryGetLintMessageForImplicitBoolCast(cType, out var lintMessage, out var lintMessageArgs))
				{
					Context.RaiseLintMessage(expression.Conditional.StartToken, expression.Conditional.EndToken, lintMessage, lintMessageArgs);
					if (cVar != null)
					{
						cVar.Type = eGmlType.Any;
					}
				}
			}

			CommitNarrowingScope(narrowBackup, expression.Then);
			var vt = AcceptVarType(expression.Then);
			ResetNarrowingScope(narrowBackup);
			
			CommitNarrowingScopeInverse(narrowBackup, expression.Else);
			var vf = AcceptVarType(expression.Else);
			ResetNarrowingScope(narrowBackup);

			// Branch types that aren't comparable at runtime raise GM1063.
			if (!GmlType.IsLegallyComparableAtRuntime(TokenType.Identifier, vt, vf))
			{
				Context.RaiseLintMessage(expression.StartToken, expression.EndToken, "GM1063", vt, vf);
			}

			return vt;
		}


		public GmlType Visit(EnumExpression expression)
		{
			// Only marks the enum's scope for intellisense; members are not typed here.
			if (expression.Name != null && Context.Project.Enums.TryGetValue(expression.Name, out var enumContext))
			{
				Context.Meta.Intellisense.MarkScope(expression, enumContext, enumContext);
			}

			return null;
		}

		public GmlType Visit(EmptyExpression expression)
		{
			// An empty expression raises GM1033 and yields Undefined.
			Context.RaiseLintMessage(expression.Token, "GM1033");
			return eGmlType.Undefined;
		}

		public GmlType Visit(BlockExpression expression)
		{
			// Visits statements in order, discarding their types.
			for (var i = 0; i < expression.Expressions.Count; i++)
			{
				AcceptVarType(expression.Expressions[i]);
			}

			return null;
		}

		public GmlType Visit(MacroExpression expression)
		{
			return null;
		}


		#region Type Narrowing
		/// <summary>
		/// Replaces the current scope with a fresh one and returns it; callers keep the returned
		/// object because PopNarrowingScope only nulls the field.
		/// </summary>
		private NarrowingScope PushNarrowingScope()
		{
			var scope = new NarrowingScope(this);
			narrowingScope = scope;
			return scope;
		}

		private void PopNarrowingScope()
		{
			narrowingScope = null;
		}

		/// <summary>
		/// Applies a scope to branch blocks. For the then side a narrowed self or other pushes
		/// other and then self, marks the blocks' intellisense scope and sets selfCommitted. Each
		/// uncommitted narrow whose inverted flag equals inverse is swapped in when it changes the
		/// type kind or carries a specifier or element type.
		/// </summary>
		private void CommitNarrowingScopeExt(NarrowingScope scope, bool inverse, params Expression[] blocks)
		{
			if (!scope.selfCommitted && !inverse)
			{
				var narrowedSelf = scope.narrowSelf?.Context;
				var narrowedOther = scope.narrowOther?.Context;

				if (narrowedSelf != null || narrowedOther != null)
				{
					contextStack.Push(narrowedOther ?? OtherContext);
					contextStack.Push(narrowedSelf ?? SelfContext);

					for (var i=0; i<blocks.Length; ++i)
					{
						var block = blocks[i];
						Context.Meta.Intellisense.MarkScope(block, Context, SelfContext, OtherContext);
					}

					scope.selfCommitted = true;
				}
			}

			// Example: x typed Any with a narrow to String; after the commit x.Type is String and
			// the narrow holds Any until ResetNarrowingScope swaps it back.
			for (var i = 0; i < scope.narrows.Count; i++)
			{
				var narrow = scope.narrows[i];
				if (narrow.committed || narrow.inverted != inverse)
				{
					continue;
				}

				var oldVariableType = narrow.gmlVar.Type;
				var newVariableType = narrow.gmlType;
				
				if (oldVariableType.Type != newVariableType.Type
					|| newVariableType.Specifier != null
					|| newVariableType.ElementType != null)
				{
					narrow.gmlVar.Type = newVariableType;
					narrow.gmlType = oldVariableType;
					narrow.committed = true;
				}
			}
		}

		private void CommitNarrowingScope(NarrowingScope scope, params Expression[] blocks)
		{
			CommitNarrowingScopeExt(scope, false, blocks);
		}

		private void CommitNarrowingScopeInverse(NarrowingScope scope, params Expression[] blocks)
		{
			CommitNarrowingScopeExt(scope, true, blocks);
		}

		/// <summary>
		/// Undoes a commit: pops the two contexts if they were pushed and restores each committed
		/// variable type. It must run before the next branch's commit, otherwise that branch skips
		/// the still-committed narrows and sees this branch's types.
		/// </summary>
		private void ResetNarrowingScope(NarrowingScope scope)
		{
			if (scope.selfCommitted)
			{
				contextStack.Pop();
				contextStack.Pop();
				scope.selfCommitted = false;
			}

			foreach (var replacement in scope.narrows)
			{
				if (replacement.committed)
				{
					replacement.gmlVar.Type = replacement.gmlType;
					replacement.committed = false;
				}
			}
		}
		#endregion

		
		/// <summary>
		/// Wraps rhsType in one Array level per index, walking left through chained indexing.
		/// Example: `a[i][j]` or `a[i, j]` with a Real right side gives
		/// Array&lt;Array&lt;Real&gt;&gt;; a non-indexing expression gives null.
		/// </summary>
		private GmlType ExpandArrayExpressionType(Expression expr, GmlType rhsType)
		{
			if (expr is not ArrayExpression indexerInits)
			{
				return null;
			}

			var expandedLhs = rhsType;
			while (true)
			{
				if (indexerInits.IndexX != null)
				{
					expandedLhs = new GmlType(eGmlType.Array, expandedLhs, Context);
				}
				
				if (indexerInits.IndexY != null)
				{
					expandedLhs = new GmlType(eGmlType.Array, expandedLhs, Context);
				}
				
				if (indexerInits.Left is not ArrayExpression indexerTerm)
				{
					break;
				}

				indexerInits = indexerTerm;
			}

			return expandedLhs;
		}
		
		/// <summary>
		/// True for accessor and bracket indexing expressions.
		/// </summary>
		private static bool IsCollectionOperation(Expression expr)
		{
			return expr is AccessorExpression or ArrayExpression;
		}

		/// <summary>
		/// Maps an indexing expression to its collection kind; struct accessors and other nodes
		/// give null.
		/// </summary>
		private static GmlType GetTypeForCollectionExpression(Expression expr)
		{
			switch (expr)
			{
				case ArrayExpression:
					return eGmlType.Array;
				case AccessorExpression accessor:
					switch (accessor.Type)
					{
						case TokenType.AccessorArray: return eGmlType.Array;
						case TokenType.AccessorList: return GmlType.DsList;
						case TokenType.AccessorMap: return GmlType.DsMap;
						case TokenType.AccessorGrid: return GmlType.DsGrid;
					}
					break;
			}

			return null;
		}


		/// <summary>
		/// Flags the last parameter with this name as maybe optional; a name matching no parameter
		/// changes nothing.
		/// </summary>
		private void MarkParameterIgnored(string ident)
		{
			for (var i = Context.Meta.Parameters.Count - 1; i >= 0; --i)
			{
				var param = Context.Meta.Parameters[i];
				if (param.Name == ident)
				{
					param.MaybeOptional = true;
					break;
				}
			}
		}
		
		/// <summary>
		/// Visits expr and returns its type plus the variable it pushed, or null when the stack
		/// didn't grow. Narrowing is off inside expr unless allowNarrowing is set, and the previous
		/// scope is restored afterwards, so only condition roots and &amp;&amp; operands see it. A
		/// null expr gives (null, null).
		/// </summary>
		[DebuggerStepThrough]
		private (GmlType Type, GmlVariable Variable) AcceptVar(Expression expr, bool allowNarrowing = false)
		{
			if (expr == null)
			{
				return (null, null);
			}

			// keep the type guarantee for what's behind short circuit.
			var oldscope = narrowingScope;
			if (!allowNarrowing)
			{
				narrowingScope = null;
			}

			var stackSize = variableStack.Count;

			var type = expr.Accept(this);
			var variable = variableStack.Count > 0 && variableStack.Count != stackSize ? variableStack.Pop() : null;

			// restore narrowing scope stuff for remaining expressions in a group
			narrowingScope = oldscope;
			
			return (type, variable);
		}

		/// <summary>
		/// Same as AcceptVar but discards the pushed variable, for callers that only need the type,
		/// so the stack doesn't keep growing.
		/// </summary>
		[DebuggerStepThrough]
		private GmlType AcceptVarType(Expression expr, bool allowNarrowing = false)
		{
			if (expr == null)
			{
				return null;
			}

			// keep the type guarantee for what's behind short circuit.
			var oldscope = narrowingScope;
			if (!allowNarrowing)
			{
				narrowingScope = null;
			}

			int stackSize = variableStack.Count;

			var type = expr.Accept(this);

			if (variableStack.Count > 0 && variableStack.Count != stackSize)
			{
				variableStack.Pop();
			}

			// restore narrowing scope stuff for remaining expressions in a group
			narrowingScope = oldscope;
			
			return type;
		}

		/// <summary>
		/// Offers a quick fix that creates an asset when a bare identifier is passed to a
		/// non-concrete parameter type that includes a resource class, no resource of that name
		/// exists, and the ask-before-creating preference is on.
		/// </summary>
		private void ValidateArgumentResourceReference(GmlCompositeType paramType, GmlVariable arg, Expression argExpr)
		{
			if (argExpr is not IdentifierExpression ircall)
			{
				return;
			}
			
			if (paramType is not { IsConcrete: false })
			{
				return;
			}

			var resourceType = paramType.Types.FirstOrDefault(
				x => x != null &&
					 LanguageSpec.Spec.TryGetVariable(x.Specifier, out var eVar) &&
					 eVar.ResourceClass);
			if (resourceType!=null)
			{
				var refRes = ProjectInfo.Current.FindResourceByName(arg.Identifier);
				if (refRes == null && // No resource of that name exists
					SolbeTec.Core.Utils.Preferences.PreferencesManager.Get<bool>("cloud.General Settings.AskBeforeCreatingResources", false))
				{
					Context.RaiseQuickFix(ircall.Token, $"Create new {resourceType.Specifier} asset", () =>
					{
						FeatherRuntime.HACK_CreateAsset(resourceType.Specifier, arg.Identifier);
					});
				}
			}
		}

		/// <summary>
		/// Scores the argument type against each alternative of the parameter type: an alternative
		/// scoring 0 ends the check with no message, otherwise the highest score picks the message.
		/// Example: a Color constant parameter given a Real scores 0 and passes, while a non-Color
		/// constant given a Real scores 1 and raises GM1029.
		/// </summary>
		private void ValidateLegalParameterArgumentTypesMatch(GmlCompositeType paramType, GmlType argType, Expression argExpr, bool isUndefinable)
		{
			if (paramType == null || argType == null || paramType.IsOnly(argType))
			{
				// Do nothing
				return;
			}

			if (paramType.IsOnly(eGmlType.ArgumentIdentity) || paramType.IsOnly(eGmlType.Any))
			{
				// Only valid time to lint is when an argument identity
				// and pass to an argument identity directly
				return;
			}

			if (argType.Type == eGmlType.ArgumentIdentity || argType.Type == eGmlType.Any)
			{
				// Also ignore argument identity and any args
				return;
			}

			string constantName = null;
			int highestMatch = 0;

			for (int i = 0; i < paramType.Types.Count; ++i)
			{
				int m;
				
				var t = paramType.Types[i];
				if (t == null)
				{
					continue;
				}

				// Undefined passed where undefined is allowed always matches; the
				// implicit-argument placeholder passed where it isn't scores 4 and raises GM1005.
				if (isUndefinable && argType == eGmlType.Undefined)
				{
					m = 0;
				}
				else if (!isUndefinable && argExpr is IdentifierExpression { Value: "$$implicit_argument$$" })
				{
					m = 4;
				}
				else if (t.Type == eGmlType.Id && argType == eGmlType.Real)
				{
					// real to id coercions are fine
					m = 1;
				}
				else if (t.Type == eGmlType.Asset && argType == eGmlType.Real)
				{
					m = 1;
				}
				else if (t.Type == eGmlType.Constant && t.Specifier != "Color" && argType == eGmlType.Real)
				{
					m = 1;
				}
				else if (t.Type == eGmlType.Constant && t != argType)
				{
					if (t.Specifier == "Color" && argType == eGmlType.Real)
					{
						// allow raw colors to be passed where the parameter expects a Color constant
						m = 0;
					}
					else
					{
						// Invert match so that we get a message?
						constantName = t.Specifier;
						// A different constant records its class name so GM1044 can list that
						// constant's members.
						m = 3;
					}
				}
				else if (t.Type == eGmlType.Struct && argType == eGmlType.Real && ReferenceEquals(t.Context, argType.Context) )
				{
					// same as above, but for enums.
					m = 0;
				}
				else if (t.Type == eGmlType.Struct &&
						 t.Specifier == argType.Context?.Name && argType == eGmlType.Real)
				{
					// ...same, but for arg passing for @param documentation.
					m = 0;
				}
				else if ((t.Type == eGmlType.Asset || t.Type == eGmlType.Id) &&
						 argType == eGmlType.Real && argExpr is NumberExpression {Value: < 0})
				{
					// Negative number literals match asset and id parameters; the two branches
					// above let Real enum values match an enum struct parameter, whether by
					// context or by specifier name.
					m = 0;
				}
				else if ((int)t.Type >= 8 || (int)argType.Type >= 8)
				{
					// Type ordinals 8 and up, outside the table, match only on equal type and
					// specifier, or when the argument is Undefined.
					m = t.Type == argType.Type && t.Specifier == argType.Specifier ? 0 : 2;
					if (argType == eGmlType.Undefined)
					{
						m = 0;
					}
				}
				else
				{
					// Ignoring any, argumentidentity, undefined, this table will do the trick
					m = ParameterArgumentMatchTable[(int)t.Type, (int)argType.Type];
				}
				
				if (m == 0)
				{
					highestMatch = 0;
					break;
				}

				highestMatch = Math.Max(highestMatch, m);
			}

			// Scores map to messages: 1 raises GM1029, 2 GM1041, 3 GM1044 and 4 GM1005.
			if (highestMatch == 1) // if (warning)
			{
				Context.RaiseLintMessage(argExpr.StartToken, argExpr.EndToken, "GM1029", argType, paramType);
			}
			else if (highestMatch == 2) // if (error)
			{
				Context.RaiseLintMessage(argExpr.StartToken, argExpr.EndToken, "GM1041", paramType, argType);
			}
			else if (highestMatch == 3) // if (constant misuse)
			{
				Context.RaiseLintMessage(argExpr.StartToken, argExpr.EndToken, "GM1044", LanguageSpec.Spec.GetConstantClassMembersDisplayString(constantName));
			}
			else if (highestMatch == 4) // if ($$ on no return type)
			{
				Context.RaiseLintMessage(argExpr.StartToken, argExpr.EndToken, "GM1005");
			}
		}




		#region Quick Fixes
		/// <summary>
		/// Offers fixes for an undeclared name. In events it can be declared in the type-0 (create)
		/// event, creating one when absent, by inserting `name = undefined;` at its start, or added
		/// as a variable definition on the object followed by a reparse; everywhere it can be
		/// declared as a local just before the expression.
		/// </summary>
		private void RaiseGM1013QuickFixes(Expression expression)
		{
			if (expression == null)
			{
				throw new ArgumentNullException(nameof(expression));
			}

			Token token = expression.Token;
			string text = token.Value;
			if (Context.Type == ContextType.Event)
			{
				Context.RaiseQuickFix(token, "Declare as instance variable in '" + Context.Name + "'", new ButtonClick(delegate
				{
					ResourceContext current;
					if (!Context.Project.Contexts.TryGetEvent(Context.Container.parent, 0, out current))
					{
						GMEvent createEvent = ObjectUtility.CreateEvent(SelfContext, 0, 0);
						current = Context.Project.Contexts[createEvent];
					}

					FeatherRuntime.Rewriter.ApplyTo(current, (RewriteVisitor)AppendExpressionRewriter.AtStart(AstBuilder.Build(text + " = undefined;", token.Resource)), true, true);
				}), "10_Ungrouped");
				Context.RaiseQuickFix(token, "Declare as Variable Definition in '" + Context.Container.parent.name + "'", new ButtonClick(delegate
				{
					if (Context.Container.parent is GMObject parentObject)
					{
						ObjectUtility.AddNewProperty(parentObject, text);
						FeatherRuntime.ParseContext(Context);
					}
				}), "10_Ungrouped");
			}

			Context.RaiseQuickFix(token, "Declare as local variable", new ButtonClick(delegate
			{
				FeatherRuntime.Rewriter.ApplyTo(Context, (RewriteVisitor)AppendExpressionRewriter.BeforeExpression(AstBuilder.Build("var " + text + " = undefined;", token.Resource), expression), true, true);
			}), "10_Ungrouped");
		}
		#endregion
	}
}
