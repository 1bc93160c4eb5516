/*
 * Finds, checks and renders the single tag property of a reflected type.
 * GMSCTypeTagPropertyFromSysType looks for the candidate property across the type and all the
 * interfaces it implements. TypeTagInformationForType then checks that property's getter and type,
 * reads its value and packages the result as TypeTagInformation. Failures travel as F# Result
 * errors that carry a message, and a type with no tag yields Ok None rather than an error. The
 * last three methods turn a representation and its string value into C# source text.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static TypeTag;
using static YYTypeModule;

public static partial class TypeTagHarvesting {

    /// <summary>
    /// Returns Ok None when no property passes WherePropertyIsTheTypeTag and Ok Some for exactly
    /// one. For two or more it returns an Error that lists every match.
    /// </summary>
    internal static FSharpResult<FSharpOption<PropertyInfo>, string> GMSCTypeTagPropertyFromSysType(Type sysType) {
        var sysInterfaces = sysType.GetInterfaces();
        // The type hierarchy includes the interfaces that a type implements (even indirectly), so we have to
        // include those interfaces' properties as well.
        var inheritedProperties = sysInterfaces.SelectMany(interfaceType => interfaceType.GetRuntimeProperties());
        // The .NET docs say, "GetRuntimeProperties gets a collection that represents all the properties defined on a type, instantiated over its type parameters."
        var ownProperties = sysType.GetRuntimeProperties();

        var allProperties = inheritedProperties.Concat(ownProperties);
        // Building an F# list lets the count be tested through IsEmpty and Tail.IsEmpty without
        // running the reflection query again.
        var tagProperties = ListModule.OfSeq(allProperties.Where(prop => WherePropertyIsTheTypeTag(prop)));

        if (tagProperties.IsEmpty) {
            // This type lacks the tag property, ignore it
            return FSharpResult<FSharpOption<PropertyInfo>, string>.NewOk(FSharpOption<PropertyInfo>.None);
        }
        // A one-element list has an empty tail, so this is the exactly-one case.
        if (tagProperties.Tail.IsEmpty) {
            return FSharpResult<FSharpOption<PropertyInfo>, string>.NewOk(FSharpOption<PropertyInfo>.Some(tagProperties.Head));
        }
        var propertiesNames = PropertyNamesFromList(tagProperties);
        return FSharpResult<FSharpOption<PropertyInfo>, string>.NewError(
            $"Type '{YYTypeModule.TypeToCSharpSyntax(YYTypeModule.MakeYYType(sysType))}' has multiple tags defined on the following properties: {propertiesNames}");
    }

    /// <summary>
    /// Turns a multiple-tag error into an exception. An F# None is null at runtime, so the null
    /// check tells Some from None.
    /// </summary>
    public static bool SysTypeHasTagField(Type sysType) {
        var result = GMSCTypeTagPropertyFromSysType(sysType);
        if (result.IsError) {
            throw new Exception(result.ErrorValue);
        }
        return result.ResultValue != null;
    }

    /// <summary>
    /// Only string, int and enum property types are accepted, and an enum carries its C# type name.
    /// Any other type, such as long or a nullable int, gives None.
    /// </summary>
    internal static FSharpOption<TagRepresentation> RepresentationForTagType(YYType yyType) {
        if (yyType.systemType == typeof(string)) return FSharpOption<TagRepresentation>.Some(TagRepresentation.TagAsString);
        if (yyType.systemType == typeof(int)) return FSharpOption<TagRepresentation>.Some(TagRepresentation.TagAsInt);
        if (yyType.systemType.IsEnum) return FSharpOption<TagRepresentation>.Some(TagRepresentation.NewTagAsEnum(YYTypeModule.TypeToCSharpSyntax(yyType)));
        return FSharpOption<TagRepresentation>.None;
    }

    /// <summary>
    /// GetConstructor with an empty type array finds only a public parameterless instance
    /// constructor. Exceptions from the constructor or from the getter become Error messages. The
    /// value is returned as its ToString text, so an enum gives its member name and an int gives
    /// its decimal digits.
    /// </summary>
    internal static FSharpResult<FSharpOption<string>, string> ReadTagValue(YYType typ, MethodInfo tagGetterMethod, Unit unitVar) {
        var theType = typ.systemType;
        var defaultConstructor = theType.GetConstructor(Array.Empty<Type>());
        if (defaultConstructor == null) {
            return FSharpResult<FSharpOption<string>, string>.NewError(
                $"Class '{YYTypeModule.TypeToCSharpSyntax(typ)}' was expected to have a default constructor so the compiler can construct an instance obtain the type tag value");
        }

        object instance;
        try {
            instance = defaultConstructor.Invoke(Array.Empty<object>());
        } catch (Exception error) {
            return FSharpResult<FSharpOption<string>, string>.NewError(
                $"Compiler cannot obtain type tag for '{YYTypeModule.TypeToCSharpSyntax(typ)}' because an exception was raised in the type's default constructor: '{error.Message}'");
        }

        object tagValueAsObj;
        try {
            tagValueAsObj = tagGetterMethod.Invoke(instance, Array.Empty<object>());
        } catch (Exception error) {
            return FSharpResult<FSharpOption<string>, string>.NewError(
                $"Compiler cannot obtain type tag value for '{YYTypeModule.TypeToCSharpSyntax(typ)}' because an exception was raised by type tag property-getter: '{error.Message}'");
        }

        return FSharpResult<FSharpOption<string>, string>.NewOk(FSharpOption<string>.Some(tagValueAsObj.ToString()));
    }

    /// <summary>
    /// The lambda checks, in order, that the property has a getter, that the getter is public, and
    /// that its type is accepted by RepresentationForTagType. Only after these checks does
    /// TagPropertyValueFor read the value.
    /// </summary>
    public static FSharpResult<FSharpOption<TypeTagInformation>, string> TypeTagInformationForType(YYType typ) {
        return ResultModule.ResultOptionBind<PropertyInfo, TypeTagInformation, string>(
            FSharpFunc<PropertyInfo, FSharpResult<TypeTagInformation, string>>.FromConverter(tagProperty => {
                if (tagProperty.GetMethod == null) {
                    return FSharpResult<TypeTagInformation, string>.NewError(
                        $"Property '{tagProperty.Name}' must have a getter method to be used as [GMSCTypeTagAttribute] in class '{YYTypeModule.TypeToCSharpSyntax(typ)}'");
                }
                if (!tagProperty.GetMethod.IsPublic) {
                    return FSharpResult<TypeTagInformation, string>.NewError(
                        $"Property '{tagProperty.Name}' must have a public getter to be used as [GMSCTypeTagAttribute] in class '{YYTypeModule.TypeToCSharpSyntax(typ)}'");
                }

                var tagPropertyYYType = YYTypeModule.MakeYYType(tagProperty.PropertyType);
                var tagRepresentation = RepresentationForTagType(tagPropertyYYType);
                // A None option is null at runtime, so this catches a tag type that has no
                // representation.
                if (tagRepresentation == null) {
                    return FSharpResult<TypeTagInformation, string>.NewError(
                        $"Property '{tagProperty.Name}' has an invalid type for use as a [GMSCTypeTagAttribute] in class '{YYTypeModule.TypeToCSharpSyntax(typ)}'");
                }

                // An error from reading the value is passed on with its message unchanged.
                var tagValue = TagPropertyValueFor(typ, tagProperty.GetMethod);
                if (tagValue.IsError) {
                    return FSharpResult<TypeTagInformation, string>.NewError(tagValue.ErrorValue);
                }
                return FSharpResult<TypeTagInformation, string>.NewOk(new TypeTagInformation(
                    typ,
                    tagProperty.Name,
                    tagRepresentation.Value,
                    tagValue.ResultValue));
            }),
            GMSCTypeTagPropertyFromSysType(typ.systemType));
    }

    /// <summary>
    /// Produces a literal of the tag's own C# type. With TagAsInt, "5" gives 5. For the enum type
    /// Color with value "Red", it gives Color.Red. Otherwise the text is wrapped in double quotes,
    /// so circle becomes "circle". A None value throws.
    /// </summary>
    public static string TagRepresentationToCSharpLiteral(TagRepresentation tagRepresentation, FSharpOption<string> tagValueAsString) {
        var valueAsString = tagValueAsString != null ? tagValueAsString.Value : throw new Exception("Type without tag should not be here");
        if (tagRepresentation.IsTagAsInt) return $"{valueAsString}";
        if (tagRepresentation is TagRepresentation.TagAsEnum enumCase) return $"{enumCase.Item}.{valueAsString}";
        return $"\"{valueAsString}\"";
    }

    /// <summary>
    /// Produces an expression that evaluates to the tag as a string. An int 5 becomes "5", and a
    /// string tag stays quoted. Color.Red becomes ((int)(Color.Red)).ToString(), so an enum gives
    /// its numeric value, not its member name as the literal form does.
    /// </summary>
    public static string TagRepresentationToCSharpStringExpression(TagRepresentation tagRepresentation, FSharpOption<string> tagValueAsString) {
        var valueAsString = tagValueAsString != null ? tagValueAsString.Value : throw new Exception("Type without tag should not be here");
        if (tagRepresentation.IsTagAsInt) return $"\"{valueAsString}\"";
        if (tagRepresentation is TagRepresentation.TagAsEnum enumCase) return $"((int)({enumCase.Item}.{valueAsString})).ToString()";
        return $"\"{valueAsString}\"";
    }

    /// <summary>
    /// String is the fallback for any representation that is neither int nor enum.
    /// </summary>
    public static string CSharpTypeOfTagRepresentation(TagRepresentation tagRepresentation) {
        if (tagRepresentation.IsTagAsInt) return "int";
        if (tagRepresentation is TagRepresentation.TagAsEnum enumCase) return enumCase.Item;
        return "string";
    }

}
