/*
 * A grid row for one hotkey: a label with its name and a ComboDisplay showing its first key chord.
 * Name and SearchTerms supply the localised name and the key text that LocationEntry sorting and
 * searching work from. ResetCombo rebuilds the key display from the hotkey's current first chord.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.GUI.Gadgets.Settings.RedefineKeys
{
    internal class MenuEntry : Grid
    {
        private ComboDisplay _combo = null;
        public Label NameLabel { get; }
        public ComboDisplay Combo
        {
            get
            {
                return _combo;
            }
            // Swaps the display inside the cell this[1,0] by removing the old one and adding the
            // new one; assigning the same instance does nothing.
            set
            {
                if (_combo != value)
                {
                    GUIBase panel = this[1, 0];
                    if (_combo != null)
                    {
                        panel.RemoveGadget(_combo);
                    }
                    panel.AddChildGadget(value);
                    _combo = value;
                }
            }
        }

        public Hotkey Hotkey { get; }

        /// <summary>
        /// Uses the translated text when the hotkey has a localisation key, otherwise its raw name.
        /// </summary>
        public string Name => string.IsNullOrEmpty(Hotkey.Localisation) ? Hotkey.Name : Language.GetString(Hotkey.Localisation);
        /// <summary>
        /// Yields the raw name, then the translation when one exists, then both the ToString and
        /// search-string forms of each chord.
        /// </summary>
        public IEnumerable<string> SearchTerms
        {
            get
            {
                yield return Hotkey.Name;
                if (!string.IsNullOrEmpty(Hotkey.Localisation) && Language.HasString(Hotkey.Localisation))
                {
                    yield return Language.GetString(Hotkey.Localisation);
                }

                foreach (var keypress in Hotkey.Chords)
                {
                    yield return keypress.ToString();
                    yield return keypress.ToSearchString();
                }
            }
        }

        public MenuEntry(Hotkey hotkey, Colour colour)
            : base(2, 1, "grid_container")
        {
            StyleManager.Set(this, "redefine_keys_style");
            Hotkey = hotkey;

            NameLabel = new Label();

            if (string.IsNullOrEmpty(hotkey.Localisation))
            {
                NameLabel.Caption = hotkey.Name;
            }
            else
            {
                NameLabel.LocalisationCaption = hotkey.Localisation;
            }

            Combo = ComboDisplay.FromHotkeyCombo(hotkey.Chords.FirstOrDefault());

            // Row height of 24 DPI pixels, matching Height below.
            GridRowLayout[0] = new GridLayout(24, eGridLayoutMode.DpiPixel);

            AddChildGadget(NameLabel, 0, 0, 1, 1);
            AddChildGadget(Combo, 0, 1, 1, 1);
            this[1, 0].HandleMouseEvents = true;
            ContentColour = colour;
            Height = GUIMeasurement.DpiPixels(24);
        }

        public void ResetCombo()
        {
            Combo = ComboDisplay.FromHotkeyCombo(Hotkey?.Chords.FirstOrDefault());
        }
    }
}
