/*
 * Sends the IDE's HTTP traffic through one shared HttpClient and keeps the state around it.
 * Reachability answers are cached. The internet check asks again at most every 30 seconds, or
 * sooner after a network change hooked by InitNetworkInterface. The marketplace and accounts
 * server are each asked once, and their answers are held in nullable fields. URLs go through
 * MacroExpansion.Expand before use, and log lines pass through Censor so registered secrets are
 * masked. Background downloads register a CancellationTokenSource under an increasing id in
 * ms_downloads, which the task or CancelHttpDownload removes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// The outcome of HttpUtil.HttpCall: the status code and the body.
	/// </summary>
	public class HttpCallResult
	{
		/// <summary>
		/// Code 0 means no answer came: HttpCall sets it when the request throws, and Payload then
		/// holds the exception message instead of a body.
		/// </summary>
		public int Code { get; set; }
		public string Payload { get; set; }
		/// <summary>
		/// Only 2xx counts, so a 0 from a failed call, a redirect or an error status all read as
		/// unsuccessful.
		/// </summary>
		public bool Successful => Code >= 200 && Code < 300;
	}

	/// <summary>
	/// Web requests for the IDE: creating them, logging them (with secrets censored), and the
	/// checks whether the internet, the marketplace (${marketplaceURI}) and the accounts server
	/// (${accountsURI}) answer. The addresses all come from macros.
	/// </summary>
	public static class HttpUtil
	{
		public delegate void InternetConnectionChanged(bool _connected);
		public delegate void ProgressCallback(int _progress);

		/// <summary>
		/// When set, HttpCall logs each response's status and URL at the caller's log level.
		/// </summary>
		public static bool ms_logging;
		/// <summary>
		/// Once set, CreateWebRequest and HttpCall send it as a Bearer Authorization header; Post
		/// and the downloads build their requests without it.
		/// </summary>
		public static string ms_accessToken;

		/// <summary>
		/// Raised only by CheckForInternetConnection, and only when the result differs from the one
		/// stored before.
		/// </summary>
		public static WeakEventStruct<InternetConnectionChanged> OnInternetConnectionChanged = new WeakEventStruct<InternetConnectionChanged>();

		/// <summary>
		/// One client serves every call; its 100 second timeout is the outer bound, and per-call
		/// CancellationTokenSources cut shorter.
		/// </summary>
		private static readonly HttpClient ms_client = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
		/// <summary>
		/// Every read and write locks on the list itself.
		/// </summary>
		private static readonly List<string> ms_censored = new List<string>();
		/// <summary>
		/// Maps an id to the cancellation source of a download still running; an entry leaves in
		/// the task's finally or in CancelHttpDownload, whichever comes first.
		/// </summary>
		private static readonly ConcurrentDictionary<int, CancellationTokenSource> ms_downloads = new ConcurrentDictionary<int, CancellationTokenSource>();
		/// <summary>
		/// Bumped with Interlocked.Increment, so the first id is 1 and two calls never get the same
		/// id.
		/// </summary>
		private static int ms_nextDownloadId;

		private static readonly TimeSpan InternetCheckInterval = TimeSpan.FromSeconds(30);
		/// <summary>
		/// MinValue makes the first check, and any check after ResetInternetCheckTimer, go to the
		/// network.
		/// </summary>
		private static DateTime ms_lastInternetCheck = DateTime.MinValue;
		private static bool ms_internetConnected;
		/// <summary>
		/// Null means not asked yet; the properties below fill these on first read and nothing
		/// shown clears them.
		/// </summary>
		private static bool? ms_marketplaceAvailable;
		private static bool? ms_accountsAvailable;
		/// <summary>
		/// Holds the single background probe so later waiters attach to the same request.
		/// </summary>
		private static Task ms_marketplaceCheck;

		/// <summary>
		/// Watches the network so the next internet check asks again when it changes.
		/// </summary>
		public static void InitNetworkInterface()
		{
			// Either event only resets the timer; the next CheckForInternetConnection call does
			// the asking.
			NetworkChange.NetworkAvailabilityChanged += (s, e) => ResetInternetCheckTimer();
			NetworkChange.NetworkAddressChanged += (s, e) => ResetInternetCheckTimer();
		}

		public static void ResetInternetCheckTimer() => ms_lastInternetCheck = DateTime.MinValue;

		/// <summary>
		/// Whether one of the ${YYInternetAvailabilitySites} answers; asked at most every 30
		/// seconds. A change is raised on OnInternetConnectionChanged.
		/// </summary>
		public static bool CheckForInternetConnection()
		{
			// A call 20 seconds after the last check returns the stored value; a call after 31
			// seconds asks the sites again.
			if (DateTime.UtcNow - ms_lastInternetCheck < InternetCheckInterval)
				return ms_internetConnected;
			// Stamped before the sites are asked, so a check where every site fails still waits
			// the full interval before the next.
			ms_lastInternetCheck = DateTime.UtcNow;

			string sites = MacroExpansion.Expand("${YYInternetAvailabilitySites}");
			bool connected = false;
			// The macro may list sites split by commas or semicolons; entries that aren't absolute
			// URLs are dropped, and an empty list leaves connected false.
			foreach (string site in sites.Split(',', ';').Select(s => s.Trim()).Where(s => Uri.IsWellFormedUriString(s, UriKind.Absolute)))
			{
				// Sites are tried in order and the first to answer ends the loop; each failing
				// site can cost up to 5 seconds.
				if (Answers(site, 5000))
				{
					connected = true;
					break;
				}
			}

			bool changed = connected != ms_internetConnected;
			ms_internetConnected = connected;
			if (changed)
				OnInternetConnectionChanged.Throw(connected);
			return connected;
		}

		/// <summary>
		/// Any response, even 404 or 500, counts as an answer; only an exception, including the
		/// timeout cancelling, gives false. It blocks the calling thread until one or the other.
		/// </summary>
		private static bool Answers(string _url, int _timeoutMs)
		{
			try
			{
				using (var cts = new CancellationTokenSource(_timeoutMs))
				using (var request = new HttpRequestMessage(HttpMethod.Head, _url))
				using (HttpResponseMessage response = ms_client.SendAsync(request, cts.Token).GetAwaiter().GetResult())
					return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static bool ServerAnswers(string _macro)
		{
			string url = MacroExpansion.Expand(_macro);
			// An expansion equal to the input means the macro was not replaced, so no request is
			// made and the answer is false.
			return url != _macro && Uri.IsWellFormedUriString(url, UriKind.Absolute) && Answers(url, 5000);
		}

		public static bool HasMarketplaceServerResult => ms_marketplaceAvailable.HasValue;

		public static bool IsMarketplaceServerAvailable
		{
			get
			{
				// The first read blocks on the HEAD request; later reads return the stored answer
				// whatever the server does afterwards.
				if (!ms_marketplaceAvailable.HasValue)
					ms_marketplaceAvailable = ServerAnswers("${marketplaceURI}");
				return ms_marketplaceAvailable.Value;
			}
		}

		public static bool IsAccountsServerAvailable
		{
			get
			{
				if (!ms_accountsAvailable.HasValue)
					ms_accountsAvailable = ServerAnswers("${accountsURI}");
				return ms_accountsAvailable.Value;
			}
		}

		/// <summary>
		/// Asks the marketplace in the background (once) and calls _then when the answer is known.
		/// </summary>
		public static void WaitForMarketplaceServerResult(Action _then)
		{
			if (HasMarketplaceServerResult)
			{
				_then?.Invoke();
				return;
			}
			// ??= starts the probe only once; later callers continue from the same task.
			ms_marketplaceCheck ??= Task.Run(() => _ = IsMarketplaceServerAvailable);
			// _then runs once the probe finishes, whether it completed or faulted.
			ms_marketplaceCheck.ContinueWith(_ => _then?.Invoke());
		}

		/// <summary>
		/// Macros are expanded first; an expansion that isn't an absolute URI makes new Uri throw.
		/// </summary>
		public static WebRequest CreateWebRequest(string _url) => CreateWebRequest(new Uri(MacroExpansion.Expand(_url)));

		public static WebRequest CreateWebRequest(Uri _uri)
		{
#pragma warning disable SYSLIB0014 // the callers work with HttpWebRequest
			WebRequest request = WebRequest.Create(_uri);
#pragma warning restore SYSLIB0014
			// Only HTTP requests get the user agent; other request kinds from WebRequest.Create
			// pass on unchanged.
			if (request is HttpWebRequest http)
				http.UserAgent = "SolbeTec IDE";
			if (!string.IsNullOrEmpty(ms_accessToken))
				request.Headers[HttpRequestHeader.Authorization] = "Bearer " + ms_accessToken;
			return request;
		}

		/// <summary>
		/// The request sent to the address the alternative DNS gives for its host (the host kept
		/// in the Host header); without the alternative DNS, or when it fails (_onFail is called),
		/// a normal request.
		/// </summary>
		public static WebRequest CreateWebRequestWithAlternativeDns(string _url, Action _onFail)
		{
			DnsResolver resolver = DnsResolver.Instance;
			// With no instance, or the alternative DNS off, the code goes straight to a normal
			// request and _onFail is not called.
			if (resolver != null && resolver.UseAlternativeDns)
			{
				resolver.Analyze(_url);
				if (resolver.Succeed)
				{
					// The URI carries the resolved IP, so the real host name goes into the Host
					// header for the server to see.
					var request = (HttpWebRequest)CreateWebRequest(resolver.UriWithIp);
					request.Host = resolver.Host;
					return request;
				}
				// After a failed resolution _onFail runs, and the normal request below is still
				// returned.
				_onFail?.Invoke();
			}
			return CreateWebRequest(_url);
		}

		/// <summary>
		/// Secrets (tokens, passwords) that logs show as asterisks.
		/// </summary>
		public static void AddCensorship(string _secret)
		{
			// Empty secrets are skipped, since string.Replace rejects an empty search string; each
			// secret is stored once.
			if (string.IsNullOrEmpty(_secret))
				return;
			lock (ms_censored)
				if (!ms_censored.Contains(_secret))
					ms_censored.Add(_secret);
		}

		public static object Censor(string _text)
		{
			if (string.IsNullOrEmpty(_text))
				return _text;
			lock (ms_censored)
				foreach (string secret in ms_censored)
					_text = _text.Replace(secret, "********");
			return _text;
		}

		public static bool IsHTMLResponse(string _response)
		{
			// Null counts as empty and gives false; leading whitespace is ignored and the tag's
			// case doesn't matter.
			string t = _response?.TrimStart() ?? "";
			return t.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase) || t.StartsWith("<html", StringComparison.OrdinalIgnoreCase);
		}

		public static void LogWebRequest(HttpWebRequest _request, byte[] _data = null)
		{
			// The body bytes are read as UTF-8 and appended; the whole line goes through Censor,
			// so a token in the URL or body is masked.
			Log.WriteLine(eLog.Developer, "{0}", Censor($"HTTP {_request.Method} {_request.RequestUri}" + (_data != null ? " " + Encoding.UTF8.GetString(_data) : "")));
		}

		public static void LogHttpResponse(HttpWebResponse _response, string _body = null)
		{
			Log.WriteLine(eLog.Developer, "{0}", Censor($"HTTP {(int)_response.StatusCode} {_response.ResponseUri}" + (_body != null ? " " + _body : "")));
		}

		/// <summary>
		/// GET, or POST when content is given; the body is kept when capture_data is set (and
		/// always for text answers).
		/// </summary>
		public static async Task<HttpCallResult> HttpCall(string _url, bool capture_data, string _content = null, string _contentType = null, int _timeoutMs = 30000, eLog _logLevel = eLog.Developer)
		{
			try
			{
				// Bounds this call to _timeoutMs, 30 seconds by default, below the client's 100.
				using (var cts = new CancellationTokenSource(_timeoutMs))
				using (var request = new HttpRequestMessage(_content == null ? HttpMethod.Get : HttpMethod.Post, MacroExpansion.Expand(_url)))
				{
					// Null content gives a GET; any content, even empty, gives a POST typed
					// application/json unless a type is given.
					if (_content != null)
						request.Content = new StringContent(_content, Encoding.UTF8, string.IsNullOrEmpty(_contentType) ? "application/json" : _contentType);
					if (!string.IsNullOrEmpty(ms_accessToken))
						request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + ms_accessToken);
					using (HttpResponseMessage response = await ms_client.SendAsync(request, cts.Token).ConfigureAwait(false))
					{
						// The body is read whatever the status, so an error page still comes back
						// in Payload.
						string payload = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
						if (ms_logging)
							Log.WriteLine(_logLevel, "{0}", Censor($"HTTP {(int)response.StatusCode} {request.RequestUri}"));
						return new HttpCallResult { Code = (int)response.StatusCode, Payload = payload };
					}
				}
			}
			catch (Exception e)
			{
				// Timeouts and connection failures land here; the log shows the URL before macro
				// expansion.
				Log.WriteLine(_logLevel, "{0}", Censor($"HTTP call to {_url} failed: {e.Message}"));
				return new HttpCallResult { Code = 0, Payload = e.Message };
			}
		}

		public static void Get(string _url, Action<bool, string> _onComplete)
		{
			// HttpCall catches its own failures, so _onComplete always runs, with false and the
			// error text when the call failed.
			_ = Task.Run(async () =>
			{
				HttpCallResult r = await HttpCall(_url, true).ConfigureAwait(false);
				_onComplete?.Invoke(r.Successful, r.Payload);
			});
		}

		public static void Post(string _url, byte[] _data, Action<bool, string> _onComplete)
		{
			_ = Task.Run(async () =>
			{
				try
				{
					// Null data sends an empty body; only the client's 100 second timeout applies.
					using (var content = new ByteArrayContent(_data ?? Array.Empty<byte>()))
					using (HttpResponseMessage response = await ms_client.PostAsync(MacroExpansion.Expand(_url), content).ConfigureAwait(false))
					{
						string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
						_onComplete?.Invoke(response.IsSuccessStatusCode, body);
					}
				}
				catch (Exception e)
				{
					_onComplete?.Invoke(false, e.Message);
				}
			});
		}

		/// <summary>
		/// Downloads to _file; progress gets bytes read, total bytes (0 when unknown) and null.
		/// </summary>
		public static async Task<bool> DownloadFile(string _url, string _file, Action<long, long, object> _progress)
		{
			try
			{
				// ResponseHeadersRead returns once the headers arrive, so the body is streamed to
				// disk in chunks rather than held whole in memory.
				using (HttpResponseMessage response = await ms_client.GetAsync(MacroExpansion.Expand(_url), HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
				{
					if (!response.IsSuccessStatusCode)
						return false;
					// Without a Content-Length header total is 0, so progress reports only bytes
					// read, once per chunk of up to 81920 bytes.
					long total = response.Content.Headers.ContentLength ?? 0;
					using (Stream src = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
					using (FileStream dst = File.Create(_file))
					{
						byte[] buffer = new byte[81920];
						long read = 0;
						int n;
						while ((n = await src.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
						{
							await dst.WriteAsync(buffer, 0, n).ConfigureAwait(false);
							read += n;
							_progress?.Invoke(read, total, null);
						}
					}
					return true;
				}
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Developer, "Download of {0} failed: {1}", _url, e.Message);
				return false;
			}
		}

		/// <summary>
		/// Downloads in the background into a temporary file; _onComplete gets success, the file's
		/// path (or the error) and the bytes. Returns an id for CancelHttpDownload.
		/// </summary>
		public static int HttpDownloadFile(string _url, Action<bool, string, byte[]> _onComplete, Action<float> _progress = null, int _timeoutMs = 0)
		{
			int id = Interlocked.Increment(ref ms_nextDownloadId);
			var cts = _timeoutMs > 0 ? new CancellationTokenSource(_timeoutMs) : new CancellationTokenSource();
			// Registered before the task starts, so CancelHttpDownload works as soon as the id is
			// returned.
			ms_downloads[id] = cts;
			_ = Task.Run(async () =>
			{
				try
				{
					// The whole body is held in memory and then written; progress is reported only
					// once, as 1.0, at the end.
					byte[] data = await ms_client.GetByteArrayAsync(MacroExpansion.Expand(_url), cts.Token).ConfigureAwait(false);
					// The temporary name keeps the URL path's extension: a path ending pack.zip
					// gives a random name ending .zip.
					string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + Path.GetExtension(new Uri(MacroExpansion.Expand(_url)).AbsolutePath));
					await File.WriteAllBytesAsync(file, data).ConfigureAwait(false);
					_progress?.Invoke(1.0f);
					_onComplete?.Invoke(true, file, data);
				}
				catch (Exception e)
				{
					// On failure the string carries the error message and the bytes are null.
					_onComplete?.Invoke(false, e.Message, null);
				}
				finally
				{
					// Removed in finally, so CancelHttpDownload on a finished id finds nothing to
					// cancel.
					ms_downloads.TryRemove(id, out _);
				}
			});
			return id;
		}

		/// <summary>
		/// The same download with the id, the HTTP status code (0 when no answer came) and the
		/// temporary file's path (null on failure) passed to _onComplete; _progress gets percent.
		/// </summary>
		public static int HttpDownloadFile(string _url, Action<int, int, string> _onComplete, ProgressCallback _progress = null, int _timeoutSeconds = 0)
		{
			int id = Interlocked.Increment(ref ms_nextDownloadId);
			// This overload takes seconds, the other milliseconds; 0 means no limit beyond the
			// client's own.
			var cts = _timeoutSeconds > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(_timeoutSeconds)) : new CancellationTokenSource();
			ms_downloads[id] = cts;
			_ = Task.Run(async () =>
			{
				int code = 0;
				string file = null;
				try
				{
					using (HttpResponseMessage response = await ms_client.GetAsync(MacroExpansion.Expand(_url), cts.Token).ConfigureAwait(false))
					{
						// Set before the success test, so a 404 still reports its status with a
						// null file.
						code = (int)response.StatusCode;
						if (response.IsSuccessStatusCode)
						{
							file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + Path.GetExtension(new Uri(MacroExpansion.Expand(_url)).AbsolutePath));
							await File.WriteAllBytesAsync(file, await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false)).ConfigureAwait(false);
							_progress?.Invoke(100);
						}
					}
				}
				catch (Exception)
				{
					// An exception after the status arrived keeps that code but clears file, so
					// the caller sees a status and no file.
					file = null;
				}
				finally
				{
					ms_downloads.TryRemove(id, out _);
				}
				// Called after the try and the removal, so _onComplete runs on success, failure
				// and cancellation alike.
				_onComplete?.Invoke(id, code, file);
			});
			return id;
		}

		public static void CancelHttpDownload(int _id)
		{
			// Only an id still registered is cancelled; an unknown or finished id is ignored.
			if (ms_downloads.TryRemove(_id, out CancellationTokenSource cts))
				cts.Cancel();
		}
	}
}
