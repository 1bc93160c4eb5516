using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.MiscPlugins
{
    /// <summary>
    /// A text-style settings gadget, as SettingsTree reads it: the colour button whose colour
    /// dialog the tree places beside the preferences window. Only that member is written (no
    /// preference type makes this gadget today).
    /// </summary>
    class TextStyleGadget : GUIBase
    {
        public TextStyleGadget() : base("text_style_gadget")
        {
        }

        public ColourSelectButton ColourSelectButton { get; } = new ColourSelectButton();
    }
}
