/*
 * Plugin entry point that, when initialised, hands back a single command tied to PathEditorModule
 * for opening the path editor.
 */
using System.Collections.Generic;

namespace SolbeTec.Plugins.PathEditor
{
	public sealed class EntryPoint : global::CorePlugins.IPlugin
	{
		public string Name => "PathEditor";
		public string FeatureFlag => "";
		
		public void Initialise(out List<global::CorePlugins.Attributes.PluginFunction> pluginCommands)
		{
			// A new list is built on every call, so repeated initialisation never accumulates
			// duplicate commands.
			pluginCommands = new List<global::CorePlugins.Attributes.PluginFunction>();

			pluginCommands.Add( new( "open_yy_path_editor", "open_path_editor", "Open the path editor", "create", typeof(PathEditorModule) ) );
		}
		
		public void Unload()
		{
		}
	}
}
