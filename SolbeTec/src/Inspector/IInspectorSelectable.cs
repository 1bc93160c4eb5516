/*
 * Contract with a single parameterless Select call that returns nothing.
 */
namespace SolbeTec.Inspector
{
    public interface IInspectorSelectable
    {
        void Select();
    }
}
