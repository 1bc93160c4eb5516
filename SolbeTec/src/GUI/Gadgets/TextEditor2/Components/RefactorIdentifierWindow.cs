/*
 * Renames the identifier under the text editor's cursor through the document's language client.
 * Show reads the word at the cursor and opens the dialog only if a non-blank word is found. The
 * constructor loads the layout, wires Apply, Cancel and Escape, and pre-fills the box with the old
 * name. Apply requests a rename, and on the next post-layout pass applies the returned workspace
 * edit, renames a project resource of the same name, closes the window and returns focus to the
 * parent.
 */
using System;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components;

public sealed class RefactorIdentifierWindow : Window
{
    private readonly TextEditorPanel textEditorPanel;
    private readonly string oldIdentifier;
        
    /// <summary>
    /// Each access looks the gadget up by name in the loaded layout, so these properties can only
    /// be used after the layout is added in the constructor.
    /// </summary>
    private Label LabelOldIdentifier => FindGadget<Label>("LabelOldIdentifier");
    private TextBox TextBoxNewIdentifier => FindGadget<TextBox>("TextBoxNewIdentifier");
    private Button ButtonApply => FindGadget<Button>("ButtonApply");
    private Button ButtonCancel => FindGadget<Button>("ButtonCancel");

    public RefactorIdentifierWindow(TextEditorPanel textEditorPanel, string oldIdentifier)
    {
        this.textEditorPanel = textEditorPanel ?? throw new ArgumentNullException(nameof(textEditorPanel));
        this.oldIdentifier = oldIdentifier ?? throw new ArgumentNullException(nameof(oldIdentifier));
            
        // The layout must be added and created before any gadget property is read below.
        LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("RefactorDialog"));
        LayoutCreated();

        LocaliseTitle = "Feather_RefactorDialog_Title";
        AcceptButtonID = nameof(ButtonApply);
        WindowFlags = eWindowFlags.CloseButton | eWindowFlags.DockingDisabled | eWindowFlags.DesktopTransferDisabled;
        Width = new GUIAlignmentInput(360, eGUIAlignmentMode.Pixel);
        Height = new GUIAlignmentInput(150, eGUIAlignmentMode.Pixel);
        LabelOldIdentifier.Caption = Language.GetString("Feather_RefactorDialog_Content1", oldIdentifier);
            
        ButtonApply.OnButtonClick.DoEveryTime(ButtonApply_OnClick);
        ButtonCancel.OnButtonClick.DoEveryTime(ButtonCancel_OnClick);
        // Escape is handled both when the text box has focus and when the window itself has it.
        TextBoxNewIdentifier!.OnKeyDown.DoEveryTime(OnKeyDownCallback);
        OnKeyDown!.DoEveryTime(OnKeyDownCallback);

        // The text box is pre-filled and fully selected, so typing replaces the old name at once.
        TextBoxNewIdentifier.Text = oldIdentifier;
        TextBoxNewIdentifier.SelectAll();
    }

    private async void ButtonApply_OnClick()
    {
        IDE.WindowManager.UpdateProgressBar("LSP_Progress", 0.1f, true, "Refactoring...");
        var newIdentifier = TextBoxNewIdentifier.Text;
        var client = textEditorPanel.Document.Client;
        OmniSharp.Extensions.LanguageServer.Protocol.Models.WorkspaceEdit wsEdit;
        try
        {
            // The cursor position is read at click time, not when the dialog opened, so the
            // request targets wherever the cursor is now.
            wsEdit = await client.AsyncRequestRenameIdentifier(textEditorPanel.Document.SourceFile, textEditorPanel.Cursor.Line, textEditorPanel.Cursor.Character, newIdentifier);
        }
        catch (Exception ex)
        {
            // On a failed request the error is logged and the progress bar ends as failed, but the
            // window stays open for another try.
            StudioConsole.WriteLine(eOutputStream.Output, "Error applying refactor - " + ex.Message);
            IDE.WindowManager.CompleteProgressBar("LSP_Progress", false);
            return;
        }

        // A null edit means there is nothing to apply; the progress bar fails and the window stays
        // open.
        if (wsEdit is null)
        {
            IDE.WindowManager.CompleteProgressBar("LSP_Progress", false);
            return;
        }
            
        WindowManager.OnPostLayout.DoOnce(() =>
        {
            // Quick update message to see something is happening
            IDE.WindowManager.UpdateProgressBar("LSP_Progress", 0.5f, true, "Refactoring...");
            client.ApplyWorkspaceEdit(wsEdit);

            // Only one resource is looked up, by exact old name; if there is none, only the code
            // edit is applied.
            var oldResource = SolbeTec.Resources.ProjectInfo.Current.FindResourceByName(oldIdentifier);
            if (oldResource is not null)
            {
                oldResource.name = newIdentifier;
            }
            
            IDE.WindowManager.CompleteProgressBar("LSP_Progress");
            // Closes with the Cancel reason even after a successful rename.
            Close(eWindowCloseReason.Cancel);
            IDE.WindowManager.SetFocus(parent);
        });
    }
        
    private void ButtonCancel_OnClick()
    {
        Close(eWindowCloseReason.Cancel);
        IDE.WindowManager.SetFocus(parent);
    }

    /// <summary>
    /// Returns true only for Escape, after cancelling; every other key returns false and is left
    /// unconsumed.
    /// </summary>
    private bool OnKeyDownCallback(Key key, Scancode scanCode, KeyModifiers modifiers, bool repeat)
    {
        if (key == Key.Escape)
        {
            ButtonCancel_OnClick();
            return true;
        }
        return false;
    }

    public static void Show(TextEditorPanel textEditorPanel)
    {
        // For example, a cursor inside "count" yields "count"; no word or a blank word means no
        // dialog opens.
        if (!textEditorPanel.Document.Lines.GetWordAtPosition(textEditorPanel.Cursor.Line, textEditorPanel.Cursor.Character, true, out string currentWord, out int cursorRelativePos, out _) || string.IsNullOrWhiteSpace(currentWord))
        {
            return;
        }

        var refactorWindow = new RefactorIdentifierWindow(textEditorPanel, currentWord);
        IDE.WindowManager.AddWindow(refactorWindow);
        IDE.WindowManager.SetFocus(refactorWindow);
        // The window is focused first, then its text box, so keystrokes go straight into the
        // new-name field.
        IDE.WindowManager.SetFocus(refactorWindow.TextBoxNewIdentifier);
    }
}
