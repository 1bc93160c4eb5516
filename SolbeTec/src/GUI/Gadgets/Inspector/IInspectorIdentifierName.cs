/*
 * Contract with one read-only string property, Identifier, and no setter.
 */
namespace SolbeTec.GUI.Gadgets.Inspector
{
    public interface IInspectorIdentifierName
    {
        string Identifier { get; }
    }
}
