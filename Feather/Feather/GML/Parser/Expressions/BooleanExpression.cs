/*
 * Holds a true or false literal as a node whose span is its single token.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    [DebuggerDisplay("Boolean \'{Value}\'")]
    public sealed class BooleanExpression : Expression
    {
        public bool Value { get; }

        public BooleanExpression(Token token, bool value) : base(token)
        {
            Value = value;
        }

        public BooleanExpression(BooleanExpression expression)
            : base(expression)
        {
            Value = expression.Value;
        }

        [DebuggerStepThrough]
        public override T Accept<T>(IExpressionVisitor<T> visitor)
        {
            return visitor.Visit(this);
        }

        public override bool NodeEquals(Expression other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (!(other is BooleanExpression booleanExpr)) return false;
            // There is no GetHashCode override here, so the hash comes only from the token fields.
            // Nodes equal under this check still hash alike, since they also have equal tokens.
            return Value == booleanExpr.Value && base.NodeEquals(other);
        }
    }
}
