/*
 * Contract for objects that react to an inspector keyboard shortcut, given its command string.
 */
using SolbeTec.Plugins;
using SolbeTec.Resources;
using static SolbeTec.Core.Utils.Extensions;

namespace SolbeTec.Inspector
{
    public interface IInspectorShortcutHandler
    {
        void KeyboardShortcutPressed(string _cmd);
    }
}
