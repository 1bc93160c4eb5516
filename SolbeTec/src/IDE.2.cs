/*
 * Handles IDE start-up and preference reactions: reloading the skin, reading beta opt-in,
 * responding to changed preferences, parsing command-line options, formatting window titles and
 * checking feature flags. When the skin preference changes, IDE_PreferencesChanged writes
 * skin.json and then either calls ReloadSkin in place or asks for an IDE restart. ReloadSkin
 * re-applies the user's code colour overrides, which IDE_PreferencesChanged records through
 * CodeEditorSettings.StoreSettingChange. The frame-rate fields FPS, BatteryFPS and NotActiveFPS
 * are set as a percentage of the maximum framerate, first at load and then on each relevant
 * change. IsFeatureEnabled builds its default flag set lazily on first use and then combines it
 * with the current user's license.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using NDesk.Options;
using Core.CoreOS.System;
using SolbeTec.Common;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.FileAPI.Network;
using SolbeTec.GUI;
using SolbeTec.GUI.Cursors;
using SolbeTec.GUI.Graphics;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.TextEditor.Preferences;
using SolbeTec.Utils.IO;
using SolbeTec.Resources.Rooms;
using SolbeTec.Resources.Sprites;
using SolbeTec.Graphics;
using Core.UI.IDEComponents;
using SolbeTec.Audio;
using SolbeTec.Channel_Preferences;
using SolbeTec.Debugger;
using SolbeTec.Encryption;
using SolbeTec.Licensing;
using SolbeTec.Preferences;
using SolbeTec.Runtime;
using SolbeTec.TUF;
using SolbeTec.User;
using SolbeTec.Users;
using SolbeTec.Users.v1;
using SolbeTec.Users.v2;
using SolbeTec.Resources.Source;
using IxnoVia.Serialisation.Generated.Chain.V1;

namespace SolbeTec
{
    public static partial class IDE
    {
        public static void ReloadSkin(String skinPath)
        {
            // Update the skin path macros and the directory paths for the cursors and styles and sprite styles
            DefaultMacros.UpdateSkinPath(skinPath);
            // Cursor and style directories are refreshed after the macro update so they resolve
            // against the new skin path.
            CursorManager.UpdateDirectories();
            StyleManager.UpdateDirectories();
            
            // Reload the skin files
            WindowManager.ReloadSkinFiles();
        
            // Loop through the live styles and update them
            foreach (var pair in GUIStyle.CreatedStyles.ToList())
            {
                var styleID = pair.Key;
                // If the target of an entry can no longer be obtained, the style no longer exists,
                // so its key is dropped in the else branch.
                if (pair.Value.TryGetTarget(out var style))
                {
                    // Update the style values from the skin file
                    if (style.StyleValues != null)
                    {
                        var styleValues = style.StyleValues.Values.ToList();
                        // Re-sets each live style with its existing values so they are resolved
                        // again against the newly loaded skin files.
                        StyleManager.Set(style, styleValues, false);
                    }
                }
                else
                {
                    // The style is gone, so remove it from the live styles list
                    GUIStyle.CreatedStyles.Remove(styleID);
                }
            }
        
            // Fire the OnSkinReload event
            if (Skin.OnSkinReload.HasListeners)
            {
                Skin.OnSkinReload.Throw();
            }
    
            // Deferred until after the next layout pass. The colour preferences are first reset to
            // a fresh CodeEditorColours, and then each override recorded in CodeColourChanges is
            // written back on top, so user customisations survive the skin switch.
            WindowManager.OnPostLayout.DoOnce(()=>{
                var colours = new CodeEditorColours();
                var colourChanges = CodeEditorSettings.CodeColourChanges;
        
                // UpdateBegin and UpdateEnd bracket the batch of Set calls, and Save persists the
                // result once everything has been applied.
                PreferencesManager.UpdateBegin();
        
                // Reset the colours
                PreferencesManager.Set<object>("cloud.Text Editors.Code Editor.Colours", colours);
                PreferencesManager.Set<object>("cloud.Text Editors.Debug.Dialogue Editor.Colours", colours);
        
                foreach (var change in colourChanges)
                {
                    PreferencesManager.Set<object>($"cloud.Text Editors.Code Editor.Colours.{change.Key}", change.Value);
                }
        
                PreferencesManager.UpdateEnd();
                PreferencesManager.Save();
            });
        }
    
        private static void LoadBetaChannelSettings(string _file)
        {
            try
            {
                // A missing file leaves IsOptedIntoBeta unchanged.
                if (!File.Exists(_file))
                {
                    return;
                }
                
                var script = File.ReadAllText(_file);
        
                var dict = SolbeTec.Core.Utils.FileAPI.JsonHelper.DeserializeObject(script);
                // The cast throws if the JSON root is not an object, and bool.Parse throws on
                // non-boolean text. The empty catch swallows both, so a malformed file behaves
                // like an absent one. For example, {"beta_acceptance": true} sets the flag, while
                // "false" leaves it as it was; this method never sets it back to false.
                var fields = (Dictionary<string, object>)dict;
                foreach (var kv in fields)
                {
                    if (kv.Key == "beta_acceptance" && bool.Parse(kv.Value.ToString()))
                    {
                        IsOptedIntoBeta = true;
                        return;
                    }
                }
            }
            catch
            {
                // Something went wrong
            }
        }
    
        private static void IDE_PreferencesChanged(List<string> _changed)
        {
            foreach (var change in _changed)
            {
                // Update the code editor preference settings
                if (change.Contains("cloud.Text Editors.Code Editor.Colours") && change != "cloud.Text Editors.Code Editor.Colours")
                {
                    CodeEditorSettings.StoreSettingChange(change);
                }

                if (change == "machine.General Settings.Skin")
                {
                    var newSkin = PreferencesManager.Get<string>(change, false);
                    // Comparing against NextSkin stops repeated notifications for the same skin
                    // from rewriting skin.json and requesting a second restart.
                    if (NextSkin != newSkin)
                    {
                        string skinName = "${skin_path}";
                        // The built-in skin folder is checked first and the user skin folder
                        // second, and the macro of whichever folder holds the skin is kept in
                        // skinName.
                        if (FileSystem.DirectoryExists(Core.Utils.RalvoVel.Combine(skinName, newSkin)).wait() 
                            != global::Core.CoreOS.FileAPI.FileError.OK)
                        {
                            skinName = "${user_skin_path}";
                            if (FileSystem.DirectoryExists(Core.Utils.RalvoVel.Combine(skinName, newSkin)).wait()
                                != global::Core.CoreOS.FileAPI.FileError.OK)
                            {
                                // requested skin is not in user folder in %appdata% or the one in the IDE, so nothing to do here
                                return;
                            }
                        }
                        // The macro name is written unexpanded. For example, skinName
                        // "${skin_path}" and newSkin "MySkin" produce { "skin" :
                        // "${skin_path}/MySkin" }.
                        var skinCfg =
                            @"{" + Environment.NewLine + 
                            @"     ""skin"" : """+skinName+"/"+newSkin+ @"""" + Environment.NewLine + 
                            @"}";
                        FileSystem.WriteText("${system_directory}/skin.json", skinCfg, eFileMode.Create).wait();
                        // Writing that file and restarting is the best option to guarantee Buddies are started up using the right skin.
                        var user = UserManager.Get();
                        // An in-place reload happens only for a user entitled to "debug.internal"
                        // while IsDevSkinReload is set. The flag is cleared so that the next
                        // change goes through a restart again.
                        if (user != null
                            && user.License.isEntitledTo(new[] { "debug.internal" })
                            && IsDevSkinReload)
                        {
                            IsDevSkinReload = false;
                            var transitionalCfgPath = Core.Utils.RalvoVel.Combine(skinName, newSkin);
                            ReloadSkin(transitionalCfgPath);
                        }
                        else
                        {
                            Plugins.Command.execute("request_restart_ide", "skin_selection_change", null, null);
                        }
        
                        // NextSkin is updated on both branches, so the same skin name is not
                        // handled twice.
                        NextSkin = newSkin;
                    }
                }
                // The maximum framerate is read on every iteration, whichever key changed.
                double fps = PreferencesManager.Get<int>("machine.General Settings.Maximum Framerate");
                bool framerateChanged = change == "machine.General Settings.Maximum Framerate";
                if (framerateChanged || change == "machine.General Settings.Power Saving.ACPower")
                {
                    // The division by 100.0 keeps the percentage fractional, because 50 / 100 in
                    // integer arithmetic would give 0. For example, a maximum of 60 with ACPower
                    // at 50 gives FPS 30.
                    IDE.FPS = fps * (PreferencesManager.Get<int>("machine.General Settings.Power Saving.ACPower") / 100.0);
                }
                if (framerateChanged || change == "machine.General Settings.Power Saving.BatteryPower")
                {
                    IDE.BatteryFPS = fps * (PreferencesManager.Get<int>("machine.General Settings.Power Saving.BatteryPower") / 100.0);
                }
                if (framerateChanged || change == "machine.General Settings.Power Saving.OutOfFocus")
                {
                    IDE.NotActiveFPS = fps * (PreferencesManager.Get<int>("machine.General Settings.Power Saving.OutOfFocus") / 100.0);
                }
                if (change == "machine.General Settings.Language")
                {
                    var langname = PreferencesManager.Get<string>(change);
                    // Remove the suffix from the start-up language name
                    int endOfStartUpLanguage = langname.IndexOf(" / ", StringComparison.Ordinal);
                    if (endOfStartUpLanguage > 0)
                        langname = langname.Substring(0, endOfStartUpLanguage);
        
                    SolbeTec.Core.Utils.Language.Select(langname);
                }
            } 
        }
        private static void IDE_PreferencesLoaded()
        {
            // Applies the same formulas as IDE_PreferencesChanged, but to all three rates at once,
            // because nothing has been computed yet at load.
            double fps = PreferencesManager.Get<int>("machine.General Settings.Maximum Framerate");
            IDE.FPS = fps * (PreferencesManager.Get<int>("machine.General Settings.Power Saving.ACPower") / 100.0);
            IDE.BatteryFPS = fps * (PreferencesManager.Get<int>("machine.General Settings.Power Saving.BatteryPower") / 100.0);
            IDE.NotActiveFPS = fps * (PreferencesManager.Get<int>("machine.General Settings.Power Saving.OutOfFocus") / 100.0);
            
            // with OnLoadDependentPlugins getting removed, this is the first event this can be added to
            Plugins.Command.@add(() =>
            {
                IsCodeEditor2Enabled = PreferencesManager.Get<bool>("cloud.Code Editor 2.Enabled");
            }, "ide_loaded", "", "set CE2's enabled state", "function");
        }
    
        private static void ShowHelp(OptionSet _oset)
        {
            // build the whole thing and output it all in one go
            var builder = new StringBuilder();
            // The output is gathered in a StringBuilder so the usage text and every option
            // description go to the console in a single write.
            using (var stream = new StringWriter(builder))
            {
                stream.WriteLine("usage is :");
                // The executable's own file name is shown in the usage line.
                stream.WriteLine("\t{0}   <options> [<filename>]+",
                    RalvoVel.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location));
                _oset.WriteOptionDescriptions(stream);
            }
            Console.WriteLine(builder.ToString());
        }
    
        private static void SetRuntimeToUse(string _r)
        {
            RuntimeEntry.RequestedRuntime = _r;
        }
    
        private static void SetStartupLanguage(string _language)
        {
            ms_SetStartUpLanguage = _language;
        }
        
        private static String[] ProcessCommandLineOptions(String[] _args)
        {
            OptionSet options = new OptionSet();
            // Each handler stores its value in static state as the option is parsed. The "help"
            // option only prints usage and does not stop the parse.
            options.Add("?|help", "display help usage", v =>
                                                        {
                                                            ShowHelp(options);
                                                        });
            options.Add("i=|installer=", "installer executable filename", r => m_installerFilename = r);
            options.Add("icl=|installer_cmd_line=", "installer command line", r => m_installerCmdLine = r);
            // Requesting a runtime also forces a chain update and a proxy save on the user
            // manager.
            options.Add("r=|runtime=", "set runtime to use, if not present it will be installed", r =>
                                                                                                       {
                                                                                                           SetRuntimeToUse(r);
                                                                                                           UserManager.ForceChainUpdate(true);
                                                                                                           UserManager.ForceProxySave(true);
                                                                                                       });
            options.Add("l=|lang=", "set language to use, if not present will use currently selected one", r => SetStartupLanguage(r));
            options.Add("restart", "IDE launched from restart",  v => m_didRestart = true);
            options.Add("minidump=", "Minidump format", v =>
            {
            });
            options.Add("renderer=", "Force renderer", v => SystemPlatform.ForceRenderer = v);
            options.Add("rendererdebugmode", "Debug renderer", v => SystemPlatform.DebugRenderer = true);
            options.Add("relaunch", "IDE relaunched", v => m_didRelaunch = true);
            
            // OptionSet.Parse returns the arguments it did not consume, such as the file names,
            // and these are what the method returns.
            var args = options.Parse(_args);
            
            var matchingPath = Core.Utils.RalvoVel.Combine(Core.Utils.RalvoVel.GetDirectoryName(Assembly.GetEntryAssembly().Location), "matching.runtime");
            // The matching.runtime file next to the executable is consulted only when no runtime
            // was given with -r or --runtime.
            if (String.IsNullOrEmpty(SolbeTec.Runtime.RuntimeEntry.RequestedRuntime) && System.IO.File.Exists(matchingPath))
            {
                var matchingVersion = File.ReadAllText(matchingPath).Trim();
                // The trimmed contents are passed on even when empty, but MatchingRuntime is set
                // only for non-empty text. The Version constructor throws if the text is not a
                // valid version string.
                SetRuntimeToUse(matchingVersion);
                if (!String.IsNullOrEmpty(matchingVersion))
                {
                    MatchingRuntime = new Version(matchingVersion);
                }
            }
            return args.ToArray();
        }
    
        public static string FormatWindowTitle(string _prefix)
        {
            // The prefix comes first, then the separator, then the expanded program name.
            return String.Format("{0}{1}{2}", _prefix, WINDOW_NAME_SEPARATOR, MacroExpansion.Expand("${program_name_pretty}"));
        }
    
        /// <summary>
        /// This takes the FeatureFlag value to look up against the values specified in IDEFeatures; when
        /// enabledIfFlagIsNullOrEmpty is set, an empty FeatureFlag is always considered enabled
        /// </summary>
        /// <param name="_feature">The feature to check can be accessed</param>
        /// <param name="enabledIfFlagIsNullOrEmpty">Whether an empty FeatureFlag counts as enabled</param>
        /// <returns>True if is specified in IDEFeatures; false otherwise</returns>
        public static bool IsFeatureEnabled(string _feature, bool enabledIfFlagIsNullOrEmpty = false)
        {
            // With the flag set, an empty feature name counts as enabled without consulting any
            // flags or license.
            if (enabledIfFlagIsNullOrEmpty && string.IsNullOrEmpty(_feature))
            {
                return true;
            }
            
            // The defaults are parsed once from the comma-separated macro and cached. Each entry
            // is trimmed, and Dictionary.Add throws if the trimmed list contains the same flag
            // twice.
            if (DefaultFeaturesEnabled == null)
            {
                DefaultFeaturesEnabled = new Dictionary<string, string>();
                var splitFlags = MacroExpansion.Expand("${feature_flags_enable}").Split(',');
                foreach (var flag in splitFlags)
                {
                    var adjustedFlag = flag.Trim();
                    DefaultFeaturesEnabled.Add(adjustedFlag, adjustedFlag);
                }
            }
            bool isFlagSet = DefaultFeaturesEnabled.ContainsKey(_feature);
            
            // Without a user manager, user or license, only the defaults decide the result.
            if (UserManager != null)
            {
                var user = UserManager.Get();
                if (user != null && user.License != null)
                {
                    var license = user.License;
                    var availableFeatures = license.GetAvailableFeatures();
                    var blockedFeatures   = license.GetBlockedFeatures();
                    // A feature is enabled if it is on by default or granted by the license, and a
                    // block always wins. For example, a default flag that appears in the blocked
                    // features returns false.
                    isFlagSet = (isFlagSet || availableFeatures.ContainsKey(_feature))
                                        && !blockedFeatures.ContainsKey(_feature);
                }
            }

            return isFlagSet;
        }

        /// <summary>
        /// An empty name is never blocked; any other name is blocked exactly when IsFeatureEnabled
        /// returns false.
        /// </summary>
        public static bool IsBlockedByFeatureFlag(string _feature) => !string.IsNullOrEmpty(_feature) && !IsFeatureEnabled(_feature);
    }
}
