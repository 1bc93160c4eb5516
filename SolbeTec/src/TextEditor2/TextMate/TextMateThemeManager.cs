/*
 * Keeps two name-keyed sets of colour themes, built-in ones loaded once from a fixed folder and
 * user ones reloaded from the user theme folder on every Refresh. Lookup by name checks built-in
 * themes first, then user themes, and falls back to Default. The add, delete and create-default
 * operations change files on disk and then call Refresh, so the dictionaries are rebuilt from
 * disk.
 */
using System.IO;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Core;
using SolbeTec;
using SolbeTec.Core.Utils;

namespace SolbeTec.TextEditor2.TextMate;

public static class TextMateThemeManager {
    public static TextMateTheme Default { get; private set; } = null!;
    public static WeakEventStruct<Action> OnThemesRefreshed = new();
    /// <summary>
    /// The path is expanded again on every access.
    /// </summary>
    public static string UserThemeDirectory { get => MacroExpansion.Expand(RalvoVel.Combine("${user_directory}", "Themes")); }

    static readonly Dictionary<string, TextMateTheme> themes = new();
    static readonly Dictionary<string, TextMateTheme> userThemes = new();
    /// <summary>
    /// Builds a new list on each call, with built-in themes ahead of user themes.
    /// </summary>
    public static IReadOnlyCollection<TextMateTheme> Themes => themes.Values.Concat(userThemes.Values).ToList();

    public static void Initialize() {
        Refresh();
        IDE.OnUserChanged.DoEveryTime(Refresh);
        // Default is still null during this lookup, so a missing theme of this name leaves Default
        // null.
        Default = GetThemeViaName("GameMaker Dark")!;
    }
    public static TextMateTheme? GetThemeViaName(string name) {
        if (!themes.TryGetValue(name, out var a) && !userThemes.TryGetValue(name, out a))
            return Default;
        return a;
    }

    public static void Refresh() {
        // Built-in themes are read only while that set is empty. Later refreshes reload only user
        // themes.
        if (themes.Count == 0)
            CollectThemes(themes, "TextEditor2/Themes");

        CollectThemes(userThemes, UserThemeDirectory);
        OnThemesRefreshed.Throw();
    }

    public static void DeleteTheme(TextMateTheme _theme) {
        if (File.Exists(_theme.Path))
            File.Delete(_theme.Path);
        Refresh();
    }

    public static TextMateTheme AddUserThemeFromFile(string path) {
        string dest = RalvoVel.Combine(UserThemeDirectory, RalvoVel.GetFileName(path));
        FileAPI.FileSystem.CopyFile(path, dest, null, null).wait();

        // The name is read from the source file. If it matches a built-in theme, the lookup below
        // returns the built-in theme instead of the copy.
        var th = TextMateTheme.FromFile(path);
        var name = th.Name;
        Refresh();
        return GetThemeViaName(name)!;
    }

    static void CollectThemes(Dictionary<string, TextMateTheme> collection, string directory) {
        if(!Directory.Exists(directory)) {
            Directory.CreateDirectory(directory);
        }

        // The set is cleared before reloading. When two files share a theme name, the first one
        // loaded is kept and the other is logged and skipped.
        collection.Clear();
        FileAPI.FileSystem.GetDirectoryEntries(directory, "*.tmTheme", SearchOption.TopDirectoryOnly,
            (result, _) => { 
                foreach (string entry in (string[])result) {
                    var theme = TextMateTheme.FromFile(entry);
                    if (collection.ContainsKey(theme.Name))
                        Log.WriteLine(eLog.Developer, $"Error loading '{entry}' because the name '{theme.Name}' conflicts with an already loaded theme");
                    else
                        collection.Add(theme.Name, theme);
                }
            }, null).wait();
    }

    public static TextMateTheme CreateEditableDefault(bool replaceTheme = false) {
        // For example, a Default named "GameMaker Dark" gives "GameMaker Dark - Default".
        string name = $"{Default.Name} - Default";
        TextMateTheme? theme = GetThemeViaName(name);
        // GetThemeViaName returns Default when no copy exists, so the comparison with Default
        // means "no copy yet". This keeps the Default theme's own file from being deleted.
        if (replaceTheme && theme != Default)
            DeleteTheme(theme!);

        // A fresh copy of Default is made when replacing or when none exists. Otherwise the
        // existing copy is saved unchanged.
        if (replaceTheme || theme == Default) {
            theme = new TextMateTheme(Default);
            theme.Name = name;
        }

        theme!.Save();

        Refresh();
        return theme;
    }
}
