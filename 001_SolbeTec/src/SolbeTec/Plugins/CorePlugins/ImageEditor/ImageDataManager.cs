/// @file
/// @brief contains the ImageDataManager class.

using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;

using SolbeTec.Resources;

using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;

/// @namespace SolbeTec.Plugins.CorePlugins.ImageEditor
namespace SolbeTec.Plugins.CorePlugins.ImageEditor





{
/////////////////////////////////////////////////////////////////////////////
//! Manages all access to the actual ImageData.
internal class ImageDataManager

{
   /// <summary>
   /// Receives the image data and the index of the frame whose texture was created or updated.
   /// </summary>
   public delegate void FrameLoadedCallback(ImageData _imageData, int _frameIndex);
   public delegate void PreviewEvent(bool _bPreviewActive);

   public int FrameCount { get { return m_imageData.FrameCount; } }

   /// <summary>
   /// Raised with frame 0 after LoadImageData and whenever the image size changes. It is also
   /// raised for a frame whose texture was newly created during Process.
   /// </summary>
   public WeakEvent<FrameLoadedCallback> OnFrameTextureCreated;
   /// <summary>
   /// Raised from Process for each dirty frame after it is re-composited, and for a dirty preview
   /// frame under its source frame index.
   /// </summary>
   public WeakEvent<FrameLoadedCallback> OnFrameTextureUpdated;

   public ImageData GetImageData()

   {
      return m_imageData;
   }


   public ImageDataManager(ImageEditorModule _imageEditor, GMSprite _spriteRes)

   {
      m_imageData = new ImageData(_imageEditor, _spriteRes);
      // After the image data is rebuilt, the gallery refreshes only if a texture-created handler
      // is attached and the sprite has at least one frame.
      m_imageData.OnPostRebuiltImageData += delegate ()
      {
         if (OnFrameTextureCreated != null)

         {
            if (0 < _spriteRes.frames.Count)

            {
               _imageEditor.Gallery.RefreshFrames();
            }
         }
      };
   }


   public void LoadImageData(bool _bDeferLoad)

   {
      m_imageData.LoadImages(_bDeferLoad);

      if (OnFrameTextureCreated != null)

      {
         OnFrameTextureCreated.Throw(new object[] { m_imageData, 0 });
      }
   }

   /// <summary>
   /// Clears both events before tearing down the preview and the image data. Unlike DisablePreview,
   /// DisposePreview raises no OnPreviewToggled.
   /// </summary>
   public void Destroy()

   {
      OnFrameTextureCreated = null;
      OnFrameTextureUpdated = null;

      DisposePreview();
      if (m_imageData != null)

      {
         m_imageData.Destroy();
      }
   }



   public ImageFrame GetFrame(int _frame)

   {
      if (m_imageData != null)

      {
         return m_imageData.GetFrame(_frame);
      }

      return null;
   }

   //! set dirty regions. _layer can be -1 for all layers
   public void SetDirty(int _frame, int _layer = -1, irect _dirtyRect = null)

   {
      // The rectangle is clamped to the image bounds. If nothing is left, for example a rectangle
      // lying wholly outside the image, the call returns without marking anything.
      if (_dirtyRect != null)

      {
         _dirtyRect = ImageUtils.ClampRegion(_dirtyRect, m_imageData.Width, m_imageData.Height);

         if (_dirtyRect.w <= 0 || _dirtyRect.h <= 0)
         {
            return;
         }
      }

      ImageFrame frame = m_imageData.GetFrame(_frame);

      if (frame != null)

      {
         frame.SetDirty(_dirtyRect);

         // The layer's flag is set only when GetLayer returns a layer for the index. The frame has
         // already been marked either way.
         ImageLayer layer = frame.GetLayer(_layer);

         if (layer != null)

         {
            layer.Dirty = true;
         }
      }
   }


   internal void SetLayerVisibility(int layerIndex, bool bVisible)

   {
      m_imageData.SetLayerVisibility(layerIndex, bVisible);
   }

   /// <summary>
   /// frameIndex counts every entry, null ones included, so it always matches the frame's position
   /// in Frames.
   /// </summary>
   internal void Process(float _elapsedSeconds)

   {
      int frameIndex = 0;

      foreach (ImageFrame frame in m_imageData.Frames)

      {
         if (frame != null && frame.Dirty)

         {
            frame.UpdateLayerTextures();
            frame.Recomposite();

            // TextureCreated is cleared after the event, so the created event fires once per new
            // texture, ahead of the updated event.
            if (frame.TextureCreated)

            {
               if (OnFrameTextureCreated != null)

               {
                  OnFrameTextureCreated.Throw(new object[] { m_imageData, frameIndex });
               }

               frame.TextureCreated = false;
            }

            if (OnFrameTextureUpdated != null)

            {
               OnFrameTextureUpdated.Throw(new object[] { m_imageData, frameIndex });
            }
         }

         ++frameIndex;
      }

      // A size change raises the created event once, for frame 0, and then clears the flag.
      if (m_imageData.SizeChanged)

      {
         if (OnFrameTextureCreated != null)

         {
            OnFrameTextureCreated.Throw(new object[] { m_imageData, 0 });
         }

         m_imageData.SizeChanged = false;
      }


      // The preview frame is not part of Frames, so it is updated here on its own and reported
      // under the index of the frame it previews.
      if (m_previewFrame != null && m_previewFrame.Dirty)

      {
         m_previewFrame.UpdateLayerTextures();
         m_previewFrame.Recomposite();

         if (OnFrameTextureUpdated != null)

         {
            OnFrameTextureUpdated.Throw(new object[] { m_imageData, m_previewFrameIndex });
         }
      }
   }


   //! ---------------------------------------------------------------------------------
   //! frame preview functionality.
   //!  a preview frame is a separate layer list in the corresponding sprite frame
   //!  the normal layers it replaces are hidden, and reinstated when the preview is turned off

   public ImageFrame GetPreviewFrame()

   {
      return m_previewFrame;
   }

   public Boolean EffectPreviewEnabled { get { return m_previewFrame != null; } }

   /// <summary>
   /// An existing preview frame is reused, but its layers are recopied from the source frame on
   /// every call. OnPreviewToggled fires before m_previewFrameIndex is updated, so handlers still
   /// see the previous index. Setting Dirty makes the next Process composite the preview.
   /// </summary>
   public void EnablePreview(int _srcFrameIndex)

   {
      ImageFrame imageFrame = m_imageData.GetFrame(_srcFrameIndex);

      if (m_previewFrame == null)

      {
         m_previewFrame = new ImageFrame(m_imageData, imageFrame.SpriteFrame, true); // isEffect = true
      }

      m_previewFrame.CopyLayersFrom(imageFrame);

      if (OnPreviewToggled != null)

      {
         OnPreviewToggled.Throw(new object[] { true });
      }

      m_previewFrameIndex = _srcFrameIndex;

      m_previewFrame.Dirty = true;
   }
   public WeakEvent<PreviewEvent> OnPreviewToggled; //!< called when preview mode is toggled

   /// <summary>
   /// Does nothing when no preview is active.
   /// </summary>
   public void SetPreviewDirty(int _layerIx)

   {
      if (m_previewFrame != null)

      {
         m_previewFrame.Dirty = true;
         ImageLayer imageLayer = m_previewFrame.GetLayer(_layerIx);

         if (imageLayer != null)

         {
            imageLayer.Dirty = true;
         }
      }
   }

   /// <summary>
   /// Raises OnPreviewToggled(false) even when no preview existed.
   /// </summary>
   public void DisablePreview()

   {
      DisposePreview();

      if (OnPreviewToggled != null)

      {
         OnPreviewToggled.Throw(new object[] { false });
      }
   }


   private void DisposePreview()

   {
      if (m_previewFrame != null)

      {
         m_previewFrame.Destroy();
         m_previewFrame = null;
      }
   }

   private ImageFrame m_previewFrame;


   //! merge the specified list of layers together
   internal List<Bitmap32> MergeLayers(IList<int> layerList)

   {
      return m_imageData.MergeLayers(layerList);
   }

   //! merge the specified list of layers together
   internal List<Bitmap32> MergeLayers(IList<GMImageLayer> layerList)
   {
      return m_imageData.MergeLayers(layerList);
   }

   public int GetLayerIndex(GMImageLayer _layer, bool _includeFolders)
   {
      return m_imageData.GetLayerIndex(_layer, _includeFolders);
   }

   /// <summary>
   /// Stays -1 until EnablePreview is first called. DisposePreview does not reset it.
   /// </summary>
   private int m_previewFrameIndex = -1;

   private ImageData m_imageData; //!< The source image data we work with
}
} // namespace SolbeTec.Plugins.CorePlugins.ImageEditor
