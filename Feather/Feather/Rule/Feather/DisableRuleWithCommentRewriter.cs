/*
 * Rewrites a script to suppress one lint rule by inserting Feather comments into the whitespace
 * before chosen tokens, and offers this and severity changes as quick fixes. While the base
 * rewrite walks the tree, each overridden node records tokens found on the flagged token's line
 * and on the line after it. Once the walk returns, the script visit writes a disable comment,
 * either at the script start or before the earliest token on the flagged line. In scoped mode it
 * also writes a restore comment before the chosen later token. RaiseQuickFixes offers three
 * comment fixes built on this rewriter and four fixes that set the rule's severity and save
 * settings.
 */
using System;
using DalroMex.Feather.Config;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Rewriting;
using SolbeTec.GUI.Gadgets;

namespace DalroMex.Feather.Rule.Feather
{
    /// <summary>
    /// The tracked tokens are never reset, so each instance serves one rewrite; RaiseQuickFixes
    /// builds a new one on every click.
    /// </summary>
    internal sealed class DisableRuleWithCommentRewriter : RewriteVisitor
    {
        /// <summary>
        /// Token on the flagged line with the smallest Position. It receives the disable comment in
        /// Once and Scoped modes.
        /// </summary>
        private Token? earliestToken;
        /// <summary>
        /// Token that receives the restore comment. It is the largest-Position end on the flagged
        /// line until a token on the next line is seen, which then replaces it.
        /// </summary>
        private Token? latestToken;

        private readonly DisableRuleMode mode;
        private readonly string code;
        /// <summary>
        /// Only this token's Line is used, to pick the line the comment applies to.
        /// </summary>
        private readonly Token token;

        public DisableRuleWithCommentRewriter(DisableRuleMode mode, string code, Token token)
        {
            if (code == null) throw new ArgumentNullException(nameof(code));
            if (token == null) throw new ArgumentNullException(nameof(token));

            this.mode = mode;
            this.code = code;
            this.token = token;
        }

        /// <summary>
        /// The start token falls back from StartToken to the left paren, then the left brace. The
        /// end token prefers the terminating semicolon, then the right brace, right paren and
        /// EndToken, so a statement's span reaches its semicolon or closing bracket.
        /// </summary>
        private void ProcessExpression(Expression expression)
        {
            Token? startToken = expression.StartToken ?? expression.LeftParenToken ?? expression.LeftBraceToken,
                   endToken = expression.TerminatingSemicolon ?? expression.RightBraceToken ?? expression.RightParenToken ?? expression.EndToken;

            // On the flagged line, the smallest start Position wins the disable anchor and the
            // largest end Position wins the restore anchor.
            if (startToken != null && startToken.Line == this.token.Line)
            {
                if (this.earliestToken == null) this.earliestToken = startToken;
                else if (startToken.Position < this.earliestToken.Position) this.earliestToken = startToken;
            }

            if (endToken != null && endToken.Line == this.token.Line)
            {
                if (this.latestToken == null) this.latestToken = endToken;
                else if (endToken.Position > this.latestToken.Position) this.latestToken = endToken;
            }

            if (startToken != null && startToken.Line == this.token.Line + 1)
            {
                if (this.latestToken != null && this.latestToken.Line != this.token.Line + 1) this.latestToken = null;
                if (this.latestToken == null) this.latestToken = startToken;
                else if (startToken.Position < this.latestToken.Position) latestToken = startToken;
            }

            if (endToken != null && endToken.Line == this.token.Line + 1)
            {
                if (this.latestToken != null && this.latestToken.Line != this.token.Line + 1) this.latestToken = null;
                if (this.latestToken == null) this.latestToken = endToken;
                else if (endToken.Position < this.latestToken.Position) this.latestToken = endToken;
            }

            // The node's own token counts as both a start and an end on the flagged line, so it
            // can move either anchor.
            if (expression.Token != null && expression.Token.Line == this.token.Line)
            {
                if (this.earliestToken == null) this.earliestToken = expression.Token;
                else if (expression.Token.Position < this.earliestToken.Position) this.earliestToken = expression.Token;

                if (this.latestToken == null) this.latestToken = expression.Token;
                else if (expression.Token.Position > this.latestToken.Position) this.latestToken = expression.Token;
            }
        }

        /// <summary>
        /// Appends the <paramref name="value"/> to the <paramref name="target"/>'s <see cref="Token.Whitespace"/>,
        /// followed by a line break and the indentation of the last line.
        /// </summary>
        /// <param name="target">The target <see cref="Token"/></param>
        /// <param name="value">The value to insert</param>
        private static void AppendToWhitespace(Token target, string value)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (value == null) throw new ArgumentNullException(nameof(value));

            // Indentation is whatever follows the last newline, so the comment sits on its own
            // line and the token keeps its indent. For example, whitespace \r\n plus four spaces
            // becomes \r\n, four spaces, the text, \r\n, four spaces. With no newline the
            // indentation is empty.
            int crIndex = target.Whitespace.LastIndexOf('\n');
            string indentation = crIndex != -1 ? target.Whitespace.Substring(crIndex + 1, target.Whitespace.Length - crIndex - 1) : "";

            target.Whitespace += value;
            target.Whitespace += "\r\n";
            target.Whitespace += indentation;
        }

        public override Expression Visit(ScriptExpression expression)
        {
            // Script mode writes before the script's first token straight away and never uses the
            // tracked tokens.
            if (this.mode == DisableRuleMode.Script) AppendToWhitespace(expression.StartToken, "// Feather disable " + this.code);

            // The base walk must finish before Once and Scoped insertion, because that walk fills
            // earliestToken and latestToken. If no token on the flagged line was recorded, no
            // disable comment is written.
            Expression? result = base.Visit(expression);

            if (this.mode == DisableRuleMode.Once || this.mode == DisableRuleMode.Scoped)
            {
                if (this.earliestToken != null)
                {
                    string whitespaceToAppend = "// Feather disable ";

                    // With a code of GM1000, Once mode writes // Feather disable once GM1000 and
                    // Scoped mode writes // Feather disable GM1000.
                    if (this.mode == DisableRuleMode.Once) whitespaceToAppend += "once ";
                    whitespaceToAppend += this.code;

                    AppendToWhitespace(this.earliestToken, whitespaceToAppend);
                }
            }

            // The restore is appended after the disable step, so when both anchors are the same
            // token, the restore text follows the disable text in that token's whitespace.
            if (this.mode == DisableRuleMode.Scoped && this.latestToken != null)
            {
                AppendToWhitespace(this.latestToken, "// Feather restore " + this.code);
            }

            return result!;
        }

        /// <summary>
        /// Each override below passes its node to ProcessExpression before the base rewrite
        /// descends, so an outer node is recorded before its children. Node types without an
        /// override here, such as functions and struct literals, contribute none of their own
        /// tokens.
        /// </summary>
        public override Expression Visit(BreakExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(ContinueExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(DoUntilExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(ExitExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(ForExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(IfExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(RepeatExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(ReturnExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(SwitchExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(VarExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(WhileExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(WithExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(EnumExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        /// <summary>
        /// Empty statements are recorded too, so their tokens can become anchors.
        /// </summary>
        public override Expression Visit(EmptyExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(AccessorExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(ArrayExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(ArrayLiteralExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(BinaryOperatorExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(BlockExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(BooleanExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(CallExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(IdentifierExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(MacroExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(NumberExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(PostfixOperatorExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(PrefixOperatorExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression Visit(StringExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        /// <summary>
        /// Offers seven quick fixes on the flagged span, all under the group key 100_ConfigureRule.
        /// The three comment fixes build a rewriter anchored on startToken's line when clicked. The
        /// four severity fixes change lintItem.Type in place and then save the settings.
        /// </summary>
        public static void RaiseQuickFixes(ResourceContext context, Token startToken, Token endToken, LintMessageMetadata lintItem)
        {
            // The code is read once here and captured by the click handlers.
            var lintCode = lintItem.Code;

            context.RaiseQuickFix(
                startToken, endToken,
                "Configure Rule '" + lintItem.Code + "'/Disable once with comment/Disable once with comment",
                new ButtonClick(() =>
                {
                    // startToken, not endToken, decides the line the comment targets.
                    FeatherRuntime.Rewriter.ApplyTo(context, new DisableRuleWithCommentRewriter(DisableRuleMode.Once, lintCode, startToken), true, true);
                }),
                "100_ConfigureRule"
            );

            context.RaiseQuickFix(
                startToken, endToken,
                "Configure Rule '" + lintItem.Code + "'/Disable once with comment/Disable in script with comment",
                new ButtonClick(() => 
                {
                    FeatherRuntime.Rewriter.ApplyTo(context, new DisableRuleWithCommentRewriter(DisableRuleMode.Script, lintCode, startToken), true, true);
                }),
                "100_ConfigureRule"
            );

            context.RaiseQuickFix(
                startToken, endToken,
                "Configure Rule '" + lintItem.Code + "'/Disable once with comment/Disable and restore with comments",
                new ButtonClick(() => 
                {
                    FeatherRuntime.Rewriter.ApplyTo(context, new DisableRuleWithCommentRewriter(DisableRuleMode.Scoped, lintCode, startToken), true, true);
                }),
                "100_ConfigureRule"
            );

            context.RaiseQuickFix(
                startToken, endToken,
                "Configure Rule '" + lintItem.Code + "'/Configure rule severity/Do not show",
                new ButtonClick(() =>
                {
                    // The level is written onto the shared lintItem object itself, then the
                    // settings are saved; the three fixes below do the same with their own level.
                    lintItem.Type = LintType.Ignore;
                    FeatherRuntime.Settings.Save();
                }),
                "100_ConfigureRule"
            );

            context.RaiseQuickFix(
                startToken, endToken,
                "Configure Rule '" + lintItem.Code + "'/Configure rule severity/Suggestion",
                new ButtonClick(() =>
                {
                    lintItem.Type = LintType.Suggestion;
                    FeatherRuntime.Settings.Save();
                }),
                "100_ConfigureRule"
            );

            context.RaiseQuickFix(
                startToken, endToken,
                "Configure Rule '" + lintItem.Code + "'/Configure rule severity/Warning",
                new ButtonClick(() =>
                {
                    lintItem.Type = LintType.Warn;
                    FeatherRuntime.Settings.Save();
                }),
                "100_ConfigureRule"
            );

            context.RaiseQuickFix(
                startToken, endToken,
                "Configure Rule '" + lintItem.Code + "'/Configure rule severity/Error",
                new ButtonClick(() =>
                {
                    lintItem.Type = LintType.Error;
                    FeatherRuntime.Settings.Save();
                }),
                "100_ConfigureRule"
            );
        }
    }
}
