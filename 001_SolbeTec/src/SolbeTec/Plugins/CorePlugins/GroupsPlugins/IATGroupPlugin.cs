/*
 * Internal group-plugin contract exposing the current base group, a default-group flag, a settable
 * target-change flag and ConfigChanged.
 */
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.GroupsPlugins
{
    interface IATGroupPlugin
    {
        void ConfigChanged();
        GMBaseGroup CurrentBaseGroup { get; }
        bool IsDefaultGroup { get; }
		bool IgnoreTargetsChanged { get; set; }
		
	}
}
