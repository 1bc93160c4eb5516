/*
 * Tries to work out the value of parser expressions without running them, using literal booleans,
 * numbers and strings and the built-in identifiers known to LanguageSpec. Each helper returns a
 * nullable result, and null means the value cannot be known statically, so callers must treat null
 * as unknown rather than as false. ExpectArguments builds on these helpers: it checks a call's
 * leading arguments against ArgSpec patterns and returns true, false or unknown.
 */
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser {

    internal static class Evaluator {

        /// <summary>
        /// Attempts to evaluate an expression to a boolean state.
        /// </summary>
        /// <returns>bool? Not null if it can be evaluated</returns>
        public static bool? EvaluateBool(this Expression expression) {
            // A literal whose token came from a macro reference falls through to null, since the
            // macro's value is not resolved here.
            switch (expression) {
                // value of literal
                case BooleanExpression b:
                    if (b.Token?.MacroReference == null)
                        return b.Value;
                    break;
                case NumberExpression n:
                    // Numbers count as true only when greater than 0.5, so 0.5 gives false, 0.6
                    // gives true and any negative gives false.
                    if (n.Token?.MacroReference == null)
                        return n.Value > 0.5;
                    break;
                case StringExpression s:
                    // idea is that, a string MACRO could possibly have a number
                    // in it that IS possible to evaluate, but we just ignore that
                    // because its unlikely
                    if (s.Token?.MacroReference == null)
                        return false;
                    break;
                default:
                    break;
            }
            return null;
        }

        /// <summary>
        /// Attempts to evaluate an expression to a number state.
        /// </summary>
        /// <returns>double? Not null if it can be evaluated</returns>
        public static double? EvaluateNumber(this Expression expression) {
            // Unlike EvaluateBool, no macro check is made here, so a literal from a macro still
            // yields its value; true becomes 1, false becomes 0, and strings give null.
            switch (expression) {
                case BooleanExpression b:
                    return b.Value ? 1 : 0;
                case NumberExpression n:
                    return n.Value;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Attempts to evaluate an expression to a constant value.
        /// </summary>
        /// <returns>bool? Not null if it can be evaluated</returns>
        public static bool? EvaluatesToBuiltin(this Expression expression, string expects) {
            // we can only evaluate constants we know about
            if (expression is IdentifierExpression i) {
                var ident = i.Value;
                // Identifiers that are not built in return null, because their value is not known
                // here.
                if (LanguageSpec.Spec.IsBuiltInIdentifier(ident)) {
                    // For example, the identifier undefined checked against expects "undefined"
                    // gives true, and against any other name gives false.
                    return ident == expects;
                }
            } else if (expression is NumberExpression or StringExpression or BooleanExpression) {
                // Literals are never undefined
                return false;
            }
            return null;
        }

        /// <summary>
        /// Returns true only for the built-in identifiers undefined and pointer_null, false for any
        /// literal, and null for everything else, including other built-ins.
        /// </summary>
        public static bool? EvaluatesToNullable(this Expression expression) {
            if (expression is IdentifierExpression i) {
                var ident = i.Value;
                if (LanguageSpec.Spec.IsBuiltInIdentifier(ident)) {
                    if (ident == "undefined" ||
                        ident == "pointer_null")
                        return true;
                }
            } else if (expression is NumberExpression or StringExpression or BooleanExpression) {
                // Literals are never undefined
                return false;
            }
            return null;
        }

        /// <summary>
        /// Pattern for one expected call argument; type selects which of the other fields is
        /// compared and how.
        /// </summary>
        public struct ArgSpec {
            internal enum SpecType { CONSTANT, NUMBER, BOOL, STRING }
            internal SpecType type;
            internal string str;
            internal double number;
            internal bool boolean;

            /// <summary>
            /// With allowDefault the string names a built-in identifier to match through
            /// EvaluatesToBuiltin; without it the argument must be a string literal with exactly
            /// this text.
            /// </summary>
            public ArgSpec(string value, bool allowDefault = false) {
                this.type = allowDefault ? SpecType.CONSTANT : SpecType.STRING;
                this.str = value;
                this.number = 0;
                this.boolean = false;
            }
            public ArgSpec(double value) {
                this.type = SpecType.NUMBER;
                this.str = null;
                this.number = value;
                this.boolean = false;
            }
            public ArgSpec(bool value) {
                this.type = SpecType.BOOL;
                this.str = null;
                this.number = 0;
                this.boolean = value;
            }
        }

        /// <summary>
        /// Checks for constant arguments
        /// </summary>
        public static bool? ExpectArguments(CallExpression expression, params ArgSpec[] expects) {
            var args = expression.Arguments;
            // Too few arguments means no match, and arguments past the end of expects are not
            // checked.
            if (args.Count < expects.Length)
                return false;

            // Arguments are checked in order: the first one that can't be evaluated returns null
            // even if a later one would mismatch, and the first mismatch returns false.
            for (var i = 0; i < expects.Length; i++) {
                var arg = args[i];
                var type = expects[i];

                var valid = false;
                switch (type.type) {
                    case ArgSpec.SpecType.CONSTANT:
                        var eval = Evaluator.EvaluatesToBuiltin(arg, type.str);
                        if (eval == null)
                            return null;
                        valid = eval == true;
                        break;
                    case ArgSpec.SpecType.NUMBER:
                        var num = Evaluator.EvaluateNumber(arg);
                        if (num == null)
                            return null;
                        // Numbers match within 0.0001, so ArgSpec(1) matches the literal 1 and
                        // also true, which EvaluateNumber turns into 1.
                        valid = System.Math.Abs(num.Value - type.number) < .0001;
                        break;
                    case ArgSpec.SpecType.BOOL:
                        var b = Evaluator.EvaluateBool(arg);
                        if (b == null)
                            return null;
                        valid = b == type.boolean;
                        break;
                    case ArgSpec.SpecType.STRING:
                        // Only a plain string literal can match; any other expression gives null.
                        if (arg is not StringExpression s)
                            return null;
                        valid = s.Value == type.str;
                        break;
                    default:
                        break;
                }
                if (!valid) {
                    return false;
                }
            }

            return true;
        }
    }

}
