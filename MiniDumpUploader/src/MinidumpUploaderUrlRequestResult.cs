using System.Net.Http;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace MiniDumpUploader {
	/// <summary>
	/// Uploader url request result class.
	/// </summary>
	class MinidumpUploaderUrlRequestResult {
		/// <summary>
		/// Constructor which initializes collections.
		/// </summary>
		public MinidumpUploaderUrlRequestResult() {
			// Keeps FileName working when JSON lacks a fields object; an explicit null in JSON
			// would still replace it.
			fields = new Dictionary<string, string>();
		}
		/// <summary>
		/// True if successful result, false if not.
		/// </summary>
		public bool success { get; set; }
		/// <summary>
		/// The URL to upload the file to.
		/// </summary>
		public string url { get; set; }
		/// <summary>
		/// Fields to upload as a form.
		/// </summary>
		public Dictionary<string, string> fields { get; set; }
		/// <summary>
		/// Name of the file being uploaded.
		/// </summary>
		public string FileName {
			// Gives an empty string when the service sent no key field.
			get {
				if (!fields.ContainsKey("key"))
					return string.Empty;
				return fields["key"];
			}
		}
	}
}
