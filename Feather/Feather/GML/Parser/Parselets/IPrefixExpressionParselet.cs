/*
 * Defines a prefix expression parselet, which builds an Expression from the parser and the token
 * that starts it.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
    internal interface IPrefixExpressionParselet
    {
        Expression Parse(Parser parser, Token token);
    }
}
