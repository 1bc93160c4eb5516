/*
 * Registers the sprite editor plugin. Initialise returns the single open_yy_sprite_editor command,
 * bound to SpriteEditorModule, and then notifies the module; Unload forwards to the module.
 */
using System.Collections.Generic;

using CorePlugins;
using CorePlugins.Attributes;


namespace SolbeTec.Plugins.SpriteEditor
{
	
	public sealed class SpriteEditorEntryPoint : global::CorePlugins.IPlugin
	{
		public string Name			{ get { return "SpriteEditor"; } }
		public string FeatureFlag	{ get { return ""; } }
		
		public void Initialise(out List<PluginFunction> pluginCommands)
		{
			pluginCommands = new List<PluginFunction>();
			pluginCommands.Add(new PluginFunction("open_yy_sprite_editor", "open_sprite_editor", "Open the sprite editor", "create", typeof(SpriteEditorModule)));

			SpriteEditorModule.PluginInitialised();
		}

		public void Unload()
		{
			SpriteEditorModule.Unload();
		}
    }
}
