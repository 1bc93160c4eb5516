/*
 * Holds shared helpers for emitting C# as BasicCSharpTree values: a ruler comment, chained if/else
 * building from condition/code pairs, blank-line-separated emission of set items, slot checks and
 * short text helpers. OutputRequired is a two-valued choice between full and stub output that
 * compares and hashes by its integer tag. ItemWithGapEmitter is the per-item callback behind
 * EmitSetWithGapsTo. RulerHolder builds the ruler comment once for the Ruler property, and
 * ReaderSetup builds one named parse invoker at type initialization.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using App.Diagnostics;
using static BasicCSharpTreeModule;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static TypeHarvesting;
using static TypeTag;
using static YYTypeModule;

public static partial class CSharpCodeGeneratorShared
{
  #region Generation

  /// <summary>
  /// Returns the same tree instance on every call, built once in RulerHolder's static constructor.
  /// </summary>
  public static BasicCSharpTree Ruler 
  { 
    get  
    { 
      return RulerHolder.RulerComment;
    } 
  }

  /// <summary>
  /// Folds the pairs from the right into nested if/else statements; for example [("a", A); ("b",
  /// B)] with E gives if (a) A else if (b) B else E.
  /// </summary>
  public static BasicCSharpTree IfAlternativeCasesElse(
    FSharpList<Tuple<string, BasicCSharpTree>> casesList, BasicCSharpTree elseCode)
  {
    // An F# list has a null tail only when it is empty, so an empty case list yields just the else
    // code and no if statement.
    if (casesList.TailOrNull == null)
    {
      return elseCode;
    } 
    else
    {
      // A single remaining pair attaches the caller's else code directly. Longer lists recurse on
      // the tail, nesting one level per extra pair.
      if (casesList.TailOrNull.TailOrNull == null)
      {
        string condition = casesList.HeadOrDefault.Item1;
        BasicCSharpTree ifCode = casesList.HeadOrDefault.Item2;
        return BasicCSharpTree.NewIfElseStatement(condition, ifCode, elseCode);
      } 
      else
      {
        return BasicCSharpTree.NewIfElseStatement(
          casesList.HeadOrDefault.Item1, 
          casesList.HeadOrDefault.Item2, 
          CSharpCodeGeneratorShared.IfAlternativeCasesElse(casesList.TailOrNull, elseCode));
      }
    }
  }

  /// <summary>
  /// For each item, writes it through emitItem and then writes an empty line through output, so the
  /// last item is also followed by a blank line. An empty set writes nothing.
  /// </summary>
  public static void EmitSetWithGapsTo<a>(
    FSharpFunc<string, Unit> output,
    FSharpFunc<a, Unit> emitItem,
    FSharpSet<a> set)
  {
    // Visits items in the set's own order, which for an F# set is ascending by comparison.
    SetModule.Iterate<a>((FSharpFunc<a, Unit>) new CSharpCodeGeneratorShared.ItemWithGapEmitter<a>(output, emitItem), set);
  }

  /// <summary>
  /// Returns a compile-error tree when the slot is not always present, and otherwise NoTree, so the
  /// caller can add the result without checking it.
  /// </summary>
  public static BasicCSharpTree PotentialCompileErrorForStepThroughSoleSlot<a>(
    SlotPresence presence,
    a recordType)
  {
    // Any presence other than always-present, whatever its case, produces the error; the record
    // type is formatted into the message with %P().
    if (!(presence is SlotPresence._SlotAlwaysPresent))
      return BasicCSharpTree.NewCompileError(
        PrintfModule.PrintFormatToStringThen<string>(
          new PrintfFormat<string, Unit, string, string, a>(
            "Internal error: [GMSCStepThrough] field needs to be mandatory in type '%P()'", 
            new object[1]{ (object) recordType }, 
            (Type[]) null)));
    return BasicCSharpTree.NoTree;
  }

  /// <summary>
  /// Gives true only when a type tag exists and the slot's name equals the tag's property name.
  /// </summary>
  public static bool IsSlotTheTypeTag(TypeTagStatus typeTagStatus, YYSlotInfo slot)
  {
    if (typeTagStatus is TypeTagStatus._HasNoTypeTag)
      return false;
    else 
    { 
      TypeTagStatus.HasTypeTag hasTypeTag = 
        (TypeTagStatus.HasTypeTag) typeTagStatus; 
      string tagPropertyName = hasTypeTag.item.TagPropertyName; 
      string fieldName = slot.slotName; 
      // string.Equals on two strings compares ordinally, so the match is case-sensitive.
      return (string.Equals(fieldName, tagPropertyName));
    }
  }

  /// <summary>
  /// Only adds the surrounding quotes. Characters inside content are not escaped, so an inner quote
  /// or backslash appears unchanged in the result.
  /// </summary>
  public static string AsCSharpStringInQuotes(string content)
  {
    return "\"" + content + "\"";
  }

  #endregion

  /// <summary>
  /// Symbolic-link slots are tested first and field slots second; every other kind is described as
  /// "property".
  /// </summary>
  public static string SlotKindDescription(SlotKind slotKind)
  {
    return !(slotKind is SlotKind.SymbolicLinkSlot) ? 
      (!(slotKind is SlotKind._FieldSlot) ? "property" : "field") : 
      "symbolic link";
  }

  /// <summary>
  /// A value with exactly two cases, full or stub output. Each case is a shared singleton, and
  /// equality, hashing and ordering all depend only on _tag.
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
  [CompilationMapping(SourceConstructFlags.SumType)]
  [DebuggerDisplay("{__DebugDisplay(),nq}")]
  public sealed class OutputRequired : IEquatable<CSharpCodeGeneratorShared.OutputRequired>, IStructuralEquatable, IComparable<CSharpCodeGeneratorShared.OutputRequired>, IComparable, IStructuralComparable
  {
    /// <summary>
    /// 0 for full output and 1 for stub output; Tag and the Is properties read it.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal readonly int _tag;
    /// <summary>
    /// The static properties hand out these instances, so the internal constructor does not have to
    /// be called again for ordinary use.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly CSharpCodeGeneratorShared.OutputRequired _unique_OutputFullCode = new CSharpCodeGeneratorShared.OutputRequired(0);
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly CSharpCodeGeneratorShared.OutputRequired _unique_OutputStubCode = new CSharpCodeGeneratorShared.OutputRequired(1);

    [DynamicDependency(
      DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields |
      DynamicallyAccessedMemberTypes.PublicNestedTypes | DynamicallyAccessedMemberTypes.NonPublicNestedTypes |
      DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties,
      typeof (CSharpCodeGeneratorShared.OutputRequired))]
    [DebuggerNonUserCode]
    internal OutputRequired(int _tag) => this._tag = _tag;

    /// <summary>
    /// The full case sorts before the stub case because its tag is lower.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static CSharpCodeGeneratorShared.OutputRequired OutputFullCode => CSharpCodeGeneratorShared.OutputRequired._unique_OutputFullCode;

    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsOutputFullCode => this.Tag == 0;

    [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public static CSharpCodeGeneratorShared.OutputRequired OutputStubCode => CSharpCodeGeneratorShared.OutputRequired._unique_OutputStubCode;

    [DebuggerNonUserCode]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public bool IsOutputStubCode => this.Tag == 1;

    [DebuggerNonUserCode]
    [CompilerGenerated]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public int Tag => this._tag;

    [SpecialName]
    [DebuggerNonUserCode]
    internal object __DebugDisplay()
    {
      return (object) ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<CSharpCodeGeneratorShared.OutputRequired, string>>(
        new PrintfFormat<FSharpFunc<CSharpCodeGeneratorShared.OutputRequired, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
    }

    public override string ToString()
    {
      return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<CSharpCodeGeneratorShared.OutputRequired, string>>(
        new PrintfFormat<FSharpFunc<CSharpCodeGeneratorShared.OutputRequired, string>, Unit, string, string, CSharpCodeGeneratorShared.OutputRequired>("%+A")).Invoke(this);
    }

    /// <summary>
    /// Orders values by tag difference and counts a null argument as smaller; for example, full
    /// compared with stub gives 0 - 1 = -1.
    /// </summary>
    public int CompareTo(CSharpCodeGeneratorShared.OutputRequired obj)
    {
      if (this != null)
      {
        if (obj != null)
        {
          int thisTag = this._tag;
          int otherTag = obj._tag;
          // With only tags 0 and 1, the difference is always -1, 0 or 1.
          if (thisTag == otherTag)
            return 0;
          else
            return thisTag - otherTag;
        } 
        else
          return 1;
      } 
      else if (obj != null)
        return -1;
      else
        return 0;
    }

    /// <summary>
    /// The cast throws InvalidCastException when obj is not an OutputRequired.
    /// </summary>
    public int CompareTo(object obj) => 
      this.CompareTo((CSharpCodeGeneratorShared.OutputRequired) obj);

    public int CompareTo(object obj, IComparer comp)
    {
      CSharpCodeGeneratorShared.OutputRequired outputRequired = (CSharpCodeGeneratorShared.OutputRequired) obj;
      if (this != null)
      {
        if (outputRequired != null)
        {
          int thisTag = this._tag;
          int otherTag = outputRequired._tag;
          if (thisTag == otherTag)
            return 0;
          else
            return thisTag - otherTag;
        } 
        else
          return 1;
      }
      else
      {
        if (outputRequired != null)
          return -1;
        return 0;
      }
    }

    /// <summary>
    /// The hash is just the tag, 0 or 1, and comp is not used.
    /// </summary>
    public int GetHashCode(IEqualityComparer comp)
    {
      if (this != null)
        return this._tag;
      return 0;
    }

    public sealed override int GetHashCode() => 
      this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);

    /// <summary>
    /// Returns false for null or for an object of any other type; otherwise the tags are compared.
    /// </summary>
    public bool Equals(object obj, IEqualityComparer comp)
    {
      if (this != null)
      {
        CSharpCodeGeneratorShared.OutputRequired outputRequired = obj as CSharpCodeGeneratorShared.OutputRequired;
        if (outputRequired != null)
        {
          int thisTag = this._tag;
          int otherTag = outputRequired._tag;
          return thisTag == otherTag;
        } 
        else
          return false;
      } 
      else
        return !(obj != null);
    }

    public bool Equals(CSharpCodeGeneratorShared.OutputRequired obj)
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
        return !(obj != null);
    }

    /// <summary>
    /// A null or foreign argument gives false before the typed Equals is called.
    /// </summary>
    public sealed override bool Equals(object obj)
    {
      CSharpCodeGeneratorShared.OutputRequired other = obj as CSharpCodeGeneratorShared.OutputRequired;
      return other != null && this.Equals(other);
    }
  }

  /// <summary>
  /// Callback object used by EmitSetWithGapsTo that keeps both writers as fields for use on every
  /// visited item.
  /// </summary>
  [Serializable]
  internal sealed class ItemWithGapEmitter<a> : FSharpFunc<a, Unit>
  {
    public FSharpFunc<string, Unit> output;
    public FSharpFunc<a, Unit> emitItem;

    [DebuggerNonUserCode]
    internal ItemWithGapEmitter(FSharpFunc<string, Unit> output, FSharpFunc<a, Unit> emitItem)
    {
      this.output = output;
      this.emitItem = emitItem;
    }

    /// <summary>
    /// Emits the item first and the empty separator line second. Swapping these would put the gap
    /// before each item instead of after it.
    /// </summary>
    public override Unit Invoke(a item)
    {
      this.emitItem.Invoke(item);
      // Returns whatever unit value the output call returns.
      return this.output.Invoke("");
    }
  }
}

namespace App.Diagnostics
{
  /// <summary>
  /// Builds the ruler comment once, when the type is first initialized, and shares it through
  /// CSharpCodeGeneratorShared.Ruler.
  /// </summary>
  internal static class RulerHolder
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly BasicCSharpTree RulerComment;

    /// <summary>
    /// Runs once per application domain, before RulerComment is first read.
    /// </summary>
    static RulerHolder()
    {
      RulerComment = BasicCSharpTree.NewComment(
        "-------------------------------------------------------------------------------------------------------------------------------"
        );
    }
  }

  /// <summary>
  /// Keeps one curried factory that takes a YYType and then a list of argument trees and returns a
  /// tree calling the named read function.
  /// </summary>
  internal static class ReaderSetup
  {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    internal static readonly FSharpFunc<YYType, FSharpFunc<FSharpList<BasicCSharpTree>, BasicCSharpTree>> ReadParserFactory;

    static ReaderSetup()
    {
      // Joins the two parts with %P() placeholders, so the format string produces
      // "ReadPolymorphic".
      string format = PrintfModule.PrintFormatToStringThen<string>(
        new PrintfFormat<string, Unit, string, string, Tuple<string, string>>(
          "%P()%P()", 
          new object[2] { "Read", "Polymorphic" }, 
          null));
      CSharpReaderCodeGenerator.ParseFunctionSymmetry parseFunctionSymmetry = CSharpReaderCodeGenerator.ParseFunctionSymmetry.ParseHeaderAndContent;
      // The invoker is given that name and the header-and-content symmetry and is stored under the
      // function type of the field.
      ReadParserFactory = new CSharpReaderCodeGenerator.NamedParseFunctionInvoker(format, parseFunctionSymmetry);
    }
  }
}
