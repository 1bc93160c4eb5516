using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.GUI.Styles;


namespace SolbeTec.GUI.Gadgets.Inspector.Room
{
  /// <summary>
  /// Category header whose checkbox stands in for the inspectable's value, so the panel itself can
  /// act as the bound input.
  /// </summary>
  class InspectorLayerEffectsCategoryPanel : InspectorCategoryPanel, IInspectorInputGadget
  {
    /// <summary>
    /// The checkbox that we use to proxy the "value" of the inspectable.
    /// </summary>
    private CheckBox m_enabledCheckbox;


    public InspectorLayerEffectsCategoryPanel()
    {
      // Allow the inspectable to be bound directly.
      AllowInspectableBinding = true;


      // Check box on the right to enable/disable the module.
      m_enabledCheckbox = new CheckBox();
      m_enabledCheckbox.StyleName = "visible_checkbox_stack";
      m_enabledCheckbox.CheckBoxStyle = "visible_checkbox";
      m_enabledCheckbox.Right = GUIMeasurement.DpiPixels(8);
      m_enabledCheckbox.MarginRight = GUIMeasurement.DpiPixels(8);
      // The checkbox goes into column 2 of the header stack.
      m_headerStack.AddChildGadget(m_enabledCheckbox, 0, 2, 1, 1);
    } // InspectorLayerEffectsCategoryPanel (el)


    #region IInspectorInputGadget
    //.. IInspectorGadget .......................................................

    #region IInputGadget

    //.. IInputGadget ............................................................


    /// <summary>
    /// Not a lengthy input operation.
    /// </summary>
    public bool IsLengthyInputOperation
    {
      get { return false; }
    }


    /// <summary>
    /// Don't block shortcuts.
    /// </summary>
    public bool BlockShiftShortcuts
    {
      get { return false; }
    }


    /// <summary>
    /// See IInputGadget members.
    /// Directly use checkbox' event.
    /// </summary>
    public ref WeakEventStruct<InputValueChanged> OnValueChanged
    {
      // The checkbox's own event is returned by reference, so subscribers are attached straight to
      // the checkbox.
      get { return ref m_enabledCheckbox.OnValueChanged; }
    }

    /// <summary>
    /// Hook directly on value changed.
    /// </summary>
    public bool HookOnValueChanged
    {
      get {
        return true;
      }
    }
    //.. @@@@@ ..................................................................

    #endregion IInputGadget


    /// <summary>
    /// State of the input.
    /// </summary>
    public eInspectorCoalesceState CurrentState
    {
      get;
      protected set;
    }


    /// <summary>
    /// Changes the inspector differing/reset state.
    /// </summary>
    /// <param name="_state"></param>
    public void ChangeInspectorState(eInspectorCoalesceState _state)
    {
      CurrentState = _state;
      // The state is passed on to the checkbox so the checkbox shows the differing or reset look.
      m_enabledCheckbox.ChangeInspectorState(_state);
    }


    /// <summary>
    /// Sets the input from the string representation of the value.
    /// </summary>
    /// <param name="_value"></param>
    public void ValueFromString(string _value)
    {
      m_enabledCheckbox.ValueFromString(_value);
    }


    /// <summary>
    /// Gets the string representation of the value.
    /// </summary>
    /// <returns></returns>
    public string ValueToString()
    {
      return m_enabledCheckbox.ValueToString();
    }
    #endregion IInspectorInputGadget
  } // class InspectorLayerEffectsCategoryPanel
}
