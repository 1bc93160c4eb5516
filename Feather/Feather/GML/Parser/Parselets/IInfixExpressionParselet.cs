/*
 * Defines an infix expression parselet: given the parser, the already parsed left expression and
 * the current token, it returns the combined expression, and it reports its own Precedence.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
    internal interface IInfixExpressionParselet
    {
        int Precedence { get; }

        Expression Parse(Parser parser, Expression left, Token token);
    }
}
