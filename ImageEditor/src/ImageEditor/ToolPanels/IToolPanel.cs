/*
 * Tool panel lifecycle: initialise with host editor, package and host gadget, then destroy; also
 * exposes localised title and priority.
 */
using SolbeTec.GUI;

namespace SolbeTec.Plugins.ImageEditor.ToolPanels
{
	internal interface IToolPanel
	{
		void Initialise(IImageEditor _hostEditor, ModulePackage _package, IGadget _hostPanel);
		void Destroy();
		string LocaliseTitle { get; }
		int Priority { get; }
	}
}
