/*
 * Holds a numeric literal as a double alongside the token it was read from.
 */
using System;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    [DebuggerDisplay("Number \'{Value}\'")]
    public sealed class NumberExpression : Expression
    {
        public double Value { get; }

        public NumberExpression(Token token, double value) : base(token)
        {
            Value = value;
        }

        public NumberExpression(NumberExpression expression)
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
            if (!(other is NumberExpression numberExpr)) return false;
            // double.Epsilon is the smallest positive double, so this test holds only when the
            // difference is exactly zero, and a NaN value never matches. Value is not hashed,
            // since there is no GetHashCode override here.
            return Math.Abs(Value - numberExpr.Value) < double.Epsilon && base.NodeEquals(other);
        }
    }
}
