/*
 * Raises lint GM2047 on code that a constant condition keeps from running, such as the branch an
 * if can never take or the right side of a short-circuited operator. Each Visit override asks a
 * condition to evaluate itself to a constant and marks the dead part through Mark. It then passes
 * on to the base visit. An unknown (null) result marks nothing, and the whole check is skipped
 * when GM2047 is set to Ignore.
 */
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.Rule.StateReset
{
    [GmlVisitor]
    internal sealed class UnreachableCodeRule : SemanticContextualVisitor
    {
        public UnreachableCodeRule(ResourceContext context) : base(context)
        {
        }

        public override int Visit(ScriptExpression expression)
        {
            // Returning 0 without the base visit means none of the other overrides run for this
            // script.
            if (FeatherRuntime.Settings.LintRule.GM2047 == LintType.Ignore) return 0;

            return base.Visit(expression);
        }

        /// <summary>
        /// Null parts, such as a missing else or body, are skipped. A function is marked only from
        /// its function keyword to its left parenthesis, or on the keyword alone when there is no
        /// parenthesis, rather than over its whole span.
        /// </summary>
        private void Mark(Expression? expression)
        {
            if (expression == null) return;

            var (first, last) = expression is FunctionExpression f
                ? (f.FunctionToken, f.LeftParenToken ?? f.FunctionToken)
                : (expression.StartToken, expression.EndToken);

            Context.RaiseLintMessage(first, last, "GM2047");
        }

        public override int Visit(ForExpression expression)
        {
            // Only a condition known to be false marks anything; in that case neither the step
            // statement nor the body ever runs.
            var applicable = expression.Conditional.EvaluateBool() == false;
            if (applicable)
            {
                Mark(expression.Statement);
                Mark(expression.Body);
            }

            return base.Visit(expression);
        }

        public override int Visit(IfExpression expression)
        {
            bool? applicable = expression.Conditional.EvaluateBool();
            if (applicable == false) Mark(expression.Then);
            // Both checks compare the nullable result, so a condition that cannot be evaluated
            // marks neither branch.
            if (applicable == true) Mark(expression.Else);

            return base.Visit(expression);
        }

        public override int Visit(RepeatExpression expression)
        {
            var applicable = expression.Conditional.EvaluateNumber();
            // Only a count known to be below 1, such as 0 or -2, marks the body.
            if (applicable is < 1) Mark(expression.Body);

            return base.Visit(expression);
        }

        public override int Visit(WhileExpression expression)
        {
            var applicable = expression.Conditional.EvaluateBool();
            if (applicable == false) Mark(expression.Body);

            return base.Visit(expression);
        }

        public override int Visit(WithExpression expression)
        {
            // A capture that evaluates to the builtin noone leaves the body with no instance to
            // run for, so the body is marked.
            var applicable = !expression.Capture.EvaluatesToBuiltin("noone");
            if (applicable == false) Mark(expression.Body);

            return base.Visit(expression);
        }

        public override int Visit(BinaryOperatorExpression expression)
        {
            // && with a false left side and || with a true left side never evaluate the right
            // side; for ??, the right side is marked when the left side is known not to be
            // nullable.
            switch (expression.Token.Type)
            {
                case GML.Lexer.TokenType.ConditionalAnd:
                    if (expression.Left.EvaluateBool() == false) Mark(expression.Right);
                    break;
                case GML.Lexer.TokenType.ConditionalOr:
                    if (expression.Left.EvaluateBool() == true) Mark(expression.Right);
                    break;
                case GML.Lexer.TokenType.NullishCoalesce:
                    if (expression.Left.EvaluatesToNullable() == false) Mark(expression.Right);
                    break;
            }

            return base.Visit(expression);
        }

        public override int Visit(BlockExpression expression)
        {
            // Discarded comes from the base class; when it is set, the whole block is marked.
            if (Discarded) Mark(expression);

            return base.Visit(expression);
        }

        public override int Visit(TernaryExpression expression)
        {
            // Same rule as for the if statement: a false condition marks Then and a true one marks
            // Else.
            bool? applicable = expression.Conditional.EvaluateBool();
            if (applicable == false) Mark(expression.Then);
            if (applicable == true) Mark(expression.Else);

            return base.Visit(expression);
        }
    }
}
