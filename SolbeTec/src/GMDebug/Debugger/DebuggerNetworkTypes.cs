/*
 * Defines plain data structs for a login header and a command packet, each with constant signature
 * values next to matching fields. It also defines the int-based enums naming packet commands,
 * object kinds, profiler tags, request flags and scope distances.
 */
namespace SolbeTec.GMDebug.Debugger;

internal struct SNetworkLogin
{
	public const uint NETWORK_SIG1 = 0xCAFEBABEu;
	public const uint NETWORK_SIG2 = 0xDEADB00Bu;

	public uint SIG1;
	public uint SIG2;
	public int Size;
	public int GameID;
}

/// <summary>
/// Every field is a 32-bit type, including Command, whose enum has int underneath. The struct
/// therefore holds eleven four-byte fields.
/// </summary>
internal struct SNetwork_Packet
{
	public const uint NETWORK_PACKET_SIG = 0xBE11C0DEu;

	public uint SIG;
	public int Size;
	public int PacketSize;
	internal eNetworkCommand Command;
	public uint Arg1;
	public uint Arg2;
	public uint Arg3;
	public uint Arg4;
	public uint Arg5;
	public uint Arg6;
	public uint Arg7;
}

internal enum eNetworkCommand
{
	eNone = 0,
	ePing = 1,
	eGetGameData = 2,
	eStopTarget = 3,
	eStartTarget = 4,
	eSingleStep = 5,
	eSingleStepLine = 6,
	eGetInstanceData = 7,
	eGetJSInstanceData = 8,
	eStartBreakpoint = 9,
	eGetWatches = 10,
	eGetUpdate = 11,
	eGetArrays = 12,
	eGetStructures = 13,
	eRestartTarget = 14,
	eGetSelectedInstance = 15,
	eGetBuffers = 16,
	ePokeStructure = 17,
	eGetTextures = 18,
	eBatchCommand = 19,
	eQuitDebugger = 20,
	eGetYYDebug = 21,
	eGetFlexPanelInstanceData = 22,
	/// <summary>
	/// Equals the number of commands above it, because eNone through eGetFlexPanelInstanceData take
	/// the values 0 to 22. It can therefore size a table indexed by command.
	/// </summary>
	eCommandCount = 23,
	eNetworkCommandSizer = int.MaxValue,
}

public enum eObjKind
{
	OBJECT_KIND_YYOBJECTBASE = 0,
	OBJECT_KIND_CINSTANCE = 1,
	OBJECT_KIND_ACCESSOR = 2,
	OBJECT_KIND_SCRIPTREF = 3,
}

internal enum eProfileTag
{
	ePRF_HandleCollision = 0,
	ePRF_Collision_Instance = 1,
	ePRF_Compute_BoundingBox = 2,
	ePRF_PreciseCollision = 3,
	ePRF_HandleStep = 4,
	ePRF_HandleInstanceMovement = 5,
	ePRF_PhysicsWorldUpdate = 6,
	ePRF_UpdateActiveLists = 7,
	ePRF_HandleAlarm = 8,
	ePRF_HandleMouse = 9,
	ePRF_HandleOther = 10,
	ePRF_ParticleSystem_UpdateAll = 11,
	ePRF_DrawRoom = 12,
	ePRF_DrawTheRoom = 13,
	ePRF_GraphicsFlush = 14,
	ePRF_SpriteDraw = 15,
	ePRF_SpriteDrawSimple = 16,
	ePRF_SoundTick = 17,
	ePRF_ProcessMessages = 18,
	ePRF_Mainloop_Process = 19,
	ePRF_RoomSpeedSync = 20,
	ePRF_DoAStep = 21,
	ePRF_RoundTrip = 22,
	ePRF_ProfileCode = 23,
	ePRF_TickDebugger = 24,
	ePRF_Start_Frame = 25,
	ePRF_End_Frame = 26,
	ePRF_TagCount = 27,
}

/// <summary>
/// Each value except All is a single bit, so requests combine with OR. All is 0 and sets no bit.
/// Without [Flags], ToString prints a combination such as eInstanceIds | eRenderStates as "3".
/// </summary>
internal enum eRequestFlags
{
	All = 0,
	eInstanceIds = 1,
	eRenderStates = 2,
	eSurfaceIds = 4,
	eGlobals = 8,
	eLocals = 16,
	eSelfInstance = 32,
	eCallStack = 64,
}

/// <summary>
/// Values rise from Local to Global, so comparing them orders scopes. Unknown is -1 and sorts below
/// Local.
/// </summary>
public enum eScopeDistance
{
	Unknown = -1,
	Local = 0,
	Instance = 1,
	Global = 2,
}
