using System.Collections.Generic;
using CorePlugins.Attributes;

namespace DalroMex.Feather
{
	/// <summary>
	/// Registers the linter with the plugin host: its module is created once the IDE has loaded, so it
	/// is there before the first project opens.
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
			};
		}

		public void Unload()
		{
		}
	}
}
