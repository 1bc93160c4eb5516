using System.Collections.Generic;
using CorePlugins.Attributes;
using DalroMex.Feather.GUI.Windows;

namespace DalroMex.Feather
{
	/// <summary>
	/// Registers the linter with the plugin host: its module is created once the IDE has loaded, so it
	/// is there before the first project opens; its lint messages panel's module as a project loads.
	/// </summary>
	public sealed class EntryPoint : global::CorePlugins.IPlugin
	{
		public string Name { get { return "Feather"; } }

		public string FeatureFlag { get { return ""; } }

		public void Initialise(out List<PluginFunction> pluginCommands)
		{
			pluginCommands = new List<PluginFunction>
			{
				new PluginFunction("feather_module", "ide_loaded", "Start the Feather linter", "create", typeof(FeatherModule)),
				// the lint messages panel's module, made (and its saved layout restored) under the name
				// the linter calls as a project loads and the project layout saves it by
				new PluginFunction("feather_lint_messages_initialized", "", "Lint Messages", "create", typeof(LintMessageModule)),
			};
		}

		public void Unload()
		{
		}
	}
}
