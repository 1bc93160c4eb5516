/*
 * Drives an autocomplete popup for a TextEditorPanel, fed by the document's language client. Key,
 * text, cursor and scroll handlers decide whether to open, refresh or dismiss it. Show only
 * records a request, and the next WindowManager pre-process tick runs it: the previous request is
 * cancelled, items are fetched and filtered with CalculateCandidateRank, and the popup is placed.
 * Enter, Tab or a click passes the selected row to ApplyCompletionItem, which edits the document
 * and may start a Snippet whose tab stops Document_OnChange keeps shifted. The word anchor fields
 * and selectedIndex are shared by all these paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.CoreOS.System;
using Graphics.Text;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.TextEditor2;
using SolbeTec.TextEditor2.TextMate;
using SolbeTec.Utils;
using SharpFont;
using InsertTextFormat = OmniSharp.Extensions.LanguageServer.Protocol.Models.InsertTextFormat;

namespace SolbeTec.GUI.Gadgets.TextEditor2;

/// <summary>
/// Owns one PopupWindow holding a ScrollPanel, plus two tooltips: itemTooltip shows details of the
/// selected row and parameterTooltip shows signature help. Destroy closes the popup and both
/// tooltips and unsubscribes from document changes.
/// </summary>
public class CodeCompletionWindow
{
    /// <summary>
    /// Row count cap for the popup's height; with more items the list scrolls. The height also
    /// never drops below three rows, both in ShowWindow and in the render handler.
    /// </summary>
    const int MaxVisibleItems = 11;
    /// <summary>
    /// Minimum popup width in pixels; the render pass widens it to fit the longest drawn label.
    /// </summary>
    const int MaxWidth = 320;
    public const int MaxRankScale = 10;
    /// <summary>
    /// Score CalculateCandidateRank gives an exact match; prefix matches score just below it. Any
    /// score above zero keeps an item in the list.
    /// </summary>
    public const int MaxRank = 214748363;
    /// <summary>
    /// Icon glyph font shared by all instances; its line height also sets the row pitch.
    /// </summary>
    static readonly HbFontFace iconFont = HbFontManager.GetFont("intellisense_icon_font", StyleFlags.None);
    
    /// <summary>
    /// Style-bound by their CSS names; ContentColor is read when the scroll panel is built, after
    /// StyleManager.Set has run in the constructor.
    /// </summary>
    [CSS("colour")] public Colour ContentColor { get; set; }
    
    /// <summary>
    /// Fill drawn behind the selected row.
    /// </summary>
    [CSS("selection_colour")] public Colour HighlightColor { get; set; }
    
    [CSS("mouse_over_colour")] public Colour MouseOverColor { get; set; }

    int PtSize => TextEditorPanel.Theme.Font.Size;

    /// <summary>
    /// Row pitch used for hit testing, scrolling and window height: the icon font's line height at
    /// the theme point size plus 2 pixels. Example: a 16-pixel icon line height gives rows 18
    /// pixels apart.
    /// </summary>
    int LineHeight => iconFont.GetLineHeight(PtSize) + 2;

    /// <summary>
    /// Index into completionList of the highlighted row, kept in range by ChangeSelectedIndex,
    /// which wraps at both ends.
    /// </summary>
    int selectedIndex;
    
    /// <summary>
    /// rawCompletionItems holds the last server reply or an empty list; completionList is the
    /// filtered view that the popup draws, selects from and applies.
    /// </summary>
    IReadOnlyList<CompletionItem> rawCompletionItems;
    IReadOnlyList<CompletionItem> completionList;
    /// <summary>
    /// Column where the word being completed starts, taken from the word lookup or the cursor
    /// column. Snippet parsing adds it to the columns of stops on the snippet's first line.
    /// </summary>
    int candidateOffset;
    /// <summary>
    /// Anchor recorded when the popup opens: the cursor line and the column just before the cursor.
    /// Moving or deleting back to or before that column, or leaving the line, can close the popup.
    /// </summary>
    int candidateLine;
    int candidateCharacterIndex;
    /// <summary>
    /// Snippet whose tab stops are being filled in. While it is set, IsActive stays true after the
    /// popup closes, so Tab and Enter keep moving through the stops.
    /// </summary>
    Snippet activeSnippet;

    /// <summary>
    /// True until the user resizes the popup by hand; while true the render pass resets width and
    /// height every frame. ShowWindow sets it back to true.
    /// </summary>
    bool canAutoSize;
    /// <summary>
    /// Set when the cursor is inside an unclosed '(' or right after a trigger operator. Such
    /// contexts keep the popup alive and allow an empty word.
    /// </summary>
    bool wasInvokedForFunction;
    /// <summary>
    /// Top edge of the popup when placed below the text line; Window_OnLayoutUpdate uses it to
    /// decide whether to flip the popup above.
    /// </summary>
    float m_displayPosTop;

    /// <summary>
    /// window is null after Destroy, and the pattern treats that as not visible.
    /// </summary>
    public bool IsVisible => window is { Closed: false };

    /// <summary>
    /// Covers both the open popup and a running snippet; OnKeyDown handles arrows, Tab and Enter
    /// here only while this is true.
    /// </summary>
    public bool IsActive => IsVisible || activeSnippet != null;

    private TextEditorPanel Panel { get; }
    private Cursor Cursor => Panel.Cursor;
    private Selection Selection => Panel.Selection;
    private Document Document => Panel.Document;

    internal PopupWindow window { get; private set; }
    readonly ScrollPanel scrollPanel;
    readonly CodeCompletionTooltip itemTooltip;
    readonly ParameterTooltip parameterTooltip;
    /// <summary>
    /// Source for the in-flight completion request. Each processed Show replaces it, so an older
    /// request sees cancellation and its result is dropped.
    /// </summary>
    CancellationTokenSource cancellationTokenSource;

    /// <summary>
    /// Builds the popup and its scroll panel, hooks document, scroll, cursor and frame events, then
    /// creates the tooltips. A null panel throws ArgumentNullException.
    /// </summary>
    public CodeCompletionWindow(TextEditorPanel panel)
    {
        Panel = panel ?? throw new ArgumentNullException(nameof(panel));
        rawCompletionItems = [];
        completionList = [];

        canAutoSize = true;
        
        StyleManager.Set(this, "code_completion_window2");

        // FocusParent is the editor and CloseOnFocusLost is turned off below, so the popup stays
        // open while keyboard focus sits in the editor; Window_OnResize hands focus back to it.
        window = new PopupWindow
        {
            StyleName = "code_completion_window",
            Owner = Panel,
            FocusParent = Panel,
            HandleMouseEvents = true,
            ClampToView = false
        };
        window.WindowFlags &= ~(eWindowFlags.DropShadow | eWindowFlags.ModalSibling);
        window.CloseOnFocusLost = false;
        window.OnResize.DoEveryTime(Window_OnResize);

        scrollPanel = new ScrollPanel
        {
            StyleName = "text_editor_codecomplete_frame",
            ScrollPanelFlags = eScrollPanelFlags.VerticalScroll | eScrollPanelFlags.AdjustToScrollBars,
            ContentColour = ContentColor
        };
        scrollPanel.OnMouseDown.DoEveryTime(Window_OnMouseDown);
        // Forces the vertical scroll bar; the render pass adds ScrollBarRightAdjustment to the
        // auto width to leave room for it.
        scrollPanel.ScrollBars[0].ScrollBarFlags |= eScrollBarFlags.Required;
        // Rows are painted in CodeCompletionWindow_OnRender rather than built as child gadgets, so
        // Window_OnMouseDown maps clicks to rows by arithmetic.
        scrollPanel.OnClientRender.DoEveryTime(CodeCompletionWindow_OnRender);
        window.AddChildGadget(scrollPanel);

        // Document edits feed Document_OnChange, which shifts snippet tab stops. Editor scrolling
        // repositions or dismisses the popup.
        Document.OnDocumentChanged.DoEveryTime(Document_OnChange);
        Panel.Window.ScrollPanel.OnScroll.DoEveryTime(Panel_OnScroll);
        
        window.OnLayoutUpdate.DoEveryTime(Window_OnLayoutUpdate);
        // When the popup deactivates, this clears the bottom anchor that Window_OnLayoutUpdate
        // gives the parameter tooltip while the popup is flipped above the line.
        window.OnActiveStateChange.DoEveryTime(_active =>
        {
            if (!_active)
                parameterTooltip.m_displayPosBottom = null;
        });

        panel.Cursor.OnCursorMoved.DoEveryTime(Cursor_OnCursorMoved);
        // Requests recorded by Show are executed from this per-frame hook.
        WindowManager.OnPreProcess.DoEveryTime(WindowManager_OnPreProcess);

        itemTooltip = new(this, panel);
        parameterTooltip = new(panel);
    }
    
    /// <summary>
    /// Runs at most one pending request per frame, and because Show only stores its arguments,
    /// several calls before the tick collapse into the last one. The previous request is cancelled
    /// first. If parameter help was requested, the tooltip is awaited before the list, and a
    /// cancellation during that wait abandons the whole request. An open popup is refreshed and
    /// moved in place; otherwise ShowWindow opens it.
    /// </summary>
    private async void WindowManager_OnPreProcess(TimeSpan delta)
    {
        if (_showArgs == null)
            return;
        var (allowEmptyCandidate, showParameters) = _showArgs.Value;
        // Cleared before any await, so a Show call made while this request runs is picked up by a
        // later tick instead of being lost.
        _showArgs = null;
        try
        {
            if (cancellationTokenSource != null)
                await cancellationTokenSource.CancelAsync();
            cancellationTokenSource = new();
            var cancelToken = cancellationTokenSource.Token;
            
            if (showParameters)
            {
                await parameterTooltip.TryDisplayAtCursor(cancelToken);
                if (cancelToken.IsCancellationRequested)
                    return;
            }

            if (IsVisible)
            {
                await UpdateCompletionList(allowEmptyCandidate, cancelToken);
                ResolveDisplayPosition(out var x, out var y);
                window.SetPosition(new(x, y), false, false);
            }
            else
            {
                await ShowWindow(allowEmptyCandidate, cancelToken);
            }
        }
        catch (TaskCanceledException) { }
        catch (Exception e)
        {
            // Cancellation by a newer request is silent. Any other exception is logged and not
            // rethrown, since an async void handler has no caller to observe it.
            Log.WriteLine(eLog.Critical, $"CodeCompletionWindow Exception: {e.Message}\n{e.StackTrace}");
        }
    }
    (bool, bool)? _showArgs;
    
    /// <summary>
    /// Only records the request; WindowManager_OnPreProcess performs it. allowEmptyCandidate lets
    /// the list open with no word under the cursor, and showParameters also asks for signature
    /// help.
    /// </summary>
    public void Show(bool allowEmptyCandidate, bool showParameters) => _showArgs = (allowEmptyCandidate, showParameters);

    /// <summary>
    /// Parameter help is checked on every move. While the popup is open, moving back to or before
    /// the anchor column, or to another line, re-reads the line context. Unless the cursor is then
    /// inside an unclosed '(' or just after a trigger operator, the popup is dismissed now and
    /// again after the next layout.
    /// </summary>
    private void Cursor_OnCursorMoved(TextEditorPanel doc, CursorMovedArgs args)
    {
        parameterTooltip.DismissIfOutsideParameterScope();
        
        if (window is not {Closed: false})
            return;

        if (Cursor.Line == candidateLine && Cursor.Character <= candidateCharacterIndex || Cursor.Line != candidateLine)
        {
            ResolveCursorContext(Cursor.Line, Cursor.Character,
                out var lhsCh, out var braceStack);
            
            wasInvokedForFunction = braceStack > 0 || IsTriggerOperator(lhsCh);
            if (!wasInvokedForFunction)
            {
                Dismiss();
                WindowManager.OnPostLayout.DoOnce(Dismiss);
            }
        }
    }
    
    /// <summary>
    /// After each layout pass, this moves the popup above the text line when its bottom would pass
    /// the window height, then places the item tooltip beside the selected row.
    /// </summary>
    void Window_OnLayoutUpdate(bool _updated, rect _contentarea, rect _cliparea)
    {
        if (window is not {Closed: false} || !_updated)
            return;
        
        var posy = m_displayPosTop;
        if (m_displayPosTop + _contentarea.h > IDE.WindowManager.Height)
        {
            // The flipped popup ends one editor line above its normal top, so it sits above the
            // line being typed. Example: top 700, editor line height 20 and content 223 in a
            // 768-high window gives 700 - 20 - 223 = 457.
            posy = m_displayPosTop - Panel.LineHeight - _contentarea.h;
            // The parameter tooltip receives the flipped top as its bottom limit; the limit is
            // cleared when the popup fits below.
            parameterTooltip.m_displayPosBottom = new(posy, eGUIAlignmentMode.Pixel, false);
        }
        else
        {
            parameterTooltip.m_displayPosBottom = null;
        }
        
        if (posy != _contentarea.top)
        {
            window.Top = new GUIAlignmentInput(posy, eGUIAlignmentMode.Pixel, false);
            
            // The layout already computed area positions from the old top, so they are shifted by
            // the same distance instead of waiting for another layout pass.
            var dy = posy - _contentarea.top;
            window.Layout.AdjustAreaPositions(0, dy);
        }
        
        var tooltipMinY = _contentarea.top;
        var tooltipMaxY = _contentarea.bottom - LineHeight;
        // The tooltip follows the selected row's on-screen y, clamped between the first and last
        // visible rows. Example: content top 100, row pitch 20, selectedIndex 5 and scroll 40 give
        // 100 + 100 - 40 = 160.
        var tooltipAnchorY = tooltipMinY + selectedIndex * LineHeight - scrollPanel.VerticalScrollValue;
        var x = window.AbsoluteContentRect.right;
        var y = MathHelper.Clamp(tooltipAnchorY, tooltipMinY, tooltipMaxY);
        itemTooltip.SetPosition(x, y);
    }

    /// <summary>
    /// A nonzero Resizing means the user is dragging the popup's border. From then on the render
    /// pass stops overriding the size, and focus goes back to the editor so typing keeps reaching
    /// it.
    /// </summary>
    void Window_OnResize(GUIMeasurement[] anchors, GUIMeasurement width, GUIMeasurement height)
    {
        if (window.Resizing != 0)
        {
            canAutoSize = false;
            
            IDE.WindowManager.SetFocus(window.FocusParent);
        }
    }

    /// <summary>
    /// Keeps the popup next to the word while the editor scrolls. Once the word's row leaves the
    /// editor's visible content area, the popup is dismissed instead.
    /// </summary>
    void Panel_OnScroll(eGUIDirection __scrolldirection, float __scrollvalue)
    {
        if (window is not {Closed: false})
            return;
        
        ResolveDisplayPosition(out var x, out var y);
        
        var clipRect = Panel.Window.ScrollPanel.AbsoluteContentRect;
        if (y < clipRect.top || y > clipRect.bottom)
        {
            Dismiss();
            return;
        }
        
        m_displayPosTop = y;
        window.SetPosition(new(x, y), false, false);
    }
    
    /// <summary>
    /// Closes the popup and both tooltips and stops tracking document changes. Afterwards window is
    /// null, which the popup handlers and ChangeSelectedIndex treat as nothing to do.
    /// </summary>
    public void Destroy()
    {
        if (window != null)
        {
            DismissProgressive();
            window.Tag = "CodeCompletionWindow_Destroy";
            window = null; // WindowManager is supposed to garbage-collect this window automatically
        }
        
        itemTooltip.Destroy();
        parameterTooltip.Destroy();
        
        Document.OnDocumentChanged.Remove(Document_OnChange);
    }
    
    /// <summary>
    /// Called for each key press; returning true consumes the key. The checks run in order:
    /// modifier hotkeys are ignored, and a printable key can open the list. Space, comma and
    /// Shift+Num9 are treated as signature triggers, then come the Cancel hotkey, word-ending keys,
    /// leaving the anchor and horizontal moves near parameters. Last come navigation, snippet tab
    /// stops and applying the selection.
    /// </summary>
    public bool OnKeyDown(
        global::Core.CoreOS.Input.Key key, global::Core.CoreOS.Input.Scancode scanCode, 
        global::Core.CoreOS.Input.KeyModifiers modifiers, bool repeat)
    {
        // The primary modifier is Meta on macOS and Control elsewhere; only that modifier counts
        // as withMods.
        var m = global::Core.CoreOS.Input.KeyModifiers.Meta;
        if (global::Core.CoreOS.System.Platform.OSType != global::Core.CoreOS.System.OSType.MacOS)
            m = global::Core.CoreOS.Input.KeyModifiers.Control;
        var withMods = (modifiers & m) != 0;
        var withShift = (modifiers & global::Core.CoreOS.Input.KeyModifiers.Shift) != 0;
        var withAlt = (modifiers & global::Core.CoreOS.Input.KeyModifiers.Alt) != 0;
        var withAnyMod = withMods | withShift | withAlt;
        var isPrintableChar = IsPrintableKey(key);
        
        // Ignore random hotkey inputs
        if (withAnyMod && !isPrintableChar)
            return false;
        
        // The list opens here only for printable keys without the primary modifier or Alt (Shift
        // is allowed), and not for Tab or Space. The key is not consumed, so the editor still
        // inserts the character.
        if (!IsVisible && isPrintableChar && !withMods && !withAlt && 
            key is not global::Core.CoreOS.Input.Key.Tab and not global::Core.CoreOS.Input.Key.Space)
        {
            Show(true, false);
            return false;
        }

        var cursorChar = Cursor.Character;
        // Column probed for context once this key acts: Backspace and Left look one column to the
        // left, Right and Shift+Num0 one column to the right. Example: with the cursor at column
        // 10, Backspace probes column 9.
        var backtrackWidth = key switch
        {
            global::Core.CoreOS.Input.Key.BackSpace or global::Core.CoreOS.Input.Key.Left => -1, 
            global::Core.CoreOS.Input.Key.Num0 when withShift => 1, 
            global::Core.CoreOS.Input.Key.Right => 1,
            _ => 0
        };
        var identifierOffset = cursorChar + backtrackWidth;
        
        // The context scan starts left of the probe column. Example: on "foo(" with the cursor at
        // 4, Backspace probes 3, the scan skips the '(' and braceStack is 0.
        ResolveCursorContext(Cursor.Line, identifierOffset, out var lhsCh, out var braceStack);
        wasInvokedForFunction = braceStack > 0 || IsTriggerOperator(lhsCh);
        
        // Control or Enter Key Handling
        // The space key handling here occurs when a parameter or signature is expected
        // in which case a wide range of chars are allowable, until a brace or semicolon
        var isSpaceInput = key == global::Core.CoreOS.Input.Key.Space;
        if (isSpaceInput)
        {
            // Space keeps completion going only inside an unclosed '(' or after a trigger
            // operator, and only while eager invocation is enabled in the options; otherwise one
            // layer of UI is closed.
            if (!TextEditorPanel.Options.DisableEagerCodeCompletionInvocation && wasInvokedForFunction)
                Show(true, true);
            else
                DismissProgressive();
            return false;
        }
        else if (key == global::Core.CoreOS.Input.Key.Comma || (withShift && key == global::Core.CoreOS.Input.Key.Num9))
        {
            Show(true, true);
            // Return true such that the parameter help tooltip can hold this event in the HOLD stack
            // We want to trigger this event after the event has been received and processed
            return true;
        }
        
        // This piece is required for a VS behaviour:
        // Allow one to dismiss the code completion window with ESC and still have the parameter help tooltip show
        if (Hotkey.IsPressed("Cancel"))
            return DismissProgressive();
        
        // Letters and digits continue the current word.
        var isAlphanumInput = (key >= global::Core.CoreOS.Input.Key.A && key <= global::Core.CoreOS.Input.Key.Z) ||
            (key >= global::Core.CoreOS.Input.Key.Num0 && key <= global::Core.CoreOS.Input.Key.Num9);

        // Some of these should be considered as separated operators, and not part of the word
        // If any of those occur, we can safely assume that the current word is ending
        // in which case, we will close the window 
        if (!isAlphanumInput && !(withShift && key == global::Core.CoreOS.Input.Key.Minus) &&
            key is not global::Core.CoreOS.Input.Key.Quote and not global::Core.CoreOS.Input.Key.Enter and not global::Core.CoreOS.Input.Key.Tab and not global::Core.CoreOS.Input.Key.Space and not global::Core.CoreOS.Input.Key.Up and not global::Core.CoreOS.Input.Key.Down and not global::Core.CoreOS.Input.Key.Left and not global::Core.CoreOS.Input.Key.Right and not global::Core.CoreOS.Input.Key.BackSpace and not global::Core.CoreOS.Input.Key.Delete and not global::Core.CoreOS.Input.Key.Period)
        {
            // Dismiss also drops any active snippet; the key still passes on to the editor.
            Dismiss();
            return false;
        }

        // Backspace at or before the anchor column reaches text left of the word that opened the
        // popup, and a cursor on another line no longer belongs to that word, so both close the
        // popup.
        if ((key == global::Core.CoreOS.Input.Key.BackSpace && Cursor.Line == candidateLine && Cursor.Character <= candidateCharacterIndex) || 
            (Cursor.Line != candidateLine))
        {
            Dismiss();
            return false;
        }

        // While signature help is shown, horizontal moves and Shift+Num0 re-check the probe
        // column. With no word and no call context everything closes; a call context refreshes the
        // parameter help.
        if (parameterTooltip.WindowIsActive)
        {
            if (key is global::Core.CoreOS.Input.Key.Left or global::Core.CoreOS.Input.Key.Right || (key == global::Core.CoreOS.Input.Key.Num0 && withShift))
            {
                var hasWord = Document.Lines.GetWordAtPosition(Cursor.Line, identifierOffset,
                    false, out string _, out _, out var _);
                
                if (!hasWord && !wasInvokedForFunction)
                {
                    Dismiss();
                    return false;
                }
                
                if (wasInvokedForFunction)
                {
                    // Passing IsVisible as allowEmptyCandidate lets an open list refresh with no
                    // word, while a closed list is not opened on an empty word.
                    Show(IsVisible, true);
                    return false;
                }
            }
        }

        // Behaviours when window is active
        
        if (IsActive)
        {
            // Arrow keys are consumed only when ChangeSelectedIndex moved a selection; with no
            // window or an empty list it returns false and the editor moves the cursor.
            if (key == global::Core.CoreOS.Input.Key.Up)
                return ChangeSelectedIndex(-1);
            
            if (key == global::Core.CoreOS.Input.Key.Down)
                return ChangeSelectedIndex(+1);
            
            // During a snippet, Tab always advances to the next stop. Enter does so only while the
            // popup is closed, because with the popup open Enter applies the selected item. Past
            // the last numbered stop the cursor goes to the final stop and the snippet ends.
            if (activeSnippet != null)
            {
                if ((key == global::Core.CoreOS.Input.Key.Tab || (!IsVisible && key == global::Core.CoreOS.Input.Key.Enter)))
                {
                    // The Enter key Here means that the user is just filling in the parameters, hence the IsVisible check
                    if (!activeSnippet.NextTabStop())
                        activeSnippet = null;
                    return true; // Return true to block further bubbling of event to other handlers of key input
                }
                else if (!activeSnippet.IsCursorInTabStop)
                {
                    // Any other key while the cursor is on a line without tab stops ends the
                    // snippet.
                    activeSnippet = null;
                    return false;
                }
            }
            
            if (key is global::Core.CoreOS.Input.Key.Enter or global::Core.CoreOS.Input.Key.Tab)
            {
                // With nothing to apply, Enter and Tab close one layer and pass on to the editor.
                if (completionList.Count == 0)
                {
                    DismissProgressive();
                    return false;
                }
                
                var item = completionList.ElementAtOrDefault(selectedIndex);
                // Applied without awaiting; the key is consumed at once, so the Enter or Tab is
                // not passed on to the editor.
                ApplyCompletionItem(item).ConfigureAwait(false);
                return true;
            }
            
            // Refresh the window without a parameter help tooltip
            Show(wasInvokedForFunction || key == global::Core.CoreOS.Input.Key.Period, false);
        }
        
        // Return false so that the event is not blocked and passed lower into the chain of handlers
        return false;
    }
    
    /// <summary>
    /// Control+Space, with either Control key, forces completion with parameter help and consumes
    /// the space so it is not typed. Only Control is checked here, on macOS too.
    /// </summary>
    public bool OnTextInput(char ch)
    {
        if (ch == ' ')
        {
            if (KeyboardManager.IsKeyDown(global::Core.CoreOS.Input.Key.LeftControl) ||
                KeyboardManager.IsKeyDown(global::Core.CoreOS.Input.Key.RightControl))
            {
                Show(true, true);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Maps the click to a row from the scroll offset and row pitch. Example: row pitch 20, scroll
    /// offset 40 and a click at y 35 give (35 + 40) / 20 = row 3.
    /// </summary>
    void Window_OnMouseDown(float mousex, float mousey, eMouseButtons buttons)
    {
        if (window is not {Closed: false})
            return;

        var index = (int)((mousey + scrollPanel.VerticalScrollValue) / LineHeight);
        var item = completionList.ElementAtOrDefault(index);
        // A click below the last row while a snippet is active ends the snippet and applies
        // nothing.
        if (activeSnippet != null && item == null)
        {
            activeSnippet = null;
            return;
        }

        if (item != null)
        {
            // Once the edit completes, the follow-up waits for the next layout pass. Focus returns
            // to the editor, then a function item reopens the list with parameter help and any
            // other item closes everything.
            ApplyCompletionItem(item).ContinueWith(_ =>
            {
                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    IDE.WindowManager.SetFocus(Panel);
                    if (item.Kind == CompletionItemKind.Function)
                    {
                        Show(true, true);
                        return;
                    }
                    Dismiss();
                });
            }).ConfigureAwait(false);
        }
    }
    
    /// <summary>
    /// This function is a stopgap solution to a hidden control flow dependency which occurs 
    /// if the code completion window is visible when handling an ESC
    /// Otherwise, we don't need a guarantee that the code completion window will
    /// actually destroy itself
    /// </summary>
    /// <returns>true if a window was dismissed by this call</returns>
    public bool DismissProgressive(bool allowParameterDismiss = true)
    {
        // Closes one layer per call: the item tooltip and the popup first, and the parameter
        // tooltip only when neither of those was open. Example: with the popup and signature help
        // both showing, the first Cancel closes the popup and returns true. The second closes the
        // signature help if the item tooltip had nothing left to close.
        wasInvokedForFunction = false;
        activeSnippet = null;
        var dismissed = itemTooltip.DismissWindow();
        if (window is {Closed: false})
        {
            window?.DeactivatePopup();
            dismissed = true;
        }
        
        if (!dismissed && allowParameterDismiss)
        {
            if (parameterTooltip.IsVisible)
            {
                parameterTooltip.DismissWindow();
                dismissed = true;
            }
        }
        return dismissed;
    }

    /// <summary>
    /// Closes the popup, the item tooltip and any snippet at once. Signature help may stay only
    /// while the editor has focus, subject to parameterTooltip's own scope check; without focus it
    /// is closed.
    /// </summary>
    public void Dismiss()
    {
        wasInvokedForFunction = false;
        activeSnippet = null;
        itemTooltip.DismissWindow();
        window?.DeactivatePopup();
        
        if (Panel.Focused)
        {
            parameterTooltip.DismissIfOutsideParameterScope();
        }
        else
        {
            parameterTooltip.DismissWindow();
        }
    }

    /// <summary>
    /// Rebuilds completionList for the word at the cursor and resets selectedIndex. Without a
    /// client, or when the word is rejected below, the lists are emptied and candidateOffset
    /// becomes the cursor column. Otherwise the old items are re-filtered against the new word at
    /// once and the server is asked. The reply replaces them unless the request was cancelled
    /// meanwhile.
    /// </summary>
    async Task UpdateCompletionList(bool allowEmptyCandidate, CancellationToken cancelToken)
    {
        if (Document.Client == null)
        {
            // This is a blank document that hasn't loaded the code completion client yet
            // Creating one for these doesn't provide benefit
            rawCompletionItems = [];
            completionList = rawCompletionItems;
            selectedIndex = 0;
            candidateOffset = Cursor.Character;
            return;
        }

        ResolveCursorContext(Cursor.Line, Cursor.Character,
            out var lhsCh, out var braceStack);

        var hasWord = Document.Lines.GetWordAtPosition(Cursor.Line, Cursor.Character, false,
            out var word, out var wordOffset, out var wordToken);
        // A word is rejected when it is missing and none is allowed, starts with a digit, or lies
        // in a token whose scope begins with "string". Inside a scope beginning with "comment", a
        // non-empty word is kept only when it starts with '@'.
        if (!allowEmptyCandidate && !hasWord ||
            (word is not null && word.Length > 0 && char.IsDigit(word[0])) ||
            (wordToken != null && wordToken.StartsWith("string")) ||
            (wordToken != null && wordToken.StartsWith("comment") && !string.IsNullOrEmpty(word) && word[0] != '@'))
        {
            rawCompletionItems = [];
            completionList = rawCompletionItems;
            selectedIndex = 0;
            candidateOffset = Cursor.Character;
            return;
        }
        else if (!hasWord)
        {
            // GetIdentifierAtPosition would normally move the cursor back to the start of the identifier
            // but since we didn't get an identifier, wordOffset will be 0
            // In such cases, initialize wordOffset to the cursor position to indicate the user
            // attempt to use code completion despite not having an identifier where the cursor is
            wordOffset = Cursor.Character;
            word = "";
        }

        selectedIndex = 0;

        // Exclude undesired candidates before sending to align with top candidate on top of empty window
        completionList = rawCompletionItems.Where(
            x => CalculateCandidateRank(x.InsertText ?? x.Label, word, null) > 0).ToList();
        
        // The request carries the cursor position and the word. On cancellation the method returns
        // without touching candidateOffset or the lists, leaving the pre-filtered view in place.
        var result = await Document.Client.AsyncRequestCodeCompletion(
            Document.SourceFile, Cursor.Line, Cursor.Character, word, false, cancelToken);
        
        // Completion is slightly slow and result could arrive on a cancelled request
        // like user scolling around elsewhere
        if (cancelToken.IsCancellationRequested)
            return;
        
        candidateOffset = wordOffset;
        var results = result != null ? result.Items.ToList() : null;
        var firstCandidateInResult = results?.FirstOrDefault();
        // The first reply item is dropped when it only echoes the typed word as a Variable whose
        // Detail is exactly this text.
        if (firstCandidateInResult != null && firstCandidateInResult.InsertText == word && 
            firstCandidateInResult.Kind == CompletionItemKind.Variable && firstCandidateInResult.Detail == "```feather\nAny*\n```")
        {
            // Remove useless results
            results.RemoveAt(0);
        }
        
        rawCompletionItems = results ?? [];  // Setting to [] prevents crash
        
        // The reply is filtered by Label against the typed word. Only the greater-than-zero test
        // of CalculateCandidateRank is used, so the server's order is kept.
        completionList = rawCompletionItems.Where(
            x => CalculateCandidateRank(x.Label, word, null) > 0).ToList();
        
        // The first item flagged Preselect becomes the selection; otherwise the first row stays
        // selected.
        for (var i = 0; i < completionList.Count; i++)
        {
            if (completionList[i].Preselect)
            {
                selectedIndex = i;
                break;
            }
        }
        
        // DoOnce is used instead of Just a WindowManager.SetFocus here
        //  as the SetFocus call can cause a re-entrant event handler to run
        //  by the Document.SaveContents function, pushing and popping the window stack
        //  which does not kill the event handler (this), but calls Window_OnClose
        WindowManager.OnPostInput.DoOnce(() => ChangeSelectedIndex(0));
    }

    /// <summary>
    /// Scores how well the typed text (candidate) matches a suggestion (ident); callers here only
    /// test for a score above zero. Empty input scores 1, input longer than the suggestion 0, and
    /// an exact match MaxRank. A case-sensitive prefix scores MaxRank - 1, or less by history
    /// position when a history list is given (callers here pass null). Other cases go through the
    /// two token-based passes below.
    /// </summary>
    static int CalculateCandidateRank(string ident, string candidate, List<string> identifierHistory)
    {
        var len1 = ident.Length;  // Length of suggestion string 
        var len2 = candidate.Length;  // Length of candidate string
        
        if (len2 == 0)
            return 1;
        if (len2 > len1) // Early exit to eliminate useless options
            return 0;
        
        // A lone '(' that is shorter than the suggestion is kept with the lowest positive score.
        if (len2 == 1 && candidate[0] == '(')  // This is not useful, exclude this.
            return 1;
        
        if (ident == candidate)
            return MaxRank;  // Return the highest
        
        if (ident.StartsWith(candidate, StringComparison.Ordinal))
        {
            if (identifierHistory != null)
            {
                // Last identifier usage
                var last = identifierHistory.IndexOf(ident);
                if (last != -1)
                    return MaxRank - last - 1;
                else
                    return MaxRank - identifierHistory.Count - 1; 
            }
            else
            {
                return MaxRank - 1;
            }
        }
        
        // If underscore is the only characters, return 0 to not suggest anything
        if (len2 == 1 && candidate[0] == '_')
            return 0;
        
        // Else, calculate the rank using a complex algorithm
        var rank = 0;
        
        // Step 1: Start at each word of IDENT and try to match the whole candidate from there
        var k = 0;
        // Pass 1 tries to match the whole input case-sensitively at the start of each token of
        // ident, tokens beginning after an underscore or at an uppercase letter. A full match
        // scores 3 per character, or 6 when it ends at the end of ident or right before an
        // underscore. Example: "spr" against "draw_sprite" fails at 'd', jumps past the
        // underscore, and matches up to 'i' for 3 × 3 = 9; "sprite" ends at the string end and
        // scores 36.
        do
        {
            var j = 0;
            for (; j < len2 && k < len1; j++, k++)
            {
                if (candidate[j] != ident[k])
                    break;
            }
            
            if (j >= len2)
            {
                // We have successfully iterated through the candidate string with an identifier !
                var separatedString = k == len1 || ident[k] == '_';
                return j * (separatedString ? 6 : 3);
            }

            // Underscores are tried first; only when none remain is the next uppercase letter
            // used.
            var nextUnderscore = ident.IndexOf('_', k);
            if (nextUnderscore != -1)
            {
                k = nextUnderscore + 1;
                continue;
            }
            
            // Skips to the next uppercase letter, or past the end, which ends the loop.
            while (++k < len1 && !char.IsAsciiLetterUpper(ident[k]))
            {
            }
        } while (k < len1);
        
        // Step 2: Perform another iteration that also accepts capital letters as tokens
            
        k = 0;
        // This will add more to the rank, since this means that more than one token was matched
        while (k < len2 && k < len1 && char.ToLowerInvariant(ident[k]) == char.ToLowerInvariant(candidate[k]))
        {
            k++;
            rank += 2;
        }
        
        // Pass 2 is case-insensitive. A common prefix earns 2 per character, then each remaining
        // input character must equal the first letter of a later token, one character per token,
        // earning 1 each. Example: "ds" against "drawSprite" matches 'd' (rank 2), then jumps to
        // 'S' (rank 3), so the score is 3 + (int)(2 / 10 × 3) = 3.
        var firstIterHadMatches = k > 0;
        var matchedRest = true;

        var j1 = k;
        while (k < len2 && j1 != -1 && j1 < len1)
        {
            if (!firstIterHadMatches)
            {
                if (char.ToLowerInvariant(candidate[k]) != char.ToLowerInvariant(ident[j1]))
                {
                    matchedRest = false;
                    break;
                }
                
                k++;
                rank++;
            }
            
            // Right after the prefix run, a token start at j1 itself counts (delta 0), so the next
            // token may begin where the prefix ended; otherwise the search starts one past j1.
            var delta = firstIterHadMatches && (ident[j1] == '_' || char.IsAsciiLetterUpper(ident[j1])) ? 0 : 1;
            // Candidate has not reached beyond last successful checkpoint
            var tryHarder = ident.IndexOf('_', j1 + delta);
            if (tryHarder != -1)
            {
                j1 = tryHarder + 1;
            }
            else
            {
                j1 += delta;
                for (; j1 < len1; j1++)
                {
                    if (char.IsAsciiLetterUpper(ident[j1]))
                        break;
                }
            }


            // From here on, each round compares exactly one character at the token start it landed
            // on.
            firstIterHadMatches = false;
        }

        // Input characters left over, or a mismatch at a token start, reject the suggestion.
        if (!matchedRest || k < len2)
            return 0;

        // The final score adds a share of rank proportional to how much of ident the input covers.
        return rank + (int)((float)len2 / len1 * rank);
    }

    /// <summary>
    /// Moves the selection by delta with wrap-around, scrolls just enough to show it, repaints, and
    /// updates the item tooltip off the UI thread; delta 0 only re-applies scrolling and the
    /// tooltip. With no window or an empty list it closes the item tooltip and returns false.
    /// </summary>
    public bool ChangeSelectedIndex(int delta)
    {
        if (window == null || completionList.Count == 0)
        {
            itemTooltip.DismissWindow();
            return false;
        }

        // Example: with 5 items, -1 from index 0 wraps to 4 and +1 from index 4 wraps to 0.
        selectedIndex += delta;
        if (selectedIndex < 0)
            selectedIndex = completionList.Count - 1;
        else if (selectedIndex >= completionList.Count)
            selectedIndex = 0;

        var fh = LineHeight;
        var ch = scrollPanel.VerticalScrollValue;
        var strip_bottom = ch + scrollPanel.VerticalPageSize;
        var yy = selectedIndex * fh;
        // Example: row pitch 20, page 100, scroll 0 and index 6 give yy 120. Since 140 > 100, the
        // scroll becomes 140 - 100 = 40, putting the row at the bottom.
        if (yy < ch)
        {
            scrollPanel.VerticalScrollValue = yy;
        }
        else if (yy + fh > strip_bottom)
        {
            scrollPanel.VerticalScrollValue = Math.Max(0, yy + fh - scrollPanel.VerticalPageSize);
        }

        window.RequireRender = true;
        // The tooltip gets the row's y relative to the visible area; the item is looked up when
        // the task runs and may be null.
        Task.Run(
            () => itemTooltip.UpdateCodeCompletion(completionList.ElementAtOrDefault(selectedIndex), window, yy - scrollPanel.VerticalScrollValue));
        return true;
    }

    /// <summary>
    /// Replaces the word left of the cursor with the item, inside one Lines.BeginEdit group closed
    /// by editInfo.End. The cases, in order, are snippet-format text, an InsertReplaceEdit, a
    /// TextEdit, and plain InsertText or Label. Afterwards additional edits are applied and the
    /// item's command goes to the client. Functions and constructors may then get "()" and reopen
    /// the list.
    /// </summary>
    public async Task ApplyCompletionItem(CompletionItem item)
    {
        if (item == null)
            return;
        
        var curLine = Document.Lines[Cursor.Line].Text;
        var identifierStart = Math.Min(Cursor.Character, curLine.Length);
        // The word start is found by walking left over ASCII letters, digits, '_', '#' and '@'.
        // Example: on "x = @spr" with the cursor at 8, the walk stops at the space, so
        // identifierStart is 4.
        for (; identifierStart > 0; identifierStart--)
        {
            var ch = curLine[identifierStart - 1];
            if (!char.IsAsciiLetterOrDigit(ch) && ch != '_' && ch != '#' && ch != '@')
                break;
        }
        
        // The popup and one layer of tooltips close before the edit, and DismissProgressive drops
        // any previous snippet.
        window?.DeactivatePopup();
        DismissProgressive();
        
        Selection.Cancel();
        var editInfo = Document.Lines.BeginEdit(false, Selection, Cursor);
        
        var format = item.InsertTextFormat;
        if (format == InsertTextFormat.Snippet)
        {
            var snippet = item.InsertText ?? item.Label;
            if (snippet == null)
                return; // Can't do anything useful at all
            
            // Delete the existing identifier
            var rawLength = Math.Max(0, Cursor.Character - identifierStart);
            Document.Lines.Delete(Cursor.Line, identifierStart, rawLength);
            
            // Insert the snippet
            if (item.InsertTextMode == InsertTextMode.AdjustIndentation)
            {
                // If any newline characters are present, then newlines need to respect the indentation level
                if (snippet.Contains('\n'))
                {
                    var detectedDepth = Document.Lines.DetectIndentLevelForLine(Cursor.Line);
                    var whitespace = Document.Lines.GenerateIndentStringForLevel(detectedDepth);

                    // Match indentation on every newlines before inserting
                    // The first line isn't indented because the code completion window is triggered after
                    // the user types whitespace
                    snippet = snippet.Trim();
                    // Example: with an indent string of four spaces, "a\nb" becomes "a", a
                    // newline, then four spaces and "b"; the first line gets no extra indent.
                    snippet = snippet.ReplaceLineEndings(Environment.NewLine + whitespace);
                }
            }
            
            // The snippet is inserted at the word start. Begin returns null when no further stop
            // remains to visit, so then no snippet stays active.
            activeSnippet = Snippet.Begin(this, snippet, Cursor.Line, identifierStart);
        }
        else if (item.TextEdit?.InsertReplaceEdit != null)
        {
            var editRaw = item.TextEdit.InsertReplaceEdit;
            var replaceRaw = editRaw.Replace;
            var insertRaw = editRaw.Insert;
            
            // An empty replace range means pure insertion, so nothing is deleted; the text then
            // goes in at the insert range's start.
            if (replaceRaw.Start.CompareTo(replaceRaw.End) != 0)
            {
                Document.Lines.Delete(
                    replaceRaw.Start.Line, replaceRaw.Start.Character,
                    replaceRaw.End.Line, replaceRaw.End.Character);
            }
            
            Insert(insertRaw.Start.Line, insertRaw.Start.Character, editRaw.NewText);
        }
        else if (item.TextEdit?.TextEdit != null)
        {
            var editRaw = item.TextEdit.TextEdit;
            var range = editRaw.Range;
            if (range == null) // This seems to happen a lot nowadays with newer OmniSharp versions
            {
                // Without a range, the typed word from identifierStart to the cursor is replaced.
                // The cursor moves right by the new text's length minus the typed word's length.
                // Example: "pri" (3 characters) replaced by "print" moves the cursor 2.
                Document.Lines.Delete(
                    Cursor.Line, identifierStart, 
                    Cursor.Line, Cursor.Character);
                Insert(Cursor.Line, identifierStart, editRaw.NewText);

                var cursorTextLength = Cursor.Character - identifierStart;
                Cursor.Move(0, editRaw.NewText.Length - cursorTextLength, eCursorMode.Line, eCursorMoveType.Default);
            }
            else
            {
                // Delete the existing identifier (even though TextEdit claims it will handle this)
                if (range.Start.CompareTo(range.End) != 0)
                {
                    Document.Lines.Delete(
                        range.Start.Line, range.Start.Character,
                        range.End.Line, range.End.Character);
                }
                
                Insert(range.Start.Line, range.Start.Character, editRaw.NewText);
                Cursor.Move(0, editRaw.NewText.Length, eCursorMode.Line, eCursorMoveType.Default);
            }
        }
        else
        {
            var toInsert = item.InsertText ?? item.Label;
            if (!string.IsNullOrEmpty(toInsert))
            {
                // Delete the existing identifier
                var rawLength = Math.Max(0, Cursor.Character - identifierStart);
                Document.Lines.Delete(Cursor.Line, identifierStart, rawLength);

                Insert(Cursor.Line, identifierStart, toInsert);
                // Puts the cursor column just after the inserted text; the line argument is passed
                // as -1.
                Cursor.Set(-1, identifierStart + toInsert.Length, eCursorMode.Line);
            }
        }
        
        // There is a JSON property in JSON completion functions for completions adding useful extra text edits:
        // "additionalTextEdits" containing one single object of ["range", "newText"] 
        if (item.AdditionalTextEdits != null)
        {
            // Each extra edit deletes its range and inserts its text at the range start, in list
            // order, at positions as given by the server.
            foreach (var textEdit in item.AdditionalTextEdits)
            {
                Document.Lines.Delete(
                    textEdit.Range.Start.Line, textEdit.Range.Start.Character, 
                    textEdit.Range.End.Line, textEdit.Range.End.Character);
                Document.Lines.Insert2(
                    textEdit.Range.Start.Line, textEdit.Range.Start.Character, textEdit.NewText);
            }
        }

        // The item's command is forwarded to the client whichever branch ran above.
        await Document.Client.ExecuteCommand(item.Command);

        // Parentheses are added only when the AutoInsertBraces option is on and the item is a
        // function or constructor.
        var showWindowAfterCompletion = TextEditorPanel.Options.AutoInsertBraces &&
            item.Kind is CompletionItemKind.Function or CompletionItemKind.Constructor;
        if (showWindowAfterCompletion)
        {
            wasInvokedForFunction = true;
            
            var curTextLine = Document.Lines[Cursor.Line].Text;
            var nextCursorCharacter = Cursor.Character;
            // A cursor at the end of the line counts as having no following '('.
            var nextChar = nextCursorCharacter >= curTextLine.Length ? 0 : curTextLine[nextCursorCharacter];
            if (nextChar != '(')
            {
                Document.Lines.Insert2(Cursor.Line, nextCursorCharacter, "()");
                // When Detail contains "():", the cursor moves past both inserted characters;
                // otherwise it stops between them.
                Cursor.Move(0, 
                    item.Detail is not null && item.Detail.Contains("():") ? 2 : 1, 
                    eCursorMode.Line);
                Show(true, true);
            }
            
            // Just show the window
            Show(true, true);
        }
        
        // this function finishes here
        editInfo.End();

        // Multi-line text for items that ask for indentation adjustment is pretty-printed for its
        // target position before insertion.
        void Insert(int line, int column, string text)
        {
            if (item.InsertTextMode == InsertTextMode.AdjustIndentation && text.Contains('\n'))
                text = Document.Lines.PrettyPrintText(text, line, column);
            Document.Lines.Insert2(line, column, text);
        }
    }

    /// <summary>
    /// Opens the popup for the word at the cursor. Nothing happens without editor focus, or when
    /// the refreshed list is empty. The anchor is recorded at once; activation waits for the next
    /// post-input tick, which sizes the window for 3 to MaxVisibleItems rows and selects the first
    /// row.
    /// </summary>
    public async Task ShowWindow(bool allowEmptyCandidate, CancellationToken cancelToken)
    {
        if (!Panel.HasFocus)
            return;

        selectedIndex = -1;
        await UpdateCompletionList(allowEmptyCandidate, cancelToken);
        
        if (completionList is not { Count: > 0 })
            return;

        candidateLine = Cursor.Line;
        // The anchor column is one left of the cursor, the last typed character when the popup was
        // opened by typing.
        candidateCharacterIndex = Cursor.Character - 1;
        ResolveDisplayPosition(out var x, out var y);
        
        // Delay until event can be computed
        WindowManager.OnPostInput.DoOnce(() =>
        {
            if (window == null)
                return;
            
            m_displayPosTop = y;

            // This is the size of the window depending on number of candidates present
            // Additional trailing +3 to get that nice edges to the window
            var windowHeight =
                (Math.Clamp(completionList.Count, 3, MaxVisibleItems) * (LineHeight / GUILayout.DPIPixelToScreenConversion) +
                 3f);

            // Example: row pitch 20, DPI factor 1 and 15 items give a height of 11 × 20 + 3 = 223
            // pixels; a single item still gives 3 × 20 + 3 = 63. Width starts at MaxWidth and the
            // render pass widens it later.
            window.ActivateAt(new(x, y),
                new(MaxWidth * GUILayout.DPIPixelToScreenConversion, windowHeight * GUILayout.DPIPixelToScreenConversion),
                false, false,
                IDE.WindowManager.FindContainingDesktop(Panel), false);
            // this is so that the window is allowed to automatically resize later
            canAutoSize = true;
            
            selectedIndex = 0;
            ChangeSelectedIndex(0);
        });
    }

    /// <summary>
    /// Draws only the rows inside the scrolled viewport. Unless the user resized the popup, it then
    /// sizes the window to the widest drawn label and to 3 to MaxVisibleItems rows. The scroll area
    /// is set to cover every row.
    /// </summary>
    void CodeCompletionWindow_OnRender(TimeSpan _deltatime, rect _contentarea)
    {
        var state = new Text.BatchState();

        // Draw each candidate one by one
        var font = HbFontManager.DefaultFace;
        var itemHeight = LineHeight - 1f * GUILayout.DPIPixelToScreenConversion;
        // Example: page 220, row pitch 20 and scroll 40 give maxLines (int)11.5 = 11, fromIndex 2,
        // and toIndex min(count, 2 + 11 + 1 = 14).
        var maxLines = (int)Math.Max(0f, scrollPanel.VerticalPageSize / LineHeight + 0.5f);
        var fromIndex = Math.Max(0, (int)(scrollPanel.VerticalScrollValue / LineHeight));
        var toIndex = Math.Min(
            completionList.Count, (int)(scrollPanel.VerticalScrollValue / LineHeight) + maxLines + 1);
        float maxX = MaxWidth;
        float yy = fromIndex * LineHeight;
        var whiteColor = Colour.White;
        // An empty list draws one placeholder line instead of rows.
        if (completionList.Count == 0)
        {
            // Show a message regarding the lack of candidates
            Text.Draw(
                (int)(itemHeight + 16f * GUILayout.DPIPixelToScreenConversion), (int)(yy - 3f * GUILayout.DPIPixelToScreenConversion), 
                "No suggestions", HbFontManager.GetFont("Open Sans", StyleFlags.Italic), PtSize, whiteColor, null, false, state);
        }
        else
        {
            var wordBuffer = new string[1];
            for (var i = fromIndex; i < toIndex && i < completionList.Count; i++)
            {
                var item = completionList[i];

                if (i == selectedIndex)
                {
                    // Selection highlight
                    Scene.DrawQuad(0, yy, _contentarea.w, itemHeight, HighlightColor);
                }

                // Each row gets its kind's theme colour: a half-transparent square behind the icon
                // and a solid 4-pixel strip at the left edge, drawn from the same col with its
                // alpha changed in between.
                wordBuffer[0] = ItemKindToTmScope(item.Kind);
                TextEditorPanel.Theme.MatchRule(wordBuffer, out var col, out _, out _, out _);
                col.alphaf = 0.5f;
                Scene.DrawQuad(0, yy, itemHeight + 12f, itemHeight, col);
                col.alphaf = 1f;
                Scene.DrawQuad(0, yy, 4f, itemHeight, col);

                // Reference items show the named asset's cached icon, looked up in the current
                // project first and then in each prefab project until found.
                if (item.Kind == CompletionItemKind.Reference)
                {
                    var asset = ProjectInfo.Current.FindResourceByName(item.Label, null);
                    if (asset == null)
                    {
                        foreach (var proj in ProjectInfo.Current.PrefabProjects().OfType<GMProject>())
                        {
                            asset = proj.FindResourceByName(item.Label, null);
                            if (asset != null)
                                break;
                        }
                    }
                    if (AssetIconCache.TryGetOrCreate(asset, out var textureRef, out var region))
                    {
                        // Compute the maximum size that would fit within the itemHeight, maintaining aspect ratio
                        float w, h;
                        // The icon is scaled to fit the row height, keeping its aspect ratio, and
                        // centred. Example: a 32×16 region at item height 19 gives w 19, h
                        // (int)(16 / 32 × 19) = 9, and offsets 0 and 5.
                        if (region.w < region.h)
                        {
                            w = (int)((float)region.w / region.h * itemHeight);
                            h = itemHeight;
                        }
                        else
                        {
                            w = itemHeight;
                            h = (int)((float)region.h / region.w * itemHeight);
                        }

                        float x = (itemHeight - w) / 2f;
                        float y = (itemHeight - h) / 2f;
                        RenderTexture(textureRef, 8F + x, yy + y, w, h, region,
                            StyleManager.DefaultFontIconColour);
                    }
                }
                else
                {
                    Text.Draw(
                        (int)(8f + 2 * GUILayout.DPIPixelToScreenConversion), (int)(yy + 2f * GUILayout.DPIPixelToScreenConversion), 
                        ItemKindToFontIcon(item.Kind), iconFont, PtSize - 2, whiteColor, null, false, state);
                }
                // Text.Draw returns the label width; maxX grows to that width plus 48 pixels for
                // the icon area and margin.
                var labelWidth = Text.Draw(
                    (int)(itemHeight + 16f * GUILayout.DPIPixelToScreenConversion), 
                    (int)(yy - 3f * GUILayout.DPIPixelToScreenConversion), 
                    item.Label, font, PtSize, whiteColor, null, false, state);

                maxX = Math.Max(maxX, labelWidth + 32 + 0 + 16);

                yy += itemHeight;
                yy += 1; // margin
            }
        }
        
        state.End();

        maxX = Math.Max(maxX, MaxWidth);
        if (canAutoSize)
        {
            window.Width = new GUIAlignmentInput(maxX + scrollPanel.ScrollBarRightAdjustment, eGUIAlignmentMode.Pixel, true);
            window.Height = new GUIAlignmentInput(
                Math.Clamp(completionList.Count, 3, MaxVisibleItems) * (LineHeight / GUILayout.DPIPixelToScreenConversion) + 3f,
                eGUIAlignmentMode.Pixel, true);
        }
        // The scroll area spans every row at the row pitch, drawn or not, so the scroll bar range
        // matches the whole list.
        scrollPanel.TotalScrollAreaRect.w = maxX;
        scrollPanel.TotalScrollAreaRect.h = completionList.Count * LineHeight;
    }

    /// <summary>
    /// Draws a textured quad for a sub-rectangle of the texture; a null width or height falls back
    /// to the texture's own size.
    /// </summary>
    static void RenderTexture(TextureRef texture, float x, float y,
        float? width, float? height, irect region, Colour color)
    {
        if (texture == null)
            throw new ArgumentNullException(nameof(texture));

        float u, v, u2, v2;

        if (region == null)
        {
            u = 0;
            v = 0;
            u2 = 1;
            v2 = 1;
        }
        else
        {
            float srcWidth = texture.width;
            float srcHeight = texture.height;
            // UVs are the region's corners divided by the texture size. Example: region x 32 and w
            // 32 on a 128-wide texture give u 0.25 and u2 0.5.
            u = region.x / srcWidth;
            v = region.y / srcHeight;
            u2 = (region.x + region.w) / srcWidth;
            v2 = (region.y + region.h) / srcHeight;
        }

        // The builder holds exactly one quad as two triangles (6 vertices) and is closed by
        // End(true).
        var builder = new PrimitiveBuilder<VertexFormatXYCUV>(
                ePrimType.TriList, 6, "Icon")
            .SetTexture1(texture);
        RenderImage(builder, x, y, x + (width ?? texture.width), 
            y + (height ?? texture.height), u, v, u2, v2, 
            color);
        builder.End(true);
    }

    static void RenderImage(
        PrimitiveBuilder<VertexFormatXYCUV> builder,
        float left, float top, float right, float bottom,
        float u0, float v0, float u1, float v1,
        Colour col)
    {
        // Align the position to integer values to avoid distorting crisp linear/nearest
        // textures that are stretched to non integer scales
        left = (float)Math.Floor(left);
        top = (float)Math.Floor(top);
        right = (float)Math.Floor(right);
        bottom = (float)Math.Floor(bottom);
        
        // Two triangles that share the bottom-right and top-left corners: top-left, top-right,
        // bottom-right, then bottom-right, bottom-left, top-left.
        builder.AddXYCUV(left, top,     col, u0, v0);
        builder.AddXYCUV(right, top,    col, u1, v0);
        builder.AddXYCUV(right, bottom, col, u1, v1);
        builder.AddXYCUV(right, bottom, col, u1, v1);
        builder.AddXYCUV(left, bottom,  col, u0, v1);
        builder.AddXYCUV(left, top,     col, u0, v0);
    }

    /// <summary>
    /// Expands an LSP-style snippet string into plain text and records where each numbered tab stop
    /// lands, then walks the cursor through them. Stop 0 is the final position; index starts at 1,
    /// so the first visit goes to stop 1.
    /// </summary>
    internal sealed class Snippet
    {
        /// <summary>
        /// Line and length are fixed once parsed. Column is settable so UpdateTabStops can shift a
        /// stop in place when text before it on its line changes.
        /// </summary>
        private sealed record TabStop(int Line, int Column, int Length)
        {
            public int Column { get; set; } = Column;
        }
        
        public string Format { get; }
        
        /// <summary>
        /// Next stop to visit; once it reaches tabStops.Length, NextTabStop falls back to stop 0.
        /// </summary>
        int index;
        readonly int cursorLine;
        readonly int cursorCharacter;

        readonly TabStop[] tabStops;
        readonly CodeCompletionWindow window;
        
        /// <summary>
        /// Only lines are compared, so any cursor position on a line holding a stop counts as
        /// inside.
        /// </summary>
        public bool IsCursorInTabStop => 
            tabStops.Any(x => x.Line == Cursor.Line);

        private Cursor Cursor => window.Cursor;
        private Selection Selection => window.Selection;
        private Document Document => window.Document;
        
        private Snippet(CodeCompletionWindow window, string snippet, int cursorLine, int cursorCharacter)
        {
            this.window = window ?? throw new ArgumentNullException(nameof(window));
            this.cursorLine = cursorLine;
            this.cursorCharacter = cursorCharacter;

            // Slot 0 is reserved for the final stop. The array grows to the highest stop number
            // seen, and numbers that never appear leave null slots.
            tabStops = new TabStop[1];
            index = 1;
            
            #region Parse Snippet
            
            var focusedLine = cursorLine;
            // On the first line, columns are measured from the start of formattedText and shifted
            // by candidateOffset, the word start column; after each newline they are measured from
            // that line's start. Example: candidateOffset 4 and "foo($1)" put stop 1 at column 4 +
            // 4 = 8.
            var firstColumnOfLine = -window.candidateOffset;
            
            // Records the custom tab stops' names to be filled in
            var namedFills = new Dictionary<int, string>();
            
            var formattedText = new StringBuilder(snippet.Length);
            for (var i = 0; i < snippet.Length; i++)
            {
                var ch = snippet[i];
                var next = i < snippet.Length - 1 ? snippet[i + 1] : '\0';
                var nextNext = i < snippet.Length - 2 ? snippet[i + 2] : '\0';

                // A bare '\r' not followed by '\n' is copied as ordinary text.
                if (ch == '\n' || ch == '\r' && next == '\n')
                {
                    // On unix, this would be \n, whereas on windows, it would be \r\n
                    formattedText.AppendLine();
                    firstColumnOfLine = formattedText.Length;
                    focusedLine++;
                    i += ch == '\r' ? 1 : 0; // Skip \n on windows
                }
                // \ escapes the next character
                else if (ch == '\\')
                {
                    if (next == '\0')
                    {
                        // Just insert the backslash
                        formattedText.Append('\\');
                        break;
                    }
                    
                    if (next == '\\')
                        formattedText.Append('\\');
                    else if (next == '$')
                        formattedText.Append('$');  // $ then not treated as a var
                    else if (next == '}')
                        formattedText.Append('}');  // Used as an escape while using illaegal closure in other places

                    // An escaped '\\', '$' or '}' is written once and skipped. For any other
                    // following character the backslash is dropped, and that character is handled
                    // normally in the next round.
                    if (next is '\\' or '$' or '}')
                        i++; // Skip the escaped character
                }
                // $1, $2, $3
                else if (ch == '$' && char.IsNumber(next))
                {
                    // Parse the hopefully single digit number
                    i++;
                    // Digits are read greedily, so "$12" is stop 12, not stop 1 followed by '2'.
                    var number = ParseTabStop(snippet, ref i);
                    
                    // Write the tab stop
                    i--; // Go back to the last digit so that the loop can do the i++ for us
                    
                    // A bare $n after a ${n:text} with the same number repeats that text, and the
                    // stop's length covers it so a visit selects it. The later occurrence
                    // overwrites the stop's position.
                    namedFills.TryGetValue(number, out var toFill);
                    Array.Resize(ref tabStops, Math.Max(number + 1, tabStops.Length));
                    tabStops[number] = new(focusedLine, formattedText.Length - firstColumnOfLine, toFill?.Length ?? 0);
                    if (toFill != null)
                        formattedText.Append(toFill);
                }
                // ${1} case  // start with number
                else if (ch == '$' && next == '{' && char.IsNumber(nextNext))
                {
                    // Similar to the above, except we can use a number with no upper bound
                    // and we additionally can use |saves, hello, there| to present options to the user
                    // Before parsing though, advance the cursor by 2 chars so that ParseTabStop will be parsing the correct location
                    i += 2;
                    // After ParseTabStop, i is on the character that follows the number, such as
                    // ':', '|' or '}'.
                    var number = ParseTabStop(snippet, ref i);

                    // Next char is either : or |  // i is the index of the last number position as of now
                    string toFill = null;
                    var afc = i < snippet.Length ? snippet[i] : '\0';
                    // For ${n:text}, the text up to the next '}' is inserted literally and is
                    // selected when the stop is visited. i is left on the '}', which the loop's
                    // increment skips.
                    if (afc == ':')
                    {
                        i++;
                        var maybePos = i;
                        for(; maybePos < snippet.Length && snippet[maybePos] != '}'; maybePos++);
                        toFill = snippet[i..maybePos];
                        // move cursor beyond the }
                        i = maybePos;
                    }
                    else if (afc == '|')
                    {
                        // For ${n|a,b|}, the whole text between the pipes, commas included, is
                        // inserted. i moves past the closing pipe onto the '}', which the loop's
                        // increment skips.
                        i++;
                        var maybePos = i;
                        for(; maybePos < snippet.Length && snippet[maybePos] != '|'; maybePos++);
                        toFill = snippet[i..maybePos];
                        // move cursor beyond the }
                        i = maybePos + 1;
                    }

                    var toFillLength = toFill?.Length ?? 0;
                    Array.Resize(ref tabStops, Math.Max(number + 1, tabStops.Length));
                    tabStops[number] = new(focusedLine, formattedText.Length - firstColumnOfLine, toFillLength);
                    
                    formattedText.Append(toFill);
                    // Only non-empty default texts are remembered for later bare $n repeats.
                    if (!string.IsNullOrEmpty(toFill))
                        namedFills[number] = toFill;
                }
                // Special variables
                else if (ch == '$' && next == '{' && char.IsLetter(nextNext))  // ${TM_SELECTED_TEXT}
                {
                    // variables
                    i += 2;
                    // The variable name runs over letters, digits and underscores; maybePos starts
                    // one past the first character, which is already known to be a letter.
                    var maybePos = i + 1;
                    for(; maybePos < snippet.Length && (char.IsLetterOrDigit(snippet[maybePos]) || snippet[maybePos] == '_'); maybePos++);
                    var variable = snippet[i..maybePos];
                    var resolved = ResolveVariable(variable);
                    i = maybePos; // i is at the end of the variable now, now we can read the format and look ahead
                    string toFill = null;
                    
                    var afc = i < snippet.Length ? snippet[i] : '\0';
                    if (afc == ':')
                    {
                        i++;
                        var endPos = i;
                        for (; endPos < snippet.Length && snippet[endPos] != '}'; endPos++);
                        toFill = snippet[i..endPos];
                        // move cursor beyond the }
                        i = endPos;
                    }

                    // An unknown or empty variable falls back to its default text, or else to
                    // nothing. Example: "${TM_SELECTED_TEXT:none}" inserts "none", since that
                    // variable always resolves to an empty string here.
                    if (string.IsNullOrEmpty(resolved))
                        resolved = toFill;
                    
                    resolved ??= "";
                    
                    formattedText.Append(resolved);
                }
                else
                    formattedText.Append(snippet[i]);
            }

            // If the snippet has no $0, the final stop goes on the last parsed line, at the
            // insertion column plus the full formatted length.
            ref var tabStop = ref tabStops[0];
            tabStop ??= new(focusedLine, cursorCharacter + formattedText.Length, 0);
            
            Format = formattedText.ToString();
            
            #endregion
        }
        
        /// <summary>
        /// Calling this is required since OnDocumentChanged of the snippet window will 
        /// re-insert the template
        /// </summary>
        public void Insert(string value)
        {
            var orgPos = cursorCharacter;
            var length = int.Clamp(orgPos - cursorCharacter, 0, value.Length);
            Document.Lines.Delete(cursorLine, cursorCharacter, length);
            Document.Lines.Insert2(cursorLine, orgPos, value);
        }
        
        /// <summary>
        /// Maps a variable name to its value; unknown names give null, so the caller uses the
        /// default text. File-based values come from Document.SourceFile, and date and time parts
        /// use the local clock.
        /// </summary>
        private string ResolveVariable(string variable)
        {
            string GetCurrentWord()
            {
                window.Document.Lines.GetWordAtPosition(cursorLine, cursorCharacter, true,
                    out var word, out _, out _);
                return word;
            }

            return variable switch
            {
                // List of common variables taken from LSP
                // https://code.visualstudio.com/docs/editor/userdefinedsnippets#_variables
                "TM_SELECTED_TEXT" => "",
                "TM_FILENAME_BASE" => Path.GetFileNameWithoutExtension(Document.SourceFile),
                "WORKSPACE_FOLDER" => ProjectInfo.Current.GetPath(),
                "TM_CURRENT_LINE" => Document.Lines[cursorLine].Text,
                "TM_CURRENT_WORD" => GetCurrentWord(),
                "TM_LINE_INDEX" => cursorLine.ToString(),
                "TM_LINE_NUMBER" => (cursorLine + 1).ToString(),
                "CLIPBOARD" => SystemClipboard.GetText(),
                "TM_FILENAME" => Path.GetFileName(Document.SourceFile),
                "TM_FILEPATH" => Path.GetFullPath(Document.SourceFile),
                "RELATIVE_FILEPATH" => Document.SourceFile,
                "TM_DIRECTORY" => Path.GetDirectoryName(Document.SourceFile),
                "WORKSPACE_NAME" => ProjectInfo.Current.name, 
                "CURSOR_INDEX" => cursorCharacter.ToString(),
                "CURSOR_NUMBER" => (cursorCharacter + 1).ToString(),
                "CURRENT_YEAR" => DateTime.Now.ToString("yyyy"),
                "CURRENT_YEAR_SHORT" => DateTime.Now.ToString("yy"),
                "CURRENT_MONTH" => DateTime.Now.ToString("MM"),
                "CURRENT_MONTH_NAME" => DateTime.Now.ToString("MMMM"),
                "CURRENT_MONTH_NAME_SHORT" => DateTime.Now.ToString("MMM"),
                "CURRENT_DATE" => DateTime.Now.ToString("dd"),
                "CURRENT_DAY_NAME" => DateTime.Now.ToString("dddd"),
                "CURRENT_DAY_NAME_SHORT" => DateTime.Now.ToString("ddd"),
                "CURRENT_HOUR" => DateTime.Now.ToString("HH"),
                "CURRENT_MINUTE" => DateTime.Now.ToString("mm"),
                "CURRENT_SECOND" => DateTime.Now.ToString("ss"),
                "CURRENT_SECONDS_UNIX" => DateTimeOffset.Now.ToUnixTimeSeconds().ToString(),
                "CURRENT_TIMEZONE_OFFSET" => (DateTimeOffset.Now.Offset < TimeSpan.Zero ? "-" : "+") + DateTimeOffset.Now.Offset.ToString("hhmm"),
                "RANDOM" => System.Random.Shared.Next(100000, 999999).ToString(), // 6 digit random int
                "RANDOM_HEX" => System.Random.Shared.Next(0x111111, 0xffffff).ToString("X6"), // low contrast is boring
                "UUID" => Guid.NewGuid().ToString("D"),
                _ => null
            };
        }

        /// <summary>
        /// Moves the cursor to the next stop and selects its placeholder text, if any. Past the
        /// last numbered stop it goes to stop 0 and returns false, which ends the snippet. Example:
        /// with stops 0, 1 and 2, Begin visits 1, Tab visits 2, and the next Tab lands on 0 and
        /// returns false.
        /// </summary>
        public bool NextTabStop()
        {
            var canDoIt = index < tabStops.Length;
            
            var i = canDoIt ? index++ : 0;
            var stop = tabStops[i];
            Cursor.Set(stop.Line, stop.Column, eCursorMode.Line);
            
            Selection.Cancel();
            if (stop.Length > 0)
                Selection.Set(stop.Line, stop.Column, stop.Column + stop.Length);
            
            return canDoIt;
        }

        /// <summary>
        /// Shifts stops on the edited line that lie at or after the edit column by delta; stops on
        /// other lines are left alone.
        /// </summary>
        public void UpdateTabStops(int line, int column, int delta)
        {
            foreach (var tabStop in tabStops)
            {
                if (tabStop.Line == line && tabStop.Column >= column)
                    tabStop.Column += delta;
            }
        }

        /// <summary>
        /// Builds the snippet, inserts its text at the given position and visits the first stop.
        /// The instance is returned only while stops remain to visit. With only $0, or only $1 once
        /// visited, null is returned and the cursor stays where that first visit put it.
        /// </summary>
        public static Snippet Begin(
            CodeCompletionWindow window, string snippet, int line, int character)
        {
            var instance = new Snippet(window, snippet, line, character);
            window.Document.Lines.Insert2(line, character, instance.Format);
            instance.NextTabStop();
            
            // Just return null as this is an empty snippet with no TabStops
            return instance.index < instance.tabStops.Length ? instance : null;
        }
        
        /// <summary>
        /// Reads a run of digits starting at i, leaves i just past it, and returns the number. It
        /// returns -1 when the run does not parse, such as an empty run or a value too large for
        /// int.
        /// </summary>
        static int ParseTabStop(ReadOnlySpan<char> snippet, ref int i)
        {
            var endPos = i;
            for (; endPos < snippet.Length && char.IsNumber(snippet[endPos]); endPos++)
                ;
            if (!int.TryParse(snippet[i..endPos], out var number))
                number = -1;
            i = endPos;
            return number;
        }
    }
    
    #region Utilities
    /// <summary>
    /// Turns a document change into a column shift for the active snippet's stops on the start
    /// line. Example: inserting "ab" at column 5 (start equal to end) gives +2, and deleting
    /// columns 3 to 6 with empty text gives -3. A non-empty replacement over a range shifts by the
    /// range width.
    /// </summary>
    void Document_OnChange(Document doc, int startline, int startcolumn, int endline, int endcolumn, string text)
    {
        if (activeSnippet == null)
            return;

        var delta = endcolumn - startcolumn;
        if (text == "")
            delta = -delta;
        if (startcolumn == endcolumn && text != "")
            delta = text.Length;
        
        activeSnippet.UpdateTabStops(startline, startcolumn, delta);
    }
    
    /// <summary>
    /// Computes the popup's screen position: one editor line below the cursor line, near the start
    /// of the word left of the cursor. It is moved left by the row pitch and 24 pixels of margin,
    /// the space taken by the icon column. Example: on "  foo.bar" with the cursor at 9, the walk
    /// stops on '.' at 5 and column 7 is converted.
    /// </summary>
    void ResolveDisplayPosition(out float x, out float y)
    {
        var line = Cursor.Line;
        var ch = Cursor.Character - 1;
        var curLine = Document.Lines[line].Text;
        ch = Math.Min(ch, curLine.Length);
        for (; ch >= 0; ch--)
        {
            var chr = curLine[ch];
            if (!char.IsAsciiLetterOrDigit(chr) && chr != '_')
                break;
        }
        Panel.LineColumnToXy(line, ch + 2, out x, out y);
        x += Panel.Layout.AbsoluteClipRect.x;
        y += Panel.Layout.AbsoluteContentRect.y + Panel.LineHeight;
        x -= LineHeight;
        x -= 16; // icon margin
        x -= 8; // just margin
    }
    
    /// <summary>
    /// Scans the line leftward from just before the given column. lhsCh is the nearest
    /// non-whitespace character to the left (or '\0'), and braceStack is the count of '(' minus ')'
    /// to the left, so a positive value means an unclosed call. Example: "foo(a, b" at its end
    /// gives 'b' and 1; "foo(a) " gives ')' and 0.
    /// </summary>
    void ResolveCursorContext(int line, int character,
        out char o_lhsCh, out int o_braceStack)
    {
        var lhsCh = '\0';
        var braceStack = 0;
        var curLine = Document.Lines[line].Text;
        for (var i = Math.Min(character, curLine.Length) - 1; i >= 0; i--)
        {
            var ch = curLine[i];
            
            // Check for left-hand side char immediately after cursor
            if (lhsCh == '\0' && !char.IsWhiteSpace(ch))
                lhsCh = ch;
            
            if (ch == ')')
                braceStack--;
            else if (ch == '(')
                braceStack++;
        }
        o_lhsCh = lhsCh;
        o_braceStack = braceStack;
    }
    
    /// <summary>
    /// Translates the item kind to a TextMate scope so that the theme's colours
    /// can be used for it
    /// </summary>
    static string ItemKindToTmScope(CompletionItemKind kind) => kind switch {
        CompletionItemKind.Function or CompletionItemKind.Constructor or CompletionItemKind.Method => "entity.name.function",
        CompletionItemKind.Variable => "variable.other.local",
        CompletionItemKind.Field => "variable.other.instance",
        CompletionItemKind.Property => "support.variable",
        CompletionItemKind.Module => "storage.modifier.global",
        CompletionItemKind.Enum => "meta.enum",
        CompletionItemKind.EnumMember => "meta.enum",
        CompletionItemKind.Keyword => "keyword.control",
        CompletionItemKind.Constant => "support.constant",
        CompletionItemKind.Reference => "entity.name.asset",
        CompletionItemKind.Snippet => "keyword.control",
        CompletionItemKind.Class => "entity.name.function",
        CompletionItemKind.Interface => "entity.name.function",
        CompletionItemKind.Unit => "storage.asset",
        CompletionItemKind.Value => "constant.numeric",
        CompletionItemKind.Struct => "entity.name.type",
        _ => null
    };

    /// <summary>
    /// Converts a candidate kind to an icon
    /// </summary>
    static string ItemKindToFontIcon(CompletionItemKind kind) => kind switch {
        CompletionItemKind.Function or CompletionItemKind.Method => "\ue903",
        CompletionItemKind.Constructor => "\ue901",
        CompletionItemKind.Variable => "\ue905",
        CompletionItemKind.Field => "\ue909",
        CompletionItemKind.Class => "\ue901",
        CompletionItemKind.Interface => "\ue906",
        CompletionItemKind.Module => "\ue909",
        CompletionItemKind.Property => "\ue909",
        CompletionItemKind.Unit or CompletionItemKind.Value => "\ue906",
        CompletionItemKind.Enum => "\ue902",
        CompletionItemKind.Keyword => "\ue904",
        CompletionItemKind.Snippet => "\ue907",
        CompletionItemKind.EnumMember => "\ue902",
        CompletionItemKind.Constant => "\ue900",
        CompletionItemKind.Struct => "\ue908",
        _ => "\ue906"
    };

    /// <summary>
    /// Keys treated as typing text: letters, digits, Tab, Space, Quote, the ranges from Plus to
    /// Slash and between the brackets, Semicolon, Equals, Grave, and the keypad operators and
    /// decimal keys. The range checks rely on the order of the Key enum.
    /// </summary>
    static bool IsPrintableKey(global::Core.CoreOS.Input.Key key)
    {
        // Ignore accents for now - lots of tricky edge cases in first class public products
        return key >= global::Core.CoreOS.Input.Key.A && key <= global::Core.CoreOS.Input.Key.Z ||
            key >= global::Core.CoreOS.Input.Key.Num0 && key <= global::Core.CoreOS.Input.Key.Num9 ||
            key is global::Core.CoreOS.Input.Key.Tab or global::Core.CoreOS.Input.Key.Space or global::Core.CoreOS.Input.Key.Quote ||
            (key >= global::Core.CoreOS.Input.Key.Plus && key <= global::Core.CoreOS.Input.Key.Slash) ||
            (key >= global::Core.CoreOS.Input.Key.LeftBracket && key <= global::Core.CoreOS.Input.Key.RightBracket) ||
            key is global::Core.CoreOS.Input.Key.Semicolon or global::Core.CoreOS.Input.Key.Equals or global::Core.CoreOS.Input.Key.Grave ||
            (key >= global::Core.CoreOS.Input.Key.NumPadDivide && key <= global::Core.CoreOS.Input.Key.NumPadAdd) ||
            key is global::Core.CoreOS.Input.Key.NumPadDecimal or global::Core.CoreOS.Input.Key.KeypadDecimal;
    }

    /// <summary>
    /// Characters that, as the nearest non-blank to the left, keep completion going with an empty
    /// word.
    /// </summary>
    static bool IsTriggerOperator(char ch) => ch is
        '#' or '$' or '%' or '&' or '(' or '*' or '+' or ',' or '-' or '.' or '/' or
        '<' or '=' or '>' or '?' or '@' or '[' or '^' or 'w' or '|';
    #endregion
}
