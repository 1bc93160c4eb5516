/*
 * Shows one boolean channel as a checkbox and reports each toggle as a complete edit.
 */
namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
	using SolbeTec.Sequences;

	public class SequenceDopeSheetHierarchyItemChannelBoolField : SequenceDopeSheetHierarchyItemChannelField
	{
		private CheckBox m_checkbox;

		public override GUIBase Field { get { return m_checkbox; } }
		public override object FieldValueDefault
		{
			get
			{
				var def = base.FieldValueDefault;
				if (def != null)
				{
					return def;
				}

				return false;
			}
		}

		public SequenceDopeSheetHierarchyItemChannelBoolField(SequenceParameter _param, int _channelIdx) : base(_param, _channelIdx)
		{
		}

		protected override void InitField()
		{
			base.InitField();

			m_checkbox = new CheckBox();
			m_checkbox.OnValueChanged.DoEveryTime(this.OnFieldValueChanged);

			if (!string.IsNullOrEmpty(FieldStyle))
			{
				m_checkbox.StyleName = m_checkbox.ReactivatedStyle = FieldStyle;
				m_checkbox.DeactivatedStyle = FieldStyle + "_deactivated";
			}

			AddChildGadget(m_checkbox);
		}

		protected override void UpdateFieldValue()
		{
			base.UpdateFieldValue();

			// Setting Checked fires the checkbox's change event; this flag makes
			// OnFieldValueChanged drop it, so a redraw is not reported as an edit.
			m_ignoreChange = true;

			// Shows the pending delta when one is set, else the stored value, else the default.
			bool val = (bool)(m_fieldValueDelta ?? m_fieldValue ?? FieldValueDefault);
			m_checkbox.Checked = val;

			m_ignoreChange = false;
		}

		private void OnFieldValueChanged(string _value)
		{
			if (m_ignoreChange)
				return;

			// A toggle is a one-step edit, so the begin, value and finish events are raised
			// together.
			OnBeganEditing.Throw();
			OnValueChanged.Throw(m_checkbox.Checked);
			OnFinishedEditing.Throw();
		}

		public override bool HasModifications()
		{
			// Modified only while a delta exists and differs from the stored value; here the delta
			// is the new value itself, not a difference.
			return m_fieldValueDelta != null && !((bool)m_fieldValueDelta == (bool)m_fieldValue);
		}

		protected override void OnDeactivated(bool _deactivated)
		{
			base.OnDeactivated(_deactivated);

			if (m_checkbox != null)
			{
				m_checkbox.Deactivated = _deactivated;
			}
		}
	}
}
