/*
 * Converts a number token's text into a NumberExpression, handling '$' and '#' hex, '0x' hex and
 * '0b' binary prefixes and '_' separators. Text that does not parse adds a GM1100 lint error and
 * yields the value 0, so parsing carries on.
 */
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
            var digits = token.Value;
            var isHex = false;
            var isBin = false;

            if(digits.Length > 0 && digits[0] == '$')
            {
                digits = token.Value.Substring(1);
                isHex = true;
            }
            else if(digits.Length > 0 && digits[0] == '#')
            {
                digits = token.Value.Substring(1);
                isHex = true;

                // A '#' colour of the wrong length is reported but still parsed, so "#FF00" logs
                // the error and yields 65280.
                if(digits.Length != 6)
                    parser.LintMessages.Add(LintType.Error, token, "GM1100", "CSS Colour must have 6 digits.");
            }
            else if(digits.Length > 1 && digits[0] == '0' && digits[1] == 'x')
            {
                digits = token.Value.Substring(2);
                isHex = true;
            }
            else if(digits.Length > 1 && digits[0] == '0' && digits[1] == 'b')
            {
                digits = token.Value.Substring(2);
                isBin = true;
            }

            // Separators are removed after the prefix is stripped, so "0b1010_0101" becomes
            // "10100101", which is 165.
            if(digits.IndexOf('_') != -1)
            {
                digits = digits.Replace("_", "");
            }

            if(isHex)
            {
                if(TryParse(digits, 16, out var result))
                    return new NumberExpression(token, result);
            }
            else if(isBin)
            {
                if(TryParse(digits, 2, out var result))
                    return new NumberExpression(token, result);
            }
            else
            {
                // Decimal text allows only a leading sign and a decimal point and is read with the
                // invariant culture. So "1.5" parses on any machine, while exponents or thousands
                // separators fail.
                if(double.TryParse(digits, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var result))
                    return new NumberExpression(token, result);
            }

            parser.LintMessages.Add(LintType.Error, token, "GM1100", "Invalid number.");
            return new NumberExpression(token, 0);
        }

        /// <summary>
        /// Wraps Convert.ToInt64 for base 16 or 2, turning any exception, including overflow past
        /// 64 bits, into false with a result of 0.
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
