using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule;

/// <summary>
/// Per-function state: free reads not yet matched to a declaration, local names with visibility
/// flags, and the names declared in each open brace block.
/// </summary>
internal class VarContext
{
	public Dictionary<string, List<Token>> freeVars = null;
	public Dictionary<string, VarFlags> localVars = null;
	public Stack<List<string>> blocks = null;
	public List<string> currentBlock = null;
	public bool silenceLocalReadError = false;
}

[GmlVisitor]
internal sealed class VarLexicalScopeRule : ContextualVisitor
{
	/// <summary>
	/// One VarContext per enclosing function; a function body starts with fresh locals and free
	/// vars.
	/// </summary>
	private Stack<VarContext> prevCtx;
	private VarContext varCtx;

	public VarLexicalScopeRule(ResourceContext context) : base(context)
	{
	}

	public override int Visit(ScriptExpression expression)
	{
		// Quick out if both checks are turned off.
		if (FeatherRuntime.Settings.LintRule.GM2043 == LintType.Ignore
		 && FeatherRuntime.Settings.LintRule.GM2044 == LintType.Ignore)
		{
			return 0;
		}
		return base.Visit(expression);
	}

	private void EnterBlock(bool functionScope = false)
	{
		if (this.prevCtx == null)
			this.prevCtx = new Stack<VarContext>(4);

		if (this.varCtx == null)
			this.varCtx = new VarContext();

		if (functionScope)
		{
			// Entering function scope; push new context.
			this.prevCtx.Push(this.varCtx);
			this.varCtx = new VarContext();
			return;
		}

		// Entering brace scope; push declared vars list.
		this.varCtx.blocks ??= new Stack<List<string>>(4);
		// The outer block's list is saved, possibly null; ExitBlock restores it, so every
		// EnterBlock must be matched by an ExitBlock.
		this.varCtx.blocks.Push(this.varCtx.currentBlock);
		this.varCtx.currentBlock = null;
	}

	private void ExitBlock(bool functionScope = false)
	{
		if (this.varCtx == null)
			return;

		if (functionScope)
		{
			// Exiting function scope; pop existing context.
			this.varCtx = this.prevCtx.Pop();
			return;
		}

		// Exiting brace scope; remove visibility from variables.
		if (this.varCtx.currentBlock != null)
		{
			for (int i = 0; i < this.varCtx.currentBlock.Count; i++)
			{
				string name = this.varCtx.currentBlock[i];
				this.varCtx.localVars ??= new Dictionary<string, VarFlags>(4);
				// Locals stay in the dictionary but lose visibility, so a later read still
				// resolves as local and is reported as out of scope with GM2043.
				this.varCtx.localVars[name] &= ~VarFlags.VISIBLE;
			}
		}

		// Pop variable decls from stack.
		this.varCtx.currentBlock = this.varCtx.blocks.Pop();
	}

	private void RegisterIdentifier(Token token)
	{
		string name = token.Value;

		// Macro names are never treated as variables.
		if (Context.Project.Macros.ContainsKey(name))
			return;
			
		if (this.varCtx == null)
			this.varCtx = new VarContext();

		// Check local vars; if one exists then we're in scope.
		if (this.varCtx.localVars is { } locals && locals.TryGetValue(name, out VarFlags flags))
		{
			// Warn if reference is "above" the var decl.
			if ((flags & VarFlags.VISIBLE) == 0)
				Context.RaiseLintMessage(token, "GM2043", name);

			// Clear flag.
			if (this.varCtx.silenceLocalReadError)
			{
				// The flag set by an assignment silences only this one read; it is cleared before
				// returning so the next read is checked normally.
				this.varCtx.silenceLocalReadError = false;
				return;
			}
		}
		// Not a local var, register free var.
		else
		{
			this.varCtx.freeVars ??= new Dictionary<string, List<Token>>(4);

			if (!this.varCtx.freeVars.TryGetValue(name, out List<Token> list))
			{
				list = new List<Token>(4);
				this.varCtx.freeVars.Add(name, list);
			}

			list.Add(token);
		}
	}

	private void RegisterDeclaration(Token token, bool isInitialised)
	{
		string name = token.Value;

		if (string.IsNullOrEmpty(name))
			return;

		if (this.varCtx == null)
			this.varCtx = new VarContext();
		this.varCtx.currentBlock ??= new List<string>(4);

		// Check if we referenced beforehand; we didn't "in-scope", so warn.
		if (this.varCtx.freeVars is { } frees && frees.TryGetValue(name, out List<Token> undefTokens)) 
		{
			frees.Remove(name);

			for (int i = 0; i < undefTokens.Count; i++) 
				Context.RaiseLintMessage(undefTokens[i], "GM2043", name);
		}

		// Check if we already declared it in this block.
		if (this.varCtx.localVars is { } locals && locals.TryGetValue(name, out VarFlags flags) && (flags & VarFlags.VISIBLE) != 0)
			Context.RaiseLintMessage(token, "GM2044", name);
		else
			this.varCtx.currentBlock.Add(name);

		// Set flag.
		flags = VarFlags.VISIBLE;
		this.varCtx.localVars ??= new Dictionary<string, VarFlags>(4);
		this.varCtx.localVars[name] = flags;
	}

	public override int Visit(FunctionExpression expression)
	{
		this.EnterBlock(functionScope: true);

		// This creates a new scope and tracks if we are shadowing the variable.
		for (var i = 0; i < expression.Parameters.Count; i++)
			RegisterDeclaration(expression.Parameters[i].Token, isInitialised: true);

		int result = base.Visit(expression);

		this.ExitBlock(functionScope: true);

		return result;
	}

	public override int Visit(VarExpression expression)
	{
		// Filter out weird cases like:
		//   show_debug_message(var a;);
		if (expression.Token.Type == TokenType.Var || expression.Token.Type == TokenType.Static)
		{
			for (var i = 0; i < expression.Declarations.Count; i++)
			{
				var decl = expression.Declarations[i];

				// This creates a new scope and tracks if we are shadowing the variable.
				this.RegisterDeclaration(decl.Token, isInitialised: decl.Initializer != null); 

				// The initializer is visited after the declaration, so 'var a = a' reads the
				// already visible local.
				decl.Initializer?.Accept(this);
			}
		}
		return 0;
	}

	public override int Visit(IdentifierExpression expression)
	{
		this.RegisterIdentifier(expression.Token);
		return base.Visit(expression);
	}

	public override int Visit(BlockExpression expression)
	{
		bool hasBraces = expression.LeftBraceToken != null;

		// Blocks without braces add no scope.
		if (hasBraces)
			this.EnterBlock();

		int result = base.Visit(expression);

		if (hasBraces)
			this.ExitBlock();

		return result;
	}

	public override int Visit(ForExpression expression)
	{
		// The for statement gets its own scope so a var in its initializer is not visible after
		// the loop.
		this.EnterBlock();

		int result = base.Visit(expression);

		this.ExitBlock();

		return result;
	}

	public override int Visit(SwitchExpression expression)
	{
		this.EnterBlock();

		int result = base.Visit(expression);

		this.ExitBlock();

		return result;
	}

	public override int Visit(BinaryOperatorExpression expression)
	{
		TokenType type = expression.Token.Type;

		// Don't bother evaluating for a.b
		if (type == TokenType.Dot)
		{
			expression.Left.Accept(this);
			return 0;
		}

		// Set left read error flag when expression is an identifier.
		IdentifierExpression left = null;

		// For 'a[i] = ...' the array's base identifier is the assignment target.
		if (expression.Left is ArrayExpression array)
			left = array.Left as IdentifierExpression;

		if(left == null)
			left = expression.Left as IdentifierExpression;

		// Only set flag when we're doing an actual assignment.
		if (type == TokenType.Assign && left != null)
		{
			if (this.varCtx == null)
				this.varCtx = new VarContext();
			// The next identifier visited, the left target, skips the scope check.
			this.varCtx.silenceLocalReadError = true;
		}
		
		return base.Visit(expression);
	}
}
