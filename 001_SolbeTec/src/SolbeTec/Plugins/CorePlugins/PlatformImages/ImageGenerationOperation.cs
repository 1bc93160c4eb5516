/*
 * Encodes one rendered image into every requested file format on a worker thread and gives the
 * encoded bytes back through a callback. The constructor takes the per-format save requests, the
 * image and the callback. Execute fills m_data with one byte buffer per format key.
 * ResultOperation passes m_data and the original requests to the callback, so it has to run after
 * the task from Execute has finished. CompareTo orders requests by Priority.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;

namespace SolbeTec.Plugins.CorePlugins.PlatformImages
{
    public class ImageGenerationOperation : IAsyncRequest
    {
        #region Override IAsyncRequest Members
        public int Priority { get; set; }

        #endregion
        /// <summary>
        /// m_data starts empty and is filled only by Execute.
        /// </summary>
        public ImageGenerationOperation(Dictionary<ImageFormat, List<OptionInfo>> _formats, TelvoTia _image, GenerationComplete _callback)
        {
            m_saveRequests = _formats;
            m_outputImage = _image;
            m_callback = _callback;
            m_data = new Dictionary<ImageFormat, byte[]>();
        }

        /// <summary>
        /// Each format key is encoded once, whatever the length of its OptionInfo list; that list
        /// is only written to the log, because every location that shares a format shares the same
        /// bytes.
        /// </summary>
        public Task Execute()
        {
            var task = Task.Run(() =>
            {
                Log.WriteLine(eLog.Developer, "---------------------------------------- w={0}, h={1}", m_outputImage.Width, m_outputImage.Height);

                foreach (KeyValuePair<ImageFormat, List<OptionInfo>> formatGroup in m_saveRequests)
                {
                    Log.WriteLine(eLog.Developer, "Converting Image to {2} w={0}, h={1}", m_outputImage.Width, m_outputImage.Height, m_outputImage.Format);
                    foreach (OptionInfo info in formatGroup.Value)
                    {
                        Log.WriteLine(eLog.Developer, "being written to - {0}", info.Location);
                    }

                    // SyncObject is static, so encodes from all instances of this class run one at
                    // a time, not just those of this request.
                    lock (SyncObject)
                    {
                        m_data[formatGroup.Key] = m_outputImage.GetBinaryFile(formatGroup.Key);
                    }
                }

                Log.WriteLine(eLog.Developer, "######################################## w={0}, h={1}", m_outputImage.Width, m_outputImage.Height);

            });
            task.ConfigureAwait(false);
            return task;
        }

        public void ResultOperation()
        {
            m_callback(m_data, m_saveRequests);
        }

        #region Override IComparable Methods
        /// <summary>
        /// A null request compares as lower; otherwise a higher Priority compares higher.
        /// </summary>
        public int CompareTo(IAsyncRequest? other)
        {
            if (other == null)
                return 1;
            return Priority.CompareTo(other.Priority);
        }
        #endregion

        private GenerationComplete m_callback;
        private Dictionary<ImageFormat, List<OptionInfo>> m_saveRequests;
        private TelvoTia m_outputImage;
        private Dictionary<ImageFormat, byte[]> m_data;
        private bool disposed;

        private static object SyncObject = new object();

        #region Implementation of IDisposable

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Protected implementation of Dispose pattern.
        /// </summary>
        /// <param name="disposing">Whether this is from explicit disposal</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        ~ImageGenerationOperation()
        {
            Dispose();
        }

        #endregion
    }
}
