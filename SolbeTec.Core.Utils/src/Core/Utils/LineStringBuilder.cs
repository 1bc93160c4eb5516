/*
 * Wraps a StringBuilder and keeps a running count of newline characters appended, so callers know
 * the zero-based line the next text will land on. AppendFormat formats and then goes through
 * Append, which counts each '\n'.
 */
using System;
using System.Text;

namespace SolbeTec.Core.Utils
{
    /// <summary>
    /// Keeps track of the appended newlines
    /// </summary>
    public class LineStringBuilder
    {
        public int CurrentLine { get; set; }

        private readonly StringBuilder m_builder;

        public int Length { get => m_builder.Length; }

        public LineStringBuilder(int _capacity = 0)
        {
            CurrentLine = 0;
            m_builder = new StringBuilder(_capacity);
        }

        public LineStringBuilder Append(string _append)
        {
            if (_append == null)
            { return this; }

            m_builder.Append(_append);
            // Splitting yields one more piece than there are '\n' characters, e.g. "a\nb\n" gives
            // 3 pieces and adds 2; a lone '\r' is not counted.
            CurrentLine += _append.Split('\n').Length - 1;
            return this;
        }

        public LineStringBuilder AppendFormat(string _append, params object[] _args)
        {
            if (_append == null)
            { return this; }

            return Append(string.Format(_append, _args));
        }

        public LineStringBuilder AppendLine(string _append = null)
        {
            if (_append != null)
            { Append(_append); }

            m_builder.AppendLine();
            // The newline goes straight to m_builder, bypassing Append's counting, so the line is
            // counted here.
            ++CurrentLine;
            return this;
        }

        public override string ToString()
        {
            return m_builder.ToString();
        }
    }
}
