/*
 * Shows a popup with the detail text of the function whose argument list holds the cursor, and
 * marks the parameter being typed. TryDisplayAtCursor scans backwards for the enclosing open
 * bracket, asks the document's client for completions at the name before it, and displays the
 * matching item on the next post-layout pass. While the popup is shown, handlers on the window's
 * layout and the document's changes keep it placed above the call and its text current, and they
 * dismiss it once the cursor leaves the call. activeItem and the activation position are shared
 * across these paths. Most UI work is deferred through WindowManager.OnPostLayout.DoOnce, and the
 * cancellation token is checked again when that work runs.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.TextEditor2;
using SolbeTec.TextEditor2.TextMate;

namespace SolbeTec.GUI.Gadgets.TextEditor2;

public sealed class ParameterTooltip
{
    private const int            MAX_WINDOW_WIDTH = 800;
    /// <summary>
    /// When not null, Window_LayoutUpdate places the window's bottom edge at this value;
    /// DisplayWindow resets it to null.
    /// </summary>
    internal      GUIAlignmentInput m_displayPosBottom;

    public bool      WindowIsActive { get; private set; }

    public bool IsVisible { get => window is not null && !window.Closed; }

    private PopupWindow          window;
    private readonly StackPanel  rootPanel;
    private readonly MarkdownPanel markdownPanel;

    /// <summary>
    /// Non-null only while a tooltip is shown; Document_OnChanged ignores edits when it is null.
    /// </summary>
    private CompletionItem activeItem;
    /// <summary>
    /// Line and character of the function name the shown tooltip belongs to; used to skip repeat
    /// requests and to notice a move to another call.
    /// </summary>
    private int activationLine;
    private int activationCharacter;

    private readonly TextEditorPanel panel;
    /// <summary>
    /// Merges several edits made before one post-layout pass into a single deferred update.
    /// </summary>
    private bool isUpdatePending;

    public ParameterTooltip(TextEditorPanel panel) {
        this.panel = panel ?? throw new ArgumentNullException(nameof(panel));
        XmlElement layout = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Feather_Tooltip"));
        // If this returns early, window, rootPanel and markdownPanel stay null; DisplayWindow,
        // DismissWindow and Destroy all check window first.
        if (layout == null) {
            YYDebug.Assert(false, "Failed to retrieve Feather tooltip layout");
            return;
        }

        window = new PopupWindow {
            StyleName = "feather_tooltip",
            Tag = "ParameterTooltip",
            DisableCloseAnimation = true,
            ClampToView = false,
        };

        window.AddLayout(layout);
        window.LayoutCreated();
        
        rootPanel = window.FindGadget<StackPanel>("root_panel");
        rootPanel.OnRender.DoEveryTime(rootPanel.RenderContent);

        markdownPanel = new MarkdownPanel {
            StyleName = "feather_intelli_panel",
            Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel),
            Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel),
            ResizeWidth = MAX_WINDOW_WIDTH,
            ParagraphPadding = 0,
        };
        markdownPanel.Settings.CodeBoxCreate = null;
        rootPanel.AddChildGadget(markdownPanel);
    }

    public async Task TryDisplayAtCursor(CancellationToken cancelToken) {
        // When the cursor is not inside a call, any shown tooltip is dismissed on the next
        // post-layout pass.
        if (!TryGetFunctionAt(panel.Cursor, out int line, out int character, out string word, out int parameterIndex)) {
            void onPostLayout() {
                if (!cancelToken.IsCancellationRequested) {
                    DismissWindow();
                }
            }
            WindowManager.OnPostLayout.DoOnce(onPostLayout);
            return;
        }

        // Avoids a second server request while the tooltip for the same call is already up.
        if (IsVisible && (activationLine == line && activationCharacter == character))
            return;

        // Example: for "foo(a, b" with the cursor after b, the scan finds '(' at 3, so character
        // is 2 and word is "foo"; the request is sent at character - 1, which is 1.
        CompletionList list = await panel.Document.Client.AsyncRequestCodeCompletion(panel.Document.SourceFile, line, character - 1, word, false, cancelToken);
        if (cancelToken.IsCancellationRequested)
            return;

        // Takes the first completion whose label equals the word exactly; a null list gives no
        // item.
        CompletionItem item = list is null ? null : list.Items.FirstOrDefault(x => x.Label == word);
        
        if (item == null || string.IsNullOrWhiteSpace(item.Detail)) {
            // Hide in case it was already displayed
            void onPostLayout()
            {
                if (!cancelToken.IsCancellationRequested) {
                    DismissWindow();
                }
            };
            WindowManager.OnPostLayout.DoOnce(onPostLayout);
            return;
        }

        // The activation position is recorded only once the display actually runs, so a cancelled
        // request leaves it unchanged.
        void onPostLayout2() {
            if (cancelToken.IsCancellationRequested) return;
            DisplayWindow(item);
            activationLine = line;
            activationCharacter = character;
        }
        WindowManager.OnPostLayout.DoOnce(onPostLayout2);
    }

    private bool TryGetFunctionAt(Cursor cursor, out int line, out int character, out string word, out int parameterIndex)
    {
        int parenDepth = 0;
        int commaCount = 0;
        // charIndex holds the line being scanned, not a character index; the scan goes back at
        // most 16 lines.
        int charIndex = cursor.Line;
        int colIndex = cursor.Character - 1;

        SolbeTec.TextEditor2.Text.TextBuffer lines = panel.Document.Lines;

        while (parenDepth >= 0 && charIndex >= 0)
        {
            if (colIndex < 0)
            {
                charIndex--;
                if (charIndex < 0 || cursor.Line - charIndex > 16)
                {
                    break;
                }
                // An empty line yields -1, so its inner loop never runs and the scan moves up
                // again.
                colIndex = lines[charIndex].Length - 1;
            }

            string text = lines[charIndex].Text;
            while (parenDepth >= 0 && colIndex >= 0)
            {
                char c = text[colIndex--];
                if (c == '(')
                {
                    // An unmatched '(' drives parenDepth to -1, which ends both loops with
                    // colIndex just before that bracket; commas count only at depth 0, so a comma
                    // inside a nested call is ignored.
                    parenDepth--;
                }
                else if (c == ')')
                {
                    parenDepth++;
                }
                else if (c == ',' && parenDepth == 0)
                {
                    commaCount++;
                }
            }
        }

        if (charIndex < 0 || !panel.Document.Lines.GetWordAtPosition(charIndex, colIndex, true, out word, out _, out TmToken _))
        {
            line = -1;
            character = -1;
            word = null;
            parameterIndex = -1;
            return false;
        }

        line = charIndex;
        character = colIndex;
        // Zero-based: in "foo(a, b" the single comma gives parameter index 1.
        parameterIndex = commaCount;
        return true;
    }

    public void DisplayWindow(CompletionItem item)
    {
        if (window is null)
            return;

        if (item == null || string.IsNullOrWhiteSpace(item.Detail))
        {
            DismissWindow();
            return;
        }

        // The size is reset only on first display; later text changes reset it in
        // UpdateMarkdownContent.
        if (activeItem == null)
        {
            ForgetGadgetScaling(window);
        }

        m_displayPosBottom = null;

        activationLine = panel.Cursor.Line;

        activeItem = item;
        UpdateMarkdownContent();

        // We want to move the window so it's above the current line
        void onPostLayout() {
            // Runs after layout so that AbsoluteContentRect.h reflects the new content height when
            // placing the window above the cursor line.
            ResolveDisplayPosition(panel.Cursor.Line, panel.Cursor.Column - 1, window.AbsoluteContentRect.h, out float displayX, out float displayY);
            window.ActivateAt(new point(displayX, displayY), null, false, false, WindowManager.MouseOverDesktopID, false);
            // Removing before adding keeps exactly one subscription of each handler when
            // DisplayWindow is called repeatedly.
            window.OnLayoutUpdate.Remove(Window_LayoutUpdate);
            panel.Document.OnDocumentChanged.Remove(Document_OnChanged);
            window.OnLayoutUpdate.DoEveryTime(Window_LayoutUpdate);
            panel.Document.OnDocumentChanged.DoEveryTime(Document_OnChanged);
        }
        WindowManager.OnPostLayout.DoOnce(onPostLayout);
    }

    public void DismissWindow()
    {
        if (window is null || !IsVisible)
            return;

        window.OnLayoutUpdate.Remove(Window_LayoutUpdate);
        panel.Document.OnDocumentChanged.Remove(Document_OnChanged);
        window.DeactivatePopup();

        activeItem = null;
    }

    public void DismissIfOutsideParameterScope() {
        if (window is null || !IsVisible)
            return;

        if (!TryGetFunctionAt(panel.Cursor, out int line, out int character, out _, out _)) {
            DismissWindow();
        } else if (activationLine != line || activationCharacter != character) {
            DismissWindow();
            // The cursor moved into a different call, so the old tooltip closes and a new lookup
            // starts without a cancellation token.
            _ = TryDisplayAtCursor(CancellationToken.None);
        }
    }

    private void Document_OnChanged(SolbeTec.TextEditor2.Document doc, int startLine,
        int startColumn, int endLine, int endColumn, string text)
    {
        if (activeItem is null || isUpdatePending)
            return;
        isUpdatePending = true;

        void onPostLayout() {
            // Re-running UpdateMarkdownContent recomputes which parameter to mark after the edit.
            if (TryGetFunctionAt(panel.Cursor, out _, out _, out _, out _)) {
                UpdateMarkdownContent();
            } else {
                DismissWindow();
            }
            isUpdatePending = false;
        }
        WindowManager.OnPostLayout.DoOnce(onPostLayout);
    }

    private void UpdateMarkdownContent()
    {
        if (activeItem is null)
            return;

        // Only detail text that starts with this marker gets parameter marking; other text is
        // shown unchanged.
        const string FEATHER_TOLKEN = "```feather";

        string content = activeItem.Detail;
        if (content?.StartsWith(FEATHER_TOLKEN) ?? false) {
            // If the cursor has left the call, the previous content stays as it was.
            if (!TryGetFunctionAt(panel.Cursor, out _, out _, out _, out int parameterIndex))
                return;

            // Uses the first '(' and ')' in the text. Example: "f(a, b)" with index 1 finds the
            // comma, skips the space to 'b' at 5, and finds no comma, so the end is ')' at 6.
            // Inserting at 5 and then at 7 gives "f(a, %b%)"; the +1 allows for the first insert.
            int paramStart = content.IndexOf('(');
            int paramEnd = content.IndexOf(')');
            int index = paramStart + 1;
            int paramCount = 0;

            for (; index < paramEnd - 1; index++) {
                if (paramCount == parameterIndex) {
                    int start = index;
                    // If we're on the first param, there might be a space between
                    // the open bracket and the param, so skip until we hit a non-space
                    for (; start < paramEnd && char.IsWhiteSpace(content[start]); start++) { }

                    int nextComma = content.IndexOf(',', index);
                    if (nextComma > paramEnd)
                        nextComma = -1;

                    // If we're on the last param, there's no comma to signify the end of it,
                    // so cut off when we reach the close bracket
                    if (nextComma == -1)
                        nextComma = paramEnd;

                    // Surround the param name in %'s to highlight it
                    content = content.Insert(start, "%");
                    content = content.Insert(nextComma + 1, "%");
                    break;
                } else if (content[index] == ',') {
                    paramCount++;
                }
            }
        }

        // Sizes are reset only when the text really changed, which avoids a relayout on every
        // update.
        bool contentChanged = markdownPanel.MarkdownContent != content;
        markdownPanel.MarkdownContent = content;
        if (contentChanged) {
            ForgetGadgetScaling(window);
        }
    }

    private static void ForgetGadgetScaling(GUIBase gadget)
    {
        // Windows keep their size when they relayout, but that messes with us!
        // Because we call this when the underlying markdown changes, which changes the size
        gadget.Width = new GUIAlignmentInput(MAX_WINDOW_WIDTH, eGUIAlignmentMode.Pixel);
        gadget.Height = new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel);
    }

    private void Window_LayoutUpdate(bool updated, rect contentArea, rect clipArea) {
        if (!updated)
            return;

        // Why does a NaN size show?
        if (contentArea.w <= 1 || contentArea.h <= 1) return;

        // Find out where the window should be now
        if (!TryGetFunctionAt(panel.Cursor, out int line, out int character, out string _, out int _)) {
            // Dismissal is scheduled once for the next pre-process pass instead of running inside
            // the layout callback.
            void onPreProcess(TimeSpan _) {
                DismissWindow();
            }
            WindowManager.OnPreProcess.DoOnce(onPreProcess);
            return;
        }
        ResolveDisplayPosition(line, character, contentArea.h, out float displayX, out float displayY);

        // Example: a bottom anchor of 500 with a content height of 120 puts the window's top at
        // 380.
        if (m_displayPosBottom != null)
        {
            displayY = m_displayPosBottom.value - contentArea.h;
        }

        rect currentContentRect = window.AbsoluteContentRect;
        // Moves the window only when its position actually differs, so unchanged layout updates
        // make no call.
        if (Math.Abs(currentContentRect.x - displayX) > float.Epsilon ||
            Math.Abs(currentContentRect.y - displayY) > float.Epsilon) {

            window.SetPosition(new point(displayX, displayY));
        }
    }

    /// <summary>
    /// Converts the character index to a visual column, gets the editor's x and y for it, adds the
    /// clip rect origin, and subtracts the height so the window ends at that y. Example: a clip y
    /// of 100, a lineY of 240 and a height of 60 give a displayY of 280.
    /// </summary>
    private void ResolveDisplayPosition(int line, int character, float height, out float displayX, out float displayY)
    {
        SolbeTec.TextEditor2.Text.TextBufferLine lineObj = panel.Document.Lines[line];
        // A negative index, as when the bracket sits in the first column, is clamped to 0.
        if (character < 0) {
            character = 0;
        }

        int column = lineObj.Visual.CharacterIndexToColumn(character);
        panel.LineColumnToXy(line, column, out float lineX, out float lineY);

        displayX = panel.Layout.AbsoluteClipRect.x + lineX;
        displayY = panel.Layout.AbsoluteClipRect.y + lineY - height;
    }

    /// <summary>
    /// After this, window is null, so IsVisible is false and the display and dismiss methods return
    /// at once.
    /// </summary>
    public void Destroy()
    {
        if (window != null) {
            DismissWindow();
            rootPanel.OnRender.ClearListeners();
            window = null;
        }        
    }
}
