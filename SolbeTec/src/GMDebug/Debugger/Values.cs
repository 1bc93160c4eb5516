/*
 * Declares RValue, whose constants pack a JSON kind into the top four bits and a reference type
 * into a category bit OR-ed with a small index. RValue also has fields for a value's kind, number,
 * string, array id, tag and object kind. SLogin_Response holds two fixed signature constants and
 * the fields of a login reply header: two signatures and a size.
 */
using Newtonsoft.Json.Linq;
using System.Buffers.Binary;
using System.Drawing;
using SolbeTec.GMDebug.Debugger.Types;

using _Path = System.IO.Path;

namespace SolbeTec.GMDebug.Debugger;

internal struct RValue
{
    public const uint JSON_KIND_MAP = 0x80000000;
    public const uint JSON_KIND_LIST = 0x40000000;
    /// <summary>
    /// The mask spans all four top bits, so it covers both the map and list flags; the category
    /// bits below sit in 0x0F000000 and never overlap it.
    /// </summary>
    public const uint JSON_KIND_MASK = 0xF0000000;

    public const uint REFCAT_RESOURCE = 0x01000000;
    public const uint REFCAT_DATA_STRUCTURE = 0x02000000;
    public const uint REFCAT_INSTANCE = 0x04000000;
    public const uint REFCAT_GENERAL = 0x08000000;

    /// <summary>
    /// Instance ids use separate low bits, while general ids count upward from 1; for example,
    /// REFID_DS_MAP is 0x02000000 | 0x0002, which is 0x02000002.
    /// </summary>
    public const uint REFID_INSTANCE = REFCAT_INSTANCE | 0x0001;
    public const uint REFID_DBG = REFCAT_INSTANCE | 0x0002;
    public const uint REFID_PART_SYSTEM = REFCAT_INSTANCE | 0x0004; // cannot change
    public const uint REFID_PART_EMITTER = REFCAT_INSTANCE | 0x0008; // cannot change
    public const uint REFID_PART_TYPE = REFCAT_INSTANCE | 0x0010; // cannot change

    public const uint REFID_DS_LIST = REFCAT_DATA_STRUCTURE | 0x0001;
    public const uint REFID_DS_MAP = REFCAT_DATA_STRUCTURE | 0x0002;
    public const uint REFID_DS_GRID = REFCAT_DATA_STRUCTURE | 0x0004;
    public const uint REFID_DS_QUEUE = REFCAT_DATA_STRUCTURE | 0x0008;
    public const uint REFID_DS_STACK = REFCAT_DATA_STRUCTURE | 0x0010;
    public const uint REFID_DS_PRIORITY = REFCAT_DATA_STRUCTURE | 0x0020;

    public const uint REFID_BUFFER = REFCAT_GENERAL | 0x0001;
    public const uint REFID_VERTEX_BUFFER = REFCAT_GENERAL | 0x0002; // cannot be changed
    public const uint REFID_VERTEX_FORMAT = REFCAT_GENERAL | 0x0003; // cannot be changed
    public const uint REFID_SURFACE = REFCAT_GENERAL | 0x0004;
    public const uint REFID_TIME_SOURCE = REFCAT_GENERAL | 0x0005;
    public const uint REFID_LAYER = REFCAT_GENERAL | 0x0006;
    public const uint REFID_FLEXPANEL = REFCAT_GENERAL | 0x0007;

    /// <summary>
    /// Resource low parts equal the matching eAssetType values, from Object at 0 up to Tilemap at
    /// 0x0C and Tileset at 0x0D, so REFID_OBJECT is the bare category bit.
    /// </summary>
    public const uint REFID_OBJECT = REFCAT_RESOURCE | 0x0000;
    public const uint REFID_SPRITE = REFCAT_RESOURCE | 0x0001;
    public const uint REFID_SOUND = REFCAT_RESOURCE | 0x0002;
    public const uint REFID_ROOM = REFCAT_RESOURCE | 0x0003;
    public const uint REFID_PATH = REFCAT_RESOURCE | 0x0004;
    public const uint REFID_SCRIPT = REFCAT_RESOURCE | 0x0005;
    public const uint REFID_FONT = REFCAT_RESOURCE | 0x0006;
    public const uint REFID_TIMELINE = REFCAT_RESOURCE | 0x0007;
    public const uint REFID_TILESET = REFCAT_RESOURCE | 0x000D;
    public const uint REFID_SHADER = REFCAT_RESOURCE | 0x0008;
    public const uint REFID_SEQUENCE = REFCAT_RESOURCE | 0x0009;
    public const uint REFID_ANIMCURVE = REFCAT_RESOURCE | 0x000A;
    public const uint REFID_PARTICLESYSTEM = REFCAT_RESOURCE | 0x000B;
    public const uint REFID_TILEMAP = REFCAT_RESOURCE | 0x000C;

    public uint kind;
    public double val;
    public string str;
    public ulong arrayID;
    public uint Tag;
    public int objKind;

    enum eAssetType : int
    {
      eAT_None = -1,
      eAT_Object,
      eAT_Sprite,
      eAT_Sound,
      eAT_Room,
      eAT_Path,
      eAT_Script,
      eAT_Font,
      eAT_Timeline,
      eAT_Shader,
      eAT_Sequence,
      eAT_AnimCurve,
      eAT_ParticleSystem,
      eAT_Tilemap,
      eAT_Tileset,
      /// <summary>
      /// The explicit 14 continues directly after Tileset's 13.
      /// </summary>
      eAT_Instance = 14,
    };

}

internal struct SLogin_Response
{
	public const uint NETWORK_RESPONSE_SIG1 = 0xDEAFBEAD;
	public const uint NETWORK_RESPONSE_SIG2 = 0xF00DBEEB;

	public uint SIG1;
	public uint SIG2;
	public int Size;
}
