/*
 * Callback type that receives the layout gadget as a GUIBase.
 */
using SolbeTec.GUI;

namespace SolbeTec.Inspector
{
    public delegate void InspectorLayoutComplete(GUIBase _layout);
}
