namespace SolbeTec.GUI.Styles
{
    /// <summary>
    /// Not flags; Style is zero and so the default mode.
    /// </summary>
    public enum eCSSMode
    {
        Style,       // When we change style (such as setting a frame), we flag that we need to refresh, but we wait till next frame to actually query CSS
        Layout      // When we change layout by setting FillParentHeight or another property that changes the layout, we immediately refresh the style and regenerate the layout
    }
}
