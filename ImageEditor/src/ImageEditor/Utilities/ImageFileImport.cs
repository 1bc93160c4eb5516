/*
 * Imports image files into a sprite either as new frames or as new layers. ShowImportFileDialog
 * passes the chosen paths to ImportImageFiles, which loads every supported file through
 * asynchronous callbacks and, once the last callback has run, hands the successfully loaded
 * bitmaps to ImportImages in selection order. If every bitmap matches the canvas size they are
 * added directly inside an undoable action; otherwise an ImportImageDialog is shown and its
 * confirmation drives ImportResize, which crops, scales or grows the canvas before adding them. A
 * bitmap-to-filename map names new layers, and the caller-set LayerFolder and LayerIndex choose
 * where layers go; all three are reset after an import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.ImageEditor.Data;
using SolbeTec.Plugins.ImageEditor.UI;
using SolbeTec.Plugins.SpriteEditor.Resize;
using SolbeTec.Resources;
using SolbeTec.Utils;
namespace SolbeTec.Plugins.ImageEditor.Utilities
{
    public class ImageFileImport
    {
        private ImageEditorModule m_editor;
        private GMSprite m_spriteResource;
        /// <summary>
        /// Set by the caller before importing as layers; passed to AddLayer for each new layer and
        /// reset to null and 0 once an import finishes.
        /// </summary>
        public GMImageFolderLayer LayerFolder;
        public int LayerIndex;

#region File Import

        // Maps each loaded bitmap to its source filename, used to name imported layers
        private Dictionary<Bitmap32, string> m_bitmapToFilename;

        public ImageFileImport(ImageEditorModule _editor, GMSprite _sprite)
        {
            m_editor = _editor;
            m_spriteResource = _sprite;
        }

        internal void ShowImportFileDialog(bool _asLayers)
        {
            IOpenFileDialog fileDialog = FileSystem.OpenFileDialog();
            fileDialog.Filters.Add(new Tuple<string, string>(Core.Utils.Language.GetString("FileFilters_ImageFiles"), TelvoTia.GetExtensionFilter()));
            // Several files can be picked at once, each becoming its own frame or layer.
            fileDialog.MultiSelect = true;
            fileDialog.InitialDirectory = IDE.DefaultFileImportPath;
            fileDialog.ShowDialog((_result, _userData) =>
            {
                // Only a list of paths starts an import; any other result and the error callback
                // do nothing.
                if (_result is List<string> files)
                    ImportImageFiles(files, _asLayers);
            },
                (_result, _message, _userData) => { }
            );
        }

        public void ImportImageFiles(IReadOnlyList<string> _files, bool _asLayers)
        {
            // A null list, or a list with no supported extensions, returns before any state is
            // touched.
            if (_files == null)
                return;

            List<string> imageFiles = _files.Where(TelvoTia.HasSupportedExtension).ToList();
            if (imageFiles.Count == 0)
                return;

            //Load Images
            int loadCount = imageFiles.Count;
            m_bitmapToFilename = new Dictionary<Bitmap32, string>();
            // Filled by index so the bitmaps keep the order of imageFiles whatever order the loads
            // complete in.
            Bitmap32[] bitmaps = new Bitmap32[loadCount];
            foreach (string filename in imageFiles)
            {
                string filename1 = filename; //Thread copy
                ImageManager.Load(filename, ((_imgRef, _bSuccess, _manualUpdate, _dirtyRect) =>
                {
                    Bitmap32 bitmap = null;
                    if (_bSuccess)
                    {
                        bitmap = new Bitmap32(_imgRef.width, _imgRef.height, _imgRef.Raw);
                        // The slot is found from the file's position in the filtered list, which
                        // is why the path is copied into filename1 for the callback.
                        bitmaps[imageFiles.IndexOf(filename1)] = bitmap;
                        m_bitmapToFilename[bitmap] = filename1;
                    }

                    // Releases this callback's reference to the loaded image on success and on
                    // failure alike.
                    _imgRef.DecRefCount();

                    // Every callback decrements the counter, including failed loads, so the import
                    // runs once after all files have reported; failed files leave null slots that
                    // are filtered out here.
                    if (--loadCount == 0)
                        ImportImages(bitmaps.Where(_b => _b != null).ToList(), _asLayers);
                }
                ));
            }
        }

        /// <summary>
        /// Decides whether the bitmaps can be added as they are or the user must first choose how
        /// to resize them.
        /// </summary>
        private void ImportImages(List<Bitmap32> _bitmaps, bool _asLayers)
        {
            //Check if imported images meet the current canvas size 
            bool bNeedResize = false;
            ImageData curImage = m_editor.ImageManager.GetImageData();
            int w = curImage.Width;
            int h = curImage.Height;

            // The largest width and largest height may come from different bitmaps; 64 by 32 and
            // 48 by 80 give 64 by 80, which the dialog shows as the canvas-resize size.
            ipoint maxVal = new ipoint();
            foreach (Bitmap32 b in _bitmaps)
            {
                maxVal.x = Math.Max(maxVal.x, b.Width);
                maxVal.y = Math.Max(maxVal.y, b.Height);
                // Any bitmap differing from the canvas in either dimension sends the whole batch
                // through the dialog.
                if (b.Width != w || b.Height != h)
                {
                    bNeedResize = true;
                }
            }
        
            if (!bNeedResize)
            {
                //import if images sizes are the same now, no need to opt the user
                GMImageLayer layerId = null;
                // All frames or layers from one import form a single undo step; with an empty list
                // the action and its cleanup still run.
                UndoManager.DoUndoableAction("Import Image", m_spriteResource, () =>
                {
                    foreach (Bitmap32 b in _bitmaps)
                    {
                        // As frames, each bitmap becomes a new frame holding one image; as layers,
                        // it becomes a new layer whose image in every existing frame is set to
                        // that bitmap.
                        if (!_asLayers)
                        {
                            TelvoTia evdarenImg = new TelvoTia(b.Width, b.Height, b.Data);
                            List<TelvoTia> images = new List<TelvoTia>() {evdarenImg};
                            m_spriteResource.adapter<GMSpriteAdapter>().AddFrame(images);
                        }
                        else
                        {
                            GMImageLayer id = m_editor.SpriteResource.adapter<GMSpriteAdapter>().AddLayer(LayerFolder, LayerIndex);
                            id.displayName = RalvoVel.GetFileNameWithoutExtension(m_bitmapToFilename[b]);
                            layerId = id;
                            foreach (GMSpriteFrame frame in m_spriteResource.frames)
                            {
                                GMSpriteBitmap frameLayer = (GMSpriteBitmap)frame.adapter<GMSpriteFrameAdapter>().GetLayerImage(id);
                                frameLayer.adapter<GMSpriteBitmapAdapter>().Update(b.Width, b.Height, b.Data);
                            }
                        }
                    }
                    // The last layer created is selected in the layer view.
                    if (_asLayers && layerId != null)
                        m_editor.LayerView.SetSelectedLayer(layerId);

                    //cleanup
                    m_bitmapToFilename = null;
                    LayerFolder = null;
                    LayerIndex = 0;
                });
            }
            else
            {
                //open import confirm dialog
                ImportImageDialog importDlg = new ImportImageDialog(m_editor.ModulePackage.WindowManager, maxVal); 
                // The dialog is sized by maxVal; the handler is attached after showing it and runs
                // only when OK is pressed, since Cancel closes without raising the event.
                m_editor.ShowDialog(importDlg, null);

                importDlg.OnDialogConfirm.DoEveryTime((_resizeType, _bScale, _interp, _cropPos) =>
                {
                    ImportResize(_bitmaps, _resizeType, _bScale, _interp, _cropPos, _asLayers);
                    LayerFolder = null;
                    LayerIndex = 0;
                });
            }
        }

        /// <summary>
        /// Applies the dialog's choices: ResizeCanvas grows the sprite to the largest bitmap size,
        /// while ResizeImportedImage crops or scales each differing bitmap to the current canvas
        /// size.
        /// </summary>
        private void ImportResize(List<Bitmap32> _bitmaps, ImportImageDialog.eResizeType _resizeType, bool _bScale, eImageInterp _interp, int _cropPos, bool _asLayers)
        {

            // The canvas size is read before any canvas resizing below.
            ImageData imgData = m_editor.ImageManager.GetImageData();
            int w = imgData.Width;
            int h = imgData.Height;
            
            GMImageLayer layerId = null;
            int maxW = 0, maxH = 0;
            if (_resizeType == ImportImageDialog.eResizeType.ResizeCanvas)
            {
                foreach (Bitmap32 b in _bitmaps)
                {
                    maxW = Math.Max(b.Width, maxW);
                    maxH = Math.Max(b.Height, maxH);
                }
                // The canvas change is made here, before and outside the undoable action; scale
                // mode uses the chosen interpolation and crop mode casts the position index to
                // eAnchor.
                if (_bScale)
                    SpriteResizeHelper.ScaleCanvas(maxW, maxH, _interp, m_spriteResource, false);
                else
                    SpriteResizeHelper.ResizeCanvas(maxW, maxH, (eAnchor)_cropPos, m_spriteResource, false);
            }

            Action action = () =>
            {
                ipoint destPt;
                irect srcRect;

                if (_resizeType == ImportImageDialog.eResizeType.ResizeCanvas)
                {
                    // Inside the action the sprite's size is set to the largest bitmap dimensions,
                    // for example 64 by 80.
                    m_spriteResource.width = maxW;
                    m_spriteResource.height = maxH;
                    foreach (Bitmap32 b in _bitmaps)
                    {
                        Bitmap32 useB = b;
                        // Bitmaps not already at the new size are copied into a new bitmap of that
                        // size using the region and offset from CalculateResize; position 4 is
                        // used here whatever _cropPos was.
                        if (b.Width != maxW || b.Height != maxH)
                        {
                            int cropPos = 4;
                            ImageData.CalculateResize(b.Width, b.Height, imgData.Width, imgData.Height, cropPos, out destPt, out srcRect);
                            useB = new Bitmap32(maxW, maxH);
                            useB.PasteBitmapRegion(b, srcRect, destPt);
                        }
                        if (!_asLayers)
                        {
                            TelvoTia evdarenImg = new TelvoTia(useB.Width, useB.Height, useB.Data);
                            List<TelvoTia> images = new List<TelvoTia>() { evdarenImg };
                            m_spriteResource.adapter<GMSpriteAdapter>().AddFrame(images);
                        }
                        else
                        {
                            GMImageLayer id = m_spriteResource.adapter<GMSpriteAdapter>().AddLayer(LayerFolder, LayerIndex);
                            // The filename lookup uses the original b because only the loaded
                            // bitmaps are keys, not useB.
                            id.displayName = RalvoVel.GetFileNameWithoutExtension(m_bitmapToFilename[b]);
                            layerId = id;
                            foreach (GMSpriteFrame frame in m_spriteResource.frames)
                            {
                                GMSpriteBitmap frameLayer = (GMSpriteBitmap)frame.adapter<GMSpriteFrameAdapter>().GetLayerImage(id);
                                frameLayer.adapter<GMSpriteBitmapAdapter>().Update(useB.Width, useB.Height, useB.Data);
                            }
                        }
                    }
                }
                else //Import resize image
                {
                    foreach (Bitmap32 b in _bitmaps)
                    {
                        Bitmap32 processed = b;
                        // Bitmaps already at the canvas size are added unchanged; others are
                        // cropped at the chosen position or scaled with the chosen interpolator to
                        // exactly the canvas size.
                        if (b.Width != w || b.Height != h )//To fit the size.
                        {
                            if (!_bScale)//Crop
                            {
                                int cropPos = _cropPos;
                                ImageData.CalculateResize(b.Width, b.Height, imgData.Width, imgData.Height, cropPos,
                                    out destPt, out srcRect);
                                processed = new Bitmap32(imgData.Width, imgData.Height);
                                processed.PasteBitmapRegion(b, srcRect, destPt);
                            }
                            else
                            {
                                processed = b.ScaleBitmap(imgData.Width, imgData.Height,
                                    InterpolatorFactory.GetInterpolator(_interp));
                            }
                        }

                        if (!_asLayers)
                        {
                            TelvoTia evdarenImg = new TelvoTia(processed.Width, processed.Height, processed.Data);
                            List<TelvoTia> images = new List<TelvoTia>() {evdarenImg};
                            m_spriteResource.adapter<GMSpriteAdapter>().AddFrame(images);
                        }
                        else
                        {
                            GMImageLayer id = m_editor.SpriteResource.adapter<GMSpriteAdapter>().AddLayer(LayerFolder, LayerIndex);
                            // The layer name comes from the original bitmap b, since processed may
                            // be a new bitmap with no entry in the map.
                            id.displayName = RalvoVel.GetFileNameWithoutExtension(m_bitmapToFilename[b]);
                            layerId = id;
                            foreach (GMSpriteFrame frame in m_spriteResource.frames)
                            {
                                GMSpriteBitmap frameLayer = (GMSpriteBitmap)frame.adapter<GMSpriteFrameAdapter>().GetLayerImage(id);
                                frameLayer.adapter<GMSpriteBitmapAdapter>().Update(processed.Width, processed.Height,
                                    processed.Data);
                            }
                        }
                    }

                    // As in ImportImages, the last layer created becomes the selected layer.
                    if (_asLayers && layerId != null)
                        m_editor.LayerView.SetSelectedLayer(layerId);
                }

                //cleanup
                m_bitmapToFilename = null;
            };

            // The frame or layer additions are recorded as one undo step named "Import Image".
            UndoManager.DoUndoableAction("Import Image", m_spriteResource, action);
        }

#endregion
    }
}
