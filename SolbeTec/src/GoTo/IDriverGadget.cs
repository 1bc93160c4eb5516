/*
 * Supplies name and category cell gadgets, plus a tooltip string for each.
 */
namespace SolbeTec.GoTo
{
    public interface IDriverGadget
    {
        GUI.GUIBase NameCell { get; }
        GUI.GUIBase CategoryCell { get; }
        string NameTooltip { get; }
        string CategoryTooltip { get; }
    }
}
