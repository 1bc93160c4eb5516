/*
 * Adds an open-in-mixer entry for selected sounds. The entry logs each selected id's name and runs
 * the open_sound_mixer command with the whole selection as a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser.Extensions
{
    internal class GMSound_MenuExtension : IAssetMenuExtension
    {
        #region IAssetMenuExtension Members

        public Type[] SupportedTypes
        {
            get { return m_supportedTypes; }
        }

        public void AddMenuEntries(AssetBrowserModule _assetBrowser, IEnumerable<IdReference> _selectedAssets, IdReference _primaryAsset, ContextMenu _menu)
        {
            // The entry is added without any check and passes the full selection, including any
            // ids that are not sounds.
            _menu.AddLocalisedEntry( "ResourceNode_OpenInMixer", () => OpenSoundInMixer( _selectedAssets ) );
        }
        #endregion // IAssetMenuExtension Members

        #region Private Member Functions

        private void OpenSoundInMixer(IEnumerable<IdReference> _soundIds)
        {
            foreach ( IdReference id in _soundIds )
            {
                Console.WriteLine("Open in sound mixer:"+id.name);
            }
            // ToList fixes the ids at click time, so the command receives a list rather than the
            // live enumeration.
            Command.execute( "open_sound_mixer", _soundIds.ToList() );
        }

        #endregion // Private Member Functions

        #region Private Member Data

        private Type[] m_supportedTypes = new Type[] { typeof( GMSound ) };

        #endregion // Private Member Data
    }
}
