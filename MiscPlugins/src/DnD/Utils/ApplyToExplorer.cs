/*
 * Shows a popup asset explorer listing the given items above an expression input, and reports the
 * user's pick when the popup closes. Selecting an item or editing the expression overwrites the
 * shared pair m_inputType and m_input, so the last action wins. The pair is reset to None and null
 * after the expression is preloaded, so the preload itself never counts as a choice. When the
 * explorer turns inactive, OnApplyTo listeners receive the pair. Pressing Enter or applying a code
 * completion closes the popup, and TestCanClose holds it open while the completion list is active
 * or the explorer has focus.
 */
using Core.CoreOS.Input;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.DnD.Arguments;
using SolbeTec.DnD.Definitions;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Explorer;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.DnD.Utils;

public class ApplyToExplorer
{
    private readonly IProvideIDE m_module;

    private IWindowInterface m_windowInterface;

    /// <summary>
    /// Raised once per close with the last recorded choice; listeners get None and null when the
    /// user picked nothing.
    /// </summary>
    public WeakEvent<ApplyToSelected> OnApplyTo = new WeakEvent<ApplyToSelected>();

    private eApplyToInput m_inputType;

    private object m_input;

    public delegate void ApplyToSelected(eApplyToInput _input, object _value);

    public ApplyToExplorer(IProvideIDE _module, IWindowInterface _windowInterface)
    {
        m_module = _module;
        m_windowInterface = _windowInterface;
    }

    public void Activate(DnDActionApplyTo _applyTo, IEnumerable<ListViewItem> _items, params string[] _localisationArguments)
    {
        var explorer = new AssetExplorer(m_module, "GMLVisualModule_ApplyToExplorer");

        foreach (var item in _items)
        {
            explorer.AddChildGadget(item);
        }

        var grid = new Grid() { StyleName = "dnd_applyto_expression" };
        var lblExpression = new Label() { LocalisationCaption = "GMLVisualModule_ApplyTo_Expression" };
        var expression = new DnDExpressionInput() { AcceptEmpty = true, RequireVariable = true, Width = new GUIAlignmentInput(100.0f) };
        expression.OnInputValueChanged.DoEveryTime(delegate (string _oldvalue, string _newvalue)
        {
            // Typing replaces any earlier item selection, and a later item selection replaces the
            // typed expression in turn.
            m_inputType = eApplyToInput.Expression;
            m_input = _newvalue;
        });

        grid.AddChildGadget(lblExpression, 0, 0, 1, 1);
        grid.AddChildGadget(expression, 0, 1, 1, 1);
        explorer.SetExtraGUI(grid);

        explorer.OnItemSelected.DoEveryTime(delegate (ListViewItem _item)
        {
            m_inputType = eApplyToInput.Item;
            m_input = _item;
        });

        explorer.OnActiveStateChange.DoEveryTime(delegate (bool _state)
        {
            // Only the switch to inactive reports a result; the true state raised on opening is
            // ignored.
            if (_state == true)
            {
                return;
            }

            if (OnApplyTo.HasListeners == true)
            {
                OnApplyTo.Throw(m_inputType, m_input);
            }
        });

        expression.TextBox.OnKeyUp.DoEveryTime(delegate (Key _key, Scancode _scancode)
        {
            if (_key != Key.Enter)
            {
                return;
            }

            explorer.DeactivatePopup();
        });

        if (_applyTo.ApplyToResource == true)
        {
            expression.LoadFromCodeString(_applyTo.Resource.name);
        }
        else
        {
            expression.LoadFromCodeString(_applyTo.Expression);
        }

        // Done after LoadFromCodeString, so any value-changed event raised by the preload is
        // discarded.
        m_input = null;
        m_inputType = eApplyToInput.None;
        explorer.LocalisationArguments = _localisationArguments;

        explorer.ActivateAtMouse(null, true);
        // Losing focus alone does not close the popup; closing goes through Enter, code completion
        // or TestCanClose.
        explorer.CloseOnFocusLost = false;
        expression.TextBox.OnCodeCompletionApplied.DoEveryTime(delegate ()
        {
            explorer.DeactivatePopup();
        });

        // Returning false keeps the popup open.
        explorer.TestCanClose = delegate ()
        {
            if (expression.TextBox.CodeCompletionWin?.Active == true)
            {
                return false;
            }

            if (explorer.HasFocus == true)
            {
                return false;
            }

            return true;
        };
    }
}
