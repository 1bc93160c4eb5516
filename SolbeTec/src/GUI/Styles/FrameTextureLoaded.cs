/*
 * Parameterless callback type behind GUIFrame.OnTextureLoaded, which is raised once the frame
 * texture has loaded.
 */
namespace SolbeTec.GUI.Styles
{
    public delegate void FrameTextureLoaded();
}
