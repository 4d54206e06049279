/*
 * How column headers are drawn in their normal, hot (under the mouse) and pressed states. Each
 * state always exists, so callers set its colors and font in place.
 */
using System.Drawing;

namespace RallaLin.ObjectListView.Rendering
{
    public class HeaderFormatStyle
    {
        public HeaderStateStyle Normal { get; } = new HeaderStateStyle();
        public HeaderStateStyle Hot { get; } = new HeaderStateStyle();
        public HeaderStateStyle Pressed { get; } = new HeaderStateStyle();
    }

    public class HeaderStateStyle
    {
        public Color BackColor { get; set; }
        public Color ForeColor { get; set; }
        public Font Font { get; set; }
    }
}
