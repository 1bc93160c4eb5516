using System.Diagnostics;
using System.IO.Pipelines;
using Nerdbank.Streams;

#pragma warning disable CA2211

namespace GameMakerLanguageServer {
    public static class Program {
        public static async Task Main(string[] args) {
            // Used for debugging. Launch argument "--wait-debugger" will stall here until debugger is attached.
            if (args.Any(x => x == "--wait-debugger")) {
                Stopwatch sw = Stopwatch.StartNew();
                // The wait gives up after ten seconds, so a launch without a debugger still starts
                // instead of stalling forever.
                while (!Debugger.IsAttached && sw.ElapsedMilliseconds < 10000) {
                    Thread.Sleep(1);
                }
            }

            // This is here so when code editor gets killed wouldn't be hanging around as an orphan process.
            Utility.ParentProcessMonitor.Initialize();

            // Both streams are wrapped for tracing only when the debug log level is Trace;
            // otherwise the raw console streams are used.
            Stream inputStream = DebugLsp.WrapStream(Console.OpenStandardInput());
            PipeReader input = inputStream.UsePipeReader();

            Stream outputStream = DebugLsp.WrapStream(Console.OpenStandardOutput());
            PipeWriter output = outputStream.UsePipeWriter();

            // This is required to keep the language server from sending warning messages to the console.
            // This is apparently not vestigial, without this line we get random ":" characters and closing brackets printed everywhere.
            Console.SetOut(TextWriter.Null);

            GmlLanguageServer server = new(input, output);
            // Main returns, and the process exits, only once the server finishes.
            await server.WaitForExitAsync();
        }
    }
}
