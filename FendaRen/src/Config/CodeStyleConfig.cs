/*
 * Defines the colour categories used to style text, and the interface a style provider implements.
 * The provider gives a colour and font for each category, plus the editor's fixed colours and
 * metrics.
 */
using System;
using SolbeTec.Core.Utils;
using FendaRen;
using FendaRen.CodeFolding;
using FendaRen.Config;
using SolbeTec.Graphics;
using SolbeTec.Core;

namespace FendaRen.Config
{
  public enum eColourType
  {
    Unknown = -2,
    None = -1,
    PlainText = 0,
    WhiteSpace = 1,
    LineNumbers = 2,
    ReadOnlyLineNumbers = 3,
    BookmarkLineNumbers = 4,
    /// <summary>
    /// FoldParser looks for region directives only in spans of this type.
    /// </summary>
    Keyword = 5,
    Number = 6,
    String = 7,
    Comment = 8,
    Constant = 9,
    Variable = 10,
    BuiltInVariable = 11,
    Function = 12,
    Script = 13,
    Resource = 14,
    Enum = 15,
    EnumEntry = 16,
    Macro = 17,
    GlobalVariable = 18,
    LocalVariable = 19,
    StaticVariable = 20,
    StructMember = 21,
    ObsoleteSymbol = 22,
    GlobalComment = 23,
    SingleQuotedString = 24,
    DoubleQuotedString = 25,
    TemplateQuotedString = 26,
    Braces = 27,
    FoldedRegion = 28,
    FoldedRegionTag = 29,
    /// <summary>
    /// Follows FoldedRegionTag, so it equals 30, the number of categories from PlainText up.
    /// </summary>
    NumTypes
  }
}

namespace FendaRen
{
  public interface ITextStyleConfig
  {
    Colour GetColour(eColourType _colType);
    SolbeTec.Graphics.FontTTFforDPI GetFont(eColourType _colType);
    /// <summary>
    /// Returns both values at once through out parameters.
    /// </summary>
    void GetColourAndFont(eColourType _colType, out Colour _colour, out SolbeTec.Graphics.FontTTFforDPI _dpifont);

    Colour SelectionColour { get; }
    Colour HighlightColour { get; }
    Colour BackgroundColour { get; }
    Colour CurrentLineColour { get; }
    Colour DebuggerLineColour { get; }
    Colour BracketSuccessColour { get; }
    Colour BracketFailColour { get; }
    Colour TabLinesColour { get; }
    float SpaceWidth { get; }
    float LineHeight { get; }
    bool DisableRTL { get; }
  }
}
