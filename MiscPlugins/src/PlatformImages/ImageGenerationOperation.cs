/*
 * Encodes one rendered image into several file formats on a background task and hands the results
 * back through a callback. Execute starts a Task.Run that, for each requested format, stores the
 * bytes from GetBinaryFile in m_data under that format. ResultOperation passes m_data together
 * with the original save requests to the callback, so the callback sees whichever formats have
 * been encoded by then. CompareTo orders operations by Priority.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.PlatformImages
{
  public class ImageGenerationOperation : IAsyncRequest, IComparable<IAsyncRequest>, IDisposable
  {
    /// <summary>
    /// Static, so one lock is shared by all operations; it guards each write into m_data.
    /// </summary>
    static object SyncObject = new object();

    GenerationComplete m_callback;
    /// <summary>
    /// Maps each output format to the options whose files will be saved in that format; only the
    /// keys drive encoding, while the values are logged and returned to the callback.
    /// </summary>
    Dictionary<ImageFormat, List<OptionInfo>> m_saveRequests;
    TelvoTia m_outputImage;
    /// <summary>
    /// Filled inside the task with one entry per format in m_saveRequests.
    /// </summary>
    Dictionary<ImageFormat, byte[]> m_data;

    public int Priority { get; set; }

    public ImageGenerationOperation(Dictionary<ImageFormat, List<OptionInfo>> _formats, TelvoTia _image, GenerationComplete _callback)
    {
      m_saveRequests = _formats;
      m_outputImage = _image;
      m_callback = _callback;

      m_data = new Dictionary<ImageFormat, byte[]>();
    }

    #region IAsyncRequest implementation

    public Task Execute()
    {
      Task t = Task.Run(() =>
      {
        Log.WriteLine(eLog.Developer, "---------------------------------------- w={0}, h={1}", m_outputImage.Width, m_outputImage.Height);
        // process the image into all the required formats.
        foreach (var op in m_saveRequests)
        {
          Log.WriteLine(eLog.Developer, "Converting Image to {2} w={0}, h={1}", m_outputImage.Width, m_outputImage.Height, m_outputImage.Format);
          foreach (var fmt in op.Value)
            Log.WriteLine(eLog.Developer, "being written to - {0}", fmt.Location);

          lock (SyncObject)
            m_data[op.Key] = m_outputImage.GetBinaryFile(op.Key);
        }
        Log.WriteLine(eLog.Developer, "######################################## w={0}, h={1}", m_outputImage.Width, m_outputImage.Height);
      });
      t.ConfigureAwait(false);
      return t;
    }

    public void ResultOperation()
    {
      m_callback(m_data, m_saveRequests);
    }

    #endregion

    #region IComparable implementation
    public int CompareTo(IAsyncRequest other)
    {
      // Any operation ranks above a null one; otherwise the plain integer comparison of priorities
      // decides.
      if (other == null)
        return 1;
      return Priority.CompareTo(other.Priority);
    }
    #endregion

    #region IDisposable Support

    // Public implementation of Dispose pattern callable by consumers.
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private bool disposed;

    // Protected implementation of Dispose pattern.
    protected virtual void Dispose(bool disposing)
    {
      if (disposed)
        return;

      if (disposing)
      {
      }

      disposed = true;
    }
    ~ImageGenerationOperation()
    {
      Dispose();
    }
    #endregion

  }
}
