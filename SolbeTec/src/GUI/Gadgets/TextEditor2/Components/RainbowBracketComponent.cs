using System;
using System.Collections.Generic;
using SolbeTec.TextEditor2.TextMate;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components
{
    /// <summary>
    /// Adds a level depending on the current nesting of brackets
    /// </summary>
    public sealed class RainbowBracketComponent : TextEditorComponent
    {
        /// <summary>
        /// The scope name for a rainbow bracket
        /// </summary>
        private const string RainbowScope = "punctuation.rainbow.";

        /// <summary>
        /// The number of theme rainbow levels declared by the current theme
        /// </summary>
        private int rainbowLevels;

        /// <inheritdoc />
        public override int Priority => 0;

        /// <summary>
        /// Creates a new component
        /// </summary>
        public RainbowBracketComponent(TextEditorPanel panel)
            : base(panel)
        {
            // Compute the number of rainbow levels provided by the theme
            rainbowLevels = 0;
            foreach (var rule in TextEditorPanel.Theme.TmTheme.Rules)
            {
                // Theme scopes named like "punctuation.rainbow.3" declare levels, and the largest
                // number found becomes the level count.
                if (rule.Scope.StartsWith(RainbowScope))
                {
                    // A suffix that is not a number, such as "punctuation.rainbow.x", is ignored.
                    if (int.TryParse(rule.Scope.Substring(RainbowScope.Length, rule.Scope.Length - RainbowScope.Length), out int result))
                    {
                        rainbowLevels = Math.Max(rainbowLevels, result);
                    }
                }
            }

            Document.OnDocumentInvalidated.DoEveryTime(Document_OnDocumentInvalidated);
        }

        /// <summary>
        /// Invoked when a region of the document has been highlighted and
        /// retokenized
        /// </summary>
        private void Document_OnDocumentInvalidated(int startLine, int endLine, int stage)
        {
            // With no rainbow scopes in the theme, tokens are never changed.
            if (!TextEditorPanel.Options.ShowRainbowBrackets || rainbowLevels == 0)
            {
                return;
            }

            var buffer = Document.Lines;

            // A nesting level store is required for this to work out
            // The highlighter only highlights the regions given to it.
            // This means that tracking a stack throughout the document is not reliably possible

            // It requires a total pass over the document from the top
            int level = 0;
            // The scan always starts at line 0 so the depth at startLine is correct. This makes
            // the cost grow with endLine, not with the size of the region.
            for (int lineIdx = 0, cLine = Math.Min(buffer.Count, endLine); lineIdx < cLine; lineIdx++)
            {
                var line = buffer[lineIdx];

                // Ignore any lines awaiting highlight
                var tokens = line.FullTokens;
                // Lines not yet tokenized add no depth, so the levels after them may be off until
                // those lines are highlighted.
                if (tokens == null)
                {
                    continue;
                }

                for (int tokenIdx = 0, cToken = tokens.Count; tokenIdx < cToken; tokenIdx++)
                {
                    var token = tokens[tokenIdx];

                    var scopeIdx = token.StartsWithIndex("punctuation.section.");
                    
                    // Ignore non-bracket tokens
                    if (scopeIdx == -1)
                    {
                        continue;
                    }

                    string scope = token.Scope[scopeIdx];

                    bool opening = scope.Contains(".begin");
                    // A scope containing both ".begin" and ".end" counts as opening only.
                    bool closing = !opening && scope.Contains(".end");

                    if (opening)
                    {
                        // The level goes up before colouring, so an opener and its closer get the
                        // same level. The closer lowers the level only after it has been coloured.
                        level++;
                    }

                    // Only color over tokens within range
                    if (opening || closing)
                    {
                        if (lineIdx >= startLine && lineIdx <= endLine)
                        {
                            if (level > 0)
                            {
                                // The modulo uses the count plus 1, so the levels cycle through
                                // 1..N and also 0. With N=3, depth 4 gives
                                // "punctuation.rainbow.0", which no theme level declares.
                                string rainbowLevel = $"{RainbowScope}{level % (rainbowLevels + 1)}";

                                // Track down current rainbow level
                                int rainbowIndex = token.StartsWithIndex(RainbowScope);
                                // The token is rewritten only when its level differs, so
                                // retokenizing the same region again does not keep changing
                                // tokens.
                                if (rainbowIndex == -1 || token.Scope[rainbowIndex] != rainbowLevel)
                                {
                                    var clone = new List<string>(token.Scope);

                                    // If missing rainbow scope, add new one
                                    if (rainbowIndex == -1)
                                    {
                                        clone.Add(rainbowLevel);
                                    }
                                    // Otherwise replace existing rainbow scope
                                    else
                                    {
                                        clone[rainbowIndex] = rainbowLevel;
                                    }

                                    // The scope list is copied before the token is replaced, so
                                    // the original list is never changed in place.
                                    tokens[tokenIdx] = token with { Scope = clone };
                                    line.FullTokens = tokens;
                                }
                            }
                        }
                    }
                    
                    if (closing)
                    {
                        // Extra closing brackets cannot push the depth below zero.
                        level = Math.Max(0, level - 1);
                    }
                }
            }
        }
    }
}
