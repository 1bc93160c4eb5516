using SolbeTec.GUI.Gadgets;

namespace SolbeTec.GUI
{
    /// <summary>
    /// Short call forms the code editor uses: OpenDesktopTab(name) (WindowManager.Chrome.cs has
    /// the full one) and GetMouseOverGadget() at the current mouse position.
    /// </summary>
    public partial class WindowManager
    {
        public TabItem OpenDesktopTab(string _name) => OpenDesktopTab(_name, false);

        /// <summary>
        /// The gadget under the mouse where it is now (the editor's sub-asset list asks this).
        /// </summary>
        public GUIBase GetMouseOverGadget() => GetMouseOverGadget(MouseX, MouseY);
    }
}
