/*
 * Compares version strings after converting both through KitConversion.ConvertVersionNumber and
 * comparing the converted values. Ordering, equality and range checks all rely on that conversion.
 */
using RallaLin.Shared.ToolKits;

namespace RallaLin.Shared.Helpers
{
    public static class VersionNumberHelper
    {
        public static bool IsVersionAtLeast(string current, string target)
        {
            var c = KitConversion.ConvertVersionNumber(current);
            var t = KitConversion.ConvertVersionNumber(target);

            return c >= t;
        }

        public static bool IsVersionEqual(string current, string target)
        {
            var c = KitConversion.ConvertVersionNumber(current);
            var t = KitConversion.ConvertVersionNumber(target);

            return c == t;
        }

        public static int CompareVersions(string current, string target)
        {
            var c = KitConversion.ConvertVersionNumber(current);
            var t = KitConversion.ConvertVersionNumber(target);

            return c.CompareTo(t);            // -1, 0, 1 → exactly like IComparable
        }

        /// <summary>
        /// Both bounds are inclusive, and an empty bound means no limit on that side. For example,
        /// "2.5" with min "2.0" and max "" is in range, while an empty current is always out of
        /// range.
        /// </summary>
        public static bool IsVersionInRange(string current, string minVersion, string maxVersion)
        {
            if (string.IsNullOrEmpty(current))
                return false;

            if (!string.IsNullOrEmpty(minVersion) && CompareVersions(current, minVersion) < 0)
                return false;

            if (!string.IsNullOrEmpty(maxVersion) && CompareVersions(current, maxVersion) > 0)
                return false;

            return true;
        }
    }
}
