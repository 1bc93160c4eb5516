using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;

namespace SolbeTec.FileAPI
{
    #region Delegates

    /// <summary>
    /// A function delegate that creates a FileOperation.
    /// </summary>
    public delegate Task FileOperation();

    /// <summary>
    /// A function delegate that is called when an update occurs.
    /// </summary>
    public delegate void RequestResult();

    /// <summary>
    /// Changed and deleted paths arrive as two separate read-only lists from one batch.
    /// </summary>
    public delegate void FilesChangedCallback(IReadOnlyList<string> _changed, IReadOnlyList<string> _deleted);

    /// <summary>
    /// Both source control callbacks pass back the userdata supplied with the action.
    /// </summary>
    public delegate void SourceControlActionComplete(string _description, object _userdata);
    public delegate void SourceControlActionError(string _description, object _userdata);

    #endregion

    #region Misc Enumerations

    /// <summary>
    /// Numbered one to six like System.IO.FileMode, so a value maps across by a direct cast.
    /// </summary>
    public enum eFileMode
    {
        CreateNew = 1,
        Create = 2,
        Open = 3,
        OpenOrCreate = 4,
        Truncate = 5,
        Append = 6,

        NO_HEADER = 0,
    };

    /// <summary>
    /// NoError lets the error callback be reused for notifications that are not failures.
    /// </summary>
    public enum WatcherError
    {
        NoError,                    // No error, pass this when using errors for notifications outside of watcher.
        DirectoryUnavailable,       // A directory we were watching has become unavailable (e.g. network path)
        BufferOverflow,             // windows buffer is filling up.
    };

    /// <summary>
    /// A function delegate that is called when an error occurs on a directory.
    /// </summary>
    /// <param name="_errordirectories"> The directory reporting an error.</param>
    /// <param name="_outage">How long the directory has been in its error state.</param>
    /// <param name="_reason">The reason that the error occured. <see cref="WatcherError"/></param>
    public delegate void WatcherErrorCallback(string _errordirectories, TimeSpan _outage, WatcherError _reason);

    #endregion

    /// <summary>
    /// All IAsyncRequests require the ability to sort in PriorityQue.
    /// 
    /// Must also support Dispose pattern.
    /// </summary>
    public interface IAsyncRequest : IComparable<IAsyncRequest>, IDisposable
    {
        // greater priority is completed first.
        int Priority { get; set; }

        /// <summary>
        /// Execute does the work and may run off the main thread; ResultOperation delivers the
        /// outcome once the queue dispatches it.
        /// </summary>
        Task Execute();
        void ResultOperation();
    }

}
