/*
 * Describes how an object is tagged with a specification ID, using three immutable F#-style types.
 * TagRepresentation is a three-case union: string, int, or enum, where the enum case carries a
 * name. TypeTagInformation is a record holding a host class, a property name, a representation and
 * an optional fixed value. TypeTagStatus says whether a type has no tag or a tag with its
 * information. Each type gives structural equality, ordering and hashing. TypeTagStatus delegates
 * to TypeTagInformation, which in turn delegates to TagRepresentation, so all three agree on what
 * counts as equal. Payload-free cases are shared singletons; cases with data come from NewXxx
 * factories.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.FSharp.Core;
#nullable enable

/// <summary>A class shared by all type tag specs</summary>
[CompilationMapping(SourceConstructFlags.Module)]
public static class TypeTag
{
    /// <summary>The representation of a tag</summary>
    [CompilationMapping(SourceConstructFlags.SumType)]
    [Serializable]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public abstract class TagRepresentation:
                        IEquatable<TagRepresentation>, System.Collections.IStructuralEquatable,
                          IComparable<TagRepresentation>, IComparable, System.Collections.IStructuralComparable
    {
        /// <summary>The '_unique_TagAsString' static that corresponds to the F# union case 'TagAsString'</summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly TagRepresentation _unique_TagAsString = new _TagAsString();
        /// <summary>The '_unique_TagAsInt' static that corresponds to the F# union case 'TagAsInt'</summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly TagRepresentation _unique_TagAsInt = new _TagAsInt();
        #nullable disable
        /// <summary>
        /// The constructor is internal, so only the nested case classes can derive from
        /// TagRepresentation. That keeps the set of cases closed, which Tag and every comparison
        /// below rely on. The DynamicDependency attribute asks the trimmer to keep this type's
        /// fields, nested types and properties, so reflection-based %A printing still finds them.
        /// </summary>
        [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields |
                                    DynamicallyAccessedMemberTypes.PublicNestedTypes | DynamicallyAccessedMemberTypes.NonPublicNestedTypes |
                                    DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TagRepresentation))]
        [DebuggerNonUserCode]
        internal TagRepresentation() { }
        /// <summary>Gets the 'TagAsString' case</summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public static TagRepresentation TagAsString
        {
            // Always returns the same shared instance, so every TagAsString value is
            // reference-equal to every other. The mapping marks it as union case 0.
            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            get { return _unique_TagAsString; }
        }

        /// <summary>Tests if this is a 'TagAsString' </summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsTagAsString
        {
            // Tests the runtime subclass rather than Tag, so it holds only for the singleton case
            // class.
            [DebuggerNonUserCode]
            get { return this is TagRepresentation._TagAsString; }
        }

        /// <summary>Gets the 'TagAsInt' case</summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public static TagRepresentation TagAsInt
        {
            // Returns the shared TagAsInt singleton, which is union case 1. Like TagAsString, it
            // carries no data, so one instance serves all uses.
            [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
            get { return _unique_TagAsInt; }
        }

        /// <summary>Tests if this is a 'TagAsInt' </summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsTagAsInt
        {
            // True only when the runtime type is the private TagAsInt case class.
            [DebuggerNonUserCode]
            get { return this is TagRepresentation._TagAsInt; }
        }

        /// <summary>Create a 'TagAsEnum' </summary>
        /// <param name="item">The input object.</param>
        [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
        public static TagRepresentation NewTagAsEnum(string item)
        {
            // Allocates a new TagAsEnum each call, unlike the two singleton cases. Two calls with
            // the same name give distinct objects that still compare equal structurally. A null
            // item is stored as given.
            return new TagRepresentation.TagAsEnum(item);
        }

        /// <summary>Tests if this is a 'TagAsEnum' </summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsTagAsEnum
        {
            // True for any TagAsEnum instance, whatever its item string.
            [DebuggerNonUserCode]
            get { return this is TagRepresentation.TagAsEnum; }
        }

        /// <summary>Report the tag for the union value</summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public int Tag
        {
            // Maps the runtime case class to its case index, matching the UnionCase numbers on the
            // factories. The comparison and hashing methods use this index to order and tell apart
            // cases.
            [DebuggerNonUserCode]
            get
            {
                // Checked first because only this case carries data. Example:
                // NewTagAsEnum("x").Tag is 2.
                if (this is TagRepresentation.TagAsEnum) { return 2; }
                if (this is TagRepresentation._TagAsInt) { return 1; }
                // Falls through for the remaining case, _TagAsString, which is index 0.
                return 0;
            }
        }

        /// <summary>
        /// Feeds the DebuggerDisplay attribute on this class and its cases, rendering the value
        /// with F# structured %A formatting instead of the type name.
        /// </summary>
        [SpecialName]
        [DebuggerNonUserCode]
        internal object __DebugDisplay() { return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<TagRepresentation, string>, Unit, string, string, string>("%+0.8A"))
                                                                          .Invoke(this); }

        /// <summary>Prints to a string using the structured format.</summary>
        public override string ToString() { return ExtraTopLevelOperators.PrintFormatToString
                                                             (new PrintfFormat<FSharpFunc<TagRepresentation,string>, Unit, string, string, TagRepresentation>
                                                              ("%+A")).Invoke(this); }

        /// <summary>Compares this value with another using F# structural comparison.</summary>
        public int CompareTo(TagRepresentation obj) {
            // Orders values first by case index, then by payload. Sort order is therefore every
            // TagAsString, then every TagAsInt, then every TagAsEnum by name.
            if (this is not null) {
                // A non-null value sorts after null, and two nulls compare equal.
                if (obj is not null) {
                    var thisTag = this.Tag;
                    var objTag = obj.Tag;
                    // Equal tags mean both sides are the same case, so the cast on the next lines
                    // cannot fail.
                    if (thisTag == objTag) {
                        if (this is TagRepresentation.TagAsEnum thisEnum) {
                            // Enum names compare ordinally, by UTF-16 code units, with no culture
                            // rules; a null item sorts before any non-null one. Example: "B" sorts
                            // before "a" because 'B' is 66 and 'a' is 97.
                            return string.CompareOrdinal(thisEnum.item, ((TagRepresentation.TagAsEnum)obj).item);
                        }
                        // Payload-free cases with equal tags are the same singleton, so they are
                        // equal.
                        return 0;
                    }
                    // Tags lie in 0..2, so the difference is between -2 and 2 and cannot overflow.
                    // Example: TagAsString against TagAsEnum gives 0 - 2 = -2.
                    return thisTag - objTag;
                }
                else { return 1; }
            }
            else {
                // Reached only when this is null, which puts null before every value.
                if (obj is not null) { return -1; }
                else { return 0; }
            }
        }

        /// <summary>Compares this value with another using F# structural comparison.</summary>
        public int CompareTo(object obj) {
            // The cast throws InvalidCastException for an object of any other type. A null
            // argument passes through and sorts before this.
            return CompareTo((TagRepresentation)obj);
        }
        /// <summary>Compares this value with another using F# structural comparison.</summary>
        public int CompareTo(object obj, System.Collections.IComparer comp) {
            // Casts once up front, so a foreign type fails here before any comparison starts.
            TagRepresentation other = (TagRepresentation)obj;
            if (this is not null) {
                if ((TagRepresentation)obj is not null) {
                    var thisTag = this.Tag;
                    var objTag = other.Tag;
                    if (thisTag == objTag) {
                        if (this is TagRepresentation.TagAsEnum thisEnum) {
                            // The supplied comparer is not used for the string payload; names are
                            // always compared ordinally, the same as the typed overload.
                            return string.CompareOrdinal(thisEnum.item, ((TagRepresentation.TagAsEnum)other).item);
                        }
                        return 0;
                    }
                    // Same tag-difference ordering as the typed CompareTo, so both overloads agree
                    // on every pair.
                    return thisTag - objTag;
                }
                else { return 1; }
            }
            else {
                if ((TagRepresentation)obj is not null) { return -1; }
                else { return 0; }
            }
        }

        /// <summary>Computes a structural hash code for this value.</summary>
        public int GetHashCode(System.Collections.IEqualityComparer comp) {
            // Produces equal hashes for values that Equals treats as equal, which dictionaries and
            // hash sets require.
            if (this is not null) {
                var hashRes =0;
                if(this is TagRepresentation.TagAsEnum thisEnum){
                    // The case index is mixed into the hash so an enum case can be told apart from
                    // the payload-free cases.
                    hashRes = 2;
                    // Mixes the item's hash with the tag. With hashRes = 2, (2 << 6) + (2 >> 2) is
                    // 128 + 0 = 128. The result is -1640531527 + itemHash + 128, and a null item
                    // counts as 0.
                    return -1640531527 + (((thisEnum.item == null ? 0 : thisEnum.item.GetHashCode()) + ((hashRes << 6) + (hashRes >> 2))));
                }
                // Payload-free cases hash to their case index: TagAsInt to 1 and TagAsString to 0.
                if (this is TagRepresentation._TagAsInt) return 1;
                return 0;
            } else { return 0; }
        }

        /// <summary>Computes a structural hash code for this value.</summary>
        public sealed override int GetHashCode() { return GetHashCode(LanguagePrimitives.GenericEqualityComparer); }

        /// <summary>Implements the '=' operator for this type using F# structural comparison.</summary>
        public bool Equals(object obj, System.Collections.IEqualityComparer comp) {
            // A wrong-typed argument returns false here rather than throwing, unlike
            // CompareTo(object).
            if (this is not null) {
                if (obj is TagRepresentation other) {
                    // Differing tags mean differing cases, so the answer is false without checking
                    // any payload.
                    if (this.Tag == other.Tag) {
                        if (this is TagRepresentation.TagAsEnum thisEnum) {
                            // string.Equals is ordinal and case-sensitive; two null items count as
                            // equal. The comparer argument is not consulted for the string.
                            return string.Equals(thisEnum.item, ((TagRepresentation.TagAsEnum)other).item);
                        }
                        // Same non-enum tag means the same singleton case, so the values are
                        // equal.
                        return true;
                    } else return false;
                } else return false;
            } else { return (!(obj is not null)); }
        }

        /// <summary>Implements the '=' operator for this type using F# structural comparison.</summary>
        public bool Equals(TagRepresentation obj) {
            // Same logic as the comparer overload, but null for obj returns false; only null
            // compared with null would be true.
            if (this is not null) {
                if (obj is not null) {
                    if (this.Tag == obj.Tag) {
                        if (this is TagRepresentation.TagAsEnum thisEnum) {
                            return string.Equals(thisEnum.item, ((TagRepresentation.TagAsEnum)obj).item);
                        }
                        return true;
                    } else return false;
                } else return false;
            } else { return (!(obj is not null)); }
        }
        /// <summary>Implements the '=' operator for this type using F# structural comparison.</summary>
        public sealed override bool Equals(object obj) {
            // The `as` cast turns a foreign type into null, so the call returns false instead of
            // throwing.
            return Equals(obj as TagRepresentation);
        }

        /// <summary>The representation of a tag</summary>
        [SpecialName]
        [DebuggerTypeProxy(typeof(TagAsStringDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [Serializable]
            internal class _TagAsString: TagRepresentation{
                /// <summary>
                /// Keeps the base type's members for reflection when this case class is trimmed.
                /// The class holds no data; its only instance is the shared static.
                /// </summary>
                [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields |
                                           DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TagRepresentation))]
                [DebuggerNonUserCode]
                internal _TagAsString(): base() { }
            }
        /// <summary>The representation of a tag</summary>
        [SpecialName]
        [DebuggerTypeProxy(typeof(TagAsIntDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [Serializable]
            internal class _TagAsInt: TagRepresentation{
                /// <summary>
                /// Constructor for the TagAsInt singleton, called once by the static initializer.
                /// </summary>
                [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields |
                                           DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TagRepresentation))]
                [DebuggerNonUserCode]
                internal _TagAsInt(): base() { }
            }
        /// <summary>The representation of a tag</summary>
        [SpecialName]
        [DebuggerTypeProxy(typeof(TagAsEnumDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [Serializable]
            public class TagAsEnum: TagRepresentation{
                /// <summary>The pickled data for field 'TagAsEnum'</summary>
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly string item;
                /// <summary>
                /// Internal constructor, so outside code must create enum tags through
                /// NewTagAsEnum.
                /// </summary>
                [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields |
                                           DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TagRepresentation))]
                [DebuggerNonUserCode]
                internal TagAsEnum(string item): base() { this.item = item; }
                /// <summary>
                /// Marks Item as field 0 of union case 2, which lets F# reflection and %A printing
                /// see the payload.
                /// </summary>
                [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
                [DebuggerNonUserCode]
                public  string Item{
                    // Read-only accessor over the readonly item field; the name cannot change
                    // after construction.
                    [DebuggerNonUserCode]
                    get { return item; }}}
        /// <summary>
        /// Debugger proxy for the TagAsString case. It holds the instance but exposes no
        /// properties, since the case has no data.
        /// </summary>
        [SpecialName]
        internal class TagAsStringDebugView {
            /// <summary>
            /// The wrapped case instance, hidden from the debugger so the proxy shows nothing
            /// extra.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal TagRepresentation._TagAsString _obj;
            /// <summary>
            /// The debugger calls this constructor with the value being inspected.
            /// </summary>
            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields |
                                       DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TagRepresentation))]
            [DebuggerNonUserCode]
            public TagAsStringDebugView(TagRepresentation._TagAsString obj) { this._obj = obj; }
        }
        /// <summary>
        /// Debugger proxy for the TagAsInt case. Like the string proxy, it has no data to show.
        /// </summary>
        [SpecialName]
        internal class TagAsIntDebugView {
            /// <summary>
            /// The wrapped case instance, kept hidden from debugger views.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal TagRepresentation._TagAsInt _obj;
            /// <summary>
            /// The debugger calls this with the TagAsInt singleton being shown.
            /// </summary>
            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields |
                                       DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TagRepresentation))]
            [DebuggerNonUserCode]
            public TagAsIntDebugView(TagRepresentation._TagAsInt obj) { this._obj = obj; }
        }
        /// <summary>
        /// Debugger proxy for TagAsEnum, which shows only the Item name instead of the raw fields.
        /// </summary>
        [SpecialName]
        internal class TagAsEnumDebugView {
            /// <summary>
            /// The wrapped enum case, hidden so only Item appears in the debugger.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal TagRepresentation.TagAsEnum _obj;
            /// <summary>
            /// The debugger calls this with the TagAsEnum instance under inspection.
            /// </summary>
            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields |
                                       DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TagRepresentation))]
            [DebuggerNonUserCode]
            public TagAsEnumDebugView(TagRepresentation.TagAsEnum obj) { this._obj = obj; }
            /// <summary>
            /// Mirrors the case's field mapping, so the proxy's Item lines up with union case 2,
            /// field 0.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
            [DebuggerNonUserCode]
            public  string Item{
                // Reads the item field straight from the wrapped instance.
                [DebuggerNonUserCode]
                get { return this._obj.item; }}}}

    /// <summary>A concrete expression of the information that will allow us to tag an object with its specification ID</summary>
    [CompilationMapping(SourceConstructFlags.RecordType)]
    [Serializable]
    public sealed class TypeTagInformation:
                         IEquatable<TypeTagInformation>, System.Collections.IStructuralEquatable,
                          IComparable<TypeTagInformation>, IComparable, System.Collections.IStructuralComparable
    {
        /// <summary>The class that we need to use to set the tag of any object (e.g. GadgetOID or CBTProcessType)</summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal YYTypeModule.YYType tagHostClass;
        /// <summary>The name of the property required to set (e.g. OID or ProcessType)</summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string tagPropertyName;
        /// <summary>Whether it uses an integer or a string representation</summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal TagRepresentation tagRepresentation;
        /// <summary>An option value to say what the fixed value to set for this specification is</summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpOption<string> tagPropertyValue;    // Option.Some to fix the value, Option.None to supply it along with the object to the serialiser
        /// <summary>The class that we need to use to set the tag of any object (e.g. GadgetOID or CBTProcessType)</summary>
        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public YYTypeModule.YYType TagHostClass
        {
            // Exposes the host class as stored by the constructor.
            [DebuggerNonUserCode]
            get { return this.tagHostClass; }
        }

        /// <summary>The name of the property required to set (e.g. OID or ProcessType)</summary>
        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public string TagPropertyName
        {
            // Returns the property name exactly as given, which may be null.
            [DebuggerNonUserCode]
            get { return this.tagPropertyName; }
        }

        /// <summary>Whether it uses an integer or a string representation</summary>
        [CompilationMapping(SourceConstructFlags.Field, 2)]
        public TagRepresentation TagRepresentation
        {
            // Returns the stored representation, which CompareTo, Equals and GetHashCode all call
            // into.
            [DebuggerNonUserCode]
            get { return this.tagRepresentation; }
        }

        /// <summary>An option value to say what the fixed value to set for this specification is</summary>
        [CompilationMapping(SourceConstructFlags.Field, 3)]
        public Microsoft.FSharp.Core.FSharpOption<string> TagPropertyValue
        {
            // None means the value is supplied with the object at serialisation time; Some holds
            // the fixed value.
            [DebuggerNonUserCode]
            get { return this.tagPropertyValue; }
        }

        /// <summary>
        /// Stores each argument as given; the CompilationMapping field indices 0 to 3 on the
        /// properties follow this parameter order.
        /// </summary>
        [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields |
                                   DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TypeTagInformation))]
        public TypeTagInformation(YYTypeModule.YYType tagHostClass, string tagPropertyName, TagRepresentation tagRepresentation, FSharpOption<string> tagPropertyValue)
        {
            // All four fields are filled here and nowhere else in this type.
            this.tagHostClass = tagHostClass;
            this.tagPropertyName = tagPropertyName;
            this.tagRepresentation = tagRepresentation;
            this.tagPropertyValue = tagPropertyValue;
        }

        /// <summary>Prints to a string using the structured format.</summary>
        public override string ToString() { return ExtraTopLevelOperators.PrintFormatToString
                                                             (new PrintfFormat<FSharpFunc<TypeTagInformation,string>, Unit, string, string, TypeTagInformation>
                                                              ("%+A")).Invoke(this); }

        /// <summary>Compares this value with another using F# structural comparison.</summary>
        public int CompareTo(TypeTagInformation obj) {
            // Compares field by field in declaration order and returns at the first nonzero
            // result. The sort key is therefore host class, then property name, then
            // representation, then fixed value.
            if (this is not null) {
                if (obj is not null) {
                    // Host classes are compared with F# generic comparison using the default
                    // generic comparer.
                    int c = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<YYTypeModule.YYType>(LanguagePrimitives.GenericComparer, this.tagHostClass, obj.tagHostClass);
                    if (c != 0) { return c; }
                    else {
                        // Property names compare ordinally; a null name sorts before any non-null
                        // one.
                        c = string.CompareOrdinal(this.tagPropertyName, obj.tagPropertyName);
                        if (c != 0) { return c; }
                        // Calls the representation's structural CompareTo, so its case order is
                        // string < int < enum, with enum names ordinal.
                        c = this.tagRepresentation.CompareTo((object)obj.tagRepresentation, LanguagePrimitives.GenericComparer);
                        if (c != 0) { return c; }
                        // Under F# generic comparison None sorts before Some, and two Some values
                        // compare their strings.
                        return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<FSharpOption<string>>(LanguagePrimitives.GenericComparer, this.tagPropertyValue, obj.tagPropertyValue);
                    }
                } else { return 1; }
            }  else {
                // Null sorts before any instance; two nulls are equal.
                if (obj is not null) { return -1; }
                else { return 0; }
            }
        }

        /// <summary>Compares this value with another using F# structural comparison.</summary>
        public int CompareTo(object obj) {
            // The cast throws InvalidCastException for a foreign type; null passes through.
            return CompareTo((TypeTagInformation)obj);
        }
        /// <summary>Compares this value with another using F# structural comparison.</summary>
        public int CompareTo(object obj, System.Collections.IComparer comp) {
            // Same order as the typed overload, but the caller's comparer is passed down to the
            // host class, the representation and the option value.
            TypeTagInformation other = (TypeTagInformation)obj;
            if (this is not null) {
                if ((TypeTagInformation)obj is not null) {
                    int c = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<YYTypeModule.YYType>(comp, this.tagHostClass, other.tagHostClass);
                    if (c != 0) { return c; }
                    else {
                        // Property names ignore the supplied comparer and are always ordinal.
                        c = string.CompareOrdinal(this.tagPropertyName, other.tagPropertyName);
                        if (c != 0) { return c; }
                        // Passes comp to the representation, which still compares enum names
                        // ordinally.
                        c = this.tagRepresentation.CompareTo((object)(other.tagRepresentation), comp);
                        if (c != 0) { return c; }
                        // Last tie-breaker: the fixed value, compared with the supplied comparer.
                        return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<FSharpOption<string>>(comp, this.tagPropertyValue, other.tagPropertyValue);
                    }
                } else { return 1; }
            }   else {
                // Mirrors the null ordering of the typed overload.
                if ((TypeTagInformation)obj is not null) { return -1; }
                else { return 0; }
            }
        }

        /// <summary>Computes a structural hash code for this value.</summary>
        public int GetHashCode(System.Collections.IEqualityComparer comp) {
            // Folds the four field hashes into one value, starting from 0. The fold runs in
            // reverse declaration order: value, representation, name, host class.
            if (this is not null) {
                var hashRes = 0;
                // First step: with hashRes = 0 the shift term is 0, so the result is -1640531527 +
                // hash(tagPropertyValue). Integer overflow wraps in C#'s default unchecked
                // context.
                hashRes = -1640531527 + ((LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpOption<string>>(comp, this.tagPropertyValue) + ((hashRes << 6) + (hashRes >> 2))));
                // Each step adds the next field's hash to (hashRes << 6) + (hashRes >> 2), so
                // earlier fields affect every later step.
                hashRes = -1640531527 + ((this.tagRepresentation.GetHashCode(comp) + ((hashRes << 6) + (hashRes >> 2))));
                // A null property name contributes 0, matching string.Equals treating two nulls as
                // equal.
                hashRes = -1640531527 + (((this.tagPropertyName == null ? 0 : this.tagPropertyName.GetHashCode()) + ((hashRes << 6) + (hashRes >> 2))));
                // The host class is mixed in last through F# generic hashing with the supplied
                // comparer.
                hashRes = -1640531527 + ((LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<YYTypeModule.YYType>(comp, this.tagHostClass) + ((hashRes << 6) + (hashRes >> 2))));
                return hashRes;
            } else { return 0; }
        }

        /// <summary>Computes a structural hash code for this value.</summary>
        public sealed override int GetHashCode() { return GetHashCode(LanguagePrimitives.GenericEqualityComparer); }

        /// <summary>Implements the '=' operator for this type using F# structural comparison.</summary>
        public bool Equals(object obj, System.Collections.IEqualityComparer comp) {
            // Checks fields in the same order as comparison and stops at the first mismatch; a
            // foreign type returns false.
            if (this is not null) {
                if (obj is TypeTagInformation other) {
                    // Host classes are tested with F# generic equality under the supplied
                    // comparer.
                    if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<YYTypeModule.YYType>(comp, this.tagHostClass, other.tagHostClass)) {
                        if (string.Equals(this.tagPropertyName, other.tagPropertyName)) {
                            // Representation equality uses its comparer overload; only if it
                            // matches is the option value compared, under the same comparer.
                            if (this.tagRepresentation.Equals((object)(other.tagRepresentation), comp)) { return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpOption<string>>(comp, this.tagPropertyValue, other.tagPropertyValue); }
                        return false;
                        } else return false;
                    } else return false;
                } else return false;
            } else { return (!(obj is not null)); }
        }

        /// <summary>Implements the '=' operator for this type using F# structural comparison.</summary>
        public bool Equals(TypeTagInformation obj) {
            // The typed overload uses F# equivalence-relation equality, the semantics behind
            // Equals, instead of a caller-supplied comparer.
            if (this is not null) {
                if (obj is not null) {
                    // Compares host classes with F#'s equivalence-relation generic equality.
                    if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<YYTypeModule.YYType>(this.tagHostClass, obj.tagHostClass)) {
                        if (string.Equals(this.tagPropertyName, obj.tagPropertyName)) {
                            // Calls the typed representation Equals, then compares the option
                            // values; None equals only None.
                            if (this.tagRepresentation.Equals(obj.tagRepresentation)) { return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpOption<string>>(this.tagPropertyValue, obj.tagPropertyValue); }
                            return false;
                        } else return false;
                    } else return false;
                } else return false;
            } else { return (!(obj is not null)); }
        }
        /// <summary>Implements the '=' operator for this type using F# structural comparison.</summary>
        public sealed override bool Equals(object obj) {
            // The `as` cast maps foreign types to null, giving false rather than an exception.
            return Equals(obj as TypeTagInformation);
        }
    }
    /// <summary>The overall status for a type's tag information</summary>
    [CompilationMapping(SourceConstructFlags.SumType)]
    [Serializable]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    public abstract class TypeTagStatus:
                        IEquatable<TypeTagStatus>, System.Collections.IStructuralEquatable,
                          IComparable<TypeTagStatus>, IComparable, System.Collections.IStructuralComparable
    {
        /// <summary>The '_unique_HasNoTypeTag' static that corresponds to the F# union case 'HasNoTypeTag'</summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly TypeTagStatus _unique_HasNoTypeTag = new _HasNoTypeTag();
        #nullable disable
        /// <summary>
        /// The internal constructor limits subclasses to the two nested cases, so Tag needs only
        /// the values 0 and 1.
        /// </summary>
        [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields |
                                    DynamicallyAccessedMemberTypes.PublicNestedTypes | DynamicallyAccessedMemberTypes.NonPublicNestedTypes |
                                    DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TypeTagStatus))]
        [DebuggerNonUserCode]
        internal TypeTagStatus() { }
        /// <summary>Gets the 'HasNoTypeTag' case</summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public static TypeTagStatus HasNoTypeTag
        {
            // Returns the shared HasNoTypeTag singleton, which is union case 0.
            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            get { return _unique_HasNoTypeTag; }
        }

        /// <summary>Tests if this is a 'HasNoTypeTag' </summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsHasNoTypeTag
        {
            // Tests for the singleton's private case class.
            [DebuggerNonUserCode]
            get { return this is TypeTagStatus._HasNoTypeTag; }
        }

        /// <summary>Create a 'HasTypeTag' </summary>
        /// <param name="item">The input object.</param>
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        public static TypeTagStatus NewHasTypeTag(TypeTagInformation item)
        {
            // Wraps the given information in a new HasTypeTag, union case 1; a null item is stored
            // as given.
            return new TypeTagStatus.HasTypeTag(item);
        }

        /// <summary>Tests if this is a 'HasTypeTag' </summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsHasTypeTag
        {
            // True for every HasTypeTag, whatever information it carries.
            [DebuggerNonUserCode]
            get { return this is TypeTagStatus.HasTypeTag; }
        }

        /// <summary>Report the tag for the union value</summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public int Tag
        {
            // Gives the case index used by CompareTo to order the cases.
            [DebuggerNonUserCode]
            get
            {
                // Only the case with data returns 1; HasNoTypeTag falls through to 0.
                if (this is TypeTagStatus.HasTypeTag) { return 1; }
                return 0;
            }
        }

        /// <summary>
        /// Used by DebuggerDisplay to show the value in F# structured format.
        /// </summary>
        [SpecialName]
        [DebuggerNonUserCode]
        internal object __DebugDisplay() { return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<TypeTagStatus, string>, Unit, string, string, string>("%+0.8A"))
                                                                          .Invoke(this); }

        /// <summary>Prints to a string using the structured format.</summary>
        public override string ToString() { return ExtraTopLevelOperators.PrintFormatToString
                                                             (new PrintfFormat<FSharpFunc<TypeTagStatus,string>, Unit, string, string, TypeTagStatus>
                                                              ("%+A")).Invoke(this); }

        /// <summary>Compares this value with another using F# structural comparison.</summary>
        public int CompareTo(TypeTagStatus obj) {
            // Orders by case index, then by the wrapped TypeTagInformation.
            if (this is not null) {
                if (obj is not null) {
                    var thisTag = this.Tag;
                    var objTag = obj.Tag;
                    if (thisTag == objTag) {
                        if (this is TypeTagStatus.HasTypeTag thisHasTag) {
                            // Same tag means both are HasTypeTag, so the cast holds. Comparison
                            // then goes to TypeTagInformation.CompareTo(object, IComparer) with
                            // the default generic comparer.
                            return thisHasTag.item.CompareTo((object)((TypeTagStatus.HasTypeTag)obj).item, LanguagePrimitives.GenericComparer);
                        }
                        // Both values are HasNoTypeTag, so they are equal.
                        return 0;
                    }
                    // Example: HasNoTypeTag against HasTypeTag gives 0 - 1 = -1, so values without
                    // a tag sort first.
                    return thisTag - objTag;
                }
                else { return 1; }
            }
            else {
                // Null sorts before everything; two nulls compare equal.
                if (obj is not null) { return -1; }
                else { return 0; }
            }
        }

        /// <summary>Compares this value with another using F# structural comparison.</summary>
        public int CompareTo(object obj) {
            // A foreign type throws InvalidCastException from the cast.
            return CompareTo((TypeTagStatus)obj);
        }
        /// <summary>Compares this value with another using F# structural comparison.</summary>
        public int CompareTo(object obj, System.Collections.IComparer comp) {
            // Same ordering as the typed overload, but it forwards the caller's comparer into
            // TypeTagInformation.
            TypeTagStatus other = (TypeTagStatus)obj;
            if (this is not null) {
                if ((TypeTagStatus)obj is not null) {
                    var thisTag = this.Tag;
                    var objTag = other.Tag;
                    if (thisTag == objTag) {
                        if (this is TypeTagStatus.HasTypeTag thisHasTag) {
                            // The supplied comparer reaches the record's host class,
                            // representation and option value comparisons.
                            return thisHasTag.item.CompareTo((object)((TypeTagStatus.HasTypeTag)other).item, comp);
                        }
                        return 0;
                    }
                    // The tag difference stays within -1..1.
                    return thisTag - objTag;
                }
                else { return 1; }
            }
            else {
                if ((TypeTagStatus)obj is not null) { return -1; }
                else { return 0; }
            }
        }

        /// <summary>Computes a structural hash code for this value.</summary>
        public int GetHashCode(System.Collections.IEqualityComparer comp) {
            // HasNoTypeTag hashes to 0. HasTypeTag mixes its record's hash with the case index.
            if (this is not null) {
                var hashRes =0;
                if(this is TypeTagStatus.HasTypeTag thisHasTag){
                    hashRes = 1;
                    // With hashRes = 1, (1 << 6) + (1 >> 2) is 64 + 0 = 64. The result is
                    // -1640531527 + itemHash + 64.
                    return -1640531527 + ((thisHasTag.item.GetHashCode(comp) + ((hashRes << 6) + (hashRes >> 2))));
                }
                // The payload-free case always hashes to 0.
                return 0;
            } else { return 0; }
        }

        /// <summary>Computes a structural hash code for this value.</summary>
        public sealed override int GetHashCode() { return GetHashCode(LanguagePrimitives.GenericEqualityComparer); }

        /// <summary>Implements the '=' operator for this type using F# structural comparison.</summary>
        public bool Equals(object obj, System.Collections.IEqualityComparer comp) {
            // Matches on case directly rather than comparing Tag values. A foreign type returns
            // false.
            if (this is not null) {
                if (obj is TypeTagStatus other) {
                    if (this is TypeTagStatus.HasTypeTag thisHasTag) {
                        // Both sides are HasTypeTag, so the records are compared structurally
                        // under the supplied comparer.
                        if (other is TypeTagStatus.HasTypeTag otherHasTag) { return thisHasTag.item.Equals((object)otherHasTag.item, comp); }
                        return false;
                    } else {
                        // Both sides are HasNoTypeTag here, so they are equal.
                        if (other is TypeTagStatus.HasTypeTag) { return false; }
                        else return true;
                    }
                } else return false;
            } else { return (!(obj is not null)); }
        }

        /// <summary>Implements the '=' operator for this type using F# structural comparison.</summary>
        public bool Equals(TypeTagStatus obj) {
            // Typed overload with the same case matching. Records are compared with their typed
            // Equals, using equivalence-relation semantics.
            if (this is not null) {
                if (obj is not null) {
                    if (this is TypeTagStatus.HasTypeTag thisHasTag) {
                        // Delegates to TypeTagInformation.Equals(TypeTagInformation) on the two
                        // wrapped records.
                        if (obj is TypeTagStatus.HasTypeTag otherHasTag) { return thisHasTag.item.Equals(otherHasTag.item); }
                        return false;
                    } else {
                        // A HasNoTypeTag never equals a HasTypeTag.
                        if (obj is TypeTagStatus.HasTypeTag) { return false; }
                        else return true;
                    }
                } else return false;
            } else { return (!(obj is not null)); }
        }
        /// <summary>Implements the '=' operator for this type using F# structural comparison.</summary>
        public sealed override bool Equals(object obj) {
            // Foreign types become null through `as`, and the result is false.
            return Equals(obj as TypeTagStatus);
        }

        /// <summary>The overall status for a type's tag information</summary>
        [SpecialName]
        [DebuggerTypeProxy(typeof(HasNoTypeTagDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [Serializable]
            internal class _HasNoTypeTag: TypeTagStatus{
                /// <summary>
                /// Constructor for the HasNoTypeTag singleton, called once when the static field is
                /// initialized.
                /// </summary>
                [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields |
                                           DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TypeTagStatus))]
                [DebuggerNonUserCode]
                internal _HasNoTypeTag(): base() { }
            }
        /// <summary>The overall status for a type's tag information</summary>
        [SpecialName]
        [DebuggerTypeProxy(typeof(HasTypeTagDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [Serializable]
            public class HasTypeTag: TypeTagStatus{
                /// <summary>The pickled data for field 'HasTypeTag'</summary>
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly TypeTagInformation item;
                /// <summary>
                /// Internal, so HasTypeTag values are created only through NewHasTypeTag.
                /// </summary>
                [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields |
                                           DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TypeTagStatus))]
                [DebuggerNonUserCode]
                internal HasTypeTag(TypeTagInformation item): base() { this.item = item; }
                /// <summary>
                /// Marks Item as field 0 of union case 1 for F# reflection and printing.
                /// </summary>
                [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                [DebuggerNonUserCode]
                public TypeTagInformation Item{
                    // Returns the wrapped record; the field is readonly, so it cannot be swapped
                    // after construction.
                    [DebuggerNonUserCode]
                    get { return item; }}}
        /// <summary>
        /// Debugger proxy for HasNoTypeTag, with nothing to show beyond the instance itself.
        /// </summary>
        [SpecialName]
        internal class HasNoTypeTagDebugView {
            /// <summary>
            /// The wrapped instance, hidden from the debugger.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal TypeTagStatus._HasNoTypeTag _obj;
            /// <summary>
            /// The debugger calls this with the singleton being displayed.
            /// </summary>
            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields |
                                       DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TypeTagStatus))]
            [DebuggerNonUserCode]
            public HasNoTypeTagDebugView(TypeTagStatus._HasNoTypeTag obj) { this._obj = obj; }
        }
        /// <summary>
        /// Debugger proxy for HasTypeTag that exposes only Item.
        /// </summary>
        [SpecialName]
        internal class HasTypeTagDebugView {
            /// <summary>
            /// The wrapped case instance, hidden so Item is the only visible member.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal TypeTagStatus.HasTypeTag _obj;
            /// <summary>
            /// The debugger calls this with the HasTypeTag instance under inspection.
            /// </summary>
            [DynamicDependencyAttribute(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields |
                                       DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TypeTagStatus))]
            [DebuggerNonUserCode]
            public HasTypeTagDebugView(TypeTagStatus.HasTypeTag obj) { this._obj = obj; }
            /// <summary>
            /// Carries the same field mapping as the case's own Item property.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
            [DebuggerNonUserCode]
            public TypeTagInformation Item{
                // Reads the record directly from the wrapped case's item field.
                [DebuggerNonUserCode]
                get { return this._obj.item; }}}}}
