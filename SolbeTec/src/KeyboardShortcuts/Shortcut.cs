/*
 * Pairs a hotkey name with an action to run, and the subclasses differ only in the context they
 * report: none for the base class, a global one, a module, or a GUI gadget with an optional parent
 * module. Collections such as the ordered shortcut list call Execute when the named hotkey is
 * pressed.
 */
using System;
using System.Diagnostics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Plugins;

namespace SolbeTec.KeyboardShortcuts
{
    /// <summary>
    /// Binds a hotkey name to an action. A null name or action is rejected at construction.
    /// </summary>
    [DebuggerDisplay("'{" + nameof(HotkeyName) + "}' ({" + nameof(Context) + "?.GetType()?.Name})")]
    public class Shortcut
    {
        public string HotkeyName { get; init; }
        public Action OnExecute { get; init; }

        public bool IsDeveloperOnly { get; set; }

        /// <summary>
        /// The base class reports no context; each subclass overrides this to give its own.
        /// </summary>
        public virtual IShortcutContext Context => null;

        public Shortcut(string hotkeyName, Action onExecute)
        {
            HotkeyName = hotkeyName ?? throw new ArgumentNullException(nameof(hotkeyName));
            OnExecute = onExecute ?? throw new ArgumentNullException(nameof(onExecute));
        }

        /// <summary>
        /// Exceptions from the action are not caught here, so they reach whoever triggered the
        /// shortcut.
        /// </summary>
        public void Execute() => OnExecute();

        public delegate bool IsPressedDelegate(Hotkey hotkey);

        /// <summary>
        /// Lets ("name", action) tuples be passed directly where shortcuts are expected, for
        /// example as the collection's params list.
        /// </summary>
        public static implicit operator Shortcut((string name, Action action) value) => new Shortcut(value.name, value.action);
    }

    [DebuggerDisplay("'{" + nameof(HotkeyName) + "}' ({" + nameof(Context) + "?.GetType()?.Name})")]
    public sealed class GlobalShortcut : Shortcut
    {
        /// <summary>
        /// Read from the singleton on each access rather than stored per instance.
        /// </summary>
        public override IShortcutContext Context => GlobalContextSingleton.Instance;

        public GlobalShortcut(string hotkeyName, Action onExecute) : base(hotkeyName, onExecute) { }
        /// <summary>
        /// A null hotkey gives a null name, so the base constructor throws ArgumentNullException
        /// instead of a NullReferenceException.
        /// </summary>
        public GlobalShortcut(Hotkey hotkey, Action onExecute) : base(hotkey?.Name, onExecute) { }
    }

    [DebuggerDisplay("'{" + nameof(HotkeyName) + "}' ({" + nameof(Context) + "?.GetType()?.Name})")]
    public sealed class ModuleShortcut : Shortcut
    {
        public override IShortcutContext Context { get; }

        public ModuleShortcut(string hotkeyName, Action onExecute, IProvideIDE context) : base(hotkeyName, onExecute)
        {
            Context = context;
        }
        /// <summary>
        /// As with GlobalShortcut, a null hotkey ends in ArgumentNullException, but a null context
        /// is accepted and stored.
        /// </summary>
        public ModuleShortcut(Hotkey hotkey, Action onExecute, IProvideIDE context) : this(hotkey?.Name, onExecute, context) { }
    }

    [DebuggerDisplay("'{" + nameof(HotkeyName) + "}' ({" + nameof(Context) + "?.GetType()?.Name})")]
    public sealed class GadgetShortcut : Shortcut
    {
        public IProvideIDE ParentModule { get; }
        public override IShortcutContext Context { get; }

        /// <summary>
        /// Neither context nor parentModule is checked, so both may be null.
        /// </summary>
        public GadgetShortcut(string hotkeyName, Action onExecute, GUIBase context, IProvideIDE parentModule = null) : base(hotkeyName, onExecute)
        {
            ParentModule = parentModule;
            Context = context;
        }
    }
}
