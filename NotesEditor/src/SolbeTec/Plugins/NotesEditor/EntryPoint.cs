/*
 * Plugin entry point for the notes editor. Initialise registers one command that opens
 * NotesEditorModule and hooks the module's startup note opener to project loading. Unload does
 * nothing.
 */
using System.Collections.Generic;
using CorePlugins;
using CorePlugins.Attributes;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.NotesEditor
{
	public sealed class EntryPoint : global::CorePlugins.IPlugin
	{
		public string Name                      { get { return "NotesEditor"; } }
		public string FeatureFlag               { get { return ""; } }

		public void Initialise( out List<global::CorePlugins.Attributes.PluginFunction> pluginCommands )
		{
			pluginCommands = new List<global::CorePlugins.Attributes.PluginFunction>();
			pluginCommands.Add( new global::CorePlugins.Attributes.PluginFunction( "open_yy_note_editor", "open_note_editor", "Open the note editor", "create", typeof( NotesEditorModule ) ) );

			// Subscribed with DoEveryTime, so OpenNotesInMarkdown runs after each project load,
			// not only the first.
			IDE.OnProjectLoaded.DoEveryTime(NotesEditorModule.OpenNotesInMarkdown);
		}

		public void Unload()                    { }
	}
}
