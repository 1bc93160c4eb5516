/*
 * Builds the iOS properties window on the shared iOS base class, binding the delegate name text
 * box to the iosdelegatename property before the window is bound to the extension.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.Extensions
{
internal class IosPropsWindow : IosBasePropsWindow
{
    public IosPropsWindow(ExtensionEditorModule _module, GUIBase _gadget, ResourceBase _parentController) 
        : base(_module, _gadget, _parentController)
    {
        TextBox m_delegateNameTextBox = m_window.FindGadget<TextBox>("extEditorIosDelegateName");
        m_delegateNameTextBox.BindPropertyName = "iosdelegatename";

        m_window.BindModelObject(m_parentController);
    }
}
}
