/*
 * Reflection helpers that turn an assembly's types into YYType values, find custom attributes by
 * type name, check their named arguments, walk base-type chains and load assemblies. Loading runs
 * in three steps. LoadAssemblyFromPath loads the file into the default load context.
 * LoadReferencedAssemblies then lists the names of the files beside it.
 * LoadReferencedAssembliesFrom loads each referenced assembly found among those names and recurses
 * into that assembly's own references. Any failure during loading reaches the caller as one
 * exception that names the requested path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

public static partial class AssemblyReflection
{
    public static FSharpList<YYTypeModule.YYType> TypesInAssemblyWhere(FSharpFunc<Type, bool> filter, Assembly assembly)
    {
        // Only types for which filter returns true are converted, and they keep the order that
        // GetTypes returns.
        return ListModule.OfSeq(assembly.GetTypes().Where(sysType => filter.Invoke(sysType)).Select(YYTypeModule.MakeYYType));
    }

    public static FSharpOption<CustomAttributeData> FindCustomAttribute(string attributeTypeFullName, IEnumerable<CustomAttributeData> customAttributes)
    {
        // Matches on the attribute type's full name, namespace included, and returns the first
        // match or None.
        return SeqModule.TryFind(FuncConvert.FromFunc<CustomAttributeData, bool>(ca => string.Equals(ca.AttributeType.FullName, attributeTypeFullName)), customAttributes);
    }

    public static FSharpResult<IList<CustomAttributeNamedArgument>, string> ValidateCustomAttributesNamedArgsAgainst(FSharpList<string> permittedParamNames, CustomAttributeData attrs)
    {
        // With no named arguments there is nothing to reject, so the empty list is returned as Ok.
        if (attrs.NamedArguments.Count == 0)
            return FSharpResult<IList<CustomAttributeNamedArgument>, string>.NewOk(attrs.NamedArguments);

        var namedParams = new FSharpSet<string>(attrs.NamedArguments.Select(par => par.MemberName));
        var permittedParams = new FSharpSet<string>(permittedParamNames);
        // Adding the named set to the permitted set leaves it unchanged only when every named
        // argument is permitted. For example, permitted [A; B] with named {A, C} gives the union
        // {A, B, C}, so this check fails.
        if (permittedParams.Equals(permittedParams + namedParams))
            return FSharpResult<IList<CustomAttributeNamedArgument>, string>.NewOk(attrs.NamedArguments);

        // Set difference keeps just the unrecognised names, which is "C" in the example above.
        var undefinedParams = namedParams - permittedParams;
        var undefinedParamsText = StringModule.ListToSeparatedText(", ", FuncConvert.FromFunc<string, string>(x => x), SetModule.ToList(undefinedParams));
        return FSharpResult<IList<CustomAttributeNamedArgument>, string>.NewError($"Unrecognised named argument(s) '{undefinedParamsText}' in custom attribute on class");
    }

    public static T GetCustomAttributeArg<T>(FSharpFunc<object, T> castFunc, string argName, T defaultValue, IList<CustomAttributeNamedArgument> args)
    {
        // The first named argument whose member name equals argName wins, and its raw typed value
        // goes through castFunc; otherwise defaultValue is returned.
        var found = SeqModule.TryFind(FuncConvert.FromFunc<CustomAttributeNamedArgument, bool>(arg => string.Equals(arg.MemberName, argName)), args);
        if (OptionModule.IsSome(found))
            return castFunc.Invoke(found.Value.TypedValue.Value);
        return defaultValue;
    }

    public static bool HackTypeMatchesOtherByNameOnly<otherType>(Type sysType)
    {
        // Compares simple names only, so types with the same name in different namespaces match.
        return string.Equals(sysType.Name, typeof(otherType).Name);
    }

    public static bool CustomAttributesInclude<t>(IEnumerable<CustomAttributeData> customAttributes)
    {
        // Matching is by simple type name, as in GetCustomAttribute, unlike the full-name match in
        // FindCustomAttribute.
        return customAttributes.Any(ca =>
        {
            var attrType = ca.AttributeType;
            return string.Equals(attrType.Name, typeof(t).Name);
        });
    }

    public static FSharpOption<CustomAttributeData> GetCustomAttribute<t>(IEnumerable<CustomAttributeData> customAttributes)
    {
        return SeqModule.TryFind(FuncConvert.FromFunc<CustomAttributeData, bool>(ca =>
        {
            var attrType = ca.AttributeType;
            return string.Equals(attrType.Name, typeof(t).Name);
        }), customAttributes);
    }

    public static bool TypeWhereOrInheritsTypeWhere(FSharpFunc<Type, bool> pred, Type typ)
    {
        // The walk stops when BaseType is null, so only the type and the classes on its base chain
        // are tested, never its interfaces.
        if (typ == null) return false; // failure case
        if (pred.Invoke(typ)) return true;    // found it
        return TypeWhereOrInheritsTypeWhere(pred, typ.BaseType);    // check next / base
    }

    internal static bool ContainsName<T>(string refName, T ignored, FSharpList<string> names)
    {
        // Linear, case-sensitive scan of the list; an empty list yields false.
        if (names.IsEmpty) return false;
        if (string.Equals(refName, names.Head)) return true;
        return ContainsName(refName, ignored, names.Tail);
    }

    internal static void LoadReferencedAssembliesFrom(string directory, FSharpList<string> filesInDirectory, Assembly assembly, string fileName)
    {
        var references = assembly.GetReferencedAssemblies();

        foreach (AssemblyName reference in references)
        {
            // References without a name are skipped.
            if (!string.Equals(reference.Name, null))
            {
                var aliasedName = reference.Name;
                // The names in filesInDirectory carry no extension, so the reference name is
                // compared to them directly.
                var referenceFound = ContainsName(aliasedName, aliasedName, filesInDirectory);
                if (referenceFound)
                {
                    // The file loaded is the reference name plus ".dll" in the same directory.
                    var assemblyFileName = reference.Name + ".dll";
                    var referenceAssemblyPath = Path.Combine(directory, assemblyFileName);
                    var referencedAssembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(referenceAssemblyPath);

                    if (referencedAssembly != null)
                        LoadReferencedAssembliesFrom(directory, filesInDirectory, referencedAssembly, assemblyFileName);
                }
            }
        }
    }

    // fileName is a file name (no folders)
    // directory is the folder containing the metadata assemblies
    public static void LoadReferencedAssemblies(Assembly assembly, string fileName, string directory)
    {
        // Builds the list of file names in the directory, with extensions stripped and duplicates
        // removed, that references are matched against.
        var filesInDirectory = ListModule.OfSeq(Directory.GetFiles(directory).Where(x => !string.Equals(x, fileName)).Select(x => Path.GetFileNameWithoutExtension(x)).Distinct());
        LoadReferencedAssembliesFrom(directory, filesInDirectory, assembly, fileName);
    }

    //assemblyPath is a full path (including subfolders).
    //e.g. "C:\users\myuser\Documents\mydll.dll"
    public static Assembly LoadAssemblyFromPath(string assemblyPath)
    {
        try
        {
            var fileName = Path.GetFullPath(assemblyPath);   // => "C:\users\myuser\Documents\mydll.dll"
            var metaDir = Path.GetFileName(fileName);          // "mydll.dll"
            // Path.GetDirectoryName returns null when the full path is a root, and that case is
            // reported below.
            var fs = Path.GetDirectoryName(fileName);    // => "C:\users\myuser\Documents\"

            if (fs == null)
            {
                var msg = $"Cannot obtain directory for assembly: {fileName}";
                throw new Exception(msg);
            }
            var assm = AssemblyLoadContext.Default.LoadFromAssemblyPath(fileName);
            if (assm != null)
                LoadReferencedAssemblies(assm, metaDir, fs);
            return assm;
        }
        catch (Exception exc)
        {
            // Every exception, including the one thrown above, is rewrapped so that its message
            // carries the requested path and the original error text.
            var msg = $"Failed to load assembly from path '{assemblyPath}': {exc.Message}";
            throw new Exception(msg);
        }
    }
}
