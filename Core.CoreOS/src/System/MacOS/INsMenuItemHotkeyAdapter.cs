/*
 * Translates a Key and KeyModifiers into a Cocoa key-equivalent string and modifier mask.
 */
using Core.CoreOS.Input;

namespace Core.CoreOS.System.MacOS
{
    public interface INsMenuItemHotkeyAdapter
    {
        string CreateKeyEquivalent(Key key);
        NSEventModifierMask CreateKeyModifierEquivalent(KeyModifiers modifier);
    }
}
