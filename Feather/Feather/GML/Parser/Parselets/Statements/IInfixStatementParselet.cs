/*
 * Defines an infix statement parselet that extends an already parsed left Expression; unlike the
 * infix expression form, it has no Precedence.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements
{
    internal interface IInfixStatementParselet
    {
        Expression Parse(Parser parser, Expression left, Token token);
    }
}
