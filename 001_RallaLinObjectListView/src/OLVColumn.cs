/*
 * A list view column that knows how to read its cell from a model and turn it into text: the
 * AspectGetter reads the value and the AspectToStringConverter formats it. Hidden columns
 * (IsVisible false) stay in the list with no width; MinimumWidth and MaximumWidth of 0 or less mean
 * no limit, and FillsFreeSpace columns share the width the other columns leave.
 */
using System;
using System.Windows.Forms;

namespace RallaLin.ObjectListView
{
    public class OLVColumn : ColumnHeader
    {
        private bool _fillsFreeSpace;

        public Func<object, object> AspectGetter { get; set; }
        public Func<object, string> AspectToStringConverter { get; set; }
        public Type DataType { get; set; }
        public bool IsVisible { get; set; } = true;
        /// <summary>
        /// Turning it on fits the column into the free width at once.
        /// </summary>
        public bool FillsFreeSpace
        {
            get => _fillsFreeSpace;
            set
            {
                bool starts = value && !_fillsFreeSpace;
                _fillsFreeSpace = value;
                if (starts) (ListView as ObjectListView)?.FitFillColumns();
            }
        }
        public int MinimumWidth { get; set; } = -1;
        public int MaximumWidth { get; set; } = -1;
        public bool WordWrap { get; set; }
        public bool Searchable { get; set; } = true;
        public bool UseFiltering { get; set; } = true;

        /// <summary>
        /// The cell text for a model: the converter's text for the aspect, else the aspect's own
        /// text; a missing value gives an empty string.
        /// </summary>
        public string GetStringValue(object model)
        {
            object value = AspectGetter?.Invoke(model);
            return (AspectToStringConverter != null ? AspectToStringConverter(value) : value?.ToString()) ?? string.Empty;
        }

        /// <summary>
        /// A width held within MinimumWidth and MaximumWidth, where those are above 0.
        /// </summary>
        internal int LimitWidth(int width)
        {
            if (MaximumWidth > 0 && width > MaximumWidth) width = MaximumWidth;
            if (MinimumWidth > 0 && width < MinimumWidth) width = MinimumWidth;
            return width;
        }
    }
}
