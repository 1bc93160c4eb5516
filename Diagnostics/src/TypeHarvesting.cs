/*
 * Loads assemblies by reflection and works out every type a generated deserialiser must handle,
 * returning a Harvest record and any error messages. HarvestTypes drives the work. It collects
 * translation carriers first. It then grows the set of reached types from the roots, following
 * member types, type arguments, carriers, symbolic links and derived candidate classes, until a
 * pass adds nothing. Finally it sorts the reached types into parser categories and dispatch
 * tables. Per-member analysis goes through DoForDataMember and the property and field assessments,
 * which build YYSlotInfo values from SlotKind and SlotPresence. Most checks return error strings;
 * the translation-carrier step throws instead.
 */
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.Serialization;
using static Microsoft.FSharp.Core.LanguagePrimitives;
using static YYTypeModule;

using AR = AssemblyReflection;
using ListModule = Microsoft.FSharp.Collections.ListModule;
using SetModule = Microsoft.FSharp.Collections.SetModule;
using MapModule = Microsoft.FSharp.Collections.MapModule;

[CompilationMapping(SourceConstructFlags.Module)]
public static partial class TypeHarvesting
{

// ****************************************************************
// type harvesting
// ****************************************************************

/// selectHierarchyThatStartsAt : YYType -> YYType list -> YYType list
/// Selects those types t in a list of types allClasses such that either t = baseType, or t is a derived type of baseType. 
public static FSharpList<YYType> SelectHierarchyThatStartsAt(YYType baseType, FSharpList<YYType> allClasses)
{
  // A type counts as in the hierarchy when it equals baseType or AR.IsBasedOn reports it as
  // derived. The result keeps the order of allClasses.
  return ListModule.Filter<YYType>(FuncConvert.FromFunc((YYType t) => HashCompare.GenericEqualityIntrinsic(t, baseType) || AR.IsBasedOn(baseType, t)), allClasses);
}

/// Structural hash of a Harvest record.
internal static int ComputeHarvestHash(IEqualityComparer comp, Harvest harvest, Unit unitVar)
{
    // hash is the only state in this method. Each of the thirteen Harvest fields is folded in
    // once, in the reverse of the constructor's parameter order, so typeTagsMap goes in first.
    int hash = 0;
    // Each step folds one field's hash into hash with hash = C + (h + (hash << 6) + (hash >> 2)). With
    // hash = 0 the first step gives C + h. Fields are folded from last to first, so rootTypes goes
    // in last. Arithmetic wraps on overflow because C# is unchecked by default. If you reorder
    // these lines, the hash values change.
    hash = -1640531527 + (HashCompare.GenericHashWithComparerIntrinsic<FSharpMap<YYType, TypeTag.TypeTagInformation>>(comp, harvest.typeTagsMap) + ((hash << 6) + (hash >> 2)));
    hash = -1640531527 + (HashCompare.GenericHashWithComparerIntrinsic<FSharpMap<YYType, TranslatableTypes.TranslationFunctionInfo>>(comp, harvest.translatableTypes) + ((hash << 6) + (hash >> 2)));
    hash = -1640531527 + (HashCompare.GenericHashWithComparerIntrinsic<FSharpSet<YYType>>(comp, harvest.translationNeeded) + ((hash << 6) + (hash >> 2)));
    hash = -1640531527 + (HashCompare.GenericHashWithComparerIntrinsic<FSharpSet<YYType>>(comp, harvest.enumsNeeded) + ((hash << 6) + (hash >> 2)));
    hash = -1640531527 + (HashCompare.GenericHashWithComparerIntrinsic<FSharpSet<YYType>>(comp, harvest.arrayParsersNeeded) + ((hash << 6) + (hash >> 2)));
    hash = -1640531527 + (HashCompare.GenericHashWithComparerIntrinsic<FSharpSet<YYType>>(comp, harvest.dictionaryParsersNeeded) + ((hash << 6) + (hash >> 2)));
    hash = -1640531527 + (HashCompare.GenericHashWithComparerIntrinsic<FSharpSet<YYType>>(comp, harvest.listParsersNeeded) + ((hash << 6) + (hash >> 2)));
    hash = -1640531527 + (HashCompare.GenericHashWithComparerIntrinsic<FSharpSet<YYType>>(comp, harvest.primaryClosureTypesWithoutGeneratedExactTypeParsers) + ((hash << 6) + (hash >> 2)));
    hash = -1640531527 + (HashCompare.GenericHashWithComparerIntrinsic<FSharpSet<YYType>>(comp, harvest.generatedExactTypeParsersNeeded) + ((hash << 6) + (hash >> 2)));
    // dispatchTargets is an F# list, so its own GetHashCode(comp) is called directly instead of
    // the generic helper. The same comparer is still used for it as for every other field.
    hash = -1640531527 + (harvest.dispatchTargets.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
    hash = -1640531527 + (HashCompare.GenericHashWithComparerIntrinsic<FSharpSet<YYType>>(comp, harvest.dispatcherBaseTypes) + ((hash << 6) + (hash >> 2)));
    hash = -1640531527 + (HashCompare.GenericHashWithComparerIntrinsic<FSharpSet<YYType>>(comp, harvest.primaryClosureOfTypes) + ((hash << 6) + (hash >> 2)));
    hash = -1640531527 + (HashCompare.GenericHashWithComparerIntrinsic<FSharpSet<YYType>>(comp, harvest.rootTypes) + ((hash << 6) + (hash >> 2)));
    // A field added to Harvest needs its own line in this fold. Without it, two records that
    // differ only in that field would hash the same.
    return hash;
}

/// typeIsGenericList : YYType -> bool
/// the test for 'type System.Collections.Generic.List<T> = TY "System.Collections.Generic.List" [T]}'
public static bool TypeIsGenericList(YYType typ)
{
    // This matches the List base name with exactly one type argument. A non-null first tail means
    // the list is non-empty, and a null second tail means it has length 1. For example, List<int>
    // with args [int] passes, but the same name with args [] or [a; b] fails.
    return
        String.Equals(typ.baseName, "System.Collections.Generic.List") &&
        typ.typeArgs.TailOrNull != null &&
        typ.typeArgs.TailOrNull.TailOrNull == null;
}

/// typeIsDictionary : YYType -> bool
/// the test for 'type System.Collections.Generic.Dictionary<K,V> = TY "System.Collections.Generic.Dictionary" [K ; V]'
public static bool TypeIsDictionary(YYType typ)
{
    // This matches the Dictionary base name with exactly two type arguments. The first two tails
    // are non-null and the third is null. For example, [string; int] passes, while [string] or [a;
    // b; c] fails.
    return
        String.Equals(typ.baseName, "System.Collections.Generic.Dictionary") &&
        typ.typeArgs.TailOrNull != null &&
        typ.typeArgs.TailOrNull.TailOrNull != null &&
        typ.typeArgs.TailOrNull.TailOrNull.TailOrNull == null;
}

/// nonAbstractDataContractTypesFrom : FSharpSet<YYType> -> FSharpSet<YYType>
/// Selects those members of a set of types primaryClosureOfTypes that are non-abstract DataContract classes.
public static FSharpSet<YYType> NonAbstractDataContractTypesFrom(FSharpSet<YYType> primaryClosureOfTypes)
{
    // Abstract DataContract classes are left out because no exact-type parser is generated for
    // them. They can only be reached through dispatch.
    return SetModule.Filter<YYType>(FuncConvert.FromFunc((YYType t) => AR.IsDataContractClass(t) && !(t.systemType.IsAbstract)), primaryClosureOfTypes);
}

/// versionConstantOfType : YYType -> int option
/// If a type has a public constant int field GMSCVersion, return that value in Some; otherwise return None
public static FSharpOption<int> VersionConstantOfType(YYType yyType)
{
    // GetField(string) finds only public fields. A non-public field of this name therefore also
    // gives None.
    FieldInfo versionField = yyType.systemType.GetField("GMSCVersion");
    // A null FieldInfo means the type has no public field with this name. At run time a null
    // FSharpOption is None, so returning null here gives None to the caller.
    if (versionField == null)
    {
        return null;
    }
    else if (versionField.IsPublic && versionField.IsStatic && versionField.IsLiteral)
    {
        // Reaching here means the field is a public static const. Its value is stored in metadata,
        // so it can be read without creating an instance of the type.
        object constantValue;

        // For const int GMSCVersion = 3 the raw value is a boxed int 3. The pattern below unpacks
        // it to Some 3.
        constantValue = versionField.GetRawConstantValue();
        // The raw constant keeps its declared type. A const long or short is not boxed as int, so
        // it yields None rather than being converted.
        if (constantValue is int version)
        {
            return FSharpOption<int>.Some(version);
        }
        else
        {
            return null;
        }
    }
    else
    {
        // This branch covers a field that exists but is not a public static const. For example, a
        // static readonly int GMSCVersion has IsLiteral false and lands here, giving None.
        return null;
    }
}

/// findTranslationMethodInClass : Type -> (TranslationFunctionParametersInfo * YYType) option
public static FSharpOption<Tuple<TranslatableTypes.TranslationFunctionParametersInfo, YYType>> FindTranslationMethodInClass(Type typ)
{
    // GetMethods with no binding flags returns the public instance and static methods, inherited
    // ones included. A GetTranslation declared on a base class therefore also counts toward the
    // single match required below.
    MethodInfo[] methods = typ.GetMethods();
    FSharpList<MethodInfo> translationMethods = 
        SeqModule.ToList(SeqModule.Filter(FuncConvert.FromFunc((MethodInfo method) =>
            {
                if (String.Equals(method.Name, "GetTranslation") && !String.Equals(method.ReturnType.Name, "System.Void"))
                {
                    return method.IsPublic;
                }
                else
                {
                    return false;
                }
            }),
            methods));

    // Exactly one public GetTranslation method must exist. Zero matches, or overloads giving two
    // or more, yield None. The caller turns None into an error for the carrier class.
    if (translationMethods.TailOrNull != null && translationMethods.TailOrNull.TailOrNull == null)
    {
        // The list has length one at this point, so HeadOrDefault is its only element and cannot
        // be the default.
        MethodInfo translationMethod = translationMethods.HeadOrDefault;
        // The return type of GetTranslation becomes the type this carrier translates to.
        // HarvestedForTranslationCarriers uses it as the map key, so two carriers returning the
        // same type clash there.
        YYType returnType = MakeYYType(translationMethod.ReturnType);
        ParameterInfo[] parameterInfos = translationMethod.GetParameters();

        // Only nullary methods and methods with one deserialiser-context parameter are accepted.
        // Any other arity gives None.
        switch (parameterInfos.Length)
        {
            // A parameterless GetTranslation is recorded as TranslationFunctionWithoutContext,
            // paired with the return type.
            case 0:
                return FSharpOption<Tuple<TranslatableTypes.TranslationFunctionParametersInfo, YYType>>.Some(new Tuple<TranslatableTypes.TranslationFunctionParametersInfo, YYType>
                    (TranslatableTypes.TranslationFunctionParametersInfo.TranslationFunctionWithoutContext, returnType));

            case 1:
                // Only the declared type of the single parameter is inspected. The parameter's own
                // name and any default value play no part.
                Type parameterType = parameterInfos[0].ParameterType;

                // The parameter type is compared by simple Name only, not by full name. A type
                // with the same short name in another namespace would also be accepted.
                if (String.Equals(parameterType.Name, typeof(GMSCLibrary.GMSCDeserialiserBase).Name))
                {
                    return FSharpOption<Tuple<TranslatableTypes.TranslationFunctionParametersInfo, YYType>>.Some(new Tuple<TranslatableTypes.TranslationFunctionParametersInfo, YYType>
                        (TranslatableTypes.TranslationFunctionParametersInfo.TranslationFunctionWithContext, returnType));
                }
                else
                {
                    return null;
                }

            default:
                return null;
        }
    }
    else
    {
        return null;
    }
}

// * Other type harvesting functions
// ---------------------------------

/// harvestedForTranslationCarriers : Assembly list -> Map<YYType, TranslationFunctionInfo>
internal static FSharpMap<YYType, TranslatableTypes.TranslationFunctionInfo> 
    HarvestedForTranslationCarriers<TAssembly>(FSharpList<TAssembly> assemblies)
    where TAssembly : System.Reflection.Assembly
{
    // The types of all assemblies are concatenated in the order the assemblies were given and then
    // scanned as one list. The lambda decides for each type whether it is a carrier (Ok with
    // Some), irrelevant (Ok with None) or a broken carrier (Error with a message).
    FSharpResult<FSharpList<Tuple<YYType, TranslatableTypes.TranslationFunctionInfo>>, FSharpList<string>> tupleOR =
        ResultModule.ListChooseResults<Type, Tuple<YYType, TranslatableTypes.TranslationFunctionInfo>, string>(
            FuncConvert.FromFunc((Type typ) =>
            {
                // A type is a translation carrier only when it has both attributes, is closed and
                // is concrete. Other types map to Ok(None) and are skipped silently rather than
                // reported.
                if (AR.CustomAttributesInclude<DataContractAttribute>(typ.CustomAttributes) &&
                    AR.CustomAttributesInclude<GMSCLibrary.GMSCTypeTranslatorAttribute>(typ.CustomAttributes) &&
                    !typ.IsGenericTypeDefinition && // GMSC.GMSCTypeTranslator may not be used with open generic types.
                    !typ.IsAbstract)
                {
                    // The carrier class is kept inside TranslationFunctionInfo. The tuple's key,
                    // set below, is the translated-to type instead.
                    YYType tyYYT = MakeYYType(typ);
                    FSharpOption<Tuple<TranslatableTypes.TranslationFunctionParametersInfo, YYType>> rOTRYYT = TypeHarvesting.FindTranslationMethodInClass(typ);
                    if (rOTRYYT == null)
                    {
                        // The carrier is rendered with TypeToCSharpSyntax, so the message names
                        // the class in C# form.
                        string infoKeyYYT = $"Compatible GetTranslation() method missing from [GMSCTypeTranslator] class '{YYTypeModule.TypeToCSharpSyntax(tyYYT)}'";
                        return FSharpResult<FSharpOption<Tuple<YYType, TranslatableTypes.TranslationFunctionInfo>>, string>.NewError(infoKeyYYT);
                    }
                    else
                    {
                        // The map key is the translation method's return type, not the carrier
                        // class. Lookups through translatableTypes are therefore by the
                        // translated-to type.
                        YYType rYYT = rOTRYYT.Value.Item2;
                        // Item1 records whether GetTranslation needs a deserialiser-context
                        // argument, as worked out by FindTranslationMethodInClass.
                        TranslatableTypes.TranslationFunctionParametersInfo translationMethodParametersInfoPOnly = rOTRYYT.Value.Item1;

                        TranslatableTypes.TranslationFunctionInfo translationFunctionInfo =
                            new TranslatableTypes.TranslationFunctionInfo(tyYYT, translationMethodParametersInfoPOnly, translationMethodParametersInfoPOnly);
                        return FSharpResult<FSharpOption<Tuple<YYType, TranslatableTypes.TranslationFunctionInfo>>, string>.NewOk(
                            FSharpOption<Tuple<YYType, TranslatableTypes.TranslationFunctionInfo>>.Some(new Tuple<YYType, TranslatableTypes.TranslationFunctionInfo>(rYYT, translationFunctionInfo)));
                    }
                }
                else
                {
                    // Ok(None) drops this type from the result without producing an error.
                    return FSharpResult<FSharpOption<Tuple<YYType, TranslatableTypes.TranslationFunctionInfo>>, string>.NewOk(null); // 'None'
                }
            }),
            ListModule.Concat(ListModule.Map(FuncConvert.FromFunc((TAssembly asm) => SeqModule.ToList<Type>(asm.GetTypes())), assemblies)));

    // Errors from all carriers are gathered before throwing, so one exception message lists every
    // bad carrier. The message is a header line followed by one line per error.
    if (tupleOR.Tag == FSharpResult<FSharpList<Tuple<YYType, TranslatableTypes.TranslationFunctionInfo>>, FSharpList<string>>.Tags.Error)
    {
        FSharpList<string> errors = tupleOR.ErrorValue;
        // The header is consed in front of the per-carrier messages. For two bad carriers the
        // exception text has three lines joined by Environment.NewLine.
        FSharpList<string> errorList = FSharpList<string>.Cons("Some [GMSCTypeTranslator] types have errors.", errors);
        throw new Exception(StringModule.ListToSeparatedText<string>(Environment.NewLine, FuncConvert.FromFunc((string x) => x), errorList));
    }
    // From here on every carrier has a valid GetTranslation method. Only key clashes remain to be
    // checked.
    FSharpList<Tuple<YYType, TranslatableTypes.TranslationFunctionInfo>> typeTranslationTuples = tupleOR.ResultValue;
    // Only the keys are checked for distinctness. Two different carrier classes whose
    // GetTranslation methods return the same type still count as a clash.
    FSharpList<YYType> typesListRIGNORE = ListModule.Distinct(ListModule.Map(FuncConvert.FromFunc((Tuple<YYType, TranslatableTypes.TranslationFunctionInfo> tupleT) => tupleT.Item1), typeTranslationTuples));
    // A key occurring twice shrinks the distinct list. Comparing lengths catches that before
    // MapModule.OfList would quietly keep only one entry. For example, three tuples with two
    // distinct keys give 3 != 2 and throw.
    if (typeTranslationTuples.Length != typesListRIGNORE.Length)
    {
        throw new Exception("Clash in [GMSCTypeTranslator] types imported from assemblies.");
    }
    // Every key is unique at this point, so OfList keeps every checked tuple as its own entry.
    return MapModule.OfList<YYType, TranslatableTypes.TranslationFunctionInfo>(typeTranslationTuples);
}

/// castStringOption : obj -> string option
/// Convert the output of `cas.NamedArguments` into an option.
public static FSharpOption<String> CastStringOption(object objct)
{
    // The cast throws if the named argument is not a string. Null, empty and whitespace-only names
    // are all treated as absent. Other names are trimmed, so " Id " becomes "Id".
    string chars = (string)objct;
    if (String.IsNullOrWhiteSpace(chars))
    {
        return null; // i.e. 'None'
    }
    else
    {
        string trimmed = chars.Trim();
        return FSharpOption<string>.Some(trimmed);
    }
}

/// doForDataMember : list<CustomAttributeData> -> DataMemberParams option
/// Grab the DataMemberParams record value if there is one, otherwise return None
public static FSharpResult<FSharpOption<DataMemberParams>, string> DoForDataMember(IEnumerable<CustomAttributeData> customAttributes)
{
    // The attribute is looked up by its full type name string. With no match the option is null,
    // and the method takes the Ok(None) branch at the end.
    FSharpOption<CustomAttributeData> customAttributeOption = AssemblyReflection.FindCustomAttribute("System.Runtime.Serialization.DataMemberAttribute", customAttributes);
    if (customAttributeOption != null)
    {
        CustomAttributeData dataMemberAttribute = customAttributeOption.Value;
        // Only these three named arguments are accepted on DataMember. Any other named argument
        // makes the validator return an error, which is forwarded to the caller.
        FSharpResult<IList<CustomAttributeNamedArgument>, string> validated =
            AR.ValidateCustomAttributesNamedArgsAgainst(
                ListModule.OfArray(new string[]{ "EmitDefaultValue", "IsRequired", "Name" }),
                dataMemberAttribute);
               
        // Validation runs before any argument is read. For example, [DataMember(Order = 1)] uses a
        // named argument outside the accepted three, so the validator's error is returned and no
        // DataMemberParams is built.
        int tag = validated.Tag;
        if (tag == FSharpResult<IList<CustomAttributeNamedArgument>, string>.Tags.Ok)
        {
            IList<CustomAttributeNamedArgument> customAttributeArgs = validated.ResultValue;
            // The third argument of each call, true, false and None, matches the defaults
            // DataMemberAttribute itself has for EmitDefaultValue, IsRequired and Name. The Name
            // argument goes through CastStringOption, so a blank name ends up as None.
            return FSharpResult<FSharpOption<DataMemberParams>, string>.NewOk(
                FSharpOption<DataMemberParams>.Some(
                    new DataMemberParams(
                        AR.GetCustomAttributeArg<bool>(FuncConvert.FromFunc((object x) => (bool)x), "EmitDefaultValue", true, customAttributeArgs),
                        AR.GetCustomAttributeArg<bool>(FuncConvert.FromFunc((object x) => (bool)x), "IsRequired", false, customAttributeArgs),
                        AR.GetCustomAttributeArg<FSharpOption<string>>(FuncConvert.FromFunc((object x) => TypeHarvesting.CastStringOption(x)), "Name", null, customAttributeArgs)
                        )));
        }
        else
        {
            // Forward Error
            return FSharpResult<FSharpOption<DataMemberParams>, string>.NewError(validated.ErrorValue);
        }
  }
  else
  {
      // No DataMember attribute means the member is not serialised. This is Ok(None), not an
      // error.
      return FSharpResult<FSharpOption<DataMemberParams>, string>.NewOk(null);
  }
}

/// <summary>
/// GetMethod matches names case-sensitively and propertyOrFieldName is used verbatim. A member
/// named count therefore needs a method named ShouldSerializecount. SlotPresence.SlotMightBeMissing
/// holds a MethodInfo option of the kind returned here.
/// </summary>
public static FSharpOption<System.Reflection.MethodInfo> 
    GetShouldSerialiseFunctionIfPresent(YYType typ, string propertyOrFieldName)
{
    // The method name is built by convention. For example, a member "Count" is looked up as
    // "ShouldSerializeCount".
    string name = "ShouldSerialize" + propertyOrFieldName;
    // The empty Type array asks for a public overload with no parameters. Methods that take
    // parameters are not found.
    MethodInfo sysMethodOption = typ.systemType.GetMethod(name, new Type[]{});
    // No public parameterless method of that name exists on the type.
    if (sysMethodOption == null)
    {
        return null; // None
    }
    Type retunType = sysMethodOption.ReturnType;
    Type boolType = typeof(bool);
    // A method with the right name but a non-bool return is ignored rather than reported.
    if (retunType != boolType)
    {
        return null; // None
    }
    // Some carries the MethodInfo itself, so later code can read its name or declaring type.
    return FSharpOption<System.Reflection.MethodInfo>.Some(sysMethodOption);
}

/// symbolicLinkIfPresent : seq<CustomAttributeData> -> YYType option
/// Grab the YYType of a 'SymbolicLink' marked by a GMSCSymbolicLinkAttribute on an element or field
public static FSharpOption<YYType> SymbolicLinkIfPresent(IEnumerable<CustomAttributeData> customAttributes)
{
    // GetCustomAttribute picks the GMSCSymbolicLinkAttribute entry out of the attribute data. A
    // null option means the member carries no such attribute.
    FSharpOption<CustomAttributeData> maybeCustomAttributeData = AR.GetCustomAttribute<GMSCLibrary.GMSCSymbolicLinkAttribute>(customAttributes);
    // The attribute is used only when it has exactly one constructor argument and that argument is
    // a Type. Any other shape silently yields None.
    if (maybeCustomAttributeData != null && maybeCustomAttributeData.Value.ConstructorArguments.Count == 1)
    {
        // ConstructorArguments holds the positional arguments as written. For example,
        // [GMSCSymbolicLink(typeof(Foo))] gives one argument whose ArgumentType is System.Type and
        // whose Value is typeof(Foo).
        CustomAttributeTypedArgument customAttributeArg = maybeCustomAttributeData.Value.ConstructorArguments[0];
        if (customAttributeArg.ArgumentType == typeof(System.Type))
        {
            // MakeYYType turns the Type into the YYType used across the harvest. The link target
            // can then enter the closure like any member type.
            return FSharpOption<YYType>.Some(MakeYYType((System.Type)customAttributeArg.Value));
        }
    }
    return null; // None
}

/// propertyErrorMessage : PropertyInfo -> bool -> bool -> bool -> string
internal static string PropertyErrorMessage(PropertyInfo propertyInfo, bool setterFound, bool getterFound, bool needsSpecialHandling)
{
    // Errors are built as a list of lists so the empty lists drop out when concatenated. No
    // separators are left behind for the checks that passed.
    FSharpList<FSharpList<string>> errors;
    // On the special-handling path only a missing getter is reported. Setter state is not checked
    // there.
    if (needsSpecialHandling)
    {
        // On this path the only possible message is the missing getter. errors therefore holds a
        // single inner list, which is either empty or has one entry.
        FSharpList<string> specialAccessDisposition;
        if(getterFound)
        {
            specialAccessDisposition = FSharpList<string>.Empty;
        }
        else
        {
            specialAccessDisposition = FSharpList<string>.Cons("Special field needs getter", FSharpList<string>.Empty);
        }
        errors = FSharpList<FSharpList<string>>.Cons(specialAccessDisposition, FSharpList<FSharpList<string>>.Empty);
    }
    else
    {
        FSharpList<string> accessorErrors;
        if (setterFound)
        {
            accessorErrors = FSharpList<string>.Empty;
        }
        else
        {
            accessorErrors = FSharpList<string>.Cons("Setter method needed (public)", FSharpList<string>.Empty);
        }

        FSharpList<string> getterErrors;
        if (getterFound)
        {
            getterErrors = FSharpList<string>.Empty;
        }
        else
        {
            getterErrors = FSharpList<string>.Cons("Getter method needed (public)", FSharpList<string>.Empty);
        }

        // The setter list comes before the getter list, so in the final text the setter message
        // precedes the getter message.
        errors = FSharpList<FSharpList<string>>.Cons(accessorErrors, FSharpList<FSharpList<string>>.Cons(getterErrors, FSharpList<FSharpList<string>>.Empty));
    }
    // For example, with both accessors missing the parts are "Setter method needed (public),
    // Getter method needed (public)".
    string specificErrors = 
        String.Join(", ", ListModule.Concat(errors));
    // For a property Bar on a class Foo that has only a public getter, the text is "[DataMember]
    // property error: Setter method needed (public) for '...' property 'Bar'.", where the quoted
    // type part is rendered by TypeToCSharpSyntax.
    string messageBuilt = 
        $"[DataMember] property error: {specificErrors} for '{YYTypeModule.TypeToCSharpSyntax(MakeYYType(propertyInfo.DeclaringType))}' property '{propertyInfo.Name}'.";
    return messageBuilt;
}

/// <summary>
/// GetFieldSlotKind repeats this logic with FieldSlot as the fallback. The two must stay in step if
/// the rules for slot kinds change.
/// </summary>
internal static SlotKind GetPropertySlotKind(PropertyInfo propertyInfo)
{
    // A symbolic-link attribute turns the slot into a SymbolicLinkSlot carrying the link type.
    // Without it the slot is a plain PropertySlot.
    FSharpOption<YYType> maybeSymbolicLink = TypeHarvesting.SymbolicLinkIfPresent(propertyInfo.CustomAttributes);
    // maybeSymbolicKind stays null (None) unless a link was found. The branch below tests the same
    // maybeSymbolicLink, so reading Value never meets a None.
    FSharpOption<SlotKind> maybeSymbolicKind = null;
    if(maybeSymbolicLink != null)
    {
        maybeSymbolicKind = FSharpOption<SlotKind>.Some(SlotKind.NewSymbolicLinkSlot(maybeSymbolicLink.Value));
    }

    SlotKind builtSlotKind;
    if(maybeSymbolicLink == null)
    {
        // PropertySlot returns one shared instance, so every plain property slot holds the same
        // SlotKind object.
        builtSlotKind = SlotKind.PropertySlot;
    }
    else
    {
        builtSlotKind = maybeSymbolicKind.Value;
    }
    return builtSlotKind;
}

/// propertyInfoAssessment : YYType -> PropertyInfo -> Result<YYSlotInfo option, string>
internal static FSharpResult<FSharpOption<YYSlotInfo>, string> PropertyInfoAssessment(YYType recordType, PropertyInfo propertyInfo)
{
    // DataMember parsing comes first. A property without the attribute returns Ok(None) before its
    // accessors are examined, so non-serialised properties need no public setter.
    FSharpResult<FSharpOption<DataMemberParams>, string> dataMemberParamsOption = 
        DoForDataMember(propertyInfo.CustomAttributes);

    if (dataMemberParamsOption.Tag == FSharpResult<FSharpOption<DataMemberParams>, string>.Tags.Ok)
    {
        FSharpOption<DataMemberParams> maybeDataMember = dataMemberParamsOption.ResultValue;
        if (maybeDataMember == null)
        {
            // Ok(None) lets the caller skip this property without recording an error.
            return FSharpResult<FSharpOption<YYSlotInfo>, string>.NewOk(null);
        }
        else
        {
            DataMemberParams dataMemberParams = maybeDataMember.Value;
            // A missing accessor and a non-public accessor are treated the same. Both fail this
            // test.
            bool setterFound = 
                propertyInfo.SetMethod == null ? false : propertyInfo.SetMethod.IsPublic;
            bool getterFound = 
                propertyInfo.GetMethod == null ? false : propertyInfo.GetMethod.IsPublic;
            // The slot is named after the CLR property. Any DataMember Name goes separately into
            // the persisted name.
            string slotName = propertyInfo.Name;
            // A DataMember property needs both a public getter and a public setter. With either
            // missing, the property becomes an error instead of a slot.
            if (setterFound && getterFound)
            {
                YYSlotInfo slotInfoBuilt;
                // The arguments follow YYSlotInfo's record order: the kind, the CLR name, the
                // member type, the presence rule and the optional persisted name.
                slotInfoBuilt = new YYSlotInfo(
                    TypeHarvesting.GetPropertySlotKind(propertyInfo),
                    slotName,
                    MakeYYType(propertyInfo.PropertyType),
                    TypeHarvesting.PresenceGivenBy(dataMemberParams, recordType, slotName),
                    dataMemberParams.DMPPersistName);
                FSharpOption<YYSlotInfo> someOfIt = FSharpOption<YYSlotInfo>.Some(slotInfoBuilt);
                return FSharpResult<FSharpOption<YYSlotInfo>, string>.NewOk(someOfIt);
            }
            else
            {
                // needsSpecialHandling is false here, so the message reports the setter and the
                // getter states separately.
                return FSharpResult<FSharpOption<YYSlotInfo>, string>.NewError(
                    TypeHarvesting.PropertyErrorMessage(propertyInfo, setterFound, getterFound, false));
            }
        }
    }
    else
    {
        return FSharpResult<FSharpOption<YYSlotInfo>, string>.NewError(dataMemberParamsOption.ErrorValue);
    }
}

/// getFieldSlotKind : FieldInfo -> SlotKind
internal static SlotKind GetFieldSlotKind(FieldInfo fieldInfo)
{
    // The rule is the same as for properties. A symbolic link overrides the FieldSlot kind.
    FSharpOption<YYType> maybeSymbolicLink = TypeHarvesting.SymbolicLinkIfPresent(fieldInfo.CustomAttributes);
    FSharpOption<SlotKind> maybeSymbolicKind = null;
    if (maybeSymbolicLink != null)
    {
        maybeSymbolicKind = FSharpOption<SlotKind>.Some(SlotKind.NewSymbolicLinkSlot(maybeSymbolicLink.Value));
    }

    SlotKind builtSlotKind;
    if (maybeSymbolicLink == null)
    {
        // FieldSlot, like PropertySlot, returns one shared instance.
        builtSlotKind = SlotKind.FieldSlot;
    }
    else
    {
        builtSlotKind = maybeSymbolicKind.Value;
    }
    return builtSlotKind;
}

/// fieldInfoAssessment : YYType -> FieldInfo -> Result<YYSlotInfo option,
///   string>
internal static FSharpResult<FSharpOption<YYSlotInfo>, string> FieldInfoAssessment(YYType recordType, FieldInfo fieldInfo)
{
    string slotName = fieldInfo.Name;
    FSharpResult<FSharpOption<DataMemberParams>, string> dataMemberParamsOption =
        DoForDataMember(fieldInfo.CustomAttributes);

    if (dataMemberParamsOption.Tag == FSharpResult<FSharpOption<DataMemberParams>, string>.Tags.Ok)
    {
        FSharpOption<DataMemberParams> maybeDataMember = dataMemberParamsOption.ResultValue;
        if (maybeDataMember == null)
        {
            return FSharpResult<FSharpOption<YYSlotInfo>, string>.NewOk(null);
        }
        else
        {
            DataMemberParams dataMemberParams = maybeDataMember.Value;
            // Only public fields can be slots. A non-public field marked DataMember is reported as
            // an error.
            if (fieldInfo.IsPublic)
            {
                // For fields, being public is the only access test. There are no accessors to
                // check as there are for properties.
                YYSlotInfo slotInfo =
                    new YYSlotInfo(
                        TypeHarvesting.GetFieldSlotKind(fieldInfo),
                        slotName,
                        MakeYYType(fieldInfo.FieldType),
                        TypeHarvesting.PresenceGivenBy(dataMemberParams, recordType, slotName),
                        dataMemberParams.DMPPersistName);
                FSharpOption<YYSlotInfo> somedSlotInfo = FSharpOption<YYSlotInfo>.Some(slotInfo);
                FSharpResult<FSharpOption<YYSlotInfo>, string> justSomedSlotInfo = FSharpResult<FSharpOption<YYSlotInfo>, string>.NewOk(somedSlotInfo);
                return justSomedSlotInfo;
            }
            else
            {
                // Only the FieldInfo is passed to FieldErrorMessage, because there is no accessor
                // state to report for a field.
                string message = TypeHarvesting.FieldErrorMessage(fieldInfo);
                return FSharpResult<FSharpOption<YYSlotInfo>, string>.NewError(message);
            }
        }
    }
    else
    {
        return FSharpResult<FSharpOption<YYSlotInfo>, string>.NewError(dataMemberParamsOption.ErrorValue);
    }
}

/// allDataMemberPropertyDetailForClass : YYType -> YYSlotInfo list * string list
///   * YYType list
public static Tuple<FSharpList<YYSlotInfo>, FSharpList<string>, FSharpList<YYType>> AllDataMemberPropertyDetailForClass(YYType typ)
{
    // Symbolic-link targets below are gathered from every property and field, even those without
    // DataMember.
    FSharpList<PropertyInfo> properties = AR.PropertiesInSysType(typ.systemType);
    // Fields are read through AR.FieldsInType from the YYType, while properties come straight from
    // the system type. Both lists are walked twice below, once for slots and once for
    // symbolic-link targets.
    FSharpList<FieldInfo> fields = AR.FieldsInType(typ);
    // Each property is assessed separately, so one bad property does not stop the others from
    // being checked. Their errors are collected together.
    FSharpResult<FSharpList<YYSlotInfo>, FSharpList<string>> propertiesResult = 
        ResultModule.ListChooseResults<PropertyInfo, YYSlotInfo, string>(FuncConvert.FromFunc((PropertyInfo propertyInfo) => TypeHarvesting.PropertyInfoAssessment(typ, propertyInfo)), properties);
    FSharpResult<FSharpList<YYSlotInfo>, FSharpList<string>> fieldsResult = 
        ResultModule.ListChooseResults<FieldInfo, YYSlotInfo, string>(FuncConvert.FromFunc((FieldInfo fieldInfo) => TypeHarvesting.FieldInfoAssessment(typ, fieldInfo)), fields);
    // Choose keeps only the Some results, so members without a link attribute contribute nothing
    // to the target list.
    FSharpList<YYType> propertySymbolicLinks = 
        ListModule.Choose(FuncConvert.FromFunc((PropertyInfo propertyInfo) =>
                { return TypeHarvesting.SymbolicLinkIfPresent(propertyInfo.CustomAttributes); }),
            properties);
    FSharpList<YYType> fieldSymbolicLinks = ListModule.Choose(
            FuncConvert.FromFunc((FieldInfo fieldInfo) => { return TypeHarvesting.SymbolicLinkIfPresent(fieldInfo.CustomAttributes); }),
            fields);

    FSharpList<YYSlotInfo> propertiesSlots;
    FSharpList<string> propertyErrorMessages;
    // If any property fails, every property slot is dropped and only the errors are kept. Fields
    // are treated the same way separately.
    if (propertiesResult.Tag == FSharpResult<FSharpList<YYSlotInfo>, FSharpList<string>>.Tags.Ok)
    {
        propertiesSlots = propertiesResult.ResultValue;
        propertyErrorMessages = FSharpList<string>.Empty;
    }
    else
    {
        propertiesSlots = FSharpList<YYSlotInfo>.Empty;
        propertyErrorMessages = propertiesResult.ErrorValue;
    }

    FSharpList<YYSlotInfo> fieldSlots;
    FSharpList<string> fieldErrorMessages;
    if (fieldsResult.Tag == FSharpResult<FSharpList<YYSlotInfo>, FSharpList<string>>.Tags.Ok)
    {
        fieldSlots = fieldsResult.ResultValue;
        fieldErrorMessages = FSharpList<string>.Empty;
    }
    else
    {
        fieldSlots = FSharpList<YYSlotInfo>.Empty;
        fieldErrorMessages = fieldsResult.ErrorValue;
    }
    // Slots are fields followed by properties, then reordered by OrderedForTheForLoop. Errors list
    // field errors first. Link targets list property links first.
    return new Tuple<FSharpList<YYSlotInfo>, FSharpList<string>, FSharpList<YYType>>(
        TypeHarvesting.OrderedForTheForLoop(ListModule.Append(fieldSlots, propertiesSlots)), 
        ListModule.Append(fieldErrorMessages, propertyErrorMessages), 
        ListModule.Append(propertySymbolicLinks, fieldSymbolicLinks));
}

/// Adds t to result and, recursively, the types of its data members, its type arguments,
/// its translation carrier type and its symbolic link targets, collecting errors on the way.
internal static void AccumulateRequiredTypes(FSharpMap<YYType, TranslatableTypes.TranslationFunctionInfo> translatableTypes, FSharpRef<FSharpSet<YYType>> result, FSharpRef<FSharpList<string>> errors, YYType t)
{
    // A type is added to result before its members are visited. A cyclic reference, such as a
    // class holding a list of itself, then stops here instead of recursing forever.
    if (SetModule.Contains(t, result.contents))
    {
        // This return also stops a type that is reached by two routes from being analysed twice.
        // Each type's member errors are therefore added to errors only once.
        return;
    }

    // result is a reference cell shared by the whole recursion. Updating contents here makes the
    // new type visible at once to every nested call, which is what the check above relies on.
    result.contents = result.contents.Add(t);

    // Slot errors for t are returned rather than thrown. The walk therefore continues into member
    // types even when t has bad members.
    Tuple<FSharpList<YYSlotInfo>, FSharpList<string>, FSharpList<YYType>> allDataMemberPropertyDetailForClass = TypeHarvesting.AllDataMemberPropertyDetailForClass(t);

    FSharpList<YYSlotInfo> properties = allDataMemberPropertyDetailForClass.Item1;
    FSharpList<string> errorsFromProperties = allDataMemberPropertyDetailForClass.Item2;
    FSharpList<YYType> symbolicLinkTargets = allDataMemberPropertyDetailForClass.Item3;

    // Only the slot types are needed to continue the walk. Names and presence rules are dropped
    // here.
    FSharpList<YYType> typeSlotsInProperties = ListModule.Map(FuncConvert.FromFunc((YYSlotInfo slotInfo) => slotInfo.SlotType), properties);

    // New errors are prepended, so the latest visited type's errors come first.
    errors.contents = ListModule.Append(errorsFromProperties, errors.contents);

    // Member types, type arguments, the carrier type and link targets are all followed. This is
    // why List<T> pulls in T, and why a translated type pulls in its carrier.
    TypeHarvesting.AccumulateRequiredTypesForList(translatableTypes, result, errors, typeSlotsInProperties);
    // For a generic type such as Dictionary<string, Foo>, both string and Foo are visited through
    // typeArgs, even when no member exposes them directly.
    TypeHarvesting.AccumulateRequiredTypesForList(translatableTypes, result, errors, t.typeArgs);

    // A C# type pattern does not match null, and None is null at run time. A None from
    // CarrierTypeFor therefore falls through to the empty list.
    TypeHarvesting.AccumulateRequiredTypesForList(
        translatableTypes,
        result,
        errors,
        TypeHarvesting.CarrierTypeFor(t, translatableTypes) switch
        {
            FSharpOption<YYType> option => FSharpList<YYType>.Cons(option.Value, FSharpList<YYType>.Empty),
            _ => FSharpList<YYType>.Empty
        }
    );

    // Link targets are visited last, after member types, type arguments and the carrier.
    TypeHarvesting.AccumulateRequiredTypesForList(translatableTypes, result, errors, symbolicLinkTargets);
}

/// calculatePrimaryClosureSingleStep : Map<YYType, TranslationFunctionInfo> -> FSharpSet<YYType> -> YYType list -> string list -> (FSharpSet<YYType> * string list)
/// Calculate the primary closure of the types roots in the sense that all other types needing parsing are 'derived types' of the roots.
/// In CollectionDataContract types, members of the collection are yet other roots.
/// When roots are expanded, for example in a CollectionDataContract, note new types can be defined and extends the number of effective roots.
public static Tuple<FSharpSet<YYType>, FSharpList<string>> CalculatePrimaryClosureSingleStep
    (
        FSharpMap<YYType, TranslatableTypes.TranslationFunctionInfo> translatableTypes,
        FSharpSet<YYType> roots,
        FSharpList<YYType> candidateClasses,
        FSharpList<string> errorsAccumulator
    )
{
    // This loop repeats until a pass adds no derived classes. Each pass only grows the set, and
    // candidateClasses is finite, so the loop ends.
    while (true)
    {
        // AllTypesNeededBy is rerun on the whole root set on each pass, not only on the new roots.
        // Each pass therefore rebuilds primaryRoots and its error list from scratch.
        Tuple<FSharpSet<YYType>, FSharpList<string>> allTypesNeededByResults = TypeHarvesting.AllTypesNeededBy(SetModule.ToList(roots), translatableTypes);
        FSharpSet<YYType> primaryRoots = allTypesNeededByResults.Item1;
        FSharpList<string> moreErrors = allTypesNeededByResults.Item2;
        // The derived classes found are added as new roots, so their own members get pulled in on
        // the next pass.
        FSharpSet<YYType> result = new FSharpSet<YYType>(ListModule.Filter(FuncConvert.FromFunc((YYType candidateClass) => TypeHarvesting.IdentifiableClassDerivesFromAnyIn(primaryRoots, candidateClass)), candidateClasses));

        // For example, say primaryRoots is {A, B} and candidate C passes
        // IdentifiableClassDerivesFromAnyIn. newRoots is then {A, B, C}, and because 3 differs
        // from 2 another pass runs from those three roots.
        FSharpSet<YYType> newRoots = result + primaryRoots;

        // newRoots always contains primaryRoots, so equal counts mean nothing new was found.
        if (newRoots.Count == primaryRoots.Count)
        {//<- "no more added to primary list of roots"
            // moreErrors comes from the last pass, which analysed the complete set of roots
            // reached.
            return new Tuple<FSharpSet<YYType>, FSharpList<string>>(primaryRoots, moreErrors);
        }
        else
        {
            errorsAccumulator = ListModule.Append(errorsAccumulator, moreErrors);
            roots = newRoots;
        }
    }
}

/// <summary>
/// TargetsForBase calls this on the tagged entries of one hierarchy. An empty result means every
/// tag value in that hierarchy is unique.
/// </summary>
public static FSharpList<string> ScanForDuplicateTags(FSharpList<TypeTag.TypeTagInformation> dispatchTargets, YYType tagHostClass)
{
    // Tag values are counted and each one seen more than once gets one message. For example, tags
    // ["A", "B", "A"] give a single message for "A".
    return
      ListModule.Map(
        FuncConvert.FromFunc((Tuple<string, int> tupledTarget) =>
          {
              // Item1 is the tag value and Item2 is the count CountBy gave it. Only entries with a
              // count above one reach this mapping.
              string tag = tupledTarget.Item1;
              return $"Duplicate type tag value '{tag}' in the hierarchy of '{YYTypeModule.TypeToCSharpSyntax(tagHostClass)}'.";
          }),
        ListModule.Filter(
          FuncConvert.FromFunc((Tuple<string, int> tupledTarget) => { return tupledTarget.Item2 > 1; }),
          ListModule.CountBy(FuncConvert.FromFunc((string x) => x),
            ListModule.Choose(FuncConvert.FromFunc((TypeTag.TypeTagInformation tagInfo) => { return tagInfo.tagPropertyValue; }), dispatchTargets))));
}

/// listOfAtLeastTwo : 'a list -> 'a list
/// Returns the list unchanged when it has at least two elements, otherwise the empty list.
internal static FSharpList<T> ListOfAtLeastTwo<T>(FSharpList<T> lst)
{
    // Lists of zero or one element become empty, and longer lists are returned as they are. For
    // example, [x] gives [] and [x; y] gives [x; y].
    return lst.TailOrNull == null || lst.TailOrNull.TailOrNull == null ? FSharpList<T>.Empty : lst;
}

/// Keeps only the type tag entries that carry a tag value.
internal static FSharpList<TypeTag.TypeTagInformation> TagsWithNames(FSharpList<TypeTag.TypeTagInformation> lst)
{
    // A null tagPropertyValue is None, so this keeps only the entries whose tag value is Some.
    // ScanForDuplicateTags and TargetsForBase rely on that.
    return ListModule.Filter(FuncConvert.FromFunc((TypeTag.TypeTagInformation tagInfo) => tagInfo.tagPropertyValue != null), lst);
}

/// targetsForBase : YYType list -> TypeTagInformation -> Result<TypeHarvesting.DynamicDispatchDetails option, string list>
public static FSharpResult<FSharpOption<DynamicDispatchDetails>, FSharpList<string>> 
    TargetsForBase(FSharpList<YYType> allClasses, TypeTag.TypeTagInformation baseDetails)
{
    // tagHostClass is the class this tag information belongs to. It becomes the root of the
    // hierarchy searched below.
    YYType baseTYYT = baseDetails.tagHostClass;
    // A base with no derived class among the given classes yields an empty hierarchy. It then gets
    // no dispatch entry.
    FSharpList<YYType> thisAndDerivedClasses = 
        TypeHarvesting.ListOfAtLeastTwo(
            TypeHarvesting.SelectHierarchyThatStartsAt(baseTYYT, allClasses));

    // The base belongs to its own hierarchy, so its tag information, if it has any, is among the
    // results along with that of each derived class. For a base with no derived classes the list
    // is empty, and the path below returns Ok(None).
    FSharpResult<FSharpList<TypeTag.TypeTagInformation>, FSharpList<string>> tagInfosOfDescendantsOR =
        ResultModule.ListChooseResults(FuncConvert.FromFunc((YYType v) => TypeTagHarvesting.TypeTagInformationForType(v)), thisAndDerivedClasses);
    if (tagInfosOfDescendantsOR.Tag == FSharpResult<FSharpList<TypeTag.TypeTagInformation>, FSharpList<string>>.Tags.Ok)
    {
        FSharpList<TypeTag.TypeTagInformation> tagInfosOfDescendants = tagInfosOfDescendantsOR.ResultValue;
        // Entries without a tag value are left out before the duplicate check, so untagged classes
        // never clash.
        FSharpList<TypeTag.TypeTagInformation> tagInfosOfDescendantsNE = TypeHarvesting.TagsWithNames(tagInfosOfDescendants);
        FSharpList<string> duplicatesOrNil = TypeHarvesting.ScanForDuplicateTags(tagInfosOfDescendantsNE, baseTYYT);
        // An empty duplicate list means every named tag is unique within this hierarchy.
        if (duplicatesOrNil.TailOrNull == null)
        {
            // A hierarchy in which no class has a tag value needs no dispatcher and yields
            // Ok(None).
            if (tagInfosOfDescendantsNE.TailOrNull == null)
            {
                return FSharpResult<FSharpOption<DynamicDispatchDetails>, FSharpList<string>>.NewOk(null);
            }
            else
            {
                // The details hold the base's own tag information plus every named entry in the
                // hierarchy. The base's entry is among them when the base carries a tag value
                // itself.
                return FSharpResult<FSharpOption<DynamicDispatchDetails>, FSharpList<string>>.NewOk
                    (
                     FSharpOption<DynamicDispatchDetails>.Some
                        (
                          new DynamicDispatchDetails(baseDetails, tagInfosOfDescendantsNE)
                        )
                    );
            }
        }
        else
        {
            // The duplicate messages become this base's error list.
            // AllDispatcherBaseTypesAndTargets flattens them together with other bases' lists.
            return FSharpResult<FSharpOption<DynamicDispatchDetails>, FSharpList<string>>.NewError(duplicatesOrNil);
        }
    }
    else
    {
        return FSharpResult<FSharpOption<DynamicDispatchDetails>, FSharpList<string>>.NewError(tagInfosOfDescendantsOR.ErrorValue);
    }
}

/// allDispatcherBaseTypesAndTargets : FSharpSet<YYType> -> Result<TypeHarvesting.DynamicDispatchDetails list, string list>
public static FSharpResult<FSharpList<DynamicDispatchDetails>, FSharpList<string>> 
    AllDispatcherBaseTypesAndTargets(FSharpSet<YYType> primaryClosureOfTypes)
{
    // The closure set becomes a list in set order, so the dispatch results come out in that order.
    FSharpList<YYType> allClasses = SetModule.ToList(primaryClosureOfTypes);
    // Only classes and interfaces can be dispatch bases or targets. Lists, arrays, enums and
    // similar types are skipped.
    FSharpList<YYType> terminatingClasses = ListModule.Filter(FuncConvert.FromFunc((YYType yyType) => YYTypeModule.IsClassOrInterface(yyType)), allClasses);

    // Each class is first asked for its own tag information. Classes that have none are dropped
    // and cannot act as a dispatch base below.
    FSharpResult<FSharpList<TypeTag.TypeTagInformation>, FSharpList<string>> directResultsOR =
        ResultModule.ListChooseResults(FuncConvert.FromFunc((YYType tyyT) => TypeTagHarvesting.TypeTagInformationForType(tyyT)), terminatingClasses);

    if (directResultsOR.Tag == FSharpResult<FSharpList<TypeTag.TypeTagInformation>, FSharpList<string>>.Tags.Ok)
    {
        FSharpList<TypeTag.TypeTagInformation> directResults = directResultsOR.ResultValue;
        // Every class with tag information is tried as a base against the whole class list. A
        // middle class in a deep hierarchy can therefore also be the base of a dispatch table of
        // its own.
        FSharpResult<FSharpList<DynamicDispatchDetails>, FSharpList<FSharpList<string>>> dDDInfoOR =
            ResultModule.ListChooseResults<TypeTag.TypeTagInformation, DynamicDispatchDetails, FSharpList<string>>(FuncConvert.FromFunc((TypeTag.TypeTagInformation baseDetails) => {return
            TypeHarvesting.TargetsForBase(terminatingClasses, baseDetails);
            }), directResults);

        if (dDDInfoOR.Tag == FSharpResult<FSharpList<DynamicDispatchDetails>, FSharpList<FSharpList<string>>>.Tags.Ok)
        {
            FSharpList<DynamicDispatchDetails> dynamicDispatchDetails = dDDInfoOR.ResultValue;
            return FSharpResult<FSharpList<DynamicDispatchDetails>, FSharpList<string>>.NewOk(dynamicDispatchDetails);
        }
        else
        {
            // Each failing base contributes its own list of messages, and Concat flattens them
            // into one list.
            FSharpList<FSharpList<string>> errs = dDDInfoOR.ErrorValue;
            return
                FSharpResult<FSharpList<DynamicDispatchDetails>, FSharpList<string>>.NewError(ListModule.Concat(errs));
        }
    }
    else
    {
        FSharpList<string> errs = directResultsOR.ErrorValue;
        return FSharpResult<FSharpList<DynamicDispatchDetails>, FSharpList<string>>.NewError(errs);
    }
}

/// anyErrantStepThroughTypes : FSharpSet<YYType> -> FSharpSet<string>
public static FSharpSet<string> AnyErrantStepThroughTypes(FSharpSet<YYType> primaryClosureOfTypes)
{

    // AR.IsStepThrough picks the classes this check applies to. Other types in the closure are not
    // examined here.
    FSharpSet<YYType> stepThroughsList =
        SetModule.Filter(FuncConvert.FromFunc((YYType tyyT) => { return AR.IsStepThrough(tyyT); }), primaryClosureOfTypes);

    FSharpList<string> optionals =
        ListModule.Choose(FuncConvert.FromFunc((YYType tyyT) =>
        {
            // AllPropertiesToVisitInClass gives the slots that would be visited for the class. Its
            // length drives the first rule.
            FSharpList<YYSlotInfo> pkdiYYT = TypeHarvesting.AllPropertiesToVisitInClass(tyyT);
            // A StepThrough class must expose exactly one property to visit. Zero properties or
            // two or more are both errors.
            if (pkdiYYT.Length != 1)
            {
                string info1Key = 
                    $"Class '{tyyT.baseName}' is marked [GMSCStepThrough] but must have one serialisable property only.";
                return FSharpOption<string>.Some(info1Key);
            }

            // This second check runs only when the property count is right. A class fails with at
            // most one message per pass.
            if (TypeTagHarvesting.SysTypeHasTagField(tyyT.systemType))
            {
                string info1Key = 
                    $"Class '{tyyT.baseName}' is marked [GMSCStepThrough] and must not have a type-tag field.";
                return FSharpOption<string>.Some(info1Key);
            }
            // null is None, so Choose drops classes that pass both checks.
            return null;
        }), SetModule.ToList(stepThroughsList));
    // Building a set removes repeated messages. The messages use baseName, so two generic classes
    // sharing a base name with the same problem print a single line.
    FSharpSet<string> optionalsSet = new FSharpSet<string>(optionals);
    return optionalsSet;
}


/// anyAdditionalErrors : YYType Set -> YYType Set -> string list
/// Any errors not already spotted, such as problems with serialisation syntax; e.g. 'public classes must expose a nullary constructor'.
public static FSharpList<string> AnyAdditionalErrors(FSharpSet<YYType> primaryClosureOfTypes, FSharpSet<YYType> allRequiringTranslation)
{
    // Map produces one inner list per reached type, with an empty list for types that are not
    // DataContract classes. Concat flattens them at the end.
    FSharpList<FSharpList<string>> collection =
        ListModule.Map(FuncConvert.FromFunc((YYType t) =>
        {
            if (AR.IsDataContractClass(t))
            {
                // The default ListCollector starts empty, and each branch below adds one inner
                // list.
                ListCollector<FSharpList<string>> ret = default;

                if (AR.TypeIsPublic(t))
                {
                    ret.Add(FSharpList<string>.Empty);
                }
                else
                {
                   ret.Add(FSharpList<string>.Cons(
                    ($"Public access needed for type '{YYTypeModule.TypeToCSharpSyntax(t)}'."),
                    FSharpList<string>.Empty));
                }
                // Abstract types and translated types are exempt from the default-constructor
                // rule. Translated types are built through their carrier instead.
                if ((!t.systemType.IsAbstract) && !AR.TypeHasPublicNonGenericDefaultConstructor(t) && !(SetModule.Contains(t, allRequiringTranslation)))
                {
                    ret.Add(FSharpList<string>.Cons(
                    ($"Public non-generic default constructor needed for type '{YYTypeModule.TypeToCSharpSyntax(t)}'."),
                    FSharpList<string>.Empty));
                }
                else
                {
                    ret.Add(FSharpList<string>.Empty);
                }
                // ret.Close() returns the two collected inner lists, and Concat joins them. A
                // non-public concrete class without a suitable constructor therefore gets both
                // messages, the access message first.
                return ListModule.Concat(ret.Close());
            }
            return FSharpList<string>.Empty;
        }), SetModule.ToList(primaryClosureOfTypes));

    return ListModule.Concat(collection);
}

/// harvestTypeTagsMap : YYType Set -> Result<Map<YYType,TypeTag.TypeTagInformation>,Set<string>>
public static FSharpResult<FSharpMap<YYType, TypeTag.TypeTagInformation>, FSharpSet<string>> 
    HarvestTypeTagsMap(FSharpSet<YYType> primaryClosureOfTypes)
{
    // o2TPT is the closure in set order. The map built from it does not depend on that order.
    FSharpList<YYType> o2TPT = SetModule.ToList(primaryClosureOfTypes);
    // Each type is paired with its own tag information, so the map is keyed by the tagged type
    // itself.
    FSharpResult<FSharpList<Tuple<YYType, TypeTag.TypeTagInformation>>, FSharpList<string>> asOR =
        ResultModule.ListChooseResults
        (
            FuncConvert.FromFunc((YYType item) =>
                ResultModule.ResultOptionMap<TypeTag.TypeTagInformation, Tuple<YYType, TypeTag.TypeTagInformation>, string>(
                    FuncConvert.FromFunc((TypeTag.TypeTagInformation result) => new Tuple<YYType, TypeTag.TypeTagInformation>(item, result)),
                    TypeTagHarvesting.TypeTagInformationForType(item))),
            o2TPT
        );
    FSharpResult<FSharpMap<YYType, TypeTag.TypeTagInformation>, FSharpList<string>> tOR;
    if (asOR.Tag == FSharpResult<FSharpList<Tuple<YYType, TypeTag.TypeTagInformation>>, FSharpList<string>>.Tags.Ok)
    {
        FSharpList<Tuple<YYType, TypeTag.TypeTagInformation>> asList = asOR.ResultValue;
        // Every key comes from a distinct member of the closure set, so OfList loses no entries.
        tOR = FSharpResult<FSharpMap<YYType, TypeTag.TypeTagInformation>, FSharpList<string>>.NewOk(MapModule.OfList(asList));
    }
    else
    {
        FSharpList<string> asError = asOR.ErrorValue;
        tOR = FSharpResult<FSharpMap<YYType, TypeTag.TypeTagInformation>, FSharpList<string>>.NewError(asError);
    }

    if (tOR.Tag == FSharpResult<FSharpMap<YYType, TypeTag.TypeTagInformation>, FSharpList<string>>.Tags.Ok)
    {
        return FSharpResult<FSharpMap<YYType, TypeTag.TypeTagInformation>, FSharpSet<string>>.NewOk(tOR.ResultValue);
    }

    FSharpList<string> tOERR = tOR.ErrorValue;
    // The messages go into a set, which sorts them and removes repeats before HarvestTypes merges
    // them with the other errors.
    return FSharpResult<FSharpMap<YYType, TypeTag.TypeTagInformation>, FSharpSet<string>>.NewError(new FSharpSet<string>(tOERR));
}

/// harvestTypes : string list -> Result<Harvest, Harvest * string list>
public static FSharpResult<Harvest, Tuple<Harvest, FSharpList<string>>>
    HarvestTypes(FSharpList<string> dllPaths)
{
    // Assemblies are loaded in the order of dllPaths. That order fixes the order in which their
    // types are scanned for carriers.
    FSharpList<Assembly> assemblies = ListModule.Map(FuncConvert.FromFunc((string assemblyPath) => { return AssemblyReflection.LoadAssemblyFromPath(assemblyPath); }), dllPaths);
    // Roots are the starting types for the closure. candidateClasses is the pool from which
    // derived classes can be added during the closure.
    Tuple<FSharpSet<YYType>, FSharpList<YYType>> roots_candidateClasses = HarvestedForRootTypesAndCandidateClasses<Assembly>(assemblies);
    FSharpSet<YYType> roots = roots_candidateClasses.Item1;
    FSharpList<YYType> candidateClasses = roots_candidateClasses.Item2;

    // Carriers are harvested before the closure because the closure follows each translated type
    // to its carrier. This call throws when a carrier is broken, so HarvestTypes itself can throw
    // rather than return an Error.
    FSharpMap<YYType, TranslatableTypes.TranslationFunctionInfo> translatableTypes =
        TypeHarvesting.HarvestedForTranslationCarriers<Assembly>(assemblies);

    // The closure starts with an empty error accumulator. Its second result holds the closure's
    // error messages.
    Tuple<FSharpSet<YYType>, FSharpList<string>> primaryClosureOfTypes_errorsFromClosure = 
        TypeHarvesting.CalculatePrimaryClosureSingleStep(translatableTypes, roots, candidateClasses, FSharpList<string>.Empty);
    FSharpList<string> errorsFromClosure = primaryClosureOfTypes_errorsFromClosure.Item2;
    FSharpSet<YYType> primaryClosureOfTypes = primaryClosureOfTypes_errorsFromClosure.Item1;

    // Only carriers whose translated-to type was actually reached are kept.
    FSharpSet<YYType> translationNeeded = SetModule.Intersect(new FSharpSet<YYType>(MapModule.Keys(translatableTypes)), primaryClosureOfTypes);
    // i.e. non-abstract DataContract types
    FSharpSet<YYType> dataContractRootTypesSet = TypeHarvesting.NonAbstractDataContractTypesFrom(primaryClosureOfTypes);
    // Exact parsers are generated for every reached translated type and every concrete
    // DataContract class.
    FSharpSet<YYType> generatedExactTypeParsersNeeded = translationNeeded + dataContractRootTypesSet;

    // Dispatch analysis and type-tag harvesting run on the same closure independently. A failure
    // in one does not stop the other, and both outcomes feed the Harvest.
    FSharpResult<FSharpList<DynamicDispatchDetails>, FSharpList<string>> allDispatcherBaseTypes_OR2TINF = TypeHarvesting.AllDispatcherBaseTypesAndTargets(primaryClosureOfTypes);

    FSharpList<DynamicDispatchDetails> dispatchDetails;
    FSharpSet<string> dispatchErrors;
    if (allDispatcherBaseTypes_OR2TINF.Tag == FSharpResult<FSharpList<DynamicDispatchDetails>, FSharpList<string>>.Tags.Ok)
    {
        FSharpList<DynamicDispatchDetails> ok = allDispatcherBaseTypes_OR2TINF.ResultValue;
        dispatchDetails = ok;
        dispatchErrors = SetModule.Empty<string>();
    }
    else
    {
        FSharpList<string> error = allDispatcherBaseTypes_OR2TINF.ErrorValue;
        dispatchDetails = FSharpList<DynamicDispatchDetails>.Empty;
        // Dispatch error messages are deduplicated through a set before they are merged.
        dispatchErrors = new FSharpSet<string>(error);
    }
    // If dispatch analysis failed, dispatchDetails is empty. This base set is then empty too, and
    // those types may also show up as unsupported below.
    FSharpSet<YYType> allDispatcherBaseTypes = TypeHarvesting.AllDispatcherBaseTypes(dispatchDetails);

    FSharpMap<YYType, TypeTag.TypeTagInformation> typeTagsMap;
    FSharpSet<string> typeTagErrors;

    FSharpResult<FSharpMap<YYType, TypeTag.TypeTagInformation>, FSharpSet<string>> harvestTypeTagsMapOR = 
        TypeHarvesting.HarvestTypeTagsMap(primaryClosureOfTypes);
    if (harvestTypeTagsMapOR.Tag == FSharpResult<FSharpMap<YYType, TypeTag.TypeTagInformation>, FSharpSet<string>>.Tags.Ok)
    {
        typeTagsMap = harvestTypeTagsMapOR.ResultValue;
        typeTagErrors = SetModule.Empty<string>();
    }
    else
    {
        FSharpSet<string> errors = harvestTypeTagsMapOR.ErrorValue;
        // On failure the tag map is empty, and the Harvest is still built with that empty map.
        typeTagsMap = MapModule.Empty<YYType, TypeTag.TypeTagInformation>();
        typeTagErrors = errors;
    }

    // Each of these filters tests every reached type. For example, a reached List<Foo> lands in
    // listParsersNeeded, while Foo, if it is a concrete DataContract class, is in
    // generatedExactTypeParsersNeeded.
    FSharpSet<YYType> listParsersNeeded = SetModule.Filter<YYType>(FuncConvert.FromFunc((YYType typ) => TypeHarvesting.TypeIsGenericList(typ)), primaryClosureOfTypes);
    FSharpSet<YYType> dictionaryParsersNeeded = SetModule.Filter<YYType>(FuncConvert.FromFunc((YYType typ) => TypeHarvesting.TypeIsDictionary(typ)), primaryClosureOfTypes);
    FSharpSet<YYType> arrayParsersNeeded = SetModule.Filter<YYType>(FuncConvert.FromFunc((YYType yyType) => SysTypeModule.IsSysTypeSingleDimensionArray(yyType.systemType)), primaryClosureOfTypes);
    FSharpSet<YYType> enumsNeeded = SetModule.Filter<YYType>(FuncConvert.FromFunc((YYType yyType) => yyType.systemType.IsEnum), primaryClosureOfTypes);
    // This keeps the abstract members of allDispatcherBaseTypes that lie in the closure. It is
    // subtracted from the closure below along with the other categories.
    FSharpSet<YYType> abstractDispatcherTypes =
        SetModule.Filter<YYType>(FuncConvert.FromFunc((YYType t) =>
        {
            if (t.systemType.IsAbstract)
            {
                return allDispatcherBaseTypes.Contains(t);
            }
            else
                return false;
        }), primaryClosureOfTypes);

    // A reached type is unsupported when no category above claims it and it is not a basic type.
    // For example, a HashSet<int> member would land here.
    FSharpSet<YYType> unsupportedTypes =
        primaryClosureOfTypes - allDispatcherBaseTypes - generatedExactTypeParsersNeeded - listParsersNeeded - dictionaryParsersNeeded
        - arrayParsersNeeded - enumsNeeded - translationNeeded - BasicTypesModule.BasicTypes - abstractDispatcherTypes;

    // translationNeeded is passed rather than every key of translatableTypes. The constructor
    // exemption therefore covers only translated types that were actually reached.
    FSharpList<string> additionalErrors = TypeHarvesting.AnyAdditionalErrors(primaryClosureOfTypes, translationNeeded);
    FSharpSet<string> stepThroughErrors = TypeHarvesting.AnyErrantStepThroughTypes(primaryClosureOfTypes);

    // Unsupported types are reported by baseName, and the result is a set. Two unsupported
    // generics that share a base name give one message.
    FSharpSet<string> unsupportedTypeErrors = SetModule.Map(FuncConvert.FromFunc((YYType t) => $"Type '{t.baseName}' is unsupported for serialisation."), unsupportedTypes);
    FSharpSet<string> stepThroughAndUnsupportedErrors = stepThroughErrors + unsupportedTypeErrors;
    FSharpSet<string> withDispatchErrors = dispatchErrors + stepThroughAndUnsupportedErrors;
    // Closure errors and additional errors are lists. They are turned into a set before being
    // merged with the set-based errors.
    FSharpList<string> closureAndAdditionalErrors = ListModule.Append(errorsFromClosure, additionalErrors);
    FSharpSet<string> closureAndAdditionalErrorSet = new FSharpSet<string>(closureAndAdditionalErrors);
    FSharpSet<string> withClosureErrors = closureAndAdditionalErrorSet + withDispatchErrors;
    // Error lists are merged through sets, which removes duplicates and sorts them. The order of
    // the messages therefore does not follow the order of discovery.
    FSharpList<string> allErrors = SetModule.ToList<string>(typeTagErrors + withClosureErrors);
    // Everything reached that has no exact-type parser goes here, including lists, enums and basic
    // types.
    FSharpSet<YYType> typesWithoutExactParsers = primaryClosureOfTypes - generatedExactTypeParsersNeeded;
    // The harvest is built even when there are errors. The error result carries it too, so callers
    // can still inspect partial data.
    Harvest harvestBuiltAgainstApiProgrammatic = new Harvest(roots, primaryClosureOfTypes, allDispatcherBaseTypes, dispatchDetails,
        generatedExactTypeParsersNeeded, typesWithoutExactParsers,
        listParsersNeeded, dictionaryParsersNeeded,
        arrayParsersNeeded, enumsNeeded, translationNeeded,
        translatableTypes, typeTagsMap);

    // An empty merged list means every check passed. Otherwise the Harvest travels with the
    // messages in the Error case.
    if (allErrors.TailOrNull == null)
    {
        return FSharpResult<Harvest, Tuple<Harvest, FSharpList<string>>>.NewOk(harvestBuiltAgainstApiProgrammatic);
    }
    else
    {
        return FSharpResult<Harvest, Tuple<Harvest, FSharpList<string>>>.NewError(new Tuple<Harvest, FSharpList<string>>(harvestBuiltAgainstApiProgrammatic, allErrors));
    }
}

/// findExactParsableClass : string -> Harvest -> YYType option
public static FSharpOption<YYType> FindExactParsableClass(string fullName, Harvest harvest)
    {
    // Only types with generated exact parsers are searched, so lists, enums and abstract dispatch
    // bases are never returned here.
    return
        ListModule.TryFind<YYType>(FuncConvert.FromFunc((YYType item) => {

            // The lookup matches the base name exactly and case-sensitively. Generic types sharing
            // a base name are not told apart, and the first in set order wins.
            if (string.Equals(item.baseName, fullName))
            {
                return true;
            }
            else
            {
                return false;
            }
        }),
        SetModule.ToList(harvest.GeneratedExactTypeParsersNeeded));
    }


/// <summary>
/// The data harvested from a set of .NET assemblies that is centrally used to render a deserializer compiled from those assemblies.
/// It has all types needed to parse the accompanying object model.
/// Additionally it has alphanumeric type tags that enable dispatching parse events on type where there are optional derived classes
/// from the primary type.
/// </summary>
    [System.Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class Harvest : IEquatable<Harvest>, System.Collections.IStructuralEquatable, IComparable<Harvest>, IComparable, System.Collections.IStructuralComparable
    {
        /// <summary>
        /// The roots returned by HarvestedForRootTypesAndCandidateClasses, before any closure step.
        /// DebuggerBrowsable Never hides the raw fields, so the debugger shows the properties
        /// instead.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal FSharpSet<YYType> rootTypes;
        /// <summary>
        /// Every type reached from the roots through members, type arguments, carriers, symbolic
        /// links and derived candidate classes.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal FSharpSet<YYType> primaryClosureOfTypes;
        /// <summary>
        /// Base types taken from dispatchTargets by AllDispatcherBaseTypes.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal FSharpSet<YYType> dispatcherBaseTypes;
        /// <summary>
        /// One DynamicDispatchDetails for each base whose hierarchy has named tags. It is empty
        /// when dispatch analysis failed.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal FSharpList<DynamicDispatchDetails> dispatchTargets;
        /// <summary>
        /// Reached translated types together with the concrete DataContract classes of the closure.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal FSharpSet<YYType> generatedExactTypeParsersNeeded;
        /// <summary>
        /// The closure minus generatedExactTypeParsersNeeded. It includes any reached lists,
        /// arrays, enums and basic types.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal FSharpSet<YYType> primaryClosureTypesWithoutGeneratedExactTypeParsers;
        /// <summary>
        /// Reached types whose base name is the generic List with exactly one type argument.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal FSharpSet<YYType> listParsersNeeded;
        /// <summary>
        /// Reached types whose base name is the generic Dictionary with exactly two type arguments.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal FSharpSet<YYType> dictionaryParsersNeeded;
        /// <summary>
        /// Reached single-dimension array types.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal FSharpSet<YYType> arrayParsersNeeded;
        /// <summary>
        /// Reached enum types.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal FSharpSet<YYType> enumsNeeded;
        /// <summary>
        /// Keys of translatableTypes that the closure reached.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal FSharpSet<YYType> translationNeeded;
        /// <summary>
        /// Every carrier found in the loaded assemblies, keyed by translated-to type, whether
        /// reached or not.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal FSharpMap<YYType, TranslatableTypes.TranslationFunctionInfo> translatableTypes;
        /// <summary>
        /// Tag information for each reached type that has some. It is empty when tag harvesting
        /// failed.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal FSharpMap<YYType, TypeTag.TypeTagInformation> typeTagsMap;

  /// <summary>
  /// The CompilationMapping numbers give each property's position in the record. They match the
  /// constructor's parameter order from 0 to 12.
  /// </summary>
  [CompilationMapping(SourceConstructFlags.Field, 0)]
  public FSharpSet<YYType> RootTypes
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.rootTypes;
    }
  }

  [CompilationMapping(SourceConstructFlags.Field, 1)]
  public FSharpSet<YYType> PrimaryClosureOfTypes
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.primaryClosureOfTypes;
    }
  }

  [CompilationMapping(SourceConstructFlags.Field, 2)]
  public FSharpSet<YYType> DispatcherBaseTypes
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.dispatcherBaseTypes;
    }
  }

  [CompilationMapping(SourceConstructFlags.Field, 3)]
  public FSharpList<DynamicDispatchDetails> DispatchTargets
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.dispatchTargets;
    }
  }

  [CompilationMapping(SourceConstructFlags.Field, 4)]
  public FSharpSet<YYType> GeneratedExactTypeParsersNeeded
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.generatedExactTypeParsersNeeded;
    }
  }

  [CompilationMapping(SourceConstructFlags.Field, 5)]
  public FSharpSet<YYType> PrimaryClosureTypesWithoutGeneratedExactTypeParsers
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.primaryClosureTypesWithoutGeneratedExactTypeParsers;
    }
  }

  [CompilationMapping(SourceConstructFlags.Field, 6)]
  public FSharpSet<YYType> ListParsersNeeded
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.listParsersNeeded;
    }
  }

  [CompilationMapping(SourceConstructFlags.Field, 7)]
  public FSharpSet<YYType> DictionaryParsersNeeded
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.dictionaryParsersNeeded;
    }
  }

  [CompilationMapping(SourceConstructFlags.Field, 8)]
  public FSharpSet<YYType> ArrayParsersNeeded
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.arrayParsersNeeded;
    }
  }

  [CompilationMapping(SourceConstructFlags.Field, 9)]
  public FSharpSet<YYType> EnumsNeeded
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.enumsNeeded;
    }
  }

  [CompilationMapping(SourceConstructFlags.Field, 10)]
  public FSharpSet<YYType> TranslationNeeded
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.translationNeeded;
    }
  }

  [CompilationMapping(SourceConstructFlags.Field, 11)]
  public FSharpMap<YYType, TranslatableTypes.TranslationFunctionInfo> TranslatableTypes
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.translatableTypes;
    }
  }

  [CompilationMapping(SourceConstructFlags.Field, 12)]
  public FSharpMap<YYType, TypeTag.TypeTagInformation> TypeTagsMap
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.typeTagsMap;
    }
  }

        /// <summary>
        /// The arguments are stored as given, with no checks. HarvestTypes passes them in the same
        /// order as the numbered properties.
        /// </summary>
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Harvest))]
        public Harvest(FSharpSet<YYType> rootTypes, FSharpSet<YYType> primaryClosureOfTypes, FSharpSet<YYType> dispatcherBaseTypes, FSharpList<DynamicDispatchDetails> dispatchTargets, FSharpSet<YYType> generatedExactTypeParsersNeeded, FSharpSet<YYType> primaryClosureTypesWithoutGeneratedExactTypeParsers, FSharpSet<YYType> listParsersNeeded, FSharpSet<YYType> dictionaryParsersNeeded, FSharpSet<YYType> arrayParsersNeeded, FSharpSet<YYType> enumsNeeded, FSharpSet<YYType> translationNeeded, FSharpMap<YYType, TranslatableTypes.TranslationFunctionInfo> translatableTypes, FSharpMap<YYType, TypeTag.TypeTagInformation> typeTagsMap)
        {
            this.rootTypes = rootTypes;
            this.primaryClosureOfTypes = primaryClosureOfTypes;
            this.dispatcherBaseTypes = dispatcherBaseTypes;
            this.dispatchTargets = dispatchTargets;
            this.generatedExactTypeParsersNeeded = generatedExactTypeParsersNeeded;
            this.primaryClosureTypesWithoutGeneratedExactTypeParsers = primaryClosureTypesWithoutGeneratedExactTypeParsers;
            this.listParsersNeeded = listParsersNeeded;
            this.dictionaryParsersNeeded = dictionaryParsersNeeded;
            this.arrayParsersNeeded = arrayParsersNeeded;
            this.enumsNeeded = enumsNeeded;
            this.translationNeeded = translationNeeded;
            this.translatableTypes = translatableTypes;
            this.typeTagsMap = typeTagsMap;
        }

        /// <summary>
        /// %+A prints the record with field names through F# structured formatting. The output
        /// grows with the size of the sets and maps.
        /// </summary>
        public override string ToString()
        {
            return ExtraTopLevelOperators.PrintFormatToString((PrintfFormat<FSharpFunc<Harvest, string>, Unit, string, string, Harvest>) new PrintfFormat<FSharpFunc<Harvest, string>, Unit, string, string, Harvest>("%+A")).Invoke(this);
        }

        /// <summary>
        /// Ordering is delegated to CompareHarvest, and a null obj is passed on to it unchanged.
        /// </summary>
        public int CompareTo(Harvest obj)
        {
            if (this != null)
                return TypeHarvesting.CompareHarvest(this, obj, null);
            return LanguagePrimitives.PhysicalEquality((object) null, (object) obj) ? 0 : -1;
        }

        /// <summary>
        /// The cast throws InvalidCastException when obj is not a Harvest. A null obj passes
        /// through as a null Harvest.
        /// </summary>
        public int CompareTo(object obj)
        {
            return this.CompareTo((Harvest) obj);
        }

        /// <summary>
        /// Both the untyped obj and its cast are handed to CompareHarvestWithComparer, with comp
        /// deciding how the nested values compare.
        /// </summary>
        public int CompareTo(object obj, IComparer comp)
        {
            Harvest other = (Harvest) obj;
            if (this != null)
                return TypeHarvesting.CompareHarvestWithComparer(comp, this, obj, other, null);
            return LanguagePrimitives.PhysicalEquality((object) null, (object) obj) ? 0 : -1;
        }

        /// <summary>
        /// Hashing is delegated to ComputeHarvestHash with the caller's comparer.
        /// </summary>
        public int GetHashCode(IEqualityComparer comp)
        {
            if (this != null)
                return TypeHarvesting.ComputeHarvestHash(comp, this, null);
            return 0;
        }

        /// <summary>
        /// The parameterless overload uses F#'s generic equality comparer, the same one
        /// GetHashCode(comp) receives from structural collections by default.
        /// </summary>
        public override sealed int GetHashCode()
        {
            return this.GetHashCode((IEqualityComparer) LanguagePrimitives.GenericEqualityComparer);
        }

        public bool Equals(object obj, IEqualityComparer comp)
        {
            if (this != null)
            {
                // Five fields are compared here first: the roots, the closure, the dispatcher
                // bases, the dispatch targets and the exact-parser set. HarvestEqualsWithComparer
                // is called only when all five match.
                if (obj is Harvest other && HashCompare.GenericEqualityWithComparerIntrinsic<FSharpSet<YYType>>(comp, this.rootTypes, other.rootTypes) && (HashCompare.GenericEqualityWithComparerIntrinsic<FSharpSet<YYType>>(comp, this.primaryClosureOfTypes, other.primaryClosureOfTypes) && HashCompare.GenericEqualityWithComparerIntrinsic<FSharpSet<YYType>>(comp, this.dispatcherBaseTypes, other.dispatcherBaseTypes)) && (this.dispatchTargets.Equals((object) other.dispatchTargets, comp) && HashCompare.GenericEqualityWithComparerIntrinsic<FSharpSet<YYType>>(comp, this.generatedExactTypeParsersNeeded, other.generatedExactTypeParsersNeeded)))
                    return TypeHarvesting.HarvestEqualsWithComparer(this, other, comp, null);
                return false;
            }
            return LanguagePrimitives.PhysicalEquality((object) null, obj);
        }

        public bool Equals(Harvest obj)
        {
            if (this != null)
            {
                // The typed overload checks three fields here, the roots, the closure and the
                // dispatcher bases, before calling HarvestEquals.
                if (obj != null && HashCompare.GenericEqualityERIntrinsic<FSharpSet<YYType>>(this.rootTypes, obj.rootTypes) && (HashCompare.GenericEqualityERIntrinsic<FSharpSet<YYType>>(this.primaryClosureOfTypes, obj.primaryClosureOfTypes) && HashCompare.GenericEqualityERIntrinsic<FSharpSet<YYType>>(this.dispatcherBaseTypes, obj.dispatcherBaseTypes)))
                    return TypeHarvesting.HarvestEquals(this, obj, null);
                return false;
            }
            return LanguagePrimitives.PhysicalEquality((object) null, (object) obj);
        }

        /// <summary>
        /// Non-Harvest objects are unequal to this record. A null obj fails the pattern and gives
        /// false.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
            if (obj is Harvest other)
                return this.Equals(other);
            return false;
        }
    }

    /// <summary>
    /// A record of a type, an int revision and a name root. Equality, ordering and hashing all work
    /// over those three fields, in that order.
    /// </summary>
    [System.Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class RevisionInformation : IEquatable<RevisionInformation>, System.Collections.IStructuralEquatable, IComparable<RevisionInformation>, IComparable, System.Collections.IStructuralComparable
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal YYType revisionType;
        /// <summary>
        /// The second sort key, compared as a plain int after the types tie.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal int revisionInt;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal string revisionNameRoot;

        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public YYType RevisionType
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                return this.revisionType;
            }
        }

        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public int RevisionInt
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                return this.revisionInt;
            }
        }

        [CompilationMapping(SourceConstructFlags.Field, 2)]
        public string RevisionNameRoot
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                return this.revisionNameRoot;
            }
        }

        /// <summary>
        /// Values are stored as given. A null revisionNameRoot is allowed, and under CompareOrdinal
        /// it sorts before any non-null name.
        /// </summary>
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(RevisionInformation))]
        public RevisionInformation(YYType revisionType, int revisionInt, string revisionNameRoot)
        {
            this.revisionType = revisionType;
            this.revisionInt = revisionInt;
            this.revisionNameRoot = revisionNameRoot;
        }

        public override string ToString()
        {
            return ExtraTopLevelOperators.PrintFormatToString((PrintfFormat<FSharpFunc<RevisionInformation, string>, Unit, string, string, RevisionInformation>) new PrintfFormat<FSharpFunc<RevisionInformation, string>, Unit, string, string, RevisionInformation>("%+A")).Invoke(this);
        }

        public int CompareTo(RevisionInformation obj)
        {
            if(this != null)
            {
                if (obj != null)
                {
                    // GenericComparer compares the YYType values structurally. A non-zero result
                    // decides the order without looking at the other two fields.
                    int typeOrder = HashCompare.GenericComparisonWithComparerIntrinsic<YYType>((IComparer) LanguagePrimitives.GenericComparer, this.revisionType, obj.revisionType);
                    if (typeOrder < 0)
                        return typeOrder;
                    if (typeOrder > 0)
                        return typeOrder;
                    int revisionIntOrder;
                    // This is a three-way comparison without subtracting, so extreme ints such as
                    // int.MinValue cannot overflow the result.
                    if (this.revisionInt <= obj.revisionInt)
                        revisionIntOrder = this.revisionInt < obj.revisionInt ? -1 : 0;
                    else
                        revisionIntOrder = 1;
                    if (revisionIntOrder < 0)
                        return revisionIntOrder;
                    if (revisionIntOrder > 0)
                        return revisionIntOrder;
                    // Ordinal comparison makes the order culture-independent.
                    return string.CompareOrdinal(this.revisionNameRoot, obj.revisionNameRoot);
                }
                // A non-null record sorts after null.
                return 1;
            }
            return LanguagePrimitives.PhysicalEquality((object) null, (object) obj) ? 0 : -1;
        }

        public int CompareTo(object obj)
        {
            return this.CompareTo((RevisionInformation) obj);
        }

        /// <summary>
        /// The same ordering as the typed CompareTo, except that the type comparison uses the
        /// supplied comp.
        /// </summary>
        public int CompareTo(object obj, IComparer comp)
        {
            RevisionInformation other = (RevisionInformation) obj;
            if (this != null)
            {
                if (obj != null)
                {
                    int typeOrder = HashCompare.GenericComparisonWithComparerIntrinsic<YYType>(comp, this.revisionType, other.revisionType);
                    if (typeOrder < 0)
                        return typeOrder;
                    if (typeOrder > 0)
                        return typeOrder;
                    int revisionIntOrder;
                    // For revisionInt 3 against 7 this yields -1. For 7 against 7 it yields 0, and
                    // the names decide.
                    if (this.revisionInt <= other.revisionInt)
                        revisionIntOrder = this.revisionInt < other.revisionInt ? -1 : 0;
                    else
                        revisionIntOrder = 1;
                    if (revisionIntOrder < 0)
                        return revisionIntOrder;
                    if (revisionIntOrder > 0)
                        return revisionIntOrder;
                    return string.CompareOrdinal(this.revisionNameRoot, other.revisionNameRoot);
                }
                return 1;
            }
            return LanguagePrimitives.PhysicalEquality((object) null, obj) ? 0 : -1;
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            if (this != null)
            {
                int hash = 0;
                string revisionNameRoot = this.revisionNameRoot;
                // Fields are hashed from last to first, so revisionType goes in last. A null name
                // hashes as 0.
                hash = -1640531527 + ((revisionNameRoot == null ? 0 : revisionNameRoot.GetHashCode()) + ((hash << 6) + (hash >> 2)));
                // revisionInt enters as its own value. With a null name and revisionInt 5, the
                // first step gives hash = C, where C is the constant. The second gives C + (5 + (C
                // << 6) + (C >> 2)).
                hash = -1640531527 + (this.revisionInt + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + (HashCompare.GenericHashWithComparerIntrinsic<YYType>(comp, this.revisionType) + ((hash << 6) + (hash >> 2)));
                return hash;
            }
            return 0;
        }

        public override sealed int GetHashCode()
        {
            return this.GetHashCode((IEqualityComparer) LanguagePrimitives.GenericEqualityComparer);
        }

        public bool Equals(object obj, System.Collections.IEqualityComparer comp)
        {
            if (this != null)
            {
                // The type is compared with comp. The name uses string.Equals, which is ordinal
                // and case-sensitive.
                if (obj is RevisionInformation other && HashCompare.GenericEqualityWithComparerIntrinsic<YYType>(comp, this.revisionType, other.revisionType) && this.revisionInt == other.revisionInt)
                    return string.Equals(this.revisionNameRoot, other.revisionNameRoot);
                return false;
            }
            return LanguagePrimitives.PhysicalEquality((object) null, obj);
        }

        public bool Equals(RevisionInformation obj)
        {
            if (this != null)
            {
                if (obj != null && HashCompare.GenericEqualityERIntrinsic<YYType>(this.revisionType, obj.revisionType) && this.revisionInt == obj.revisionInt)
                    return string.Equals(this.revisionNameRoot, obj.revisionNameRoot);
                return false;
            }
            return LanguagePrimitives.PhysicalEquality((object) null, (object) obj);
        }

        public sealed override bool Equals(object obj)
        {
            if (obj is RevisionInformation other)
                return this.Equals(other);
            return false;
        }
    }



// * Types representing the Discovered Data
// ----------------------------------------

/// <summary>
/// For rendering dispatch in jump tables for types that are left open to derivation.
/// Should be thought of as a set of target types arranged as a tree chart i.e. a 'forest'.
/// </summary>
    [System.Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class DynamicDispatchDetails : IEquatable<DynamicDispatchDetails>, System.Collections.IStructuralEquatable, IComparable<DynamicDispatchDetails>, IComparable, System.Collections.IStructuralComparable
    {
        /// <summary>
        /// Tag information for the class at the root of this dispatch table.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal TypeTag.TypeTagInformation dispatchBase;
        /// <summary>
        /// The named tag entries of the hierarchy, in the order the hierarchy list gave them.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal FSharpList<TypeTag.TypeTagInformation> dispatchTargets;

  [CompilationMapping(SourceConstructFlags.Field, 0)]
  public TypeTag.TypeTagInformation DispatchBase
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.dispatchBase;
    }
  }

  [CompilationMapping(SourceConstructFlags.Field, 1)]
  public FSharpList<TypeTag.TypeTagInformation> DispatchTargets
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.dispatchTargets;
    }
  }

        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(DynamicDispatchDetails))]
        public DynamicDispatchDetails(TypeTag.TypeTagInformation dispatchBase, FSharpList<TypeTag.TypeTagInformation> dispatchTargets)
        {
            this.dispatchBase = dispatchBase;
            this.dispatchTargets = dispatchTargets;
        }

        public override string ToString()
        {
            return ExtraTopLevelOperators.PrintFormatToString((PrintfFormat<FSharpFunc<DynamicDispatchDetails, string>, Unit, string, string, DynamicDispatchDetails>) new PrintfFormat<FSharpFunc<DynamicDispatchDetails, string>, Unit, string, string, DynamicDispatchDetails>("%+A")).Invoke(this);
        }

        public int CompareTo(DynamicDispatchDetails obj)
        {
            if (this != null)
            {
                if (obj != null)
                {
                    // Dispatch details order by base first, then by the target list.
                    int dispatchBaseOrder = this.dispatchBase.CompareTo((object) obj.dispatchBase, (IComparer) LanguagePrimitives.GenericComparer);
                    if (dispatchBaseOrder < 0)
                        return dispatchBaseOrder;
                    if (dispatchBaseOrder > 0)
                        return dispatchBaseOrder;
                    // Once the bases tie, the target lists compare element by element through F#
                    // list comparison.
                    return this.dispatchTargets.CompareTo((object) obj.dispatchTargets, (IComparer) LanguagePrimitives.GenericComparer);
                }
                return 1;
            }
            return LanguagePrimitives.PhysicalEquality((object) null, (object) obj) ? 0 : -1;
        }

        public int CompareTo(object obj)
        {
            return this.CompareTo((DynamicDispatchDetails) obj);
        }

        public int CompareTo(object obj, IComparer comp)
        {
            DynamicDispatchDetails other = (DynamicDispatchDetails) obj;
            if (this != null)
            {
                if (obj != null)
                {
                    int dispatchBaseOrder = this.dispatchBase.CompareTo((object) other.dispatchBase, comp);
                    if (dispatchBaseOrder < 0)
                        return dispatchBaseOrder;
                    if (dispatchBaseOrder > 0)
                        return dispatchBaseOrder;
                    return this.dispatchTargets.CompareTo((object) other.dispatchTargets, comp);
                }
                return 1;
            }
            return LanguagePrimitives.PhysicalEquality((object) null, obj) ? 0 : -1;
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            if (this != null)
            {
                // dispatchBaseOrder is only the hash accumulator here. The targets are folded in
                // first and the base last.
                int dispatchBaseOrder = 0;
                dispatchBaseOrder = -1640531527 + (this.dispatchTargets.GetHashCode(comp) + ((dispatchBaseOrder << 6) + (dispatchBaseOrder >> 2)));
                dispatchBaseOrder = -1640531527 + (this.dispatchBase.GetHashCode(comp) + ((dispatchBaseOrder << 6) + (dispatchBaseOrder >> 2)));
                return dispatchBaseOrder;
            }
            return 0;
        }

        public override sealed int GetHashCode()
        {
            return this.GetHashCode((IEqualityComparer) LanguagePrimitives.GenericEqualityComparer);
        }

        public bool Equals(object obj, IEqualityComparer comp)
        {
            if (this != null)
            {
                // The base is compared first, so a mismatch there skips the list comparison.
                if (obj is DynamicDispatchDetails other && this.dispatchBase.Equals((object) other.dispatchBase, comp))
                    return this.dispatchTargets.Equals((object) other.dispatchTargets, comp);
                return false;
            }
            return LanguagePrimitives.PhysicalEquality((object) null, obj);
        }

        public bool Equals(DynamicDispatchDetails obj)
        {
            if (this != null)
            {
                if (obj != null && this.dispatchBase.Equals(obj.dispatchBase))
                    return HashCompare.GenericEqualityERIntrinsic<FSharpList<TypeTag.TypeTagInformation>>(this.dispatchTargets, obj.dispatchTargets);
                return false;
            }
            return LanguagePrimitives.PhysicalEquality((object) null, (object) obj);
        }

        public sealed override bool Equals(object obj)
        {
            if (obj is DynamicDispatchDetails other)
                return this.Equals(other);
            return false;
        }
    }

/// <summary>
/// Slot kinds are the things you can serialise: field or property, or a symbolic link on either.
/// </summary>
[System.Serializable]
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
[System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
[CompilationMapping(SourceConstructFlags.SumType)]
public abstract class SlotKind : IEquatable<SlotKind>, System.Collections.IStructuralEquatable, IComparable<SlotKind>, IComparable, System.Collections.IStructuralComparable
{
    /// <summary>
    /// One shared instance serves every FieldSlot. FieldSlot returns it, so two field slots are
    /// also the same reference.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    internal static readonly SlotKind _unique_FieldSlot = (SlotKind) new SlotKind._FieldSlot();
    /// <summary>
    /// One shared instance serves every PropertySlot, handed out by the PropertySlot property.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    internal static readonly SlotKind _unique_PropertySlot = (SlotKind) new SlotKind._PropertySlot();

    /// <summary>
    /// The internal constructor means cases can only be defined inside this assembly.
    /// </summary>
    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicNestedTypes | DynamicallyAccessedMemberTypes.NonPublicNestedTypes | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (SlotKind))]
    [System.Diagnostics.DebuggerNonUserCode]
    internal SlotKind()
    {
    }

    [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
    [System.Diagnostics.DebuggerNonUserCode]
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    public static SlotKind FieldSlot
    {
        [System.Diagnostics.DebuggerNonUserCode]
        get
        {
            return SlotKind._unique_FieldSlot;
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    public bool IsFieldSlot
    {
        [System.Diagnostics.DebuggerNonUserCode]
        get
        {
            // A type test rather than a reference check, so any _FieldSlot instance counts.
            return this is SlotKind._FieldSlot;
        }
    }

    [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
    [System.Diagnostics.DebuggerNonUserCode]
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    public static SlotKind PropertySlot
    {
        [System.Diagnostics.DebuggerNonUserCode]
        get
        {
            return SlotKind._unique_PropertySlot;
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    public bool IsPropertySlot
    {
        [System.Diagnostics.DebuggerNonUserCode]
        get
        {
            return this is SlotKind._PropertySlot;
        }
    }

    /// <summary>
    /// SymbolicLinkSlot is created fresh on each call because it carries the link carrier type.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
    public static SlotKind NewSymbolicLinkSlot(YYType _linkCarrierType)
    {
        return new SlotKind.SymbolicLinkSlot(_linkCarrierType);
    }

    [System.Diagnostics.DebuggerNonUserCode]
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    public bool IsSymbolicLinkSlot
    {
        [System.Diagnostics.DebuggerNonUserCode]
        get
        {
            return this is SlotKind.SymbolicLinkSlot;
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    public int Tag
    {
        [System.Diagnostics.DebuggerNonUserCode]
        get
        {
            // Tag matches the case numbers in the CompilationMapping attributes: 0 for field, 1
            // for property and 2 for symbolic link.
            int tag;
            if (this is SlotKind.SymbolicLinkSlot)
                tag = 2;
            else if (this is SlotKind._PropertySlot)
                tag = 1;
            else
                tag = 0;
            return tag;
        }
    }

    [System.Runtime.CompilerServices.SpecialName]
    [System.Diagnostics.DebuggerNonUserCode]
    internal object __DebugDisplay()
    {
        return (object) ExtraTopLevelOperators.PrintFormatToString((PrintfFormat<FSharpFunc<SlotKind, string>, Unit, string, string, string>) new PrintfFormat<FSharpFunc<SlotKind, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
    }

    public override string ToString()
    {
        return ExtraTopLevelOperators.PrintFormatToString((PrintfFormat<FSharpFunc<SlotKind, string>, Unit, string, string, SlotKind>) new PrintfFormat<FSharpFunc<SlotKind, string>, Unit, string, string, SlotKind>("%+A")).Invoke(this);
    }

    public int CompareTo(SlotKind obj)
    {
        if (this != null)
        {
            if (obj != null)
            {
                // Union cases are ranked Field=0, Property=1 and SymbolicLink=2. Different cases
                // compare by rank, so any field sorts before any property.
                int thisTag = !(this is SlotKind.SymbolicLinkSlot) ? (!(this is SlotKind._PropertySlot) ? 0 : 1) : 2;
                int otherTag = !((object) obj is SlotKind.SymbolicLinkSlot) ? (!((object) obj is SlotKind._PropertySlot) ? 0 : 1) : 2;
                // Tags lie in 0..2, so the difference is between -2 and 2. A FieldSlot against a
                // SymbolicLinkSlot returns 0 - 2 = -2.
                if (thisTag != otherTag)
                    return thisTag - otherTag;
                // Only SymbolicLinkSlot carries data. Two slots of the same other case always
                // compare equal.
                if (this is SlotKind.SymbolicLinkSlot)
                    return HashCompare.GenericComparisonWithComparerIntrinsic<YYType>((IComparer) LanguagePrimitives.GenericComparer, ((SlotKind.SymbolicLinkSlot) this)._linkCarrierType, ((SlotKind.SymbolicLinkSlot) obj)._linkCarrierType);
                return 0;
            }
            // A non-null slot sorts after null.
            return 1;
        }
        return LanguagePrimitives.PhysicalEquality((object) null, (object) obj) ? 0 : -1;
    }

    public int CompareTo(object obj)
    {
        return this.CompareTo((SlotKind) obj);
    }

    public int CompareTo(object obj, IComparer comp)
    {
        SlotKind other = (SlotKind) obj;
        if (this != null)
        {
            if (obj != null)
            {
                int thisTag = !(this is SlotKind.SymbolicLinkSlot) ? (!(this is SlotKind._PropertySlot) ? 0 : 1) : 2;
                int otherTag = !((object) other is SlotKind.SymbolicLinkSlot) ? (!((object) other is SlotKind._PropertySlot) ? 0 : 1) : 2;
                if (thisTag != otherTag)
                    return thisTag - otherTag;
                if (this is SlotKind.SymbolicLinkSlot)
                    return HashCompare.GenericComparisonWithComparerIntrinsic<YYType>(comp, ((SlotKind.SymbolicLinkSlot) this)._linkCarrierType, ((SlotKind.SymbolicLinkSlot) other)._linkCarrierType);
                return 0;
            }
            return 1;
        }
        return LanguagePrimitives.PhysicalEquality((object) null, obj) ? 0 : -1;
    }

    public int GetHashCode(IEqualityComparer comp)
    {
        if (this != null)
        {
            int hash = 0;
            if (this is SlotKind.SymbolicLinkSlot)
            {
                // A SymbolicLinkSlot starts from its case number 2 before folding in the link
                // type. Other cases hash to their case number alone.
                hash = 2;
                // Starting from hash = 2, the fold adds 2 << 6 = 128 and 2 >> 2 = 0. The result is
                // C + (h + 128), where C is the constant and h the link type's hash.
                hash = -1640531527 + (HashCompare.GenericHashWithComparerIntrinsic<YYType>(comp, ((SlotKind.SymbolicLinkSlot) this)._linkCarrierType) + ((hash << 6) + (hash >> 2)));
                return hash;
            }
            // Here this is not a SymbolicLinkSlot, so the expression yields 1 for PropertySlot and
            // 0 for FieldSlot.
            return !(this is SlotKind.SymbolicLinkSlot) ? (!(this is SlotKind._PropertySlot) ? 0 : 1) : 2;
        }
        return 0;
    }

    public override sealed int GetHashCode()
    {
        return this.GetHashCode((IEqualityComparer) LanguagePrimitives.GenericEqualityComparer);
    }

    public bool Equals(object obj, System.Collections.IEqualityComparer comp)
    {
        if (this != null)
        {
            if (obj is SlotKind other)
            {
                int thisTag = !(this is SlotKind.SymbolicLinkSlot) ? (!(this is SlotKind._PropertySlot) ? 0 : 1) : 2;
                int otherTag = !((object) other is SlotKind.SymbolicLinkSlot) ? (!((object) other is SlotKind._PropertySlot) ? 0 : 1) : 2;
                if (thisTag != otherTag)
                    return false;
                // Two link slots are equal only when their carrier types are equal under comp.
                if (this is SlotKind.SymbolicLinkSlot)
                    return HashCompare.GenericEqualityWithComparerIntrinsic<YYType>(comp, ((SlotKind.SymbolicLinkSlot) this)._linkCarrierType, ((SlotKind.SymbolicLinkSlot) other)._linkCarrierType);
                return true;
            }
            return false;
        }
        return LanguagePrimitives.PhysicalEquality((object) null, obj);
    }

    public bool Equals(SlotKind obj)
    {
        if (this != null)
        {
            if (obj != null)
            {
                int thisTag = !(this is SlotKind.SymbolicLinkSlot) ? (!(this is SlotKind._PropertySlot) ? 0 : 1) : 2;
                int otherTag = !((object) obj is SlotKind.SymbolicLinkSlot) ? (!((object) obj is SlotKind._PropertySlot) ? 0 : 1) : 2;
                if (thisTag != otherTag)
                    return false;
                if (this is SlotKind.SymbolicLinkSlot)
                    return HashCompare.GenericEqualityERIntrinsic<YYType>(((SlotKind.SymbolicLinkSlot) this)._linkCarrierType, ((SlotKind.SymbolicLinkSlot) obj)._linkCarrierType);
                return true;
            }
            return false;
        }
        return LanguagePrimitives.PhysicalEquality((object) null, (object) obj);
    }

    public sealed override bool Equals(object obj)
    {
        if (obj is SlotKind other)
            return this.Equals(other);
        return false;
    }

    /// <summary>
    /// This case has no data. The shared instance above is the one FieldSlot hands out.
    /// </summary>
    [System.Serializable]
    [System.Runtime.CompilerServices.SpecialName]
    [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
    [System.Diagnostics.DebuggerTypeProxy(typeof (SlotKind.FieldSlotDebugView))]
    internal class _FieldSlot : SlotKind
    {
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (SlotKind))]
        [System.Diagnostics.DebuggerNonUserCode]
        internal _FieldSlot()
        {
        }
    }

    [System.Serializable]
    [System.Runtime.CompilerServices.SpecialName]
    [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
    [System.Diagnostics.DebuggerTypeProxy(typeof (SlotKind.PropertySlotDebugView))]
    internal class _PropertySlot : SlotKind
    {
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (SlotKind))]
        [System.Diagnostics.DebuggerNonUserCode]
        internal _PropertySlot()
        {
        }
    }

    [System.Serializable]
    [System.Runtime.CompilerServices.SpecialName]
    [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
    [System.Diagnostics.DebuggerTypeProxy(typeof (SlotKind.SymbolicLinkSlotDebugView))]
    public class SymbolicLinkSlot : SlotKind
    {
        /// <summary>
        /// The YYType named by the Type argument of the GMSCSymbolicLinkAttribute.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal readonly YYType _linkCarrierType;

        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (SlotKind))]
        [System.Diagnostics.DebuggerNonUserCode]
        internal SymbolicLinkSlot(YYType _linkCarrierType)
        {
            this._linkCarrierType = _linkCarrierType;
        }

        [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
        [System.Diagnostics.DebuggerNonUserCode]
        public YYType linkCarrierType
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                return this._linkCarrierType;
            }
        }
    }

    /// <summary>
    /// Each debugger proxy wraps one case object so the debugger shows that case's data.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    internal class FieldSlotDebugView
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal SlotKind._FieldSlot _obj;

        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (SlotKind))]
        [System.Diagnostics.DebuggerNonUserCode]
        public FieldSlotDebugView(SlotKind._FieldSlot obj)
        {
            this._obj = obj;
        }
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal class PropertySlotDebugView
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal SlotKind._PropertySlot _obj;

        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (SlotKind))]
        [System.Diagnostics.DebuggerNonUserCode]
        public PropertySlotDebugView(SlotKind._PropertySlot obj)
        {
            this._obj = obj;
        }
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal class SymbolicLinkSlotDebugView
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal SlotKind.SymbolicLinkSlot _obj;

        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (SlotKind))]
        [System.Diagnostics.DebuggerNonUserCode]
        public SymbolicLinkSlotDebugView(SlotKind.SymbolicLinkSlot obj)
        {
            this._obj = obj;
        }

        [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
        [System.Diagnostics.DebuggerNonUserCode]
        public YYType linkCarrierType
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                return this._obj._linkCarrierType;
            }
        }
    }
}

/// <summary>
/// For each slot presence information.
/// This information either says:-
///\list
/// \item it there is no need to have special presence determination logic; or
/// \item information that will allow a run-time check.
///   The run-time check will be embedded in the source-code printed.
///   It is either a literal value or a method name to call at run-time.
///\endlist
/// </summary>
[System.Serializable]
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
[System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
[CompilationMapping(SourceConstructFlags.SumType)]
public abstract class SlotPresence : IEquatable<SlotPresence>, System.Collections.IStructuralEquatable
{

    /// <summary>
    /// One shared instance serves every SlotAlwaysPresent value.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    internal static readonly SlotPresence _unique_SlotAlwaysPresent = (SlotPresence) new SlotPresence._SlotAlwaysPresent();

    [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicNestedTypes | DynamicallyAccessedMemberTypes.NonPublicNestedTypes | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(SlotPresence))]
    [System.Diagnostics.DebuggerNonUserCode]
    internal SlotPresence()
    {
    }

    [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
    [System.Diagnostics.DebuggerNonUserCode]
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    public static SlotPresence SlotAlwaysPresent
    {
        [System.Diagnostics.DebuggerNonUserCode]
        get
        {
            return SlotPresence._unique_SlotAlwaysPresent;
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    public bool IsSlotAlwaysPresent
    {
        [System.Diagnostics.DebuggerNonUserCode]
        get
        {
            return this is SlotPresence._SlotAlwaysPresent;
        }
    }

    /// <summary>
    /// Each call creates a new SlotMightBeMissing holding the emit-default flag and the optional
    /// ShouldSerialize method.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
    public static SlotPresence NewSlotMightBeMissing(bool emitDefaultValue, FSharpOption<MethodInfo> shouldSerializeFunction)
    {
        return new SlotPresence.SlotMightBeMissing(emitDefaultValue, shouldSerializeFunction);
    }

    [System.Diagnostics.DebuggerNonUserCode]
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    public bool IsSlotMightBeMissing
    {
        [System.Diagnostics.DebuggerNonUserCode]
        get
        {
            return this is SlotPresence.SlotMightBeMissing;
        }
    }

    [System.Diagnostics.DebuggerNonUserCode]
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    public int Tag
    {
        [System.Diagnostics.DebuggerNonUserCode]
        get
        {
            int tag;
            // Tag 1 is the case that carries data. SlotAlwaysPresent has tag 0.
            if (this is SlotPresence.SlotMightBeMissing)
                tag = 1;
            else
                tag = 0;
            return tag;
        }
    }

    [System.Runtime.CompilerServices.SpecialName]
    [System.Diagnostics.DebuggerNonUserCode]
    internal object __DebugDisplay()
    {
        return (object) ExtraTopLevelOperators.PrintFormatToString((PrintfFormat<FSharpFunc<SlotPresence, string>, Unit, string, string, string>) new PrintfFormat<FSharpFunc<SlotPresence, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
    }

    public override string ToString()
    {
        return ExtraTopLevelOperators.PrintFormatToString((PrintfFormat<FSharpFunc<SlotPresence, string>, Unit, string, string, SlotPresence>) new PrintfFormat<FSharpFunc<SlotPresence, string>, Unit, string, string, SlotPresence>("%+A")).Invoke(this);
    }

    /// <summary>
    /// SlotPresence offers equality and hashing but no ordering interfaces, unlike SlotKind.
    /// </summary>
    public int GetHashCode(IEqualityComparer comp)
    {
        if (this != null)
        {
            int hash = 0;
            if (this is SlotPresence.SlotMightBeMissing)
            {
                SlotPresence.SlotMightBeMissing slotMightBeMissing = (SlotPresence.SlotMightBeMissing) this;
                // Starting from the case number 1, the first fold gives C + (h + 64), because 1 <<
                // 6 is 64 and 1 >> 2 is 0. Here C is the constant and h the option's hash.
                hash = 1;
                hash = -1640531527 + (HashCompare.GenericHashWithComparerIntrinsic<FSharpOption<MethodInfo>>(comp, slotMightBeMissing.shouldSerializeFunction) + ((hash << 6) + (hash >> 2)));
                // The shouldSerialize option is hashed before emitDefaultValue, the reverse of the
                // field order.
                hash = -1640531527 + ((slotMightBeMissing.emitDefaultValue ? 1 : 0) + ((hash << 6) + (hash >> 2)));
                return hash;
            }
            // Only SlotAlwaysPresent reaches this line, so the result is 0.
            return !(this is SlotPresence.SlotMightBeMissing) ? 0 : 1;
        }
        return 0;
    }

    public override sealed int GetHashCode()
    {
        return this.GetHashCode((IEqualityComparer) LanguagePrimitives.GenericEqualityComparer);
    }

    public bool Equals(object obj, IEqualityComparer comp)
    {
        if (this != null)
        {
            if (obj is SlotPresence other)
            {
                int thisTag = !(this is SlotPresence.SlotMightBeMissing) ? 0 : 1;
                int otherTag = !((object) other is SlotPresence.SlotMightBeMissing) ? 0 : 1;
                if (thisTag != otherTag)
                    return false;
                if (this is SlotPresence.SlotMightBeMissing)
                {
                    SlotPresence.SlotMightBeMissing slotMightBeMissing = (SlotPresence.SlotMightBeMissing) this;
                    SlotPresence.SlotMightBeMissing otherMightBeMissing = (SlotPresence.SlotMightBeMissing) other;
                    // emitDefaultValue is compared first. The MethodInfo options are compared only
                    // when the flags agree.
                    if (slotMightBeMissing.emitDefaultValue == otherMightBeMissing.emitDefaultValue)
                        return HashCompare.GenericEqualityWithComparerIntrinsic<FSharpOption<MethodInfo>>(comp, slotMightBeMissing.shouldSerializeFunction, otherMightBeMissing.shouldSerializeFunction);
                    return false;
                }
                return true;
            }
            return false;
        }
        return LanguagePrimitives.PhysicalEquality((object) null, obj);
    }

    public bool Equals(SlotPresence obj)
    {
        if (this != null)
        {
            if (obj != null)
            {
                int thisTag = !(this is SlotPresence.SlotMightBeMissing) ? 0 : 1;
                int otherTag = !((object) obj is SlotPresence.SlotMightBeMissing) ? 0 : 1;
                if (thisTag != otherTag)
                    return false;
                if (this is SlotPresence.SlotMightBeMissing)
                {
                    SlotPresence.SlotMightBeMissing thisMightBeMissing = (SlotPresence.SlotMightBeMissing) this;
                    SlotPresence.SlotMightBeMissing otherMightBeMissing = (SlotPresence.SlotMightBeMissing) obj;
                    if (thisMightBeMissing.emitDefaultValue == otherMightBeMissing.emitDefaultValue)
                        return HashCompare.GenericEqualityERIntrinsic<FSharpOption<MethodInfo>>(thisMightBeMissing.shouldSerializeFunction, otherMightBeMissing.shouldSerializeFunction);
                    return false;
                }
                return true;
            }
            return false;
        }
        return LanguagePrimitives.PhysicalEquality((object) null, (object) obj);
    }

    public sealed override bool Equals(object obj)
    {
        if (obj is SlotPresence other)
            return this.Equals(other);
        return false;
    }

    [System.Serializable]
    [System.Runtime.CompilerServices.SpecialName]
    [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
    [System.Diagnostics.DebuggerTypeProxy(typeof (SlotPresence.AlwaysPresentDebugView))]
    internal class _SlotAlwaysPresent : SlotPresence
    {
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (SlotPresence))]
        [System.Diagnostics.DebuggerNonUserCode]
        internal _SlotAlwaysPresent()
        {
        }
    }

    [System.Serializable]
    [System.Runtime.CompilerServices.SpecialName]
    [System.Diagnostics.DebuggerDisplay("{__DebugDisplay(),nq}")]
    [System.Diagnostics.DebuggerTypeProxy(typeof (SlotPresence.MightBeMissingDebugView))]
    public class SlotMightBeMissing : SlotPresence
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal readonly bool emitDefaultValue;
        /// <summary>
        /// Some holds a ShouldSerialize method of the kind GetShouldSerialiseFunctionIfPresent
        /// returns. None means there is none.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal readonly FSharpOption<MethodInfo> shouldSerializeFunction;

        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (SlotPresence))]
        [System.Diagnostics.DebuggerNonUserCode]
        internal SlotMightBeMissing(bool emitDefaultValue, FSharpOption<MethodInfo> shouldSerializeFunction)
        {
            this.emitDefaultValue = emitDefaultValue;
            this.shouldSerializeFunction = shouldSerializeFunction;
        }

        [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
        [System.Diagnostics.DebuggerNonUserCode]
        public bool EmitDefaultValue
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                return this.emitDefaultValue;
            }
        }

        [CompilationMapping(SourceConstructFlags.Field, 1, 1)]
        [System.Diagnostics.DebuggerNonUserCode]
        public FSharpOption<MethodInfo> ShouldSerializeFunction
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                return this.shouldSerializeFunction;
            }
        }
    }

    /// <summary>
    /// Debugger proxies for the two presence cases, each wrapping one case object.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    internal class AlwaysPresentDebugView
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal SlotPresence._SlotAlwaysPresent _obj;

        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (SlotPresence))]
        [System.Diagnostics.DebuggerNonUserCode]
        public AlwaysPresentDebugView(SlotPresence._SlotAlwaysPresent obj)
        {
            this._obj = obj;
        }
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal class MightBeMissingDebugView
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal SlotPresence.SlotMightBeMissing _obj;

        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof (SlotPresence))]
        [System.Diagnostics.DebuggerNonUserCode]
        public MightBeMissingDebugView(SlotPresence.SlotMightBeMissing obj)
        {
            this._obj = obj;
        }

        [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
        [System.Diagnostics.DebuggerNonUserCode]
        public bool EmitDefaultValue
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                return this._obj.emitDefaultValue;
            }
        }

        [CompilationMapping(SourceConstructFlags.Field, 1, 1)]
        [System.Diagnostics.DebuggerNonUserCode]
        public FSharpOption<MethodInfo> ShouldSerializeFunction
        {
            [System.Diagnostics.DebuggerNonUserCode]
            get
            {
                return this._obj.shouldSerializeFunction;
            }
        }
    }
}

/// <summary>
/// The harvested slot information.
/// </summary>
    [System.Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class YYSlotInfo : IEquatable<YYSlotInfo>, System.Collections.IStructuralEquatable
    {
        /// <summary>
        /// Field, property or symbolic-link slot, as decided by GetPropertySlotKind or
        /// GetFieldSlotKind.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal SlotKind slotKind;
        /// <summary>
        /// The CLR member name as read from the PropertyInfo or FieldInfo.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal string slotName;
        /// <summary>
        /// The declared member type as a YYType. AccumulateRequiredTypes follows it to reach
        /// further types.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal YYType slotType;
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal SlotPresence slotPresence;
        /// <summary>
        /// The DataMember Name, trimmed, when given and not blank. Otherwise None.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal FSharpOption<string> slotPersistName;

  [CompilationMapping(SourceConstructFlags.Field, 0)]
  public SlotKind SlotKind
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.slotKind;
    }
  }

  [CompilationMapping(SourceConstructFlags.Field, 1)]
  public string SlotName
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.slotName;
    }
  }

  [CompilationMapping(SourceConstructFlags.Field, 2)]
  public YYType SlotType
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.slotType;
    }
  }

  [CompilationMapping(SourceConstructFlags.Field, 3)]
  public SlotPresence SlotPresence
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.slotPresence;
    }
  }

  [CompilationMapping(SourceConstructFlags.Field, 4)]
  public FSharpOption<string> SlotPersistName
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.slotPersistName;
    }
  }

        /// <summary>
        /// Stored as given. PropertyInfoAssessment and FieldInfoAssessment both build their slots
        /// through this constructor.
        /// </summary>
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(YYSlotInfo))]
        public YYSlotInfo(SlotKind slotKind, string slotName, YYType slotType, SlotPresence slotPresence, FSharpOption<string> slotPersistName)
        {
            this.slotKind = slotKind;
            this.slotName = slotName;
            this.slotType = slotType;
            this.slotPresence = slotPresence;
            this.slotPersistName = slotPersistName;
        }

        public override string ToString()
        {
            return ExtraTopLevelOperators.PrintFormatToString((PrintfFormat<FSharpFunc<YYSlotInfo, string>, Unit, string, string, YYSlotInfo>) new PrintfFormat<FSharpFunc<YYSlotInfo, string>, Unit, string, string, YYSlotInfo>("%+A")).Invoke(this);
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            if (this != null)
            {
                int hash = 0;
                // Fields are folded from last to first. A null slot name hashes as 0.
                hash = -1640531527 + (HashCompare.GenericHashWithComparerIntrinsic<FSharpOption<string>>(comp, this.slotPersistName) + ((hash << 6) + (hash >> 2)));
                // slotPresence and slotKind use their own GetHashCode(comp), which fold their case
                // data in the same way.
                hash = -1640531527 + (this.slotPresence.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + (HashCompare.GenericHashWithComparerIntrinsic<YYType>(comp, this.slotType) + ((hash << 6) + (hash >> 2)));
                // The name hashes with string.GetHashCode, so comp plays no part for this field.
                string slotName = this.slotName;
                hash = -1640531527 + ((slotName == null ? 0 : slotName.GetHashCode()) + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + (this.slotKind.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                return hash;
            }
            return 0;
        }

        public override sealed int GetHashCode()
        {
            return this.GetHashCode((IEqualityComparer) LanguagePrimitives.GenericEqualityComparer);
        }

        public bool Equals(object obj, IEqualityComparer comp)
        {
            if (this != null)
            {
                // Fields are compared in record order, stopping at the first mismatch. The name
                // comparison is ordinal.
                if (obj is YYSlotInfo other && this.slotKind.Equals((object) other.slotKind, comp) && (string.Equals(this.slotName, other.slotName) && HashCompare.GenericEqualityWithComparerIntrinsic<YYType>(comp, this.slotType, other.slotType) && this.slotPresence.Equals((object) other.slotPresence, comp)))
                    return HashCompare.GenericEqualityWithComparerIntrinsic<FSharpOption<string>>(comp, this.slotPersistName, other.slotPersistName);
                return false;
            }
            return LanguagePrimitives.PhysicalEquality((object) null, obj);
        }

        public bool Equals(YYSlotInfo obj)
        {
            if (this != null)
            {
                if (obj != null && this.slotKind.Equals(obj.slotKind) && (string.Equals(this.slotName, obj.slotName) && HashCompare.GenericEqualityERIntrinsic<YYType>(this.slotType, obj.slotType) && this.slotPresence.Equals(obj.slotPresence)))
                    return HashCompare.GenericEqualityERIntrinsic<FSharpOption<string>>(this.slotPersistName, obj.slotPersistName);
                return false;
            }
            return LanguagePrimitives.PhysicalEquality((object) null, (object) obj);
        }

        public sealed override bool Equals(object obj)
        {
            if (obj is YYSlotInfo other)
                return this.Equals(other);
            return false;
        }
    }

/// <summary>
/// Parameterisation of the rendering choices in 'DataMember' marked element serialisation.
/// </summary>
    [System.Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class DataMemberParams : IEquatable<DataMemberParams>, System.Collections.IStructuralEquatable, IComparable<DataMemberParams>, IComparable, System.Collections.IStructuralComparable
    {
        /// <summary>
        /// Taken from the EmitDefaultValue named argument in DoForDataMember.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal bool emitDefaultValue;
        /// <summary>
        /// Taken from the IsRequired named argument in DoForDataMember.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal bool isRequired;
        /// <summary>
        /// The trimmed Name from the attribute, or None when it is absent or blank.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        internal FSharpOption<string> persistName;

  [CompilationMapping(SourceConstructFlags.Field, 0)]
  public bool DMPEmitDefaultValue
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.emitDefaultValue;
    }
  }

  [CompilationMapping(SourceConstructFlags.Field, 1)]
  public bool DMPIsRequired
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.isRequired;
    }
  }

  [CompilationMapping(SourceConstructFlags.Field, 2)]
  public FSharpOption<string> DMPPersistName
  {
            [System.Diagnostics.DebuggerNonUserCode]
            get
    {
      return this.persistName;
    }
  }

        /// <summary>
        /// The constructor parameters are stored in record order without checks.
        /// </summary>
        [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(DataMemberParams))]
        public DataMemberParams(bool dMPEmitDefaultValue, bool dMPIsRequired, FSharpOption<string> dMPPersistName)
        {
            this.emitDefaultValue = dMPEmitDefaultValue;
            this.isRequired = dMPIsRequired;
            this.persistName = dMPPersistName;
        }

        public override string ToString()
        {
            return ExtraTopLevelOperators.PrintFormatToString((PrintfFormat<FSharpFunc<DataMemberParams, string>, Unit, string, string, DataMemberParams>) new PrintfFormat<FSharpFunc<DataMemberParams, string>, Unit, string, string, DataMemberParams>("%+A")).Invoke(this);
        }

        public int CompareTo(DataMemberParams obj)
        {
            if (this != null)
            {
                if (obj != null)
                {
                    bool thisEmitDefaultValue = this.emitDefaultValue;
                    bool otherEmitDefaultValue = obj.emitDefaultValue;
                    // Each bool becomes 0 or 1, so the difference is -1, 0 or 1, and false sorts
                    // before true.
                    int emitDefaultValueOrder = (thisEmitDefaultValue ? 1 : 0) - (otherEmitDefaultValue ? 1 : 0);
                    if (emitDefaultValueOrder < 0)
                        return emitDefaultValueOrder;
                    if (emitDefaultValueOrder > 0)
                        return emitDefaultValueOrder;
                    bool thisIsRequired = this.isRequired;
                    bool otherIsRequired = obj.isRequired;
                    int isRequiredOrder = (thisIsRequired ? 1 : 0) - (otherIsRequired ? 1 : 0);
                    if (isRequiredOrder < 0)
                        return isRequiredOrder;
                    if (isRequiredOrder > 0)
                        return isRequiredOrder;
                    // F# option comparison puts None before any Some, then compares the strings
                    // inside.
                    return HashCompare.GenericComparisonWithComparerIntrinsic<FSharpOption<string>>((IComparer) LanguagePrimitives.GenericComparer, this.persistName, obj.persistName);
                }
                // A non-null record sorts after null.
                return 1;
            }
            return LanguagePrimitives.PhysicalEquality((object) null, (object) obj) ? 0 : -1;
        }

        public int CompareTo(object obj)
        {
            return this.CompareTo((DataMemberParams) obj);
        }

        public int CompareTo(object obj, IComparer comp)
        {
            DataMemberParams other = (DataMemberParams) obj;
            if (this != null)
            {
                if (obj != null)
                {
                    bool thisEmitDefaultValue = this.emitDefaultValue;
                    bool otherEmitDefaultValue = other.emitDefaultValue;
                    int emitDefaultValueOrder = (thisEmitDefaultValue ? 1 : 0) - (otherEmitDefaultValue ? 1 : 0);
                    if (emitDefaultValueOrder < 0)
                        return emitDefaultValueOrder;
                    if (emitDefaultValueOrder > 0)
                        return emitDefaultValueOrder;
                    bool thisIsRequired = this.isRequired;
                    bool otherIsRequired = other.isRequired;
                    int isRequiredOrder = (thisIsRequired ? 1 : 0) - (otherIsRequired ? 1 : 0);
                    if (isRequiredOrder < 0)
                        return isRequiredOrder;
                    if (isRequiredOrder > 0)
                        return isRequiredOrder;
                    return HashCompare.GenericComparisonWithComparerIntrinsic<FSharpOption<string>>(comp, this.persistName, other.persistName);
                }
                return 1;
            }
            return LanguagePrimitives.PhysicalEquality((object) null, obj) ? 0 : -1;
        }

        public int GetHashCode(IEqualityComparer comp)
        {
            if (this != null)
            {
                int hash = 0;
                // Folded from persistName to emitDefaultValue, the reverse of the record order,
                // with each bool entering as 0 or 1.
                hash = -1640531527 + (HashCompare.GenericHashWithComparerIntrinsic<FSharpOption<string>>(comp, this.persistName) + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + ((this.isRequired ? 1 : 0) + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + ((this.emitDefaultValue ? 1 : 0) + ((hash << 6) + (hash >> 2)));
                return hash;
            }
            return 0;
        }

        public override sealed int GetHashCode()
        {
            return this.GetHashCode((IEqualityComparer) LanguagePrimitives.GenericEqualityComparer);
        }

        public bool Equals(object obj, IEqualityComparer comp)
        {
            if (this != null)
            {
                // Both flags are compared before the name option.
                if (obj is DataMemberParams other && this.emitDefaultValue == other.emitDefaultValue && this.isRequired == other.isRequired)
                    return HashCompare.GenericEqualityWithComparerIntrinsic<FSharpOption<string>>(comp, this.persistName, other.persistName);
                return false;
            }
            return LanguagePrimitives.PhysicalEquality((object) null, obj);
        }

        public bool Equals(DataMemberParams obj)
        {
            if (this != null)
            {
                if (obj != null && this.emitDefaultValue == obj.emitDefaultValue && this.isRequired == obj.isRequired)
                    return HashCompare.GenericEqualityERIntrinsic<FSharpOption<string>>(this.persistName, obj.persistName);
                return false;
            }
            return LanguagePrimitives.PhysicalEquality((object) null, (object) obj);
        }

        public sealed override bool Equals(object obj)
        {
            if (obj is DataMemberParams other)
                return this.Equals(other);
            return false;
        }
    }

/// <summary>
/// Comparer for listing fields and properties in alphabetical order.
/// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.ObjectType)]
    public class JsonFieldNameComparer : IComparer<YYSlotInfo>
    {
        /// <summary>
        /// Implemented explicitly, so Compare can be reached only through an
        /// IComparer&lt;YYSlotInfo&gt; reference, for example when the comparer is handed to a
        /// sort. SerialisedNameFromSlotInfo supplies each side's name. For "b" and "A" the result
        /// puts "A" first, since case is folded before the ordinal comparison.
        /// </summary>
        int IComparer<YYSlotInfo>.Compare(YYSlotInfo lhs, YYSlotInfo rhs)
        {
          // The comparison ignores case, so serialised names "id" and "Id" compare equal. Their
          // relative order after sorting is not fixed by this comparer.
          return string.Compare(TypeHarvesting.SerialisedNameFromSlotInfo(lhs), TypeHarvesting.SerialisedNameFromSlotInfo(rhs), StringComparison.OrdinalIgnoreCase);
        }
    }
}
