namespace SolbeTec.GUI
{
    public partial class GUIBase
    {
        /// <summary>
        /// The IDE's window manager; gadgets reach it by this name.
        /// </summary>
        public static WindowManager WindowManager => IDE.WindowManager;
    }
}
