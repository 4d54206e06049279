/*
 * Draws a cell's text and marks the stretches its filter matched with a highlight behind them.
 * Without a filter it draws plain text.
 */
using System.Drawing;
using System.Windows.Forms;
using RallaLin.ObjectListView.Filtering;

namespace RallaLin.ObjectListView.Rendering
{
    public class HighlightTextRenderer
    {
        /// <summary>
        /// Half transparent, so the text stays readable on light and dark rows alike.
        /// </summary>
        private static readonly Color HighlightBackColor = Color.FromArgb(110, 255, 190, 0);
        private const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine;

        public HighlightTextRenderer(TextMatchFilter filter)
        {
            Filter = filter;
        }

        public TextMatchFilter Filter { get; }

        /// <summary>
        /// Draws the text left-aligned in the bounds, the matched stretches on the highlight.
        /// </summary>
        public void DrawText(Graphics g, Rectangle bounds, string text, Font font, Color foreColor)
        {
            if (Filter != null)
            {
                using (var highlight = new SolidBrush(HighlightBackColor))
                {
                    foreach (var match in Filter.FindMatches(text))
                    {
                        int start = bounds.X + TextWidth(g, text.Substring(0, match.Key), font);
                        int width = TextWidth(g, text.Substring(match.Key, match.Value), font);
                        g.FillRectangle(highlight, new Rectangle(start, bounds.Y + 1, width, bounds.Height - 2));
                    }
                }
            }

            TextRenderer.DrawText(g, text, font, bounds, foreColor, Flags | TextFormatFlags.EndEllipsis);
        }

        private static int TextWidth(Graphics g, string text, Font font) =>
            text.Length == 0 ? 0 : TextRenderer.MeasureText(g, text, font, new Size(int.MaxValue, int.MaxValue), Flags).Width;
    }
}
