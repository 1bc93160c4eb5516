/*
 * Callbacks that receive a new width and height plus either an anchor or an interpolation mode;
 * each returns a bool.
 */
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Plugins.CorePlugins.SpriteEditor.Resize;

namespace SolbeTec.Plugins.CorePlugins.SpriteUtils
{
    internal delegate bool InterceptResizeCallback(int _newWidth, int _newHeight, eAnchor _anchor);
    internal delegate bool InterceptScaleCallback(int _newWidth, int _newHeight, eImageInterp _interpolation);
}
