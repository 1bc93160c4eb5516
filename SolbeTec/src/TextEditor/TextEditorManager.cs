/*
 * Wires a code editor into the IDE and serves as that editor's client. Initialise reads language
 * name, keyword and snippet files with blocking calls, builds the shader, GML and JS language
 * definitions and registers them under their keys. It then creates the singleton instance, hands
 * it to a new CodeEditor, and subscribes to preference, document-change, parse and layout events.
 * The static members that follow route document opening and saving, view requests, input, context
 * menus and fold-state persistence through that shared editor, so Initialise must run before any
 * of them. Through preference changes, the first editor's commands and save callbacks are
 * installed while Code Editor 2 is off and removed when it is on.
 */
using System;
using System.Linq;
using System.Xml;
using System.Reflection;
using System.Collections.Generic;
using Core.CoreOS.FileAPI;
using Core.CoreOS.Input;
using GMSCJsonLibrary;
using Semver;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.DnD;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Gadgets.TextEditor;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.TextEditor.Preferences;
using SolbeTec.Timers;
using SolbeTec.Utils;
using FendaRen;
using FendaRen.CodeFolding;
using FendaRen.Config;
using FendaRen.Preferences;
using SolbeTec.DnD.Arguments;
using CorePlugins;
using SolbeTec.GUI;
using FendaRen.Input;
using FendaRen.Commands;
using CorePlugins.Attributes;
using SolbeTec.KeyboardShortcuts;
using Hotkey = SolbeTec.KeyboardShortcuts.Hotkey;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel;
using Log = SolbeTec.Core.Utils.Log;
using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;

namespace SolbeTec.TextEditor
{
    public class TextEditorManager : IEditorClient
    {
        /// <summary>
        /// Signature for listeners that want the panel which has just become the input source; they
        /// are called from SetInputSource.
        /// </summary>
        public delegate void TextEditorFocusCallback(TextEditorPanel _textEd);

        /// <summary>
        /// Weak event raised by SetInputSource, and only when the new input gadget is a
        /// TextEditorPanel and at least one listener is attached.
        /// </summary>
        public static WeakEventStruct<TextEditorFocusCallback> OnTextEditorFocus = new WeakEventStruct<TextEditorFocusCallback>();

        /// <summary>
        /// Repeating timer built in Initialise with 1000 as its interval argument and
        /// CodeDefinition.DoTick as its callback; Quit stops it and sets it back to null.
        /// </summary>
        private static DranoTor m_parseTimer = null;

        /// <summary>
        /// Bounds used by AdjustTextSize: a size of 42 stepped up by 1 stays 42, and a size of 6
        /// stepped down by 1 stays 6.
        /// </summary>
        private const int kMinFontSize = 6;
        private const int kMaxFontSize = 42;

        /// <summary>
        /// Created in Initialise before the CodeEditor, which takes it as its client;
        /// IsKeyEventConsumed also calls GetKeymapCommand on it.
        /// </summary>
        private static TextEditorManager m_singleton = null;                                    // Singleton This manager
        private static CodeEditor m_codeEditor = null;                                          // Core Code editor
        private static List<MenuEntry> m_snippets;
        /// <summary>
        /// Replaced by BuildContextMenu on every request, so it always holds the most recently
        /// built menu; IsSnippetMenuOpen reads its RequestDisabled flag.
        /// </summary>
        private static ContextMenu m_codeEditorContextMenu;
        /// <summary>
        /// Desktop position where the context menu was last opened, computed either from the cursor
        /// position or from the mouse.
        /// </summary>
        private static ipoint m_contextMenuDisplayPos;
        private static Dictionary<Key, ContextMenuItem> m_CodeEditorContextMenuKeyMap;
        /// <summary>
        /// Gadget that was active when the menu was requested; SelectContextMenuItem gives focus
        /// back to it and then clears it.
        /// </summary>
        private static GUIBase m_contextMenuActivatingGadget = null;

        /// <summary>
        /// Tracks which gadget and view currently receive editor input; set through the
        /// SetInputSource overloads and read by GetInputSource.
        /// </summary>
        private static TextEditorInputHelper m_inputHelper = new TextEditorInputHelper();

        /// <summary>
        /// Language definitions. Initialise builds them all except the GML 1.4 one, which GML14Def
        /// builds on first use, and the PSSL one, which is built only by LoadRuntimeFNames.
        /// </summary>
        private static JSDef m_jsDef = null;
        private static GMLDef m_gmlDef = null;
        private static GMLDef m_gml14Def = null;
        private static ShaderDef m_hlslDef = null;
        private static ShaderDef m_glslDef = null;
        private static ShaderDef m_glslesDef = null;
        private static ShaderDef m_psslDef = null;
        /// <summary>
        /// Kept so that LoadRuntimeFNames can build the PSSL definition from platform shader names
        /// paired with the HLSL keywords.
        /// </summary>
        private static string m_hlslKeywords = null;
        /// <summary>
        /// Points to the same object as m_gmlDef once Initialise has run.
        /// </summary>
        internal static GMLDef ms_GMLDef;

        /// <summary>
        /// Replaced only when the user accepts the snippet conversion dialog in Initialise; until
        /// then it is an empty list.
        /// </summary>
        public static IReadOnlyList<Hotkey> ConvertedUserSnippetHotkeys { get; private set; }
            = new List<Hotkey>();
        /// <summary>
        /// Null until Initialise has run; Initialise itself subscribes to its parse and reference
        /// events.
        /// </summary>
        public static CodeDefinition CodeDef { get { return m_gmlDef; } }
        public static CodeDefinition GML14Def
        {
            get
            {
                // Built on the first get. Both reads block through wait(), and their error
                // callbacks do nothing, so a missing file leaves that input as an empty string.
                if (m_gml14Def == null)
                {
                    string gmlKeywords = "";
                    string gmlDef14 = "";

                    FileSystem.ReadText("TextEditor\\keywords_gml.txt", (a, b) =>
                    {
                        gmlKeywords = (string)a;
                    }, (a, b, c) => { }).wait();

                    FileSystem.ReadText("TextEditor\\fnames14", (a, b) =>
                    {
                        gmlDef14 = (string)a;
                    }, (a, b, c) => { }).wait();

                    m_gml14Def = new GMLDef(gmlDef14, gmlKeywords);
                }
                return m_gml14Def;
            }
        }

        /// <summary>
        /// Filled by onPluginsLoaded and kept in ascending Priority order by SortGutterPlugins;
        /// DisableGutterPlugin removes entries from it and adds them back.
        /// </summary>
        public static List<IGutterPlugin> GutterPlugins = new List<IGutterPlugin>();
        /// <summary>
        /// Created once by InitSettings and then updated in place by ReloadSettings, so objects
        /// already holding them see later preference changes. They stay null until
        /// PreferencesManager.OnLoaded first fires.
        /// </summary>
        public static DocumentSettings m_defaultEditorSettings;
        public static DocumentSettings m_dialogEditorSettings;
        public static IDocumentSettings DefaultEditorSettings { get { return m_defaultEditorSettings; } }
        public static IDocumentSettings DialogEditorSettings { get { return m_dialogEditorSettings; } }
        /// <summary>
        /// Prefix joined to a menu item's icon file name in AddContextMenuEntry, e.g. "copy.png"
        /// becomes "TextEditorIcons/copy.png".
        /// </summary>
        public static string DefaultIconDirectory = "TextEditorIcons/";
        /// <summary>
        /// True between the IDE's OnRestoreLayout and OnCompleteLayoutRestore events; the editor
        /// reads it through IsLayoutRestoring.
        /// </summary>
        private static bool ms_bLayoutRestoring = false;

        /// <summary>
        /// Both option sets are built by InitOptions with the same reduced feature set; they differ
        /// only in MaxLineCount, which is 1 for the single-line set and 0 for the multi-line set.
        /// </summary>
        public static CodeEditorOptions TextBoxEditorOptions { get; private set; }
        public static CodeEditorOptions MultiLineTextBoxEditorOptions { get; private set; }

        public static CodeEditor TheCodeEditor { get => m_codeEditor; }

        /// <summary>
        /// Consulted by GetKeymapCommand only after no command hotkey has matched. The first
        /// argument is a predicate that always returns true, and the four entries open find or
        /// replace in the script or step the text size by one.
        /// </summary>
        private OrderedShortcutCollection Shortcuts { get; } = new OrderedShortcutCollection(
            () => true,
            new Shortcut("Open Search in Script", () => Command.execute("open_search_in_script_find")),
            new Shortcut("Open Replace in Script", () => Command.execute("open_search_in_script_replace")),
            new Shortcut("Decrement Text Size", () => AdjustTextSize(-1)),
            new Shortcut("Increment Text Size", () => AdjustTextSize(1))
        );


        //---------------------------------------------------------------------------------
        public static void Initialise()
        {
            // Each input starts as "" and stays "" if its read fails, because every error callback
            // below is empty. gmlDef is not read here, so the GML and JS definitions start from an
            // empty name list and get their names later through LoadRuntimeFNames.
            string gmlDef = "";
            string glslDef = "";
            string glslesDef = "";
            string hlslDef = "";

            string gmlKeywords = "";
            string glslKeywords = "";
            string glslesKeywords = "";
            string hlslKeywords = "";
            string jsKeywords = "";

            string snippets = "";
            // Left null when there is no user snippets file, which is how the code further down
            // decides whether to process user snippets at all.
            string usersnippets = null;

            // Every read blocks on wait(), so Initialise does not continue until the files have
            // been read one after another.
            FileSystem.ReadText("TextEditor\\glsl_names", (a, b) => {
                glslDef = (string)a;
            }, (a, b, c) => { }).wait();

            FileSystem.ReadText("TextEditor\\glsles_names", (a, b) => {
                glslesDef = (string)a;
            }, (a, b, c) => { }).wait();

            FileSystem.ReadText("TextEditor\\hlsl_names", (a, b) => {
                hlslDef = (string)a;
            }, (a, b, c) => { }).wait();

            FileSystem.ReadText("TextEditor\\keywords_gml.txt", (a, b) => {
                gmlKeywords = (string)a;
            }, (a, b, c) => { }).wait();

            FileSystem.ReadText("TextEditor\\keywords_js.txt", (a, b) => {
                jsKeywords = (string)a;
            }, (a, b, c) => { }).wait();

            FileSystem.ReadText("TextEditor\\keywords_glsl.txt", (a, b) => {
                glslKeywords = (string)a;
            }, (a, b, c) => { }).wait();

            FileSystem.ReadText("TextEditor\\keywords_glsles.txt", (a, b) => {
                glslesKeywords = (string)a;
            }, (a, b, c) => { }).wait();

            FileSystem.ReadText("TextEditor\\keywords_hlsl.txt", (a, b) => {
                hlslKeywords = (string)a;
            }, (a, b, c) => { }).wait();

            FileSystem.ReadText("TextEditor\\snippets.txt", (a, b) => {
                snippets = (string)a;
            }, (a, b, c) => { }).wait();

            // The user can add 'snippets' to their custom 'snippets.txt' in the user override directory.
            try
            {
                // The user file is read only when FileExists reports FileError.OK. Any exception
                // is logged and the built-in snippets still load.
                string userSnippetsFile =
                    RalvoVel.Combine("${user_override_directory}", "snippets.txt");
                FileSystem.FileExists(userSnippetsFile, (_result, _data) =>
                {
                    if (FileError.OK == (FileError)_result)
                    {
                        FileSystem.ReadText(userSnippetsFile,
                            (a, b) => { usersnippets = (string)a; },
                            (a, b, c) => { })
                            .wait();
                    }
                }, null).wait();
            }
            catch (Exception ex)
            {
                YYDebug.PrintException("Failed to load user snippets file due to error",
                                       ex);
            }

            // Collect any style attributes in the codeeditor or project plugins
            try
            {
                // Names from every CSS attribute on public properties are collected without
                // duplicates. They are joined with newlines and registered as the "style" language
                // definition.
                List<string> styleattributes = new List<string>();

                // GetCallingAssembly is the assembly whose code called Initialise; its types are
                // scanned first.
                var assembly = Assembly.GetCallingAssembly();
                FindStyleAttributes(assembly, styleattributes);

                // Plugins whose Type is "library" are skipped, compared without regard to case;
                // all assemblies required by the remaining plugins are scanned.
                foreach (var assembly2 in PluginManager.LoadedPlugins.Where(p => string.Compare(p.Type, "library", StringComparison.InvariantCultureIgnoreCase) != 0)
                                               .SelectMany(p => p.RequiredAssemblies)
                                               .Select(a => a.Assembly))
                {
                    FindStyleAttributes(assembly2, styleattributes);
                }

                string words = String.Join('\n', styleattributes);
                CodeEditor.Config.AddCodeLanguageDef("style", new BasicVariableDef(words));
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Critical, "TextEditorManager::FindStyleAttributes Exception:" + e.Message + "\n" + e.StackTrace);
            }

            // The JS definition shares the GML name list but uses its own keyword list.
            m_jsDef = new JSDef(gmlDef, jsKeywords);
            m_gmlDef = new GMLDef(gmlDef, gmlKeywords);
            ms_GMLDef = m_gmlDef;
            m_hlslDef = new ShaderDef(hlslDef, hlslKeywords);
            m_glslDef = new ShaderDef(glslDef, glslKeywords);
            m_glslesDef = new ShaderDef(glslesDef, glslesKeywords);
            m_hlslKeywords = hlslKeywords;

            // Only the JS and GML definitions are told to Listen, and Quit disposes only these
            // two.
            m_jsDef.Listen();
            m_gmlDef.Listen();

            // The "vsh" and "fsh" keys map to the same GLSL definition object as "glsl".
            CodeEditor.Config.AddCodeLanguageDef("hlsl", m_hlslDef);
            CodeEditor.Config.AddCodeLanguageDef("glsl", m_glslDef);
            CodeEditor.Config.AddCodeLanguageDef("glsles", m_glslesDef);
            CodeEditor.Config.AddCodeLanguageDef("vsh", m_glslDef);
            CodeEditor.Config.AddCodeLanguageDef("fsh", m_glslDef);
            CodeEditor.Config.AddCodeLanguageDef("js", m_jsDef);
            CodeEditor.Config.AddCodeLanguageDef("gml", m_gmlDef);

            // CRLF is turned into LF before splitting, so no snippet line keeps a trailing '\r'.
            CodeEditor.Config.LoadSnippets(snippets.Replace("\r\n", "\n").Split('\n'));
            if (usersnippets != null)
            {
                try
                {
                    // Deferred with DoOnce until plugin bundles first load. Each user line is
                    // split into its snippet text and a hotkey: a line such as "m- for: body"
                    // becomes "for: body" with a hotkey named "Insert for Snippet", to which a
                    // combo for the key 'm' is offered when 'm' parses as a Key.
                    PluginManager.OnBundlesLoadedForFirstTime.DoOnce(() =>
                    {
                        // Transition user snippets from raw code snippets to snippets that also
                        // map them to hotkeys.
                        var unmappedSnippets = UnmapUserSnippets(usersnippets);
                        // The conversion dialog appears only when at least one parsed hotkey
                        // reports IsRemapped; otherwise the snippets and their hotkeys are loaded
                        // directly in the else branch.
                        if (unmappedSnippets.Select(snip => snip.Item2).Any(hotkey =>
                                hotkey != null && hotkey.IsRemapped))
                        {
                            MessageDialog.ShowYesNoDialog(
                                "CodeSnippets_ConversionWarning",
                                () =>
                                {
                                    // The user file is rewritten with the stripped snippet text,
                                    // so the old single-key prefixes are not parsed again on the
                                    // next start.
                                    string snippetsTxt = string.Join('\n', unmappedSnippets.Select(snip => snip.Item1));
                                    FileSystem.WriteText(RalvoVel.Combine("${user_override_directory}", "snippets.txt"), snippetsTxt);

                                    // The hotkeys are kept in ConvertedUserSnippetHotkeys and
                                    // registered as the "Custom Code Snippets" collection before
                                    // the remaps are loaded and saved, so the saved remaps include
                                    // them.
                                    ConvertedUserSnippetHotkeys = unmappedSnippets.Select(snip => snip.Item2).ToList();
                                    KeyboardShortcutManager.AddHotkeyCollection(new HotkeyCollection("Custom Code Snippets", ConvertedUserSnippetHotkeys));

                                    KeyboardShortcutManager.LoadRemaps();
                                    KeyboardShortcutManager.SaveRemappedHotkeysToFile();

                                    FendaRen.CodeEditor.Config.LoadSnippets(unmappedSnippets.Select(snip => snip.Item1).ToArray());
                                }, null, "", null, null);
                        }
                        else
                        {
                            FendaRen.CodeEditor.Config.LoadSnippets(unmappedSnippets.Select(snip => snip.Item1).ToArray());
                            KeyboardShortcutManager.AddHotkeyCollection(new HotkeyCollection("Custom Code Snippets", unmappedSnippets.Select(snip => snip.Item2).ToList()));
                        }
                    });
                }
                catch (Exception ex)
                {
                    YYDebug.PrintException(
                        "Failed to load user snippets due to error", ex);
                }
            }

            // The singleton must exist before the CodeEditor is built, because the editor takes it
            // as its client.
            m_singleton = new TextEditorManager();
            m_codeEditor = new CodeEditor(m_singleton);

            HookCodeEditorEvents();

            m_codeEditorContextMenu = new ContextMenu();
            m_snippets = new List<MenuEntry>();

            // Requests raised by the editor itself, with a cursor position, are handled by
            // OnContextMenuRequested; ShowContextMenu handles requests that come with a mouse
            // position.
            m_codeEditor.OnRequestContextMenu.DoEveryTime(OnContextMenuRequested);

            InitOptions();
            // Runs on every load of preferences: the first time it builds the settings objects,
            // and after that it reloads them in place. InitSettings also guards against running
            // twice.
            PreferencesManager.OnLoaded.DoEveryTime(() =>
            {
                // If settings already initialised action preferences changed event instead
                if(!m_bSettingsInitialised)
                {
                    InitSettings();
                }
                else
                {
                    ReloadSettings();
                }
            });

            DocumentWindow.Initialise();

            ParseOnDocumentsChanged();

            // The timer starts here and runs until Quit, calling CodeDefinition.DoTick on each
            // tick.
            m_parseTimer = new DranoTor(true, 1000, CodeDefinition.DoTick);
            m_parseTimer.Start();
            // onPluginsLoaded is registered with Command under the names "onPluginsLoaded" and
            // "ide_loaded"; it fills GutterPlugins.
            Command.add(onPluginsLoaded, "onPluginsLoaded", "ide_loaded", "");
            // Parse and reference-build events from the GML definition are forwarded to the code
            // editor.
            CodeDef.OnDocumentParsed.DoEveryTime(OnDocumentParsed);
            CodeDef.OnReferencesBuilt.DoEveryTime(() => {
                m_codeEditor.OnCodeReferencesBuilt();
            });
            IDE.OnRestoreLayout.DoEveryTime(() => {
                ms_bLayoutRestoring = true;
            });
            IDE.OnCompleteLayoutRestore.DoEveryTime(() => {
                ms_bLayoutRestoring = false;
            });

            // Each command is registered by passing the delegate's MethodInfo and its Target; both
            // methods are static, so Target is null. Both registrations use the same description
            // text.
            Action gotoline = ShowGotoLineDialog;
            Command.add(new Plugins.Attributes.Function("TextEditorGotoLine", null, "text editor goto line", "function",
                                                null) {method = new MethodContainer(gotoline.Method)}, gotoline.Target);
            Action escape = CloseGotoLineDialog;
            Command.add(new Plugins.Attributes.Function("TextEditorEscape", null, "text editor goto line", "function", null)
                        {
                            method = new MethodContainer(escape.Method)
                        }, escape.Target);
        }


        //---------------------------------------------------------------------------------
        public eCommand GetKeymapCommand(KeyPressEvent keyPressEvent)
        {
            // A null event yields Invalid, so IsKeyEventConsumed treats it as not consumed.
            if (keyPressEvent == null)
                return eCommand.Invalid;

            // Pressing a modifier while a non-modifier key is already held matches nothing; for
            // example, pressing Shift while holding A does not fire a Shift-only binding.
            if (KeyboardManager.IsModifierKey(keyPressEvent.KeyCode) && KeyboardManager.IsAnyNonModifierKeyDown())
            {
                return eCommand.Invalid;
            }

            // The first entry in KeyMappings.CommandHotkeys whose hotkey matches the combo wins,
            // so the order of that collection decides between overlapping bindings.
            var currentCombo = new HotkeyCombo(keyPressEvent.KeyCode, HotkeyCombo.NormalizeModifiers(keyPressEvent.Modifiers));
            foreach (var (hotkey, command) in KeyMappings.CommandHotkeys)
            {
                if (Hotkey.IsPressedAgainstCombo(hotkey, currentCombo))
                {
                    return command;
                }
            }

            // TryExecute runs a matching shortcut at once; ExecutedCommand tells the caller the
            // key was used even though there is no editor command to run.
            if (Shortcuts.TryExecute(out _))
            {
                return eCommand.ExecutedCommand;
            }

            return eCommand.Invalid;
        }

        internal static void LoadRuntimeFNames(string runtimeLocation)
        {
            // Names come first from <runtime>/fnames. When that file is absent, they come from
            // runtime-<id> under ${runtimeBaseLocation}, where <id> is the trimmed text of
            // matching.runtime beside the entry assembly. Platform files are then looked up under
            // whichever base was used.
            string runtimeBaseLocation = runtimeLocation;
            // Get a list of all licensed platforms that we have fnames for.
            var licensedPlatforms = IDE.UserManager.GetCurrentUser().License.GetLicensedModules();
            // Keeps the modules from GMSCLibrary.Module.Available, in that order, that also appear
            // among the current user's licensed modules.
            var supportedPlatforms = GMSCLibrary.Module.Available.Where(licensedPlatforms.Contains).ToList();

            string fnames = RalvoVel.Combine(runtimeBaseLocation, "fnames");
            if (FileSystem.FileExists(fnames, null, null).wait() == FileError.OK)
            {
                FileSystem.ReadText(fnames, (a, b) => { m_gmlDef.AppendFNames((string)a); }, (a, b, c) => { }).wait();
            }
            else
            {
                // A read failure leaves runtimeMatching empty, so the folder name becomes just
                // "runtime-".
                string matchFile = RalvoVel.Combine(RalvoVel.GetDirectoryName(Assembly.GetEntryAssembly().Location), "matching.runtime");
                string runtimeMatching = "";
                FileSystem.ReadText(matchFile, (a, b) => { runtimeMatching = ((string)a).Trim(); }, (a, b, c) => { }).wait();
                runtimeBaseLocation = FileSystem.PlatformSafePath(RalvoVel.Combine(MacroExpansion.Expand("${runtimeBaseLocation}"), "runtime-" + runtimeMatching));
                fnames = RalvoVel.Combine(runtimeBaseLocation, "fnames");
                if (FileSystem.FileExists(fnames, null, null).wait() == FileError.OK) {
                    FileSystem.ReadText(fnames, (a, b) => { m_gmlDef.AppendFNames((string)a); }, (a, b, c) => { }).wait();
                } else {
                    Log.WriteLine(eLog.Verbose, "Fnames could not load", "");
                }
            }

            // Each platform's fnames file is in a lower-cased subfolder of the base, e.g.
            // <base>/ps5/fnames; platforms without that file are skipped entirely, snames
            // included.
            foreach (var platform in supportedPlatforms)
            {
                string platFNames = RalvoVel.Combine(runtimeBaseLocation, platform.ToLower(), "fnames");
                if (FileSystem.FileExists(platFNames, null, null).wait() != FileError.OK)
                {
                    continue;
                }

                string text = String.Empty;
                FileSystem.ReadText(platFNames, (a, b) => { text = (string)a; }, (a, b, c) => { })
                          .wait();

                if (!String.IsNullOrEmpty(text))
                {
                    Log.WriteLine(eLog.Critical, "Adding fnames: {0}", platFNames);
                    m_gmlDef.AppendFNames(text);
                }

                // Shader names are read only for "ps4" and "ps5", compared case-sensitively. Each
                // non-empty snames file replaces m_psslDef, so the last such platform in the list
                // wins.
                if (platform != "ps4" && platform != "ps5")
                {
                    continue;
                }

                platFNames = RalvoVel.Combine(runtimeBaseLocation, platform.ToLower(), "snames");
                text = String.Empty;
                FileSystem.ReadText(platFNames, (a, b) => { text = (string)a; }, (a, b, c) => { })
                          .wait();

                if (String.IsNullOrEmpty(text))
                    continue;

                Log.WriteLine(eLog.Critical, "Adding snames: {0}", platFNames);
                m_psslDef = new ShaderDef(text, m_hlslKeywords);
            }
        }

        /// <summary>
        /// Acts only while a TextEditorPanel is the active gadget. Each ITextStyle whose size is
        /// not -1 is stepped and clamped, e.g. 13 with +1 becomes 14. The whole colour set is then
        /// written back under a key in the namespace that OnPreferencesChanged watches.
        /// </summary>
        private static void AdjustTextSize(int _increment)
        {
            if (IDE.WindowManager.ActiveGadget is not TextEditorPanel)
                return;

            CodeEditorSettings editorSettings = PreferencesManager.Get<CodeEditorSettings>();
            ICodeEditorColours colours = editorSettings.Colours;

            // Reflection over the runtime type's public properties; only properties declared
            // exactly as ITextStyle are adjusted, and the adjusted value is set back on the
            // colours object.
            foreach (PropertyInfo prop in ((object)colours).GetType().GetProperties()) {
                if (prop.PropertyType == typeof(ITextStyle))
                {
                    if ((prop.GetValue((object)colours) is ITextStyle iTextStyle) && iTextStyle.size != -1)
                    {
                        iTextStyle.size = MathHelper.Clamp(iTextStyle.size + _increment, kMinFontSize, kMaxFontSize);
                        prop.SetValue((object)colours, (object)iTextStyle);
                    }
                }
            }

            // The write is wrapped in UpdateBegin and UpdateEnd.
            PreferencesManager.UpdateBegin();
            PreferencesManager.Set<object>("cloud.Text Editors.Code Editor.Colours", editorSettings.Colours);
            PreferencesManager.UpdateEnd();
        }


        //---------------------------------------------------------------------------------
        // Close any open instance of the goto line dialog
        static private Window m_gotoLineDialog = null;

        /// <summary>
        /// Closes any open goto-line dialog with the Cancel reason and forgets it; with no dialog
        /// open it does nothing.
        /// </summary>
        public static void CloseGotoLineDialog()
        {
            if (m_gotoLineDialog != null)
            {
                m_gotoLineDialog.Close(eWindowCloseReason.Cancel);
                m_gotoLineDialog = null;
            }
        }

        [PluginFunction("TextEditorGotoLine", null, "text editor goto line", "function", null)]
        public static void ShowGotoLineDialog()
        {
            // Nothing happens unless a TextEditorPanel is active. Any earlier dialog is closed
            // first, so at most one is tracked, and the window is the first element of the
            // TextEditor_GotoLineDialog layout.
            var tep = IDE.WindowManager.ActiveGadget as TextEditorPanel;
            if (tep != null)
            {
                CloseGotoLineDialog();

                var layout = LayoutManager.CreateLayout("TextEditor_GotoLineDialog");
                var win = m_gotoLineDialog = layout[0] as Window;

                var okButton = win.FindGadget<Button>("button_ok");
                var cancelButton = win.FindGadget<Button>("button_cancel");

                var gotoLabel = win.FindGadget<Label>("gotoline_label");
                var numberTextBox = win.FindGadget<NumericTextBox>("gotoline_textbox");

                Document doc = tep.GetDocument();
                // The label receives the valid range as "1" and the document's line count, e.g.
                // "1" and "240" for a 240-line script.
                gotoLabel.LocalisationArguments = new[] {"1", doc.GetLineCount().ToString()};

                // The field is cleared only if the destroyed window is still the tracked one, so a
                // later dialog's reference is not wiped by an earlier one being destroyed.
                m_gotoLineDialog.OnDestroyed.DoEveryTime((_g) =>
                {
                    if (_g == m_gotoLineDialog)
                    {
                        m_gotoLineDialog = null;
                    }
                });

                Action gotoLineAction = () =>
                {
                    // The typed number is 1-based while the cursor line is 0-based: entering 10
                    // places the cursor at column 0 of line index 9, and the dialog then closes.
                    int lineNr = (int)numberTextBox.Value;
                    tep.DocumentView.SetCursorToPosition(0, lineNr - 1);
                    win?.Close(eWindowCloseReason.Cancel);
                };

                cancelButton.OnButtonClick.DoEveryTime(() => win?.Close(eWindowCloseReason.Cancel));
                okButton.OnButtonClick.DoEveryTime(() => gotoLineAction());
                // Enter in the box acts like the OK button; the handler returns false in every
                // case.
                numberTextBox.TextBox.OnKeyDown.DoEveryTime((_key, _scanCode, _modifiers, _repeat) =>
                {
                    if (_key == Key.Enter)
                        gotoLineAction();
                    return false;
                });

                // The box starts with the current line in 1-based form, e.g. cursor line index 4
                // shows "5", and its text is selected on focus so typing replaces it.
                int currentLine = tep.DocumentView.CursorPos.Line;
                numberTextBox.Text = (currentLine + 1).ToString();
                numberTextBox.AlwaysSelectOnFocus = true;

                // The dialog is added as a child of the panel, and focus goes straight to the
                // number box.
                tep.AddGadget(win);
                IDE.WindowManager.SetFocus(numberTextBox.TextBox, true);
            }
        }

        //---------------------------------------------------------------------------------
        static private void OnDocumentParsed(string _codeFile)
        {
            m_codeEditor.OnDocumentParsed(_codeFile);
        }

        //---------------------------------------------------------------------------------
        public static void SaveFoldRegionStatesXML(XmlDocument _xmlDoc, XmlElement _rootNode)
        {
            // A null root writes nothing. The FoldRegions element is added only when stored states
            // exist with at least one entry, and documents with no folded regions get no FoldState
            // element. The log line is written in every case past the null check.
            if (_rootNode == null) { return; }

            RegionStateList storedStates = m_codeEditor.GetStoredRegionStates();
            if (storedStates is { RegionStates.Count: > 0 })
            {
                XmlElement foldRegionElem = _xmlDoc.CreateElement("FoldRegions");
                _rootNode.AppendChild(foldRegionElem);

                foreach (DocumentRegionStates docRegionStates in storedStates.RegionStates)
                {
                    if (docRegionStates.Regions != null && docRegionStates.Regions.Count > 0)
                    {
                        XmlElement foldStateElem = _xmlDoc.CreateElement("FoldState");
                        foldStateElem.SetAttribute("docFile", docRegionStates.DocumentFilePath.ToString());
                        foldStateElem.SetAttribute("foldedRegions", docRegionStates.RegionsString());
                        foldRegionElem.AppendChild(foldStateElem);
                    }
                }
            }
            Console.WriteLine("Saved Fold states to xml for project {0}", MacroExpansion.Expand("${project_name}"));
        }

        //---------------------------------------------------------------------------------
        public static void LoadFoldRegionStatesXML(XmlElement _rootNode)
        {
            // Reads each FoldState's docFile and foldedRegions attributes and splits the regions
            // on commas, e.g. "3,7,12" becomes [3, 7, 12]. A value that does not parse as an
            // integer throws inside the try, so only that document's entry is lost; entries
            // missing either attribute are skipped.
            if (_rootNode == null) { return; }

            XmlNode foldRegionElem = _rootNode.SelectSingleNode("FoldRegions");
            if (foldRegionElem != null)
            {
                XmlNodeList foldStates = foldRegionElem.SelectNodes("FoldState");
                if (foldStates != null)
                {
                    RegionStateList regionStateList = new RegionStateList();
                    for (int i = 0; i < foldStates.Count; i++)
                    {
                        try
                        {
                            XmlNode foldState = foldStates.Item(i);

                            string docFilePath = foldState.Attributes["docFile"]?.Value;
                            string foldRegions = foldState.Attributes["foldedRegions"]?.Value;

                            if (!string.IsNullOrEmpty(docFilePath) && !string.IsNullOrEmpty(foldRegions))
                            {
                                List<int> regions = new List<int>();
                                string[] regionElems = foldRegions.Split(',');
                                foreach (string regionElem in regionElems)
                                {
                                    int docIndex = int.Parse(regionElem);
                                    regions.Add(docIndex);
                                }

                                if (regions.Count > 0)
                                {
                                    DocumentRegionStates docRgnStates = new DocumentRegionStates(docFilePath, regions);
                                    regionStateList.RegionStates.Add(docRgnStates);
                                }                                
                            }
                        }
                        catch (Exception e)
                        {
                            Log.WriteLine(eLog.Critical, "LoadFoldRegionStatesXML: {0}", e.Message);
                        }
                    }

                    // The list is passed on whenever a FoldRegions node exists, even if no entry
                    // survived parsing.
                    m_codeEditor.LoadStoredRegionStates(regionStateList);

                    Console.WriteLine("Loaded fold states for project {0}", MacroExpansion.Expand("${project_name}"));
                }
            }
        }


        //---------------------------------------------------------------------------------
        private static void ParseOnDocumentsChanged()
        {
            // Every document change from now on goes through OnAnyDocumentChanged.
            DocumentRef.OnAnyDocumentChanged.DoEveryTime(OnAnyDocumentChanged);
        }

        private static void OnAnyDocumentChanged(DocumentRef _sender, string _contents)
        {
            // Changes are ignored until the project has finished loading.
            if (!IDE.IsProjectLoadingComplete) { return; }

            if (_sender.ContentType == eContentType.Code)
            {
                // For code, the open document's definition is dirtied once per view that allows
                // syntax checking, so two such views give two Dirty calls; a document with no
                // views dirties nothing.
                Document doc = TheCodeEditor.GetDocument(_sender.DocumentFile);
                if (doc != null && doc.CodeDef != null)
                {
                    foreach (DocumentView view in TextEditorManager.GetDocumentViews(_sender.DocumentFile))
                    {
                        if (view.AllowSyntaxCheck)
                        {
                            doc.CodeDef.Dirty(view.GetDocument());
                        }
                    }
                }
            }
            else if (_sender.ContentType == eContentType.DragAndDrop)
            {
                // For drag-and-drop content, the sender's own syntax-check flag decides, and only
                // a GMLDef is marked dirty for that resource and file.
                if (!_sender.AllowSyntaxCheck)
                {
                    return;
                }
                GMLDef gmlDef = _sender.CodeDef as GMLDef;
                gmlDef?.MarkAsDirty(_sender.Resource, _sender.DocumentFile);
            }
        }

        //---------------------------------------------------------------------
        public static void Quit()
        {
            // Stops the parse timer and disposes only the JS and GML definitions; the shader
            // definitions are left alone.
            if (m_parseTimer != null)
            {
                m_parseTimer.Stop();
                m_parseTimer = null;
            }

            if (m_jsDef != null)
                m_jsDef.Dispose();

            if (m_gmlDef != null)
                m_gmlDef.Dispose();
        }

        private static void onPluginsLoaded()
        {
            // Library plugins are skipped, as in Initialise. Every defined type that reports the
            // IGutterPlugin interface by name is created with its parameterless constructor.
            foreach (var assembly in PluginManager.LoadedPlugins.Where(p => string.Compare(p.Type, "library", StringComparison.InvariantCultureIgnoreCase) != 0)
            .SelectMany(p => p.RequiredAssemblies)
            .Select(a => a.Assembly))
            {
                foreach (var t in assembly.DefinedTypes)
                {
                    if (t.GetInterface("IGutterPlugin") != null)
                    {
                        var gp = (IGutterPlugin)Activator.CreateInstance(t);
                        GutterPlugins.Add(gp);
                    }
                }
            }

            //store a copy of the original list on code editor opening
            //this is used to do soft restarts
            LoadedGutterPlugins = new List<IGutterPlugin>(GutterPlugins);
            // LoadedGutterPlugins holds the same instances in load order; sorting happens
            // afterwards, and on the live list only.
            SortGutterPlugins();
        }

        
        private static void SortGutterPlugins()
        {
            // Ascending Priority: plugins with priorities 10 and 2 end up in the order 2, 10.
            GutterPlugins.Sort((A, B) => (A.Priority - B.Priority));
        }

        private static List<IGutterPlugin> LoadedGutterPlugins;

        /// <summary>
        /// Plugins are matched by short type name, and only the first match counts. Disabling
        /// removes it from the live list. Enabling takes it from the load-time snapshot and adds it
        /// only if absent, then re-sorts, so repeated enables do not duplicate it.
        /// </summary>
        public static void DisableGutterPlugin(string _typename, bool _disable)
        {
            if (_disable)
            {
                var found = GutterPlugins.FirstOrDefault(x => x.GetType().Name == _typename);

                if (found != null)
                {
                    GutterPlugins.Remove(found);
                }
            }
            else
            {
                var found = LoadedGutterPlugins.FirstOrDefault(x => x.GetType().Name == _typename);

                if (found != null)
                {
                    if (!GutterPlugins.Contains(found))
                    {
                        GutterPlugins.Add(found);
                        SortGutterPlugins();
                    }
                }
            }
        }
        //---------------------------------------------------------------------
        public static void CloseProject()
        {
            // Project close is passed to the JS and GML definitions. Every text document tab is
            // closed through its tab control, with the list copied first so closing does not
            // disturb the search, and then the editor's documents are cleared.
            if (m_jsDef != null)
                m_jsDef.CloseProject();
            
            if (m_gmlDef != null)
                m_gmlDef.CloseProject();

            // the documents' tabs close with them, as the other editors' windows close with the project
            DocumentTabItem.FindAllDocumentTabs(_t => _t is TextDocumentTabItem).ToList().ForEach(_t => _t.TabControlGadget?.CloseTab(_t));
            if (m_codeEditor != null)
            {
                m_codeEditor.ClearDocuments();
            }
        }
        
        private static void HookCodeEditorEvents()
        {
        }
        
        /// <summary>
        /// Only public instance properties declared on each type itself are checked, not inherited
        /// ones; a CSS name already in the list is not added again.
        /// </summary>
        private static void FindStyleAttributes(Assembly _assembly, List<string> _styleattributes)
        {
            foreach (var typeInfo in _assembly.DefinedTypes)
            {
                var flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                foreach (var field in typeInfo.GetProperties(flags))
                {
                    var style = field.GetCustomAttribute<CSS>();
                    if (style != null)
                    {
                        if (!_styleattributes.Contains(style.name))
                        {
                            _styleattributes.Add(style.name);
                        }
                    }
                }

            }
        }


        //---------------------------------------------------------------------
        private static bool m_bSettingsInitialised = false;
        private static void InitSettings()
        {
            // The flag is set before any work, so a second call returns at once even if this one
            // has not finished.
            if (m_bSettingsInitialised) return;
            m_bSettingsInitialised = true;

            // Two settings objects are built, one from the code editor preferences and one from
            // the dialog editor preferences, and later changes to either are handled by
            // OnPreferencesChanged.
            CodeEditorSettings cesettings = PreferencesManager.Get<CodeEditorSettings>();
            DialogCodeEditorPrefs dialogprefs = PreferencesManager.Get<DialogCodeEditorPrefs>();

            m_defaultEditorSettings = new DocumentSettings(cesettings);
            m_dialogEditorSettings = new DocumentSettings(dialogprefs);
            // Subscribe to any changes to text editor preferences
            PreferencesManager.OnChange.DoEveryTime(OnPreferencesChanged);

            RefreshIDEIntegration();
        }

        /// <summary>
        /// While Code Editor 2 is off, the first editor's publisher, search driver, code-input
        /// proxy and save callbacks are installed and its commands registered. While it is on, only
        /// the registered commands are removed.
        /// </summary>
        private static void RefreshIDEIntegration()
        {
            bool isCodeEditor2Enabled = IDE.IsCodeEditor2Enabled;

            if (isCodeEditor2Enabled == false)
            {
                CodePublisher.SetActive(true);
                SearchReplace.Driver = new SearchReplaceDriver1();
                CodePublisher2.Driver = new CodePublisher2Driver1();
                DnDCodeInput.ProxyType = typeof(DnDCodeInput.DnDCodeInput1);
                SaveHelper.SaveCodeCallback = new SaveHelper.SaveCodeDelegate(SaveCodeFile1);
                SaveHelper.SaveDnDCallback = new SaveHelper.SaveDnDDelegate(SaveDnDFile1);

                RegisterCommand("ce_open_document", new Action<ResourceBase, int, int>(Function_OpenDocument));
                RegisterCommand("open_script_editor", new Action<IReadOnlyList<ResourceBase>, object>(Function_OpenScriptEditor));
                // a file written under an open document (room, timeline, search and replace): the document takes its new text
                RegisterCommand("ce_refresh_document", new Action<string>(_file => TheCodeEditor.GetDocument(_file)?.SetText(System.IO.File.ReadAllText(MacroExpansion.Expand(_file)))));
                RegisterCommand("ce_notify_filesystem_changed", new Action<string, string, bool>((_file, _text, _) => TheCodeEditor.GetDocument(_file)?.SetText(_text)));
            }
            else
            {
                ClearRegisteredCommands();
            }
        }

        /// <summary>
        /// Ids returned by Command.add, kept so ClearRegisteredCommands can remove exactly these
        /// registrations and then empty the list.
        /// </summary>
        private static readonly List<long> commandIds = new List<long>();
        private static void RegisterCommand(string command, Delegate del)
        {
            // Each command is added with an internal name carrying the yy_ce1_ prefix and with the
            // public command name that callers execute.
            long commandId = Command.add(del, $"yy_ce1_{command}", command, "", "function");
            commandIds.Add(commandId);
        }

        private static void ClearRegisteredCommands()
        {
            foreach (long id in commandIds)
            {
                Command.remove(id);
            }
            commandIds.Clear();
        }

        /// <summary>
        /// Open the specified script resource in the script editor at line & column (optional)
        /// </summary>
        /// <param name="asset">Project resource (script or code subresource) to open</param>
        /// <param name="line">Source code line the document will select/jump to on open</param>
        /// <param name="column">Source code column the document will jump to on open</param>
        public static void Function_OpenDocument(ResourceBase asset, int line, int column)
        {
            // Goes through the open_script_editor command rather than opening directly, so
            // whichever editor has that command answers. The search result's resource is the
            // asset's parent, or null when the asset is null.
            Command.execute("open_script_editor"
                          , new List<ResourceBase> { asset }
                          , new SearchReplace.Result
                          {
                              subresource = asset,
                              resource = asset?.parent,
                              lineNum = line,
                              charNum = column,
                          });
        }

        /// <summary>
        /// The first editor's answer to open_script_editor (the second editor's plugin answers it
        /// when that editor is on): each script's tab in the current workspace's editor window, an
        /// open one reused, and for a search result the cursor taken to it.
        /// </summary>
        private static void Function_OpenScriptEditor(IReadOnlyList<ResourceBase> _resources, object _from = null)
        {
            var window = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow.FindOrCreateEditorWindow(out _, IDE.WindowManager.CurrentWorkspace, false);
            TextDocumentTabItem tab = null;
            // Resources that are not GMScript are ignored, and only the tab opened last is kept,
            // so a search result moves the cursor in that tab alone.
            foreach (GMScript script in _resources.OfType<GMScript>())
                tab = window.OpenDocumentTab(script, null, script.GetFullScriptPath()) as TextDocumentTabItem;
            IDE.WindowManager.SetFocus(window);
            if (_from is SearchReplace.Result result)
                tab?.GetDocument()?.GotoPositionInEditor(result.matched, result.lineNum, result.charNum);
        }

        /// <summary>v1 Driver callback</summary>
        private static bool SaveCodeFile1(string _filename, bool _bDeleteIfEmpty, bool _bForceSave)
        {
            // Returns true only when a write or delete ran without an exception. No open document,
            // or an unmodified one saved without force, returns false.
            bool bSaved = false;

            if (!string.IsNullOrEmpty(_filename))
            {
                // The document is looked up by the name as given, before macro expansion, while
                // the file is written under the expanded path.
                Document doc = TheCodeEditor.GetDocument(_filename);
                // (written under its full path: an instance's is given as ${project_dir}/...)
                _filename = MacroExpansion.Expand(_filename);
                if (doc != null)
                {
                    if (doc.Modified || _bForceSave)
                    {
                        string contents = doc.GetText();
                        try
                        {
                            // With the delete flag set, an empty document deletes its file instead
                            // of writing an empty one; otherwise the folder is created before the
                            // write.
                            if (_bDeleteIfEmpty && string.IsNullOrEmpty(contents))
                            {
                                FileIO.DeleteFile(_filename);
                            }
                            else
                            {
                                FileIO.CreateFolder(RalvoVel.GetDirectoryName(_filename));
                                FileIO.WriteTextFile(_filename, contents);
                            }
                            bSaved = true;
                            // On the main thread the Modified property is cleared directly.
                            // Elsewhere only the flag is set, and the change notification is
                            // raised once on the next WindowManager.OnProcess tick.
                            if (IDE.IsMainThread)
                            {
                                doc.Modified = false;
                            }
                            else
                            {
                                doc.SetModified(false);
                                WindowManager.OnProcess.DoOnce(_dt => doc.ThrowModifiedChange());
                            }
                        }
                        catch (System.Exception e)
                        {
                            Log.WriteLine(eLog.Critical, "SaveCodeFile:{0} exception:{1}", _filename, e.Message);
                        }
                    }
                }
            }

            return bSaved;
        }

        /// <summary>v1 Driver callback</summary>
        private static bool SaveDnDFile1(string _filename, bool _bdeleteifempty)
        {
            // The reference is found by the name as given, or else by its expanded form; with
            // neither, nothing is written and false is returned.
            DocumentRef objDocRef = DocumentRef.Get(_filename) ?? DocumentRef.Get(MacroExpansion.Expand(_filename));
            if (objDocRef == null)
            {
                return false;
            }

            // The document's own content is added to the pending save requests, so one loop writes
            // it together with them; entries whose value is not a string are skipped.
            IDictionary<string, object> saveRequests = DnDManager.GetSaveRequests(_filename);
            string content = objDocRef.DocumentContent;
            saveRequests.Add(_filename, content);

            bool bAllWritten = true;
            foreach (KeyValuePair<string, object> kvp in saveRequests)
            {
                try
                {
                    if (kvp.Value is string text)
                    {
                        string path = kvp.Key;
                        FileIO.CreateFolder(RalvoVel.GetDirectoryName(path));
                        FileIO.WriteTextFile(path, text);
                    }
                }
                catch (Exception exception)
                {
                    Console.WriteLine(exception.ToString());
                    bAllWritten = false;
                }
            }

            // The document is marked unmodified only when all of the writes succeeded.
            if (!bAllWritten)
            {
                return false;
            }
            objDocRef.ClearModified();
            return true;
        }

        static private void InitOptions()
        {
            // Both option sets get the same reduced features: no completion, colour coding,
            // context menu, block comments, column selection, auto-indent, match highlighting or
            // overwrite mode, and 32 undo steps.
            CodeEditorOptions[] optionsArray = new CodeEditorOptions[] { new CodeEditorOptions(), new CodeEditorOptions() };
            foreach (CodeEditorOptions options in optionsArray)
            {
                options.MaxLineCount = 1;
                options.AllowBlockComment = false;
                options.AllowColumnSelection = false;
                options.AutoIndent = false;
                options.EnableCodeCompletion = false;
                options.EnableColourCoding = false;
                options.EnableContextMenu = false;
                options.UndoStackSize = 32;
                options.HighlightMatches = false;
                options.HighlightSymbolPairs = false;
                options.AllowOverwriteMode = false;
            }

            TextBoxEditorOptions = optionsArray[0];

            // Only the multi-line set changes after the loop: MaxLineCount 0 instead of 1.
            optionsArray[1].MaxLineCount = 0;
            MultiLineTextBoxEditorOptions = optionsArray[1];
        }

        /// <summary>
        /// Prefix test: "cloud.Text Editors.Code Editor.Colours" matches the namespace "cloud.Text
        /// Editors.Code Editor". An empty change list returns false.
        /// </summary>
        private static bool NamespaceSettingsChanged(List<string> _changed, string _searchNamespace)
        {
            foreach (string str in _changed)
            {
                if (str.StartsWith(_searchNamespace))
                {
                    return true;
                }
            }

            return false;
        }

        private static void OnPreferencesChanged(List<string> _changed)
        {
            if (NamespaceSettingsChanged(_changed, "cloud.Text Editors.Code Editor")
                || NamespaceSettingsChanged(_changed, "cloud.Text Editors.Debug.Dialogue Editor"))
            {
                // If code editor preferences update, reload settings in case any relevant settings used
                // by the editor have changed.
                ReloadSettings();
            }

            // The Code Editor 2 switch is matched exactly, and it rebuilds the command and driver
            // setup through RefreshIDEIntegration.
            if (_changed.Any(x => x == "cloud.Code Editor 2.Enabled"))
            {
                RefreshIDEIntegration();
            }
        }

        /// <summary>
        /// Reload all settings the code editor uses. Editor will apply any changes to all open documents.
        /// </summary>
        private static void ReloadSettings()
        {
            // Updates the existing settings objects rather than replacing them; it needs
            // InitSettings to have run, which the OnLoaded handler ensures before calling it.
            m_defaultEditorSettings.InitFromPreferences(PreferencesManager.Get<CodeEditorSettings>());
            m_dialogEditorSettings.InitFromPreferences(PreferencesManager.Get<DialogCodeEditorPrefs>());

            // Preferences have been changed; now let the code editor know about it.
            m_codeEditor.PreferencesChanged();
            
            // Re-render open text editor panels.
            List<DocumentTabItem> openTabs = DocumentTabItem.FindAllDocumentTabs((_tab) => _tab.TabControlGadget != null && _tab.TabControlGadget.ActiveTab == _tab).ToList();
            // Only the active tab of each tab control is marked for render and layout; hidden tabs
            // are not touched here.
            foreach (DocumentTabItem tab in openTabs)
            {
                if (tab.TabPanel is TextEditorPanel textEditorPanel)
                {
                    textEditorPanel.RequireRender = true;
                    textEditorPanel.DirtyLayout();
                }
            }
        }

        /// <summary>
        /// Returns null when the document is not open; otherwise it adds a new view to that
        /// document.
        /// </summary>
        public static DocumentView RequestDocumentView(string _document, bool _allowCodeFolding = true)
        {
            Document doc = m_codeEditor.GetDocument(_document);
            if (doc == null)
            {
                return null;
            }

            return m_codeEditor.AddDocumentView(doc, null, _allowCodeFolding);
        }

        public static IReadOnlyList<DocumentView> GetDocumentViews(string _document)
        {
            Document doc = m_codeEditor.GetDocument(_document);
            // Null when no open document matches the name.
            return doc?.Views;
        }

        public static IReadOnlyList<DocumentView> GetDocumentViews(ResourceBase _docId, eDocumentType _type = eDocumentType.None)
        {
            IReadOnlyList<DocumentView> viewList = null;
            // Vertex and fragment shader documents are found by the shader's vertex or fragment
            // file path, and an empty path yields null. Every other type is looked up by the
            // resource itself.
            if (_type == eDocumentType.VertexShader || _type == eDocumentType.FragmentShader)
            {
                string docFile = null;
                if (_type == eDocumentType.VertexShader)
                {
                    docFile = (_docId as GMShader).GetFullVertexPath();
                }
                else
                {
                    docFile = (_docId as GMShader).GetFullFragmentPath();
                }
                if (!string.IsNullOrEmpty(docFile))
                {
                    viewList = GetDocumentViews(docFile);
                }
            }
            else
            {
                Document doc = m_codeEditor.GetDocument(_docId);
                if (doc != null)
                {
                    viewList = doc.Views;
                }
            }
            return viewList;
        }

        /// <summary>
        /// Update document id (used by renaming functions)
        /// </summary>
        public static void UpdateDocument(string _oldFileName, string _newFileName, string _filecontents = "")
        {
            // Passes the rename to the editor, with the optional new contents, which default to
            // "".
            m_codeEditor.UpdateDocumentPath(_oldFileName, _newFileName, _filecontents);
        }

        public static FendaRen.Document FindDocument(string _document)
        {
            return m_codeEditor.GetDocument(_document);
        }

        public static DocumentView RequestDocumentView(string _document, ResourceBase _resource, ResourceBase _subresource, string _contents, FendaRen.IDocumentSettings _settings, bool _readonly, bool _allowCodeFolding = true)
        {
            // Only shaders get an explicit definition, chosen by shader type; every other resource
            // passes null. The new view's ReadOnly flag is set from _readonly before it is
            // returned.
            GMShader shader = _resource as GMShader;
            FendaRen.Config.CodeDefinition codedef = shader != null ? GetShaderCodeDef(shader.type) : null;

            FendaRen.Document doc = m_codeEditor.AddDocument(_document, _resource, _subresource, _contents, _settings, codedef);
            FendaRen.DocumentView docview = m_codeEditor.AddDocumentView(doc, null, _allowCodeFolding);
            docview.ReadOnly = _readonly;
            return docview;
        }

        internal static void UpdateShaderCodeDefinition(GMShader _shader, string _documentFile)
        {
            if (_shader != null)
            {
                CodeDefinition defn = GetShaderCodeDef(_shader.type);
                Document doc = m_codeEditor.GetDocument(_documentFile);
                // The definition is replaced only when both the shader type maps to a definition
                // and the document is open.
                if (doc != null && defn != null)
                {
                    doc.CodeDef = defn;
                }
            }
        }

        internal static CodeDefinition GetShaderCodeDef(eShaderType _shaderType)
        {
            // PSSL returns null until LoadRuntimeFNames finds non-empty snames, and unlisted
            // shader types also return null.
            switch (_shaderType)
            {
                case eShaderType.GLSLES:
                    return m_glslesDef;

                case eShaderType.GLSL:
                    return m_glslDef;

                case eShaderType.HLSL11:
                    return m_hlslDef;

                case eShaderType.PSSL:
                    return m_psslDef;

                default:
                    return null;
            }
        }

        public static bool UnregisterViewer(FendaRen.DocumentView _view, IDocumentViewer _viewer)
        {
            // The view is always removed, and true is returned whatever the viewer argument.
            m_codeEditor.RemoveDocumentView(_view);
            return true;
        }

        public static void ProcessInput(FendaRen.DocumentView _documentView, FendaRen.Input.InputState _input)
        {
            // The view is made active first because the editor applies input and completion to its
            // ActiveView.
            m_codeEditor.ActiveView = _documentView;
            m_codeEditor.ProcessInput(_input);
        }

        public static bool IsKeyEventConsumed(KeyPressEvent _keyEvent)
        {
            // Escape is never reported as consumed. Any other key counts as consumed when
            // GetKeymapCommand returns something other than Invalid, which may already have run a
            // Shortcut as a side effect.
            if (Key.Escape == _keyEvent.KeyCode)
            {
                return false;
            }

            if (m_singleton.GetKeymapCommand(_keyEvent) != eCommand.Invalid)
            {
                return true;
            }

            return false;
        }

        public static void SetInputSource(IDocumentViewer _gadget, DocumentView _targetView)
        {
            // The helper records the new source first; focus listeners are then told only about
            // TextEditorPanel gadgets.
            m_inputHelper.SetInputSource(_gadget, _targetView);
            if (_gadget is TextEditorPanel && OnTextEditorFocus.HasListeners)
            {
                // Notify any 'text editor focus' listeners.
                OnTextEditorFocus.Throw((TextEditorPanel)_gadget);
            }
        }

        public static void SetInputSource(GUIBase _gadget, IDocumentViewer _viewer, DocumentView _targetView)
        {
            m_inputHelper.SetInputSource( _gadget, _viewer, _targetView);
        }

        public static GUIBase GetInputSource()
        {
            return m_inputHelper?.InputGadget;
        }

        public static void SelectCodeCompletion(FendaRen.DocumentView _documentView, int _index, bool _apply)
        {
            m_codeEditor.ActiveView = _documentView;
            m_codeEditor.SelectCodeCompletion(_index, _apply);
        }

        public static bool IsSnippetMenuOpen()
        {
            // True whenever the current context menu's RequestDisabled flag is false.
            return m_codeEditorContextMenu.RequestDisabled == false;
        }

        protected static void OnContextMenuRequested(FendaRen.DocumentView _docView, int _dispX, int _line, FendaRen.ContextMenuData _menuData)
        {
            // The active gadget is recorded and the menu built in every case, but it is shown only
            // when that gadget is a document viewer. The position is the clip rect origin plus the
            // converted cursor offset, e.g. rect (100, 50) with offset (40, 16) gives (140, 66).
            GUIBase activeGadget = IDE.WindowManager.ActiveGadget;
            m_contextMenuActivatingGadget = activeGadget;
            BuildContextMenu(_menuData);

            if (activeGadget is IDocumentViewer viewer)
            {
                int dispCol, dispLine;
                viewer.CursorPosToClipPos(_dispX, _line, out dispCol, out dispLine);

                rect rect = activeGadget.AbsoluteClipRect;
                m_contextMenuDisplayPos = new ipoint(rect.x + dispCol, rect.y + dispLine);
                m_codeEditorContextMenu.ActivateMenuAtDesktopPos(m_contextMenuDisplayPos.x, m_contextMenuDisplayPos.y, m_contextMenuActivatingGadget, false, IDE.WindowManager.FindContainingDesktop(activeGadget));
            }
        }

        public static void AddContextMenuEntry(ContextMenu _menu, FendaRen.ContextMenuItem _item, bool _codeEditor = true)
        {
            // A disabled item with a submenu is left out with its whole submenu; an enabled one is
            // filled recursively with the same flag.
            if (_item.SubMenu != null)
            {
                if (!_item.Disabled)
                {
                    ContextMenu submenu = _item.Localised
                        ? _menu.AddLocalisedSubMenu(_item.Description)
                        : _menu.AddSubMenu(_item.Description);

                    foreach (var submenuitem in _item.SubMenu.MenuEntries)
                    {
                        AddContextMenuEntry(submenu, submenuitem, _codeEditor);
                    }
                }
            }
            else if (_item.IsEmpty())
            {
                _menu.AddSeparator();
            }
            else
            {
                string iconfile = null;
                if (_item.IconFile != null)
                {
                    iconfile = DefaultIconDirectory + _item.IconFile;
                }

                MenuEntry me = null;
                // Logs an error when an item has no hotkey name, yet the entry is still added.
                if (String.IsNullOrEmpty(_item.HotKeyName))
                {
                    Log.WriteLine(eLog.Critical, $"Error creating hotkey {_item.HotKeyName} for menu item{_item.Description} - hotkey could not be found");
                }

                if (_item.Localised)
                {
                    // Choosing the entry calls SelectContextMenuItem with this item and the same
                    // code-editor flag, whichever description form is used.
                    me = _menu.AddLocalisedEntry(_item.Description, iconfile, _item.HotKeyName, () => { SelectContextMenuItem(_item, _codeEditor); });
                }
                else
                {
                    me = _menu.AddEntry(_item.Description, iconfile, _item.HotKeyName,
                        () => { SelectContextMenuItem(_item, _codeEditor); }
                    );
                }

                if (me != null)
                {
                    if (_item.Disabled)
                    {
                        // Disabled items stay visible but are marked inactive.
                        me.Active = false;
                    }
                }

                if (_item.HotKeyName != null && me != null)
                {
                    if(TheCodeEditor?.ActiveView?.Viewer is GUIBase gui)
                    {
                        // The shortcut is bound to the active view's viewer gadget and is
                        // registered only while this menu is active, then unregistered when it
                        // deactivates.
                        GadgetShortcut shortcut = new GadgetShortcut(_item.HotKeyName, () => me.ClickButton(), gui);

                        _menu.OnActiveStateChange.DoEveryTime(state => {
                        if (state)
                            KeyboardShortcutManager.RegisterShortcut(shortcut);
                        else
                            KeyboardShortcutManager.UnregisterShortcut(shortcut);
                        });
                    }
                }
            }
        }

        private static void SelectContextMenuItem(FendaRen.ContextMenuItem _item, bool _codeEditor)
        {
            // The editor acts on the item first; focus goes back to the recorded gadget only for
            // code-editor menus, and the record is then cleared.
            m_codeEditor.SelectContextMenuItem(_item);
            if (_codeEditor && m_contextMenuActivatingGadget != null)
            {
                IDE.WindowManager.SetActiveGadget(m_contextMenuActivatingGadget);
                m_contextMenuActivatingGadget = null;
            }
        }

        private static void BuildContextMenu(FendaRen.ContextMenuData _info)
        {
            // The previous menu is destroyed before a fresh one replaces it, and the key map is
            // reset on every build.
            m_codeEditorContextMenu.Destroy();
            ContextMenu menu = new ContextMenu();

            m_CodeEditorContextMenuKeyMap = new Dictionary<Key, FendaRen.ContextMenuItem>();

            foreach (ContextMenuItem item in _info.MenuEntries)
            {
                AddContextMenuEntry(menu, item);
            }

            m_codeEditorContextMenu = menu;
        }

        internal static void ShowContextMenu(float _mousex, float _mousey, FendaRen.DocumentView _docView, GUIBase _srcGadget)
        {
            // The menu is built from the editor's entries for this view, and the source gadget is
            // recorded for focus return.
            FendaRen.ContextMenuData info = m_codeEditor.GetContextMenu(_docView);

            m_contextMenuActivatingGadget = _srcGadget;
            BuildContextMenu(info);

            if (_srcGadget.GetParentWindow() is DocumentWindow window)
            {
                // Add 'tab' menu items, if the document is open in a tab
                GUIBase parent = _srcGadget.parent;
                while (parent is not TabControl && parent != window)
                {
                    parent = parent.parent;
                }

                if (parent is TabControl tab && tab.ActiveTab.TabPanel == _srcGadget)
                {
                    if (tab.ActiveTab is DocumentTabItem docTab)
                    {
                        docTab.AddMenuOptions(m_codeEditorContextMenu);
                    }
                }
                window.AddMenuOptions(m_codeEditorContextMenu);
            }
            if (_srcGadget is TextEditorPanel panel)
            {
                panel.AddMenuOptions(m_codeEditorContextMenu);
            }

            // Here the menu appears at the mouse position rather than at a cursor-derived one.
            m_contextMenuDisplayPos = new ipoint(_mousex, _mousey);
            m_codeEditorContextMenu.ActivateMenuAtDesktopPos(m_contextMenuDisplayPos.x, m_contextMenuDisplayPos.y, m_contextMenuActivatingGadget, false);
        }

        private static IReadOnlyList<(string snippetText, Hotkey hotkey)> UnmapUserSnippets(string userSnippets)
        {
            // The result pairs each snippet's text with its hotkey. A line without ':' is logged
            // and dropped, which includes empty lines. A line whose text before the colon has no
            // '-', or whose prefix before the '-' is not a single character, is kept unchanged and
            // gets a hotkey with no old binding.
            var hotkeys = new List<(string snippetText, Hotkey hotkey)>();
            // e.g.:
            //  a: #l# = 
            //alt-a : #l# = 
            foreach (string snippet in userSnippets.Split("\n"))
            {
                int colonIndex = snippet.IndexOf(':');
                if (colonIndex == -1)
                {
                    Log.WriteLine(eLog.Critical, $"Error parsing user snippet '{snippet}' - no ':' found");
                }
                else
                {
                    // [spaces]-[char] or [nothing]
                    var dashIndex = snippet.Substring(0, colonIndex).IndexOf('-');
                    if (dashIndex == -1)
                    {
                        hotkeys.Add((snippet, CreateHotkeyFromSnippet(snippet, null)));
                    }
                    else
                    {
                        var modifierKeyString = snippet.Substring(0, dashIndex).Trim();
                        if (modifierKeyString.Length != 1)
                        {
                            hotkeys.Add((snippet, CreateHotkeyFromSnippet(snippet, null)));
                        }
                        else
                        {
                            var parseResult = char.TryParse(modifierKeyString, out char modifierKey);
                            if (!parseResult)
                            {
                                hotkeys.Add((snippet, CreateHotkeyFromSnippet(snippet, null)));
                            }
                            else
                            {
                                // Skipping one character past the dash drops the dash itself: in
                                // "m- for: body" the dash is at index 1, so the slice starts at
                                // index 2 and TrimStart gives "for: body".
                                const int offset = 1;
                                var       snippetSlice = offset + dashIndex;
                                var       strippedSnippet = snippet[snippetSlice..].TrimStart();
                                var       newHotkey = CreateHotkeyFromSnippet(strippedSnippet, modifierKey);
                                hotkeys.Add((strippedSnippet, newHotkey));
                            }
                        }
                    }
                }
            }
            return hotkeys;
        }

        private static Hotkey CreateHotkeyFromSnippet(string snippet, char? oldBinding)
        {
            /// <summary>
            /// Converts old multi-key snippet hotkey bindings to the new single <see cref="Key"/>
            /// format.
            ///  * If <paramref name="oldBinding"/> consists of a single digit, then it appends
            ///    "Number" to it, since numeral keys are prefixed with "Number" in <see cref="Key"/>.
            ///  * Once the <paramref name="oldBinding"/> is in the correct format, try to parse it
            ///    into a <see cref="Key"/>.
            /// </summary>
            /// <param name="oldBinding">
            /// The <see cref="char"/> representation of the snippet e.g. 'm' or 'J'.
            /// </param>
            Key? ConvertOldBindingToHotkeyKey(char oldBinding)
            {
                string bindingStr = oldBinding.ToString();
                if (char.IsDigit(oldBinding))
                {
                    bindingStr = "Number" + oldBinding;
                }

                if (!Enum.TryParse(bindingStr, out Key k))
                {
                    Log.WriteLine(eLog.Critical, $"Error creating hotkey from snippet {snippet}- " +
                                                  $"could not parse a {nameof(Key)} from {bindingStr}");
                    return null;
                }
                return k;
            }

            // Without a ':' there is no name, so null is returned. Otherwise the name wraps the
            // text before the colon, e.g. "for: body" gives "Insert for Snippet".
            int colonIndex = snippet.IndexOf(':');
            if (colonIndex == -1)
            {
                Log.WriteLine(eLog.Critical, "Error creating hotkey from snippet '" + snippet + "' - no ':' found");
                return null;
            }

            var hotkeyName = $"Insert {snippet.Substring(0, colonIndex)} Snippet";

            Hotkey existingHotkey = KeyboardShortcutManager.GetHotkeyByName(hotkeyName);

            // A combo is built only when an old binding was given and parses as a Key. For
            // example, '5' is tried as "Number5", and the combo carries no modifiers.
            Key? hotkeyKey =
                oldBinding.HasValue ? ConvertOldBindingToHotkeyKey(oldBinding.Value) : null;
            HotkeyCombo newCombo = hotkeyKey.HasValue ? new HotkeyCombo(hotkeyKey.Value, KeyModifiers.None) : null;

            // Existing hotkey.
            if (existingHotkey != null)
            {
                // Override binding, if old format.
                if (newCombo != null)
                    KeyboardShortcutManager.RemapHotkey(existingHotkey, newCombo);

                return existingHotkey;
            }

            // New hotkey
            var h = new Hotkey(hotkeyName, null, new List<HotkeyCombo>());
            if (newCombo != null)
            {
                KeyboardShortcutManager.RemapHotkey(h, newCombo);
            }

            return h;
        }

        public LineDisplayMetrics CalculateLineDisplayMetrics(string _text, ColourSpan[] _cspans, FendaRen.Document _doc)
        {
            // Tab width is the space width times the tab size, truncated to an int; for example, 8
            // times 4 gives 32. The line measurement itself is done by TextRenderer.
            ITextStyleConfig sc = _doc.Settings.StyleConfig;
            int tabWidth = (int)(sc.SpaceWidth * _doc.Options.TabSize);
            LineDisplayMetrics lm = TextRenderer.CalculateLineDisplayMetrics(_text, _cspans, tabWidth, sc);
            return lm;
        }

        public Type FindResourceType(string _candidateName)
        {
            // Returns a type only for a resource in the current project that is referenced by
            // name; with no project, or no such resource, it returns null.
            GMProject project = ProjectManager.Current;
            if (project != null)
            {
                ResourceBase res = project.FindResourceByName(_candidateName, null);
                if (res != null && res.ReferencedByName())
                {
                    return res.GetType();
                }
            }
            return null;
        }

        public IEnumerable<KeyValuePair<string, ResourceBase>> GetResourceNameList()
        {
            GMProject project = ProjectManager.Current;
            // Returns an empty list when no project is loaded, and otherwise only the resources
            // that are referenced by name.
            return project?.GetNamedResources().Where(_kvp => _kvp.Value?.ReferencedByName() == true)
                ?? new List<KeyValuePair<string, ResourceBase>>();
        }

        public int GetTabWidth(Document _doc)
        {
            // Same calculation as in CalculateLineDisplayMetrics.
            return (int)(_doc.Settings.StyleConfig.SpaceWidth * _doc.Options.TabSize);
        }

        public int GetSpaceWidth(Document _doc)
        {
            // The space width is truncated to an int.
            int spaceWidth = (int)_doc.Settings.StyleConfig.SpaceWidth;
            return spaceWidth;
        }

        public void SetSystemClipboardText(System.String _str)
        {
            SystemClipboard.SetText(_str);
        }

        public System.String GetSystemClipboardText()
        {
            return SystemClipboard.GetText();
        }

        public bool IsLayoutRestoring { get { return ms_bLayoutRestoring; } }
    }
}
