/*
 * Represents a call: a callee expression with argument expressions and the commas between them.
 * The span runs from the callee's start to an end token given at construction. Function exposes
 * the callee's name only when the callee is an identifier, and it reads and writes through that
 * identifier's token.
 */
using System.Collections.Generic;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    [DebuggerDisplay("Call \'{Function}\'")]
    public sealed class CallExpression : Expression
    {
        public string Function
        {
            // Returns an empty string, never null, when the callee is some other expression or the
            // identifier's token holds no value.
            get => (FunctionExpression as IdentifierExpression)?.Value ?? "";
            // Setting the name does nothing when the callee is not an identifier. Otherwise it
            // writes into the identifier's token, and every node holding that same token sees the
            // change.
            set
            {
                if (!(FunctionExpression is IdentifierExpression identifierExpression))
                    return;
                identifierExpression.Value = value;
            }
        }

        public IReadOnlyList<Expression> Arguments { get; }
        public Expression FunctionExpression { get; }
        public IReadOnlyList<Token> CommaTokens { get; }
        public Token FunctionToken => FunctionExpression?.Token; 

        public override Token StartToken => FunctionExpression?.StartToken;
        public override Token EndToken { get; }

        public CallExpression(Token token, Token endToken, Expression functionExpression, IReadOnlyList<Expression> arguments,
            IReadOnlyList<Token> commaTokens) : base(token)
        {
            FunctionExpression = functionExpression;
            Arguments = arguments;
            CommaTokens = commaTokens;
            EndToken = endToken;
        }

        /// <summary>
        /// Keeps the callee, commas and end token from the source and swaps only the argument list.
        /// The callee node is shared with the source, not copied.
        /// </summary>
        public CallExpression(CallExpression expression, IReadOnlyList<Expression> arguments) : base(expression)
        {
            Arguments = arguments;
            EndToken = expression.EndToken;
            FunctionExpression = expression.FunctionExpression;
            CommaTokens = expression.CommaTokens;
        }

        [DebuggerStepThrough]
        public override T Accept<T>(IExpressionVisitor<T> visitor)
        {
            return visitor.Visit(this);
        }

        public override bool NodeEquals(Expression other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (!(other is CallExpression callExpr)) return false;
            return CollectionEquals(Arguments, callExpr.Arguments) && Equals(FunctionExpression, callExpr.FunctionExpression) && CollectionEquals(CommaTokens, callExpr.CommaTokens) && base.NodeEquals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                // Arguments and each argument must be non-null here. Comma tokens are compared in
                // NodeEquals but are not hashed.
                hashCode = (hashCode * 397) ^ (FunctionExpression != null ? FunctionExpression.GetHashCode() : 0);
                for (var i = 0; i < Arguments.Count; i++)
                {
                    var expression = Arguments[i];
                    hashCode = (hashCode * 397) ^ expression.GetHashCode();
                }

                return hashCode;
            }
        }
    }
}
