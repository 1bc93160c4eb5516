/*
 * Produces resized platform images from one source texture. For each requested size,
 * ProcessRequests draws the source into a render target, reads the pixels back and queues an
 * ImageGenerationOperation to encode them. It also pushes the new pixels into any matching image
 * that is already loaded. OnGenerationComplete writes the encoded bytes through a
 * SourceControlAction, and OnSaveComplete stores each relative path through the option's setter.
 * Counters for outstanding encodes, outstanding saves, completed and total requests drive
 * RelativeProgress, and generation is complete once encodes and saves both reach zero.
 * InitializeAsyncQueue must come before ProcessRequests and DispatchCompletedRequests, and both
 * strategy actions must be set, since they are invoked without a null check.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.PlatformImages
{
    public sealed class PlatformImageProcessor
    {
        /// <summary>
        /// Number of encodes queued whose results have not yet reached OnGenerationComplete.
        /// </summary>
        public int m_currentQueueCount { get; private set; }
        /// <summary>
        /// Requests whose saving has finished, whether it succeeded, failed or had nothing to save.
        /// </summary>
        public int m_completedCount { get; private set; }
        public int m_totalCount { get; private set; }

        private int m_currentSaveCount = 0;
        private IAsyncQueue? m_asyncQueue;

        public Action OnPostProgressStrategy { get; set; }
        public Action OnPostCompleteGenerationStrategy { get; set; }

        /// <summary>
        /// Progress runs from 0.2 to 1.0: 0.6 of the span for finished encodes and 0.2 for finished
        /// saves. For example, with total 4, queue 1 and completed 2, the value is 0.2 + 0.45 + 0.1
        /// = 0.75. With a total of 0, the float divisions give NaN.
        /// </summary>
        public float RelativeProgress
        {
            get
            {
                return 0.2f + ((m_totalCount - m_currentQueueCount) / (float)m_totalCount * 0.6f) + (m_completedCount / (float)m_totalCount * 0.2f);
            }
        }

        public void ProcessRequests(Dictionary<ipoint, Dictionary<ImageFormat, List<PlatformImages.OptionInfo>>> _locationdata, TelvoTia _sourceData, TextureRef _sourceTexture, int _sourceWidth, int _sourceHeight, eImageGenerationType _generateType, Colour _borderColour)
        {
            foreach (KeyValuePair<ipoint, Dictionary<ImageFormat, List<PlatformImages.OptionInfo>>> data in _locationdata)
            {
                ipoint op = data.Key;

                TelvoTia? outputData = null;
                // A negative size key stands for the source size.
                int opwidth = op.x < 0 ? _sourceWidth : op.x;
                int opheight = op.y < 0 ? _sourceHeight : op.y;
                int final_Width = opwidth;
                int final_Height = opheight;
                int offset_X = 0;
                int offset_Y = 0;

                TextureRef renderTarget = SolbeTec.Graphics.TextureManager.CreateRenderTarget(new ImageRef(opwidth, opheight, false), 0);
                // For an explicit size that is not stretched, LetterBoxed scales by the smaller
                // ratio so the whole source fits, while other modes scale by the larger ratio and
                // overflow the target. For example, a 200x100 source into 100x100 letterboxes to
                // 100x50 at offset (0,25), or otherwise fills as 200x100 at offset (-50,0).
                if (op.x >= 0 && op.y >= 0 && _generateType != eImageGenerationType.Stretch)
                {
                    float _scale_factor = 1.0f;
                    float _scale_X = (float)op.x / (float)_sourceWidth;
                    float _scale_Y = (float)op.y / (float)_sourceHeight;
                    _scale_factor = _generateType == eImageGenerationType.LetterBoxed ? Math.Min(_scale_X, _scale_Y) : Math.Max(_scale_X, _scale_Y);

                    final_Width = (int)Math.Floor(_sourceWidth * _scale_factor);
                    final_Height = (int)Math.Floor(_sourceHeight * _scale_factor);

                    offset_X = (int)Math.Floor((op.x - final_Width) * 0.5f);
                    offset_Y = (int)Math.Floor((op.y - final_Height) * 0.5f);
                }

                // The target is first filled with the border colour, so letterbox bars take that
                // colour; the whole source is then drawn into the scaled, centred rectangle.
                SolbeTec.Graphics.Scene.PushRenderTarget(renderTarget, true);
                SolbeTec.Graphics.Scene.DrawQuad(
                    0.0f, 0.0f,
                    opwidth, opheight,
                    _borderColour,
                    null);

                SolbeTec.Graphics.Scene.DrawTexturedQuadRegion(
                   _sourceTexture,
                    new rect(offset_X,
                            offset_Y,
                            final_Width,
                            final_Height, true),
                   new rect(0,
                            0,
                            _sourceWidth,
                            _sourceHeight, false),
                    null,
                    null);
                SolbeTec.Graphics.Scene.PopRenderTarget();

                // If readback gives no pixels, nothing is queued for this size and no counter
                // changes.
                uint[]? pixelData = renderTarget.GetActualTexture().GetPixelsToArray();
                if (pixelData != null)
                    outputData = new TelvoTia(renderTarget.width, renderTarget.height, pixelData);

                renderTarget.Dispose();

                if (outputData != null)
                {
                    IAsyncRequest request = new ImageGenerationOperation(data.Value, outputData, OnGenerationComplete);

                    // Both counters go up before queueing, so RelativeProgress counts this request
                    // at once.
                    m_currentQueueCount++;
                    m_totalCount++;
                    m_asyncQueue!.QueueRequest(request);

                    int refreshWidth = 0;
                    int refreshHeight = 0;
                    uint[]? refreshPixels = null;

                    //Uppdate all loaded images that match our request.
                    foreach (KeyValuePair<ImageFormat, List<OptionInfo>> formatGroup in data.Value)
                    {
                        foreach (OptionInfo info in formatGroup.Value)
                        {
                            ImageRef? imageRef = ImageManager.Find(info.Location);

                            if (imageRef != null && imageRef.IsLoaded)
                            {
                                // Pixels are fetched only once, at the first loaded match, and the
                                // same array is given to every loaded image.
                                if (refreshPixels == null)
                                {
                                    refreshWidth = outputData.Width;
                                    refreshHeight = outputData.Height;
                                    refreshPixels = outputData.GetPixelsUint();
                                }
                                imageRef.UpdateData(refreshWidth, refreshHeight, refreshPixels);
                            }
                        }
                    }
                }
            }
        }

        internal void InitializeAsyncQueue()
        {
            m_asyncQueue = new AsyncQueue(8);
        }

        /// <summary>
        /// Runs when an encode's results come back. It decrements the queue count and gathers a
        /// save of every location into a single action. Before each write it tells the project
        /// watcher to ignore that resource.
        /// </summary>
        private void OnGenerationComplete(Dictionary<ImageFormat, byte[]> _imageData, Dictionary<ImageFormat, List<PlatformImages.OptionInfo>> _saveRequests)
        {
            SolbeTec.FileAPI.SourceControlAction action = new SolbeTec.FileAPI.SourceControlAction("ImageGeneration_GenerateImages", null);
            m_currentQueueCount--;

            foreach (KeyValuePair<ImageFormat, List<PlatformImages.OptionInfo>> formatGroup in _saveRequests)
            {
                byte[]? imagedata;

                if(_imageData.TryGetValue(formatGroup.Key, out imagedata))
                {
                    foreach( PlatformImages.OptionInfo optionInfo in formatGroup.Value)
                    {
                        ProjectInfo.Current?.Watcher?.IgnoreResource(optionInfo.Adapter.Resource!);
                        action.SaveBinaryFile(optionInfo.Location, imagedata);
                    }
                }
            }

            // With saves pending, completion is counted in OnSaveComplete. Success passes the
            // requests so their setters run; an error passes null, so no setter runs.
            if (action.HasRequests)
            {
                m_currentSaveCount++;
                action.OnCompleted += (string _description, object? _userdata) =>
                {
                    OnSaveComplete(action, _saveRequests);
                };

                action.OnError += (string _description, object? _userdata) =>
                {
                    OnSaveComplete(action, null);
                };
                action.End(deferToNextFrame: false);
            }
            else
            {
                // Nothing was saved, so the request counts as complete now; if it was the last
                // outstanding work, generation ends without a progress report.
                m_completedCount++;
                if (m_currentSaveCount == 0 && m_currentQueueCount == 0)
                {
                    CompleteGeneration();
                    return;
                }
            }
            OnProgress();
        }

        private void OnSaveComplete(SolbeTec.FileAPI.SourceControlAction _action, Dictionary<ImageFormat, List<PlatformImages.OptionInfo>>? _saveRequests)
        {
            m_currentSaveCount--;
            m_completedCount++;

            if(_saveRequests != null)
            {
                foreach (KeyValuePair<ImageFormat, List<PlatformImages.OptionInfo>> formatGroup in _saveRequests)
                {
                    foreach (PlatformImages.OptionInfo optionInfo in formatGroup.Value)
                    {
                        // Stores the relative path into the preference through its setter, then
                        // lets the watcher track the resource again.
                        _ = optionInfo.Property.Invoke(optionInfo.Adapter, new object[] { optionInfo.LocationForResource });
                        ProjectInfo.Current?.Watcher?.UnignoreResource(optionInfo.Adapter.Resource!);
                    }
                }
            }

            if (m_currentSaveCount == 0 && m_currentQueueCount == 0)
                CompleteGeneration();
            else
                OnProgress();
        }

        /// <summary>
        /// Resets the total and completed counts only; the queue and save counts are already zero
        /// when OnSaveComplete or OnGenerationComplete reach this.
        /// </summary>
        public void CompleteGeneration()
        {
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
            m_asyncQueue!.DispatchCompletedRequests();
        }

        /// <summary>
        /// Nulls the queue after disposing it, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if(m_asyncQueue != null)
            {
                m_asyncQueue.Dispose();
                m_asyncQueue = null;
            }
        }
    }
}
