using SolbeTec.GUI.Gadgets;

namespace SolbeTec.GUI
{
    /// <summary>
    /// The one-argument OpenDesktopTab form (WindowManager.Chrome.cs has the full one) that the
    /// code editor's document workspace uses.
    /// </summary>
    public partial class WindowManager
    {
        public TabItem OpenDesktopTab(string _name) => OpenDesktopTab(_name, false);
    }
}
