/*
 * Holds one lexed token: its type, its text, its source resource, its line, column and absolute
 * position, the whitespace and comments before it, and an optional token that references a macro.
 * Constructors either build a token from raw lexer data or copy another token while swapping in a
 * new value or type, so a derived token keeps the original location. Equality and hashing compare
 * tokens by content, not by reference, so parser nodes can compare their tokens one by one.
 */
#region Using Directives

using System;

using DalroMex.Feather.Utility;
using JetBrains.Annotations;
using SolbeTec.Resources;

#endregion

namespace DalroMex.Feather.GML.Lexer
{
    public sealed class Token
    {
        #region Properties

        /// <summary>
        /// The type of token this represents
        /// </summary>
        public TokenType Type { get; }

        /// <summary>
        /// The text of the token
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// The resource which the tokens origin can be sourced to.
        /// </summary>
        public ResourceBase Resource { get; }

        /// <summary>
        /// The line on which the token appears.
        /// </summary>
        public int Line { get; }

        /// <summary>
        /// The column on which the token appears.
        /// </summary>
        public int Column { get; }

        /// <summary>
        /// The position within the file that the tokens text begins.
        /// </summary>
        public int Position { get; }

        /// <summary>
        /// Whitespace and comments which preceded this token.
        /// </summary>
        public string Whitespace { get; set; }

        /// <summary>
        /// The token which references the macro.
        /// </summary>
        public Token MacroReference { get; }

        #endregion

        #region Constructors

        /// <summary>
        /// The resource must be non-null or an ArgumentException is thrown. Whitespace may be null,
        /// and MacroReference stays null.
        /// </summary>
        public Token(TokenType type, string value, [CanBeNull] string whitespace, ResourceBase builtin, int line, int indexInLine, int totalIndex)
        {
            Type       = type;
            Value      = value;
            Resource   = builtin ?? throw new ArgumentException("ResourceID cannot be empty", nameof(builtin));
            Line       = line;
            Column     = indexInLine;
            Position   = totalIndex;
            Whitespace = whitespace;
        }

        /// <summary>
        /// Copies every field, including MacroReference, so the copy is Equals to the source until
        /// Value or Whitespace changes on one of them.
        /// </summary>
        public Token([NotNull] Token token)
        {
            if (token == null) throw new ArgumentNullException(nameof(token));
            Type        = token.Type;
            Value       = token.Value;
            Resource    = token.Resource;
            Line        = token.Line;
            Column      = token.Column;
            Position    = token.Position;
            Whitespace  = token.Whitespace;
            MacroReference = token.MacroReference;
        }

        /// <summary>
        /// Works like the copy constructor but takes new text, keeping the type, location and macro
        /// link.
        /// </summary>
        public Token([NotNull] Token token, string value)
        {
            if (token == null) throw new ArgumentNullException(nameof(token));
            Type        = token.Type;
            Value       = value;
            Resource    = token.Resource;
            Line        = token.Line;
            Column      = token.Column;
            Position    = token.Position;
            Whitespace  = token.Whitespace;
            MacroReference = token.MacroReference;
        }

        /// <summary>
        /// Works like the first constructor but also records macroReference as the token that
        /// references the macro.
        /// </summary>
        public Token(TokenType type, string value, [CanBeNull] string whitespace, ResourceBase builtin, int line, int indexInLine, int totalIndex, Token macroReference)
        {
            Type       = type;
            Value      = value;
            Resource   = builtin ?? throw new ArgumentException("ResourceID cannot be empty", nameof(builtin));
            Line       = line;
            Column     = indexInLine;
            Position   = totalIndex;
            Whitespace = whitespace;
            MacroReference = macroReference;
        }

        /// <summary>
        /// Changes the type of an existing token while keeping its text and location. Because it is
        /// internal, only this assembly can re-type a token this way.
        /// </summary>
        internal Token([NotNull] Token token, TokenType type)
        {
            if (token == null) throw new ArgumentNullException(nameof(token));
            Type        = type;
            Value       = token.Value;
            Resource   = token.Resource;
            Line        = token.Line;
            Column      = token.Column;
            Position    = token.Position;
            Whitespace  = token.Whitespace;
            MacroReference = token.MacroReference;
        }
        #endregion

        #region Operators

        /// <inheritdoc />
        public override string ToString()
        {
            switch (Type)
            {
                case TokenType.Identifier:
                case TokenType.Number:
                case TokenType.LiteralStringSingle:
                case TokenType.String:
                case TokenType.LiteralStringDouble:
                    string value = Value;
                    // Long text is clipped for display. A 17-character value keeps its first 13
                    // characters plus "...", giving 16 characters, so no shown value is longer
                    // than 16.
                    if (value.Length > 16)
                    {
                        value = value.Substring(0, 13) + "...";
                    }

                    return $"{Type}('{value}')";

                default:
                    // Any other token type shows only its type's description, without the value.
                    return Type.GetDescription();
            }
        }

        /// <inheritdoc />
        [Pure]
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this)) return true;
            if (!(obj is Token token)) return false;
            // MacroReference is not compared, so two tokens with the same text and place are equal
            // whether or not they came through a macro.
            return Type         == token.Type
                   && string.Equals(Value, token.Value)
                   && Resource.Equals(token.Resource)
                   && Line       == token.Line
                   && Column    == token.Column
                   && Position  == token.Position
                   && string.Equals(Whitespace, token.Whitespace);
        }

        /// <summary>
        /// Returns whether both parameters are the same value or, if they're not the same object reference, if all other members also evaluate to <see langword="true"/>.
        /// </summary>
        [Pure]
        public static bool Equals([CanBeNull] Token a, [CanBeNull] Token b)
        {
            // Two nulls are equal and a null never equals a non-null. Otherwise the instance
            // Equals decides.
            if (ReferenceEquals(a, b)) return true;
            if (a is null) return false;
            if (b is null) return false;

            return a.Equals(b);
        }

        /// <inheritdoc />
        [Pure]
        public override int GetHashCode()
        {
            // Hashes the fields that Equals compares except Resource, so equal tokens still hash
            // alike. Value and Whitespace are settable and feed the hash, so changing either while
            // the token is a key in a hashed collection makes lookups miss it.
            unchecked
            {
                // ReSharper disable NonReadonlyMemberInGetHashCode
                int hashCode = (int) Type;
                hashCode = (hashCode * 397) ^ (Value != null ? Value.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ Line;
                hashCode = (hashCode * 397) ^ Column;
                hashCode = (hashCode * 397) ^ Position;
                hashCode = (hashCode * 397) ^ (Whitespace != null ? Whitespace.GetHashCode() : 0);
                // ReSharper enable NonReadonlyMemberInGetHashCode
                return hashCode;
            }
        }

        #endregion
    }
}
