using System;
using System.Collections.Generic;

namespace FendaRen
{
    /// <summary>
    /// The editor's clipboard. Text goes to the system clipboard through the editor client; the
    /// lines of the last copy are kept too, so a column selection pastes back as a column while the
    /// system clipboard still holds the text it was copied as.
    /// </summary>
    public class Clipboard
    {
        public class ClipBuffer
        {
            public List<string> TextLines = new List<string>();
            public bool ColumnSelection;
        }

        private readonly IEditorClient m_client;
        private ClipBuffer m_lastCopy;
        private string m_lastCopyText;

        public Clipboard(IEditorClient _client)
        {
            m_client = _client;
        }

        public void Copy(List<string> _lines, bool _columnSelection)
        {
            m_lastCopy = new ClipBuffer { TextLines = new List<string>(_lines), ColumnSelection = _columnSelection };
            m_lastCopyText = string.Join(Environment.NewLine, _lines);
            m_client?.SetSystemClipboardText(m_lastCopyText);
        }

        /// <summary>Copies a whole line; the line break at its end is part of the copy.</summary>
        public void CopyLine(string _line)
        {
            Copy(new List<string> { _line, "" }, false);
        }

        /// <summary>
        /// What a paste inserts: the last copy when the system clipboard still holds its text (or
        /// cannot be read), else the system clipboard's text split into lines.
        /// </summary>
        public ClipBuffer GetClipBuffer()
        {
            string text = m_client?.GetSystemClipboardText();
            if (text == null || (m_lastCopy != null && text == m_lastCopyText))
            {
                return m_lastCopy ?? new ClipBuffer();
            }
            ClipBuffer buffer = new ClipBuffer();
            buffer.TextLines.AddRange(text.Replace("\r\n", "\n").Split('\n'));
            return buffer;
        }
    }
}
