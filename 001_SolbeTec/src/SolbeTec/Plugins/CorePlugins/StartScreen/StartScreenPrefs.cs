/*
 * Start screen preferences: whether the setup wizard is shown and how the recent projects list is
 * styled. Each setting is bound to a cloud preference key through its Prefs attribute. The
 * constructor gives the defaults: wizard shown, and a list style of List.
 */
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.User;

namespace SolbeTec.Plugins.CorePlugins.StartScreen
{
    public class StartScreenPrefs
    {
        public const string ShowSetupWizardPref = "cloud.Start Page.ShowSetupWizard";
        public const string RecentProjectsListStyle = "cloud.Start Page.RecentProjListStyle";

        [Prefs(ShowSetupWizardPref, "show start screen setup wizard", "startscreen_pref_showSetupWizard", ePrefType.boolean)]
        public bool ShowSetupWizard { get; set; }

        [Prefs(RecentProjectsListStyle, "recent projects list style", "startscreen_pref_recentProjListStyle", ePrefType.ListStyle)]
        public eListStyle RecentProjListStyle { get; set; }

        public StartScreenPrefs()
        {
            ShowSetupWizard = true;
            RecentProjListStyle = eListStyle.List;
        }


    }
}
