/*
 * Device editor for one platform: it is initialised with a window interface, adds gadgets to a
 * ScrollPanel, saves devices and ticks.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.User
{
	public interface IPlatformDeviceEditor
	{
		void Initialise(IWindowInterface windowManager);
		string GetPlatformName();
		void AddGadgets(ScrollPanel sp);
		bool SaveDevices();
		void Tick();
	}
}
