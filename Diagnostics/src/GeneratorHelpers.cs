/*
 * Builds fragments of generated C# source as BasicCSharpTree values, for a generated reader and a
 * generated writer of GMSC JSON files. The shared helpers wrap a header line and its body in
 * braces and title sections. The reader helpers emit JSON-null exits, a version guard, parent push
 * and pop, the created-object hand-over and the ParseFile entry point. The writer helpers emit the
 * matching null write, parent push and pop, the before- and after-encode calls and the WriteFile
 * entry point. A push helper returns a ParentageStackAdjustmentMade flag as well as its code, and
 * that flag later decides whether a pop is emitted, so each pop matches a push for the same
 * record.
 */
using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static BasicCSharpTreeModule;
using static BasicCSharpTreeModule.BasicCSharpTree;
using static TypeTag;
using static YYTypeModule;
using static TypeHarvesting;

public static partial class CSharpCodeGeneratorShared
{
    /// <summary>The tree under a ruled-off comment naming its section.</summary>
    public static BasicCSharpTree SectionTitled(string title, BasicCSharpTree tree)
    {
        // The ruler lines sit above and below the title comment, and the section's own tree comes
        // after the closing ruler.
        return ListToTree(ListModule.OfArray(new[] { Ruler, NewComment(title), Ruler, tree }));
    }

    /// <summary>A line (e.g. a function header) followed by the body in its own braces.</summary>
    public static BasicCSharpTree StatementAndInnerScope(string statement, FSharpList<BasicCSharpTree> body)
    {
        // The statement is emitted unchanged, with no added semicolon, so it must be a header such
        // as "while (x)" or a method signature.
        return JoinTrees(NewStatement(statement), NewCodeScope(ListToTree(body)));
    }

    public static TypeTagStatus TypeTagInfoFor(YYType recordType, Harvest harvest)
    {
        // F# represents None as null, so a null option means the type has no entry in typeTagsMap.
        FSharpOption<TypeTagInformation> tagInfo = MapModule.TryFind(recordType, harvest.typeTagsMap);
        return tagInfo == null ? TypeTagStatus.HasNoTypeTag : TypeTagStatus.NewHasTypeTag(tagInfo.Value);
    }

    /// <summary>As EmitSetWithGapsTo, in list order.</summary>
    public static void EmitListWithGapsTo<a>(FSharpFunc<string, Unit> output, FSharpFunc<a, Unit> emitItem, FSharpList<a> list)
    {
        // ItemWithGapEmitter is iterated once per item, in list order.
        ListModule.Iterate(new ItemWithGapEmitter<a>(output, emitItem), list);
    }

    public static BasicCSharpTree SlotDescriptionComment(YYSlotInfo slotInfo)
    {
        // For example, a slot named "Count" of type int gives a comment naming the slot kind, then
        // 'Count', then the type in C# syntax.
        return NewComment($"{SlotKindDescription(slotInfo.slotKind)} '{slotInfo.slotName}' of type {TypeToCSharpSyntax(slotInfo.slotType)}");
    }

    /// <summary>A link is resolved with the record as its owner, which a value type cannot be.</summary>
    public static BasicCSharpTree SymbolicLinkValueTypeCompileError(YYType recordType)
    {
        // The message is placed in the output through NewCompileError rather than thrown, so
        // generation carries on.
        return NewCompileError($"Symbolic link slots are not supported in value type '{TypeToCSharpSyntax(recordType)}'");
    }
}

public static partial class CSharpReaderCodeGenerator
{
    /// <summary>Curried: apply the type, then the body, to get the "ReadExact" parse function.</summary>
    public static FSharpFunc<YYType, FSharpFunc<FSharpList<BasicCSharpTree>, BasicCSharpTree>> ExactParseFunctionFor(ParseFunctionSymmetry parseFunctionSymmetry)
    {
        // The name "ReadExact" and the symmetry are fixed here; the type and body are supplied
        // later through the returned function.
        return new NamedParseFunctionInvoker("ReadExact", parseFunctionSymmetry);
    }

    /// <summary>For parsers that read their own header: a JSON null gives a null result.</summary>
    public static BasicCSharpTree ParseJsonNullCheck()
    {
        // Emitted as: if (rdr.IsJsonNull()) { result = null; return; }, so nothing after it runs
        // for a JSON null.
        return NewIfStatement("rdr.IsJsonNull()", ListToTree(ListModule.OfArray(new[] { NewStatement("result = null;"), NewStatement("return;") })));
    }

    /// <summary>For parsers handed the header: a JSON null gives a null result where one can be held.</summary>
    public static BasicCSharpTree JsonNullCheck(YYType outParameterType)
    {
        // A value-type out parameter cannot take null, so no check is emitted and a null header
        // goes on to the normal parse code.
        if (outParameterType.systemType.IsValueType)
            return NoTree;
        // Unlike the self-reading parser, this tests the header already handed in through its
        // IsJsonNull property.
        return NewIfStatement("header.IsJsonNull", ListToTree(ListModule.OfArray(new[] { NewStatement("result = null;"), NewStatement("return;") })));
    }

    public static BasicCSharpTree While(string condition, FSharpList<BasicCSharpTree> body)
    {
        return CSharpCodeGeneratorShared.StatementAndInnerScope($"while ({condition})", body);
    }

    public static BasicCSharpTree FinalAssignResult(string variableName)
    {
        // Ends a parse function by copying the local working variable into the out parameter.
        return NewStatement($"result = {variableName};");
    }

    /// <summary>The parent pushed before the slots is popped, then a notified type is handed over.</summary>
    public static BasicCSharpTree CodeForActivitiesAfterObjectEnd(string variableName, YYType recordType, ParentageStackAdjustmentMade parentagePushStatus)
    {
        // A pop is emitted only when ParentageStackPushCodeFor reported a push for this record,
        // which keeps the reader's parent stack balanced.
        BasicCSharpTree pop = parentagePushStatus.IsParentageStackPushDone ? NewStatement("rdr.PopParent();") : NoTree;
        BasicCSharpTree notify = AssemblyReflection.TypeWhereOrInheritsTypeWhere(NotifyCreatedTypeFilter.Instance, recordType.systemType)
            ? NewStatement($"rdr.NotifyCreated({variableName});")
            : NoTree;
        // The pop comes before NotifyCreated, so the parent stack is restored before the completed
        // object is handed to the reader.
        return JoinTrees(pop, notify);
    }

    public static Tuple<BasicCSharpTree, ParentageStackAdjustmentMade> ParentageStackPushCodeFor(YYType recordType, string variableName)
    {
        // The push statement names the record's local variable, so it has to be emitted after that
        // variable exists and before the slot parsers run.
        if (AssemblyReflection.TypeWhereOrInheritsTypeWhere(ParentNodeTypeFilter.Instance, recordType.systemType))
            return new Tuple<BasicCSharpTree, ParentageStackAdjustmentMade>(NewStatement($"rdr.PushParent({variableName});"), ParentageStackAdjustmentMade.ParentageStackPushDone);
        return new Tuple<BasicCSharpTree, ParentageStackAdjustmentMade>(NoTree, ParentageStackAdjustmentMade.NoParentageStackPush);
    }

    /// <summary>
    /// Generated statements run unchecked; one that asks for checked arithmetic becomes a compile
    /// error in the output.
    /// </summary>
    public static string AsErrorIfItContainsChecked<T>(T code)
    {
        // The value is turned into text with ToString before the test, so any type can be passed
        // in.
        string text = code.ToString();
        // A plain substring test: for example, "x = checked(a + b);" becomes "#error x = checked(a
        // + b);", which stops the generated file from compiling.
        return text.Contains("checked") ? "#error " + text : text;
    }

    /// <summary>A translation that takes a context gets the reader's user context.</summary>
    public static string TranslationFunctionArgument(TranslatableTypes.TranslationFunctionParametersInfo parameters)
    {
        // An empty string gives a call with no arguments.
        return parameters.IsTranslationFunctionWithContext ? "rdr.UserDeserialisationContext" : "";
    }

    public static BasicCSharpTree TextFileParseFunctionFor(YYType mainType, FSharpList<BasicCSharpTree> body)
    {
        // The generated entry point takes the raw file bytes and the caller's context, and returns
        // its outcome through a GMSCFileParseResult of the main type.
        return CSharpCodeGeneratorShared.StatementAndInnerScope($"public static void ParseFile(byte[] fileImage, GMSCLibrary.GMSCDeserialiserBase userContext, out GMSCFileParseResult<{TypeToCSharpSyntax(mainType)}> result)", body);
    }

    public static BasicCSharpTree ParseCodeForStepThroughSoleSlot(Harvest harvest, YYType recordType, YYSlotInfo slot)
    {
        // Any compile error about the slot's presence comes first, followed by the code that
        // parses the sole slot into the record's field.
        return JoinTrees(
            CSharpCodeGeneratorShared.PotentialCompileErrorForStepThroughSoleSlot(slot.slotPresence, recordType),
            ListToTree(CallSlotParserAndFillInTargetField(harvest, recordType, slot.slotType, slot.slotName, slot.slotKind)));
    }

    /// <summary>A type with a GMSCVersion constant refuses records of a later version.</summary>
    public static BasicCSharpTree DynamicVersionTestWrapperIfNeeded(FSharpOption<int> versionConstant, string csharpType, FSharpList<BasicCSharpTree> body)
    {
        // With no version constant, the body is emitted unwrapped and every version is accepted.
        if (versionConstant == null)
            return ListToTree(body);
        // With a constant of 3, the body runs when header.Version <= 3. The doubled braces emit a
        // literal {header.Version}, so the generated throw builds its message from the version
        // read at run time.
        return NewIfElseStatement($"header.Version <= {versionConstant.Value}",
            ListToTree(body),
            NewStatement($"throw rdr.ParseFailException($\"File parsing failed: version {{header.Version}} of type {csharpType} is later than {versionConstant.Value}\");"));
    }

    /// <summary>The file entry point with the signature of the full one and no implementation.</summary>
    public static BasicCSharpTree StubFunctionFor(YYType rootType)
    {
        // Built through TextFileParseFunctionFor, so the stub's signature matches the full
        // ParseFile exactly.
        return TextFileParseFunctionFor(rootType, ListModule.OfArray(new[] {
            NewComment($"Stub: parse file as type {TypeToCSharpSyntax(rootType)}"),
            NewStatement("throw new NotImplementedException();") }));
    }
}

public static partial class CSharpWriterCodeGenerator
{
    public static BasicCSharpTree WriteFunctionFor(string name, YYType recordType, FSharpList<BasicCSharpTree> bodyList)
    {
        // The source is passed by ref, so a struct is not copied, and calls such as
        // StructWillEncode act on the caller's own value.
        return CSharpCodeGeneratorShared.StatementAndInnerScope($"public static void {name}(GMSCJsonWriter wtr, ref {TypeToCSharpSyntax(recordType)} source)", bodyList);
    }

    /// <summary>Binds a writer function name; apply the type, then the body.</summary>
    [Serializable]
    internal sealed class NamedWriteFunctionFirst : OptimizedClosures.FSharpFunc<YYType, FSharpList<BasicCSharpTree>, BasicCSharpTree>
    {
        public string name;

        internal NamedWriteFunctionFirst(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Through OptimizedClosures, a caller can supply both arguments in a single Invoke call.
        /// </summary>
        public override BasicCSharpTree Invoke(YYType recordType, FSharpList<BasicCSharpTree> bodyList)
        {
            return WriteFunctionFor(name, recordType, bodyList);
        }
    }

    /// <summary>Binds a writer function name; apply the type, then the body.</summary>
    [Serializable]
    internal sealed class NamedWriteFunctionSecond : OptimizedClosures.FSharpFunc<YYType, FSharpList<BasicCSharpTree>, BasicCSharpTree>
    {
        public string name;

        internal NamedWriteFunctionSecond(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Behaves the same as NamedWriteFunctionFirst: it uses the stored name and builds a writer
        /// function for the type and body.
        /// </summary>
        public override BasicCSharpTree Invoke(YYType recordType, FSharpList<BasicCSharpTree> bodyList)
        {
            return WriteFunctionFor(name, recordType, bodyList);
        }
    }

    /// <summary>A null reference is written as JSON null; value types cannot be null.</summary>
    public static BasicCSharpTree NullExitIfNeededFor(YYType recordType)
    {
        // A value-type source cannot be null, so no test is emitted.
        if (recordType.systemType.IsValueType)
            return NoTree;
        // Emitted as: if (source == null) { wtr.WriteNull(); return; }, so the slots after it are
        // skipped.
        return NewIfStatement("source == null", ListToTree(ListModule.OfArray(new[] { NewStatement("wtr.WriteNull();"), NewStatement("return;") })));
    }

    public static Tuple<BasicCSharpTree, ParentageStackAdjustmentMade> ParentageStackPushCodeFor(YYType recordType, string sourceVarName)
    {
        // The IsParentNodeSysType predicate is wrapped as an F# function so it can go to
        // TypeWhereOrInheritsTypeWhere.
        if (AssemblyReflection.TypeWhereOrInheritsTypeWhere(FuncConvert.FromFunc<Type, bool>(AssemblyReflection.IsParentNodeSysType), recordType.systemType))
            return new Tuple<BasicCSharpTree, ParentageStackAdjustmentMade>(NewStatement($"wtr.PushParent({sourceVarName});"), ParentageStackAdjustmentMade.ParentageStackPushDone);
        return new Tuple<BasicCSharpTree, ParentageStackAdjustmentMade>(NoTree, ParentageStackAdjustmentMade.NoParentageStackPush);
    }

    public static BasicCSharpTree StackPopIfNeeded(ParentageStackAdjustmentMade parentageStackAdjustment)
    {
        // The flag returned with the push code is passed back here, so a pop appears only where a
        // push was emitted.
        return parentageStackAdjustment.IsParentageStackPushDone ? NewStatement("wtr.PopParent();") : NoTree;
    }

    public static BasicCSharpTree WriteCodeForStepThroughSoleSlot(Harvest harvest, YYType recordType, YYSlotInfo slot, string sourceVarName)
    {
        // Any presence error comes first, then the code that writes the sole slot's content, using
        // the same source variable.
        return JoinTrees(
            CSharpCodeGeneratorShared.PotentialCompileErrorForStepThroughSoleSlot(slot.slotPresence, recordType),
            WriteOutSlotShared(harvest, recordType, slot.slotType, slot.slotName, slot.slotKind, sourceVarName));
    }

    public static BasicCSharpTree BeforeWriteNotificationCallIfNeeded(string sourceVarName, YYType recordType)
    {
        // The attribute is looked up in the record type's CustomAttributes, and the generated call
        // goes on the source variable itself.
        return AssemblyReflection.CustomAttributesInclude<GMSCLibrary.GMSCStructWillEncodeAttribute>(recordType.systemType.CustomAttributes)
            ? NewStatement($"{sourceVarName}.StructWillEncode();")
            : NoTree;
    }

    public static BasicCSharpTree AfterWriteNotificationCallIfNeeded(string sourceVarName, YYType recordType)
    {
        // Pairs with the will-encode call and is placed after the record's slots have been
        // written.
        return AssemblyReflection.CustomAttributesInclude<GMSCLibrary.GMSCStructDidEncodeAttribute>(recordType.systemType.CustomAttributes)
            ? NewStatement($"{sourceVarName}.StructDidEncode();")
            : NoTree;
    }

    public static string FileWritingFunctionHeader(YYType rootType)
    {
        // The root type fills both the tree parameter and, through the returned byte[], shapes the
        // file the function produces.
        return $"public static byte[] WriteFile({TypeToCSharpSyntax(rootType)} tree)";
    }

    /// <summary>The file entry point: writes the tree as the root record and returns the file image.</summary>
    public static BasicCSharpTree FileWritingFunctionFor(Harvest harvest, YYType rootType)
    {
        // The order matters: the writer is created with "GMSC" and the tree, then the root slot is
        // written through CallToSlotWriter, and only then is FileImage read and returned.
        return CSharpCodeGeneratorShared.StatementAndInnerScope(FileWritingFunctionHeader(rootType), ListModule.OfArray(new[] {
            NewComment($"Write file, holding content of type {TypeToCSharpSyntax(rootType)}."),
            NewComment("** WARNING: Auto-generated function! **"),
            NewStatement("var wtr = new GMSCJsonLibrary.GMSCJsonWriter(\"GMSC\", tree);"),
            CallToSlotWriter(harvest, "tree", rootType),
            NewStatement("return wtr.FileImage;") }));
    }

    /// <summary>The file entry point with the signature of the full one and no implementation.</summary>
    public static BasicCSharpTree StubFunctionFor(YYType rootType)
    {
        // Shares FileWritingFunctionHeader with the full function, so callers compile against
        // either one.
        return CSharpCodeGeneratorShared.StatementAndInnerScope(FileWritingFunctionHeader(rootType), ListModule.OfArray(new[] {
            NewComment($"Stub: write file holding type {TypeToCSharpSyntax(rootType)}"),
            NewStatement("throw new NotImplementedException();") }));
    }
}
