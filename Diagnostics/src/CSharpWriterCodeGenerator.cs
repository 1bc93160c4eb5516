/*
 * Generates the C# text of serializer writer functions from a harvest of types and sends it,
 * string by string, to an output callback. GenerateWriterTo either prints the harvest errors as an
 * #error block or calls EmitWriterGeneratedCodeTo, which writes sections for entry points, List,
 * Dictionary and array writers, exact-type record writers and polymorphic dispatchers. Each
 * generator collects comment and statement nodes in a ListCollector and wraps them into a function
 * through the WriterFactories makers. Record writers go down through WriteFieldsFromSourceObject,
 * WriteCodeForAllSlots, DecideWhetherToWrite, WriteOutSlotShared and CallToSlotWriter. The emitted
 * text uses the names wtr and source throughout, so the wrapping signatures must supply both.
 */
using System;
using App.Diagnostics;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Core.CompilerServices;
using Microsoft.FSharp.Collections;
using static BasicCSharpTreeModule;
using static BasicCSharpTreeModule.BasicCSharpTree;
using static TypeTag;
using static YYTypeModule;
using static CSharpCodeGeneratorShared;
using static TypeHarvesting;
using static TranslatableTypes;
using static SlotVisitActionsModule;

public static partial class CSharpWriterCodeGenerator
{
    /// <summary>
    /// Curried maker that takes the type, then the body statements, and returns the whole
    /// exact-type writer function; callers apply both arguments at once with InvokeFast.
    /// </summary>
    public static FSharpFunc<YYType, FSharpFunc<FSharpList<BasicCSharpTree>, BasicCSharpTree>> ExactWriteFunctionFor =>
        WriterFactories.WriteExact;
    /// <summary>
    /// Same shape as ExactWriteFunctionFor, but it wraps a body that dispatches on the runtime
    /// type.
    /// </summary>
    public static FSharpFunc<YYType, FSharpFunc<FSharpList<BasicCSharpTree>, BasicCSharpTree>> PolymorphicWriteFunctionFor =>
        WriterFactories.WritePolymorphic;
    /// <summary>
    /// Emits a field name followed by the tag value read from source. For a tag property named Kind
    /// the output is wtr.NamedField("Kind"); var tag = source.Kind; and then a Write call. The
    /// value goes into a local because the emitted Write call takes it by ref.
    /// </summary>
    public static BasicCSharpTree WriteTypeTag(TagRepresentation tagRepresentation, string tagPropertyName) {
        // Handle type tags
        var tagCode = new ListCollector<BasicCSharpTree>();
        tagCode.Add(NewStatement($"wtr.NamedField({"\"" + tagPropertyName + "\""});"));
        tagCode.Add(NewStatement($"var {"tag"} = {"source"}.{tagPropertyName};"));
        // An enum tag is written as its int value, so it is cast into a second local first,
        // because the basic Write takes an integer.
        if (tagRepresentation is TagRepresentation.TagAsEnum) {
            tagCode.Add(NewStatement($"var {"tagInt"} = (int) {"tag"};"));
            tagCode.Add(NewStatement($"{"BasicTypesFunctions."}{"Write"}(wtr, {"ref"} {"tagInt"});"));
        }
        else {
            tagCode.Add(NewStatement($"{"BasicTypesFunctions."}{"Write"}(wtr, {"ref"} {"tag"});"));
        }
        return (ListToTree(tagCode.Close()));
    }

    /// <summary>
    /// Picks one of four outcomes. With no tag and no version it returns NoTree. With only a
    /// version, for example 3, it emits wtr.WriteVersion(3);. With only a tag it emits
    /// wtr.WriteTag(expr);. With both it emits wtr.WriteTagAndVersion(expr, 3);.
    /// </summary>
    public static BasicCSharpTree CodeToWriteTagAndVersion<a>(TypeTagStatus typeTagStatus, FSharpOption<a> dynamicSchemeVersionNumber) {
        // The tag expression is built from the tag's representation and value; for an untagged
        // type tagAspect stays empty, and the empty text is what the tests below check.
        var tagAspect = typeTagStatus is TypeTagStatus.HasTypeTag
            ? TypeTagHarvesting.TagRepresentationToCSharpStringExpression(
                ((TypeTagStatus.HasTypeTag) typeTagStatus).item.tagRepresentation,
                ((TypeTagStatus.HasTypeTag) typeTagStatus).item.tagPropertyValue)
            : "";
        // A None option arrives as null, so the text -1 stands for "no version" in the comparisons
        // below.
        var versionStr = dynamicSchemeVersionNumber != null? dynamicSchemeVersionNumber.Value.ToString() : $"-1";
        // Do we want to write a name and/or a version number?
        if (tagAspect.Equals("")) {
            if (versionStr.Equals("-1")) {
                return(NoTree);
            }
            else {
                return (NewStatement($"wtr.WriteVersion({versionStr});"));
            }
        }
        else {
            if (versionStr.Equals($"-1")) {
              return (NewStatement($"wtr.WriteTag({tagAspect});"));
            }
            else {
                return (NewStatement($"wtr.WriteTagAndVersion({tagAspect}, {versionStr});"));
            }
        }
    }

    // Emit an expression to write an item of slotType, with the source item value given by sourceItemExpression (so it might be a literal, for example)
    public static BasicCSharpTree CallToSlotWriter<a>(Harvest harvest, a sourceItemExpression, YYType declaredSlotType) {
        // The lookup yields the name of the writer function that suits the declared slot type,
        // using the Write prefix for the writing direction.
        var slotVisitAction = SlotVisitActionsFor(harvest, declaredSlotType, $"{"Write"}");
        var callSlotFunction = slotVisitAction.funcName;
        var outSlotCode = new ListCollector<BasicCSharpTree>();
        // Enums need converting to their underlying integer type to write, because the write function takes an integer
        // rather than the enum type. To do this we generate a cast.
        if (declaredSlotType.systemType.IsEnum) {
            // The cast target is the integer type that AssemblyReflection picks for this enum,
            // rendered as C# syntax.
            var typeCSharpString = TypeToCSharpSyntax(AssemblyReflection.FittingIntegerTypeForEnum(declaredSlotType));
            outSlotCode.Add(NewStatement($"var {"v"} = ({typeCSharpString}) {sourceItemExpression};"));
            outSlotCode.Add(NewStatement($"{"BasicTypesFunctions."}{"Write"}(wtr, {"ref"} {"v"});"));
        }
        else {
            // The value is copied into v because the slot writer takes a ref argument, and a
            // property or literal expression cannot be passed by ref.
            outSlotCode.Add(NewStatement($"var {"v"} = {sourceItemExpression};"));
            outSlotCode.Add(NewStatement($"{callSlotFunction}(wtr, {"ref"} {"v"});"));
        }
        return (ListToTree(outSlotCode.Close()));
    }

    // WriteOutSlotShared
    public static BasicCSharpTree WriteOutSlotShared<a, b> (
        Harvest harvest,
        YYType recordType,
        YYType slotType,
        a slotName,
        SlotKind slotKind,
        b sourceVarName) {
        // An ordinary property writes source.slot directly. A symbolic link slot instead resolves
        // the object to a link of the carrier type and writes that link, or writes null.
        var outSlotCode = new ListCollector<BasicCSharpTree>();
        if( !(slotKind is SlotKind.SymbolicLinkSlot)) { // This is a Property
            // Emit code for the compound expression sourceVarName.slotName
            outSlotCode.Add(CallToSlotWriter(harvest, $"{sourceVarName}.{slotName}", slotType));
        } else {
            // _linkCarrierType is the type of the link value produced by GetSymbolicLink, and it
            // is also the type passed to CallToSlotWriter.
            var carrierType = ((SlotKind.SymbolicLinkSlot) slotKind)._linkCarrierType;
            // The link carrier is the 'slot carrier type'.
            // The carrier expression is that type.
            if (recordType.systemType.IsValueType) {
                outSlotCode.Add(SymbolicLinkValueTypeCompileError(recordType));
            }
            // Emit guard code if sourceVarName.slotName might be null
            var checkLinkNotNull = $"{sourceVarName}.{slotName} is not {"null"}";
            // Emits, for example, ExtensionsForWriter.GetSymbolicLink(wtr.FileRootNode,
            // source.Owner, out Carrier symbolicLink); this declares symbolicLink, which the next
            // writer call reads.
            var callLinkFunction = $"{"ExtensionsForWriter.GetSymbolicLink"}{"(wtr.FileRootNode, "}{sourceVarName}.{slotName}{", out "}{TypeToCSharpSyntax(carrierType)} {"symbolicLink"});";
            var linkWritingCode = FSharpList<BasicCSharpTree>.Cons(
                NewStatement(callLinkFunction),
                FSharpList<BasicCSharpTree>.Cons(
                    CallToSlotWriter(harvest, "symbolicLink", carrierType),
                    FSharpList<BasicCSharpTree>.Empty));
            var nullWritingCode = FSharpList<BasicCSharpTree>.Cons(
                NewStatement($"{"wtr.WriteNull()"};"),
                FSharpList<BasicCSharpTree>.Empty);
            // The generated if/else writes either the resolved link or an explicit null. Either
            // way, the field name already emitted by the caller is always followed by a value.
            outSlotCode.Add(NewIfElseStatement(checkLinkNotNull,
                ListToTree(linkWritingCode),
                ListToTree(nullWritingCode)));
        }
        return (ListToTree(outSlotCode.Close()));
    }

    /// <summary>
    /// Wraps the slot's field-name and value code in the right guard, based on slotPresence. A slot
    /// marked always present, or one with emitDefault set and no decision method, gets a plain
    /// scope. With emitDefault and a method M the guard is if (source.M()). Without emitDefault and
    /// with no method the guard is if (source.X != default). Without emitDefault and with a method
    /// it is if (source.X != default || source.M()).
    /// </summary>
    public static BasicCSharpTree DecideWhetherToWrite(
        YYSlotInfo slotInfo,
        string sourceVarName,
        FSharpList<BasicCSharpTree> code) {
        var slotName = slotInfo.slotName;
        var slotPresence = slotInfo.slotPresence;
        // Because the NamedField statement sits inside code, a skipped slot leaves out both its
        // name and its value from the output.
        if( slotPresence is SlotPresence._SlotAlwaysPresent) { // Slot is always present
            // No code to emit: We don't need to decide anything
            return(NewCodeScope(ListToTree(code)));
        } else {
            // shouldSerializeFunction is an F# option; null means None, so no decision method is
            // available.
            var decisionMakerLink = ((SlotPresence.SlotMightBeMissing) slotPresence).shouldSerializeFunction;
            if( ((SlotPresence.SlotMightBeMissing) slotPresence).emitDefaultValue) { // Property has Emit Default set true... don't need a default test, only a possible Should... method
                if (decisionMakerLink == null) { // Function is not available in the [DataContract]
                    // No test needed: the slot is always written
                    return(NewCodeScope(ListToTree(code)));
                } else {
                    // Need:  Should...()
                    var decisionMakerFunction = decisionMakerLink.Value;
                    // Only the method's Name is used, so the emitted call is a parameterless
                    // instance call on the source object.
                    var shouldTestDCFCode = $"{sourceVarName}.{(decisionMakerFunction.Name)}{"()"}";
                    return(NewIfStatement(shouldTestDCFCode, ListToTree(code)));
                }
            } else { // Property has Emit Default set false, have to test both default ness and possibly Should... function result
                if (decisionMakerLink == null) { // Function is not available in [DataContract]
                    // Need:  Property != default
                    var shouldTestFALSECode = $"{sourceVarName}.{slotName}{" != "}{ "default"}";
                    return(NewIfStatement(shouldTestFALSECode, ListToTree(code)));
                } else {
                    var decisionMakerFunction = decisionMakerLink.Value;
                    // Need:  Property != default || Should...()
                    var shouldTestTRUECode = $"{sourceVarName}.{slotName}{" != "}{ "default"}{" || "}{sourceVarName}.{(decisionMakerFunction.Name)}{"()"}";
                    return(NewIfStatement(shouldTestTRUECode, ListToTree(code)));
                }
            }
        }
    }

    // Emit code to write each slot: direct Properties and [Symbolic] Linked objects
    public static BasicCSharpTree WriteCodeForAllSlots(Harvest harvest, YYType recordType, FSharpList<YYSlotInfo> slots, string sourceVarName) {
        // Write one slot
        var slotShouldBeCalled = FSharpFunc<YYSlotInfo, BasicCSharpTree>.FromConverter(slotInfo => {
            var sourceType = slotInfo.slotType;
            var userLevelName = slotInfo.slotPersistName;
            var slotName = slotInfo.slotName;
            var slotKind = slotInfo.slotKind;
            // slotPersistName is an option, and None is null. A slot Name persisted as "n" emits
            // wtr.NamedField("n"), while a slot without a persist name uses Name itself.
            var slotDataName = userLevelName == null? slotName : userLevelName.Value;
            var outSlotCode = ListToTree(FSharpList<BasicCSharpTree>.Cons(
                SlotDescriptionComment(slotInfo),
                FSharpList<BasicCSharpTree>.Cons(
                    DecideWhetherToWrite(
                        slotInfo,
                        sourceVarName,
                        FSharpList<BasicCSharpTree>.Cons(
                            NewStatement($"wtr.NamedField({"\"" + slotDataName + "\""});"),
                                FSharpList<BasicCSharpTree>.Cons(
                                    WriteOutSlotShared(
                                        harvest,
                                        recordType,
                                        sourceType,
                                        slotName,
                                        slotKind,
                                        sourceVarName),
                                    FSharpList<BasicCSharpTree>.Empty))),
                    FSharpList<BasicCSharpTree>.Empty)));
            return (outSlotCode);
            });
        return (ListToTree(ListModule.Map(slotShouldBeCalled, slots)));
    }
    /// <summary>
    /// Text for the header comment of a generated record writer, for example tag is 'Circle'. A
    /// tagged type whose tag value is None throws here and ends generation.
    /// </summary>
    public static string TypeTagCommentMessage(TypeTagStatus typeTagStatus) {
        if(typeTagStatus is TypeTagStatus.HasTypeTag) {
            var tagStr = ((TypeTagStatus.HasTypeTag)typeTagStatus).item.tagPropertyValue;
            if (tagStr == null) {
                throw new System.Exception("Cannot get tag string because is is None");
            }
            else {
                return ($"tag is {"'"}{tagStr.Value}{"'"}");
            }

        }
        return ("(This type has no type tag).");
    }
    /// <summary>
    /// The tag is written by CodeToWriteTagAndVersion, so the slot that holds the tag property is
    /// filtered out to keep it from being written a second time as an ordinary field.
    /// </summary>
    public static FSharpList<YYSlotInfo> ExceptTypeTagGivenBy(TypeTagStatus typeTagStatus, FSharpList<YYSlotInfo> slots) {
        if( typeTagStatus is TypeTagStatus._HasNoTypeTag) { // Do nothing
            return (slots);
        } else { // Create a filter that removes any slot that has 'our' tag property name
            var tagPropertyName = ((TypeTagStatus.HasTypeTag) typeTagStatus).item.tagPropertyName;
            return (ListModule.Filter(FSharpFunc<YYSlotInfo, bool>.FromConverter(slot => {
                // The names are compared ordinally and exactly, so a slot whose name differs from
                // the tag property only in case is kept.
                return (!String.Equals(slot.slotName, tagPropertyName));
            }), slots));
        }
    }
    // The record writer handling must combine three disparate things:
    //   1) Writing the type tagging out, if any
    //   2) Writing the direct slots (those attributes that are stored "inline") out
    //   3) Writing any symbolically linked slots out
    public static Tuple<BasicCSharpTree, ParentageStackAdjustmentMade> WriteFieldsFromSourceObject(Harvest harvest,
        YYType recordType,
        string sourceVarName) {
        var recordBodyPartials = new ListCollector<BasicCSharpTree>();
        var typeCSharpStr = TypeToCSharpSyntax(recordType);
        var typeTagInfo = TypeTagInfoFor(recordType, harvest);
        // Despite its name, this list holds every property to visit. It is used both for the
        // step-through check and as the regular slot list.
        var stepThroughFields = AllPropertiesToVisitInClass(recordType);
        BasicCSharpTree harvestPHS1;
        YYSlotInfo item;
        // A step-through type writes only its single field's content, with no
        // StartRecord/EndRecord, no tag or version and no stack push. That is why this path
        // returns NoParentageStackPush.
        if (AssemblyReflection.IsStepThrough(recordType)) {
            // has to have only one field!
            if( stepThroughFields.TailOrNull != null && stepThroughFields.TailOrNull.TailOrNull == null) {
                item = stepThroughFields.HeadOrDefault;
                recordBodyPartials.Add(NewComment(
                    $"{"Write record of type "}{typeCSharpStr}{", "}{TypeTagCommentMessage(typeTagInfo)}"));
                recordBodyPartials.Add(NewComment("** WARNING: Auto-generated function! **"));
                recordBodyPartials.Add(NewComment("NB: This record is marked [ZALSATRAStepThrough], so only the content"));
                recordBodyPartials.Add(NewComment("    of its sole field is in the JSON, omitting a JSON sub-object and field name."));
                if (typeTagInfo is TypeTagStatus._HasNoTypeTag) {
                    recordBodyPartials.Add(NoTree);
                } else {
                    // A tagged step-through type still gets its sole-slot code, but the compile
                    // error node makes the generated file fail to build.
                    recordBodyPartials.Add(NewCompileError(
                        $"{"Cannot combine a type tag with a [ZALSATRAStepThrough] type '"}{recordType}{"'"}"));
                }
                recordBodyPartials.Add(WriteCodeForStepThroughSoleSlot(harvest, recordType, item, sourceVarName));
                harvestPHS1 = ListToTree(recordBodyPartials.Close());
            }
            else {
                // With zero fields or more than one, the whole body is replaced by a compile
                // error.
                harvestPHS1 = NewCompileError(
                    $"{"[ZALSATRAStepThrough] type '"}{typeCSharpStr}{"' must have precisely one [DataMember] slot."}");
            }
            return(new Tuple<BasicCSharpTree, ParentageStackAdjustmentMade>(
                harvestPHS1,
                ParentageStackAdjustmentMade.NoParentageStackPush));
        }
        // Item1 is the push code, or nothing. Item2 records which choice was made, and it is
        // handed back to the caller unchanged.
        var regularStackTuple = ParentageStackPushCodeFor(recordType, sourceVarName);
        var stackTupleItem2 = regularStackTuple.Item2;
        var parentagePushOrNotCode = regularStackTuple.Item1;
        var typeVersionCount = VersionConstantOfType(recordType);
        recordBodyPartials.Add(NewComment(
            $"{"Write record of type "}{typeCSharpStr}{", "}{TypeTagCommentMessage(typeTagInfo)}"));
        recordBodyPartials.Add(NewComment("** WARNING: Auto-generated function! **"));
        // The statements run in a fixed order: StartRecord, before-notification, tag/version,
        // parentage push, slots, after-notification, EndRecord. The tag and version therefore come
        // before any field.
        recordBodyPartials.Add(NewStatement($"wtr.StartRecord();"));
        recordBodyPartials.Add(BeforeWriteNotificationCallIfNeeded(sourceVarName, recordType)); // Invoke if the recordType is specified via a ZALSATRAStructWillEncode attribute on the declaration of the type
        recordBodyPartials.Add(CodeToWriteTagAndVersion(typeTagInfo, typeVersionCount));
        recordBodyPartials.Add(parentagePushOrNotCode);
        // An empty property list (null tail) adds a NoTree placeholder in place of slot code.
        if (stepThroughFields.TailOrNull == null) {
            recordBodyPartials.Add(NoTree);
        } else {
            recordBodyPartials.Add(WriteCodeForAllSlots(harvest, recordType, ExceptTypeTagGivenBy(typeTagInfo, stepThroughFields), sourceVarName));
        }
        recordBodyPartials.Add(AfterWriteNotificationCallIfNeeded(sourceVarName, recordType)); // Invoke if the recordType is specified via a ZALSATRAStructDidEncode attribute on the declaration of the type
        recordBodyPartials.Add(NewStatement($"wtr.EndRecord();"));
        return(new Tuple<BasicCSharpTree, ParentageStackAdjustmentMade>(
            ListToTree(recordBodyPartials.Close()),
            stackTupleItem2));
    }
    /// <summary>
    /// Writes the record directly when the type is not a key of harvest.translatableTypes.
    /// Otherwise it first builds a carrier object from source and writes the carrier's fields in
    /// its place.
    /// </summary>
    public static BasicCSharpTree RecordWritingFunctionForExactType(Harvest harvest, YYType recordType) {
        var forExactType = new ListCollector<BasicCSharpTree>();
        var recordWriteFunction = ExactWriteFunctionFor;
        var type = recordType;
        var harvestResult14 = MapModule.TryFind(recordType, harvest.translatableTypes);
        Tuple<BasicCSharpTree, ParentageStackAdjustmentMade> sourceCode;
        BasicCSharpTree code;
        ParentageStackAdjustmentMade cc;
        if (harvestResult14 == null) {
            // The null exit comes before any field code, so a null source never reaches the member
            // accesses below it.
            forExactType.Add(NullExitIfNeededFor(recordType));
            sourceCode = WriteFieldsFromSourceObject(harvest, recordType, $"{"source"}");
            code = sourceCode.Item1;
            cc = sourceCode.Item2;
            forExactType.Add(code);
            // The pop follows the body and depends on cc, so every push emitted by
            // WriteFieldsFromSourceObject is undone within the same function.
            forExactType.Add(StackPopIfNeeded(cc));
        } else {
            var harvestPHS1 = harvestResult14;
            var harvestResult15 = harvestPHS1.Value;
            var translatorParmsInfo = harvestResult15.conversionParameters;
            var carrierType = harvestResult15.carrierType;
            forExactType.Add(NewComment("We translate the source type to an intermediate carrier type. The carrier is written out."));
            forExactType.Add(NullExitIfNeededFor(recordType));
            // With carrier type Foo this emits var translation = new Foo(source); or, for a
            // translation with context, var translation = new Foo(source, source);.
            forExactType.Add(
                NewStatement($"{"var"} {"translation"} = new {TypeToCSharpSyntax(carrierType)}({"source"}"
                             + (translatorParmsInfo.Equals(TranslationFunctionParametersInfo.TranslationFunctionWithContext) ? $"{", "}{"source"}"
                                 : $"")
                             + $"{")"};"));
            // The field writer receives the carrier type and the local translation. Slots, tag and
            // version therefore come from the carrier, not from the original type.
            sourceCode = WriteFieldsFromSourceObject(harvest, carrierType, $"{"translation"}");
            code = sourceCode.Item1;
            cc = sourceCode.Item2;
            forExactType.Add(code);
            forExactType.Add(StackPopIfNeeded(cc));
        }
        // Applies the exact-writer maker to the original recordType, so the function is declared
        // for the source type even when the carrier is the one written.
        return (FSharpFunc<YYType, FSharpList<BasicCSharpTree>>.InvokeFast(recordWriteFunction, type, forExactType.Close()));
    }

    /// <summary>
    /// Accepts only System.Collections.Generic.List with exactly one type argument and throws for
    /// any other shape, so the harvest must only list real List types here.
    /// </summary>
    public static BasicCSharpTree ListWriterFunctionForType(Harvest harvest, YYType listType) {
        YYType elementType;
        if(listType.baseName.Equals("System.Collections.Generic.List") && listType.typeArgs.TailOrNull != null && (listType.typeArgs).TailOrNull.TailOrNull == null) {
            elementType = (listType.typeArgs).HeadOrDefault;
        } else {
            throw new System.Exception("List type expected");
        }
        var recordType = listType;
        var forTy = new ListCollector<BasicCSharpTree>();
        var recordWriteFunction = ExactWriteFunctionFor;
        var type = recordType;
        forTy.Add(NewComment($"{"List writer (list type is: "}{TypeToCSharpSyntax(recordType)}{")"}"));
        forTy.Add(NewComment("** WARNING: Auto-generated List<T> writer function! **"));
        // The call text is split across three nodes: the opening wtr.Array(source, elementValue =>
        // here, a scoped body, and the closing ); below. Together they form one emitted lambda
        // call.
        forTy.Add(NewStatement($"{"wtr.Array("}{"source"}{", "}{"elementValue"}{" =>"}"));
        // The element is written through CallToSlotWriter under the lambda parameter name, so
        // enums and nested types follow the same rules as record slots.
        var childBody = FSharpList<BasicCSharpTree>.Cons(
            CallToSlotWriter(harvest, "elementValue", elementType),
            FSharpList<BasicCSharpTree>.Empty);
        forTy.Add(NewCodeScope(ListToTree(childBody)));
        forTy.Add(NewStatement($"{");"}"));
        return (FSharpFunc<YYType, FSharpList<BasicCSharpTree>>.InvokeFast(recordWriteFunction, type, forTy.Close()));
    }
    /// <summary>
    /// Accepts only System.Collections.Generic.Dictionary with exactly two type arguments, and
    /// throws otherwise.
    /// </summary>
    public static BasicCSharpTree DictionaryWriterFunctionForType(Harvest harvest, YYType dictType) {
        Tuple<string, YYType> keyTextAndValueType;
        if(dictType.baseName.Equals("System.Collections.Generic.Dictionary") && dictType.typeArgs.TailOrNull != null && (dictType.typeArgs).TailOrNull.TailOrNull != null && (dictType.typeArgs).TailOrNull.TailOrNull.TailOrNull == null) {
            var keyType = (dictType.typeArgs).HeadOrDefault;
            var valueType = (dictType.typeArgs).TailOrNull.HeadOrDefault;
            // Item1 holds the key type as C# text; only Item2, the value type, drives the element
            // writer below.
            keyTextAndValueType = new Tuple<string, YYType>(TypeToCSharpSyntax(keyType), valueType);
        } else {
            throw new System.Exception("Dictionary type expected");
        }
        var ty = keyTextAndValueType.Item2;

        var recordType = dictType;
        var recordWriteFunction = ExactWriteFunctionFor;
        var forTy = new ListCollector<BasicCSharpTree>();
        var type = recordType;
        forTy.Add(NewComment($"{"Dictionary writer (dictionary type is: "}{TypeToCSharpSyntax(recordType)}{")"}"));
        forTy.Add(NewComment("** WARNING: Auto-generated Dictionary<K,V> writer function! **"));
        // The emitted callback has a single parameter named value, and its body writes that value
        // with the writer for the dictionary's value type.
        forTy.Add(NewStatement($"{"wtr.Dictionary("}{"source"}{", "}{"value"}{" =>"}"));
        var childBody = FSharpList<BasicCSharpTree>.Cons(
            CallToSlotWriter(harvest, "value", ty),
            FSharpList<BasicCSharpTree>.Empty);
        forTy.Add(NewCodeScope(ListToTree(childBody)));
        forTy.Add(NewStatement($"{");"}"));
        return (FSharpFunc<YYType, FSharpList<BasicCSharpTree>>.InvokeFast(recordWriteFunction, type, forTy.Close()));
    }

    /// <summary>
    /// Requires one type argument and a single-dimension array system type, so jagged or
    /// multi-dimensional arrays throw here.
    /// </summary>
    public static BasicCSharpTree ArrayWriterFunctionForType(Harvest harvest, YYType arrayType) {
        YYType elementType;
        if(arrayType.typeArgs.TailOrNull != null && (arrayType.typeArgs).TailOrNull.TailOrNull == null && SysTypeModule.IsSysTypeSingleDimensionArray(arrayType.systemType)) {
            elementType = (arrayType.typeArgs).HeadOrDefault;
        } else {
            throw new System.Exception("Array type expected");
        }
        var recordType = arrayType;
        var recordWriteFunction = ExactWriteFunctionFor;
        var forTy = new ListCollector<BasicCSharpTree>();
        var type = recordType;
        forTy.Add(NewComment($"{"Array writer (array type is: "}{TypeToCSharpSyntax(recordType)}{")"}"));
        forTy.Add(NewComment("** WARNING: Auto-generated array[] writer function! **"));
        // The emitted code has the same call shape as the List writer, so arrays and lists both go
        // through wtr.Array.
        forTy.Add(NewStatement($"{"wtr.Array("}{"source"}{", "}{"elementValue"}{" =>"}"));
        var childBody = FSharpList<BasicCSharpTree>.Cons(
            CallToSlotWriter(harvest, "elementValue", elementType),
            FSharpList<BasicCSharpTree>.Empty);
        forTy.Add(NewCodeScope(ListToTree(childBody)));
        forTy.Add(NewStatement($"{");"}"));
        return (FSharpFunc<YYType, FSharpList<BasicCSharpTree>>.InvokeFast(recordWriteFunction, type, forTy.Close()));
    }

    /// <summary>
    /// Builds a dispatcher that compares source.GetType() with each known target type in turn,
    /// casts source to the first match and calls WriteExact on it.
    /// </summary>
    public static BasicCSharpTree PolymorphicDispatcherFunctionForBaseType(DynamicDispatchDetails dispatcherDescription) {
        var extantSubclassEncountered = dispatcherDescription.dispatchTargets;
        var tagDetails = dispatcherDescription.dispatchBase;
        var recordType = tagDetails.tagHostClass;
        var describeAlternativeCase = FSharpFunc<TypeTagInformation, Tuple<string, BasicCSharpTree>>.FromConverter(dispatchTargetDetails => {
            var inherType = dispatchTargetDetails.tagHostClass;
            var typeCSharpStr = TypeToCSharpSyntax(inherType);
            // The test is exact type equality, not is, so a subclass of a target that is not
            // itself among the targets does not match and reaches the throwing branch.
            return (new Tuple<string, BasicCSharpTree>(
                $"{"source"}{".GetType() == typeof("}{typeCSharpStr}{")"}",
                ListToTree(FSharpList<BasicCSharpTree>.Cons(
                    NewStatement($"{"var"} {"v"} = ({typeCSharpStr}) {"source"};"),
                    FSharpList<BasicCSharpTree>.Cons(NewStatement($"{"Write"}{"Exact"}{"(wtr, ref "}{"v"}{");"}"),
                        FSharpList<BasicCSharpTree>.Empty)))));
        });
        // Polymorphic dispatcher
        return (FSharpFunc<YYType, FSharpList<BasicCSharpTree>>.InvokeFast(
            PolymorphicWriteFunctionFor,
            recordType,
            FSharpList<BasicCSharpTree>.Cons(
                NewComment($"{"Write polymorphic records that match "}{TypeToCSharpSyntax(recordType)}"),
                FSharpList<BasicCSharpTree>.Cons(
                    NewComment($"{"** WARNING: Auto-generated polymorphic dispatcher function! **"}"),
                    FSharpList<BasicCSharpTree>.Cons(
                        NullExitIfNeededFor(recordType),
                        FSharpList<BasicCSharpTree>.Cons(
                            IfAlternativeCasesElse(
                                ListModule.Map(describeAlternativeCase, extantSubclassEncountered),
                                NewStatement($"throw wtr.WriteFailException($\"File writing failed: Cannot write type '{{{"source"}.GetType().FullName}}'.\");")),
                            FSharpList<BasicCSharpTree>.Empty))))));
    }

    /// <summary>
    /// With OutputFullCode it writes six section groups in a fixed order: entry points, lists,
    /// dictionaries, arrays, exact types and dispatchers. Any other value writes only stub entry
    /// points for the root types.
    /// </summary>
    public static void EmitWriterGeneratedCodeTo(FSharpFunc<string, Unit> output,
        OutputRequired outputRequired,
        Harvest harvest) {
        GeneratedCodeFile.EmitGeneratedCodeCsFileStartTo(output);
        if( outputRequired.Equals(OutputRequired.OutputFullCode) ) {
            // Every section is printed with the same two indent strings and with comments
            // included, so all generated functions line up.
            EmitSetWithGapsTo(output, FSharpFunc<YYType, Unit>.FromConverter(rootType => {
                BasicCSharpTreeModule.WriteCSharpTreeToTextTo(output,
                    CSharpTreeWrittenStyle.TreeIncludingComments,
                    "        ",
                    "    ",
                    SectionTitled("External entry point", FileWritingFunctionFor(harvest, rootType)));
                return (null);
                }), harvest.rootTypes);
            EmitSetWithGapsTo(output, FSharpFunc<YYType, Unit>.FromConverter(listType => {
                BasicCSharpTreeModule.WriteCSharpTreeToTextTo(output,
                    CSharpTreeWrittenStyle.TreeIncludingComments,
                    "        ",
                    "    ",
                    SectionTitled("System Generic Lists", ListWriterFunctionForType(harvest, listType)));
                return (null);
                }), harvest.listParsersNeeded);
            EmitSetWithGapsTo(output, FSharpFunc<YYType, Unit>.FromConverter(dictType => {
                BasicCSharpTreeModule.WriteCSharpTreeToTextTo(output,
                    CSharpTreeWrittenStyle.TreeIncludingComments,
                    "        ",
                    "    ",
                    SectionTitled("System Generic Dictionaries", DictionaryWriterFunctionForType(harvest, dictType)));
                return (null);
                }), harvest.dictionaryParsersNeeded);
            EmitSetWithGapsTo(output, FSharpFunc<YYType, Unit>.FromConverter(arrayType => {
                BasicCSharpTreeModule.WriteCSharpTreeToTextTo(output,
                    CSharpTreeWrittenStyle.TreeIncludingComments,
                    "        ",
                    "    ",
                    SectionTitled("Arrays", ArrayWriterFunctionForType(harvest, arrayType)));
                return (null);
                }), harvest.arrayParsersNeeded);
            EmitSetWithGapsTo(output, FSharpFunc<YYType, Unit>.FromConverter(exactType => {
                BasicCSharpTreeModule.WriteCSharpTreeToTextTo(output,
                    CSharpTreeWrittenStyle.TreeIncludingComments,
                    "        ",
                    "    ",
                    SectionTitled("Writer for exact type", RecordWritingFunctionForExactType(harvest, exactType)));
                return (null);
                }), harvest.generatedExactTypeParsersNeeded);
            // Dispatch targets are a list rather than a set, so they go through EmitListWithGapsTo
            // and keep the harvest's order.
            EmitListWithGapsTo(output, FSharpFunc<DynamicDispatchDetails, Unit>.FromConverter(dispatchDetails => {
                BasicCSharpTreeModule.WriteCSharpTreeToTextTo(output,
                    CSharpTreeWrittenStyle.TreeIncludingComments,
                    "        ",
                    "    ",
                    SectionTitled("Polymorphic Dispatch Writer", PolymorphicDispatcherFunctionForBaseType(dispatchDetails)));
                return (null);
                }), harvest.dispatchTargets);
        } else {
            EmitSetWithGapsTo(output, FSharpFunc<YYType, Unit>.FromConverter(rootType => {
                BasicCSharpTreeModule.WriteCSharpTreeToTextTo(output,
                    CSharpTreeWrittenStyle.TreeIncludingComments,
                    "        ",
                    "    ",
                    SectionTitled("External entry points -- with stub implementation", StubFunctionFor(rootType)));
                return (null);
                }), harvest.rootTypes);
        }
        // These two closing braces, at four and zero spaces, end the output. The text written by
        // EmitGeneratedCodeCsFileStartTo has to leave exactly two scopes open for the file to
        // compile.
        output.Invoke("    }");
        output.Invoke("}");
    }

    // Driver code
    public static int GenerateWriterTo<a>(FSharpFunc<string, Unit> output,
        OutputRequired outputRequired,
        FSharpResult<Harvest, Tuple<a, FSharpList<string>>> harvestResult) {
        Harvest harvestPHS1;
        FSharpList<string> harvestPHS2;
        if (harvestResult.IsOk) {
            harvestPHS1 = harvestResult.ResultValue;
            EmitWriterGeneratedCodeTo(output, outputRequired, harvestPHS1);
            return 0;
        }
        harvestPHS2 = harvestResult.ErrorValue.Item2;
        // On failure the output is still a C# file: the #error line stops any build that includes
        // it, and each message follows as a // comment line.
        output.Invoke("#error Compilation failed:");
        foreach (var msg in harvestPHS2) {
            output.Invoke(("// " + msg));
        }
        return 1;
    }

    /// <summary>
    /// A two-case value with tag 0 for push done and tag 1 for no push. Each case is a single
    /// shared instance from the private constructor, and equality, ordering and hashing all go
    /// through the tag.
    /// </summary>
    public sealed class ParentageStackAdjustmentMade : IEquatable<ParentageStackAdjustmentMade>, IComparable<ParentageStackAdjustmentMade>, IComparable {
        private readonly int _tag;
        private static readonly ParentageStackAdjustmentMade _unique_ParentageStackPushDone = new ParentageStackAdjustmentMade(0);
        private static readonly ParentageStackAdjustmentMade _unique_NoParentageStackPush = new ParentageStackAdjustmentMade(1);

        private ParentageStackAdjustmentMade(int tag) {
            _tag = tag;
        }

        public static ParentageStackAdjustmentMade ParentageStackPushDone => _unique_ParentageStackPushDone;
        public static ParentageStackAdjustmentMade NoParentageStackPush => _unique_NoParentageStackPush;
        public bool IsParentageStackPushDone => Tag == 0;
        public bool IsNoParentageStackPush => Tag == 1;
        public int Tag => _tag;

        public override string ToString() {
            return IsParentageStackPushDone ? "ParentageStackPushDone" : "NoParentageStackPush";
        }

        /// <summary>
        /// Push done (0) sorts before no push (1). Any instance sorts after null, and since the
        /// tags are only 0 and 1 the subtraction cannot overflow.
        /// </summary>
        public int CompareTo(ParentageStackAdjustmentMade obj) {
            if (obj == null) {
                return 1;
            }
            return _tag - obj._tag;
        }

        /// <summary>
        /// The cast throws InvalidCastException for an object of another type; a null object passes
        /// through and compares as 1.
        /// </summary>
        public int CompareTo(object obj) {
            return CompareTo((ParentageStackAdjustmentMade)obj);
        }

        public bool Equals(ParentageStackAdjustmentMade obj) {
            return obj != null && _tag == obj._tag;
        }

        /// <summary>
        /// The as cast turns an object of any other type into null, so Equals returns false for it
        /// rather than throwing.
        /// </summary>
        public override bool Equals(object obj) {
            return Equals(obj as ParentageStackAdjustmentMade);
        }

        /// <summary>
        /// Each tag is its own hash, so equal values hash alike: 0 for push done and 1 for no push.
        /// </summary>
        public override int GetHashCode() {
            return _tag;
        }
    }
}
