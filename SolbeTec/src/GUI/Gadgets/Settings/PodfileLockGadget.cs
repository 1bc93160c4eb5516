/*
 * Settings gadget for a platform's Podfile.lock, built on the same cocoapods layout as the Podfile
 * gadget. It restyles the layout's file button, wires that button to SelectFile and disables the
 * help button. The platform is read from the preference's first parameter and picks the subfolder
 * under the options directories. SelectFile checks asynchronously for the project's Podfile.lock.
 * If the file is missing, it copies the default from the base options directory while the watcher
 * ignores the options resource, and opens the folder only if the copy succeeds; otherwise it opens
 * the folder directly.
 */
using Core.CoreOS.FileAPI;
using Steamworks;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Layout;
using SolbeTec.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SmartAssembly.Attributes;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.podfile_lock)]
    [DoNotObfuscateType]
    public class PodfileLockGadget : iOSPathButtonCombo
    {
        private string m_platform = "";

        public override void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            base.Initialise(_pref, _optionsResourceID);
            
            StyleName = "settings_podfile_lock_stackpanel";
            
            // The parameter is read with an as cast, so a non-string value leaves m_platform null.
            m_platform = _pref.Attributes.parameters[0] as string;
            
            var instance = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("settings_layout_cocoapods"));
            AddLayout(instance);
            LayoutCreated();

            Button podfile_button = FindGadget<Button>("podfile_button", true);
            if (podfile_button != null)
            {
                // The file button is restyled so this lock-file gadget looks different from the
                // Podfile gadget that shares the layout.
                podfile_button.StyleName = "settings_podfile_lock_button";

                podfile_button.OnButtonClick += () =>
                                                {
                                                    SelectFile();
                                                };
            }

            Button podfile_help_button = FindGadget<Button>("podfile_help_button", true);
            if (podfile_help_button != null)
            {
                // The help button is disabled rather than wired, so it stays visible in the shared
                // layout but does nothing.
                podfile_help_button.RequestDisabled = true;
            }
        }
        
        protected override void SelectFile()
        {
            string options_podfile = RalvoVel.Combine("${options_dir}", m_platform, "Podfile.lock");
            FileSystem.FileExists(options_podfile,
                                  (object _existsresult, object _existsdata) =>
                                  {
                                      // if the file doesn't exist, make a copy from default
                                      if ((FileError)_existsresult == FileError.FileNotFound)
                                      {
					                      GMProject project = m_optionsResourceID.project;
                                          // Ignoring is paired with the unignore after the copy,
                                          // which runs whatever the copy result.
                                          project.Watcher.IgnoreResource(m_optionsResourceID);
                                          // The copy is awaited in place, and the folder opens
                                          // only on FileError.OK.
                                          if (FileSystem.CopyFile(RalvoVel.Combine("${base_options_dir}", m_platform, "Podfile.lock"),
                                                                  options_podfile).wait() == FileError.OK)
                                          {
                                            FileSystem.OpenLocation(RalvoVel.GetDirectoryName(options_podfile));
                                          }
                                          project.Watcher.UnignoreResource(m_optionsResourceID);
                                      }
                                      else
                                      {
                                          FileSystem.OpenLocation(RalvoVel.GetDirectoryName(options_podfile));
                                      }
                                  });
        }

        public void UpdateValue(Preference pref)
        {
        }
    }
}
