using System;

namespace FendaRen.Text.TextBuffer
{
    /// <summary>
    /// One line of editor text, held without its terminator; LineFeedLength records how long that
    /// terminator was.
    /// </summary>
    public class TextSnapshotLine : ITextSnapshotLine
    {
        private string m_text;

        #region ITextSnapshotLine Members

        public object UserData { get; set; }
        public FoldInfo FoldInfo { get; set; }

        public int Length
        {
            get
            {
                return m_text.Length;
            }
        }

        #endregion

        public TextSnapshotLine(string _text, int _lineFeedLength)
        {
            m_text = _text;
            LineFeedLength = _lineFeedLength;
        }

        public bool ReadOnly{get;set;}

        /// <summary>
        /// The length of the line termination: 0, 1 or 2.
        /// </summary>
        public int LineFeedLength{get;set;}

        public string GetText()
        {
            return m_text;
        }

        /// <summary>
        /// Edits clear UserData because anything cached against the old text no longer matches it.
        /// </summary>
        internal string Delete(int _pos, int _length)
        {
            string removed = m_text.Substring(_pos, _length);

            m_text = m_text.Remove(_pos, _length);

            UserData = null;

            return removed;
        }

        internal void Insert(int _pos, string _text)
        {
            m_text = m_text.Insert(_pos, _text);

            UserData = null;
        }

        internal TextSnapshotLine Split(int _pos)
        {
            // At or past the end no text moves: the new line is empty and takes over this line's
            // terminator, as in the mid-line case.
            if (_pos >= Length)
            {
                // insert new line at end of this line
                var e = new TextSnapshotLine(string.Empty, LineFeedLength);

                LineFeedLength = Environment.NewLine.Length;

                return e;
            }

            var rem = m_text.Substring(_pos, m_text.Length - _pos);

            m_text = m_text.Remove(_pos);

            UserData = null;

            // The tail takes over this line's terminator, and this line now ends where the split
            // was made.
            var n = new TextSnapshotLine(rem, LineFeedLength);

            LineFeedLength = Environment.NewLine.Length; // will be 1 or 2 and copied to new line, so set this one to environment default

            return n;
        }
    }
}
