/*
 * Turns a marketplace manifest into JSON and encrypts it with AES under a key derived from a fixed
 * passphrase and the user manager's token salt, and reverses that to load it. Encrypt and Decrypt
 * convert between the manifest's Extensions dictionary and the ExtensionsList that carries the
 * extensions through serialization, and leave ExtensionsList null afterwards. Both use one
 * ciphertext layout, written by EncryptStringAES and parsed by DecryptStringAES through
 * ReadByteArray. GetModulesHash uses the same encryption to produce a compact encrypted summary of
 * the licensed platform modules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Serialization.Json;

namespace SolbeTec.User
{
	static class MarketplaceEncryption
	{
		/// <summary>
		/// Combined with the token salt to derive the key, so changing it makes every previously
		/// stored ciphertext undecryptable.
		/// </summary>
		const string PassPhrase = "PASSPHRASE_PLACEHOLDER";
		static uint[] kRandom = { 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u, 0u };

		internal static string Encrypt(MarketplaceManifestData _manifest)
		{
			string jsonString = string.Empty;
			// The dictionary is flattened into this list only for serialization and cleared again
			// below.
			_manifest.ExtensionsList = _manifest.Extensions.Values.ToList();
			using (MemoryStream ms = new MemoryStream())
			{
				DataContractJsonSerializer serializer = new DataContractJsonSerializer(_manifest.GetType());
				serializer.WriteObject(ms, _manifest);
				jsonString = Encoding.UTF8.GetString(ms.ToArray());
			}
			_manifest.ExtensionsList = null;

			// Decrypt must use the same salt, and Rfc2898DeriveBytes throws on salts shorter than
			// 8 bytes.
			byte[] salt = Encoding.ASCII.GetBytes(IDE.UserManager.TokenSalt());
			return EncryptStringAES(jsonString, PassPhrase, salt);
		}

		internal static MarketplaceManifestData Decrypt(string _cipherText)
		{
			MarketplaceManifestData manifest = null;
			byte[] salt = Encoding.ASCII.GetBytes(IDE.UserManager.TokenSalt());
			string plainText = DecryptStringAES(_cipherText, PassPhrase, salt);
			using (MemoryStream ms = new MemoryStream())
			{
				StreamWriter writer = new StreamWriter(ms);
#pragma warning disable CA1062
				writer.Write(plainText);
#pragma warning restore CA1062
				writer.Flush();
				ms.Seek(0, SeekOrigin.Begin);

				DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(MarketplaceManifestData));
				manifest = serializer.ReadObject(ms) as MarketplaceManifestData;

				if (manifest != null)
				{
					// Rebuilt keyed by PackageName, so if two entries share a name the later one
					// wins.
					manifest.Extensions = new Dictionary<string, MarketplaceExtension>();
					foreach (MarketplaceExtension e in manifest.ExtensionsList)
					{
						manifest.Extensions[e.PackageName] = e;
					}
					manifest.ExtensionsList = null;
				}
			}
			return manifest;
		}

		static string EncryptStringAES(string _plainText, string _sharedSecret, byte[] _salt)
		{
			// Empty input throws ArgumentNullException just as null does.
			if (string.IsNullOrEmpty(_plainText))
				throw new ArgumentNullException("_plainText");
			if (string.IsNullOrEmpty(_sharedSecret))
				throw new ArgumentNullException("_sharedSecret");

			string outStr = null;
			RijndaelManaged aesAlg = null;

			try
			{
				// The key is derived with PBKDF2 from the secret and salt. At RijndaelManaged's
				// default 256-bit key size this takes 32 bytes, while the IV is generated randomly
				// for each call.
				Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(_sharedSecret, _salt);

				aesAlg = new RijndaelManaged();
				aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);

				ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

				using (MemoryStream msEncrypt = new MemoryStream())
				{
					// The output layout is a 4-byte IV length, then the IV, then the ciphertext,
					// all Base64-encoded. For a 16-byte IV the header is 20 bytes.
					msEncrypt.Write(BitConverter.GetBytes(aesAlg.IV.Length), 0, sizeof(int));
					msEncrypt.Write(aesAlg.IV, 0, aesAlg.IV.Length);
					using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
					{
						using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
						{
							swEncrypt.Write(_plainText);
						}
					}
					// This is read after the CryptoStream has been disposed, so the final padded
					// block has already been flushed into msEncrypt.
					outStr = System.Convert.ToBase64String(msEncrypt.ToArray());
				}
			}
			finally
			{
				// Clear releases the key material even when encryption throws.
				if (aesAlg != null)
					aesAlg.Clear();
			}
			return outStr;
		}

		static string DecryptStringAES(string _cipherText, string _sharedSecret, byte[] _salt)
		{
			if (string.IsNullOrEmpty(_cipherText))
				throw new ArgumentNullException("_cipherText");
			if (string.IsNullOrEmpty(_sharedSecret))
				throw new ArgumentNullException("_sharedSecret");

			RijndaelManaged aesAlg = null;
			string plaintext = null;

			try
			{
				Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(_sharedSecret, _salt);

				using (MemoryStream msDecrypt = new MemoryStream(System.Convert.FromBase64String(_cipherText)))
				{
					aesAlg = new RijndaelManaged();
					aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
					// Reads the length prefix and the IV, which leaves the stream positioned at
					// the ciphertext for the CryptoStream.
					aesAlg.IV = ReadByteArray(msDecrypt);

					ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

					using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
					{
						using (StreamReader srDecrypt = new StreamReader(csDecrypt))
						{
							plaintext = srDecrypt.ReadToEnd();
						}
					}
				}
			}
			finally
			{
				if (aesAlg != null)
					aesAlg.Clear();
			}
			return plaintext;
		}

		private static byte[] ReadByteArray(Stream s)
		{
			byte[] rawLength = new byte[sizeof(int)];
			if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
			{
				throw new SystemException("Stream did not contain properly formatted byte array");
			}

			int length = BitConverter.ToInt32(rawLength, 0);
			// Rejects negative lengths and, on seekable streams, lengths larger than the bytes
			// left, for example a prefix of 100 when only 40 bytes remain.
			if (length < 0 || (s.CanSeek && length > s.Length - s.Position))
			{
				throw new SystemException("Stream did not contain properly formatted byte array");
			}

			byte[] buffer = new byte[length];
			if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
			{
				throw new SystemException("Did not read byte array properly");
			}

			return buffer;
		}

		internal static string GetModulesHash(out string _modlist)
		{
			string hash = string.Empty;
			_modlist = string.Empty;
			try
			{
				// A name's position in this list picks its letter, so the name at index i becomes
				// 'A' + i.
				List<string> platforms = new List<string>()	{ "android", "HTML5", "JavaScript", "Linux", "Mac", "ios", "tvos", "ps4", "ps5", "xboxone", "xboxseriesxs", "wasm", "tormevia",
															"Tizen", "WinPhone8", "Windows", "Windows8", "Windows8RT", "windowsuap", "debug.internal", "beta.free" };
			
				StringBuilder sb = new StringBuilder();
				int index = -1;
				List<string> platformsAccTo = IDE.UserManager.GetUser().License.GetPlatformModules();

				_modlist = string.Join(",", platformsAccTo);
				for (int i = 0; i < platformsAccTo.Count; i++)
				{
					if (i != 0)
						sb.Append(";");

					string pName = platformsAccTo[i];
					// For example, ["ios.build_module", "Windows"] yields "#F;P". The suffix is
					// stripped and marked with '#', ios is at index 5 and Windows is at index 15.
					// Names not in the list are appended as they are.
					if ((index = pName.IndexOf(".build_module")) != -1)
					{
						pName = pName.Substring(0, index);
						sb.Append("#");
					}
					
					if ((index = platforms.IndexOf(pName)) != -1)
						sb.Append((char)('A' + index));
					else
						sb.Append(pName);
				}

				// The 12 uints become a 48-byte salt.
				byte[] buf = new byte[kRandom.Length * 4];
				Buffer.BlockCopy(kRandom, 0, buf, 0, buf.Length);
				hash = EncryptStringAES(sb.ToString(), "MODULES_SECRET_PLACEHOLDER", buf);
			}
			catch (Exception) { }
			
			// This is empty if anything above threw, because exceptions are swallowed, but
			// _modlist may still hold the joined list.
			return hash;
		}
	}
}
