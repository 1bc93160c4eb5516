/*
 * A layout mediator whose add and initialise methods both do nothing.
 */
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync
{
    public sealed class NullLayoutMediator : ILayoutMediator
    {
        public void Add(GUIBase gui, Preference pref)
        {
        }

        public void InitializeGadgets()
        {
        }
    }
}
