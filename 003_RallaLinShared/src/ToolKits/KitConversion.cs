/*
 * Converts version text, byte counts and WMI codes into comparable or readable forms. A version is
 * read as up to four dot-separated numbers; the sortable number gives each part five decimal
 * digits, so 2023.2 sorts after 23.9 and 16.10 after 16.9.
 */
using System;
using System.Globalization;

namespace RallaLin.Shared.ToolKits
{
    public static class KitConversion
    {
        private const int VersionParts = 4;
        private const long VersionPartRadix = 100000L;

        /// <summary>
        /// Names of the Win32_PhysicalMemory FormFactor codes, indexed by code.
        /// </summary>
        private static readonly string[] FormFactorNames =
        {
            "Unknown", "Other", "SIP", "DIP", "ZIP", "SOJ", "Proprietary", "SIMM", "DIMM", "TSOP",
            "PGA", "RIMM", "SODIMM", "SRIMM", "SMD", "SSMP", "QFP", "TQFP", "SOIC", "LCC", "PLCC",
            "BGA", "FPBGA", "LGA"
        };

        /// <summary>
        /// Trims the text and each dot-separated part and drops leading zeros from numeric parts:
        /// " 16.02.0 " gives "16.2.0". Parts that are not numbers are kept as they are; blank input
        /// gives an empty string.
        /// </summary>
        public static string ConvertVersionNumberToString(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return string.Empty;
            }

            string[] parts = version.Trim().Split('.');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = parts[i].Trim();
                if (long.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out long number))
                {
                    parts[i] = number.ToString(CultureInfo.InvariantCulture);
                }
            }

            return string.Join(".", parts);
        }

        /// <summary>
        /// A number that orders versions part by part: "16.2.0.1234" gives 16 00002 00000 01234.
        /// Missing parts count as 0 and parts after the fourth are ignored. Blank text, a part that
        /// is not a number, or a part too large for its five digits gives -1.
        /// </summary>
        public static long ConvertVersionNumber(string version)
        {
            string normalized = ConvertVersionNumberToString(version);
            if (normalized.Length == 0)
            {
                return -1L;
            }

            string[] parts = normalized.Split('.');
            long result = 0L;
            for (int i = 0; i < VersionParts; i++)
            {
                long part = 0L;
                if (i < parts.Length && !long.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out part))
                {
                    return -1L;
                }

                // The first part may use the whole range left above the other three parts.
                if (part >= VersionPartRadix && (i > 0 || part > long.MaxValue / (VersionPartRadix * VersionPartRadix * VersionPartRadix)))
                {
                    return -1L;
                }

                result = result * VersionPartRadix + part;
            }

            return result;
        }

        /// <summary>
        /// Steps of 1024 with up to two decimals: 512 gives "512 bytes", 1536 gives "1.5 KB" and
        /// 2362232012 gives "2.2 GB".
        /// </summary>
        public static string ConvertToFriendlySizeExtended(long bytes)
        {
            string[] units = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB" };
            double size = bytes;
            int unit = 0;
            while (Math.Abs(size) >= 1024d && unit < units.Length - 1)
            {
                size /= 1024d;
                unit++;
            }

            return size.ToString(unit == 0 ? "0" : "0.##", CultureInfo.CurrentCulture) + " " + units[unit];
        }

        /// <summary>
        /// The name of a Win32_PhysicalMemory FormFactor code, for example "8" gives DIMM and "12"
        /// SODIMM; text that is not a known code gives Unknown.
        /// </summary>
        public static string ConvertFormFactor(string formFactor)
        {
            if (int.TryParse(formFactor, NumberStyles.Integer, CultureInfo.InvariantCulture, out int code) && code >= 0 && code < FormFactorNames.Length)
            {
                return FormFactorNames[code];
            }

            return FormFactorNames[0];
        }
    }
}
