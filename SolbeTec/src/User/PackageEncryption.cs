/*
 * Turns a marketplace manifest into an AES-encrypted Base64 string and back, and builds an
 * encrypted digest of the user's licensed targets. Encrypt serializes the manifest to JSON and
 * derives a key from a fixed passphrase salted with the current user id. Decrypt reverses those
 * steps and rebuilds the extension dictionary from the serialized list. GetModulesHash packs the
 * license targets into a compact string and encrypts it under a second secret and an in-class
 * salt. Both cipher directions derive the key the same way, so a manifest blob opens only under
 * the user id it was made with.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

using static SolbeTec.IDE;

namespace SolbeTec.User
{
	/// <summary>
	/// Shape of an error reply from the server: a status text, a numeric code and a message.
	/// </summary>
	internal class ServerErrorResponse
	{
		public string status { get; set; }
		public int code { get; set; }
		public string message { get; set; }
	}

	static class PackageEncryption
	{
		public const string kRandom1 = "<MODULES_HASH_SECRET>";
		private const string PassPhrase = "<PACKAGE_PASSPHRASE>";

		internal static string Encrypt(MarketplaceManifestData _manifest)
		{
			string result = string.Empty;

			// The JSON carries the extensions as this flat list, so the dictionary is copied into
			// it before writing and the list is cleared afterwards.
			_manifest.ExtensionsList = _manifest.Extensions.Values.ToList();

			using (MemoryStream output = new MemoryStream())
			{
				new DataContractJsonSerializer(_manifest.GetType()).WriteObject(output, _manifest);
				result = Encoding.UTF8.GetString(output.ToArray());
			}

			_manifest.ExtensionsList = null;

			// Rfc2898DeriveBytes rejects salts shorter than eight bytes, so the user id must be at
			// least eight ASCII characters.
			byte[] salt = Encoding.ASCII.GetBytes(UserManager.GetUserId());

			return EncryptStringAES(result, PassPhrase, salt);
		}

		internal static MarketplaceManifestData Decrypt(string _cipherText)
		{
			MarketplaceManifestData manifest = null;

			byte[] salt = Encoding.ASCII.GetBytes(UserManager.GetUserId());
			string packageStr = DecryptStringAES(_cipherText, PassPhrase, salt);

			using (var stream = new MemoryStream())
			{
				// The writer is flushed but not disposed, because disposing it would close the
				// stream before it is rewound and read.
				var writer = new StreamWriter(stream);
				writer.Write(packageStr);
				writer.Flush();
				stream.Seek(0, SeekOrigin.Begin);

				var serializer = new DataContractJsonSerializer(typeof(MarketplaceManifestData));
				manifest = serializer.ReadObject(stream) as MarketplaceManifestData;

				if (manifest != null)
				{
					// Entries are keyed by PackageName; when two extensions share a name, the
					// later one wins.
					manifest.Extensions = new Dictionary<string, MarketplaceExtension>();
					foreach (var ext in manifest.ExtensionsList)
						manifest.Extensions[ext.PackageName] = ext;

					manifest.ExtensionsList = null;
				}
			}

			return manifest;
		}

		private static string EncryptStringAES(string _plainText, string _sharedSecret, byte[] _salt)
		{
			if (string.IsNullOrEmpty(_plainText))
				throw new ArgumentNullException("_plainText");

			if (string.IsNullOrEmpty(_sharedSecret))
				throw new ArgumentNullException("_sharedSecret");

			string outStr = null;
			RijndaelManaged aesAlg = null;

			try
			{
				// generate the key from the shared secret and the salt
				var key = new Rfc2898DeriveBytes(_sharedSecret, _salt);

				// Create a RijndaelManaged object
				aesAlg = new RijndaelManaged();
				// The default key size is 256 bits, so 32 bytes are drawn. The IV stays the random
				// one the instance generated, which is 16 bytes for the default 128-bit block.
				aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);

				// Create an encryptor to perform the stream transform.
				var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

				// Create the streams used for encryption.
				using (var msEncrypt = new MemoryStream())
				{
					// prepend the IV
					msEncrypt.Write(BitConverter.GetBytes(aesAlg.IV.Length), 0, sizeof(int));
					// The blob is laid out as a 4-byte IV length in machine byte order, then the
					// IV, then the ciphertext. A 16-byte IV gives a 20-byte header.
					msEncrypt.Write(aesAlg.IV, 0, aesAlg.IV.Length);
					using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
					{
						using (var swEncrypt = new StreamWriter(csEncrypt))
						{
							//Write all data to the stream.
							swEncrypt.Write(_plainText);
						}
					}
					// ToArray runs only after the CryptoStream is disposed, so the final padded
					// block has been written.
					outStr = Convert.ToBase64String(msEncrypt.ToArray());
				}
			}
			finally
			{
				// Clear the RijndaelManaged object.
				if (aesAlg != null)
					aesAlg.Clear();
			}

			// Return the encrypted bytes as a base64 string.
			return outStr;
		}

		private static string DecryptStringAES(string _cipherText, string _sharedSecret, byte[] _salt)
		{
			if (string.IsNullOrEmpty(_cipherText))
				throw new ArgumentNullException("_cipherText");

			if (string.IsNullOrEmpty(_sharedSecret))
				throw new ArgumentNullException("_sharedSecret");

			// Declare the RijndaelManaged object
			// used to decrypt the data.
			RijndaelManaged aesAlg = null;

			// Declare the string used to hold
			// the decrypted text.
			string plaintext = null;

			try
			{
				// generate the key from the shared secret and the salt
				var key = new Rfc2898DeriveBytes(_sharedSecret, _salt);

				// Create the streams used for decryption.
				using (var msDecrypt = new MemoryStream(Convert.FromBase64String(_cipherText)))
				{
					// Create a RijndaelManaged object
					// with the specified key and IV.
					aesAlg = new RijndaelManaged();
					// This must match the encryption side exactly (same secret, salt and 32-byte
					// size). Otherwise the padding check throws or the text is unreadable.
					aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);

					// Create a decrytor to perform the stream transform.
					byte[] iv = ReadByteArray(msDecrypt);

					// The IV comes from the blob header, replacing the random one the new instance
					// created.
					aesAlg.IV = iv;
					var decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

					using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
					{
						using (var srDecrypt = new StreamReader(csDecrypt))
						{
							// Read the decrypted bytes from the decrypting stream
							// and place them in a string.
							plaintext = srDecrypt.ReadToEnd();
						}
					}
				}
			}
			finally
			{
				// Clear the RijndaelManaged object.
				if (aesAlg != null)
					aesAlg.Clear();
			}

			return plaintext;
		}

		private static byte[] ReadByteArray(Stream s)
		{
			byte[] rawLength = new byte[sizeof(int)];
			// The 4-byte length prefix must be complete, or the blob is treated as malformed.
			if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
			{
				throw new SystemException("Stream did not contain properly formatted byte array");
			}

			// A negative prefix makes this allocation throw OverflowException.
			byte[] buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
			if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
			{
				throw new SystemException("Did not read byte array properly");
			}

			return buffer;
		}

		private static readonly uint[] kRandom = new uint[]{ 0x00000000, 0x00000000, 0x00000000, 0x00000000,
					  								  0x00000000, 0x00000000, 0x00000000, 0x00000000,
					  								  0x00000000, 0x00000000, 0x00000000, 0x00000000};

		internal static string GetModulesHash(out string _modlist)
		{
			string res = string.Empty;

			_modlist = string.Empty;

			try
			{
				// A target's index in this list selects its code letter, so "android" at 0 becomes
				// 'A' and "ios" at 5 becomes 'F'.
				List<string> ids = new List<string>(new string[] { "android", "HTML5", "JavaScript", "Linux", "Mac"
														, "ios", "tvos", "ps4", "ps5"
														, "xboxone", "xboxseriesxs", "wasm"
														, "tormevia", "reddit", "Tizen"
														, "WinPhone8", "Windows", "Windows8", "Windows8RT"
														, "windowsuap", "debug.internal", "beta.free"});

				StringBuilder str = new StringBuilder();
				StringBuilder listStr = new StringBuilder();

				int idx = -1;
				List<string> modules = UserManager.GetUser().License.getTargets();

				listStr.Append("[ ");

				for (int i = 0; i < modules.Count; i++)
				{
					if (i != 0)
					{
						str.Append(";");
						listStr.Append(',');
					}

					string m = modules[i];

					listStr.AppendFormat("\"{0}\"", m);

					// A ".build_module" suffix is stripped and marked with '#'. For example,
					// targets android, ios.build_module and custom give "A;#F;custom".
					if ((idx = m.IndexOf(".build_module")) != -1)
					{
						m = m.Substring(0, idx);
						str.Append("#");
					}

					if ((idx = ids.IndexOf(m)) != -1)
						str.Append((char)('A' + idx));
					else
						str.Append(m);
				}

				listStr.Append(" ]");
				_modlist = listStr.ToString();

				// Twelve uints at four bytes each are copied, in memory order, into a 48-byte
				// salt.
				byte[] salt = new byte[kRandom.Length * 4];
				Buffer.BlockCopy(kRandom, 0, salt, 0, salt.Length);

				// With no targets the string is empty and EncryptStringAES throws. The catch then
				// returns an empty hash, while _modlist is already "[  ]".
				res = PackageEncryption.EncryptStringAES(str.ToString(), PackageEncryption.kRandom1, salt);
			}
			catch (Exception)
			{
			}

			return res;
		}

	}
}
