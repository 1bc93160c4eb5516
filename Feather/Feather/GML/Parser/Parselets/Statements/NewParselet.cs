/*
 * Parses the operand of new at precedence 16. When the operand is a call on a dot chain, the new
 * is moved inward so that it wraps only the innermost left side, and the call node is returned.
 * Any other operand is simply wrapped in a new node.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

internal sealed class NewParselet : IPrefixExpressionParselet
{
    public Expression Parse(Parser parser, Token token)
    {
        var valueExpression = parser.ParseExpression(16, false);

        if (valueExpression is CallExpression callExpression &&
            callExpression.FunctionExpression is BinaryOperatorExpression binaryOperatorExpression &&
            binaryOperatorExpression.Operator == TokenType.Dot)
        {
            BinaryOperatorExpression? lowestLeft = binaryOperatorExpression;
            // Walks left through dot nodes, including dots used as call targets, until the left
            // side is neither. For new a.b.c() the walk stops at the dot joining a and b, so a
            // becomes new a.
            while (true)
            {
                if (lowestLeft.Left is BinaryOperatorExpression left &&
                    left.Operator == TokenType.Dot)
                {
                    lowestLeft = left;
                }
                else if (lowestLeft.Left is CallExpression lowerCallExpression &&
                         lowerCallExpression.FunctionExpression is BinaryOperatorExpression lowerBinaryOperatorExpression &&
                         lowerBinaryOperatorExpression.Operator == TokenType.Dot)
                {
                    lowestLeft = lowerBinaryOperatorExpression;
                }
                else
                {
                    break;
                }
            }

            ((IBinaryOperatorNewParseletInterop)lowestLeft).HACK_SetLeft(new NewExpression(token, lowestLeft.Left));

            // The outer call keeps its place as the root, and the new node now sits inside its
            // leftmost dot.
            return callExpression;
        }

        return new NewExpression(token, valueExpression);
    }
}
