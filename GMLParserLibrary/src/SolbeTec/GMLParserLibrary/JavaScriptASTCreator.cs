/*
 * Builds a syntax tree from the tokens of a JavaScriptLexer by recursive descent, and hangs every
 * top-level statement under m_root. Statement methods take a parent node and attach what they
 * parse to it. Expression methods return a node and call one precedence level down: assignment,
 * conditional, logical or, logical and, bitwise or, xor, and, equality, relational, shift,
 * additive, multiplicative, unary, postfix, member, primary. All methods share the lexer's current
 * token: they read it with _is, consume it with match or getNextToken, and stop their loops once
 * the lexer reports an error. m_flags carries the no-in rule from for headers into relational
 * parsing, and m_locals gathers the names declared by var and const statements.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace SolbeTec.GMLParserLibrary;

/// <summary>
/// Most nodes are built from the lexer's current token before that token is consumed, so each node
/// keeps the kind, text and position of the keyword or operator that opened it.
/// </summary>
internal class JavaScriptASTCreator
{
    /// <summary>
    /// Every top-level statement is added here as a child. parseCode appends to this node rather
    /// than replacing it, so a second call adds further children after the ones from the first run.
    /// </summary>
    public YYJSAstNode m_root;

    /// <summary>
    /// Each name maps to itself, so this works as a set of names declared by statements that go
    /// through parseVarAndConst. Names in a for header's var list are added to the tree only.
    /// </summary>
    public Dictionary<string, string> m_locals;

    /// <summary>
    /// Bit flags that change how expressions are read. The single no-in bit is tested with a mask
    /// in parseRelational.
    /// </summary>
    private enum EParseFlags
    {
        PARSE_FLAGS_NO_IN = 1
    }

    /// <summary>
    /// Supplies the current token (m_tk, m_pTokenString, m_pos), the Error state and the m_errors
    /// list. Every parse method reads and advances this one lexer, so each method must be entered
    /// with the lexer on that method's first token.
    /// </summary>
    private JavaScriptLexer m_lex;

    /// <summary>
    /// Starts at zero. parseFor ORs in the no-in bit and puts the saved value back afterwards, and
    /// parseRelational reads it.
    /// </summary>
    private EParseFlags m_flags;
    

    /// <summary>
    /// parseCode checks m_lex.m_tk before it advances anything, so the lexer passed in should
    /// already hold the first token.
    /// </summary>
    public JavaScriptASTCreator(JavaScriptLexer jsl)
    {
        m_lex = jsl;
        m_root = new YYJSAstNode();
        m_flags = 0;
        m_locals = new Dictionary<string, string>();
    }

    /// <summary>
    /// Builds a for node. In the classic form its children are init, test, update and body; in the
    /// for-in form they are the left side, the `in` node, the object and the body. For `for (var i
    /// = 0; i &lt; n; i++) f();` the children are var[i[0]], "&lt;"[i, n], post-increment[i] and
    /// the "(" call node. A body of just ";" adds no child.
    /// </summary>
    private void parseFor(YYJSAstNode _parent)
    {
        YYJSAstNode yYJSAstNode = new YYJSAstNode(m_lex);
        m_lex.match(JavaScriptLexer.KW_FOR);
        _parent.AddChild(yYJSAstNode);
        m_lex.match(JavaScriptLexer.PAREN_OPEN);
        if (m_lex._is(JavaScriptLexer.KW_VAR))
        {
            // The var node keeps the keyword token and takes one ID child per declarator. Each
            // initializer hangs under its name.
            YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
            m_lex.match(JavaScriptLexer.KW_VAR);
            yYJSAstNode.AddChild(yYJSAstNode2);
            while (true)
            {
                YYJSAstNode yYJSAstNode3 = new YYJSAstNode(m_lex);
                // The name node is made from the current token before match checks that the token
                // is an identifier.
                m_lex.match(JavaScriptLexer.ID);
                yYJSAstNode2.AddChild(yYJSAstNode3);
                if (m_lex._is(JavaScriptLexer.EQUAL))
                {
                    // getNextToken is enough to pass the "=" because _is has just confirmed it.
                    m_lex.getNextToken();
                    // The old flags are saved and restored around the initializer so NO_IN only
                    // covers the for header, not nested code that parses afterwards.
                    EParseFlags flags = m_flags;
                    m_flags |= EParseFlags.PARSE_FLAGS_NO_IN;
                    yYJSAstNode3.AddChild(parseAssignmentExpression());
                    m_flags = flags;
                }
                // The loop stops on a lexer error as well as on a missing comma, so a bad
                // declarator cannot spin forever.
                if (m_lex.Error || !m_lex._is(JavaScriptLexer.COMMA))
                {
                    break;
                }
                m_lex.match(JavaScriptLexer.COMMA);
            }
        }
        else if (!m_lex._is(JavaScriptLexer.SEMIC))
        {
            // A plain initializer such as `i = 0`, or the left side of `x in o`, is parsed under
            // the same no-in rule, and then the saved flags are put back.
            EParseFlags flags2 = m_flags;
            m_flags |= EParseFlags.PARSE_FLAGS_NO_IN;
            YYJSAstNode child = parseExpression();
            yYJSAstNode.AddChild(child);
            m_flags = flags2;
        }
        if (m_lex._is(JavaScriptLexer.SEMIC))
        {
            // With no initializer, a ";" placeholder fills the init slot so the for node's
            // children stay in fixed slots: init, test, update, body.
            if (yYJSAstNode.m_numChildren == 0)
            {
                YYJSAstNode child2 = new YYJSAstNode(JavaScriptLexer.SEMIC, ";", m_lex.m_pos);
                yYJSAstNode.AddChild(child2);
            }
            // Consumes the first ";" of the header, which _is has already confirmed.
            m_lex.getNextToken();
            if (!m_lex._is(JavaScriptLexer.SEMIC))
            {
                yYJSAstNode.AddChild(parseExpression());
            }
            else
            {
                // An empty test becomes a literal `true`, so `for(;;)` reads as an endless loop in
                // the tree.
                YYJSAstNode child3 = new YYJSAstNode(JavaScriptLexer.KW_TRUE, "true", m_lex.m_pos);
                yYJSAstNode.AddChild(child3);
            }
            // The second ";" goes through match because the test expression can stop on some other
            // token.
            m_lex.match(JavaScriptLexer.SEMIC);
            if (!m_lex._is(JavaScriptLexer.PAREN_CLOSE))
            {
                yYJSAstNode.AddChild(parseExpression());
            }
            else
            {
                // An empty update gets a ";" placeholder, keeping the body in the same child slot
                // as when an update is present.
                YYJSAstNode child4 = new YYJSAstNode(JavaScriptLexer.SEMIC, ";", m_lex.m_pos);
                yYJSAstNode.AddChild(child4);
            }
        }
        else
        {
            // This branch is reached when the token after the header is not ";", so it must be
            // `in`; the node holds the `in` token and the object expression follows it.
            YYJSAstNode yYJSAstNode5 = new YYJSAstNode(m_lex);
            m_lex.match(JavaScriptLexer.KW_IN);
            yYJSAstNode.AddChild(yYJSAstNode5);
            // The object expression is parsed with the caller's own flags, because the saved flags
            // were restored earlier. Inside it, `in` is an ordinary operator again.
            YYJSAstNode child5 = parseExpression();
            yYJSAstNode.AddChild(child5);
        }
        m_lex.match(JavaScriptLexer.PAREN_CLOSE);
        // The body is parsed last, after the ")", so it lands in the final child slot.
        parseStatement(yYJSAstNode);
    }

    /// <summary>
    /// Builds a with node that holds the scope expression and then the body statement.
    /// </summary>
    private void parseWith(YYJSAstNode _parent)
    {
        
        YYJSAstNode yYJSAstNode = new YYJSAstNode(m_lex);
        m_lex.match(JavaScriptLexer.KW_WITH);
        _parent.AddChild(yYJSAstNode);
        m_lex.match(JavaScriptLexer.PAREN_OPEN);
        YYJSAstNode child = parseExpression();
        yYJSAstNode.AddChild(child);
        m_lex.match(JavaScriptLexer.PAREN_CLOSE);
        parseStatement(yYJSAstNode);
    }

    /// <summary>
    /// Builds a switch node: the discriminant comes first, then one node per case or default label
    /// in source order. A case node holds its test expression and then its statements; a default
    /// node holds only its statements. For `switch (k) { case 1: a(); default: b(); }` the children
    /// are k, case[1, a()] and default[b()].
    /// </summary>
    private void parseSwitch(YYJSAstNode _parent)
    {
        YYJSAstNode yYJSAstNode = new YYJSAstNode(m_lex);
        m_lex.match(JavaScriptLexer.KW_SWITCH);
        _parent.AddChild(yYJSAstNode);
        m_lex.match(JavaScriptLexer.PAREN_OPEN);
        YYJSAstNode child = parseExpression();
        yYJSAstNode.AddChild(child);
        m_lex.match(JavaScriptLexer.PAREN_CLOSE);
        m_lex.match(JavaScriptLexer.BRACE_OPEN);
        while (!m_lex.Error && !m_lex._is(JavaScriptLexer.BRACE_CLOSE, JavaScriptLexer.EOF))
        {
            YYJSAstNode yYJSAstNode2 = null;
            if (m_lex._is(JavaScriptLexer.KW_CASE))
            {
                yYJSAstNode2 = new YYJSAstNode(m_lex);
                m_lex.match(JavaScriptLexer.KW_CASE);
                yYJSAstNode.AddChild(yYJSAstNode2);
                yYJSAstNode2.AddChild(parseExpression());
                m_lex.match(JavaScriptLexer.COLON);
            }
            else if (m_lex._is(JavaScriptLexer.KW_DEFAULT))
            {
                yYJSAstNode2 = new YYJSAstNode(m_lex);
                m_lex.match(JavaScriptLexer.KW_DEFAULT);
                yYJSAstNode.AddChild(yYJSAstNode2);
                m_lex.match(JavaScriptLexer.COLON);
            }
            else
            {
                m_lex.match(JavaScriptLexer.KW_CASE, JavaScriptLexer.KW_DEFAULT);
            }
            while (!m_lex._is(JavaScriptLexer.BRACE_CLOSE, JavaScriptLexer.KW_CASE, JavaScriptLexer.KW_DEFAULT, JavaScriptLexer.EOF))
            {
                // Statements after a case or default label attach to that label node; if neither
                // matched, the node is null and the match call above has already flagged the
                // error.
                parseStatement(yYJSAstNode2);
            }
        }
        m_lex.match(JavaScriptLexer.BRACE_CLOSE);
    }

    /// <summary>
    /// Builds a do node with the body in the first slot and the loop condition in the second.
    /// </summary>
    private void parseDo(YYJSAstNode _parent)
    {
        YYJSAstNode yYJSAstNode = new YYJSAstNode(m_lex);
        m_lex.match(JavaScriptLexer.KW_DO);
        _parent.AddChild(yYJSAstNode);
        // parseStatement also takes a ";" that follows the body, so `do x(); while (y)` arrives at
        // the next line positioned on `while`.
        parseStatement(yYJSAstNode);
        // An empty body such as `do ; while(x)` adds no child, so a ";" placeholder keeps the
        // condition in the second slot.
        if (yYJSAstNode.m_numChildren == 0)
        {
            YYJSAstNode child = new YYJSAstNode(JavaScriptLexer.SEMIC, ";", m_lex.m_pos);
            yYJSAstNode.AddChild(child);
        }
        m_lex.match(JavaScriptLexer.KW_WHILE);
        m_lex.match(JavaScriptLexer.PAREN_OPEN);
        YYJSAstNode child2 = parseExpression();
        yYJSAstNode.AddChild(child2);
        m_lex.match(JavaScriptLexer.PAREN_CLOSE);
    }

    /// <summary>
    /// Builds a while node of condition, then body. A body of just ";" adds no child, which leaves
    /// the condition alone.
    /// </summary>
    private void parseWhile(YYJSAstNode _parent)
    {
        YYJSAstNode yYJSAstNode = new YYJSAstNode(m_lex);
        m_lex.match(JavaScriptLexer.KW_WHILE);
        _parent.AddChild(yYJSAstNode);
        m_lex.match(JavaScriptLexer.PAREN_OPEN);
        YYJSAstNode child = parseExpression();
        yYJSAstNode.AddChild(child);
        m_lex.match(JavaScriptLexer.PAREN_CLOSE);
        parseStatement(yYJSAstNode);
    }

    /// <summary>
    /// Builds a function declaration node with three children: the name, a parameter-list node made
    /// from the "(" token whose children are the parameter names, and the body block. `function
    /// f(a, b) { }` gives f, "("[a, b] and an empty block.
    /// </summary>
    private void parseFunction(YYJSAstNode _parent)
    {
        YYJSAstNode yYJSAstNode = new YYJSAstNode(m_lex);
        m_lex.match(JavaScriptLexer.KW_FUNCTION);
        _parent.AddChild(yYJSAstNode);
        yYJSAstNode.AddChild(new YYJSAstNode(m_lex));
        m_lex.match(JavaScriptLexer.ID);
        YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
        m_lex.match(JavaScriptLexer.PAREN_OPEN);
        yYJSAstNode.AddChild(yYJSAstNode2);
        if (!m_lex._is(JavaScriptLexer.PAREN_CLOSE))
        {
            while (!m_lex.Error)
            {
                yYJSAstNode2.AddChild(new YYJSAstNode(m_lex));
                m_lex.match(JavaScriptLexer.ID);
                // The token kind returned by match decides the loop: ")" ends the list, and
                // anything else loops for another name.
                if (m_lex.match(JavaScriptLexer.COMMA, JavaScriptLexer.PAREN_CLOSE) == JavaScriptLexer.PAREN_CLOSE)
                {
                    break;
                }
            }
        }
        else
        {
            // With an empty list, the ")" is skipped and the parameter node stays childless.
            m_lex.getNextToken();
        }
        // The body must be a braced block. parseBlock adds it as the third child.
        parseBlock(yYJSAstNode);
    }

    /// <summary>
    /// Builds a try node: the protected block first, then an optional catch node holding the caught
    /// name and its block, then an optional finally node holding its block.
    /// </summary>
    private void parseTry(YYJSAstNode _parent)
    {
        YYJSAstNode yYJSAstNode = new YYJSAstNode(m_lex);
        m_lex.match(JavaScriptLexer.KW_TRY);
        _parent.AddChild(yYJSAstNode);
        parseBlock(yYJSAstNode);
        if (m_lex._is(JavaScriptLexer.KW_CATCH))
        {
            YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
            m_lex.match(JavaScriptLexer.KW_CATCH);
            yYJSAstNode.AddChild(yYJSAstNode2);
            m_lex.match(JavaScriptLexer.PAREN_OPEN);
            yYJSAstNode2.AddChild(new YYJSAstNode(m_lex));
            m_lex.match(JavaScriptLexer.ID);
            m_lex.match(JavaScriptLexer.PAREN_CLOSE);
            parseBlock(yYJSAstNode2);
        }
        if (m_lex._is(JavaScriptLexer.KW_FINALLY))
        {
            YYJSAstNode yYJSAstNode3 = new YYJSAstNode(m_lex);
            m_lex.match(JavaScriptLexer.KW_FINALLY);
            yYJSAstNode.AddChild(yYJSAstNode3);
            parseBlock(yYJSAstNode3);
        }
        // A try with neither catch nor finally is reported as an unmatched try, using the try
        // keyword's position.
        if (yYJSAstNode.m_numChildren == 1)
        {
            m_lex.m_errors.Add(new YYLexError("Syntax Error", yYJSAstNode.m_pos, "SyntaxError_UnmatchedTry", null, null, _bRegionError: false));
        }
    }

    private void parseReturn(YYJSAstNode _parent)
    {
        // A return node has at most one child, the returned expression.
        YYJSAstNode yYJSAstNode = new YYJSAstNode(m_lex);
        m_lex.match(JavaScriptLexer.KW_RETURN);
        _parent.AddChild(yYJSAstNode);
        // A return or throw right before ";" or "}" has no value, so no child is added.
        if (!m_lex._is(JavaScriptLexer.SEMIC, JavaScriptLexer.BRACE_CLOSE))
        {
            yYJSAstNode.AddChild(parseExpression());
        }
    }

    private void parseThrow(YYJSAstNode _parent)
    {
        // A throw node has the same shape as a return node.
        YYJSAstNode yYJSAstNode = new YYJSAstNode(m_lex);
        m_lex.match(JavaScriptLexer.KW_THROW);
        _parent.AddChild(yYJSAstNode);
        if (!m_lex._is(JavaScriptLexer.SEMIC, JavaScriptLexer.BRACE_CLOSE))
        {
            yYJSAstNode.AddChild(parseExpression());
        }
    }

    private void parseBreak(YYJSAstNode _parent)
    {
        // An identifier right after the keyword becomes this node's only child, the target label.
        YYJSAstNode yYJSAstNode = new YYJSAstNode(m_lex);
        m_lex.match(JavaScriptLexer.KW_BREAK);
        _parent.AddChild(yYJSAstNode);
        if (m_lex._is(JavaScriptLexer.ID))
        {
            yYJSAstNode.AddChild(new YYJSAstNode(m_lex));
            m_lex.match(JavaScriptLexer.ID);
        }
    }

    private void parseContinue(YYJSAstNode _parent)
    {
        // Same shape as parseBreak, but for continue.
        YYJSAstNode yYJSAstNode = new YYJSAstNode(m_lex);
        m_lex.match(JavaScriptLexer.KW_CONTINUE);
        _parent.AddChild(yYJSAstNode);
        if (m_lex._is(JavaScriptLexer.ID))
        {
            yYJSAstNode.AddChild(new YYJSAstNode(m_lex));
            m_lex.match(JavaScriptLexer.ID);
        }
    }


    /// <summary>
    /// Parses the innermost operand forms: a regular expression, a literal, this or an identifier,
    /// an array literal, an object literal or a parenthesised expression. Each branch consumes its
    /// own tokens and yields one node. The parenthesised form is the exception: it returns the
    /// inner expression with no wrapper, so grouping shows only in the shape of the tree.
    /// </summary>
    private YYJSAstNode parsePrimary()
    {
        YYJSAstNode yYJSAstNode = null;
        // A slash where a primary is expected starts a regular expression literal, not division;
        // "/=" is included because a regex can start with "=".
        if (m_lex._is(JavaScriptLexer.OP_DIVIDE, JavaScriptLexer.DIV_EQUAL))
        {
            m_lex.getRegularExpression();
            // After getRegularExpression has run, the node copies the lexer's current token kind,
            // text and position, and the lexer moves on.
            yYJSAstNode = new YYJSAstNode(m_lex.m_tk, m_lex.m_pTokenString, m_lex.m_pos);
            m_lex.getNextToken();
        }
        else if (m_lex._is(JavaScriptLexer.KW_NULL, JavaScriptLexer.KW_TRUE, JavaScriptLexer.KW_FALSE, JavaScriptLexer.NUM_TYPE, JavaScriptLexer.BIN_TYPE, JavaScriptLexer.STR_TYPE))
        {
            // Literals keep their own kind, text and position and get no children.
            yYJSAstNode = new YYJSAstNode(m_lex.m_tk, m_lex.m_pTokenString, m_lex.m_pos);
            m_lex.getNextToken();
        }
        else if (m_lex._is(JavaScriptLexer.KW_THIS, JavaScriptLexer.ID))
        {
            yYJSAstNode = new YYJSAstNode(m_lex);
            m_lex.getNextToken();
        }
        else if (m_lex._is(JavaScriptLexer.BRACK_OPEN))
        {
            // The array node has kind ARRAY but keeps the "[" text and position. Elements are
            // assignment expressions, and a comma right after an element is consumed with it. So
            // `[1,,2]` gives 1, EMPTY and 2, and a trailing comma as in `[1,]` adds nothing.
            yYJSAstNode = new YYJSAstNode(JavaScriptLexer.ARRAY, m_lex.m_pTokenString, m_lex.m_pos);
            m_lex.getNextToken();
            while (!m_lex.Error && !m_lex._is(JavaScriptLexer.BRACK_CLOSE, JavaScriptLexer.EOF))
            {
                if (m_lex._is(JavaScriptLexer.COMMA))
                {
                    // Each bare comma adds an EMPTY element, so `[,,]` gives two holes.
                    YYJSAstNode child = new YYJSAstNode(JavaScriptLexer.EMPTY, m_lex.m_pTokenString, m_lex.m_pos);
                    yYJSAstNode.AddChild(child);
                    m_lex.match(JavaScriptLexer.COMMA);
                }
                else if (!m_lex._is(JavaScriptLexer.BRACK_CLOSE))
                {
                    YYJSAstNode child2 = parseAssignmentExpression();
                    yYJSAstNode.AddChild(child2);
                    if (m_lex._is(JavaScriptLexer.COMMA))
                    {
                        m_lex.match(JavaScriptLexer.COMMA);
                    }
                }
            }
            m_lex.match(JavaScriptLexer.BRACK_CLOSE);
        }
        else if (m_lex._is(JavaScriptLexer.BRACE_OPEN))
        {
            // The object node has kind OBJECT and keeps the "{" position. Each entry's key node is
            // built from whatever token comes first. m_lastTk is tested against ID, so only an
            // identifier key can start an accessor.
            yYJSAstNode = new YYJSAstNode(JavaScriptLexer.OBJECT, m_lex.m_pTokenString, m_lex.m_pos);
            m_lex.getNextToken();
            if (!m_lex._is(JavaScriptLexer.BRACE_CLOSE))
            {
                while (!m_lex.Error)
                {
                    YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
                    m_lex.getNextToken();
                    // `get` or `set` followed by anything but ":" is an accessor; followed by ":"
                    // it is an ordinary property named get or set.
                    if (m_lex.m_lastTk == JavaScriptLexer.ID && string.Compare(yYJSAstNode2.m_tokString, "get") == 0 && !m_lex._is(JavaScriptLexer.COLON))
                    {
                        // A getter becomes OBJ_PROP_GET with three children: its name, an empty
                        // "(" node and the body block. The setter below does the same, with its
                        // one parameter name under the "(" node.
                        yYJSAstNode2.m_token = JavaScriptLexer.OBJ_PROP_GET;
                        yYJSAstNode.AddChild(yYJSAstNode2);
                        // The accessor's name is stored with kind ID, whatever token the lexer
                        // gave for it.
                        YYJSAstNode child3 = new YYJSAstNode(JavaScriptLexer.ID, m_lex.m_pTokenString, m_lex.m_pos);
                        yYJSAstNode2.AddChild(child3);
                        m_lex.getNextToken();
                        YYJSAstNode yYJSAstNode3 = new YYJSAstNode(m_lex);
                        yYJSAstNode2.AddChild(yYJSAstNode3);
                        m_lex.match(JavaScriptLexer.PAREN_OPEN);
                        m_lex.match(JavaScriptLexer.PAREN_CLOSE);
                        parseBlock(yYJSAstNode2);
                    }
                    else if (m_lex.m_lastTk == JavaScriptLexer.ID && string.Compare(yYJSAstNode2.m_tokString, "set") == 0 && !m_lex._is(JavaScriptLexer.COLON))
                    {
                        yYJSAstNode2.m_token = JavaScriptLexer.OBJ_PROP_SET;
                        yYJSAstNode.AddChild(yYJSAstNode2);
                        YYJSAstNode child4 = new YYJSAstNode(JavaScriptLexer.ID, m_lex.m_pTokenString, m_lex.m_pos);
                        yYJSAstNode2.AddChild(child4);
                        m_lex.getNextToken();
                        YYJSAstNode yYJSAstNode4 = new YYJSAstNode(m_lex);
                        yYJSAstNode2.AddChild(yYJSAstNode4);
                        m_lex.match(JavaScriptLexer.PAREN_OPEN);
                        YYJSAstNode yYJSAstNode5 = new YYJSAstNode(m_lex);
                        m_lex.match(JavaScriptLexer.ID);
                        yYJSAstNode4.AddChild(yYJSAstNode5);
                        m_lex.match(JavaScriptLexer.PAREN_CLOSE);
                        parseBlock(yYJSAstNode2);
                    }
                    else
                    {
                        // An ordinary entry keeps its key node, which takes the value expression
                        // after the ":" as its only child.
                        yYJSAstNode.AddChild(yYJSAstNode2);
                        m_lex.match(JavaScriptLexer.COLON);
                        YYJSAstNode child5 = parseAssignmentExpression();
                        yYJSAstNode2.AddChild(child5);
                    }
                    // Each entry must be followed by "," or "}"; the returned token decides
                    // whether to loop again.
                    if (m_lex.match(JavaScriptLexer.COMMA, JavaScriptLexer.BRACE_CLOSE) == JavaScriptLexer.BRACE_CLOSE)
                    {
                        break;
                    }
                }
            }
            else
            {
                // `{}` has no entries, so the "}" is skipped and the object node stays childless.
                m_lex.getNextToken();
            }
        }
        else if (m_lex._is(JavaScriptLexer.PAREN_OPEN))
        {
            m_lex.getNextToken();
            yYJSAstNode = parseExpression();
            m_lex.match(JavaScriptLexer.PAREN_CLOSE);
        }
        // No primary form matched, so a syntax error is logged and null is returned to the caller.
        if (yYJSAstNode == null)
        {
            // The error is logged at the current position, and the token that caused it is left
            // unconsumed.
            m_lex.m_errors.Add(new YYLexError("Syntax Error", m_lex.m_pos, "SyntaxError_Unexpected", null, null, _bRegionError: false));
        }
        return yYJSAstNode;
    }

    /// <summary>
    /// Parses new-expressions, function expressions and primaries, then applies any run of ".", "["
    /// and "(" suffixes from left to right. Each suffix node wraps the expression built so far as
    /// its first child. For `a.b[c](d)` the result is a "(" node holding a "[" node and d; the "["
    /// node holds a "." node and c, and the "." node holds a and b.
    /// </summary>
    private YYJSAstNode parseMemberExpression(bool insideNew = false)
    {
        YYJSAstNode yYJSAstNode = null;
        if (m_lex._is(JavaScriptLexer.KW_NEW))
        {
            // The new node's one child is the callee, parsed with insideNew set. So `new
            // Foo(1).bar()` gives a call over "." over new, where new holds the call Foo(1).
            yYJSAstNode = new YYJSAstNode(m_lex);
            m_lex.getNextToken();
            YYJSAstNode child = parseMemberExpression(insideNew: true);
            yYJSAstNode.AddChild(child);
        }
        else if (m_lex._is(JavaScriptLexer.KW_FUNCTION))
        {
            // A function expression has the same three children as a declaration, except that a
            // missing name is replaced by a FUNCTION_NONAME node taken at the current token's
            // position. Suffixes may follow it, as in `function(){}()`.
            yYJSAstNode = new YYJSAstNode(m_lex);
            m_lex.getNextToken();
            if (m_lex._is(JavaScriptLexer.ID))
            {
                yYJSAstNode.AddChild(new YYJSAstNode(m_lex));
                m_lex.match(JavaScriptLexer.ID);
            }
            else
            {
                YYJSAstNode child2 = new YYJSAstNode(JavaScriptLexer.FUNCTION_NONAME, m_lex.m_pTokenString, m_lex.m_pos);
                yYJSAstNode.AddChild(child2);
            }
            YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
            m_lex.match(JavaScriptLexer.PAREN_OPEN);
            yYJSAstNode.AddChild(yYJSAstNode2);
            if (!m_lex._is(JavaScriptLexer.PAREN_CLOSE))
            {
                while (!m_lex.Error)
                {
                    yYJSAstNode2.AddChild(new YYJSAstNode(m_lex));
                    m_lex.match(JavaScriptLexer.ID);
                    if (m_lex.match(JavaScriptLexer.COMMA, JavaScriptLexer.PAREN_CLOSE) == JavaScriptLexer.PAREN_CLOSE)
                    {
                        break;
                    }
                }
            }
            else
            {
                m_lex.getNextToken();
            }
            parseBlock(yYJSAstNode);
        }
        else
        {
            yYJSAstNode = parsePrimary();
        }
        while (!m_lex.Error && m_lex._is(JavaScriptLexer.DOT, JavaScriptLexer.BRACK_OPEN, JavaScriptLexer.PAREN_OPEN))
        {
            if (m_lex._is(JavaScriptLexer.DOT))
            {
                YYJSAstNode yYJSAstNode3 = new YYJSAstNode(m_lex);
                yYJSAstNode3.AddChild(yYJSAstNode);
                m_lex.getNextToken();
                // The name after "." is recorded with kind ID without any check of what the token
                // was, so `x.default` also parses.
                YYJSAstNode child3 = new YYJSAstNode(JavaScriptLexer.ID, m_lex.m_pTokenString, m_lex.m_pos);
                m_lex.getNextToken();
                yYJSAstNode3.AddChild(child3);
                yYJSAstNode = yYJSAstNode3;
            }
            else if (m_lex._is(JavaScriptLexer.PAREN_OPEN))
            {
                // A call node is made from the "(" token and takes the callee first, then one
                // child per argument.
                YYJSAstNode yYJSAstNode4 = new YYJSAstNode(m_lex);
                yYJSAstNode4.AddChild(yYJSAstNode);
                yYJSAstNode = yYJSAstNode4;
                m_lex.getNextToken();
                if (!m_lex._is(JavaScriptLexer.PAREN_CLOSE))
                {
                    do
                    {
                        // Arguments are assignment expressions, so commas here separate arguments
                        // rather than forming a comma expression.
                        YYJSAstNode child4 = parseAssignmentExpression();
                        yYJSAstNode.AddChild(child4);
                    }
                    while (m_lex.match(JavaScriptLexer.COMMA, JavaScriptLexer.PAREN_CLOSE) != JavaScriptLexer.PAREN_CLOSE);
                }
                else
                {
                    // With an empty argument list, the ")" is skipped and the callee stays the
                    // only child.
                    m_lex.getNextToken();
                }
                // Inside `new`, only the first argument list belongs to the constructor, so the
                // loop stops and later calls apply to the new object.
                if (insideNew)
                {
                    break;
                }
            }
            else
            {
                YYJSAstNode yYJSAstNode5 = new YYJSAstNode(m_lex);
                yYJSAstNode5.AddChild(yYJSAstNode);
                // The index expression is a full comma expression, so `a[x, y]` indexes by y's
                // value.
                m_lex.getNextToken();
                YYJSAstNode child5 = parseExpression();
                yYJSAstNode5.AddChild(child5);
                yYJSAstNode = yYJSAstNode5;
                m_lex.match(JavaScriptLexer.BRACK_CLOSE);
            }
        }
        return yYJSAstNode;
    }

    private YYJSAstNode parseLeftHandSide()
    {
        return parseMemberExpression();
    }

    /// <summary>
    /// At most one postfix ++ or -- is taken, and it wraps the whole member expression, so `a.b++`
    /// gives post-increment over the "." node.
    /// </summary>
    private YYJSAstNode parsePostfix()
    {
        YYJSAstNode yYJSAstNode = parseLeftHandSide();
        if (m_lex._is(JavaScriptLexer.OP_INCREMENT, JavaScriptLexer.OP_DECREMENT))
        {
            YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
            // The new node was built from the current token, so its m_token is the ++ or -- just
            // read, and that choice decides which post-form it becomes.
            yYJSAstNode2.m_token = ((yYJSAstNode2.m_token != JavaScriptLexer.OP_INCREMENT) ? JavaScriptLexer.OP_POST_DECREMENT : JavaScriptLexer.OP_POST_INCREMENT);
            yYJSAstNode2.AddChild(yYJSAstNode);
            m_lex.getNextToken();
            yYJSAstNode = yYJSAstNode2;
        }
        return yYJSAstNode;
    }

    private YYJSAstNode parseUnary()
    {
        YYJSAstNode yYJSAstNode = null;
        YYJSAstNode yYJSAstNode2 = null;
        // Prefix operators are chained, each holding the next as its child; `- !x` gives `-` over
        // `!` over x, and the outermost one is returned.
        while (!m_lex.Error && m_lex._is(JavaScriptLexer.OP_TYPEOF, JavaScriptLexer.OP_VOID, JavaScriptLexer.OP_DELETE, JavaScriptLexer.OP_INCREMENT, JavaScriptLexer.OP_DECREMENT, JavaScriptLexer.OP_PLUS, JavaScriptLexer.OP_MINUS, JavaScriptLexer.NOT, JavaScriptLexer.OP_NOT))
        {
            YYJSAstNode yYJSAstNode3 = new YYJSAstNode(m_lex);
            // match is given the current token's own kind, so it just consumes the operator.
            m_lex.match(m_lex.m_tk);
            if (yYJSAstNode2 != null)
            {
                yYJSAstNode2.AddChild(yYJSAstNode3);
            }
            else
            {
                yYJSAstNode = yYJSAstNode3;
            }
            yYJSAstNode2 = yYJSAstNode3;
        }
        YYJSAstNode yYJSAstNode4 = parsePostfix();
        if (yYJSAstNode2 != null)
        {
            yYJSAstNode2.AddChild(yYJSAstNode4);
            // When prefixes are present, the postfix result goes under the innermost one. `-x++`
            // gives "-" over post-increment over x, because the postfix form is parsed first.
            yYJSAstNode4 = yYJSAstNode;
        }
        return yYJSAstNode4;
    }

    /// <summary>
    /// Groups *, / and % to the left by making each new operator node the parent of everything
    /// parsed so far. `a * b / c` becomes "/" over ["*" over [a, b], c].
    /// </summary>
    private YYJSAstNode parseMultiplicative()
    {
        YYJSAstNode yYJSAstNode = parseUnary();
        // The check on m_currCh keeps "/=" or "*=" from being read as a plain operator here, which
        // leaves it to assignment parsing.
        if (m_lex._is(JavaScriptLexer.STAR, JavaScriptLexer.OP_DIVIDE, JavaScriptLexer.PERCENT) && m_lex.m_currCh != '=')
        {
            do
            {
                YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
                yYJSAstNode2.AddChild(yYJSAstNode);
                m_lex.match(m_lex.m_tk);
                yYJSAstNode = parseUnary();
                yYJSAstNode2.AddChild(yYJSAstNode);
                yYJSAstNode = yYJSAstNode2;
            }
            while (!m_lex.Error && m_lex._is(JavaScriptLexer.STAR, JavaScriptLexer.OP_DIVIDE, JavaScriptLexer.PERCENT));
        }
        return yYJSAstNode;
    }

    /// <summary>
    /// Groups + and - to the left in the same way: `a - b + c` gives "+" holding "-"[a, b] and c.
    /// </summary>
    private YYJSAstNode parseAdditive()
    {
        YYJSAstNode yYJSAstNode = parseMultiplicative();
        if (m_lex._is(JavaScriptLexer.OP_PLUS, JavaScriptLexer.OP_MINUS))
        {
            do
            {
                YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
                yYJSAstNode2.AddChild(yYJSAstNode);
                m_lex.match(m_lex.m_tk);
                yYJSAstNode = parseMultiplicative();
                yYJSAstNode2.AddChild(yYJSAstNode);
                yYJSAstNode = yYJSAstNode2;
            }
            while (!m_lex.Error && m_lex._is(JavaScriptLexer.OP_PLUS, JavaScriptLexer.OP_MINUS));
        }
        return yYJSAstNode;
    }

    /// <summary>
    /// `a &lt;&lt; b &gt;&gt; c` gives one "&lt;&lt;" node with children a, b and c; the "&gt;&gt;"
    /// is only read by match.
    /// </summary>
    private YYJSAstNode parseShift()
    {
        YYJSAstNode yYJSAstNode = parseAdditive();
        if (m_lex._is(JavaScriptLexer.OP_SHL, JavaScriptLexer.OP_SHR, JavaScriptLexer.OP_ASR))
        {
            // Unlike the additive level, one shift node collects every operand as a flat list of
            // children, and all operators after the first go into no node.
            YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
            yYJSAstNode2.AddChild(yYJSAstNode);
            do
            {
                m_lex.match(m_lex.m_tk);
                yYJSAstNode = parseAdditive();
                yYJSAstNode2.AddChild(yYJSAstNode);
            }
            while (!m_lex.Error && m_lex._is(JavaScriptLexer.OP_SHL, JavaScriptLexer.OP_SHR, JavaScriptLexer.OP_ASR));
            yYJSAstNode = yYJSAstNode2;
        }
        return yYJSAstNode;
    }

    /// <summary>
    /// As at the shift level, the operands of a chain go flat into one node that keeps the first
    /// operator's token: `a &lt; b &lt;= c` gives "&lt;"[a, b, c]. The two branches differ only in
    /// whether KW_IN is accepted.
    /// </summary>
    private YYJSAstNode parseRelational()
    {
        YYJSAstNode yYJSAstNode = parseShift();
        // With PARSE_FLAGS_NO_IN set (inside a for header), `in` is left unconsumed so parseFor
        // can see it as the for-in separator; otherwise `in` is a relational operator like `<`.
        if ((m_flags & EParseFlags.PARSE_FLAGS_NO_IN) == EParseFlags.PARSE_FLAGS_NO_IN && m_lex._is(JavaScriptLexer.OP_LEQ, JavaScriptLexer.OP_GEQ, JavaScriptLexer.LT, JavaScriptLexer.GT, JavaScriptLexer.KW_INSTANCEOF))
        {
            YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
            yYJSAstNode2.AddChild(yYJSAstNode);
            do
            {
                m_lex.match(m_lex.m_tk);
                yYJSAstNode = parseShift();
                yYJSAstNode2.AddChild(yYJSAstNode);
            }
            while (!m_lex.Error && m_lex._is(JavaScriptLexer.OP_LEQ, JavaScriptLexer.OP_GEQ, JavaScriptLexer.LT, JavaScriptLexer.GT, JavaScriptLexer.KW_INSTANCEOF));
            yYJSAstNode = yYJSAstNode2;
        }
        else if ((m_flags & EParseFlags.PARSE_FLAGS_NO_IN) == 0 && m_lex._is(JavaScriptLexer.OP_LEQ, JavaScriptLexer.OP_GEQ, JavaScriptLexer.LT, JavaScriptLexer.GT, JavaScriptLexer.KW_INSTANCEOF, JavaScriptLexer.KW_IN))
        {
            YYJSAstNode yYJSAstNode3 = new YYJSAstNode(m_lex);
            yYJSAstNode3.AddChild(yYJSAstNode);
            do
            {
                m_lex.match(m_lex.m_tk);
                yYJSAstNode = parseShift();
                yYJSAstNode3.AddChild(yYJSAstNode);
            }
            while (!m_lex.Error && m_lex._is(JavaScriptLexer.OP_LEQ, JavaScriptLexer.OP_GEQ, JavaScriptLexer.LT, JavaScriptLexer.GT, JavaScriptLexer.KW_INSTANCEOF, JavaScriptLexer.KW_IN));
            yYJSAstNode = yYJSAstNode3;
        }
        return yYJSAstNode;
    }

    /// <summary>
    /// Equality chains are flat too: `a == b != c` gives "=="[a, b, c].
    /// </summary>
    private YYJSAstNode parseEquality()
    {
        YYJSAstNode yYJSAstNode = parseRelational();
        if (m_lex._is(JavaScriptLexer.OP_SAME, JavaScriptLexer.OP_NSAME, JavaScriptLexer.OP_EQ, JavaScriptLexer.OP_NE))
        {
            YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
            yYJSAstNode2.AddChild(yYJSAstNode);
            do
            {
                m_lex.match(m_lex.m_tk);
                yYJSAstNode = parseRelational();
                yYJSAstNode2.AddChild(yYJSAstNode);
            }
            while (!m_lex.Error && m_lex._is(JavaScriptLexer.OP_SAME, JavaScriptLexer.OP_NSAME, JavaScriptLexer.OP_EQ, JavaScriptLexer.OP_NE));
            yYJSAstNode = yYJSAstNode2;
        }
        return yYJSAstNode;
    }

    /// <summary>
    /// Each bitwise level collects a chain under one node of its single operator, so `a &amp; b
    /// &amp; c` gives "&amp;"[a, b, c] and the flat shape loses nothing.
    /// </summary>
    private YYJSAstNode parseBitwiseAND()
    {
        YYJSAstNode yYJSAstNode = parseEquality();
        if (m_lex._is(JavaScriptLexer.AMPERSAND))
        {
            YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
            yYJSAstNode2.AddChild(yYJSAstNode);
            do
            {
                m_lex.match(JavaScriptLexer.AMPERSAND);
                yYJSAstNode = parseEquality();
                yYJSAstNode2.AddChild(yYJSAstNode);
            }
            while (!m_lex.Error && m_lex._is(JavaScriptLexer.AMPERSAND));
            yYJSAstNode = yYJSAstNode2;
        }
        return yYJSAstNode;
    }

    /// <summary>
    /// Same flat collection as parseBitwiseAND, but for ^.
    /// </summary>
    private YYJSAstNode parseBitwiseXOR()
    {
        YYJSAstNode yYJSAstNode = parseBitwiseAND();
        if (m_lex._is(JavaScriptLexer.OP_XOR))
        {
            YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
            yYJSAstNode2.AddChild(yYJSAstNode);
            do
            {
                m_lex.match(JavaScriptLexer.OP_XOR);
                yYJSAstNode = parseBitwiseAND();
                yYJSAstNode2.AddChild(yYJSAstNode);
            }
            while (!m_lex.Error && m_lex._is(JavaScriptLexer.OP_XOR));
            yYJSAstNode = yYJSAstNode2;
        }
        return yYJSAstNode;
    }

    /// <summary>
    /// Same flat collection again, for |, one level above ^.
    /// </summary>
    private YYJSAstNode parseBitwiseOR()
    {
        YYJSAstNode yYJSAstNode = parseBitwiseXOR();
        if (m_lex._is(JavaScriptLexer.OP_OR))
        {
            YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
            yYJSAstNode2.AddChild(yYJSAstNode);
            do
            {
                m_lex.match(JavaScriptLexer.OP_OR);
                yYJSAstNode = parseBitwiseXOR();
                yYJSAstNode2.AddChild(yYJSAstNode);
            }
            while (!m_lex.Error && m_lex._is(JavaScriptLexer.OP_OR));
            yYJSAstNode = yYJSAstNode2;
        }
        return yYJSAstNode;
    }

    /// <summary>
    /// Trace of `a &amp;&amp; b &amp;&amp; c`: the first node N1 takes a, and then b is parsed. On
    /// the second &amp;&amp;, a node N2 is added under N1 and takes b, and then c is parsed. At the
    /// end c goes under N2, which gives N1[a, N2[b, c]].
    /// </summary>
    private YYJSAstNode parseLogicAND()
    {
        YYJSAstNode yYJSAstNode = parseBitwiseOR();
        if (m_lex._is(JavaScriptLexer.OP_AND))
        {
            YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
            m_lex.match(JavaScriptLexer.OP_AND);
            yYJSAstNode2.AddChild(yYJSAstNode);
            // A chain like `a && b && c` nests to the right: the first node is returned, and each
            // later && node hangs off the one before it.
            YYJSAstNode result = yYJSAstNode2;
            yYJSAstNode = parseBitwiseOR();
            while (!m_lex.Error && m_lex._is(JavaScriptLexer.OP_AND))
            {
                YYJSAstNode yYJSAstNode3 = new YYJSAstNode(m_lex);
                yYJSAstNode2.AddChild(yYJSAstNode3);
                m_lex.match(JavaScriptLexer.OP_AND);
                yYJSAstNode3.AddChild(yYJSAstNode);
                yYJSAstNode = parseBitwiseOR();
                yYJSAstNode2 = yYJSAstNode3;
            }
            yYJSAstNode2.AddChild(yYJSAstNode);
            yYJSAstNode = result;
        }
        return yYJSAstNode;
    }

    /// <summary>
    /// Uses the same right-nested chaining as parseLogicAND, with &amp;&amp; chains as the
    /// operands: `a || b &amp;&amp; c` gives "||"[a, "&amp;&amp;"[b, c]].
    /// </summary>
    private YYJSAstNode parseLogicOR()
    {
        YYJSAstNode yYJSAstNode = parseLogicAND();
        if (m_lex._is(JavaScriptLexer.OP_OR2))
        {
            YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
            m_lex.match(JavaScriptLexer.OP_OR2);
            yYJSAstNode2.AddChild(yYJSAstNode);
            YYJSAstNode result = yYJSAstNode2;
            yYJSAstNode = parseLogicAND();
            while (!m_lex.Error && m_lex._is(JavaScriptLexer.OP_OR2))
            {
                YYJSAstNode yYJSAstNode3 = new YYJSAstNode(m_lex);
                yYJSAstNode2.AddChild(yYJSAstNode3);
                m_lex.match(JavaScriptLexer.OP_OR2);
                yYJSAstNode3.AddChild(yYJSAstNode);
                yYJSAstNode = parseLogicAND();
                yYJSAstNode2 = yYJSAstNode3;
            }
            yYJSAstNode2.AddChild(yYJSAstNode);
            yYJSAstNode = result;
        }
        return yYJSAstNode;
    }

    /// <summary>
    /// Builds a "?" node of condition, true value and false value. Both branches are assignment
    /// expressions, so `a ? b : c ? d : e` nests the second conditional in the third slot.
    /// </summary>
    private YYJSAstNode parseCondition()
    {
        YYJSAstNode yYJSAstNode = parseLogicOR();
        if (m_lex._is(JavaScriptLexer.QUEST))
        {
            YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
            yYJSAstNode2.AddChild(yYJSAstNode);
            m_lex.match(JavaScriptLexer.QUEST);
            YYJSAstNode child = parseAssignmentExpression();
            yYJSAstNode2.AddChild(child);
            m_lex.match(JavaScriptLexer.COLON);
            YYJSAstNode child2 = parseAssignmentExpression();
            yYJSAstNode2.AddChild(child2);
            yYJSAstNode = yYJSAstNode2;
        }
        return yYJSAstNode;
    }

    /// <summary>
    /// Parses an arrow function or an assignment; otherwise it returns the conditional expression
    /// unchanged.
    /// </summary>
    private YYJSAstNode parseAssignmentExpression()
    {
        YYJSAstNode yYJSAstNode = parseCondition();
        // An arrow function's parameter list is whatever the condition parse produced on the left;
        // the body is a block or one expression.
        if (m_lex._is(JavaScriptLexer.ARROW))
        {
            // The arrow node takes the "=>" token. `(a, b) => a + b` gives "=>" holding the ","
            // node [a, b] and the "+" node; a braced body becomes a block child instead.
            YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
            m_lex.getNextToken();
            yYJSAstNode2.AddChild(yYJSAstNode);
            if (m_lex._is(JavaScriptLexer.BRACE_OPEN))
            {
                parseBlock(yYJSAstNode2);
            }
            else
            {
                yYJSAstNode2.AddChild(parseAssignmentExpression());
            }
            yYJSAstNode = yYJSAstNode2;
        }
        else if (m_lex._is(JavaScriptLexer.EQUAL, JavaScriptLexer.MUL_EQUAL, JavaScriptLexer.DIV_EQUAL, JavaScriptLexer.MOD_EQUAL, JavaScriptLexer.PLUS_EQUAL, JavaScriptLexer.MINUS_EQUAL, JavaScriptLexer.SHL_EQUAL, JavaScriptLexer.SHR_EQUAL, JavaScriptLexer.ASR_EQUAL, JavaScriptLexer.AND_EQUAL, JavaScriptLexer.XOR_EQUAL, JavaScriptLexer.OR_EQUAL))
        {
            // The assignment node keeps the operator token, so `x += 1` gives "+="[x, 1]. The left
            // side is whatever the conditional parse produced.
            YYJSAstNode yYJSAstNode3 = new YYJSAstNode(m_lex);
            yYJSAstNode3.AddChild(yYJSAstNode);
            m_lex.getNextToken();
            // Assignment recurses on the right, so `a = b = c` groups as `a = (b = c)`.
            yYJSAstNode = parseAssignmentExpression();
            yYJSAstNode3.AddChild(yYJSAstNode);
            yYJSAstNode = yYJSAstNode3;
        }
        return yYJSAstNode;
    }

    /// <summary>
    /// Comma expressions are flat: `a, b, c` gives one "," node with three children.
    /// </summary>
    private YYJSAstNode parseExpression()
    {
        YYJSAstNode yYJSAstNode = parseAssignmentExpression();
        if (m_lex._is(JavaScriptLexer.COMMA))
        {
            YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
            yYJSAstNode2.AddChild(yYJSAstNode);
            do
            {
                m_lex.match(JavaScriptLexer.COMMA);
                yYJSAstNode = parseAssignmentExpression();
                yYJSAstNode2.AddChild(yYJSAstNode);
            }
            while (!m_lex.Error && m_lex._is(JavaScriptLexer.COMMA));
            yYJSAstNode = yYJSAstNode2;
        }
        return yYJSAstNode;
    }

    /// <summary>
    /// Builds a var or const node with one ID child per declared name. Each name holds its
    /// initializer if one follows "=".
    /// </summary>
    private void parseVarAndConst(YYJSAstNode _parent)
    {
        // The statement node uses m_posToken so it points at the var or const keyword.
        YYJSAstNode yYJSAstNode = new YYJSAstNode(m_lex.m_tk, m_lex.m_pTokenString, m_lex.m_posToken);
        _parent.AddChild(yYJSAstNode);
        do
        {
            
            // On the first pass this skips the var or const keyword, and on later passes it skips
            // the comma, which is why the loop advances before it reads each name.
            m_lex.getNextToken();
            YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
            yYJSAstNode.AddChild(yYJSAstNode2);
            m_lex.match(JavaScriptLexer.ID);
            // Every declared name is noted as a local no matter how deeply it is nested; a
            // repeated name simply overwrites its entry.
            m_locals[yYJSAstNode2.m_tokString] = yYJSAstNode2.m_tokString;
            if (m_lex._is(JavaScriptLexer.EQUAL))
            {
                m_lex.match(JavaScriptLexer.EQUAL);
                YYJSAstNode child = parseAssignmentExpression();
                yYJSAstNode2.AddChild(child);
            }
        } while (!m_lex.Error && m_lex._is(JavaScriptLexer.COMMA));
    }


    /// <summary>
    /// Builds a block node from the "{" token and adds each statement inside it as a child; `{}`
    /// yields a childless block.
    /// </summary>
    private void parseBlock(YYJSAstNode _parent)
    {
        YYJSAstNode yYJSAstNode = new YYJSAstNode(m_lex);
        _parent.AddChild(yYJSAstNode);
        m_lex.match(JavaScriptLexer.BRACE_OPEN);
        while (!m_lex.Error && !m_lex._is(JavaScriptLexer.BRACE_CLOSE, JavaScriptLexer.EOF))
        {
            parseStatement(yYJSAstNode);
        }
        m_lex.match(JavaScriptLexer.BRACE_CLOSE);
    }

    /// <summary>
    /// Builds an if node of condition, then branch and optional else branch. A then branch of just
    /// ";" adds no child, so in `if (x); else y();` the else statement takes the second slot.
    /// </summary>
    private void parseIf(YYJSAstNode _parent)
    {
        YYJSAstNode yYJSAstNode = new YYJSAstNode(m_lex);
        m_lex.match(JavaScriptLexer.KW_IF);
        _parent.AddChild(yYJSAstNode);
        m_lex.match(JavaScriptLexer.PAREN_OPEN);
        YYJSAstNode child = parseExpression();
        yYJSAstNode.AddChild(child);
        m_lex.match(JavaScriptLexer.PAREN_CLOSE);
        parseStatement(yYJSAstNode);
        if (m_lex._is(JavaScriptLexer.KW_ELSE))
        {
            m_lex.match(JavaScriptLexer.KW_ELSE);
            parseStatement(yYJSAstNode);
        }
    }

    /// <summary>
    /// Dispatches on the current token to one statement method, or else parses an expression
    /// statement; each method attaches its node to _parent. A lone ";" adds nothing, and EOF
    /// returns without touching the parent.
    /// </summary>
    private void parseStatement(YYJSAstNode _parent)
    {
        switch (m_lex.m_tk)
        {
            case JavaScriptLexer.BRACE_OPEN:
                parseBlock(_parent);
                break;
            case JavaScriptLexer.SEMIC:
                m_lex.getNextToken();
                break;
            case JavaScriptLexer.KW_VAR:
            case JavaScriptLexer.KW_CONST:
                parseVarAndConst(_parent);
                break;
            case JavaScriptLexer.KW_WITH:
                parseWith(_parent);
                break;
            case JavaScriptLexer.KW_IF:
                parseIf(_parent);
                break;
            case JavaScriptLexer.KW_SWITCH:
                parseSwitch(_parent);
                break;
            case JavaScriptLexer.KW_DO:
                parseDo(_parent);
                break;
            case JavaScriptLexer.KW_WHILE:
                parseWhile(_parent);
                break;
            case JavaScriptLexer.KW_FOR:
                parseFor(_parent);
                break;
            case JavaScriptLexer.KW_FUNCTION:
                parseFunction(_parent);
                break;
            case JavaScriptLexer.KW_TRY:
                parseTry(_parent);
                break;
            case JavaScriptLexer.KW_RETURN:
                parseReturn(_parent);
                break;
            case JavaScriptLexer.KW_THROW:
                parseThrow(_parent);
                break;
            case JavaScriptLexer.KW_BREAK:
                parseBreak(_parent);
                break;
            case JavaScriptLexer.KW_CONTINUE:
                parseContinue(_parent);
                break;
            case JavaScriptLexer.EOF:
                return;
            default:
                {
                    YYJSAstNode yYJSAstNode = parseExpression();
                    // An expression that is a single identifier followed by ":" becomes a labelled
                    // statement, with the label node wrapping the identifier.
                    if (m_lex._is(JavaScriptLexer.COLON) && yYJSAstNode.m_token == JavaScriptLexer.ID)
                    {
                        // The label node is built from the ":" token. For `outer: for (...)` this
                        // yields the label node here, and the next call parses the for loop as the
                        // following sibling.
                        YYJSAstNode yYJSAstNode2 = new YYJSAstNode(m_lex);
                        m_lex.getNextToken();
                        yYJSAstNode2.AddChild(yYJSAstNode);
                        yYJSAstNode = yYJSAstNode2;
                    }
                    _parent.AddChild(yYJSAstNode);
                    break;
                }
        }
        // A trailing ";" is optional after any statement and is taken here if present.
        if (m_lex._is(JavaScriptLexer.SEMIC))
        {
            m_lex.match(JavaScriptLexer.SEMIC);
        }
    }

    /// <summary>
    /// Parses the whole input into m_root. An exception is logged, and tokens are skipped to the
    /// next ";", "}" or EOF so parsing can carry on.
    /// </summary>
    public void parseCode()
    {
        // The inner loop does the parsing; this outer loop lets parsing resume after an exception
        // has unwound out of the inner one.
        while (!m_lex.Error && m_lex.m_tk != JavaScriptLexer.EOF)
        {
            try
            {
                do
                {
                    parseStatement(m_root);
                }
                while (!m_lex.Error && m_lex.m_tk != JavaScriptLexer.EOF);
            }
            catch (Exception ex)
            {
                m_lex.m_errors.Add(new YYLexError("Error", m_lex.m_pos, "SyntaxError_ExceptionParsing", new string[1] { ex.ToString() }, null, _bRegionError: false));
                // Skipping stops on a ";" or "}" and leaves that token for the next statement.
                while (!m_lex._is(JavaScriptLexer.SEMIC, JavaScriptLexer.BRACE_CLOSE, JavaScriptLexer.EOF))
                {
                    m_lex.getNextToken();
                }
            }
        }
    }

    /// <summary>
    /// Parses one expression and discards the node; only errors are recorded.
    /// </summary>
    public void ParseExpression()
    {
        // Any exception is logged in the lexer's error list instead of being thrown to the caller.
        try
        {
            parseExpression();
        }
        catch (Exception ex)
        {
            m_lex.m_errors.Add(new YYLexError("Error", m_lex.m_pos, "SyntaxError_ExceptionParsing", new string[1] { ex.ToString() }, null, _bRegionError: false));
        }
    }
}
