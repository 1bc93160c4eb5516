/*
 * Wraps another stream so the language server's protocol traffic can be traced. Every member
 * forwards to the inner stream, and Read and Write also decode their bytes as UTF-8 and log them,
 * with "<<" marking incoming data and ">>" marking outgoing data.
 */
using System.Text;
using Microsoft.Extensions.Logging;

namespace GameMakerLanguageServer {
    /// <summary>
    /// Passes a protocol stream through unchanged and writes every block read or written to the
    /// trace log (standard error), for following the LSP conversation.
    /// </summary>
    public sealed class DebugStream : Stream {
        private readonly Stream m_inner;

        public DebugStream(Stream inner) {
            m_inner = inner;
        }

        public override bool CanRead => m_inner.CanRead;
        public override bool CanSeek => m_inner.CanSeek;
        public override bool CanWrite => m_inner.CanWrite;
        public override long Length => m_inner.Length;
        public override long Position { get => m_inner.Position; set => m_inner.Position = value; }

        public override int Read(byte[] buffer, int offset, int count) {
            // Only the bytes actually returned are decoded, so a read that returns 10 bytes of a
            // requested 4096 logs just those 10, and a read of 0 at end of stream logs the bare
            // prefix.
            int read = m_inner.Read(buffer, offset, count);
            DebugLsp.WriteLine(LogLevel.Trace, "<< " + Encoding.UTF8.GetString(buffer, offset, read));
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count) {
            // The data is logged before it is forwarded, so the text appears in the trace even
            // when the inner write throws.
            DebugLsp.WriteLine(LogLevel.Trace, ">> " + Encoding.UTF8.GetString(buffer, offset, count));
            m_inner.Write(buffer, offset, count);
        }

        public override void Flush() => m_inner.Flush();
        public override long Seek(long offset, SeekOrigin origin) => m_inner.Seek(offset, origin);
        public override void SetLength(long value) => m_inner.SetLength(value);
    }
}
