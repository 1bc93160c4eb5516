using System;
using System.IO;
using System.Net;
using System.Net.Http;

namespace SolbeTec.Plugins.MiscPlugins.Build
{
	//
	// These structures are defined by WinTrust.dll (part of Windows OS) and has MSDN documentation to match.
	//
	enum WinTrustDataUIChoice : uint
	{
		All = 1,
		None = 2,
		NoBad = 3,
		NoGood = 4
	}

	enum WinTrustDataRevocationChecks : uint
	{
		None = 0x00000000,
		WholeChain = 0x00000001
	}

	enum WinTrustDataStateAction : uint
	{
		Ignore = 0x00000000,
		Verify = 0x00000001,
		Close = 0x00000002,
		AutoCache = 0x00000003,
		AutoCacheFlush = 0x00000004
	}

	enum WinTrustDataUIContext : uint
	{
		Execute = 0,
		Install = 1
	}

	/// <summary>
	/// Values are uint because these result codes exceed the int range.
	/// </summary>
	enum WinVerifyTrustResult : uint
	{
		Success = 0,
		ProviderUnknown = 0x800b0001,           // Unknown trust provider.
		ActionUnknown = 0x800b0002,             // Trust verification action specified is not supported by the specified trust provider.
		SubjectFormUnknown = 0x800b0003,        // The form specified for the subject is not one supported or known by the specified trust provider.
		SubjectNotTrusted = 0x800b0004,         // The subject failed the specified verification action.
		FileNotSigned = 0x800B0100,             // TRUST_E_NOSIGNATURE - File was not signed.
		SubjectExplicitlyDistrusted = 0x800B0111, // Signer's certificate is in the Untrusted Publishers store.
		SignatureOrFileCorrupt = 0x80096010,    // TRUST_E_BAD_DIGEST - Hash of file is not correct - typically indicates corruption.
		SubjectCertExpired = 0x800B0101,        // CERT_E_EXPIRED - Signer's certificate was expired.
		SubjectCertificateRevoked = 0x800B010C  // CERT_E_REVOKED - Subjects certificate was revoked.
	}

	enum WinTrustDataChoice : uint
	{
		File = 1,
		Catalog = 2,
		Blob = 3,
		Signer = 4,
		Certificate = 5
	}

	/// <summary>
	/// Progress of a device connection check. Success_NoDevices means the connection worked but
	/// found no devices.
	/// </summary>
	internal enum eConnectionStatus
	{
		Checking,
		Success,
		Success_NoDevices,
		Failed,
		Idle
	}

	/// <summary>
	/// Reports whether the upload content stream was read fully or stopped partway.
	/// </summary>
	public enum ContentStreamReadingStatus
	{
		Ok,
		Interrupted
	}

	/// <summary>
	/// Stopping and ForceStop are states alongside real build types, so one value tracks both the
	/// action and its shutdown.
	/// </summary>
	enum eBuildType
	{
		Nothing,
		Run,
		PrePackage,
		Package,
		Clean,
		Stopping,
		ForceStop
	}


	public interface IBrowseFileStrategy
	{
		void Browse(string buildPath);
	}

	/// <summary>
	/// The callback fires when reading the content is interrupted, which lets the uploader report
	/// Interrupted.
	/// </summary>
	public interface IContentFactory
	{
		HttpContent CreateContent(MemoryStream ms, byte[] contentBytes, Action onContentReadingInterrupted);
	}

	/// <summary>
	/// Returns true when this strategy handled the response status and body.
	/// </summary>
	public interface IRequestHandlerStrategy
	{
		bool TryHandle(HttpStatusCode statusCode, string content);
	}

	interface IUploadGameStrategy
	{
		ContentStreamReadingStatus ContentStreamReadingStatus { get; }
		IContentFactory ContentFactory { get; set; }
		bool Upload(Preferences.TormeViaPackageChoice _packageType);
	}
}
