/*
 * Opens a go-to-line dialog on the GoToLine hotkey, prefilled with the cursor's one-based line
 * number. On OK or Enter it moves the cursor to the start of the entered line, converted back to
 * zero-based, and returns focus to the editor; only one dialog is tracked at a time.
 */
using Core.CoreOS.Input;
using System.Linq;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.TextEditor2;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components
{
	public sealed class GoToLineComponent : TextEditorComponent
	{
		public override int Priority => -99;

		public GoToLineComponent(TextEditorPanel panel) : base(panel)
		{

		}

		public override bool OnKeyDown(Key key, Scancode scanCode, KeyModifiers modifiers, bool repeat)
		{
			if (Hotkey.IsPressed("GoToLine"))
			{
				ShowDialog();
			}
			else
			{
				return false;
			}
			return true;
		}

		private Gadgets.Window dialog;

		/// <summary>
		/// Any dialog still open is closed before a new one is built from the layout.
		/// </summary>
		public void ShowDialog()
		{
			// If the dialog box is already active, close it before we proceed to create a new one to prevent conflicts
			if (dialog != null)
			{
				dialog.Close(eWindowCloseReason.Cancel);
				dialog = null;
			}

			var layout = Layout.LayoutManager.CreateLayout("TextEditor_GotoLineDialog");
			dialog = layout.FirstOrDefault() as Gadgets.Window;

			var okButton = dialog.FindGadget<Gadgets.Button>("button_ok");
			var cancelButton = dialog.FindGadget<Gadgets.Button>("button_cancel");
			var textbox = dialog.FindGadget<Gadgets.NumericTextBox>("gotoline_textbox");
			var label = dialog.FindGadget<Gadgets.Label>("gotoline_label");

			// The label arguments give the valid range; for example, a 250-line document gives 1
			// and 250.
			label.LocalisationArguments = new string[] { "1", Document.Lines.Count.ToString() };

			dialog.OnDestroyed.DoEveryTime(_g =>
			{
				// Comparing with the current dialog stops an older, closed dialog from clearing
				// the reference to a newer one.
				if (_g == dialog)
				{
					dialog = null;
				}
			});

			void GoToEnteredLine()
			{
				// Entering 12 puts the cursor at line index 11, column 0.
				var lineNo = (int)textbox.Value;
				var normalizedLineNo = lineNo - 1;
				this.Cursor.Set(normalizedLineNo, 0);
				dialog.Close(eWindowCloseReason.Cancel);
				IDE.WindowManager.SetFocus(Panel);
			}

			cancelButton.OnButtonClick.DoEveryTime(() => dialog.Close(eWindowCloseReason.Cancel));
			okButton.OnButtonClick.DoEveryTime(GoToEnteredLine);
			textbox.TextBox.OnKeyDown.DoEveryTime((Key _key, Scancode a, KeyModifiers b, bool c) =>
			{
				if (_key == Key.Enter)
				{
					GoToEnteredLine();
				}
				else if (_key == Key.Escape)
				{
					dialog.Close(eWindowCloseReason.Cancel);
				}
				// Returning false leaves the key unhandled, so other handlers still receive it.
				return false;
			});

			var lineNumber = Cursor.Line;
			var normalizedLineNumber = lineNumber + 1;

			textbox.Text = normalizedLineNumber.ToString();
			textbox.AlwaysSelectOnFocus = true;
			Panel.Window.AddGadget(dialog);

			// Set focus to dialog
			IDE.WindowManager.SetFocus(textbox.TextBox);
		}
	}
}
