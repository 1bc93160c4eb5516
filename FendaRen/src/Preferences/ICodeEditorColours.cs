/*
 * Describes a code editor's whole colour scheme as one settable contract. Syntax categories and
 * gutter text each get an ITextStyle, while backgrounds, highlights and markers get a bare Colour.
 * Every member has both a getter and a setter, so an implementation can be filled in field by
 * field or replaced as a whole.
 */
using SolbeTec.Core.Utils;

namespace FendaRen.Preferences
{
    public interface ICodeEditorColours
    {
        /// <summary>
        /// Each category gets a full text style, with its own colour, font name, style flags and
        /// size, so two categories can differ in more than colour.
        /// </summary>
        public ITextStyle DefaultText { get; set; }
        public ITextStyle NormalText { get; set; }
        public ITextStyle Keywords { get; set; }
        public ITextStyle Values { get; set; }
        public ITextStyle Strings { get; set; }
        public ITextStyle Comments { get; set; }
        public ITextStyle Constants { get; set; }
        public ITextStyle BuiltinVariables { get; set; }
        public ITextStyle ObjectVariables { get; set; }
        public ITextStyle Functions { get; set; }
        public ITextStyle ScriptNames { get; set; }
        public ITextStyle ResourceNames { get; set; }
        public ITextStyle Enums { get; set; }
        public ITextStyle EnumEntries { get; set; }
        public ITextStyle Macros { get; set; }
        public ITextStyle LocalVariables { get; set; }
        public ITextStyle GlobalVariables { get; set; }
        public ITextStyle StaticVariables { get; set; }
        /// <summary>
        /// Line-number text has separate styles for ordinary, read-only and bookmarked lines.
        /// </summary>
        public ITextStyle LineNumberText { get; set; }
        public ITextStyle ReadOnlyLineNumberText { get; set; }
        public ITextStyle BookmarkLineNumberText { get; set; }
        public ITextStyle WhiteSpaceText { get; set; }
        public ITextStyle StructMember { get; set; }
        public ITextStyle ObsoleteSymbols { get; set; }
        public ITextStyle Braces { get; set; }

        /// <summary>
        /// From here on the members are plain Colour values that carry no font data.
        /// </summary>
        public Colour SelectedLineNumber { get; set; }
        public Colour LineChange { get;  set; }
        public Colour Background { get; set; }
        public Colour Selections { get; set; }
        public Colour DebuggerLineColour { get; set; }
        public Colour CurrentLine { get; set; }
        public Colour ErrorLine { get; set; }
        public Colour HighlightColour { get; set; }
        public Colour BracketMatchSuccess { get; set; }
        public Colour BracketMatchFail { get; set; }
        public Colour StatusBarTextSelected { get; set; }
        public Colour StatusBarTextLeft { get; set; }
        public Colour FoldedRegion { get; set; }
        public Colour FoldedRegionTag { get; set; }
        public Colour TabLinesColour { get; set; }
    }
}
