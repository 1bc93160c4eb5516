/*
 * Shows an editable text comment beside a node window in the DnD workspace, or at free offsets
 * when no node is set. The full text is kept in m_text, and a multiline textbox shows either that
 * text or a shortened summary, with the gadget resized to the measured text. Double-clicking
 * starts editing. Edits are committed through CommitCommentText, which raises OnCommentChanged, or
 * detaches the comment from its node and destroys it when the text is empty. Position comes from
 * the node's rectangle plus offsets that mouse drags change. Offsets and height are saved to and
 * restored from XML in DPI pixels, and the preference subscription made in the constructor is
 * removed in Destroy.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.TextEditor.Preferences;
using SolbeTec.Graphics;
using static SolbeTec.Utils.SearchReplace;
using System.Globalization;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.GUI.Layout;
using FendaRen;

namespace SolbeTec.Plugins.MiscPlugins.DnD.Gadgets
{
    public class DnDComment : GUIBase, IGadget
    {
        /// <summary>
        /// Raised by CommitCommentText with this comment and the new text, only when the committed
        /// text is not empty.
        /// </summary>
        public WeakEvent<CommentChanged> OnCommentChanged = new WeakEvent<CommentChanged>();

        private readonly DnDModule m_module;

        /// <summary>
        /// Also pushed to the child gadget named "bar" whenever BarStyle changes.
        /// </summary>
        private string m_barStyle;

        const int SUMMARY_LENGTH = 128;

        [CSS("bar_style", "the style of the multiline textbox")]
        public string BarStyle
        {
            get
            {
                return m_barStyle;
            }

            set
            {
                // An unchanged value returns early, so the child gadget is not looked up again.
                if (m_barStyle == value)
                {
                    return;
                }

                m_barStyle = value;
                // If there is no "bar" child, the value is only stored.
                GUIBase BarGadget = FindGadget("bar");

                if (BarGadget != null)
                {
                    BarGadget.StyleName = value;
                }
            }
        }

        /// <summary>
        /// Starts as a random hex string, is replaced by the node's UniqueHash in AttachToNode, and
        /// is saved and restored with the layout.
        /// </summary>
        public string Hash { get; private set; }

        private string m_text;
        /// <summary>
        /// Setting Text only stores it and refreshes the display; unlike CommitCommentText, it
        /// neither raises OnCommentChanged nor destroys the comment when the text is empty.
        /// </summary>
        public string Text
        {
            get
            {
                return m_text;
            }

            set
            {
                m_text = value;
                UpdateLabelText();
            }
        }

        /// <summary>
        /// GetLinkAttachPoint clamps this to half the comment's height.
        /// </summary>
        [CSS("attach_point", "the y-axis point where the link attaches to this comment, from the top")]
        public GUIAlignmentInput LinkAttachPoint { get; set; } = new GUIAlignmentInput(16.0f, eGUIAlignmentMode.Pixel);

        [CSS("margin_to_node")]
        public GUIAlignmentInput MarginToNode { get; set; }

        [CSS("top_offset")]
        public GUIAlignmentInput TopOffset { get; set; }

        [CSS("left_offset")]
        public GUIAlignmentInput LeftOffset { get; set; }

        /// <summary>
        /// Set by Summarize and cleared by Unsummarize. While it is set, the text is shortened,
        /// editing and dragging are ignored, the height is kept fixed and the top offset is clamped
        /// inside the node header.
        /// </summary>
        public bool IsSummary { get; private set; }

        /// <summary>
        /// Minimum height: UpdateSize uses the larger of this and the measured text height.
        /// </summary>
        public float UserHeight { get; set; }

        public DnDNodeWindow Node { get; set; }

        /// <summary>
        /// Only valid once m_textbox has been created in the constructor.
        /// </summary>
        private FontTTF Font { get { return m_textbox.StyleConfig.Font; } }

        private readonly static Random Rand = new Random();
        private TextBox m_textbox;
        /// <summary>
        /// While true, OnTextChanged only resizes instead of committing. It is set during editing
        /// and around programmatic text updates in UpdateLabelText.
        /// </summary>
        private bool m_bIgnoreTextChange = false;
        private GUIBase m_commentStack;
        /// <summary>
        /// Null when no drag is in progress; set on a left mouse down.
        /// </summary>
        private point m_dragPoint;
        /// <summary>
        /// Offsets captured at drag start. Drag deltas are added to them, and mouse up compares
        /// against them to detect a move.
        /// </summary>
        private float m_originalTopOffset;
        private float m_originalLeftOffset;

        /// <summary>
        /// Looked up once for the type; Comment_OnKeyPressed does not forward keys while either
        /// hotkey is held.
        /// </summary>
        private static Hotkey FlowForwardHotkey { get; } = KeyboardShortcutManager.GetHotkeyByName("Move Focus Next");
        private static Hotkey FlowBackwardHotkey { get; } = KeyboardShortcutManager.GetHotkeyByName("Move Focus Previous");

        public DnDComment(DnDModule _module)
        : base("dnd_comment")
        {
            m_module = _module;
            // The FindGadget call below relies on this layout supplying a "comment_stack" child.
            m_module.Package.WindowManager.AddLayout(this, LayoutManager.RetrieveLayoutID("DnD_Comment"));

            MarginToNode = new GUIAlignmentInput(32.0f, eGUIAlignmentMode.Pixel);
            LeftOffset = new GUIAlignmentInput(32.0f, eGUIAlignmentMode.Pixel);

            // Rand.Next is non-negative, so this is plain hex; for example 255 gives "FF".
            Hash = string.Format("{0:X}", Rand.Next());

            m_commentStack = FindGadget<StackPanel>("comment_stack");

            // Mouse events are off so clicks reach the comment itself for dragging and
            // double-clicking; TextboxEditBegin turns them on for editing.
            m_textbox = new MultiLineTextBox()
            {
                StyleName = "label_edit_multilinebox",
                HandleMouseEvents = false
            };

            // Finishing input commits the text; OnTextChanged also commits, but only outside an
            // edit.
            m_textbox.OnInputComplete.DoEveryTime(new InputValueChanged(TextboxEditEnd));
            m_textbox.OnTextChanged.DoEveryTime(new InputValueChanged(OnTextChanged));
            m_textbox.MarginLeft = new GUIAlignmentInput(4.0f, eGUIAlignmentMode.Pixel);

            m_commentStack.AddChildGadget(m_textbox);

            // Static event subscription, removed again in Destroy.
            DnDModule.OnPreferencesChanged.DoEveryTime(new DnDModule.PreferencesChanged(PrefsChanged));

            // Styling comes before the height setup below because Font and the text metrics depend
            // on it.
            ApplyCommentStyleFromPreference(DnDModule.Preferences);

            StyleName = "dnd_comment";
            // Keeps the height at least one font line; for example, a layout height of 0 and a
            // font height of 14 give 14 pixels.
            UserHeight = Height?.value ?? 0.0f;
            UserHeight = Math.Max(UserHeight, Font.GetHeight());
            Height = new GUIAlignmentInput(UserHeight, eGUIAlignmentMode.Pixel);

            OnMouseLeftDoubleClick.DoEveryTime((ignore1, ignore2, ignore3) => EditComment());
            OnMouseSlowLeftDoubleClick.DoEveryTime((ignore1, ignore2, ignore3) => EditComment());
            OnMouseDown.DoEveryTime(new MouseCallback(Comment_OnMouseDown));
            OnMouseOver.DoEveryTime(new MouseCallback(Comment_OnMouseOver));
            OnMouseUp.DoEveryTime(new MouseCallback(Comment_OnMouseUp));
            OnKeyPressed.DoEveryTime(new KeyPressCallback(Comment_OnKeyPressed));
        }

        /// <summary>
        /// Selects all the text and focuses the textbox. The flag is set last, so text changes from
        /// then on only resize until TextboxEditEnd clears it.
        /// </summary>
        private void TextboxEditBegin()
        {
            m_textbox.HandleMouseEvents = true;
            m_textbox.SelectAll();
            m_module.Package.WindowManager.SetFocus(m_textbox, true, false, false);
            m_bIgnoreTextChange = true;
        }

        /// <summary>
        /// Routes textbox changes: during an edit or a programmatic update the gadget is resized to
        /// the live text, otherwise the change is committed at once.
        /// </summary>
        private void OnTextChanged(string _text)
        {
            if (m_bIgnoreTextChange)
            {
                UpdateSize(_text);
            }
            else
            {
                TextboxEditEnd(_text);
            }
        }

        private void TextboxEditEnd(string _value)
        {
            // Strips carriage returns so the stored text uses only "\n"; for example, "a\r\nb"
            // becomes "a\nb".
            _value = _value.Replace("\r", "");

            // This may destroy the gadget if the value is empty; the textbox state is still reset
            // afterwards.
            CommitCommentText(_value);

            m_textbox.HandleMouseEvents = false;
            m_bIgnoreTextChange = false;
        }

        private void PrefsChanged(DnDModule.DnDPreferences _prefs)
        {
            ApplyCommentStyleFromPreference(_prefs);
        }

        /// <summary>
        /// Any style field set to -1, or a name equal to UseDefaultFont, falls back to the code
        /// editor defaults. An aa value of 0 means antialiasing on. Bold and italic are set only
        /// for those exact styles or for bold|italic. The Begin/EndUpdateFont pair groups the font
        /// changes, and the size is recomputed because the metrics change.
        /// </summary>
        public void ApplyCommentStyleFromPreference(DnDModule.DnDPreferences _prefs)
        {
            TextStyle style = _prefs.CommentStyle;
            m_textbox.TextColour = style.colour;
            m_textbox.BeginUpdateFont();
            m_textbox.FontName = (style.name == CodeEditorColours.UseDefaultFont) ? CodeEditorColours.DefaultCodeFont : style.name;
            m_textbox.FontSize = (style.size == -1) ? CodeEditorColours.DefaultCodeFontSize : style.size;
            m_textbox.FontAntiAlias = (style.aa == -1) ? (CodeEditorColours.DefaultCodeFontAA == 0) : (style.aa == 0);
            m_textbox.FontBold = ((int)style.style == -1) ? CodeEditorColours.DefaultCodeFontStyle.HasFlag(FendaRen.Preferences.eFontStyle.bold) : ((style.style == FendaRen.Preferences.eFontStyle.bold) || (style.style == (FendaRen.Preferences.eFontStyle.bold | FendaRen.Preferences.eFontStyle.italic)));
            m_textbox.FontItalic = ((int)style.style == -1) ? CodeEditorColours.DefaultCodeFontStyle.HasFlag(FendaRen.Preferences.eFontStyle.italic) : ((style.style == FendaRen.Preferences.eFontStyle.italic) || (style.style == (FendaRen.Preferences.eFontStyle.bold | FendaRen.Preferences.eFontStyle.italic)));
            m_textbox.FontStyleName = null;
            m_textbox.EndUpdateFont();

            UpdateSize();
        }

        /// <summary>
        /// Height can only shrink here: with a height of 80, a _height of 40 gives 40, while 100
        /// leaves 80. The early layout update applies the new height before UpdateLabelText
        /// measures the text against it.
        /// </summary>
        public void Summarize(GUIAlignmentInput _height)
        {
            IsSummary = true;
            m_textbox.m_docView?.CancelSelection();


            if (_height.value < Height.value)
            {
                Height = new GUIAlignmentInput(_height);
            }

            parent?.EarlyUpdateGadget(this);
            RequireRender = true;

            UpdateLabelText();
            UpdatePosition();
        }

        /// <summary>
        /// Restores the full text and clears the tooltip. The position is recomputed without the
        /// summary clamp on the top offset.
        /// </summary>
        public void Unsummarize()
        {
            IsSummary = false;

            UpdateLabelText();
            UpdatePosition();
        }

        /// <summary>
        /// When the text is taller than the limit, line breaks become spaces. Text longer than 131
        /// characters is cut to 128 plus "...", giving 131 characters, and the first space found
        /// scanning from index 65 down to 33 becomes a line break, which splits the summary into
        /// two lines. Runs of spaces are then collapsed in every case.
        /// </summary>
        private static string SummarizeComment(string _comment, float _stringHeight, float _maxHeight)
        {
            _comment = TrimString(_comment);

            if (_stringHeight > _maxHeight)
            {
                _comment = _comment.Replace("\r\n", " ").Replace("\n", " ");
                if (_comment.Length > (SUMMARY_LENGTH + 3))   // SUMMARY_LENGTH chars plus "..."
                {
                    _comment = _comment.Substring(0, SUMMARY_LENGTH) + "...";
                    for (int idx = _comment.Length / 2; idx > _comment.Length / 4; idx--)
                    {
                        if (_comment[idx] == ' ')
                        {
                            _comment = _comment.Remove(idx, 1).Insert(idx, "\n");
                            break;
                        }
                    }
                }
            }

            // Repeated until no double spaces remain, because one Replace pass turns "   " into "
            // ".
            while (_comment.Contains("  "))
            {
                _comment = _comment.Replace("  ", " ");
            }

            return _comment;
        }

        /// <summary>
        /// Removes only leading and trailing spaces, newlines, carriage returns and tabs.
        /// </summary>
        private static string TrimString(string _comment)
        {
            _comment = _comment.Trim(new char[] { ' ', '\n', '\r', '\t' });
            return _comment;
        }

        /// <summary>
        /// Measures the given text, or the textbox text when none is given. In summary mode the
        /// height stays at the current height; otherwise it is the larger of UserHeight and the
        /// measured height. The width is the measured width plus 100 DPI-scaled pixels; for
        /// example, 200×30 measured, with UserHeight 50 and a scale of 1, gives 300×50.
        /// </summary>
        private void UpdateSize(string _text = null)
        {
            string displayText = _text ?? m_textbox.Text;

            Font.MeasureStringLines(displayText, out var width, out var height);
            float newHeight = IsSummary ? Height.value : Math.Max(UserHeight, height);
            float newWidth = width + 100.0f * GUILayout.DPIPixelToScreenConversion;

            // The size is reassigned, and a layout update requested, only when it actually
            // changes.
            if (((Height?.value ?? 0.0f) != newHeight) || ((Width?.value ?? 0.0f) != newWidth))
            {
                Height = new GUIAlignmentInput(newHeight, eGUIAlignmentMode.Pixel, false);
                Width = new GUIAlignmentInput(newWidth, eGUIAlignmentMode.Pixel, false);

                parent?.EarlyUpdateGadget(this);
                RequireRender = true;
            }
        }

        private void UpdateLabelText()
        {
            // Returns early while the textbox has not been created yet.
            if (m_textbox == null)
            {
                return;
            }

            // Raised so that setting the textbox text below is not committed as a user edit.
            m_bIgnoreTextChange = true;

            if (!IsSummary)
            {
                m_textbox.Text = m_text;
                ToolTipCaption = null;
            }
            else if (IsSummary)
            {
                Font.MeasureStringLines(m_text, out var text_width, out var text_height);
                // The full text is measured against the current height to decide whether it must
                // be shortened.
                m_textbox.Text = SummarizeComment(m_text, text_height, Height.value);
                // While the comment is summarised, the tooltip carries the full trimmed text.
                ToolTipCaption = TrimString(m_text);
            }

            m_bIgnoreTextChange = false;
        }

        /// <summary>
        /// A null or empty value clears the node's Comment and destroys this gadget without raising
        /// OnCommentChanged.
        /// </summary>
        void CommitCommentText(string _value)
        {
            m_text = _value;

            if (string.IsNullOrEmpty(_value))
            {
                if (Node != null)
                {
                    Node.Comment = null;
                }
                Destroy();
            }
            else
            {
                OnCommentChanged.Throw(this, _value);
            }
        }

        /// <summary>
        /// X is the clamped left offset plus the margin; for example, 32 + 32 gives 64. Y is the
        /// attach point capped at half the height, so 16 with a height of 20 gives 10.
        /// </summary>
        public point GetLinkAttachPoint()
        {
            float LinkAttachPointY = LinkAttachPoint?.value ?? 0.0f;

            if (Height != null)
            {
                float halfHeight = Height.value / 2.0f;
                LinkAttachPointY = LinkAttachPointY > halfHeight ? halfHeight : LinkAttachPointY;
            }

            return new point((GetLeftOffset() + (MarginToNode?.value ?? 0.0f)), LinkAttachPointY);
        }

        public float GetLeftOffset()
        {
            float leftOffset = LeftOffset?.value ?? 0.0f;
            // Negative offsets are returned as 0.
            return (leftOffset < 0.0f) ? 0.0f : leftOffset;
        }

        public float GetTopOffset()
        {
            float topOffset = TopOffset?.value ?? 0.0f;

            // For a summarised comment, the top offset is clamped between 0 and header height
            // minus comment height; for example, a header of 40, a height of 16 and an offset of
            // 30 give 24.
            if (IsSummary && (Node != null))
            {
                float maxOffsetForCommentToBeInsideNode = Node.HeaderHeight.value - Height.value;
                topOffset = MathHelper.Clamp(topOffset, 0.0f, maxOffsetForCommentToBeInsideNode);
            }

            return topOffset;
        }

        public void EditComment()
        {
            if (!IsSummary)
            {
                TextboxEditBegin();
            }
        }

        /// <summary>
        /// With a Node, the position is relative to that node; without one, the offsets are used
        /// directly as coordinates.
        /// </summary>
        public void UpdatePosition()
        {
            if (Node != null)
            {
                SetPosition(Node);
            }
            else
            {
                float pX = GetLeftOffset();
                float pY = GetTopOffset();

                SetPosition(pX, pY);
            }
        }

        /// <summary>
        /// Places the comment right of the node; for example, left 100, width 150, left offset 32
        /// and margin 32 give x = 314.
        /// </summary>
        private void SetPosition(DnDNodeWindow _node)
        {
            YYDebug.Assert(_node.Comment == this, "DnDComment.UpdatePosition called with a node this comment is not attached to");
            float pX = _node.Left.value + _node.Width.value + GetLeftOffset() + (MarginToNode?.value ?? 0.0f);
            float pY = _node.Top.value + GetTopOffset();
            SetPosition(pX, pY);
        }

        private void SetPosition(float x, float y)
        {
            Left = new GUIAlignmentInput(x, eGUIAlignmentMode.Pixel, false);
            Top = new GUIAlignmentInput(y, eGUIAlignmentMode.Pixel, false);
        }

        /// <summary>
        /// Takes the node's hash so the saved layout matches that node, and sets the node's
        /// Comment. UpdatePosition still chooses its branch from this comment's Node property.
        /// </summary>
        private void AttachToNode(DnDNodeWindow _node)
        {
            Hash = _node.Node.UniqueHash;
            _node.Comment = this;
            UpdatePosition();
        }

        public void MakeSingleNodeComment(DnDNodeWindow _window)
        {
            AttachToNode(_window);
        }

        /// <summary>
        /// The window whose content rectangle has the smallest top is kept in rightMostWindow, and
        /// the first one wins ties. If that window already has a comment, it is returned with
        /// _created set to false. An empty collection creates a new comment that is left
        /// unattached.
        /// </summary>
        public static DnDComment CreateOrEditMultiNodeComment(DnDModule _module, ICollection<DnDNodeWindow> _windows, out bool _created)
        {
            DnDNodeWindow rightMostWindow = null;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            float maxX = float.MinValue;

            foreach (DnDNodeWindow window in _windows)
            {
                rect nodeRect = window.RelativeContentRect;
                if (nodeRect.top < minY)
                {
                    minY = nodeRect.top;
                    rightMostWindow = window;
                }

                if (nodeRect.bottom > maxY)
                {
                    maxY = nodeRect.bottom;
                }

                if (nodeRect.right > maxX)
                {
                    maxX = nodeRect.right;
                }
            }

            if (rightMostWindow?.Comment == null)
            {
                _created = true;
                DnDComment comment = new DnDComment(_module);
                comment.MakeMultiNodeComment(_windows);
                return comment;
            }
            else
            {
                _created = false;
                return rightMostWindow.Comment;
            }
        }

        /// <summary>
        /// Offsets are measured from the chosen window so the comment covers the whole group. For
        /// example, tops 10 and 50, bottoms 60 and 200, rights 300 and 400, and a chosen window
        /// with left 100 and width 200 give LeftOffset 100 and UserHeight 190.
        /// </summary>
        public void MakeMultiNodeComment(IEnumerable<DnDNodeWindow> _windows)
        {
            DnDNodeWindow rightMostWindow = null;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            float maxX = float.MinValue;

            foreach (DnDNodeWindow window in _windows)
            {
                rect nodeRect = window.RelativeContentRect;
                if (nodeRect.top < minY)
                {
                    minY = nodeRect.top;
                    rightMostWindow = window;
                }

                if (nodeRect.bottom > maxY)
                {
                    maxY = nodeRect.bottom;
                }

                if (nodeRect.right > maxX)
                {
                    maxX = nodeRect.right;
                }
            }

            if (rightMostWindow != null)
            {
                TopOffset = new GUIAlignmentInput(rightMostWindow.Top.value - minY, eGUIAlignmentMode.Pixel, false);
                LeftOffset = new GUIAlignmentInput(maxX - (rightMostWindow.Left.value + rightMostWindow.Width.value), eGUIAlignmentMode.Pixel, false);
                UserHeight = maxY - minY;
                AttachToNode(rightMostWindow);
                UpdateSize();
            }
        }

        public void CopyLayout(DnDComment _other)
        {
            // The offsets are copied into new instances, but the margin and attach point below
            // share the other comment's objects.
            TopOffset = _other.TopOffset == null ? null : new GUIAlignmentInput(_other.TopOffset);
            LeftOffset = _other.LeftOffset == null ? null : new GUIAlignmentInput(_other.LeftOffset);
            UserHeight = _other.UserHeight;
            MarginToNode = _other.MarginToNode;
            LinkAttachPoint = _other.LinkAttachPoint;

            // Resized before Summarize, so that it compares against the updated height.
            UpdateSize();

            if (_other.IsSummary)
            {
                Summarize(_other.Height);
            }
            else
            {
                UpdatePosition();
            }
        }

        /// <summary>
        /// Values are written in DPI pixels with invariant formatting. Left and top are omitted
        /// when they are null, and height is always written.
        /// </summary>
        public void SaveLayout(XmlDocument _xmldoc, XmlElement el)
        {
            el.SetAttribute("hash", Hash.ToString(CultureInfo.InvariantCulture));
            if (LeftOffset != null)
            {
                el.SetAttribute("left", ((LeftOffset?.value * GUILayout.ScreenToDPIPixelConversion) ?? 0.0f).ToString(CultureInfo.InvariantCulture));
            }

            if (TopOffset != null)
            {
                el.SetAttribute("top", ((TopOffset?.value * GUILayout.ScreenToDPIPixelConversion) ?? 0.0f).ToString(CultureInfo.InvariantCulture));
            }

            el.SetAttribute("height", (UserHeight * GUILayout.ScreenToDPIPixelConversion).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Attributes that are absent leave the current values unchanged; float.Parse throws on
        /// malformed numbers. Only the height is converted back from DPI pixels.
        /// </summary>
        public void RestoreLayout(XmlElement el)
        {
            if (el.HasAttribute("hash"))
            {
                Hash = el.GetAttribute("hash");
            }

            if (el.HasAttribute("left"))
            {
                LeftOffset = new GUIAlignmentInput(float.Parse(el.GetAttribute("left"), NumberStyles.Any, CultureInfo.InvariantCulture), eGUIAlignmentMode.Pixel);
            }

            if (el.HasAttribute("top"))
            {
                TopOffset = new GUIAlignmentInput(float.Parse(el.GetAttribute("top"), NumberStyles.Any, CultureInfo.InvariantCulture), eGUIAlignmentMode.Pixel);
            }

            if (el.HasAttribute("height"))
            {
                UserHeight = float.Parse(el.GetAttribute("height"), NumberStyles.Any, CultureInfo.InvariantCulture) * GUILayout.DPIPixelToScreenConversion;
            }

            UpdatePosition();
        }

        private void Comment_OnKeyPressed(char _key)
        {
            // Keys go on to the workspace unless a focus-navigation hotkey is held.
            if (!(KeyboardShortcutManager.IsHotkeyPressed(FlowForwardHotkey) || KeyboardShortcutManager.IsHotkeyPressed(FlowBackwardHotkey)))
            {
                m_module.Workspace.Workspace_OnKeyPressed(_key);
            }
        }

        private void Comment_OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Dragging starts only with the left button and never on a summarised comment.
            if (IsSummary || !_buttons.HasFlag(eMouseButtons.Left))
            {
                return;
            }

            m_dragPoint = new point(_mousex, _mousey);
            m_originalTopOffset = TopOffset?.value ?? 0.0f;
            m_originalLeftOffset = LeftOffset?.value ?? 0.0f;
        }

        private void Comment_OnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Ends the drag. The clamped offsets are compared with their values at drag start.
            m_dragPoint = null;
            if (GetLeftOffset() != m_originalLeftOffset || GetTopOffset() != m_originalTopOffset)
            {
                // Update the workspace to say its been modified
                m_module.Workspace.SetModified(true, false);
            }
        }

        /// <summary>
        /// Each move applies the total delta from the drag start, not an incremental one. The left
        /// offset is floored at 0, so a start offset of 32 and a move of -50 give 0.
        /// </summary>
        private void Comment_OnMouseOver(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_dragPoint == null)
            {
                return;
            }

            float deltaY = _mousey - m_dragPoint.y;
            float deltaX = _mousex - m_dragPoint.x;
            bool modified = false;

            if (deltaY != 0.0f)
            {
                TopOffset = new GUIAlignmentInput((m_originalTopOffset + deltaY), eGUIAlignmentMode.Pixel, false);
                modified = true;
            }

            if (deltaX != 0.0f)
            {
                LeftOffset = new GUIAlignmentInput(Math.Max(0.0f, m_originalLeftOffset + deltaX), eGUIAlignmentMode.Pixel, false);
                modified = true;
            }

            if (modified)
            {
                UpdatePosition();
            }
        }

        /// <summary>
        /// Moves the textbox's document view to the match and returns that view, or null if there
        /// is none.
        /// </summary>
        internal DocumentView HighlightSearchResult(SolbeTec.Utils.SearchReplace.Result _result)
        {
            DocumentView doc = null;
            if (m_textbox != null)
            {
                doc = m_textbox.m_docView;
                if (doc != null)
                {
                    doc.GotoPositionInEditor(_result.matched, _result.lineNum, _result.charNum);
                }
            }

            return doc;
        }

        public void Load(XmlElement _node)
        {
            // The load, layout and save steps below are left to LayoutManager's generic helpers.
            LayoutManager.BasicLoad<DnDComment>(this, _node);
        }

        public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout<DnDComment>(this, _node, _instance, true);
        }

        public XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            return LayoutManager.BasicSave(this, _parentNode, _parentDocument);
        }

        /// <summary>
        /// Removing the subscription stops preference changes from restyling a destroyed comment.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();
            DnDModule.OnPreferencesChanged.Remove(new DnDModule.PreferencesChanged(PrefsChanged));
        }
    }

}
