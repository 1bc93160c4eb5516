/*
 * Defines two enums: an input choice of none, item or expression, and a drop zone of none, above,
 * below or inside.
 */
namespace SolbeTec.Plugins.MiscPlugins.DnD.Utils
{
    public enum eApplyToInput
    {
        None,
        Item,
        Expression
    }

    public enum eDropZone
    {
        None,
        Above,
        Below,
        Inside
    }
}
