namespace SolbeTec.GUI.Gadgets
{
    /// <summary>
    /// The edges the code editor's navigation bar can be docked to, offered as a preference. The
    /// values are those of eSnappableWidgetOrientation, so the two convert by a cast.
    /// </summary>
    public enum eCodeEditorSnappableWidgetOrientation
    {
        Top = eSnappableWidgetOrientation.Top,
        Right = eSnappableWidgetOrientation.Right,
        Bottom = eSnappableWidgetOrientation.Bottom,
        Left = eSnappableWidgetOrientation.Left,
    }
}
