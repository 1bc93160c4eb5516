/*
 * Lists network error codes, with None as 0 and each failure kind numbered from 1 to 10.
 */
namespace SolbeTec.GMDebug.Networking;

internal enum eNetworkError
{
	None = 0,
	NULL_Argument = 1,
	Socket_Error = 2,
	General_Exception = 3,
	LoginError = 4,
	InvalidGameStructure = 5,
	VersionError = 6,
	RunnerScriptsError = 7,
	InvalidNetworkMsg = 8,
	World_Corrupt = 9,
	Mem_Corrupt = 10,
}
