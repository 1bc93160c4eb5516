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
	public sealed class EntryPoint : IPlugin
	{
		public string Name                      { get { return "NotesEditor"; } }
		public string FeatureFlag               { get { return ""; } }

		public void Initialise( out List<PluginFunction> pluginCommands )
		{
			pluginCommands = new List<PluginFunction>();
			// Opening a note through open_yy_note_editor activates NotesEditorModule.
			pluginCommands.Add( new PluginFunction( "open_yy_note_editor", "open_note_editor", "Open the note editor", "create", typeof( NotesEditorModule ) ) );

			// DoEveryTime runs the handler on every project load in the session, not just the
			// first.
			IDE.OnProjectLoaded.DoEveryTime(NotesEditorModule.OpenNotesInMarkdown);
		}

		public void Unload()                    { }
	}
}
