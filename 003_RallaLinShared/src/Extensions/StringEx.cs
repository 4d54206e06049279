/*
 * String helpers: a containment test with optional case, hex text decoding for the download and
 * XML formats (two hex digits per byte, either case), and file-name cleaning.
 */
using System;
using System.IO;
using System.Text;

namespace RallaLin.Shared.Extensions
{
    public static class StringEx
    {
        public static bool ContainsValue(this string text, string value, bool ignoreCase)
        {
            return text.IndexOf(value, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Same as ConvertFromHex: "48690A" gives "Hi\n".
        /// </summary>
        public static string ConvertHexToString(this string hex)
        {
            return hex.ConvertFromHex();
        }

        /// <summary>
        /// One character per byte (Latin-1), so every byte value round-trips.
        /// </summary>
        public static string ConvertFromHex(this string hex)
        {
            return Encoding.GetEncoding("ISO-8859-1").GetString(HexToBytes(hex));
        }

        /// <summary>
        /// The bytes are read as UTF-8: "C3A9" gives "é".
        /// </summary>
        public static string ConvertFromHexUtf(this string hex)
        {
            return Encoding.UTF8.GetString(HexToBytes(hex));
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with the replacement.
        /// </summary>
        public static string GetSafeFilename(this string filename, string replacement)
        {
            return string.Join(replacement, filename.Split(Path.GetInvalidFileNameChars()));
        }

        /// <summary>
        /// Throws FormatException for an odd length or a character that is not a hex digit.
        /// </summary>
        private static byte[] HexToBytes(string hex)
        {
            if (hex.Length % 2 != 0)
            {
                throw new FormatException("Hex text must have an even number of digits.");
            }

            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }

            return bytes;
        }
    }
}
