/*
 * Classifies colour types for the highlighter. IsMultiline flags the kinds that can span lines:
 * global comments and single- or double-quoted strings. GetTypeName maps each symbol kind to a
 * fixed display label.
 */
using System;

namespace FendaRen.Config
{
    public static class ColourTypeExtensions
    {
        public static bool IsMultiline(this eColourType _type)
        {
            // Only these three kinds return true. Every other colour type is treated as ending
            // within its line.
            return _type == eColourType.GlobalComment ||
                   _type == eColourType.SingleQuotedString ||
                   _type == eColourType.DoubleQuotedString;
        }

        public static string GetTypeName(this eColourType _type)
        {
            // Colour types not listed, such as the comment and string kinds, get an empty string
            // rather than a label.
            return _type switch
            {
                eColourType.Keyword => "Keyword",
                eColourType.Constant => "Constant",
                eColourType.Variable => "Variable",
                eColourType.BuiltInVariable => "Built In Variable",
                eColourType.Function => "Function",
                eColourType.Script => "Script",
                eColourType.Resource => "Resource",
                eColourType.Enum => "Enum",
                eColourType.EnumEntry => "EnumEntry",
                eColourType.Macro => "Macro",
                eColourType.LocalVariable => "Local Variable",
                eColourType.StaticVariable => "Static Variable",
                eColourType.GlobalVariable => "Global Variable",
                eColourType.ObsoleteSymbol => "Obsolete",
                eColourType.StructMember => "Struct Member",
                _ => "",
            };
        }
    }
}
