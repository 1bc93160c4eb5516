/*
 * Parses a GML token stream into an expression tree by table-driven precedence climbing with one
 * token of lookahead. Four static tables, filled once by the static constructor, map token types
 * to prefix and infix parselets for expressions and for statements. Parselets receive this parser
 * and call back into its parse and token methods. ParseScript drives a run by calling ParseBlock
 * repeatedly; ParseBlock either opens a braced block or falls to ParseStatement, which tries a
 * statement parselet or parses an expression plus an optional statement suffix. Errors are added
 * to LintMessages and the parse continues.
 */
using System;
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Parselets;
using DalroMex.Feather.GML.Parser.Parselets.Statements;
using DalroMex.Feather.Utility;

namespace DalroMex.Feather.GML.Parser;

/// <summary>
/// The enumerator is taken once in the constructor and read forward only, so an instance parses one
/// token sequence.
/// </summary>
public sealed class Parser
{
    /// <summary>
    /// One-token lookahead buffer: null means nothing is buffered, so the next Peek advances the
    /// enumerator, and Take sets it back to null.
    /// </summary>
    private Token? read;
    private readonly IEnumerator<Token> tokens;
    /// <summary>
    /// Supplied by the caller; errors found by this class are added here under code GM1100 instead
    /// of being thrown.
    /// </summary>
    public LintMessageCollection LintMessages { get; }

    public Parser(IEnumerable<Token> tokens, LintMessageCollection lintMessages)
    {
        this.tokens   = tokens.GetEnumerator();
        this.read     = null;
        this.LintMessages = lintMessages;
    }

    /// <summary>
    /// Precedence climbing: a prefix parselet reads the first operand, then infix operators are
    /// folded in while the next token binds tighter than precedence. isConditional lets tokens that
    /// also have a statement suffix form continue the expression.
    /// </summary>
    public Expression ParseExpression(int precedence = 0, bool isConditional = false)
    {
        // At EndOfStream the token is only peeked, so the end marker stays buffered for the loops
        // in ParseBlock and ParseScript that stop on it.
        Token token = this.Match(TokenType.EndOfStream) ? this.Peek() : this.Take();
        if (!ExpressionPrefixParselets.TryGetValue(token.Type, out IPrefixExpressionParselet? prefix))
        {
            // Any token other than the end marker has already been consumed here, so a caller that
            // keeps looping still moves past the bad token.
            this.LintMessages.Add(LintType.Error, token, "GM1100", "Unexpected {0}", token.Type.GetDescription());
            return new EndOfScriptExpression(token);
        }

        Expression left = prefix.Parse(this, token);
        // With precedence 12 (the Add level), a following Add returns 12, which is not above 12,
        // so the loop stops; a following Multiply returns 13, so it is folded in.
        while (this.GetPrecedence(isConditional) > precedence)
        {
            token = this.Take();
            // There is no fallback for this lookup. It relies on GetPrecedence having returned a
            // value above precedence, which for the default of 0 happens only for tokens that have
            // an expression infix parselet.
            left  = ExpressionInfixParselets[token.Type].Parse(this, left, token);
        }

        return left;
    }

    /// <summary>
    /// Statement-level keywords are checked before expression parsing, so a keyword with a
    /// statement parselet is never read through its IdentifierParselet entry here.
    /// </summary>
    public Expression ParseStatement(bool takeSemicolon = true)
    {
        Expression statement;
        Token      verb = this.Peek();
        if (StatementPrefixParselets.TryGetValue(verb.Type, out IPrefixStatementParselet? prefix))
        {
            statement = prefix.Parse(this, this.Take());
        }
        else
        {
            // No statement keyword matched, so the expression is parsed. GetPrecedence stops it at
            // any statement suffix token, which is then handled below with the expression as its
            // left side.
            statement = this.ParseExpression();
            verb      = this.Peek();
            if (StatementInfixParselets.TryGetValue(verb.Type, out IInfixStatementParselet? postfix))
            {
                verb      = this.Take();
                statement = postfix.Parse(this, statement, verb);
            }
        }

        if (takeSemicolon)
        {
            // Null when no semicolon follows; the statement is still returned and no error is
            // reported.
            statement.TerminatingSemicolon = this.MatchAndTakeToken(TokenType.Semicolon);
        }

        return statement;
    }

    /// <summary>
    /// A leading LeftBrace always opens a block here, so at statement position a brace is never
    /// passed to the struct literal parselet.
    /// </summary>
    public Expression ParseBlock(bool braceRequired = false)
    {
        // Take(LeftBrace) always consumes and returns a token and reports a mismatch, so with
        // braceRequired a block is built even over the wrong token. MatchAndTakeToken consumes
        // only a real brace.
        Token? declaration = braceRequired ? this.Take(TokenType.LeftBrace) : this.MatchAndTakeToken(TokenType.LeftBrace);
        if (declaration != null)
        {
            List<Expression> children = new List<Expression>(16);
            // Stopping on EndOfStream as well keeps an unclosed block from looping forever. The
            // check below then leaves the end token in place (still the block's end) and reports
            // the missing brace.
            while (!this.Match(TokenType.RightBrace) && !this.Match(TokenType.EndOfStream))
            {
                // Children go through ParseBlock, so nested braces become nested blocks and
                // everything else becomes a statement.
                children.Add(this.ParseBlock());
            }

            Token? closing = this.Match(TokenType.EndOfStream) ? this.Peek() : this.Take();
            if (closing == null || closing.Type != TokenType.RightBrace)
            {
                this.LintMessages.Add(LintType.Error, declaration, "GM1100", "Missing associated closing brace for this block.");
            }

            // When the brace is missing, RightBraceToken holds the end marker instead.
            return new BlockExpression(declaration, children)
            {
                LeftBraceToken  = declaration,
                RightBraceToken = closing
            };
        }

        // Without an opening brace, the block is a single statement with its semicolon taken.
        return this.ParseStatement();
    }

    /// <summary>
    /// Every top-level item is parsed as a block or a statement until the end marker is buffered.
    /// </summary>
    public ScriptExpression ParseScript()
    {
        List<Expression> children = new List<Expression>();
        while (this.Peek().Type != TokenType.EndOfStream)
        {
            children.Add(this.ParseBlock());
        }

        // This Take consumes the end marker, which becomes the token of the script node.
        return new ScriptExpression(this.Take(), children);
    }

    /// <summary>
    /// Returns the token and consumes it when its type matches; otherwise returns null and leaves
    /// it buffered for the next Peek.
    /// </summary>
    public Token? MatchAndTakeToken(TokenType type)
    {
        Token token = this.Peek();
        if (token.Type == type)
        {
            this.Take();
            return token;
        }

        return null;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public bool Match(TokenType type) => this.Peek().Type == type;

    /// <summary>
    /// Consumes the next token whatever its type and reports an error naming the expected and
    /// actual token, so the parse keeps moving.
    /// </summary>
    public Token Take(TokenType type)
    {
        Token token = this.Take();
        if (token.Type != type)
        {
            this.LintMessages.Add(LintType.Error, token, "GM1100", "Expected {0} but found {1} instead.", type.GetDescription(), token);
        }

        return token;
    }

    /// <summary>
    /// Returns the buffered or freshly read token and empties the buffer, so the next Peek reads a
    /// new one.
    /// </summary>
    public Token Take()
    {
        Token? token = this.Peek();
        this.read = null;
        return token;
    }

    /// <summary>
    /// Reads at most one token per Take. Repeated Peek calls return the same buffered token.
    /// </summary>
    public Token Peek()
    {
        if (this.read == null)
        {
            this.tokens.MoveNext();
            this.read = this.tokens.Current;
        }

        return this.read;
    }

    /// <summary>
    /// Returns the binding power of the next token, or 0 when it has no expression infix parselet,
    /// which ends an expression at the default level.
    /// </summary>
    private int GetPrecedence(bool isConditional)
    {
        TokenType token = this.Peek().Type;
        if (!isConditional && StatementInfixParselets.ContainsKey(token))
        {
            // int.MinValue is below any precedence argument, so an expression always stops at a
            // statement suffix token and ParseStatement handles it.
            return int.MinValue;
        }

        return ExpressionInfixParselets.TryGetValue(token, out IInfixExpressionParselet? parselet) ? parselet.Precedence : 0;
    }

    /// <summary>
    /// Shared by all instances and written only by the static constructor. Because Dictionary.Add
    /// throws on a duplicate key, a token type can have at most one entry per table.
    /// </summary>
    private static readonly Dictionary<TokenType, IPrefixExpressionParselet> ExpressionPrefixParselets = new Dictionary<TokenType, IPrefixExpressionParselet>();
    private static readonly Dictionary<TokenType, IInfixExpressionParselet>  ExpressionInfixParselets  = new Dictionary<TokenType, IInfixExpressionParselet>();
    private static readonly Dictionary<TokenType, IPrefixStatementParselet>  StatementPrefixParselets  = new Dictionary<TokenType, IPrefixStatementParselet>();
    private static readonly Dictionary<TokenType, IInfixStatementParselet>   StatementInfixParselets   = new Dictionary<TokenType, IInfixStatementParselet>();

    /// <summary>
    /// A token type registered twice, such as LeftSquare, LeftParen, Increment or Subtract, must
    /// land in two different tables through the Register overload matching its parselet's type.
    /// Otherwise the static constructor would throw.
    /// </summary>
    static Parser()
    {
        // Literal, identifier, grouping and accessor token types that can begin an expression.
        Parser.Register(TokenType.Number, new NumberParselet());
        Parser.Register(TokenType.String, new StringParselet());
        Parser.Register(TokenType.LiteralStringDouble, new StringParselet());
        Parser.Register(TokenType.LiteralStringSingle, new StringParselet());
        Parser.Register(TokenType.True, new BooleanParselet());
        Parser.Register(TokenType.False, new BooleanParselet());
        Parser.Register(TokenType.Identifier, new IdentifierParselet());
        Parser.Register(TokenType.LeftSquare, new ArrayParselet());
        Parser.Register(TokenType.LeftSquare, new ArrayLiteralParselet());
        Parser.Register(TokenType.LeftBrace, new StructLiteralParselet());
        Parser.Register(TokenType.AccessorList, new AccessorParselet());
        Parser.Register(TokenType.AccessorMap, new AccessorParselet());
        Parser.Register(TokenType.AccessorGrid, new AccessorParselet());
        Parser.Register(TokenType.AccessorArray, new AccessorParselet());
        Parser.Register(TokenType.AccessorStruct, new AccessorParselet());
        Parser.Register(TokenType.LeftParen, new GroupParselet());
        Parser.Register(TokenType.LeftParen, new CallParselet());
        Parser.Register(TokenType.Semicolon, new EmptyParselet());

        // A higher number binds tighter: Dot 17, then multiplicative 13, additive 12, shifts 11,
        // BitXor 10, BitAnd 9, BitOr 8. Comparisons follow at 7, then ConditionalXor 6,
        // ConditionalAnd 5, ConditionalOr 4, and NullishCoalesce 3.
        Parser.Register(TokenType.Dot, new BinaryOperatorParselet(17));
        Parser.Register(TokenType.Ternary, new TernaryParselet());
        Parser.Register(TokenType.Add, new BinaryOperatorParselet(12));
        Parser.Register(TokenType.Subtract, new BinaryOperatorParselet(12));
        Parser.Register(TokenType.Multiply, new BinaryOperatorParselet(13));
        Parser.Register(TokenType.Divide, new BinaryOperatorParselet(13));
        Parser.Register(TokenType.Modulo, new BinaryOperatorParselet(13));
        Parser.Register(TokenType.BitAnd, new BinaryOperatorParselet(9));
        Parser.Register(TokenType.BitOr, new BinaryOperatorParselet(8));
        Parser.Register(TokenType.BitXor, new BinaryOperatorParselet(10));
        Parser.Register(TokenType.BitLeftShift, new BinaryOperatorParselet(11));
        Parser.Register(TokenType.BitRightShift, new BinaryOperatorParselet(11));
        Parser.Register(TokenType.NullishCoalesce, new BinaryOperatorParselet(3));
        Parser.Register(TokenType.Increment, new PostfixOperatorParselet(17));
        Parser.Register(TokenType.Decrement, new PostfixOperatorParselet(17));
        Parser.Register(TokenType.Increment, new PrefixOperatorParselet(15));
        Parser.Register(TokenType.Decrement, new PrefixOperatorParselet(15));
        Parser.Register(TokenType.BitNot, new PrefixOperatorParselet(14));
        Parser.Register(TokenType.Subtract, new PrefixOperatorParselet(14));
        Parser.Register(TokenType.Add, new PrefixOperatorParselet(14));

        // Assignment operators. Assign also gets a BinaryOperatorParselet at level 7 below, which
        // only GetPrecedence with isConditional reaches.
        Parser.Register(TokenType.Assign, new AssignmentOperatorParselet());
        Parser.Register(TokenType.AddAssign, new AssignmentOperatorParselet());
        Parser.Register(TokenType.SubAssign, new AssignmentOperatorParselet());
        Parser.Register(TokenType.MulAssign, new AssignmentOperatorParselet());
        Parser.Register(TokenType.DivAssign, new AssignmentOperatorParselet());
        Parser.Register(TokenType.ModAssign, new AssignmentOperatorParselet());
        Parser.Register(TokenType.BitAndAssign, new AssignmentOperatorParselet());
        Parser.Register(TokenType.BitOrAssign, new AssignmentOperatorParselet());
        Parser.Register(TokenType.BitXorAssign, new AssignmentOperatorParselet());
        Parser.Register(TokenType.BitLeftShiftAssign, new AssignmentOperatorParselet());
        Parser.Register(TokenType.BitRightShiftAssign, new AssignmentOperatorParselet());
        Parser.Register(TokenType.NullishCoalesceAssign, new AssignmentOperatorParselet());

        Parser.Register(TokenType.Assign, new BinaryOperatorParselet(7));
        Parser.Register(TokenType.EqualTo, new BinaryOperatorParselet(7));
        Parser.Register(TokenType.NotEqualTo, new BinaryOperatorParselet(7));
        Parser.Register(TokenType.GreaterThan, new BinaryOperatorParselet(7));
        Parser.Register(TokenType.GreaterThanOrEqual, new BinaryOperatorParselet(7));
        Parser.Register(TokenType.LesserThan, new BinaryOperatorParselet(7));
        Parser.Register(TokenType.LesserThanOrEqual, new BinaryOperatorParselet(7));
        Parser.Register(TokenType.Not, new PrefixOperatorParselet(14));
        Parser.Register(TokenType.ConditionalAnd, new BinaryOperatorParselet(5));
        Parser.Register(TokenType.ConditionalOr, new BinaryOperatorParselet(4));
        Parser.Register(TokenType.ConditionalXor, new BinaryOperatorParselet(6));

        // Declaration and control-flow keywords handled by their own parselets.
        Parser.Register(TokenType.Var, new VarParselet());
        Parser.Register(TokenType.GlobalVar, new VarParselet());
        Parser.Register(TokenType.Static, new VarParselet());
        Parser.Register(TokenType.Enum, new EnumParselet());

        Parser.Register(TokenType.If, new IfParselet());
        Parser.Register(TokenType.While, new WhileParselet());
        Parser.Register(TokenType.Do, new DoUntilParselet());
        Parser.Register(TokenType.For, new ForParselet());
        Parser.Register(TokenType.Repeat, new RepeatParselet());
        Parser.Register(TokenType.Switch, new SwitchParselet());
        Parser.Register(TokenType.With, new WithParselet());
        Parser.Register(TokenType.Continue, new ContinueParselet());
        Parser.Register(TokenType.Break, new BreakParselet());
        Parser.Register(TokenType.Exit, new ExitParselet());
        Parser.Register(TokenType.Return, new ReturnParselet());

        Parser.Register(TokenType.Function, new FunctionParselet());
        Parser.Register(TokenType.New, new NewParselet());
        Parser.Register(TokenType.Delete, new DeleteParselet());
        Parser.Register(TokenType.Try, new TryCatchFinallyParselet());
        Parser.Register(TokenType.Throw, new ThrowParselet());
        Parser.Register(TokenType.Macro, new MacroParselet());

        // Keywords also map to IdentifierParselet, the same type used for Identifier, so in
        // expression position they parse the way a plain identifier does. Static and the keywords
        // registered just above are not in this list.
        Parser.Register(TokenType.Var, new IdentifierParselet());
        Parser.Register(TokenType.GlobalVar, new IdentifierParselet());
        Parser.Register(TokenType.Enum, new IdentifierParselet());
        Parser.Register(TokenType.If, new IdentifierParselet());
        Parser.Register(TokenType.Else, new IdentifierParselet());
        Parser.Register(TokenType.While, new IdentifierParselet());
        Parser.Register(TokenType.Do, new IdentifierParselet());
        Parser.Register(TokenType.Until, new IdentifierParselet());
        Parser.Register(TokenType.For, new IdentifierParselet());
        Parser.Register(TokenType.Repeat, new IdentifierParselet());
        Parser.Register(TokenType.Switch, new IdentifierParselet());
        Parser.Register(TokenType.With, new IdentifierParselet());
        Parser.Register(TokenType.Case, new IdentifierParselet());
        Parser.Register(TokenType.Default, new IdentifierParselet());
        Parser.Register(TokenType.Then, new IdentifierParselet());
        Parser.Register(TokenType.Continue, new IdentifierParselet());
        Parser.Register(TokenType.Break, new IdentifierParselet());
        Parser.Register(TokenType.Exit, new IdentifierParselet());
        Parser.Register(TokenType.Return, new IdentifierParselet());
    }

    /// <summary>
    /// The overload is chosen at compile time from the argument's static type, and that choice
    /// decides which table an entry goes into.
    /// </summary>
    private static void Register(TokenType type, IPrefixExpressionParselet expressionParselet) => ExpressionPrefixParselets.Add(type, expressionParselet);
    private static void Register(TokenType type, IInfixExpressionParselet  expressionParselet) => ExpressionInfixParselets.Add(type, expressionParselet);
    private static void Register(TokenType type, IPrefixStatementParselet  parselet)           => StatementPrefixParselets.Add(type, parselet);
    private static void Register(TokenType type, IInfixStatementParselet   parselet)           => StatementInfixParselets.Add(type, parselet);
}
