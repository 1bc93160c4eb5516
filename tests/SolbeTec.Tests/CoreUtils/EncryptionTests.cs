/*
 * Checks EncryptionUtil round trips: salted password encryption decrypts only with the same salt,
 * a salted approach with no salt throws, and None returns the text unchanged.
 */
using System;
using SolbeTec.Core.Utils;
using Xunit;

namespace SolbeTec.Tests.CoreUtils
{
	public class EncryptionTests
	{
		[Fact]
		public void StoredPasswordDecryptsBackWithTheSameSalt()
		{
			string stored = EncryptionUtil.Encrypt("s3cret pässword", eEncryptionApproach.Password, "user-salt");

			Assert.NotEqual("s3cret pässword", stored);
			Assert.Equal("s3cret pässword", EncryptionUtil.Decrypt(stored, eEncryptionApproach.Password, "user-salt"));
			// A different salt must not give back the original text.
			Assert.NotEqual("s3cret pässword", EncryptionUtil.Decrypt(stored, eEncryptionApproach.Password, "other-salt"));
		}

		[Fact]
		public void SaltedApproachWithoutSaltIsRefused()
		{
			Assert.Throws<ArgumentException>(() => EncryptionUtil.Encrypt("x", eEncryptionApproach.Password));
			Assert.Equal("plain", EncryptionUtil.Decrypt("plain", eEncryptionApproach.None));
		}
	}
}
