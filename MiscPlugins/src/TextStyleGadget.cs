using System.Collections.Generic;
using System.Linq;
using Graphics.Text;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.TextEditor.Preferences;

namespace SolbeTec.Plugins.MiscPlugins
{
    /// <summary>
    /// A text-style settings gadget (a Code Editor colour row), found by the preference's TextStyle
    /// class: the style's font, size and colour. Its other fields (font style, anti-aliasing) are
    /// kept as stored. SettingsTree places the colour button's dialog beside the preferences window.
    /// </summary>
    [SettingsGadget(ePrefType.children, typeof(TextStyle))]
    class TextStyleGadget : StackPanel, ISettingsGadget
    {
        TextStyle m_style;

        public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;
        WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new();

        public ref WeakEventStruct<InputValueChanged> OnForceSave => ref m_backing_OnForceSave;
        WeakEventStruct<InputValueChanged> m_backing_OnForceSave = new();

        public TextStyleGadget() : base("text_style_gadget", "")
        {
        }

        public ColourSelectButton ColourSelectButton { get; private set; }

        public void Initialise(Preference _pref, GMOptionsBase _optionsResourceID)
        {
            // the style as the code editor reads it, from its fields (the row's own value is the registered default)
            var s = PreferencesManager.Get<TextStyle>(_pref.name);
            m_style = new TextStyle(s.colour, s.name, s.style, s.size, s.aa);
            ResizeMode = eStackPanelResizeMode.ResizeHeight;
            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("settings_layout_text_style"));
            LayoutCreated();

            this.FindGadget<Label>("setting_label", true).LocalisationCaption = _pref.Attributes.localised_description;

            // the font families (as the font rows list them), and the stored name when it is none of them ("Use Default")
            ComboBox font = this.FindGadget<ComboBox>("setting_font", true);
            var names = HbFontManager.GetOrderedFontFamilies().Where(_f => !_f.Value.Any(_x => _x != null && _x.IsIconFont)).Select(_f => _f.Key).ToList();
            if (!names.Contains(m_style.name))
                names.Insert(0, m_style.name);
            names.ForEach(_n => font.SelectionListBox.AddListItem(new Label(_n)));
            font.SelectionListBox.SelectListItems(new List<string> { m_style.name }, true);
            font.OnValueChanged.DoEveryTime((string _value) => { m_style.name = _value; OnValueChanged.Throw(_value); });

            NumericTextBox size = this.FindGadget<NumericTextBox>("setting_size", true);
            size.Text = m_style.size.ToString();
            size.OnValueChanged.DoEveryTime((string _value) =>
            {
                // text that is no number yet (an emptied box) keeps the last size
                if (int.TryParse(_value, out int value))
                {
                    m_style.size = value;
                    OnValueChanged.Throw(_value);
                }
            });

            ColourSelectButton = this.FindGadget<ColourSelectButton>("setting_colour", true);
            ColourSelectButton.SelectedColour = m_style.colour;
            ColourSelectButton.OnValueChanged.DoEveryTime((string _value) => { m_style.colour = ColourSelectButton.SelectedColour; OnValueChanged.Throw(_value); });
        }

        public object GetSettings() => m_style;

        // the style's fields (colour, fontname, ...) are read with it in Initialise
        public void UpdateValue(Preference _pref)
        {
        }
    }
}
