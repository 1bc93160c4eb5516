/*
 * Lists three kinds of mouse interaction: translating, scaling and rotating.
 */
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.Utils;

namespace SolbeTec.GUI.Gadgets;

public enum eMouseInteractionFactory
{
    Translating,
    Scaling,
    Rotating,
}
