/*
 * Rewrites a parsed script so that a given expression becomes its last statement, building a new
 * script expression instead of changing the input. The constructor stores the expression, and each
 * visited script's children are rewritten by this same visitor before it is appended.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalroMex.Feather.Rule.Rewriting
{
    internal sealed class AppendExpressionToEndRewriter : DalroMex.Feather.GML.Rewriting.RewriteVisitor
    {
        /// <summary>
        /// Appended as is; it is never passed through the visitor.
        /// </summary>
        private readonly DalroMex.Feather.GML.Parser.Expressions.Expression toAppend;

        public AppendExpressionToEndRewriter(DalroMex.Feather.GML.Parser.Expressions.Expression toAppend)
        {
            if (toAppend is null)
            {
                throw new ArgumentNullException(nameof(toAppend));
            }

            this.toAppend = toAppend;
        }

        public override DalroMex.Feather.GML.Parser.Expressions.Expression Visit(DalroMex.Feather.GML.Parser.Expressions.ScriptExpression expression)
        {
            var expressions = new List<DalroMex.Feather.GML.Parser.Expressions.Expression>(expression.Expressions.Count);
            expressions.AddRange(expression.Expressions.Select(expr => expr.Accept(this)));
            // Added after the rewritten children, so a three-statement script yields four, with
            // this one last.
            expressions.Add(toAppend);

            return new DalroMex.Feather.GML.Parser.Expressions.ScriptExpression(expression.Token, expressions);
        }
    }
}
