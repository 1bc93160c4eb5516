using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace MiniDumpUploader {
	/// <summary>
	/// Class which manages the process of uploading minidumps.
	/// </summary>
	class MinidumpUploader {
		/// <summary>
		/// Security key for hashing.
		/// </summary>
		private const string SECURITY_SHA_KEY = "YOUR_HMAC_KEY";
		/// <summary>
		/// Salt A for manipulating SHA hashing.
		/// </summary>
		private const string SECURITY_SALT_A = "YOUR_SALT_A";
		/// <summary>
		/// Salt B for manipulating SHA hashing.
		/// </summary>
		private const string SECURITY_SALT_B = "YOUR_SALT_B";
		/// <summary>
		/// Split point within SHA hash.
		/// </summary>
		private const int SECURITY_SPLIT_POINT = 3;
		/// <summary>
		/// Starting character within SHA hash.
		/// </summary>
		private const int SECURITY_FRAGMENT_START_IDX = 3;
		/// <summary>
		/// Length of the fragment to be used for APIC.
		/// </summary>
		private const int SECURITY_FRAGMENT_LENGTH = 8;
		/// <summary>
		/// The minidump queue object.
		/// </summary>
		private MinidumpQueue m_queue;
		/// <summary>
		/// URL of the upload authorization API.
		/// </summary>
		private string m_apiUrl = string.Empty;
		/// <summary>
		/// Constructor which intializes vars.
		/// </summary>
		/// <param name="_queue">Queue object.</param>
		/// <param name="_apiUrl">API url.</param>
		public MinidumpUploader(MinidumpQueue _queue, string _apiUrl) {
			m_queue = _queue;
			m_apiUrl = _apiUrl;
		}
		/// <summary>
		/// Process of an upload.
		/// </summary>
		/// <returns></returns>
		public async Task<MinidumpUploaderResult> Process() {
			MinidumpUploaderResult result = new MinidumpUploaderResult();
			result.Success = false;
			// Get the next existing file from the queue.
			string minidumpFile = string.Empty;
			// Starting from an empty path makes the first Remove a no-op; each later pass drops a
			// path that no longer exists and picks the next.
			while (!File.Exists(minidumpFile) && m_queue.HasFiles()) {
				m_queue.Remove(minidumpFile);
				minidumpFile = m_queue.GetNext();
			}
			// Only reached when every queued path pointed at a missing file.
			if (string.IsNullOrEmpty(minidumpFile)) {
				DebugHelper.Log("Minidump queue is empty - skipping upload.");
				return result;
			}
			DebugHelper.Log("Uploading minidump file: " + minidumpFile);
			// Request an upload URL.
			MinidumpUploaderUrlRequestResult urlRequestResult = await RequestUploadURL();
			if (!urlRequestResult.success) {
				DebugHelper.Log("Failed to get minidump upload request URL.");
				return result;
			}
			// Send the file to the requested URL.
			using (HttpClient httpClient = new HttpClient()) {
				using (MultipartFormDataContent formData = new MultipartFormDataContent()) {
					// The signed fields go before the file part in the form.
					foreach (var keyValue in urlRequestResult.fields.Keys) {
						formData.Add(new StringContent(urlRequestResult.fields[keyValue]), keyValue);
					}
					// The file part is named file and sent as a zip stream.
					StreamContent streamContent = new StreamContent(new StreamReader(minidumpFile).BaseStream, 1024);
					streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
					formData.Add(streamContent, "file");
					// Send form data.
					try {
						var response = await httpClient.PostAsync(urlRequestResult.url, formData);
						// A non-success status counts as a failed upload and leaves the file
						// queued.
						response.EnsureSuccessStatusCode();
						await response.Content.ReadAsStringAsync();
					} catch (Exception e) {
						DebugHelper.Log("Minidump upload request failed. Exception: " + e);
						return result;
					}
				}
			}
			DebugHelper.Log("Minidump uploaded successfully! " + minidumpFile);
			result.Success = true;
			result.FileUploaded = minidumpFile;
			// Only a successful post removes the file from the queue and records a timestamp for
			// the cap.
			m_queue.Remove(minidumpFile);
			m_queue.LogUpload();
			return result;
		}
		/// <summary>
		/// Method that requests an upload URL from the server.
		/// </summary>
		/// <returns>Result object.</returns>
		private async Task<MinidumpUploaderUrlRequestResult> RequestUploadURL() {
			MinidumpUploaderUrlRequestResult res = new MinidumpUploaderUrlRequestResult();
			// Create a random filename.
			string saltA = Path.GetRandomFileName().Replace(".", "");
			// Splice the filename salt with another random salt.
			float fLength = (float)saltA.Length / SECURITY_SPLIT_POINT;
			// With 11 characters, 11/3 is about 3.67, so the first 3 characters, then salt A, then
			// characters from index 4 on, then salt B; the character at index 3 is left out, and
			// with a length divisible by 3 none would be.
			string saltB = saltA.Substring(0, (int)Math.Floor(fLength)) + SECURITY_SALT_A + saltA.Substring((int)Math.Ceiling(fLength), saltA.Length - (int)Math.Ceiling(fLength)) + SECURITY_SALT_B;
			// Convert strings to byte buffers.
			byte[] keyBytes = Encoding.UTF8.GetBytes(SECURITY_SHA_KEY); // Key used for HMAC
			byte[] dataBytes = Encoding.UTF8.GetBytes(saltB); // Data to hash.
			string hashedBase64String = string.Empty;
			using (HMACSHA256 hmac = new HMACSHA256(keyBytes)) {
				byte[] hashBytes = hmac.ComputeHash(dataBytes);
				hashedBase64String = Convert.ToBase64String(hashBytes);
			}
			// Fragment the hashed string
			string hashedFragment = hashedBase64String.Substring(SECURITY_FRAGMENT_START_IDX, SECURITY_FRAGMENT_LENGTH);
			using (HttpClient httpClient = new HttpClient()) {
				// Only the raw random salt and the hash fragment are sent; the server has to
				// rebuild the spliced string to check it.
				StringContent hashedData = new StringContent("{ \"sa\":\"" + saltA + "\", \"sb\":\"" + hashedFragment + "\" }", Encoding.UTF8, "application/json");
				HttpResponseMessage response;
				string resData;
				try {
					response = await httpClient.PostAsync(m_apiUrl, hashedData);
					resData = await response.Content.ReadAsStringAsync();
				} catch (Exception e) {
					DebugHelper.Log("Minidump upload URL request failed. Exception: " + e);
					return res;
				}
				try {
					var parsed = JsonConvert.DeserializeObject<MinidumpUploaderUrlRequestResult>(resData);
					// Parsing runs before the status check, so an error body is logged in full
					// when either step throws.
					response.EnsureSuccessStatusCode();
					// A reply without success true leaves the default result, which reports
					// failure.
					if (parsed.success) {
						res = parsed;
					}
				} catch (Exception e) {
					DebugHelper.Log("Failed to decode response JSON from " + resData + " - exception: " + e.ToString());
				}
			}
			return res;
		}
	}
}
