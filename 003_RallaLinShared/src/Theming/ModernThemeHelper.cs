/*
 * Holds the application's current theme; Apply makes a theme current and the UI reads it from
 * CurrentTheme.
 */
namespace RallaLin.ModernStyle.Theming
{
    public static class ModernThemeHelper
    {
        public static ModernAppTheme CurrentTheme { get; private set; }

        public static void Apply(ModernAppTheme theme)
        {
            CurrentTheme = theme;
        }
    }
}
