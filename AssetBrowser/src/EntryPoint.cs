/*
 * Plugin entry point. Initialise gives the host one command, open_asset_browser, bound to
 * AssetBrowserModule, and registers a global shortcut that runs that same command. It then lets
 * the module initialise. Unload passes shutdown to the module.
 */
using System.Collections.Generic;

using CorePlugins;
using CorePlugins.Attributes;

using SolbeTec.KeyboardShortcuts;

using Config = SolbeTec.Core.Utils.Preferences.PreferencesManager;

namespace SolbeTec.Plugins.AssetBrowser;
public sealed class EntryPoint : global::CorePlugins.IPlugin
{
	public string Name { get { return "AssetBrowser"; } }

	public string FeatureFlag { get { return ""; } }

	public void Initialise(out List<PluginFunction> pluginCommands)
	{
		// register commands
		pluginCommands =
		[
			new PluginFunction("yy_open_asset_browser", "open_asset_browser", "Opens asset browser", "create", typeof(AssetBrowserModule))
		];

		KeyboardShortcutManager.RegisterShortcut(new GlobalShortcut("Open Asset Browser", () => Command.execute("open_asset_browser")));

		AssetBrowserModule.PluginInitialised();
	}

	public void Unload()
	{
		AssetBrowserModule.Unload();
	}
}
