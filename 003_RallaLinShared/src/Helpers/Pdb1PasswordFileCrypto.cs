/*
 * Encrypts files into, and decrypts them from, a password-protected PDB1 layout. EncryptFile
 * writes the header and streams the ciphertext. TryDecrypt parses the header from a byte array and
 * decrypts in memory; TryDecryptUtf8 adds text decoding and DecryptFile file output on top.
 * Both directions call DeriveKey with the salt stored in the file, so the password, salt size and
 * iteration count must match on both sides.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RallaLin.Shared.Helpers
{
	/// <summary>
	/// PDB1: <c>"PDB1"</c> + 16-byte PBKDF2 salt + 16-byte IV + AES-256-CBC/PKCS7 ciphertext; key from
	/// <c>PBKDF2(password, salt, <see cref="Pbkdf2Iterations"/>, SHA256)</c>.
	/// </summary>
	public static class Pdb1PasswordFileCrypto
	{
		/// <summary>
		/// Byte offsets follow from these sizes: magic at 0–3, salt at 4–19, IV at 20–35,
		/// ciphertext from 36 onward.
		/// </summary>
		private static readonly byte[] FileMagic = Encoding.ASCII.GetBytes("PDB1");
		private const int SaltSizeBytes = 16;
		private const int IvSizeBytes = 16;
		private const int KeySizeBytes = 32;

		/// <summary>
		/// The iteration count is not stored in the file, so changing it makes existing files fail
		/// to decrypt.
		/// </summary>
		public const int Pbkdf2Iterations = 100000;

		public static bool LooksLikePdb1File(byte[] fileBytes)
		{
			// Only the first four bytes are checked; a matching prefix says nothing about whether
			// the rest decrypts.
			if (fileBytes == null || fileBytes.Length < FileMagic.Length)
			{
				return false;
			}

			for (int i = 0; i < FileMagic.Length; i++)
			{
				if (fileBytes[i] != FileMagic[i])
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Returns <see langword="true"/> only if decryption and PKCS7 padding succeed (wrong password or corrupt file usually false).
		/// </summary>
		public static bool TryDecrypt(byte[] fileBytes, string password, out byte[] plaintext)
		{
			plaintext = null;
			// Rejects anything shorter than the 36-byte header, and any null or empty password,
			// before doing any work.
			if (fileBytes == null || fileBytes.Length < FileMagic.Length + SaltSizeBytes + IvSizeBytes || string.IsNullOrEmpty(password))
			{
				return false;
			}

			try
			{
				using (MemoryStream ms = new MemoryStream(fileBytes, false))
				{
					byte[] magic = new byte[FileMagic.Length];
					if (ms.Read(magic, 0, magic.Length) != magic.Length)
					{
						return false;
					}

					for (int i = 0; i < FileMagic.Length; i++)
					{
						if (magic[i] != FileMagic[i])
						{
							return false;
						}
					}

					byte[] salt = new byte[SaltSizeBytes];
					if (ms.Read(salt, 0, salt.Length) != salt.Length)
					{
						return false;
					}

					byte[] iv = new byte[IvSizeBytes];
					if (ms.Read(iv, 0, iv.Length) != iv.Length)
					{
						return false;
					}

					// After the three reads the stream sits at offset 36, so the CryptoStream
					// below reads only the ciphertext.
					byte[] key = DeriveKey(password, salt);
					using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
					{
						aes.KeySize = 256;
						aes.Key = key;
						aes.IV = iv;
						aes.Mode = CipherMode.CBC;
						aes.Padding = PaddingMode.PKCS7;
						using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
						using (MemoryStream plainMs = new MemoryStream())
						{
							// All decryption happens during this copy; an exception thrown while
							// the last block is read ends in the catch below.
							cs.CopyTo(plainMs);
							plaintext = plainMs.ToArray();
							return true;
						}
					}
				}
			}
			catch
			{
				// Any failure leaves plaintext null, so callers never see partial output.
				plaintext = null;
				return false;
			}
		}

		/// <summary>
		/// <see cref="TryDecrypt"/> then decodes the plaintext as UTF-8.
		/// </summary>
		public static bool TryDecryptUtf8(byte[] fileBytes, string password, out string utf8Plaintext)
		{
			utf8Plaintext = null;
			if (!TryDecrypt(fileBytes, password, out byte[] pt))
			{
				return false;
			}

			// Invalid UTF-8 sequences are replaced rather than rejected, so this still returns
			// true for plaintext that isn't text.
			utf8Plaintext = Encoding.UTF8.GetString(pt);
			return true;
		}

		/// <summary>
		/// Creates a new PDB1 file: magic, 16-byte salt, 16-byte IV, then AES-CBC ciphertext
		/// with the key derived by PBKDF2 (SHA256, <see cref="Pbkdf2Iterations"/> iterations).
		/// </summary>
		public static void EncryptFile(string inputPath, string outputPath, string password)
		{
			if (string.IsNullOrEmpty(password))
			{
				throw new ArgumentException("Password cannot be empty.", nameof(password));
			}

			// A fresh random salt for each file means the same password and input produce a
			// different key and a different file every time.
			byte[] salt = new byte[SaltSizeBytes];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(salt);
			}

			byte[] derivedAesKey = DeriveKey(password, salt);
			using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
			{
				aes.KeySize = 256;
				aes.Key = derivedAesKey;
				aes.GenerateIV();
				// The header layout relies on the IV being exactly 16 bytes, which TryDecrypt
				// reads back at that fixed size.
				if (aes.IV.Length != IvSizeBytes)
				{
					throw new InvalidOperationException("Unexpected IV length.");
				}

				aes.Mode = CipherMode.CBC;
				aes.Padding = PaddingMode.PKCS7;
				// FileMode.Create overwrites any existing output file.
				using (FileStream output = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
				{
					// The header is written unencrypted before the CryptoStream wraps the stream,
					// so decryption can read the salt and IV first.
					output.Write(FileMagic, 0, FileMagic.Length);
					output.Write(salt, 0, salt.Length);
					output.Write(aes.IV, 0, aes.IV.Length);
					using (CryptoStream cs = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
					using (FileStream input = new FileStream(inputPath, FileMode.Open, FileAccess.Read))
					{
						// Disposing cs after the copy writes the final padded block into output
						// before output itself is closed.
						input.CopyTo(cs);
					}
				}
			}
		}

		public static void DecryptFile(string inputPath, string outputPath, string password)
		{
			// The whole input is read into memory and decrypted; a failure throws here instead of
			// returning false.
			if (!TryDecrypt(File.ReadAllBytes(inputPath), password, out byte[] plaintext))
			{
				throw new InvalidDataException("Decrypt failed (wrong password or not a PDB1 file).");
			}

			// Written byte for byte, so binary files come back exactly as EncryptFile read them.
			File.WriteAllBytes(outputPath, plaintext);
		}

		private static byte[] DeriveKey(string password, byte[] salt)
		{
			using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256))
			{
				// 32 bytes of PBKDF2-SHA256 output form the AES-256 key.
				return pbkdf2.GetBytes(KeySizeBytes);
			}
		}
	}
}
