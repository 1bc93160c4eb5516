/*
 * Runs DumpUploader against a local DumpUploadServer stub inside a per-test temp folder. Upload
 * turns the uploader's callback into a task that fails after 30 seconds. The asserts read the
 * queue file as a [D] section of upload stamps followed by an [F] section of still-queued zip
 * paths. A successful upload removes the zip and its queue line. A refused handshake or an
 * unreachable service keeps both, and a stamp already in the queue under a cap of one stops the
 * run before any upload.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using MiniDumpUploader;
using Stubs.DumpUploadServer;

namespace SolbeTec.Tests.MiniDumpUploaderTests {
	public class DumpUploaderTests : IDisposable {
		/// <summary>
		/// One temp folder per test instance; Dispose deletes it with everything in it.
		/// </summary>
		readonly string m_dir = Directory.CreateTempSubdirectory("mdu").FullName;

		public void Dispose() { Directory.Delete(m_dir, true); }

		// The server shares the client's handshake settings, as the real service would.
		DumpUploadServer NewServer(string _key = "YOUR_HMAC_KEY") => new DumpUploadServer {
			HmacKey = _key, SaltA = "YOUR_SALT_A", SaltB = "YOUR_SALT_B", StoreFolder = Path.Combine(m_dir, "store"),
		};

		/// <summary>
		/// The completion callback sets the task's result; WaitAsync makes a run that never calls
		/// back fail instead of hanging.
		/// </summary>
		static Task<DumpUploader.ReturnStatus> Upload(DumpUploader _uploader, string _zip, string _queue) {
			var done = new TaskCompletionSource<DumpUploader.ReturnStatus>();
			_uploader.UploadMinidump(_zip, _queue, null, s => done.SetResult(s));
			return done.Task.WaitAsync(TimeSpan.FromSeconds(30));
		}

		[Fact]
		public async Task QueuedDumpIsUploadedAndLeavesTheQueue() {
			await using var server = NewServer();
			await server.StartAsync();
			string zip = Path.Combine(m_dir, "crash.zip"), queue = Path.Combine(m_dir, "mdqueue.ini");
			File.WriteAllBytes(zip, new byte[] { 0x50, 0x4b, 5, 6, 1, 2, 3 });

			var status = await Upload(new DumpUploader { MinidumpAuthEndpoint = server.AuthUrl }, zip, queue);

			Assert.Equal(DumpUploader.ReturnStatus.NoError, status);
			string stored = Assert.Single(Directory.GetFiles(server.StoreFolder));
			Assert.Equal(new byte[] { 0x50, 0x4b, 5, 6, 1, 2, 3 }, File.ReadAllBytes(stored));
			// After success the zip is deleted, and its path no longer appears in the queue.
			Assert.False(File.Exists(zip));
			string[] lines = File.ReadAllLines(queue);
			Assert.Equal(new[] { "[D]", "[F]" }, new[] { lines[0], lines[^1] });
			Assert.Equal(3, lines.Length); // one upload stamp, no queued file
		}

		[Fact]
		public async Task RefusedHandshakeKeepsTheDumpQueued() {
			// The server's key differs from the client's, so the handshake is refused, nothing is
			// stored, and the zip stays listed under [F].
			await using var server = NewServer("another key");
			await server.StartAsync();
			string zip = Path.Combine(m_dir, "crash.zip"), queue = Path.Combine(m_dir, "mdqueue.ini");
			File.WriteAllBytes(zip, new byte[] { 1 });

			var status = await Upload(new DumpUploader { MinidumpAuthEndpoint = server.AuthUrl }, zip, queue);

			Assert.Equal(DumpUploader.ReturnStatus.AnUploadFailed, status);
			Assert.False(Directory.Exists(server.StoreFolder));
			Assert.True(File.Exists(zip));
			Assert.Equal(new[] { "[D]", "[F]", zip }, File.ReadAllLines(queue));
		}

		[Fact]
		public async Task UnreachableUploadServiceReportsAFailedUploadAndKeepsTheDumpQueued() {
			// a port nothing listens on
			var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			// Binding to port 0 lets the OS pick a free port, which is released again so that the
			// upload goes to a closed port.
			probe.Start();
			int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			string zip = Path.Combine(m_dir, "crash.zip"), queue = Path.Combine(m_dir, "mdqueue.ini");
			File.WriteAllBytes(zip, new byte[] { 1 });

			var status = await Upload(new DumpUploader { MinidumpAuthEndpoint = $"http://127.0.0.1:{port}/auth" }, zip, queue);

			Assert.Equal(DumpUploader.ReturnStatus.AnUploadFailed, status);
			Assert.True(File.Exists(zip));
			Assert.Equal(new[] { "[D]", "[F]", zip }, File.ReadAllLines(queue));
		}

		[Fact]
		public async Task UploadCapStopsTheRunBeforeAnyUpload() {
			await using var server = NewServer();
			await server.StartAsync();
			string zip = Path.Combine(m_dir, "crash.zip"), queue = Path.Combine(m_dir, "mdqueue.ini");
			File.WriteAllBytes(zip, new byte[] { 1 });
			// The queue already holds a stamp from now under [D], so with MaxAttemptsPerTimespan
			// of 1 the run stops with ErrorUnknown, and the zip stays queued.
			File.WriteAllLines(queue, new[] { "[D]", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"), "[F]" });

			var status = await Upload(new DumpUploader { MinidumpAuthEndpoint = server.AuthUrl, MaxAttemptsPerTimespan = 1 }, zip, queue);

			Assert.Equal(DumpUploader.ReturnStatus.ErrorUnknown, status);
			Assert.False(Directory.Exists(server.StoreFolder));
			Assert.Contains(zip, File.ReadAllLines(queue));
		}
	}
}
