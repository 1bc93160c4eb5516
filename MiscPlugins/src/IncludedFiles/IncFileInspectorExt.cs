/*
 * Picks the GMIncludedFile entries out of the given resources, runs the
 * "open_included_files_editor" command and opens their editors, then removes them from the
 * caller's list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.Inspector; // InspectorResourceExt
using SolbeTec.Resources; // ResourcesHelper, ResourceBase, GMIncludedFile

namespace SolbeTec.Plugins.MiscPlugins.IncludedFiles
{
    class IncFileInspectorExt : InspectorResourceExt
    {
        public override Type SupportedType => typeof ( GMIncludedFile );

        public override void OpenResourceEditors ( ref List<ResourceBase> _resources )
        {
            var inc_files = _resources.Select ( _res => _res as GMIncludedFile )
                .Where ( _incFile => _incFile != null );

            if ( inc_files.Any ( ) )
            {
                Command.execute ( "open_included_files_editor" );
                ResourcesHelper.OpenResourceEditors ( inc_files, null );

                // The ref parameter lets this give the caller a new list without the included
                // files; when there are none, the list is left as it was.
                _resources = _resources.Except ( inc_files ).ToList ( );
            }
        }
    }
}
