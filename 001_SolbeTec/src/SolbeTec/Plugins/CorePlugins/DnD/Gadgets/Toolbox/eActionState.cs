/*
 * Display states of a toolbox action; Normal, the first member, is the zero default.
 */
namespace SolbeTec.Plugins.CorePlugins.DnD.Gadgets.Toolbox;

public enum eActionState
{
	Normal,
	Empty,
	Unavailable,
	Hover,
	Active
}
