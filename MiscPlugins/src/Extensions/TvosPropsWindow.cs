/*
 * Reuses the shared iOS properties layout for tvOS. The constructor rebinds the layout's iOS-named
 * text boxes to tvOS properties and retitles the window before binding it to the extension. The
 * overrides give the base class the tvOS framework lists, the property names of those lists and
 * the tvOS source folder names in place of the iOS ones.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.Extensions
{
internal class TvosPropsWindow : IosBasePropsWindow
{
    public TvosPropsWindow(ExtensionEditorModule _module, GUIBase _gadget, ResourceBase _parentController) 
        : base(_module, _gadget, _parentController)
    {
        // The gadget names are the iOS ones; only the bound property names below differ.
        TextBox m_tvosCompilerFlagsTextbox = m_window.FindGadget<TextBox>("extEditorIosCompilerFlags");
        TextBox m_tvosLinkerFlagsTextbox = m_window.FindGadget<TextBox>("extEditorIosLinkerFlags");
        TextBox m_tvosClassNameTextbox = m_window.FindGadget<TextBox>("extEditorIosClassName");
        TextBox m_tvosDelegateNameTextbox = m_window.FindGadget<TextBox>("extEditorIosDelegateName");
        MultiLineTextBox m_tvosCodeInjectionTextbox = m_window.FindGadget<MultiLineTextBox>("extEditorIosCodeInjection");
        
        m_tvosCompilerFlagsTextbox.BindPropertyName = "tvosmaccompilerflags";
        m_tvosLinkerFlagsTextbox.BindPropertyName = "tvosmaclinkerflags";
        m_tvosClassNameTextbox.BindPropertyName = "tvosclassname";
        m_tvosDelegateNameTextbox.BindPropertyName = "tvosdelegatename";
        m_tvosCodeInjectionTextbox.BindPropertyName = "tvoscodeinjection";

        m_window.LocaliseTitle = "ExtensionEditor_TvosProperties";
        // Binding comes after every BindPropertyName so the gadgets load the tvOS values.
        m_window.BindModelObject(m_parentController);
    }

    /// <summary>
    /// Reads and replaces the extension's tvOS system framework list.
    /// </summary>
    protected override ResourceList<GMExtensionFrameworkEntry> SystemFrameworkEntries
    {
        get
        {
            return m_parentController.tvosSystemFrameworkEntries;
        }
        set
        {
            m_parentController.tvosSystemFrameworkEntries = value;
        }
    }
    
    /// <summary>
    /// Name of the property behind SystemFrameworkEntries.
    /// </summary>
    protected override string SystemFrameWorks_PropertyName
    {
        get
        {
            return "tvosSystemFrameworkEntries";
        }
    }
        
    /// <summary>
    /// Reads and replaces the extension's tvOS third-party framework list.
    /// </summary>
    protected override ResourceList<GMExtensionFrameworkEntry> ThirdPartyFrameworkEntries
    {
        get
        {
            return m_parentController.tvosThirdPartyFrameworkEntries;
        }
        set
        {
            m_parentController.tvosThirdPartyFrameworkEntries = value;
        }
    }
    
    /// <summary>
    /// Name of the property behind ThirdPartyFrameworkEntries.
    /// </summary>
    protected override string ThirdPartyFrameWorks_PropertyName
    {
        get
        {
            return "tvosThirdPartyFrameworkEntries";
        }
    }

    /// <summary>
    /// tvOS source folder name given to the base class.
    /// </summary>
    protected override string ExtSourceDir
    {
        get
        {
            return "tvOSSource";
        }
    }
    
    /// <summary>
    /// tvOS folder name for source from Mac, given to the base class.
    /// </summary>
    protected override string ExtSourceFromMacDir
    {
        get
        {
            return "tvOSSourceFromMac";
        }
    }

}
}
