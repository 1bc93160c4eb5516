using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    /// <summary>
    /// Expression triggered when we have reached the end of a script.
    /// We must mark the terminating semicolon for the right-most expression using this expression.
    /// </summary>
    public sealed class EndOfScriptExpression : Expression
    {
        public EndOfScriptExpression(Token token) : base(token)
        {
        }

        /// <summary>
        /// This takes any Expression rather than only an EndOfScriptExpression. Only the base token
        /// fields are copied.
        /// </summary>
        public EndOfScriptExpression(Expression expression) : base(expression)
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
            // Two end-of-script nodes are equal when their base token fields match.
            if (!(other is EndOfScriptExpression)) return false;
            return base.NodeEquals(other);
        }
    }
}
