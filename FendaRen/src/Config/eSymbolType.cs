/*
 * Symbol kinds: eMaxTypes is 17, and ROOM and OBJECT sit past it at 18 and 19.
 */
using FendaRen.CodeFolding;
using FendaRen.Preferences;
using FendaRen.Config;
using SolbeTec.Core;
using FendaRen.Text;

namespace FendaRen.Config
{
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

    ROOM = eMaxTypes + 1,
    OBJECT = eMaxTypes + 2,
  }
}
