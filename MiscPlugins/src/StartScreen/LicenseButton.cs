/*
 * Shows a styled button whose label is a readable form of a license file's name and which opens
 * that file when clicked; setting LicensePath keeps the label in step.
 */
using System;

using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using SolbeTec.Controls;



using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
    public class LicenseButton : PointerButton
    {
        [CSS("license", "The path to the license file", eCSSMode.Style)]
        public string LicensePath
        {
            get { return m_licensePath; }
            set
            {
                // Assigning the same path again leaves the label untouched, and a null path gives
                // an empty label.
                if ( m_licensePath == value)
                    return;
                
                m_licensePath = value;

                Label = value == null ? "" : PrettyLicenseName(RalvoVel.GetFileNameWithoutExtension(value));
            }
        }

        private string m_licensePath;

        public LicenseButton()
        {
            StyleName = "sp_button_license";
            OnButtonClick.DoEveryTime(OpenLicenseFile);
        }

        private void OpenLicenseFile()
        {
            FileSystem.OpenFile(LicensePath);
        }

        /// <summary>
        /// Replaces each underscore with a space, e.g. "Open_Source_Notice" becomes "Open Source
        /// Notice".
        /// </summary>
        private static string PrettyLicenseName(string _license)
        {
            // underscores are not good for gui
            _license = _license.Replace('_', ' ');
            return _license;
        }
    }
}
