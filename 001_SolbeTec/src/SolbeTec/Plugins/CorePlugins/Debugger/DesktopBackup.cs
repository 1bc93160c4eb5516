/*
 * Value struct grouping a desktop id, left, bottom and right dock states, and user-pref desktop
 * info; assigning it copies every field.
 */
using SolbeTec.GUI.Gadgets;
using User = SolbeTec.User.User;

namespace SolbeTec.Plugins.CorePlugins.Debugger;

internal struct DesktopBackup
{
	public int id;
	public eDockState leftdock;
	public eDockState bottomdock;
	public eDockState rightdock;
	public SolbeTec.User.UserPrefs.DesktopInfo info;
}
