using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static Microsoft.FSharp.Core.LanguagePrimitives;
using static YYTypeModule;

using AR = AssemblyReflection;

public static partial class AssemblyReflection
{
    /// <summary>True when t derives from, or implements, baseType and is not baseType itself.</summary>
    public static bool IsBasedOn(YYType baseType, YYType t)
    {
        return t.systemType != baseType.systemType && baseType.systemType.IsAssignableFrom(t.systemType);
    }

    /// <summary>A class or struct marked [DataContract] (enums are parsed as enums).</summary>
    public static bool IsDataContractClass(YYType t)
    {
        return !t.systemType.IsEnum && CustomAttributesInclude<DataContractAttribute>(t.systemType.CustomAttributes);
    }

    public static bool IsStepThrough(YYType t)
    {
        return CustomAttributesInclude<GMSCLibrary.GMSCStepThroughAttribute>(t.systemType.CustomAttributes);
    }

    public static bool IsNotifyCreatedSysType(Type sysType)
    {
        return CustomAttributesInclude<GMSCLibrary.GMSCNotifyCreatedAttribute>(sysType.CustomAttributes);
    }

    public static bool IsParentNodeSysType(Type sysType)
    {
        return CustomAttributesInclude<GMSCLibrary.GMSCParentNodeAttribute>(sysType.CustomAttributes);
    }

    /// <summary>Every instance property, public or not, so a non-public [DataMember] is reported.</summary>
    public static FSharpList<PropertyInfo> PropertiesInSysType(Type sysType)
    {
        return ListModule.OfArray(sysType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));
    }

    /// <summary>Every instance field, public or not, so a non-public [DataMember] is reported.</summary>
    public static FSharpList<FieldInfo> FieldsInType(YYType t)
    {
        return ListModule.OfArray(t.systemType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));
    }

    public static bool TypeIsPublic(YYType t)
    {
        return t.systemType.IsPublic || t.systemType.IsNestedPublic;
    }

    public static bool TypeHasPublicNonGenericDefaultConstructor(YYType t)
    {
        Type sysType = t.systemType;
        return !sysType.ContainsGenericParameters && (sysType.IsValueType || sysType.GetConstructor(Type.EmptyTypes) != null);
    }

    /// <summary>The enum's underlying integer type, in which its values are stored.</summary>
    public static YYType FittingIntegerTypeForEnum(YYType enumType)
    {
        return MakeYYType(Enum.GetUnderlyingType(enumType.systemType));
    }
}

public static partial class YYTypeModule
{
    public static bool IsClassOrInterface(YYType yyType)
    {
        return yyType.systemType.IsClass || yyType.systemType.IsInterface;
    }
}

public static partial class ResultModule
{
    /// <summary>
    /// Keeps the values of Ok Some results in order; any error makes the whole an error holding
    /// every error.
    /// </summary>
    public static FSharpResult<FSharpList<U>, FSharpList<TError>> ListChooseResults<T, U, TError>(FSharpFunc<T, FSharpResult<FSharpOption<U>, TError>> chooser, FSharpList<T> xs)
    {
        return ChooseOkOrErrors(xs, chooser, FSharpList<U>.Empty, FSharpList<TError>.Empty);
    }
}

public static partial class StringModule
{
    public static string ListToSeparatedText<T>(string separator, FSharpFunc<T, string> toString, FSharpList<T> xs)
    {
        return JoinSeparated(separator, toString, new FSharpRef<string>(""), xs);
    }
}

public static partial class TypeTagHarvesting
{
    internal static bool WherePropertyIsTheTypeTag(PropertyInfo prop)
    {
        return AR.CustomAttributesInclude<GMSCLibrary.GMSCTypeTagAttribute>(prop.CustomAttributes);
    }

    internal static string PropertyNamesFromList(FSharpList<PropertyInfo> properties)
    {
        return StringModule.ListToSeparatedText(", ", FuncConvert.FromFunc<PropertyInfo, string>(p => p.Name), properties);
    }

    /// <summary>
    /// An abstract type has no instance to read the tag from, so its value is supplied with the
    /// object (None); a concrete type's value is read from a new instance.
    /// </summary>
    internal static FSharpResult<FSharpOption<string>, string> TagPropertyValueFor(YYType typ, MethodInfo tagGetterMethod)
    {
        if (typ.systemType.IsAbstract)
            return FSharpResult<FSharpOption<string>, string>.NewOk(null);
        return ReadTagValue(typ, tagGetterMethod, null);
    }
}

public static partial class TypeHarvesting
{
    /// <summary>
    /// The concrete [DataContract] types are the roots (each gets a file entry point); every
    /// [DataContract] type is a candidate to join the closure as a derived class.
    /// </summary>
    internal static Tuple<FSharpSet<YYType>, FSharpList<YYType>> HarvestedForRootTypesAndCandidateClasses<TAssembly>(FSharpList<TAssembly> assemblies)
        where TAssembly : Assembly
    {
        FSharpList<YYType> candidates = ListModule.Concat(ListModule.Map(FuncConvert.FromFunc((TAssembly asm) =>
            AR.TypesInAssemblyWhere(FuncConvert.FromFunc((Type t) => AR.IsDataContractClass(MakeYYType(t))), asm)), assemblies));
        FSharpSet<YYType> roots = new FSharpSet<YYType>(candidates.Where(t => !t.systemType.IsAbstract));
        return new Tuple<FSharpSet<YYType>, FSharpList<YYType>>(roots, candidates);
    }

    public static FSharpOption<YYType> CarrierTypeFor(YYType t, FSharpMap<YYType, TranslatableTypes.TranslationFunctionInfo> translatableTypes)
    {
        FSharpOption<TranslatableTypes.TranslationFunctionInfo> info = MapModule.TryFind(t, translatableTypes);
        return info == null ? null : FSharpOption<YYType>.Some(info.Value.CarrierType);
    }

    internal static void AccumulateRequiredTypesForList(FSharpMap<YYType, TranslatableTypes.TranslationFunctionInfo> translatableTypes, FSharpRef<FSharpSet<YYType>> result, FSharpRef<FSharpList<string>> errors, FSharpList<YYType> types)
    {
        foreach (YYType t in types)
            AccumulateRequiredTypes(translatableTypes, result, errors, t);
    }

    /// <summary>The roots and every type they need, with the errors found on the way.</summary>
    internal static Tuple<FSharpSet<YYType>, FSharpList<string>> AllTypesNeededBy(FSharpList<YYType> roots, FSharpMap<YYType, TranslatableTypes.TranslationFunctionInfo> translatableTypes)
    {
        var result = new FSharpRef<FSharpSet<YYType>>(SetModule.Empty<YYType>());
        var errors = new FSharpRef<FSharpList<string>>(FSharpList<string>.Empty);
        AccumulateRequiredTypesForList(translatableTypes, result, errors, roots);
        return new Tuple<FSharpSet<YYType>, FSharpList<string>>(result.contents, errors.contents);
    }

    /// <summary>
    /// A candidate joins when it carries a type tag (so a dispatcher can identify it) and derives
    /// from one of the types.
    /// </summary>
    internal static bool IdentifiableClassDerivesFromAnyIn(FSharpSet<YYType> types, YYType candidateClass)
    {
        return TypeTagHarvesting.SysTypeHasTagField(candidateClass.systemType) && types.Any(t => AR.IsBasedOn(t, candidateClass));
    }

    internal static FSharpSet<YYType> AllDispatcherBaseTypes(FSharpList<DynamicDispatchDetails> dispatchDetails)
    {
        return new FSharpSet<YYType>(dispatchDetails.Select(d => d.dispatchBase.tagHostClass));
    }

    /// <summary>The [DataMember] slots of the class, in the order they are written.</summary>
    public static FSharpList<YYSlotInfo> AllPropertiesToVisitInClass(YYType typ)
    {
        return AllDataMemberPropertyDetailForClass(typ).Item1;
    }

    /// <summary>
    /// A required member that is written even at its default value, with no ShouldSerialize
    /// method, is always present; any other may be missing from the file.
    /// </summary>
    internal static SlotPresence PresenceGivenBy(DataMemberParams dataMemberParams, YYType recordType, string slotName)
    {
        FSharpOption<MethodInfo> shouldSerialize = GetShouldSerialiseFunctionIfPresent(recordType, slotName);
        if (dataMemberParams.DMPIsRequired && dataMemberParams.DMPEmitDefaultValue && shouldSerialize == null)
            return SlotPresence.SlotAlwaysPresent;
        return SlotPresence.NewSlotMightBeMissing(dataMemberParams.DMPEmitDefaultValue, shouldSerialize);
    }

    internal static string FieldErrorMessage(FieldInfo fieldInfo)
    {
        return $"[DataMember] field error: Field must be public for '{TypeToCSharpSyntax(MakeYYType(fieldInfo.DeclaringType))}' field '{fieldInfo.Name}'.";
    }

    internal static FSharpList<YYSlotInfo> OrderedForTheForLoop(FSharpList<YYSlotInfo> slots)
    {
        return ListModule.OfSeq(slots.OrderBy(slot => slot, new JsonFieldNameComparer()));
    }

    /// <summary>The name in the file: the [DataMember] Name when given, else the member's name.</summary>
    public static string SerialisedNameFromSlotInfo(YYSlotInfo slotInfo)
    {
        return slotInfo.slotPersistName == null ? slotInfo.slotName : slotInfo.slotPersistName.Value;
    }

    internal static object[] HarvestFields(Harvest h)
    {
        return new object[] { h.rootTypes, h.primaryClosureOfTypes, h.dispatcherBaseTypes, h.dispatchTargets,
            h.generatedExactTypeParsersNeeded, h.primaryClosureTypesWithoutGeneratedExactTypeParsers, h.listParsersNeeded,
            h.dictionaryParsersNeeded, h.arrayParsersNeeded, h.enumsNeeded, h.translationNeeded, h.translatableTypes, h.typeTagsMap };
    }

    /// <summary>Field by field in declaration order; a null harvest sorts first.</summary>
    internal static int CompareHarvestWithComparer(IComparer comp, Harvest harvest, object obj, Harvest other, Unit unitVar)
    {
        if (other == null)
            return 1;
        object[] a = HarvestFields(harvest), b = HarvestFields(other);
        for (int i = 0; i < a.Length; i++)
        {
            int c = HashCompare.GenericComparisonWithComparerIntrinsic(comp, a[i], b[i]);
            if (c != 0)
                return c;
        }
        return 0;
    }

    internal static int CompareHarvest(Harvest harvest, Harvest other, Unit unitVar)
    {
        return CompareHarvestWithComparer(LanguagePrimitives.GenericComparer, harvest, other, other, unitVar);
    }

    internal static bool HarvestEqualsWithComparer(Harvest harvest, Harvest other, IEqualityComparer comp, Unit unitVar)
    {
        object[] a = HarvestFields(harvest), b = HarvestFields(other);
        return Enumerable.Range(0, a.Length).All(i => HashCompare.GenericEqualityWithComparerIntrinsic(comp, a[i], b[i]));
    }

    internal static bool HarvestEquals(Harvest harvest, Harvest other, Unit unitVar)
    {
        object[] a = HarvestFields(harvest), b = HarvestFields(other);
        return Enumerable.Range(0, a.Length).All(i => HashCompare.GenericEqualityERIntrinsic(a[i], b[i]));
    }
}
