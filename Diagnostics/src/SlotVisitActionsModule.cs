/*
 * Works out, for one declared slot type, how generated parsing code must visit that slot. It
 * decides whether a JSON object start has to be consumed, whether a type tag has to be skipped,
 * and which parse function name to call. SlotVisitActionsFor first replaces translated types with
 * their carriers, then checks basic types, enums, lists and dictionaries, and passes any other
 * type to ResolveSlotDescription. That method checks arrays, dispatcher base types and exact
 * generated parsers in that order, and throws when none of them match. The answer is a
 * SlotVisitActionsDescription record whose action fields hold TagReadAction and
 * ObjectStartParseAction values, all three with structural equality, ordering and hashing.
 */
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
/// <summary>
/// Holds the two lookup functions and the three value types they return. Nothing is cached between
/// calls, so each result depends only on the harvest, type and prefix passed in.
/// </summary>
public static class SlotVisitActionsModule
{
    /// <summary>
    /// Second stage of the lookup, reached from SlotVisitActionsFor once basic, enum, list and
    /// dictionary types are ruled out. The set checks run in order, so a type found in more than
    /// one harvest set takes the first match: arrays before dispatcher bases, and dispatcher bases
    /// before exact parsers.
    /// </summary>
    internal static SlotVisitActionsDescription ResolveSlotDescription<TPrefix>(TypeHarvesting.Harvest harvest, YYTypeModule.YYType declaredSlotType, TPrefix functionPrefix, Unit unitVar)
    {
        // Array slots get no object-start action and no tag action. With the prefix "Parse", the
        // function name becomes "ParseExact".
        if (harvest.arrayParsersNeeded.Contains(declaredSlotType))
        {
            return new SlotVisitActionsDescription(declaredSlotType, ObjectStartParseAction.NoJsonObjectStartPresent, TagReadAction.NoTagReadNeededHere, $"{functionPrefix}{"Exact"}");
        }
        else
        {
            // Dispatcher base types take the Polymorphic suffix, so "Parse" gives
            // "ParsePolymorphic". Like arrays, they get neither an object-start action nor a tag
            // action here.
            if (harvest.dispatcherBaseTypes.Contains(declaredSlotType))
            {
                return new SlotVisitActionsDescription(declaredSlotType, ObjectStartParseAction.NoJsonObjectStartPresent, TagReadAction.NoTagReadNeededHere, $"{functionPrefix}{"Polymorphic"}");
            }
            else
            {
                // Within this method, only types with a generated exact parser can get a tag skip
                // or an object-start parse.
                if (harvest.generatedExactTypeParsersNeeded.Contains(declaredSlotType))
                {
                    // TryFind returns null (None) when the type has no entry in typeTagsMap, so
                    // such a type gets NoTagReadNeededHere instead of an error.
                    FSharpOption<TypeTag.TypeTagInformation> tagInfo = MapModule.TryFind(declaredSlotType, harvest.typeTagsMap);
                    var tagAction = tagInfo == null ? TagReadAction.NoTagReadNeededHere : TagReadAction.NewSkipTypeTag(tagInfo.Value);

                    // Types that AssemblyReflection.IsStepThrough accepts get
                    // NoJsonObjectStartPresent. Every other exact type gets
                    // NeedToParseJsonObjectStart, so its visitor consumes the object start before
                    // the fields.
                    return new SlotVisitActionsDescription(declaredSlotType, AssemblyReflection.IsStepThrough(declaredSlotType) ? ObjectStartParseAction.NoJsonObjectStartPresent : ObjectStartParseAction.NeedToParseJsonObjectStart, tagAction, $"{functionPrefix}{"Exact"}");
                }
                else
                {
                    // No harvest set claimed the type. The exception names it in C# syntax so the
                    // failing slot type can be found.
                    string message = $"{"Type not supported by this compiler: "}{YYTypeModule.TypeToCSharpSyntax(declaredSlotType)}";
                    throw new Exception(message);
                }
            }
        }
    }    

    /// <summary>
    /// Public entry point that maps a declared slot type and a function-name prefix to the visit
    /// actions for that slot. The prefix is only interpolated into a string, so its ToString text
    /// is what ends up in ParseFuncName.
    /// </summary>
    public static SlotVisitActionsDescription SlotVisitActionsFor<TPrefix>(TypeHarvesting.Harvest harvest, YYTypeModule.YYType declaredSlotType, TPrefix functionPrefix)
    {
        // The loop lets a translated type be swapped for its carrier and classified again. Each
        // return or throw below leaves the loop.
        while (true)
        {
            // Translation is checked before every other category, so a type in translationNeeded
            // is never classified as basic, enum or container under its own name.
            if (harvest.translationNeeded.Contains(declaredSlotType))
            {
                // CarrierTypeFor returns null (None) when translatableTypes gives no carrier; that
                // case fails just below.
                FSharpOption<YYTypeModule.YYType> carrierType = TypeHarvesting.CarrierTypeFor(declaredSlotType, harvest.translatableTypes);
                if (carrierType != null)
                {
                    // From here on the carrier replaces the declared type. The returned
                    // description's DeclaredSlotType is therefore the carrier, not the type the
                    // caller passed in.
                    declaredSlotType = carrierType.Value;

                    continue;
                }
                else
                {
                    // A type marked for translation with no known carrier cannot be parsed, so the
                    // lookup stops here.
                    throw new Exception("Cannot get translation carrier type information");
                }
            }
            else
            {
                // Basic types are the one case where the prefix follows a fixed qualifier instead
                // of taking a suffix. The prefix "Parse" gives "BasicTypesFunctions.Parse".
                if (BasicTypesModule.BasicTypes.Contains(declaredSlotType))
                {
                    return new SlotVisitActionsDescription(declaredSlotType, ObjectStartParseAction.NoJsonObjectStartPresent, TagReadAction.NoTagReadNeededHere, $"{"BasicTypesFunctions."}{functionPrefix}");
                }
                else
                {
                    // Enums, lists and dictionaries all resolve to the same shape: no object
                    // start, no tag, and the Exact suffix. Only the set that matched differs.
                    if (harvest.enumsNeeded.Contains(declaredSlotType))
                    {
                        return new SlotVisitActionsDescription(declaredSlotType, ObjectStartParseAction.NoJsonObjectStartPresent, TagReadAction.NoTagReadNeededHere, $"{functionPrefix}{"Exact"}");
                    }
                    else
                    {
                        // Lists follow enums in the check order. A type in both sets still gets
                        // the same description, because both branches build identical values.
                        if (harvest.listParsersNeeded.Contains(declaredSlotType))
                        {
                            return new SlotVisitActionsDescription(declaredSlotType, ObjectStartParseAction.NoJsonObjectStartPresent, TagReadAction.NoTagReadNeededHere, $"{functionPrefix}{"Exact"}");
                        }
                        else
                        {
                            if (harvest.dictionaryParsersNeeded.Contains(declaredSlotType))
                            {
                                return new SlotVisitActionsDescription(declaredSlotType, ObjectStartParseAction.NoJsonObjectStartPresent, TagReadAction.NoTagReadNeededHere, $"{functionPrefix}{"Exact"}");
                            }
                            else
                            {
                                // Any other type goes to the second stage, which throws if the
                                // type is in none of its sets either. The unit argument is passed
                                // as null.
                                return ResolveSlotDescription<TPrefix>(harvest, declaredSlotType, functionPrefix, null);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Tells the slot visitor whether a type tag has to be skipped before parsing. It has two
    /// cases: NoTagReadNeededHere, case 0, always returned as one shared instance; and SkipTypeTag,
    /// case 1, which carries the tag information to skip. The case numbers drive Tag, ordering and
    /// hashing below.
    /// </summary>
    [Serializable]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public abstract class TagReadAction : IEquatable<TagReadAction>, IStructuralEquatable, IComparable<TagReadAction>, IComparable, IStructuralComparable
    {
        /// <summary>
        /// Subclass for the tagless case. It has no fields, so every instance of it compares equal
        /// to every other.
        /// </summary>
        [Serializable]
        [System.Runtime.CompilerServices.SpecialName]
        [System.Diagnostics.DebuggerTypeProxy(typeof(NoTagReadDebugProxy))]
        [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
        internal class _NoTagReadNeededHere : TagReadAction
        {
            [System.Diagnostics.CodeAnalysis.DynamicDependency(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TagReadAction))]
            [System.Diagnostics.DebuggerNonUserCode]
            internal _NoTagReadNeededHere() : base()
            {
            }
        }

        /// <summary>
        /// The instance that NoTagReadNeededHere returns every time, so every value taken from that
        /// property is this same object.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal static readonly TagReadAction _unique_NoTagReadNeededHere = new TagReadAction._NoTagReadNeededHere();

        /// <summary>
        /// The base constructor is internal, so new cases can only be created inside this assembly.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.DynamicDependency(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicNestedTypes | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicNestedTypes | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TagReadAction))]
        [System.Diagnostics.DebuggerNonUserCode]
        internal TagReadAction() : base()
        {
        }

        /// <summary>
        /// Accessor for the tagless case. ResolveSlotDescription and SlotVisitActionsFor use it
        /// whenever no tag has to be skipped.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public static SlotVisitActionsModule.TagReadAction NoTagReadNeededHere
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            get
            {
                return _unique_NoTagReadNeededHere;
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public bool IsNoTagReadNeededHere
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                // Decided by the runtime subclass, not by Tag.
                return this is _NoTagReadNeededHere;
            }
        }

        /// <summary>
        /// Case that carries the TypeTagInformation to skip. Its constructor is internal, so
        /// outside code creates it through NewSkipTypeTag.
        /// </summary>
        [Serializable]
        [System.Runtime.CompilerServices.SpecialName]
        [System.Diagnostics.DebuggerTypeProxy(typeof(SkipTypeTagDebugProxy))]
        [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class SkipTypeTag : TagReadAction
        {
            [System.Diagnostics.CodeAnalysis.DynamicDependency(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TagReadAction))]
            [System.Diagnostics.DebuggerNonUserCode]
            internal SkipTypeTag(TypeTag.TypeTagInformation item) : base()
            {
                this.item = item;
            }

            /// <summary>
            /// Backing field, read directly by the ordering, equality and hashing code and by the
            /// debug proxy.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            internal readonly TypeTag.TypeTagInformation item;

            [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
            [System.Diagnostics.DebuggerNonUserCode]
            public TypeTag.TypeTagInformation Item
            {
                [System.Diagnostics.DebuggerNonUserCode]
                get
                {
                    return this.item;
                }
            }
        }

        /// <summary>
        /// Debugger view for the tagless case. It holds the object but shows nothing, because that
        /// case has no fields.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal class NoTagReadDebugProxy
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            internal TagReadAction._NoTagReadNeededHere _obj;

            [System.Diagnostics.CodeAnalysis.DynamicDependency(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TagReadAction))]
            [System.Diagnostics.DebuggerNonUserCode]
            public NoTagReadDebugProxy(TagReadAction._NoTagReadNeededHere obj)
            {
                _obj = obj;
            }
        }

        /// <summary>
        /// Debugger view for SkipTypeTag that shows only its Item.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal class SkipTypeTagDebugProxy
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            internal TagReadAction.SkipTypeTag _obj;

            [System.Diagnostics.CodeAnalysis.DynamicDependency(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(TagReadAction))]
            [System.Diagnostics.DebuggerNonUserCode]
            public SkipTypeTagDebugProxy(TagReadAction.SkipTypeTag obj)
            {
                _obj = obj;
            }

            [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
            [System.Diagnostics.DebuggerNonUserCode]
            public TypeTag.TypeTagInformation Item
            {
                [System.Diagnostics.DebuggerNonUserCode]
                get
                {
                    return _obj.item;
                }
            }
        }

        /// <summary>
        /// Factory for the tag-skipping case; ResolveSlotDescription calls it with the entry found
        /// in typeTagsMap. Each call creates a new object, so two results must be compared with
        /// Equals rather than by reference.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        public static SlotVisitActionsModule.TagReadAction NewSkipTypeTag(TypeTag.TypeTagInformation item)
        {
            return new SkipTypeTag(item);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public bool IsSkipTypeTag
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                return this is SkipTypeTag;
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public int Tag
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                return this is SkipTypeTag ? 1 : 0;
            }
        }

        [System.Runtime.CompilerServices.SpecialName]
        [System.Diagnostics.DebuggerNonUserCode]
        internal object __DebugDisplay()
        {
          return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<TagReadAction, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
        }

        /// <summary>
        /// Printed form produced by the same structured formatting, so the text shows the case name
        /// and, for SkipTypeTag, its item.
        /// </summary>
        public override string ToString()
        {
          return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<TagReadAction, string>, Unit, string, string, TagReadAction>("%+A")).Invoke(this);
        }

        /// <summary>
        /// Orders by case first, so NoTagReadNeededHere sorts before any SkipTypeTag: thisCase 0
        /// and otherCase 1 give -1. Two SkipTypeTag values are then ordered by their items through
        /// the library's generic comparer. A null argument sorts before every value, so the method
        /// returns 1.
        /// </summary>
        public int CompareTo(SlotVisitActionsModule.TagReadAction obj)
        {
          if (this == null)
            return obj != null ? -1 : 0;
          if (obj == null)
            return 1;
        
          int thisCase = this is SlotVisitActionsModule.TagReadAction.SkipTypeTag ? 1 : 0;
          int otherCase;
          if (!(obj is SlotVisitActionsModule.TagReadAction.SkipTypeTag))
          {
            otherCase = 0;
          } else {
            otherCase = 1;
          }
        
          // Both case numbers are 0 or 1, so the difference is -1, 0 or 1.
          if (thisCase != otherCase)
            return thisCase - otherCase;
        
          if (this is SlotVisitActionsModule.TagReadAction.SkipTypeTag)
          {
            SlotVisitActionsModule.TagReadAction.SkipTypeTag thisSkipTypeTag = (SlotVisitActionsModule.TagReadAction.SkipTypeTag) this;
        
            SlotVisitActionsModule.TagReadAction.SkipTypeTag otherSkipTypeTag = (SlotVisitActionsModule.TagReadAction.SkipTypeTag) obj;
            System.Collections.IComparer genericComparer = LanguagePrimitives.GenericComparer;
            TypeTag.TypeTagInformation thisItem = thisSkipTypeTag.item;
            TypeTag.TypeTagInformation that = otherSkipTypeTag.item;
            return thisItem.CompareTo((object) that, genericComparer);
          }
          // Both values are the tagless case, so they are equal.
          return 0;
        }

        /// <summary>
        /// The cast throws InvalidCastException for an argument that is not a TagReadAction. Null
        /// passes through and is handled as a null TagReadAction.
        /// </summary>
        public virtual int CompareTo(object obj)
        {
          return this.CompareTo((TagReadAction) obj);
        }

        /// <summary>
        /// Same ordering as CompareTo(TagReadAction), except that items are compared with the
        /// supplied comparer instead of the generic one. SlotVisitActionsDescription calls this
        /// overload with its own comparer.
        /// </summary>
        public virtual int CompareTo(object obj, System.Collections.IComparer comp)
        {
          TagReadAction tagReadAction = (TagReadAction) obj;
          if (this == null)
            return tagReadAction != null ? -1 : 0;
          if (tagReadAction == null)
            return 1;
        
          int thisCase = this is SlotVisitActionsModule.TagReadAction.SkipTypeTag ? 1 : 0;
          int otherCase;
          if (!(tagReadAction is SlotVisitActionsModule.TagReadAction.SkipTypeTag))
          {
            otherCase = 0;
          } else {
            otherCase = 1;
          }
        
          if (thisCase != otherCase)
            return thisCase - otherCase;
        
          if (this is SlotVisitActionsModule.TagReadAction.SkipTypeTag)
          {
            SlotVisitActionsModule.TagReadAction.SkipTypeTag thisSkipTypeTag = (SlotVisitActionsModule.TagReadAction.SkipTypeTag) this;
        
            SlotVisitActionsModule.TagReadAction.SkipTypeTag otherSkipTypeTag = (SlotVisitActionsModule.TagReadAction.SkipTypeTag) tagReadAction;
            TypeTag.TypeTagInformation thisItem = thisSkipTypeTag.item;
            TypeTag.TypeTagInformation that = otherSkipTypeTag.item;
            return thisItem.CompareTo((object) that, comp);
          }
          return 0;
        }

        /// <summary>
        /// The tagless case hashes to 0. For SkipTypeTag the item hash is mixed with the case
        /// number: caseNumber 1 gives (1&lt;&lt;6)+(1&gt;&gt;2) = 64, so the result is -1640531527
        /// + itemHash + 64, computed in unchecked int arithmetic.
        /// </summary>
        public int GetHashCode(System.Collections.IEqualityComparer comp)
        {
          if (this == null)
            return 0;
          if (this is SlotVisitActionsModule.TagReadAction.SkipTypeTag)
          {
            SlotVisitActionsModule.TagReadAction.SkipTypeTag skipTypeTag = (SlotVisitActionsModule.TagReadAction.SkipTypeTag) this;
            int caseNumber = 1;
            return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<TypeTag.TypeTagInformation>(comp, skipTypeTag.item) + ((caseNumber << 6) + (caseNumber >> 2)));
          }
          // Only the tagless case reaches this line, so it always returns 0.
          return !(this is SlotVisitActionsModule.TagReadAction.SkipTypeTag) ? 0 : 1;
        }

        /// <summary>
        /// Delegates to the comparer overload with the library's generic equality comparer.
        /// </summary>
        public sealed override int GetHashCode()
        {
          return this.GetHashCode((IEqualityComparer) LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>
        /// Equal when both values are the same case and, for SkipTypeTag, their items are equal
        /// under comp. An argument that is not a TagReadAction gives false.
        /// </summary>
        public virtual bool Equals(object obj, System.Collections.IEqualityComparer comp)
        {
          if (this == null)
            return obj == null;
          TagReadAction tagReadAction = obj as TagReadAction;
          if (tagReadAction == null)
            return false;
        
          int thisCase = this is SlotVisitActionsModule.TagReadAction.SkipTypeTag ? 1 : 0;
          int otherCase;
          if (!(tagReadAction is SlotVisitActionsModule.TagReadAction.SkipTypeTag))
          {
            otherCase = 0;
          } else {
            otherCase = 1;
          }
        
          if (thisCase != otherCase)
            return false;
        
          if (this is SlotVisitActionsModule.TagReadAction.SkipTypeTag)
          {
            SlotVisitActionsModule.TagReadAction.SkipTypeTag thisSkipTypeTag = (SlotVisitActionsModule.TagReadAction.SkipTypeTag) this;
        
            SlotVisitActionsModule.TagReadAction.SkipTypeTag otherSkipTypeTag = (SlotVisitActionsModule.TagReadAction.SkipTypeTag) tagReadAction;
            TypeTag.TypeTagInformation thisItem = thisSkipTypeTag.item;
            TypeTag.TypeTagInformation that = otherSkipTypeTag.item;
            return thisItem.Equals((object) that, comp);
          }
          return true;
        }

        /// <summary>
        /// Same test as the comparer overload, except that item equality uses the item's own
        /// Equals(object).
        /// </summary>
        public virtual bool Equals(SlotVisitActionsModule.TagReadAction obj)
        {
          if (this == null)
            return obj == null;
          if (obj == null)
            return false;
        
          int thisCase = this is SlotVisitActionsModule.TagReadAction.SkipTypeTag ? 1 : 0;
          int otherCase;
          if (!(obj is SlotVisitActionsModule.TagReadAction.SkipTypeTag))
          {
            otherCase = 0;
          } else {
            otherCase = 1;
          }
        
          if (thisCase != otherCase)
            return false;
        
          if (this is SlotVisitActionsModule.TagReadAction.SkipTypeTag)
          {
            SlotVisitActionsModule.TagReadAction.SkipTypeTag thisSkipTypeTag = (SlotVisitActionsModule.TagReadAction.SkipTypeTag) this;
        
            SlotVisitActionsModule.TagReadAction.SkipTypeTag otherSkipTypeTag = (SlotVisitActionsModule.TagReadAction.SkipTypeTag) obj;
            return thisSkipTypeTag.item.Equals((object) otherSkipTypeTag.item);
          }
          return true;
        }

        /// <summary>
        /// Goes through the typed Equals. Null, or an object of any other type, gives false.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
          TagReadAction tagReadAction = obj as TagReadAction;
          if (tagReadAction != null)
            return this.Equals(tagReadAction);
          return false;
        }
    }

    /// <summary>
    /// Two-case choice telling the visitor whether to consume a JSON object start before a slot's
    /// content. Unlike TagReadAction, it is a single sealed class with an integer tag: 0 for
    /// NoJsonObjectStartPresent and 1 for NeedToParseJsonObjectStart, each held as a shared
    /// instance.
    /// </summary>
    [Serializable]
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class ObjectStartParseAction : IEquatable<ObjectStartParseAction>, IStructuralEquatable, IComparable<ObjectStartParseAction>, IComparable, IStructuralComparable
    {
        /// <summary>
        /// The case number. Equality, ordering and hashing all use only this value, never the
        /// object's identity.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal readonly int _tag;

        /// <summary>
        /// Shared instance for case 0, returned by NoJsonObjectStartPresent.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal static readonly SlotVisitActionsModule.ObjectStartParseAction _unique_NoJsonObjectStartPresent = new ObjectStartParseAction(0);

        [System.Diagnostics.CodeAnalysis.DynamicDependency(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicNestedTypes | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicNestedTypes | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(SlotVisitActionsModule.ObjectStartParseAction))]
        [System.Diagnostics.DebuggerNonUserCode]
        internal ObjectStartParseAction(int _tag)
        {
          this._tag = _tag;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public static SlotVisitActionsModule.ObjectStartParseAction NoJsonObjectStartPresent
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            get
            {
              return SlotVisitActionsModule.ObjectStartParseAction._unique_NoJsonObjectStartPresent;
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public bool IsNoJsonObjectStartPresent
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
              // Reads the case from the stored tag rather than from a type test.
              return this.Tag == 0;
            }
        }

        /// <summary>
        /// Shared instance for case 1, returned by NeedToParseJsonObjectStart.
        /// ResolveSlotDescription picks it for exact types that are not step-through.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal static readonly SlotVisitActionsModule.ObjectStartParseAction _unique_NeedToParseJsonObjectStart = new ObjectStartParseAction(1);

        [System.Diagnostics.DebuggerNonUserCode]
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public static SlotVisitActionsModule.ObjectStartParseAction NeedToParseJsonObjectStart
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
            get
            {
              return SlotVisitActionsModule.ObjectStartParseAction._unique_NeedToParseJsonObjectStart;
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public bool IsNeedToParseJsonObjectStart
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
              return this.Tag == 1;
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        public int Tag
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
              return this._tag;
            }
        }

        [System.Runtime.CompilerServices.SpecialName]
        [System.Diagnostics.DebuggerNonUserCode]
        internal object __DebugDisplay()
        {
          return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<SlotVisitActionsModule.ObjectStartParseAction, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
        }

        public override string ToString()
        {
          return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<SlotVisitActionsModule.ObjectStartParseAction, string>, Unit, string, string, SlotVisitActionsModule.ObjectStartParseAction>("%+A")).Invoke(this);
        }

        /// <summary>
        /// Orders by tag, so NoJsonObjectStartPresent (0) sorts before NeedToParseJsonObjectStart
        /// (1). A null argument sorts first, so the method returns 1.
        /// </summary>
        public int CompareTo(SlotVisitActionsModule.ObjectStartParseAction obj)
        {
          if (this == null)
            return obj != null ? -1 : 0;
          if (obj == null)
            return 1;
          int thisTag = this._tag;
          int otherTag = obj._tag;
          // Both tags are 0 or 1, so the subtraction gives -1 or 1 here.
          if (thisTag != otherTag)
            return thisTag - otherTag;
          else
            return 0;
        }

        /// <summary>
        /// The cast throws InvalidCastException for an argument that is not an
        /// ObjectStartParseAction.
        /// </summary>
        public int CompareTo(object obj)
        {
          return this.CompareTo((SlotVisitActionsModule.ObjectStartParseAction) obj);
        }

        /// <summary>
        /// Gives the same result as the typed CompareTo, because the ordering depends only on the
        /// two tags.
        /// </summary>
        public int CompareTo(object obj, System.Collections.IComparer comp)
        {
          SlotVisitActionsModule.ObjectStartParseAction objectStartParseAction = (SlotVisitActionsModule.ObjectStartParseAction) obj;
          if (this == null)
            return objectStartParseAction != null ? -1 : 0;
          if (objectStartParseAction == null)
            return 1;
          int thisTag = this._tag;
          int otherTag = objectStartParseAction._tag;
          if (thisTag != otherTag)
            return thisTag - otherTag;
          else
            return 0;
        }

        /// <summary>
        /// The hash is the tag itself, 0 or 1, whatever comparer is passed.
        /// </summary>
        public int GetHashCode(System.Collections.IEqualityComparer comp)
        {
          if (this != null)
            return this._tag;
          else
            return 0;
        }

        /// <summary>
        /// Delegates to the comparer overload, which gives the same hash whatever comparer it
        /// receives.
        /// </summary>
        public sealed override int GetHashCode()
        {
          return this.GetHashCode((IEqualityComparer) LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>
        /// Equal exactly when the other object is an ObjectStartParseAction with the same tag.
        /// </summary>
        public bool Equals(object obj, System.Collections.IEqualityComparer comp)
        {
          if (this != null)
          {
            SlotVisitActionsModule.ObjectStartParseAction objectStartParseAction = obj as SlotVisitActionsModule.ObjectStartParseAction;
            if (objectStartParseAction != null)
            {
              int thisTag = this._tag;
              int otherTag = objectStartParseAction._tag;
              return thisTag == otherTag;
            }
            else
              return false;
          }
          else
            return obj == null;
        }

        /// <summary>
        /// Typed form of the same tag comparison. A null argument gives false.
        /// </summary>
        public bool Equals(SlotVisitActionsModule.ObjectStartParseAction obj)
        {
          if (this != null)
          {
            if (obj != null)
            {
              int thisTag = this._tag;
              int otherTag = obj._tag;
              return thisTag == otherTag;
            }
            else
              return false;
          }
          else
            return obj == null;
        }

        /// <summary>
        /// Goes through the typed Equals. Null, or an object of any other type, gives false.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
          SlotVisitActionsModule.ObjectStartParseAction objectStartParseAction = obj as SlotVisitActionsModule.ObjectStartParseAction;
          if (objectStartParseAction != null)
            return this.Equals(objectStartParseAction);
        
          return false;
        }
    }

    /// <summary>
    /// Record holding the answer for one slot: the classified slot type, the object-start action,
    /// the tag action and the parse function name. Equality, ordering and hashing cover all four
    /// fields.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class SlotVisitActionsDescription : IEquatable<SlotVisitActionsDescription>, IStructuralEquatable, IComparable<SlotVisitActionsDescription>, IComparable, IStructuralComparable
    {
        [System.Diagnostics.CodeAnalysis.DynamicDependency(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicFields | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicProperties | System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(SlotVisitActionsModule.SlotVisitActionsDescription))]
        public SlotVisitActionsDescription(YYTypeModule.YYType declaredSlotType, SlotVisitActionsModule.ObjectStartParseAction objectStartAction, SlotVisitActionsModule.TagReadAction typeTagAction, string parseFuncName)
        {
            this.slotType = declaredSlotType;
            this.startAction = objectStartAction;
            this.tagAction = typeTagAction;
            this.funcName = parseFuncName;
        }
    
        /// <summary>
        /// The backing fields are internal and not readonly. Changing one after construction
        /// changes the record's hash, equality and ordering.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal YYTypeModule.YYType slotType;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal SlotVisitActionsModule.ObjectStartParseAction startAction;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal SlotVisitActionsModule.TagReadAction tagAction;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal string funcName;

        /// <summary>
        /// The type that was classified. After translation this is the carrier, not the type the
        /// caller first passed in.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public YYTypeModule.YYType DeclaredSlotType
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                return this.slotType;
            }
        }

        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public SlotVisitActionsModule.ObjectStartParseAction ObjectStartAction
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                return this.startAction;
            }
        }

        [CompilationMapping(SourceConstructFlags.Field, 2)]
        public SlotVisitActionsModule.TagReadAction TypeTagAction
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                return this.tagAction;
            }
        }

        /// <summary>
        /// The prefix with a suffix or qualifier added, for example "ParseExact",
        /// "ParsePolymorphic" or "BasicTypesFunctions.Parse".
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 3)]
        public string ParseFuncName
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                return this.funcName;
            }
        }

        /// <summary>
        /// Printed form built with the library's structured %A formatting, listing all four fields.
        /// </summary>
        public override string ToString()
        {
          return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<SlotVisitActionsModule.SlotVisitActionsDescription, string>, Unit, string, string, SlotVisitActionsModule.SlotVisitActionsDescription>("%+A")).Invoke(this);
        }

        /// <summary>
        /// Compares the fields in declaration order and returns the first nonzero result. The slot
        /// type uses the generic comparer, then come the start action, the tag action, and finally
        /// the function name. So two descriptions that differ only in name are ordered by name.
        /// </summary>
        public int CompareTo(SlotVisitActionsModule.SlotVisitActionsDescription obj)
        {
          if (this == null)
            return obj != null ? -1 : 0;
          if (obj == null)
            return 1;
          int slotTypeOrder = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<YYTypeModule.YYType>(LanguagePrimitives.GenericComparer, this.slotType, obj.slotType);
          if (slotTypeOrder < 0)
            return slotTypeOrder;
          if (slotTypeOrder > 0)
            return slotTypeOrder;
          int startActionOrder = this.startAction.CompareTo((object) obj.startAction, LanguagePrimitives.GenericComparer);
          if (startActionOrder < 0)
            return startActionOrder;
          if (startActionOrder > 0)
            return startActionOrder;
          int tagActionOrder = this.tagAction.CompareTo((object) obj.tagAction, LanguagePrimitives.GenericComparer);
          if (tagActionOrder < 0)
            return tagActionOrder;
          if (tagActionOrder > 0)
            return tagActionOrder;
          // The name comparison is ordinal, so it is case-sensitive and does not depend on
          // culture.
          return string.CompareOrdinal(this.funcName, obj.funcName);
        }

        public int CompareTo(object obj)
        {
          return this.CompareTo((SlotVisitActionsModule.SlotVisitActionsDescription) obj);
        }

        /// <summary>
        /// Same field order, but the supplied comparer is passed to the slot type comparison and to
        /// both action comparisons.
        /// </summary>
        public int CompareTo(object obj, System.Collections.IComparer comp)
        {
          SlotVisitActionsModule.SlotVisitActionsDescription actionsDescription = (SlotVisitActionsModule.SlotVisitActionsDescription) obj;
          if (this == null)
            return actionsDescription != null ? -1 : 0;
          if (actionsDescription == null)
            return 1;
          int slotTypeOrder = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<YYTypeModule.YYType>(comp, this.slotType, actionsDescription.slotType);
          if (slotTypeOrder < 0)
            return slotTypeOrder;
          if (slotTypeOrder > 0)
            return slotTypeOrder;
          int startActionOrder = this.startAction.CompareTo((object) actionsDescription.startAction, comp);
          if (startActionOrder < 0)
            return startActionOrder;
          if (startActionOrder > 0)
            return startActionOrder;
          int tagActionOrder = this.tagAction.CompareTo((object) actionsDescription.tagAction, comp);
          if (tagActionOrder < 0)
            return tagActionOrder;
          if (tagActionOrder > 0)
            return tagActionOrder;
          return string.CompareOrdinal(this.funcName, actionsDescription.funcName);
        }

        /// <summary>
        /// Folds the fields in reverse order, funcName first and slotType last. Each step computes
        /// -1640531527 + fieldHash + (prev&lt;&lt;6) + (prev&gt;&gt;2), starting with prev = 0, so
        /// the first step is just -1640531527 + nameHash. A null name contributes 0.
        /// </summary>
        public int GetHashCode(System.Collections.IEqualityComparer comp)
        {
          if (this == null)
            return 0;
          int hashCode = 0;
          string name = this.funcName;
          int nameHash;
          if (name == null)
          {
            nameHash = 0;
          } else {
            // The name hash comes from string.GetHashCode, not from comp.
            nameHash = name.GetHashCode();
          }

          int hashWithName = -1640531527 + (nameHash + ((hashCode << 6) + (hashCode >> 2)));
          int hashWithTagAction = -1640531527 + (this.tagAction.GetHashCode(comp) + ((hashWithName << 6) + (hashWithName >> 2)));
          int hashWithStartAction = -1640531527 + (this.startAction.GetHashCode(comp) + ((hashWithTagAction << 6) + (hashWithTagAction >> 2)));
          return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<YYTypeModule.YYType>(comp, this.slotType) + ((hashWithStartAction << 6) + (hashWithStartAction >> 2)));
        }

        public sealed override int GetHashCode()
        {
          return this.GetHashCode((IEqualityComparer) LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>
        /// Tests the fields in declaration order and stops at the first mismatch. The slot type and
        /// both actions use comp; the name uses ordinal string equality.
        /// </summary>
        public bool Equals(object obj, System.Collections.IEqualityComparer comp)
        {
          if (this != null)
          {
            SlotVisitActionsModule.SlotVisitActionsDescription actionsDescription = obj as SlotVisitActionsModule.SlotVisitActionsDescription;
            if (actionsDescription != null)
            {
              if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<YYTypeModule.YYType>(comp, this.slotType, actionsDescription.slotType))
              {
                if (this.startAction.Equals((object) actionsDescription.startAction, comp))
                {
                  if (this.tagAction.Equals((object) actionsDescription.tagAction, comp))
                    return string.Equals(this.funcName, actionsDescription.funcName);
                  else
                    return false;
                }
                else
                  return false;
              }
              else
                return false;
            }
            else
              return false;
          }
          else
            return obj == null;
        }

        /// <summary>
        /// Like the comparer overload, but the slot type is compared with the library's ER equality
        /// and the actions with their typed Equals.
        /// </summary>
        public bool Equals(SlotVisitActionsModule.SlotVisitActionsDescription obj)
        {
          if (this != null)
          {
            if (obj != null)
            {
              if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<YYTypeModule.YYType>(this.slotType, obj.slotType))
              {
                if (this.startAction.Equals(obj.startAction))
                {
                  if (this.tagAction.Equals(obj.tagAction))
                    return string.Equals(this.funcName, obj.funcName);
                  else
                    return false;
                }
                else
                  return false;
              }
              else
                return false;
            }
            else
              return false;
          }
          else
            return obj == null;
        }

        /// <summary>
        /// Goes through the typed Equals. Null, or an object of any other type, gives false.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
          SlotVisitActionsModule.SlotVisitActionsDescription actionsDescription = obj as SlotVisitActionsModule.SlotVisitActionsDescription;
          if (actionsDescription != null)
            return this.Equals(actionsDescription);
          return false;
        }
    }

}
