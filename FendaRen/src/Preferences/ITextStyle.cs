/*
 * Defines a text style contract and the combinable font style flags it uses.
 */
using System;
using SolbeTec.Core.Utils;

namespace FendaRen.Preferences
{
    /// <summary>
    /// The flags combine: bold_italic is bold | italic, which is 3. use_default is -1, so every bit
    /// is set and HasFlag called on it returns true for any flag; compare it by equality instead.
    /// </summary>
    [Flags]
    public enum eFontStyle
    {
        use_default = -1,
        regular = 0,
        bold = 1 << 0,
        italic = 1 << 1,
        bold_italic = 1 << 0 | 1 << 1,
        underline = 1 << 2,
        strikethrough = 1 << 3
    }

    public interface ITextStyle
    {
        public Colour colour { get; set; }
        public string name { get; set; }
        public eFontStyle style { get; set; }
        public int aa { get; set; }
        public int size {get; set;}
    }
}
