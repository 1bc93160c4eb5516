/*
 * Holds the Asset Explorer display mode as a preference. The Prefs attribute on DisplayMode ties
 * it to the DISPLAY_MODE key as an enum-typed preference, and the constructor gives it its
 * starting value.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.MVC;
namespace SolbeTec.GUI.Gadgets.Explorer
{
    /*
     * Class for saving ListViewExplorer preferences to persistent config file.
     */
    public class ListViewExplorerPrefs
    {
        #region Public Const
        public const string DISPLAY_MODE = "machine.General Settings.Asset Explorer.Display Mode";
        #endregion

        #region private field

        private eLVEDisplayMode mDisplayMode;
        #endregion

        #region public property
        [Prefs(DISPLAY_MODE, "Display Mode", "ListViewExplorer_Prefs_DisplayMode", ePrefType.Enum)]
        public eLVEDisplayMode DisplayMode 
        {
            get { return mDisplayMode; }
            set { mDisplayMode = value; }
        } 
        #endregion

        public ListViewExplorerPrefs()
        {
            // Both is the starting value; the public setter is the only other way the private
            // field changes.
            DisplayMode = eLVEDisplayMode.Both;
        }
    }
}
