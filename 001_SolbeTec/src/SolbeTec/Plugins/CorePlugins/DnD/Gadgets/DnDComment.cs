/*
 * Shows an editable multiline note box that sits to the right of one node window, or of a group of
 * them, in a DnD workspace. The note's full text lives in m_text, and the textbox shows either
 * that text or a shortened summary of it. The box resizes itself to fit the measured text and
 * places itself using the attached node's bounds plus the left offset, the top offset and a
 * margin. Mouse drags change the offsets, and Escape undoes a drag. The offsets and the user
 * height are saved to and restored from XML attributes. The m_bIgnoreTextChange flag tells
 * OnTextChanged whether a change should only resize the box or should commit the text.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Utils;
using System;
using System.Collections.Generic;
using System.Xml;
using Core.CoreOS.Input;
using FendaRen;

namespace SolbeTec.Plugins.CorePlugins.DnD.Gadgets
{
    public class DnDComment : GUIBase, IGadget
    {
        private const int SUMMARY_LENGTH = 128;
        /// <summary>
        /// Owning module: supplies the window manager used for layout and focus, and the workspace
        /// that receives forwarded keys and the modified flag.
        /// </summary>
        private readonly DnDModule m_module;

        private string m_barStyle;
        [CSS("bar_style", "the style of the multiline textbox")]
        public string BarStyle
        {
            get { return m_barStyle; }
            set
            {
                // Skips the gadget lookup when the style has not changed.
                if (m_barStyle == value)
                    return;

                m_barStyle = value;
                var gadget = FindGadget("bar", true);
                if (gadget != null)
                    gadget.StyleName = value;
            }
        }

        /// <summary>
        /// State for a drag in progress: a null m_dragPoint means no drag. The two offsets are
        /// captured on mouse down so that moves are applied relative to them and Escape can restore
        /// them.
        /// </summary>
        point m_dragPoint = null;
        float m_originalTopOffset = 0f;
        float m_originalLeftOffset = 0f;

        /// <summary>
        /// Starts as a random hex value, is replaced by the node's unique hash on attach, and is
        /// written to and read back from saved layouts.
        /// </summary>
        public string Hash { get; private set; }

        string m_text;
        public string Text
        {
            get { return m_text; }
            set
            {
                // Setting the text refreshes the textbox right away, in summarized form if the
                // comment is currently a summary.
                m_text = value;
                UpdateLabelText();
            }
        }

        [CSS("margin_to_node")]
        public GUIAlignmentInput MarginToNode { get; set; }

        [CSS("top_offset")]
        public GUIAlignmentInput TopOffset { get; set; }

        [CSS("left_offset")]
        public GUIAlignmentInput LeftOffset { get; set; }

        [CSS("attach_point", "the y-axis point where the link attaches to this comment, from the top")]
        public GUIAlignmentInput LinkAttachPoint { get; set; } = new GUIAlignmentInput(16f, eGUIAlignmentMode.Dpipixels, true);

        TextBox m_textbox;
        bool m_bIgnoreTextChange;
        private StackPanel m_commentStack;

        private FontTTF Font
        {
            get
            {
                return m_textbox.StyleConfig.Font;
            }
        }

        public bool IsSummary { get; private set; }
        private static readonly Random Rand = new Random();

        public float UserHeight { get; set; }

        public DnDNodeWindow Node { get; set; }

        public DnDComment(DnDModule _module)
            : base("dnd_comment")
        {
            m_module = _module;

            // The layout must be registered before comment_stack is looked up, because FindGadget
            // searches the gadgets that the layout creates.
            m_module.Package.WindowManager.AddLayout(this, LayoutManager.RetrieveLayoutID("DnD_Comment"));

            MarginToNode = new GUIAlignmentInput(32f, eGUIAlignmentMode.Dpipixels, true);
            LeftOffset = new GUIAlignmentInput(32f, eGUIAlignmentMode.Dpipixels, true);
            Hash = string.Format("{0:X}", Rand.Next());

            m_commentStack = FindGadget<StackPanel>("comment_stack", true);

            m_textbox = new MultiLineTextBox() { StyleName = "label_edit_multilinebox" };
            m_textbox.HandleMouseEvents = false;
            m_textbox.OnInputComplete += TextboxEditEnd;
            m_textbox.OnTextChanged += OnTextChanged;
            m_textbox.MarginLeft = new GUIAlignmentInput(4f, eGUIAlignmentMode.Dpipixels, true);

            m_commentStack.AddChildGadget(m_textbox);

            DnDModule.OnPreferencesChanged += PrefsChanged;
            // Fonts come from preferences now and again on every preference change, until Destroy
            // unsubscribes.
            ApplyCommentStyleFromPreference(DnDModule.Preferences);

            StyleName = "dnd_comment";
            // Starts from whatever height the layout gave, but never less than one line of the
            // current font.
            UserHeight = Height?.value ?? 0;
            UserHeight = Math.Max(UserHeight, Font.GetHeight());
            Height = new GUIAlignmentInput(UserHeight, eGUIAlignmentMode.Dpipixels, true);

            OnMouseLeftDoubleClick += delegate { EditComment(); };
            OnMouseSlowLeftDoubleClick += delegate { EditComment(); };

            OnMouseDown += Comment_OnMouseDown;
            OnMouseOver += Comment_OnMouseOver;
            OnMouseUp += Comment_OnMouseUp;
            OnKeyPressed += Comment_OnKeyPressed;
        }

        private void TextboxEditBegin()
        {
            // Mouse events reach the textbox only while it is being edited. Otherwise clicks and
            // drags go to the comment itself.
            m_textbox.HandleMouseEvents = true;
            m_textbox.SelectAll();
            m_module.Package.WindowManager.SetFocus(m_textbox, true);

            // While editing, text changes only resize the box. The text is committed on input
            // completion.
            m_bIgnoreTextChange = true;
        }

        private void OnTextChanged(string _text)
        {
            // When the flag is clear, a text change is treated as a finished edit and committed at
            // once.
            if (m_bIgnoreTextChange)
                UpdateSize(_text);
            else
                TextboxEditEnd(_text);
        }

        private void TextboxEditEnd(string _value)
        {
            // Carriage returns are removed so that stored text uses bare newlines.
            _value = _value.Replace("\r", "");
            CommitCommentText(_value);

            m_textbox.HandleMouseEvents = false;

            m_bIgnoreTextChange = false;
        }

        public WeakEvent<CommentChanged> OnCommentChanged;

        private void PrefsChanged(DnDModule.DnDPreferences _prefs)
        {
            ApplyCommentStyleFromPreference(_prefs);
        }

        public void ApplyCommentStyleFromPreference(DnDModule.DnDPreferences _prefs)
        {
            var style = _prefs.CommentStyle;
            m_textbox.TextColour = style.colour;

            m_textbox.BeginUpdateFont();
            // A size, aa or style value of -1, or the UseDefaultFont name, falls back to the code
            // editor's default font settings. An aa value of 0 turns anti-aliasing on.
            m_textbox.FontName = style.name == TextEditor.Preferences.CodeEditorColours.UseDefaultFont ? TextEditor.Preferences.CodeEditorColours.DefaultCodeFont : style.name;
            m_textbox.FontSize = (style.size == -1) ? TextEditor.Preferences.CodeEditorColours.DefaultCodeFontSize : (float)style.size;
            m_textbox.FontAntiAlias = ((style.aa == -1) ? TextEditor.Preferences.CodeEditorColours.DefaultCodeFontAA == 0 : style.aa == 0);
            m_textbox.FontBold = ((int)style.style == -1) ? TextEditor.Preferences.CodeEditorColours.DefaultCodeFontStyle.HasFlag(FendaRen.Preferences.eFontStyle.FS_BOLD) : style.style == FendaRen.Preferences.eFontStyle.FS_BOLD || style.style == FendaRen.Preferences.eFontStyle.FS_BOLD_ITALIC;
            m_textbox.FontItalic = ((int)style.style == -1) ? TextEditor.Preferences.CodeEditorColours.DefaultCodeFontStyle.HasFlag(FendaRen.Preferences.eFontStyle.FS_ITALIC) : style.style == FendaRen.Preferences.eFontStyle.FS_ITALIC || style.style == FendaRen.Preferences.eFontStyle.FS_BOLD_ITALIC;
            m_textbox.FontStyleName = null;
            m_textbox.EndUpdateFont();

            // New font metrics change the measured text size, so the box is resized.
            UpdateSize();
        }

        public void Summarize(GUIAlignmentInput _height)
        {
            IsSummary = true;

            // Any text selection is cleared before the textbox switches to the shortened text.
            m_textbox.m_docView?.CancelSelection();

            // Summarizing can only shrink the comment. A taller requested height leaves the
            // current height in place.
            if (_height.value < Height.value)
                Height = new GUIAlignmentInput(_height);

            parent?.EarlyUpdateGadget(this, earlyPass: true); // Required to trigger child layout here (since we're in children above!)
            RequireRender = true;

            UpdateLabelText();
            UpdatePosition();
        }

        public void Unsummarize()
        {
            IsSummary = false;

            UpdateLabelText();
            UpdatePosition();
        }

        /// <summary>
        /// Trims the text. Only when its measured height exceeds _maxHeight are newlines flattened
        /// to spaces and the text capped. For example, a 200-character comment becomes its first
        /// 128 characters plus "...", which is 131 characters. The search then starts at index 65
        /// and works down to index 33, turning the first space it finds into a newline to give two
        /// lines. Text of 131 characters or fewer stays whole on one line. Runs of spaces are
        /// collapsed in every case.
        /// </summary>
        private static string SummarizeComment(string _comment, float _stringHeight, float _maxHeight)
        {
            _comment = TrimString(_comment);

            // Only start summaring string if it's taller then maximum height (one row) of commented element
            if (_stringHeight > _maxHeight)
            {
                _comment = _comment.Replace("\r\n", " ").Replace("\n", " ");

                // The +3 allows for the ellipsis, so the text is cut only if the result would
                // actually be shorter.
                if (_comment.Length > SUMMARY_LENGTH + 3)
                {
                    _comment = _comment.Substring(0, SUMMARY_LENGTH) + "...";

                    for (int i = (_comment.Length) / 2; i > _comment.Length / 4; i--)
                    {
                        if (_comment[i] == ' ')
                        {
                            // Replace char at i with another char but new line
                            _comment = _comment.Remove(i, 1).Insert(i, "\n");
                            break;
                        }
                    }

                    // If there was no space found in summary, just cut.
                }
            }

            while (_comment.Contains("  "))
                _comment = _comment.Replace("  ", " ");
            return _comment;
        }

        private static string TrimString(string _comment)
        {
            _comment = _comment.Trim(' ', '\n', '\r', '\t');
            return _comment;
        }

        private void UpdateSize(string _text = null)
        {
            // Measures either the text being typed or the textbox's current text.
            Font.MeasureStringLines(_text ?? m_textbox.Text, out float width, out float height);

            // Normal comments grow to fit their text but never shrink below UserHeight. Summaries
            // keep their current height.
            if (!IsSummary)
                height = Math.Max(UserHeight, height);
            else
                height = Height.value;
            // Adds 100 DPI-pixels, converted to screen units, as horizontal padding beyond the
            // measured text.
            width = width + 100f * SolbeTec.GUI.GUILayout.DPIPixelToScreenConversion;

            // The size is reassigned and the layout re-run only when it actually changes.
            if ((Height?.value ?? 0) != height || (Width?.value ?? 0) != width)
            {
                Height = new GUIAlignmentInput(height, eGUIAlignmentMode.Dpipixels, false);
                Width = new GUIAlignmentInput(width, eGUIAlignmentMode.Dpipixels, false);
                parent?.EarlyUpdateGadget(this, earlyPass: true);
                RequireRender = true;
            }
        }

        private void UpdateLabelText()
        {
            // The Text setter can run before the textbox exists, so nothing is shown yet in that
            // case.
            if (m_textbox == null)
                return;
            // The textbox's text is changed here by the code itself, so the flag is set to keep
            // the change from being committed as a user edit.
            m_bIgnoreTextChange = true;
            if (!IsSummary)
            {
                m_textbox.Text = m_text;
                ToolTipCaption = null;
            }
            else if (IsSummary)
            {
                Font.MeasureStringLines(m_text, out float _, out float height);
                m_textbox.Text = SummarizeComment(m_text, height, Height.value);
                // In summary mode, the tooltip carries the full trimmed text.
                ToolTipCaption = TrimString(m_text);
            }
            m_bIgnoreTextChange = false;
        }

        private void CommitCommentText(string _value)
        {
            m_text = _value;
            // An empty commit deletes the comment, first detaching it from its node, and raises no
            // change event.
            if (string.IsNullOrEmpty(_value))
            {
                if (Node != null)
                    Node.Comment = null;

                Destroy();
                return; // Do not allow to continue throwing event
            }
            OnCommentChanged?.Throw(this, _value);
        }

        public point GetLinkAttachPoint()
        {
            // Clamps the link's y to half the comment's height. For example, an attach point of 16
            // on a comment 20 high gives 10. The x value is the left offset plus the margin.
            float clamped_point = LinkAttachPoint?.value ?? 0;
            if (Height != null)
            {
                var max_point = Height.value / 2;
                clamped_point = clamped_point > max_point ? max_point : clamped_point;
            }
            return new point(GetLeftOffset() + (MarginToNode?.value ?? 0), clamped_point);
        }

        public float GetLeftOffset()
        {
            float value = LeftOffset?.value ?? 0f;
            // A negative left offset is treated as 0, so the comment never starts left of its
            // anchor.
            return value >= 0f ? value : 0f;
        }

        public float GetTopOffset()
        {
            float value = TopOffset?.value ?? 0f;

            // A summary attached to a node is kept within the node's header: the offset is clamped
            // to the range 0 to header height minus comment height. For example, with a header 40
            // high, a comment 24 high and an offset of 30, the result is 16.
            if (IsSummary && Node != null)
                return MathHelper.Clamp(value, 0, Node.HeaderHeight.value - Height.value);

            return value;
        }

        public void EditComment()
        {
            // Summaries cannot be edited in place.
            if (!IsSummary)
                TextboxEditBegin();
        }

        public void UpdatePosition()
        {
            if (Node != null)
                SetPosition(Node);
            else
            {
                // With no node attached, the offsets are used directly as the position.
                float left = GetLeftOffset();
                float top = GetTopOffset();
                SetPosition(left, top);
            }
        }

        private void SetPosition(DnDNodeWindow _node)
        {
            YYDebug.Assert(_node.Comment == this, "DnDComment.UpdatePosition called with a node this comment is not attached to");

            // For example, a node at left 100 with width 200, a left offset of 32 and a margin of
            // 32 places the comment at 364.
            float left = _node.Left.value + _node.Width.value + GetLeftOffset() + (MarginToNode?.value ?? 0);
            float top = _node.Top.value + GetTopOffset();
            SetPosition(left, top);
        }

        private void SetPosition(float x, float y)
        {
            Left = new GUIAlignmentInput(x, eGUIAlignmentMode.Dpipixels);
            Top = new GUIAlignmentInput(y, eGUIAlignmentMode.Dpipixels);
        }

        private void AttachToNode(DnDNodeWindow _node)
        {
            // The node's Comment must be set before UpdatePosition, because SetPosition asserts
            // that the node points back to this comment.
            Hash = _node.Node.UniqueHash;
            _node.Comment = this;

            UpdatePosition();
        }

        public void MakeSingleNodeComment(DnDNodeWindow _window)
        {
            AttachToNode(_window);
        }

        public static DnDComment CreateOrEditMultiNodeComment(DnDModule _module, ICollection<DnDNodeWindow> _windows, out bool _created)
        {
            // Picks the window with the smallest content top. With equal tops, the first one in
            // the collection wins because the comparison is strict. If that window already has a
            // comment, the existing one is returned and _created is false. An empty collection
            // leaves topLeftWindow null, which creates a new comment.
            DnDNodeWindow topLeftWindow = null;
            float minTop = float.MaxValue, maxBottom = float.MinValue, maxRight = float.MinValue;

            foreach (var win in _windows)
            {
                var rect = win.RelativeContentRect;
                if (rect.top < minTop)
                {
                    minTop = rect.top;
                    topLeftWindow = win;
                }
                if (rect.bottom > maxBottom)
                    maxBottom = rect.bottom;
                if (rect.right > maxRight)
                    maxRight = rect.right;
            }

            if (topLeftWindow?.Comment == null)
            {
                _created = true;

                var comment = new DnDComment(_module);
                comment.MakeMultiNodeComment(_windows);

                return comment;
            }
            else
            {
                _created = false;

                return topLeftWindow.Comment;
            }
        }

        public void MakeMultiNodeComment(IEnumerable<DnDNodeWindow> _windows)
        {
            DnDNodeWindow topLeftWindow = null;
            float minTop = float.MaxValue, maxBottom = float.MinValue, maxRight = float.MinValue;

            foreach (var win in _windows)
            {
                // Computes the bounds of the whole group from each window's content rectangle.
                var rect = win.RelativeContentRect;
                if (rect.top < minTop)
                {
                    minTop = rect.top;
                    topLeftWindow = win;
                }
                if (rect.bottom > maxBottom)
                    maxBottom = rect.bottom;
                if (rect.right > maxRight)
                    maxRight = rect.right;
            }

            // An empty set of windows leaves the comment unattached and unchanged.
            if (topLeftWindow != null)
            {
                // Offsets are relative to the anchor window's position. The vertical offset is the
                // gap between the anchor's Top and the group's smallest content top.
                TopOffset = new GUIAlignmentInput(topLeftWindow.Top.value - minTop, eGUIAlignmentMode.Dpipixels);
                // The group's right edge minus the window's right edge is zero or more, so the
                // comment starts past the rightmost node.
                LeftOffset = new GUIAlignmentInput(maxRight - (topLeftWindow.Left.value + topLeftWindow.Width.value), eGUIAlignmentMode.Dpipixels);
                // Makes the comment span the group vertically. For example, content tops of 50 and
                // 120 with a lowest bottom of 200 give 150.
                UserHeight = maxBottom - minTop;

                AttachToNode(topLeftWindow);
                UpdateSize();
            }
        }

        public void CopyLayout(DnDComment _other)
        {
            // The offsets get new GUIAlignmentInput instances built from the other comment's
            // values, while the margin and the link attach point are assigned directly.
            TopOffset = _other.TopOffset == null ? null : new GUIAlignmentInput(_other.TopOffset);
            LeftOffset = _other.LeftOffset == null ? null : new GUIAlignmentInput(_other.LeftOffset);
            UserHeight = _other.UserHeight;
            MarginToNode = _other.MarginToNode;
            LinkAttachPoint = _other.LinkAttachPoint;
            UpdateSize();

            // Mirrors the other comment's summary state, summarizing down to its height. Otherwise
            // the comment is only repositioned.
            if (_other.IsSummary)
                Summarize(_other.Height);
            else
                UpdatePosition();
        }

        public void SaveLayout(System.Xml.XmlDocument _xmldoc, System.Xml.XmlElement el)
        {
            // Invariant culture keeps the decimal separator the same, whatever the user's locale,
            // so that RestoreLayout can parse the value back.
            el.SetAttribute("hash", Hash.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (LeftOffset != null)
                el.SetAttribute("left", ((LeftOffset?.value * GUILayout.ScreenToDPIPixelConversion) ?? 0f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (TopOffset != null)
                el.SetAttribute("top", ((TopOffset?.value * GUILayout.ScreenToDPIPixelConversion) ?? 0f).ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The height is stored in DPI-pixels. RestoreLayout converts it back to screen units.
            el.SetAttribute("height", (UserHeight * GUILayout.ScreenToDPIPixelConversion).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public void RestoreLayout(XmlElement el)
        {
            // Any attribute that is missing leaves the current value in place. A malformed number
            // makes float.Parse throw.
            if (el.HasAttribute("hash"))
                Hash = el.GetAttribute("hash");
            if (el.HasAttribute("left"))
                LeftOffset = new GUIAlignmentInput(float.Parse(el.GetAttribute("left"), System.Globalization.CultureInfo.InvariantCulture), eGUIAlignmentMode.Dpipixels, true);
            if (el.HasAttribute("top"))
                TopOffset = new GUIAlignmentInput(float.Parse(el.GetAttribute("top"), System.Globalization.CultureInfo.InvariantCulture), eGUIAlignmentMode.Dpipixels, true);
            if (el.HasAttribute("height"))
                UserHeight = float.Parse(el.GetAttribute("height"), System.Globalization.CultureInfo.InvariantCulture) * GUILayout.DPIPixelToScreenConversion;

            UpdatePosition();
        }

        void Comment_OnKeyPressed(char _key)
        {
            // Escape during a drag puts back the offsets recorded on mouse down and ends the drag.
            if (m_dragPoint != null && KeyboardManager.IsKeyDown(Key.Escape))
            {
                TopOffset = new GUIAlignmentInput(m_originalTopOffset, eGUIAlignmentMode.Dpipixels);
                LeftOffset = new GUIAlignmentInput(m_originalLeftOffset, eGUIAlignmentMode.Dpipixels);
                UpdatePosition();

                m_dragPoint = null;
            }
            else
            {
                var shortcutNext = KeyboardShortcutManager.GetShortcut("MoveFlowNext");
                var shortcutPrev = KeyboardShortcutManager.GetShortcut("MoveFlowPrevious");

                // Flow navigation shortcuts are swallowed here. All other keys are passed on to
                // the workspace handler.
                if (KeyboardShortcutManager.IsComboPressed(shortcutNext) ||
                    KeyboardShortcutManager.IsComboPressed(shortcutPrev))
                {
                    return; // to avoid moving in workspace
                }

                m_module.Workspace.Workspace_OnKeyPressed(_key);
            }
        }

        void Comment_OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Summaries cannot be dragged, and only the left button starts a drag.
            if (IsSummary || !_buttons.HasFlag(eMouseButtons.Left))
                return;

            m_dragPoint = new point(_mousex, _mousey);
            m_originalTopOffset = TopOffset?.value ?? 0f;
            m_originalLeftOffset = LeftOffset?.value ?? 0f;
        }

        void Comment_OnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            m_dragPoint = null;

            // The workspace is marked modified only if the drag actually changed an offset.
            // Comparison uses the clamped getters.
            if (GetLeftOffset() != m_originalLeftOffset || GetTopOffset() != m_originalTopOffset)
                m_module.Workspace.SetModified();
        }

        void Comment_OnMouseOver(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_dragPoint == null)
                return;

            // Movement is measured from the mouse-down point and added to the offsets from the
            // start of the drag, not accumulated step by step.
            var y = _mousey - m_dragPoint.y;
            var x = _mousex - m_dragPoint.x;
            var recalculate = false;
            if (y != 0f)
            {
                TopOffset = new GUIAlignmentInput(m_originalTopOffset + y, eGUIAlignmentMode.Dpipixels);
                recalculate = true;
            }

            if (x != 0f)
            {
                // The left offset is floored at 0 while dragging. The top offset is not limited.
                LeftOffset = new GUIAlignmentInput(Math.Max(0f, m_originalLeftOffset + x), eGUIAlignmentMode.Dpipixels);
                recalculate = true;
            }

            if (recalculate)
                UpdatePosition();
        }

        internal DocumentView HighlightSearchResult(Utils.SearchReplace.Result _result)
        {
            // Moves the textbox's document view to the match and returns it. The result is null if
            // there is no view.
            var docView = m_textbox?.m_docView;
            docView?.GotoPositionInEditor(_result.matched, _result.lineNum, _result.charNum);
            return docView;
        }

        public void Load(XmlElement _node)
        {
            // Layout loading, adding and saving are handed to LayoutManager's basic routines.
            LayoutManager.BasicLoad(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout<DnDComment>(this, _node, _instance);
        }

        public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            return LayoutManager.BasicSave(this, _parentNode, _parentDocument);
        }

        public override void Destroy()
        {
            base.Destroy();
            // Removes the handler from the static preference event, so preference changes stop
            // reaching a destroyed comment.
            DnDModule.OnPreferencesChanged -= PrefsChanged;
        }
    }
}
