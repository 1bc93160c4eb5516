using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolbeTec.FileAPI
{
    /// <summary>
    /// Runs queued requests, at most the given number at a time, greater priority first; their
    /// results are handed back on the thread that calls DispatchCompletedRequests.
    /// </summary>
    public class AsyncQueue : IAsyncQueue
    {
        private readonly int m_maxConcurrent;
        private readonly object m_lock = new object();
        private readonly List<IAsyncRequest> m_pending = new List<IAsyncRequest>();
        private readonly ConcurrentQueue<IAsyncRequest> m_completed = new ConcurrentQueue<IAsyncRequest>();
        private int m_running;

        public AsyncQueue(int _maxConcurrent)
        {
            m_maxConcurrent = Math.Max(1, _maxConcurrent);
        }

        /// <summary>
        /// Requests waiting, running or finished but not yet dispatched.
        /// </summary>
        public int PendingRequestCount
        {
            get
            {
                lock (m_lock)
                    return m_pending.Count + m_running + m_completed.Count;
            }
        }

        public void QueueRequest(IAsyncRequest _request)
        {
            lock (m_lock)
            {
                // Kept sorted with the greatest priority at the front; equal priorities keep
                // their order.
                int i = 0;
                while (i < m_pending.Count && m_pending[i].Priority >= _request.Priority)
                    i++;
                m_pending.Insert(i, _request);
            }
            Pump();
        }

        public bool PrioritiseRequest(IAsyncRequest _request)
        {
            lock (m_lock)
            {
                if (!m_pending.Remove(_request))
                    return false;
                m_pending.Insert(0, _request);
                return true;
            }
        }

        public void Clear()
        {
            lock (m_lock)
                m_pending.Clear();
        }

        /// <summary>
        /// Delivers up to _amount finished results (all when negative); returns whether any were.
        /// </summary>
        public bool DispatchCompletedRequests(int _amount = -1)
        {
            bool any = false;
            while (_amount != 0 && m_completed.TryDequeue(out IAsyncRequest request))
            {
                any = true;
                if (_amount > 0) _amount--;
                request.ResultOperation();
            }
            return any;
        }

        private void Pump()
        {
            while (true)
            {
                IAsyncRequest next;
                lock (m_lock)
                {
                    if (m_running >= m_maxConcurrent || m_pending.Count == 0)
                        return;
                    next = m_pending[0];
                    m_pending.RemoveAt(0);
                    m_running++;
                }

                Task task;
                try
                {
                    task = next.Execute() ?? Task.CompletedTask;
                }
                catch (Exception e)
                {
                    task = Task.FromException(e);
                }
                task.ContinueWith(_ =>
                {
                    m_completed.Enqueue(next);
                    lock (m_lock)
                        m_running--;
                    Pump();
                }, TaskScheduler.Default);
            }
        }

        public void Dispose()
        {
            Clear();
        }
    }
}

namespace SolbeTec.Core.Utils.FileAPI
{
    /// <summary>
    /// The queue the IDE gives its file system: an AsyncQueue running at most the given number of
    /// file tasks at a time on the thread pool.
    /// </summary>
    public class ThreadedAsyncQueue : SolbeTec.FileAPI.AsyncQueue
    {
        public ThreadedAsyncQueue(int maximumActiveFileTasks) : base(maximumActiveFileTasks)
        {
        }
    }
}
