/*
 * How the row under the mouse is drawn.
 */
using System.Drawing;

namespace RallaLin.ObjectListView.Rendering
{
    public class HotItemStyle
    {
        public Color BackColor { get; set; }
    }
}
