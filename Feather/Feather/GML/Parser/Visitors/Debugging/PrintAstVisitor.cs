/*
 * Walks the tree as a ContextualVisitor and writes one line per logged node into a string builder.
 * Each line is indented by tabs for its depth and followed by the node's text, an optional detail
 * and its hash code. Every override raises the indent, logs its node, lets the base visitor handle
 * it, then lowers the indent, so nodes reached during base.Visit print one tab deeper than their
 * parent; the script node is logged without raising the indent. The text is read through Result,
 * and the builder is never cleared, so reusing an instance appends to earlier output.
 */
using System;
using System.Text;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.Utility;

namespace DalroMex.Feather.GML.Parser.Visitors.Debugging
{
    [Obsolete("Do not leave in production code - Intended for debugging only")]
    internal sealed class PrintAstVisitor : ContextualVisitor
    {
        /// <summary>
        /// Current depth in tabs. It starts at 0, goes up by one before each node is logged and
        /// back down after its base visit returns.
        /// </summary>
        private int indentLevel;
        /// <summary>
        /// Collects all output lines; only ParseExpression writes to it.
        /// </summary>
        private readonly StringBuilder builder;

        /// <summary>
        /// Builds a new string from everything appended so far each time it is read.
        /// </summary>
        public string Result => builder.ToString();

        /// <summary>
        /// Starts at depth 0 with an empty builder; the context is passed straight to
        /// ContextualVisitor.
        /// </summary>
        public PrintAstVisitor(ResourceContext context) : base(context)
        {
            indentLevel = 0;
            builder = new StringBuilder();
        }

        /// <summary>
        /// Appends a single line: tabs, the node's text, an optional extra detail after a space,
        /// then a space and the node's hash code.
        /// </summary>
        private void ParseExpression(Expression expr, string additional = null)
        {
            // One tab per level, so a node at level 3 is prefixed with three tabs.
            var indent = new string('\t', indentLevel);
            builder.Append(indent);
            // Append(object) writes the node's ToString result.
            builder.Append(expr);
            if(additional != null)
            {
                builder.Append(' ');
                builder.Append(additional);
            }
            builder.Append(' ');
            // The hash code lets lines with identical node text be told apart when the nodes are
            // distinct objects with different hashes.
            builder.AppendLine(expr.GetHashCode().ToString());
        }

        #region Statements

        /// <summary>
        /// Increments before logging so this node sits one tab deeper than the node whose visit
        /// reached it. The decrement after base.Visit restores the parent's level, and the base
        /// result is returned unchanged.
        /// </summary>
        public override int Visit(BreakExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        /// <summary>
        /// Same pattern as the break case; every statement override in this region logs only the
        /// node's text, with no extra detail.
        /// </summary>
        public override int Visit(ContinueExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(DoUntilExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(ExitExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(ForExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(IfExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(RepeatExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(ReturnExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(SwitchExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(VarExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }
        
        public override int Visit(WhileExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }
        
        public override int Visit(WithExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        /// <summary>
        /// Enums are grouped with the statements here but are logged the same way.
        /// </summary>
        public override int Visit(EnumExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }
        #endregion

        /// <summary>
        /// From here on the overrides cover expression nodes, still with the raise, log, visit,
        /// lower sequence.
        /// </summary>
        public override int Visit(EmptyExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(AccessorExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(ArrayExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }
        
        public override int Visit(ArrayLiteralExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        /// <summary>
        /// Adds the operator's description after the node text. A binary node at level 2 reads two
        /// tabs, its text, the description and the hash.
        /// </summary>
        public override int Visit(BinaryOperatorExpression expression)
        {
            indentLevel++;
            ParseExpression(expression, expression.Operator.GetDescription());
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(BlockExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(BooleanExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        /// <summary>
        /// Calls carry the literal "()" as their extra detail.
        /// </summary>
        public override int Visit(CallExpression expression)
        {
            indentLevel++;
            ParseExpression(expression, "()");
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }
        
        /// <summary>
        /// Identifiers add their Value as the detail. Together with binary operators and calls,
        /// this is one of only three overrides that print more than the node text.
        /// </summary>
        public override int Visit(IdentifierExpression expression)
        {
            indentLevel++;
            ParseExpression(expression, expression.Value);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }
        
        public override int Visit(MacroExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(NumberExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(PostfixOperatorExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(PrefixOperatorExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        /// <summary>
        /// The script node neither raises nor lowers the indent. It prints at the current level,
        /// which is 0 on a fresh visitor, and nodes visited under it start at one tab.
        /// </summary>
        public override int Visit(ScriptExpression expression)
        {
            ParseExpression(expression);
            var result = base.Visit(expression);
            return result;
        }
        
        public override int Visit(StringExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        /// <summary>
        /// Function nodes get no extra detail; their name, parameters and body appear only if the
        /// base visitor goes on to visit them.
        /// </summary>
        public override int Visit(FunctionExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(NewExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(DeleteExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(TryCatchFinallyExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }
        
        public override int Visit(ThrowExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }

        public override int Visit(StructLiteralExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }
        
        /// <summary>
        /// Like the others, the ternary override returns whatever the base visitor returns, so
        /// using this visitor changes no result values.
        /// </summary>
        public override int Visit(TernaryExpression expression)
        {
            indentLevel++;
            ParseExpression(expression);
            var result = base.Visit(expression);
            indentLevel--;
            return result;
        }
    }
}
