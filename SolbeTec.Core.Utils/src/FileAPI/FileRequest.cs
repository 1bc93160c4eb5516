using System;
using System.Threading;
using System.Threading.Tasks;
using Core.CoreOS.FileAPI;

namespace SolbeTec.FileAPI
{
    /// <summary>
    /// One file operation handed to a file system's queue: FileOperation does the work (off the
    /// main thread), sets Result and leaves in OnResult the call that reports it; the queue runs
    /// OnResult when it dispatches, which ends in Complete or Error. wait() runs it to the end on
    /// the calling thread instead.
    /// </summary>
    public class FileRequest : IFileRequest, IAsyncRequest
    {
        private FileOpCompleteCallback m_onComplete;
        private FileOpErrorCallback m_onError;
        private readonly object m_lock = new object();
        private Task m_execution;
        private int m_resultDelivered;

        public FileRequest() : this(0)
        {
        }

        public FileRequest(int _priority)
        {
            Priority = _priority;
        }

        public int Priority { get; set; }
        public FileError Result { get; set; } = FileError.Pending;
        public RequestResult OnResult { get; set; }
        public FileOperation FileOperation { get; set; }

        public void done(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror)
        {
            m_onComplete = _oncomplete;
            m_onError = _onerror;
        }

        /// <summary>
        /// Runs the operation once; a second call gets the same task.
        /// </summary>
        public Task Execute()
        {
            lock (m_lock)
            {
                if (m_execution == null)
                {
                    try
                    {
                        m_execution = FileOperation?.Invoke() ?? Task.CompletedTask;
                    }
                    catch (Exception e)
                    {
                        m_execution = Task.FromException(e);
                    }
                }
                return m_execution;
            }
        }

        /// <summary>
        /// Reports the outcome, once.
        /// </summary>
        public void ResultOperation()
        {
            if (Interlocked.Exchange(ref m_resultDelivered, 1) == 0)
                OnResult?.Invoke();
        }

        public FileError wait()
        {
            try
            {
                Execute().Wait();
            }
            catch (AggregateException e)
            {
                Result = FileError.UnknownError;
                Error(Result, e.InnerException?.Message ?? e.Message, null);
                Interlocked.Exchange(ref m_resultDelivered, 1);
            }
            ResultOperation();
            return Result;
        }

        public void Complete(object _result, object _userData)
        {
            m_onComplete?.Invoke(_result, _userData);
        }

        /// <summary>
        /// Reports the result code alone: success to the completion callback, else to the error one.
        /// </summary>
        public void Complete(FileError _result)
        {
            Result = _result;
            if (_result == FileError.OK)
                m_onComplete?.Invoke(null, null);
            else
                m_onError?.Invoke(_result, _result.ToString(), null);
        }

        public void Error(FileError _result, string _message) => Error(_result, _message, null);

        public void Error(FileError _result, string _message, object _userData)
        {
            m_onError?.Invoke(_result, _message, _userData);
        }

        public int CompareTo(IAsyncRequest _other) => _other != null ? Priority.CompareTo(_other.Priority) : 1;

        public void Dispose()
        {
        }
    }
}
