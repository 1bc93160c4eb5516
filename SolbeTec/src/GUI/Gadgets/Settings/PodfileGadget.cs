/*
 * Settings gadget for a platform's Podfile. It loads the shared cocoapods layout, hooks the
 * layout's file button to SelectFile and makes its help button open a help page in the browser.
 * The platform comes from the preference's first parameter and names the subfolder used under both
 * options directories. SelectFile checks asynchronously whether the project's Podfile exists. If
 * it is missing, the default Podfile is copied in from the base options directory, and the
 * containing folder is opened only if the copy succeeds; if it already exists, the folder is
 * opened straight away.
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
    [SettingsGadget(ePrefType.podfile)]
    [DoNotObfuscateType]
    public class PodfileGadget : iOSPathButtonCombo
    {
        private string m_platform = "";

        public override void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            base.Initialise(_pref, _optionsResourceID);
            
            StyleName = "settings_podfile_stackpanel";
            
            // The parameter is cast with as, so a parameter that is not a string leaves m_platform
            // null.
            m_platform = _pref.Attributes.parameters[0] as string;
            
            // The buttons are looked up only after the layout is added and LayoutCreated runs; a
            // button that is missing is simply skipped.
            var instance = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("settings_layout_cocoapods"));
            AddLayout(instance);
            LayoutCreated();
            
            Button  podfile_button = FindGadget<Button>("podfile_button", true);
            if (podfile_button != null)
            {
                podfile_button.OnButtonClick += () =>
                                                {
                                                    SelectFile();
                                                };
            }
            
            Button  podfile_help_button = FindGadget<Button>("podfile_help_button", true);
            if (podfile_help_button != null)
            {
                podfile_help_button.OnButtonClick += () =>
                                                     {
                                                         IDE.OpenBrowser("https://help.yoyogames.com/hc/en-us/articles/360008958858");
                                                     };
            }
        }
        
        protected override void SelectFile()
        {
            // The same platform subfolder is used under ${base_options_dir} for the default copy,
            // so the two paths must stay in step.
            string options_podfile = RalvoVel.Combine("${options_dir}", m_platform, "Podfile");
            FileSystem.FileExists(options_podfile,
                                  (object _existsresult, object _existsdata) =>
                                  {
                                      // if the file doesn't exist, make a copy from default
                                      if ((FileError)_existsresult == FileError.FileNotFound)
                                      {
					                      GMProject project = m_optionsResourceID.project;
                                          // The watcher ignores the options resource around the
                                          // copy, and the unignore call runs whether or not the
                                          // copy succeeds.
                                          project.Watcher.IgnoreResource(m_optionsResourceID);
                                          // wait() blocks inside the callback until the copy
                                          // finishes; the folder is opened only when the result is
                                          // OK.
                                          if (FileSystem.CopyFile(RalvoVel.Combine("${base_options_dir}", m_platform, "Podfile"),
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
