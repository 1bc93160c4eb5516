/*
 * Parses a while loop: the condition at precedence 0, then the body block, and builds one node
 * from both.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements
{
    internal sealed class WhileParselet : IPrefixStatementParselet
    {
        public Expression Parse(Parser parser, Token token)
        {
            var condition = parser.ParseExpression(0, true);

            var body = parser.ParseBlock(false);

            return new WhileExpression(token, condition, body);
        }
    }
}
