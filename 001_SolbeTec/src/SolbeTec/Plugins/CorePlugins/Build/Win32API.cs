using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

// This is from this sample:
// https://msdn.microsoft.com/en-us/library/windows/desktop/aa382384(v=vs.85).aspx
// It is adapted somewhat from the original
namespace SolbeTec.Plugins.CorePlugins.Build;

// Constants for selecting the operation to be performed
internal enum WinTrustDataUIChoice : uint
{
	/// <summary>
	/// Underlying values are uint and explicit, so they can be passed as the native values; do not
	/// renumber.
	/// </summary>
	All = 1,
	None = 2,
	NoBad = 3,
	NoGood = 4
}

// Constants for checking for revocation
internal enum WinTrustDataRevocationChecks : uint
{
	/// <summary>
	/// Zero means no revocation check; WholeChain checks every certificate in the chain.
	/// </summary>
	None = 0,
	WholeChain = 1,
}

// Constants for selecting which items to verify on a .cat file
internal enum WinTrustDataStateAction : uint
{
	/// <summary>
	/// Verify and Close are expected to come in pairs, with Close releasing state kept by a Verify
	/// call.
	/// </summary>
	Ignore = 0,
	Verify = 1,
	Close = 2,
	AutoCache = 3,
	AutoCacheFlush = 4,
}

// constants for checking the signing on a .cat file
internal enum WinTrustDataUIContext: uint
{
	Execute = 0,
	Install = 1,
}

// Constants for choosing whether to lookup a .cat file or work in offline mode
internal enum WinTrustDataChoice : uint
{
	/// <summary>
	/// Values start at 1 because zero is not a valid choice here.
	/// </summary>
	File = 1,
	Catalog = 2,
	Blob = 3,
	Signer = 4,
	Certificate = 5,
}
