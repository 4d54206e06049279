/*
 * Builds read-only SecureStrings and makes SHA-256 hashes rendered as 64 lowercase hex characters.
 * Both GenerateHash overloads hash the UTF-8 bytes of the text, so the same text gives the same
 * hash by either route.
 */
using System;
using System.Security;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace RallaLin.Shared.Helpers
{
	public static class EncryptionHelper
	{
		public static SecureString ConvertToSecureString(string input)
		{
			if (input == null) throw new ArgumentNullException(nameof(input));
			SecureString secure = new SecureString();
			foreach (char c in input)
			{
				secure.AppendChar(c);
			}
			// Read-only from here on; any later attempt to change it throws.
			secure.MakeReadOnly();
			return secure;
		}

		public static string GenerateHash(SecureString secureInput)
		{
			if (secureInput == null) throw new ArgumentNullException(nameof(secureInput));

			IntPtr ptr = IntPtr.Zero;
			try
			{
				// The unmanaged copy is zeroed and freed in finally, even if hashing throws.
				ptr = Marshal.SecureStringToGlobalAllocUnicode(secureInput);
				string inputString = Marshal.PtrToStringUni(ptr);

				using (SHA256 sha256 = SHA256.Create())
				{
					byte[] inputBytes = Encoding.UTF8.GetBytes(inputString);
					byte[] hashBytes = sha256.ComputeHash(inputBytes);
					StringBuilder sb = new StringBuilder();
					foreach (byte b in hashBytes)
					{
						sb.Append(b.ToString("x2"));
					}
					return sb.ToString();
				}
			}
			finally
			{
				if (ptr != IntPtr.Zero)
					Marshal.ZeroFreeGlobalAllocUnicode(ptr);
			}
		}

		public static string GenerateHash(string input)
		{
			using (SHA256 sha256 = SHA256.Create())
			{
				// A null input throws ArgumentNullException here, from Encoding.GetBytes.
				byte[] bytes = Encoding.UTF8.GetBytes(input);
				byte[] hash = sha256.ComputeHash(bytes);
				StringBuilder sb = new StringBuilder();
				foreach (byte b in hash)
				{
					sb.Append(b.ToString("x2"));
				}
				return sb.ToString();
			}
		}


	}
}
