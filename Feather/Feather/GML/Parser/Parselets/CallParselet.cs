/*
 * Parses the argument list of a call after its opening parenthesis and wraps it with the callee
 * expression in a CallExpression. Empty argument slots are kept as identifier placeholders valued
 * "$$implicit_argument$$", so each comma still separates two arguments. The commas are recorded
 * apart from the arguments.
 */
using System;
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
    /// <summary>
    /// Represents a parselet capable of parsing function calls for a left expression.
    /// </summary>
    internal sealed class CallParselet : IInfixExpressionParselet
    {
        public int Precedence => 17;

        public Expression Parse(Parser parser, Expression left, Token token)
        {
            IReadOnlyList<Expression> args;
            IReadOnlyList<Token> argCommas;
            // A ')' right away means there are no arguments, and the empty arrays below are used
            // instead of new lists.
            if(!parser.Match(TokenType.RightParen))
            {
                var list = new List<Expression>(4);
                var commas = new List<Token>(4);
                while(true)
                {
                    // A slot holding only a comma, as in "f(a,,b)", gets a placeholder built from
                    // the upcoming token without consuming it, giving the arguments a,
                    // placeholder, b.
                    if(parser.Match(TokenType.Comma))
                    {
                        var dummy = new Token(parser.Peek())
                        {
                            Value = "$$implicit_argument$$"
                        };
                        list.Add(new IdentifierExpression(dummy));
                    }
                    else if(parser.Match(TokenType.RightParen))
                    {
                        // A ')' here can only follow a comma, so "f(a,)" ends with a trailing
                        // placeholder and leaves the loop before looking for another comma.
                        var dummy = new Token(parser.Peek())
                        {
                            Value = "$$implicit_argument$$"
                        };
                        list.Add(new IdentifierExpression(dummy));
                        break;
                    }
                    else
                    {
                        list.Add(parser.ParseExpression());
                    }
                    
                    var comma = parser.MatchAndTakeToken(TokenType.Comma);
                    if(comma == null)
                        break;
                    commas.Add(comma);
                }
                args = list;
                argCommas = commas;
            }
            else
            {
                args = Array.Empty<Expression>();
                argCommas = Array.Empty<Token>();
            }
            var rightToken = parser.Take(TokenType.RightParen);
            return new CallExpression(token, rightToken, left, args, argCommas);
        }
    }
}
