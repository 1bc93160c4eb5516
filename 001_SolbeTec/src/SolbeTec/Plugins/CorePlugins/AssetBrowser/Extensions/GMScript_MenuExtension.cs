/*
 * Adds entries that switch selected scripts between drag-and-drop and code form. Selected scripts
 * are split by their isDnD flag, and each non-empty group gets its own entry. Converting a set
 * that contains any DnD script first asks for confirmation. The file watcher ignores each script
 * while it is converted and is told to watch it again in the last callback. DnD scripts have their
 * document converted before the DnD flag is cleared and open tabs are closed. Code scripts have
 * their tabs closed first and then the flag set. In both cases the editor is reopened when a tab
 * was closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.DnD;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser.Extensions
{
    internal class GMScript_MenuExtension : IAssetMenuExtension
    {
        #region IAssetMenuExtension Members

        public Type[] SupportedTypes
        {
            get { return m_supportedTypes; }
        }

        public void AddMenuEntries(AssetBrowserModule _assetBrowser, IEnumerable<IdReference> _selectedAssets, IdReference _primaryAsset, ContextMenu _menu)
        {
            // These are deferred queries, so the split into DnD and code scripts is worked out
            // again when an entry runs, using the flags at that time.
            IEnumerable<GMScript> scripts = _selectedAssets.Select( _id => _id.resource as GMScript ).Where( _res => _res != null );
            List<MenuEntryDef> convertCmds = new List<MenuEntryDef>();
            if( scripts.Any() )
            {
                IEnumerable<GMScript> dndScripts = scripts.Where( _script => _script.isDnD );
                IEnumerable<GMScript> gmlScripts = scripts.Where( _script => !_script.isDnD );
                if ( dndScripts.Any()) 
                {
                    _menu.AddLocalisedEntry( "ResourceNode_DndToScript",
                                            () => ConvertDnD( dndScripts ) );
                }
                if ( gmlScripts.Any() )
                {
                    _menu.AddLocalisedEntry( "ResourceNode_ScriptToDnd",
                                            () => ConvertDnD( gmlScripts ) );
                }
            }
        }
        #endregion // IAssetMenuExtension Members

        #region Private Implementation

        private void ConvertDnD(IEnumerable<GMScript> _scripts)
        {
            // Confirmation is asked only when at least one script is DnD; converting code scripts
            // to DnD runs at once without a prompt.
            if ( _scripts.Any( _script => _script.isDnD ) )
            {
                ConfirmDialog.ShowDialog( "OKCancelDialog",
                                        _result => { if (_result == ConfirmDialog.eResult.OK)
                                                     {
                                                       foreach (GMScript script in _scripts)
                                                       {
                                                         ConvertDnD(script);
                                                       }
                                                     }
                                                    }, "DnDConvert_Warning", "DnDConvert_WarningTitle",
                                                    "cloud.AssetBrowser.Confirm Dialogs.convertDnDConfirm",
                                                    true );
            }
            else
            {
                foreach ( GMScript script in _scripts )
                {
                    ConvertDnD(script);
                }
            }
        }

        private void ConvertDnD(GMScript _script)
        {
            GMProject project = _script.project.resource as GMProject;
            // The watcher ignores the script while its file is rewritten; each branch tells it to
            // watch the script again inside its final callback.
            project.Watcher.IgnoreResource(_script.id);
            string scriptPath = _script.adapter<GMScriptAdapter>().GetScriptPath();
            if ( _script.isDnD )
            {
                // NoUI runs the conversion without its own interface. The document is converted
                // before the DnD flag is cleared and before the tabs are closed.
                DnDManager.ConvertDocument( scriptPath, eDnDConversionFlags.NoUI, (_converted) =>
                {
                    ResourcesHelper.SetDnD( _script.id, null, false );
                    DocumentTabItem.CloseTabs( scriptPath, _closedAny =>
                    {
                        if ( _closedAny )
                        {
                            ResourcesHelper.OpenResourceEditor( _script.id );
                        }
                    } );
                    project.Watcher.UnignoreResource( _script.id );
                } );
            }
            else
            {
                // Tabs close before the flag is set, so no editor for the script path stays open
                // as the script becomes DnD. Reopening only when a tab was closed brings back the
                // editor the user had open.
                DocumentTabItem.CloseTabs( scriptPath, _closedAny =>
                {
                    ResourcesHelper.SetDnD( _script.id, null, true );
                    if ( _closedAny )
                    {
                        ResourcesHelper.OpenResourceEditor( _script.id );
                    }

                    project.Watcher.UnignoreResource( _script.id );
                } );
            }
        }
        #endregion // Private Implementation

        #region Private Member Data

        private Type[] m_supportedTypes = new Type[] { typeof( GMScript ) };

        #endregion // Private Member Data
    }
}
