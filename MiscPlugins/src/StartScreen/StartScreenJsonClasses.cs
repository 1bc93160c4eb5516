/*
 * Holds the start screen's preferences and the shape of side panel entries. StartScreenPrefs binds
 * each property to a preference key and label through the Prefs attribute, and its constructor
 * sets the defaults. SidePanelItem keeps snake-case property names, which Newtonsoft.Json matches
 * by name when mapping data.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
    public class StartScreenPrefs
    {
        #region Pref Constants
        public const string ShowSetupWizardPref = "cloud.Start Page.ShowSetupWizard";
        public const string RecentProjectsListStyle = "cloud.Start Page.RecentProjListStyle";
        public const string TemplateFilterDefaultPref = "cloud.Start Page.TemplateFilterDefault";
        #endregion

        /// <summary>
        /// Until stored values are assigned, a new instance shows the setup wizard, uses the List
        /// style and applies the ShowAll filter.
        /// </summary>
        public StartScreenPrefs()
        {
            // Set Defaults
            ShowSetupWizard = true;
            RecentProjListStyle = eListStyle.List;
            TemplateFilterDefault = eTemplateFilter.ShowAll;            
        }

        // PrefDetails
        [SolbeTec.Core.Utils.Preferences.Prefs(ShowSetupWizardPref, "show start screen setup wizard", "startscreen_pref_showSetupWizard")]
        public bool ShowSetupWizard { get; set; }

        /// <summary>
        /// Enum-valued preferences pass ePrefType.Enum, while the bool preference relies on the
        /// attribute's default type.
        /// </summary>
        [SolbeTec.Core.Utils.Preferences.Prefs(RecentProjectsListStyle, "recent projects list style", "startscreen_pref_recentProjListStyle", SolbeTec.Core.Utils.Preferences.ePrefType.Enum)]
        public eListStyle RecentProjListStyle { get; set; }

        [SolbeTec.Core.Utils.Preferences.Prefs(TemplateFilterDefaultPref, "default template filter for new projects", "startscreen_pref_defaultTemplateFilter", SolbeTec.Core.Utils.Preferences.ePrefType.Enum)]
        public eTemplateFilter TemplateFilterDefault { get; set; }

    }

    public class SidePanelItem
    {
        public int position { get; set; }
        public string title { get; set; }
        public string link { get; set; }
        public string modal_title { get; set; }
        public string modal_description { get; set; }
        public string image_url { get; set; }
        public string modal_image_url { get; set; }
        public string subscription_type { get; set; }
        /// <summary>
        /// Typed as object, so any shape of metadata is accepted; Newtonsoft.Json fills it with a
        /// JToken for objects and arrays.
        /// </summary>
        public object meta_data { get; set; }
    }
}
