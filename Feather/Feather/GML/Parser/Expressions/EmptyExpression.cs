/*
 * Stands for an expression with no content: it carries only its token and the shared brace,
 * parenthesis and semicolon fields.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    public sealed class EmptyExpression : Expression
    {
        public EmptyExpression(Token token) : base(token)
        {
        }

        public EmptyExpression(EmptyExpression expression)
            : base(expression)
        {
        }

        [DebuggerStepThrough]
        public override T Accept<T>(IExpressionVisitor<T> visitor)
        {
            return visitor.Visit(this);
        }

        public override bool NodeEquals(Expression other)
        {
            if (ReferenceEquals(this, other)) return true;
            // Two empty nodes are equal exactly when their shared token fields match.
            if (!(other is EmptyExpression)) return false;
            return base.NodeEquals(other);
        }
    }
}
