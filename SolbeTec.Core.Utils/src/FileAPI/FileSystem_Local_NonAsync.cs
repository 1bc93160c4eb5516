/*
 * Exposes the local disk through IFileSystem. Each public operation builds a FileRequest, attaches
 * the caller's completion and error callbacks, stores the disk work as its FileOperation, hands it
 * to the shared IAsyncQueue and returns the request at once. The work never calls back directly:
 * it sets Result and stores a closure in OnResult, and the queue's completed requests are
 * dispatched from Tick. Some operations use async delegates with no await, so their body runs
 * synchronously when FileOperation is invoked; the others wrap their body in Task.Run. Non-append
 * binary writes and all XML writes go to a "<path>.new" file that ExistDeleteMove renames over the
 * target, and operations that change the disk bracket their work with FileWatcher
 * Ignore/CompleteIgnore calls on the same paths.
 */
using Core.CoreOS.FileAPI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Resources;
using static SolbeTec.Core.Utils.YYDebug;

namespace SolbeTec.FileAPI
{
	/// <summary>
	/// All requests share FileQueue and FileWatcher. m_NativeInterface is used to build the watcher
	/// and for dialogs and shell actions.
	/// </summary>
	public class FileSystem_Local_NonAsync : IFileSystem
	{
		public const int MAX_CONCURRENT_REQUESTS = 1;
		INativeFileAPI m_NativeInterface;
		public IFileWatcher FileWatcher { get; private set; }

		/// <summary>
		/// Returns the event field by reference, so callers that subscribe or fire through this
		/// property act on m_OnFileProcessed itself rather than on a copy of the struct.
		/// DirectoryCopy fires it once per source file.
		/// </summary>
		public ref WeakEventStruct<Action> OnFileProcessed => ref m_OnFileProcessed;
		WeakEventStruct<Action> m_OnFileProcessed = new WeakEventStruct<Action>();

		/// <summary>
		/// Every request built in this class is queued here. Tick dispatches its completed requests
		/// and Quit disposes it.
		/// </summary>
		IAsyncQueue FileQueue { get; set; }

		public FileSystem_Local_NonAsync(IAsyncQueue _asyncQueue, INativeFileAPI _NativeInterface)
		{
			FileQueue = _asyncQueue;
			m_NativeInterface = _NativeInterface;
			// The watcher is built on the same native interface, and the mutating operations below
			// register their ignores with it.
			FileWatcher = new FileWatcher(_NativeInterface);
		}

		public void Quit()
		{
			// The watcher is shut down before the queue is disposed.
			FileWatcher.Shutdown();
			FileQueue.Dispose();
		}

		public void Tick(bool _applicationIsBackground)
		{
			// Completed requests are dispatched before the watcher ticks. That way the OnResult
			// closures, which call the CompleteIgnore methods, run before the watcher's own tick
			// in the same call.
			FileQueue.DispatchCompletedRequests();
			FileWatcher.Tick(_applicationIsBackground);
		}

		/// <summary>
		/// Maps the neutral mode to System.IO.FileMode one to one, and any value outside the six
		/// listed falls back to OpenOrCreate. WriteBinary calls it only when appending.
		/// </summary>
		System.IO.FileMode TranslateFileMode(eFileMode _fileMode)
		{
			switch (_fileMode)
			{
				case eFileMode.CreateNew: return System.IO.FileMode.CreateNew;
				case eFileMode.Create: return System.IO.FileMode.Create;
				case eFileMode.Open: return System.IO.FileMode.Open;
				case eFileMode.OpenOrCreate: return System.IO.FileMode.OpenOrCreate;
				case eFileMode.Truncate: return System.IO.FileMode.Truncate;
				case eFileMode.Append: return System.IO.FileMode.Append;
			}
			return System.IO.FileMode.OpenOrCreate;
		}

		/// <summary>
		/// Walks a flat run of chunks. Each chunk is a 4-byte id, a 4-byte size read by
		/// BitConverter in the machine's byte order, then size bytes of payload padded to an even
		/// offset. Container ids such as FORM and LIST recurse into their payload, so the result
		/// nests dictionaries, and other chunks map their id to a copy of their bytes. A header or
		/// payload that would run past the end makes the call return null, and a nested null is
		/// stored as that chunk's value. An empty buffer returns an empty dictionary.
		/// </summary>
		private Dictionary<string, object> ParseIFF(byte[] _data)
		{
			Dictionary<string, object> dict = new Dictionary<string, object>();
			int index = 0;
			while (index < _data.Length)
			{
				int size = sizeof(uint);

				if ((index + size) > _data.Length)
				{
					return null;
				}

				// Each byte is widened to a char directly, so the id is four single-byte
				// characters with no text decoding.
				string id = string.Format("{0}{1}{2}{3}", (char)_data[index], (char)_data[index+1], (char)_data[index+2], (char)_data[index+3]);
				index += size;
				uint chunkSize = BitConverter.ToUInt32(_data, index);
				index += size;

				// In C#, int plus uint is evaluated as long, so a size near uint.MaxValue cannot
				// wrap around and pass this check.
				if ((index + chunkSize) > _data.Length)
				{
					return null;
				}

				byte[] chunkData = new byte[chunkSize];
				Array.Copy(_data, index, chunkData, 0, chunkSize);

				if (id.Equals("FORM") || id.Equals("LIST") || id.Equals("CAT"))
				{
					// dict.Add throws ArgumentException when the same id appears twice at one
					// level, and ReadIFF maps that to InvalidRequest.
					dict.Add(id, ParseIFF(chunkData));
				}
				else
				{
					dict.Add(id, chunkData);
				}

				index += (int)chunkSize;

				// align to word
				int AlignmentMask = 0x1;
				// Example: a 10-byte buffer holding an id, size 1 and one payload byte leaves
				// index at 9. Since 9 & 1 is 1, index becomes 10, which equals the length and ends
				// the loop.
				index = ((index & AlignmentMask) != 0) ? (index + 1) : index;
			}
			return dict;
		}

		/// <summary>
		/// Turns a caught exception into the FileError reported on a request, and logs each
		/// exception's message at developer level first. Every caller stores the return value in
		/// request.Result before building OnResult.
		/// </summary>
		FileError TranslateException(Exception _e)
		{
			Log.WriteLine(eLog.Developer, "File exception '" + _e.Message + "'");
			// Note - check for subclasses first, exception handing needs to progress from most specialized to least specialized.
			if (_e is DirectoryNotFoundException)
				return FileError.DirectoryNotFound;
			if (_e is FileNotFoundException)
				return FileError.FileNotFound;
			if (_e is PathTooLongException)
				return FileError.PathTooLong;
			// Every other IOException, including sharing violations, lands here as Locked. This is
			// why the three IOException subclasses above must be tested first.
			if (_e is IOException)
				return FileError.Locked;
			if (_e is UnauthorizedAccessException)
				return FileError.Inaccessible;
			if (_e is ArgumentException || _e is ArgumentNullException || _e is InvalidOperationException || _e is XmlException)
				return FileError.InvalidRequest;
			// Anything not matched, for instance NotSupportedException or NullReferenceException,
			// reports UnknownError.
			return FileError.UnknownError;
		}

		/// <summary>
		/// The async delegate has no await, so the whole read runs synchronously on the thread that
		/// invokes FileOperation and an already finished Task comes back. There are three outcomes:
		/// a missing file gives FileNotFound with a fixed message, a read gives the decoded text,
		/// and an exception is translated.
		/// </summary>
		public IFileRequest ReadText(
			string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror,
			int _priority, FileOpUpdateCallback _onupdate, object _userData)
		{
			FileRequest request = new FileRequest(_priority);
			request.done(_oncomplete, _onerror);

			FileOperation del = async delegate()
			{
				try
				{
					// Checking existence first produces the fixed "file not found" message. A file
					// removed between this check and the open still ends in the catch, with
					// FileNotFound from TranslateException.
					if (!File.Exists(_path))
					{
						request.Result = FileError.FileNotFound;
						request.OnResult = delegate()
						{
							request.Error(request.Result, "file not found", _userData);
						};
						return;
					}

					// FileShare.Read lets other readers open the file concurrently. The open fails
					// if another handle already has the file open for writing, and
					// TranslateException reports that as Locked.
					using (System.IO.FileStream fs = new System.IO.FileStream(_path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
					{
						// This StreamReader constructor still honours a byte order mark if the
						// file has one, so UTF8 applies only when there is none.
						using (StreamReader sr = new StreamReader(fs, System.Text.Encoding.UTF8))
						{
							Stopwatch sw = new Stopwatch();
							sw.Start();
							string data = sr.ReadToEnd();
							sw.Stop();
							// Reads over 1500 ms are logged. The size printed is data.Length, the
							// count of decoded characters.
							if (sw.ElapsedMilliseconds > 1500)
								Log.WriteLine(eLog.Developer, "Long file request '" + _path + "', took " + sw.ElapsedMilliseconds.ToString() + "(ms), data size: " + data.Length.ToString("#,##0") + " bytes");

							request.Result = FileError.OK; // having this here avoids race conditions which could stop the request being completed.
							                                    // Note, the GC could clean up the request (local variable) while the task is still running....
							request.OnResult = delegate()
							{
								request.Complete(data, _userData);
							};
						}
					}
				}
				catch (Exception e)
				{
					Exception localSTackError = e;
					request.Result = TranslateException(e); // having this here avoids race conditions which could stop the request being completed.
					                                        // Note, the GC could clean up the request (local variable) while the task is still running....
					request.OnResult = delegate()
					{
						request.Error(request.Result, localSTackError.Message, _userData);
					};
				}
			};

			request.FileOperation = delegate()
			{
				return del();
			};
			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// Follows the same inline flow as ReadText, but loads the whole file into one array sized
		/// from the stream length. An empty file completes with a zero-length array.
		/// </summary>
		public IFileRequest ReadBinary
			(
			string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror,
			int _priority, FileOpUpdateCallback _onupdate, object _userData
			)
		{
			FileRequest request = new FileRequest(_priority);
			request.done(_oncomplete, _onerror);

			FileOperation del = async delegate()
			{
				try
				{
					if (!File.Exists(_path))
					{
						request.Result = FileError.FileNotFound;
						request.OnResult = delegate()
						{
							request.Error(request.Result, "file not found", _userData);
						};
						return;
					}

					using (FileStream fs = File.Open(_path, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						byte[] data = new byte[fs.Length];
						fs.Read(data, 0, (int)fs.Length);

						request.Result = FileError.OK; // having this here avoids race conditions which could stop the request being completed.
							                                // Note, the GC could clean up the request (local variable) while the task is still running....
						request.OnResult = delegate()
						{
							request.Complete(data, _userData);
						};
					}
				}
				catch (Exception e)
				{
					// The lambda captures e itself, so its message is read when OnResult runs.
					request.Result = TranslateException(e);
					request.OnResult = delegate()
					{
						request.Error(request.Result, e.Message, _userData);
					};
				}
			};

			request.FileOperation = delegate()
			{
				return del();
			};
			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// Parses the UTF-8 text with JsonHelper.DeserializeObject before completing. A parse
		/// failure ends in the catch with whatever code TranslateException picks for the exception
		/// type JsonHelper throws.
		/// </summary>
		public IFileRequest ReadJSON(
			string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror,
			int _priority, FileOpUpdateCallback _onupdate, object _userData)
		{
			FileRequest request = new FileRequest(_priority);
			request.done(_oncomplete, _onerror);

			FileOperation del = async delegate()
			{
				try
				{
					if (!File.Exists(_path))
					{
						request.Result = FileError.FileNotFound;
						request.OnResult = delegate()
						{
							request.Error(request.Result, "file not found", _userData);
						};
						return;
					}

					using ( FileStream fs = new FileStream(_path, FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read) )
					{
						using (StreamReader sr = new StreamReader(fs, System.Text.Encoding.UTF8))
						{
							string data = sr.ReadToEnd();
							var dict = JsonHelper.DeserializeObject(data);

							request.Result = FileError.OK; // having this here avoids race conditions which could stop the request being completed.
								                                // Note, the GC could clean up the request (local variable) while the task is still running....
							request.OnResult = delegate()
							{
								request.Complete(dict, _userData);
							};
						}
					}
				}
				catch (Exception e)
				{
					Exception localSTackError = e;
					request.Result = TranslateException(e); // having this here avoids race conditions which could stop the request being completed.
						                                    // Note, the GC could clean up the request (local variable) while the task is still running....
					request.OnResult = delegate()
					{
						request.Error(request.Result, localSTackError.Message, _userData);
					};
				}
			};

			request.FileOperation = delegate()
			{
				return del();
			};
			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// Loads the file text into an XmlDocument. Malformed content throws XmlException, which
		/// maps to InvalidRequest.
		/// </summary>
		public IFileRequest ReadXML(
			string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror,
			int _priority, FileOpUpdateCallback _onupdate, object _userData)
		{
			FileRequest request = new FileRequest(_priority);
			request.done(_oncomplete, _onerror);

			FileOperation del = async delegate()
			{
				try
				{
					if (!File.Exists(_path))
					{
						request.Result = FileError.FileNotFound;
						request.OnResult = delegate()
						{
							request.Error(request.Result, "file not found", _userData);
						};
						return;
					}

					using ( FileStream fs = new FileStream(_path, FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read) )
					{
						using (StreamReader sr = new StreamReader(fs, System.Text.Encoding.UTF8))
						{
							string data = sr.ReadToEnd();
							var xmlDoc = new System.Xml.XmlDocument();
							// With no resolver, loading does not fetch external resources such as
							// DTDs or external entities that the file references.
							xmlDoc.XmlResolver = null;
							xmlDoc.LoadXml(data);

							request.Result = FileError.OK; // having this here avoids race conditions which could stop the request being completed.
								                                // Note, the GC could clean up the request (local variable) while the task is still running....
							request.OnResult = delegate()
							{
								request.Complete(xmlDoc, _userData);
							};
						}
					}
				}
				catch (Exception e)
				{
					Exception localSTackError = e;
					request.Result = TranslateException(e); // having this here avoids race conditions which could stop the request being completed.
						                                    // Note, the GC could clean up the request (local variable) while the task is still running....
					request.OnResult = delegate()
					{
						request.Error(request.Result, localSTackError.Message, _userData);
					};
				}
			};

			request.FileOperation = delegate()
			{
				return del();
			};
			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// Unlike the other readers, this one has no File.Exists check. A missing file throws on
		/// File.Open and is reported as FileNotFound with the exception's message. Whatever
		/// ParseIFF returns is completed with Result OK, including null for a truncated file.
		/// </summary>
		public IFileRequest ReadIFF(
			string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror,
			int _priority, FileOpUpdateCallback _onupdate, object _userData)
		{
			FileRequest request = new FileRequest(_priority);
			request.done(_oncomplete, _onerror);

			FileOperation del = async delegate ()
			{
				try
				{
					using (FileStream fs = File.Open(_path, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						byte[] data = new byte[fs.Length];
						fs.Read(data, 0, (int)fs.Length);

						var dict = ParseIFF(data);

						request.Result = FileError.OK; // having this here avoids race conditions which could stop the request being completed.
							                                // Note, the GC could clean up the request (local variable) while the task is still running....
						request.OnResult = delegate()
						{
							request.Complete(dict, _userData);
						};
					}
				}
				catch (Exception e)
				{
					request.Result = TranslateException(e);
					request.OnResult = delegate()
					{
						request.Error(request.Result, e.Message, _userData);
					};
				}
			};

			request.FileOperation = delegate()
			{
				return del();
			};
			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// Opens the file on the thread pool and hands the caller a StreamReader over a
		/// BufferedStream instead of the contents. The three streams stay open from the worker
		/// until OnResult runs. The finally there disposes them right after Complete returns, so
		/// the completion callback must read everything it needs before returning.
		/// </summary>
		public IFileRequest GetStream(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
		{
			FileRequest request = new FileRequest(_priority);
			request.done(_oncomplete, _onerror);

			request.FileOperation = delegate()
			{
				return Task.Run(delegate()
				{
					FileStream fs = null;
					BufferedStream bs = null;
					StreamReader sr = null;
					try
					{
						// If a constructor throws, the variables after it are still null, and the
						// ?. calls in the error closure dispose only what was opened.
						fs = File.Open(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
						bs = new BufferedStream(fs);
						// No encoding is given, so the reader defaults to UTF-8 and switches if it
						// finds a byte order mark.
						sr = new StreamReader(bs);
						request.Result = FileError.OK; // having this here avoids race conditions which could stop the request being completed.
						request.OnResult = delegate()
						{
							// The outer empty catch swallows anything the Error call or the
							// Dispose calls throw, so nothing from this closure escapes to the
							// dispatcher.
							try
							{
								try
								{
									request.Complete(sr, _userData);
								}
								catch(Exception e)
								{
									// If the completion callback throws, the same request gets an
									// Error call with UnknownError.
									request.Error(FileError.UnknownError, e.Message, _userData);
								}
								finally
								{
									sr?.Dispose();
									bs?.Dispose();
									fs?.Dispose();
								}
							}
							catch
							{
							}
						};
					}
					catch (Exception e)
					{
						request.Result = FileError.InvalidRequest;
						request.Result = TranslateException(e); // having this here avoids race conditions which could stop the request being completed.
							                                    // Note, the GC could clean up the request (local variable) while the task is still running....
						request.OnResult = delegate()
						{
							try
							{
								try
								{
									request.Error(request.Result, e.Message, _userData);
								}
								catch(Exception e)
								{
									request.Error(FileError.UnknownError, e.Message, _userData);
								}
								finally
								{
									sr?.Dispose();
									bs?.Dispose();
									fs?.Dispose();
								}
							}
							catch
							{
							}
						};
					}
				}
				);
			};
			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// Encodes the text as UTF-8 without a byte order mark and delegates to WriteBinary. Null
		/// and empty strings both become a zero-length write, which still replaces the target's
		/// contents unless the mode is Append.
		/// </summary>
		public IFileRequest WriteText(
			string _path, string _data, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror,
			eFileMode _fileMode, int _priority, FileOpUpdateCallback _onupdate, object _userData)
		{
			byte[] bytes = string.IsNullOrEmpty(_data) ? new byte[0] : System.Text.Encoding.UTF8.GetBytes(_data);
			return WriteBinary(_path, bytes, _oncomplete, _onerror, _fileMode, _priority, _onupdate, _userData);
		}

		/// <summary>
		/// Replaces _dest with _src in three phases: check whether _dest exists, delete it if it
		/// does, then rename _src onto it. Each phase is tried up to 10 times with a 200 ms sleep
		/// between tries, so one phase can block the calling thread for about 2 seconds. Failures
		/// are reported rather than thrown: _ex holds the last exception and _lasterror its
		/// message. When a phase runs out of tries, the method logs and returns early.
		/// </summary>
		private void ExistDeleteMove(string _src, string _dest, out Exception _ex, out string _lasterror)
		{
			_ex = null;
			_lasterror = "";
			bool existing = false;

			// retry some number of times with a little wait to see if we can create the file... (it can get locked due to background process, file watching etc)
			int retry = 10;
			while (retry > 0)
			{
				try
				{
					existing = File.Exists(_dest);
					_ex = null;
				}
				catch (Exception _e)
				{
					_lasterror = _e.Message;
					_ex = _e;

					// try again after we wait
					System.Threading.Thread.Sleep(200);
					retry--;
					continue;
				}
				break;
			}

			// retry reaches 0 only when all 10 tries failed. A success on an earlier try breaks
			// out with retry still positive and _ex cleared.
			if (retry <= 0)
			{
				Log.WriteLine(eLog.Default, "Error, can't check file exists for file " + _dest + ". Exception \"" + _lasterror + "\"");
				return;
			}


			// retry some number of times with a little wait to see if we can create the file... (it can get locked due to background process, file watching etc)
			retry = 10;

			// When _dest does not exist, the delete loop is skipped and retry stays at 10, so the
			// check below passes. Example: if the delete fails twice and then succeeds, retry is
			// left at 8 and _ex is null, and the move then runs with a fresh count.
			if (existing && _ex == null)
			{
				while (retry > 0)
				{
					try
					{
						File.Delete(_dest);
						_ex = null;
					}
					catch (Exception _e)
					{
						_lasterror = _e.Message;
						_ex = _e;

						// try again after we wait
						System.Threading.Thread.Sleep(200);
						retry--;
						continue;
					}
					break;
				}
			}

			if (retry <= 0)
			{
				Log.WriteLine(eLog.Default, "Error, can't delete file before moving for file " + _dest + ". Exception \"" + _lasterror + "\"");
				return;
			}

			if (_ex == null)
			{
				// retry some number of times with a little wait to see if we can create the file... (it can get locked due to background process, file watching etc)
				retry = 10;

				// move (rename) the temp file as an atomic write
				while (retry > 0)
				{
					try
					{
						// The two-argument File.Move throws if _dest exists, which is why the
						// delete above must succeed first. When every try fails, the .new file
						// stays in place under _src.
						File.Move(_src, _dest);
						_ex = null;
					}
					catch (Exception _e)
					{
						_lasterror = _e.Message;
						_ex = _e;

						// try again after we wait
						System.Threading.Thread.Sleep(200);
						retry--;
						continue;
					}
					break;
				}

				if (retry <= 0)
				{
					Log.WriteLine(eLog.Default, "Error, can't move the file \"" + _src + "\" to \"" + _dest + "\".   Exception \"" + _lasterror + "\"");
				}
			}
		}

		/// <summary>
		/// Except in Append mode, the data goes to a sibling "&lt;path&gt;.new" opened with
		/// FileMode.Create and FileShare.None, and ExistDeleteMove then swaps it over _path, so
		/// _path is never left holding a partly written file. Append writes straight into _path
		/// with the translated mode and skips the swap.
		/// </summary>
		public IFileRequest WriteBinary(
			string _path, byte[] _data, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror,
			eFileMode _fileMode, int _priority, FileOpUpdateCallback _onupdate, object _userData)
		{
			FileRequest request = new FileRequest(_priority);
			request.done(_oncomplete, _onerror);

			bool bWriteBak = _fileMode != eFileMode.Append;
			// The temp file is always created afresh; the mode given applies only to Append.
			string bakPath = bWriteBak ? _path + ".new" : _path; // if appending, don't bother with the temp file, just write to the file & don't move it afterward

			// ex and lasterr live outside the delegate and reach OnResult through the closure.
			// ExistDeleteMove fills them through out parameters instead of throwing.
			string lasterr = "";
			Exception ex = null;
			FileOperation del = async delegate()
			{
				// Each Ignore call here has a matching CompleteIgnore in OnResult for the same
				// path, so the ignores stay registered until the result is dispatched. Keep the
				// two lists identical when adding paths.
				FileWatcher.IgnoreFileChanged(_path);
				FileWatcher.IgnoreFileDeleted(_path);
				FileWatcher.IgnoreFileChanged(bakPath);

				try
				{
					using (FileStream fs = File.Open(bakPath, bWriteBak ? System.IO.FileMode.Create : TranslateFileMode( _fileMode), FileAccess.Write, FileShare.None))
					{
						Stopwatch sw = new Stopwatch();
						sw.Start();
						fs.Write(_data, 0, _data.Length);
						sw.Stop();

						if (sw.ElapsedMilliseconds > 1500)
							Log.WriteLine(eLog.Developer, "Long write request '" + _path + "', took " + sw.ElapsedMilliseconds.ToString() + "(ms), data size: " + _data.Length.ToString("#,##0") + " bytes");
					}

					if (bWriteBak)
					{
						ExistDeleteMove(bakPath, _path, out ex, out lasterr);
					}
				}
				catch (Exception _e)
				{
					 lasterr = _e.Message + " ( " + _path + " )"; BreakDebugger(lasterr);
					 ex = _e;
				}

				// Result stays OK unless an exception came from the write itself or out of
				// ExistDeleteMove. A move that exhausted its retries therefore reports the
				// translated last exception and its message.
				request.Result = FileError.OK;
				if (ex != null)
				{
					request.Result = TranslateException(ex);
				}

				request.OnResult = delegate()
				{
					FileWatcher.CompleteIgnoreFileChanged(_path);
					FileWatcher.CompleteIgnoreFileDeleted(_path);
					FileWatcher.CompleteIgnoreFileChanged(bakPath);

					// A successful write completes with null as the result value.
					if (ex == null)
						request.Complete(null, _userData);
					else
						request.Error(request.Result, lasterr, _userData);
				};
			};

			request.FileOperation = delegate()
			{
				return del();
			};
			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// Always writes through "&lt;path&gt;.new" and ExistDeleteMove. The document is written
		/// indented with tab characters.
		/// </summary>
		public IFileRequest WriteXML(
			string _path, XmlDocument _data, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror,
			eFileMode _fileMode, int _priority, FileOpUpdateCallback _onupdate, object _userData)
		{
			FileRequest request = new FileRequest(_priority);
			request.done(_oncomplete, _onerror);

			string bakPath = _path + ".new";

			FileOperation del = async delegate ()
			{
				FileWatcher.IgnoreFileChanged(_path);
				FileWatcher.IgnoreFileDeleted(_path);
				FileWatcher.IgnoreFileChanged(bakPath);

				// Unlike in WriteBinary, ex and lasterr are locals of the delegate, captured by
				// OnResult.
				Exception ex = null;
				string lasterr = "";
				try
				{
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.Async = true;
					settings.Indent = true;
					settings.IndentChars = "\t";
					XmlWriter writer = XmlWriter.Create(bakPath, settings);
					_data.WriteContentTo(writer);
					writer.Flush();
					writer.Close();

					ExistDeleteMove(bakPath, _path, out ex, out lasterr);
				}
				catch (Exception _e)
				{
					lasterr = _e.Message + " ( " + _path + " )"; BreakDebugger(lasterr);
					ex = _e;
				}

				request.Result = FileError.OK;
				if (ex != null)
				{
					request.Result = TranslateException(ex);
				}

				request.OnResult = delegate()
				{
					FileWatcher.CompleteIgnoreFileChanged(_path);
					FileWatcher.CompleteIgnoreFileDeleted(_path);
					FileWatcher.CompleteIgnoreFileChanged(bakPath);

					// Success completes with request.Result, which is FileError.OK, as the value,
					// whereas WriteBinary passes null.
					if (ex == null)
						request.Complete(request.Result, _userData);
					else
					{
						request.Error(request.Result, lasterr, _userData);
					}
				};
			};

			request.FileOperation = delegate()
			{
				return del();
			};
			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// Serializes on the calling thread before anything is queued. On success the WriteBinary
		/// request is returned, and dummyRequest is dropped without ever being queued.
		/// </summary>
		public IFileRequest WriteJSON(string _path, Dictionary<string, object> _data, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, eFileMode _fileMode, int _priority, FileOpUpdateCallback _onupdate, object _userData)
		{
			// Returned only when serialization throws. It is queued with an operation that has
			// nothing to do, so its Error callback fires through Tick.
			FileRequest dummyRequest = new FileRequest(_priority);
			dummyRequest.done(_oncomplete, _onerror);

			try
			{
				// A bool in _userData becomes JsonHelper's third argument, and any other value,
				// including null, passes true. _userData is still forwarded unchanged to the
				// callbacks.
				bool bSuppressExceptions = _userData is bool ? (bool) _userData : true;
				string json = JsonHelper.SerializeObject(_data, true, bSuppressExceptions); // pass _userData = bool - suppress callstack/exceptions if it's a matcap

				byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json);
				return WriteBinary(_path, bytes, _oncomplete, _onerror, _fileMode, _priority, _onupdate, _userData);
			}
			catch (InvalidOperationException e)
			{
				// Only InvalidOperationException and ArgumentException are turned into an
				// InvalidRequest error. Any other exception type from serialization propagates to
				// the caller of WriteJSON.
				string lasterr = e.Message;
				dummyRequest.Result = FileError.InvalidRequest;
				dummyRequest.OnResult = delegate()
				{
					dummyRequest.Error(dummyRequest.Result, lasterr, _userData);
				};
			}
			catch (ArgumentException e)
			{
				string lasterr = e.Message;
				dummyRequest.Result = FileError.InvalidRequest;
				dummyRequest.OnResult = delegate()
				{
					dummyRequest.Error(dummyRequest.Result, lasterr, _userData);
				};
			}
			dummyRequest.FileOperation = delegate()
			{
				return Task.CompletedTask;
			};
			FileQueue.QueueRequest(dummyRequest);
			return dummyRequest;
		}

		/// <summary>
		/// Runs FileIO.CreateFolder on the thread pool inside an
		/// IgnoreDirectoryCreated/CompleteIgnoreDirectoryCreated pair. The callbacks receive null
		/// user data because the method takes none.
		/// </summary>
		public IFileRequest CreateDirectory(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
		{
			// -999 is passed for every request whose method has no priority parameter.
			FileRequest request = new FileRequest(-999); // priority doesn't matter
			request.done(_oncomplete, _onerror);

			request.FileOperation = delegate ()
			{
				return Task.Run(delegate()
				{
					FileWatcher.IgnoreDirectoryCreated(_path);
					try
					{
						FileIO.CreateFolder(_path);
						request.Result = FileError.OK;
						request.OnResult = delegate()
						{
							FileWatcher.CompleteIgnoreDirectoryCreated(_path);
							request.Complete(null, null);
						};
					}
					catch (Exception e)
					{
						request.Result = TranslateException(e);
						request.OnResult = delegate()
						{
							FileWatcher.CompleteIgnoreDirectoryCreated(_path);
							request.Error(request.Result, e.Message, null);
						};
					}
				}
				);
			};

			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// Absence is not an error here: both outcomes go to Complete, with OK or DirectoryNotFound
		/// as the value. Only an exception reaches the error callback.
		/// </summary>
		public IFileRequest DirectoryExists(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
		{
			FileRequest request = new FileRequest(-999); // priority doesn't matter
			request.done(_oncomplete, _onerror);

			request.FileOperation = delegate()
			{
				return Task.Run(delegate()
				{
					try
					{
						request.Result = System.IO.Directory.Exists(_path) ? FileError.OK : FileError.DirectoryNotFound;
						request.OnResult = delegate()
						{
							request.Complete(request.Result, null);
						};
					}
					catch (Exception e)
					{
						request.Result = TranslateException(e);
						request.OnResult = delegate()
						{
							request.Error(request.Result, e.Message, null);
						};
					}
				}
				);
			};

			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// Existence, absence and translated exceptions all go to Complete with the FileError as
		/// the value. The error callback is not called from this method.
		/// </summary>
		public IFileRequest FileExists(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
		{
			FileRequest request = new FileRequest(-999); // priority doesn't matter
			request.done(_oncomplete, _onerror);

			request.FileOperation = delegate()
			{
				return Task.Run(delegate()
				{
					try
					{
						bool exists = false;
						exists = System.IO.File.Exists(_path);
						request.Result = exists ? FileError.OK : FileError.FileNotFound;
						request.OnResult = delegate()
						{
							request.Complete(request.Result, null);
						};
					}
					catch (System.NotSupportedException) // - happens when actively founding the flash project assets folder, which if is later found isn't really a file.
					{
						request.Result = FileError.FileNotFound;
					}
					catch (Exception e)
					{
						request.Result = TranslateException(e);
						request.OnResult = delegate()
						{
							request.Complete(request.Result, null);
						};
					}
				}
				);
			};

			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// Lists files and subdirectories together as full paths, recursing when AllDirectories is
		/// asked for.
		/// </summary>
		public IFileRequest GetDirectoryEntries
			(
			string _path, string _searchPattern, System.IO.SearchOption _searchOption,
			FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, object _userdata
			)
		{
			FileRequest request = new FileRequest(-999); // priority doesn't matter
			request.done(_oncomplete, _onerror);

			request.FileOperation = delegate()
			{
				return Task.Run(delegate()
				{
					try
					{
						// IgnoreInaccessible = false makes an unreadable subdirectory abort the
						// whole listing with an exception, mapped to Inaccessible, instead of
						// being passed over.
						EnumerationOptions eo = _searchOption == SearchOption.AllDirectories
							? new EnumerationOptions
							{
								RecurseSubdirectories = true,
								MatchType = MatchType.Win32,
								AttributesToSkip = FileAttributes.None,
								IgnoreInaccessible = false,
							}
							: new EnumerationOptions
							{
								MatchType = MatchType.Win32,
								AttributesToSkip = FileAttributes.None,
								IgnoreInaccessible = false,
							};
						// This overrides the None set in both branches above, so hidden entries
						// are skipped at every depth while system entries are kept. Win32 matching
						// applies Windows wildcard rules, so "*.*" also matches names without a
						// dot.
						eo.AttributesToSkip = FileAttributes.Hidden;
						string[] results = System.IO.Directory.GetFileSystemEntries(_path, _searchPattern, eo);
						request.Result = FileError.OK;
						request.OnResult = delegate()
						{
							request.Complete(results, _userdata);
						};
					}
					catch (Exception e)
					{
						request.Result = TranslateException(e);
						request.OnResult = delegate()
						{
							request.Error(request.Result, e.Message, _userdata);
						};
					}
				}
				);
			};

			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// Returns only files, as full paths, using the library's default enumeration for the given
		/// SearchOption. One inaccessible directory fails the whole call.
		/// </summary>
		public IFileRequest GetFiles
			(
			string _path, string _searchPattern, System.IO.SearchOption _searchOption,
			FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, object _userdata
			)
		{
			FileRequest request = new FileRequest(-999); // priority doesn't matter
			request.done(_oncomplete, _onerror);

			request.FileOperation = delegate()
			{
				return Task.Run(delegate()
				{
					try
					{
						string[] results = System.IO.Directory.GetFiles(_path, _searchPattern, _searchOption);
						request.Result = FileError.OK;
						request.OnResult = delegate()
						{
							request.Complete(results, _userdata);
						};
					}
					catch (Exception e)
					{
						request.Result = TranslateException(e);
						request.OnResult = delegate()
						{
							request.Error(request.Result, e.Message, _userdata);
						};
					}
				}
				);
			};

			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// Dialog creation and shell actions are forwarded to the native interface. These members
		/// are virtual, so a subclass can replace them.
		/// </summary>
		public virtual IOpenFileDialog OpenFileDialog()
		{
			return m_NativeInterface.CreateOpenFileDialog();
		}

		public virtual ISaveFileDialog SaveFileDialog()
		{
			return m_NativeInterface.CreateSaveFileDialog();
		}

		public virtual void OpenLocation(string _path)
		{
			m_NativeInterface.OpenFileExplorerAtLocation(_path);
		}

		public void OpenFile(string _path)
		{
			m_NativeInterface.OpenFile(_path);
		}


		/// <summary>
		/// Runs inline like the readers. It creates the destination's folder if missing, copies the
		/// bytes into a newly created or truncated destination, and stamps it with the current time
		/// rather than the source's. The file ignore on the destination lasts until OnResult, while
		/// the directory ignore is completed as soon as the folder exists.
		/// </summary>
		public IFileRequest CopyFile(
			string _srcfile, string _destfile,
			FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror,
			int _priority, FileOpUpdateCallback _onupdate, object _userData)
		{
			FileRequest request = new FileRequest(_priority);
			request.done(_oncomplete, _onerror);

			FileOperation del = async delegate()
			{
				FileWatcher.IgnoreFileChanged(_destfile);

				try
				{
					// Check if the directory already exists
					string directory = RalvoVel.GetDirectoryName(_destfile);
					if (!Directory.Exists(directory))
					{
						FileWatcher.IgnoreDirectoryCreated(directory);
						FileIO.CreateFolder(directory);
						FileWatcher.CompleteIgnoreDirectoryCreated(directory);
					}

					using (FileStream src = File.Open(_srcfile, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						using (FileStream dest = File.Create(_destfile))
						{
							src.CopyTo(dest);
						}
					}
					File.SetLastWriteTime(_destfile, DateTime.Now);
					request.Result = FileError.OK;
					request.OnResult = delegate()
					{
						FileWatcher.CompleteIgnoreFileChanged(_destfile);
						request.Complete(null, _userData);
					};
				}
				catch (Exception e)
				{
					request.Result = TranslateException(e);
					request.OnResult = delegate()
					{
						FileWatcher.CompleteIgnoreFileChanged(_destfile);

						request.Error(request.Result, e.Message, _userData);
					};
				}
			};

			request.FileOperation = delegate()
			{
				return del();
			};
			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// Recursively copies a tree, overwriting files that already exist at the destination and
		/// giving each copied file the current time as its write time. If the source directory is
		/// missing, it throws DirectoryNotFoundException before anything is created.
		/// </summary>
		void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, string _excludeExt = null)
		{
			// Get the subdirectories for the specified directory.
			DirectoryInfo dir = new DirectoryInfo(sourceDirName);
			if (!dir.Exists)
			{
				throw new DirectoryNotFoundException(
					"Source directory does not exist or could not be found: " + sourceDirName);
			}
			DirectoryInfo[] dirs = dir.GetDirectories();

			// If the destination directory doesn't exist, create it.
			if (!System.IO.Directory.Exists(destDirName))
			{
				FileWatcher.IgnoreDirectoryCreated(destDirName);
				FileIO.CreateFolder(destDirName);
				FileWatcher.CompleteIgnoreDirectoryCreated(destDirName);
			}

			// Get the files in the directory and copy them to the new location.
			FileInfo[] files = dir.GetFiles();
			foreach (FileInfo file in files)
			{
				string tempPath = RalvoVel.Combine(destDirName, file.Name);

				// Extension includes the leading dot and == is ordinal. Example: with _excludeExt
				// ".tmp", "a.tmp" is skipped, but "a.TMP" and "a.tmp.bak" are copied.
				if (_excludeExt == null || file.Extension != _excludeExt)
				{
					FileWatcher.IgnoreFileChanged(tempPath);

					file.CopyTo(tempPath, true);
					System.IO.File.SetLastWriteTime(tempPath, DateTime.Now);

					FileWatcher.CompleteIgnoreFileChanged(tempPath);
				}
				// We need to send some signal back to the progress bar in the Project Editor to indicate that the copy process is doing something

				OnFileProcessed.Throw();
			}

			// If copying subdirectories, copy them and their contents to new location.
			if (copySubDirs)
			{
				foreach (DirectoryInfo subdir in dirs)
				{
					string temppath = RalvoVel.Combine(destDirName, subdir.Name);
					// copySubDirs and _excludeExt pass down unchanged, so the exclusion applies at
					// every depth.
					DirectoryCopy(subdir.FullName, temppath, copySubDirs, _excludeExt);
				}
			}
		}

		/// <summary>
		/// On the thread pool, this creates the destination folder if needed, moves the file and
		/// stamps the destination with the current time. The two-argument File.Move throws when the
		/// destination already exists, which TranslateException reports as Locked.
		/// </summary>
		public IFileRequest MoveFile(string _srcfile, string _destfile, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
		{
			FileRequest request = new FileRequest(_priority);
			request.done(_oncomplete, _onerror);

			request.FileOperation = delegate()
			{
				return Task.Run(delegate()
				{
					FileWatcher.IgnoreFileChanged(_destfile);
					FileWatcher.IgnoreFileDeleted(_srcfile);

					try
					{
						// Check if the directory already exists
						string directory = RalvoVel.GetDirectoryName(_destfile);
						if (!Directory.Exists(directory))
						{
							FileWatcher.IgnoreDirectoryCreated(directory);
							FileIO.CreateFolder(directory);
							FileWatcher.CompleteIgnoreDirectoryCreated(directory);
						}

						File.Move(_srcfile, _destfile);
						File.SetLastWriteTime(_destfile, DateTime.Now);
						request.Result = FileError.OK;
						request.OnResult = delegate()
						{
							FileWatcher.CompleteIgnoreFileChanged(_destfile);
							FileWatcher.CompleteIgnoreFileDeleted(_srcfile);

							request.Complete(null, _userData);
						};
					}
					catch (Exception e)
					{
						request.Result = TranslateException(e);
						request.OnResult = delegate()
						{
							FileWatcher.CompleteIgnoreFileChanged(_destfile);
							FileWatcher.CompleteIgnoreFileDeleted(_srcfile);

							request.Error(request.Result, e.Message, _userData);
						};
					}
				}
				);
			};
			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// Creates the parent of _destdir if needed and leaves the rename, including case-only
		/// renames, to DoMoveDirectory. The file-level Ignore calls are registered on the two
		/// directory paths and completed in OnResult.
		/// </summary>
		public IFileRequest MoveDirectory(string _srcdir, string _destdir, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
		{
			FileRequest request = new FileRequest(_priority);
			request.done(_oncomplete, _onerror);

			request.FileOperation = delegate()
			{
				return Task.Run(delegate()
				{
					FileWatcher.IgnoreFileChanged(_destdir);
					FileWatcher.IgnoreFileDeleted(_srcdir);
				
					try
					{
						// Check if the directory "above" already exists
						string directory = RalvoVel.GetDirectoryName(_destdir);
						if (!Directory.Exists(directory))
						{
							FileWatcher.IgnoreDirectoryCreated(directory);
							FileIO.CreateFolder(directory);
							FileWatcher.CompleteIgnoreDirectoryCreated(directory);
						}

						DoMoveDirectory(_srcdir, _destdir);

						request.Result = FileError.OK;
						request.OnResult = delegate()
						{
							FileWatcher.CompleteIgnoreFileChanged(_destdir);
							FileWatcher.CompleteIgnoreFileDeleted(_srcdir);

							request.Complete(null, _userData);
						};
					}
					catch (Exception e)
					{
						request.Result = TranslateException(e);
						request.OnResult = delegate()
						{
							FileWatcher.CompleteIgnoreFileChanged(_destdir);
							FileWatcher.CompleteIgnoreFileDeleted(_srcdir);

							request.Error(request.Result, e.Message, _userData);
						};
					}
				}
				);
			};
			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// Handles a rename whose paths differ only in letter case, such as "/p/Assets" to
		/// "/p/assets", in two steps: first a move to a temporary sibling like "/p/xxxx_Assets",
		/// then a move to the target. If the temporary rename fails, the code falls back to a
		/// single direct move. If the final move fails after a temporary rename, the directory is
		/// moved back to _srcdir before the exception is rethrown. If that restore also fails, a
		/// critical log line records where the directory was left.
		/// </summary>
		void DoMoveDirectory(string _srcdir, string _destdir)
		{
			// do a file-system (move) to rename... or failing on *case senitivity changes* move to a temp name then the destination name
			string directoryToMove = _srcdir;
			// The lowercase strings are also equal when the two paths are identical, so that case
			// takes the two-step route too.
			if (_srcdir.ToLowerInvariant() == _destdir.ToLowerInvariant())
			{
				string tempPath = GetTempFilePath(_srcdir);

				try
				{
					Directory.Move(_srcdir, tempPath);
					// success, do the final move...
					directoryToMove = tempPath;
				}
				catch (Exception) { } // try the original move operation, rename fail, the temp path is unused
			}

			try
			{
				Directory.Move(directoryToMove, _destdir);
			}
			catch (Exception e)
			{
				if (directoryToMove != _srcdir && Directory.Exists(directoryToMove))
				{
					try
					{
						Directory.Move(directoryToMove, _srcdir);
					}
					catch (Exception)
					{
						Log.WriteLine(eLog.Critical, "Unable to restore temp directory '" + directoryToMove + "' to original path '" + _srcdir + "'");
					}
				}

				throw e; // failure is final...
			}

			// Only IOException is caught here. Other exception types from SetLastWriteTime
			// propagate to MoveDirectory's catch even though the move itself has completed.
			try
			{
				// we have copied directories which contain newly updated files, the directory remains with an old timestamp causing it to sort to the top(asc) when sorted by date.
				Directory.SetLastWriteTime(_destdir, DateTime.Now);
			}
			catch (System.IO.IOException _e)
			{
				// some kind of issue on mac with set write time ( like we don't have rights or something)
				// ( unfortunately re-throwing this might cause other (seemingly) random exceptions / crashes elsewhere )
				//  instead, make note of it in the log and just carry on
				Log.WriteLine(eLog.Developer, "Unable to set Directory LastWriteTime on '" + _destdir + "', " + _e.ToString());
				Log.WriteLine(eLog.Developer, "   ...this may lead to unwanted 'Please reload the project' dialogs");
			}
		}

		/// <summary>
		/// Builds "&lt;dir&gt;/&lt;first four GUID characters&gt;_&lt;name&gt;" and checks it
		/// against one listing of the directory taken up front, trying up to 500 fresh names. The
		/// check is an exact ordinal match against the full paths from GetFileSystemEntries. If
		/// every try collides, it returns _path unchanged; DoMoveDirectory's Directory.Move onto
		/// the same path then throws, and its catch keeps the direct move.
		/// </summary>
		string GetTempFilePath(string _path)
		{
			string fileName = Path.GetFileName(_path);
			string directory = Path.GetDirectoryName(_path);

			Func<string> CreateTempName = () => { return Path.Combine(directory, Guid.NewGuid().ToString().Substring(0, 4) + "_" + fileName); };

			string tempName = CreateTempName();
			string[] existing = Directory.GetFileSystemEntries(directory);
			for (int retry = 0; retry < 500; retry++)
			{
				if (existing.Contains(tempName)) // file exists
				{
					tempName = CreateTempName();    // file exists try a new name
				}
				else
				{
					return tempName;    // ok
				}
			}

			return _path; // just return the input as a failure
		}


		/// <summary>
		/// Runs DirectoryCopy with subdirectories on the thread pool, and watcher ignores are
		/// registered per file and per created folder inside DirectoryCopy. A failure part-way
		/// through leaves the files already copied in place and reports the translated exception.
		/// </summary>
		public IFileRequest CopyDirectory(string _srcdir, string _destdir, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData, string _excludeExt = null)
		{
			FileRequest request = new FileRequest(_priority);
			request.done(_oncomplete, _onerror);

			request.FileOperation = delegate()
			{
				return Task.Run(delegate()
				{
					try
					{
						DirectoryCopy(_srcdir, _destdir, true, _excludeExt);

						request.Result = FileError.OK;
						request.OnResult = delegate()
						{
							request.Complete(null, _userData);
						};
					}
					catch (Exception e)
					{
						request.Result = TranslateException(e);
						request.OnResult = delegate()
						{
							request.Error(request.Result, e.Message, _userData);
						};
					}
				}
				);
			};
			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// File.Delete does not throw for a missing file in an existing directory, so deleting such
		/// a path completes with OK.
		/// </summary>
		public IFileRequest DeleteFile(string _srcfile, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
		{
			FileRequest request = new FileRequest(_priority);
			request.done(_oncomplete, _onerror);

			request.FileOperation = delegate()
			{
				return Task.Run(delegate()
				{
					FileWatcher.IgnoreFileDeleted(_srcfile);

					try
					{
						File.Delete(_srcfile);
						request.Result = FileError.OK;
						request.OnResult = delegate()
						{
							FileWatcher.CompleteIgnoreFileDeleted(_srcfile);
							request.Complete(null, _userData);
						};
					}
					catch (Exception e)
					{
						request.Result = TranslateException(e);
						request.OnResult = delegate()
						{
							FileWatcher.CompleteIgnoreFileDeleted(_srcfile);

							request.Error(request.Result, e.Message, _userData);
						};
					}
				}
				);
			};
			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// Deletes the whole tree recursively. A directory that is already gone completes with OK
		/// because of the Exists check.
		/// </summary>
		public IFileRequest DeleteDirectory(string _srcdir, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
		{
			FileRequest request = new FileRequest(_priority);
			request.done(_oncomplete, _onerror);

			request.FileOperation = delegate()
			{
				return Task.Run(delegate()
				{
					FileWatcher.IgnoreDirectoryDeleted(_srcdir);

					try
					{
						if (Directory.Exists(_srcdir))
						{
							Directory.Delete(_srcdir, true);
						}
						request.Result = FileError.OK;
						
						request.OnResult = delegate()
						{
							FileWatcher.CompleteIgnoreDirectoryDeleted(_srcdir);
							request.Complete(null, _userData);
						};
					}
					catch (Exception e)
					{
						request.Result = TranslateException(e);
						request.OnResult = delegate()
						{
							FileWatcher.CompleteIgnoreDirectoryDeleted(_srcdir);

							request.Error(request.Result, e.Message, _userData);
						};
					}
				}
				);
			};
			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// Changes the process-wide current directory from a pool thread. A failure is logged in
		/// full and still reported through Complete, with DirectoryNotFound as Result whatever the
		/// exception was.
		/// </summary>
		public IFileRequest SetWorkingDirectory(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
		{
			FileRequest request = new FileRequest(-999); // priority doesn't matter
			request.done(_oncomplete, _onerror);

			request.FileOperation = delegate()
			{
				return Task.Run(delegate()
				{
					try
					{
						Directory.SetCurrentDirectory(_path);
						request.Result = FileError.OK;
						request.OnResult = delegate()
						{
							request.Complete(null, null);
						};
					}
					catch (Exception e)
					{
						Log.WriteLine(eLog.Developer, e.ToString());
						request.Result = FileError.DirectoryNotFound;
						request.OnResult = delegate()
						{
							request.Complete(null, null);
						};
					}
				}
				);
			};
			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// The worker builds only the FileInfo. Exists and Length are first read inside OnResult,
		/// so the disk is queried when the result is dispatched. Result is OK even for a missing
		/// file, and that case goes to Error with FileNotFound.
		/// </summary>
		public IFileRequest GetFileSize(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
		{
			FileRequest request = new FileRequest(_priority);
			request.done(_oncomplete, _onerror);

			request.FileOperation = delegate()
			{
				return Task.Run(delegate()
				{
					try
					{
						FileInfo info = new FileInfo(_path);
						request.Result = FileError.OK;
						request.OnResult = delegate()
						{
							if (info.Exists)
								request.Complete(info.Length, _userData);
							else
								request.Error(FileError.FileNotFound, "fileNotFound", _userData);
						};
					}
					catch (Exception e)
					{
						request.Result = TranslateException(e);
						request.OnResult = delegate()
						{
							request.Error(request.Result, e.Message, _userData);
						};
					}
				}
				);
			};
			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// Uses the same deferred check as GetFileSize, but completes with the FileInfo object
		/// itself rather than its length.
		/// </summary>
		public IFileRequest GetFileInfo(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
		{
			FileRequest request = new FileRequest(_priority);
			request.done(_oncomplete, _onerror);

			request.FileOperation = delegate()
			{
				return Task.Run(delegate()
				{
					try
					{
						FileInfo info = new FileInfo(_path);
						request.Result = FileError.OK;
						request.OnResult = delegate()
						{
							if (info.Exists)
								request.Complete(info, _userData);
							else
								request.Error(FileError.FileNotFound, "fileNotFound", _userData);
						};
					}
					catch (Exception e)
					{
						request.Result = TranslateException(e);
						request.OnResult = delegate()
						{
							request.Error(request.Result, e.Message, _userData);
						};
					}
				}
				);
			};
			FileQueue.QueueRequest(request);
			return request;
		}

		/// <summary>
		/// A directory reports FileAttributes.Directory alone, not its real attribute set, while a
		/// file reports File.GetAttributes. A path that is neither goes to Error with FileNotFound.
		/// </summary>
		public IFileRequest GetFileAttributes(string _path, FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror, int _priority, object _userData)
		{
			FileRequest request = new FileRequest(_priority);
			request.done(_oncomplete, _onerror);

			request.FileOperation = delegate()
			{
				return Task.Run(delegate()
				{
					try
					{
						if (Directory.Exists(_path))
						{
							FileAttributes attr = FileAttributes.Directory;
							request.Result = FileError.OK;
							request.OnResult = delegate()
							{
								request.Complete(attr, _userData);
							};
						}
						else if (File.Exists(_path))
						{
							FileAttributes attr = File.GetAttributes(_path);
							request.Result = FileError.OK;
							request.OnResult = delegate()
							{
								request.Complete(attr, _userData);
							};
						}
						else
						{
							request.OnResult = delegate()
							{
								request.Error(FileError.FileNotFound, "file not found", _userData);
							};
						}
					}
					catch (Exception e)
					{
						request.Result = TranslateException(e);
						request.OnResult = delegate()
						{
							request.Error(request.Result, e.Message, _userData);
						};
					}
				}
				);
			};
			FileQueue.QueueRequest(request);
			return request;
		}
	}
}
