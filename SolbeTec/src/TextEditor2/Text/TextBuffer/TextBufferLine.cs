/*
 * Holds one line of editor text together with its line-feed length, fold info, cached syntax
 * tokens and a lazily built visual form. Delete, Insert and Split change the text and clear the
 * cached visual. Setting FullTokens clears it too. The next read of Visual then rebuilds it from
 * FullTokens, using the panel's current theme and zoom.
 */
using System;
using System.Diagnostics;
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.TextEditor2.TextMate;

namespace SolbeTec.TextEditor2.Text.TextBuffer
{
    [DebuggerDisplay("{Text}")]
    public sealed class TextBufferLine
    {
        /// <summary>
        /// Text changes only through Delete, Insert and Split, and each of them clears the cached
        /// visual.
        /// </summary>
        public string Text { get; private set; }

        public int Length => Text.Length;

        private TmTokenLine fullTokens;
        public FoldInfo FoldInfo { get; set; }
        public int LineFeedLength { get; set; }
        public int VerticalOffset { get; set; } // Cache for vertical line offset in text editor.
        public TmTokenLine FullTokens 
        {
            get => fullTokens;
            set
            { 
                fullTokens = value;
                visual = null;
            }
        }
        public TmTokenLine SmTokens { get; set; }

        public static readonly TextBufferLine Empty = new TextBufferLine("", 0);

        private VisualLine visual;
        public VisualLine Visual
        {
            get
            {
                // Rebuilt when invalidated or when the editor zoom has changed since it was built.
                if (visual == null || Math.Abs(visual.ZoomFactor - TextEditorPanel.ZoomFactor) > float.Epsilon)
                {
                    // A line without tokens gets the shared VisualLine.Empty instead of a newly
                    // built line.
                    visual = fullTokens == null || fullTokens.Count == 0 ? VisualLine.Empty : new VisualLine(this, fullTokens, TextEditorPanel.Theme);
                }
                return visual;
            }
        }

        public TextBufferLine(string _text, int _lineFeedLength)
        {
            Text = _text ?? throw new ArgumentNullException(nameof(_text));
            LineFeedLength = _lineFeedLength;

            visual = VisualLine.Empty;
        }

        internal string Delete(int _pos, int _length)
        {
            // The range end is exclusive: for text "abcdef", position 1 and length 3 return "bcd"
            // and leave "aef".
            string removedText = Text[_pos..(_pos + _length)];
            Text = Text.Remove(_pos, _length);
            visual = null;
            return removedText;
        }

        internal void Insert(int _pos, string _text)
        {
            // Inserting past the end pads with spaces up to the position first.
            if (Text.Length < _pos)
            {
                // For example, with text "ab", an insert at position 5 first makes "ab" plus three
                // spaces, so the insert lands right after them.
                Text = Text.Insert(Text.Length, new string(' ', _pos - Text.Length));
            }
            Text = Text.Insert(_pos, _text);
            visual = null;
        }

        /// <summary>
        /// The new line takes this line's line feed; this line gets the platform one.
        /// </summary>
        internal TextBufferLine Split(int _pos)
        {
            // Splitting at or past the end moves no text: this line keeps its text, and the new
            // empty line takes over the old line feed.
            if (_pos >= Length)
            {
                TextBufferLine emptyLine = new TextBufferLine(string.Empty, LineFeedLength);
                LineFeedLength = Environment.NewLine.Length;
                return emptyLine;
            }
            // For example, "hello" split at 2 keeps "he" here and gives "llo" to the new line.
            string newText = Text[_pos..(Text.Length)];
            Text = Text.Remove(_pos);
            visual = null;
            TextBufferLine newLine = new TextBufferLine(newText, LineFeedLength);
            LineFeedLength = Environment.NewLine.Length;
            return newLine;
        }
    }
}
