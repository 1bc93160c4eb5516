/*
 * Adds sprite-specific double-click and context-menu behaviour to the asset browser. A
 * double-click opens the image editor only when the preference allows it and the sprite is of
 * standard type. The image-as-sprite menu entry opens a multi-select file dialog, creates a new
 * sprite beside the clicked one and passes the chosen files to the new sprite's adapter for
 * import. A failure in that callback shows a warning dialog that replaces any earlier one.
 */
using Core.CoreOS.FileAPI;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser.Extensions
{
    internal class GMSprite_MenuExtension : IAssetExtension, IAssetMenuExtension
    {
        /// <summary>
        /// Tracks the one open import-failure warning, if there is one, so that a later failure can
        /// close it first.
        /// </summary>
        private MessageDialog m_importFailedDialog;

        // Asset Resource Type
        public System.Type ResourceType
        {
            get { return typeof(GMSprite); }
        }

        // IAssetExtenstion

        public IconParams InfoIconStyle(IdReference assetId)
        {
            return null;
        }



        public bool DoubleClickFunction(IdReference _resId)
        {
            GMSprite resource = _resId.resource as GMSprite;
            if (resource != null)
            {
                if (AssetBrowserModule.Preferences.editImageOnDoubleClick)
                {
                    if (resource.type == eGMSpriteType.STANDARD)
                    {
                        Command.execute("open_image_editor", resource.id);
                        return true;
                    }
                }
            }
            // Returning false tells the caller that nothing was handled, for example for a
            // non-standard sprite or when the preference is off.
            return false;
        }

        // IAssetMenuExtenstion

        private System.Type[] m_supportedTypes = new System.Type[] { typeof(GMSprite) };

        public System.Type[] SupportedTypes
        {
            get { return m_supportedTypes; }
        }

        public void AddMenuEntries(AssetBrowserModule _assetBrowser, IEnumerable<IdReference> _selectedAssets, IdReference _primaryAsset, ContextMenu _menu)
        {
            // Only the primary asset decides which entries appear, and the other selected assets
            // are ignored. A null primary adds no entries.
            var sprite = _primaryAsset?.resource as GMSprite;
            if (sprite != null)
            {
                _menu.AddLocalisedEntry("ResourceNode_ImageAsSprite", () => { CreateSpriteFromImage(_assetBrowser, sprite); });
                _menu.AddLocalisedEntry("ResourceNode_OpenInImageEditor", () => { Command.execute("open_image_editor", sprite.id); });
            }
        }

        private void CreateSpriteFromImage(AssetBrowserModule _assetBrowser, GMSprite _sprite)
        {
            System.Console.WriteLine("create sprite from image (as sibling of {0}", _sprite.name);

            // force an image import

            IOpenFileDialog dialog = FileSystem.OpenFileDialog();
            dialog.Filters = ResourcesHelper.GetSpriteFileFilters();
            dialog.MultiSelect = true;
            dialog.SelectFolder = false;
            dialog.InitialDirectory = IDE.DefaultFileImportPath;

            dialog.ShowDialog((result, data) =>
            {
                try
                {
                    // Any result that is not a list of paths ends the callback without any effect.
                    List<string> dragFileList = result as List<string>;
                    if (dragFileList == null)
                        return;

                    if (!dragFileList.Any())
                    {
                        return;
                    }

                    IDEAssetData sprite_data = IDEAssetData.GetData<GMSprite>();

                    // If creation fails or yields something other than a sprite, nothing is
                    // imported.
                    GMSprite spawn_sprite = AssetHelper.AddNewResource(_assetBrowser, _sprite.id, sprite_data)?.resource as GMSprite;
                    if (spawn_sprite != null)
                    {
                        spawn_sprite.adapter<GMSpriteAdapter>().ImportImageFiles(dragFileList);
                    }
                }
                catch 
                {
                    // The earlier warning is closed before a new one opens, so repeated failures
                    // never stack dialogs.
                    if (m_importFailedDialog != null)
                        m_importFailedDialog.Close(eWindowCloseReason.Programmatic);

                    m_importFailedDialog = MessageDialog.ShowWarning("Dialog_ImportFailed_Title", "Dialog_ImportFailed_Msg");
                    m_importFailedDialog.OnDestroyed += _g => 
                    {
                        // The identity check stops a late destroy event from an older dialog
                        // clearing a newer one.
                        if (_g == m_importFailedDialog)
                            m_importFailedDialog = null;
                    };

                }
            }, null);
        }

    }
}
