/*
 * An inspector multi-line text box that forwards each text change as a value change and can select
 * all its text on request.
 */
using SolbeTec.Inspector;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Inspector;

internal class InspectorMultiTextBox : MultiLineTextBox, IInspectorSelectable
{
    public InspectorMultiTextBox()
    {
        OnTextChanged.DoEveryTime(delegate (string _text)
        {
            OnValueChanged.Throw(_text);
        });
    }

    public void Select()
    {
        // Deferred until after layout, and skipped if the box was destroyed in the meantime.
        WindowManager.OnPostLayout.DoOnce(
                delegate ()
                {
                    if (!Destroyed)
                    {
                        SelectAll();
                        SetTextCursorToEnd();
                        IDE.WindowManager.SetFocus(this);
                    }
                });
    }
}
