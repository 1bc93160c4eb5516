/*
 * Base for one editable channel of a sequence parameter, holding a stored value and an optional
 * pending delta. Setting either one redraws the control through UpdateFieldValue, and changing the
 * delta or auto-record restyles it through UpdateFieldDelta based on HasModifications. Subclasses
 * create their control in InitField and raise the editing and value events that the container
 * listens to.
 */
namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
	using System.Linq;
	using Core.Utils;
	using SolbeTec.Sequences;

	// Container for different fields that can exist in a
	// Dope sheet Hierarchy Item Channel View
	public class SequenceDopeSheetHierarchyItemChannelField : StackPanel
	{
		public virtual string FieldStyle
		{
			get { return m_fieldStyle; }
			set
			{
				// Applies the new style at once, picking the deactivated variant when the field is
				// deactivated.
				if (m_fieldStyle == value) return;
				m_fieldStyle = value;

				if (Field != null)
				{
					Field.ReactivatedStyle = m_fieldStyle;
					Field.DeactivatedStyle = m_fieldStyle + "_deactivated";
					if (Field.Deactivated)
					{
						Field.StyleName = Field.DeactivatedStyle;
					}
					else
					{
						Field.StyleName = m_fieldStyle;
					}
				}
			}
		}

		public object FieldValue
		{
			get { return m_fieldValue; }
			set
			{
				// Object == compares references, so a newly boxed but equal number still counts as
				// a change and triggers a redraw.
				if (m_fieldValue == value)
				{
					return;
				}

				m_fieldValue = value;
				UpdateFieldValue();
			}
		}

		public object FieldValueDelta
		{
			get { return m_fieldValueDelta; }
			set
			{
				if (m_fieldValueDelta == value)
				{
					return;
				}

				m_fieldValueDelta = value;
				UpdateFieldDelta();
				UpdateFieldValue();
			}
		}

		public virtual object FieldValueFinal
		{
			// By default a delta replaces the value; the numeric, audio and colour subclasses add
			// it instead.
			get { return m_fieldValueDelta ?? m_fieldValue; }
		}

		public virtual object FieldValueDefault
		{
			get
			{
				// Returns null when the parameter, its channels or this index is missing.
				if (m_parameter != null && m_parameter.KeyChannels != null && m_parameter.KeyChannels.Count() > m_channelIndex)
				{
					return m_parameter.KeyChannels[m_channelIndex].DefaultValue;
				}

				return null;
			}
		}

		public bool AutoRecord
		{
			get { return m_autoRecord; }
			set
			{
				if (m_autoRecord == value)
				{
					return;
				}

				m_autoRecord = value;
				UpdateFieldDelta();
			}
		}

		public virtual GUIBase Field { get; }
		public WeakEventStruct<ValueChangedCallback> OnValueChanged = new WeakEventStruct<ValueChangedCallback>();
		public WeakEventStruct<ValueChangedCallback> OnValueDeltaChanged = new WeakEventStruct<ValueChangedCallback>();
		public WeakEventStruct<EmptyCallback> OnBeganEditing = new WeakEventStruct<EmptyCallback>();
		public WeakEventStruct<EmptyCallback> OnFinishedEditing = new WeakEventStruct<EmptyCallback>();
		public WeakEventStruct<EmptyCallback> OnFieldLayoutChanged = new WeakEventStruct<EmptyCallback>();
		protected readonly SequenceParameter m_parameter;
		protected int m_channelIndex;
		protected string m_fieldStyle;
		protected object m_fieldValue;
		protected object m_fieldValueDelta;
		protected bool m_ignoreChange;
		protected bool m_autoRecord;

		public SequenceDopeSheetHierarchyItemChannelField(SequenceParameter _param, int _channelIdx)
		{
			m_parameter = _param;
			m_channelIndex = _channelIdx;

			ResizeMode = eStackPanelResizeMode.ResizeAll;

			// This runs inside the base constructor, so a subclass's InitField sees none of its
			// own constructor's assignments, and FieldStyle is still unset.
			Init();
		}

		private void Init()
		{
			InitField();
			OnDeactivatedChange.DoEveryTime(OnDeactivated);
		}

		protected virtual void OnDeactivated(bool _deactivated)
		{
		}

		public virtual void UpdateLayout()
		{
		}

		protected virtual void InitField()
		{
		}

		protected virtual void UpdateFieldValue()
		{
		}

		protected virtual void UpdateFieldDelta()
		{
			// Deactivated fields keep their style; active ones show a _delta variant while
			// modified.
			if (Field != null && !string.IsNullOrEmpty(FieldStyle) && !Field.Deactivated)
			{
				if (HasModifications())
				{
					Field.StyleName = m_fieldStyle + "_delta";
				}
				else
				{
					Field.StyleName = m_fieldStyle;
				}
			}
		}

		public virtual bool HasModifications()
		{
			return false;
		}
	}
}
