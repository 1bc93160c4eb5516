using System.Threading.Tasks;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System;
using System.Xml;
using SolbeTec.Core.Utils;
using System.Text;
using Core.CoreOS.FileAPI;

namespace SolbeTec.FileAPI
{
    /// <summary>
    /// A FileSystem for communicating with an external file server.
    /// The server is expected to support file operations 
    /// </summary>
    class FileSystem_HTTP : IFileSystem
    {
        /// <summary>
        /// This limit is handed to the AsyncQueue when it is built, so every queued read and write
        /// on this file system shares that one concurrency setting.
        /// </summary>
        const int MAX_CONCURRENT_REQUESTS = 1;

        /// <summary>
        /// The FileQueue associated with this FileSystem
        /// </summary>
        AsyncQueue FileQueue { get; set; }

        /// <summary>
        /// The FileServer's root URI
        /// </summary>
        string FileServerRoot { get; set; }

        public IFileWatcher FileWatcher { get; private set; }

        private WeakEventStruct<Action> m_OnFileProcessed = new WeakEventStruct<Action>();
        /// <summary>
        /// The event is returned by ref so that subscribers change the stored struct. A by-value
        /// property would hand back a copy, and handlers added to that copy would be lost.
        /// </summary>
        public ref WeakEventStruct<Action> OnFileProcessed => ref m_OnFileProcessed;

        /// <summary>
        /// Construct the FileSystem
        /// </summary>
        /// <param name="_fileServerRoot">The root URI for the FileServer, e.g. http://localhost:8080</param>
        public FileSystem_HTTP(string _fileServerRoot)
        {
            FileServerRoot = _fileServerRoot;
            FileQueue = new AsyncQueue(MAX_CONCURRENT_REQUESTS);
            // Directory watching is not offered over HTTP, so a non-functional watcher is kept
            // here in place of a null.
            FileWatcher = new FileWatcher_Unimplemented();
        }

        /// <summary>
        /// FileSystems must implement tick in order to process events.
        /// </summary>
        public void Tick(bool _applicationIsBackground)
        {
        }

        /// <summary>
        /// Cleanly shutdown the file system
        /// </summary>
        public void Destroy()
        {
        }

        /// <summary>
        /// Convert a WebException to a FileError
        /// </summary>
        /// <param name="_e">A WebException object</param>
        /// <returns>A Cross-platform FileError</returns>
        FileError TranslateWebExceptionState(WebException _e)
        {
            // Only send failures, receive failures and timeouts get their own FileError. Every
            // other status, such as a protocol error or a name resolution failure, maps to
            // FileError.UnknownError.
            switch (_e.Status)
            {
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                    return FileError.Inaccessible;
                case WebExceptionStatus.Timeout:
                    return FileError.Timeout;
            }
            // A status not listed above falls through to here.
            return FileError.UnknownError;
        }

        /// <summary>
        /// Shuts down the FileSystem. This will discard all pending operations.
        /// </summary>
        public void Quit()
        {
            // Disposing the queue is the only teardown step. Destroy and Tick do nothing, so Quit
            // is what drops any operations still waiting.
            FileQueue.Dispose();
        }

        /// <summary>
        /// Read the contents of a text file as a UTF8 string
        /// </summary>
        /// <param name="_path">A file URI relative to the FileServer root.</param>
        /// <param name="_oncomplete">A delegate to receive a string instance of the file.</param>
        /// <param name="_onerror">A delegate that is called on error.</param>
        /// <param name="_priority">The operation priority.</param>
        /// <param name="_onupdate">Reserved.</param>
        /// <param name="_userData">Some user supplied data, which will be passed to the callbacks.</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        public IFileRequest ReadText(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData)
        {
            string fullPath = FileServerRoot + "/readtextfile?path=" + _path;

            var request = new FileRequest(_priority);
            // The callbacks are registered before the request is queued, so they are already
            // attached by the time the queue can run the operation.
            request.done(_oncomplete, _onerror);

            // Building this lambda sends nothing. No HTTP traffic happens until the queue invokes
            // the FileOperation.
            FileOperation del = async () =>
            {
                try
                {
                    var httpWebRequest = (HttpWebRequest)HttpUtil.CreateWebRequest(fullPath);
                    httpWebRequest.Method = "GET";

                    // The request is logged only when HttpUtil logging is switched on, and always
                    // before it is sent.
                    if (HttpUtil.ms_logging)
                    {
                        HttpUtil.LogWebRequest(httpWebRequest);
                    }

                    // The task is awaited on the next line before Result is read, so reading
                    // Result cannot block and only returns the finished response.
                    var rspT = httpWebRequest.GetResponseAsync();
                    // ConfigureAwait(false) means the rest of this lambda may run on a thread-pool
                    // thread. This is why the callbacks are stored in OnResult below rather than
                    // invoked here.
                    await rspT.ConfigureAwait(false);

                    using (var responseStream = rspT.Result.GetResponseStream())
                    {
                        using (var responseReader = new StreamReader(responseStream))
                        {
                            // The whole body is read into one string with StreamReader's default
                            // encoding, which is UTF-8 unless a byte order mark says otherwise.
                            string strContent = responseReader.ReadToEnd();

                            // The string is captured in a closure that runs when OnResult is
                            // invoked, not at this point.
                            request.OnResult = () => { request.Complete(strContent, _userData); };
                            request.Result = FileError.NoError;
                        }
                    }
                }
                catch (WebException e)
                {
                    request.Result = TranslateWebExceptionState(e);
                    // The lambda reads request.Result when it is invoked, not when it is created.
                    // Result is assigned on the line above, so the error callback receives the
                    // translated code.
                    request.OnResult = () => { request.Error(request.Result, e.Message, _userData); };
                }
            };

            // This wraps del in a delegate that returns its task, so the queue can await the
            // operation.
            request.FileOperation = () => { return del.Invoke(); };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Read the contents of a file as bytes.
        /// </summary>
        /// <param name="_path">A file URI relative to the FileServer root.</param>
        /// <param name="_oncomplete">A delegate to receive a binary instance of the file.</param>
        /// <param name="_onerror">A delegate that is call on error.</param>
        /// <param name="_priority">The operation priority.</param>
        /// <param name="_onupdate">Reserved</param>
        /// <param name="_userData">Some user supplid data, which will be passed to the callbacks</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        public IFileRequest ReadBinary(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData)
        {
            // This uses the binary endpoint, readfile, not readtextfile. The path is appended
            // unencoded, in the same way as in ReadText.
            string fullPath = FileServerRoot + "/readfile?path=" + _path;

            var request = new FileRequest(_priority);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () =>
            {
                try
                {
                    var httpRequest = new WebClient();
                    // DownloadDataTaskAsync buffers the whole response body into one byte array
                    // before this line continues, so large files are held fully in memory.
                    byte[] responseData = await httpRequest.DownloadDataTaskAsync(new Uri(fullPath)).ConfigureAwait(false);
                    // The callback receives the raw bytes, with no decoding.
                    request.OnResult = () => { request.Complete(responseData, _userData); };
                    request.Result = FileError.NoError;
                }
                catch(WebException e)
                {
                    request.Result = TranslateWebExceptionState(e);
                    request.OnResult = () => { request.Error(request.Result, e.Message, _userData); };
                }
            };

            request.FileOperation = () => { return del.Invoke(); };

            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Get a Stream object for the file at _path. This is not supported by FileSystem_HTTP
        /// </summary>
        /// <param name="_path">A file URI relative to the FileServer root.</param>
        /// <param name="_oncomplete">A delegate to receive the Stream instance of the file.</param>
        /// <param name="_onerror">A delegate that is call on error.</param>
        /// <param name="_priority">The operation priority.</param>
        /// <param name="_userData">Some user supplid data, which will be passed to the callbacks</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        public IFileRequest GetStream(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
        {
            // The error is reported synchronously through the error callback, and null is
            // returned, so no request object ever reaches the caller. The message and user data
            // passed to the callback are both null. _onerror may be null, and then nothing is
            // reported at all.
            _onerror?.Invoke(FileError.InvalidRequest, null, null);
            return null;
        }

        /// <summary>
        /// Write a string instance to a file.
        /// </summary>
        /// <param name="_path">A local file URI.</param>
        /// <param name="_data">A string.</param>
        /// <param name="_oncomplete">A delegate that is called when the operation completes.</param>
        /// <param name="_onerror">A delegate that is called on error.</param>
        /// <param name="_fileMode">The file write mode.</param>
        /// <param name="_priority">The operation priority.</param>
        /// <param name="_onupdate">Reserved</param>
        /// <param name="_userData">Some user supplid data, which will be passed to the callbacks</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        public IFileRequest WriteText(string _path, string _data, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, eFileMode _fileMode, int _priority, FileOpUpdateCallback _onupdate, object _userData)
        {
            // The text goes to the writetextfile endpoint. The path is appended unencoded, as with
            // the reads.
            string fullPath = FileServerRoot + "/writetextfile?path=" + _path;

            var request = new FileRequest(_priority);
            request.done(_oncomplete, _onerror);

            FileOperation del = async () =>
            {
                try
                {
                    // The data is encoded inside the queued operation, not at call time. A null
                    // _data therefore throws there, and that exception is not a WebException, so
                    // it faults the task instead of calling the error callback.
                    var bytes = Encoding.UTF8.GetBytes(_data);
                    var httpWebRequest = (HttpWebRequest)HttpUtil.CreateWebRequest(fullPath);
                    
                    httpWebRequest.Method = "PUT";
                    // ContentLength is the UTF-8 byte count, not the character count. For example,
                    // "é" is one character but two bytes, so the length sent is 2.
                    httpWebRequest.ContentLength = bytes.Length;
                    // The body is sent as raw UTF-8 text, whatever this content type header says.
                    httpWebRequest.ContentType = "application/x-www-form-urlencoded";

                    if (HttpUtil.ms_logging)
                    {
                        HttpUtil.LogWebRequest(httpWebRequest);
                    }

                    // The method, length and content type must all be set before the request
                    // stream is requested, because headers cannot be changed once the body stream
                    // is open.
                    var reqT = httpWebRequest.GetRequestStreamAsync();
                    await reqT.ConfigureAwait(false);
                    
                    using (var requestStream = reqT.Result)
                    {
                        // All bytes are written in a single call.
                        await requestStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                    }
                    // The upload is sent and committed when the response is fetched; a failure
                    // reply throws a WebException here.
                    using (await httpWebRequest.GetResponseAsync().ConfigureAwait(false))
                    {
                    }

                    // Completion reports the number of bytes written. For example, "abc" completes
                    // with 3.
                    request.OnResult = () => { request.Complete(bytes.Length, _userData); };
                    // Success here means the server accepted the body.
                    request.Result = FileError.NoError;
                }
                catch (WebException e)
                {
                    request.Result = TranslateWebExceptionState(e);
                    request.OnResult = () => { request.Error(request.Result, e.Message, _userData); };
                }
            };

            request.FileOperation = () => { return del.Invoke(); };
            FileQueue.QueueRequest(request);
            return request;
        }

        /// <summary>
        /// Write a byte[] instance to a file. This is not supported by FileSystem_HTTP.
        /// </summary>
        /// <param name="_path">A local file URI.</param>
        /// <param name="_data">An byte[] array.</param>
        /// <param name="_oncomplete">A delegate that is called when the operation completes.</param>
        /// <param name="_onerror">A delegate that is called on error.</param>
        /// <param name="_fileMode">The file write mode.</param>
        /// <param name="_priority">The operation priority.</param>
        /// <param name="_onupdate">Reserved</param>
        /// <param name="_userData">Some user supplid data, which will be passed to the callbacks</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest WriteBinary(string _path, byte[] _data, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, eFileMode _fileMode, int _priority, FileOpUpdateCallback _onupdate, object _userData)
        {
            // This throws synchronously, unlike GetStream, which reports through the error
            // callback. Callers must catch NotSupportedException, and no callback runs.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Read the contents of a file as an IFF object. This is not supported by FileSystem_HTTP.
        /// </summary>
        /// <param name="_path">A file URI relative to the FileServer root.</param>
        /// <param name="_oncomplete">A delegate to receive an IFFEntry instance of the file.</param>
        /// <param name="_onerror">A delegate that is call on error.</param>
        /// <param name="_priority">The operation priority.</param>
        /// <param name="_onupdate">Reserved</param>
        /// <param name="_userData">Some user supplid data, which will be passed to the callbacks</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest ReadIFF(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData)
        {
            // This throws synchronously, in the same way as WriteBinary, and no callback is
            // invoked.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Read the contents of an XML file as a XmlDocument. This is not supported by FileSystem_HTTP.
        /// </summary>
        /// <param name="_path">A file URI relative to the FileServer root.</param>
        /// <param name="_oncomplete">A delegate to receive an XmlDocument instance of the file.</param>
        /// <param name="_onerror">A delegate that is call on error.</param>
        /// <param name="_priority">The operation priority.</param>
        /// <param name="_onupdate">Reserved</param>
        /// <param name="_userData">Some user supplid data, which will be passed to the callbacks</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest ReadXML(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Read the contents of a JSON file as a dictionary. This is not supported by FileSystem_HTTP.
        /// </summary>
        /// <param name="_path">A file URI relative to the FileServer root.</param>
        /// <param name="_oncomplete">A delegate to receive a dictionary instance of the file.</param>
        /// <param name="_onerror">A delegate that is call on error.</param>
        /// <param name="_priority">The operation priority.</param>
        /// <param name="_onupdate">Reserved</param>
        /// <param name="_userData">Some user supplid data, which will be passed to the callbacks</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest ReadJSON(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Write XmlDocument to an XML file. This is not supported by FileSystem _HTTP.
        /// </summary>
        /// <param name="_path">A file URI relative to the FileServer root.</param>
        /// <param name="_data">An XmlDocument object.</param>
        /// <param name="_oncomplete">A delegate to receive a string instance of the file.</param>
        /// <param name="_onerror">A delegate that is call on error.</param>
        /// <param name="_fileMode">The file write mode.</param>
        /// <param name="_priority">The operation priority.</param>
        /// <param name="_onupdate">Reserved</param>
        /// <param name="_userData">Some user supplid data, which will be passed to the callbacks</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest WriteXML(string _path, XmlDocument _data, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, eFileMode _fileMode, int _priority, FileOpUpdateCallback _onupdate, object _userData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Write a dictionary to a JSON file. This is not supported by FileSystem_HTTP
        /// </summary>
        /// <param name="_path">A file URI relative to the FileServer root.</param>
        /// <param name="_data">A dictionary.</param>
        /// <param name="_oncomplete">A delegate to receive a string instance of the file.</param>
        /// <param name="_onerror">A delegate that is call on error.</param>
        /// <param name="_fileMode">The file write mode.</param>
        /// <param name="_priority">The operation priority.</param>
        /// <param name="_onupdate">Reserved</param>
        /// <param name="_userData">Some user supplid data, which will be passed to the callbacks</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest WriteJSON(string _path, Dictionary<string, object> _data, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, eFileMode _fileMode, int _priority, FileOpUpdateCallback _onupdate, object _userData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Create a directory entry on disk. This is not supported by FileSystem_HTTP.
        /// </summary>
        /// <param name="_path">A directory URI relative to the FileServer root.</param>
        /// <param name="_oncomplete">A delegate that is call on completion.</param>
        /// <param name="_onerror">A delegate that is call on error.</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest CreateDirectory(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
        {
            // Directory operations are not offered, and this throws before any request is queued.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Test for the existence of a directory on disk. This is not supported by FileSystem_HTTP
        /// </summary>
        /// <param name="_path">A directory URI relative to the FileServer root.</param>
        /// <param name="_oncomplete">A delegate that is call on completion; true for directory existence, false otherwise.</param>
        /// <param name="_onerror">A delegate that is call on error.</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest DirectoryExists(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Test for the existence of a file on disk. This is not supported by FileSystem_HTTP.
        /// </summary>
        /// <param name="_path">A file URI relative to the FileServer root.</param>
        /// <param name="_oncomplete">A delegate that is call completion. True for file existence, false otherwise.</param>
        /// <param name="_onerror">A delegate that is call on error.</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest FileExists(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets entries from a directory on disk. This is not supported by FileSystem_HTTP.
        /// </summary>
        /// <param name="_path">A directory URI relative to the FileServer root.</param>
        /// <param name="_searchPattern">A search pattern, such as "*.ext"</param>
        /// <param name="_searchOption">A search Option (All/TopDir)</param>
        /// <param name="_oncomplete">A delegate that is call with the search entries: not absolute paths.</param>
        /// <param name="_onerror">A delegate that is call on error.</param>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest GetDirectoryEntries(string _path, string _searchPattern, SearchOption _searchOption, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, object _userdata)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets files from a directory on disk. This is not supported by FileSystem_HTTP
        /// </summary>
        /// <param name="_path">A directory URI relative to the FileServer root.</param>
        /// <param name="_searchPattern">A search pattern, such as "*.ext"</param>
        /// <param name="_searchOption">A search Option (All/TopDir)</param>
        /// <param name="_oncomplete">A delegate that is call with the search entries: not absolute paths.</param>
        /// <param name="_onerror">A delegate that is call on error.</param>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest GetFiles(string _path, string _searchPattern, SearchOption _searchOption, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, object _userdata)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Produces an OpenFileDialog mimic. This is not supported by FileSystem_HTTP.
        /// </summary>
        /// <returns>IOpenFileDialog</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IOpenFileDialog OpenFileDialog()
        {
            // Dialogs are not offered by this file system, and the call throws immediately.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Produces a SaveFileDialog mimic. This is not supported by FileSystem_HTTP.
        /// </summary>
        /// <returns>ISaveFileDialog</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public ISaveFileDialog SaveFileDialog()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Open the file location in the appropriate file explorer for the platform file system. This is not supported by FileSystem_HTTP
        /// </summary>
        /// <param name="_path">A local file path</param>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public void OpenLocation(string _path)
        {
            // This throws immediately, and the path is never inspected.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Open the file in the default application for the associated file-type
        /// </summary>
        /// <param name="_path">A local file path</param>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public void OpenFile(string _path)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Copy a file. This is not supported by FileSystem_HTTP.
        /// </summary>
        /// <param name="_srcfile">A file URI relative to the FileServer root.</param>
        /// <param name="_destfile">A file URI relative to the FileServer root.</param>
        /// <param name="_oncomplete">A delegate called on success.</param>
        /// <param name="_onerror">A delegate to call on error.</param>
        /// <param name="_priority">The operation priority.</param>
        /// <param name="_onupdate">Reserved</param>
        /// <param name="_userData">Some user supplid data, which will be passed to the callbacks</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest CopyFile(string _srcfile, string _destfile, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData)
        {
            // This throws before anything is queued, so none of the callbacks are ever invoked.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Copy a directory and its subdirectories to a location. This is not supported by FileSystem_HTTP.
        /// </summary>
        /// <param name="_srcdir">A directory URI relative to the FileServer root.</param>
        /// <param name="_destdir">A directory URI relative to the FileServer root.</param>
        /// <param name="_oncomplete">A delegate called on success.</param>
        /// <param name="_onerror">A delegate to call on error.</param>
        /// <param name="_priority">The operation priority.</param>
        /// <param name="_userData">Some user supplid data, which will be passed to the callbacks</param>
        /// <param name="_excludeExt">A semi-colon separated string to exclude certain file extensions from copying</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest CopyDirectory(string _srcdir, string _destdir, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData, string _excludeExt)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Move a file. This is not supported by FileSystem_HTTP
        /// </summary>
        /// <param name="_srcfile">A file URI relative to the FileServer root.</param>
        /// <param name="_destfile">A file URI relative to the FileServer root.</param>
        /// <param name="_oncomplete">A delegate called on success.</param>
        /// <param name="_onerror">A delegate to call on error.</param>
        /// <param name="_priority">The operation priority.</param>
        /// <param name="_userData">Some user supplid data, which will be passed to the callbacks</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest MoveFile(string _srcfile, string _destfile, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Move a directory to a destination. This is not supported by FileSystem_HTTP
        /// </summary>
        /// <param name="_srcdir">A directory URI relative to the FileServer root.</param>
        /// <param name="_destdir">A directory URI relative to the FileServer root.</param>
        /// <param name="_oncomplete">A delegate called on success.</param>
        /// <param name="_onerror">A delegate to call on error.</param>
        /// <param name="_priority">The operation priority.</param>
        /// <param name="_userData">Some user supplid data, which will be passed to the callbacks</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest MoveDirectory(string _srcdir, string _destdir, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Deletes a file on disk. This is not supported by FileSystem_HTTP
        /// </summary>
        /// <param name="_srcfile">A file URI relative to the FileServer root.</param>
        /// <param name="_oncomplete">A delegate called on success.</param>
        /// <param name="_onerror">A delegate to call on error.</param>
        /// <param name="_priority">The operation priority.</param>
        /// <param name="_userData">Some user supplid data, which will be passed to the callbacks</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest DeleteFile(string _srcfile, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Deletes a directory on disk. This is not supported by FileSystem_HTTP
        /// </summary>
        /// <param name="_srcdir">A directory URI relative to the FileServer root.</param>
        /// <param name="_oncomplete">A delegate called on success.</param>
        /// <param name="_onerror">A delegate to call on error.</param>
        /// <param name="_priority">The operation priority.</param>
        /// <param name="_userData">Some user supplid data, which will be passed to the callbacks</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest DeleteDirectory(string _srcdir, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sets the process working directory to a local FileServer directory. This is not supported by FileSystem_HTTP.
        /// </summary>
        /// <param name="_path">A local file URI relative to FileServer root.</param>
        /// <param name="_oncomplete">A delegate called on success.</param>
        /// <param name="_onerror">A delegate to call on error.</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest SetWorkingDirectory(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the size of a file. This is not supported by FileSystem_HTTP.
        /// </summary>
        /// <param name="_path">A file URI relative to the FileServer root.</param>
        /// <param name="_oncomplete">A delegate to receive the size of the file (long)</param>
        /// <param name="_onerror">A delegate to call on error.</param>
        /// <param name="_priority">The operation priority.</param>
        /// <param name="_userData">Some user supplid data, which will be passed to the callbacks.</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest GetFileSize(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
        {
            // This throws synchronously. Size and metadata queries are not offered over this
            // server.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the file information. This is not supported by FileSystem_HTTP.
        /// </summary>
        /// <param name="_path">A local file URI.</param>
        /// <param name="_oncomplete">A delegate to receive a FileStat object.</param>
        /// <param name="_onerror">A delegate to call on error.</param>
        /// <param name="_priority">The operation priority.</param>
        /// <param name="_userData">Some user supplid data, which will be passed to the callbacks</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest GetFileInfo(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the attributes of a file. This is not supported by FileSystem_HTTP
        /// </summary>
        /// <param name="_path">A local file URI.</param>
        /// <param name="_oncomplete">A delegate to receive the FileStat object.</param>
        /// <param name="_onerror">A delegate to call on error.</param>
        /// <param name="_priority">The operation priority.</param>
        /// <param name="_userData">Some user supplid data, which will be passed to the callbacks</param>
        /// <returns>A FileRequestObject, which can be used to query the outcome of the operation.</returns>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IFileRequest GetFileAttributes(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
        {
            throw new NotSupportedException();
        }
    }
}
