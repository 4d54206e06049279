/*
 * Decrypts text that the download portal encrypts with AES. The key is derived from the shared
 * secret and the salt set through SetSalt with PBKDF2 (Rfc2898DeriveBytes, SHA-1, 1000
 * iterations). The cipher text is Base64 of: the IV length as a 4-byte little-endian integer, the
 * IV, then the AES-256-CBC/PKCS7 cipher bytes of the UTF-8 text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RallaLin.Shared.ToolKits
{
    public static class KitCrypto
    {
        private static byte[] _salt;

        /// <summary>
        /// The salt is process-wide; PBKDF2 needs at least 8 bytes of it.
        /// </summary>
        public static void SetSalt(string salt)
        {
            _salt = Encoding.ASCII.GetBytes(salt);
        }

        /// <summary>
        /// Throws when the text is not Base64, or when the secret or salt differ from the ones it
        /// was encrypted with.
        /// </summary>
        public static string DecryptStringAES(string cipherText, string sharedSecret)
        {
            if (string.IsNullOrEmpty(cipherText)) throw new ArgumentNullException(nameof(cipherText));
            if (string.IsNullOrEmpty(sharedSecret)) throw new ArgumentNullException(nameof(sharedSecret));

            using (Rfc2898DeriveBytes keyBytes = new Rfc2898DeriveBytes(sharedSecret, _salt))
            using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(cipherText)))
            using (Aes aes = Aes.Create())
            {
                aes.Key = keyBytes.GetBytes(aes.KeySize / 8);
                aes.IV = ReadByteArray(ms);
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (StreamReader reader = new StreamReader(cs, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private static byte[] ReadByteArray(Stream s)
        {
            byte[] rawLength = new byte[sizeof(int)];
            if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
            {
                throw new CryptographicException("Cipher text does not contain a properly formatted byte array.");
            }

            byte[] buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
            if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
            {
                throw new CryptographicException("Did not read byte array properly.");
            }

            return buffer;
        }
    }
}
