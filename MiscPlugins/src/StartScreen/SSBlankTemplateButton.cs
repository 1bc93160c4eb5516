/*
 * A toggle button for one blank-template choice that adds a large font icon and a localised label
 * as child gadgets and records which template type it stands for. Callers drive its look through
 * SetPressed, which sets the pressed state and tints both children together.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;


using SolbeTec.Core.Utils;
using Microsoft.Win32;
using SolbeTec.GUI.Themes;

namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
    class SSBlankTemplateButton : ToggleButton
    {
        // Mirror the colours of the PointerToggleButton in SSBlankTemplatePanel,
        // so we can skin the button and label within.
        public Colour NewButtonUpColour = Colour.White;
        public Colour NewButtonDownColour = Colour.White;
       
        private Image m_icon = null;
        private Label m_buttonLabel = null;

        public eTemplateType TemplateType { get; private set; } = eTemplateType.None;

        public SSBlankTemplateButton(string _icon, string _label, eTemplateType _templateType) : base()
        {
            StyleName = "ss_template_button";
            TemplateType = _templateType;

            m_icon = new Image()
            {
                StyleName = "ss_blanktemplate_icon_large",
                FontIcon = new global::Graphics.IconTTF("start_screen_icon_font", _icon)
            };
            AddChildGadget(m_icon);

            m_buttonLabel = new Label()
            {
                StyleName = "ss_label_blanktemplate",
                LocalisationCaption = _label
            };
            
            AddChildGadget(m_buttonLabel);
        }

        /// <summary>
        /// The colour is picked at call time, so edits to the two public colour fields show only on
        /// the next call, and the icon and label always share one colour.
        /// </summary>
        public void SetPressed(bool _pressed)
        {
            Pressed = _pressed;
            m_icon.ContentColour = m_buttonLabel.ContentColour = _pressed ? NewButtonDownColour : NewButtonUpColour;
        }
    }
}
