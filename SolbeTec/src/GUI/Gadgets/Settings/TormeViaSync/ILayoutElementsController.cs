/*
 * Declares one call that registers a GUI element with its preference.
 */
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync {

    public interface ILayoutElementsController {
        void Add(GUIBase gui, Preference pref);
    }
}
