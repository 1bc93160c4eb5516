/*
 * One variable row in the inspector's variable list: a grid built from a named layout, with a
 * value cell holding an input gadget made for the variable's type. The row watches its base
 * property and rebuilds the input when the type or the range setting changes. It also offers the
 * input's value as a search element. Setup, Inherited, UpdateInputGadget and SearchElements are
 * virtual so that derived panels can change them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.DnD;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI.Layout;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Resources.ObjectPropertyHelper;

namespace SolbeTec.GUI.Gadgets.Inspector
{
	internal class ObjPropPanelBase : Grid, IInspectorSearchable
	{
		protected IWindowInterface				WinInterface;
		protected InspectorObjVarList			m_container;
		
		protected GUIBase						m_inputgadget;
		protected IVariableHelper				m_inputHelper;
		protected GUIBase m_valueCell;
		protected Button m_options;
		protected GMObjectProperty				m_baseProperty;
		/// <summary>
		/// Starts at -1, so the first CreateInputGadget call builds an input unless varType is
		/// itself -1.
		/// </summary>
		protected eObjectPropertyType				m_currentVarType = (eObjectPropertyType)(-1);

		public GMObject							Object { get; private set; }

		public virtual bool						Inherited
		{
			get
			{
				return false;
			}
		}

		public GMObjectProperty BaseProperty
		{
			get { return m_baseProperty; }
			protected set
			{
				// Moves the change subscription to the new property; Destroy assigns null to
				// unsubscribe.
				if(m_baseProperty == value)
				{
					return;
				}
				if(m_baseProperty != null)
				{
					m_baseProperty.StopWatchingForChange(BasePropertyChanged);
				}
				m_baseProperty = value;
				if(m_baseProperty != null)
				{
					m_baseProperty.StartWatchingForChange(BasePropertyChanged);
				}
			}
		}

		protected GMObject BasePropertyObject
		{
			get { return BaseProperty?.parent as GMObject; }
		}
		
		public ObjPropPanelBase(GMObject _obj, IWindowInterface _wi, InspectorObjVarList _container)
		{
			WinInterface = _wi;
			m_container = _container;
			StyleName = "ins_objprop_grid";
			HeightFlags = eGUIAlignmentFlags.None;
			Object = _obj;
		}

		public override void Destroy()
		{
			BaseProperty = null;
			m_inputgadget?.Destroy();
			m_inputgadget = null;
			base.Destroy();
		}

		public override bool Deactivated
		{
			get
			{
				return base.Deactivated;
			}
			set
			{
				// The new state is pushed to every child gadget recursively before it is recorded,
				// and this applies to reactivation as well.
				if(value != m_deactivated)
				{
					TraverseGadgets(_g =>
					{
						_g.Deactivated = value;
						return true;
					}, true);

					m_deactivated = value;
				}
			}
		}

		/// <summary>
		/// This must run before CreateInputGadget, which adds the input to the value_cell found
		/// here.
		/// </summary>
		protected void Init(string _layout)
		{
			LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID(_layout));

			m_valueCell = FindGadget("value_cell");
		}

		protected void BasePropertyChanged(object _sender, string _property)
		{
			if(_property == "varType")
			{
				UpdateInputGadget();
			}
			else if(_property == "rangeEnabled")
			{
				// Resetting the cached type forces a rebuild with an unchanged varType, so the
				// input is set up again against the property's new range setting.
				m_currentVarType = (eObjectPropertyType)(-1);
				UpdateInputGadget();
			}
		}

		protected bool CreateInputGadget()
		{
			// Returns true only when the type differs from the one last built; the old gadget and
			// helper are destroyed and then replaced.
			if(m_currentVarType != BaseProperty.varType)
			{
				m_currentVarType = BaseProperty.varType;

				m_inputgadget?.Destroy();
				m_inputHelper?.Destroy();

				m_inputgadget = ObjectPropertyHelper.CreateInputByType(WinInterface, BaseProperty.varType, out m_inputHelper);
				m_valueCell.AddChildGadget(m_inputgadget);
				m_inputHelper.Setup(WinInterface, m_inputgadget, BaseProperty);

				return true;
			}
			return false;
		}

		protected virtual bool UpdateInputGadget()
		{
			return CreateInputGadget();
		}

		public virtual void Setup(GMOverriddenProperty _overriddenProp, GMOverriddenProperty _instanceOverride)
		{
			// Do nothing
		}

		protected static bool HasOptionsLayout(eObjectPropertyType _type)
		{
			// True when a layout exists whose name is ObjEd_PropertyOptionsContent_ followed by
			// the type's enum name.
			return LayoutManager.RetrieveLayoutID("ObjEd_PropertyOptionsContent_" + _type.ToString()) != null;
		}
		public InspectorSearchElement ValueSearchElement
		{
			// Looks for the real text input: the gadget itself or its first enabled input child,
			// unwrapping NumericTextBox and Slider to their inner text box. Returns null when none
			// is found or the input already implements IInspectorSearchable.
			get
			{
				if(m_inputgadget != null)
				{
					GUIBase input = m_inputgadget;
					if(!(input is IInputGadget))
					{
						input = m_inputgadget.ChildGadgets?.Find(_g => !_g.Disabled && _g is IInputGadget);
					}
					// Try to get the inner text box
					if(input is NumericTextBox)
					{
						input = ((NumericTextBox)input).TextBox;
					}
					else if(input is Slider)
					{
						input = ((Slider)input).InternalTextBox?.TextBox;
					}
					// If this still isn't a searchable input, use the input's value string
					if(input != null && input is IInputGadget && !(input is IInspectorSearchable))
					{
						return new InspectorSearchElement(input, (input as IInputGadget).ValueToString(), null);
					}
				}

				return null;
			}
		}

		public virtual IEnumerable<InspectorSearchElement> SearchElements
		{
			get
			{
				// Override and return any extra elements in a class that inherits from this one
				return null;
			}
		}
	}
}
