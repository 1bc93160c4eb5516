/*
 * Wraps one editing gadget for a single key channel of a SequenceParameter. It holds a base value
 * and an optional delta that overrides it. Subclasses supply the gadget through Field and fill in
 * InitField, UpdateFieldValue and HasModifications. The base class keeps the gadget's style name
 * in step with FieldStyle, switching between the plain, _deactivated and _delta variants.
 */
using System;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Undo;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet
{
	/// <summary>
	/// Basic wrapper around a gadget to support interaction between a SequenceDopesheetHierarchyItemChannel and that object.
	/// </summary>
	public class SequenceDopeSheetHierarchyItemChannelField : StackPanel
	{
		protected readonly SequenceParameter m_parameter;
		protected int m_channelIndex;
		protected string m_fieldStyle;
		protected object m_fieldValue;
		protected object m_fieldValueDelta;
		protected bool m_ignoreChange = false;
		protected bool m_autoRecord = false;

		#region CSS Properties
		public virtual string FieldStyle
		{
			get { return m_fieldStyle; }
			set
			{
				if (m_fieldStyle == value) return;
				m_fieldStyle = value;

				// The deactivated style is the base name plus _deactivated, and the style applied
				// now follows the field's current Deactivated state.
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
		#endregion

		public object FieldValue
		{
			get { return m_fieldValue; }
			set
			{
				// Values are objects compared by reference, so an equal value in a new box still
				// counts as a change and calls UpdateFieldValue.
				if (m_fieldValue == value) return;
				m_fieldValue = value;
				UpdateFieldValue();
			}
		}

		public object FieldValueDelta
		{
			get { return m_fieldValueDelta; }
			set
			{
				if (m_fieldValueDelta == value) return;
				m_fieldValueDelta = value;
				// Both the delta style and the shown value depend on the delta, so both are
				// refreshed.
				UpdateFieldDelta();
				UpdateFieldValue();
			}
		}


		public virtual object FieldValueFinal
		{
			get
			{
				// A non-null delta wins over the stored value: value 3 with delta 5 reports 5.
				if (m_fieldValueDelta != null) return m_fieldValueDelta;
				return m_fieldValue;
			}
		}

		public virtual object FieldValueDefault
		{
			get
			{
				// Returns the channel's default only when the parameter has more key channels than
				// m_channelIndex; otherwise it returns null.
				if ((m_parameter != null) && 
					(m_parameter.KeyChannels != null) && 
					(m_parameter.KeyChannels.Count() > m_channelIndex))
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
				if (m_autoRecord == value) return;
				m_autoRecord = value;
				UpdateFieldDelta();
			}
		}


		public virtual GUIBase Field
		{
			get;
		}

		public WeakEventStruct<ValueChangedCallback> OnValueChanged = new WeakEventStruct<ValueChangedCallback>();
		public WeakEventStruct<ValueChangedCallback> OnValueDeltaChanged = new WeakEventStruct<ValueChangedCallback>();

		public WeakEventStruct<EmptyCallback> OnBeganEditing = new WeakEventStruct<EmptyCallback>();
		public WeakEventStruct<EmptyCallback> OnFinishedEditing = new WeakEventStruct<EmptyCallback>();
		public WeakEventStruct<EmptyCallback> OnFieldLayoutChanged = new WeakEventStruct<EmptyCallback>();

		public SequenceDopeSheetHierarchyItemChannelField(SequenceParameter _param, int _channelIdx)
		{
			m_parameter = _param;
			m_channelIndex = _channelIdx;
			this.ResizeMode = eStackPanelResizeMode.LARGEST;

			// Init runs inside this constructor, so an overriding InitField runs before the
			// subclass constructor body and cannot rely on fields that body sets.
			Init();
		}

		private void Init()
		{
			InitField();
			OnDeactivatedChange.DoEveryTime(OnDeactivated);
		}

		protected virtual void OnDeactivated(bool _deactivated)
		{
			//do nothing, but allow subclasses to register
		}

		public virtual void UpdateLayout()
		{
			//do nothing, but allow subclasses to register
		}

		protected virtual void InitField()
		{
			//do nothing, but allow subclasses to register
		}

		protected virtual void UpdateFieldValue()
		{
			//do nothing, but allow subclasses to register
		}

		protected virtual void UpdateFieldDelta()
		{
			// Styles are swapped only while a field exists, a base style is set and the field is
			// active; since the base HasModifications returns false, the base class always applies
			// the plain style.
			if ((Field != null) && (string.IsNullOrEmpty(FieldStyle) == false) && (Field.Deactivated == false))
			{
				//only do this if we're not channel active, as the styles will get reset by the IsChannelEnabled() call anyway when they come in from unlocked...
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
