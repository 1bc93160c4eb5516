/*
 * Holds binding levels for GML operators as integer constants, from 17 for postfix increment,
 * calls, indexing and dot down to 1 for assignment. Operators with the same number share a level;
 * for instance, all six comparisons sit at 7, and multiplication, division and modulo at 13.
 */
namespace DalroMex.Feather.GML.Parser
{
    internal static class PrecedenceTable
    {
        public const int PostfixIncrement = 17;
        public const int FunctionCall = 17;
        public const int ArrayIndexing = 17;
        public const int Dot = 17;
        public const int New = 16;
        public const int PrefixIncrement = 15;
        public const int Unary = 14;
        public const int Multiplication = 13;
        public const int Division = 13;
        public const int Modulo = 13;
        public const int Addition = 12;
        public const int Subtraction = 12;
        public const int BitLeftShift = 11;
        public const int BitRightShift = 11;
        /// <summary>
        /// Bitwise levels run xor 10, and 9, or 8, an order that differs from C, where &amp; sits
        /// above ^.
        /// </summary>
        public const int BitXor = 10;
        public const int BitAnd = 9;
        public const int BitOr = 8;
        public const int LesserThan = 7;
        public const int GreaterThan = 7;
        public const int LesserThanOrEqual = 7;
        public const int GreaterThanOrEqual = 7;
        public const int EqualsTo = 7;
        public const int NotEqualsTo = 7;
        /// <summary>
        /// Logical xor sits above and, which sits above or; nullish coalesce (3) and ternary (2)
        /// come below all three.
        /// </summary>
        public const int ConditionalXor = 6;
        public const int ConditionalAnd = 5;
        public const int ConditionalOr = 4;
        public const int NullishCoalesce = 3;
        public const int Ternary = 2;
        public const int Assignment = 1;
    }
}
