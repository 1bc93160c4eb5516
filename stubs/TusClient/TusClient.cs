// Stand-in for the TusClient library (a client of the tus 1.0.0 resumable-upload protocol, not
// served): the members the marketplace package upload calls. Create POSTs the upload's length and
// returns the Location the server gives; Upload PATCHes the file from the server's offset in
// chunks; Head returns the server's headers. A refused request throws, as the library does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace TusClient
{
	public class TusHTTPResponse
	{
		public System.Net.HttpStatusCode StatusCode { get; set; }
		/// <summary>The answer's headers, by lower-case name.</summary>
		public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();
	}

	public class TusException : Exception
	{
		public TusException(string _message) : base(_message) { }
	}

	public class TusClient
	{
		public delegate void UploadingEvent(long bytesTransferred, long bytesTotal);
		public event UploadingEvent Uploading;

		private const int ChunkSize = 5 * 1024 * 1024;
		private static readonly HttpClient ms_client = new HttpClient();
		private readonly CancellationTokenSource m_cancel = new CancellationTokenSource();

		public string Create(string _url, FileInfo _file)
		{
			var request = new HttpRequestMessage(HttpMethod.Post, _url);
			request.Headers.Add("Upload-Length", _file.Length.ToString());
			request.Headers.Add("Upload-Metadata", "filename " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(_file.Name)));
			TusHTTPResponse response = Send(request, 201);
			if (!response.Headers.TryGetValue("location", out string location))
				throw new TusException("The upload server gave no location");
			return new Uri(new Uri(_url), location).ToString();
		}

		public void Upload(string _url, FileInfo _file)
		{
			long offset = long.Parse(Head(_url).Headers.TryGetValue("upload-offset", out string o) ? o : "0");
			using FileStream stream = _file.OpenRead();
			stream.Seek(offset, SeekOrigin.Begin);
			byte[] buffer = new byte[ChunkSize];
			while (offset < _file.Length)
			{
				int read = stream.Read(buffer, 0, buffer.Length);
				var request = new HttpRequestMessage(new HttpMethod("PATCH"), _url)
				{
					Content = new ByteArrayContent(buffer, 0, read)
				};
				request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/offset+octet-stream");
				request.Headers.Add("Upload-Offset", offset.ToString());
				TusHTTPResponse response = Send(request, 204);
				offset = response.Headers.TryGetValue("upload-offset", out string next) ? long.Parse(next) : offset + read;
				Uploading?.Invoke(offset, _file.Length);
			}
		}

		public TusHTTPResponse Head(string _url)
		{
			return Send(new HttpRequestMessage(HttpMethod.Head, _url), 200);
		}

		public void Cancel()
		{
			m_cancel.Cancel();
		}

		private TusHTTPResponse Send(HttpRequestMessage _request, int _expected)
		{
			_request.Headers.Add("Tus-Resumable", "1.0.0");
			using HttpResponseMessage answer = ms_client.Send(_request, m_cancel.Token);
			var response = new TusHTTPResponse { StatusCode = answer.StatusCode };
			foreach (var header in answer.Headers.Concat(answer.Content.Headers))
				response.Headers[header.Key.ToLowerInvariant()] = string.Join(",", header.Value);
			if ((int)answer.StatusCode != _expected && !answer.IsSuccessStatusCode)
				throw new TusException($"The upload server answered {(int)answer.StatusCode} {answer.ReasonPhrase}");
			return response;
		}
	}
}
