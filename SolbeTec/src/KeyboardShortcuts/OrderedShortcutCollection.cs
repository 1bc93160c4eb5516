/*
 * Tries a fixed list of shortcuts in order and runs the first whose hotkey is pressed, gated by a
 * predicate checked once per attempt. The collection can hook ExecuteDelegate onto the manager's
 * pre- or post-execution events. Dispose and the finalizer remove that delegate from both events.
 */
using Core.CoreOS.System;
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using static SolbeTec.KeyboardShortcuts.KeyboardShortcutManager;


namespace SolbeTec.KeyboardShortcuts
{
    public sealed class OrderedShortcutCollection : IDisposable
    {
        /// <summary>
        /// Each access builds a new empty instance rather than sharing one.
        /// </summary>
        public static OrderedShortcutCollection Empty => new OrderedShortcutCollection(AlwaysExecutePredicate);

        public static readonly Func<bool> AlwaysExecutePredicate = () => true;

        private readonly Func<bool> shouldExecutePredicate;
        private readonly IReadOnlyList<Shortcut> shortcuts;

        public OrderedShortcutCollection(Func<bool> shouldExecutePredicate, params Shortcut[] shortcuts)
        {
            this.shouldExecutePredicate = shouldExecutePredicate ?? throw new ArgumentNullException(nameof(shouldExecutePredicate));
            this.shortcuts = shortcuts ?? throw new ArgumentNullException(nameof(shortcuts));
        }

        public OrderedShortcutCollection(params Shortcut[] shortcuts) : this(AlwaysExecutePredicate, shortcuts) { }

        public bool TryExecute(out Shortcut executedShortcut)
        {
            // When the predicate is false, no hotkey is checked and the call reports that nothing
            // ran.
            if (shouldExecutePredicate())
            {
                for (int i = 0; i < shortcuts.Count; i++)
                {
                    var shortcut = shortcuts[i];

                    // Null entries are skipped. List order sets priority, so when several hotkeys
                    // are pressed only the earliest matching shortcut runs.
                    if (shortcut != null && Hotkey.IsPressed(shortcut.HotkeyName))
                    {
                        shortcut.Execute();
                        executedShortcut = shortcut;
                        return true;
                    }
                }
            }

            executedShortcut = null;
            return false;
        }

        public void HookOnPreShortcutExecution()
        {
            OnPreShortcutExecution.DoEveryTime(ExecuteDelegate);
        }

        public void HookOnPostShortcutExecution()
        {
            OnPostShortcutExecution.DoEveryTime(ExecuteDelegate);
        }

        /// <summary>
        /// Discards which shortcut ran and passes on only whether one did.
        /// </summary>
        private bool ExecuteDelegate()
        {
            return TryExecute(out _);
        }

        private void ReleaseUnmanagedResources()
        {
            OnPreShortcutExecution.Remove(ExecuteDelegate);
            OnPostShortcutExecution.Remove(ExecuteDelegate);
        }

        public void Dispose()
        {
            ReleaseUnmanagedResources();
            GC.SuppressFinalize(this);
        }

        ~OrderedShortcutCollection()
        {
            ReleaseUnmanagedResources();
        }
    }
}
