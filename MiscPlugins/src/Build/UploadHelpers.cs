using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins.Build;
using SolbeTec.Resources;

// The helpers the package upload (PackageProgram, UploadGameStrategy) calls, written from their
// callers. Every upload goes to the server the account macros name, which here is the refusing
// account stand-in on 127.0.0.1.
namespace SolbeTec.Plugins.MiscPlugins.Build
{
    /// <summary>
    /// Checks a built package before it is uploaded: an empty or missing file is not uploaded.
    /// </summary>
    class GameSizeAnalyzer
    {
        private readonly IOperaAuthorizedModule m_owner;

        public GameSizeAnalyzer(IOperaAuthorizedModule _owner)
        {
            m_owner = _owner;
        }

        public Task<bool> UploadingIsAllowedFor(string _filename, bool _isGame)
        {
            long size = File.Exists(_filename) ? new FileInfo(_filename).Length : 0;
            if (size == 0)
            {
                m_owner?.Output("Package {0} is empty; nothing is uploaded.", _filename);
            }
            return Task.FromResult(size > 0);
        }
    }

    /// <summary>
    /// A 409 (Conflict) answer to an upload says the project's id is already taken by another
    /// game: the project gets a new game id, so the next upload goes in as a new game.
    /// </summary>
    class ProjectGuidTakenRequestHandler : IRequestHandlerStrategy
    {
        public bool TryHandle(HttpStatusCode statusCode, string content)
        {
            if (statusCode != HttpStatusCode.Conflict)
                return false;
            GMMainOptions options = Common.GetPlatformOptions<GMMainOptions>();
            if (options == null)
                return false;
            options.option_gameguid = Guid.NewGuid().ToString();
            Log.WriteLine(eLog.Critical, "Project id taken on the server; a new game id was given to the project");
            return true;
        }
    }

    /// <summary>
    /// Reads the error code out of a failed upload's JSON answer ("errorCode" or "code", at the
    /// top or in the first entry of "errors"); null when it has none.
    /// </summary>
    static class GXErrorHelper
    {
        public static string ExtractErrorCode(string _content)
        {
            try
            {
                JToken root = JToken.Parse(_content ?? "");
                JToken errors = root["errors"];
                JToken entry = errors is JArray array ? array.FirstOrDefault() : root;
                return (entry?["errorCode"] ?? entry?["code"])?.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Uploads the package as a stream, moving the progress bar as it is read; a read that fails
    /// calls the interrupted callback.
    /// </summary>
    class ProgressableStreamContentFactory : IContentFactory
    {
        private readonly ProgressBar m_progressBar;

        public ProgressableStreamContentFactory(ProgressBar _progressBar)
        {
            m_progressBar = _progressBar;
        }

        public HttpContent CreateContent(MemoryStream ms, byte[] contentBytes, Action onContentReadingInterrupted)
        {
            return new StreamContent(new ProgressStream(ms, m_progressBar, onContentReadingInterrupted));
        }

        private class ProgressStream : Stream
        {
            private readonly Stream m_inner;
            private readonly ProgressBar m_bar;
            private readonly Action m_onInterrupted;

            public ProgressStream(Stream _inner, ProgressBar _bar, Action _onInterrupted)
            {
                m_inner = _inner;
                m_bar = _bar;
                m_onInterrupted = _onInterrupted;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                try
                {
                    int read = m_inner.Read(buffer, offset, count);
                    if (m_bar != null && m_inner.Length > 0)
                        m_bar.ProgressValue = (float)m_inner.Position / m_inner.Length;
                    return read;
                }
                catch (Exception)
                {
                    m_onInterrupted?.Invoke();
                    throw;
                }
            }

            public override bool CanRead => true;
            public override bool CanSeek => m_inner.CanSeek;
            public override bool CanWrite => false;
            public override long Length => m_inner.Length;
            public override long Position { get => m_inner.Position; set => m_inner.Position = value; }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => m_inner.Seek(offset, origin);
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Uploads the package's bytes at once (the retry when streaming failed).
    /// </summary>
    class ByteArrayContentFactory : IContentFactory
    {
        public HttpContent CreateContent(MemoryStream ms, byte[] contentBytes, Action onContentReadingInterrupted)
        {
            return new ByteArrayContent(contentBytes ?? ms.ToArray());
        }
    }
}
