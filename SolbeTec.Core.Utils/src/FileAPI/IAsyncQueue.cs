using System;
using System.Collections.Generic;

namespace SolbeTec.FileAPI
{
    /// <summary>
    /// A Request Queue designed for async file operations.
    /// 
    /// Callers should issue new requests with a priority level depending on user requirements.
    /// </summary>
    public interface IAsyncQueue:IDisposable
    {
        /// <summary>
        /// Clear empties pending requests.
        /// </summary>
        void Clear();
        void QueueRequest(IAsyncRequest _request);

        /// <summary>
        /// Called by the outer visible thread to dispatch results from the completed queue.
        /// </summary>
        bool DispatchCompletedRequests(int _amount = -1);

        /// <summary>
        /// check for existing request and bump to front if not executing
        /// </summary>
        bool PrioritiseRequest(IAsyncRequest _request);
    }
}
