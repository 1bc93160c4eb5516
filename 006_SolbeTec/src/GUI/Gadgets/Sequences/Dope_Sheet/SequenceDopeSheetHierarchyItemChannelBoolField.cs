/*
 * Shows one channel of a sequence parameter as a checkbox. UpdateFieldValue pushes the pending
 * delta or stored value into the checkbox under the m_ignoreChange guard, and a user click is
 * reported as one complete edit.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
    /// <summary>
    /// Hierarchy item channel field type that accepts a boolean input (checkbox).
    /// </summary>
    public class SequenceDopeSheetHierarchyItemChannelBoolField : SequenceDopeSheetHierarchyItemChannelField
    {
        private CheckBox m_checkbox;

        public override GUIBase Field => m_checkbox;

        /// <summary>
        /// Falls back to false when the base gives no default, so the cast in UpdateFieldValue
        /// still has a bool to unbox when neither delta nor value is set.
        /// </summary>
        public override object FieldValueDefault
        {
            get
            {
                object ret = base.FieldValueDefault;
                if (ret != null)
                    return ret;

                return false;
            }
        }

        public SequenceDopeSheetHierarchyItemChannelBoolField(SequenceParameter _param, int _channelIdx)
            : base(_param, _channelIdx)
        {
        }

        protected override void InitField()
        {
            base.InitField();

            m_checkbox = new CheckBox();
            m_checkbox.OnValueChanged.DoEveryTime(OnFieldValueChanged);

            if (!string.IsNullOrEmpty(FieldStyle))
            {
                // Active and reactivated states share FieldStyle, and the deactivated style adds a
                // suffix, so a style "x" gets "x_deactivated".
                m_checkbox.StyleName = m_checkbox.ReactivatedStyle = FieldStyle;
                m_checkbox.DeactivatedStyle = FieldStyle + "_deactivated";
            }

            AddChildGadget(m_checkbox);
        }

        protected override void UpdateFieldValue()
        {
            base.UpdateFieldValue();

            // Raised so that OnFieldValueChanged returns early if setting Checked below fires the
            // checkbox event, which keeps a programmatic update from being reported as a user
            // edit.
            m_ignoreChange = true;
            // This throws if the value is not a bool. It reads the pending delta when one is set,
            // else the stored value, else the default.
            bool v = (bool)(m_fieldValueDelta ?? m_fieldValue ?? FieldValueDefault);
            m_checkbox.Checked = v;
            m_ignoreChange = false;
        }

        /// <summary>
        /// A toggle is a whole edit, so the began, value and finished events go out back to back
        /// with the new checked state.
        /// </summary>
        private void OnFieldValueChanged(string _value)
        {
            if (m_ignoreChange)
                return;

            OnBeganEditing.Throw();
            OnValueChanged.Throw(m_checkbox.Checked);
            OnFinishedEditing.Throw();
        }

        public override bool HasModifications()
        {
            return m_fieldValueDelta != null && (bool)m_fieldValueDelta != (bool)m_fieldValue;
        }

        #region GUI Callbacks

        /// <summary>
        /// The null check covers calls made before InitField has created the checkbox.
        /// </summary>
        protected override void OnDeactivated(bool _deactivated)
        {
            base.OnDeactivated(_deactivated);
            if (m_checkbox != null)
                m_checkbox.Deactivated = _deactivated;
        }

        #endregion
    }
}
