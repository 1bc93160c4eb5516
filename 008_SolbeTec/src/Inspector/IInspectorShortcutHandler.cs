using AndroidScreenshot;
using SolbeTec.Debugger;
using SolbeTec.GUI.Gadgets.Modals;
using SolbeTec.IDEUI;
using SolbeTec.Parser;
using SolbeTec.Plugins;
using SolbeTec.IDEMainForm;
using SolbeTec.Resources;
using SolbeTec.GM2KNative;
using SolbeTec.ReportBug;
using SolbeTec.GUI.IDE;
using SolbeTec.TextEditor3;
using SolbeTec.Core.Utils.Extensions;
using SolbeTec.TextEditor.Components;

namespace SolbeTec.Inspector
{
    /// <summary>
    /// Receives the command name of a pressed keyboard shortcut.
    /// </summary>
    public interface IInspectorShortcutHandler
    {
        void KeyboardShortcutPressed(string _cmd);
    }
}
