/*
 * Turns a button into a radio button: a click sets Selected, and Selected drives the base button's
 * Pressed look and throws OnSelected only on the change to selected. The selected state is kept in
 * its own field, so read Selected rather than Pressed.
 */
using System.Xml;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets.Radio
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// A button that stays selected once picked; its radio group unselects the others.
    /// </summary>
    public class RadioButton : Button
    //---------------------------------------------------------------------------
    {
        public SolbeTec.Core.Utils.WeakEventStruct<RadioButtonSelectedCallback> OnSelected = new SolbeTec.Core.Utils.WeakEventStruct<RadioButtonSelectedCallback>();

        private bool m_selected;

        //---------------------------------------------------------------------------
        public RadioButton()
            : base(eButtonFlags.None, "radio_button")
        {
            // Clicking a button that is already selected changes nothing, because the setter
            // returns early on an equal value, so OnSelected is not thrown again until the button
            // has been unselected.
            OnButtonClick.DoEveryTime(() => Selected = true);
        }

        //---------------------------------------------------------------------------
        public Label LabelGadget => m_label;

        public eStackOrder StackOrder { get; set; } = eStackOrder.LeftToRight;

        //---------------------------------------------------------------------------
        /// <summary>
        /// Selecting shows the button pressed and throws OnSelected; unselecting only releases it.
        /// </summary>
        public bool Selected
        {
            get { return m_selected; }
            set
            {
                if (m_selected == value)
                    return;
                m_selected = value;
                Pressed = value;
                if (value)
                    OnSelected.Throw();
            }
        }
    }
}
