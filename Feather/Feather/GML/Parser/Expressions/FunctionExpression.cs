/*
 * Represents a function definition, named or anonymous, with its header tokens, a parameter list,
 * an optional constructor marker, a base call after a colon, and a body. The nested Parameter type
 * pairs a name token with an optional initializer and a trailing comma. It supplies its own
 * equality and hash, which CollectionEquals relies on when two functions' parameter lists are
 * compared. The span runs from the function keyword, or the body's opening brace, to the end of
 * the body, or to the last header token present when there is no body.
 */
using System.Collections.Generic;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    public sealed class FunctionExpression : Expression
    {
        /// <summary>
        /// Parameter does not derive from Expression, so comparisons of Parameter lists go through
        /// this Equals override rather than through NodeEquals.
        /// </summary>
        public sealed class Parameter
        {
            public Token Token { get; }
            public Token AssignmentToken { get; }
            public Expression Initializer { get; }
            public Token CommaToken { get; }

            /// <summary>
            /// Reads and writes the name token's value, so renaming a parameter changes that token
            /// in place. Token must be non-null.
            /// </summary>
            public string Name
            {
                get => Token.Value;
                set => Token.Value = value;
            }

            public Parameter(Token token, Token assignmentToken, Expression initializer, Token commaToken)
            {
                Token = token;
                AssignmentToken = assignmentToken;
                Initializer = initializer;
                CommaToken = commaToken;
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj)) return true;
                if (!(obj is Parameter other)) return false;
                // Initializer goes through Expression.Equals, so default values match
                // structurally. The token members go through object.Equals and the tokens' own
                // equality.
                return Equals(Token, other.Token) && Equals(AssignmentToken, other.AssignmentToken)
                    && Expression.Equals(Initializer, other.Initializer) && Equals(CommaToken, other.CommaToken);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // Example: with a null token and no initializer, the result is 157609 * 397 =
                    // 62570773. The assignment and comma tokens are left out of the hash.
                    var hashCode = 397 * 397; // Must use a very different default hash code...
                    hashCode = hashCode ^ (Token != null ? Token.GetHashCode() : 0);
                    hashCode = (hashCode * 397) ^ (Initializer != null ? Initializer.GetHashCode() : 0);
                    return hashCode;
                }
            }
        }

        public Token FunctionToken { get; }

        /// <summary>
        /// The actual name of the function (or a name generated from its position if the function is anonymous).
        /// </summary>
        public string FunctionName => Identifier?.Value ?? $"anon_function_{Token.Line}_{Token.Column}";
        
        /// <summary>
        /// Identifier may be null. In that case IsAnonymous is true and FunctionName falls back to
        /// the name built from the position.
        /// </summary>
        public Token Identifier { get; }
        public Token LeftParametersParenToken { get; }
        public Token RightParametersParenToken { get; }
        public IReadOnlyList<Parameter> Parameters { get; }
        public Token ConstructorToken { get; }
        public Token ColonToken { get; }
        /// <summary>
        /// Base is compared structurally in NodeEquals but is not mixed into the hash code.
        /// </summary>
        public CallExpression Base { get; }

        /// <summary>
        /// Returns <c>true</c> if the function is anonymous, otherwise false.
        /// </summary>
        public bool IsAnonymous => Identifier?.Value == null;
        /// <summary>
        /// Returns <c>true</c> if this function is used as a constructor.
        /// </summary>
        public bool IsConstructor => ConstructorToken != null;

        public Expression Body { get; }

        /// <summary>
        /// The start is the function keyword token when there is one, otherwise the body's opening
        /// brace.
        /// </summary>
        public override Token StartToken => FunctionToken ?? Body?.LeftBraceToken;
        /// <summary>
        /// Example: a body with a closing brace ends at that brace. With no body, the end is the
        /// colon if present, else the constructor token, else the identifier, else null.
        /// </summary>
        public override Token EndToken {
            get
            {
                if (Body != null)
                {
                    return Body.RightBraceToken ?? Body.TerminatingSemicolon ?? Body.EndToken;
                }
                return ColonToken ?? ConstructorToken ?? Identifier ?? null;
            }
        }

        /// <summary>
        /// Passes the keyword token to the base as well, so in a node built this way Token and
        /// FunctionToken are the same token.
        /// </summary>
        public FunctionExpression(Token token, Token identifier, Token leftParametersParenToken, Token rightParametersParenToken,
            IReadOnlyList<Parameter> parameters, Token constructorToken, Expression body, Token colonToken, CallExpression baseDecl)
            : base(token)
        {
            FunctionToken = token;
            Identifier = identifier;
            Parameters = parameters;
            LeftParametersParenToken = leftParametersParenToken;
            RightParametersParenToken = rightParametersParenToken;
            ConstructorToken = constructorToken;
            Body = body;
            ColonToken = colonToken;
            Base = baseDecl;
        }

        /// <summary>
        /// Takes the token fields from an existing node but the function token from its own
        /// argument, so Token and FunctionToken can differ in a node built this way.
        /// </summary>
        public FunctionExpression(Expression expression, Token token, Token identifier, Token leftParametersParenToken,
            Token rightParametersParenToken,
            IReadOnlyList<Parameter> parameters, Token constructorToken, Expression body, Token colonToken,
            CallExpression baseFunction) : base(expression)
        {
            FunctionToken = token;
            Identifier = identifier;
            Parameters = parameters;
            LeftParametersParenToken = leftParametersParenToken;
            RightParametersParenToken = rightParametersParenToken;
            ConstructorToken = constructorToken;
            Body = body;
            ColonToken = colonToken;
            Base = baseFunction;
        }

        [DebuggerStepThrough]
        public override T Accept<T>(IExpressionVisitor<T> visitor)
        {
            return visitor.Visit(this);
        }

        public override bool NodeEquals(Expression other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (!(other is FunctionExpression funcExpr)) return false;
            // Parameters go through CollectionEquals, which uses Parameter.Equals for each
            // element, while Base and Body are compared as trees. FunctionToken is not compared
            // directly, but it still affects the base check through StartToken.
            return Equals(Identifier, funcExpr.Identifier) && CollectionEquals(Parameters, funcExpr.Parameters) &&
                    Equals(ConstructorToken, funcExpr.ConstructorToken) &&  Equals(ColonToken, funcExpr.ColonToken) &&
                    Equals(Base, funcExpr.Base) &&
                    Equals(Body, funcExpr.Body) && base.NodeEquals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                hashCode = (hashCode * 397) ^ (Identifier != null ? Identifier.GetHashCode() : 0);
                // Parameters may be null, so this loop is guarded. CollectionEquals likewise
                // treats two null lists as equal.
                if (Parameters != null)
                {
                    for (var i = 0; i < Parameters.Count; i++)
                    {
                        var parameter = Parameters[i];
                        hashCode = (hashCode * 397) ^ parameter.GetHashCode();
                    }
                }
                hashCode = (hashCode * 397) ^ (ConstructorToken != null ? ConstructorToken.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Body != null ? Body.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
