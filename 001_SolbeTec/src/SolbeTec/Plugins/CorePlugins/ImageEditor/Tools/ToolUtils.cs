using Core.CoreOS.Input;
using Utils;
using SolbeTec.Graphics;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Tools
{
    /// <summary>
    /// Various bits of functionality which Tools will need access to.
    /// </summary>
    [FrameBasedInputDefault("CTRL", "SelectToolAddToSelection", "Image Editor", "")]
    [FrameBasedInputDefault("ALT", "SelectToolSubtractFromSelection", "Image Editor", "")]
    public sealed class ToolUtils
    {
        // common actions the tools can do to sync up functionality and shortcuts
        private const string AddToSelection = "SelectToolAddToSelection";
        private const string SubtractFromSelection = "SelectToolSubtractFromSelection";

        // Returns the current selection mode based on held keys
        internal static eImageSelectionMode GetSelectionMode()
        {
            eImageSelectionMode result = eImageSelectionMode.Replace;
            string cat = "Image Editor";

		    // Add takes precedence when both modifiers are held. Subtract reads the Alt key
		    // directly, not the SubtractFromSelection action, so rebinding that action does not
		    // change this check.
		    if (KeyboardShortcutManager.IsActionDown(cat, AddToSelection))
            {
                result = eImageSelectionMode.Add;
            }
            else if (SolbeTec.LaptopCompatibility.IsKeyDown(SolbeTec.eModifierKey.Alt))
            {
                result = eImageSelectionMode.Subtract;
            }
            return result;
        }
    }
}
