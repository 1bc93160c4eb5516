/*
 * Runs delegates on the main thread. Invoke runs immediately when already on the main thread and
 * queues otherwise, while Enqueue always queues. After Initialize subscribes, the queue is drained
 * on each WindowManager pre-process tick; a second Initialize call throws.
 */
using System;
using System.Collections.Concurrent;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.MiscPlugins
{
	internal static class UiDispatcher_Local
	{
		private static bool initialized = false;
		private static readonly ConcurrentQueue<DispatchDelegate> Queue = new ConcurrentQueue<DispatchDelegate>();

		public static void Initialize()
		{
			if (initialized)
				throw new InvalidOperationException("UiDispatcher already initialized");

			WindowManager.OnPreProcess.DoEveryTime(WindowManager_OnPreProcess);
			initialized = true;
		}

		public static void Invoke(DispatchDelegate action)
		{
			if (action == null)
			{
				throw new ArgumentNullException(nameof(action));
			}

			if (IDE.IsMainThread)
			{
				action();
				return;
			}

			Queue.Enqueue(action);
		}

		public static void Enqueue(DispatchDelegate action)
		{
			if (action == null)
			{
				throw new ArgumentNullException(nameof(action));
			}

			Queue.Enqueue(action);
		}

		private static void WindowManager_OnPreProcess(TimeSpan delta)
		{
			// Drains until the queue is empty, so actions queued while draining still run in the
			// same tick.
			while (Queue.TryDequeue(out var action))
			{
				action();
			}
		}

		public delegate void DispatchDelegate();
	}
}
