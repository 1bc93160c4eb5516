using System;
using DalroMex.Feather.GML.Lexer;

using SolbeTec.Resources;

namespace DalroMex.Feather.GML.Parser {

    /// <summary>
    /// Fatal exception thrown when parsing a token.
    /// </summary>
    [System.Serializable]
    public sealed class FatalParserException : Exception {

        /// <summary>
        /// The constructor rejects a null token, so these null checks only matter if Token is
        /// somehow unset.
        /// </summary>
        public ResourceBase ResourceId => Token?.Resource;

        public int Line => Token?.Line ?? 0;

        /// <summary>
        /// Token that we were trying to parse when encountering an error.
        /// </summary>
        public Token Token { get; }

        /// <summary>
        /// A token is required so the error can always report its resource and line.
        /// </summary>
        public FatalParserException(string message, Token token) : base(message) {
            if (token == null) {
                throw new ArgumentNullException(nameof(token));
            }
            Token = token;
        }

        /// <summary>
        /// The message is formatted before the token null check runs, so a bad format string throws
        /// FormatException first.
        /// </summary>
        public FatalParserException(string format, Token token, params object[] args) : this(string.Format(format, args), token) {
        }

    }
}
