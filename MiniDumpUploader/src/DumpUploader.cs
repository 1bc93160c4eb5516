using System;
using System.IO;
using System.Threading.Tasks;

namespace MiniDumpUploader {
	/// <summary>
	/// Class which processes uploading and uploading management of minidumps.
	/// </summary>
	public class DumpUploader {
		/// <summary>
		/// A value returned after running a process to execute minidump uploading.
		/// </summary>
		public enum ReturnStatus {
			/// <summary>
			/// RunUploader returns these values as int and the completion callback casts them back,
			/// so the numbers must stay in step with its returns.
			/// </summary>
			ErrorUnknown = -1,
			NoError = 0,
			AnUploadFailed = 1
		};
		/// <summary>
		/// The minidump queue in use.
		/// </summary>
		private MinidumpQueue m_queue;
		/// <summary>
		/// The uploader performing the uploads.
		/// </summary>
		private MinidumpUploader m_uploader;
		/// <summary>
		/// Path of the minidump to upload that triggered this run, if applicable.
		/// </summary>
		private string NewMinidumpPath = string.Empty;
		/// <summary>
		/// Path to the minidump queue file.
		/// </summary>
		private string MinidumpQueuePath = string.Empty;
		/// <summary>
		/// Maximum minidump uploads per given timespan.
		/// This can be used to cap upload attempts to a particular number in the given timespan.
		/// NOTE: because this class is a fire-and-forget type that closes down the .dll when finished,
		/// storing upload timestamps is necessary to implement a cap from multiple app launches.
		/// The way it's designed now, one would likely need to configure this to allow X uploads per one launch.
		/// </summary>
		public int MaxAttemptsPerTimespan = int.MaxValue;
		/// <summary>
		/// Timespan in which to assess the maximum number of uploads.
		/// This is in seconds.
		/// </summary>
		public int MaxAttemptsTimespan = 86400; // Timespan in seconds which is used with the above. Default to 24 Hrs.
		/// <summary>
		/// Maximum number of minidumps to take from the queue and try to upload per launch.
		/// </summary>
		public int MaxUploadsPerLaunch = int.MaxValue;
		/// <summary>
		/// Endpoint used for performing uploads.
		/// </summary>
		public string MinidumpAuthEndpoint = "https://uploads.example/Dev/auth";
		/// <summary>
		/// Enable or disable deletion of minidump .zip files after a successful post.
		/// </summary>
		public bool DeletePostUpload = true;
		/// <summary>
		/// The default queue file name to use if the user doesn't provide their own.
		/// </summary>
		private const string DEFAULT_QUEUE_FILE_NAME = "mdqueue.ini";
		/// <summary>
		/// The main run method to process the minidump queue without uploading any new file.
		/// NOTE: this is in a non-blocking task which returns a status code later in a completion callback.
		/// </summary>
		/// <param name="_queueFile">The path to the minidump queue.</param>
		/// <param name="_logCB">A callback for debug logging messages.</param>
		/// <param name="_completionCB">A callback for once this method completes.</param>
		public void ProcessUploadQueue(string _queueFile, Action<string> _logCB = null, Action<ReturnStatus> _completionCB = null) {
			// Set config vars.
			MinidumpQueuePath = _queueFile;
			// Null here, like an empty string, makes RunUploader skip adding a new file to the
			// queue.
			NewMinidumpPath = null;
			// The log callback is static and shared, so a later run on any instance replaces it
			// for runs still in progress.
			DebugHelper.LogCallback = _logCB;
			// Process in a task.
			Task task = new Task(() => {
				// The task runs on the thread pool, so the completion callback is invoked on a
				// background thread.
				int returnStatus = RunUploader();
				_completionCB?.Invoke((ReturnStatus)returnStatus);
			});
			// The method returns at once; results arrive only through the completion callback.
			task.Start();
		}
		/// <summary>
		/// The main run method of this class that will add the provided minidump to the qjueue, then
		/// attempt to process all queued minidumps with a cap per timespan.
		/// NOTE: this is in a non-blocking task which returns a status code later in a completion callback.
		/// </summary>
		/// <param name="_zipFile">Minidump file to add to the queue, if there is one.</param>
		/// <param name="_queueFile">The path to the minidump queue.</param>
		/// <param name="_logCB">A callback for debug logging messages.</param>
		/// <param name="_completionCB">A callback for once this method completes.</param>
		public void UploadMinidump(string _zipFile, string _queueFile, Action<string> _logCB = null, Action<ReturnStatus> _completionCB = null) {
			// Set config vars.
			NewMinidumpPath = _zipFile;
			MinidumpQueuePath = _queueFile;
			// The log callback is static and shared, so a later run on any instance replaces it
			// for runs still in progress.
			DebugHelper.LogCallback = _logCB;
			// Process in a task.
			Task task = new Task(() => {
				int returnStatus = RunUploader();
				_completionCB?.Invoke((ReturnStatus)returnStatus);
			});
			// The method returns at once; results arrive only through the completion callback.
			task.Start();
		}
		/// <summary>
		/// Main uploader process. Combined with Run methods to keep codebase smaller. Continues to upload files in the minidump
		/// queue until the timestamp count exceeds the max attempts, or the queue is depleted, or until an upload fails.
		/// </summary>
		/// <returns></returns>
		private int RunUploader() {
			// An empty or null queue path ends the run before any file is touched, reported as
			// ErrorUnknown.
			if (string.IsNullOrEmpty(MinidumpQueuePath)) {
				DebugHelper.Log("Minidump queue file not provided.");
				return (int)ReturnStatus.ErrorUnknown;
			}
			// Load the queue file.
			m_queue = new MinidumpQueue();
			// A missing or unreadable queue file is only logged; the run continues with an empty
			// queue and a later Save creates the file.
			if (!m_queue.Load(MinidumpQueuePath)) {
				DebugHelper.Log("Minidump queue file does not exist: " + MinidumpQueuePath);
			}
			// Add a new minidump to the queue and save to disk, if there is one.
			if (!string.IsNullOrEmpty(NewMinidumpPath)) {
				// The new file is saved to disk before any upload starts, so it stays queued if
				// the process ends mid-run.
				m_queue.Add(NewMinidumpPath);
				m_queue.Save(MinidumpQueuePath);
			}
			// Check to see how many uploads have been performed in the max timespan. If exceeded, abort so we don't hammer the uploader endpoist.
			DateTime timespanDate = DateTime.UtcNow.AddSeconds(-MaxAttemptsTimespan);
			// With the defaults of int.MaxValue attempts per 86400 seconds the cap is never
			// reached; with a cap of 3 and three stamps in the last day, the run stops here and
			// the queue is not saved again.
			if (m_queue.CountUploadsSinceDate(timespanDate) >= MaxAttemptsPerTimespan) {
				DebugHelper.Log("Reached max upload attempts of " + MaxAttemptsPerTimespan + " in allowed span of " + MaxAttemptsTimespan + " seconds.");
				return (int)ReturnStatus.ErrorUnknown;
			} else {
				// Cleanup the uploads data timestamps for timespans that have passed.
				m_queue.CleanupUploads(timespanDate);
			}
			// Stays NoError when the queue turns out empty or only holds paths of missing files.
			ReturnStatus returnStatus = ReturnStatus.NoError;
			// Process minidumps.
			int attemptCounter = 0;
			// Create the upload object.
			m_uploader = new MinidumpUploader(m_queue, MinidumpAuthEndpoint);
			// Each pass uploads at most one file, so MaxUploadsPerLaunch caps the passes and is
			// separate from the per-timespan cap, which is only checked before the loop.
			while (attemptCounter < MaxUploadsPerLaunch && m_queue.HasFiles()) {
				// Process the queue.
				Task<MinidumpUploaderResult> minidumpUploaderTask = m_uploader.Process();
				// Blocking here keeps the uploads one at a time on this background task.
				minidumpUploaderTask.Wait();
				// Check the result and/or any errors.
				if (minidumpUploaderTask.Result.Success) {
					// Delete minidump.
					if (DeletePostUpload) {
						// A failed delete is only logged; the file has already left the queue, so
						// it is not uploaded again.
						try {
							File.Delete(minidumpUploaderTask.Result.FileUploaded);
						} catch (Exception e) {
							DebugHelper.Log("Failed to delete minidump file post-upload: " + minidumpUploaderTask.Result.FileUploaded + ". Exception: " + e);
						}
					}
				} else {
					// The first failure ends the run so later files wait for the next launch.
					returnStatus = ReturnStatus.AnUploadFailed;
					break;
				}
				attemptCounter++;
			}
			// Saving writes both the trimmed queue and the new upload timestamps, which is what
			// lets the cap span app launches.
			m_queue.Save(MinidumpQueuePath);
			return (int)returnStatus;
		}
	}
}
