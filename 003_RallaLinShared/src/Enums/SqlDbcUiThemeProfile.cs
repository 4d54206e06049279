/*
 * Look of the database checker tools that SqlDbcUiThemeHelper themes.
 */
namespace RallaLin.Shared.Enums
{
    public enum SqlDbcUiThemeProfile
    {
        VeldatoSqlDbc
    }
}
