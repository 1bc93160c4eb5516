/*
 * Lets the user edit a font preference: face, size and ligature use. Initialise turns the stored
 * preference value into a FontFaceInfo, sizes the grid and adds its layout.
 * FontFaceInfo_LayoutCreated then fills the face list from the font manager and wires the three
 * controls. Each control change replaces the held FontFaceInfo with a new one built from the
 * current value and raises OnValueChanged. GetSettings hands out the latest value and UpdateValue
 * writes it into a preference.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using System.Linq;
using Graphics.Text;

namespace SolbeTec.GUI.Gadgets.Settings
{
    [SettingsGadget(ePrefType.font, typeof(SolbeTec.Core.Utils.FontFaceInfo))]
    public class FontFaceInfoGadget : Grid, ISettingsGadget
    {
        /// <summary>
        /// Current value shown by the controls; every control handler in this class reassigns it
        /// with a new instance rather than editing it in place.
        /// </summary>
        SolbeTec.Core.Utils.FontFaceInfo setting;

        public ref WeakEventStruct<InputValueChanged> OnValueChanged
        {
            get => ref m_backing_OnValueChanged;
        }
        WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new();

        public ref WeakEventStruct<InputValueChanged> OnForceSave
        {
            get => ref m_backing_OnForceSave;
        }
        WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new();

        public FontFaceInfoGadget()
        {
            GridResizeMode = eGridResizeMode.ResizeGrid;
        }

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            // A stored value may arrive as a dictionary of fields or as a FontFaceInfo; anything
            // else, including null, falls back to the default face at size 10 with anti-aliasing
            // on and ligatures off.
            if (_pref.value is Dictionary<string, object> dict)
            {
                setting = new SolbeTec.Core.Utils.FontFaceInfo(dict);
            }
            else if (_pref.value is SolbeTec.Core.Utils.FontFaceInfo info)
            {
                setting = info;
            }
            else
            {
                setting = new SolbeTec.Core.Utils.FontFaceInfo() { Face = HbFontManager.DefaultFace.FaceInfo.FullName, Size = 10, UseLigatures = false, UseAntiAliasing = true };
            }

            GridResizeMode = eGridResizeMode.ResizeGrid;

            GridColumnLayout[0] = new GridLayout(100, eGridLayoutMode.Percentage, false);
            GridRowLayout[0] = new GridLayout(88, eGridLayoutMode.Pixel, true);
            // The grid does not size itself to its row: without a height the row filled its node in
            // the preferences window and grew every frame.
            Height = new GUIAlignmentInput(88, eGUIAlignmentMode.Pixel, true);

            MarginTop = new GUIAlignmentInput(6, eGUIAlignmentMode.Pixel, true);

            // Registered before the layout is added so the handler is in place when the layout
            // reports it has been created, and runs only once.
            OnLayoutCreated.DoOnce(FontFaceInfo_LayoutCreated);

            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("settings_layout_font2"));
            LayoutCreated();
        }

        private void FontFaceInfo_LayoutCreated()
        {
            ComboBox cbFont = this.FindGadget<ComboBox>("setting_font", true);
            NumericTextBox nttSize = this.FindGadget<NumericTextBox>("setting_size", true);
            CheckBox cbLigatures = this.FindGadget<CheckBox>("setting_ligature", true);

            var fontList = HbFontManager.GetOrderedFontFamilies();

            foreach (var fontData in fontList)
            {
                // Families with any icon-font face are left out and families with any monospaced
                // face are listed in bold; null faces are skipped in both tests.
                if (!fontData.Value.Any(x => x != null && x.IsIconFont))
                {
                    var label = new Label(fontData.Key);
                    label.FontStyleName = fontData.Value.Any(x => x != null && x.IsMonospaced) ? "Bold" : null;

                    cbFont.SelectionListBox.AddListItem(label);
                }
            }

            cbFont.SelectionListBox.SelectListItems(new List<string>() { setting.Face }, true);

            // Each time the popup opens, the families are fetched again and any name absent from
            // the last fetch is added. index counts only non-icon families in the new order, so a
            // new family is inserted among its neighbours; families that have disappeared stay
            // listed.
            cbFont.PopupWindow.OnActiveStateChange.DoEveryTime((bool _active) =>
            {
                if (!_active)
                    return;

                var fresh = HbFontManager.GetOrderedFontFamilies();

                int index = 0;
                foreach (var fontData in fresh)
                {
                    if (fontData.Value.Any(x => x != null && x.IsIconFont))
                        continue;

                    if (!fontList.ContainsKey(fontData.Key))
                    {
                        var label = new Label(fontData.Key);
                        label.FontStyleName = fontData.Value.Any(x => x != null && x.IsMonospaced) ? "Bold" : null;

                        cbFont.SelectionListBox.AddListItem(label, index);
                    }

                    ++index;
                }

                // The fresh list becomes the reference for the next opening, so a family is
                // inserted only once.
                fontList = fresh;
            });

            cbFont.OnValueChanged.DoEveryTime((string _value) =>
            {
                setting = new SolbeTec.Core.Utils.FontFaceInfo(setting) { Face = _value };
                OnValueChanged.Throw("");
            });

            nttSize.Text = setting.Size.ToString("G");
            nttSize.OnValueChanged.DoEveryTime((string _value) =>
            {
                // Text that is not a whole number leaves the size unchanged and raises no event.
                if (!int.TryParse(_value, out int size))
                    return;

                setting = new SolbeTec.Core.Utils.FontFaceInfo(setting) { Size = size };
                OnValueChanged.Throw("");
            });

            cbLigatures.Checked = setting.UseLigatures;
            cbLigatures.OnValueChanged.DoEveryTime((string _value) =>
            {
                // The new state is read from the box's Checked property, not from the event
                // string.
                setting = new SolbeTec.Core.Utils.FontFaceInfo(setting) { UseLigatures = cbLigatures.Checked };
                OnValueChanged.Throw("");
            });
        }

        public object GetSettings() => setting;

        /// <summary>
        /// Writes the current FontFaceInfo into the given preference.
        /// </summary>
        public void UpdateValue(Preference _pref) => _pref.update(setting);
    }
}
