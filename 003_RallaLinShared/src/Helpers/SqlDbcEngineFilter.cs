/*
 * Matches repair checks to a database engine by comparing each check's engine string with the text
 * form of the DatabaseEngine value, and screens checks for enterprise use by check type and fix
 * type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using RallaLin.Shared.Enums;

namespace RallaLin.Shared.Helpers
{
	public static class SqlDbcEngineFilter
	{
		public const string CoreValue = "Core";
		public const string EnterpriseValue = "Enterprise";

		/// <summary>
		/// Every value other than Enterprise maps to Core.
		/// </summary>
		public static string ToApiValue(DatabaseEngine engine)
			=> engine == DatabaseEngine.Enterprise ? EnterpriseValue : CoreValue;

		/// <summary>
		/// A null or blank engine string counts as Core, so untagged checks appear only for Core;
		/// other values are trimmed, so " enterprise " matches Enterprise.
		/// </summary>
		public static string NormalizeCheckEngine(string value)
			=> string.IsNullOrWhiteSpace(value) ? CoreValue : value.Trim();

		public static bool MatchesEngine(string checkEngine, DatabaseEngine targetEngine)
			=> string.Equals(
					NormalizeCheckEngine(checkEngine),
					ToApiValue(targetEngine),
					StringComparison.OrdinalIgnoreCase);

		public static IEnumerable<TCheck> FilterByEngine<TCheck>(
			IEnumerable<TCheck> checks,
			DatabaseEngine engine,
			Func<TCheck, string> getDatabaseEngine)
		{
			if (checks == null)
				return Enumerable.Empty<TCheck>();

			// Deferred: getDatabaseEngine runs only when the result is enumerated, and a null
			// sequence yields an empty one.
			return checks.Where(check => MatchesEngine(getDatabaseEngine(check), engine));
		}

		/// <summary>
		/// MissingPatient and MissingProvider are always rejected, and checks without fix SQL are
		/// accepted. A check with SQL passes only when fixType is blank, NotDefined, StandardSql or
		/// ReportOnly.
		/// </summary>
		public static bool IsEnterpriseCompatibleCheck(
			string checkType,
			string fixType,
			string sqlToFix)
		{
			if (!string.IsNullOrWhiteSpace(checkType))
			{
				if (checkType.Equals("MissingPatient", StringComparison.OrdinalIgnoreCase)
								|| checkType.Equals("MissingProvider", StringComparison.OrdinalIgnoreCase))
				{
					return false;
				}
			}

			if (string.IsNullOrWhiteSpace(sqlToFix))
				return true;

			if (string.IsNullOrWhiteSpace(fixType)
							|| fixType.Equals("NotDefined", StringComparison.OrdinalIgnoreCase)
							|| fixType.Equals("StandardSql", StringComparison.OrdinalIgnoreCase)
							|| fixType.Equals("ReportOnly", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			return false;
		}
	}
}
