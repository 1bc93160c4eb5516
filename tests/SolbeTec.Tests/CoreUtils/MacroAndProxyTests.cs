/*
 * Exercises the process-wide macro table and the network proxy settings kept beside it. Each test
 * first calls SetUpSystemDirectory, which points the system_directory macro at a new temporary
 * folder, so NetworkProxy reads and writes its proxy_settings.json there. Tests in the
 * CoreUtilsMacros collection run one at a time because each of them replaces that shared table.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using GMSProxy;
using SolbeTec.Core.Utils;
using Xunit;

namespace SolbeTec.Tests.CoreUtils
{
	/// <summary>
	/// Tests that use the process-wide macro table run one at a time.
	/// </summary>
	[CollectionDefinition("CoreUtilsMacros", DisableParallelization = true)]
	public class CoreUtilsMacrosCollection
	{
	}

	[Collection("CoreUtilsMacros")]
	public class MacroAndProxyTests
	{
		/// <summary>
		/// Returns the new folder, which callers use to find the files the code under test writes
		/// there.
		/// </summary>
		internal static string SetUpSystemDirectory()
		{
			string dir = Path.Combine(Path.GetTempPath(), "coreutils-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			MacroExpansion.Initialise();
			MacroExpansion.Add("system_directory", dir);
			return dir;
		}

		[Fact]
		public void MacrosExpandNestedNamesFunctionsAndUnknownNames()
		{
			SetUpSystemDirectory();
			// skin refers to skin_name before skin_name is added, so the asserts show that names
			// are resolved when Expand runs, not when Add stores them.
			MacroExpansion.Add("skin", "${system_directory}/Skins/${skin_name}");
			MacroExpansion.Add("skin_name", "Dark");
			MacroExpansion.Add("platform", "linux");

			Assert.Equal(MacroExpansion.Expand("${system_directory}") + "/Skins/Dark/a.png", MacroExpansion.Expand("${skin}/a.png"));
			Assert.Equal("yes", MacroExpansion.Expand("${ifeq(\"${platform}\",linux,yes,no)}"));
			// switch picks by a zero-based index, so 1 selects the second choice, b.
			Assert.Equal("b", MacroExpansion.Expand("${switch(1,a,b)}"));
			// An unknown name comes back bare, without its ${ } wrapper.
			Assert.Equal("undefined_thing", MacroExpansion.Expand("${undefined_thing}"));
			// Collapse works the other way, turning a macro's value back into its reference.
			Assert.Equal("${skin_name}", MacroExpansion.Collapse("skin_name", "Dark"));
		}

		[Fact]
		public void EnvironmentMacroConsumesItsClosingBrace()
		{
			SetUpSystemDirectory();
			Environment.SetEnvironmentVariable("SOLBETEC_TEST_ENV_MACRO", "fromenv");
			// The %NAME% form reads an environment variable, and the trailing /a.png shows that
			// the closing brace is consumed rather than left in the result.
			Assert.Equal("fromenv/a.png", MacroExpansion.Expand("${%SOLBETEC_TEST_ENV_MACRO%}/a.png"));
		}

		[Fact]
		public void ProxySettingsSaveLoadAndCarryARequest()
		{
			string dir = SetUpSystemDirectory();
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			string seenRequestLine = null;
			Task server = Task.Run(async () =>
			{
				using TcpClient client = await listener.AcceptTcpClientAsync();
				using NetworkStream stream = client.GetStream();
				var reader = new StreamReader(stream, Encoding.ASCII);
				seenRequestLine = await reader.ReadLineAsync();
				while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
				// Content-Length 7 is the length of the body "proxied".
				byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 7\r\nConnection: close\r\n\r\nproxied");
				await stream.WriteAsync(reply);
			});

			var first = new NetworkProxy();
			// Constructing the first proxy is enough to create the settings file.
			Assert.True(File.Exists(Path.Combine(dir, "proxy_settings.json")));
			first.proxy_text = $"http://127.0.0.1:{port}/";
			first.username = "someone";
			first.password = "pa55word";
			first.bypass = new[] { "local.test", "other.test" };
			first.SaveProxySettings();
			// The saved file must not hold the password as plain text, yet a new proxy still reads
			// it back below.
			Assert.DoesNotContain("pa55word", File.ReadAllText(Path.Combine(dir, "proxy_settings.json")));

			var proxy = new NetworkProxy();
			Assert.Equal("someone", proxy.username);
			Assert.Equal("pa55word", proxy.password);
			Assert.Equal(new Uri($"http://127.0.0.1:{port}/"), proxy.GetProxy(new Uri("http://example.test/")));
			Assert.True(proxy.IsBypassed(new Uri("http://other.test/page")));
			Assert.False(proxy.IsBypassed(new Uri("http://example.test/page")));

			using var http = new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = true });
			string body = http.GetStringAsync("http://example.test/page").Result;
			server.Wait(5000);
			listener.Stop();

			Assert.Equal("proxied", body);
			// Sent through a proxy, the request line carries the absolute target URI, which shows
			// that the request went via the local server.
			Assert.StartsWith("GET http://example.test/page", seenRequestLine);
		}

		[Fact]
		public void BrokenProxyFileDropsEverySetting()
		{
			string dir = SetUpSystemDirectory();
			// A password the loader cannot decode makes it discard every field, the proxy address
			// as well.
			string broken = "{ \"proxy\" : \"http://127.0.0.1:1/\", \"password\" : \"not base64!\" }";
			File.WriteAllText(Path.Combine(dir, "proxy_settings.json"), broken);

			var proxy = new NetworkProxy();

			Assert.Null(proxy.username);
			Assert.Null(proxy.password);
			Assert.Null(proxy.proxy_text);
			// the user's file is left as it was, not overwritten with the emptied fields
			Assert.Equal(broken, File.ReadAllText(Path.Combine(dir, "proxy_settings.json")));
		}

		[Fact]
		public void ProxyUserNameWithABackslashIsSavedAndLoadedBack()
		{
			SetUpSystemDirectory();
			var first = new NetworkProxy();
			first.proxy_text = "http://127.0.0.1:3128/";
			// The backslash has to survive the file's escaping on both save and load.
			first.username = "CORP\\someone";
			first.password = "pa55word";
			first.SaveProxySettings();

			var proxy = new NetworkProxy();
			Assert.Equal("CORP\\someone", proxy.username);
			Assert.Equal("pa55word", proxy.password);
			Assert.Equal("http://127.0.0.1:3128/", proxy.proxy_text);
		}
	}
}
