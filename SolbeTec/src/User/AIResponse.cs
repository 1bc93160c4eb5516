/*
 * Tracks one AI query: its text, a buffer that collects the reply bytes, the HTTP status, a
 * processing state and a cancellation token source.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace SolbeTec.User
{
    public class AIResponse
    {
        private static int ms_id;

        private AIResponseState mResponseState;

        public MemoryStream Result { get; private set; }
        /// <summary>
        /// A cancelled response reports Cancelled whatever state was last stored, so later state
        /// updates cannot hide the cancellation.
        /// </summary>
        public AIResponseState State { get { return Cancelled ? AIResponseState.Cancelled : mResponseState; } set { mResponseState = value; } }
        public string Query { get; private set; }

        /// <summary>
        /// Decodes the whole buffer as UTF-8, regardless of the stream position.
        /// </summary>
        public string GetResultString() { return Encoding.UTF8.GetString(Result.ToArray()); }
        public string Answer { get; set; }
        public HttpStatusCode StatusCode { get; internal set; }
        /// <summary>
        /// Each instance takes the next number from a shared counter that starts at 0.
        /// </summary>
        public int id = ms_id++;

        public bool Cancelled { get; private set; }
        internal CancellationTokenSource CTS { get; private set; } = new CancellationTokenSource();

        /// <summary>
        /// The flag is set before the token is cancelled, so code woken by the token already sees
        /// Cancelled.
        /// </summary>
        public void Cancel()
        {
            Cancelled = true;
            CTS.Cancel();
        }

        public AIResponse(string _query)
        {
            Query = _query;
            StatusCode = HttpStatusCode.OK;
            Result = new MemoryStream();
            State = AIResponseState.Initialised;
        }
    }
}
