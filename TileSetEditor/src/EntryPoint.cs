/*
 * Registers the tileset editor plugin. Initialise returns a command that opens the editor,
 * registers tool registration to run on "ide_loaded", and then initialises the module; Unload
 * removes that registration before unloading the module.
 */
using System.Collections.Generic;

using CorePlugins;
using CorePlugins.Attributes;

using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.TileSetEditor
{
	public sealed class EntryPoint : global::CorePlugins.IPlugin
	{
		/// <summary>
		/// Holds the ID returned by Command.add, so that Unload removes the same command.
		/// </summary>
		private long registerToolsCommandID;

		public string Name
		{
			get { return "TileSetEditor"; }
		}

		public string FeatureFlag
		{
			get { return ""; }
		}

		public void Initialise(out List<PluginFunction> pluginCommands)
		{
			pluginCommands = new List<PluginFunction>();
			pluginCommands.Add(new PluginFunction("open_yy_tileset_editor", "open_tileset_editor", "Open the tileset editor", "create", typeof(TileSetEditorModule)));
			registerToolsCommandID = Command.add(new CommandCall_NoReturn(TileSetEditorModule.RegisterTools), "register_tileseteditor_tools", "ide_loaded", "");
			TileSetEditorModule.PluginInitialised();
		}

		public void Unload()
		{
			Command.remove(registerToolsCommandID);
			TileSetEditorModule.Unload();
		}
	}
}
