/*
 * Offers a texture page size choice for one target platform in settings and lets the user preview
 * the texture page the asset compiler builds at that size. Initialise reads the platform and the
 * offered sizes from the preference's parameters, along with the stored size.
 * TexturePage_LayoutCreated fills the combo box, shows the stored size and hooks the preview
 * button. A preview saves the project, raises OnForceSave and makes a randomly named temp folder.
 * It then runs the asset compiler for that platform and size into the folder, and opens both the
 * folder and texture_0.png.
 */
using System.Collections.Generic;
using System;
using Core.CoreOS.FileAPI;
using SolbeTec.User;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using System.Linq;
using static SolbeTec.Utils.Targets;
using static SolbeTec.Resources.ProjectInfo;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.texture_page_gadget, null)]
    public class TexturePageGadget : StackPanel, ISettingsGadget
    {
        private Preference m_pref;
        private ComboBox m_comboBox = null;
        private Button m_previewButton = null;
        private string m_platform;
        private List<string> m_availableSizes = null;
        private string m_currentSetting = null;


        /// <summary>
        /// Shared by all instances; each preview draws a new number to name its output folder, so
        /// repeated previews are unlikely to reuse a folder.
        /// </summary>
        private static System.Random mDestRandom = new System.Random();
        public ref WeakEventStruct<InputValueChanged> OnValueChanged
        {
            get => ref m_backing_OnValueChanged;
        }
        WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new();

        public ref WeakEventStruct<InputValueChanged> OnForceSave
        {
            get => ref m_backing_OnForceSave;
        }
        WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new();

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {

            StyleName = "settings_texture_page_panel";

            OnRender.DoEveryTime(RenderContent);
            OnLayoutCreated.DoOnce(TexturePage_LayoutCreated);
            // The parameters are an object array: element 0 is the platform name and every later
            // element is an offered size string.
            m_platform = ((object[])_pref.Attributes.parameters)[0].ToString();

            // First 0 index is the platform name - so we use Skip(1)
            m_availableSizes = new List<string>();

            foreach (object o in ((object[])_pref.Attributes.parameters).Skip(1))
            {
                string size = o.ToString();
                m_availableSizes.Add(size);
            }

            // Grab the Current setting value
            m_currentSetting = _pref.value.ToString();

            // The layout handler reads m_availableSizes and m_currentSetting, so both are already
            // filled before the layout is added.
            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("settings_layout_texture_page"));
            LayoutCreated();

            m_pref = _pref;
        }

        /// <summary>
        /// Callback when a new selection is made
        /// </summary>
        private void SelectionChanged(string _selection)
        {
            // Set our setting and send off OnValueChanged event
            m_currentSetting = _selection;
            // The event is thrown only when something listens.
            if (OnValueChanged.HasListeners)
                OnValueChanged.Throw(_selection);
        }

        /// <summary>
        /// Callback for when the Layout is complete
        /// </summary>
        private void TexturePage_LayoutCreated()
        {
            m_comboBox = this.FindGadget<ComboBox>("setting_value");

            // Process the list of "available" sizes - these are formatted strings
            foreach (string asize in m_availableSizes)
            {
                Label itemLabel = new Label(asize);

                m_comboBox.AddItem(itemLabel);
            }

            m_previewButton = this.FindGadget<Button>("preview_button");
            // PreviewClicked runs from the save callback; neither _success nor the exception is
            // checked, so the compile starts after any save attempt.
            m_previewButton.OnButtonClick.DoEveryTime(() =>
            {
                IDE.SaveProjectIncremental(
                    // callback afterwards to do the compile process
                    (_success, _serialiseException) => PreviewClicked());
            });

            // Set up the gadget Settings
            ApplySettings();

            // Setup the OnValueChanged after applying what we currently have
            m_comboBox.OnValueChanged.DoEveryTime(SelectionChanged);

            // Rebroadcast Mouse events to local variable
            RetranslateEventsToGadgets(m_comboBox, m_previewButton, /*actual label*/ this.FindGadget<Label>("setting_label"));
        }

        /// <summary>
        /// Maps a platform name, case-insensitively, to the machine name passed to the asset
        /// compiler with /m=. Most names map to themselves in lower case. "xboxone" becomes
        /// "xbone", "windowsuap" becomes "winUAP", "test" becomes the lower-cased actual test
        /// platform, and anything unmatched becomes "unknown". For example, "XboxOne" gives
        /// "xbone".
        /// </summary>
        internal static string GetAssetCompilerMachineString(string platform)
        {
            switch (platform.ToLower())
            {
                case "test":
                    {
                        return TargetManager.TestPlatform_Actual.ToLower();
                    }
                case "windows":
                    {
                        return "windows";
                    }
                case "android":
                    {
                        return "android";
                    }
                case "html5":
                    {
                        return "html5";
                    }
                case "ios":
                    {
                        return "ios";
                    }
                case "tvos":
                    {
                        return "tvos";
                    }
                case "linux":
                    {
                        return "linux";
                    }
                case "mac":
                    {
                        return "mac";
                    }
                case "ps4":
                    {
                        return "ps4";
                    }
                case "ps5":
                    {
                        return "ps5";
                    }
                case "xboxone":
                    {
                        return "xbone";
                    }
                case "xboxseriesxs":
                    {
                        return "xboxseriesxs";
                    }
                case "windowsuap":
                    {
                        return "winUAP";
                    }
                case "wasm":
                    {
                        return "wasm";
                    }
                case "tormevia":
                    {
                        return "tormevia";
                    }
                default:
                    {
                        return "unknown";
                    }
            }
        }

        private void PreviewClicked()
        {
            // Raised with the gadget's name before any compile work starts.
            if (OnForceSave.HasListeners)
                OnForceSave.Throw("TexturePageGadget");

            // Destination directory for the texture page.
            int uniqueness = mDestRandom.Next();
            // The folder sits under the temp directory and is named after the project followed by
            // the random number in hex; a draw of 255 gives a name ending in "_FF".
            string destdir = MacroExpansion.Expand(RalvoVel.Combine("${temp_directory}", "${project_name}_" + uniqueness.ToString("X")));

            // Named callback for "FileSystem.CreateDirectory".
            FileOpCompleteCallback findUnusedUniqueName_Callback = (object _result, object _userdata) =>
            {
                string platform = m_platform;

                // The compiler's machine name is derived from the platform. The /tgt= flag below
                // instead looks up TargetMask with the platform name exactly as stored.
                string machine = GetAssetCompilerMachineString(platform);

                string projectname = MacroExpansion.Expand("${project_full_filename}");

                // Output settings.
                string f = "texture_0.png";
                string basehome = MacroExpansion.Expand("${base_project}");
                // Only the part of the size string before the first 'x' is passed, so "1024x2048"
                // becomes "/tp=1024".
                string output_texturepage = "/tp=" + m_currentSetting.Split('x')[0];

                // RTP project path.
                string rtp = MacroExpansion.Expand("${runtimeLocation}");

                // Platflag
                string platflag = TargetMask.ContainsKey(platform) ? " /tgt=" + TargetMask[platform].ToString() : string.Empty;

                // Configure the cmd.
                string cmdline = " /c /zpex /zpuf=\"" + MacroExpansion.Expand("${user_directory}") + "\" /m=" + machine + platflag + " " + output_texturepage
                    + " /wt /o=\"" + destdir + "\" /baseproject=\"" + basehome + "\" /rtp=\"" + rtp + "\" \"" + projectname
                    + "\" /prefabs=\"" + ProjectInfo.PrefabCentralPaths.EnvironmentPackagesFolderPath + "\"";

                // The extra flag is appended only when SerialiserDeveloperLeniencyMode is set.
                if (SerialiserDeveloperLeniencyMode)
                {
                    cmdline += " /sdlm=true";
                }

                // ps4 and ps5 targets also pass their SDK folder, read from the machine
                // preferences.
                if (platform.ToLower() == "ps4")
                {
                    cmdline += " /ps4sdk=\"" + PreferencesManager.Get<string>("machine.Platform Settings.PS4.sdk_dir") + "\"";
                }
                else if (platform.ToLower() == "ps5")
                {
                    cmdline += " /ps5sdk=\"" + PreferencesManager.Get<string>("machine.Platform Settings.PS5.sdk_dir") + "\"";
                }

                // RunAsync below returns before the compile ends, so opening the results happens
                // in the completion handler.
                CmdProcess cmd = new CmdProcess(IDE.GetAssetCompilerEXEPath(), cmdline, eOutputStream.Output);

                // What we will do after a texture page has been compiled for preview
                CmdProcess.OnCmdCompletion doAfterTexturePageCompiled = (int _exitcode) =>
                {
                    // C:\User\Desktop\<project_name>\html5game
                    if ("html5" == machine)
                    {
                        // The html5 machine writes into an html5game subfolder and prefixes the
                        // image name with the project name, giving html5game/<project
                        // name>_texture_0.png inside the output folder.
                        destdir = RalvoVel.Combine(destdir, "html5game");

                        f = MacroExpansion.Expand("${project_name}") + "_" + f;
                    }

                    // Open the destintation directory with explorer.
                    FileSystem.OpenLocation(destdir);

                    // Open the png with the default program.
                    string filename = RalvoVel.Combine(destdir, f);

                    // The image is opened only if the file check reports OK. A missing file or a
                    // failed check opens nothing, but the folder has already been opened.
                    FileSystem.FileExists(
                        filename,
                        // Success case file exists.
                        (object _fileResult, object _userData) =>
                        {
                            if ((FileError)_fileResult == FileError.OK)
                            {
                                try
                                {

                                    FileSystem.OpenFile(filename);
                                }
                                catch (Exception e)
                                {
                                    // Open failures are logged as critical and not rethrown.
                                    Log.WriteLine(eLog.Critical, "Open Error: " + e.Message);
                                }
                            }
                        },
                        // Failure case does nothing.
                        (FileError _error, string _message, object _userData) => { }
                    );

                    // A nonzero exit code is logged after the open attempts, which run whatever
                    // the exit code.
                    if (_exitcode != 0)
                    {
                        Log.WriteLine(eLog.Critical, "Error '{0}' creating texture page preview", _exitcode);
                    }
                };

                // Register callback for when it's completed
                cmd.OnCompletion.DoEveryTime(doAfterTexturePageCompiled);

                // Run it.
                cmd.RunAsync();
            };

            // If directory exists it will fail/ignore so we don't handle the fail case.
            FileSystem.CreateDirectory(destdir, findUnusedUniqueName_Callback);
        } // End PreviewClicked


        /// <summary>
        /// Callback used to get current settings.
        /// </summary>
        public object GetSettings()
        {
            // Returns the size string last chosen, or the stored value until a choice is made.
            return m_currentSetting;
        }

        /// <summary>
        /// Set last used settings we have stored to our gadgets.
        /// </summary>
        private void ApplySettings()
        {
            // Matches the combo box to the stored size string.
            m_comboBox.ValueFromString(m_currentSetting);
        }

        /// <summary>
        /// Leaves the preference untouched; this class exposes the chosen size through GetSettings
        /// and OnValueChanged.
        /// </summary>
        public void UpdateValue(Preference _pref)
        {
        }
    }
}
