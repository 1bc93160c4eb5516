/*
 * Starts the GameMakerLanguageServer build as a child dotnet process and speaks LSP to it over
 * redirected stdin and stdout, with each message framed by a Content-Length header. WriteProject
 * puts a two-script project, its options and a one-function runtime spec in a temp folder. The
 * tests open that project through initialize and check the server's answers. Client matches
 * replies to request ids, answers the server's own requests with a null result, and keeps
 * publishDiagnostics notifications for WaitForDiagnostics. Every test kills the process in finally
 * if it has not exited.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Threading;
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
            // The build configuration is the name of the folder above the target-framework folder,
            // for example "Debug" for a base directory ending in bin/Debug/net10.0. The server's
            // DLL is taken from that same configuration under the solution root found above.
            var config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            var dll = Path.Combine(root.FullName, "GameMakerLanguageServer", "bin", config, "net10.0", "GameMakerLanguageServer.dll");
            // Redirecting all three streams requires UseShellExecute to be false.
            var info = new ProcessStartInfo("dotnet", $"\"{dll}\"") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using var proc = Process.Start(info);
            try
            {
                Send(proc, "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"processId\":null,\"rootUri\":null,\"capabilities\":{}}}");
                // This read takes the first framed message and expects it to be the initialize
                // reply with id 1.
                using var init = Receive(proc);
                Assert.Equal(1, init.RootElement.GetProperty("id").GetInt32());
                Assert.Equal("GameMakerLanguageServer", init.RootElement.GetProperty("result").GetProperty("serverInfo").GetProperty("name").GetString());

                // initialized is a notification without an id and gets no reply, so the next
                // message read is the shutdown reply.
                Send(proc, "{\"jsonrpc\":\"2.0\",\"method\":\"initialized\",\"params\":{}}");
                Send(proc, "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"shutdown\"}");
                using var shutdown = Receive(proc);
                Assert.Equal(2, shutdown.RootElement.GetProperty("id").GetInt32());

                Send(proc, "{\"jsonrpc\":\"2.0\",\"method\":\"exit\"}");
                // After shutdown, exit must end the process within 20 seconds with code 0.
                Assert.True(proc.WaitForExit(20000));
                Assert.Equal(0, proc.ExitCode);
            }
            finally
            {
                // A process left running after a failed assertion is killed here.
                if (!proc.HasExited) proc.Kill();
            }
        }

        /// <summary>
        /// Name and path are inserted as written, without JSON escaping.
        /// </summary>
        private static string Link(string name, string path) => $"{{ \"name\": \"{name}\", \"path\": \"{path}\" }}";

        /// <summary>
        /// A project folder with two scripts (scr_util declares a function in a #region; scr_main calls it and ends
        /// with a break outside any loop, GM1000), its main options and a runtime folder holding a one-function spec.
        /// </summary>
        private static string WriteProject()
        {
            string dir = Path.Combine(Path.GetTempPath(), "solbetec-lsp-" + Guid.NewGuid().ToString("N"));
            void Write(string rel, string text)
            {
                // Each file's folder is created first, so nested paths such as scripts/scr_main
                // need no separate setup.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, rel)));
                File.WriteAllText(Path.Combine(dir, rel), text);
            }
            // The project lists scr_util at order 0 and scr_main at order 1, each by the path of
            // its .yy file.
            Write("Game.yyp", $@"{{ ""resourceType"": ""GMProject"", ""resourceVersion"": ""1.6"", ""name"": ""Game"",
  ""resources"": [ {{ ""id"": {Link("scr_util", "scripts/scr_util/scr_util.yy")}, ""order"": 0 }}, {{ ""id"": {Link("scr_main", "scripts/scr_main/scr_main.yy")}, ""order"": 1 }} ],
  ""Options"": [], ""isEcma"": false, ""configs"": {{ ""name"": ""Default"", ""children"": [] }}, ""RoomOrderNodes"": [],
  ""Folders"": [], ""AudioGroups"": [], ""TextureGroups"": [], ""IncludedFiles"": [], ""MetaData"": {{ ""IDEVersion"": ""1.0"" }} }}");
            foreach (string name in new[] { "scr_util", "scr_main" })
                Write($"scripts/{name}/{name}.yy", $@"{{ ""resourceType"": ""GMScript"", ""resourceVersion"": ""1.0"", ""name"": ""{name}"", ""isDnD"": false, ""isCompatibility"": false, ""parent"": {Link("Game", "Game.yyp")} }}");
            Write("scripts/scr_util/scr_util.gml", "#region helpers\nfunction util_double(_value)\n{\n\treturn _value * 2;\n}\n#endregion\n");
            Write("scripts/scr_main/scr_main.gml", "function main_run()\n{\n\tvar _total = util_double(3);\n\t_total = _total + 1;\n\tshow_debug_message(_total);\n}\nbreak;\n");
            Write("options/main/options_main.yy", @"{ ""resourceType"": ""GMMainOptions"", ""resourceVersion"": ""1.4"", ""name"": ""Main"", ""option_copy_on_write_enabled"": false }");
            Write("runtime/GmlSpec.xml", @"<?xml version=""1.0"" encoding=""utf-8""?>
<GameMakerLanguageSpec>
  <Functions>
    <Function Name=""show_debug_message"" ReturnType=""Undefined"">
      <Description>Writes a message to the output log.</Description>
      <Parameter Name=""str"" Type=""Any"">The value to write.</Parameter>
    </Function>
  </Functions>
  <Variables /><Constants /><Structures /><Enumerations />
</GameMakerLanguageSpec>");
            return dir;
        }

        /// <summary>
        /// One server start over a written project: every language request the server answers, in the order a
        /// client would make them.
        /// </summary>
        [Fact]
        public void AnswersTheLanguageRequestsOfAProject()
        {
            string dir = WriteProject();
            using var proc = StartServer();
            try
            {
                var client = new Client(proc);
                string main = new Uri(Path.Combine(dir, "scripts/scr_main/scr_main.gml")).ToString();
                string util = new Uri(Path.Combine(dir, "scripts/scr_util/scr_util.gml")).ToString();
                string Doc(string uri) => $"\"textDocument\":{{\"uri\":\"{uri}\"}}";
                string At(string uri, int line, int character) => $"{Doc(uri)},\"position\":{{\"line\":{line},\"character\":{character}}}";

                // Serializing with System.Text.Json escapes the runtime path inside the JSON;
                // Feather is turned on here.
                string options = JsonSerializer.Serialize(new { RuntimeDirectory = Path.Combine(dir, "runtime"), RuntimeVersion = "1.0.0.0", Feather = new { Enabled = true } });
                // workDoneProgress lets the server send progress requests, which Client.Next
                // answers. The tokenTypes list makes type index 0 "function" and index 1
                // "variable" in the semantic tokens checked below.
                client.Request("initialize", $"\"processId\":null,\"rootUri\":null,\"workspaceFolders\":[{{\"uri\":\"{new Uri(dir)}\",\"name\":\"Game\"}}],\"initializationOptions\":{options}," +
                    "\"capabilities\":{\"window\":{\"workDoneProgress\":true},\"workspace\":{\"executeCommand\":{}},\"textDocument\":{\"semanticTokens\":{\"requests\":{\"full\":true},\"tokenTypes\":[\"function\",\"variable\"],\"tokenModifiers\":[],\"formats\":[\"relative\"]}}}");
                client.Notify("initialized", "");

                // the fault's diagnostic, for the script's own file
                var fault = client.WaitForDiagnostics(main, d => d.GetArrayLength() > 0);
                Assert.Equal("GM1000", fault[0].GetProperty("code").GetString());
                Assert.Equal(6, fault[0].GetProperty("range").GetProperty("start").GetProperty("line").GetInt32());

                // completion after the prefix "util_d" offers the other script's function
                var completion = client.Request("textDocument/completion", At(main, 2, 20));
                Assert.Contains(completion.EnumerateArray(), x => x.GetProperty("label").GetString() == "util_double");

                // hover on a built-in shows its spec entry
                var hover = client.Request("textDocument/hover", At(main, 4, 5));
                Assert.Contains("Writes a message to the output log.", hover.GetProperty("contents").GetProperty("value").GetString());

                // definition of the user function: its name in the other script
                var definition = client.Request("textDocument/definition", At(main, 2, 16))[0];
                Assert.Equal(util, definition.GetProperty("targetUri").GetString());
                Assert.Equal(1, definition.GetProperty("targetRange").GetProperty("start").GetProperty("line").GetInt32());
                Assert.Equal(9, definition.GetProperty("targetRange").GetProperty("start").GetProperty("character").GetInt32());

                // rename of a local: every use
                var rename = client.Request("textDocument/rename", At(main, 3, 2) + ",\"newName\":\"_sum\"");
                string renamed = rename.GetProperty("documentChanges")[0].GetProperty("edits")[0].GetProperty("newText").GetString();
                Assert.Contains("var _sum = util_double(3);\n\t_sum = _sum + 1;\n\tshow_debug_message(_sum);", renamed);
                Assert.DoesNotContain("_total", renamed);

                // document symbols list the function
                var symbols = client.Request("textDocument/documentSymbol", Doc(main));
                Assert.Contains(symbols.EnumerateArray(), x => x.GetProperty("name").GetString() == "main_run");

                // folding of an open document gives its #region
                client.Notify("textDocument/didOpen", $"\"textDocument\":{{\"uri\":\"{util}\",\"languageId\":\"gml\",\"version\":1,\"text\":{JsonSerializer.Serialize(File.ReadAllText(new Uri(util).LocalPath))}}}");
                // The file is first sent with didOpen, its text escaped into a JSON string by the
                // serializer.
                var folding = client.Request("textDocument/foldingRange", Doc(util));
                Assert.Contains(folding.EnumerateArray(), x => x.GetProperty("kind").GetString() == "region" && x.GetProperty("startLine").GetInt32() == 0 && x.GetProperty("endLine").GetInt32() == 5);

                // semantic tokens: the call of util_double (line 2, column 14, 11 long) is a function
                var tokens = client.Request("textDocument/semanticTokens/full", Doc(main)).GetProperty("data").EnumerateArray().Select(x => x.GetInt32()).ToArray();
                Assert.Equal(new[] { 2, 14, 11, 0 }, tokens.Take(4));

                // a file outside the project is answered empty
                Assert.Equal(JsonValueKind.Null, client.Request("textDocument/hover", At("file:///tmp/elsewhere.gml", 0, 0)).ValueKind);
                // A file outside the workspace gets a null hover and an empty completion array
                // rather than an error, because Request asserts that no error member came back.
                Assert.Equal(0, client.Request("textDocument/completion", At("file:///tmp/elsewhere.gml", 0, 0)).GetArrayLength());

                // the fault's code action and its command mend the file
                var actions = client.Request("textDocument/codeAction", Doc(main) + ",\"range\":{\"start\":{\"line\":6,\"character\":1},\"end\":{\"line\":6,\"character\":1}},\"context\":{\"diagnostics\":[]}");
                var command = actions.EnumerateArray().Select(x => x.GetProperty("command")).First(x => x.GetProperty("arguments")[1].GetInt32() == 6);
                Assert.Equal("ResolveQuickFix", command.GetProperty("command").GetString());
                // After the command runs, diagnostics for scr_main must come back empty, and the
                // file on disk is polled for up to 20 seconds for the "Feather disable once
                // GM1000" line.
                client.Request("workspace/executeCommand", $"\"command\":\"ResolveQuickFix\",\"arguments\":{command.GetProperty("arguments").GetRawText()}");
                client.WaitForDiagnostics(main, d => d.GetArrayLength() == 0);
                Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(new Uri(main).LocalPath).Contains("// Feather disable once GM1000"), 20000));

                // The shutdown request is answered before exit is sent, so the process can end on
                // its own within 20 seconds.
                client.Request("shutdown", "");
                client.Notify("exit", "");
                Assert.True(proc.WaitForExit(20000));
            }
            finally
            {
                if (!proc.HasExited) proc.Kill();
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        // A client that sends no initializationOptions (they are optional) gets the default Feather settings:
        // the hover of a user function reads them.
        [Fact]
        public void AHoverAnswersAfterAnInitializeWithoutOptions()
        {
            string dir = WriteProject();
            using var proc = StartServer();
            try
            {
                var client = new Client(proc);
                string main = new Uri(Path.Combine(dir, "scripts/scr_main/scr_main.gml")).ToString();
                // The initialize carries no initializationOptions and empty capabilities, yet the
                // server still loads the workspace folder and publishes the GM1000 diagnostic.
                client.Request("initialize", $"\"processId\":null,\"rootUri\":null,\"workspaceFolders\":[{{\"uri\":\"{new Uri(dir)}\",\"name\":\"Game\"}}],\"capabilities\":{{}}");
                client.Notify("initialized", "");
                client.WaitForDiagnostics(main, d => d.GetArrayLength() > 0);

                var hover = client.Request("textDocument/hover", $"\"textDocument\":{{\"uri\":\"{main}\"}},\"position\":{{\"line\":2,\"character\":16}}");
                Assert.Contains("util_double", hover.GetProperty("contents").GetProperty("value").GetString());
            }
            finally
            {
                if (!proc.HasExited) proc.Kill();
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// The client removes a workspace folder that holds no project; the project of the other folder stays loaded.
        /// </summary>
        [Fact]
        public void RemovingAnotherWorkspaceFolder_KeepsTheProjectLoaded()
        {
            string dir = WriteProject();
            // Only a URI is built for this folder and nothing is created there, so it holds no
            // project.
            string other = new Uri(Path.Combine(Path.GetTempPath(), "solbetec-lsp-other-" + Guid.NewGuid().ToString("N"))).ToString();
            using var proc = StartServer();
            try
            {
                var client = new Client(proc);
                string main = new Uri(Path.Combine(dir, "scripts/scr_main/scr_main.gml")).ToString();
                string options = JsonSerializer.Serialize(new { RuntimeDirectory = Path.Combine(dir, "runtime"), RuntimeVersion = "1.0.0.0", Feather = new { Enabled = true } });
                // Two workspace folders are sent, and the client declares workspaceFolders support
                // in its capabilities.
                client.Request("initialize", $"\"processId\":null,\"rootUri\":null,\"workspaceFolders\":[{{\"uri\":\"{new Uri(dir)}\",\"name\":\"Game\"}},{{\"uri\":\"{other}\",\"name\":\"Other\"}}]," +
                    $"\"initializationOptions\":{options},\"capabilities\":{{\"workspace\":{{\"workspaceFolders\":true}}}}");
                client.Notify("initialized", "");
                client.WaitForDiagnostics(main, d => d.GetArrayLength() > 0);

                // Removing Other must leave Game's project loaded, so symbols for scr_main still
                // list main_run.
                client.Notify("workspace/didChangeWorkspaceFolders", $"\"event\":{{\"added\":[],\"removed\":[{{\"uri\":\"{other}\",\"name\":\"Other\"}}]}}");

                var symbols = client.Request("textDocument/documentSymbol", $"\"textDocument\":{{\"uri\":\"{main}\"}}");
                Assert.Contains(symbols.EnumerateArray(), x => x.GetProperty("name").GetString() == "main_run");

                client.Request("shutdown", "");
                client.Notify("exit", "");
                Assert.True(proc.WaitForExit(20000));
            }
            finally
            {
                if (!proc.HasExited) proc.Kill();
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        private static Process StartServer()
        {
            // The server runs from its own build output, beside its own dependencies.
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "SolbeTec.sln"))) root = root.Parent;
            // Same lookup as in the first test: the solution root comes from walking up, and the
            // configuration from the name of the output folder's parent.
            var config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            var dll = Path.Combine(root.FullName, "GameMakerLanguageServer", "bin", config, "net10.0", "GameMakerLanguageServer.dll");
            var info = new ProcessStartInfo("dotnet", $"\"{dll}\"") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            var proc = Process.Start(info);
            // The stderr pipe is read continuously and discarded, so server logging cannot fill it
            // and stall the process.
            proc.ErrorDataReceived += (_, _) => { };
            proc.BeginErrorReadLine();
            return proc;
        }

        /// <summary>
        /// Requests and notifications over the server's stdio; the server's own requests (work-done progress) are
        /// answered, and the diagnostics it publishes are kept by document.
        /// </summary>
        private sealed class Client
        {
            private readonly Process proc;
            /// <summary>
            /// Holds the params of each publishDiagnostics in arrival order until
            /// WaitForDiagnostics consumes them.
            /// </summary>
            private readonly System.Collections.Generic.List<JsonElement> diagnostics = new();
            private int nextId = 100;

            public Client(Process proc) => this.proc = proc;

            /// <summary>
            /// members is pasted inside the braces of params, so it must be JSON object members
            /// without the outer braces; an empty string gives {}.
            /// </summary>
            public void Notify(string method, string members) => Send(proc, $"{{\"jsonrpc\":\"2.0\",\"method\":\"{method}\",\"params\":{{{members}}}}}");

            /// <param name="members">The members of the request's parameters.</param>
            public JsonElement Request(string method, string members)
            {
                // Ids count up from 100, one per request. While waiting, every message goes
                // through Next, so server requests get answered and diagnostics are kept. The
                // reply is the message with no method and a numeric id equal to this one; replies
                // to other ids are dropped.
                int id = nextId++;
                Send(proc, $"{{\"jsonrpc\":\"2.0\",\"id\":{id},\"method\":\"{method}\",\"params\":{{{members}}}}}");
                for (;;)
                {
                    var message = Next();
                    if (!message.TryGetProperty("method", out _) && message.TryGetProperty("id", out var got) && got.ValueKind == JsonValueKind.Number && got.GetInt32() == id)
                    {
                        // An error reply fails the assertion with the method name and the error
                        // text; otherwise the result member is returned, and it may be JSON null.
                        Assert.False(message.TryGetProperty("error", out var error), method + ": " + error);
                        return message.GetProperty("result");
                    }
                }
            }

            public JsonElement WaitForDiagnostics(string uri, Func<JsonElement, bool> match)
            {
                // seen counts the buffered publications already checked. When none matches, Next
                // reads one more message and the scan resumes at seen, so no entry is checked
                // twice.
                for (int seen = 0; ; Next())
                {
                    for (; seen < diagnostics.Count; seen++)
                        if (diagnostics[seen].GetProperty("uri").GetString() == uri && match(diagnostics[seen].GetProperty("diagnostics")))
                        {
                            // what was published up to here is used up
                            var found = diagnostics[seen].GetProperty("diagnostics");
                            // On a match, that entry and every earlier one are removed. For
                            // example, with [util, empty main, main with GM1000] buffered and a
                            // wait for a non-empty main, index 2 matches and all three entries go.
                            diagnostics.RemoveRange(0, seen + 1);
                            return found;
                        }
                }
            }

            private JsonElement Next()
            {
                // The read waits up to 90 seconds, and Clone lets the element outlive its
                // JsonDocument.
                var message = ReceiveWithin(proc, TimeSpan.FromSeconds(90)).RootElement.Clone();
                if (message.TryGetProperty("method", out var method))
                {
                    // A message with both a method and an id is a request from the server and gets
                    // a null result under the same id. publishDiagnostics notifications are
                    // buffered and other notifications are dropped. Every message is still
                    // returned, so Request can check it for its reply.
                    if (message.TryGetProperty("id", out var id))
                        Send(proc, $"{{\"jsonrpc\":\"2.0\",\"id\":{id.GetRawText()},\"result\":null}}");
                    else if (method.GetString() == "textDocument/publishDiagnostics")
                        diagnostics.Add(message.GetProperty("params"));
                }
                return message;
            }
        }

        private static JsonDocument ReceiveWithin(Process proc, TimeSpan timeout)
        {
            // Receive blocks on the stream with no timeout of its own, so it runs on a task and
            // the wait gives up after the timeout with a failed assertion; the task itself keeps
            // reading in the background.
            var read = System.Threading.Tasks.Task.Run(() => Receive(proc));
            Assert.True(read.Wait(timeout), "the server did not answer");
            return read.Result;
        }

        private static void Send(Process proc, string json)
        {
            // Content-Length counts the UTF-8 bytes of the body, not its characters; the header is
            // plain ASCII and ends with a blank line.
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
            // Header bytes are read one at a time up to the blank line, so no body byte is
            // consumed early. A value of -1 means the server closed its output, and that fails the
            // assertion.
            while (!header.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stdout.ReadByte();
                Assert.NotEqual(-1, b);
                header.Append((char)b);
            }
            int length = 0;
            foreach (var line in header.ToString().Split("\r\n"))
            {
                // The header name is matched ignoring case, and 15 is the length of
                // "Content-Length:", so the rest of the line is the number. Other headers are
                // skipped.
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(line.Substring(15).Trim());
            }
            var body = new byte[length];
            // Stream.Read can return fewer bytes than asked for, so reading repeats until all
            // length bytes are in.
            for (int read = 0; read < length;)
                read += stdout.Read(body, read, length - read);
            return JsonDocument.Parse(body);
        }
    }
}
