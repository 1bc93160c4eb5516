using Core.CoreOS.Input;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Explorer;

namespace SolbeTec.Plugins.CorePlugins.DnD.Utils
{
  /// <summary>
  /// Utility class for displaying a popup that allows for the selection of an item or an arbitrary expression
  /// to apply to. 
  /// 
  /// Activate builds the explorer window, using the provided DnDActionApplyTo and an ordered list of 
  /// items. Users can type into the text-box to apply to an arbitrary expression (resources use their name),
  /// or select one of the provided items. The result is reported as an eApplyToInput and its value.
  /// 
  /// You can use Activate(DnDActionApplyTo) to present the popup at the current mouse position, and add the
  /// OnApplyTo callback to get notified of updates.
  /// 
  /// _localisationArguments are simple key/value formatted arguments that can be applied to the caption of
  /// the popup.
  /// </summary>
  public class ApplyToExplorer
  {
    private readonly IModule m_module;
    private IWindowInterface m_windowInterface;

    public delegate void ApplyToSelected (eApplyToInput _input, object _value);
    public WeakEvent<ApplyToSelected> OnApplyTo;

    private eApplyToInput m_inputType;
    private object m_input;

    public ApplyToExplorer (IModule _module, IWindowInterface _windowInterface)
    {
      m_module = _module;
      m_windowInterface = _windowInterface;
    }

    public void Activate (DnDActionApplyTo _applyTo, IEnumerable<ListViewItem> _items, params string[] _localisationArguments)
    {
      AssetExplorer explorer = new AssetExplorer(m_module, "GMLVisualModule_ApplyToExplorer", null);

      foreach (ListViewItem item in _items)
        explorer.AddChildGadget(item, true);

      // Our extra property to apply to an arbitrary expression
      Grid expressionGrid = new Grid() { StyleName = "dnd_applyto_expression" };
      Label expressionLabel = new Label() { LocalisationCaption = "GMLVisualModule_ApplyTo_Expression" };

      DnDExpressionInput expressionInput = new DnDExpressionInput()
      {
        AcceptEmpty = true,
        RequireVariable = true,
        Width = new GUIAlignmentInput(100.0f, eGUIAlignmentMode.Percentage, false)
      };

      expressionInput.OnInputValueChanged += (string _oldvalue, string _newvalue) =>
      {
        m_inputType = eApplyToInput.Expression;
        // Only stored here; the value is reported when the popup closes.
        m_input = _newvalue; // Fetched when popup closes
      };

      // Add to GUI
      expressionGrid.AddChildGadget(expressionLabel, 0, 0, 1, 1);
      expressionGrid.AddChildGadget(expressionInput, 0, 1, 1, 1);

      explorer.SetExtraGUI(expressionGrid);

      // Resource selection
      explorer.OnItemSelected += (ListViewItem _item) =>
      {
        m_inputType = eApplyToInput.Item;
        m_input = _item;
      };

      // Pop closed
      explorer.OnActiveStateChange += (bool _state) =>
      {
        // The result is reported only once the popup deactivates, carrying whichever of the
        // expression or the item was changed last.
        if (!_state) // Pop closed
        {
          if (OnApplyTo != null)
            OnApplyTo.Throw(m_inputType, m_input);
        }
      };

      // Return commits the typed expression by closing the popup, which raises OnApplyTo.
      expressionInput.TextBox.OnKeyUp += (_key, _code) =>
      {
        if (_key == Key.KEY_RETURN)
          explorer.DeactivatePopup();
      };

      if (_applyTo.ApplyToResource)
        expressionInput.LoadFromCodeString(_applyTo.Resource.name);
      else
        expressionInput.LoadFromCodeString(_applyTo.Expression);

      // Loading the text above fires OnInputValueChanged, so the state is reset afterwards; a
      // popup closed without any choice reports None with a null value.
      m_input = null;
      m_inputType = eApplyToInput.None;

      explorer.LocalisationArguments = _localisationArguments;
      explorer.ActivateAtMouse(null, true, -1);
      // Set after activation, so the popup stays open when focus moves into the expression text
      // box; TestCanClose decides instead.
      explorer.CloseOnFocusLost = false;
      expressionInput.TextBox.OnCodeCompletionApplied += () =>
      {
        // Close after code-completion application
        explorer.DeactivatePopup();
      };

      explorer.TestCanClose = () =>
      {
        // Closing is held off while the code-completion window is open or the explorer has focus,
        // so picking a completion doesn't dismiss the popup early.
        return expressionInput.TextBox.CodeCompletionWin?.Active != true && !explorer.HasFocus;
      };
    }
  }
}
