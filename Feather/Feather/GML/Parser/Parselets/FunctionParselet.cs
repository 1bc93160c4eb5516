/*
 * Parses a function expression after the function keyword. It reads an optional name, the
 * parameter list with optional default values, an optional inheritance call after a colon, an
 * optional constructor keyword and the body block. The inheritance call's arguments follow the
 * same placeholder rule as ordinary calls, so empty slots become "$$implicit_argument$$"
 * identifiers. Every token read is handed to the FunctionExpression, and optional ones that are
 * absent are passed as null.
 */
using System;
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
    /// <summary>
    /// Represents a parselet capable of parsing function expressions with the `function` keyword.
    /// </summary>
    internal sealed class FunctionParselet : IPrefixExpressionParselet
    {
        /// <summary>
        /// Shared empty arrays are used for empty argument, comma and parameter lists, so functions
        /// without them allocate no new list.
        /// </summary>
        private static readonly Expression[] EmptyExpressionArray = Array.Empty<Expression>();
        private static readonly Token[] EmptyTokenArray = Array.Empty<Token>();
        private static readonly FunctionExpression.Parameter[] EmptyParameterArray = Array.Empty<FunctionExpression.Parameter>();

        public Expression Parse(Parser parser, Token token)
        {
            IReadOnlyList<FunctionExpression.Parameter> parameters;

            // Both the name and the '(' are optional. When they are absent the tokens are null and
            // parsing goes on with the parameters.
            var nametok = parser.MatchAndTakeToken(TokenType.Identifier);
            var leftToken = parser.MatchAndTakeToken(TokenType.LeftParen);

            if(!parser.Match(TokenType.RightParen))
            {
                var list = new List<FunctionExpression.Parameter>(4);

                while(!parser.Match(TokenType.RightParen))
                {
                    // Anything but an identifier ends the parameter list, leaving the closing
                    // parenthesis to be taken below.
                    var param = parser.Take(TokenType.Identifier);
                    if(param.Type != TokenType.Identifier)
                        break;

                    // Some parameters in the GML spec allow for optional variables to pass as values
                    Expression expr = null;
                    // A '=' after the name gives the parameter a default value expression;
                    // otherwise val and expr stay null. For example, "(a, b = 2)" yields a with no
                    // default and b with the default 2.
                    var val = parser.MatchAndTakeToken(TokenType.Assign);
                    if(val != null)
                    {
                        expr = parser.ParseExpression();
                    }

                    var comma = parser.MatchAndTakeToken(TokenType.Comma);
                    list.Add(new FunctionExpression.Parameter(param, val, expr, comma));

                    // A parameter with no comma after it ends the list. A trailing comma before
                    // ')' is still allowed, because the loop test then sees the parenthesis.
                    if(comma == null)
                        break;
                }
                parameters = list;
            }
            else
            {
                parameters = EmptyParameterArray;
            }

            var rightToken = parser.Take(TokenType.RightParen);
            CallExpression inheritanceCall = null;
            // A ':' introduces the inheritance call, such as ": Base(x, y)". It is parsed into a
            // CallExpression whose callee is the identifier and whose brackets are its own
            // parentheses.
            var colonToken = parser.MatchAndTakeToken(TokenType.Colon);

            if(colonToken is not null)
            {
                var inheritee = new IdentifierExpression(parser.Take(TokenType.Identifier));
                var inheriteeLeftToken = parser.Take(TokenType.LeftParen);
                IReadOnlyList<Expression> inheriteeArgs;
                IReadOnlyList<Token> inheriteeArgCommas;
                if(!parser.Match(TokenType.RightParen))
                {
                    var args = new List<Expression>();
                    var commas = new List<Token>();

                    while (true) {
                        if(parser.Match(TokenType.Comma))
                        {
                            var dummy = new Token(parser.Peek())
                            {
                                Value = "$$implicit_argument$$"
                            };
                            args.Add(new IdentifierExpression(dummy));
                        }
                        else if(parser.Match(TokenType.RightParen))
                        {
                            var dummy = new Token(parser.Peek())
                            {
                                Value = "$$implicit_argument$$"
                            };
                            args.Add(new IdentifierExpression(dummy));
                            break;
                        }
                        else
                        {
                            args.Add(parser.ParseExpression());
                        }
                        
                        var comma = parser.MatchAndTakeToken(TokenType.Comma);
                        if(comma == null)
                            break;
                        commas.Add(comma);
                    }
                    inheriteeArgs = args;
                    inheriteeArgCommas = commas;
                }
                else
                {
                    inheriteeArgs = EmptyExpressionArray;
                    inheriteeArgCommas = EmptyTokenArray;
                }

                var inheriteeRightToken = parser.Take(TokenType.RightParen);
                inheritanceCall = new CallExpression(inheriteeLeftToken, inheriteeRightToken, inheritee, inheriteeArgs, inheriteeArgCommas);
            }

            // The constructor keyword is only looked for after the optional inheritance part; the
            // body is then parsed by ParseBlock with true.
            var constructorToken = parser.MatchAndTakeToken(TokenType.Constructor);

            var body = parser.ParseBlock(true);
            return new FunctionExpression(token, nametok, leftToken, rightToken, parameters, constructorToken, body, colonToken, inheritanceCall);
        }
    }
}
