using System.Collections.Generic;
using Core.CoreOS.Input;
using CorePlugins.Attributes;
using Graphics;
using SolbeTec;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.AnimCurveEditor
{
    /// This is the utility class that is responsible for exposing the messages and comms with the plugin in the IDE. Refer to IPlugin for details about the functions.
    /// 
	public sealed class EntryPoint : global::CorePlugins.IPlugin
	{
		/// <summary>
		/// Fixed plugin name the IDE uses to identify this plugin; changing it changes how the IDE
		/// refers to it.
		/// </summary>
		public string Name
		{
			get { return "AnimCurveEditor"; }
		}
		public string FeatureFlag
		{
			// An empty feature flag keeps this plugin from being gated behind any flag.
			get { return ""; }
		}
		/// <summary>
		/// Registers the open and close commands under their script names, then runs the module's
		/// one-time setup.
		/// </summary>
		public void Initialise(out List<global::CorePlugins.Attributes.PluginFunction> pluginCommands)
		{
			pluginCommands = new List<global::CorePlugins.Attributes.PluginFunction>();
			// Only the open command names AnimCurveEditorModule as the type to create; the close
			// command acts on an editor instance that already exists.
			pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_open_animcurve_editor", "open_anim_curve_editor", "Opens workspace anim curve editor", "create", typeof(AnimCurveEditorModule)));
			pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("yy_close_animcurve_editor_instance", "close_anim_curve_editor", "Close the given instance of an anim curve editor", "function"));

			// Runs after the commands are registered, so the module's setup can rely on them.
			AnimCurveEditorModule.PluginInitialised();
		}
		public void Unload()
		{
            AnimCurveEditorModule.Unload();
        }
	}
}
