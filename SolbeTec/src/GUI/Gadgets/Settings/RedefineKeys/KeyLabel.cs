/*
 * Shows a key and its modifiers as a label caption, rebuilding the caption at construction and on
 * every keymap change, and unsubscribing when destroyed.
 */
using Core.CoreOS.Input;
using Core.CoreOS.System;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.GUI.Gadgets.Settings.RedefineKeys
{
    public class KeyLabel : Label
    {
        public Key Key { get; }
        public KeyModifiers KeyModifiers { get; }
        public KeyLabel(Key _key, KeyModifiers keyModifiers = KeyModifiers.None)
        {
            Key = _key;
            KeyModifiers = keyModifiers;
            StyleName = "key_label";
            SetCaption();
            // Refreshes the caption when the keyboard layout changes, so key names match the
            // active layout.
            SystemPlatform.OnKeymapChanged += SetCaption;
        }

        private void SetCaption()
        {
            Key key = Key;
            // Modifier text comes first and the key name follows, joined with no separator added
            // here.
            Caption = SolbeTec.KeyboardShortcuts.KeyModifiersExtensions.ToDisplayString(KeyModifiers) + KeyExtensions.ToDisplayString(key);
            RequireRender = true;
        }

        public override void Destroy()
        {
            // The event is static, so a handler left subscribed would keep a destroyed label alive
            // and still updating.
            SystemPlatform.OnKeymapChanged -= SetCaption;
            base.Destroy();
        }
    }
}
