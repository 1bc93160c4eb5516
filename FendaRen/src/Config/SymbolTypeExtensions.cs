/*
 * Maps symbol-kind enum values to display data: a localised label looked up from the language
 * tables, and the colour category used to draw the symbol. Both are extension methods, so callers
 * write symbolType.GetTypeName() or symbolType.GetColourType().
 */
using System;

namespace FendaRen.Config
{
    public static class SymbolTypeExtensions
    {
        /// <summary>
        /// Builds the key ListBoxEnum_&lt;enum type name&gt;_&lt;member name&gt; and passes it to
        /// Language.GetString, so eSymbolType.eFunction gives ListBoxEnum_eSymbolType_eFunction.
        /// The member name is picked by indexing Enum.GetNames with the numeric value, which
        /// matches the member only while the enum's values run 0, 1, 2 without gaps.
        /// </summary>
        public static string GetTypeName(this eSymbolType _type)
        {
            var type = _type.GetType();
            return SolbeTec.Core.Utils.Language.GetString($"ListBoxEnum_{type.Name}_" + Enum.GetNames(type)[(int)_type]);
        }

        public static eColourType GetColourType(this eSymbolType _type)
        {
            // Any symbol type without a case below keeps this default, so it is drawn as plain
            // text.
            var ret = eColourType.PlainText;

            switch (_type)
            {
                case eSymbolType.eConstant:
                    ret = eColourType.Constant;
                    break;
                case eSymbolType.eFunction:
                    ret = eColourType.Function;
                    break;
                case eSymbolType.eKeyword:
                // Region keywords share the ordinary keyword colour.
                case eSymbolType.eRegionKeyword:
                    ret = eColourType.Keyword;
                    break;
                case eSymbolType.eVariable:
                    ret = eColourType.Variable;
                    break;
                case eSymbolType.eBuiltInVariable:
                    ret = eColourType.BuiltInVariable;
                    break;
                case eSymbolType.eScript:
                    ret = eColourType.Script;
                    break;
                case eSymbolType.eResource:
                    ret = eColourType.Resource;
                    break;
                case eSymbolType.eEnum:
                    ret = eColourType.Enum;
                    break;
                case eSymbolType.eEnumEntry:
                    ret = eColourType.EnumEntry;
                    break;
                case eSymbolType.eMacro:
                    ret = eColourType.Macro;
                    break;
                case eSymbolType.eLocal:
                    ret = eColourType.LocalVariable;
                    break;
                case eSymbolType.eStatic:
                    ret = eColourType.StaticVariable;
                    break;
                case eSymbolType.eGlobal:
                    ret = eColourType.GlobalVariable;
                    break;
                case eSymbolType.eObsolete:
                    ret = eColourType.ObsoleteSymbol;
                    break;
                case eSymbolType.eStructMember:
                    ret = eColourType.StructMember;
                    break;
            }

            return ret;
        }
    }
}
