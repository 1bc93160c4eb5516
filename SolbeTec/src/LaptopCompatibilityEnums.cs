namespace SolbeTec
{
    /// <summary>
    /// The modifier keys laptop mode can reserve for mouse actions.
    /// </summary>
    public enum eModifierKey
    {
        Shift,
        Alt,
        Control,
    }

    /// <summary>
    /// The mouse actions laptop mode drives from the keyboard.
    /// </summary>
    public enum eLaptopMouseAction
    {
        Pan,
        Scroll,
        Zoom,
        WorkspacePan,
    }
}
