/*
 * Rebuilds the tree as it walks it: each Visit method builds a new node from the original plus the
 * results of visiting its children. A subclass can then change only the node kinds it overrides.
 * Children are visited in source order, and whatever Expression comes back takes the child's
 * place, so an override may replace a subtree with any node kind. Optional children are visited
 * only when present and otherwise stay null. New, delete, try/catch/finally, throw and struct
 * literal nodes reuse their children without visiting them.
 */
using System;

using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Rewriting {
	/// <summary>
	/// Makes the debugger step over these methods rather than into them while the walk runs.
	/// </summary>
	[System.Diagnostics.DebuggerStepThrough]
	public abstract class RewriteVisitor : IExpressionVisitor<Expression> {
		/// <summary>
		/// Whether the visited AST was changed.
		/// </summary>
		public bool DidModifyAst { get; protected set; } = true;
		public ResourceContext CurrentContext { get; set; }

		/// <summary>
		/// Body and Base are optional, and the rewritten base is cast with as, so a rewrite that
		/// returns something other than a CallExpression leaves the new function without a base;
		/// parameters are reused without visiting.
		/// </summary>
		public virtual Expression Visit(FunctionExpression expression) {
			Expression body = expression.Body?.Accept(this);
			CallExpression baseCtor = (expression.Base?.Accept(this) as CallExpression);
			return new FunctionExpression(expression, expression.FunctionToken, expression.Identifier, expression.LeftParametersParenToken, expression.RightParametersParenToken, expression.Parameters, expression.ConstructorToken, body, expression.ColonToken, baseCtor);
		}
		public virtual Expression Visit(NewExpression expression) {
			// The wrapped function expression is reused as it stands, so rewrites beneath a new
			// expression are not reached from here.
			return new NewExpression(expression, expression.FunctionExpression);
		}
		public virtual Expression Visit(DeleteExpression expression) {
			return new DeleteExpression(expression, expression.Expression);
		}
		public virtual Expression Visit(TryCatchFinallyExpression expression) {
			// Try, catch and finally parts are passed through unvisited, so nodes inside them are
			// not rewritten by this base method.
			return new TryCatchFinallyExpression(expression, expression.Try, expression.CatchToken, expression.CatchCaptureToken, expression.Catch, expression.FinallyToken, expression.Finally);
		}
		public virtual Expression Visit(ThrowExpression expression) {
			return new ThrowExpression(expression, expression.Expression);
		}
		public virtual Expression Visit(StructLiteralExpression expression) {
			// Struct member definitions are copied over without being visited.
			return new StructLiteralExpression(expression, expression.Definitions);
		}
		public virtual Expression Visit(BreakExpression expression) {
			return new BreakExpression(expression);
		}
		public virtual Expression Visit(ContinueExpression expression) {
			return new ContinueExpression(expression);
		}
		public virtual Expression Visit(DoUntilExpression expression) {
			// The body is visited before the condition, matching the order they appear in a
			// do-until loop.
			var body = expression.Body.Accept(this);
			var conditional = expression.Conditional.Accept(this);
			return new DoUntilExpression(expression, conditional, body);
		}
		public virtual Expression Visit(ExitExpression expression) {
			return new ExitExpression(expression);
		}
		public virtual Expression Visit(ForExpression expression) {
			// Each of the three header parts may be absent and is visited only when present; the
			// body is required and is visited last.
			var initializer = (Expression)null;
			if (expression.Initializer != null) {
				initializer = expression.Initializer.Accept(this);
			}
			var conditional = (Expression)null;
			if (expression.Conditional != null) {
				conditional = expression.Conditional.Accept(this);
			}
			var statement = (Expression)null;
			if (expression.Statement != null) {
				statement = expression.Statement.Accept(this);
			}
			var body = expression.Body.Accept(this);

			return new ForExpression(expression, initializer, conditional, statement, body, expression.InitializerSemicolonToken, expression.ConditionalSemicolonToken, expression.StatementSemicolonToken);
		}
		public virtual Expression Visit(IfExpression expression) {
			var conditional = expression.Conditional.Accept(this);
			var then = expression.Then.Accept(this);
			// Then is required, while Else is optional and stays null when missing.
			var @else = (Expression)null;
			if (expression.Else != null) {
				@else = expression.Else.Accept(this);
			}
			return new IfExpression(expression, conditional, then, @else);
		}
		public virtual Expression Visit(RepeatExpression expression) {
			var conditional = expression.Conditional.Accept(this);
			var body = expression.Body.Accept(this);
			return new RepeatExpression(expression, conditional, body);
		}
		public virtual Expression Visit(ReturnExpression expression) {
			// A return without a value has a null body, and the null-conditional keeps it null.
			var body = expression.Body?.Accept(this);
			return new ReturnExpression(expression, body);
		}
		public virtual Expression Visit(SwitchExpression expression) {
			var conditional = expression.Conditional.Accept(this);
			// Branches and their labels are rebuilt as new arrays in the same order, so each index
			// matches the original.
			var branches = new SwitchExpression.Branch[expression.Branches.Count];
			for (var i = 0; i < expression.Branches.Count; i++) {
				var branch = expression.Branches[i];
				var conditionals = new SwitchExpression.BranchConditional[branch.Conditionals.Count];
				for (var j = 0; j < branch.Conditionals.Count; j++) {
					var cond = branch.Conditionals[j];
					var condExp = (Expression)null;
					// Only labels whose token is Case get their expression visited; for any other
					// label token the new conditional's expression is null.
					if (cond.CaseToken.Type == TokenType.Case) {
						condExp = cond.Expression.Accept(this);
					}
					// Always copy these tokens, rewriting shouldn't care about these
					conditionals[j] = new SwitchExpression.BranchConditional(cond.CaseToken, condExp, cond.ColonToken);
				}
				// Each branch body is visited after all of that branch's labels.
				var body = branch.Body.Accept(this);
				branches[i] = new SwitchExpression.Branch(conditionals, body);
			}
			return new SwitchExpression(expression, conditional, branches);
		}
		public virtual Expression Visit(VarExpression expression) {
			var declarations = new VarExpression.Declaration[expression.Declarations.Count];
			for (var i = 0; i < expression.Declarations.Count; i++) {
				var decl = expression.Declarations[i];
				// A declaration without an initializer keeps a null initializer.
				var initializer = (Expression)null;
				if (decl.Initializer != null) {
					initializer = decl.Initializer.Accept(this);
				}
				// Always copy these tokens, rewriting shouldn't care about these
				declarations[i] = new VarExpression.Declaration(decl.Token, decl.AssignmentToken, initializer, decl.CommaToken);
			}
			return new VarExpression(expression, declarations);
		}
		public virtual Expression Visit(WhileExpression expression) {
			var conditional = expression.Conditional.Accept(this);
			var body = expression.Body.Accept(this);
			return new WhileExpression(expression, conditional, body);
		}
		public virtual Expression Visit(WithExpression expression) {
			var capture = expression.Capture.Accept(this);
			var body = expression.Body.Accept(this);
			return new WithExpression(expression, capture, body);
		}
		public virtual Expression Visit(EnumExpression expression) {
			// visit each initializer
			var decls = new EnumExpression.Declaration[expression.Declarations.Count];
			for (var i = 0; i < expression.Declarations.Count; i++) {
				var decl = expression.Declarations[i];
				decls[i] = new EnumExpression.Declaration(decl.IdentifierToken, decl.AssignToken, decl.Initializer?.Accept(this), decl.CommaToken);
			}
			// then create a new enum exp with the modified values
			return new EnumExpression(expression, decls);
		}
		public virtual Expression Visit(EmptyExpression expression) {
			return new EmptyExpression(expression);
		}
		public virtual Expression Visit(AccessorExpression expression) {
			var left = expression.Left.Accept(this);
			// IndexX is required here, unlike ArrayExpression, where both indices are optional.
			var indexX = expression.IndexX.Accept(this);
			var indexY = (Expression)null;
			if (expression.IndexY != null) {
				indexY = expression.IndexY.Accept(this);
			}
			return new AccessorExpression(expression, left, indexX, indexY, expression.IndexXCommaToken);
		}
		public virtual Expression Visit(ArrayExpression expression) {
			var left = expression.Left.Accept(this);
			// Either index may be missing and is then left null.
			var indexX = (Expression)null;
			if (expression.IndexX != null) {
				indexX = expression.IndexX.Accept(this);
			}
			var indexY = (Expression)null;
			if (expression.IndexY != null) {
				indexY = expression.IndexY.Accept(this);
			}
			return new ArrayExpression(expression, left, indexX, indexY, expression.IndexXCommaToken);
		}
		public virtual Expression Visit(ArrayLiteralExpression expression) {
			var expressions = new Expression[expression.Expressions.Count];
			for (var i = 0; i < expression.Expressions.Count; i++) {
				expressions[i] = expression.Expressions[i].Accept(this);
			}
			// Elements are rewritten one for one, and the comma tokens are taken from the
			// original.
			return new ArrayLiteralExpression(expression, expressions, expression.CommaTokens);
		}
		public virtual Expression Visit(BinaryOperatorExpression expression) {
			var left = expression.Left.Accept(this);
			var right = expression.Right.Accept(this);
			// The operator is kept, and only the two operands are rewritten.
			return new BinaryOperatorExpression(expression, left, expression.Operator, right);
		}
		public virtual Expression Visit(BlockExpression expression) {
			var expressions = new Expression[expression.Expressions.Count];
			for (var i = 0; i < expression.Expressions.Count; i++) {
				expressions[i] = expression.Expressions[i].Accept(this);
			}
			return new BlockExpression(expression, expressions);
		}
		/// <summary>
		/// Leaf nodes have no children to visit and are rebuilt from the original alone, giving a
		/// new instance.
		/// </summary>
		public virtual Expression Visit(BooleanExpression expression) {
			return new BooleanExpression(expression);
		}
		public virtual Expression Visit(CallExpression expression) {
			var args = new Expression[expression.Arguments.Count];
			for (var i = 0; i < expression.Arguments.Count; i++) {
				args[i] = expression.Arguments[i].Accept(this);
			}
			return new CallExpression(expression, args);
		}
		public virtual Expression Visit(IdentifierExpression expression) {
			return new IdentifierExpression(expression);
		}
		public virtual Expression Visit(MacroExpression expression) {
			return new MacroExpression(expression);
		}
		public virtual Expression Visit(NumberExpression expression) {
			return new NumberExpression(expression);
		}
		public virtual Expression Visit(PostfixOperatorExpression expression) {
			var left = expression.Left.Accept(this);
			return new PostfixOperatorExpression(expression, left);
		}
		public virtual Expression Visit(PrefixOperatorExpression expression) {
			var right = expression.Right.Accept(this);
			return new PrefixOperatorExpression(expression, right);
		}
		public virtual Expression Visit(ScriptExpression expression) {
			var exprs = new Expression[expression.Expressions.Count];
			for (var i = 0; i < expression.Expressions.Count; i++) {
				exprs[i] = expression.Expressions[i].Accept(this);
			}
			return new ScriptExpression(expression, exprs);
		}
		public virtual Expression Visit(StringExpression expression) {
			return new StringExpression(expression);
		}
		public virtual Expression Visit(TernaryExpression expression) {
			// All three parts of a ternary are required and are visited in order: condition, then,
			// else.
			var conditional = expression.Conditional.Accept(this);
			var then = expression.Then.Accept(this);
			var @else = expression.Else.Accept(this);
			return new TernaryExpression(expression, conditional, then, @else);
		}
		public virtual Expression Visit(EndOfScriptExpression expression) {
			return new EndOfScriptExpression(expression);
		}

	}

}
