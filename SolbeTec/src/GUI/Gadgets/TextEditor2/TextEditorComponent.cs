using Core.CoreOS.Input;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using SolbeTec.Core.Utils;
using SolbeTec.TextEditor2;

namespace SolbeTec.GUI.Gadgets.TextEditor2
{
    /// <summary>
    /// Base for editor add-ons attached to a TextEditorPanel. Each hook is a no-op by default, so
    /// subclasses override only what they need.
    /// </summary>
    public abstract class TextEditorComponent
    {
        /* RAIL ENUM STARTS HERE - GRAPHICS ARE ON THE LEFT */
        public const int RailNone = -1;
        /// <summary>
        /// Breakpoints, bookmarks
        /// </summary>
        public const int RailTogglables = 10;
        /// <summary>
        /// Warnings, errors
        /// </summary>
        public const int RailContextual = 20;
        /// <summary>
        /// Line numbers
        /// </summary>
        public const int RailLineNumbers = 30;
        /// <summary>
        /// A column that contains [-] and [+] buttons to expand and
        /// collapse regions of code
        /// </summary>
        public const int RailFolding = 40;

        /// <summary>
        /// The editor uses this to order components.
        /// </summary>
        public abstract int Priority { get; }

        /// <summary>
        /// Specifies the gutter rail that this component should be drawn in
        /// </summary>
        public virtual int GutterRail => RailNone;

        /// <summary>
        /// Tells the editor what the width of your gutter graphics should be
        /// If you don't use the gutter, return 0
        /// </summary>
        public virtual float GutterWidth => 0f;

        protected TextEditorPanel Panel { get; }
        protected Cursor Cursor => Panel.Cursor;
        protected Selection Selection => Panel.Selection;
        /// <summary>
        /// Folding comes from the document, not the panel, so it follows whichever document the
        /// panel holds.
        /// </summary>
        protected Folding Folding => Panel.Document.Folding;
        protected Document Document => Panel.Document;

        protected TextEditorComponent(TextEditorPanel panel)
        {
            // Every component requires a panel. The shortcut properties below read through it, so
            // a null panel is rejected at construction.
            Panel = panel ?? throw new ArgumentNullException(nameof(panel));
        }

        public virtual void Destroy() { }

        /// <summary>
        /// The page argument is the current visible window onto the document once folding is
        /// applied.
        /// </summary>
        public virtual void Render(TimeSpan deltaTime, rect contentArea, Folding.VirtualPage page) { }

        public virtual void RenderGutter(TimeSpan deltaTime, rect contentArea, Folding.VirtualPage page) { }

        public virtual void OnFocusChanged(bool focus) { }

        /// <summary>
        /// All input goes through the IME
        /// Use this for keyboard shortcuts, etc.
        /// </summary>
        /// <param name="ch"></param>
        /// <returns></returns>
        public virtual bool OnTextInput(char ch) { return false; }

        /// <summary>
        /// Processes IMEText (a.k.a. composition) events from YYGML's GML_text_input.
        /// Example applications:
        ///     variable autocompletion
        ///     language-specific input methods for logographic languages
        /// </summary>
        /// <param name="text">The text that is directly from YYGML's GML_text_input.</param>
        /// <param name="start">The start index of the active segment of text being composed in this composition event (if any). -1 if start index is not set.</param>
        /// <param name="length">The number of characters in the active segment of text being composed in this composition event (if any). -1 if not set.</param>
        public virtual void OnIMETextInput(string text, int start, int length) { }

        /// <summary>
        /// All keydown events go through here
        /// Hotkey components should ignore "repeats"
        /// Most other components should inspect the key pressed and return
        ///     'false' if the component is not focused
        /// </summary>
        /// <param name="key"></param>
        /// <param name="scanCode"></param>
        /// <param name="modifiers"></param>
        /// <param name="repeat"></param>
        /// <returns></returns>
        public virtual bool OnKeyDown(Key key, Scancode scanCode, KeyModifiers modifiers, bool repeat) { return false; }

        /// <summary>
        /// Event fired by the editor panel
        /// </summary>
        /// <param name="mousex"></param>
        /// <param name="mousey"></param>
        /// <param name="buttons"></param>
        public virtual void OnMouseOver(float mousex, float mousey, eMouseButtons buttons) { }

        /// <summary>
        /// These hooks are raised by the editor panel, like the mouse events documented below.
        /// </summary>
        public virtual void OnMouseLeave(float mousex, float mousey, eMouseButtons buttons) { }
        public virtual void OnMouseMove(float mousex, float mousey, eMouseButtons buttons) { }

        /// <summary>
        /// Event fired by the editor panel
        /// Fire a mouse pressed event
        /// </summary>
        /// <param name="mousex"></param>
        /// <param name="mousey"></param>
        /// <param name="buttons"></param>
        public virtual void OnMouseDown(float mousex, float mousey, eMouseButtons buttons) { }

        /// <summary>
        /// Event fired by the editor panel
        /// Fire a mouse release event
        /// </summary>
        /// <param name="mousex"></param>
        /// <param name="mousey"></param>
        /// <param name="buttons"></param>
        public virtual void OnMouseUp(float mousex, float mousey, eMouseButtons buttons) { }

        /// <summary>
        /// Fired by the editor panel when the user requests a context menu
        /// The component should scan its children for valid entries that
        /// are relevant to this component. For instance, the code search component
        /// would add an entry to start an automated search, whereas the
        /// code folding component might add entries to expand and collapse
        /// all regions
        /// </summary>
        public virtual void OnBuildContextMenu(List<ContextMenuItem> entries)
        { }

        /// <summary>
        /// Same contract as OnBuildContextMenu, but for the edit menu.
        /// </summary>
        public virtual void OnBuildEditMenu(List<ContextMenuItem> entries)
        { }
    }
}
