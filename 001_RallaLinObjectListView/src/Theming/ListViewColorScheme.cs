/*
 * The palettes ModernListViewTheme can apply.
 */
namespace RallaLin.ObjectListView.Theming
{
    public enum ListViewColorScheme
    {
        Light,
        Dark
    }
}
