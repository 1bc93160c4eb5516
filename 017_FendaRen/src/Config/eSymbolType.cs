using FendaRen.CodeFolding;
using FendaRen.Preferences;
using FendaRen.Config;
using SolbeTec.Core;
using FendaRen.Text;

namespace FendaRen.Config
{
  /// <summary>
  /// eMaxTypes stays last so it equals the number of symbol types.
  /// </summary>
  public enum eSymbolType
  {
    eNone = 0,
    eEnumEntry,
    eGlobal,
    eLocal,
    eStatic,
    eVariable,
    eBuiltInVariable,
    eMacro,
    eEnum,
    eKeyword,
    eConstant,
    eFunction,
    eScript,
    eResource,
    eObsolete,
    eRegionKeyword,
    eStructMember,
    eMaxTypes,

    // The names the IDE's code definition (GMLDef) and text editor panel use for the types above.
    Nothing = eNone,
    NotSpecified = eNone,
    Max = eMaxTypes,
    ScriptName = eScript,
    Symbol_Keyword = eKeyword,
    Constant_Internal = eConstant,
    Constant_Script = eEnumEntry,
    Enum_Script = eEnum,
    Definition_Script = eMacro,
    Function_Internal = eFunction,
    Function_Old = eObsolete,
    Variable_Global = eBuiltInVariable,
    Variable_Script = eGlobal,
    Variable_Instance = eVariable,
    Variable_Local = eLocal,
    Variable_Static = eStatic,
    Variable_External = eStructMember,
    AssetReference = eResource,
    FUNCTION_BUILTIN = eFunction,
    LIBRARY_FUNCTION = eObsolete,
    LIBRARY_ENUM = eBuiltInVariable,
    LIBRARY_CONSTANT = eConstant,
    RESOURCE_NAME = eMacro,
    RESOURCE_NAME_ENUM = eEnum,
    RESOURCE_CONSTANT = eEnumEntry,
    INSTANCE_VARIABLE = eVariable,
    // The older text editor panel's kinds: a resource name (script, room or object alike) comes as
    // eResource, so its ROOM and OBJECT are kinds of their own that the engine does not report.
    BUILTIN_FUNCTION = eFunction,
    USER_DEFINED_FUNCTION = eScript,
    NOT_DEFINED = eNone,
    USER_DEFINED_MACRO = eMacro,
    SCRIPT = eResource,
    INSTANCE = eVariable,
    ROOM = eMaxTypes + 1,
    OBJECT = eMaxTypes + 2,
  }
}
