using System.Net.Http;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace MiniDumpUploader {
	/// <summary>
	/// Uploader result class.
	/// </summary>
	class MinidumpUploaderResult {
		/// <summary>
		/// Constructor initializing vars.
		/// </summary>
		public MinidumpUploaderResult() {
			// A new result reports failure until Process sets it to success at the very end.
			Success = false;
			FileUploaded = string.Empty;
		}
		/// <summary>
		/// True if success, false if not.
		/// </summary>
		public bool Success { get; set; }
		/// <summary>
		/// Name of the uploaded file.
		/// </summary>
		public string FileUploaded { get; set; }
	}
}
