/*
 * Collects Feather lint directives written in the whitespace before syntax nodes and adds them to
 * the context's message list. Each overridden node passes its start token to ProcessDirectives,
 * which scans for "Feather <keyword> <code>" with an optional "in <path>" and records each match
 * against that token's line. A script visit, or a visit to the context's root function, walks the
 * whole tree and only then clears offending messages, so every directive is in place first. A root
 * function also takes the directives of all ancestor contexts. Nested functions contribute only
 * the directives before their own token and are not descended into.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using DalroMex.Feather.GML.Parser.Visitors;
using System;
using System.Runtime.CompilerServices;
using System.Text;

namespace DalroMex.Feather.Rule.Feather
{
    internal sealed class LintMessageDirectiveVisitor : ContextualVisitor
    {
        /// <summary>
        /// A rule code ends at a space or a line break.
        /// </summary>
        private static readonly char[] CodeTerminationChars = { ' ', '\r', '\n' };

        public LintMessageDirectiveVisitor(ResourceContext context) : base(context)
        {
        }

        /// <summary>
        /// Several directives can precede one token, so the loop keeps scanning after each one. All
        /// of them are recorded at the token's line, not the line the text is on.
        /// </summary>
        private void ProcessDirectives(Token? token)
        {
            if (token == null) return;

            // Even though we use the #pragma syntax, a whitespace token
            // is sufficient and more ideal than a comment token.
            string whitespace = token.Whitespace;

            for (int i = 0; i < whitespace.Length;)
            {
                // Matching "eather" and then checking the letter before it accepts both Feather
                // and feather. A match at index 0, with no letter before it, ends the scan.
                int offset = whitespace.IndexOf(
                    "eather", i, StringComparison.Ordinal);
                if (offset < 1) break;

                char prevLetter = whitespace[offset - 1];
                if (prevLetter != 'F' && prevLetter != 'f')
                {
                    i = offset + 1;
                    continue;
                }

                // offset now points at the single character after Feather. The keyword is taken to
                // start one character later and run to the next space. Example: for // Feather
                // disable once GM1000 in scripts/a followed by a line break, the keyword is
                // disable.
                offset += 6; // "eather".Length

                int codeStartIndex = whitespace.IndexOf(' ', offset + 1);

                // With no space after the keyword, there is no code to read, so the scan moves on.
                if (codeStartIndex == -1)
                {
                    i = offset + 1;
                    continue;
                }

                LintMessageDirectiveType type;
                string keyword = whitespace.Substring(offset + 1, codeStartIndex - offset - 1);

                if (keyword == "disable" || keyword == "ignore")
                {
                    type = LintMessageDirectiveType.Disable;

                    // For disable, the following word is checked for once. If it matches, the code
                    // starts after it and the type becomes DisableOnce; i1 works out to
                    // codeStartIndex + 1.
                    int nextWhiteSpace = whitespace.IndexOf(' ', codeStartIndex + 1);
                    if (nextWhiteSpace != -1)
                    {
                        int i1 = offset + (codeStartIndex - offset) + 1; // Keyword start
                        if (whitespace.Substring(i1, nextWhiteSpace - i1) == "once")
                        {
                            type = LintMessageDirectiveType.DisableOnce;
                            codeStartIndex = nextWhiteSpace;
                        }
                    }
                }
                else if (keyword == "restore" || keyword == "enable")
                {
                    type = LintMessageDirectiveType.Restore;
                }
                else if (keyword == "use")
                {
                    type = LintMessageDirectiveType.UseProfile;
                }
                else
                {
                    // An unknown keyword is skipped, and scanning resumes from the space after it.
                    i = codeStartIndex;
                    continue;
                }

                // Grab messageStr, which is simply the next word
                int messageEndIndex = whitespace.IndexOfAny(CodeTerminationChars, codeStartIndex + 1);

                // The code runs from one past codeStartIndex up to the next space or line break;
                // in the example that gives GM1000, and codeStartIndex moves to the character
                // after it. A code that ends the whitespace with no terminator yields an empty
                // string.
                string? messageStr;
                if (messageEndIndex == -1)
                {
                    messageStr = "";
                }
                else
                {
                    codeStartIndex += 1;
                    messageStr = whitespace.Substring(codeStartIndex, messageEndIndex - codeStartIndex);
                    codeStartIndex = messageEndIndex;
                }

                // Profile names are lowercased, so "use Strict" and "use strict" name the same
                // profile.
                if (type == LintMessageDirectiveType.UseProfile)
                {
                    messageStr = messageStr.ToLowerInvariant();
                }

                // Grab fileName, which is everything after ` in` that is a letter, digit, space or slash.
                string? fileName;
                // The length check keeps the three lookups in range. Copying begins at the
                // character right after "in", so the separating space is kept: the example yields
                // " scripts/a". Backslashes become forward slashes, and copying stops at a
                // character such as "." or a line break.
                if (whitespace.Length >= codeStartIndex + 3 &&
                    whitespace[codeStartIndex] == ' ' &&
                    whitespace[codeStartIndex + 1] == 'i' &&
                    whitespace[codeStartIndex + 2] == 'n')
                {
                    codeStartIndex += 3;
                    StringBuilder sb = new StringBuilder(80);
                    for (int x = codeStartIndex; x < whitespace.Length; x++)
                    {
                        char xChr = whitespace[x];

                        if (xChr == '\\')
                        {
                            sb.Append('/');
                            continue;
                        }

                        if (!Char.IsLetterOrDigit(xChr) && xChr != ' ' && xChr != '/')
                        {
                            break;
                        }

                        sb.Append(xChr);
                    }
                    fileName = sb.ToString();
                }
                else
                {
                    fileName = null;
                }

                Context.Messages.AddDirective(
                    messageStr, token.Line, type, fileName
                );
                // The next search starts just past this directive's code or the "in" marker, so
                // further directives in the same whitespace are found.
                i = codeStartIndex + 1;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void ProcessExpression(Expression expr)
        {
            // A null node is rejected with ArgumentNullException.
            if (expr == null) throw new ArgumentNullException(nameof(expr));

            // Only the node's start token is scanned; whitespace before its inner tokens is read
            // only when a child node starts with that token.
            ProcessDirectives(expr.StartToken);
        }

        public override int Visit(ScriptExpression expression)
        {
            ProcessExpression(expression);

            base.Visit(expression);

            // Clearing runs after the base walk, so it sees every directive the walk added.
            Context.Messages.ClearOffendingMessages();
            return 0;
        }

        /*
         * For pragmas, the purpose is that any pragma defined in a "root" script or function also
         * gets applied to all of its functions.
         *
         * However, for any inner functions, the only relevant pragmas need to come from the inner function
         * itself.
         */
        public override int Visit(FunctionExpression expression)
        {
            if (Context.RootExpression == expression)
            {
                // Ancestors are visited nearest first, up to the top context, and each one's
                // directives are copied into this context.
                for (ResourceContext originalContext = Context.ParentContext!;
                     originalContext != null;
                     originalContext = originalContext.ParentContext!)
                {
                    Context.Messages.AddRangeDirective(originalContext.Messages);
                }

                // A function's directives are read from its Token, not its StartToken.
                ProcessDirectives(expression.Token);
                base.Visit(expression);

                Context.Messages.ClearOffendingMessages();
                return 0;
            }

            // For a nested function, only the directives before its token are recorded; its body
            // is not walked, so directives inside it are not added to this context.
            ProcessDirectives(expression.Token);
            return 0;
        }

        /// <summary>
        /// Every override below scans the node's start token and then continues the base walk.
        /// </summary>
        public override int Visit(NewExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(DeleteExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(TryCatchFinallyExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(ThrowExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(StructLiteralExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(TernaryExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(BreakExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(ContinueExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(DoUntilExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(ExitExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(ForExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(IfExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(RepeatExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(ReturnExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(SwitchExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(VarExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(WhileExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(WithExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(EnumExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        /// <summary>
        /// Empty statements are scanned too, so a directive placed before one can still be found.
        /// </summary>
        public override int Visit(EmptyExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(AccessorExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(ArrayExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(ArrayLiteralExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(BinaryOperatorExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(BlockExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(BooleanExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(CallExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(IdentifierExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(MacroExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(NumberExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(PostfixOperatorExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(PrefixOperatorExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }

        public override int Visit(StringExpression expression)
        {
            ProcessExpression(expression);
            return base.Visit(expression);
        }
    }
}
