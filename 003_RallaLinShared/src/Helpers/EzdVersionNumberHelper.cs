/*
 * Turns version text into a comparable form in three steps: KitConversion normalizes the text, a
 * first component under 100 is read as a two-digit year, and KitConversion.ConvertVersionNumber
 * produces a long key. Compare, IsVersionEqual and IsVersionInRange all go through ToSortableLong,
 * so every comparison applies the same year widening and treats empty input as -1.
 */
using RallaLin.Shared.ToolKits;
using System;
using System.Globalization;

namespace RallaLin.Shared.Helpers
{
	/// <summary>
	/// Easy Dental version text normalization and comparison.
	/// Sortable numeric key comes from <see cref="KitConversion.ConvertVersionNumber"/>.
	/// </summary>
	public static class EzdVersionNumberHelper
	{
		/// <summary>
		/// Uses <see cref="KitConversion.ConvertVersionNumberToString"/>,
		/// then maps a two-digit year (23) to four (2023).
		/// </summary>
		public static string NormalizeForComparison(string version)
		{
			string normalized = KitConversion.ConvertVersionNumberToString(version);
			if (string.IsNullOrEmpty(normalized))
			{
				return string.Empty;
			}

			string[] parts = normalized.Split('.');
			// A first component that isn't an integer leaves the text exactly as KitConversion
			// returned it, without year widening.
			if (parts.Length == 0 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int year))
			{
				return normalized;
			}

			// Example: a normalized "5.2" becomes "2005.2", while "2023.2" stays unchanged because
			// 2023 is not below 100.
			if (year < 100)
			{
				parts[0] = (year + 2000).ToString(CultureInfo.InvariantCulture);
			}

			return string.Join(".", parts);
		}

		/// <summary>
		/// Sortable long key for version comparisons; -1 when the version is empty.
		/// </summary>
		public static long ToSortableLong(string version)
		{
			string normalized = NormalizeForComparison(version);
			if (string.IsNullOrEmpty(normalized))
			{
				return -1L;
			}

			return KitConversion.ConvertVersionNumber(normalized);
		}

		public static int Compare(string current, string target)
		{
			// Two empty versions both give -1 and so compare equal; an empty version sorts before
			// any version whose key is 0 or more.
			return ToSortableLong(current).CompareTo(ToSortableLong(target));
		}

		public static bool IsVersionEqual(string current, string target)
		{
			return Compare(current, target) == 0;
		}

		/// <summary>
		/// Inclusive bounds; empty <paramref name="minVersion"/> / <paramref name="maxVersion"/> mean unbounded on that side.
		/// </summary>
		public static bool IsVersionInRange(string current, string minVersion, string maxVersion)
		{
			if (string.IsNullOrEmpty(current))
			{
				return false;
			}

			// Example: current "2023.1" with min "2023.2" gives Compare < 0, so the result is
			// false. With max empty, only the lower bound is checked.
			if (!string.IsNullOrEmpty(minVersion) && Compare(current, minVersion) < 0)
			{
				return false;
			}

			if (!string.IsNullOrEmpty(maxVersion) && Compare(current, maxVersion) > 0)
			{
				return false;
			}

			return true;
		}
	}
}
