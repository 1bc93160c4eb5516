/*
 * Distinguishes single from double clicks, with explicit values zero and one.
 */
namespace SolbeTec.Plugins.ObjectEditor
{
    public enum eEventClickType
    {
        SingleClick = 0,
        DoubleClick = 1,
    }
}
