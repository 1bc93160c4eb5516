/*
 * Enumerates GML token kinds with explicit values from 0 to 92 without gaps: identifiers and
 * literals, keywords, punctuation, accessor openers, assignment, arithmetic, bitwise, comparison
 * and logical operators, macro tokens, and two special tokens for errors and end of input. Each
 * member carries a System.ComponentModel Description with readable text for its kind, which can be
 * read through reflection. That text is not always unique or a literal spelling: some members list
 * several spellings and some share the same text.
 */
using System.ComponentModel;

namespace DalroMex.Feather.GML.Lexer
{
    public enum TokenType
    {
        [Description("identifier")]
        Identifier = 0,
        [Description("number")]
        Number = 1,
        /// <summary>
        /// String and both literal string kinds all read string, so the description alone cannot
        /// tell them apart; compare enum values instead.
        /// </summary>
        [Description("string")]
        String = 2,
        [Description("string")]
        LiteralStringDouble = 3,
        [Description("string")]
        LiteralStringSingle = 4,
        [Description("delimiter")]
        Delimiter = 5,
        /// <summary>
        /// Keyword kinds run from here to Throw. Most statement keywords read as 'x statement',
        /// while Else, Until, Continue and Break read as expressions.
        /// </summary>
        [Description("true")]
        True = 6,
        [Description("false")]
        False = 7,
        [Description("var")]
        Var = 8,
        [Description("global")]
        Global = 9,
        [Description("globalvar")]
        GlobalVar = 10,
        [Description("static")]
        Static = 11,
        [Description("enum")]
        Enum = 12,
        [Description("return statement")]
        Return = 13,
        [Description("if statement")]
        If = 14,
        [Description("else expression")]
        Else = 15,
        [Description("for statement")]
        For = 16,
        [Description("while statement")]
        While = 17,
        [Description("with statement")]
        With = 18,
        [Description("repeat statement")]
        Repeat = 19,
        [Description("do..until statement")]
        Do = 20,
        [Description("until expression")]
        Until = 21,
        [Description("continue expression")]
        Continue = 22,
        [Description("break expression")]
        Break = 23,
        [Description("switch statement")]
        Switch = 24,
        [Description("case")]
        Case = 25,
        [Description("default")]
        Default = 26,
        [Description("exit statement")]
        Exit = 27,
        [Description("function")]
        Function = 28,
        [Description("constructor")]
        Constructor = 29,
        [Description("new statement")]
        New = 30,
        [Description("delete statement")]
        Delete = 31,
        [Description("try statement")]
        Try = 32,
        [Description("catch statement")]
        Catch = 33,
        [Description("finally statement")]
        Finally = 34,
        [Description("throw statement")]
        Throw = 35,
        /// <summary>
        /// Punctuation descriptions quote the characters themselves.
        /// </summary>
        [Description("';'")]
        Semicolon = 36,
        [Description("','")]
        Comma = 37,
        [Description("'.'")]
        Dot = 38,
        [Description("':'")]
        Colon = 39,
        /// <summary>
        /// Accessor openers are two characters: '[' followed by |, ?, #, @ or $, for list, map,
        /// grid, array and struct access.
        /// </summary>
        [Description("'[|'")]
        AccessorList = 40,
        [Description("'[?'")]
        AccessorMap = 41,
        [Description("'[#'")]
        AccessorGrid = 42,
        [Description("'[@'")]
        AccessorArray = 43,
        [Description("'[$'")]
        AccessorStruct = 44,
        /// <summary>
        /// Assign and EqualTo both include '=' in their text; they are told apart by value, not by
        /// description.
        /// </summary>
        [Description("'=' or ':='")]
        Assign = 45,
        [Description("'+='")]
        AddAssign = 46,
        [Description("'-='")]
        SubAssign = 47,
        [Description("'*='")]
        MulAssign = 48,
        [Description("'/='")]
        DivAssign = 49,
        [Description("'%='")]
        ModAssign = 50,
        [Description("'<<='")]
        BitLeftShiftAssign = 51,
        [Description("'>>='")]
        BitRightShiftAssign = 52,
        [Description("'??='")]
        NullishCoalesceAssign = 53,
        [Description("'|='")]
        BitOrAssign = 54,
        [Description("'&='")]
        BitAndAssign = 55,
        [Description("'^='")]
        BitXorAssign = 56,
        [Description("'('")]
        LeftParen = 57,
        [Description("')'")]
        RightParen = 58,
        [Description("'['")]
        LeftSquare = 59,
        [Description("']'")]
        RightSquare = 60,
        [Description("'{'")]
        LeftBrace = 61,
        [Description("'}'")]
        RightBrace = 62,
        [Description("'?'")]
        Ternary = 63,
        [Description("'+'")]
        Add = 64,
        [Description("'-'")]
        Subtract = 65,
        [Description("'*'")]
        Multiply = 66,
        /// <summary>
        /// Divide, Modulo, BitXor, Not, ConditionalAnd and ConditionalOr list a word spelling
        /// beside the symbol, such as 'div' for '/'.
        /// </summary>
        [Description("'/' or 'div'")]
        Divide = 67,
        [Description("'%' or 'mod'")]
        Modulo = 68,
        [Description("'++'")]
        Increment = 69,
        [Description("'--'")]
        Decrement = 70,
        [Description("'<<'")]
        BitLeftShift = 71,
        [Description("'>>'")]
        BitRightShift = 72,
        [Description("'??'")]
        NullishCoalesce = 73,
        [Description("'&'")]
        BitAnd = 74,
        [Description("'|'")]
        BitOr = 75,
        [Description("'^' or 'xor'")]
        BitXor = 76,
        [Description("'!'")]
        BitNot = 77,
        [Description("'!' or 'not'")]
        Not = 78,
        [Description("'=' or '=='")]
        EqualTo = 79,
        [Description("'!='")]
        NotEqualTo = 80,
        [Description("'>'")]
        GreaterThan = 81,
        [Description("'>='")]
        GreaterThanOrEqual = 82,
        [Description("'<'")]
        LesserThan = 83,
        [Description("'<='")]
        LesserThanOrEqual = 84,
        [Description("'&&' or 'and'")]
        ConditionalAnd = 85,
        [Description("'||' or 'or'")]
        ConditionalOr = 86,
        [Description("'^^'")]
        ConditionalXor = 87,
        [Description("'then'")]
        Then = 88,
        /// <summary>
        /// Macro and MacroTerminator describe a declaration and its end rather than a spelling.
        /// </summary>
        [Description("macro declaration")]
        Macro = 89,
        [Description("macro terminator")]
        MacroTerminator = 90,
        /// <summary>
        /// Error and EndOfStream use angle-bracketed text because they stand for conditions, not
        /// source text.
        /// </summary>
        [Description("<Error>")]
        Error = 91,
        [Description("<End of Script>")]
        EndOfStream = 92,
    }
}
