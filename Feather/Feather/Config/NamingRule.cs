/*
 * Holds the linter's naming settings: a database with one NamingRule per kind of identifier plus a
 * whitespace-separated blocklist, and the NamingRule type that both checks and rewrites names.
 * Validate and FixIdentConformity read the same settings in the same order: optional leading and
 * trailing underscore runs, then prefix, then suffix, then the letter case of the body between
 * them. Validate only reports, while FixIdentConformity rebuilds the name as leading underscores,
 * prefix, a body rewritten by one of two private helpers, suffix and trailing underscores. An
 * Unconstrained style makes both accept the name as it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using SolbeTec.Core.Utils.Preferences;

namespace DalroMex.Feather.Config
{
    /// <summary>
    /// Every rule property is created in the constructor, so none starts null, and the Blocklist
    /// setter keeps the raw string and its lookup set in step.
    /// </summary>
    public class NamingRuleDatabase
    {
        /// <summary>
        /// Raw blocklist text as last assigned, returned unchanged by the getter.
        /// </summary>
        private string _blocklist;
        /// <summary>
        /// Set form of the blocklist, rebuilt whole on each assignment, so entries from an earlier
        /// value do not linger.
        /// </summary>
        private HashSet<string> _blocklistLookup;

        [Prefs("GM2017HelpLabel", 0, "GM2017 Help Label", "Feather_GM2017Help", ePrefType.boolean)]
        public bool GM2017HelpLabel { get; set; }

        [Prefs("NameBlocklist", 1, "Identifier Blocklist", "Feather_NameBlocklist", "intellisense", ePrefType.text_string)]
        public string Blocklist
        {
            get => _blocklist;
            set
            {
                _blocklist = value;

                // split by whitespace and put into hashset
                string[] entries = value.Split();
                // Split() with no arguments splits on any whitespace, and a run of separators or
                // an empty string yields empty entries, so the set can hold "" (after Blocklist =
                // "" it holds only that); duplicates collapse and the default comparer makes
                // lookups case-sensitive.
                _blocklistLookup = new(entries);
            }
        }

        [Prefs("InstanceVariableNameRule", 2, "Instance Variable Naming Rule", "Feather_InstanceVariable", "intellisense", ePrefType.children)]
        public NamingRule InstanceVariable { get; set; }

        [Prefs("LocalVariableNameRule", 2, "Local Variable Naming Rule", "Feather_LocalVariable", "intellisense", ePrefType.children)]
        public NamingRule LocalVariable { get; set; }

        [Prefs("ParamVariableNameRule", 2, "Function Parameter Naming Rule", "Feather_ParamVariable", "intellisense", ePrefType.children)]
        public NamingRule ParamVariable { get; set; }

        [Prefs("EnumNameRule", 2, "Enum Naming Rule", "Feather_Enum", "intellisense", ePrefType.children)]
        public NamingRule Enum { get; set; }

        [Prefs("EnumMemberNameRule", 2, "Enum Member Naming Rule", "Feather_EnumMember", "intellisense", ePrefType.children)]
        public NamingRule EnumMember { get; set; }

        [Prefs("MacroNameRule", 2, "Macro Naming Rule", "Feather_Macro", "intellisense", ePrefType.children)]
        public NamingRule Macro { get; set; }

        [Prefs("FunctionNameRule", 2, "Function Naming Rule", "Feather_Function", "intellisense", ePrefType.children)]
        public NamingRule Function { get; set; }

        [Prefs("ConstructorFunctionNameRule", 2, "Constructor Function Naming Rule", "Feather_ConstructorFunction", "intellisense", ePrefType.children)]
        public NamingRule ConstructorFunction { get; set; }

        [Prefs("AnimationCurveNameRule", 2, "Animation Curve Naming Rule", "Feather_AnimationCurve", "intellisense", ePrefType.children)]
        public NamingRule AnimationCurve { get; set; }

        [Prefs("SpriteNameRule", 2, "Sprite Naming Rule", "Feather_Sprite", "intellisense", ePrefType.children)]
        public NamingRule Sprite { get; set; }

        [Prefs("TileSetNameRule", 2, "TileSet Naming Rule", "Feather_TileSet", "intellisense", ePrefType.children)]
        public NamingRule TileSet { get; set; }

        [Prefs("SoundNameRule", 2, "Sound Naming Rule", "Feather_Sound", "intellisense", ePrefType.children)]
        public NamingRule Sound { get; set; }

        [Prefs("PathNameRule", 2, "Path Naming Rule", "Feather_Path", "intellisense", ePrefType.children)]
        public NamingRule Path { get; set; }

        [Prefs("ScriptNameRule", 2, "Script Naming Rule", "Feather_Script", "intellisense", ePrefType.children)]
        public NamingRule Script { get; set; }

        [Prefs("ShaderNameRule", 2, "Shader Naming Rule", "Feather_Shader", "intellisense", ePrefType.children)]
        public NamingRule Shader { get; set; }

        [Prefs("FontNameRule", 2, "Font Naming Rule", "Feather_Font", "intellisense", ePrefType.children)]
        public NamingRule Font { get; set; }

        [Prefs("TimelineNameRule", 2, "Timeline Naming Rule", "Feather_Timeline", "intellisense", ePrefType.children)]
        public NamingRule Timeline { get; set; }

        [Prefs("ObjectNameRule", 2, "Object Naming Rule", "Feather_Object", "intellisense", ePrefType.children)]
        public NamingRule Object { get; set; }

        [Prefs("RoomNameRule", 2, "Room Naming Rule", "Feather_Room", "intellisense", ePrefType.children)]
        public NamingRule Room { get; set; }

        [Prefs("SequenceNameRule", 2, "Sequence Naming Rule", "Feather_Sequence", "intellisense", ePrefType.children)]
        public NamingRule Sequence { get; set; }

        [Prefs("OtherResourceNameRule", 2, "Other Resource Naming Rule", "Feather_OtherResource", "intellisense", ePrefType.children)]
        public NamingRule OtherResource { get; set; }

        /// <summary>
        /// Replaces the NamingRule defaults for every kind: variables, functions and most assets
        /// become all_lower, many with a short asset prefix, enums and macros ALL_UPPER,
        /// constructors and scripts UpperCamelCase, and OtherResource is left unchecked.
        /// </summary>
        public NamingRuleDatabase()
        {
            InstanceVariable = new NamingRule { Style = NamingRule.NameStyle.all_lower };
            LocalVariable = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "_" };
            ParamVariable = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "_" };
            Enum = new NamingRule { Style = NamingRule.NameStyle.ALL_UPPER };
            EnumMember = new NamingRule { Style = NamingRule.NameStyle.ALL_UPPER };
            Macro = new NamingRule { Style = NamingRule.NameStyle.ALL_UPPER };
            Function = new NamingRule { Style = NamingRule.NameStyle.all_lower };
            ConstructorFunction = new NamingRule { Style = NamingRule.NameStyle.UpperCamelCase };
            AnimationCurve = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "ac_" };
            Sprite = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "spr_" };
            TileSet = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "ts_" };
            Sound = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "snd_" };
            Path = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "pth_" };
            Script = new NamingRule { Style = NamingRule.NameStyle.UpperCamelCase };
            Shader = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "sh_" };
            Font = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "fnt_" };
            Timeline = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "tl_" };
            Object = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "obj_" };
            Room = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "rm_" };
            Sequence = new NamingRule { Style = NamingRule.NameStyle.all_lower, Prefix = "seq_" };
            OtherResource = new NamingRule { Style = NamingRule.NameStyle.Unconstrained };
            // Going through the setter builds _blocklistLookup; without this IsNameBlocked would
            // call Contains on a null set.
            Blocklist = "";
        }

        /// <summary>
        /// Returns whether a particular given name exists in the blocklist database
        /// </summary>
        /// <param name="name">The name to check the blocklist for</param>
        /// <returns>Whether the name was listed in the database</returns>
        public bool IsNameBlocked (string name)
        {
            // Exact, case-sensitive match against the split entries, so "Foo" is not blocked by
            // "foo" and part of a name never matches.
            return _blocklistLookup.Contains(name);
        }
    }

    /// <summary>
    /// One naming convention: an optional prefix and suffix around a body whose letter case Style
    /// sets, with PreserveUnderscores letting leading and trailing underscore runs sit outside the
    /// prefix and suffix.
    /// </summary>
    public class NamingRule
    {
        public enum NameStyle
        {
            Unconstrained,
            UpperCamelCase,
            lowerCamelCase,
            ALL_UPPER,
            all_lower
        }

        [Prefs("NameStyle", "Naming Style", "Feather_NamingStyle", "intellisense", ePrefType.Enum)]
        public NameStyle Style { get; set; }

        [Prefs("Prefix", "Prefix", "Feather_NamingPrefix", "intellisense", ePrefType.text_string)]
        public string Prefix { get; set; }

        [Prefs("Suffix", "Suffix", "Feather_NamingSuffix", "intellisense", ePrefType.text_string)]
        public string Suffix { get; set; }

        [Prefs("PreserveUnderscores", "PreserveUnderscores", "Feather_NamingPreserveUnderscores", "intellisense", ePrefType.boolean)]
        public bool PreserveUnderscores { get; set; }

        /// <summary>
        /// An unconfigured rule asks for lowerCamelCase with no affixes; Prefix and Suffix start as
        /// empty strings because both methods call StartsWith, EndsWith, Substring and Length on
        /// them.
        /// </summary>
        public NamingRule()
        {
            Prefix = "";
            Suffix = "";
            Style = NameStyle.lowerCamelCase;
            PreserveUnderscores = false;
        }

        /// <summary>
        /// Returns whether a given <paramref name="ident"/> is valid under this particular rule.
        /// </summary>
        /// <param name="ident">The identifier to check</param>
        /// <returns>Whether <paramref name="ident"/> follows this particular ruleset.</returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="ident"/> is <see langword="null"/></exception>
        public bool Validate (string ident)
        {
            if (ident == null)
            {
                throw new ArgumentNullException(nameof(ident));
            }

            // An empty name passes under any style, before any prefix or suffix is required.
            if (ident.Length == 0 || Style == NameStyle.Unconstrained)
            {
                return true;
            }

            // front and end mark the first and last characters considered; with
            // PreserveUnderscores they move inward past underscore runs, so "__spr_hero_" gives
            // front 2 and end 9.
            int front = 0, end = ident.Length - 1;
            if (PreserveUnderscores)
            {
                while (front < ident.Length && ident[front] == '_') front++;
                while (end >= 0 && ident[end] == '_') end--;

                // The length test keeps Substring in range; for a name made only of underscores
                // front reaches Length, and an empty prefix still matches here, leaving the
                // rejection to the body check below.
                if (front + Prefix.Length > ident.Length || ident.Substring(front, Prefix.Length) != Prefix)
                {
                    return false;
                }

                // end + 1 is the length up to the last kept character, so the suffix must fit just
                // before the trailing underscore run.
                if (end + 1 < Suffix.Length || ident.Substring(Math.Max(0, end - Suffix.Length + 1), Suffix.Length) != Suffix)
                {
                    return false;
                }
            }
            else
            {
                if (ident.StartsWith(Prefix) == false)
                {
                    return false;
                }

                if (ident.EndsWith(Suffix) == false)
                {
                    return false;
                }
            }

            // totalStart is the first body character after the prefix and totalEnd is the offset
            // of the last body character from it; for "spr_hero" with prefix "spr_" and no suffix,
            // totalStart is 4 and totalEnd is (7 - 4) - 0 = 3, so the body is indices 4 to 7,
            // "hero".
            int totalStart = front + Prefix.Length;
            int totalEnd = (end - totalStart) - Suffix.Length;
            // A negative offset means nothing lies between prefix and suffix, so a name equal to
            // its prefix ("spr_" gives (3 - 4) - 0 = -1) fails, as does one made only of
            // underscores under PreserveUnderscores.
            if (totalEnd < 0)
            {
                return false;
            }

            totalEnd = Math.Max(0, totalEnd);

            switch (Style)
            {
                case NameStyle.UpperCamelCase:
                    // The camel styles check only the first body character's case (a digit passes
                    // either) and that the body holds no underscore; other letters may be in any
                    // case, so "HERO" passes UpperCamelCase.
                    return char.IsLower(ident[totalStart]) == false
                        && ValidateCamelCasing(ident, totalStart, totalStart + totalEnd + 1);
                case NameStyle.lowerCamelCase:
                    return char.IsUpper(ident[totalStart]) == false
                        && ValidateCamelCasing(ident, totalStart, totalStart + totalEnd + 1);
                case NameStyle.ALL_UPPER:
                    // The upper and lower styles scan the whole identifier, prefix, suffix and
                    // underscore runs included; digits and underscores have no case, so the test
                    // amounts to no lowercase letter anywhere, or for all_lower no uppercase
                    // letter.
                    return ident.All(x => !char.IsLower(x) || char.IsDigit(x) || x == '_');
                case NameStyle.all_lower:
                    return ident.All(x => !char.IsUpper(x) || char.IsDigit(x) || x == '_');
                // Reached only for an integer cast to NameStyle outside the named values, since
                // Unconstrained returned earlier.
                default:
                    // should never reach this point
                    throw new ArgumentOutOfRangeException();
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool ValidateCamelCasing(string ident, int i, int len)
        {
            // Scans the half-open range from i up to len; Validate passes totalStart + totalEnd +
            // 1 so the last body character is included and the suffix is not.
            for (; i < len; i++)
            {
                if (ident[i] == '_')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fixes a given identifier to conform with this particular ruleset.
        /// </summary>
        /// <param name="ident">The identifier to fix.</param>
        /// <returns>The <paramref name="ident"/>, fixed to work with this ruleset.</returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="ident"/> is <see langword="null"/></exception>
        public string FixIdentConformity(string ident)
        {
            if (ident == null)
            {
                throw new ArgumentNullException(nameof(ident));
            }

            // The input string itself is returned, with nothing rebuilt.
            if (Style == NameStyle.Unconstrained)
            {
                return ident;
            }

            StringBuilder resultIdent = new(ident.Length);

            int start, end, trailingUnderscoreRun;
            // With PreserveUnderscores the leading run is copied out at once and the trailing run
            // is counted for re-adding after the suffix, while start and exclusive end bound what
            // lies between; "__x_" gives start 2, end 3 and one trailing underscore. Without it
            // every underscore belongs to the body.
            if (PreserveUnderscores)
            {
                int front = 0, back = ident.Length;
                while (front < ident.Length && ident[front] == '_') front++;
                
                trailingUnderscoreRun = 0;
                while (back > 0 && ident[back - 1] == '_')
                {
                    back--;
                    trailingUnderscoreRun++;
                }

                start = front;
                end = back;
                resultIdent.Append('_', front);
            }
            else
            {
                start = 0;
                end = ident.Length;
                trailingUnderscoreRun = 0;
            }

            // The check is against the identifier without its leading and trailing underscore
            // runs. If it already starts with the prefix,
            // those characters are skipped in the input, so "spr_hero" with prefix "spr_" stays
            // "spr_hero" rather than doubling.
            resultIdent.Append(Prefix);
            // The guard is needed because a name of only underscores leaves start at Length and
            // end at 0, which would give Substring a negative length.
            string core = end > start ? ident.Substring(start, end - start) : "";
            // An empty Prefix or Suffix matches every core and moves nothing; with prefix "_" and
            // no PreserveUnderscores, "_x" has core "_x", start moves to 1 and the result is "_x".
            // When prefix and suffix overlap in a short core start can pass end, and both helpers
            // then write no body.
            if (core.StartsWith(Prefix)) { start += Prefix.Length; }
            // prefix will always get add - even if the identifier starts with it

            if (core.EndsWith(Suffix)) { end -= Suffix.Length; }
            // suffix will always get add - even if the identifier ends with it

            switch (Style)
            {
                case NameStyle.UpperCamelCase:
                    RunCamelCaseRule(ident, resultIdent, start, end, true);
                    break;
                case NameStyle.lowerCamelCase:
                    RunCamelCaseRule(ident, resultIdent, start, end, false);
                    break;
                case NameStyle.ALL_UPPER:
                    RunCaseUnderscoreRule(ident, resultIdent, start, end, true);
                    break;
                // Under Sprite's default rule (all_lower, prefix "spr_"), "PlayerIdle" lacks the
                // prefix, so the whole name is the body and the result is "spr_player_idle".
                case NameStyle.all_lower:
                    RunCaseUnderscoreRule(ident, resultIdent, start, end, false);
                    break;
                default:
                    // should never reach this point
                    throw new ArgumentOutOfRangeException();
            }

            // The suffix goes before the restored trailing underscores, matching where Validate
            // looks for it, just inside that run.
            resultIdent.Append(Suffix);
            resultIdent.Append('_', trailingUnderscoreRun);

            return resultIdent.ToString();
        }

        /// <summary>
        /// Writes the body in camel case over the half-open range from i to identLen: underscores
        /// are dropped, the letter after one is upper-cased, and the first letter's case follows
        /// upper; "player_idle" becomes "PlayerIdle" with upper set, and "my_var" becomes "myVar"
        /// with it clear.
        /// </summary>
        private static void RunCamelCaseRule(string ident, StringBuilder builder, int i, int identLen, bool upper)
        {
            // skip any leading underscore
            for (; i < identLen; i++)
            {
                if (ident[i] != '_')
                {
                    break;
                }
            }

            // Deal with the case where it is fully upper case due to a mistake
            int initialOutputLength = builder.Length;
            // First pass: if the body is nothing but uppercase letters, or empty after the
            // underscores, it is written as one word, so "HERO" becomes "Hero" or "hero", and the
            // method returns.
            int identStart = i;
            for (; i < identLen; i++)
            {
                char c = ident[i];
                if (!char.IsUpper(c))
                {
                    break;
                }
                builder.Append(i == identStart && upper
                    ? char.ToUpperInvariant(c)
                    : char.ToLowerInvariant(c)
                );
            }
            if (i >= identLen)
            {
                return;
            }
            // Otherwise the provisional output is removed and the body is rewritten from its first
            // character.
            builder.Remove(initialOutputLength, builder.Length - initialOutputLength);
            i = identStart;
            builder.Append(upper
                    ? char.ToUpperInvariant(ident[i])
                    : char.ToLowerInvariant(ident[i])
                );
            // selectUpper marks the next written character for upper case and is cleared after
            // each one; skipWord is set inside a run of two or more capitals, whose letters are
            // written lowercase.
            bool skipWord = false, selectUpper = false;

            i++;
            for (; i < identLen; i++)
            {
                char c = ident[i];
                // A capital followed by a lowercase letter keeps its case unless it ends such a
                // run, so "PlayerIdle" stays "PlayerIdle" with upper set.
                if (char.IsUpper(c))
                {
                    if (i < identLen - 1 && char.IsUpper(ident[i+1]))
                    {
                        skipWord = true;
                        selectUpper = false;
                    }
                    else
                    {
                        selectUpper = !skipWord;
                    }
                }
                else if (c == '_')
                {
                    // The underscore itself is not written and only flags the next character; if
                    // that one is a capital starting a run, the run rule overrides the flag.
                    selectUpper = true;
                    continue;
                }
                else if (skipWord)
                {
                    skipWord = false;
                    selectUpper = true;
                }

                builder.Append(selectUpper
                    ? char.ToUpperInvariant(c)
                    : char.ToLowerInvariant(c)
                );
                selectUpper = false;
            }
        }

        /// <summary>
        /// Writes the body in one case with words split by single underscores: a lowercase letter
        /// followed by a capital gets an underscore between them, so "PlayerIdle" gives
        /// "player_idle".
        /// </summary>
        private static void RunCaseUnderscoreRule(string ident, StringBuilder builder, int i, int identLen, bool upper)
        {
            // prev starts at (char)0, which the switch treats like an underscore, so the first
            // character never gets an underscore before it; prev keeps the unconverted character.
            char prev = (char)0;
            for (; i < identLen; i++)
            {
                char chr = ident[i];
                // A repeated underscore is skipped without updating prev, so "a___b" comes out as
                // "a_b", while a single underscore at the start of the range is kept.
                if (prev == '_' && chr == '_')
                {
                    continue;
                }

                switch (prev)
                {
                    case (char)0:
                    case '_':
                        break;
                    default:
                        if (char.IsLower(prev) && char.IsUpper(chr))
                        {
                            builder.Append('_');
                        }
                        break;
                }

                prev = chr;
                builder.Append(upper ? char.ToUpperInvariant(chr) : char.ToLowerInvariant(chr));
            }
        }

    }
}
