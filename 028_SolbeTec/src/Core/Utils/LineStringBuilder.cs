using System;
using System.Text;

namespace SolbeTec.Core.Utils
{
    /// <summary>
    /// Keeps track of the appended newlines
    /// </summary>
    public class LineStringBuilder
    {
        /// <summary>
        /// Counts the '\n' characters written so far. It is settable, so callers can reset or
        /// offset it.
        /// </summary>
        public int CurrentLine { get; set; }

        private readonly StringBuilder m_builder;

        public int Length { get => m_builder.Length; }

        public LineStringBuilder(int _capacity = 0)
        {
            CurrentLine = 0;
            m_builder = new StringBuilder(_capacity);
        }

        public void Append(string _append)
        {
            if (_append == null)
            { return; }

            m_builder.Append(_append);
            // Split gives one more piece than there are separators. "a\nb\n" splits into 3 pieces,
            // adding 2 lines. A lone '\r' is not counted.
            CurrentLine += _append.Split('\n').Length - 1;
        }

        public void AppendFormat(string _append, params object[] _args)
        {
            if (_append == null)
            { return; }

            Append(string.Format(_append, _args));
        }

        public void AppendLine(string _append = null)
        {
            if (_append != null)
            { Append(_append); }

            // Writes Environment.NewLine, which may be "\r\n", and counts it as exactly one line.
            m_builder.AppendLine();
            ++CurrentLine;
        }

        public override string ToString()
        {
            return m_builder.ToString();
        }
    }
}
