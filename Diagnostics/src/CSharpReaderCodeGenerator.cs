/*
 * Generates the C# source of a JSON reader as syntax trees, one parser function per harvested
 * type, and writes them out as text. GenerateReaderTo either reports harvest errors as an #error
 * block or calls EmitReaderGeneratedCodeTo, which applies a writer object to each harvest
 * collection. Each writer builds a function tree (file entry point, list, dictionary, array, exact
 * record, polymorphic dispatcher or stub) and prints it inside a titled section. Record parsers
 * are built bottom-up: CreateNewObjInstanceAndReadFields emits object creation, then per-slot code
 * from SlotParseTreeBuilder and CallToSlotParser, then end-of-object code supplied by the caller.
 * The emitted fragments rely on fixed local names such as rdr, header, newObj and result, so they
 * fit together only inside those signatures.
 */
using System;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core.CompilerServices;
using static BasicCSharpTreeModule;
using static BasicCSharpTreeModule.BasicCSharpTree;
using static CSharpCodeGeneratorShared;
using static TypeHarvesting;

/// <summary>
/// Functions that generate C# code to specialise the parser to parse types.
/// </summary>

public static partial class CSharpReaderCodeGenerator {
    //
    // The default parse function.
    //
    public static BasicCSharpTree ParseFunctionFor<TName>(TName name, ParseFunctionSymmetry parseFunctionSymmetry, YYTypeModule.YYType recordType, FSharpList<BasicCSharpTree> bodyList) =>
        StatementAndInnerScope(
            $"public static void {name}(GMSCJsonReader rdr" +  
                (parseFunctionSymmetry.IsParseContentOnly ? ", RecordHeader header" : "") + 
                $", out {YYTypeModule.TypeToCSharpSyntax(recordType)} {"result"})", 
            bodyList);

    /// <summary>
    /// Curried factory that takes the dispatch base type and then the body list; the polymorphic
    /// dispatcher uses it. The property reads it from ReaderSetup on every access.
    /// </summary>
    public static FSharpFunc<YYTypeModule.YYType, FSharpFunc<FSharpList<BasicCSharpTree>, BasicCSharpTree>>
    PolymorphicParseFunctionFor => App.Diagnostics.ReaderSetup.ReadParserFactory;


    /// <summary>
    /// Emits statements that consume the named tag property and leave its value in a generated
    /// local called tag. Every representation except TagAsEnum takes the first branch and reads
    /// straight into the C# type given by CSharpTypeOfTagRepresentation. An enum tag is read as an
    /// int and then cast: for an item MyKind, the output ends with var tag = (MyKind)tagAsInteger;.
    /// </summary>
    public static BasicCSharpTree ParseOfTypeTagToVariable(TypeTag.TagRepresentation tagRepresentation, string tagPropertyName) {
        var accumulator = new ListCollector<BasicCSharpTree>();
        if (tagRepresentation is TypeTag.TagRepresentation._TagAsInt || !(tagRepresentation is TypeTag.TagRepresentation.TagAsEnum)) {
            string csharpTypeOfTag = TypeTagHarvesting.CSharpTypeOfTagRepresentation(tagRepresentation);
            accumulator.Add(NewStatement(
                    $"rdr.ExpectPropertyName(\"{tagPropertyName}\");"
                ));
            accumulator.Add(NewStatement(
                    $"BasicTypesFunctions.Read(rdr, out {csharpTypeOfTag} tag);"
                ));
        } else {
            // The else branch is reached only for TagAsEnum, so this cast cannot fail; item is
            // emitted as the target type of the cast.
            var tagAsEnum = (TypeTag.TagRepresentation.TagAsEnum) tagRepresentation;
            string csharpTypeOfTag = tagAsEnum.item;
            accumulator.Add(NewStatement(
                    $"rdr.ExpectPropertyName(\"{tagPropertyName}\");"
                ));
            accumulator.Add(NewStatement(
                    $"BasicTypesFunctions.Read(rdr, out int tagAsInteger);"
                ));
            accumulator.Add(NewStatement(
                    $"var tag = ({csharpTypeOfTag})tagAsInteger;"
                ));
        }
        // ListToTree joins the collected statements into one tree, so callers can place the whole
        // sequence as a single element.
        return ListToTree(accumulator.Close());
    }

    /// <summary>
    /// Returns the statement that reads the next value's header into childHeader when the start
    /// action is NeedToParseJsonObjectStart, and an empty tree otherwise. CallToSlotParser and
    /// FileParsingFunctionFor pass childHeader under exactly the same flag, so this result must
    /// come before their call.
    /// </summary>
    public static BasicCSharpTree SlotVisitPreparationCalls(SlotVisitActionsModule.SlotVisitActionsDescription slotVisitActions) {
        var accumulator = new ListCollector<BasicCSharpTree>();
        if (slotVisitActions.startAction.IsNeedToParseJsonObjectStart) {
            accumulator.Add(NewStatement("var childHeader = rdr.Header();"));
        } else {
            accumulator.Add(NoTree);
        }
        return ListToTree(accumulator.Close());
    }

    /// <summary>
    /// Emits code that parses one value of declaredSlotType from rdr into a new local named
    /// nameOfResultVariable. The parser name and start action come from SlotVisitActionsFor with
    /// the prefix Read. Enums bypass that parser: for result name v and an enum MyEnum stored as
    /// int, the output is BasicTypesFunctions.Read(rdr, out int ev); then var v = (MyEnum) ev;.
    /// </summary>
    public static BasicCSharpTree CallToSlotParser<TName>(Harvest harvest, TName nameOfResultVariable, YYTypeModule.YYType declaredSlotType) {
        var accumulator = new ListCollector<BasicCSharpTree>();
        var slotParserInfo = SlotVisitActionsModule.SlotVisitActionsFor(harvest, declaredSlotType, "Read");
        string slotParser = slotParserInfo.funcName;
        string csharpTypeOfSlot = YYTypeModule.TypeToCSharpSyntax(declaredSlotType);
        // The preparation step is added before either branch, so childHeader is declared before
        // any call that passes it.
        accumulator.Add(SlotVisitPreparationCalls(slotParserInfo));
        if (declaredSlotType.systemType.IsEnum) {
            // FittingIntegerTypeForEnum picks the integer type used for the temporary that the
            // enum is read into.
            string csharpTypeOfRepresentation = YYTypeModule.TypeToCSharpSyntax(AssemblyReflection.FittingIntegerTypeForEnum(declaredSlotType));
            // An enum is parsed as an integer and then converted to enum type.
            var enumAccumulator = new ListCollector<BasicCSharpTree>();
            enumAccumulator.Add
                (NewStatement
                    ($"BasicTypesFunctions.Read(rdr, out {csharpTypeOfRepresentation} e{nameOfResultVariable});"
                    )
                );
            enumAccumulator.Add
                (NewStatement
                    ($"var {nameOfResultVariable} = ({csharpTypeOfSlot}) e{nameOfResultVariable};"
                    )
                );
            accumulator.Add(ListToTree(enumAccumulator.Close()));
        } else {
            // Non-enum slots call the harvested parser. childHeader is added as the second
            // argument only when the start action requires the object start to be parsed, which
            // matches the declaration emitted by SlotVisitPreparationCalls.
            accumulator.Add
                (NewStatement
                    ($"{slotParser}(rdr" + 
                        (slotParserInfo.startAction.IsNeedToParseJsonObjectStart
                            ? ", childHeader" 
                            : "") +
                     $", out {csharpTypeOfSlot} {nameOfResultVariable});"
                    )
                );
        }
        return ListToTree(accumulator.Close());
    }

    /// <summary>
    /// Builds the statements that read one slot and store it into newObj. Every slot kind except
    /// SymbolicLinkSlot parses into v and assigns it to the member. A symbolic link slot parses its
    /// carrier type into symbolicLinkData and assigns whatever the reader's deserialisation context
    /// resolves, passing newObj and userParam. The method returns a list rather than a tree so that
    /// the caller can wrap it in a property check.
    /// </summary>
    public static FSharpList<BasicCSharpTree> CallSlotParserAndFillInTargetField
        (Harvest harvest, YYTypeModule.YYType recordType, YYTypeModule.YYType slotType, string slotName, SlotKind slotKind) {
        var accumulator = new ListCollector<BasicCSharpTree>();
        if (slotKind is SlotKind._PropertySlot || !(slotKind is SlotKind.SymbolicLinkSlot)) {
            //
            // Parse slot value and assign the new object to the property.
            //
            accumulator.Add(CallToSlotParser(harvest, "v", slotType));
            // The assignment targets the member name; v is the local declared by the
            // CallToSlotParser output just above.
            accumulator.Add(NewStatement($"{"newObj"}.{slotName} = {"v"};"));
        } else {
            // Parse the symbolic link - to a temporary variable - and set the slot once resolved.
            var symbolicLink = (SlotKind.SymbolicLinkSlot) slotKind;
            // The JSON holds the link carrier type, not the slot type, so the carrier is what gets
            // parsed.
            YYTypeModule.YYType slotTypeOfCarrier = symbolicLink._linkCarrierType;
            accumulator.Add(CallToSlotParser(harvest, "symbolicLinkData", slotTypeOfCarrier));
            // For a value-type record, no assignment is emitted; the tree from
            // SymbolicLinkValueTypeCompileError takes its place.
            if (recordType.systemType.IsValueType) {
                accumulator.Add(SymbolicLinkValueTypeCompileError(recordType));
            } else {
                // Set the result's slot value to the object resolved by the deserialisation context via the link.
                string csharpTypeOfSlot = YYTypeModule.TypeToCSharpSyntax(slotType);
                // A carrier that is a generic list is resolved through ResolveList, which is
                // handed a fresh instance of the slot type. Any other carrier goes through
                // Resolve, and the result is cast to the slot type.
                if (TypeHarvesting.TypeIsGenericList(slotTypeOfCarrier)) {
                    accumulator.Add(NewStatement
                        (AsErrorIfItContainsChecked<string>($"{"newObj"}.{slotName} = rdr.UserDeserialisationContext.ResolveList(new {csharpTypeOfSlot}(), symbolicLinkData, {"newObj"}, userParam);")
                        )
                    );
                } else {
                    accumulator.Add(NewStatement
                        (AsErrorIfItContainsChecked<string>($"{"newObj"}.{slotName} = ({csharpTypeOfSlot}) rdr.UserDeserialisationContext.Resolve(symbolicLinkData, {"newObj"}, userParam);")
                        )
                    );
                }
            }
        }
        return accumulator.Close();
    }

    /// <summary>
    /// Emits an if statement with rdrCall as the condition and actionBody as the body. Both
    /// presence cases produce the same shape; presence affects the output only through the reader
    /// call the caller picks, ExpectPropertyName or IsPropertyName.
    /// </summary>
    internal static BasicCSharpTree WrapInPresenceCheck(SlotPresence presence, string rdrCall, FSharpList<BasicCSharpTree> actionBody) =>
        presence is SlotPresence._SlotAlwaysPresent 
            ? NewIfStatement(rdrCall, 
                        ListToTree(actionBody)) 
            : NewIfStatement(rdrCall, 
                        ListToTree(actionBody));
          

    /// <summary>
    /// Maps every slot through SlotParseTreeBuilder and joins the pieces in slot order. When
    /// typeTagStatus is a TypeTagStatus, the slot whose name equals the tag value is dropped first;
    /// an argument of any other type leaves the list unfiltered.
    /// </summary>
    public static BasicCSharpTree ParseCodeForAllSlots<TTypeTagStatus>(Harvest harvest, YYTypeModule.YYType recordType, TTypeTagStatus typeTagStatus, FSharpList<YYSlotInfo> slots) =>
         ListToTree(ListModule.Map(new SlotParseTreeBuilder(harvest, recordType),
             typeTagStatus is TypeTag.TypeTagStatus tagStatus ? ExceptTypeTagGivenBy(tagStatus, slots) : slots));

    /// <summary>
    /// Keeps the slots in order; ExceptTypeTagFilter holds the match rule.
    /// </summary>
    public static FSharpList<YYSlotInfo> ExceptTypeTagGivenBy(TypeTag.TypeTagStatus typeTagStatus, FSharpList<YYSlotInfo> slots) =>
        ListModule.Filter(new ExceptTypeTagFilter(typeTagStatus), slots);

    /// <summary>
    /// Text for the generated header comment. A tagged type with tag value x yields tag is 'x'. A
    /// tagged type whose value is None throws, because F# represents None as null and the type
    /// pattern does not match null. Every other status yields the no-tag sentence.
    /// </summary>
    public static string TypeTagCommentMessage(TypeTag.TypeTagStatus typeTagStatus) {
        if (typeTagStatus is TypeTag.TypeTagStatus.HasTypeTag t) {
            if (t.item.tagPropertyValue is FSharpOption<string> d) {
                return $"tag is '{d.Value}'";
            }
            throw new System.Exception("Cannot get tag string because is is None");
        } else {
            return  $"(This type has no type tag).";
        }
    }

    // Add tag in comment in parser function header.
    public static BasicCSharpTree CreateNewObjInstanceAndReadFields(Harvest harvest, YYTypeModule.YYType recordType
                            , YYTypeModule.YYType outParameterType
                            , FSharpFunc<ParentageStackAdjustmentMade, BasicCSharpTree> getPostObjectEndCode
                            ) {
        // Produces the body that creates newObj of recordType, fills its slots and then runs the
        // getPostObjectEndCode output. A [GMSCStepThrough] type must have exactly one slot and is
        // read without its own JSON object. Any other type is read as an object whose slots are
        // followed by rdr.ObjectEnd(). The null check is driven by outParameterType, which differs
        // from recordType on the translation path.
        var accumulator = new ListCollector<BasicCSharpTree>();
        string csharpType = YYTypeModule.TypeToCSharpSyntax(recordType); 
        // Tag info, version constant and slot list all come from recordType, the type actually
        // constructed here.
        var typeTagStatus = CSharpCodeGeneratorShared.TypeTagInfoFor(recordType, harvest);
        var versionConstant = TypeHarvesting.VersionConstantOfType(recordType);
        var slots = TypeHarvesting.AllPropertiesToVisitInClass(recordType);
        if (AssemblyReflection.IsStepThrough(recordType)) {
            // TailOrNull is null only for the empty list, so a non-null tail whose own tail is
            // null means exactly one slot. Zero slots, or two or more, fall through to the compile
            // error below.
            if (slots.TailOrNull != null) {
                var slotsSingle = slots;
                if (slotsSingle.TailOrNull.TailOrNull == null) {
                    var singleSlot = slotsSingle.HeadOrDefault;
                    // Step-through output order: comments, optional null check, notes, tag check,
                    // creation, the sole slot's content, then post-object code. No ObjectEnd is
                    // emitted here.
                    accumulator.Add(NewComment($"Parse record of type {csharpType}, {TypeTagCommentMessage(typeTagStatus)}"));
                    accumulator.Add(NewComment("** WARNING: Auto-generated function! **"));
                    // Only an out type that is a class gets the JSON null check; other out types
                    // get none.
                    if (outParameterType.systemType.IsClass) {
                        accumulator.Add(ParseJsonNullCheck());
                    } else {
                        // no null check!
                    }
                    accumulator.Add(NewComment($"NB: This record is marked [GMSCStepThrough], so only the content"));
                    accumulator.Add(NewComment($"    of its sole field is in the JSON, omitting a JSON sub-object and field name."));
                    // Any tag status other than _HasNoTypeTag emits a compile error, since a
                    // step-through record has no JSON sub-object of its own to carry the tag.
                    if (!(typeTagStatus is TypeTag.TypeTagStatus._HasNoTypeTag)) {
                        accumulator.Add(NewCompileError
                            ($"Cannot combine a type tag with [GMSCStepThrough] type '{recordType}'"
                            ));
                    } else {
                        accumulator.Add(NoTree);
                    }
                    accumulator.Add(NewStatement($"var {"newObj"} = new {csharpType}();"));
                    accumulator.Add(ParseCodeForStepThroughSoleSlot(harvest, recordType, singleSlot));
                    // No parentage push code is emitted on this path, so the post-object code is
                    // told NoParentageStackPush.
                    accumulator.Add(getPostObjectEndCode.Invoke(ParentageStackAdjustmentMade.NoParentageStackPush));
                    return ListToTree(accumulator.Close());
                }
            }
            // Reached for zero slots or for several slots; a compile-error tree is returned in
            // place of a body.
            return NewCompileError($"[GMSCStepThrough] type '{csharpType}' must have precisely one [DataMember] slot.");
        } else {
            // Item1 is the push code and Item2 says whether a push was emitted. The same status is
            // later passed to getPostObjectEndCode, which keeps the push code and the post-object
            // code in agreement.
            var p = ParentageStackPushCodeFor(recordType, "newObj");
            var parentagePushStatus = p.Item2;
            var parentagePushCode = p.Item1;
            var headerComment = NewComment($"Parse record of type {csharpType}, {TypeTagCommentMessage(typeTagStatus)}");
            var warningComment = NewComment("** WARNING: Auto-generated function! **");
            // JsonNullCheck gets outParameterType, so the check follows the out parameter rather
            // than the carrier being constructed.
            var nullCheck = JsonNullCheck(outParameterType);
            var newObjStatement = NewStatement($"var {"newObj"} = new {csharpType}();");
            // The push code comes first in the accumulated part, before any slot is parsed.
            accumulator.Add(parentagePushCode);
            // An empty slot list emits nothing between the push and ObjectEnd.
            if (slots.TailOrNull == null) {
                accumulator.Add(NoTree);
            } else {
                accumulator.Add(ParseCodeForAllSlots(harvest, recordType, typeTagStatus, slots));
            }
            // ObjectEnd is emitted after all slots and before the post-object code, so that code
            // runs once the JSON object has been fully read.
            accumulator.Add(NewStatement("rdr.ObjectEnd();"));
            accumulator.Add(getPostObjectEndCode.Invoke(parentagePushStatus));
            // Header comment, warning, null check and object creation stay outside
            // DynamicVersionTestWrapperIfNeeded. Only the push, slot parsing, ObjectEnd and
            // post-object code are handed to it, so newObj is declared before any wrapped code
            // uses it.
            return ListToTree(
                    FSharpList<BasicCSharpTree>.Cons(headerComment,
                        FSharpList<BasicCSharpTree>.Cons(warningComment,
                            FSharpList<BasicCSharpTree>.Cons(nullCheck,
                                FSharpList<BasicCSharpTree>.Cons(newObjStatement,
                                    FSharpList<BasicCSharpTree>.Cons(DynamicVersionTestWrapperIfNeeded(versionConstant, csharpType, accumulator.Close()),
                                        FSharpList<BasicCSharpTree>.Empty))))));
        }
    }

    /// <summary>
    /// Auto-generate the parsing function for a JSON record, as interpreted as 'recordType'. Compile errors may be emitted if the data has problems.
    /// </summary>
    public static BasicCSharpTree RecordParsingFunctionForExactType(Harvest harvest, YYTypeModule.YYType recordType) {
        // A record listed in translatableTypes is read through its carrier type and then
        // converted. For other types TryFind returns null (None), and they fall through to the
        // direct path below.
        var translationInfo = MapModule.TryFind(recordType, harvest.translatableTypes);
        if (translationInfo != null) {
            var parameters = translationInfo.Value.translationParameters;
            var originalType = translationInfo.Value.carrierType;
            // The record in the file being parsed, 'originalType', is different to the record being parsed into, 'recordType'.
            var bodyAccumulator = new ListCollector<BasicCSharpTree>();
            // Step-through carriers get ParseHeaderAndContent and all others get ParseContentOnly;
            // in ParseFunctionFor, only ParseContentOnly adds a RecordHeader header parameter.
            ParseFunctionSymmetry symmetry;
            if (AssemblyReflection.IsStepThrough(originalType)) {
                symmetry = ParseFunctionSymmetry.ParseHeaderAndContent;
            } else {
                symmetry = ParseFunctionSymmetry.ParseContentOnly;
            }
            bodyAccumulator.Add(NewComment("An intermediate carrier type is used to parse the data, which is then translated to the target type."));            
            // translation is declared with a default value before the object code, so it is in
            // scope for the assignment that TranslationResultBuilder emits after the object end.
            bodyAccumulator.Add(NewStatement
                (
                    $"{YYTypeModule.TypeToCSharpSyntax(recordType)} {"translation"} = default;"
                ));
            var callbackAfterEndReachedCode = new TranslationResultBuilder(recordType, parameters);
            // The carrier type is constructed and parsed, while recordType is passed as the out
            // parameter type, so the null check follows the target type.
            bodyAccumulator.Add(CreateNewObjInstanceAndReadFields(harvest, originalType, recordType, callbackAfterEndReachedCode));
            bodyAccumulator.Add(FinalAssignResult("translation"));
            var bodyList = bodyAccumulator.Close();
            // InvokeFast applies the curried function to the type and the body in one call, giving
            // the complete function tree.
            return FSharpFunc<YYTypeModule.YYType, FSharpList<BasicCSharpTree>>.InvokeFast(ExactParseFunctionFor(symmetry), recordType, bodyList);
        }
        // Direct path: recordType is both parsed and constructed, and newObj itself becomes the
        // result.
        ParseFunctionSymmetry directSymmetry;
        if (AssemblyReflection.IsStepThrough(recordType)) {
            directSymmetry = ParseFunctionSymmetry.ParseHeaderAndContent;
        } else {
            directSymmetry = ParseFunctionSymmetry.ParseContentOnly;
        }          
        var bodyAccumulator0 = new ListCollector<BasicCSharpTree>();  
        var callbackAfterEndReachedCode0 = new ExactObjectEndBuilder(recordType);
        bodyAccumulator0.Add(CreateNewObjInstanceAndReadFields(harvest, recordType, recordType, callbackAfterEndReachedCode0));
        bodyAccumulator0.Add(FinalAssignResult("newObj"));
        var bodyList0 = bodyAccumulator0.Close();
        return FSharpFunc<YYTypeModule.YYType, FSharpList<BasicCSharpTree>>.InvokeFast(ExactParseFunctionFor(directSymmetry), recordType, bodyList0);
    }

    // == List<Targ> Generator ==
    public static BasicCSharpTree ListParserFunctionForType(Harvest harvest, YYTypeModule.YYType listType) {            
        // Only System.Collections.Generic.List with exactly one type argument is accepted;
        // anything else throws before any code is built.
        YYTypeModule.YYType singleTarg;
        if (string.Equals(listType.baseName, "System.Collections.Generic.List") && listType.typeArgs.TailOrNull != null && listType.typeArgs.TailOrNull.TailOrNull == null) {
            var singleTargList = listType.typeArgs;
            singleTarg = singleTargList.HeadOrDefault;
        } else {
            throw new System.Exception("List type expected");
        }
        var elementType = singleTarg;
        string targCSharpTypeName = YYTypeModule.TypeToCSharpSyntax(listType);
        // The collection parsers all use ParseHeaderAndContent.
        var symmetry = ParseFunctionSymmetry.ParseHeaderAndContent;
        // Generated order: null check, ArrayStart, then a loop until IsArrayEnd that parses each
        // element into elementValue and adds it, then result = accumulator. For a JSON array of
        // three items the loop body runs three times; for an empty array it runs zero times and
        // result is an empty list.
        FSharpList<BasicCSharpTree> bodyList = FSharpList<BasicCSharpTree>.Cons(NewComment($"List parser (list type is: {targCSharpTypeName})"),
            FSharpList<BasicCSharpTree>.Cons(NewComment("** WARNING: Auto-generated List<T> parser function! **"),
                FSharpList<BasicCSharpTree>.Cons(ParseJsonNullCheck(),
                    FSharpList<BasicCSharpTree>.Cons(NewStatement("rdr.ArrayStart();"),
                        FSharpList<BasicCSharpTree>.Cons(NewStatement($"var {"accumulator"} = new {targCSharpTypeName}();"),
                            FSharpList<BasicCSharpTree>.Cons(While("!rdr.IsArrayEnd()", 
                                                                 FSharpList<BasicCSharpTree>.Cons
                                                                    (CallToSlotParser(harvest, "elementValue", elementType),
                                                                     FSharpList<BasicCSharpTree>.Cons(NewStatement($"{"accumulator"}.Add({"elementValue"});"),
                                                                      FSharpList<BasicCSharpTree>.Empty))),
                                FSharpList<BasicCSharpTree>.Cons(NewStatement($"{"result"} = {"accumulator"};"),
                                    FSharpList<BasicCSharpTree>.Empty)))))));
        return FSharpFunc<YYTypeModule.YYType, FSharpList<BasicCSharpTree>>.InvokeFast(ExactParseFunctionFor(symmetry), listType, bodyList);
    }

    // == Dictionary Generator ==
    public static BasicCSharpTree DictionaryParserFunctionForType(Harvest harvest, YYTypeModule.YYType dictType) {
        // Requires System.Collections.Generic.Dictionary with exactly two type arguments: a
        // non-null tail, a non-null second tail and a null third tail.
        Tuple<string, YYTypeModule.YYType> keyNameAndValueType;
        YYTypeModule.YYType keyType, valueTypeArg;
        if (string.Equals(dictType.baseName, "System.Collections.Generic.Dictionary") && dictType.typeArgs.TailOrNull != null && dictType.typeArgs.TailOrNull.TailOrNull != null && dictType.typeArgs.TailOrNull.TailOrNull.TailOrNull == null) {
            var K_V = dictType.typeArgs;
            keyType = K_V.HeadOrDefault;
            var tail = K_V.TailOrNull;
            valueTypeArg = tail.HeadOrDefault;
            keyNameAndValueType = new Tuple<string, YYTypeModule.YYType>(YYTypeModule.TypeToCSharpSyntax(keyType), valueTypeArg);
        }
        else {
            throw new System.Exception("Dictionary type expected");
        }
        // The key is needed only as a C# type name, for the out declaration of translatedKey. The
        // value type is kept whole because CallToSlotParser needs it.
        var (csharpNameOfK, valueType) = keyNameAndValueType;
        string targCSharpTypeName = YYTypeModule.TypeToCSharpSyntax(dictType);
        var symmetry = ParseFunctionSymmetry.ParseHeaderAndContent;
        // Each JSON property becomes one entry. The name is read as a string, ConvertDictionaryKey
        // produces translatedKey of the key type, the value is parsed with the value type's
        // parser, and the pair is added. Dictionary.Add throws on a repeated key, so a JSON object
        // that repeats a property name makes the generated parser throw.
        FSharpList<BasicCSharpTree> bodyList = FSharpList<BasicCSharpTree>.Cons(NewComment($"Dictionary parser (dictionary type is: {targCSharpTypeName})"),
            FSharpList<BasicCSharpTree>.Cons(NewComment("** WARNING: Auto-generated Dictionary<K,V> parser function! **"),
                FSharpList<BasicCSharpTree>.Cons(ParseJsonNullCheck(),
                     FSharpList<BasicCSharpTree>.Cons(NewStatement("rdr.ObjectStart();"),
                         FSharpList<BasicCSharpTree>.Cons(NewStatement($"var {"accumulator"} = new {targCSharpTypeName}();"),
                             FSharpList<BasicCSharpTree>.Cons(While("!rdr.IsObjectEnd()", 
                                                                  FSharpList<BasicCSharpTree>.Cons
                                                                    (NewStatement($"rdr.ExpectPropertyKeyWithAnyName(out string {"keyAsString"});"),
                                                                      FSharpList<BasicCSharpTree>.Cons
                                                                        (NewStatement($"ConvertDictionaryKey(rdr, {"keyAsString"}, out {csharpNameOfK} {"translatedKey"});"),
                                                                          FSharpList<BasicCSharpTree>.Cons
                                                                            (CallToSlotParser(harvest, "value", valueType),
                                                                              FSharpList<BasicCSharpTree>.Cons
                                                                                (NewStatement($"{"accumulator"}.Add({"translatedKey"}, {"value"});"),
                                                                                FSharpList<BasicCSharpTree>.Empty))))), 
                                FSharpList<BasicCSharpTree>.Cons(NewStatement($"{"result"} = {"accumulator"};"),  FSharpList<BasicCSharpTree>.Empty)))))));
        return FSharpFunc<YYTypeModule.YYType, FSharpList<BasicCSharpTree>>.InvokeFast(ExactParseFunctionFor(symmetry), dictType, bodyList);
    }

    // == Array Generator ==
    public static BasicCSharpTree ArrayParserFunctionForType(Harvest harvest, YYTypeModule.YYType arrayType) {
        // Requires exactly one type argument and a system type that is a single-dimension array;
        // anything else throws.
        Tuple<YYTypeModule.YYType, string> elementTypeAndName;
        YYTypeModule.YYType singleTarg;
        if (arrayType.typeArgs.TailOrNull != null && arrayType.typeArgs.TailOrNull.TailOrNull == null && SysTypeModule.IsSysTypeSingleDimensionArray(arrayType.systemType)) {
            var singleTargArray = arrayType.typeArgs;
            singleTarg = singleTargArray.HeadOrDefault;
            elementTypeAndName = new Tuple<YYTypeModule.YYType, string>(singleTarg, YYTypeModule.TypeToCSharpSyntax(singleTarg));
        } 
        else {
            throw new System.Exception("Array type expected");
        }
        // The element's C# name is used to declare the List; the element type itself goes to
        // CallToSlotParser.
        var (elementType, csharpTypeNameOfElementType) = elementTypeAndName;
        string targCSharpTypeName = YYTypeModule.TypeToCSharpSyntax(arrayType);
        var symmetry = ParseFunctionSymmetry.ParseHeaderAndContent;
        // Elements are gathered into a List of the element type because the count is not known in
        // advance. ToArray produces the result once the loop ends.
        FSharpList<BasicCSharpTree> bodyList = FSharpList<BasicCSharpTree>.Cons(NewComment($"Array parser (array type is: {targCSharpTypeName})"),
            FSharpList<BasicCSharpTree>.Cons(NewComment("** WARNING: Auto-generated array[] parser function! **"),
                 FSharpList<BasicCSharpTree>.Cons(ParseJsonNullCheck(),
                         FSharpList<BasicCSharpTree>.Cons(NewStatement("rdr.ArrayStart();"),
                            FSharpList<BasicCSharpTree>.Cons(NewStatement($"var {"accumulator"} = new List<{csharpTypeNameOfElementType}>();"),
                                 FSharpList<BasicCSharpTree>.Cons(While("!rdr.IsArrayEnd()", 
                                                                          FSharpList<BasicCSharpTree>.Cons
                                                                            (CallToSlotParser(harvest, "elementValue", elementType),
                                                                             FSharpList<BasicCSharpTree>.Cons(NewStatement($"{"accumulator"}.Add({"elementValue"});"),
                                                                              FSharpList<BasicCSharpTree>.Empty))),
                                    FSharpList<BasicCSharpTree>.Cons(NewStatement($"{"result"} = {"accumulator"}.ToArray();"),
                                    FSharpList<BasicCSharpTree>.Empty)))))));
        return FSharpFunc<YYTypeModule.YYType, FSharpList<BasicCSharpTree>>.InvokeFast(ExactParseFunctionFor(symmetry), arrayType, bodyList);
    }

    // == Polymorphic Dispatcher Generator ==
    public static BasicCSharpTree PolymorphicDispatcherFunctionForBaseType(DynamicDispatchDetails dispatcherDescription) {
        // dispatchBase supplies the tag representation and the base type the dispatcher is built
        // for; dispatchTargets lists each tagged case type.
        var (dispatchTargets, dispatcherFor) = (dispatcherDescription.dispatchTargets, dispatcherDescription.dispatchBase); 
        var (typeTag, dispatchType) = (dispatcherFor.tagRepresentation, dispatcherFor.tagHostClass);
        // TagDispatchCaseBuilder turns each target into a condition and a branch body. Mapping it
        // over dispatchTargets gives the alternatives in list order.
        FSharpFunc<TypeTag.TypeTagInformation, Tuple<string, BasicCSharpTree>> elseIfStatements = 
            new TagDispatchCaseBuilder(typeTag);
        var singleParser = PolymorphicParseFunctionFor;
        // Generated flow: read the header; a JSON null gives result = null; otherwise test each
        // target tag in turn and call ReadExact for the first match. When none matches, throw a
        // parse failure whose message tells a missing tag (!header.IsTagged) apart from an
        // unrecognised one. With targets A and B, a header tagged with B fails the A test and
        // reaches the B branch.
        return FSharpFunc<YYTypeModule.YYType, FSharpList<BasicCSharpTree>>.InvokeFast(singleParser, dispatchType
            , FSharpList<BasicCSharpTree>.Cons(NewComment($"Parse polymorphic records that match {YYTypeModule.TypeToCSharpSyntax(dispatchType)}")
            , FSharpList<BasicCSharpTree>.Cons(NewComment("** WARNING: Auto-generated polymorphic dispatcher function! **")
            , FSharpList<BasicCSharpTree>.Cons(NewStatement("var header = rdr.Header();")
            , FSharpList<BasicCSharpTree>.Cons(NewIfElseStatement("header.IsJsonNull"
                    , ListToTree(FSharpList<BasicCSharpTree>.Cons(NewStatement("result = null;")
                                   , FSharpList<BasicCSharpTree>.Empty))
                    , ListToTree(FSharpList<BasicCSharpTree>.Cons(
                        IfAlternativeCasesElse(ListModule.Map(elseIfStatements, dispatchTargets)
                        , ListToTree(FSharpList<BasicCSharpTree>.Cons
                            (NewIfElseStatement("!header.IsTagged"
                            , ListToTree(FSharpList<BasicCSharpTree>.Cons
                                            (NewStatement($"throw rdr.ParseFailException($\"File parsing failed: Type tag missing when parsing slot of type {YYTypeModule.TypeToCSharpSyntax(dispatchType)}\");")
                                            , FSharpList<BasicCSharpTree>.Empty))
                            , ListToTree(FSharpList<BasicCSharpTree>.Cons
                                            (NewStatement($"throw rdr.ParseFailException($\"File parsing failed: Unrecognised type tag seen when parsing slot of type {YYTypeModule.TypeToCSharpSyntax(dispatchType)}\");")
                                            , FSharpList<BasicCSharpTree>.Empty)))
                            , FSharpList<BasicCSharpTree>.Empty)))
                        , FSharpList<BasicCSharpTree>.Empty)))
                , FSharpList<BasicCSharpTree>.Empty)))));
    }

    // == Top Level ParseFile Generator ==
    public static BasicCSharpTree FileParsingFunctionFor(Harvest harvest, YYTypeModule.YYType rootRecordType) {
        // Builds the external entry point for a root type. It creates the reader over fileImage
        // and userContext and parses the root with the same Read function and start-action rule as
        // a slot. It then wraps the tree in a parse result along with the reader's notes, linking
        // actions, version change points and deserialisation context.
        string rootRecordCSharpTypeName = YYTypeModule.TypeToCSharpSyntax(rootRecordType);
        var slotVisitActions = SlotVisitActionsModule.SlotVisitActionsFor(harvest, rootRecordType, "Read");
        string slotVisitNotificationFunctionName = slotVisitActions.funcName;
        var mainType = rootRecordType;
        // The root is read the same way as a slot: childHeader is declared and passed only when
        // the root's start action requires it.
        var body = FSharpList<BasicCSharpTree>.Cons(NewComment($"Parse file, interpreting content as type {rootRecordCSharpTypeName}."),
                    FSharpList<BasicCSharpTree>.Cons(NewComment("** WARNING: Auto-generated function! **"),
                        FSharpList<BasicCSharpTree>.Cons(NewStatement($"var rdr = new {"GMSCJsonLibrary.GMSCJsonReader"}(\"{"GMSC"}\", fileImage, userContext);"),
                            FSharpList<BasicCSharpTree>.Cons(SlotVisitPreparationCalls(slotVisitActions),
                                FSharpList<BasicCSharpTree>.Cons(NewStatement($"{slotVisitNotificationFunctionName}(rdr" + (slotVisitActions.startAction.IsNeedToParseJsonObjectStart ? ", childHeader" : "") + $", out {rootRecordCSharpTypeName} tree);"),
                                        FSharpList<BasicCSharpTree>.Cons(NewStatement($"result = new {"GMSCFileParseResult<" + rootRecordCSharpTypeName + ">"}(fileImage, tree, rdr.UserNotes, rdr.LinkingActions, rdr.VersionChangePoints, rdr.UserDeserialisationContext);"),
                                            FSharpList<BasicCSharpTree>.Empty))))));
        // TextFileParseFunctionFor supplies the signature; the body refers to fileImage,
        // userContext and result, which that signature has to provide.
        return TextFileParseFunctionFor(mainType, body);
    }

    //
    // To emit source code for parsers.
    //
    public static void EmitReaderGeneratedCodeTo(FSharpFunc<string, Unit> output, OutputRequired outputRequired, Harvest harvest) {
        // The file start is written first and the two closing braces last, so every section falls
        // between them.
        GeneratedCodeFile.EmitGeneratedCodeCsFileStartTo(output);
        var x = outputRequired;
        // Stub mode writes only entry points for the root types. Full mode writes the entry points
        // and then the list, dictionary, array, exact-record and polymorphic parsers, in that
        // order.
        if (x.IsOutputStubCode) {
            EmitSetWithGapsTo(output, new StubEntryPointWriter(output) ,harvest.rootTypes);
        } else {
            EmitSetWithGapsTo(output, new FileEntryPointWriter(output, harvest), harvest.rootTypes);
            EmitSetWithGapsTo(output, new ListParserWriter(output, harvest), harvest.listParsersNeeded);
            EmitSetWithGapsTo(output, new DictionaryParserWriter(output,  harvest), harvest.dictionaryParsersNeeded);
            EmitSetWithGapsTo(output, new ArrayParserWriter(output, harvest), harvest.arrayParsersNeeded);
            EmitSetWithGapsTo(output, new ExactParserWriter(output, harvest), harvest.generatedExactTypeParsersNeeded);
            EmitListWithGapsTo(output, new PolymorphicParserWriter(output), harvest.dispatchTargets);
        }
        // Written after all sections, in both modes.
        output.Invoke("    }");
        output.Invoke("}");
    }

    //
    // To generate source code for the streaming functions only.
    //
    public static int GenerateReaderTo<TError>(FSharpFunc<string, Unit> output, OutputRequired outputRequired, FSharpResult<Harvest, Tuple<TError, FSharpList<string>>> harvestResult) {
        // Returns 0 after writing the reader code. Otherwise it returns 1 after writing an #error
        // line, which makes compiling the output fail, followed by each message line as a //
        // comment.
        if (harvestResult.IsOk) {
            var harvest = harvestResult.ResultValue; // success
            EmitReaderGeneratedCodeTo (output, outputRequired, harvest);
            return 0;
        } else {
            var meldingLines = harvestResult.ErrorValue.Item2; // fail
            output.Invoke("#error Compilation failed:");
            // The loop stops when the current node is the empty list, whose TailOrNull is null;
            // for messages [a, b] it writes // a and then // b. The first item of the error tuple
            // is not written.
            var remaining = meldingLines;
            var rest = remaining.TailOrNull;
            while (rest != null) {
                string meldingLine = remaining.HeadOrDefault;
                output.Invoke("// " + meldingLine);
                remaining = rest;
                rest = remaining.TailOrNull;
            }
            return 1;
        }
    }


    [Serializable]
    public sealed class ParseFunctionSymmetry : IEquatable<ParseFunctionSymmetry>, IComparable<ParseFunctionSymmetry>, IComparable {
        private readonly int tag;
        private static readonly ParseFunctionSymmetry headerAndContent = new ParseFunctionSymmetry(0);
        private static readonly ParseFunctionSymmetry contentOnly = new ParseFunctionSymmetry(1);
        internal ParseFunctionSymmetry(int tag) {
            this.tag = tag;
        }
        public static ParseFunctionSymmetry ParseHeaderAndContent => headerAndContent;
        public bool IsParseHeaderAndContent => Tag == 0;
        public static ParseFunctionSymmetry ParseContentOnly => contentOnly;
        public bool IsParseContentOnly => Tag == 1;
        public int Tag => tag;
        public override string ToString() => IsParseHeaderAndContent ? "ParseHeaderAndContent" : "ParseContentOnly";
        /// <summary>
        /// Null sorts before any instance; otherwise the tag difference gives the order. For
        /// example, ParseHeaderAndContent compared with ParseContentOnly gives 0 - 1 = -1.
        /// </summary>
        public int CompareTo(ParseFunctionSymmetry obj) => obj == null ? 1 : tag - obj.tag;
        /// <summary>
        /// The cast throws InvalidCastException for an object of another type.
        /// </summary>
        public int CompareTo(object obj) => CompareTo((ParseFunctionSymmetry) obj);
        public bool Equals(ParseFunctionSymmetry obj) => obj != null && tag == obj.tag;
        public override bool Equals(object obj) => obj is ParseFunctionSymmetry other && Equals(other);
        public override int GetHashCode() => tag;
    }

    [Serializable]
    public sealed class ParentageStackAdjustmentMade : IEquatable<ParentageStackAdjustmentMade>, IComparable<ParentageStackAdjustmentMade>, IComparable {
        private readonly int tag;
        private static readonly ParentageStackAdjustmentMade pushDone = new ParentageStackAdjustmentMade(0);
        private static readonly ParentageStackAdjustmentMade noPush = new ParentageStackAdjustmentMade(1);
        internal ParentageStackAdjustmentMade(int tag) {
            this.tag = tag;
        }
        public static ParentageStackAdjustmentMade ParentageStackPushDone => pushDone;
        public bool IsParentageStackPushDone => Tag == 0;
        public static ParentageStackAdjustmentMade NoParentageStackPush => noPush;
        public bool IsNoParentageStackPush => Tag == 1;
        public int Tag => tag;
        public override string ToString() => IsParentageStackPushDone ? "ParentageStackPushDone" : "NoParentageStackPush";
        public int CompareTo(ParentageStackAdjustmentMade obj) => obj == null ? 1 : tag - obj.tag;
        public int CompareTo(object obj) => CompareTo((ParentageStackAdjustmentMade) obj);
        public bool Equals(ParentageStackAdjustmentMade obj) => obj != null && tag == obj.tag;
        public override bool Equals(object obj) => obj is ParentageStackAdjustmentMade other && Equals(other);
        public override int GetHashCode() => tag;
    }

    [Serializable]
    internal sealed class NamedParseFunctionInvoker : OptimizedClosures.FSharpFunc<YYTypeModule.YYType, FSharpList<BasicCSharpTree>, BasicCSharpTree> {
        public string name;
        public ParseFunctionSymmetry parseFunctionSymmetry;
        internal NamedParseFunctionInvoker(string name, ParseFunctionSymmetry parseFunctionSymmetry) {
            this.name = name;
            this.parseFunctionSymmetry = parseFunctionSymmetry;
        }
        public override BasicCSharpTree Invoke(YYTypeModule.YYType recordType, FSharpList<BasicCSharpTree> bodyList) {
            return ParseFunctionFor(name, parseFunctionSymmetry, recordType, bodyList);
        }
    }

    [Serializable]
    internal sealed class SlotParseTreeBuilder : FSharpFunc<YYSlotInfo, BasicCSharpTree> {
        public Harvest harvest;
        public YYTypeModule.YYType recordType;
        internal SlotParseTreeBuilder(Harvest harvest, YYTypeModule.YYType recordType) {
            this.harvest = harvest;
            this.recordType = recordType;
        }
        public override BasicCSharpTree Invoke(YYSlotInfo slotInfo) {
            var slotTypeM = slotInfo.slotType;
            var maybeSlotNameM = slotInfo.slotPersistName;
            var slotNameM = slotInfo.slotName;
            var slotKindM = slotInfo.slotKind;
            var presenceM = slotInfo.slotPresence;
            // The JSON property name is the persisted name when one is set and the member name
            // otherwise. The assignment always uses the member name slotNameM.
            string slotName = maybeSlotNameM != null ? maybeSlotNameM.Value : slotNameM;
            // A slot marked always present uses ExpectPropertyName; every other presence value
            // uses IsPropertyName.
            string expectPropertyNameOrIsCalled = presenceM is SlotPresence._SlotAlwaysPresent ? "ExpectPropertyName" : "IsPropertyName";
            // Each slot yields its description comment followed by the property check that wraps
            // the parse and the assignment.
            return ListToTree(FSharpList<BasicCSharpTree>.Cons(
                SlotDescriptionComment(slotInfo),
                FSharpList<BasicCSharpTree>.Cons(WrapInPresenceCheck(presenceM,
                    $"rdr.{expectPropertyNameOrIsCalled}(\"{slotName}\")",
                    CallSlotParserAndFillInTargetField(harvest, recordType, slotTypeM, slotNameM, slotKindM)
                ),
                FSharpList<BasicCSharpTree>.Empty)));
        }
    }

    [Serializable]
    internal sealed class NotifyCreatedTypeFilter : FSharpFunc<Type, bool> {
        internal NotifyCreatedTypeFilter() {
        }
        public override bool Invoke(Type sysType) {
            return AssemblyReflection.IsNotifyCreatedSysType(sysType);
        }
        internal static readonly NotifyCreatedTypeFilter Instance = new NotifyCreatedTypeFilter();
    }

    [Serializable]
    internal sealed class ParentNodeTypeFilter : FSharpFunc<Type, bool> {
        internal ParentNodeTypeFilter() {
        }
        public override bool Invoke(Type sysType) {
            return AssemblyReflection.IsParentNodeSysType(sysType);
        }
        internal static readonly ParentNodeTypeFilter Instance = new ParentNodeTypeFilter();
    }

    [Serializable]
    internal sealed class ExceptTypeTagFilter : FSharpFunc<YYSlotInfo, bool> {
        public TypeTag.TypeTagStatus typeTagStatus;
        internal ExceptTypeTagFilter(TypeTag.TypeTagStatus typeTagStatus) {
            this.typeTagStatus = typeTagStatus;
        }
        public override bool Invoke(YYSlotInfo slot) {
            string sourceName = slot.slotName;
            return (typeTagStatus is TypeTag.TypeTagStatus.HasTypeTag hasTypeTag
                    && hasTypeTag.item.tagPropertyValue != null
                    && hasTypeTag.item.tagPropertyValue.Value == sourceName) == false;
        }
    }

    [Serializable]
    internal sealed class TranslationResultBuilder : FSharpFunc<ParentageStackAdjustmentMade, BasicCSharpTree> {
        public YYTypeModule.YYType recordType;
        public TranslatableTypes.TranslationFunctionParametersInfo parameters;
        internal TranslationResultBuilder(YYTypeModule.YYType recordType, TranslatableTypes.TranslationFunctionParametersInfo parameters) {
            this.recordType = recordType;
            this.parameters = parameters;
        }
        public override BasicCSharpTree Invoke(ParentageStackAdjustmentMade parentagePushStatus) {
            return ListToTree(
                        FSharpList<BasicCSharpTree>.Cons(NewStatement
                            ($"{"translation"} = {"newObj"}.GetTranslation({TranslationFunctionArgument(parameters)});"
                            ),
                            FSharpList<BasicCSharpTree>.Cons(CodeForActivitiesAfterObjectEnd("translation", recordType, parentagePushStatus),
                                FSharpList<BasicCSharpTree>.Empty)));
        }
    }

    [Serializable]
    internal sealed class ExactObjectEndBuilder : FSharpFunc<ParentageStackAdjustmentMade, BasicCSharpTree> {
        public YYTypeModule.YYType recordType;
        internal ExactObjectEndBuilder(YYTypeModule.YYType recordType) {
            this.recordType = recordType;
        }
        public override BasicCSharpTree Invoke(ParentageStackAdjustmentMade parentagePushStatus) {
            return CodeForActivitiesAfterObjectEnd("newObj", recordType, parentagePushStatus);
        }
    }

    [Serializable]
    internal sealed class TagDispatchCaseBuilder : FSharpFunc<TypeTag.TypeTagInformation, Tuple<string, BasicCSharpTree>> {
        public TypeTag.TagRepresentation tagRepresentation;
        internal TagDispatchCaseBuilder(TypeTag.TagRepresentation tagRepresentation) {
            this.tagRepresentation = tagRepresentation;
        }
        public override Tuple<string, BasicCSharpTree> Invoke(TypeTag.TypeTagInformation dispatchTargetDetails) {
            var tagValue = dispatchTargetDetails.tagPropertyValue;
            var caseType = dispatchTargetDetails.tagHostClass;
            return new Tuple<string, BasicCSharpTree>(
                $"header.IsTag({TypeTagHarvesting.TagRepresentationToCSharpStringExpression(tagRepresentation, tagValue)})",
                ListToTree(FSharpList<BasicCSharpTree>.Cons(NewStatement($"{"Read"}{"Exact"}(rdr, header, out {YYTypeModule.TypeToCSharpSyntax(caseType)} {"caseObject"});"),
                    FSharpList<BasicCSharpTree>.Cons(NewStatement($"{"result"} = {"caseObject"};"),
                        FSharpList<BasicCSharpTree>.Empty))));
        }
    }

    [Serializable]
    internal sealed class FileEntryPointWriter : FSharpFunc<YYTypeModule.YYType, Unit> {
        public FSharpFunc<string, Unit> output;
        public Harvest harvest;
        internal FileEntryPointWriter(FSharpFunc<string, Unit> output, Harvest harvest) {
            this.output = output;
            this.harvest = harvest;
        }
        public override Unit Invoke(YYTypeModule.YYType yyType) {
            WriteCSharpTreeToTextTo(output, CSharpTreeWrittenStyle.TreeIncludingComments, "        ", "    ", SectionTitled("External entry point", FileParsingFunctionFor(harvest, yyType)));
            return null;
        }
    }

    [Serializable]
    internal sealed class ListParserWriter : FSharpFunc<YYTypeModule.YYType, Unit> {
        public FSharpFunc<string, Unit> output;
        public Harvest harvest;
        internal ListParserWriter(FSharpFunc<string, Unit> output, Harvest harvest) {
            this.output = output;
            this.harvest = harvest;
        }
        public override Unit Invoke(YYTypeModule.YYType yyType) {
            WriteCSharpTreeToTextTo(output, CSharpTreeWrittenStyle.TreeIncludingComments, "        ", "    ", SectionTitled("System Generic Lists", ListParserFunctionForType(harvest, yyType)));
            return null;
        }
    }

    [Serializable]
    internal sealed class DictionaryParserWriter : FSharpFunc<YYTypeModule.YYType, Unit> {
        public FSharpFunc<string, Unit> output;
        public Harvest harvest;
        internal DictionaryParserWriter(FSharpFunc<string, Unit> output, Harvest harvest) {
            this.output = output;
            this.harvest = harvest;
        }
        public override Unit Invoke(YYTypeModule.YYType yyType) {
            WriteCSharpTreeToTextTo(output, CSharpTreeWrittenStyle.TreeIncludingComments, "        ", "    ", SectionTitled("System Generic Dictionaries", DictionaryParserFunctionForType(harvest, yyType)));
            return null;
        }
    }

    [Serializable]
    internal sealed class ArrayParserWriter : FSharpFunc<YYTypeModule.YYType, Unit> {
        public FSharpFunc<string, Unit> output;
        public Harvest harvest;
        internal ArrayParserWriter(FSharpFunc<string, Unit> output, Harvest harvest) {
            this.output = output;
            this.harvest = harvest;
        }
        public override Unit Invoke(YYTypeModule.YYType yyType) {
            WriteCSharpTreeToTextTo(output, CSharpTreeWrittenStyle.TreeIncludingComments, "        ", "    ", SectionTitled("Arrays", ArrayParserFunctionForType(harvest, yyType)));
            return null;
        }
    }

    [Serializable]
    internal sealed class ExactParserWriter : FSharpFunc<YYTypeModule.YYType, Unit> {
        public FSharpFunc<string, Unit> output;
        public Harvest harvest;
        internal ExactParserWriter(FSharpFunc<string, Unit> output, Harvest harvest) {
            this.output = output;
            this.harvest = harvest;
        }
        public override Unit Invoke(YYTypeModule.YYType yyType) {
            WriteCSharpTreeToTextTo(output, CSharpTreeWrittenStyle.TreeIncludingComments, "        ", "    ", SectionTitled("Parser for exact type", RecordParsingFunctionForExactType(harvest, yyType)));
            return null;
        }
    }

    [Serializable]
    internal sealed class PolymorphicParserWriter : FSharpFunc<DynamicDispatchDetails, Unit> {
        public FSharpFunc<string, Unit> output;
        internal PolymorphicParserWriter(FSharpFunc<string, Unit> output) {
            this.output = output;
        }
        public override Unit Invoke(DynamicDispatchDetails yyType) {
            WriteCSharpTreeToTextTo(output, CSharpTreeWrittenStyle.TreeIncludingComments, "        ", "    ", SectionTitled("Polymorphic Dispatch Parser", PolymorphicDispatcherFunctionForBaseType(yyType)));
            return null;
        }
    }

    [Serializable]
    internal sealed class StubEntryPointWriter : FSharpFunc<YYTypeModule.YYType, Unit> {
        public FSharpFunc<string, Unit> output;
        internal StubEntryPointWriter(FSharpFunc<string, Unit> output) {
            this.output = output;
        }
        public override Unit Invoke(YYTypeModule.YYType yyType) {
            WriteCSharpTreeToTextTo(output, CSharpTreeWrittenStyle.TreeIncludingComments, "        ", "    ", SectionTitled("External entry points -- with stub implementation", StubFunctionFor(yyType)));
            return null;
        }
    }
}
