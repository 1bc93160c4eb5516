/*
 * Contract for image editor side panels. Each is initialised with the editor, the package and a
 * host gadget, can be destroyed, and exposes a localised title and a priority.
 */
using SolbeTec.GUI;
using SolbeTec.Scripting.Syntactic;
using SolbeTec.WindowsFormsAdaptor;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.ToolPanels
{
	interface IToolPanel
	{
		void Initialise(IImageEditor _hostEditor, ModulePackage _package, IGadget _hostPanel);
		void Destroy();

		string LocaliseTitle { get; }

        int Priority { get; }
	}
}
