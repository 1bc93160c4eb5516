/*
 * Base for one row of the inspector variable list: a grid with a name label, an optional options
 * button and a value cell whose input gadget depends on the declared property type. It watches its
 * BaseProperty declaration. A type or range change rebuilds the input gadget, and a name or
 * description change refreshes the label caption and tooltip. Init attaches a named layout and
 * finds the value cell that CreateInputGadget fills. ValueSearchElement exposes the input's
 * current text for inspector search.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Resources.ObjectPropertyHelper;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    internal abstract class ObjPropPanelBase : Grid, IInspectorSearchable
    {
        public GMObject Object { get; private set; }


        /// <summary>
        /// InspectorObjVarList compares this flag when deciding whether a panel can be reused for a
        /// property.
        /// </summary>
        public virtual bool Inherited => false;

        // The base variable property declaration for an inherited variable property entry, or the new property declaration for
        // an object-local variable property entry. In either case, this IS NOT the same object as the property override.
        protected GMObjectProperty m_baseProperty;
        /// <summary>
        /// Swaps the change subscription to the new declaration. Setting null only unsubscribes, as
        /// Destroy does, and the label caption is refreshed only if the label already exists.
        /// </summary>
        public GMObjectProperty BaseProperty
        {
            get => m_baseProperty;

            protected set
            {
                if (m_baseProperty == value)
                    return;

                if (m_baseProperty != null)
                    m_baseProperty.StopWatchingForChange(BasePropertyChanged);

                m_baseProperty = value;

                if (m_baseProperty != null)
                {
                    m_baseProperty.StartWatchingForChange(BasePropertyChanged);

                    UpdateLabelButtonTooltip();

                    if (m_nameLabel != null)
                        m_nameLabel.Caption = VariableNameCaption;
                }
            }
        }

        /// <summary>
        /// Marks that no input gadget is built for a type yet. CreateInputGadget rebuilds whenever
        /// varType differs from this value.
        /// </summary>
        protected eObjectPropertyType m_currentVarType = unchecked((eObjectPropertyType)(-1));
        protected IWindowInterface WinInterface;

        protected InspectorObjVarList m_container;
        protected GUIBase m_inputgadget;
        protected IVariableHelper m_inputHelper;
        protected GUIBase m_valueCell;
        protected Button m_options;
        protected Label m_nameLabel;
        protected string VariableNameCaption
        {
            get
            {
                // The friendly name is used only when the list's preference is on and the name is
                // non-empty. Without a container the plain varName is shown.
                if (m_container?.ShowFriendlyNames == true && !String.IsNullOrEmpty(m_baseProperty.varFriendlyName))
                    return m_baseProperty.varFriendlyName;

                return m_baseProperty.varName;
            }
        }
        /// <summary>
        /// Null when there is no declaration or when its parent is not a GMObject.
        /// </summary>
        protected GMObject BasePropertyObject => m_baseProperty?.parent as GMObject;


        public ObjPropPanelBase(GMObject _obj, IWindowInterface _wi, InspectorObjVarList _container)
        {
            WinInterface = _wi;
            m_container = _container;

            StyleName = "ins_objprop_grid";
            HeightFlags = eGUIAlignmentFlags.NoDim;

            Object = _obj;
        }

        public override void Destroy()
        {
            // Unsubscribes from the declaration before the gadget tree is torn down.
            BaseProperty = null;

            m_inputgadget?.Destroy();
            m_inputgadget = null;

            base.Destroy();
        }

        public override bool Deactivated
        {
            get => base.Deactivated;
            set
            {
                if (value != m_deactivated)
                {
                    // Applies the flag to every gadget in the subtree (the callback returns true
                    // to keep walking). Unlike the list, a panel can be reactivated.
                    this.TraverseGadgets((_g) =>
                    {
                        _g.Deactivated = value;
                        return true;
                    }, true);
                    m_deactivated = value;
                }
            }
        }

        protected void Init(string _layout)
        {
            LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID(_layout));

            // m_valueCell must be set before CreateInputGadget, which adds the input gadget to it.
            m_valueCell = FindGadget("value_cell");
        }

        protected void BasePropertyChanged(object _sender, string _property)
        {
            if (_property == "varType")
            {
                UpdateInputGadget();
            }
            else if (_property == "rangeEnabled")
            {
                // Force rebuild of input gadget (can't guarantee values are onscreen yet so can't handle the event)
                m_currentVarType = unchecked((eObjectPropertyType)(-1));
                UpdateInputGadget();
            }
            else if (_property == "varFriendlyName" || 
                _property == "varDescription" ||
                _property == "varName")
            {
                // Update tooltip and label caption
                if (m_nameLabel != null)
                    m_nameLabel.Caption = VariableNameCaption;

                UpdateLabelButtonTooltip();
            }
        }

        protected abstract void UpdateLabelButtonTooltip();

        protected bool CreateInputGadget()
        {
            // Rebuilds only when the type changed. The return value tells overrides whether the
            // new gadget must be bound again.
            if (m_currentVarType != m_baseProperty.varType)
            {
                m_currentVarType = m_baseProperty.varType;

                m_inputgadget?.Destroy();
                m_inputHelper?.Destroy();
                m_inputgadget = ObjectPropertyHelper.CreateInputByType(WinInterface, m_baseProperty.varType, out m_inputHelper);
                m_valueCell.AddChildGadget(m_inputgadget);

                // Setup for viewing the base variable value (will be overrided later for per-instance variables)
                m_inputHelper.Setup(WinInterface, m_inputgadget, m_baseProperty);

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

        }

        protected static bool HasOptionsLayout(eObjectPropertyType _type)
        {
            // A property type has options only if a layout named after it exists.
            return LayoutManager.RetrieveLayoutID("ObjEd_PropertyOptionsContent_" + _type.ToString()) != null;
        }

        public InspectorSearchElement ValueSearchElement
        {
            get
            {
                if (m_inputgadget != null)
                {
                    GUIBase inputElement = m_inputgadget;
                    // Drills down to the actual editable element: the first enabled IInputGadget
                    // child, or the inner text box of a NumericTextBox or Slider. Elements that
                    // are themselves IInspectorSearchable give null.
                    if (!(inputElement is IInputGadget))
                    {
                        inputElement = m_inputgadget.ChildGadgets?.Find(_g => !_g.Disabled && _g is IInputGadget);
                    }
                    if (inputElement is NumericTextBox)
                    {
                        inputElement = ((NumericTextBox)inputElement).TextBox;
                    }
                    else if (inputElement is Slider)
                    {
                        inputElement = ((Slider)inputElement).InternalTextBox?.TextBox;
                    }

                    if (inputElement is IInputGadget && !(inputElement is IInspectorSearchable))
                    {
                        return new InspectorSearchElement(inputElement, ((IInputGadget)inputElement).ValueToString());
                    }
                }
                return null;
            }
        }

        public virtual IEnumerable<InspectorSearchElement> SearchElements => null;
    }
}
