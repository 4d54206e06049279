/*
 * Application color themes: red for enterprise databases, green for core ones.
 */
namespace RallaLin.ModernStyle.Theming
{
    public enum ModernAppTheme
    {
        EnterpriseRed,
        CoreGreen
    }
}
