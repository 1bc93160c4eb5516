using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SolbeTec.User.Packaging;

/// <summary>
/// The user's package-signing certificate: a self-signed certificate with its RSA private key,
/// kept as one PEM file whose private key is encrypted with the user's password.
/// </summary>
internal static class PackageSigning
{
	private const int KeySize = 2048;
	private const int ValidYears = 25;

	/// <summary>
	/// Makes a new certificate for the author and writes it, with the password-encrypted private
	/// key, to _file. False when it can't be made or written.
	/// </summary>
	internal static bool Generate_Certificate_PEM(string _file, string _author, string _password)
	{
		if (string.IsNullOrEmpty(_file) || string.IsNullOrEmpty(_password))
			return false;

		try
		{
			using RSA rsa = RSA.Create(KeySize);
			var name = new X500DistinguishedName("CN=" + (string.IsNullOrWhiteSpace(_author) ? "Unknown" : _author.Replace(",", " ").Replace("=", " ")));
			var request = new CertificateRequest(name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			DateTimeOffset now = DateTimeOffset.UtcNow;
			using X509Certificate2 certificate = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(ValidYears));

			var pem = new StringBuilder();
			pem.AppendLine(certificate.ExportCertificatePem());
			pem.AppendLine(rsa.ExportEncryptedPkcs8PrivateKeyPem(_password, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100000)));
			File.WriteAllText(_file, pem.ToString());
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>True when the PEM text holds an encrypted private key that the password opens.</summary>
	internal static bool CheckCertificatePassword(string _pemText, string _password)
	{
		if (string.IsNullOrEmpty(_pemText) || _password == null)
			return false;

		try
		{
			using RSA rsa = RSA.Create();
			rsa.ImportFromEncryptedPem(_pemText, _password);
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}
}
