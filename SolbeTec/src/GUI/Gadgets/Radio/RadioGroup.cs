using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;

namespace SolbeTec.GUI.Gadgets.Radio
{
    /// <summary>
    /// Radio buttons are collected from the layout tree; selecting one deselects every other and
    /// raises OnValueChanged with the selected index as text.
    /// </summary>
    public class RadioGroup : Group, IInspectorInputGadget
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

        #region Overrides
        /// <summary>
        /// Subclasses can list extra gadgets that follow the group's deactivated state along with
        /// the buttons.
        /// </summary>
        protected virtual IEnumerable<GUIBase> AdditionalGadgets => Enumerable.Empty<GUIBase>();
        #endregion

        #region Members
        /// <summary>
        /// The radio buttons
        /// </summary>
        private List<RadioButton> RadioButtons;
        #endregion

        public RadioGroup()
        {
            RadioButtons = new List<RadioButton>();

            // create buttons when layout is created
            OnLayoutCreated.DoEveryTime(RadioGroup_LayoutCreated);
            OnDeactivatedChange.DoEveryTime(DeactivatedChange);

            // the group roots don't handle focus enter while dragging
            HandleMouseEvents = false;
        }

        /// <summary>
        /// when the radio group is deactivated
        /// </summary>
        /// <param name="_deactivated">deactivated or not</param>
        private void DeactivatedChange(bool _deactivated)
        {
            // The list is nulled on destroy, so late deactivation events are ignored.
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
            FindGadgets(Gadgets);
            FindGadgets(ChildGadgets);
            FindGadgets(ChildWindows);

            // initialise with the top-left selected
            if (RadioButtons.Count > 0 && RadioButtons[0] != null)
            {
                RadioButtons[0].Selected = true;
            }
        }
        
        /// <summary>
        /// finds the gadgets in the array
        /// </summary>
        /// <param name="_gadgets">the array to check</param>
        public void FindGadgets(List<GUIBase> _gadgets)
        {
            foreach (GUIBase gadget in _gadgets)
            {
                // is the gadget a radio button?
                RadioButton button = gadget as RadioButton;
                // The Contains check stops a repeat search from adding a button twice or
                // subscribing its handler a second time.
                if (button != null && !RadioButtons.Contains(button))
                {
                    // add to the local array
                    RadioButtons.Add(button);

                    // subscribe to the button's "selected" event
                    button.OnSelected.DoEveryTime(() =>
                    {
                        // deselect all other buttons
                        foreach (RadioButton otherButton in RadioButtons.Where(
                            otherButton => otherButton != button))
                        {
                            otherButton.Selected = false;
                        }

                        // throw the "value changed" callback
                        if (OnValueChanged.HasListeners)
                        {
                            OnValueChanged.Throw(ValueToString());
                        }
                    });
                }

                // recursively search for gadgets in the child array
                FindGadgets(gadget.Gadgets);
                FindGadgets(gadget.ChildGadgets);
                FindGadgets(gadget.ChildWindows);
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
            // The loop starts at 1 because index 0 is also the fallback; with no selection this
            // still reports 0.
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
                // An unparsable string leaves the index at 0 and selects the first button.
                int.TryParse(_value, out selIndex);
                ValueFromInt(selIndex);
            }
        }

        private void ValueFromInt(int _selIndex)
        {
            // Out-of-range values, including negatives, are ignored and the current selection
            // stays.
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
            // Enum values are cast to their underlying int and used directly as the button index,
            // so enum values must match layout order.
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
            // Listeners are cleared and the list nulled before base teardown so button callbacks
            // during teardown neither raise events nor touch the list.
            OnValueChanged.ClearListeners();
            RadioButtons = null;
            base.Destroy();
        }

        #endregion
    }
}
