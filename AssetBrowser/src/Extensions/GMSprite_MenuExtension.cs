/*
 * Handles sprite assets: it supplies no info icon, and double-click opens bitmap sprites in the
 * image editor when that preference is on. The context menu offers creating a sprite from images,
 * opening in the image editor, and opening in an external editor. Creating from images shows a
 * multi-select file dialog, then adds a new sprite through the asset helper with the primary
 * sprite as reference and imports the chosen files. An import failure shows one warning dialog,
 * replacing any earlier one still open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;

using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.AssetBrowser.Extensions;

class GMSprite_MenuExtension : IAssetExtension, IAssetMenuExtension
{
    /// <summary>
    /// Holds the import-failure warning currently shown, or null; it is cleared when that dialog is
    /// destroyed.
    /// </summary>
    private MessageDialog m_importFailedDialog;
        
    public Type ResourceType
    {
        get { return typeof(GMSprite); }
    }        

    public IconParams InfoIconStyle(ResourceBase assetId)
    {
        return null;
    }

    public bool DoubleClickFunction(ResourceBase _resId)
    {
        var spriteId = _resId as GMSprite;
        // Only bitmap sprites are claimed; other sprite types return false.
        if ((spriteId is not null) && AssetBrowserModule.Preferences.editImageOnDoubleClick && spriteId.type == eGMSpriteType.Bitmap)
        {
            Command.execute("open_image_editor", spriteId);
            return true;
        }
        
        return false;
    }

    private Type[] m_supportedTypes = new Type[] { typeof(GMSprite) };
        
    public Type[] SupportedTypes => m_supportedTypes;

    public void AddMenuEntries(AssetBrowserModule _assetBrowser, IEnumerable<ResourceBase> _selectedAssets, ResourceBase _primaryAsset,
        ContextMenu _menu)
    {
        var sprite = _primaryAsset as GMSprite;
        
        // All three entries act on the primary sprite only, not on the rest of the selection.
        if ((sprite != null) && !sprite.IsGhost())
        {
            _menu.AddLocalisedEntry("ResourceNode_ImageAsSprite", () =>
            {
                CreateSpriteFromImage(_assetBrowser,sprite);
            });
                
            _menu.AddLocalisedEntry("ResourceNode_OpenInImageEditor", () =>
            {
                Command.execute("open_image_editor", sprite);
            });

            _menu.AddLocalisedEntry("ResourceNode_OpenInExternalEditor", () =>
            {
                Command.execute("open_external_editor", sprite);
            });
                
        }
    }

    private void CreateSpriteFromImage(AssetBrowserModule _assetBrowser, GMSprite _sprite)
    {
        Console.WriteLine("create sprite from image (as sibling of {0}", _sprite.name);
        var openImageDialog = FileSystem.OpenFileDialog();
        openImageDialog.Filters = ResourcesHelper.GetSpriteFileFilters();
        openImageDialog.MultiSelect = true;
        openImageDialog.SelectFolder = false;
        openImageDialog.InitialDirectory = IDE.DefaultFileImportPath;
        
        void FileOpened(object _result, object _data)
        {
            try
            {
                // A cancelled dialog or an empty file list returns without creating a sprite.
                if (_result is not List<string> fileNameList || !fileNameList.Any())
                    return;

                var spriteData = IDEAssetData.GetData<GMSprite>();
                var newSprite = AssetHelper.AddNewResource(_assetBrowser, _sprite, spriteData) as GMSprite;
                
                newSprite?.ImportImageFiles(fileNameList);
            }
            catch
            {
                // Closing the earlier dialog first keeps at most one failure warning open at a
                // time.
                if (m_importFailedDialog != null)
                    m_importFailedDialog.Close(eWindowCloseReason.Cancel);
                m_importFailedDialog = MessageDialog.ShowWarning("Dialog_ImportFailed_Title", "Dialog_ImportFailed_Msg");
                m_importFailedDialog.OnDestroyed.DoEveryTime((_g) =>
                    {
                        // The identity check stops a late destroy event from an older dialog
                        // clearing the reference to a newer one.
                        if (_g == m_importFailedDialog)
                            m_importFailedDialog = null;
                    });
            }
        }

        openImageDialog.ShowDialog(FileOpened, null);
    }
}
