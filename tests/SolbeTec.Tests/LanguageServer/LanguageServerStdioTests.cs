using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Xunit;

namespace SolbeTec.Tests.GmlServer
{
    /// <summary>
    /// Runs the language server's Main in a child process and talks LSP to it over stdio.
    /// </summary>
    public class LanguageServerStdioTests
    {
        [Fact]
        public void AnswersInitializeAndShutsDownOnExit()
        {
            // The server runs from its own build output, beside its own dependencies.
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "SolbeTec.sln"))) root = root.Parent;
            var config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            var dll = Path.Combine(root.FullName, "037_GameMakerLanguageServer", "bin", config, "net10.0", "GameMakerLanguageServer.dll");
            var info = new ProcessStartInfo("dotnet", $"\"{dll}\"") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using var proc = Process.Start(info);
            try
            {
                Send(proc, "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"processId\":null,\"rootUri\":null,\"capabilities\":{}}}");
                using var init = Receive(proc);
                Assert.Equal(1, init.RootElement.GetProperty("id").GetInt32());
                Assert.Equal("GameMakerLanguageServer", init.RootElement.GetProperty("result").GetProperty("serverInfo").GetProperty("name").GetString());

                Send(proc, "{\"jsonrpc\":\"2.0\",\"method\":\"initialized\",\"params\":{}}");
                Send(proc, "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"shutdown\"}");
                using var shutdown = Receive(proc);
                Assert.Equal(2, shutdown.RootElement.GetProperty("id").GetInt32());

                Send(proc, "{\"jsonrpc\":\"2.0\",\"method\":\"exit\"}");
                Assert.True(proc.WaitForExit(20000));
                Assert.Equal(0, proc.ExitCode);
            }
            finally
            {
                if (!proc.HasExited) proc.Kill();
            }
        }

        private static void Send(Process proc, string json)
        {
            var body = Encoding.UTF8.GetBytes(json);
            var stdin = proc.StandardInput.BaseStream;
            var header = Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n");
            stdin.Write(header, 0, header.Length);
            stdin.Write(body, 0, body.Length);
            stdin.Flush();
        }

        private static JsonDocument Receive(Process proc)
        {
            var stdout = proc.StandardOutput.BaseStream;
            var header = new StringBuilder();
            while (!header.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stdout.ReadByte();
                Assert.NotEqual(-1, b);
                header.Append((char)b);
            }
            int length = 0;
            foreach (var line in header.ToString().Split("\r\n"))
            {
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(line.Substring(15).Trim());
            }
            var body = new byte[length];
            for (int read = 0; read < length;)
                read += stdout.Read(body, read, length - read);
            return JsonDocument.Parse(body);
        }
    }
}
