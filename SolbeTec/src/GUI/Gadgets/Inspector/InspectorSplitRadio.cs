/*
 * Edits an integer inspector property as a choice between two radio buttons, radio1 for 0 and
 * radio2 for 1. Selecting either button sets Value, which updates both buttons and raises
 * OnValueChanged with the number as text. ValueFromString drives the same setter from the
 * inspector. The label's caption is offered to inspector search.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.Inspector;
using SolbeTec.GUI.Gadgets.Radio;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    class InspectorSplitRadio : Grid, IInputGadget, IInspectorInputGadget, IInspectorSearchable
    {
        public InspectorSplitRadio()
            : base()
        {
            AllowInspectableBinding = true;
            OnLayoutCreated.DoOnce(ThisLayoutCreated);
        }

        private void ThisLayoutCreated()
        {
            m_rbuttons[0] = FindGadget<RadioButton>("radio1"); ;
            m_rbuttons[1] = FindGadget<RadioButton>("radio2"); ;
            m_radioLabel = FindGadget<Label>("radio_label");
            m_rbuttons[0].OnSelected.DoEveryTime( () => { Value = 0; } );
            m_rbuttons[1].OnSelected.DoEveryTime( () => { Value = 1; } );
        }

        int Value {
            get { return m_value; }
            set
            {
                // Only a real change updates the buttons and raises the event; if setting Selected
                // raises OnSelected again, this check ends the loop. Any value other than 0 or 1
                // deselects both buttons.
                if (value != m_value)
                {
                    m_value = value;
                    m_rbuttons[0].Selected = m_value == 0;
                    m_rbuttons[1].Selected = m_value == 1;
                    OnValueChanged.Throw(ValueToString());
                }
            }
        }
        private RadioButton[] m_rbuttons = new RadioButton[2];
        private Label m_radioLabel;
        #region Members
        /// <summary>
        /// Starts at -1 so the first value set, whether 0 or 1, counts as a change.
        /// </summary>
        private int m_value = -1;
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        #endregion

        #region Interface properties
        public bool HookOnValueChanged { get { return true; } }

        public eInspectorCoalesceState CurrentState { get; protected set; }
        public bool IsLengthyInputOperation { get { return false; } }

        public bool BlockShiftShortcuts { get { return false; } }

        public ref WeakEventStruct<InputValueChanged> OnValueChanged
        {
            get { return ref m_backing_OnValueChanged; }
        }
        #endregion

        #region Interface Methods
        public void ChangeInspectorState(eInspectorCoalesceState _state)
        {
            CurrentState = _state;
            Colour color = Colour.White;
            string tooltip = null;
            // Only Differing gets the tint and tooltip; every other state resets the icons to
            // white with no tooltip.
            if (_state == eInspectorCoalesceState.Differing)
            {
                color = new Colour(0xFF43CDFF);
                tooltip = "InspectorGadget_Coalescing_Differ_Tooltip";
            }

            m_rbuttons[0].IconGadget.ContentColour = m_rbuttons[1].IconGadget.ContentColour = color;
            m_rbuttons[0].ToolTipLocalisationCaption = m_rbuttons[1].ToolTipLocalisationCaption = tooltip;
        }

        public void ValueFromString(string _value)
        {
            int value;
            // A failed parse leaves 0, so "abc" selects the first button.
            int.TryParse(_value, out value);
            Value = value;
        }

        public string ValueToString()
        {
            return Value.ToString();
        }

        public IEnumerable<InspectorSearchElement> SearchElements
        {
            get
            {
                // A single entry, matching the label's current caption.
                InspectorSearchElement element = new InspectorSearchElement(m_radioLabel, m_radioLabel.Caption, null);
                return new List<InspectorSearchElement>()
                {
                    element
                };
            }
        }

        #endregion
    }
}
