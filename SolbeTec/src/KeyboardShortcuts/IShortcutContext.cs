namespace SolbeTec.KeyboardShortcuts
{
    /// <summary>
    /// Marks an object that keyboard shortcuts can be registered against (a gadget, a module):
    /// a shortcut is active while its context is.
    /// </summary>
    public interface IShortcutContext
    {
    }
}
