using System;
using System.Collections.Concurrent;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Resources;

namespace DalroMex.Feather.GUI
{
    /// <summary>
    /// Queues delegates from any thread and runs them on the UI thread during the window manager's
    /// pre-process step.
    /// </summary>
    internal static class UiDispatcher
    {
        public delegate void DispatchDelegate();

        private static bool initialized = false;

        private static readonly ConcurrentQueue<DispatchDelegate> Queue = new ConcurrentQueue<DispatchDelegate>();

        public static void Initialize()
        {
            if (initialized)
            {
                throw new InvalidOperationException("UiDispatcher already initialized");
            }

            // Queued delegates only ever run from this handler, so nothing enqueued before
            // Initialize executes until it is called.
            WindowManager.OnPreProcess += WindowManager_OnPreProcess;

            initialized = true;
        }

        /// <summary>
        /// Dispatches the action to be executed on the UI thread as soon as possible.
        /// </summary>
        /// <param name="action">The <see cref="DispatchDelegate"/> to execute.</param>
        public static void Invoke(DispatchDelegate action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            // On the main thread the action runs at once, inline, before Invoke returns; elsewhere
            // it waits for the next pre-process pass.
            if (IDE.IsMainThread)
            {
                action();
            }
            else
            {
                Queue.Enqueue(action);
            }
        }

        /// <summary>
        /// Dispatches the action to be executed on the UI thread as soon as possible.
        /// </summary>
        /// <param name="action">The <see cref="DispatchDelegate"/> to execute.</param>
        public static void Enqueue(DispatchDelegate action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            // Always defers, even on the main thread, so the action runs after the current call
            // stack unwinds.
            Queue.Enqueue(action);
        }

        private static void WindowManager_OnPreProcess(TimeSpan delta)
        {
            // Drains until empty, so actions enqueued by a running action also run in the same
            // pass; an exception stops the drain and leaves the rest queued.
            while (Queue.TryDequeue(out DispatchDelegate? action))
            {
                action();
            }
        }
    }
}
