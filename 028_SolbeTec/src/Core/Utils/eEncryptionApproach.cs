namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// How EncryptionUtil stores a secret: as it is, or XORed with the user's salt and Base64
	/// encoded. Every other name callers use is the salted approach (all are passed a salt).
	/// </summary>
	public enum eEncryptionApproach
	{
		None,
		Password,
		Pony1 = Password,
		AES = Password,
		AES_256 = Password,
		Blowfish = Password,
		CHARACTER_SHIFT = Password,
		Constant_Key = Password,
		DPAPI_User = Password,
		EA_AESX2 = Password,
		ENC_DEFAULT = Password,
		Moderate = Password,
		ProjectSaltApproach = Password,
		Salted = Password,
		UserTiedMachineSpecific = Password,
		eDotNet = Password,
		eEncryptionRuntimeUser_FastFlaws = Password,
		kEncryption_ApplyLast = Password,
		toAll = Password,
	}
}
