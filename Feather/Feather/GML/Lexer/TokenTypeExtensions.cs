using System.ComponentModel;
using System.Reflection;

namespace DalroMex.Feather.GML.Lexer
{
    public static class TokenTypeExtensions
    {
        /// <summary>
        /// The text of the token type's Description attribute, e.g. "'[|'" for AccessorList; the
        /// member's name when it has none.
        /// </summary>
        public static string GetDescription(this TokenType type)
        {
            var member = typeof(TokenType).GetField(type.ToString());
            return member?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? type.ToString();
        }
    }
}
