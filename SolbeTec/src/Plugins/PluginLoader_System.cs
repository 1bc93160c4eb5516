using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.LoadingErrors;
using SolbeTec.Plugins.PluginWarningHandler;

namespace SolbeTec.Plugins;

#nullable enable
/// <summary>
/// Loader for code plugins: loads every required assembly, keeps exactly one IPlugin whose name
/// matches the bundle, checks its feature switch, then registers its editor and commands.
/// </summary>
internal class PluginLoader_System : PluginLoader
{
	public PluginLoader_System()
	{
		PluginType = ePluginType.System;
	}

	internal override bool IsPluginDataValid(GMPlugin plugin, dynamic? pluginData)
	{
		// No data is acceptable for a system plugin, unlike the language loader which rejects
		// null.
		if (pluginData == null)
			return true;

		try
		{
			if (!ParsePluginData(pluginData))
				return false;
		}
		catch (Exception)
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Shared across all plugins so an assembly already loaded is reused without re-running module
	/// and gadget setup; entries are removed on unload.
	/// </summary>
	private static Dictionary<GMPluginAssembly, Assembly> assemblyCache = new();

	internal override bool LoadPlugin(GMPlugin plugin)
	{
		// Check if this plugin even has any assemblies at all
		if (!plugin.RequiredAssemblies.Any())
			throw new ArgumentException($"{nameof(GMPlugin)} {plugin} {nameof(GMPlugin.RequiredAssemblies)} cannot be empty.");
		
		// Load the plugin for each listed assembly
		List<GMPluginAssembly> loadedAssemblies = new(); // The assemblies we successfully loaded
		List<IPlugin> foundPlugins = new(); // The plugins we found
		
		foreach (var assembly in plugin.RequiredAssemblies)
		{
			// If we loaded a plugin from this assembly
			if (LoadPluginAssembly(assembly, out var innerFoundPlugins, out var innerLoadedAssembly))
			{
				// Add our found plugins and the loaded assembly to the accumulators
				foundPlugins.AddRange(innerFoundPlugins);
				loadedAssemblies.Add(assembly);
			}
			else
			{
				// Unload the assemblies and return false here
				plugin.AssemblyLoadContext.Unload();
				return false;
			}
		}

		// Make sure there is only one plugin with the same name as our parent GMPlugin
		foundPlugins = foundPlugins.Where(p => p.Name == plugin.Name).ToList();

		// Zero matches or several matches both fail, since no single plugin can be chosen.
		if (foundPlugins.Count != 1)
		{
			// We found no plugins, or more than one plugin. This is an issue, we cannot just pick a plugin to load, nor are we able to load all the plugins because they will probably conflict anyway.
			// Throw an error and give up
			PluginWarningHandler.PluginWarningHandler.AddWarning(new FoundPluginError(plugin, foundPlugins));
			YYDebug.Assert(false, $"A plugin has {foundPlugins.Count} {nameof(IPlugin)} attribute(s) with a matching name");
			return false;
		}

		var foundPlugin = foundPlugins.FirstOrDefault()!;
		var featureFlag = foundPlugin.FeatureFlag;
		
		// Set this GMPlugin's feature flag to the one given by the IPlugin
		plugin.FeatureFlag = featureFlag;
		
		// If we have a featureFlag
		if (!string.IsNullOrEmpty(featureFlag))
		{
			// Check if the flag is enabled in-settings right now
			bool flagEnabled = IDE.IsFeatureEnabled(featureFlag);
			if (!flagEnabled) // If the flag is not enabled
			{
				return false;
			}
		}
		
		// Commands produced by initialisation feed both the editor registration and the global
		// command list.
		foundPlugin.Initialise(out List<Function> pluginCommands);

		// Add resource editor
		ResourceEditorManager.RegisterResourceEditor(plugin, foundPlugin, pluginCommands);

		// Register our loaded commands (if any)
		PluginLoading.AddCommands(pluginCommands);

		return true;
	}
	
	private static bool LoadPluginAssembly(GMPluginAssembly pluginAssembly, out List<IPlugin> foundPlugins, out Assembly? assembly)
	{
		assembly = null;
		
		// Load the plugin's "plugin assembly"
		bool initialiseModules = true;
		
		foundPlugins = new List<IPlugin>();
		
		// A cached assembly still has its IPlugin types instantiated again; only module
		// initialisation and gadget registration are skipped.
		if (assemblyCache.TryGetValue(pluginAssembly, out assembly))
		{
			// Found inner assembly, don't do the initiliase of overriden methods
			initialiseModules = false;
		}
		else
		{
			// Haven't loaded this DLL yet, do the usual stuff
			assembly = PluginLoading.LoadAssembly(pluginAssembly, pluginAssembly.Path);
			
			if (assembly == null)
				return false;
			
			assemblyCache.Add(pluginAssembly, assembly);
		}

		var pluginClasses = PluginLoading.EnumerateTypes<IPlugin>(assembly);

		if (pluginClasses.Count == 0)
		{
			// The interpolated 0 is a constant, so this always reports zero plugins.
			Log.WriteLine(eLog.Default, $"Found {0} plugins in assembly {assembly.FullName}");
			PluginWarningHandler.PluginWarningHandler.AddWarning(new NoIPluginFoundError(pluginAssembly));
			return false;
		}

		foreach (var pluginClass in pluginClasses)
		{
			var pluginClassInstance = (IPlugin)Activator.CreateInstance(assembly.GetType(pluginClass))!;
			foundPlugins.Add(pluginClassInstance);
		}
		
		// Let our UI Modules initalises their widgets/whatever
		if (initialiseModules)
		{
			PluginLoading.InitaliseModules(assembly);
			
			// Register new Gadgets
			LayoutManager.RegisterGadgets(assembly);
		}

		pluginAssembly.Assembly = assembly;
		
		return true;
	}


	internal override void UnloadPlugin(GMPlugin plugin)
	{
		// Remove this resource editor
		var editor = ResourceEditorManager.ResourceEditors.Where(re => re.Plugin == plugin).FirstOrDefault()!;
		PluginLoading.RemoveCommands(editor.Commands);
		
		// Remove assembly from cache
		foreach (var requiredAssembly in plugin.RequiredAssemblies)
		{
			assemblyCache.Remove(requiredAssembly);
		}

		// Kept in a local because the plugin's own reference is cleared before Unload is called.
		var loadContext = plugin.AssemblyLoadContext;
		
		// Remove reference to AssemblyLoadContext so we can gc.collect it
		plugin.AssemblyLoadContext = null!;
		
		// Remove all of our assembly references. This will release all our plugin DLL's
		plugin.RequiredAssemblies.ForEach(a => 
		{
			// Remove the reference to the assembly. This will release all the plugin DLL's.
			a.Assembly = null!;
		});

		// Remove our reference to the plugin interface (so the resource editor will be able to be released by GC.Collect)
		editor.PluginInterface = null!;

		// Remove commands 
		editor.Commands = null!;
		
		// Collect some garbage
		GC.Collect();
		
		// Unload the context
		loadContext.Unload();
		
		// List the loaded assemblies
		AppDomain.CurrentDomain.GetAssemblies();
	}

	private bool ParsePluginData(dynamic pluginData)
	{
		return true;
	}
}
