/*
 * Helper contract: Setup receives a window interface, a root gadget and an extension option;
 * Update takes no arguments.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.Extensions;

public interface IExtrasHelper
{
	public void Setup( IWindowInterface _interface, GUIBase _root, GMExtensionOption _option );
	public void Update();
}
