/*
 * Renders a source texture at each requested size, encodes the results on a queue limited to eight
 * workers, saves the files through a source-control action and then writes the new locations back
 * into the preferences. For each size, ProcessRequests draws to a render target, reads the pixels
 * back, queues an ImageGenerationOperation and pushes the pixels into any loaded image at those
 * locations. OnGenerationComplete receives the encoded bytes and starts the saves, and
 * OnSaveComplete invokes the preference setters. Counters track queued, saving and completed work,
 * and the completion strategy runs once both the queue and save counts are zero.
 * InitializeAsyncQueue has to run before ProcessRequests.
 */
using Core.CoreOS.Graphics;
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.PlatformImages
{
  public sealed class PlatformImageProcessor
  {
    /// <summary>
    /// Save actions that have started and have not yet reported completion or error.
    /// </summary>
    int m_currentSaveCount = 0;

    public int m_currentQueueCount { get; private set; }
    /// <summary>
    /// Together with m_totalCount this is reset by CompleteGeneration; m_currentQueueCount is not
    /// reset there.
    /// </summary>
    public int m_completedCount { get; private set; }
    public int m_totalCount { get; private set; }

    public Action OnPostProgressStrategy { get; set; }
    public Action OnPostCompleteGenerationStrategy { get; set; }

    IAsyncQueue m_asyncQueue;
    public float RelativeProgress
    {
      get
      {
        // Gives 0.2 as a base, up to 0.6 for operations that have left the queue and up to 0.2 for
        // completed ones. For example, with total 4, queue 2 and completed 1, this is 0.2 + 0.3 +
        // 0.05 = 0.55, and full completion gives 1.0.
        return 0.2f + (((float)(m_totalCount - m_currentQueueCount) / (float)m_totalCount) * 0.6f) + ((float)m_completedCount / (float)m_totalCount) * 0.2f;
      }
    }
    public void ProcessRequests(Dictionary<ipoint, Dictionary<ImageFormat, List<OptionInfo>>> _locationdata, TelvoTia _sourceData, TextureRef _sourceTexture, int _sourceWidth, int _sourceHeight, eImageGenerationType _generateType, Colour _borderColour)
    {
      foreach (var op in _locationdata)
      {
        // we have a final size in the result.
        ipoint size = op.Key;
        TelvoTia imageToProcess = null;

        // A negative key size means that the source size is kept.
        int destWidth = size.x < 0 ? _sourceWidth : size.x;
        int destHeight = size.y < 0 ? _sourceHeight : size.y;
        int blitWidth = destWidth;
        int blitHeight = destHeight;
        int destOffsetX = 0;
        int destOffsetY = 0;

        TextureRef targetTexture = TextureManager.CreateRenderTarget(new ImageRef(destWidth, destHeight), RendererTextureFlags.Linear, false);
        // Stretch mode, or a source-size key, blits the whole source over the full target without
        // an offset.
        if (size.x >= 0 && size.y >= 0 && _generateType != eImageGenerationType.Stretch)
        {
          // for fit or FillType_Squeeze we need to scale the image and find the bottom left offset to display it at the target size
          float scale = 1.0f;
          float sourceRatioX = (float)size.x / (float)_sourceWidth;
          float sourceRatioY = (float)size.y / (float)_sourceHeight;

          // select the smallest scale to maintain the aspect ratio
          scale = _generateType == eImageGenerationType.KeepAspectRatio ? Math.Min(sourceRatioX, sourceRatioY) : Math.Max(sourceRatioX, sourceRatioY);
          blitWidth = (int)Math.Floor(_sourceWidth * scale);
          blitHeight = (int)Math.Floor(_sourceHeight * scale);
          destOffsetX = (int)Math.Floor((size.x - blitWidth) * 0.5);
          destOffsetY = (int)Math.Floor((size.y - blitHeight) * 0.5);
        }

        Scene.PushRenderTarget(targetTexture, true);
        // The target is filled with the border colour first, so any area the blit leaves uncovered
        // shows that colour.
        Scene.DrawQuad(0, 0, destWidth, destHeight, _borderColour, null);
        Scene.DrawTexturedQuadRegion(_sourceTexture, new rect(destOffsetX, destOffsetY, blitWidth, blitHeight, true), new rect(0, 0, _sourceWidth, _sourceHeight, false));
        Scene.PopRenderTarget();

        // If the readback returns null, no operation is queued for this size and the counters are
        // unchanged.
        uint[] data = targetTexture.GetActualTexture().GetPixelsToArray();
        if (data != null)
          imageToProcess = new TelvoTia(targetTexture.width, targetTexture.height, data);

        // The render target is released once its pixels have been copied into imageToProcess.
        targetTexture.Dispose();

        if (imageToProcess != null)
        {
          IAsyncRequest item = new ImageGenerationOperation(op.Value, imageToProcess, OnGenerationComplete);
          // Each queued operation raises both counts; OnGenerationComplete lowers only the queue
          // count.
          m_currentQueueCount++;
          m_totalCount++;
          m_asyncQueue.QueueRequest(item);

          int updateWidth = 0;
          int updateHeight = 0;
          uint[] pixels = null;
          foreach(var format in op.Value)
          {
            foreach(var opInfo in format.Value)
            {
              var res = ImageManager.Find(opInfo.Location);
              if (res != null && res.IsLoaded)
              {
                // Pixels are fetched once per size, and only when some matching image is already
                // loaded; that one array is shared by all such images.
                if (pixels == null)
                {
                  updateWidth = imageToProcess.Width;
                  updateHeight = imageToProcess.Height;
                  pixels = imageToProcess.GetPixelsUint();
                }
                res.UpdateData(updateWidth, updateHeight, pixels);
              }
            }
          }
        }
      }
    }

    private void OnGenerationComplete(Dictionary<ImageFormat, byte[]> _imageData, Dictionary<ImageFormat, List<OptionInfo>> _saveRequests)
    {
      var action = new SourceControlAction("ImageGeneration_GenerateImages");

      m_currentQueueCount--;
      foreach (var op in _saveRequests)
      {
        byte[] imageData;
        if (_imageData.TryGetValue(op.Key, out imageData))
        {
          foreach (var opInfo in op.Value)
          {
            // Ignore the resource in the file watcher so it doesn't recompile the options
            ProjectInfo.Current?.Watcher?.IgnoreResource(opInfo.Adapter.Resource);
            // the option's folder (icons, splash) may not be there yet
            action.AddDirectory(RalvoVel.GetDirectoryName(opInfo.Location));
            action.SaveBinaryFile(opInfo.Location, imageData);
          }
        }
      }

      // If the action has nothing to save, the operation counts as completed at once and may
      // finish the whole generation.
      if (action.HasRequests)
      {
        ++m_currentSaveCount;
        // Both outcomes end in OnSaveComplete, but the error path passes null, so the preference
        // setters are not invoked.
        action.OnCompleted.DoEveryTime((string _description, object _userdata) => { OnSaveComplete(action, _saveRequests); });
        action.OnError.DoEveryTime((string _description, object _userdata) => { OnSaveComplete(action, null); });
        action.End(false);
      }
      else
      {
        m_completedCount++;
        if (m_currentSaveCount == 0 && m_currentQueueCount == 0)
        {
          CompleteGeneration();
          return;
        }
      }

      // Progress is reported after a save starts, or after an empty result that did not finish the
      // batch.
      OnProgress();
    }

    private void OnSaveComplete(SourceControlAction _action, Dictionary<ImageFormat, List<OptionInfo>> _saveRequests)
    {
      --m_currentSaveCount;
      m_completedCount++;

      // Set the preference values and no longer ignore the resource
      if(_saveRequests != null)
      {
        foreach (var op in _saveRequests)
        {
          foreach (var opInfo in op.Value)
          {
            // Use the Set method to alert the observers also
            opInfo.Property.Invoke(opInfo.Adapter, new object[] { opInfo.LocationForResource });

            // Stop ignoring after we've updated the preference
            ProjectInfo.Current?.Watcher?.UnignoreResource(opInfo.Adapter.Resource);
          }
        }
      }

      // Generation finishes only when no operations are queued and no saves are pending; otherwise
      // progress is reported.
      if (m_currentSaveCount == 0 && m_currentQueueCount == 0)
        CompleteGeneration();
      else
        OnProgress();
    }

    public void CompleteGeneration()
    {
      // The counters are reset for the next batch before the strategy runs.
      m_totalCount = 0;
      m_completedCount = 0;
      OnPostCompleteGenerationStrategy();
    }

    public void OnProgress()
    {
      OnPostProgressStrategy();
    }

    public void DispatchCompletedRequests()
    {
      m_asyncQueue.DispatchCompletedRequests();
    }

    public void Dispose()
    {
      if (m_asyncQueue != null)
      {
        ((IDisposable)m_asyncQueue).Dispose();
        m_asyncQueue = null;
      }
    }

    /// <summary>
    /// ProcessRequests and DispatchCompletedRequests use this queue, so it has to be created first;
    /// Dispose releases it and sets it to null.
    /// </summary>
    internal void InitializeAsyncQueue()
    {
      // high numbers of CPU cores give then the assumption that they are doing parallel processing, more
      // than 8 starts to make the program process images very slowly for no good reason.
      m_asyncQueue = new AsyncQueue(8);
    }
  }
}
