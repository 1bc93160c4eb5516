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
	}
}
