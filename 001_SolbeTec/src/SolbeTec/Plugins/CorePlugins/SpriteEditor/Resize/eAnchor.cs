namespace SolbeTec.Plugins.CorePlugins.SpriteEditor.Resize
{
    /// <summary>
    /// Values 0 to 8 follow a 3x3 grid read row by row.
    /// </summary>
    internal enum eAnchor
    {
        TopLeft = 0,
        TopCenter = 1,
        TopRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        BottomLeft = 6,
        BottomCenter = 7,
        BottomRight = 8
    }
}
