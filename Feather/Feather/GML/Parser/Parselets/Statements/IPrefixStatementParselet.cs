/*
 * Defines a prefix statement parselet that builds an Expression from the parser and its leading
 * token.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements
{
    internal interface IPrefixStatementParselet
    {
        Expression Parse(Parser parser, Token token);
    }
}
