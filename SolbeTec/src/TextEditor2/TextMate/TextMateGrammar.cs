/*
 * Loads TextMate grammar files into an in-memory rule tree and keeps a process-wide registry of
 * them for lookup by scope name or file extension. TextMateGrammarManager.SearchLanguages scans a
 * directory for grammar files and passes each one to TextMateGrammar.FromFile, which reads a
 * property list and hands the root to FromPList. FromPList copies the grammar's header fields and
 * then builds the rule tree through Rule.FromPList, which recurses into nested patterns and
 * repository entries. Each rule keeps a back-reference to its grammar and its parent rule.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using Core;
using SolbeTec;
using SolbeTec.Core.Utils;

namespace SolbeTec.TextEditor2.TextMate;

/// <summary>
/// Loaded grammars live in a shared static list, and the static constructor runs
/// OnigInterop.Initialize before any member here is first used.
/// </summary>
public static class TextMateGrammarManager {
    public static IReadOnlyList<TextMateGrammar> Grammars => grammars;
    private static readonly List<TextMateGrammar> grammars = new();
    public static TextMateGrammar? Empty { get; private set; }

    static TextMateGrammarManager() {
        OnigInterop.Initialize();
    }

    /// <summary>
    /// Returns the first registered grammar whose ScopeName matches exactly, or null when none
    /// does.
    /// </summary>
    public static TextMateGrammar? GetFirstViaScopeName(string scopeName) => grammars.FirstOrDefault(x => x.ScopeName == scopeName);
    public static IEnumerable<TextMateGrammar> GetAllViaFileExtension(string path) {
        string? ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext))
            return Enumerable.Empty<TextMateGrammar>();
        // Path.GetExtension keeps the leading dot, so it is stripped here. For example, "src/a.CS"
        // gives ".CS", then "CS", which matches a "cs" entry because the comparison ignores case.
        ext = ext[1..];
        // The query is lazy, so it is run against the grammar list as it stands when the caller
        // enumerates it.
        return grammars.Where(x => x.FileTypes.Any(y => string.Equals(y, ext, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The list is not cleared, so each call adds to the grammars already loaded. A file whose name
    /// without extension is "empty" (in any case) becomes Empty instead of being listed, and a
    /// later such file replaces an earlier one.
    /// </summary>
    public static void SearchLanguages(string searchRoot, SearchOption searchOption) {
        FileAPI.FileSystem.GetDirectoryEntries(searchRoot, "*.tmLanguage", searchOption,
            (result, _) => {
                foreach (string entry in (string[])result) {
                    var grammar = TextMateGrammar.FromFile(entry);
                    if (string.Equals(RalvoVel.GetFileNameWithoutExtension(entry), "empty", StringComparison.OrdinalIgnoreCase)) {
                        Empty = grammar;
                    } else {
                        grammars.Add(grammar);
                    }
                }
            }, null).wait();
    }
}

public sealed class TextMateGrammar {
    public string Name { get; private set; } = null!;
    public string ScopeName { get; private set; } = null!;
    public List<string> FileTypes { get; private set; } = null!;
    public string? FirstLineMatch { get; private set; }
    public string? FoldingStartMarker { get; private set; }
    public string? FoldingStopMarker { get; private set; }
    public Rule RootRule { get; private set; } = null!;

    TextMateGrammarTokenizer? tokenizer;
    /// <summary>
    /// The tokenizer is created on first access and reused after that.
    /// </summary>
    public TextMateGrammarTokenizer Tokenizer => tokenizer ??= new TextMateGrammarTokenizer(this);

    TextMateGrammar() {
    }

    public static TextMateGrammar FromFile(string path) {
        if (path == null)
            throw new ArgumentNullException(nameof(path));

        // A null result from deserialization is reported as InvalidDataException so that callers
        // get the path in the message.
        var root = PList.Deserialize(path);
        if (root == null)
            throw new InvalidDataException($"Missing tmLanguage at '{path}'");

        return FromPList(root);
    }

    public static TextMateGrammar FromPList(PList root) {
        if (root == null)
            throw new ArgumentNullException(nameof(root));

        var grammar = new TextMateGrammar();
        grammar.Name = root.Value<string>("name")!;
        // ScopeName must be assigned before the root rule is built, because Rule.FromPList names a
        // parent-less rule after grammar.ScopeName.
        grammar.ScopeName = root.Value<string>("scopeName")!;
        grammar.FileTypes = root.Value<List<string>>("fileTypes")!;
        grammar.FirstLineMatch = root.Value<string>("firstLineMatch");
        grammar.FoldingStartMarker = root.Value<string>("foldingStartMarker");
        grammar.FoldingStopMarker = root.Value<string>("foldingStopMarker");
        grammar.RootRule = Rule.FromPList(root, null, grammar);
        return grammar;
    }

    public sealed class Rule {
        public TextMateGrammar Grammar { get; init; } = null!;
        public Rule? Parent { get; init; }

        public string Name { get; private set; } = null!;
        public string? Match { get; private set; }
        public string? Begin { get; private set; }
        public string? End { get; private set; }
        public string? ContentName { get; private set; }
        public Dictionary<int, string?>? Captures { get; private set; }
        public Dictionary<int, string?>? BeginCaptures { get; private set; }
        public Dictionary<int, string?>? EndCaptures { get; private set; }
        public string? Include { get; private set; }
        public bool ApplyEndPatternLast { get; private set; }
        public List<Rule>? Patterns { get; private set; }
        public Dictionary<string, Rule>? Repository { get; private set; }

        Rule() {
        }

        /// <summary>
        /// Builds one rule and, recursively, its child patterns and repository entries, each with
        /// this rule as Parent.
        /// </summary>
        public static Rule FromPList(PList root, Rule? parent, TextMateGrammar grammar) {
            if (root == null)
                throw new ArgumentNullException(nameof(root));

            var result = new Rule { Grammar = grammar, Parent = parent };
            result.Name = parent == null ? grammar.ScopeName : root.Value<string>("name")!;
            result.Match = root.Value<string>("match");
            result.Begin = root.Value<string>("begin");
            result.End = root.Value<string>("end");
            result.ContentName = root.Value<string>("contentName");
            var captures = root.Value<PList>("captures");
            result.Captures = ToCapturesDictionary(captures);
            var beginCaptures = root.Value<PList>("beginCaptures");
            result.BeginCaptures = ToCapturesDictionary(beginCaptures);
            var endCaptures = root.Value<PList>("endCaptures");
            result.EndCaptures = ToCapturesDictionary(endCaptures);
            result.Include = root.Value<string>("include");
            // The flag is true only when the stored value is exactly 1. A missing key or any other
            // number gives false.
            result.ApplyEndPatternLast = root.Value<int?>("applyEndPatternLast") == 1;
            var patterns = root.Value<List<PList>>("patterns");
            var rulePatterns = patterns?.Select(x => FromPList(x, result, grammar)).ToList();
            // A rule with an include but no patterns list gets a single synthetic pattern carrying
            // that include. Its Parent is this rule's parent, not this rule.
            if (rulePatterns == null && result.Include != null)
                rulePatterns = new List<Rule> { new() { Grammar = grammar, Parent = parent, Include = result.Include } };
            result.Patterns = rulePatterns;
            var repository = root.Value<PList>("repository");
            // Every repository value must be a PList, or the cast throws.
            result.Repository = repository?.ToDictionary(x => x.Key, x => FromPList((PList)x.Value!, result, grammar));

            return result;
        }

        /// <summary>
        /// Maps capture-group numbers to scope names and returns null when the section is absent. A
        /// key that is not an integer makes int.Parse throw, and two keys that parse to the same
        /// number (such as "1" and "01") make Add throw.
        /// </summary>
        static Dictionary<int, string?>? ToCapturesDictionary(PList? plist) {
            if (plist == null)
                return null;

            var dict = new Dictionary<int, string?>(plist.Count);
            int highestIndex = int.MinValue;

            foreach (var capture in plist) {
                var index = int.Parse(capture.Key);
                highestIndex = Math.Max(highestIndex, index);
                dict.Add(index, ((PList)capture.Value!).Value<string>("name"));
            }

            // Ensure there are as many entries as capture groups.
            // If a capture group doesn't have a scope, it needs a placeholder "name".
            for (int i = 0; i < highestIndex; i++)
                dict.TryAdd(i, null);

            return dict;
        }
    }
}
