/*
 * Runs an external language server as a child process. Its redirected standard output is exposed
 * as ClientOut and its standard input as ServerIn. Initialize must run first: it starts the
 * process, and WaitForExitAsync and ForcefulShutdown both act on the process it stores. After a
 * successful start it passes the process to LanguageManager.OnServerInitialized inside a callback
 * given to WindowManager.OnPreProcess.DoOnce, and it kills the server when the host process exits.
 * ConsoleForwardStream can wrap a stream to echo its traffic to the studio console.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;

namespace SolbeTec.TextEditor2
{
    /// <summary>
    /// Allows us to use any LSP language server which implements the workspace/configuration protocol
    /// </summary>
    public sealed class GenericLspServer : ILanguageProvider
    {
        public Stream ClientOut { get; private set; }

        public Stream ServerIn { get; private set; }

        public LspConfig Config { get; }
        
        Process process;

        public GenericLspServer(LspConfig config)
        {
            this.Config = config;
        }
        
        public void Initialize()
        {
            // The argument string always starts with a space: Args "--stdio" gives " --stdio
            // --wait-debugger", and empty Args gives " --wait-debugger".
            string args = "";
            if (!string.IsNullOrWhiteSpace(Config.Args))
            {
                args += " ";
                args += Config.Args;
            }

            args += " --wait-debugger";
            
            // .NET allows redirection only with UseShellExecute false. Standard error isn't
            // redirected, so only stdin and stdout are captured.
            var startInfo = new ProcessStartInfo(
                fileName: Config.Path,
                arguments: args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = false
            };
            process = Process.Start(startInfo);
            
            // A null result or a process that has already exited counts as a failed launch; the
            // message names the configured file types.
            if(process == null || process.HasExited)
                throw new InvalidOperationException("Failed to initialize LSP Server: " + Config.FileTypes);
            
            
            // The raw base streams are used instead of the text reader and writer, so bytes pass
            // through with no text decoding.
            ClientOut = process.StandardOutput.BaseStream;
            ServerIn = process.StandardInput.BaseStream;

            WindowManager.OnPreProcess.DoOnce((c) =>
            {
                
                // The process is handed over in this callback rather than directly inside
                // Initialize.
                LanguageManager.OnServerInitialized.Throw(process);
            });
            
            // Ties the server's lifetime to the host: the child is killed when this process exits.
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                process.Kill();
            };
        }

        public Task WaitForExitAsync()
        {
            // Guards against being called before Initialize has stored a process.
            if (process == null)
            {
                throw new InvalidOperationException();
            }
            
            return process.WaitForExitAsync();
        }

        public void ForcefulShutdown()
        {
            process.Kill();
        }

        /// <summary>
        /// Pass-through stream that logs each read and write as UTF-8 text; flushing, seeking,
        /// length and position go straight to the wrapped stream.
        /// </summary>
        public sealed class ConsoleForwardStream : Stream
        {
            private readonly Stream stream;
            private readonly string prefix;


            public ConsoleForwardStream(Stream stream, string prefix)
            {
                this.stream = stream;
                this.prefix = prefix;
            }

            public override void Flush() => stream.Flush();

            public override int Read(byte[] buffer, int offset, int count)
            {
                var read = stream.Read(buffer, offset, count);
                // Only the bytes actually read are decoded, not the requested count.
                var s = new string(Encoding.UTF8.GetChars(buffer, offset, read));
                var format = prefix + " R :: ";
                // Carriage returns are dropped and each newline is re-emitted with the prefix. So
                // "a\r\nb" read under prefix "lsp" logs "lsp R :: a" and "lsp R :: b" on separate
                // lines.
                StudioConsole.WriteLine(format + s.Replace("\r", "").Replace("\n", "\r\n" + format));
                return read;
            }

            public override long Seek(long offset, SeekOrigin origin) => stream.Seek(offset, origin);

            public override void SetLength(long value) => stream.SetLength(value);

            public override void Write(byte[] buffer, int offset, int count)
            {
                // The data is written through to the wrapped stream before anything is logged.
                stream.Write(buffer, offset, count);
                var s = new string(Encoding.UTF8.GetChars(buffer, offset, count));
                var format = prefix + " W :: ";
                StudioConsole.WriteLine(format + s.Replace("\r", "").Replace("\n", "\r\n" + format));
            }

            public override bool CanRead => stream.CanRead;

            public override bool CanSeek => stream.CanSeek;

            public override bool CanWrite => stream.CanWrite;

            public override long Length => stream.Length;

            public override long Position
            {
                get => stream.Position;
                set => stream.Position = value;
            }
        }
    }
}
