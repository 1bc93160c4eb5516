using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
    /// <summary>
    /// Represents a parselet capable of parsing string expressions from string tokens.
    /// </summary>
    internal sealed class StringParselet : IPrefixExpressionParselet
    {
        public Expression Parse(Parser parser, Token token)
        {
            // The token is kept whole, so the string's source text is preserved.
            return new StringExpression(token);
        }
    }
}
