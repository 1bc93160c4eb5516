/*
 * Enumerations whose uint values match fields of the Windows WinVerifyTrust data structure: UI
 * choice, revocation checking, object kind, state action and UI context.
 */
using System.IO;
using System.Management;
using System.IO.Compression;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Utils;

internal enum WinTrustDataUIChoice : uint
{
    All = 1,
    None = 2,
    NoBad = 3,
    NoGood = 4
}

internal enum WinTrustDataRevocationChecks : uint
{
    None = 0x00000000,
    WholeChain = 0x00000001
}

internal enum WinTrustDataChoice : uint
{
    File = 1,
    Catalog = 2,
    Blob = 3,
    Signer = 4,
    Certificate = 5
}

/// <summary>
/// With WinVerifyTrust, state opened by a Verify call must later be released by a Close call.
/// </summary>
internal enum WinTrustDataStateAction : uint
{
    Ignore = 0x00000000,
    Verify = 0x00000001,
    Close = 0x00000002,
    AutoCache = 0x00000003,
    AutoCacheFlush = 0x00000004
}

internal enum WinTrustDataUIContext : uint
{
    Execute = 0,
    Install = 1
}
