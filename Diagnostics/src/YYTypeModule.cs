/*
 * Models a System.Type as a YYType record holding a name, a leaf name, generic arguments and the
 * original Type. It builds this record recursively from reflection, renders it in C# syntax and
 * orders it. Ordering and equality use only the name and then the generic arguments in turn,
 * ignoring the leaf name and the Type. Hashing uses the name alone, so equal values hash equally.
 */
using System;
using System.Diagnostics;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

public static partial class YYTypeModule
{
    internal static int CompareTypeLists(FSharpList<YYType> list1, FSharpList<YYType> list2)
    {
        // The lists compare element by element, and a list that is a prefix of the other sorts
        // first, so [Int32] against [Int32; String] gives -1.
        if (list1.IsEmpty)
            return list2.IsEmpty ? 0 : -1;
        if (list2.IsEmpty)
            return 1;
        // The first pair of heads that differ decides the result.
        int result = YYType.compare(list1.Head, list2.Head);
        if (result != 0)
            return result;
        return CompareTypeLists(list1.Tail, list2.Tail);
    }

    public static YYType MakeYYType(Type systemType)
    {
        FSharpList<YYType> genArgs;
        // A single-dimension array gets its element type as its only generic argument, so int[]
        // yields one argument built from Int32.
        if (SysTypeModule.IsSysTypeSingleDimensionArray(systemType))
        genArgs = FSharpList<YYType>.Cons(MakeYYType(systemType.GetElementType()), FSharpList<YYType>.Empty); else
        {
            // For other types, GenericTypeArguments holds the closed type arguments and is empty
            // for non-generic types; each argument is converted recursively.
            var array = systemType.GenericTypeArguments;
          if (array == null)
          {
              throw new ArgumentNullException(nameof (array));
          }
          YYType[] yyTypes = new YYType[array.Length];
          for (int index = 0; index < yyTypes.Length; ++index)
            yyTypes[index] = MakeYYType(array[index]);
          genArgs = ListModule.OfArray(yyTypes);
        }
          // The first tuple item becomes Name, which drives comparison and rendering, and the
          // second becomes LeafName.
          Tuple<string, string> tuple = SysTypeModule.RootNameFromSystemType(systemType);
          string name = tuple.Item1;
          string leafName = tuple.Item2;
          return new YYType(name, leafName, genArgs, systemType);
    }

    public static bool IsTypeWithName(string expectedName, YYType yyType) => string.Equals(yyType.Name, expectedName);

    public static string TypeToCSharpSyntax(YYType yyType)
    {
        // A type named "[]" must carry exactly one generic argument, its element, which is
        // rendered with "[]" after it; an element rendered as "Int32" gives "Int32[]". Any other
        // argument count throws.
        if (string.Equals(yyType.Name, "[]"))
        {
            FSharpList<YYType> genericTypeArgs = yyType.GenericTypeArgs;
            if (!genericTypeArgs.IsEmpty && genericTypeArgs.Tail.IsEmpty)
            {
                YYType head = genericTypeArgs.Head;
                string csharpSyntax = TypeToCSharpSyntax(head);
                return $"{csharpSyntax}[]";
            }
            throw new Exception("Internal compiler error: Unexpected representation of arrays in YYType.");
        }
        string name = yyType.Name;
        FSharpList<YYType> typeArgs = yyType.GenericTypeArgs;
        string typeArgsText;
        if (typeArgs.IsEmpty)
        {
          typeArgsText = "";
        }
        else
        {
          // Type arguments are rendered recursively and joined with commas inside angle brackets,
          // so nested generics render at every level.
          typeArgsText = "<" + StringModule.ListToSeparatedText(",", FuncConvert.FromFunc<YYType, string>(TypeToCSharpSyntax), typeArgs) + ">";
        }
        return $"{name}{typeArgsText}";
    }

    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class YYType : IComparable
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string baseName;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal string leafSegment;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal FSharpList<YYType> typeArgs;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal Type systemType;

        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public string Name => baseName;

        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public string LeafName => leafSegment;

        [CompilationMapping(SourceConstructFlags.Field, 2)]
        public FSharpList<YYType> GenericTypeArgs => typeArgs;

        [CompilationMapping(SourceConstructFlags.Field, 3)]
        public Type Type => systemType;

        public YYType(string name, string leafName, FSharpList<YYType> genericTypeArgs, Type type)
        {
          this.baseName = name;
          this.leafSegment = leafName;
          this.typeArgs = genericTypeArgs;
          this.systemType = type;
        }

        /// <summary>
        /// Uses F# "%+A" structured formatting of the record.
        /// </summary>
        public override string ToString() => ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<YYType, string>>(new PrintfFormat<FSharpFunc<YYType, string>, Unit, string, string, YYType>("%+A")).Invoke(this);

        public static int compare(YYType t1, YYType t2)
        {
          // When the names differ, string.CompareTo decides, and it compares using the current
          // culture.
          if (!string.Equals(t1.Name, t2.Name))
            return t1.Name.CompareTo(t2.Name);
          FSharpList<YYType> genericTypeArgs1 = t1.GenericTypeArgs;
          FSharpList<YYType> genericTypeArgs2 = t2.GenericTypeArgs;
          return CompareTypeLists(genericTypeArgs1, genericTypeArgs2);
        }

        public override bool Equals(object yobj)
        {
          YYType that = yobj as YYType;
          if (that != null)
          {
            return YYType.compare(this, that) == 0;
          }
          return false;
        }

        /// <summary>
        /// Hashing only Name stays consistent with Equals, because values that compare equal have
        /// equal names.
        /// </summary>
        public override int GetHashCode() => this.Name.GetHashCode();

        int IComparable.CompareTo(object yobj)
        {
          YYType yyType = yobj as YYType;
          if (yyType != null)
          {
            return YYType.compare(this, yyType);
          }
          // Values that are not YYType, null included, cannot be compared.
          throw new ArgumentException("cannot compare values of different types", nameof (yobj));
        }
    }
}
