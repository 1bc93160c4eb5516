using SolbeTec.GUI.Gadgets;

namespace SolbeTec.GUI
{
    /// <summary>
    /// Short call forms the code editor uses: OpenDesktopTab(name), AddDesktop(w, h, title)
    /// (WindowManager.Chrome.cs has the full ones).
    /// </summary>
    public partial class WindowManager
    {
        public TabItem OpenDesktopTab(string _name) => OpenDesktopTab(_name, false);

        /// <summary>
        /// A desktop window of the given size with no workspace tab yet; the caller (the code
        /// window's own desktop) opens its tab itself.
        /// </summary>
        public int AddDesktop(int _width, int _height, string _title) => AddDesktop(0, 0, _width, _height, _title, false);
    }
}
