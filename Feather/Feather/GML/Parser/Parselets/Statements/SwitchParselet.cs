/*
 * Parses a switch: a value expression, a left brace, then branches until a right brace is taken.
 * Each branch gathers one or more case or default labels and then the statements up to the next
 * label. Errors are recorded in the parser's lint messages instead of being thrown. This flags a
 * duplicate default and stops the branch loop when a branch does not start with a label.
 */
using System;
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

internal sealed class SwitchParselet : IPrefixStatementParselet
{
    public Expression Parse(Parser parser, Token token)
    {
        var valueExpression = parser.ParseExpression(0, true);

        var leftBraceToken = parser.Take(TokenType.LeftBrace);
        var branches = new List<SwitchExpression.Branch>();
        var hasDefaultCase = false;

        Token? rightBraceToken;
        // Each pass reads one branch. The brace taken here becomes RightBraceToken, and it stays
        // null when the loop ends through the break below.
        while ((rightBraceToken = parser.MatchAndTakeToken(TokenType.RightBrace)) == null)
        {
            var conditionals = new List<SwitchExpression.BranchConditional>();
            Token? caseOrDefaultToken = null;
            // Stacked labels such as case 1: case 2: share one branch, and caseOrDefaultToken ends
            // up as the last label taken.
            while (true)
            {
                if (parser.Match(TokenType.Case))
                {
                    caseOrDefaultToken = parser.Take();

                    var conditionalExpression = parser.ParseExpression(0, true);

                    var colonToken = parser.Take(TokenType.Colon);

                    conditionals.Add(new SwitchExpression.BranchConditional(caseOrDefaultToken, conditionalExpression, colonToken));
                }
                else if (parser.Match(TokenType.Default))
                {
                    caseOrDefaultToken = parser.Take(TokenType.Default);

                    var colonToken = parser.Take(TokenType.Colon);

                    conditionals.Add(new SwitchExpression.BranchConditional(caseOrDefaultToken, null, colonToken));

                    // A second default label is still added to its branch, but a GM1100 error is
                    // recorded on it.
                    if (hasDefaultCase)
                    {
                        parser.LintMessages.Add(LintType.Error, caseOrDefaultToken, "GM1100", "Switch statement already contains a default case.");
                    }

                    hasDefaultCase = true;
                }
                else
                {
                    break;
                }
            }

            if (conditionals.Count > 0)
            {
                var statements = new List<Expression>(8);
                while (true)
                {
                    // A branch's statements end at the next label, at end of stream, or at the
                    // closing brace, which the outer loop then takes.
                    if (parser.Match(TokenType.Case) ||
                        parser.Match(TokenType.Default) ||
                        parser.Match(TokenType.EndOfStream) ||
                        parser.Match(TokenType.RightBrace))
                    {
                        break;
                    }

                    var statementExpression = parser.ParseBlock(false);
                    statements.Add(statementExpression);
                }

                // The branch body is a block whose token is the last label's token.
                branches.Add(new SwitchExpression.Branch(
                    conditionals,
                    new BlockExpression(caseOrDefaultToken, statements)));
            }
            else
            {
                // The branch does not start with case or default, so an error names the token type
                // found and parsing stops with the branches read so far.
                var token2 = parser.Peek();
                parser.LintMessages.Add(LintType.Error, token2, "GM1100", "Expected 'case' or 'default' but found {0} instead.", token2.Type);
                break;
            }
        }

        return new SwitchExpression(token, valueExpression, branches)
        {
            LeftBraceToken = leftBraceToken,
            RightBraceToken = rightBraceToken
        };
    }
}
