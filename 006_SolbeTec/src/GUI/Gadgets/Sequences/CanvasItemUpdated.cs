/*
 * Callback type for the item-updated event raised by canvas items.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Sequences
{
	public delegate void CanvasItemUpdated(CanvasItem _item);
}
