/*
 * Binds a file input gadget to an option's default or current value, choosing folder or file
 * selection from the option's type. Setup must run before Override or Revoke, which toggle the
 * deactivated state of the root and every gadget beneath it.
 */
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.Extensions;

internal class PathVariableHelper : IOptionInputHelper
{
    private FileInputGadget m_fileinput;
    private GUIBase m_root;
    public void Setup(IWindowInterface _interface, GUIBase _root, GMExtensionOption _option, bool fromOptionWindow = true)
    {
        m_root = _root;
        // The root is used directly when it is the file input; otherwise its child named "input"
        // is used.
        m_fileinput = _root as FileInputGadget;
        if (m_fileinput == null)
        {
            m_fileinput = _root.FindGadget<FileInputGadget>("input");
        }
        // Only the FolderPath option type restricts selection to folders; every other type leaves
        // FolderOnly false.
        m_fileinput.FolderOnly = _option.optType == eExtensionOptionType.FolderPath;
        m_fileinput.BindPropertyName = (fromOptionWindow ? "defaultValue" : "value");
    }

    public void Destroy()
    {
    }

    public void Override()
    {
        List<GUIBase> gadgets = new List<GUIBase>();
        m_root.FindGadgets(typeof(GUIBase), gadgets, _recurse: true, _includederived: true);
        // Adding the root after the recursive search makes the root change state along with its
        // children.
        gadgets.Add(m_root);
        foreach (GUIBase item in gadgets)
        {
            item.Deactivated = false;
        }
    }

    public void Revoke()
    {
        List<GUIBase> gadgets = new List<GUIBase>();
        m_root.FindGadgets(typeof(GUIBase), gadgets, _recurse: true, _includederived: true);
        gadgets.Add(m_root);
        foreach (GUIBase item in gadgets)
        {
            item.Deactivated = true;
        }
    }
}
