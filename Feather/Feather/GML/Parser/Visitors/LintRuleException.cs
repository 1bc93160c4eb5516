/*
 * Exception subclass that adds no members; each constructor passes its message and inner exception
 * unchanged to the base Exception.
 */
using System;

namespace DalroMex.Feather.GML.Parser.Visitors
{
    public class LintRuleException : Exception
    {
        public LintRuleException()
        {
        }

        public LintRuleException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the causing exception as InnerException so callers can wrap a lower-level failure.
        /// </summary>
        public LintRuleException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
