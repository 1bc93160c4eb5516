using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Inspector.RoomUI
{
  /// <summary>
  /// Grid of nine toggle buttons for picking a UI anchor. The value is shown by pressing the one
  /// matching button.
  /// </summary>
  public class InspectorUIAnchor
    : Grid
    , IInspectorInputGadget
  {
    /// <summary>
    /// Value of the control
    /// </summary>
    private eOrigin m_value;
    /// <summary>
    /// The buttons that control sprite offset, these are arranged in a grid
    /// in the constructor, the tag contains the actual origin that relates to the
    /// button
    /// </summary>
    private ToggleButton[] mButtons = new ToggleButton[9];


    /// <summary>
    /// Constructor
    /// </summary>
    public InspectorUIAnchor()
    {
      // Allow the inspectable to be bound directly.
      AllowInspectableBinding = true;


      StyleName = "ins_ui_anchor_grid";

      ContentColour = Core.Utils.Colour.White;
      HandleMouseEvents = true;

      for (int i = 0; i < mButtons.Length; ++i)
      {
        ToggleButton button = new ToggleButton();
        // Button i maps to eOrigin value i, so the first nine eOrigin values must cover the grid
        // in row-major order. For example, i = 5 goes to row 1, column 2.
        eOrigin origin = (eOrigin)i;
        button.Tag = origin;
        button.StyleName = "anchor_button_up";
        button.OnButtonClick.DoEveryTime(() =>
        {
          // The lambda captures the local origin, not i, so each button sets its own origin.
          Value = origin;
        });
        mButtons[i] = button;
        int idCol = i % 3;
        int idRow = i / 3;
        AddChildGadget(button, idRow, idCol, 1, 1);
      }
    }


    /// <summary>
    /// The selected anchor origin.
    /// </summary>
    public eOrigin Value
    {
      get { return m_value; }
      set
      {
        // Buttons are synced before the change check, so a click on the pressed button, which
        // toggles it, is pressed again.
        foreach(ToggleButton button in mButtons)
        {
          bool pressed = ((eOrigin)button.Tag == value);
          if(button.Pressed != pressed)
          {
            button.Pressed = pressed;
          }
        }

        // The event fires only when the value really changes. It carries the enum name as text.
        if (value != m_value)
        {
          m_value = value;
          OnValueChanged.Throw(ValueToString());
        }
      }
    }


    //.. IInspectorGadget compliance code .......................................

    #region IInspectorGadget
    //.. IInspectorGadget .......................................................

    #region IInputGadget

    //.. IInputGadget ............................................................


    /// <summary>
    /// Directly use our event.
    /// </summary>
    private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();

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
    /// See IInputGadget.
    /// </summary>
    public ref WeakEventStruct<InputValueChanged> OnValueChanged 
    { 
      get => ref m_backing_OnValueChanged; 
    }
    //.. @@@@@ ..................................................................

    #endregion IInputGadget

    /// <summary>
    /// Just directly hook on value changed and not int he input.
    /// </summary>
    public bool HookOnValueChanged
    {
      get { return true; }
    }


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

      // Identical values give the grid its own style back. Every other state uses the differing style.
      StyleName = (_state == eInspectorCoalesceState.Identical) ? "ins_ui_anchor_grid" : "button_inspector_differing";
    }


    /// <summary>
    /// Sets the input from the string representation of the value.
    /// </summary>
    /// <param name="_value"></param>
    public void ValueFromString(string _value)
    {
      eOrigin origin;
      // A string that does not parse gives default(eOrigin), which selects button 0.
      System.Enum.TryParse<eOrigin>(_value, out origin);

      Value = origin;
    }


    /// <summary>
    /// Gets the string representation of the value.
    /// </summary>
    /// <returns></returns>
    public string ValueToString()
    {
      return Value.ToString();
    }
    #endregion IInspectorGadget
  }
}
