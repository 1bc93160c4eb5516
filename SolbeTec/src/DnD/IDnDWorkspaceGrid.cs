/*
 * Lets drag-and-drop code look up a gadget by node hash and pan a workspace to a window.
 */
namespace SolbeTec.DnD
{
    public interface IDnDWorkspaceGrid
    {
        (SolbeTec.GUI.GUIBase, T) FindDndGadget<T>(string nodeHash) where T : IDnDGadgetBase;
        void PanToNode(SolbeTec.GUI.GUIBase _window, bool _centerNode = true);
    }
}
