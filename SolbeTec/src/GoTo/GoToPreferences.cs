/*
 * GoToPreferences holds the Go To window's settings as properties tagged with Prefs attributes,
 * each bound to one of the key constants. GoToManager registers this type with PreferencesManager,
 * reads an instance, and reads it again once saved values load and whenever a changed key contains
 * ".Go To.". The functions driver reads PrefSearchUserFunctions and EnableStyling from the current
 * instance on each search.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.TextEditor;

namespace SolbeTec.GoTo
{
    public class GoToPreferences
    {
        /// <summary>
        /// Every key here must contain ".Go To." or changes to it will not refresh
        /// GoToManager.Preferences.
        /// </summary>
        public const string PrefMaxItemCount = "machine.General Settings.Go To.Maximum Items";
        
        // this preference enables/disables search result highlighting & styling. Better performance when disabled
        public const string PrefEnableStyling = "machine.General Settings.Go To.Enable Styling";

        /// <summary>
        /// Each of these five keys switches one search source on or off; the functions driver
        /// checks PrefSearchUserFunctions first and yields nothing when it is false.
        /// </summary>
        public const string PrefDriverResources = "machine.General Settings.Go To.Search Resources";
        public const string PrefDriverPreferences = "machine.General Settings.Go To.Search Preferences";
        public const string PrefDriverRedefineKeys = "machine.General Settings.Go To.Search RedefineKeys";
        public const string PrefDriverGameOptions = "machine.General Settings.Go To.Search Game Options";
        public const string PrefDriverUserFunctions = "machine.General Settings.Go To.Search Functions";

        /// <summary>
        /// These bounds go to the Prefs attribute as the allowed range and are also used by the
        /// MaxItemCount getter, so the two stay in step when either is changed.
        /// </summary>
        private const int MaxItemRangeMin = 10;
        private const int MaxItemRangeMax = 250;

        /// <summary>
        /// Holds the raw value exactly as set; only reads through MaxItemCount are clamped.
        /// </summary>
        private int m_maxItemCount;


        /// <summary>
        /// Whatever is stored, the getter clamps on read. For example, a stored 5 reads as 10 and a
        /// stored 1000 reads as 250.
        /// </summary>
        [Prefs(PrefMaxItemCount, "Maximum number of search results to display:", "GoToType_MaxItemPref", ePrefType.text_int, MaxItemRangeMin, MaxItemRangeMax)]
        public int MaxItemCount
        { 
            get
            {
                return MathHelper.Clamp( m_maxItemCount, MaxItemRangeMin, MaxItemRangeMax );
            }

            set
            {
                m_maxItemCount = value;
            } 
        }

        /// <summary>
        /// When true, GetSearchResultGadget builds a highlighted caption from the match positions;
        /// when false it shows the plain name.
        /// </summary>
        [Prefs(PrefEnableStyling, "Enable styling on search results (turn off for better performance)", "GoToType_EnableStylingPref", ePrefType.boolean)]
        public bool EnableStyling
        {
            get;
            set;
        }

        [Prefs(PrefDriverResources, "Search in Resources", "GoTo_Pref_Resources", ePrefType.boolean )]
        public bool PrefSearchResources
        {
            get;
            set;
        }

        [Prefs(PrefDriverPreferences, "Search in Preferences", "GoTo_Pref_Preferences", ePrefType.boolean)]
        public bool PrefSearchPreferences
        {
            get;
            set;
        }

        [Prefs(PrefDriverRedefineKeys, "Search in Preferences", "GoTo_Pref_RedefineKeys", ePrefType.boolean)]
        public bool PrefSearchRedefineKeys
        {
            get;
            set;
        }

        [Prefs(PrefDriverGameOptions, "Search in Game Options", "GoTo_Pref_GameOptions", ePrefType.boolean)]
        public bool PrefSearchGameOptions
        {
            get;
            set;
        }

        [Prefs(PrefDriverUserFunctions, "Search in User Functions", "GoTo_Pref_Functions", ePrefType.boolean)]
        public bool PrefSearchUserFunctions
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults are 20 results, styling on, and every search source enabled.
        /// </summary>
        public GoToPreferences()
        {
            // Goes through the setter; 20 lies inside 10 to 250, so it reads back unchanged.
            MaxItemCount = 20;
            EnableStyling = true;

            PrefSearchResources = true;
            PrefSearchPreferences = true;
            PrefSearchRedefineKeys = true;
            PrefSearchGameOptions = true;
            PrefSearchUserFunctions = true;
        }
    }
}
