/*
 * Holds one machine-wide help preference, tagged with a Prefs attribute, that says whether help
 * opens in an external browser; it defaults to false.
 */
using SolbeTec.Core.Utils.Preferences;
using System.Windows.Forms;

namespace SolbeTec.Plugins.CorePlugins
{
    public class HelpPreferences
    {
        [Prefs("machine.General Settings.Help.UseExternalBrowser", "Use an external browser for help", "externalbrowserforhelp")]
        public bool UseExternalBrowser { get; set; }

        public HelpPreferences()
        {
            UseExternalBrowser = false;
        }
    }
}
