using Core.CoreOS.System.MacOS;

namespace Core.CoreOS.FileAPI
{
    /// <summary>
    /// Completion handler for Obj-C file open save dialogues.  This allows
    /// asynchronous interaction with an open save dialogue.
    /// </summary>
    /// <param name="result">Contains the NSFileHandlingResult that indicates the result of the dialogue
    /// interaction.</param>
    internal delegate void OpenSaveFileCompletionHandler(NSFileHandlingResult result);

    /// <summary>
    /// Enum defining potential results.
    /// </summary>
    enum NSFileHandlingResult
    {
        /// <summary>
        /// Returned indicating no file was open/saved.
        /// </summary>
        NSFileHandlingPanelCancelButton = 0,
        /// <summary>
        /// Returned indicating that a file may be opened/an open file may be saved.
        /// </summary>
        NSFileHandlingPanelOKButton = 1,      
    };

    /// <summary>
    /// Flag bits from the Objective-C block header. The low 16 bits (0xffff) hold the reference
    /// count, and the named bits sit at 24 through 29.
    /// </summary>
    [global::System.Flags]
    public enum BlockFlags
    {
        BLOCK_REFCOUNT_MASK     = (0xffff),
        BLOCK_NEEDS_FREE        = (1 << 24),
        BLOCK_HAS_COPY_DISPOSE  = (1 << 25),
        BLOCK_HAS_CTOR          = (1 << 26), // Helpers have C++ code
        BLOCK_IS_GC             = (1 << 27),
        BLOCK_IS_GLOBAL         = (1 << 28),
        BLOCK_HAS_DESCRIPTOR    = (1 << 29),
    };

    /// <summary>
    /// Native blocks call their invoke function with the block pointer first, then the block's own
    /// arguments.
    /// </summary>
    internal delegate void OpenSaveFileCompletionHandlerTrampolineDelegate(
        global::System.IntPtr block, NSFileHandlingResult result);

    internal static class OpenSaveFileCompletionHandlerTrampoline
    {
        /// <summary>
        /// Recovers the managed handler from the GCHandle stored in the block literal. The global
        /// handle is preferred, and the local one is used only when the global handle is zero.
        /// </summary>
        private static unsafe void Trampoline(global::System.IntPtr _block, NSFileHandlingResult _result)
        {
            var literal = (BlockLiteral *)_block;
            var gch = literal->global_handle != global::System.IntPtr.Zero ?
                global::System.Runtime.InteropServices.GCHandle.FromIntPtr(literal->global_handle) :
                global::System.Runtime.InteropServices.GCHandle.FromIntPtr(literal->local_handle);
            var del = (OpenSaveFileCompletionHandler)gch.Target;

            // If the handle no longer has a target, the result is silently dropped.
            if (del != null)
                del(_result);
        }

        /// <summary>
        /// Kept in a static readonly field so the delegate stays reachable while native code holds
        /// a function pointer to it.
        /// </summary>
        internal static readonly OpenSaveFileCompletionHandlerTrampolineDelegate Handler = Trampoline;
    }
}
