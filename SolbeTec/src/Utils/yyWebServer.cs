using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// What the local web server serves: files under a folder and the entries of zip files, on
	/// a port of this machine.
	/// </summary>
	public class WebServerParams
	{
		public string Folder { get; }
		public int Port { get; }
		public string[] ZipFiles { get; }

		public WebServerParams(string _folder, int _port, string[] _zipFiles)
		{
			Folder = _folder;
			Port = _port;
			ZipFiles = _zipFiles ?? new string[0];
		}
	}

	/// <summary>
	/// A small HTTP server on 127.0.0.1 that serves the help pages (a folder and/or zip files)
	/// to the browser. One runs at a time; Params are those of the last one started.
	/// </summary>
	public class yyWebServer
	{
		/// <summary>How many ports above the asked one FindOpenPort tries.</summary>
		public const int kPortCheckRange = 10;

		public static WebServerParams Params { get; private set; }
		private static yyWebServer ms_current;

		private readonly WebServerParams m_params;
		private HttpListener m_listener;

		public yyWebServer(WebServerParams _params)
		{
			m_params = _params;
			Params = _params;
		}

		//---------------------------------------------------------------------------
		/// <summary>The first free port from _port to _port + kPortCheckRange, or -1.</summary>
		public static int FindOpenPort(int _port)
		{
			for (int port = _port; port <= _port + kPortCheckRange; ++port)
			{
				try
				{
					var probe = new TcpListener(IPAddress.Loopback, port);
					probe.Start();
					probe.Stop();
					return port;
				}
				catch (SocketException)
				{
				}
			}
			return -1;
		}

		//---------------------------------------------------------------------------
		/// <summary>Starts listening and serves requests on a background thread.</summary>
		public void DoServer()
		{
			ms_current?.DoShutdown();
			ms_current = this;
			m_listener = new HttpListener();
			m_listener.Prefixes.Add("http://127.0.0.1:" + m_params.Port + "/");
			m_listener.Start();
			var thread = new Thread(Serve) { IsBackground = true, Name = "yyWebServer" };
			thread.Start(m_listener);
		}

		//---------------------------------------------------------------------------
		public void DoShutdown()
		{
			try { m_listener?.Close(); } catch (ObjectDisposedException) { }
			m_listener = null;
			if (ms_current == this)
				ms_current = null;
		}

		//---------------------------------------------------------------------------
		/// <summary>Stops the running server, if any (at shutdown).</summary>
		public static void Dispose()
		{
			ms_current?.DoShutdown();
		}

		//---------------------------------------------------------------------------
		private void Serve(object _listener)
		{
			var listener = (HttpListener)_listener;
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try { context = listener.GetContext(); }
				catch (Exception) { return; }
				byte[] data = Find(Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
				context.Response.StatusCode = data != null ? 200 : 404;
				if (data != null)
				{
					context.Response.ContentType = MimeType(context.Request.Url.AbsolutePath);
					context.Response.OutputStream.Write(data, 0, data.Length);
				}
				context.Response.Close();
			}
		}

		//---------------------------------------------------------------------------
		/// <summary>The file at _path under the folder, else the zip entry of that name.</summary>
		private byte[] Find(string _path)
		{
			if (_path.Contains(".."))
				return null;
			if (!string.IsNullOrEmpty(m_params.Folder))
			{
				string file = Path.Combine(m_params.Folder, _path);
				if (File.Exists(file))
					return File.ReadAllBytes(file);
			}
			foreach (string zip in m_params.ZipFiles.Where(File.Exists))
			{
				using (ZipArchive archive = ZipFile.OpenRead(zip))
				{
					ZipArchiveEntry entry = archive.Entries.FirstOrDefault(_e => string.Equals(_e.FullName.Replace('\\', '/'), _path, StringComparison.OrdinalIgnoreCase));
					if (entry == null)
						continue;
					using (var stream = entry.Open())
					using (var memory = new MemoryStream())
					{
						stream.CopyTo(memory);
						return memory.ToArray();
					}
				}
			}
			return null;
		}

		private static string MimeType(string _path)
		{
			switch (Path.GetExtension(_path).ToLowerInvariant())
			{
				case ".htm": case ".html": return "text/html";
				case ".css": return "text/css";
				case ".js": return "application/javascript";
				case ".png": return "image/png";
				case ".jpg": case ".jpeg": return "image/jpeg";
				case ".gif": return "image/gif";
				case ".svg": return "image/svg+xml";
				default: return "application/octet-stream";
			}
		}
	}
}
