/*
 * Reacts to preferences being loaded and changed. It recomputes the frame-rate caps from the
 * maximum framerate and the power-saving percentages, switches the UI language, and on a skin
 * change either reloads the skin in place or writes skin.json and requests a restart. ReloadSkin
 * points the managers at the new skin directories, re-applies stored values to every live
 * GUIStyle, and after the next layout pass rewrites the code editor colour preferences.
 * Command-line parsing fills static fields and the requested runtime, falling back to a
 * matching.runtime file beside the entry assembly. Feature checks merge a macro-defined default
 * list with the current user's licence grants and denials.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.CompilerServices;
using Core;
using Core.CoreOS.FileAPI;
using Core.CoreOS.System;
using Licensing;
using Mono.Options;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Cursors;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Runtime;
using SolbeTec.TextEditor.Preferences;
using SolbeTec.User;
using Encoding = System.Text.Encoding;
using Language = SolbeTec.Core.Utils.Language;

namespace SolbeTec
{
    public static partial class IDE
    {
        public static void ReloadSkin(string skinPath)
        {
            // Needs to be set first because Cursor and styles will use it to load from disk
            DefaultMacros.UpdateSkinPath(skinPath);
            CursorManager.UpdateDirectories();
            StyleManager.UpdateDirectories();
            WindowManager.ReloadSkinFiles();

            // Iterates a ToList snapshot because dead entries are removed from CreatedStyles
            // inside the loop, and changing a dictionary while enumerating it directly throws.
            foreach (KeyValuePair<int, WeakReference<GUIStyle>> assignableFrom in GUIStyle.CreatedStyles.ToList())
            {
                int key = assignableFrom.Key;
                // A live style is passed back through StyleManager.Set with its own stored values,
                // now resolved against the updated directories; a style with null StyleValues is
                // left untouched.
                if (assignableFrom.Value.TryGetTarget(out GUIStyle target))
                {
                    if (target.StyleValues != null)
                    {
                        List<StyleManager.StyleValue> styleValues = target.StyleValues.Values.ToList();
                        StyleManager.Set(target, styleValues);
                    }
                }
                else
                {
                    // A collected style leaves an empty weak reference behind, so its key is
                    // dropped to keep the registry from growing.
                    GUIStyle.CreatedStyles.Remove(key);
                }
            }
            
            // The reload event is raised only when something is listening for it.
            if(Skin.OnSkinReload.HasListeners)
            {
                Skin.OnSkinReload.Throw();
            }

            // Deferred to run once after the next layout. A fresh CodeEditorColours object is
            // written to both colour roots first, then each entry in CodeColourChanges is written
            // under its own child key, so those entries land after the whole-object write. The
            // batch is bracketed by UpdateBegin/UpdateEnd and then saved.
            SolbeTec.GUI.WindowManager.OnPostLayout.DoOnce(() =>
                {
                    CodeEditorColours cec = new CodeEditorColours();
                    Dictionary<string, object> colourevents = CodeEditorSettings.CodeColourChanges;

                    PreferencesManager.UpdateBegin();

                    PreferencesManager.Set<object>($"cloud.Text Editors.Code Editor.Colours", cec);
                    PreferencesManager.Set<object>($"cloud.Text Editors.Debug.Dialogue Editor.Colours", cec);

                    foreach (KeyValuePair<string, object> colourevent in colourevents)
                    {
                        PreferencesManager.Set<object>($"cloud.Text Editors.Code Editor.Colours.{colourevent.Key}", colourevent.Value);
                    }

                    PreferencesManager.UpdateEnd();
                    PreferencesManager.Save();
                }
            );
        }

        /// <summary>
        /// Sets IsOptedIntoBeta when the JSON object in _file has a beta_acceptance entry that
        /// parses as true. A missing file returns early. Unreadable JSON, a root that is not an
        /// object, or a value that is not a boolean is swallowed by the empty catch, leaving the
        /// flag as it was.
        /// </summary>
        private static void LoadBetaChannelSettings(string _file)
        {
            try
            {
                if (!File.Exists(_file))
                    return;

                Dictionary<string, object> settings = (Dictionary<string, object>)JsonHelper.DeserializeObject(File.ReadAllText(_file));
                foreach (KeyValuePair<string, object> kv in settings)
                {
                    // Stops at the first true acceptance; a false value keeps scanning and never
                    // clears the flag.
                    if (kv.Key == "beta_acceptance" && (bool.Parse(kv.Value.ToString())))
                    {
                        IsOptedIntoBeta = true;
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Handles each changed preference key in turn; one key can trigger several of the branches
        /// below.
        /// </summary>
        private static void IDE_PreferencesChanged(List<string> _changed)
        {
            foreach (string thePref in _changed)
            {
                // Contains matches the colour root anywhere in the key, and only child keys are
                // recorded; the bare root key is excluded.
                if (thePref.Contains("cloud.Text Editors.Code Editor.Colours") && thePref != "cloud.Text Editors.Code Editor.Colours")
                {
                    CodeEditorSettings.StoreSettingChange(thePref);
                }

                if (thePref == "machine.General Settings.Skin")
                {
                    string currentSkin = FileSystem.PlatformSafePath(MacroExpansion.Expand("${current_skin}"));
                    string skinPath = FileSystem.PlatformSafePath(MacroExpansion.Expand("${skin_path}"));
                    currentSkin.Replace(skinPath + RalvoVel.DirectorySeparatorChar, "");
                    string newSkin = PreferencesManager.Get<string>(thePref);

                    // NextSkin records the last skin acted on, so a repeated notification with the
                    // same value does nothing.
                    if (NextSkin != newSkin)
                    {
                        // Tries the built-in skin folder first, then the user skin folder. If
                        // neither holds a directory named newSkin, the method returns and skips
                        // any keys still left in _changed.
                        skinPath = "${skin_path}";
                        // see if the directory exists?
                        if (FileSystem.DirectoryExists(RalvoVel.Combine(skinPath, newSkin))
                                .wait() != FileError.OK)
                        {
                            skinPath = "${user_skin_path}";
                            if (FileSystem.DirectoryExists(RalvoVel.Combine(skinPath, newSkin))
                                    .wait() != FileError.OK)
                                return;
                        }

                        // Create the file
                        string strSkinJson = "{"
                                             + System.Environment.NewLine
                                             + "     \"skin\" : \"" + skinPath + "/" + newSkin + "\""
                                             + System.Environment.NewLine
                                             + "}";
                        // The path is written with its macro unexpanded, e.g.
                        // "${user_skin_path}/Dark".
                        FileSystem.WriteText("${system_directory}/skin.json", strSkinJson).wait();

                        var user = UserManager.GetCurrentUser();
                        // An in-place reload happens only for a licence with debug.internal while
                        // IsDevSkinReload is set, and the flag is cleared so it covers one change;
                        // in every other case a restart is requested.
                        if (user != null && user.License.HasFeatures("debug.internal") && IsDevSkinReload)
                        {
                            IsDevSkinReload = false;
                            ReloadSkin(RalvoVel.Combine(skinPath, newSkin));
                        }
                        else
                        {
                            Plugins.Command.execute("request_restart_ide", "skin_selection_change", null, null);
                        }
                        // Updated on both paths, so a restart request for this skin is not
                        // repeated.
                        NextSkin = newSkin;
                    }
                }

                // Change Max Frame Rate
                double theFPS = PreferencesManager.Get<int>("machine.General Settings.Maximum Framerate");
                // Each cap is the maximum framerate scaled by a percentage; e.g. a maximum of 60
                // with ACPower 50 gives FPS = 60 * (50 / 100.0) = 30. The 100.0 keeps the division
                // floating point, where 50 / 100 would give 0. Changing the maximum recomputes all
                // three caps; changing a percentage recomputes only its own.
                bool changedMaxFPS = thePref == "machine.General Settings.Maximum Framerate";
                if (changedMaxFPS || thePref == "machine.General Settings.Power Saving.ACPower")
                    FPS = theFPS * (PreferencesManager.Get<int>("machine.General Settings.Power Saving.ACPower") / 100.0);
                if (changedMaxFPS || thePref == "machine.General Settings.Power Saving.BatteryPower")
                    BatteryFPS = theFPS * (PreferencesManager.Get<int>("machine.General Settings.Power Saving.BatteryPower") / 100.0);
                if (changedMaxFPS || thePref == "machine.General Settings.Power Saving.OutOfFocus")
                    NotActiveFPS = theFPS * (PreferencesManager.Get<int>("machine.General Settings.Power Saving.OutOfFocus") / 100.0);

                // Change Language
                if (thePref == "machine.General Settings.Language")
                {
                    string language = PreferencesManager.Get<string>(thePref);
                    // Requiring charIndex > 0 means a value that starts with " / " is passed
                    // whole; e.g. "Deutsch / German" becomes "Deutsch".
                    var charIndex = language.IndexOf(" / ", StringComparison.Ordinal);
                    
                    // NOTE : This logic supports handing the language down as 'English' or 'English / English'
                    if (charIndex > 0)
                        language = language.Substring(0, charIndex);
                    Language.Select(language);
                }
            } // foreach thePref in _changed
        }

        /// <summary>
        /// Applies the same percentage scaling as the change handler, for all three caps at once.
        /// </summary>
        private static void IDE_PreferencesLoaded()
        {
            // Additional preferences checking
            double maxFPS = PreferencesManager.Get<int>("machine.General Settings.Maximum Framerate");
            FPS = maxFPS * (PreferencesManager.Get<int>("machine.General Settings.Power Saving.ACPower") / 100.0);
            BatteryFPS = maxFPS * (PreferencesManager.Get<int>("machine.General Settings.Power Saving.BatteryPower") / 100.0);
            NotActiveFPS = maxFPS * (PreferencesManager.Get<int>("machine.General Settings.Power Saving.OutOfFocus") / 100.0);

            // The Code Editor 2 preference is read when the ide_loaded action runs, not when it is
            // registered.
            Plugins.Command.add(new Action(()=> IsCodeEditor2Enabled = PreferencesManager.Get<bool>("cloud.Code Editor 2.Enabled")), "ide_loaded", "", "set CE2's enabled state", "function");
        }

        // Show help.
        static void ShowHelp(OptionSet _oset)
        {
            // Usage text is collected through a StringWriter into the builder and printed after
            // the writer is disposed.
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            using(StringWriter stringWriter = new StringWriter(b))
            {
                stringWriter.WriteLine("usage is :");
                // Shows the entry assembly's file name without its extension as the command name.
                stringWriter.WriteLine("\t{0}" + "   <options> [<filename>]+", RalvoVel.GetFileNameWithoutExtension(System.Reflection.Assembly.GetEntryAssembly().Location));
                _oset.WriteOptionDescriptions(stringWriter);
            }
            Console.WriteLine(b.ToString());
        }

        static void SetRuntimeToUse(string _r)
        {
            RuntimeEntry.RequestedRuntime = _r;
        }

        static void SetStartupLanguage(string _language)
        {
            ms_SetStartUpLanguage = _language;
        }

        /// <summary>
        /// Each option handler stores its value in static state; Parse returns the unrecognised
        /// arguments, such as file names, in their original order.
        /// </summary>
        static string[] ProcessCommandLineOptions(string[] _args)
        {
            OptionSet oset = new OptionSet();
            // Help prints usage but neither stops parsing nor exits.
            oset.Add("?|help",
                "display help usage",
                v =>
                {
                    ShowHelp(oset);
                });

            oset.Add("i=|installer=",
                "installer executable filename",
                r =>
                {
                    m_installerFilename = r;
                });

            oset.Add("icl=|installer_cmd_line=",
                "installer command line",
                r =>
                {
                    m_installerCmdLine = r;
                });

            // Naming a runtime explicitly also turns off runtime download and update.
            oset.Add("r=|runtime=",
                "set runtime to use, if not present it will be installed",
                r =>
                {
                    SetRuntimeToUse(r);
                    UserManagerService.SetSkipRuntimeDownload(true);
                    UserManagerService.SetSkipRuntimeUpdate(true);
                });

            oset.Add("l=|lang=",
                "set language to use, if not present will use currently selected one",
                r =>
                {
                    SetStartupLanguage( r );
                });

        oset.Add("restart",
                "IDE launched from restart",
                v =>
                {
                    m_didRestart = true;
                });

            oset.Add("minidump=",
                "Minidump format",
                v =>
                {
                });

            oset.Add("renderer=",
                "Force renderer",
                v =>
                {
                    SystemPlatform.ForceRenderer = v;
                });
            // A plain flag that takes no value.
            oset.Add("rendererdebugmode",
                "Debug renderer",
                v =>
                {
                    SystemPlatform.DebugRenderer = true;
                });

            oset.Add("relaunch",
                "IDE relaunched",
                v =>
                {
                    m_didRelaunch = true;
                } );

            List<string> remainingArgs = oset.Parse(_args);

            string matchingRuntimeFile = RalvoVel.Combine(RalvoVel.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "matching.runtime");
            // The file is consulted only while RequestedRuntime is still null or empty, so -r
            // takes precedence. Its contents are trimmed so that a trailing newline is not part of
            // the runtime name.
            if (String.IsNullOrEmpty(RuntimeEntry.RequestedRuntime))
            {
                if (File.Exists(matchingRuntimeFile))
                {
                    SetRuntimeToUse(File.ReadAllText(matchingRuntimeFile).Trim());
                }
            }

            return remainingArgs.ToArray();
        }

        public static string FormatWindowTitle(string _prefix)
        {
            // E.g. prefix "Project" gives "Project", then WINDOW_NAME_SEPARATOR, then the expanded
            // pretty program name.
            return $"{_prefix}{WINDOW_NAME_SEPARATOR}{MacroExpansion.Expand("${program_name_pretty}")}";
        }

        /// <summary>
        /// An empty or null _feature returns true only when enabledIfFlagIsNullOrEmpty is set.
        /// Otherwise a feature is enabled if it is a default or a licence-supported feature and is
        /// not licence-denied. Denials apply only when a current user with a licence exists.
        /// </summary>
        public static bool IsFeatureEnabled(string _feature, bool enabledIfFlagIsNullOrEmpty = false)
        {
            if (enabledIfFlagIsNullOrEmpty && string.IsNullOrEmpty(_feature))
                return true;
            
            if (DefaultFeaturesEnabled == null)
            {
                // Built once from the comma-separated feature_flags_enable macro with each name
                // trimmed; later calls reuse the cached dictionary.
                DefaultFeaturesEnabled = new Dictionary<string, string>();
                string[] defaultEnable = MacroExpansion.Expand("${feature_flags_enable}").Split(',', StringSplitOptions.None);
                foreach (var f in defaultEnable)
                {
                    string feature = f.Trim();
                    DefaultFeaturesEnabled.Add(feature, feature);
                }
            }

            bool isSupported = DefaultFeaturesEnabled.ContainsKey(_feature);
            if (UserManager != null && UserManager.GetCurrentUser() != null && UserManager.GetCurrentUser().License != null)
            {
                UserLicense license = UserManager.GetCurrentUser().License;
                // E.g. default "x" denied by the licence gives false; non-default "y" supported by
                // the licence gives true.
                isSupported = (isSupported || license.GetSupportedFeatures().ContainsKey(_feature)) && !license.GetDeniedFeatures().ContainsKey(_feature);
            }

            return isSupported;
        }

        public static bool IsBlockedByFeatureFlag(string _feature)
        {
            // Empty or null names are never blocked; any other name is blocked exactly when
            // IsFeatureEnabled returns false.
            return !string.IsNullOrEmpty(_feature) && !IsFeatureEnabled(_feature);
        }
    }
}
