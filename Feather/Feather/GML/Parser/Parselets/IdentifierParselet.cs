using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
    /// <summary>
    /// Represents a parselet capable of parsing identifier expressions from identifier tokens.
    /// </summary>
    internal sealed class IdentifierParselet : IPrefixExpressionParselet
    {
        public Expression Parse(Parser parser, Token token)
        {
            // The node keeps the whole token, so its text and position stay available.
            return new IdentifierExpression(token);
        }
    }
}
