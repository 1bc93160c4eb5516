/*
 * Routes editor input to a CodeCompletionWindow that it owns. Key presses reach the window only
 * when a document with a client is loaded, while typed characters always reach it. A mouse down in
 * the editor, or a focus loss to anything outside the window, schedules a dismissal that runs once
 * after the next layout pass.
 */
namespace SolbeTec.GUI.Gadgets.TextEditor2.Components;

using global::Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using static SolbeTec.TextEditor2.Folding;

public sealed class CodeCompletionComponent: TextEditorComponent
{
    public override int Priority => -100;
    
    private readonly CodeCompletionWindow window;
    
    public CodeCompletionComponent(TextEditorPanel panel): base(panel)
    {
        window = new CodeCompletionWindow(panel);
    }

    /// <summary>
    /// Destroys the completion window that this component created.
    /// </summary>
    public override void Destroy()
    {
        window.Destroy();
    }

    public override bool OnKeyDown(
        Key key,
        Scancode scanCode,
        KeyModifiers modifiers,
        bool repeat
    )
    {
        // Without a document client, keys pass through unhandled.
        if (Document == null || Document.Client == null)
            return false;

        return window.OnKeyDown(key, scanCode, modifiers, repeat);
    }

    public override bool OnTextInput(char ch)
    {
        // Every character is forwarded, even when the document has no client.
        switch (ch)
        {
            default:
                return window.OnTextInput(ch);
        }
    }

    public override void OnFocusChanged(bool focus)
    {
        if (focus)
            return;

        // Don't dismiss when we click on the dialog window
        var parent = IDE.WindowManager.ActiveGadget;
        // Walks up from the newly active gadget, and if any ancestor is the completion window,
        // focus moved into the popup, so it stays open.
        while (parent != null)
        {
            if (ReferenceEquals(parent, window.window))
                return;
            else
                parent = parent.parent;
        }
        
        // Dismissal is deferred to the next post-layout pass instead of closing the window during
        // the focus change.
        WindowManager.OnPostLayout.DoOnce(window.Dismiss);
    }

    public override void OnMouseDown(
        float mousex,
        float mousey,
        Core.Utils.eMouseButtons buttons
    )
    {
        // Any button press inside the editor schedules the same deferred dismissal.
        WindowManager.OnPostLayout.DoOnce(window.Dismiss);
    }
}
