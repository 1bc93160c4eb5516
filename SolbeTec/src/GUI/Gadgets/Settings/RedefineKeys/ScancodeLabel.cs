using Core.CoreOS.Input;
using Core.CoreOS.System;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.GUI.Gadgets.Settings.RedefineKeys
{
    /// <summary>
    /// A label gadget for keyboard scancodes. Automatically updates on language change.
    /// </summary>
    public class ScancodeLabel : Label
    {
        /// <summary>
        /// The physical key. The caption is derived from it and follows the current layout.
        /// </summary>
        public Scancode Scancode { get; }
        public KeyModifiers KeyModifiers { get; }

        /// <param name="_scancode">The Scancode to put in the label.</param>
        /// <param name="keyModifiers">The additional modifier to display alongside the label.</param>
        public ScancodeLabel(Scancode _scancode, KeyModifiers keyModifiers = KeyModifiers.None)
        {
            Scancode = _scancode;
            KeyModifiers = keyModifiers;
            StyleName = "key_label";
            SetCaption();

            // The caption is recomputed whenever the keyboard layout changes, so the label names
            // whichever key sits at this position now.
            SystemPlatform.OnKeymapChanged += SetCaption;
        }

        private void SetCaption()
        {
            var key = SystemPlatform.GetKeyFromScancode(Scancode, false);
            Caption = KeyModifiers.ToDisplayString() + key.ToDisplayString();

            // Forces a redraw so the new caption is shown.
            RequireRender = true;
        }

        public override void Destroy()
        {
            SystemPlatform.OnKeymapChanged -= SetCaption;
            base.Destroy();
        }
    }
}
