using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;

namespace SolbeTec.GUI.Gadgets.Radio
{
    /// <summary>
    /// Stack-panel variant of the radio group; button handlers are attached only after the first
    /// button is selected, so that initial selection raises no event.
    /// </summary>
    public class RadioGroupStack : StackPanel, IInspectorInputGadget
    {
        #region Properties

        /// <summary>
        /// The selected index in the group, in order of layout not gadget order
        /// </summary>
        public int SelectedIndex
        {
            get { return GetSelectedIndex(); }
            set { ValueFromInt(value); }
        }

        #endregion

        #region Members

        /// <summary>
        /// Subclasses can set this false to change the selection without raising OnValueChanged.
        /// </summary>
        protected bool m_bThrowChange = true;
        #endregion

        #region Overrides
        protected virtual IEnumerable<GUIBase> AdditionalGadgets => Enumerable.Empty<GUIBase>();
        #endregion

        #region Members
        /// <summary>
        /// The radio buttons
        /// </summary>
        private List<RadioButton> RadioButtons;
        #endregion

        public RadioGroupStack()
        {
            StyleName = "radio_group_stack";
            RadioButtons = new List<RadioButton>();

            // create buttons when layout is created
            OnLayoutCreated.DoEveryTime(RadioGroup_LayoutCreated);
            OnDeactivatedChange.DoEveryTime(DeactivatedChange);

            // the group roots don't handle focus enter while dragging
            HandleMouseEvents = false;
        }

        /// <summary>
        /// Sets radio to none.
        /// </summary>
        public void SelectNone()
        {
            // After this, SelectedIndex and ValueToString still report 0, since no selection falls
            // back to the first index.
            foreach (RadioButton radio in RadioButtons)
            {
                radio.Selected = false;
            }
        }

        /// <summary>
        /// when the radio group is deactivated
        /// </summary>
        /// <param name="_deactivated">deactivated or not</param>
        private void DeactivatedChange(bool _deactivated)
        {
            if(RadioButtons == null)
                return;

            foreach (GUIBase gadget in RadioButtons.Cast<GUIBase>().Concat(AdditionalGadgets))
            {
                gadget.Deactivated = _deactivated;
            }
        }

        /// <summary>
        /// when the layout for the radio group has been created
        /// </summary>
        protected void RadioGroup_LayoutCreated()
        {
            // loop through all created gadgets
            TraverseGadgets(_g =>
            {
                // is the gadget a radio button?
                if (_g is RadioButton button && !RadioButtons.Contains(button))
                {
                    // add to the local array
                    RadioButtons.Add(button);
                }

                return true;
            }, true);

            // initialise with the top-left selected
            if (RadioButtons.Count > 0)
            {
                // The first button is selected before any handler is attached, so no value-changed
                // event fires for this initial state.
                RadioButtons[0].Selected = true;
                // Handlers are attached on every layout creation; a button already subscribed gets
                // a second handler if the layout is created again.
                foreach (RadioButton radioButton in RadioButtons)
                {
                    // subscribe to the button's "selected" event
                    radioButton.OnSelected.DoEveryTime(() =>
                    {
                        // deselect all other buttons
                        foreach (RadioButton otherButton in RadioButtons.Where(
                                     otherButton => otherButton != radioButton))
                        {
                            otherButton.Selected = false;
                        }

                        // throw the "value changed" callback
                        if (OnValueChanged.HasListeners && m_bThrowChange)
                        {
                            OnValueChanged.Throw(ValueToString());
                        }
                    });
                }
            }
        }
        
        #region IInspectorInputGadget functions

        public bool IsLengthyInputOperation => false;
        public bool BlockShiftShortcuts => false;

        /// <summary>
        /// convert the value to a string
        /// </summary>
        /// <returns></returns>
        public string ValueToString()
        {
            return GetSelectedIndex().ToString();
        }

        /// <summary>
        /// get the selected index in local range
        /// </summary>
        /// <returns>the selected index</returns>
        private int GetSelectedIndex()
        {
            int selIndex = 0;
            // Index 0 is both a real choice and the fallback, so checking starts at 1.
            for(int i=1; i<RadioButtons.Count; i++)
            {
                if (RadioButtons[i].Selected)
                {
                    selIndex = i;
                    break;
                }
            }
            return selIndex;
        }

        /// <summary>
        /// set the value from a string
        /// </summary>
        /// <param name="_value">the value to set from</param>
        public void ValueFromString(string _value)
        {
            int selIndex = 0;
            if (RadioButtons != null)
            {
                // An unparsable string leaves the index at 0.
                int.TryParse(_value, out selIndex);
                ValueFromInt(selIndex);
            }
        }

        private void ValueFromInt(int _selIndex)
        {
            // Indices outside the button range are ignored.
            if (_selIndex >= 0 && _selIndex < RadioButtons.Count)
            {
                RadioButtons[_selIndex].Selected = true;
            }
        }
        public bool HookOnValueChanged => true;

        /// <summary>
        /// The current inspector state
        /// </summary>
        public eInspectorCoalesceState CurrentState { get; protected set; }

        /// <summary>
        /// to change the inspector state
        /// </summary>
        /// <param name="_state">the state to change the inspector data</param>
        public void ChangeInspectorState(eInspectorCoalesceState _state)
        {
            CurrentState = _state;
            InspectorHelper.BasicApplyInspectorState(this, _state);
        }

        /// <summary>
        /// the event for when the value has changed
        /// </summary>
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;

        protected override void SetFromBoundProperty(object _propertyValue)
        {
            // Enum values map to button positions by their underlying int value.
            if (m_bindProperty.PropertyType.IsEnum)
            {
                // should always be an enum only
                int enumAsInt = (int)_propertyValue;
                ValueFromInt(enumAsInt);
            }
            else
            {
                ValueFromString(_propertyValue.ToString());
            }
        }

        public override void Destroy()
        {
            // Clears listeners and the list before base teardown so late callbacks do nothing.
            OnValueChanged.ClearListeners();
            RadioButtons = null;
            base.Destroy();
        }

        #endregion
    }
}
