namespace Core.CoreOS.Graphics
{
    /// <summary>
    /// Display DPI interface.
    /// </summary>
    internal interface IDisplayDpi
    {
        /// <summary>
        /// Contains the display width (rounded).
        /// </summary>
        int Width { get; }

        /// <summary>
        /// Contains the display height (rounded).
        /// </summary>
        int Height { get; }
 
        /// <summary>
        /// Contains the width DPI (assuming no scaling has been applied, which is the preferred
        /// DPI for a display of this type).
        /// </summary>
        int NativeDpiX { get; }

        /// <summary>
        /// Contains the height DPI (assuming no scaling has been applied, which is the preferred
        /// DPI for a display of this type).
        /// </summary>
        int NativeDpiY { get; }
    }
}
