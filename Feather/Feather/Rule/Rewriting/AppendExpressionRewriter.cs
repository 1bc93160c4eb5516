/*
 * Inserts one prepared expression into the statement list of a parsed script or of a function
 * body, at a place chosen by one of four factory methods. Visit(ScriptExpression) and
 * Visit(FunctionExpression) hand their statement lists to ProcessBlock, which rebuilds each list
 * with toAppend added. For the Before and After anchors, ProcessBlock clears the shared
 * isAnchorMatch flag before visiting each top-level statement. The per-type Visit overrides then
 * set that flag through ProcessExpression when a visited node equals the target. Leading
 * whitespace is shifted between the inserted expression and its neighbour so that both end up on
 * their own lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Utility;

namespace DalroMex.Feather.Rule.Rewriting
{
    internal sealed class AppendExpressionRewriter : RewriteVisitor
    {
        /// <summary>
        /// Set while one top-level statement is being visited if any node visited equals
        /// anchorExpr. ProcessBlock reads it after each statement and clears it before the next
        /// statement and again before returning.
        /// </summary>
        private bool isAnchorMatch;

        /// <summary>
        /// The expression to insert. The same instance is added to the list each time an anchor
        /// matches.
        /// </summary>
        private readonly Expression toAppend;
        private readonly Anchor anchor;
        /// <summary>
        /// The target to match for the BeforeExpression and AfterExpression anchors; the factories
        /// pass null for Start and End.
        /// </summary>
        private readonly Expression? anchorExpr;

        /// <summary>
        /// Private, so instances come only from the four factories, each of which pairs an anchor
        /// with its target. A null toAppend throws here.
        /// </summary>
        private AppendExpressionRewriter(Expression toAppend, Anchor anchor, Expression? anchorExpr)
        {
            this.toAppend = toAppend ?? throw new ArgumentNullException(nameof(toAppend));
            this.anchor = anchor;
            this.anchorExpr = anchorExpr;
        }

        #region Expressions

        public override Expression? Visit(ScriptExpression expression)
        {
            // The script's top-level list is the only place where the Start and End anchors take
            // effect.
            var block = ProcessBlock(expression.Expressions, isScript: true);
            return new ScriptExpression(expression, block);
        }

        public override Expression? Visit(FunctionExpression expression)
        {
            // A block body is not visited here, so that block node never goes through
            // Visit(BlockExpression) and never sets the flag itself; ProcessBlock handles its
            // statements below. Any other kind of body is visited normally.
            Expression? body = expression.Body is BlockExpression ? expression.Body : expression.Body?.Accept(this);
            // If rewriting the base yields something other than a CallExpression, the cast gives
            // null and the new function has no base.
            CallExpression? @base = expression.Base?.Accept(this) as CallExpression;

            if (body is BlockExpression blockExpr)
            {
                var block = ProcessBlock(blockExpr.Expressions, isScript: false);
                body = new BlockExpression(blockExpr, block);
            }

            // Tokens and parameters are reused from the original function; only the body and the
            // base come from the rewrite.
            return new FunctionExpression(
                expression,
                expression.FunctionToken,
                expression.Identifier,
                expression.LeftParametersParenToken,
                expression.RightParametersParenToken,
                expression.Parameters,
                expression.ConstructorToken,
                body,
                expression.ColonToken,
                @base);
        }

        #endregion

        /// <summary>
        /// Example with AfterExpression and statements [a, b, c], where visiting b meets the
        /// target: the result is [a, b, toAppend, c], and b's old leading whitespace moves to
        /// toAppend. The capacity of Count + 1 fits a single insertion.
        /// </summary>
        private IReadOnlyList<Expression> ProcessBlock(IReadOnlyList<Expression> block, bool isScript)
        {
            var expressions = new List<Expression>(block.Count + 1);

            // With an empty script, FirstOrDefault gives null and FormatWhitespace moves no
            // whitespace.
            if (isScript && anchor == Anchor.Start)
            {
                FormatWhitespace(toAppend, block.FirstOrDefault());
                expressions.Add(toAppend);
            }

            for (var i = 0; i < block.Count; i++)
            {
                var original = block[i];

                // Cleared for each statement so that a match is credited only to the top-level
                // statement whose visit found it.
                isAnchorMatch = false;
                var rewritten = original.Accept(this);

                // The whitespace of the rewritten statement is adjusted before the insertion, the
                // same way for both Before and After.
                if (isAnchorMatch) FormatWhitespace(toAppend, rewritten);

                if (anchor == Anchor.BeforeExpression && isAnchorMatch) expressions.Add(toAppend);
                expressions.Add(rewritten);
                if (anchor == Anchor.AfterExpression && isAnchorMatch) expressions.Add(toAppend);
            }

            // The last original statement gives its leading whitespace to toAppend and receives a
            // fresh newline and indent.
            if (isScript && anchor == Anchor.End)
            {
                FormatWhitespace(toAppend, block.LastOrDefault());
                expressions.Add(toAppend);
            }

            // Leaves the flag false for the caller, because a nested function body runs
            // ProcessBlock inside an outer statement's visit.
            isAnchorMatch = false;

            return expressions;
        }

        /// <summary>
        /// Start and End take effect only for script blocks; BeforeExpression and AfterExpression
        /// apply to every block ProcessBlock handles.
        /// </summary>
        private enum Anchor
        {
            Start,
            End,
            BeforeExpression,
            AfterExpression
        }

        #region Utility Methods

        /// <summary>
        /// Gives toExpr the leading whitespace that fromExpr had. It then replaces fromExpr's
        /// leading whitespace with a new line plus the indentation detected from that old
        /// whitespace. fromExpr's start token is changed in place, and a null fromExpr does
        /// nothing.
        /// </summary>
        private static void FormatWhitespace(Expression toExpr, Expression? fromExpr)
        {
            if (toExpr == null) throw new ArgumentNullException(nameof(toExpr));
            if (fromExpr == null) return;

            // The indentation is detected from the old whitespace before that whitespace is
            // overwritten below.
            string tabString = JsDocParser.DetectTabString(fromExpr.StartToken.Whitespace);

            toExpr.StartToken.Whitespace = fromExpr.StartToken.Whitespace;
            fromExpr.StartToken.Whitespace = Environment.NewLine + tabString;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void ProcessExpression(Expression expression)
        {
            // The |= keeps an earlier match within the same statement from being undone by nodes
            // visited later.
            isAnchorMatch |= Expression.Equals(expression, anchorExpr);
        }

        #endregion

        public override Expression? Visit(NewExpression expression)
        {
            // Each override records a possible match against the original node and then hands it
            // to the base visit.
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(DeleteExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(TryCatchFinallyExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(ThrowExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(StructLiteralExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(BreakExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(ContinueExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(DoUntilExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(ExitExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(ForExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(IfExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(RepeatExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(ReturnExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(SwitchExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(VarExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(WhileExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(WithExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(EnumExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(EmptyExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(AccessorExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(ArrayExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(ArrayLiteralExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(BinaryOperatorExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        /// <summary>
        /// Statements inside if, loop and other nested blocks get no insertion point of their own.
        /// A target inside them flags the enclosing top-level statement of the script or function
        /// instead.
        /// </summary>
        public override Expression? Visit(BlockExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(BooleanExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(CallExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(IdentifierExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(MacroExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(NumberExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(PostfixOperatorExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(PrefixOperatorExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(StringExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(TernaryExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override Expression? Visit(EndOfScriptExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        /// <summary>
        /// Inserts before the first statement of the script; there is no target to match.
        /// </summary>
        public static AppendExpressionRewriter AtStart(Expression toAppend) =>
            new AppendExpressionRewriter(toAppend, Anchor.Start, null);

        /// <summary>
        /// Inserts after the last statement of the script.
        /// </summary>
        public static AppendExpressionRewriter AtEnd(Expression toAppend) =>
            new AppendExpressionRewriter(toAppend, Anchor.End, null);

        /// <summary>
        /// Inserts before each top-level statement whose visit meets target.
        /// </summary>
        public static AppendExpressionRewriter BeforeExpression(Expression toAppend, Expression target) =>
            new AppendExpressionRewriter(toAppend, Anchor.BeforeExpression, target);

        /// <summary>
        /// Inserts after each top-level statement whose visit meets target.
        /// </summary>
        public static AppendExpressionRewriter AfterExpression(Expression toAppend, Expression target) =>
            new AppendExpressionRewriter(toAppend, Anchor.AfterExpression, target);
    }
}
