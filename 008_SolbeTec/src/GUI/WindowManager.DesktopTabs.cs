using SolbeTec.GUI.Gadgets;

namespace SolbeTec.GUI
{
    /// <summary>
    /// The shorter call forms of the WindowManager's desktop members (WindowManager.Chrome.cs)
    /// that the document windows use.
    /// </summary>
    public partial class WindowManager
    {
        /// <summary>
        /// A desktop window of the given size with no workspace tab yet; the caller opens its own.
        /// </summary>
        public int AddDesktop(int _width, int _height, string _title) => AddDesktop(0, 0, _width, _height, _title, false);

        public TabItem OpenDesktopTab(string _name) => OpenDesktopTab(_name, false);
    }
}
