/*
 * Shows a fixed-size rename dialog for a GML variable. The constructor loads the "RefactorDialog"
 * layout, fills the text box with the current identifier and wires the buttons and the Escape key.
 * Apply rewrites every script through a RenameIdentifierRewriter and, for asset-typed variables,
 * also renames the matching project resource. Both Apply and Cancel close the window and return
 * focus to the parent, and Show creates the dialog, adds it and focuses its text box.
 */
using System;
using Core.CoreOS.Input;
using DalroMex.Feather.GML.Rewriting;
using DalroMex.Feather.Rule.Compiler;
using DalroMex.Feather.Rule.Rewriting;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;

namespace DalroMex.Feather.GUI.Windows;

public sealed class ApplyRefactorWindow : Window
{
    private readonly GmlVariable oldVariable;

    public ApplyRefactorWindow(GmlVariable oldVariable)
    {
        if (oldVariable is null)
        {
            throw new ArgumentNullException(nameof(oldVariable));
        }

        // The layout must be added and LayoutCreated called before the gadget properties below are
        // read, since each of them looks its gadget up by name.
        LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("RefactorDialog"));
        LayoutCreated();

        LocaliseTitle = "Feather_RefactorDialog_Title";
        AcceptButtonID = "ButtonApply";

        // A window without resize flags can't be resized.
        WindowFlags = eWindowFlags.DragDisabled;
        // The dialog is fixed at 360 by 150 pixels.
        Width = new GUIAlignmentInput(360, eGUIAlignmentMode.Pixel, true);
        Height = new GUIAlignmentInput(150, eGUIAlignmentMode.Pixel, true);

        LabelOldIdentifier.Caption = Language.GetString("Feather_RefactorDialog_Content1", oldVariable.Identifier);

        ButtonApply.OnButtonClick += ButtonApply_OnClick;
        ButtonCancel.OnButtonClick += ButtonCancel_OnClick;
        TextBoxNewIdentifier.OnKeyDown += OnKeyDownCallback;
        // Escape is hooked on both the text box and the window, so it cancels whichever of the two
        // receives the key.
        OnKeyDown += OnKeyDownCallback;

        TextBoxNewIdentifier.Text = oldVariable.Identifier;
        // Selecting the prefilled name means the first keystroke replaces it.
        TextBoxNewIdentifier.SelectAll();
        this.oldVariable = oldVariable;
    }

    /// <summary>
    /// These are not cached: every access searches the window's gadgets again, and the `!` means a
    /// missing gadget only fails when it is used.
    /// </summary>
    private Label LabelOldIdentifier => FindGadget<Label>(nameof(LabelOldIdentifier))!;
    private TextBox TextBoxNewIdentifier => FindGadget<TextBox>(nameof(TextBoxNewIdentifier))!;
    private Button ButtonApply => FindGadget<Button>(nameof(ButtonApply))!;
    private Button ButtonCancel => FindGadget<Button>(nameof(ButtonCancel))!;

    private void ButtonApply_OnClick()
    {
        string newName = TextBoxNewIdentifier.Text;

        // Perform the variable rename across all scripts.
        FeatherRuntime.Rewriter.ApplyToAll(new RenameIdentifierRewriter(oldVariable, newName), true);

        // For asset variables the project resource with the old name is renamed as well, so the
        // rewritten code and the resource keep the same name.
        if (oldVariable.Type.Type == eGmlType.Asset)
        {
            // If no resource has the old name, only the code rename takes effect.
            ResourceBase? resource = ProjectInfo.Current.FindResourceByName(oldVariable.Identifier, null);
            if (resource is not null)
            {
                resource.name = newName;
            }
        }

        Close(eWindowCloseReason.Cancel);
        
        // UiDispatcher.Invoke runs the focus change at once on the main thread, and otherwise
        // queues it until the next WindowManager pre-process pass.
        UiDispatcher.Invoke(() => {
            FeatherModule.Instance.Ide.WindowManager.SetFocus(parent);
        });
    }

    private void ButtonCancel_OnClick()
    {
        Close(eWindowCloseReason.Cancel);
        FeatherModule.Instance.Ide.WindowManager.SetFocus(parent);
    }

    /// <summary>
    /// Returning true marks Escape as handled; every other key returns false and is left to other
    /// handlers.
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

    public static void Show(GmlVariable variable)
    {
        if (variable is null)
        {
            throw new ArgumentNullException(nameof(variable));
        }

        ApplyRefactorWindow window = new ApplyRefactorWindow(variable);

        FeatherModule.Instance.Ide.WindowManager.AddWindow(window);
        FeatherModule.Instance.Ide.WindowManager.SetFocus(window);
        // The window is focused first and then its text box, so typing goes straight into the new
        // name.
        FeatherModule.Instance.Ide.WindowManager.SetFocus(window.TextBoxNewIdentifier);
    }
}
