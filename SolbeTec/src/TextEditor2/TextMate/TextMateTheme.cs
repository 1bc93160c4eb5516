/*
 * Loads, queries and writes a TextMate colour theme stored as a property list. FromFile parses the
 * editor colours, the gutter colours and the rule list, fills any missing colour with a fixed
 * fallback, folds rules with an empty scope into a default style, and builds a trie of the
 * remaining rules keyed by the scope each one targets. Match resolves a series of scope paths
 * against that trie, caching lookups per leaf scope, and merges the results. The copy constructor
 * makes an editable duplicate with a fresh Uuid and no trie, which Save writes to a new file under
 * the user theme directory. RestoreThemeColours resets the colours to the values captured at load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;

namespace SolbeTec.TextEditor2.TextMate
{
    public sealed class TextMateTheme
    {
        /// <summary>
        /// A theme whose Uuid equals this constant reports IsReadonly. Copies get a new Guid and so
        /// are never read-only.
        /// </summary>
        private static readonly Guid FirstPartyUuid = Guid.ParseExact("ea9bdf4627ad4901b78dd6da14e290fd", "N");

        /// <summary>
        /// Trie of the scoped rules, built once in FromFile and never changed afterwards, so
        /// editing Rules later doesn't change what Match returns. It is null in copies, which is
        /// why Match throws on them.
        /// </summary>
        private readonly ThemeTrieElement root;
        /// <summary>
        /// Caches root.Match results per leaf scope. Parent-scope filtering is still redone on
        /// every call because it depends on the full path.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyList<ThemeTrieElementRule>> cache;
        /// <summary>
        /// Style built from the rules with an empty scope. It is returned unchanged for a null
        /// scope list or a null path.
        /// </summary>
        private readonly StyleAttributes defaults;

        public string Name { get; set; }
        public string Path { get; private set; }
        public Guid Uuid { get; private set; }

        public Colour GutterBackground { get; set; }
        public Colour GutterForeground { get; set; }
        public Colour GutterDivider { get; set; }
        public Colour GutterToggleableRail { get; set; }
        public Colour GutterDocumentDivider { get; set; }
        public Colour Foreground { get; set; }
        public Colour Background { get; set; }
        public Colour Caret { get; set; }
        public Colour Invisibles { get; set; }
        public Colour LineHighlight { get; set; }
        public Colour Selection { get; set; }
        public Colour MatchHighlight { get; set; }

        /// <summary>
        /// After FromFile this holds the scoped rules, sorted by scope, then parent scopes, then
        /// position in the file. Rules with an empty scope have already been removed and folded
        /// into defaults.
        /// </summary>
        public List<ThemeRule> Rules { get; init; }
        /// <summary>
        /// Colours captured when the theme was loaded, keyed by camel-case names. FromFile always
        /// fills all twelve keys, and Save and RestoreThemeColours index them directly.
        /// </summary>
        public Dictionary<string, Colour> OriginalColours { get; init; }

        public bool IsReadonly
        {
            get { return Uuid == FirstPartyUuid; }
        }

        /// <summary>
        /// Used only by FromFile, which sets the public properties through an object initializer.
        /// </summary>
        private TextMateTheme(ThemeTrieElement root, StyleAttributes defaults)
        {
            this.root = root;
            this.defaults = defaults;
            cache = new Dictionary<string, IReadOnlyList<ThemeTrieElementRule>>();
        }

        /// <summary>
        /// Makes an editable duplicate. Colours are rebuilt through Colour's copy constructor, and
        /// Path stays null so the first Save picks a new file name. root, defaults and cache are
        /// not set, so Match on the copy throws.
        /// </summary>
        public TextMateTheme(TextMateTheme theme)
        {
            Name = theme.Name;
            Uuid = Guid.NewGuid();
            GutterBackground = new Colour(theme.GutterBackground);
            GutterForeground = new Colour(theme.GutterForeground);
            GutterDivider = new Colour(theme.GutterDivider);
            GutterToggleableRail = new Colour(theme.GutterToggleableRail);
            GutterDocumentDivider = new Colour(theme.GutterDocumentDivider);
            Foreground = new Colour(theme.Foreground);
            Background = new Colour(theme.Background);
            Caret = new Colour(theme.Caret);
            Invisibles = new Colour(theme.Invisibles);
            LineHighlight = new Colour(theme.LineHighlight);
            Selection = new Colour(theme.Selection);
            MatchHighlight = new Colour(theme.MatchHighlight);

            Rules = new List<ThemeRule>();
            foreach (ThemeRule rule in theme.Rules)
            {
                // The with expression makes a shallow copy, so replacing a property on a copied
                // rule leaves the source's rule unchanged, while the Colour instances inside it
                // are shared.
                Rules.Add(rule with { });
            }
            // The dictionary is shared with the source theme rather than duplicated.
            OriginalColours = theme.OriginalColours;
        }

        public void Save()
        {
            // Path is chosen only on the first save, and later saves overwrite the same file.
            if (Path == null)
            {
                // Keeps only the letters and digits of Name, so "My Theme!" becomes
                // "MyTheme.tmTheme".
                string fileName = string.Join("", Name.Where(char.IsLetterOrDigit)) + ".tmTheme";
                Path = RalvoVel.Combine(TextMateThemeManager.UserThemeDirectory, fileName);

                int attempt = 0;
                // Each retry builds on the previous base name: a clash on MyTheme.tmTheme tries
                // MyTheme_0.tmTheme, then MyTheme_0_1.tmTheme, and so on. After 50 clashes attempt
                // reaches 50 and the exception below is thrown.
                for (; File.Exists(Path) && attempt < 50; attempt++)
                {
                    string directory = RalvoVel.GetDirectoryName(Path);
                    string baseName = RalvoVel.GetFileNameWithoutExtension(Path);
                    Path = RalvoVel.Combine(directory, $"{baseName}_{attempt:G}.tmTheme");
                }

                if (attempt >= 50)
                {
                    throw new Exception("Cannot save copy since no unique filename can be found");
                }
            }

            // The first settings entry has no name or scope and carries the editor-wide colours.
            // FromFile reads it back as the global settings and also parses it as an empty-scope
            // rule. Gutter colours go in a separate gutterSettings dictionary.
            List<object> settings = new List<object>
            {
                new PList
                {
                    ["settings"] = new PList
                    {
                        ["foreground"] = Foreground?.ToRGBAString(),
                        ["background"] = Background?.ToRGBAString(),
                        ["caret"] = Caret?.ToRGBAString(),
                        ["invisibles"] = Invisibles?.ToRGBAString(),
                        ["lineHighlight"] = LineHighlight?.ToRGBAString(),
                        ["selection"] = Selection?.ToRGBAString(),
                        ["matchHighlight"] = MatchHighlight?.ToRGBAString(),
                    }
                }
            };

            foreach (ThemeRule rule in Rules)
            {
                string fontStyle = null;
                // Unset leaves fontStyle null, while None produces an empty string.
                // ParseThemeRules reads an empty string back as None, so the two stay distinct
                // across a save and reload.
                if (rule.FontStyle != FontStyle.Unset)
                {
                    fontStyle = "";
                    // Turns flag bits into words in a fixed order, separated by spaces. Only the
                    // low four bits are examined. The words must match the ones ParseThemeRules
                    // maps back to FontStyle flags for a theme to round-trip.
                    for (int bit = 0; bit < 4; bit++)
                    {
                        if (((int)rule.FontStyle & (1 << bit)) != 0)
                        {
                            if (fontStyle == null)
                            {
                                fontStyle = "";
                            }
                            else if (fontStyle.Length > 0)
                            {
                                fontStyle += " ";
                            }

                            if (bit == 0)
                            {
                                fontStyle += "bold";
                            }
                            else if (bit == 1)
                            {
                                fontStyle += "italic";
                            }
                            else if (bit == 2)
                            {
                                fontStyle += "underline";
                            }
                            else if (bit == 3)
                            {
                                fontStyle += "strikethrough";
                            }
                        }
                    }
                }

                settings.Add(new PList
                {
                    ["name"] = rule.Name,
                    ["scope"] = rule.Scope,
                    ["settings"] = new PList
                    {
                        ["foreground"] = rule.Foreground?.ToRGBAString(),
                        ["background"] = rule.Background?.ToRGBAString(),
                        ["fontStyle"] = fontStyle,
                    }
                });
            }

            // OriginalColours is indexed directly, so a dictionary missing any of these keys
            // throws KeyNotFoundException.
            PList document = new PList();
            document.Add("originalColours", new PList
            {
                ["gutterForeground"] = OriginalColours["gutterForeground"]?.ToRGBAString(),
                ["gutterBackground"] = OriginalColours["gutterBackground"]?.ToRGBAString(),
                ["gutterDivider"] = OriginalColours["gutterDivider"]?.ToRGBAString(),
                ["gutterToggleableRail"] = OriginalColours["gutterToggleableRail"]?.ToRGBAString(),
                ["gutterDocumentDivider"] = OriginalColours["gutterDocumentDivider"]?.ToRGBAString(),
                ["foreground"] = OriginalColours["foreground"]?.ToRGBAString(),
                ["background"] = OriginalColours["background"]?.ToRGBAString(),
                ["caret"] = OriginalColours["caret"]?.ToRGBAString(),
                ["invisibles"] = OriginalColours["invisibles"]?.ToRGBAString(),
                ["lineHighlight"] = OriginalColours["lineHighlight"]?.ToRGBAString(),
                ["selection"] = OriginalColours["selection"]?.ToRGBAString(),
                ["matchHighlight"] = OriginalColours["matchHighlight"]?.ToRGBAString(),
            });
            document.Add("gutterSettings", new PList
            {
                ["foreground"] = GutterForeground?.ToRGBAString(),
                ["background"] = GutterBackground?.ToRGBAString(),
                ["divider"] = GutterDivider?.ToRGBAString(),
                ["toggleableRail"] = GutterToggleableRail?.ToRGBAString(),
                ["documentDivider"] = GutterDocumentDivider?.ToRGBAString(),
            });
            document.Add("name", Name);
            document.Add("settings", settings);
            // Written in the hyphen-free "N" format, which Guid.TryParse in FromFile accepts.
            document.Add("uuid", Uuid.ToString("N"));

            document.Serialize(Path);
        }

        /// <summary>
        /// Merges the styles matched for each scope path in order, and later paths override earlier
        /// ones attribute by attribute. For example, if the first path yields italic with
        /// foreground red and the second yields only foreground blue, the result is italic and
        /// blue. Paths with no matching rule contribute nothing, and a null path contributes the
        /// defaults. If nothing matches, the result has FontStyle Unset and null colours.
        /// </summary>
        public StyleAttributes Match(IReadOnlyList<string> scopes)
        {
            if (root == null)
            {
                throw new InvalidOperationException("Cannot match theme rules on copy, must call TextMateThemeManager.Refresh");
            }

            // A null list returns the defaults, whereas an empty list returns a style with
            // everything unset.
            if (scopes == null)
            {
                return defaults;
            }

            FontStyle fontStyle = FontStyle.Unset;
            Colour foreground = null;
            Colour background = null;

            for (int i = 0, count = scopes.Count; i < count; i++)
            {
                StyleAttributes style = MatchSingleRule(scopes[i]);
                if (style == null)
                {
                    continue;
                }

                if (style.FontStyle != FontStyle.Unset)
                {
                    fontStyle = style.FontStyle;
                }
                if (style.Foreground != null)
                {
                    foreground = style.Foreground;
                }
                if (style.Background != null)
                {
                    background = style.Background;
                }
            }

            return new StyleAttributes { FontStyle = fontStyle, Foreground = foreground, Background = background };
        }

        /// <summary>
        /// Resolves one space-separated scope path, such as "source.js meta.function.js
        /// string.quoted", to the first candidate rule whose parent scopes are all present in the
        /// path.
        /// </summary>
        private StyleAttributes MatchSingleRule(string path)
        {
            if (path == null)
            {
                return defaults;
            }

            string[] parts = path.Split(' ', StringSplitOptions.None);
            // The last segment is the scope being styled. The earlier segments are its ancestors,
            // outermost first.
            string leafScope = parts[parts.Length - 1];

            // Only the trie lookup is cached, keyed by the leaf, so its list is reused for any
            // path that ends in the same leaf.
            if (!cache.TryGetValue(leafScope, out IReadOnlyList<ThemeTrieElementRule> rules))
            {
                rules = root.Match(leafScope);
                cache.Add(leafScope, rules);
            }

            // Takes the first candidate, in the order the trie returns them, that passes the
            // ancestor check. That order therefore decides precedence between rules sharing a
            // leaf.
            ThemeTrieElementRule match = rules.FirstOrDefault(rule =>
            {
                // A rule without parent scopes matches on the leaf alone.
                if (rule.ParentScopes == null)
                {
                    return true;
                }

                // ParentScopes is stored nearest ancestor first, so the path is walked backwards
                // from the leaf's parent. The required ancestors must appear in that order, but
                // other segments may sit between them. For example, parents ["meta.function",
                // "source.js"] checked against "source.js meta.function.js string.quoted" match
                // meta.function.js first, then source.js, and return true.
                int parentIndex = 0;
                string parentScope = rule.ParentScopes[parentIndex];
                for (int i = parts.Length - 2; i >= 0; i--)
                {
                    string part = parts[i];
                    // Accepts an exact match or a prefix that ends at a dot, so "meta.function"
                    // matches "meta.function.js" but not "meta.functions". The index read stays in
                    // range because a prefix that isn't equal is strictly shorter than part.
                    if (parentScope == part || (part.StartsWith(parentScope) && part[parentScope.Length] == '.'))
                    {
                        parentIndex++;
                        if (parentIndex == rule.ParentScopes.Count)
                        {
                            return true;
                        }
                        parentScope = rule.ParentScopes[parentIndex];
                    }
                }
                return false;
            });

            // Null tells Match to skip this path, unlike a null path, which yields the defaults.
            if (match == null)
            {
                return null;
            }

            return new StyleAttributes { FontStyle = match.FontStyle, Foreground = match.Foreground, Background = match.Background };
        }

        /// <summary>
        /// Returns null when the file can't be deserialized into a property list. A missing name
        /// falls back to the file name without its extension, and a missing or unparseable uuid
        /// becomes Guid.Empty.
        /// </summary>
        public static TextMateTheme FromFile(string path)
        {
            PList plist = PList.Deserialize(path);
            if (plist == null)
            {
                return null;
            }

            string name = plist.Value<string>("name") ?? System.IO.Path.GetFileNameWithoutExtension(path);

            if (!Guid.TryParse(plist.Value<string>("uuid"), out Guid uuid))
            {
                uuid = Guid.Empty;
            }

            Colour gutterForeground, gutterBackground, gutterDivider, gutterToggleableRail, gutterDocumentDivider;
            PList gutterSettings = plist.Value<PList>("gutterSettings");
            if (gutterSettings != null)
            {
                gutterForeground = ParseHexColor(gutterSettings.Value<string>("foreground"));
                gutterBackground = ParseHexColor(gutterSettings.Value<string>("background"));
                gutterDivider = ParseHexColor(gutterSettings.Value<string>("divider"));
                gutterToggleableRail = ParseHexColor(gutterSettings.Value<string>("toggleableRail"));
                gutterDocumentDivider = ParseHexColor(gutterSettings.Value<string>("documentDivider"));
            }
            else
            {
                gutterForeground = null;
                gutterBackground = null;
                gutterDivider = null;
                gutterToggleableRail = null;
                gutterDocumentDivider = null;
            }

            List<PList> settingsList = plist.Value<List<PList>>("settings");
            // The global colours come from the first settings dictionary that has no "key" entry.
            PList globalSettings = settingsList?
                .Select(x => x.Value<PList>("settings"))
                .FirstOrDefault(x => !x.ContainsKey("key"));

            Colour foreground, background, caret, invisibles, lineHighlight, selection, matchHighlight;
            if (globalSettings != null)
            {
                foreground = ParseHexColor(globalSettings.Value<string>("foreground"));
                background = ParseHexColor(globalSettings.Value<string>("background"));
                caret = ParseHexColor(globalSettings.Value<string>("caret"));
                invisibles = ParseHexColor(globalSettings.Value<string>("invisibles"));
                lineHighlight = ParseHexColor(globalSettings.Value<string>("lineHighlight"));
                selection = ParseHexColor(globalSettings.Value<string>("selection"));
                matchHighlight = ParseHexColor(globalSettings.Value<string>("matchHighlight"));
            }
            else
            {
                foreground = null;
                background = null;
                caret = null;
                invisibles = null;
                lineHighlight = null;
                selection = null;
                matchHighlight = null;
            }

            // Any colour that is absent or unparseable falls back to a fixed value, so every
            // colour property is non-null after loading.
            gutterForeground ??= new Colour("#658F9D");
            gutterBackground ??= new Colour("#2B343B");
            gutterDivider ??= new Colour("#9DAFC3");
            gutterToggleableRail ??= new Colour("#414A51");
            gutterDocumentDivider ??= new Colour("#3EB8E6");
            foreground ??= new Colour("#C0C0C0");
            background ??= new Colour("#222222");
            caret ??= new Colour("#F8F8F0");
            invisibles ??= new Colour("#49483E");
            lineHighlight ??= new Colour("#CFEFFF10");
            selection ??= new Colour("#C876701E");
            matchHighlight ??= new Colour("#C8C6C6C6");

            // Stored originals are parsed without fallbacks, so a missing entry there becomes
            // null. Without stored originals, the loaded colours, after fallbacks, become the
            // originals, and Save writes them out so they survive later edits and saves.
            Dictionary<string, Colour> originalColours = new Dictionary<string, Colour>();
            PList original = plist.Value<PList>("originalColours");
            if (original != null)
            {
                originalColours.Add("gutterForeground", ParseHexColor(original.Value<string>("gutterForeground")));
                originalColours.Add("gutterBackground", ParseHexColor(original.Value<string>("gutterBackground")));
                originalColours.Add("gutterDivider", ParseHexColor(original.Value<string>("gutterDivider")));
                originalColours.Add("gutterToggleableRail", ParseHexColor(original.Value<string>("gutterToggleableRail")));
                originalColours.Add("gutterDocumentDivider", ParseHexColor(original.Value<string>("gutterDocumentDivider")));
                originalColours.Add("foreground", ParseHexColor(original.Value<string>("foreground")));
                originalColours.Add("background", ParseHexColor(original.Value<string>("background")));
                originalColours.Add("caret", ParseHexColor(original.Value<string>("caret")));
                originalColours.Add("invisibles", ParseHexColor(original.Value<string>("invisibles")));
                originalColours.Add("lineHighlight", ParseHexColor(original.Value<string>("lineHighlight")));
                originalColours.Add("selection", ParseHexColor(original.Value<string>("selection")));
                originalColours.Add("matchHighlight", ParseHexColor(original.Value<string>("matchHighlight")));
            }
            else
            {
                originalColours.Add("gutterForeground", gutterForeground);
                originalColours.Add("gutterBackground", gutterBackground);
                originalColours.Add("gutterDivider", gutterDivider);
                originalColours.Add("gutterToggleableRail", gutterToggleableRail);
                originalColours.Add("gutterDocumentDivider", gutterDocumentDivider);
                originalColours.Add("foreground", foreground);
                originalColours.Add("background", background);
                originalColours.Add("caret", caret);
                originalColours.Add("invisibles", invisibles);
                originalColours.Add("lineHighlight", lineHighlight);
                originalColours.Add("selection", selection);
                originalColours.Add("matchHighlight", matchHighlight);
            }

            List<ThemeRule> rules = ParseThemeRules(plist);
            // Ordinal order puts the empty scope first, which the loop below relies on. Ties break
            // on parent scopes, then on the entry's position in the file.
            rules.Sort((a, b) =>
            {
                int result = string.CompareOrdinal(a.Scope, b.Scope);
                if (result != 0)
                {
                    return result;
                }
                result = CompareUtility.StringArrayCompareOrdinal(a.ParentScopes, b.ParentScopes);
                if (result != 0)
                {
                    return result;
                }
                return a.Index - b.Index;
            });

            FontStyle defaultFontStyle = FontStyle.None;
            Colour defaultForeground = null;
            Colour defaultBackground = null;
            // Empty-scope rules, including the one parsed from the global settings entry, are
            // folded into the defaults and removed from the list. Later rules override earlier
            // ones per attribute. FontStyle starts at None, so the defaults never report Unset.
            while (rules.Count > 0 && rules[0].Scope == "")
            {
                ThemeRule rule = rules[0];
                if (rule.FontStyle != FontStyle.Unset)
                {
                    defaultFontStyle = rule.FontStyle;
                }
                if (rule.Foreground != null)
                {
                    defaultForeground = rule.Foreground;
                }
                if (rule.Background != null)
                {
                    defaultBackground = rule.Background;
                }
                rules.RemoveAt(0);
            }

            // A default background that equals the editor Background, as compared by Colour's ==,
            // is stored as null, so default styling carries no background of its own.
            StyleAttributes defaults = new StyleAttributes
            {
                FontStyle = defaultFontStyle,
                Foreground = defaultForeground,
                Background = defaultBackground == background ? null : defaultBackground
            };

            // The root carries an empty rule. Each remaining rule is inserted under its leaf scope
            // together with its parent scopes.
            ThemeTrieElement root = new ThemeTrieElement(new ThemeTrieElementRule(0, null, FontStyle.Unset, null, null), null, null);
            foreach (ThemeRule rule in rules)
            {
                root.Insert(0, rule.Scope, rule.ParentScopes, rule.FontStyle, rule.Foreground, rule.Background);
            }

            return new TextMateTheme(root, defaults)
            {
                Name = name,
                Path = path,
                Uuid = uuid,
                GutterBackground = gutterBackground,
                GutterForeground = gutterForeground,
                GutterDivider = gutterDivider,
                GutterToggleableRail = gutterToggleableRail,
                GutterDocumentDivider = gutterDocumentDivider,
                Foreground = foreground,
                Background = background,
                Caret = caret,
                Invisibles = invisibles,
                LineHighlight = lineHighlight,
                Selection = selection,
                MatchHighlight = matchHighlight,
                Rules = rules,
                OriginalColours = originalColours
            };
        }

        /// <summary>
        /// Turns each settings entry into one ThemeRule per scope selector. Entries without a
        /// settings dictionary are skipped, but Index still records each entry's position in the
        /// file for the sort tie-break.
        /// </summary>
        private static List<ThemeRule> ParseThemeRules(PList source)
        {
            List<ThemeRule> result = new List<ThemeRule>();
            if (source == null)
            {
                return result;
            }

            List<PList> settingsList = source.Value<List<PList>>("settings");
            if (settingsList == null)
            {
                return result;
            }

            for (int index = 0; index < settingsList.Count; index++)
            {
                PList entry = settingsList[index];
                PList settings = entry.Value<PList>("settings");
                if (settings == null)
                {
                    continue;
                }

                string name = entry.Value<string>("name");

                IReadOnlyList<string> scopes;
                object scopeValue = entry.Value<object>("scope");
                if (scopeValue is string scopeString)
                {
                    // A comma-separated string yields one selector per item, trimmed, with empty
                    // items dropped. "string, comment" gives two rules sharing this entry's style,
                    // and a string of only commas gives none.
                    scopes = scopeString.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                }
                else if (scopeValue is IReadOnlyList<object> scopeList)
                {
                    // Only string items are kept, so a list holding no strings yields no rules.
                    scopes = scopeList.OfType<string>().ToList();
                }
                else
                {
                    // An entry with no scope becomes a single empty-scope rule, which FromFile
                    // later folds into the defaults.
                    scopes = new string[] { "" };
                }

                FontStyle fontStyle = FontStyle.Unset;
                string fontStyleText = settings.Value<string>("fontStyle");
                // An absent fontStyle stays Unset, meaning the style is inherited. A present one
                // starts from None, so an empty string means explicitly plain. Words are OR-ed
                // together, so "bold italic" gives Bold|Italic, and unknown words add nothing.
                if (fontStyleText != null)
                {
                    fontStyle = FontStyle.None;
                    foreach (string style in fontStyleText.Split(' ', StringSplitOptions.None))
                    {
                        fontStyle |= style switch
                        {
                            "italic" => FontStyle.Italic,
                            "bold" => FontStyle.Bold,
                            "underline" => FontStyle.Underline,
                            "strikethrough" => FontStyle.Strikethrough,
                            _ => FontStyle.None,
                        };
                    }
                }

                Colour foreground = ParseHexColor(settings.Value<string>("foreground"));
                Colour background = ParseHexColor(settings.Value<string>("background"));

                for (int i = 0; i < scopes.Count; i++)
                {
                    // "source.js meta.function string" becomes scope "string" with ParentScopes
                    // ["meta.function", "source.js"]. The ancestors are reversed so the nearest
                    // comes first, as MatchSingleRule expects.
                    string[] segments = scopes[i].Split(' ', StringSplitOptions.None);
                    string scope = segments[segments.Length - 1];

                    IReadOnlyList<string> parentScopes;
                    if (segments.Length > 1)
                    {
                        string[] parents = new string[segments.Length - 1];
                        Array.Copy(segments, parents, parents.Length);
                        Array.Reverse(parents);
                        parentScopes = parents;
                    }
                    else
                    {
                        parentScopes = null;
                    }

                    result.Add(new ThemeRule
                    {
                        Name = name,
                        Scope = scope,
                        ParentScopes = parentScopes,
                        Index = index,
                        FontStyle = fontStyle,
                        Foreground = foreground,
                        Background = background
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Accepts "#RRGGBB", which gets alpha 255, or "#RRGGBBAA"; "#FF000080" gives 255, 0, 0,
        /// 128. Anything else returns null. That covers a value without a leading '#', one too
        /// short for its substrings such as "#FFF", and one with non-hex digits, whose exceptions
        /// are caught below.
        /// </summary>
        private static Colour ParseHexColor(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            if (value.Length < 1 || value[0] != '#')
            {
                return null;
            }

            try
            {
                int red = int.Parse(value.Substring(1, 2), NumberStyles.HexNumber);
                int green = int.Parse(value.Substring(3, 2), NumberStyles.HexNumber);
                int blue = int.Parse(value.Substring(5, 2), NumberStyles.HexNumber);
                int alpha = value.Length > 7 ? int.Parse(value.Substring(7, 2), NumberStyles.HexNumber) : 255;
                return new Colour(red, green, blue, alpha);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resets every colour property to the values captured at load and replaces Rules with the
        /// rules of TextMateThemeManager.Default. Does nothing when OriginalColours is null. The
        /// trie is not rebuilt, so Match results are unaffected.
        /// </summary>
        public void RestoreThemeColours()
        {
            if (OriginalColours == null)
            {
                return;
            }

            GutterBackground = OriginalColours["gutterBackground"];
            GutterForeground = OriginalColours["gutterForeground"];
            GutterDivider = OriginalColours["gutterDivider"];
            GutterDocumentDivider = OriginalColours["gutterDocumentDivider"];
            GutterToggleableRail = OriginalColours["gutterToggleableRail"];
            Foreground = OriginalColours["foreground"];
            Background = OriginalColours["background"];
            Caret = OriginalColours["caret"];
            Invisibles = OriginalColours["invisibles"];
            LineHighlight = OriginalColours["lineHighlight"];
            Selection = OriginalColours["selection"];
            MatchHighlight = OriginalColours["matchHighlight"];

            Rules.Clear();
            foreach (ThemeRule rule in TextMateThemeManager.Default.Rules)
            {
                Rules.Add(rule);
            }
        }
    }
}
