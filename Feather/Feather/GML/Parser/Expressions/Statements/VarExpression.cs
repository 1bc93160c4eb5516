/*
 * Represents a var, globalvar or static declaration statement that holds a list of declarators.
 * Each declarator is a name token with an optional assignment token, initializer and trailing
 * comma. The kind of declaration is not stored but read from the keyword token's type. The end
 * token comes from walking back through the last declarator's parts. Equality compares the
 * declarator lists and the base node, and hashing also mixes in the kind.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using DalroMex.Feather.GML;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;
using JetBrains.Annotations;

#endregion

namespace DalroMex.Feather.GML.Parser.Expressions.Statements
{
    /// <summary>
    /// VarExpression
    /// </summary>
    public sealed class VarExpression : Expression
    {
        public enum VarDeclType
        {
            Local,
            Global,
            Static
        }

        public IReadOnlyList<Declaration> Declarations { get; }

        public VarDeclType Type
        {
            get
            {
                // Maps the keyword token to a kind: var gives Local, globalvar gives Global and
                // static gives Static. Any other token type throws ArgumentOutOfRangeException,
                // which also reaches GetHashCode and ToString.
                return Token.Type switch
                {
                    TokenType.Var          => VarDeclType.Local,
                    TokenType.GlobalVar    => VarDeclType.Global,
                    TokenType.Static       => VarDeclType.Static,
                    _                      => throw new ArgumentOutOfRangeException(nameof(Type))
                };
            }
        }

        /// <summary>
        /// With no declarators, the statement ends at its keyword token.
        /// </summary>
        public override Token EndToken => Declarations.LastOrDefault()?.EndToken ?? Token;

        #region Constructors

        public VarExpression([NotNull] Token token, [NotNull, ItemNotNull] IReadOnlyList<Declaration> declarations) : base(token)
        {
            Declarations = declarations;
        }

        public VarExpression([NotNull] VarExpression expression, [NotNull, ItemNotNull] IReadOnlyList<Declaration> declarations) : base(expression)
        {
            Declarations = declarations;
        }

        #endregion

        /// <inheritdoc />
        [DebuggerStepThrough]
        public override T Accept<T>(IExpressionVisitor<T> visitor)
        {
            return visitor.Visit(this);
        }

        /// <inheritdoc />
        [Pure]
        public override bool NodeEquals(Expression other)
        {
            if (this == other) return true;
            if (!(other is VarExpression expression)) return false;
            return CollectionEquals(Declarations, expression.Declarations)
                   && base.NodeEquals(other);
        }

        /// <inheritdoc />
        [Pure]
        public override int GetHashCode()
        {
            unchecked
            {
                // ReSharper disable NonReadonlyMemberInGetHashCode
                int hashCode = base.GetHashCode();
                // After the kind, the declarators are folded in list order.
                hashCode = (hashCode * 397) ^ Type.GetHashCode();
                for (int i = 0; i < Declarations.Count; i++)
                {
                    var declaration = Declarations[i];
                    hashCode = (hashCode * 397) ^ declaration.GetHashCode();
                }
                // ReSharper enable NonReadonlyMemberInGetHashCode
                return hashCode;
            }
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // Prints the kind in lower case; for example, Global becomes "global".
            return Type.ToString().ToLower();
        }

        /// <summary>
        /// VarDeclarator
        /// </summary>
        public sealed class Declaration
        {
            public Token Token { get; }
            public Token AssignmentToken { get; }
            public Expression Initializer { get; }

            public Token CommaToken { get; }

            public string Name
            {
                get => Token.Value;
                // Setting Name writes into the name Token's Value. Every holder of that token
                // object sees the rename, and the token's hash changes.
                set => Token.Value = value;
            }

            /// <summary>
            /// Picks the last part that is present. In "a = 1," that is the comma, in "a = 1" the
            /// initializer's end, in "a =" the assignment token, and in a bare "a" the name token.
            /// </summary>
            public Token EndToken => CommaToken ?? Initializer?.EndToken ?? AssignmentToken ?? Token;

            #region Constructors

            /// <summary>
            /// The name token is expected to be non-null. The other three parts may be null.
            /// </summary>
            public Declaration([NotNull] Token token, [CanBeNull] Token assignmentToken, [CanBeNull] Expression initializer, [CanBeNull] Token commaToken)
            {
                Token = token;
                AssignmentToken = assignmentToken;
                Initializer = initializer;
                CommaToken = commaToken;
            }

            #endregion

            /// <inheritdoc />
            public override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj)) return true;
                if (!(obj is Declaration declarator)) return false;
                // All four parts must match, and a null part matches only null.
                return Token.Equals(Token, declarator.Token)
                       && Token.Equals(AssignmentToken, declarator.AssignmentToken)
                       && Expression.Equals(Initializer, declarator.Initializer)
                       && Token.Equals(CommaToken, declarator.CommaToken);
            }

            /// <inheritdoc />
            public override int GetHashCode()
            {
                unchecked
                {
                    // Hashes only the name token and the initializer, which are a subset of what
                    // Equals compares, so equal declarators hash alike.
                    int hashCode = 397 * 397;
                    hashCode = (hashCode ^ (Token != null ? Token.GetHashCode() : 0)) * 397;
                    hashCode = (hashCode ^ (Initializer != null ? Initializer.GetHashCode() : 0));
                    return hashCode;
                }
            }
        }
    }
}
