/*
 * Holds a keyboard shortcut string and an integer mode, zero by default, set by the constructor.
 */
namespace SolbeTec.Plugins.ImageEditor.Tools
{
    public class ToolKeybinding
    {
        public ToolKeybinding(string _shortcut, int _mode = 0)
        {
            KeyboardShortcut = _shortcut;
            Mode = _mode;
        }

        public string KeyboardShortcut;
        public int Mode;
    }
}
