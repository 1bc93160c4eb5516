namespace SolbeTec.Platform.Services
{
    /// <summary>
    /// The two draw colours of the image editor, by mouse button: the index into the editor's
    /// colour pair (SetDrawColour) and the colour select panel's two buttons.
    /// </summary>
    public static class Axis
    {
        public const int LEFT = 0;
        public const int RIGHT = 1;
    }
}
