/*
 * Holds the Go To preference for the maximum number of search results, an int registered under
 * machine.General Settings.Go To.Maximum Items; the constructor starts it at 100.
 */
namespace SolbeTec.Plugins.CorePlugins
{
    using Core;
    using Core.Utils;
    using Core.Utils.Preferences;

    //=========================================================================================================
    public class GoToPreferences
    {
        [Prefs("machine.General Settings.Go To.Maximum Items",
                "Maximum number of search results to display:",
                "GoToType_MaxItemPref", ePrefType.int_type, 0)]
        public int MaxItemCount
        {
            get;
            set;
        }


        public GoToPreferences()
        {
            this.MaxItemCount = 100;
        }

    }
}
