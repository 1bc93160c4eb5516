/*
 * Adds a regenerate-font entry to the context menu when the selection contains fonts, and
 * regenerates their bitmaps when the entry is chosen. Each font is counted as legacy when it keeps
 * a GMS1 font, or as unavailable when it cannot generate a bitmap. Otherwise it is flagged for
 * regeneration and queued. Queued fonts are saved together, and a result message reports the
 * success flag with the regenerated, legacy and unavailable counts. With nothing queued, the
 * message is shown at once as a failure with zero regenerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.IO;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser.Extensions
{
    internal sealed class GMFont_MenuExtension : IAssetMenuExtension
    {
        #region IAssetMenuExtension Members

        public Type[] SupportedTypes
        {
            get { return m_supportedTypes; }
        }

        public void AddMenuEntries(AssetBrowserModule _assetBrowser, IEnumerable<IdReference> _selectedAssets, IdReference _primaryAsset, ContextMenu _menu)
        {
            // OfType drops resources that are not GMFont, nulls included. ToList fixes the set
            // now, so the menu action works on the fonts selected when the menu was built.
            List<GMFont> fonts = _selectedAssets.Select( _id => _id.resource )
                                                .OfType<GMFont>()
                                                .ToList();

            if ( fonts.Count > 0 )
            {
                // Two or more fonts pick the plural label; for example, three fonts give
                // ResourceNode_RegenerateFonts.
                string localisation = fonts.Count > 1 ? "ResourceNode_RegenerateFonts" : "ResourceNode_RegenerateFont";

                _menu.AddLocalisedEntry( localisation, () => RegenerateFonts( fonts ) );
            }
        }
        #endregion // IAssetMenuExtension Members

        #region Private Implementation

        private static void RegenerateFonts(IReadOnlyList<GMFont> _fonts)
        {
            int legacyCount = 0;
            int unavailableCount = 0;
            List<ResourceBase> dirtyFonts = new List<ResourceBase>();

            foreach (GMFont font in _fonts)
            {
                // The order of checks matters: a font that keeps a GMS1 font counts as legacy even
                // if it also cannot generate a bitmap, so no font is counted twice.
                if (font.maintainGms1Font)
                {
                    legacyCount += 1;
                }
                else if (!font.canGenerateBitmap)
                {
                    unavailableCount += 1;
                }
                else
                {
                    font.regenerateBitmap = true;
                    dirtyFonts.Add( font );
                }
            }

            // The desktop id is read before the save, so the callback reports on the desktop that
            // was current when regeneration started.
            int desktop = WindowManager.CurrentDesktopID;
            if (dirtyFonts.Count == 0)
            {
                TextureHelper.ShowRegeneratedFontTextureMessage(false, desktop, 0,
                    legacyCount, unavailableCount,
                    "machine.Font Editor.SuccessRegenerateDialog",
                    "machine.Font Editor.FailureRegenerateDialog");
                return;
            }

            IDE.SaveSelectedResources(dirtyFonts, _success => TextureHelper.ShowRegeneratedFontTextureMessage(
                _success, desktop, dirtyFonts.Count,
                legacyCount, unavailableCount,
                "machine.Font Editor.SuccessRegenerateDialog",
                "machine.Font Editor.FailureRegenerateDialog"));
        }

        #endregion // Private Implementation

        #region Private Data

        private readonly Type[] m_supportedTypes = new Type[] { typeof( GMFont ) };

        #endregion // Private Data
    }
}
