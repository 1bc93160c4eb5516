/*
 * Enumerates the five states a toolbox action can be shown in.
 */
namespace SolbeTec.Plugins.MiscPlugins.DnD.Gadgets.Toolbox
{
    public enum eActionState
    {
        Normal,
        Empty,
        Unavailable,
        Hover,
        Active
    }
}
