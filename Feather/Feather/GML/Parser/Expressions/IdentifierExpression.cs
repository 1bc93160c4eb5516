/*
 * Represents a name as a node whose text lives entirely in its token.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    [DebuggerDisplay("Identifier \'{Value}\'")]
    public sealed class IdentifierExpression : Expression
    {
        public string Value
        {
            get => Token.Value;
            // Writes into the shared Token. A copy made with the copy constructor holds the same
            // token, so it is renamed too.
            set => Token.Value = value;
        }
        
        public IdentifierExpression(Token token) : base(token)
        {
        }

        public IdentifierExpression(IdentifierExpression expression)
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
            if (!(other is IdentifierExpression)) return false;
            // Equality rests on the token fields alone, because the name is carried by Token.
            return base.NodeEquals(other);
        }
    }
}
