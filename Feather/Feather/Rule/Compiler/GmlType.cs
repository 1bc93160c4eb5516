/*
 * Holds an immutable GML type value together with the rules that work on it: parsing annotation
 * text, equality, promotion, and the result types and lint messages for operators. Every
 * constructor goes through the private one, which turns an empty specifier into null. The private
 * predicates at the end (untyped, index, numeric) are the shared basis for promotion, runtime
 * comparability, operator result types and the lint checks.
 */
using System;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.Rule.Compiler
{
    /// <summary>
    /// A single GML type as Feather sees it: a base type, an optional specifier after a dot
    /// (e.g. "Id.Instance", "Asset.GMObject", "Struct.Exception"), an optional element type for
    /// collections (e.g. "Array&lt;Real&gt;") and the context it refers to, if one is known.
    /// Two types are equal when base type, specifier and element type agree; the context is
    /// not compared.
    /// </summary>
    public sealed class GmlType
    {
        public eGmlType Type { get; }
        /// <summary>
        /// Null when there is no dotted part, never empty.
        /// </summary>
        public string Specifier { get; }
        /// <summary>
        /// Null for types that are not collections, and compared recursively by ==.
        /// </summary>
        public GmlType ElementType { get; }
        public ResourceContext Context { get; }

        /// <summary>
        /// Shared instances. Equality is by value, so a newly built Real still equals Real.
        /// </summary>
        public static readonly GmlType Undefined = new GmlType(eGmlType.Undefined);
        public static readonly GmlType String = new GmlType(eGmlType.String);
        public static readonly GmlType Real = new GmlType(eGmlType.Real);
        public static readonly GmlType Bool = new GmlType(eGmlType.Bool);
        public static readonly GmlType Any = new GmlType(eGmlType.Any);
        public static readonly GmlType ArgumentIdentity = new GmlType(eGmlType.ArgumentIdentity);
        /// <summary>
        /// eGmlType.Array converts implicitly to a GmlType here, so this uses the (collection,
        /// elementType) constructor. ArgumentIdentity is declared above this line so that it is
        /// already set when this field is initialised; otherwise the element type would be null.
        /// </summary>
        public static readonly GmlType ArrayArgIdentity = new GmlType(eGmlType.Array, ArgumentIdentity);
        public static readonly GmlType Instance = new GmlType(eGmlType.Id, "Instance");
        public static readonly GmlType DsList = new GmlType(eGmlType.Id, "DsList");
        public static readonly GmlType DsMap = new GmlType(eGmlType.Id, "DsMap");
        public static readonly GmlType DsGrid = new GmlType(eGmlType.Id, "DsGrid");
        public static readonly GmlType ScriptAsset = new GmlType(eGmlType.Asset, "GMScript");
        public static readonly GmlType ObjectAsset = new GmlType(eGmlType.Asset, "GMObject");
        public static readonly GmlType AllConstant = new GmlType(eGmlType.Constant, "All");
        public static readonly GmlType ColorConstant = new GmlType(eGmlType.Constant, "Color");
        public static readonly GmlType ExceptionStruct = new GmlType(eGmlType.Struct, "Exception");

        public GmlType(eGmlType type) : this(type, null, null, null)
        {
        }

        public GmlType(eGmlType type, string specifier) : this(type, specifier, null, null)
        {
        }

        public GmlType(eGmlType type, ResourceContext context) : this(type, null, null, context)
        {
        }

        public GmlType(eGmlType type, string specifier, ResourceContext context) : this(type, specifier, null, context)
        {
        }

        /// <summary>
        /// A collection of the given element type, e.g. Array&lt;Real&gt;.
        /// </summary>
        public GmlType(eGmlType type, GmlType elementType, ResourceContext context) : this(type, null, elementType, context)
        {
        }

        /// <summary>
        /// The collection type given with its element type replaced, e.g. (DsList, Real) is
        /// Id.DsList&lt;Real&gt;.
        /// </summary>
        public GmlType(GmlType collection, GmlType elementType) : this(collection.Type, collection.Specifier, elementType, collection.Context)
        {
        }

        /// <summary>
        /// The element type and context are shared with other, not copied.
        /// </summary>
        public GmlType(GmlType other) : this(other.Type, other.Specifier, other.ElementType, other.Context)
        {
        }

        private GmlType(eGmlType type, string specifier, GmlType elementType, ResourceContext context)
        {
            this.Type = type;
            // An empty specifier becomes null so that it equals an absent one and ToString does
            // not write "Real.".
            this.Specifier = string.IsNullOrEmpty(specifier) ? null : specifier;
            this.ElementType = elementType;
            this.Context = context;
        }

        /// <summary>
        /// This lets methods return eGmlType values directly, as FromString does with eGmlType.Any.
        /// </summary>
        public static implicit operator GmlType(eGmlType type) => new GmlType(type);

        /// <summary>
        /// Two nulls are equal through ReferenceEquals. The ElementType comparison calls this
        /// operator again, so Array&lt;Real&gt; equals Array&lt;Real&gt;. Specifiers ignore case,
        /// so "id.instance" equals Instance.
        /// </summary>
        public static bool operator ==(GmlType a, GmlType b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (a is null || b is null)
                return false;
            return a.Type == b.Type &&
                   string.Equals(a.Specifier, b.Specifier, StringComparison.OrdinalIgnoreCase) &&
                   a.ElementType == b.ElementType;
        }

        public static bool operator !=(GmlType a, GmlType b) => !(a == b);

        public override bool Equals(object obj) => obj is GmlType other && this == other;

        /// <summary>
        /// The specifier is lowercased so that values equal under the case-insensitive == hash
        /// alike. Context is left out, matching ==.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(this.Type, this.Specifier?.ToLowerInvariant(), this.ElementType);

        public override string ToString()
        {
            var name = this.Specifier == null ? this.Type.ToString() : $"{this.Type}.{this.Specifier}";
            // Element types are written recursively, giving for example Id.DsList<Real> or
            // Array<Array<Real>>.
            return this.ElementType == null ? name : $"{name}<{this.ElementType}>";
        }

        /// <summary>
        /// Parses "Real", "Id.Instance", "Array&lt;Real&gt;", "Array[Real]" or "Id.DsList&lt;Real&gt;"
        /// (names ignore case). An unknown base name is taken as a struct of that name. With a
        /// project, a struct specifier naming a constructor or enum of the project gets its context.
        /// </summary>
        public static GmlType FromString(string name, FeatherProject project = null)
        {
            name = name?.Trim();
            // Null or blank text means no annotation and gives Any.
            if (string.IsNullOrEmpty(name))
                return eGmlType.Any;

            GmlType element = null;
            // For "Id.DsList<Real>", open is 9 and close is 14, so the element parses from "Real"
            // and name becomes "Id.DsList". For "Array<Array<Real>>", LastIndexOfAny finds the
            // outer closer, so the inner text is "Array<Real>". Without a closer, the rest after
            // the opener is used. A name that starts with '<' is not split, because open must be
            // greater than 0.
            var open = name.IndexOfAny(new[] { '<', '[' });
            if (open > 0)
            {
                var close = name.LastIndexOfAny(new[] { '>', ']' });
                element = FromString(close > open ? name.Substring(open + 1, close - open - 1) : name.Substring(open + 1), project);
                name = name.Substring(0, open).Trim();
            }

            // The split is at the first dot: "Asset.GMObject" gives base "Asset" and specifier
            // "GMObject".
            var dot = name.IndexOf('.');
            var baseName = dot < 0 ? name : name.Substring(0, dot);
            var specifier = dot < 0 ? null : name.Substring(dot + 1);

            // Enum.TryParse also accepts numeric text such as "3", which the int check rejects. An
            // unrecognised name becomes a struct with the whole name as specifier, so "Foo.Bar"
            // gives Struct with specifier "Foo.Bar".
            if (!Enum.TryParse(baseName, true, out eGmlType type) || int.TryParse(baseName, out _))
            {
                type = eGmlType.Struct;
                specifier = name;
            }

            ResourceContext context = null;
            // Constructor functions are looked up first, then enums, and only for struct types
            // that have a specifier.
            if (project != null && type == eGmlType.Struct && specifier != null)
            {
                if (!project.Contexts.TryGetFunction(specifier, out context))
                {
                    project.Enums.TryGetValue(specifier, out context);
                }
            }

            return new GmlType(type, specifier, element, context);
        }

        public static bool IsCollectionType(GmlType type)
        {
            if (type is null)
                return false;
            // Arrays count as collections whatever their specifier. Ids count only for the three
            // data-structure specifiers, matched without regard to case.
            return type.Type == eGmlType.Array ||
                   (type.Type == eGmlType.Id && (IsSpecifier(type, "DsList") || IsSpecifier(type, "DsMap") || IsSpecifier(type, "DsGrid")));
        }

        /// <summary>
        /// Whether a value of type <paramref name="from"/> may take on type <paramref name="to"/>:
        /// an untyped value takes any type, and a type without specifier or element type takes a
        /// more specific type of the same base.
        /// </summary>
        public static bool IsPromotable(GmlType from, GmlType to)
        {
            if (from is null || to is null)
                return false;
            // An untyped source can become any typed target: Any to Real is true, Any to Undefined
            // is false.
            if (IsUntyped(from))
                return !IsUntyped(to);
            // Equal types are not a promotion, so Id.Instance to Id.Instance gives false.
            if (from.Type != to.Type || from == to)
                return false;
            // A specific source must keep its specifier: Id.Instance to Id.DsList is false, while
            // plain Id to Id.Instance passes.
            if (from.Specifier != null && !string.Equals(from.Specifier, to.Specifier, StringComparison.OrdinalIgnoreCase))
                return false;
            // Recurses on the element types: Array<Any> to Array<Real> is true. If the target has
            // no element type, the recursive call sees null and returns false.
            return from.ElementType == null || IsPromotable(from.ElementType, to.ElementType);
        }

        /// <summary>
        /// A Real used where an index type (Id, Asset, Constant) is expected is taken as that
        /// index type; null when no promotion applies.
        /// </summary>
        public static GmlType GetPromotedIndexType(GmlType from, GmlType to, Expression expression)
        {
            // Only a Real with no context is promoted. For example, Real to Id.Instance returns
            // Id.Instance, and Real to String returns null.
            if (from is null || to is null || from.Type != eGmlType.Real || from.Context != null)
                return null;
            return IsIndexType(to) ? to : null;
        }

        public static bool IsLegallyComparableAtRuntime(TokenType op, GmlType a, GmlType b)
        {
            // Unknown or untyped operands never rule out a comparison.
            if (a is null || b is null || IsUntyped(a) || IsUntyped(b))
                return true;
            if (a.Type == b.Type)
                return true;
            // Different base types can be compared only when both are numeric: Real with
            // Id.Instance is true, String with Real is false.
            return IsNumeric(a) && IsNumeric(b);
        }

        public static GmlType GetTypeForBinaryOperation(TokenType op, GmlType lhs, GmlType rhs)
        {
            switch (op)
            {
                case TokenType.EqualTo:
                case TokenType.NotEqualTo:
                case TokenType.GreaterThan:
                case TokenType.GreaterThanOrEqual:
                case TokenType.LesserThan:
                case TokenType.LesserThanOrEqual:
                case TokenType.ConditionalAnd:
                case TokenType.ConditionalOr:
                case TokenType.ConditionalXor:
                    return Bool;
                case TokenType.NullishCoalesce:
                case TokenType.NullishCoalesceAssign:
                    // The left side wins unless it is null or Undefined, so Undefined ?? Real
                    // gives Real.
                    return lhs is null || lhs.Type == eGmlType.Undefined ? rhs : lhs;
                case TokenType.Add:
                case TokenType.AddAssign:
                    if (lhs?.Type == eGmlType.String && rhs?.Type == eGmlType.String)
                        return String;
                    break;
            }

            // Addition of non-strings and all other operators end up here. Real + Bool gives Real,
            // String + Real gives Any, and an untyped operand gives Any.
            if (lhs is null || rhs is null || IsUntyped(lhs) || IsUntyped(rhs))
                return Any;
            return IsNumeric(lhs) && IsNumeric(rhs) ? Real : Any;
        }

        /// <summary>
        /// GM1010 for an operation the runtime refuses (arithmetic on strings, arrays, structs or
        /// functions, or a string added to a non-string); nothing when either side is untyped.
        /// </summary>
        public static bool TryGetLintMessageForBinaryOperation(TokenType op, GmlType lhs, GmlType rhs, out string lintMessage, out object[] lintMessageArgs)
        {
            lintMessage = null;
            lintMessageArgs = null;
            if (lhs is null || rhs is null || IsUntyped(lhs) || IsUntyped(rhs))
                return false;

            bool refused;
            switch (op)
            {
                case TokenType.Add:
                case TokenType.AddAssign:
                    // String + Real is refused because exactly one side is a string. Real + Array
                    // is refused because neither is a string and they are not both numeric. String
                    // + String passes both tests.
                    refused = (lhs.Type == eGmlType.String) != (rhs.Type == eGmlType.String) ||
                              (lhs.Type != eGmlType.String && !(IsNumeric(lhs) && IsNumeric(rhs)));
                    break;
                case TokenType.Subtract:
                case TokenType.SubAssign:
                case TokenType.Multiply:
                case TokenType.MulAssign:
                case TokenType.Divide:
                case TokenType.DivAssign:
                case TokenType.Modulo:
                case TokenType.ModAssign:
                case TokenType.BitLeftShift:
                case TokenType.BitLeftShiftAssign:
                case TokenType.BitRightShift:
                case TokenType.BitRightShiftAssign:
                case TokenType.BitAnd:
                case TokenType.BitAndAssign:
                case TokenType.BitOr:
                case TokenType.BitOrAssign:
                case TokenType.BitXor:
                case TokenType.BitXorAssign:
                    refused = !(IsNumeric(lhs) && IsNumeric(rhs));
                    break;
                case TokenType.GreaterThan:
                case TokenType.GreaterThanOrEqual:
                case TokenType.LesserThan:
                case TokenType.LesserThanOrEqual:
                    // Ordering comparisons accept two numerics or two strings, so String < Real is
                    // refused.
                    refused = !(IsNumeric(lhs) && IsNumeric(rhs)) && !(lhs.Type == eGmlType.String && rhs.Type == eGmlType.String);
                    break;
                default:
                    // Equality and logical operators, and any operator not listed, are never
                    // reported.
                    refused = false;
                    break;
            }

            if (!refused)
                return false;

            lintMessage = "GM1010";
            // The arguments are ordered left type, right type, operator, for the message text.
            lintMessageArgs = new object[] { lhs, rhs, op };
            return true;
        }

        /// <summary>
        /// GM1011 for a value used as a condition whose type is not a number or bool.
        /// </summary>
        public static bool TryGetLintMessageForImplicitBoolCast(GmlType type, out string lintMessage, out object[] lintMessageArgs)
        {
            lintMessage = null;
            lintMessageArgs = null;
            // Untyped, numeric (Real, Bool, Id, Asset, Constant) and Pointer values are accepted
            // as conditions. A String condition gives GM1011 with the arguments (String, Bool).
            if (type is null || IsUntyped(type) || IsNumeric(type) || type.Type == eGmlType.Pointer)
                return false;

            lintMessage = "GM1011";
            lintMessageArgs = new object[] { type, Bool };
            return true;
        }

        private static bool IsSpecifier(GmlType type, string specifier)
        {
            return string.Equals(type.Specifier, specifier, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsUntyped(GmlType type)
        {
            // Unset is treated like Any, so checks that depend on typing skip it.
            return type.Type is eGmlType.Undefined or eGmlType.ArgumentIdentity or eGmlType.Any or eGmlType.Unset;
        }

        private static bool IsIndexType(GmlType type)
        {
            return type.Type is eGmlType.Id or eGmlType.Asset or eGmlType.Constant;
        }

        private static bool IsNumeric(GmlType type)
        {
            // Bool and every index type count as numeric, which is why Id.Instance + Real passes
            // the arithmetic checks.
            return type.Type is eGmlType.Real or eGmlType.Bool || IsIndexType(type);
        }
    }
}
