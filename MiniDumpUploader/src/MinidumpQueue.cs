using System.IO;
using System.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace MiniDumpUploader {
	/// <summary>
	/// Minidump queue class which allows for adding of queue items, processing them, and logging timestamps used for rate limiting the uploader.
	/// </summary>
	class MinidumpQueue {
		/// <summary>
		/// Construtor that initializes lists.
		/// </summary>
		public MinidumpQueue() {
			// Both lists exist before Load, which calls Clear on them first.
			m_minidumpFiles = new List<string>();
			m_uploadTimestamps = new List<DateTime>();
		}
		/// <summary>
		/// Section header for upload timestamps.
		/// </summary>
		private const string FILE_SECTION_HEADER_DATES = "[D]";
		/// <summary>
		/// Section header for minidump files.
		/// </summary>
		private const string FILE_SECTION_HEADER_FILES = "[F]";
		/// <summary>
		/// String datetime format.
		/// </summary>
		private const string FILE_DATETIME_FORMAT = "yyyy-MM-dd HH:mm:ss.fff";
		/// <summary>
		/// Datetime format provider for parsing strings as timestamps.
		/// </summary>
		private static IFormatProvider FILE_DATETIME_FORMAT_PROVIDER = CultureInfo.InvariantCulture.DateTimeFormat;
		/// <summary>
		/// List of minidump file paths.
		/// </summary>
		private List<string> m_minidumpFiles;
		/// <summary>
		/// List of past upload timestamps.
		/// </summary>
		private List<DateTime> m_uploadTimestamps;
		/// <summary>
		/// Loads a minidump queue file.
		/// </summary>
		/// <param name="_path">Path of the file.</param>
		/// <returns>True if file loaded, false if not or an error occurs.</returns>
		public bool Load(string _path) {
			// Clearing first means a failed or missing file leaves the queue empty instead of
			// holding earlier data.
			this.Clear();
			if (!File.Exists(_path))
				return false;
			try {
				using (StreamReader reader = File.OpenText(_path)) {
					// Read the file by lines.
					string content = reader.ReadToEnd();
					// Splits on the platform newline, the same separator that Save writes with
					// AppendLine; blank lines are dropped.
					string[] lines = content.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
					string fileSection = string.Empty;
					foreach (string line in lines) {
						string trimmedLine = line.Trim();
						// Set scope based on section header.
						switch (trimmedLine) {
							// A header line only switches sections, so the sections may come in
							// any order.
							case FILE_SECTION_HEADER_DATES:
								fileSection = FILE_SECTION_HEADER_DATES;
								continue;
							case FILE_SECTION_HEADER_FILES:
								fileSection = FILE_SECTION_HEADER_FILES;
								continue;
						}
						// Handle content line based on scope.
						if (fileSection == FILE_SECTION_HEADER_DATES) {
							try {
								// Stamps are parsed without a time zone and compared with UtcNow
								// later, which matches because Save writes UTC times.
								DateTime parsedTimestamp = DateTime.ParseExact(trimmedLine, FILE_DATETIME_FORMAT, FILE_DATETIME_FORMAT_PROVIDER);
								m_uploadTimestamps.Add(parsedTimestamp);
							} catch {
								DebugHelper.Log("Failed to parse upload date from string: " + trimmedLine);
							}
						} else if (fileSection == FILE_SECTION_HEADER_FILES) {
							// Lines before any header belong to no section and are ignored.
							m_minidumpFiles.Add(trimmedLine);
						}
					}
				}
			} catch (Exception e) {
				DebugHelper.Log("Could not read minidump queue file. Exception: " + e);
				return false;
			}
			return true;
		}
		/// <summary>
		/// Save the queue back to a file.
		/// </summary>
		/// <param name="_queueFilename">Filename to save to.</param>
		/// <returns>True on successful save, false if not.</returns>
		public bool Save(string _queueFilename) {
			StringBuilder sb = new StringBuilder();
			// Add upload timestamps section.
			sb.AppendLine(FILE_SECTION_HEADER_DATES);
			foreach (DateTime time in m_uploadTimestamps) {
				// The millisecond format round-trips through ParseExact in Load.
				sb.AppendLine(time.ToString(FILE_DATETIME_FORMAT, FILE_DATETIME_FORMAT_PROVIDER));
			}
			// Add minidump files section.
			sb.AppendLine(FILE_SECTION_HEADER_FILES);
			foreach (string path in m_minidumpFiles) {
				sb.AppendLine(path);
			}
			// Save the data to the file.
			string data = sb.ToString();
			try {
				// Overwrites the whole file each time; nothing is appended.
				File.WriteAllText(_queueFilename, data);
			} catch (Exception e) {
				DebugHelper.Log("Could not open minidump queue file for writing. Exception: " + e);
				return false;
			}
			return true;
		}
		/// <summary>
		/// Adds a minidump file to the queue.
		/// </summary>
		/// <param name="_minidumpFilePath">Path of the file.</param>
		public void Add(string _minidumpFilePath) {
			m_minidumpFiles.Add(_minidumpFilePath);
		}
		/// <summary>
		/// Removes a minidump file from the queue.
		/// </summary>
		/// <param name="_minidumpFilePath">Path of the file.</param>
		/// <returns>True on successful file removal, false if not.</returns>
		public bool Remove(string _minidumpFilePath) {
			// Removes only the first matching entry, so a path queued twice stays once.
			return m_minidumpFiles.Remove(_minidumpFilePath);
		}
		/// <summary>
		/// Gets the next minidump file in the queue.
		/// </summary>
		/// <returns>String path of the file.</returns>
		public string GetNext() {
			// An empty string signals an empty queue; callers treat it as no file.
			if (m_minidumpFiles.Count <= 0)
				return string.Empty;
			// Takes the last entry, so the newest added dump is uploaded first.
			return m_minidumpFiles.Last();
		}
		/// <summary>
		/// Determines if files exist in the minidump queue.
		/// </summary>
		/// <returns>True if one or more files exist in the queue.</returns>
		public bool HasFiles() {
			return m_minidumpFiles.Count != 0;
		}
		/// <summary>
		/// Adds an upload timestamp for this moment.
		/// </summary>
		/// <returns>The timestamp date.</returns>
		public DateTime LogUpload() {
			DateTime time = DateTime.UtcNow;
			m_uploadTimestamps.Add(time);
			return time;
		}
		/// <summary>
		/// Gets the number of uploads since the provided date in their timestamp.
		/// </summary>
		/// <param name="_sinceDate">Date to compare timestamps against.</param>
		/// <returns>How many timestamps since provided date.</returns>
		public int CountUploadsSinceDate(DateTime _sinceDate) {
			int count = 0;
			foreach(DateTime date in m_uploadTimestamps) {
				// Stamps exactly on the cutoff still count toward the cap.
				if (date.CompareTo(_sinceDate) >= 0) {
					count ++;
				}
			}
			return count;
		}
		/// <summary>
		/// Clears out all timestamps before the provided date.
		/// </summary>
		/// <param name="_sinceDate">Date to compare upload timestamps against.</param>
		public void CleanupUploads(DateTime _sinceDate) {
			// Early out.
			if (m_uploadTimestamps.Count == 0) {
				return;
			}
			// Iterate backwards through the list, removing timestamps.
			for (int i = m_uploadTimestamps.Count - 1; i >= 0; i--) {
				if (m_uploadTimestamps[i].CompareTo(_sinceDate) < 0) {
					m_uploadTimestamps.Remove(m_uploadTimestamps[i]);
				}
			}
		}
		/// <summary>
		/// Clears out the data.
		/// </summary>
		private void Clear() {
			m_minidumpFiles.Clear();
			m_uploadTimestamps.Clear();
		}
	}
}
