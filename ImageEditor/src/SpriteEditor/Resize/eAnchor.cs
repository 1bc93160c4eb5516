/*
 * Declares nine anchor positions on a 3x3 grid, plus callback shapes taking new width and height
 * with an anchor or interpolation.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.Plugins.ImageEditor.Tools;
using SolbeTec.Resources;
using Core.CoreOS;

namespace SolbeTec.Plugins.SpriteEditor.Resize;

/// <summary>
/// TopLeft to BottomRight take the values 0 to 8 in row order.
/// </summary>
internal enum eAnchor
{
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    MiddleCenter,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    /// <summary>
    /// The 8 matches the implicit count from TopLeft at 0, so row is value / 3 and column is value
    /// % 3; for example, MiddleRight is 5, giving row 1, column 2.
    /// </summary>
    BottomRight = 8,
}

internal delegate bool InterceptResizeCallback(int _newWidth, int _newHeight, eAnchor _anchor);

internal delegate bool InterceptScaleCallback(int _newWidth, int _newHeight, eImageInterp _interpolation);
