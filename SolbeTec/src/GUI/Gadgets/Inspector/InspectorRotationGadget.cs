/*
 * Edits an angle with a dial and a numeric text box that are kept in step with each other.
 * Dragging the dial writes its direction into the box and raises the box's OnValueChanged, which
 * this gadget exposes as its own; typing in the box turns the dial. Grabbing the dial's dot opens
 * an undoable action, and releasing it closes that action. Until the release, values are applied
 * without undo and updates from the bound property are held back.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    internal class InspectorRotationGadget : GUIBase, IGadget, IInputGadget, IInspectorInputGadget
    {
        public bool HookOnValueChanged { get { return true;} }

        public eInspectorCoalesceState CurrentState { get { return m_textbox.CurrentState; } }
        public bool IsLengthyInputOperation { get { return true; } }

        public bool BlockShiftShortcuts { get { return false; } }

        public ref WeakEventStruct<InputValueChanged> OnValueChanged
        {
            // Exposes the text box's event by reference, so subscribers here are the text box's
            // subscribers.
            get { return ref m_textbox.OnValueChanged; }
        }

        public InspectorRotationGadget()
        {
            AllowInspectableBinding = true;
            OnLayoutCreated.DoEveryTime(ThisLayoutCreated);
        }

        private void ThisLayoutCreated()
        {
            m_angleSelect = FindGadget<AngularSelect>("angle_select");
            m_textbox = FindGadget<NumericTextBox>("text_box");
            m_angleSelect.Direction = 0;
            m_angleSelect.OnValueChanged.DoEveryTime
                (strval =>
                {
                    // m_ignoreChange stops the box's handler, which runs when its Value is set,
                    // from writing back to the dial.
                    if (!m_ignoreChange)
                    {
                        m_ignoreChange = true;
                        m_textbox.Value = m_angleSelect.Direction;
                        // Raised on the box's event with its formatted text, so outside
                        // subscribers see the dial change.
                        OnValueChanged.Throw(m_textbox.Text);
                        m_ignoreChange = false;
                    }
                });

            m_textbox.OnValueChanged.DoEveryTime
                (strval =>
                {
                    // The box's own event has already reached subscribers, so only the dial needs
                    // updating.
                    if (!m_ignoreChange)
                    {
                        m_ignoreChange = true;
                        m_angleSelect.Direction = m_textbox.Value;
                        m_ignoreChange = false;
                    }
                });

            m_angleSelect.GetDot(0).OnGrabbed.DoEveryTime(OnGrabRelease);
        }

        Guid m_undoActionId = Guid.Empty;
        private void OnGrabRelease(bool _grabbed)
        {
            if (_grabbed)
            {
                // Closes any action still open, so two never overlap.
                if (m_undoActionId != Guid.Empty)
                {
                    EndUndoableBoundInspectable(m_undoActionId, m_oldState, m_oldValue);
                }
                m_undoActionId = StartUndoableBoundInspectable(out m_oldState, out m_oldValue);
            }
            else
            {
                // Closes with the state and value captured at grab time, so the whole drag ends in
                // a single End call.
                EndUndoableBoundInspectable(m_undoActionId, m_oldState, m_oldValue);
                m_undoActionId = Guid.Empty;
            }
        }

        public override void Destroy()
        {
            // Closes an action left open by a drag still in progress.
            if (m_undoActionId != Guid.Empty)
            {
                EndUndoableBoundInspectable(m_undoActionId, m_oldState, m_oldValue);
            }

            base.Destroy();
        }

        //we only want to actually apply our changes when the drag stops
        protected override void ApplyUndoableBoundInspectable()
        {
            // During a drag, each step goes straight to the property without an undo record.
            if (m_angleSelect.DotGrabbed)
            {
                ApplyToBoundInspectable();
            }
            else
            {
                base.ApplyUndoableBoundInspectable();
            }
        }

        public void ChangeInspectorState(eInspectorCoalesceState _state)
        {
            m_textbox.ChangeInspectorState(_state);
            RequireRender = true;
            // The dial can only be dragged when all inspected values are identical.
            m_angleSelect.DotDisabled = _state != eInspectorCoalesceState.Identical;
        }

        public string ValueToString()
        {
            return m_textbox.ValueToString();
        }

        public void ValueFromString(string _value)
        {
            m_textbox.ValueFromString(_value);
            float floatVal = 0;
            // Text that does not parse, such as "abc", leaves the dial at its previous direction.
            if (float.TryParse(_value, out floatVal))
            {
                m_angleSelect.Direction = floatVal;
            }
        }

        protected override bool ShouldUpdateFromBoundInspectable()
        {
            // No updates come from the property while a drag action is open, the box has focus or
            // the dot is held, so they cannot overwrite the user's edit.
            return m_undoActionId == Guid.Empty && !m_textbox.HasFocus && !m_angleSelect.DotGrabbed;
        }

        private AngularSelect m_angleSelect = null;
        private NumericTextBox m_textbox = null;
        private bool m_ignoreChange = false;
        private object m_oldValue = null;
        private eInspectorCoalesceState m_oldState = eInspectorCoalesceState.Identical;

        #region GUI interface methods
        public void Load(System.Xml.XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }

        public void AddLayout(System.Xml.XmlElement _node, LayoutInstanceID _layout)
        {
            LayoutManager.BasicAddLayout(this, _node, _layout);
        }

        public System.Xml.XmlElement Save(System.Xml.XmlElement _parentNode, System.Xml.XmlDocument _document)
        {
            return LayoutManager.SaveGadget(this, _parentNode, _document);
        }
        #endregion
    }
}
