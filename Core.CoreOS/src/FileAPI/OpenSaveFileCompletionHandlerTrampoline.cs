/*
 * Routes a native block callback back to a managed OpenSaveFileCompletionHandler. Trampoline
 * receives the block pointer, recovers the GCHandle stored in the block and invokes the handler
 * with the panel result.
 */
using System;
using System.Runtime.InteropServices;

namespace Core.CoreOS.FileAPI
{
	/// <summary>
	/// Flag bits of the Objective-C block layout; the low 16 bits hold a reference count.
	/// </summary>
	[Flags]
	public enum BlockFlags
	{
		BLOCK_REFCOUNT_MASK = 0xFFFF,
		BLOCK_NEEDS_FREE = 1 << 24,
		BLOCK_HAS_COPY_DISPOSE = 1 << 25,
		BLOCK_HAS_CTOR = 1 << 26,
		BLOCK_IS_GC = 1 << 27,
		BLOCK_IS_GLOBAL = 1 << 28,
		BLOCK_HAS_DESCRIPTOR = 1 << 29,
	}

	internal delegate void OpenSaveFileCompletionHandler(NSFileHandlingResult result);
	internal delegate void OpenSaveFileCompletionHandlerTrampolineDelegate(IntPtr block, NSFileHandlingResult result);

	internal static class OpenSaveFileCompletionHandlerTrampoline
	{
		private static void Trampoline(IntPtr _block, NSFileHandlingResult _result)
		{
			unsafe
			{
				var block = (BlockLiteral*)_block;

				// Uses global_handle when it is set and falls back to local_handle; if the
				// handle's target is null, no handler runs.
				var handle = block->global_handle != IntPtr.Zero ? block->global_handle : block->local_handle;
				var handler = (OpenSaveFileCompletionHandler)GCHandle.FromIntPtr(handle).Target;

				handler?.Invoke(_result);
			}
		}

		/// <summary>
		/// This static field keeps the delegate referenced for the life of the process.
		/// </summary>
		internal static readonly OpenSaveFileCompletionHandlerTrampolineDelegate Handler = Trampoline;
	}
}
