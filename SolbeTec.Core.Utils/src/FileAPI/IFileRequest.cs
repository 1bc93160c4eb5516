using Core.CoreOS.FileAPI;

namespace SolbeTec.FileAPI
{
     /// <summary>
     /// the base type for any file operation.
     /// The results of the operation are update in their Request class, where "DONE" methods can be called to get results via callback.
     /// </summary>
    public interface IFileRequest
    {
        /// <summary>
        /// Set once the operation finishes, and read by done and wait.
        /// </summary>
        FileError Result { get; set; }

        /// <param name="_oncomplete">Callback on success, if requests request return as None.</param>
        /// <param name="_onerror">Callback on error</param>
        void done(FileOpCompleteCallback _oncomplete, FileOpErrorCallback _onerror);

        /// <summary>
        /// Waits for an operation to complete before returning.
        /// This locks all threads.
        /// GetStream also locks all threads as it creates no delay.
        /// </summary>
        FileError wait();
    }
}
