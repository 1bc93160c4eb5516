/*
 * A pointer-cursor button that takes its label from a license file path set through the "license"
 * style property and opens that file when clicked.
 */
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;

namespace SolbeTec.Plugins.CorePlugins.StartPage.Gadgets
{
    public class LicenseButton : PointerButton
    {
        private string m_licensePath;

        [CSS("license", "The path to the license file", eCSSMode.Normal)]
        public string LicensePath
        {
            get
            {
                return m_licensePath;
            }

            // Setting the same value does nothing; null gives an empty label, otherwise the
            // RalvoVel file name result with underscores shown as spaces.
            set
            {
                if (m_licensePath == value)
                {
                    return;
                }

                m_licensePath = value;

                Label = value == null ? "" : PrettyLicenseName(RalvoVel.GetFileNameWithoutExtension(value));
            }
        }

        public LicenseButton()
        {
            StyleName = "sp_button_license";

            OnButtonClick += OpenLicenseFile;
        }
        
        private void OpenLicenseFile()
        {
            FileSystem.OpenFile(LicensePath);
        }

        /// <summary>
        /// For example, "Apache_2_0" becomes "Apache 2 0".
        /// </summary>
        private static string PrettyLicenseName(string _license)
        {
            _license = _license.Replace('_', ' ');

            return _license;
        }
    }
}
