/*
 * Walks a parsed GML syntax tree and appends syntax folds to a list owned by the caller,
 * subtracting one from each token line to match the zero-based line counter of the text scan. The
 * containingConditional field holds the keyword of the statement whose body is about to be
 * visited, so that body's block folds from the keyword's line instead of its brace. Each statement
 * override saves the field, sets its own keyword around the body visit and restores the old value,
 * so headers never leak between nested or sibling statements. Overrides returning 0 visit only the
 * children they name.
 */
using System.Collections.Generic;

using DalroMex.Feather;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

using OmniSharp.Extensions.LanguageServer.Protocol.Models;

namespace GameMakerLanguageServer.Handlers
{
    public sealed class FoldingRangeVisitor : ContextualVisitor
    {
        /// <summary>
        /// Header for the next block visited; null makes that block fold from its own left brace.
        /// </summary>
        private Token? containingConditional;
        /// <summary>
        /// The same list FoldingRangeHandler returns after the walk; this class only appends to it.
        /// </summary>
        private readonly List<FoldingRange> ranges;

        public FoldingRangeVisitor(List<FoldingRange> ranges, ResourceContext context) : base(context)
        {
            this.ranges = ranges;
        }

        #region General Handlers

        public override int Visit(BlockExpression expression)
        {
            if (
                expression.LeftBraceToken != null &&
                expression.RightBraceToken != null &&
                expression.LeftBraceToken.Line != expression.RightBraceToken.Line
            )
            {
                // Without a header the fold starts at the left brace. A nested block inside the
                // body folds from its own brace, since the header is cleared for the base visit.
                int parent = containingConditional?.Line ?? expression.LeftBraceToken.Line;
                ranges.Add(new FoldingRange
                {
                    StartLine = parent - 1,
                    EndLine = expression.RightBraceToken.Line - 1,
                    Kind = FoldingRangeKind.Region,
                });
            }

            // The saved value is put back so the caller finds the field unchanged when this
            // returns.
            Token? headerRef = containingConditional;
            containingConditional = null;
            int result = base.Visit(expression);
            containingConditional = headerRef;
            return result;
        }

        /// <summary>
        /// Only the body is visited, under the function keyword, so the function folds from that
        /// keyword's line.
        /// </summary>
        public override int Visit(FunctionExpression expression)
        {
            Token? headerRef = containingConditional;
            containingConditional = expression.Token;

            expression.Body.Accept(this);

            containingConditional = headerRef;
            return 0;
        }

        #endregion

        #region Language Primitives

        /// <summary>
        /// Enums fold from the enum keyword to the right brace with no same-line check, so a
        /// one-line enum gives a fold whose start equals its end. Members are not visited.
        /// </summary>
        public override int Visit(EnumExpression expression)
        {
            if (expression.Token != null && expression.RightBraceToken != null)
            {
                ranges.Add(new FoldingRange
                {
                    StartLine = expression.Token.Line - 1,
                    EndLine = expression.RightBraceToken.Line - 1,
                    Kind = FoldingRangeKind.Region,
                });
            }

            return 0;
        }

        /// <summary>
        /// base.Visit continues the walk into the elements after the literal's own fold is added.
        /// </summary>
        public override int Visit(ArrayLiteralExpression expression)
        {
            if (
                expression.StartToken != null &&
                expression.EndToken != null &&
                expression.StartToken.Line != expression.EndToken.Line
            )
            {
                ranges.Add(new FoldingRange
                {
                    StartLine = expression.StartToken.Line - 1,
                    EndLine = expression.EndToken.Line - 1,
                    Kind = FoldingRangeKind.Region,
                });
            }

            return base.Visit(expression);
        }

        public override int Visit(SwitchExpression expression)
        {
            if (
                expression.LeftBraceToken != null &&
                expression.RightBraceToken != null &&
                expression.LeftBraceToken.Line != expression.RightBraceToken.Line
            )
            {
                ranges.Add(new FoldingRange
                {
                    StartLine = expression.LeftBraceToken.Line - 1,
                    EndLine = expression.RightBraceToken.Line - 1,
                    Kind = FoldingRangeKind.Region,
                });
            }

            foreach (var branch in expression.Branches)
            {
                if (
                    branch.Body != null &&
                    branch.Body.StartToken != null &&
                    branch.Body.EndToken != null
                )
                {
                    int caseFirstLine = branch.Conditionals?[branch.Conditionals.Count - 1].CaseToken?.Line ?? -1;
                    // The fallback lies one line above the body's first token, before the shared
                    // minus one below.
                    if (caseFirstLine == -1) caseFirstLine = branch.Body.StartToken.Line - 1;

                    ranges.Add(new FoldingRange
                    {
                        StartLine = caseFirstLine - 1,
                        EndLine = branch.Body.EndToken.Line - 1,
                        Kind = FoldingRangeKind.Region,
                    });
                }
            }

            return base.Visit(expression);
        }

        /// <summary>
        /// Each part is visited under its own keyword, so try, catch and finally blocks each fold
        /// from their keyword line; catch and finally may be absent.
        /// </summary>
        public override int Visit(TryCatchFinallyExpression expression)
        {
            Token? headerRef = containingConditional;

            containingConditional = expression.TryToken;
            expression.Try.Accept(this);

            containingConditional = expression.CatchToken;
            expression.Catch?.Accept(this);

            containingConditional = expression.FinallyToken;
            expression.Finally?.Accept(this);

            containingConditional = headerRef;
            return 0;
        }

        /// <summary>
        /// The header is cleared so blocks inside member values fold from their own braces, not
        /// from a statement that encloses the literal. Only member values are visited.
        /// </summary>
        public override int Visit(StructLiteralExpression expression)
        {
            Token? headerRef = containingConditional;
            containingConditional = null;

            if (
                expression.LeftBraceToken != null &&
                expression.RightBraceToken != null &&
                expression.LeftBraceToken.Line != expression.RightBraceToken.Line
            )
            {
                ranges.Add(new FoldingRange
                {
                    StartLine = expression.LeftBraceToken.Line - 1,
                    EndLine = expression.RightBraceToken.Line - 1,
                    Kind = FoldingRangeKind.Region,
                });
            }

            var members = expression.Definitions;
            for (int i = 0, stop = members.Count; i < stop; ++i)
                members[i].Value?.Accept(this);

            containingConditional = headerRef;
            return 0;
        }

        #endregion

        #region Statements

        /// <summary>
        /// The body folds from the do keyword; the until condition is visited with the outer header
        /// already restored.
        /// </summary>
        public override int Visit(DoUntilExpression expression)
        {
            Token? headerRef = containingConditional;

            containingConditional = expression.Token;
            expression.Body.Accept(this);

            containingConditional = headerRef;
            expression.Conditional.Accept(this);

            return 0;
        }

        /// <summary>
        /// Initializer and condition see no header; the body and the step statement both see the
        /// for keyword.
        /// </summary>
        public override int Visit(ForExpression expression)
        {
            Token? headerRef = containingConditional;
            containingConditional = null;

            expression.Initializer?.Accept(this);
            expression.Conditional?.Accept(this);

            containingConditional = expression.Token;
            expression.Body.Accept(this);
            expression.Statement?.Accept(this);

            containingConditional = headerRef;
            return 0;
        }

        /// <summary>
        /// The condition is walked without a header so blocks inside it fold from their own braces.
        /// Then folds from the if keyword and Else from the else keyword.
        /// </summary>
        public override int Visit(IfExpression expression)
        {
            Token? headerRef = containingConditional;
            containingConditional = null;

            expression.Conditional.Accept(this);

            containingConditional = expression.Token;
            expression.Then.Accept(this);

            containingConditional = expression.ElseToken;
            expression.Else?.Accept(this);

            containingConditional = headerRef;
            return 0;
        }

        /// <summary>
        /// Same pattern as While and With: the count is walked without a header, the body under the
        /// repeat keyword.
        /// </summary>
        public override int Visit(RepeatExpression expression)
        {
            Token? headerRef = containingConditional;
            containingConditional = null;

            expression.Conditional.Accept(this);

            containingConditional = expression.Token;
            expression.Body.Accept(this);

            containingConditional = headerRef;
            return 0;
        }

        public override int Visit(WhileExpression expression)
        {
            Token? headerRef = containingConditional;
            containingConditional = null;

            expression.Conditional.Accept(this);

            containingConditional = expression.Token;
            expression.Body.Accept(this);

            containingConditional = headerRef;
            return 0;
        }

        public override int Visit(WithExpression expression)
        {
            Token? headerRef = containingConditional;
            containingConditional = null;

            expression.Capture.Accept(this);

            containingConditional = expression.Token;
            expression.Body.Accept(this);

            containingConditional = headerRef;
            return 0;
        }

        /// <summary>
        /// Multi-line macros fold from their first to their last token; their contents are not
        /// visited.
        /// </summary>
        public override int Visit(MacroExpression expression)
        {
            if (
                expression.StartToken != null &&
                expression.EndToken != null &&
                expression.StartToken.Line != expression.EndToken.Line
            )
            {
                ranges.Add(new FoldingRange
                {
                    StartLine = expression.StartToken.Line - 1,
                    EndLine = expression.EndToken.Line - 1,
                    Kind = FoldingRangeKind.Region,
                });
            }

            return 0;
        }

        #endregion
    }
}
