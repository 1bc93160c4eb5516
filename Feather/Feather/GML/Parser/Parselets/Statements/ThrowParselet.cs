/*
 * Parses a throw statement by reading the following expression at precedence 0 as the thrown
 * value.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements
{
    /// <summary>
    /// Parses a 'throw' statement.
    /// </summary>
    public sealed class ThrowParselet : IPrefixStatementParselet
    {
        public Expression Parse(Parser parser, Token token)
        {
            var exception = parser.ParseExpression(0, true);
            return new ThrowExpression(token, exception);
        }
    }
}
