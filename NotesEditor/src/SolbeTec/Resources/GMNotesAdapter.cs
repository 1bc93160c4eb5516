/*
 * Ties a GMNotes resource to its notes text file on disk through three hooks. Saving writes the
 * file with the resource's file watching paused. Renaming moves the document from the old path to
 * the new one. Refreshing reloads an in-memory document from disk and then asks the code editor to
 * refresh.
 */
using SolbeTec;
using SolbeTec.Utils;
using SolbeTec.Resources.ExecutableCommandFramework;
using System.Collections.Generic;
using Core.CoreOS.Diagnostics;
using Core.CoreOS.FileAPI;
using SolbeTec.Plugins;

namespace SolbeTec.Resources
{
    public class GMNotesAdapter : IDEResourceAdapter
    {
        public GMNotesAdapter( ResourceBase _res ) : base( _res ) { }

        public override IEnumerable<IExecutableCommand> GetSaveCommands()
        {
            var self = Resource as GMNotes;
            // The path is captured when the command is built, so the command writes to the path
            // current at that moment.
            var notesPath = self.GetFullNotesPath();
            // The write runs inside WhileNotWatchingFilesDo, which pauses the resource's file
            // watching while it runs.
            yield return ExecutableCommand.Of( "GMNotesAdapter -- save " + self.name, () => Resource.WhileNotWatchingFilesDo( () =>
            {
                SaveHelper.SaveCodeFile( notesPath, false, self.isModified );
            } ) );
        }

        public override void Renamed( string _oldName )
        {
            var resource = Resource as GMNotes;
            // The old path is built from the previous name so the document can be moved to the
            // path for the current name.
            var oldScriptPath = resource.GetFullNotesPath( _oldName );
            var newScriptPath = resource.GetFullNotesPath();
            DocumentHelper.RenameDocument( oldScriptPath, newScriptPath );
        }

        public override void Refresh()
        {
            base.Refresh();

            var res = Resource as GMNotes;
            // The path is collapsed back to its ${project_dir} macro form, and that form is used
            // for the document lookup, update and refresh command below.
            var textFile = Core.Utils.MacroExpansion.Collapse( "${project_dir}", res.GetFullNotesPath() );

            if ( DocumentHelper.IsDocumentInMemory( textFile ) )
            {
                // Read errors go to the empty handler, which leaves the in-memory document
                // unchanged.
                FileAPI.FileSystem.ReadText( textFile, ( _text, _userdata ) =>
                {
                    DocumentHelper.UpdateDocument( textFile, (string)_text, false );
                },
                (_error, _message, _data) => { }
                );
            }

            // Issued whether or not the document was in memory.
            Command.execute("ce_refresh_document", textFile);
        }
    }
}
