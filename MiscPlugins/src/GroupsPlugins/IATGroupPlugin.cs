/*
 * Declares a group plugin that exposes its current base group, whether it is the default group, a
 * settable flag for ignoring target changes, and a config-change notification.
 */
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.GroupsPlugins
{
    interface IATGroupPlugin
    {
        void ConfigChanged();

        GMBaseGroup CurrentBaseGroup
        {
            get;
        }

        bool IsDefaultGroup
        {
            get;
        }

        bool IgnoreTargetsChanged
        {
            get;
            set;
        }
    }
}
