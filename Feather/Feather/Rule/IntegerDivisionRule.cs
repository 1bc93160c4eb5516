/*
 * Reports == and != comparisons where one side is a div operation and the other a literal number
 * with a fractional part, which the integer result of div cannot match. The nested Rewriter, run
 * through the quick fix, replaces that div node with a / division of the same operands.
 */
using System;
using DalroMex.Feather.Config;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Visitors;
using DalroMex.Feather.GML.Rewriting;

namespace DalroMex.Feather.Rule
{
    /// <remarks>
    /// GM2001 | Detects an (in)equality comparison between an integer division (<c>div</c>)
    /// and a number that has decimals.
    /// </remarks>
    [GmlVisitor]
    internal sealed class IntegerDivisionRule : ContextualVisitor
    {
        public IntegerDivisionRule(ResourceContext context)
            : base(context) { }

        public override int Visit(ScriptExpression expression)
        {
            if (FeatherRuntime.Settings.LintRule.GM2001 == LintType.Ignore)
                return default;

            return base.Visit(expression);
        }

        public override int Visit(BinaryOperatorExpression expression)
        {
            if (IsEqualityOperator(expression.Operator))
            {
                var left = expression.Left;
                var right = expression.Right;

                // Each side is tried in turn, so in a div 2 == 1.5 binOp is the left side and
                // constExpr the right; the check below only needs both to be present.
                var binOp = left as BinaryOperatorExpression ?? right as BinaryOperatorExpression;
                var constExpr = left as NumberExpression ?? right as NumberExpression;

                if (binOp is not null && constExpr is not null)
                {
                    // binOp may be any binary operator, so its token text is compared to div; for
                    // a div 2 == 1.5 this matches, and the fix rewrites it to a / 2 == 1.5.
                    if (binOp.Token.Value == "div" && HasDecimal(constExpr.Value))
                    {
                        Context.RaiseLintMessage(left.StartToken, right.EndToken, "GM2001");
                        Context.RaiseQuickFix(expression.Token, left.Token.Column - 1, right.Token.Column + right.Token.Value.Length - 1, "Change expression to use '\\/' instead", () => FeatherRuntime.Rewriter.ApplyTo(Context, new Rewriter(binOp.Token)));
                    }
                }
            }
            return base.Visit(expression);
        }

        private static bool IsEqualityOperator(TokenType type)
        {
            return type == TokenType.EqualTo || type == TokenType.NotEqualTo;
        }

        private static bool HasDecimal(double value)
        {
            // Subtracting the truncated value gives 0.5 for 1.5, which is flagged, and 0 for 3.0,
            // which is not.
            return Math.Abs(value - (long)value) > Double.Epsilon;
        }

        private sealed class Rewriter : RewriteVisitor
        {
            private readonly Token targetToken;

            public Rewriter(Token targetToken)
            {
                if (targetToken is null)
                    throw new ArgumentNullException(nameof(targetToken));
                this.targetToken = targetToken;
            }

            public override Expression Visit(BinaryOperatorExpression expression)
            {
                // Only the node holding the exact token captured at lint time is rebuilt from the
                // template; every other binary expression is walked unchanged.
                if (Equals(expression.Token, targetToken))
                    return AstBuilder.BuildFrom("{Left} / {Right}", expression);
                return base.Visit(expression);
            }
        }
    }
}
