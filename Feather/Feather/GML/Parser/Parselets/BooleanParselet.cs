using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
    /// <summary>
    /// Represents a parselet capable of parsing the boolean constants `true` and `false`.
    /// </summary>
    internal sealed class BooleanParselet : IPrefixExpressionParselet
    {
        public Expression Parse(Parser parser, Token token)
        {
            // Any token other than True gives false, so this parselet must be registered only for
            // true and false.
            return new BooleanExpression(token, token.Type == TokenType.True);
        }
    }
}
