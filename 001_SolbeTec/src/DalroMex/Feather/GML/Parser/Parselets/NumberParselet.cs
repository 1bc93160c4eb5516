using System;
using System.Globalization;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
    /// <summary>
    /// Represents a parselet capable of parsing number expressions from number tokens.
    /// </summary>
    internal sealed class NumberParselet : IPrefixExpressionParselet
    {
        public Expression Parse(Parser parser, Token token)
        {
            var val = token.Value;
            var isHex = false;
            var isBin = false;

            // `$` and `#` prefixes mean hexadecimal; `#` is the colour form and must have exactly
            // six digits.
            if(val.Length > 0 && val[0] == '$')
            {
                val = token.Value.Substring(1);
                isHex = true;
            }
            else if(val.Length > 0 && val[0] == '#')
            {
                val = token.Value.Substring(1);
                isHex = true;

                if(val.Length != 6)
                    parser.LintMessages.Add(LintType.Error, token, "GM1100", "CSS Colour must have 6 digits.");
            }
            else if(val.Length > 1 && val[0] == '0' && val[1] == 'x')
            {
                val = token.Value.Substring(2);
                isHex = true;
            }
            else if(val.Length > 1 && val[0] == '0' && val[1] == 'b')
            {
                val = token.Value.Substring(2);
                isBin = true;
            }

            if(val.IndexOf('_') != -1)
            {
                // Underscore digit separators are removed before parsing, so `1_000` reads as
                // 1000.
                val = val.Replace("_", "");
            }

            if(isHex)
            {
                if(TryParse(val, 16, out var result))
                    return new NumberExpression(token, result);
            }
            else if(isBin)
            {
                if(TryParse(val, 2, out var result))
                    return new NumberExpression(token, result);
            }
            else
            {
                // Decimals are read with the invariant culture so that `.` is always the decimal
                // point; exponents and thousands separators are rejected.
                if(double.TryParse(val, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var result))
                    return new NumberExpression(token, result);
            }

            // Any number that fails to parse is reported, and a zero-valued node is still returned
            // so parsing carries on.
            parser.LintMessages.Add(LintType.Error, token, "GM1100", "Invalid number.");
            return new NumberExpression(token, 0);
        }

        /// <summary>
        /// Convert.ToInt64 throws on bad digits, overflow or an empty string; each of these maps to
        /// false with a result of 0.
        /// </summary>
        private static bool TryParse(string value, int fromBase, out long result)
        {
            try
            {
                result = Convert.ToInt64(value, fromBase);
                return true;
            }
            catch
            {
                result = 0;
                return false;
            }
        }
    }
}
