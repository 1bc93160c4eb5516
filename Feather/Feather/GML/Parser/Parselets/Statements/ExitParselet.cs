using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

internal sealed class ExitParselet : IPrefixStatementParselet
{
    public Expression Parse(Parser parser, Token token)
    {
        return new ExitExpression(token);
    }
}
