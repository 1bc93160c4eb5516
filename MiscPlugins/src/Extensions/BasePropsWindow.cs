/*
 * Shared base for the extension editor's property windows. It holds the editor module and the
 * window that a subclass creates, and gives no-op defaults for refresh and for the rename and
 * delete keys, which return false.
 */
namespace SolbeTec.Plugins.MiscPlugins.Extensions;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

using System;
using System.Collections.Generic;

abstract class BasePropsWindow
{
    protected ExtensionEditorModule m_module;
    protected Window m_window;
    protected Dictionary<Guid, BasePropsWindow> m_childPropWindows = new Dictionary<Guid, BasePropsWindow>();

    protected BasePropsWindow(ExtensionEditorModule _module)
    {
        m_module = _module;
    }

    internal virtual void Refresh()
    {

    }

    public Window Window { get { return m_window; } }

    internal virtual bool RenameKeyPressed()
    {
        return false;
    }

    internal virtual bool DeleteKeyPressed()
    {
        return false;
    }
}
