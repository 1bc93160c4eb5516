/*
 * Checks that writing text replaces a file's contents, both on the local disk and through the HTTP
 * file system. The server test runs a one-shot HTTP responder on a loopback TcpListener and lets
 * WriteText send its PUT there. It then compares the request line, the body and the reported
 * result with what the responder saw and answered.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using Xunit;

namespace SolbeTec.Tests.CoreUtils
{
	public class FileSystemWriteTests
	{
		// Text saved with Truncate, as the tags manager saves a project's tag colours, replaces the file's text.
		[Fact]
		public void TextSavedWithTruncateReplacesTheFile()
		{
			// A new GUID name keeps runs apart, and the old text is longer than "{}", so any tail
			// left by a write without truncation would show in the read-back.
			string file = Path.Combine(Path.GetTempPath(), "solbetec-write-" + Guid.NewGuid().ToString("N") + ".json");
			File.WriteAllText(file, "{ \"TagColours\": [ \"a longer old text\" ] }");
			try
			{
				Assert.Equal(FileError.OK, FileSystem.WriteText(file, "{}", eFileMode.Truncate).wait());
				Assert.Equal("{}", File.ReadAllText(file));
			}
			finally { File.Delete(file); }
		}

		// Text written to a file server is sent to its writetextfile endpoint before success is reported;
		// a server that refuses it is reported as a failure.
		[Theory]
		[InlineData("200 OK", FileError.OK)]
		[InlineData("500 Internal Server Error", FileError.UnknownError)]
		public void TextWrittenToAFileServerReachesIt(string _status, FileError _expected)
		{
			// Port 0 lets the system pick a free port, which is read back from LocalEndpoint to
			// build the server address.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			string seenRequestLine = null, seenBody = null;
			Task server = Task.Run(async () =>
			{
				using TcpClient client = await listener.AcceptTcpClientAsync();
				using NetworkStream stream = client.GetStream();
				var reader = new StreamReader(stream, Encoding.ASCII);
				seenRequestLine = await reader.ReadLineAsync();
				int length = 0;
				string header;
				while (!string.IsNullOrEmpty(header = await reader.ReadLineAsync()))
					if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
						length = int.Parse(header.Substring(15).Trim());
				var body = new char[length];
				// ReadAsync can return fewer characters than asked for, so the loop keeps reading
				// until all of them are in.
				for (int read = 0; read < length;)
					read += await reader.ReadAsync(body, read, length - read);
				seenBody = new string(body);
				// Content-Length 0 and Connection: close end the reply, so the client does not
				// wait for more.
				byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 " + _status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
				await stream.WriteAsync(reply);
			});

			var fs = (IFileSystem)Activator.CreateInstance(typeof(FileSystem).Assembly.GetType("SolbeTec.FileAPI.FileSystem_HTTP", true), $"http://127.0.0.1:{port}");
			object written = null;
			FileError result = fs.WriteText("notes.txt", "abc", (_result, _userData) => written = _result, null, eFileMode.Truncate, 0, null, null).wait();
			bool served = server.Wait(5000);
			listener.Stop();

			Assert.True(served);
			Assert.StartsWith("PUT /writetextfile?path=notes.txt", seenRequestLine);
			Assert.Equal("abc", seenBody);
			Assert.Equal(_expected, result);
			Assert.Equal(_expected == FileError.OK ? (object)3 : null, written);
		}
	}
}
