using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
    /// <summary>
    /// Represents a parselet capable of parsing following groups of binary operators:
    /// <list type="bullet">
    /// <item><see cref="TokenType.AdditionAssign"/></item>
    /// <item><see cref="TokenType.SubtractionAssign"/></item>
    /// <item><see cref="TokenType.MultiplyAssign"/></item>
    /// <item><see cref="TokenType.DivideAssign"/></item>
    /// <item><see cref="TokenType.ModulusAssign"/></item>
    /// <item><see cref="TokenType.BinaryAnd"/></item>
    /// <item><see cref="TokenType.BinaryOr"/></item>
    /// <item><see cref="TokenType.BinaryXor"/></item>
    /// <item><see cref="TokenType.BinaryAndAssign"/></item>
    /// <item><see cref="TokenType.BinaryOrAssign"/></item>
    /// <item><see cref="TokenType.BinaryXorAssign"/></item>
    /// <item><see cref="TokenType.BinaryLeftShift"/></item>
    /// <item><see cref="TokenType.BinaryRightShift"/></item>
    /// <item><see cref="TokenType.BinaryLeftShiftAssign"/></item>
    /// <item><see cref="TokenType.BinaryRightShiftAssign"/></item>
    /// <item><see cref="TokenType.Add"/></item>
    /// <item><see cref="TokenType.Subtract"/></item>
    /// <item><see cref="TokenType.Multiply"/></item>
    /// <item><see cref="TokenType.Divide"/></item>
    /// <item><see cref="TokenType.Modulus"/></item>
    /// <item><see cref="TokenType.GreaterThan"/></item>
    /// <item><see cref="TokenType.GreaterThanEqual"/></item>
    /// <item><see cref="TokenType.LessThan"/></item>
    /// <item><see cref="TokenType.LessThanEqual"/></item>
    /// <item><see cref="TokenType.EqualTo"/></item>
    /// <item><see cref="TokenType.NotEqualTo"/></item>
    /// <item><see cref="TokenType.Assign"/></item>
    /// <item><see cref="TokenType.ConditionalAnd"/></item>
    /// <item><see cref="TokenType.ConditionalOr"/></item>
    /// <item><see cref="TokenType.ConditionalXor"/></item>
    /// </list>
    /// </summary>
    /// <remarks>
    /// The associativity direction of the operators will be determined from the operator type.
    /// </remarks>
    internal sealed class BinaryOperatorParselet : IInfixExpressionParselet
    {
        /// <summary>
        /// The precedence is supplied per operator group when the parselet is registered, so one
        /// class serves every binary level.
        /// </summary>
        public int Precedence { get; }

        public BinaryOperatorParselet(int precedence)
        {
            Precedence = precedence;
        }

        public Expression Parse(Parser parser, Expression left, Token token)
        {
            // Convert boolean test confusion to mathematical format
            if(token.Type == TokenType.Assign)
                token = new Token(token, TokenType.EqualTo);

            // Only the logical operators are passed to the right operand parse as right
            // associative; every other operator groups to the left, so `a - b - c` is `(a - b) -
            // c`.
            bool rightAssociative;
            switch(token.Type)
            {
                case TokenType.ConditionalOr:
                case TokenType.ConditionalAnd:
                case TokenType.ConditionalXor:
                    rightAssociative = true;
                    break;
                default:
                    rightAssociative = false;
                    break;
            }

            // The right side is parsed at this operator's own precedence; the associativity flag
            // decides whether an equal-precedence operator on the right joins it.
            var right = parser.ParseExpression(Precedence, rightAssociative);
            return new BinaryOperatorExpression(token, left, token.Type, right);
        }
    }
}
