/*
 * Exposes the Git source-control plugin to the host. Initialise returns a fresh list of five
 * plugin functions, each pairing an identifier and a display label with a type to create, and
 * registers the Git preferences type. Unload unregisters that same type.
 */
using System.Collections.Generic;
using CorePlugins;
using global::CorePlugins.Attributes;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.Plugins.SourceControlGit.Preferences;

namespace SolbeTec.Plugins.SourceControlGit
{
	public class SourceControlGitPlugin : global::CorePlugins.IPlugin
	{
		public string Name
		{
			get { return "SourceControlGit"; }
		}

		public string FeatureFlag
		{
			get { return ""; }
		}

		public void Initialise(out List<PluginFunction> pluginCommands)
		{
			pluginCommands = new List<PluginFunction>();

			pluginCommands.Add(new PluginFunction("source_control_git_conflicts", "source_control_conflicts", "Source Control (Git) Conflicts", "create", typeof(SourceControlGitConflicts)));
			pluginCommands.Add(new PluginFunction("source_control_git_clone", "source_control_clone", "Source Control (Git) Clone Repository", "create", typeof(SourceControlGitClone)));
			pluginCommands.Add(new PluginFunction("source_control_git_log", "source_control_log", "Source Control (Git) Show Log", "create", typeof(SourceControlGitLog)));
			pluginCommands.Add(new PluginFunction("source_control_git_commit", "source_control_commit", "Source Control (Git) Commit", "create", typeof(SourceControlGitCommit)));
			// Unlike the other four functions, the main Git function is paired with
			// start_screen_ready rather than a source_control_ name.
			pluginCommands.Add(new PluginFunction("source_control_git", "start_screen_ready", "Source Control (Git)", "create", typeof(SourceControlGit)));
			
			PreferencesManager.Register(typeof(SourceControlGitPreferences));
		}

		public void Unload()
		{            
			// Removes exactly the type registered in Initialise, keeping registration balanced
			// across load and unload.
			PreferencesManager.Unregister(typeof(SourceControlGitPreferences));
		}
	}
}
