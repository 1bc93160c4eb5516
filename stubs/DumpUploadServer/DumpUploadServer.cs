// Stand-in for the crash-dump upload service that 031's MinidumpUploader talks to. It is a small local
// server on 127.0.0.1: the auth endpoint checks the signed handshake the client sends (random salt "sa"
// spliced with two salts, HMAC-SHA256 with a shared key, a fragment of its Base64 "sb") and hands out an
// upload URL with a form key; the upload endpoint takes the multipart post and stores the file.
// The key and salts are settings given by whoever starts it; none are built in.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace Stubs.DumpUploadServer {
	public sealed class DumpUploadServer : IAsyncDisposable {
		public string HmacKey = "";
		public string SaltA = "";
		public string SaltB = "";
		public int SplitPoint = 3;
		public int FragmentStart = 3;
		public int FragmentLength = 8;
		/// <summary>Folder the uploaded files are stored in, under their form key.</summary>
		public string StoreFolder = Path.GetTempPath();
		/// <summary>Base address once started, e.g. http://127.0.0.1:41234</summary>
		public string BaseUrl { get; private set; }
		public string AuthUrl => BaseUrl + "/Dev/auth";

		private WebApplication m_app;
		private readonly ConcurrentDictionary<string, bool> m_issuedKeys = new ConcurrentDictionary<string, bool>();

		public async Task StartAsync() {
			var builder = WebApplication.CreateBuilder();
			builder.Logging.ClearProviders();
			builder.WebHost.UseUrls("http://127.0.0.1:0");
			m_app = builder.Build();
			m_app.MapPost("/Dev/auth", (Func<HttpContext, Task<IResult>>)HandleAuth);
			m_app.MapPost("/upload", (Func<HttpContext, Task<IResult>>)HandleUpload);
			await m_app.StartAsync();
			BaseUrl = m_app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
		}

		public async ValueTask DisposeAsync() {
			if (m_app != null) {
				await m_app.StopAsync();
				await m_app.DisposeAsync();
			}
		}

		/// <summary>Rebuilds the spliced string from the raw salt and checks the sent hash fragment.</summary>
		public bool CheckHandshake(string _sa, string _sb) {
			if (string.IsNullOrEmpty(_sa) || string.IsNullOrEmpty(_sb)) return false;
			float fLength = (float)_sa.Length / SplitPoint;
			int head = (int)Math.Floor(fLength), tail = (int)Math.Ceiling(fLength);
			string spliced = _sa.Substring(0, head) + SaltA + _sa.Substring(tail) + SaltB;
			using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(HmacKey));
			string hashed = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(spliced)));
			return hashed.Length >= FragmentStart + FragmentLength && hashed.Substring(FragmentStart, FragmentLength) == _sb;
		}

		private async Task<IResult> HandleAuth(HttpContext _context) {
			using var doc = await JsonDocument.ParseAsync(_context.Request.Body);
			string sa = doc.RootElement.TryGetProperty("sa", out var a) ? a.GetString() : null;
			string sb = doc.RootElement.TryGetProperty("sb", out var b) ? b.GetString() : null;
			if (!CheckHandshake(sa, sb))
				return Results.Json(new { success = false }, statusCode: 403);
			string key = Guid.NewGuid().ToString("N") + ".zip";
			m_issuedKeys[key] = true;
			return Results.Json(new { success = true, url = BaseUrl + "/upload", fields = new { key } });
		}

		// The client names its file part "file" without a file name, so the parts are read raw.
		private async Task<IResult> HandleUpload(HttpContext _context) {
			string boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(_context.Request.ContentType).Boundary).Value;
			var reader = new MultipartReader(boundary, _context.Request.Body);
			string key = null;
			byte[] data = null;
			for (var section = await reader.ReadNextSectionAsync(); section != null; section = await reader.ReadNextSectionAsync()) {
				var disposition = ContentDispositionHeaderValue.Parse(section.ContentDisposition);
				var buffer = new MemoryStream();
				await section.Body.CopyToAsync(buffer);
				if (disposition.Name.Value == "key") key = Encoding.UTF8.GetString(buffer.ToArray());
				else if (disposition.Name.Value == "file") data = buffer.ToArray();
			}
			if (key == null || data == null || !m_issuedKeys.TryRemove(key, out _))
				return Results.StatusCode(403);
			Directory.CreateDirectory(StoreFolder);
			await File.WriteAllBytesAsync(Path.Combine(StoreFolder, Path.GetFileName(key)), data);
			return Results.Ok();
		}
	}
}
