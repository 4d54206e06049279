/*
 * Picks the red enterprise theme for DatabaseEngine.Enterprise and the green core theme for every
 * other engine, then applies it through ModernThemeHelper.
 */
using RallaLin.ModernStyle.Theming;
using RallaLin.Shared.Enums;

namespace RallaLin.Shared.Helpers
{
	public static class SqlDbcUiThemeHelper
	{
		public static void Apply(DatabaseEngine engine, SqlDbcUiThemeProfile profile = SqlDbcUiThemeProfile.VeldatoSqlDbc)
		{
			ModernAppTheme theme = engine == DatabaseEngine.Enterprise
					? ModernAppTheme.EnterpriseRed
					: ModernAppTheme.CoreGreen;

			ModernThemeHelper.Apply(theme);
		}
	}
}
