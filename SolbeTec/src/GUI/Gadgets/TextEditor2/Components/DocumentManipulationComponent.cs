/*
 * Turns key presses, typed characters, IME composition events and menu commands into edits of the
 * editor's document. Key presses are matched against a shortcut table that maps shortcut names to
 * the edit methods below, while printable characters go to InsertText, which handles auto-paired
 * delimiters, brace dedent and opening a block on a new line. Most edits are wrapped between
 * Document.Lines.BeginEdit, which records the selection and cursor, and End on the returned
 * TextEditInfo, and PerformUndo and PerformRedo restore selection and cursor from that record.
 * OnKeyDown, OnTextInput and OnIMETextInput share imeBlockInput, prevImeText and prevImeStart, so
 * each composition update replaces the previous one in place. The context and edit menus call the
 * same methods, and some entries appear only when the document's language client reports the
 * needed capability or command.
 */
using TextUtil = FendaRen.Text.TextUtil;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Core.CoreOS.Graphics;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.TextEditor2;
using static SolbeTec.TextEditor2.Folding;
using SolbeTec.TextEditor2.Text;
using SolbeTec.TextEditor2.TextMate;
using SolbeTec.Utils;
using Command = OmniSharp.Extensions.LanguageServer.Protocol.Models.Command;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components;

public sealed class DocumentManipulationComponent : TextEditorComponent
{
    public override int Priority => -99;

    public class ImeSpan
    {
        public int Line;
        public int Start;
        public int Length;
        public string Text;
    }

    /// <summary>
    /// Maps each opening delimiter to the closer that is auto-inserted after it. Quote characters
    /// map to themselves, so one entry covers both opening and closing a string.
    /// </summary>
    private readonly Dictionary<char, char> autoInsertLhs;
    /// <summary>
    /// Reverse of autoInsertLhs, from closer to opener, used to recognise a typed closer. Quotes
    /// appear here as both key and value.
    /// </summary>
    private readonly Dictionary<char, char> autoInsertRhs;

    /// <summary>
    /// True while an IME composition is shown inline in the document. While it is set, key presses
    /// skip the shortcut table and typed characters are held back until the candidate window
    /// closes.
    /// </summary>
    private bool imeBlockInput = false;
    /// <summary>
    /// The composition text currently inserted in the document. Its length tells the next
    /// composition event how many characters to delete at prevImeStart before inserting the new
    /// text.
    /// </summary>
    private string prevImeText = "";
    /// <summary>
    /// Character index on the cursor line where the current composition begins. It is captured
    /// once, on the first composition event, and reused until the composition ends.
    /// </summary>
    private int prevImeStart = 0;

    /// <summary>
    /// Built once in the constructor, so every key press reuses the same table.
    /// </summary>
    private readonly OrderedShortcutCollection shortcuts;

    public DocumentManipulationComponent(TextEditorPanel panel) : base(panel)
    {
        autoInsertLhs = new Dictionary<char, char>()
        {
            { '(', ')' },
            { '{', '}' },
            { '[', ']' },
            { '\'', '\'' },
            { '"', '"' },
        };
        // ToDictionary throws on a duplicate key, so each closer must appear only once. The five
        // pairs above give five distinct closers.
        autoInsertRhs = autoInsertLhs.ToDictionary(x => x.Value, x => x.Key);

        this.shortcuts = this.CreateShortcuts();
    }

    /// <summary>
    /// Returns false without running any shortcut while a composition is active, so keys such as
    /// Backspace or Enter reach the IME instead of editing the document. Otherwise it returns
    /// whether a shortcut in the table ran.
    /// </summary>
    public override bool OnKeyDown(Key key, Scancode scanCode, KeyModifiers modifiers, bool repeat)
    {
        if (imeBlockInput)
        {
            switch (key)
            {
                case Key.Enter:
                case Key.LeftShift:
                case Key.RightShift:
                    imeBlockInput = false;
                    imeBlockInput = true;
                    break;

                case Key.Space:
                    // Note in some keyboard layouts (e.g. Japanese), we only need to press Space to
                    // start character selection and would never reach the "wasAnyKeyPressed" logic.
                    // Address this by simply listening for the keypress.
                    // If the user press Space accidentally while we're in the middle of inputting IME text,
                    // they will be able to cancel IME input by pressing Backspace and deleting everything.
                    imeBlockInput = true;
                    break;

                case >= Key.Num0 and <= Key.Num9:
                    // with Japanese keyboard layout, accidentally pressing the numbers will
                    // cancel out IME input, so we'll just throw logic out the window to solve
                    // this and just say nah.
                    imeBlockInput = false;
                    break;
            }

            // Reached for every key while composing, including keys that cleared the flag above.
            // That key press still does not run a shortcut.
            return false;
        }

        // The discarded out value is the shortcut that matched. Only the success flag is passed
        // back to the caller.
        return shortcuts.TryExecute(out _);
    }

    private OrderedShortcutCollection CreateShortcuts()
    {
        // The first argument is a predicate that always returns true here. Each tuple pairs a
        // shortcut name with the method it runs, and several names reappear as the labels of the
        // matching context and edit menu items.
        return new OrderedShortcutCollection(
            () => true,
            // Delete Word Start
            ("DeleteWordStart", () => DeleteBack(true)),

            // Delete Word End
            ("DeleteWordEnd", () => DeleteForward(true)),

            // Line Break
            ("LineBreak", InsertLineBreak),

            // TabOut
            ("TE2_Unindent", DeleteTab),

            // TabIn
            ("TE2_Indent", InsertTab),

            // Duplicate
            ("TextEditor2.Duplicate", Duplicate),

            // Join Lines
            ("JoinLines", JoinLines),

            // Cut
            ("Cut", DoCut),

            // Copy
            ("Copy", DoCopy),

            // Paste
            ("Paste", DoPaste),

            // Redo
            ("Redo", PerformRedo),

            // Undo
            ("Undo", PerformUndo),

            // Insert / Overwrite
            ("Insert", ToggleOverwriteMode),

            // Uppercase
            ("ConvertToUppercase", ConvertCaseToUppercase),

            // Lowercase
            ("ConvertToLowercase", ConvertCaseToLowercase),

            // Sentence case
            ("ConvertToSentenceCase", ConvertCaseToSentenceCase),

            // Proper case
            ("ConvertToProperCase", ConvertCaseToProperCase),

            // Format document
            ("FormatDocument", FormatDocument),

            // Comment Line
            ("Comment", CommentLine),

            // Uncomment Line
            ("Uncomment", UncommentLine),
            
            // Refactor
            ("RefactorIdentifier", RefactorIdentifier),
            
            // Backspace / Delete
            ("TE2_Backspace", () => DeleteBack(false)),
            ("TE2_Delete", () => DeleteForward(false))
        );
    }

    /// <summary>
    /// Receives single characters from text input. It returns true when the character was consumed,
    /// either inserted or absorbed by an open IME window.
    /// </summary>
    public override bool OnTextInput(char ch)
    {
        if (imeBlockInput)
        {
            // While the candidate window is open, the IME events carry the text. Swallowing the
            // character keeps it from being inserted a second time.
            if (Windowing.IsIMECandidateWindowOpen())
            {
                // nothing for us to handle, as IME has its input box open
                return true;
            }
            else
            {
                // The window has closed, so the composition is finished. Its text stays in the
                // document as ordinary text, and clearing the state stops the next IME event from
                // deleting it.
                imeBlockInput = false;
                prevImeText = "";
            }
        }

        // Control characters such as Backspace, Enter and Tab return false here. They reach the
        // document only through the shortcut table.
        if (!char.IsControl(ch))
        {
            InsertText(ch);
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Each event carries the whole current composition string. The method deletes the previous
    /// string and inserts the new one at the same start, so the document always shows exactly one
    /// copy. For example, with the cursor at character 5, "ka" is inserted at 5 and prevImeStart
    /// becomes 5. When the next event brings a one-character replacement, 2 characters are deleted
    /// at 5 and the new character is inserted there.
    /// </summary>
    public override void OnIMETextInput(string text, int start, int length)
    {
        // An empty string with zero start and length is the dismissal signal. When no composition
        // is active, the method returns before opening an edit, so the document is not touched.
        bool imeDismissed = text == "" && start == 0 && length == 0;

        // OK so,
        // TextInput2 event carries the data for IME Text currently being input in the editor.
        // `text` is self explanatory and should be what it is - what we're supposed to insert to our editor.
        // `start` and `length` are a little funky. In certain circumstances where the cursor isn't at the end (e.g. navigating mid-text),
        // `start` will always be 0 and not represent the current `Cursor` index.
        //
        // For the sake of simplicitly we'll just be ignoring this issue, and assume that `start` is always pointing at our cursor.
        // `length` should be the length of actively selected IME characters to replace, but... we also ignore this.

        // if `text` is simply empty and start and length == 0, IME was dismissed
        if (imeDismissed && !imeBlockInput) return;

        // Each composition update becomes one edit. The return inside the try still reaches
        // ctx.End in the finally block.
        TextEditInfo ctx = Document.Lines.BeginEdit(false, Selection, Cursor);
        try
        {
            if (Selection.IsValid())
                Selection.Delete();
            
            // On dismissal, the last composition text is deleted and the cursor goes back to where
            // the composition started. This leaves the line as it was before composing began.
            if (imeDismissed)
            {
                // remove old block from the document
                Document.Lines.Delete(Cursor.Line, prevImeStart, prevImeText.Length);
                Cursor.Set(Cursor.Line, Document.Lines[Cursor.Line].Visual.CharacterIndexToColumn(prevImeStart),
                    eCursorMode.Line);
                imeBlockInput = false;
                prevImeText = "";
                return;
            }
            
            // begin block input mode. we resolve the index of the caret when this event
            // was called and revert our data to that position.

            if (!imeBlockInput)
            {
                // The candidate window is placed only when a composition starts. Panel-relative
                // coordinates are shifted by the clip rectangle's origin to get absolute
                // coordinates, and the line height is passed as well.
                rect clip = Panel.AbsoluteClipRect;
                Panel.LineColumnToXy(Cursor.Line, Cursor.Column, out float x, out float y);
                // The IME win32 window's top is basically the cursor's Y position.
                // From my understanding, this is mainly for Japanese keyboard layout.
                Windowing.SetIMECandidateWindowPosition((int)(x + clip.x), (int)(y + clip.y), (int)Panel.LineHeight);
                // get the first character index from the string
                prevImeStart = Cursor.Character;
            }
            else
            {
                // remove old Composition Text from the document from the last event
                Document.Lines.Delete(Cursor.Line, prevImeStart, prevImeText.Length);
            }
            
            // insert the new data at the composition start
            if(text.Length > 0) Document.Lines.Insert2(Cursor.Line, prevImeStart, text);
            
            // Places the cursor after the inserted composition: the column of prevImeStart plus
            // the number of characters in text.
            Cursor.Set(Cursor.Line,  Document.Lines[Cursor.Line].Visual.CharacterIndexToColumn(prevImeStart)+text.Length, eCursorMode.Line);
            
            // Stored so the next event knows how many characters to remove.
            prevImeText = text;
            imeBlockInput = true;
        }
        finally
        {
            ctx.End();
        }
    }

    /// <summary>
    /// Reads the window manager's button state, not the buttons argument. A set bit among its
    /// lowest three bits, while the candidate window is open, dismisses the IME.
    /// </summary>
    public override void OnMouseDown(float mousex, float mousey, eMouseButtons buttons)
    {
        // dismiss IME window when mouse buttons is clicked outside its window
        if (((int)IDE.WindowManager.MouseButtons & 7) != 0 && Windowing.IsIMECandidateWindowOpen())
            Windowing.DismissIME();
    }

    /// <summary>
    /// The last constructor argument numbers the entries: 3 for rename, the 100s for clipboard
    /// actions and the 200s for the insert, edit and case submenus. Entries made of nulls head the
    /// 100 and 200 groups.
    /// </summary>
    public override void OnBuildContextMenu(List<ContextMenuItem> entries)
    {
        bool isReadOnly = Document.Lines.ReadOnly;

        // Rename is offered only when the language client reports RenameIdentifier and a word lies
        // under the cursor.
        if (Document.Client is { } client &&
            client.HasCapability("RenameIdentifier") &&
            Document.Lines.GetWordAtPosition(Cursor.Line, Cursor.Character, true, out _, out _, out _))
        {
            entries.Add(new ContextMenuItem(
                "TextEditor_RefactorIdentifier",
                RefactorIdentifier,
                "RefactorIdentifier", null, default, 3));
        }

        entries.Add(new ContextMenuItem(null, null, null, null, default, 100));

        // Cut, Copy and Paste all receive Disabled when the document is read-only.
        entries.Add(new ContextMenuItem("TextEditor_Cut", DoCut, "Cut", "cut.png",
            default, 101)
            { Disabled = isReadOnly });
        entries.Add(new ContextMenuItem("TextEditor_Copy", DoCopy, "Copy", "copy.png",
            default, 102)
            { Disabled = isReadOnly });
        entries.Add(new ContextMenuItem("TextEditor_Paste", DoPaste, "Paste", "paste.png",
            default, 103)
            { Disabled = isReadOnly });

        // Passed negated as the fifth argument to each hash and Base64 item, which all work on the
        // selected text. UUID, which needs no selection, gets default instead.
        bool selectionActive = Selection.IsValid();

        entries.Add(new ContextMenuItem(null, null, null, null, default, 200));
        entries.Add(new ContextMenuItem("TextEditor_Insert", null, null, null,
            default, 201)
            {
                SubMenu = new List<ContextMenuItem>()
                {
                    new("TextEditor_Insert_UUID", InsertUUID, null, null, default,
                        int.MaxValue),

                    new("TextEditor_Insert_MD5", InsertMD5, null, null,
                        !selectionActive, int.MaxValue),

                    new("TextEditor_Insert_SHA1", InsertSHA1, null, null,
                        !selectionActive, int.MaxValue),

                    new("TextEditor_Insert_SHA256", InsertSHA256, null, null,
                        !selectionActive, int.MaxValue),

                    new("TextEditor_Insert_ToBase64", InsertToBase64, null, null,
                        !selectionActive,
                        int.MaxValue),

                    new("TextEditor_Insert_FromBase64", InsertFromBase64, null, null,
                        !selectionActive,
                        int.MaxValue)
                }
            });
        entries.Add(new ContextMenuItem("TextEditor_Edit", null, null, null,
            default, 202)
            {
                SubMenu = new List<ContextMenuItem>()
                {
                    new("TextEditor_TabIn", InsertTab, "TE2_Indent", null, default,
                        int.MaxValue)
                        { Disabled = isReadOnly },

                    new("TextEditor_TabOut", DeleteTab, "TE2_Unindent", null, default,
                        int.MaxValue)
                        { Disabled = isReadOnly },

                    new("TextEditor_Comment", CommentLine, "Comment", null, default,
                        int.MaxValue),

                    new("TextEditor_Uncomment", UncommentLine, "Uncomment", null, default,
                        int.MaxValue),

                    new("TextEditor_Duplicate", Duplicate, "TextEditor2.Duplicate", null,
                        default, int.MaxValue),

                    new("TextEditor_JoinLines", JoinLines, "JoinLines", null, default,
                        int.MaxValue),

                    new("TextEditor_SortLines", SortLines, null, null, default,
                        int.MaxValue),
                }
            });

        // The case submenu is added only with an active selection, because ConvertCaseTo returns
        // early without one.
        if (selectionActive)
        {
            entries.Add(new ContextMenuItem("TextEditor_ConvertCaseTo", null, null,
                null, default, 203)
                {
                    SubMenu = new List<ContextMenuItem>()
                    {
                        new("TextEditor_ConvertCaseTo_Uppercase", ConvertCaseToUppercase,
                            "ConvertToUppercase", null, default, int.MaxValue),

                        new("TextEditor_ConvertCaseTo_Lowercase", ConvertCaseToLowercase,
                            "ConvertToLowercase", null, default, int.MaxValue),

                        new("TextEditor_ConvertCaseTo_ProperCase",
                            ConvertCaseToProperCase, "ConvertToProperCase", null, default, int.MaxValue),

                        new("TextEditor_ConvertCaseTo_SentenceCase",
                            ConvertCaseToSentenceCase, "ConvertToSentenceCase", null, default, int.MaxValue),

                        new("TextEditor_ConvertCaseTo_Inverted", ConvertCaseToInverted, null, null,
                            default, int.MaxValue),

                        new("TextEditor_ConvertCaseTo_RandomCase",
                            ConvertCaseToRandomCase,
                            null, null, default, int.MaxValue),
                    }
                });
        }
    }

    /// <summary>
    /// Undo and Redo are always added. Format and Reanalyze depend on the language client, and
    /// their group header at 200 is added only when at least one of them is present.
    /// </summary>
    public override void OnBuildEditMenu(List<ContextMenuItem> entries)
    {
        entries.Add(new ContextMenuItem(null, null, null, null, default, 100));
        entries.Add(new ContextMenuItem("Edit_Menu_Undo", PerformUndo, "Undo", null, default, 101));
        entries.Add(new ContextMenuItem("Edit_Menu_Redo", PerformRedo, "Redo", null, default, 102));

        bool supportsFormat = Document.Client != null && Document.Client.HasCapability("DocumentFormatting");
        bool supportsReanalyze = Document.Client != null && Document.Client.HasCommand("ReanalyzeProject");

        if (supportsFormat || supportsReanalyze)
        {
            entries.Add(new ContextMenuItem(null, null, null, null, default, 200));
        }
        if (supportsFormat)
            entries.Add(new ContextMenuItem("TextEditor_FormatDocument", FormatDocument, "FormatDocument", null, default, 201));
        if (supportsReanalyze)
            entries.Add(new ContextMenuItem("TextEditor_ReanalyzeProject", ReanalyzeProject, null, null, default, 202));
    }

    /// <summary>
    /// Fire-and-forget. The menu item that calls this exists only when the client reports the
    /// ReanalyzeProject command.
    /// </summary>
    private async void ReanalyzeProject()
    {
        await Document.Client.ExecuteCommand(new Command { Name = "ReanalyzeProject" });
    }

    /// <summary>
    /// Checks the capability again because the shortcut table reaches this method whether or not
    /// the context menu offered it.
    /// </summary>
    private void RefactorIdentifier()
    {
        if (Document.Client is not { } client || !client.HasCapability("RenameIdentifier"))
            return;

        RefactorIdentifierWindow.Show(Panel);
    }

    /// <summary>
    /// FormatCode starts at once. Its returned task is not awaited, so the shortcut returns
    /// immediately.
    /// </summary>
    private void FormatDocument()
    {
        // throw away task, e.g. Fire and forget this task
        Document.FormatCode().ConfigureAwait(false);
    }

    private void CommentLine()
    {
        CursorPosition start, end;
        if (Selection.Active)
        {
            SelectionArea area = Selection.GetSelectionArea(); // uses snapshots
            start = area.Start;
            end = area.End;

            // A multi-line selection that ends at character 0 does not really include its last
            // line, so that line is left uncommented.
            if (start.Line != end.Line && end.Character == 0)
                end = end with { Line = end.Line - 1 };
        }
        else
        {
            start = Cursor.AsPositionSnapshot();
            end = start;
        }

        // Works on copies, so the later changes to end do not affect the positions obtained from
        // the selection or cursor.
        start = start with { }; // Copy
        end = end with { }; // Copy

        TextEditInfo ctx = Document.Lines.BeginEdit(false, Selection, Cursor);
        int startCharacter = start.Character;
        int endCharacter = end.Character;
        // The indentation of the first line decides whether the selection starts at the code or
        // part-way into it.
        int startLineIndent = Document.Lines.GetPrecedingWhitespaceLength(start.Line);

        // with strict selection commenting, selected text is wrapped in a block comment when
        //  - a single line did not start at the indentation level or end at its end.
        //  - multiple lines did not start at the indentation level.
        if (TextEditorPanel.Options.UseStrictSelectionCommenting && start != end && // we have selected text
            ((start.Line == end.Line && (startCharacter > startLineIndent || endCharacter < Document.Lines[end.Line].Length)) ||
             (start.Line != end.Line && startCharacter > startLineIndent)))
        {
            Document.Lines.Insert(start.Line, startCharacter, "/*");
            if (end.Line == start.Line)
                endCharacter += "/*".Length;
            Document.Lines.Insert(end.Line, endCharacter, "*/");
            // Widens the restored selection by both markers, which are 4 characters together.
            end.Character += "/*".Length * 2;

            Cursor.Move(0, "/*".Length, eCursorMode.Line, eCursorMoveType.Default);
        }
        else // do a single line comment on each line
        {
            // Each line gets "//" after its own leading whitespace, so lines indented by 4 and by
            // 8 keep those indents with the marker right after them.
            for (int i = start.Line; i <= end.Line; i++)
            {
                int currentIndent = Document.Lines.GetPrecedingWhitespaceLength(i);
                // force indentation
                Document.Lines.Insert(i, currentIndent, "//");
            }

            end.Character += "//".Length;
            Cursor.Move(0, "//".Length, eCursorMode.Line, eCursorMoveType.Default);
        }

        // Re-selects the commented text, and only then closes the edit.
        if (Selection.Active)
            Selection.Set(start, end, Selection.Type);
        ctx.End();
    }

    private void UncommentLine()
    {
        CursorPosition start, end;
        if (Selection.Active)
        {
            SelectionArea area = Selection.GetSelectionArea();
            start = area.Start;
            end = area.End;
        }
        else
        {
            start = Cursor.AsPositionSnapshot();
            end = start;
        }

        // Copies, so the end adjustments below do not affect the selection's own positions.
        start = start with { };   // copy
        end = end with { };

        TextEditInfo ctx = Document.Lines.BeginEdit(false, Selection, Cursor);
        bool multilineMode = false;
        
        for (int i = start.Line; i <= end.Line; i++)
        {
            TextBufferLine line = Document.Lines[i];
            int index;

            // search for single line comments:      //
            // -1 is not found (0 is valid)
            if ((index = line.Text.IndexOf("//", StringComparison.OrdinalIgnoreCase)) != -1)
            {
                Document.Lines.Delete(i, index, "//".Length);
                // The selection end and cursor move left by the removed length, clamped at 0. This
                // happens once for each line that had a marker removed.
                end.Character = Math.Max(0, end.Character - "//".Length);
                Cursor.Set(Cursor.Line, Math.Max(0,Cursor.Character-"//".Length), eCursorMode.Line);
            }
            else
            {
                if ((index = line.Text.IndexOf("/*", StringComparison.OrdinalIgnoreCase)) != -1)
                {
                    Document.Lines.Delete(i, index, "/*".Length);
                    end.Character = Math.Max(0, end.Character - "/*".Length);
                    Cursor.Set(Cursor.Line, Math.Max(0,Cursor.Character-"/*".Length), eCursorMode.Line);
                    multilineMode = true; // We are on a multiline comment block
                }

                if ((index = line.Text.IndexOf("*/", StringComparison.OrdinalIgnoreCase)) != -1)
                {
                    Document.Lines.Delete(i, index, "*/".Length);
                    end.Character = Math.Max(0, end.Character - "//".Length);
                    multilineMode = false; // the multiline comment block ends here
                }
                
                if(multilineMode)
                {
                    if ((index = line.Text.IndexOf("*", StringComparison.OrdinalIgnoreCase)) != -1)
                    {
                        Document.Lines.Delete(i, index, "*".Length);
                        end.Character = Math.Max(0, end.Character - "*".Length);
                    }
                }
            }
        }
                
        if (Selection.Active)
            Selection.Set(start, end, Selection.Type);

        ctx.End();
    }

    /// <summary>
    /// Inserts a typed character. It also handles the JsDoc trigger, typing over an existing
    /// closer, brace dedent, opening a block on a new line and auto-inserting a closing delimiter,
    /// all in one edit.
    /// </summary>
    private void InsertText(char ch)
    {
        // Replaces any selection and inserts at the cursor position. In overwrite mode, as many
        // characters as are inserted are deleted first. moveCursor is false only for the
        // auto-inserted closer, which keeps the cursor between the pair.
        void DoInsertText(string text, bool moveCursor)
        {
            if (Selection.IsValid())
                Selection.Delete();

            Cursor.ApplyEdit(position =>
            {
                int cursorPos = position.Character;

                if (Panel.OverwriteMode)
                {
                    Document.Lines.Delete(position.Line, cursorPos, text.Length);
                }

                Document.Lines.Insert(position.Line, cursorPos, text);

                if (moveCursor)
                {
                    // Moves one normalized column right, not by text.Length. The one-level indent
                    // string inserted for a tab still counts as one step here.
                    position.Column = Document.Lines[position.Line].Visual.GetNormalizedColumn(position.Column, +1);
                }
            });
        }

        // The first argument is true only when the cursor has no child cursors.
        TextEditInfo ctx = Document.Lines.BeginEdit(Cursor.Children.Count == 0, Selection, Cursor);

        bool insertParen = true;
        string currentLine = Document.Lines[Cursor.Line].Text;
        int cursorCol = Cursor.Character;
        // The two characters before the cursor and the one after it, or '\0' when out of range.
        // They are read before any edit, so they describe the line as it was before this
        // character.
        char lastCh = (cursorCol - 2 >= 0 && cursorCol - 2 < currentLine.Length) ? currentLine[cursorCol - 2] : '\0';
        char beforeCh = (cursorCol - 1 >= 0 && cursorCol - 1 < currentLine.Length) ? currentLine[cursorCol - 1] : '\0';
        char afterCh = (cursorCol < currentLine.Length) ? currentLine[cursorCol] : '\0';

        // JsDoc has a sane constructor that gets the block context for you
        if (TextEditorPanel.Options.AutoFillJsDoc && 
            Document.Client is { } client && client.HasCommand("InsertJsDoc") &&
            // <///> or </**>
            ((lastCh == '/' && beforeCh == '/' && ch == '/') ||
             (lastCh == '/' && beforeCh == '*' && ch == '*')))
        {
            if (LanguageManager.ResolveFullPathFromProjectRelativePath(Document.Link?.Path) is { } path)
            {
                client.ExecuteCommand(new Command
                {
                    Name = "InsertJsDoc",
                    Arguments = new(path, Cursor.Line + 1, Cursor.Character + 1)
                });
            }
        }
        else if (TextEditorPanel.Options.AutoInsertBraces && afterCh == ch &&
            autoInsertRhs.TryGetValue(ch, out char delimiter))
        {
            // depth starts at 1 and, scanning left from the character before the cursor, drops for
            // each opener and rises for each matching closer. Example: in "foo()" with the cursor
            // at 4, typing ')' finds '(' at 3, so depth becomes 0 and the existing ')' is stepped
            // over. For quotes, opener and closer are the same character, so every earlier quote
            // lowers depth.
            int depth = 1;
            cursorCol--; // start at the character before the cursor

            for (int j = cursorCol; j >= 0; j--)
            {
                char c = currentLine[j];

                if (c == delimiter)
                {
                    depth--;
                }
                else if (c == ch)
                {
                    depth++;
                }
            }

            // A positive depth means the existing closer belongs to an unclosed opener further
            // left, so a new closer is inserted.
            insertParen = depth > 0;
        }

        if (insertParen)
        {
            // <{> or <}>
            if (ch == '{' || ch == '}')
            {
                // detect whitespace and check if our cursor points directly at it. 
                // that is the whitespace region 
                int ws_length;
                // A brace typed at the end of a whitespace-only prefix moves the line one indent
                // level out from the tab stop of the previous line, clamped at column 0. This
                // reads Cursor.Line - 1; on line 0 that is before the document, which the tab stops
                // resolve to column 0.
                if ((ws_length = Document.Lines.GetPrecedingWhitespaceLength(Cursor.Line)) == Cursor.Column)
                {
                    // dedent line
                    IReadOnlyList<int> ws_tabStops = Document.Lines.ResolveTabStopsAtLine(Cursor.Line - 1); // uses snapshots
                    // The last tab stop of the previous line is used as that line's indent column.
                    // Example: with one level equal to 4 columns, a last stop of 8 gives a brace
                    // indent of 4. A last stop of 2 gives 0 after the clamp.
                    int ws_characterCount = ws_tabStops[^1];
                    
                    // move into the previous tab stop down
                    ws_characterCount -= Document.Lines.IndentLevelToColumn(1); // one tab down
                    ws_characterCount = Math.Max(0, ws_characterCount);

                    string oldIndent = Document.Lines.GenerateIndentStringForTabStop(ws_characterCount);

                    Document.Lines.Delete(Cursor.Line, 0, ws_length); // Delete old indentation
                    Document.Lines.Insert2(Cursor.Line, 0, oldIndent);
                    // Shifts the cursor left by the number of characters the indent shrank.
                    Cursor.Set(-1, Cursor.Column - (ws_length-oldIndent.Length), eCursorMode.Line);
                }
            }

            // Perform tab character check and replace here
            string textToInsert = ch == '\t' ? Document.Lines.GenerateIndentStringForLevel(1) : ch.ToString();
            DoInsertText(textToInsert, true);

            char delim = '\0';
            
            // Only a '{' that still has text to its right on the line triggers moving that text to
            // a new, deeper-indented line.
            bool doNewlineIndent =
                (ch == '{' && Cursor.Column < Document.Lines[Cursor.Line].Visual.Columns);
            // Quotes get a closer only when the line held an even number of unescaped quotes
            // before typing. For example, `x = ` has 0 quotes, so a pair `""` is made, while `x =
            // "a` has 1, so none is added. Brackets get a closer only at line end or before
            // whitespace, ';', or another closer or quote.
            bool doInsertDelimiter = TextEditorPanel.Options.AutoInsertBraces
                                      && autoInsertLhs.TryGetValue(ch, out delim)
                                      && ((ch == delim && (CountOccurrences(currentLine, ch) & 1) != 1) ||
                                          (ch != delim && (afterCh == '\0' || char.IsWhiteSpace(afterCh) ||
                                                           afterCh == ';' || autoInsertRhs.ContainsKey(afterCh))));
            bool skipStringBlock;
            if (doNewlineIndent || doInsertDelimiter)
            {
                // Looks at the current selected fragment of the text then
                // determines if it is a comment or string
                Document.Lines.GetWordAtPosition(Cursor.Line, Cursor.Character, false, out _, out _,
                    out TmToken? token);

                // Scopes starting with "comment" or "string" suppress both the newline and the
                // closer. The "string.quoted.template" scopes keep the closer but drop the
                // newline.
                if (token == null || !token.StartsWith("comment") && !token.StartsWith("string"))
                {
                    skipStringBlock = false;
                }
                else if (token.StartsWith("string.quoted.template"))
                {
                    // template strings still get their delimiters, but no new line
                    skipStringBlock = false;
                    doNewlineIndent = false;
                }
                else
                {
                    skipStringBlock = true;
                }
            }
            else
            {
                skipStringBlock = false;
            }

            if (doNewlineIndent && !skipStringBlock)
            {
                // Splits at the cursor and indents the moved text one level deeper than the brace
                // line. The cursor is left at the start of the moved text.
                Document.Lines.SplitLine(Cursor.Line, Cursor.Character);
                // One level deeper than the brace line's own indent.
                string braceIndentString =
                    Document.Lines.GenerateIndentStringForLevel(Document.Lines.DetectIndentLevelForLine(Cursor.Line) + 1);
                Document.Lines.Insert2(Cursor.Line + 1, 0, braceIndentString);
                Cursor.Set(Cursor.Line + 1, braceIndentString.Length, eCursorMode.Line);
            }

            // When the newline step also ran, the closer lands at the cursor on the new line,
            // ahead of the moved text, and the cursor stays in front of it.
            if (doInsertDelimiter && !skipStringBlock)
            {
                DoInsertText(delim.ToString(), false);
            }
        }
        else
        {
            // skip over the already present closing character by moving the cursor to the right
            Cursor.Move(0, 1, eCursorMode.Line, eCursorMoveType.Default);
        }

        ctx.End();
    }

    /// <summary>
    /// Counts occurrences of ch that are not directly preceded by a backslash. For example, a\"b"
    /// counts 1, because the escaped quote is skipped. An index of 0 has no predecessor and always
    /// counts.
    /// </summary>
    private static int CountOccurrences(string? text, char ch)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }

        int count = 0;
        for (int i = text!.IndexOf(ch); i != -1; i = text.IndexOf(ch, i + 1))
        {
            if ((i <= 0 ? 0 : text[i - 1]) != '\\')
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Backspace, or word-backspace when wordBoundary is true. A valid selection is deleted as the
    /// whole action. Otherwise each cursor position deletes back to a target column, and at column
    /// 0 the line is joined to the one above.
    /// </summary>
    private void DeleteBack(bool wordBoundary)
    {
        TextEditInfo ctx = Document.Lines.BeginEdit(false, Selection, Cursor);

        if (Selection.IsValid() && Selection.Delete())
        {
            ctx.End();
            return;
        }

        Cursor.ApplyEdit(position =>
        {
            if (position.Column > 0)
            {
                TextBufferLine line = Document.Lines[position.Line];
                int lineText_Cols = line.Visual.Columns;

                string lineContents = Document.Lines[position.Line].Text;
                int toIndex;
                bool backToPreviousLine;
                if (wordBoundary)
                {
                    // The previous token boundary is found by character index and converted back
                    // to a visual column, so the rest of the logic works in columns.
                    int prevTokenIndex = TextUtil.PreviousTokenIndex(lineContents, position.Character);
                    toIndex = line.Visual.CharacterIndexToColumn(prevTokenIndex);
                }
                else
                {
                    toIndex = line.Visual.GetNormalizedColumn(position.Column, -1);
                }

                // When the cursor sits exactly at the end of the leading whitespace, the target
                // becomes the nearest tab stop to the left. Example: with stops 0, 4 and 8 and the
                // cursor at column 8, the target is 4, so one indent level of spaces is removed in
                // one press.
                if (TextEditorPanel.Options.AutoTrimLeadingWhitespaceOnBackspace
                    && toIndex >= 0 && /* paranoid */
                    toIndex < lineText_Cols && /* backindex does not exceed content length */
                    Document.Lines.GetPrecedingWhitespaceLength(position.Line) == position.Column)
                {
                    // dedent

                    toIndex = position.Column;
                    IReadOnlyList<int> tabStops = Document.Lines.ResolveTabStopsAtLine(position.Line);
                    for (int i = tabStops.Count - 1; i >= 0; i--)
                    {
                        if (toIndex > tabStops[i])
                        {
                            toIndex = tabStops[i];
                            break;
                        }
                    }

                    // True only when the chosen stop is negative. The target is then clamped to 0
                    // and the line is joined to the one above after the delete.
                    backToPreviousLine = toIndex < 0;
                    toIndex = Math.Max(0, toIndex);
                }
                else
                {
                    // regular deletion

                    backToPreviousLine = false;
                }

                int toCharacterIndex = line.Visual.ColumnToCharacterIndex(toIndex);

                {
                    // remove closing delimiter if auto inserting conditions are satisfied
                    if (toIndex >= 0 &&
                        toIndex < lineText_Cols &&
                        autoInsertLhs.TryGetValue(lineContents[toCharacterIndex], out char c) &&
                        toCharacterIndex + 1 < lineContents.Length &&
                        lineContents[toCharacterIndex + 1] == c)
                    {
                        position.Column++;
                    }
                }

                // Behave like ordinary backspace/word-delete
                int finalCharacterIndex = position.Character;
                if (toCharacterIndex > lineContents.Length)
                {
                    // force a change to the document even though there is nothing to delete
                    Document.Lines.Insert(position.Line, toCharacterIndex, "");
                }
                else
                {
                    int count = finalCharacterIndex - toCharacterIndex;
                    Document.Lines.Delete(position.Line, toCharacterIndex, count);

                    if (backToPreviousLine && position.Line > 0)
                    {
                        position.Line--;

                        // save old length to use as a marker for newly concatenated lines
                        toCharacterIndex = Document.Lines[position.Line].Length;

                        Document.Lines.JoinLines(position.Line);
                        
                        if(TextEditorPanel.Options.AutoInsertWhitespaceOnLineJoin)
                        {
                            // After joining, a space is inserted at the seam if the line had more
                            // than the deleted text and the character before the seam is not
                            // whitespace.
                            if (lineContents.Length != count && lineContents.Length > 0)
                                if (toCharacterIndex > 0)
                                    if (!char.IsWhiteSpace(Document.Lines[position.Line].Text[toCharacterIndex - 1]))
                                    {
                                        Document.Lines.Insert(position.Line, toCharacterIndex, " ");
                                        toCharacterIndex++;
                                    }
                        }
                    }
                }

                position.Column = Document.Lines[position.Line].Visual.CharacterIndexToColumn(toCharacterIndex);
            }
            else if (position.Line > 0)
            {
                // remove newline

                int oldLine = position.Line;
                int newLine = position.Line - 1;

                // At column 0, the current line's leading whitespace is removed first, so the
                // joined text does not carry the old indent into the previous line.
                int precedingWhitespace = Document.Lines.GetPrecedingWhitespaceLength(oldLine);
                if (precedingWhitespace > 0)
                    Document.Lines.Delete(oldLine, 0, precedingWhitespace);

                int toColumn = Document.Lines[newLine].Visual.Columns;

                // Reasoning for checking this:
                // imagine hitting backspace on a line and it overrides a previous word. we don't want that
                // to happen since having words stick against each other is incredibly annoying. The only exception
                // to this is empty lines. these are kind of individually disconnected.
                if (TextEditorPanel.Options.AutoInsertWhitespaceOnLineJoin &&
                    !string.IsNullOrWhiteSpace(Document.Lines[newLine].Text) &&
                    Document.Lines[oldLine].Length > precedingWhitespace)
                {
                    Document.Lines.Insert(newLine, toColumn, " ");
                    toColumn++;
                }

                Document.Lines.JoinLines(newLine);

                position.Column = toColumn;
                position.Line = newLine;
            }
        });

        ctx.End();
    }

    /// <summary>
    /// Delete, or word-delete when wordBoundary is true. A valid selection is deleted as the whole
    /// action. Otherwise text is deleted from the cursor to the target, or the next line is joined
    /// when the target passes the line end.
    /// </summary>
    private void DeleteForward(bool wordBoundary)
    {
        TextEditInfo ctx = Document.Lines.BeginEdit(false, Selection, Cursor);

        if (Selection.IsValid() && Selection.Delete())
        {
            ctx.End();
            return;
        }

        Cursor.ApplyEdit(position =>
        {
            TextBufferLine tbl = Document.Lines[position.Line];
            // Despite its name, this holds a character index, which is compared with tbl.Length
            // and used as the Delete start.
            int columns = tbl.Visual.ColumnToCharacterIndex(position.Column);
            int toPosition;
            if (wordBoundary)
            {
                toPosition = TextUtil.NextTokenIndex(tbl.Text, columns);
            }
            else
            {
                int normalized = tbl.Visual.GetNormalizedColumn(position.Column, +1);
                toPosition = tbl.Visual.ColumnToCharacterIndex(normalized);
            }

            // A target past the line end means the delete crosses the newline, so the next line is
            // joined; past the end of the last line there is none and nothing is deleted.
            if (toPosition > tbl.Length)
            {
                if (position.Line + 1 >= Document.Lines.Count)
                    return;

                // some exceptions
                // NOTE: not sure what this one is supposed to be used for
                Document.Lines.GetWordAtPosition(position.Line, tbl.Length, false, out _, out _,
                    out TmToken? token);
                // Outside comments and strings, when both lines have text, the next line's leading
                // whitespace is removed before joining. For example, "foo" and "    bar" become
                // "foobar".
                if (token == null || !token.StartsWith("comment") && !token.StartsWith("string"))
                {
                    // Position.Line + 1 is read here; the check above makes sure it exists.
                    if (Document.Lines[position.Line].Length != 0 && Document.Lines[position.Line + 1].Length != 0)
                    {
                        Document.Lines.Insert(position.Line, toPosition, string.Empty);
                        // undo effect of autoremove whitespace from joining lines
                        int whitespaces = Document.Lines.GetPrecedingWhitespaceLength(position.Line + 1);
                        Document.Lines.Delete(position.Line + 1, 0, whitespaces);
                    }
                }
                
                Document.Lines.JoinLines(position.Line);
            }
            else
            {
                Document.Lines.Delete(position.Line, columns, toPosition - columns);
            }
        });

        ctx.End();
    }

    /// <summary>
    /// Splits the line at each cursor. It keeps an auto-inserted closer on its own line, applies
    /// the previous line's tab-stop indent, continues block and triple-slash comments, and dedents
    /// a line that starts with '{'.
    /// </summary>
    private void InsertLineBreak()
    {
        TextEditInfo ctx = Document.Lines.BeginEdit(false, Selection, Cursor);
        if (Selection.IsValid())
            Selection.Delete();

        Cursor.ApplyEdit(position =>
        {
            int prevLine = position.Line;

            bool closebrace = false;

            TextBufferLine line = Document.Lines[position.Line];

            //if char at end of line, properly handle newline
            if (position.Column >= line.Visual.Columns)
            {
                // At the end of a line that begins a collapsed fold, the new empty line goes after
                // the fold's last line, so the hidden lines are not split apart.
                Node? region = Folding.GetRegionAtLine(position.Line, false);
                int newline = region is { IsCollapsed: true } ? region.EndLine + 1 : position.Line + 1;

                Document.Lines.SplitLine(newline, 0);
                position.Line = newline;
                position.Column = 0;
            }
            else
            {
                // IF the cursor location will auto insert a closing brace,
                // then we grab the data, cache it, then it is used to re-insert
                // after splitting the lines up

                int index = position.Character;
                string lineText = line.Text;

                // A cursor between an opener and its own closer, for example "{|}", marks the
                // closer for the extra split below.
                if (index > 0 && index < lineText.Length)
                {
                    char precedingChar = lineText[index - 1];
                    char followingChar = lineText[index];

                    if (autoInsertLhs.TryGetValue(precedingChar, out char autoCompleteChar) && followingChar == autoCompleteChar)
                    {
                        closebrace = true;
                    }
                }

                // lines get split up correctly here
                Document.Lines.SplitLine(position.Line, index);

                position.Line++;
                position.Column = 0;
            }

            // Trace for "    if {|}": the first split leaves "}" at column 0 of the next line.
            // Splitting there again moves "}" one line further down, and it gets the brace line's
            // indent, "    }". The cursor then returns to the empty middle line, where the indent
            // step below indents it.
            if (closebrace)
            {
                // we insert a closing brace on a new blank line below us.
                // the auto insert just happened, this is the step that makes it so the user doesn't have to manually press enter twice.
                int depth = Document.Lines.DetectIndentLevelForLine(prevLine);

                string closeBrace = Document.Lines.GenerateIndentStringForLevel(depth);
                Document.Lines.SplitLine(position.Line, position.Character);
                position.Line++;
                Document.Lines.Insert2(position.Line, position.Character, closeBrace);
                position.Line--;
            }

            // Indent code block
            string newIndent;
            int ind = 0;

            // The new line is indented to the last tab stop resolved for it.
            IReadOnlyList<int> tabStops = Document.Lines.ResolveTabStopsAtLine(position.Line);
            int newlinePrecedingWhitespace = Math.Max(ind, tabStops[^1]);

            newIndent = Document.Lines.GenerateIndentStringForTabStop(newlinePrecedingWhitespace);
            if (!string.IsNullOrEmpty(newIndent))
            {
                Document.Lines.Insert2(position.Line, position.Character, newIndent);
                position.Character = newIndent.Length;
            }

            // Note: Multi-line comments
            TmTokenLine? tokens = Document.Lines[prevLine].FullTokens;
            // The previous line's last TextMate token decides whether a comment is still open at
            // the break.
            TmToken? lastToken = (tokens?.Count > 0) ? tokens[tokens.Count - 1] : null;

            // continue the comment on the new line unless it was closed on the previous line
            if (TextEditorPanel.Options.AutoExtendMultilineComments && lastToken != null && lastToken.Contains("comment") && !lastToken.Contains("punctuation.definition.comment.end"))
            {
                string? text;
                // Block comments continue with " * " and triple-slash comments with "/// ". Other
                // comment kinds are not continued.
                if (lastToken.Contains("comment.block"))
                    text = " * ";
                else if (lastToken.Contains("comment.line.triple-slash"))
                    text = "/// ";
                else
                    text = null;

                if (text != null)
                {
                    // no comment and no meta tokens on the line, nothing to continue
                    if (!tokens.Any(x => x.Contains("comment")))
                    {
                        if (!tokens.Any(x => x.Contains("meta")))
                            text = null;
                    }
                }

                // A triple-slash line that contains a jsdoc description scope is not continued.
                if (text == "/// ")
                {
                    // a jsDoc description does not get continued
                    if (tokens.Any(x => x.Contains("jsdoc.description")))
                        text = null;
                }

                if (text != null)
                {
                    Document.Lines.Insert2(position.Line, position.Character, text);
                    position.Character += text.Length;
                }
            }

            // If the text moved down starts with '{' right at the end of the indent, the line is
            // dedented one level and the cursor moves left by the removed width.
            if (position.Column >= 0 && position.Column < Document.Lines[position.Line].Visual.Columns)
            {
                if (Document.Lines[position.Line].Text[position.Character] == '{' &&
                    Document.Lines.GetPrecedingWhitespaceLength(position.Line) == position.Column)
                {
                    int size = UnindentLine(position.Line);
                    position.Column -= size;
                }
            }
        });

        ctx.End();
    }

    /// <summary>
    /// Indents. A selection within one line (and not a column selection) is replaced by an indent.
    /// A multi-line or column selection gets one indent level inserted at column 0 of every
    /// selected line. Otherwise each cursor gets an indent at its position.
    /// </summary>
    private void InsertTab()
    {
        //if tab with selection, tab all lines in selection... multiselect too
        //if tab with no selction, tab at position
        //if multicursor, break... force user to use multi selections
        string text = Document.Lines.GenerateIndentStringForLevel(1);
        
        //multicursor
        TextEditInfo ctx = Document.Lines.BeginEdit(false, Selection, Cursor);
        if (Selection.IsValid())
        {
            Selection.GetLineRange(out int y, out int height);
            
            // prevent joining of lines
            // working only when we have exactly single or no selection,
            // but because IsValid returned true, we should be completely fine with other states.
            if (!Selection.IsColumnSelect() && height <= 1)
            {
                Selection.Delete();
            }
            else
            {
                // The edit is closed before the selection and cursor are shifted. Both anchors
                // move right by the indent string's length.
                for (int i = 0; i < height; i++)
                    Document.Lines.Insert2(y + i, 0, text);

                ctx.End();

                // move selection start and end horizontally
                Selection.Set(Selection.AnchorStart.Line,
                    Selection.AnchorStart.Column + text.Length,
                    Selection.AnchorEnd.Line,
                    Selection.AnchorEnd.Column + text.Length);


                // move cursor end horizontally
                Cursor.Set(-1, Selection.AnchorEnd.Column, eCursorMode.Line);

                return;
            }

        }

        Cursor.ApplyEdit(position =>
        {
            Document.Lines.Insert(position.Line, position.Character, text);
            position.Column += text.Length;
        });

        ctx.End();
    }

    /// <summary>
    /// Removes one indent level from each selected line, or from the cursor line, and moves the
    /// selection ends and the cursor left by the widths removed on the first and last lines.
    /// </summary>
    private void DeleteTab()
    {
        TextEditInfo ctx = Document.Lines.BeginEdit(false, Selection, Cursor);
        if (Selection.IsValid())
        {
            int startRet = 0;
            int endRet = 0;
            Selection.GetLineRange(out int y, out int height);

            for (int i = 0; i < height; i++)
            {
                int ret = UnindentLine(y + i);
                // The shift from the first line moves the selection start, and the shift from the
                // last line moves its end. With a one-line selection only startRet is set.
                if (i == 0)
                    startRet = ret;
                else if (i == height - 1)
                    endRet = ret;
            }

            SelectionArea selection = Selection.GetSelectionArea();
            Selection.Set(
                selection.Start.Line,
                Math.Max(0, selection.Start.Column - startRet),
                selection.End.Line,
                Math.Max(0, selection.End.Column - endRet)
            );

            // The cursor follows whichever end of the selection it was on.
            if (selection.Start == Cursor.AsPositionSnapshot())
                Cursor.Set(-1, selection.Start.Column - startRet, eCursorMode.Line);
            else
                Cursor.Set(-1, selection.End.Column - endRet, eCursorMode.Line);

        }
        else
        {
            int size = UnindentLine(Cursor.Line);
            Cursor.Set(-1, Cursor.Column - size, eCursorMode.Line);
        }

        ctx.End();
    }

    /// <summary>
    /// Rewrites all leading whitespace as the indent string for one level less, never below 0. It
    /// returns the old whitespace length minus the new one. Example: with 4 columns per level and 8
    /// leading spaces, 4 spaces remain and 4 is returned. A line with no indent returns 0.
    /// </summary>
    private int UnindentLine(int _line)
    {
        int currentIndentLvl = Document.Lines.DetectIndentLevelForLine(_line);

        int wsLen = Document.Lines.GetPrecedingWhitespaceLength(_line);

        // Delete preceding characters only
        string newIndentStr =
            Document.Lines.GenerateIndentStringForLevel(
                Math.Max(0, currentIndentLvl - 1)); // subtract from level, delete level

        Document.Lines.Delete(_line, 0, wsLen);
        Document.Lines.Insert2(_line, 0, newIndentStr);

        // return shift value, since cursor automatically moves due to being placed on the left most column
        return wsLen - newIndentStr.Length;
    }

    /// <summary>
    /// With a selection, the selected text is inserted as whole new lines below the selection's
    /// last line, and the original area stays selected. Without one, the cursor line is copied
    /// below itself and the cursor goes to the end of the copy.
    /// </summary>
    private void Duplicate()
    {
        TextEditInfo ctx = Document.Lines.BeginEdit(false, Selection, Cursor);
        if (Selection.IsValid())
        {
            SelectionArea area = Selection.GetSelectionArea();
            string selAreaText = Selection.GetSelectionText()!;
            // adds the text right under the last line.
            Document.Lines.InsertLines(area.End.Line + 1,
                selAreaText.Split(Environment.NewLine, StringSplitOptions.None));
            Selection.Set(area.Start, area.End, eCursorMode.Line);
            ctx.End();
        }
        else
        {
            // duplicate the current line below it
            string text = Document.Lines[Cursor.Line].Text;
            // Splitting at int.MaxValue splits at the end of the line, creating an empty line
            // below that then receives the copy.
            Document.Lines.SplitLine(Cursor.Line, int.MaxValue);
            Document.Lines.Insert(Cursor.Line + 1, 0, text);
            Cursor.Set(Cursor.Line + 1, int.MaxValue, eCursorMode.Line);
            ctx.End();
        }
    }

    /// <summary>
    /// Replaces the selection with its own text with every line ending removed and no separator
    /// added. For example, "a" and "b" on two lines become "ab".
    /// </summary>
    private void JoinLines()
    {
        if (!Selection.IsValid())
            return;

        SelectionArea area = Selection.GetSelectionArea();
        string text = Selection.GetSelectionText()!;

        TextEditInfo ctx = Document.Lines.BeginEdit(false, Selection, Cursor);

        Document.Lines.Delete(
            area.Start.Line,
            area.Start.Character,
            area.End.Line,
            area.End.Character);

        Document.Lines.Insert2(
            area.Start.Line,
            area.Start.Character,
            text.ReplaceLineEndings(string.Empty));

        ctx.End();
        Selection.Set(area.Start.Line, 0, int.MaxValue);
        Cursor.Set(Cursor.Line, int.MaxValue, eCursorMode.Line);
    }

    /// <summary>
    /// Sorts the selected lines with string.Compare, which is culture-sensitive. Lines are split on
    /// '\n', and TrimEnd strips any '\r' along with trailing spaces. The result is rejoined with
    /// Environment.NewLine and written back over the selection.
    /// </summary>
    private void SortLines()
    {
        if (!Selection.IsValid())
            return;

        SelectionArea area = Selection.GetSelectionArea();
        string text = Selection.GetSelectionText()!;

        List<string>? lines = text.Split('\n').Select(x => x.TrimEnd()).ToList();
        lines.Sort(string.Compare);

        text = string.Join(Environment.NewLine, lines);

        TextEditInfo ctx = Document.Lines.BeginEdit(false, Selection, Cursor);

        Document.Lines.Delete(
            area.Start.Line,
            area.Start.Character,
            area.End.Line,
            area.End.Character);

        Document.Lines.Insert2(
            area.Start.Line,
            area.Start.Character,
            text);

        ctx.End();
        Selection.Set(area.Start.Line, 0, int.MaxValue);
        Cursor.Set(Cursor.Line, int.MaxValue, eCursorMode.Line);
    }

    /// <summary>
    /// Only toggles the panel flag. DoInsertText reads it on each typed character to decide whether
    /// to delete before inserting.
    /// </summary>
    private void ToggleOverwriteMode()
    {
        Panel.OverwriteMode = !Panel.OverwriteMode;

        // request text redraw
        Panel.Window.DirtyLayout();
    }

    private void ConvertCaseToUppercase()
        => ConvertCaseTo((char ch, char _, int _) => char.ToUpper(ch));

    private void ConvertCaseToLowercase()
        => ConvertCaseTo((char ch, char _, int _) => char.ToLower(ch));

    /// <summary>
    /// The callback receives the character, the original previous character and the index. For
    /// example, "hELLO wORLD" becomes "Hello World".
    /// </summary>
    private void ConvertCaseToProperCase()
        => ConvertCaseTo((char ch, char prevCh, int i) =>
            i == 0 || char.IsWhiteSpace(prevCh) ? char.ToUpper(ch) : char.ToLower(ch));

    /// <summary>
    /// Only index 0 is upper-cased. For example, "hELLO. wORLD" becomes "Hello. world".
    /// </summary>
    private void ConvertCaseToSentenceCase()
        => ConvertCaseTo((char ch, char _, int i) => i == 0 ? char.ToUpper(ch) : char.ToLower(ch));

    private void ConvertCaseToInverted()
        => ConvertCaseTo((char ch, char _, int _) => char.IsUpper(ch) ? char.ToLower(ch) : char.ToUpper(ch));

    /// <summary>
    /// Each character is upper- or lower-cased independently, with even odds.
    /// </summary>
    private void ConvertCaseToRandomCase()
        => ConvertCaseTo((char ch, char _, int _) => Random.Shared.Next(100) >= 50 ? char.ToUpper(ch) : char.ToLower(ch));

    /// <summary>
    /// Maps the selected text character by character and writes it back. Each character becomes
    /// exactly one character, so the old selection area still covers the new text and is selected
    /// again.
    /// </summary>
    private void ConvertCaseTo(Func<char, char, int, char> predicate)
    {
        ArgumentNullException.ThrowIfNull(predicate);

        if (Selection.Active is not true)
        {
            return;
        }

        char[]? selectedText = Selection.GetSelectionText()?.ToCharArray();
        if (selectedText is null)
        {
            return;
        }

        char prevCh = '\0';
        for (int i = 0; i < selectedText.Length; i++)
        {
            char cur = selectedText[i];
            selectedText[i] = predicate(cur, prevCh, i);
            // prevCh keeps the unconverted character, so the callbacks test the original text, not
            // what they produced.
            prevCh = cur;
        }

        string text = new(selectedText);
        SelectionArea area = Selection.GetSelectionArea();
        TextEditInfo ctx = Document.Lines.BeginEdit(false, Selection, Cursor);
        Selection.Delete();
        Document.Lines.Insert2(Cursor.Line, Cursor.Character, text);
        ctx.End();
        Selection.Set(area.Start, area.End, eCursorMode.Line);
        Cursor.Set(area.End.Line, area.End.Character, eCursorMode.Line);
    }

    private void InsertUUID()
    {
        // The "D" format gives 36 characters: 32 hex digits in hyphen-separated groups. Any
        // selection is replaced, and the cursor moves past the inserted text.
        string text = Guid.NewGuid().ToString("D");
        TextEditInfo ctx = Document.Lines.BeginEdit(false, Selection, Cursor);
        if (Selection.IsValid())
            Selection.Delete();

        Document.Lines.Insert2(Cursor.Line, Cursor.Character, text);
        ctx.End();
        Cursor.Set(Cursor.Line, Cursor.Character + text.Length, eCursorMode.Line);
    }

    private void InsertMD5()
    {
        // Replaces the selection with the upper-case hex digest of its UTF-8 bytes: 32 characters
        // for MD5, 40 for SHA1 and 64 for SHA256.
        ConvertSelectionText(text => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(text))));
    }

    private void InsertSHA1()
    {
        ConvertSelectionText(text => Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(text))));
    }

    private void InsertSHA256()
    {
        ConvertSelectionText(text => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text))));
    }

    private void InsertToBase64()
    {
        // Leading and trailing whitespace is trimmed before encoding, so selecting a line with its
        // indent encodes only the text.
        ConvertSelectionText(text => Convert.ToBase64String(Encoding.UTF8.GetBytes(text.Trim())));
    }

    private void InsertFromBase64()
    {
        ConvertSelectionText(text =>
        {
            // Invalid Base64 throws a FormatException, which ConvertSelectionText catches, leaving
            // the document unchanged. Bytes that are not valid UTF-8 decode to replacement
            // characters.
            byte[] bytes = Convert.FromBase64String(text.Trim());
            return Encoding.UTF8.GetString(bytes);
        });
    }

    /// <summary>
    /// Runs the conversion before opening an edit. If it throws, the method returns with no edit
    /// and no undo step. On success the selection is replaced and the result is selected from the
    /// old start character.
    /// </summary>
    private void ConvertSelectionText(Func<string, string> predicate)
    {
        ArgumentNullException.ThrowIfNull(predicate);

        if (Selection.Active is not true)
        {
            return;
        }

        string text = Selection.GetSelectionText()!;
        SelectionArea area = Selection.GetSelectionArea();

        try
        {
            text = predicate(text);
        }
        catch
        {
            return;
        }

        TextEditInfo ctef = Document.Lines.BeginEdit(false, Selection, Cursor);
        Selection.Delete();
        Document.Lines.Insert2(Cursor.Line, Cursor.Character, text);
        ctef.End();
        Selection.Set(area.Start.Line, area.Start.Character, area.End.Line, area.Start.Character + text.Length);
        Cursor.Set(area.End.Line, area.Start.Character + text.Length, eCursorMode.Line);
    }

    /// <summary>
    /// With a selection, its text is copied and deleted. Without one, the cursor line is cut whole,
    /// and if a collapsed fold starts there, all of its lines are cut too.
    /// </summary>
    private void DoCut()
    {
        TextEditInfo ctx = Document.Lines.BeginEdit(false, Selection, Cursor);
        if (Selection.IsValid())
        {
            string? selectionText = Selection.GetSelectionText();
            if (selectionText != null)
            {
                SystemClipboard.SetText(selectionText);
                Selection.Delete();
            }
        }
        else
        {
            int linesToDelete = 1;
            Node? region = Folding.GetRegionAtLine(Cursor.Line, false);
            if (region is { IsCollapsed: true })
            {
                linesToDelete += (region.EndLine - region.StartLine);
            }

            StringBuilder clip = new();
            for (int i = 0; i < linesToDelete; i++)
            {
                // AppendLine ends every cut line with Environment.NewLine, so pasting it back
                // restores whole lines.
                clip.AppendLine(Document.Lines[Cursor.Line + i].Text);
            }

            SystemClipboard.SetText(clip.ToString());
            Document.Lines.DeleteLines(Cursor.Line, linesToDelete);

            Cursor.Set(Cursor.Line, Cursor.Column, eCursorMode.Line);
        }

        ctx.End();
    }

    /// <summary>
    /// Without a selection, the cursor line is copied without a line break. A blank or
    /// whitespace-only line leaves the clipboard as it was.
    /// </summary>
    private void DoCopy()
    {
        if (Selection.IsValid())
        {
            string? selectionText = Selection.GetSelectionText();
            if (selectionText != null)
            {
                SystemClipboard.SetText(selectionText);
            }
        }
        else
        {
            string lineText = Document.Lines[Cursor.Line].Text;
            if (!string.IsNullOrWhiteSpace(lineText))
            {
                SystemClipboard.SetText(lineText);
            }
        }
    }

    private void DoPaste()
    {
        string clipboardText = SystemClipboard.GetText();

        // A whitespace-only or empty clipboard pastes nothing and opens no edit.
        if (string.IsNullOrWhiteSpace(clipboardText))
            return;

        TextEditInfo ctx = Document.Lines.BeginEdit(false, Selection, Cursor);

        if (Selection.IsValid())
            Selection.Delete();

        int line = Cursor.Line;
        int ch = Cursor.Character;

        // gm-specific: resolve the indentation level of the first line in this chunk of text
        string currentText = Document.Lines[line].Text;
        string feed = ResolveLineFeedType(clipboardText);
        // The line count from the detected line feed decides where the cursor ends. For example,
        // "a\r\nb" splits on "\r\n" into 2 lines, so the cursor goes to line + 1.
        string[] lines = clipboardText.Split(feed);
        int lineCount = lines.Length;

        int i = 0;
        IReadOnlyList<int> tabStops = Document.Lines.ResolveTabStopsAtLine(line); // snapshot
        int newlinePrecedingWhitespace = Math.Max(i, tabStops[^1]);

        int outerIndent = ResolveIndentLevel(lines[0]);

        Document.Lines.Insert2(line, ch, clipboardText);
        // A single-line paste leaves the cursor right after the pasted text. A multi-line paste
        // puts it at the end of the last line the paste reached.
        Cursor.Set(line + lineCount - 1, lines.Length == 1 ? ch + clipboardText.Length : Document.Lines[line + lineCount - 1].Length, eCursorMode.Line);

        ctx.End();
    }

    // Returns the column of the indentation made up by the line's leading whitespace.
    private int ResolveIndentLevel(string line)
    {
        int space = 0;
        int tabs = 0;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == ' ')
            {
                space++;
            }
            else if (c == '\t')
            {
                tabs++;
            }
            else
            {
                break;
            }
        }

        // Every TabSize spaces count as one level and each tab as one, dropping leftover spaces.
        // For example, with TabSize 4, a tab followed by 6 spaces is 1 + 1 = 2 levels.
        int toTabs = space / TextEditorPanel.Options.TabSize + tabs;
        return Document.Lines.IndentLevelToColumn(toTabs);
    }

    private static string ResolveLineFeedType(string value)
    {
        // "\r\n" wins whenever it occurs. Text without any line feed gets "\0", so splitting on it
        // normally returns the whole text as one line.
        return value.Contains("\r\n") ? "\r\n" : value.Contains('\n') ? "\n" : "\0";
    }

    private void PerformUndo()
    {
        // Undo returns null when there is nothing to undo. The stored TextEditInfo carries the
        // selection and cursor captured when that edit began.
        TextEditInfo? info = Document.Lines.Undo()?.EditInfo;
        if (info != null)
        {
            // Undo passes true to the restores and redo passes false.
            Selection.Restore(info, true);
            Cursor.Restore(info, true);
        }
    }

    private void PerformRedo()
    {
        TextEditInfo? info = Document.Lines.Redo()?.EditInfo;
        if (info != null)
        {
            Selection.Restore(info, false);
            Cursor.Restore(info, false);
        }
    }
}
