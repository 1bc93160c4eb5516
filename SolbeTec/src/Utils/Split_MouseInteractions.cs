/*
 * Declares mouse interaction callbacks: one may rewrite the mouse coordinates by reference, one
 * signals completion, one reports transform and resize flags.
 */
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Utils;

public delegate void MouseInteractionCoordsCallback(MouseInteractionItem _item, ref float _mousex, ref float _mousey);
public delegate void MouseInteractionDoneCallback();
public delegate void MouseInteractionUpdatedCallback(MouseInteractionItem _item, float _x, float _y, float _scalex, float _scaley, float _angle, eResizeFlags _mouseFlags);
