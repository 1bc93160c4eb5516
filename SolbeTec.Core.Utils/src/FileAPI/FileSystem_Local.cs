/*
 * Performs file and directory work on the local disk as queued, asynchronous requests. Each public
 * request method builds a FileRequest, registers the complete and error callbacks with done, wraps
 * the work in a FileOperation closure, hands the request to the IAsyncQueue and returns it at
 * once. When the closure runs it does not call the callbacks itself: it sets request.Result to a
 * FileError and stores a RequestResult closure in OnResult that calls Complete or Error, while
 * Tick drives the queue's DispatchCompletedRequests. Exceptions become FileError codes through
 * TranslateException, and operations that change files bracket their work with FileWatcher Ignore
 * and CompleteIgnore calls on the affected paths. Writes that replace a file go to a ".new"
 * sibling first and are swapped in by ExistDeleteMove, which retries each step.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Resources;
using static SolbeTec.Core.Utils.YYDebug;

namespace SolbeTec.FileAPI
{
  /// <summary>
  /// All state lives in the three objects set by the constructor plus the OnFileProcessed event;
  /// each request method creates its own FileRequest and captures its arguments in closures, so
  /// requests running at the same time share only the queue, the watcher and the native interface.
  /// </summary>
  public class FileSystem_Local : IFileSystem
  {
    public const int MAX_CONCURRENT_REQUESTS = 16;

    /// <summary>
    /// Used by the dialog and shell helpers and to build the FileWatcher; the class itself never
    /// checks it for null, so a null interface surfaces only when one of those members uses it.
    /// </summary>
    private global::Core.CoreOS.FileAPI.INativeFileAPI m_NativeInterface = null;

    /// <summary>
    /// Private queue object
    /// </summary>
    private IAsyncQueue FileQueue { get; set; }

    /// <summary>
    /// Methods that change a path call an Ignore method here before touching it and the matching
    /// CompleteIgnore afterwards, mostly inside OnResult on both the success and the error branch,
    /// so any new branch must keep each Ignore paired with its Complete.
    /// </summary>
    public IFileWatcher FileWatcher { get; private set; }

    /// <summary>
    /// File operations that operate on multiple files can invoke this event
    /// so the UI can report progress.
    /// </summary>
    private WeakEventStruct<Action> m_OnFileProcessed = new WeakEventStruct<Action>();
    /// <summary>
    /// Returned by ref so that subscribing to and raising the event act on the m_OnFileProcessed
    /// field itself; a by-value property would return a copy of the struct and changes made to it
    /// would be lost. DirectoryCopy raises it once per source file, from the worker thread that
    /// runs CopyDirectory.
    /// </summary>
    public ref WeakEventStruct<Action> OnFileProcessed => ref m_OnFileProcessed;

    /// <summary>
    /// The queue and native interface are stored as given and the watcher is built from the native
    /// interface here, so the watcher lives until Quit shuts it down.
    /// </summary>
    public FileSystem_Local( IAsyncQueue _asyncQueue, global::Core.CoreOS.FileAPI.INativeFileAPI _NativeInterface )
    {
      this.FileQueue = _asyncQueue;
      m_NativeInterface = _NativeInterface;
      FileWatcher = new FileWatcher( _NativeInterface );
    }

    /// <summary>
    /// The watcher is shut down before the queue is disposed; since every request method queues on
    /// FileQueue, calling any of them after Quit would queue onto a disposed queue.
    /// </summary>
    public void Quit()
    {
      FileWatcher.Shutdown();
      this.FileQueue.Dispose();
    }

    /// <summary>
    /// First hands finished requests back through the queue, then lets the watcher process its
    /// events; the background flag is passed to the watcher unchanged and not used here.
    /// </summary>
    public void Tick( bool _applicationIsBackground )
    {
      this.FileQueue.DispatchCompletedRequests();
      FileWatcher.Tick(_applicationIsBackground);

    }

    /// <summary>
    /// Maps each eFileMode to the System.IO.FileMode of the same name; any other value falls back
    /// to OpenOrCreate instead of throwing. In this class only WriteBinary calls it, and only when
    /// the mode is Append, because every other mode writes a fresh ".new" file with
    /// FileMode.Create.
    /// </summary>
    private FileMode TranslateFileMode( eFileMode _fileMode )
    {
      switch (_fileMode)
      {
        case eFileMode.CreateNew:
          return FileMode.CreateNew;
        case eFileMode.Create:
          return FileMode.Create;
        case eFileMode.Open:
          return FileMode.Open;
        case eFileMode.OpenOrCreate:
          return FileMode.OpenOrCreate;
        case eFileMode.Truncate:
          return FileMode.Truncate;
        case eFileMode.Append:
          return FileMode.Append;
      }
      // should never get here
      return FileMode.OpenOrCreate;
    }

    /// <summary>
    /// Reads a buffer of IFF-style chunks into a dictionary keyed by chunk name. Each chunk is four
    /// single-byte characters for the name, a 32-bit size read with BitConverter in the machine's
    /// byte order, then that many payload bytes, with the next chunk starting on an even offset.
    /// FORM, LIST and CAT payloads are parsed again into nested dictionaries; any other chunk is
    /// stored as its raw bytes. A truncated header or a size that runs past the end makes the whole
    /// call return null, and a repeated name at one level makes Dictionary.Add throw.
    /// </summary>
    private Dictionary<string, object> ParseIFF( byte[] _data )
    {
      var d = new Dictionary<string, object>();
      int curpos = 0;
      while (curpos <_data.Length)
      {
        int remains = _data.Length - curpos;
        // Fewer than four bytes cannot hold a chunk name, so the buffer is treated as malformed
        // and everything read so far is discarded.
        if (remains < 4)
		{
          return null;
        }
        // Read Chunk Name
        string ChunkName = $"{(char)_data[curpos+0]}{(char)_data[curpos+1]}{(char)_data[curpos+2]}{(char)_data[curpos+3]}";
        curpos += 4;

        // curpos now points at the size field that follows the four name bytes.
        UInt32 ChunkSize = BitConverter.ToUInt32(_data, curpos);
        curpos += 4;
        // Adding an int to a UInt32 yields a long, so a size near 4 GiB cannot wrap around and
        // slip past this bounds check. Example: with 20 bytes of data and a chunk at offset 0
        // declaring size 16, 8 + 16 = 24 > 20, so null is returned.
        if ((curpos + ChunkSize) > _data.Length)
		{
          return null;
        }
        // copy data chunk.
        var cb = new byte[ChunkSize];
        Array.Copy(_data, curpos, cb, 0, ChunkSize);

        // A nested parse that fails stores null under the container's name rather than failing the
        // outer parse.
        if (ChunkName.Equals("FORM") || ChunkName.Equals("LIST") || ChunkName.Equals("CAT"))
        {
          // Form chunk, recurse to parse sub-chunks
          d.Add(ChunkName, ParseIFF(cb));
        }
        else
        {
          // Store raw data chunk
          d.Add( ChunkName, cb);
		}
        // The cast cannot overflow because the check above bounded ChunkSize by the buffer length.
        curpos += (int)ChunkSize;

        // Odd-length payloads are followed by one pad byte. Example: a chunk at offset 0 with a
        // 5-byte payload ends at 8 + 5 = 13, so the next chunk is read from offset 14.
        if ((curpos & 1) != 0)
          curpos += 1;
      }

      return d;
    }
    /// <summary>
    /// Logs the message, then maps the exception by type, taking the first match. The order
    /// matters: DirectoryNotFoundException, FileNotFoundException and PathTooLongException all
    /// derive from IOException, so they must be tested before the IOException branch, which reports
    /// every remaining I/O failure, sharing violations and existing destinations included, as
    /// Locked. XML parse errors from ReadXML land in InvalidRequest, and anything unmatched becomes
    /// UnknownError.
    /// </summary>
    private FileError TranslateException(Exception _e)
    {
      SolbeTec.Core.Utils.Log.WriteLine(Core.Utils.eLog.Developer, $"File exception '{_e.Message}'" );

      if (_e is DirectoryNotFoundException)
      {
        return FileError.DirectoryNotFound;
      }
      if (_e is FileNotFoundException)
      {
        return FileError.FileNotFound;
      }
      if (_e is PathTooLongException)
      {
        return FileError.PathTooLong;
      }
      if (_e is IOException)
      {
        return FileError.Locked;
      }
      if (_e is UnauthorizedAccessException)
      {
        return FileError.Inaccessible;
      }
      if (_e is ArgumentException ||
          _e is ArgumentNullException ||
          _e is InvalidOperationException ||
          _e is System.Xml.XmlException)
      {
        return FileError.InvalidRequest;
      }
      return FileError.UnknownError;
    }

    /// <summary>
    /// Template the other readers copy: callbacks are registered, the async body is wrapped in a
    /// FileOperation, request.FileOperation is set to invoke it, and the request is queued and
    /// returned before any disk access. The body decodes the file as UTF-8 text and passes the
    /// string to Complete; a missing file is reported as FileNotFound with the fixed message "file
    /// not found" rather than through an exception.
    /// </summary>
    public IFileRequest ReadText( string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData )
    {
      var request = new FileRequest(_priority);
      request.done( _oncomplete, _onerror );
      var del = new FileOperation(async () =>
      {
        try
        {
          // A file removed between this check and the open below makes FileStream throw
          // FileNotFoundException, which the catch maps to the same FileError.
          if (System.IO.File.Exists(_path) == false)
          {
            request.Result = FileError.FileNotFound;
            request.OnResult = new RequestResult( () =>
            {
              request.Error( request.Result, "file not found", _userData);
            });
            return;
          }
          // FileShare.Read lets other readers open the file meanwhile but blocks writers until the
          // stream is closed.
          using (FileStream fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read))
          {
            using (var sr = new StreamReader(fs, UTF8Encoding.UTF8) )
            {
              var timer = new Stopwatch();
              timer.Start();
              // With ConfigureAwait(false) the rest of the body may continue on a pool thread; the
              // callbacks are not called here but deferred into OnResult.
              var data = await sr.ReadToEndAsync().ConfigureAwait( false );
              timer.Stop();
              // Reads slower than 1500 ms are only logged; the request still succeeds.
              if( timer.ElapsedMilliseconds > 1500 )
              {
                Log.WriteLine( Core.Utils.eLog.Developer, $"Long file request '{_path}', took {timer.ElapsedMilliseconds.ToString()}(ms), data size: {data.Length.ToString("#,##0")} bytes" );
              }
              request.Result = FileError.OK;
              request.OnResult = new RequestResult( () =>
              {
                request.Complete( data, _userData );
              });
              return;
            }
          }
        }
        catch (Exception e)
        {
          request.Result = TranslateException(e);
          request.OnResult = new RequestResult( () =>
          {
            request.Error( request.Result, e.Message, _userData );
          });
        }
        return;
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }

    /// <summary>
    /// Reads the whole file into one byte array sized from the stream's length at open time and
    /// passes that array to Complete. The existence check and error handling match ReadText.
    /// </summary>
    public IFileRequest ReadBinary( string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData )
    {
      var request = new FileRequest(_priority);
      request.done( _oncomplete, _onerror );
      var del = new FileOperation(async () =>
      {
        try
        {
          if (File.Exists(_path) == false)
          {
            request.Result = FileError.FileNotFound;
            request.OnResult = new RequestResult( () =>
            {
              request.Error( request.Result, "file not found", _userData );
            });
            return;
          }
          using (FileStream fs = File.Open(_path, FileMode.Open, FileAccess.Read, FileShare.Read))
          {
            var data = new byte[fs.Length];
            await fs.ReadAsync(data, 0, (int)fs.Length).ConfigureAwait(false);
            request.Result = FileError.OK;
            request.OnResult = new RequestResult( () =>
            {
              request.Complete( data, _userData );
            });
            return;
          }
        }
        catch (Exception e)
        {
          request.Result = TranslateException(e);
          request.OnResult = new RequestResult( () =>
          {
            request.Error( request.Result, e.Message, _userData );
          });
        }
        return;
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }

    /// <summary>
    /// Same flow as ReadText, with the text then handed to JsonHelper.DeserializeObject on the
    /// worker side; whatever that returns is passed to Complete, and a deserialisation exception
    /// reaches the error callback through TranslateException.
    /// </summary>
    public IFileRequest ReadJSON( string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData )
    {
      var request = new FileRequest(_priority);
      request.done( _oncomplete, _onerror );
      var del = new FileOperation(async () =>
      {
        try
        {
          if (File.Exists(_path) == false)
          {
            request.Result = FileError.FileNotFound;
            request.OnResult = new RequestResult( () =>
            {
              request.Error( request.Result, "file not found", _userData );
            });
            return;
          }

          using (FileStream fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read))
          {
            using (var sr = new StreamReader(fs, UTF8Encoding.UTF8))
            {
              var data = await sr.ReadToEndAsync().ConfigureAwait(false);
              var json = Core.Utils.FileAPI.JsonHelper.DeserializeObject( data );
              request.Result = FileError.OK;
              request.OnResult = new RequestResult( () =>
              {
                request.Complete( json, _userData );
              });
              return;
            }
          }
        }
        catch (Exception e)
        {
          request.Result = TranslateException(e);
          request.OnResult = new RequestResult( () =>
          {
            request.Error( request.Result, e.Message, _userData );
          });
        }
        return;
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }

    /// <summary>
    /// Same flow as ReadText, but the text is loaded into an XmlDocument that is passed to
    /// Complete. Malformed XML throws XmlException, which TranslateException maps to
    /// InvalidRequest.
    /// </summary>
    public IFileRequest ReadXML( string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, FileOpUpdateCallback _onupdate, object _userData )
    {
      var request = new FileRequest(_priority);
      request.done( _oncomplete, _onerror );
      var del = new FileOperation(async () =>
      {
        try
        {
          if (File.Exists(_path) == false)
          {
            request.Result = FileError.FileNotFound;
            request.OnResult = new RequestResult( () =>
            {
              request.Error( request.Result, "file not found", _userData );
            });
            return;
          }
          using (FileStream fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read))
          {
            using (var sr = new StreamReader(fs, UTF8Encoding.UTF8))
            {
              var data = await sr.ReadToEndAsync().ConfigureAwait(false);

              var xmlDoc = new System.Xml.XmlDocument();
              // With no resolver the document does not fetch external DTDs or entities the file
              // refers to; only the text read here is parsed.
              xmlDoc.XmlResolver = null;
              xmlDoc.LoadXml(data);
              request.Result = FileError.OK;
              request.OnResult = new RequestResult( () =>
              {
                request.Complete( xmlDoc, _userData );
              });
              return;
            }
          }
        }
        catch (Exception e)
        {
          request.Result = TranslateException(e);
          request.OnResult = new RequestResult( () =>
          {
            request.Error( request.Result, e.Message, _userData );
          });
        }
        return;
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }

    /// <summary>
    /// Unlike the other readers there is no existence check: a missing file throws from File.Open
    /// and reaches the error callback as FileNotFound. The bytes go through ParseIFF, and its
    /// result, a nested dictionary or null for a malformed buffer, is passed to Complete with
    /// Result OK.
    /// </summary>
    public IFileRequest ReadIFF( string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority,  FileOpUpdateCallback _onupdate, object _userData )
    {
      var request = new FileRequest(_priority);
      request.done( _oncomplete, _onerror );
      var del = new FileOperation(async () =>
      {
        try
        {
          using (FileStream fs = File.Open(_path, FileMode.Open, FileAccess.Read, FileShare.Read))
          {
            var data = new byte[fs.Length];
            await fs.ReadAsync(data, 0, (int)fs.Length).ConfigureAwait(false);
            var chunkData = ParseIFF(data);
            request.Result = FileError.OK;
            request.OnResult = new RequestResult( () =>
            {
              request.Complete( chunkData, _userData );
            });
            return;
          }
        }
        catch (Exception e)
        {
          request.Result = TranslateException(e);
          request.OnResult = new RequestResult( () =>
          {
            request.Error( request.Result, e.Message, _userData );
          });
        }
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }

    /// <summary>
    /// The three streams are opened on a pool thread but handed to the complete callback inside
    /// OnResult and disposed as soon as that callback returns, so the StreamReader can only be read
    /// during the callback. The body is a plain Task.Run rather than an async lambda, and the
    /// streams are disposed on the error path too.
    /// </summary>
    public IFileRequest GetStream( string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData )
    {
      var request = new FileRequest(_priority);
      request.done( _oncomplete, _onerror );
      request.FileOperation = new FileOperation(()=>
      {
        return Task.Run(()=>
        {
          FileStream fs = null;
          BufferedStream bs = null;
          StreamReader sr = null;

          try
          {
            // Each stream is assigned before the next is created, so if a later constructor
            // throws, the ones already opened are still disposed by the error closure.
            fs = File.Open(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
            bs = new BufferedStream(fs);
            sr = new StreamReader(bs);
            request.Result = FileError.OK;
            request.OnResult = new RequestResult( () =>
            {
              request.Complete( sr, _userData );
              sr?.Dispose();
              bs?.Dispose();
              fs?.Dispose();
            });
          }
          catch (Exception e)
          {
            request.Result = FileError.InvalidRequest;

            request.Result = TranslateException(e);
            request.OnResult = new RequestResult( () =>
            {
              request.Error( request.Result, e.Message, _userData );
              sr?.Dispose();
              bs?.Dispose();
              fs?.Dispose();
            });
          }
        }
        );
      });
      this.FileQueue.QueueRequest(request);
      return request;
    }

    /// <summary>
    /// A null or empty string becomes a zero-length array, so the file is still created or
    /// truncated. Otherwise the text is encoded as UTF-8 without a byte order mark, since
    /// Encoding.UTF8.GetBytes emits none, and all further work, including the ".new" replace
    /// scheme, is WriteBinary's.
    /// </summary>
    public IFileRequest WriteText( string _path, string _data, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror,eFileMode _fileMode,
                                   int _priority, FileOpUpdateCallback _onupdate, object _userData )
    {
      var data = String.IsNullOrEmpty(_data) == true ? new byte[] { } : Encoding.UTF8.GetBytes(_data);

      return WriteBinary(_path, data, _oncomplete, _onerror, _fileMode, _priority, _onupdate, _userData );
    }

    /// <summary>
    /// Replaces _dest with _src in three steps: check whether _dest exists, delete it if it does,
    /// move _src onto it. Each step gets up to 10 attempts with a 200 ms Thread.Sleep between them,
    /// so a stuck step blocks the calling thread for about two seconds. A success clears _ex; when
    /// a step runs out of attempts its last exception stays in _ex and its message in _lasterror,
    /// the failure is logged and the later steps are skipped. Callers learn of failure only through
    /// a non-null _ex.
    /// </summary>
    private void ExistDeleteMove( string _src, string _dest, out Exception _ex, out string _lasterror )
    {
      _ex = null;
      _lasterror = "";
      // retry a few times until it succeeds..
      bool exists = false;
      int MAX_FILE_RETRIES = 10;
      int i = MAX_FILE_RETRIES;
      // break leaves i above zero, so after the loop i <= 0 means all 10 attempts failed.
      for (; i > 0; --i)
      {
        try
        {
          exists = File.Exists(_dest);
          _ex = null;
          break;
        }
        catch (Exception e)
        {
          _lasterror = e.Message;
          _ex = e;
          System.Threading.Thread.Sleep(200);
        }

      }

      if (i <= 0)
      {
        Log.WriteLine(Core.Utils.eLog.Default, $"Error, can't check file exists for file {_dest}. Exception \"{_lasterror}\"" );
        return;
      }

      // retry a few times until it succeeds..
      i = MAX_FILE_RETRIES;
      // i was reset just before, so when _dest does not exist and the delete loop is skipped, the
      // check below sees 10 and goes on to the move.
      if (exists && (_ex == null))
      {
        for (; i > 0; --i)
        {
          try
          {
            File.Delete(_dest);
            _ex = null;
            break;
          }
          catch (Exception e)
          {
            _lasterror = e.Message;
            _ex = e;
            System.Threading.Thread.Sleep(200);
          }
        }
      }

      if (i <= 0)
      {
        Log.WriteLine(Core.Utils.eLog.Default, $"Error, can't delete file before moving for file {_dest}. Exception \"{_lasterror}\"" );
        return;
      }

      if (_ex == null)
      {
        // retry a few times until it succeeds..
        i = MAX_FILE_RETRIES;
        // With _dest deleted, File.Move gives _src the target name; on success the ".new" name no
        // longer exists.
        for (; i > 0; --i)
        {
          try
          {
            File.Move(_src, _dest);
            _ex = null;
            break;
          }
          catch (Exception e)
          {
            _lasterror = e.Message;
            _ex = e;
            System.Threading.Thread.Sleep(200);
          }
        }

        if (i <= 0)
        {
          Log.WriteLine(Core.Utils.eLog.Default, $"Error, can't move the file \"{_src}\" to \"{_dest}\".   Exception \"{_lasterror}\"");
        }

      }
    }

    /// <summary>
    /// Write binary data to a file
    /// </summary>
    /// <param name="_fileMode">CreateNew, Create, Open, OpenOrCreate, Truncate, Append</param>
    /// <param name="_userData">User data passed to the callbacks</param>
    /// <returns>A FileRequest object</returns>
    public IFileRequest WriteBinary( string _path, byte[] _data, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, eFileMode _fileMode,
                                     int _priority, FileOpUpdateCallback _onupdate, object _userData )
    {
      // Except in Append mode, data is written to a fresh file at _path + ".new" and swapped in by
      // ExistDeleteMove only after that stream is closed, so an exception during the write leaves
      // the existing file untouched. Append writes straight into _path with FileMode.Append.
      // Example: "save/game.json" is written as "save/game.json.new", then "save/game.json" is
      // deleted and the new file is moved to that name.
      var request = new FileRequest(_priority);
      request.done( _oncomplete, _onerror );
      // completly overwrite? use .new file and replace later
      bool bWriteBak = (_fileMode != eFileMode.Append);
      var bakPath = bWriteBak ? (_path + ".new") : _path;
      // Exception for last round..
      string lasterr = "";
      // ex and lasterr are captured by the closure; they collect either a write exception from the
      // catch or the out values of ExistDeleteMove, and OnResult reads them to choose between
      // Complete and Error.
      Exception ex = null;

      var del = new FileOperation(async () =>
      {
        // The target is also marked as ignored for deletion because ExistDeleteMove deletes it
        // before moving the new file in; these marks are released in OnResult on both outcomes.
        this.FileWatcher.IgnoreFileChanged(_path);
        this.FileWatcher.IgnoreFileDeleted(_path);
        this.FileWatcher.IgnoreFileChanged(bakPath);

        try
        {
          // FileShare.None keeps other handles, readers included, off the file while it is
          // written.
          using (FileStream fs = File.Open(bakPath, bWriteBak ? FileMode.Create : TranslateFileMode(_fileMode), FileAccess.Write, FileShare.None))
          {
            var timer = new Stopwatch();
            timer.Start();
            await fs.WriteAsync(_data, 0, _data.Length).ConfigureAwait(false);
            timer.Stop();
            if (timer.ElapsedMilliseconds > 1500)
            {
              Log.WriteLine(Core.Utils.eLog.Developer, $"Long write request '{_path}', took {timer.ElapsedMilliseconds.ToString()}(ms), data size: {_data.Length.ToString("#,##0")} bytes" );
            }
          }
          // Runs after the using block so the handle on the ".new" file is closed before it is
          // moved.
          if (bWriteBak)
          {
            ExistDeleteMove(bakPath, _path, out ex, out lasterr);
          }
        }
        catch (Exception e)
        {
          lasterr = e.Message + " ( " + _path + " )";
          ex = e;
        }

        // An ExistDeleteMove failure does not throw; it arrives here only through the ex it set.
        request.Result = FileError.OK;
        if( ex != null)
          request.Result = TranslateException( ex );

        request.OnResult = new RequestResult( () =>
        {
          this.FileWatcher.CompleteIgnoreFileChanged(_path);
          this.FileWatcher.CompleteIgnoreFileDeleted(_path);
          this.FileWatcher.CompleteIgnoreFileChanged(bakPath);
          // Success passes null as the result object.
          if( ex == null )
            request.Complete( null, _userData );
          else
            request.Error( request.Result, lasterr, _userData );
        });
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }

    // Low level XML writing
    public IFileRequest WriteXML( string _path, System.Xml.XmlDocument _data, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror,
                                  eFileMode _fileMode, int _priority, FileOpUpdateCallback _onupdate, object _userData )
    {
      // Writes the document to _path + ".new" with tab indentation and swaps it in with
      // ExistDeleteMove, the same replace scheme WriteBinary uses outside Append mode. On success
      // Complete receives request.Result, that is FileError.OK, instead of null.
      var request = new FileRequest(_priority);
      request.done( _oncomplete, _onerror );

      var bakPath = _path + ".new";

      var del = new FileOperation(async () =>
      {
        this.FileWatcher.IgnoreFileChanged(_path);
        this.FileWatcher.IgnoreFileDeleted(_path);
        this.FileWatcher.IgnoreFileChanged(bakPath);

        Exception ex = null;
        string lasterr = "";

        try
        {
          // Async must be set for XmlWriter's asynchronous methods; without it the FlushAsync
          // below throws InvalidOperationException.
          var settings = new System.Xml.XmlWriterSettings
          {
            Async = true,
            Indent = true,
            IndentChars = "\t"
          };

          var writer = System.Xml.XmlWriter.Create(bakPath, settings);

          // WriteContentTo writes every child node of the document, so an XML declaration in the
          // document is kept.
          _data.WriteContentTo(writer);
          await writer.FlushAsync().ConfigureAwait(false);
          // Close releases the ".new" file before ExistDeleteMove tries to move it.
          writer.Close();

          ExistDeleteMove(bakPath, _path, out ex, out lasterr);
        }
        catch (Exception e)
        {
          // The path is appended so the error message names the target file, not the ".new" one.
          lasterr = e.Message + " ( " + _path + " )";
          BreakDebugger(lasterr);
          ex = e;
        }

        request.Result = FileError.OK;
        if( ex != null )
          request.Result = TranslateException(ex);

        request.OnResult = new RequestResult( () =>
        {
          this.FileWatcher.CompleteIgnoreFileChanged(_path);
          this.FileWatcher.CompleteIgnoreFileDeleted(_path);
          this.FileWatcher.CompleteIgnoreFileChanged(bakPath);

          if (ex == null)
            request.Complete( request.Result, _userData );
          else
            request.Error( request.Result, lasterr, _userData );
        });
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }

    /// <summary>
    /// A bool _userData selects pretty printing, and anything else defaults to pretty.
    /// Serialisation errors are caught here, on the caller's thread. In that case the returned
    /// request is queued with nothing to do, and its Error callback fires through OnResult.
    /// </summary>
    public IFileRequest WriteJSON( string _path, Dictionary<string, object> _data, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror,
                                   eFileMode _fileMode, int _priority, FileOpUpdateCallback _onupdate, object _userData )
    {
      // The dummy request is created before serialising so a serialisation failure still has a
      // request to return. On success it is dropped and WriteBinary's own request is returned
      // instead, so only that request's callbacks fire. Exceptions of types other than the two
      // caught below propagate to the caller of WriteJSON.
      var dummyRequest = new FileRequest( _priority );
      dummyRequest.done( _oncomplete, _onerror );
      try
      {
        bool pretty = _userData is bool ? (bool)_userData : true;
        var json = Core.Utils.FileAPI.JsonHelper.SerializeObject(_data, true, pretty);
        var data = UTF8Encoding.UTF8.GetBytes(json);

        // _userData is forwarded as is, so when it carries the pretty flag the callbacks receive
        // that bool as their user data.
        return WriteBinary(_path, data, _oncomplete, _onerror, _fileMode, _priority, _onupdate, _userData);
      }
      catch (System.InvalidOperationException e)
      {
        dummyRequest.Result = FileError.InvalidRequest;
        dummyRequest.OnResult = new RequestResult( () =>
        {
          dummyRequest.Error( dummyRequest.Result, e.Message, _userData );
        });
      }
      catch (System.ArgumentException e)
      {
        dummyRequest.Result = FileError.InvalidRequest;
        dummyRequest.OnResult = new RequestResult( () =>
          {
          dummyRequest.Error( dummyRequest.Result, e.Message, _userData );
        });
      }
      // Reached only on the failure path, since the success path has already returned.
      dummyRequest.FileOperation = () => Task.CompletedTask;
      this.FileQueue.QueueRequest(dummyRequest);
      return dummyRequest;
    }



    /// <summary>
    /// Takes no priority, so the request uses FileRequest's parameterless constructor, and the
    /// callbacks receive null user data. The whole body runs inside Task.Run; the directory-created
    /// ignore is set there and released in OnResult on both outcomes.
    /// </summary>
    public IFileRequest CreateDirectory( string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror )
    {
      var request = new FileRequest();
      request.done( _oncomplete, _onerror );
      var del = new FileOperation(async () =>
      {
        await Task.Run(() =>
        {
          this.FileWatcher.IgnoreDirectoryCreated(_path);

          try
          {
            SolbeTec.Resources.FileIO.CreateFolder(_path);
            request.Result = FileError.OK;
            request.OnResult = new RequestResult( () =>
            {
              this.FileWatcher.CompleteIgnoreDirectoryCreated(_path);
              request.Complete( null, null );
            });
          }
          catch (Exception e)
          {
            request.Result = TranslateException(e);
            request.OnResult = new RequestResult( () =>
            {
              this.FileWatcher.CompleteIgnoreDirectoryCreated(_path);
              request.Error( request.Result, e.Message );
            });
          }
        }).ConfigureAwait(false);
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }

    /// <summary>
    /// A missing directory is not an error: Complete receives FileError.OK or
    /// FileError.DirectoryNotFound as its data, so callers must inspect that value. The error
    /// callback is reached only when the Task.Run body throws.
    /// </summary>
    public IFileRequest DirectoryExists( string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror )
    {
      var request = new FileRequest();
      request.done( _oncomplete, _onerror );
      var del = new FileOperation(async () =>
      {
        try
        {
          await Task.Run(() =>
          {
            request.Result = Directory.Exists(_path) ? FileError.OK : FileError.DirectoryNotFound;
            request.OnResult = new RequestResult( () =>
            {
              request.Complete( request.Result, null );
            });
          }).ConfigureAwait(false);
        }
        catch (Exception e)
        {
          request.Result = TranslateException(e);
          request.OnResult = new RequestResult( () =>
          {
            request.Error( request.Result, e.Message, null );
          });
        }
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }

    /// <summary>
    /// Both outcomes go through Complete with FileError.OK or FileError.FileNotFound as the data,
    /// and a translated exception from the last catch is likewise passed to Complete, not Error.
    /// </summary>
    public IFileRequest FileExists( string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror )
    {
      var request = new FileRequest();
      request.done( _oncomplete, _onerror );
      var del = new FileOperation(async () =>
      {
        await Task.Run(() =>
        {
          try
          {
            request.Result = File.Exists(_path) ? FileError.OK : FileError.FileNotFound;
            request.OnResult = new RequestResult( () =>
            {
              request.Complete( request.Result, null );
            });
          }
          catch (System.NotSupportedException)
          {
            // special case for file paths with invalid chars
            request.Result = FileError.FileNotFound;
          }
          catch (Exception e)
          {
            request.Result = TranslateException(e);
            request.OnResult = new RequestResult( () =>
            {
              request.Complete( request.Result, null );
            });
          }
        }).ConfigureAwait(false);
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }

    /// <summary>
    /// Returns the full paths of matching files and directories as given by
    /// Directory.GetFileSystemEntries; a missing _path throws DirectoryNotFoundException and
    /// reaches the error callback as DirectoryNotFound.
    /// </summary>
    public IFileRequest GetDirectoryEntries( string _path, string _searchPattern, SearchOption _searchOption, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, object _userdata )
    {
      var request = new FileRequest();
      request.done( _oncomplete, _onerror );
      var del = new FileOperation(async () =>
      {
        await Task.Run( () =>
        {
          try
          {
            var results = Directory.GetFileSystemEntries( _path, _searchPattern, _searchOption );
            request.Result = FileError.OK;
            request.OnResult = new RequestResult( () =>
            {
              request.Complete( results, _userdata );
            });
          }
          catch (Exception e)
          {
            request.Result = TranslateException( e );
            request.OnResult = new RequestResult( () =>
            {
              request.Error( request.Result, e.Message, _userdata );
            });
          }
        }).ConfigureAwait(false);
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }

    /// <summary>
    /// Same as GetDirectoryEntries but lists files only, through Directory.GetFiles.
    /// </summary>
    public IFileRequest GetFiles( string _path, string _searchPattern, SearchOption _searchOption, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, object _userdata )
    {
      var request = new FileRequest();
      request.done( _oncomplete, _onerror );
      var del = new FileOperation(async () =>
      {
        await Task.Run( () =>
        {
          try
          {
            var results = Directory.GetFiles( _path, _searchPattern, _searchOption );
            request.Result = FileError.OK;
            request.OnResult = new RequestResult( () =>
            {
              request.Complete( results, _userdata );
            });
          }
          catch (Exception e)
          {
            request.Result = TranslateException( e );
            request.OnResult = new RequestResult( () =>
            {
              request.Error( request.Result, e.Message, _userdata );
            });
          }
        }).ConfigureAwait(false);
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }

    /// <summary>
    /// The dialog and shell helpers run synchronously on the calling thread and go straight to the
    /// native interface without using the queue; OpenFile is the one that cannot be overridden.
    /// </summary>
    public virtual IOpenFileDialog OpenFileDialog()
    {
      return m_NativeInterface.CreateOpenFileDialog();
    }

    public virtual ISaveFileDialog SaveFileDialog()
    {
      return m_NativeInterface.CreateSaveFileDialog();
    }

    public virtual void OpenLocation( string _path )
    {
      m_NativeInterface.OpenFileExplorerAtLocation(_path);
    }

    public void OpenFile( string _path )
    {
      m_NativeInterface.OpenFile(_path);
    }

    /// <summary>
    /// The body is an async lambda without Task.Run, so everything up to the first await, including
    /// the directory check and folder creation, runs synchronously on whatever thread starts the
    /// FileOperation. The destination's directory is created if missing, the file is copied over
    /// any existing destination through File.Create, and its last-write time is set to now. The
    /// directory-created ignore is released straight away, while the file-changed ignore is
    /// released in OnResult.
    /// </summary>
    public IFileRequest CopyFile( string _srcfile, string _destfile, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror,
                                  int _priority, FileOpUpdateCallback _onupdate, object _userData )
    {
      var request = new FileRequest(_priority);
      request.done( _oncomplete, _onerror );
      var del = new FileOperation(async () =>
      {
        this.FileWatcher.IgnoreFileChanged(_destfile);
        try
        {
          var dir = RalvoVel.GetDirectoryName(_destfile);
          // Create the directory if it doesn't exits!
          if (Directory.Exists(dir) == false)
          {
            this.FileWatcher.IgnoreDirectoryCreated(dir);
            SolbeTec.Resources.FileIO.CreateFolder(dir);
            this.FileWatcher.CompleteIgnoreDirectoryCreated(dir);
          }

          using (Stream SourceStream = File.Open(_srcfile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
          {
            using (Stream DestinationStream = File.Create(_destfile))
            {
              // CopyToAsync is the only awaited step; the rest of the body may continue on a pool
              // thread.
              await SourceStream.CopyToAsync(DestinationStream).ConfigureAwait(false);
            }
          }
          // Touch the file so the current datetime is reflected (required for image caching system to work correctly)
          File.SetLastWriteTime(_destfile, DateTime.Now);
          request.Result = FileError.OK;
          request.OnResult = new RequestResult( () =>
          {
            this.FileWatcher.CompleteIgnoreFileChanged(_destfile);
            request.Complete( null, _userData );
          });

        }
        catch (Exception e)
        {
          request.Result = TranslateException(e);
          request.OnResult = new RequestResult( () =>
          {
            this.FileWatcher.CompleteIgnoreFileChanged(_destfile);
            request.Error( request.Result, e.Message, _userData );
          });
        }
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }

    /// <summary>
    /// Copies the files of sourceDirName into destDirName, creating it when needed, then recurses
    /// into each subdirectory when copySubDirs is true. A missing source throws
    /// DirectoryNotFoundException, which CopyDirectory turns into DirectoryNotFound; a failure
    /// midway leaves the files copied so far in place.
    /// </summary>
    private void DirectoryCopy( string sourceDirName, string destDirName, bool copySubDirs, string _excludeExt = null)
    {
      // Get the subdirectories for the specified directory.
      DirectoryInfo sourceDir = new DirectoryInfo(sourceDirName);

      if (!sourceDir.Exists)
      {
        throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
      }

      // The subdirectory list is taken before destDirName is created, so a destination created
      // inside the source is not in the list and is not copied into itself.
      DirectoryInfo[] subDirs = sourceDir.GetDirectories();
      // If the destination directory doesn't exist, create it.
      if (!Directory.Exists(destDirName))
      {
        this.FileWatcher.IgnoreDirectoryCreated(destDirName);
        SolbeTec.Resources.FileIO.CreateFolder(destDirName);
        this.FileWatcher.CompleteIgnoreDirectoryCreated(destDirName);
      }
      // Get the files in the directory and copy them to the new location.
      FileInfo[] files = sourceDir.GetFiles();
      // OnFileProcessed is raised once per file in the source, excluded files included, so
      // progress can be counted against the total number of source files.
      foreach (FileInfo file in files)
      {
        string temppath = RalvoVel.Combine( destDirName, file.Name);
        // FileInfo.Extension includes the dot and the test is an exact, case-sensitive string
        // comparison. Example: with _excludeExt ".tmp", "a.tmp" is skipped but "a.TMP" is copied,
        // and "tmp" without the dot never matches.
        if( _excludeExt == null || file.Extension != _excludeExt )
        {
          this.FileWatcher.IgnoreFileChanged( temppath );
          // Overwrite is true, so existing files at the destination are replaced.
          file.CopyTo(temppath, true);
          // Touch the file so the current datetime is reflected (required for image caching system to work correctly)
          File.SetLastWriteTime(temppath, DateTime.Now);
          this.FileWatcher.CompleteIgnoreFileChanged( temppath );
        }
        // bump events
        OnFileProcessed.Throw();
      }

      // If copying subdirectories, copy them and their contents to new location.
      if (copySubDirs)
      {
        foreach (DirectoryInfo subdir in subDirs)
        {
          string temppath = RalvoVel.Combine(destDirName, subdir.Name);
          DirectoryCopy( subdir.FullName, temppath, copySubDirs, _excludeExt );
        }
      }
    }

    /// <summary>
    /// Runs entirely in Task.Run. The destination's directory is created if missing, then File.Move
    /// renames the file, which throws IOException when the destination already exists;
    /// TranslateException reports that as Locked. The file-changed ignore on the destination and
    /// the file-deleted ignore on the source are both released in OnResult.
    /// </summary>
    public IFileRequest MoveFile( string _srcfile, string _destfile, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData )
    {
      var request = new FileRequest(_priority);
      request.done( _oncomplete, _onerror );
      var del = new FileOperation(async () =>
      {
        await Task.Run(() =>
        {
          this.FileWatcher.IgnoreFileChanged(_destfile);
          this.FileWatcher.IgnoreFileDeleted(_srcfile);
          try
          {
            var dir = RalvoVel.GetDirectoryName(_destfile);
            // Create the directory if it doesn't exits!
            if (Directory.Exists(dir) == false)
            {
              this.FileWatcher.IgnoreDirectoryCreated(dir);
              SolbeTec.Resources.FileIO.CreateFolder(dir);
              this.FileWatcher.CompleteIgnoreDirectoryCreated(dir);
            }
            File.Move(_srcfile, _destfile);
            // Touch the file so the current datetime is reflected (required for image caching system to work correctly)
            File.SetLastWriteTime(_destfile, DateTime.Now);
            request.Result = FileError.OK;
            request.OnResult = new RequestResult( () =>
            {
              this.FileWatcher.CompleteIgnoreFileChanged(_destfile);
              this.FileWatcher.CompleteIgnoreFileDeleted(_srcfile);
              request.Complete( null, _userData );
            });
          }
          catch (Exception e)
          {
            request.Result = TranslateException(e);
            request.OnResult = new RequestResult( () =>
            {
              this.FileWatcher.CompleteIgnoreFileChanged(_destfile);
              this.FileWatcher.CompleteIgnoreFileDeleted(_srcfile);
              request.Error( request.Result, e.Message, _userData );
            });
          }
        }).ConfigureAwait(false);
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }

    /// <summary>
    /// Uses the file-level watcher ignores on the two directory paths, creates the destination's
    /// parent if missing, and does the move in DoMoveDirectory, so a move that only changes letter
    /// case is handled there.
    /// </summary>
    public IFileRequest MoveDirectory( string _srcdir, string _destdir, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData )
    {
      var request = new FileRequest(_priority);
      request.done( _oncomplete, _onerror );
      var del = new FileOperation(async () =>
      {
        await Task.Run(() =>
        {
          this.FileWatcher.IgnoreFileChanged(_destdir);
          this.FileWatcher.IgnoreFileDeleted(_srcdir);
          try
          {
            var dir = RalvoVel.GetDirectoryName(_destdir);
            // Create the directory if it doesn't exits!
            if (Directory.Exists(dir) == false)
            {
              this.FileWatcher.IgnoreDirectoryCreated(dir);
              SolbeTec.Resources.FileIO.CreateFolder(dir);
              this.FileWatcher.CompleteIgnoreDirectoryCreated(dir);
            }

            DoMoveDirectory(_srcdir, _destdir);

            request.Result = FileError.OK;

            request.OnResult = new RequestResult( () =>
            {
              this.FileWatcher.CompleteIgnoreFileChanged(_destdir);
              this.FileWatcher.CompleteIgnoreFileDeleted(_srcdir);
              request.Complete( null, _userData );
            });
          }
          catch (Exception e)
          {
            request.Result = TranslateException(e);
            request.OnResult = new RequestResult( () =>
            {
              this.FileWatcher.CompleteIgnoreFileChanged(_destdir);
              this.FileWatcher.CompleteIgnoreFileDeleted(_srcdir);
              request.Error( request.Result, e.Message, _userData );
            });
          }
        }).ConfigureAwait(false);
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }

    /*
    There is a bug in the Directory.Move method that fails to move a directory
    if only casing of its name has changed (Windows only).

    Eg. trying to move 'c:\temp\blah' to 'c:\temp\Blah'

    Whats even more insidious, is the exception thrown in such a case..

    "The process cannot access the file because it is being used by another process"

    If the process has a lock on a file, this may well be due to this bug, and not to
    anything else.

    To work around this, we first move it to a unique temporary directory, and then to
    the destination directory

    This has the side effect of retaining the original directory's creation-date details,
    whereas a simple copy/delete won't (move retains them, copy/delete always sets them to NOW).
     */
    private void DoMoveDirectory( string _srcdir, string _destdir )
    {
      // Source move step
      string actual_srcdir = _srcdir;

      // The paths are compared case-insensitively; for example "D:\Work\Art" and "d:\work\art"
      // match, so the directory first moves to a unique sibling from GetTempFilePath. If that
      // first move fails, the exception is dropped and the direct move is attempted from the
      // original path.
      if( _srcdir.ToLowerInvariant() == _destdir.ToLowerInvariant() )
      {
        // Move to temp directory
        string tempsrc = GetTempFilePath(_srcdir);

        try
        {
          Directory.Move(_srcdir, tempsrc);
          actual_srcdir = tempsrc;
        }
        catch( Exception ) {}
      }

      // Target move step
      try
      {
        // actual_srcdir is the temporary path if the first step succeeded, otherwise _srcdir.
        Directory.Move(actual_srcdir, _destdir);
      }
      catch( Exception e )
      {
        // Attempt to restore temp directory
        if (actual_srcdir != _srcdir && Directory.Exists(actual_srcdir) )
        {
          // Only when the temporary step happened does this try to put the directory back under
          // its original name; a failed restore is logged as critical and the original exception
          // is still thrown.
          try {
            Directory.Move(actual_srcdir, _srcdir);
          }
          catch (Exception) {
            Log.WriteLine(Core.Utils.eLog.Critical, $"Unable to restore temp directory '{actual_srcdir}' to original path '{_srcdir}'");
          }
        }

        throw e;
      }

      // Touch the directory so the current datetime is reflected (required for image caching system to work correctly)
      // try/catch for IO exception when directories cross partitions (e.g. C:\ and D:\)

      // Normally not worried if this fails, but in this case - editing a sprite under C:, then moving it to D:
      // can throw (only sometimes, most times directories on different partitions will allow it to be set).

      // When this exception is thrown, the project reload IF we are editing a sprite and its PNG is in a different sub-directory, a new message is shown.
      try
      {
        // A failure to set the time is only logged; the move itself has already succeeded.
        Directory.SetLastWriteTime(_destdir, DateTime.Now);
      }
      catch( IOException _exc )
      {
        Log.WriteLine(Core.Utils.eLog.Developer, $"Unable to set Directory LastWriteTime on '{_destdir}', {_exc.ToString()}");
        Log.WriteLine(Core.Utils.eLog.Developer, $"   ...this may lead to unwanted 'Please reload the project' dialogs");
      }
    }

    /// <summary>
    /// Builds a candidate sibling path by prefixing the file name with the first four characters of
    /// a new GUID and an underscore, for example "c:\temp\blah" becoming "c:\temp\3f2a_blah".
    /// Candidates are checked against one snapshot of the directory's entries with an exact string
    /// comparison, up to 500 times; if every one is taken, _path itself is returned.
    /// </summary>
    private string GetTempFilePath( string _path )
    {
      var filename = System.IO.Path.GetFileName( _path );
      var directory = System.IO.Path.GetDirectoryName( _path );

      Func<string> getRandomPath = () => {
        var fileDescriptor = Guid.NewGuid();
        return Path.Combine(directory, fileDescriptor.ToString().Substring(0, 4) + "_" + filename);
      };

      string tmppath = getRandomPath();
      // One listing is taken up front, so a name created by another process after this call is not
      // seen.
      string[] entries = System.IO.Directory.GetFileSystemEntries(directory);

      for( int tries=0; tries < 500; ++tries )
      {
        if( entries.Contains(tmppath) == false )
          return tmppath;

        tmppath = getRandomPath();
      }

      return _path;
    }

    /// <summary>
    /// Always copies subdirectories, and runs the whole copy inside Task.Run, so OnFileProcessed
    /// handlers are called on that pool thread rather than on the thread that calls Tick. Only the
    /// first exception from DirectoryCopy is reported; files copied before it remain.
    /// </summary>
    public IFileRequest CopyDirectory( string _srcdir, string _destdir, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror,
                                       int _priority, object _userData, string _excludeExt = null )
    {
      var request = new FileRequest(_priority);
      request.done( _oncomplete, _onerror );
      var del = new FileOperation(async () =>
      {
        await Task.Run(() =>
        {
          try
          {
            DirectoryCopy(_srcdir, _destdir, true, _excludeExt);
            request.Result = FileError.OK;
            request.OnResult = new RequestResult( () =>
            {
              request.Complete( null, _userData );
            });
          }
          catch (Exception e)
          {
            request.Result = TranslateException(e);
            request.OnResult = new RequestResult( () =>
            {
              request.Error( request.Result, e.Message, _userData );
            });
          }
        }).ConfigureAwait(false);
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }


    /// <summary>
    /// File.Delete does not throw when the file is absent, so deleting a missing file completes
    /// with OK.
    /// </summary>
    public IFileRequest DeleteFile( string _srcfile, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData )
    {
      var request = new FileRequest(_priority);
      request.done( _oncomplete, _onerror );
      var del = new FileOperation(async () =>
      {
        await Task.Run(() =>
        {
          this.FileWatcher.IgnoreFileDeleted(_srcfile);
          try
          {
            File.Delete(_srcfile);
            request.Result = FileError.OK;
            request.OnResult = new RequestResult( () =>
            {
              this.FileWatcher.CompleteIgnoreFileDeleted(_srcfile);
              request.Complete( null, _userData );
            });
          }
          catch (Exception e)
          {
            request.Result = TranslateException(e);
            request.OnResult = new RequestResult( () =>
            {
              this.FileWatcher.CompleteIgnoreFileDeleted(_srcfile);
              request.Error( request.Result, e.Message, _userData );
            });
          }
        }).ConfigureAwait(false);
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }

    /// <summary>
    /// Deletes recursively; a directory that does not exist is skipped and the request still
    /// completes with OK.
    /// </summary>
    public IFileRequest DeleteDirectory( string _srcdir, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData )
    {
      var request = new FileRequest(_priority);
      request.done( _oncomplete, _onerror );
      var del = new FileOperation(async () =>
      {
        await Task.Run(() =>
        {
          this.FileWatcher.IgnoreDirectoryDeleted(_srcdir);
          try
          {
            if( Directory.Exists(_srcdir) )
            {
              Directory.Delete(_srcdir, true);
            }
            request.Result = FileError.OK;
            request.OnResult = new RequestResult( () =>
            {
              this.FileWatcher.CompleteIgnoreDirectoryDeleted(_srcdir);
              request.Complete(null, _userData);
            });
          }
          catch (Exception e)
          {
            request.Result = TranslateException(e);
            request.OnResult = new RequestResult( () =>
            {
              this.FileWatcher.CompleteIgnoreDirectoryDeleted(_srcdir);
              request.Error( request.Result, e.Message, _userData );
            });
          }
        }).ConfigureAwait(false);
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }

    /// <summary>
    /// Changes the current directory of the whole process, so relative paths in every later request
    /// resolve against it. Any failure is logged and reported through Complete with Result set to
    /// DirectoryNotFound, whatever the exception was; the error callback is not used.
    /// </summary>
    public IFileRequest SetWorkingDirectory( string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror )
    {
      var request = new FileRequest();
      request.done( _oncomplete, _onerror );
      var del = new FileOperation(async () =>
      {
        await Task.Run(() =>
        {
          try
          {
            Directory.SetCurrentDirectory(_path);
            request.Result = FileError.OK;
            request.OnResult = new RequestResult( () =>
            {
              request.Complete( null, null );
            });
          }
          catch (Exception e)
          {
            Core.Utils.Log.WriteLine(Core.Utils.eLog.Developer, e.ToString());
            request.Result = FileError.DirectoryNotFound;
            request.OnResult = new RequestResult( () =>
            {
              request.Complete( null, null );
            });
          }
        }).ConfigureAwait(false);
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }

    /// <summary>
    /// The FileInfo is constructed on the worker, but its Exists and Length are first read inside
    /// OnResult, and FileInfo loads its state on first access, so the check reflects the file at
    /// the time the callback runs. A missing file reaches the error callback as FileNotFound;
    /// otherwise Complete receives the length in bytes as a long.
    /// </summary>
    public IFileRequest GetFileSize( string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData )
    {
      var request = new FileRequest(_priority);
      request.done( _oncomplete, _onerror );
      var del = new FileOperation(async () =>
      {
        await Task.Run(() =>
          {
        try
        {
          var fi = new FileInfo(_path);
          request.Result = FileError.OK;
          request.OnResult = new RequestResult( () =>
            {
            if( fi.Exists == false )
              {
                request.Error( FileError.FileNotFound, "fileNotFound", _userData );
                return;
              }
              request.Complete( fi.Length, _userData );
            });
        }
        catch (Exception e)
        {
          request.Result = TranslateException(e);
          request.OnResult = new RequestResult( () =>
          {
            request.Error( request.Result, e.Message, _userData );
          });
        }
      }).ConfigureAwait(false);
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }

    /// <summary>
    /// Same as GetFileSize, but Complete receives the FileInfo object itself.
    /// </summary>
    public IFileRequest GetFileInfo( string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData )
    {
      var request = new FileRequest(_priority);
      request.done( _oncomplete, _onerror );
      var del = new FileOperation(async () =>
      {
        await Task.Run(() =>
      {
        try
        {
          var fi = new FileInfo(_path);
          request.Result = FileError.OK;
          request.OnResult = new RequestResult( () =>
          {
            if( fi.Exists == false )
            {
              request.Error( FileError.FileNotFound, "fileNotFound", _userData );
              return;
            }
            request.Complete( fi, _userData );
          });
        }
        catch (Exception e)
        {
          request.Result = TranslateException(e);
          request.OnResult = new RequestResult( () =>
          {
            request.Error( request.Result, e.Message, _userData );
          });
        }
      }).ConfigureAwait(false);
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }

    /// <summary>
    /// A directory reports only FileAttributes.Directory rather than its real attribute set; a file
    /// reports File.GetAttributes. A path that is neither reaches the error callback as
    /// FileNotFound.
    /// </summary>
    public IFileRequest GetFileAttributes( string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData )
    {
      var request = new FileRequest(_priority);
      request.done( _oncomplete, _onerror );
      var del = new FileOperation(async () =>
      {
        await Task.Run(() =>
          {
        try
        {
          if( Directory.Exists(_path) )
          {
            var attr = FileAttributes.Directory;

            request.Result = FileError.OK;
            request.OnResult = new RequestResult( () =>
            {
              request.Complete( attr, _userData );
            });
          }
          else if( File.Exists(_path) )
          {
            var attr = File.GetAttributes(_path);

            request.Result = FileError.OK;
            request.OnResult = new RequestResult( () =>
            {
              request.Complete( attr, _userData );
            });
          }
          else
          {
            request.OnResult = new RequestResult( () =>
            {
              request.Error( FileError.FileNotFound, "file not found", _userData );
            });
          }
        }
        catch (Exception e)
        {
          request.Result = TranslateException(e);
          request.OnResult = new RequestResult( () =>
          {
            request.Error( request.Result, e.Message, _userData );
          });
        }
          }).ConfigureAwait(false);
      });
      request.FileOperation = () => del();
      this.FileQueue.QueueRequest(request);
      return request;
    }
  }
}
