/*
 * Lets a gadget expose a context menu together with tooltip text for it.
 */
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.ImageEditor.Gadgets
{
	public interface IContextMenuProvider
	{
  	 	ContextMenu ContextMenu { get; }
		string MenuToolTip { get; }
	}
}
