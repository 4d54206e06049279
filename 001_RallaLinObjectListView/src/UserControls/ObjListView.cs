/*
 * Wraps a virtual data list view in a user control that turns a DataTable into typed, searchable
 * columns, binds the table, sizes the columns and reports selection changes. LoadTable drives the
 * main path: it clears the list, builds one column per table column, binds the table and
 * autosizes. Each column's type comes either from the DataColumn's DataType or is parsed from a
 * header shaped like "Name [Type:Length]". Each cell is read through GetValue, which re-parses the
 * cell's text into the column's type, and is turned back into display text by GetStringValue or
 * FormatDateTimeValue. Filtering, grouping and CSV export all act on the same list, and both of
 * the list's selection events feed the single SelectionChanged event.
 */
using System;
using System.Windows.Forms;

namespace RallaLin.ObjectListView.UserControls {
    public partial class ObjListView : UserControl {
        /// <summary>
        /// Upper bound in pixels for autosized columns; CapAutoSizeWidth pairs it with a 40 pixel
        /// floor.
        /// </summary>
        private const int DefaultMaxAutoSizeColumnWidth = 360;
        /// <summary>
        /// Shared by FormatDateTimeValue and GetStringValue, so date-only and date-with-time cells
        /// look the same in both column kinds.
        /// </summary>
        private const string IsoDateFormat = "yyyy-MM-dd";
        private const string TimestampFormat = "yyyy-MM-dd HH:mm";

        /// <summary>
        /// Raised for every selection change of the inner list and once after each LoadTable, so
        /// listeners can refresh counts even when the table is replaced.
        /// </summary>
        public event EventHandler SelectionChanged;

        public ObjListView() {
            InitializeComponent();
            // The list runs in virtual mode, so range selections arrive through a separate event;
            // both events are forwarded to the one public event.
            OlvItems.SelectionChanged += (_, __) => RaiseSelectionChanged();
            OlvItems.VirtualItemsSelectionRangeChanged += (_, __) => RaiseSelectionChanged();
        }

        private void RaiseSelectionChanged() {
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only swaps the bound rows: columns are neither rebuilt nor resized, so the view's
        /// columns must match those already generated.
        /// </summary>
        internal void SetDataSource(System.Data.DataView dataView) {
            OlvItems.DataSource = dataView;
        }

        /// <summary>
        /// With a null table no columns are built and no sizing runs, but the list is still reset,
        /// unbound and the selection event still fires.
        /// </summary>
        public void LoadTable(System.Data.DataTable dataTable, bool getDataTypeFromColumnName = false) {
            OlvItems.BeginUpdate();
            // EndUpdate runs even when column generation throws on a header it cannot read, so
            // the list goes on redrawing.
            try {
                // The reset comes before column generation so the new columns are added to a
                // cleared control rather than after the previous table's columns.
                OlvItems.Reset();
                if (dataTable != null) {
                    GenerateColumns(dataTable.Columns, getDataTypeFromColumnName);
                }

                // The designer turns AutoGenerateColumns off, so the columns built above must
                // exist before binding. Sizing runs afterwards so content widths are measured
                // against the loaded rows.
                OlvItems.DataSource = dataTable;
                if (dataTable != null)
                {
                    AutosizeColumns();
                }
            }
            finally {
                OlvItems.EndUpdate();
            }
            RaiseSelectionChanged();
        }

        /// <summary>
        /// Yields 0 instead of failing when the list or its selection is null.
        /// </summary>
        public int SelectedItemCount => OlvItems?.SelectedObjects?.Count ?? 0;

        public int VisibleItemCount => OlvItems?.GetItemCount() ?? 0;

        public System.Data.DataRowView TryGetFirstSelectedDataRow() {
            if (OlvItems?.SelectedObjects == null || OlvItems.SelectedObjects.Count == 0) {
                return null;
            }

            // Returns null when the first selected object is not a DataRowView.
            return OlvItems.SelectedObjects[0] as System.Data.DataRowView;
        }

        public void SelectFirstRow() {
            // Does nothing on an empty list, where index 0 would not exist.
            if (OlvItems == null || OlvItems.GetItemCount() == 0) {
                return;
            }

            OlvItems.SelectedIndex = 0;
            OlvItems.EnsureVisible(0);
        }

        public void ApplyModernTheme() {
            Theming.ModernListViewTheme.Apply(OlvItems);
        }

        private void GenerateColumns(System.Data.DataColumnCollection tableFields, bool getDataTypeFromColumnName = false) {
            for (int i = 0; i < tableFields.Count; i++) {
                var field = tableFields[i];
                var column = getDataTypeFromColumnName
                    ? this.PopulateColumnFromFieldName(field)
                    : this.PopulateColumn(field);

                if (ShouldHideColumn(column.Text)) {
                    column.IsVisible = false;
                }

                OlvItems.Columns.Add(column);
            }
        }

        private static bool ShouldHideColumn(string columnName) {
            return string.Equals(columnName, "See release through", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(columnName, "ImportHistoryId", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Populates the column from field.
        /// </summary>
        /// <param name="field">The field.</param>
        /// <returns></returns>
        private OLVColumn PopulateColumnFromFieldName(System.Data.DataColumn field) {
            // Create a column which displays the subitems of each list item.
            OLVColumn colField = new OLVColumn();
            // GetValue later reads this DataColumn's name to find the cell in each row.
            colField.Tag = field;
            // For the header "Amount [System.Decimal:18]", the split gives "Amount" and
            // "System.Decimal:18]". Dropping the last character and splitting on ':' gives
            // "System.Decimal" and "18". A name without " [" or without ':' makes the indexing
            // here throw.
            string[] columnParts = field.ColumnName.Split(new string[] { " [" }, StringSplitOptions.None);
            string[] dataInfo = columnParts[1].Substring(0, columnParts[1].Length - 1).Split(new char[] { ':' });

            // TryParse overwrites the -1 and yields 0 when the length text is not a number, so
            // GetStringValue then takes its default date-only branch.
            int colLength = -1;
            int.TryParse(dataInfo[1], out colLength);
            colField.Text = columnParts[0].Trim();
            colField.DataType = this.GetDataType(dataInfo[0]);
            colField.WordWrap = true;

            // Optional properties that will make the user experience better.
            colField.Searchable = true; // make this column searchable
            colField.UseFiltering = true; // This is the default anyway, but let's be explicit

            // The delegate captures colField, so each row is read with this column's type and its
            // source DataColumn.
            colField.AspectGetter = delegate(object rowObject) {
                return this.GetValue((System.Data.DataRowView)rowObject, colField);
            };

            // The parsed length travels with the converter and only changes how DateTime values
            // are formatted.
            colField.AspectToStringConverter = value => this.GetStringValue(value, colField, colLength);

            return colField;
        }

        private OLVColumn PopulateColumn(System.Data.DataColumn field) {
            // Create a column which displays the subitems of each list item.
            OLVColumn colField = new OLVColumn();
            colField.Tag = field;

            // The type is copied straight from the table; a type missing from the GetValue switch
            // throws NotImplementedException once rows are read.
            colField.DataType = field.DataType;
            colField.WordWrap = true;

            // Optional properties that will make the user experience better.
            colField.Searchable = true; // make this column searchable
            colField.UseFiltering = true; // This is the default anyway, but let's be explicit

            colField.AspectGetter = delegate(object rowObject) {
                return this.GetValue((System.Data.DataRowView)rowObject, colField);
            };

            // DateTime columns get FormatDateTimeValue, which switches between date-only and
            // timestamp per value instead of per column.
            if (field.DataType == typeof(DateTime)) {
                colField.AspectToStringConverter = FormatDateTimeValue;
            } else {
                colField.AspectToStringConverter = value => this.GetStringValue(value, colField);
            }

            colField.Text = field.ColumnName;

            return colField;
        }

        private static string FormatDateTimeValue(object value)
        {
            // Null covers cells that GetValue could not parse.
            if (value == null || value == DBNull.Value)
            {
                return string.Empty;
            }

            if (value is DateTime dateTime)
            {
                // A value exactly at midnight shows as yyyy-MM-dd only; one at 14:30 shows as
                // yyyy-MM-dd HH:mm.
                return dateTime.TimeOfDay == TimeSpan.Zero
                    ? dateTime.ToString(IsoDateFormat)
                    : dateTime.ToString(TimestampFormat);
            }

            return value.ToString();
        }

        /// <summary>
        /// Gets the type of the data.
        /// </summary>
        /// <param name="typeName">Name of the type.</param>
        /// <returns></returns>
        private Type GetDataType(string typeName) {
            // Matching is exact and case-sensitive on full type names. Any other text throws
            // NotImplementedException, which aborts LoadTable part way through column generation.
            switch (typeName) {
                case "System.Boolean":
                    return typeof(System.Boolean);

                case "System.String":
                    return typeof(System.String);

                case "System.TimeSpan":
                    return typeof(System.TimeSpan);

                case "System.DateTime":
                    return typeof(System.DateTime);

                case "System.Decimal":
                    return typeof(System.Decimal);

                case "System.Int32":
                    return typeof(System.Int32);

                case "System.Int64":
                    return typeof(System.Int64);

                case "System.Int16":
                    return typeof(System.Int16);

                case "System.Double":
                    return typeof(System.Double);

                case "System.Byte[]":
                    return typeof(System.Byte[]);

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Gets the string value.
        /// </summary>
        /// <param name="rowObject">The row object.</param>
        /// <param name="field">The field.</param>
        /// <param name="columnLength">Max length of the column.</param>
        /// <returns></returns>
        private string GetStringValue(object rowObject, OLVColumn field, int columnLength = -1) {
            // GetValue returns null for cells it could not parse, so empty and unparseable cells
            // show as no text.
            if (rowObject == null) {
                return null;
            }

            // Switches on the short type name, the same keys that GetValue uses.
            switch (field.DataType.Name) {
                case "Boolean":
                    return ((System.Boolean)rowObject).ToString();

                case "String":
                    return ((System.String)rowObject).ToString();

                case "TimeSpan":
                    return ((System.TimeSpan)rowObject).ToString();

                case "DateTime":
                    // A length of 10 shows date and time; 4 or any other length shows the date
                    // only.
                    switch (columnLength) {
                        case 4:
                            return ((DateTime)rowObject).ToString(IsoDateFormat);

                        case 10:
                            return ((DateTime)rowObject).ToString(TimestampFormat);

                        default:
                            return ((DateTime)rowObject).ToString(IsoDateFormat);
                    }

                case "Decimal":
                    return ((System.Decimal)rowObject).ToString();

                case "Int64":
                    return ((System.Int64)rowObject).ToString();

                case "Int32":
                    return ((System.Int32)rowObject).ToString();

                case "Int16":
                    return ((System.Int16)rowObject).ToString();

                case "Double":
                    return ((System.Double)rowObject).ToString();

                case "Byte[]":
                    return ((System.String)rowObject).ToString();

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Clears the filter.
        /// </summary>
        public void ClearFilter() {
            // A null filter shows every row again.
            OlvItems.AdditionalFilter = null;
        }

        /// <summary>
        /// Applies a text filter to the list view.
        /// </summary>
        /// <param name="olv">The object list view to be filtered.</param>
        /// <param name="txt">The text.</param>
        /// <param name="matchKind">Kind of the match.</param>
        public void TimedFilter(ObjectListView olv, String txt, int matchKind) {
            // Empty text or a matchKind other than 0, 1 or 2 leaves the filter null.
            RallaLin.ObjectListView.Filtering.TextMatchFilter filter = null;
            if (!String.IsNullOrEmpty(txt)) {
                switch (matchKind) {
                    case 0:
                        filter = RallaLin.ObjectListView.Filtering.TextMatchFilter.Contains(olv, txt);
                        break;

                    case 1:
                        filter = RallaLin.ObjectListView.Filtering.TextMatchFilter.Prefix(olv, txt);
                        break;

                    case 2:
                        filter = RallaLin.ObjectListView.Filtering.TextMatchFilter.Regex(olv, txt);
                        break;
                }
            }

            // Setup a default renderer to draw the filter matches, anew for each filter so the
            // highlights follow the current text.
            olv.DefaultRenderer = new RallaLin.ObjectListView.Rendering.HighlightTextRenderer(filter);

            // A null filter clears filtering.
            olv.AdditionalFilter = filter;
        }

        /// <summary>
        /// Handles text change event to process a filter.
        /// </summary>
        /// <param name="text">Content of the text box.</param>
        public void TxbFilter_TextChanged(string text) {
            // The text box always uses substring matching, kind 0.
            this.TimedFilter(this.OlvItems, text, 0);
        }

        /// <summary>
        /// Handles the CheckedChanged event of the CkbGroups control to allow
        /// a groups view on the event list.
        /// </summary>
        /// <param name="isChecked">boolean indicating wheter a check has occured.</param>
        public void CkbGroups_OnChecked(bool isChecked) {
            // Grouping is ignored in List view, and the checkbox state is not stored for a later
            // view change.
            if (this.OlvItems.View == View.List) {
                return;
            }

            this.OlvItems.ShowGroups = isChecked;
            // The list is rebuilt so the items are regrouped or ungrouped at once.
            this.OlvItems.BuildList();
        }

        private object GetValue(System.Data.DataRowView rowObject, OLVColumn field)
        {
            // The cell is found by the DataColumn name stored in the column's Tag.
            string columnName = ((System.Data.DataColumn)field.Tag).ColumnName;
            object value = rowObject[columnName];

            // Every value is turned into text and parsed back into the column's type. DBNull turns
            // into an empty string, so a null Boolean, number or date cell becomes null, while a
            // String cell becomes an empty string.
            switch (field.DataType.Name)
            {
                case "Boolean":
                    return bool.TryParse(value.ToString(), out bool boolValue) ? (object)boolValue : null;

                case "String":
                    return value.ToString();

                case "TimeSpan":
                    return TimeSpan.TryParse(value.ToString(), out TimeSpan span) ? (object)span : null;

                case "DateTime":
                    return DateTime.TryParse(value.ToString(), out DateTime dateTime) ? (object)dateTime : null;

                case "Decimal":
                    return decimal.TryParse(value.ToString(), out decimal dec) ? (object)dec : null;

                case "Int64":
                    return long.TryParse(value.ToString(), out long longValue) ? (object)longValue : null;

                case "Int32":
                    return int.TryParse(value.ToString(), out int intValue) ? (object)intValue : null;

                case "Int16":
                    return short.TryParse(value.ToString(), out short shortValue) ? (object)shortValue : null;

                case "Double":
                    return double.TryParse(value.ToString(), out double doubleValue) ? (object)doubleValue : null;

                case "Byte[]":
                    return value.ToString();

                default:
                    throw new NotImplementedException();
            }
        }

        private void AutosizeColumns()
        {
            // With no columns there is nothing to measure, and the last-visible lookup would find
            // nothing.
            if (OlvItems.Columns.Count == 0)
            {
                return;
            }

            OLVColumn lastVisibleColumn = GetLastVisibleColumn();

            foreach (ColumnHeader col in OlvItems.Columns)
            {
                OLVColumn olvColumn = col as OLVColumn;
                if (olvColumn != null)
                {
                    // Clears fill and maximum-width settings left from an earlier table, so only
                    // the last visible column fills again below.
                    olvColumn.FillsFreeSpace = false;
                    olvColumn.MaximumWidth = -1;
                    if (!olvColumn.IsVisible)
                    {
                        // Hidden columns get zero width and are skipped during measuring.
                        olvColumn.Width = 0;
                        continue;
                    }
                }

                // The last visible column is sized separately below, because it stretches to fill
                // the free space.
                if (!ReferenceEquals(col, lastVisibleColumn))
                {
                    col.AutoResize(ColumnHeaderAutoResizeStyle.HeaderSize);
                    int headerWidth = col.Width;
                    col.AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
                    int contentWidth = col.Width;
                    // The wider of header and content wins, clamped to 40..360: header 55 and
                    // content 500 give 360; header 20 and content 30 give 40.
                    col.Width = CapAutoSizeWidth(Math.Max(headerWidth, contentWidth));
                }
            }

            // Null when every column is hidden.
            if (lastVisibleColumn == null)
            {
                return;
            }

            lastVisibleColumn.AutoResize(ColumnHeaderAutoResizeStyle.HeaderSize);
            int lastHeaderWidth = lastVisibleColumn.Width;
            lastVisibleColumn.AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
            int lastContentWidth = lastVisibleColumn.Width;

            // The measured width becomes a minimum that never lowers an existing one, so the
            // filling column cannot shrink below its content.
            lastVisibleColumn.MinimumWidth = Math.Max(lastVisibleColumn.MinimumWidth, CapAutoSizeWidth(Math.Max(lastHeaderWidth, lastContentWidth)));
            lastVisibleColumn.MaximumWidth = -1;
            lastVisibleColumn.FillsFreeSpace = true;
        }

        private OLVColumn GetLastVisibleColumn()
        {
            // Scans from the right, so the result is the rightmost visible column in collection
            // order.
            for (int i = OlvItems.Columns.Count - 1; i >= 0; i--)
            {
                if (OlvItems.Columns[i] is OLVColumn column && column.IsVisible)
                {
                    return column;
                }
            }
            return null;
        }

        private static int CapAutoSizeWidth(int width)
        {
            // Lower bound 40, upper bound DefaultMaxAutoSizeColumnWidth.
            return Math.Max(40, Math.Min(width, DefaultMaxAutoSizeColumnWidth));
        }

        public bool ExportVisibleToCsv(string filePath)
        {
            // Returns false, writing nothing, for a blank path, a missing list or an empty list.
            if (string.IsNullOrWhiteSpace(filePath) || OlvItems == null || OlvItems.GetItemCount() == 0)
            {
                return false;
            }

            // Exports FilteredObjects, so only rows passing the current filter are written.
            var exporter = new RallaLin.ObjectListView.Utilities.OLVExporter(OlvItems, OlvItems.FilteredObjects);
            var csv = exporter.ExportTo(RallaLin.ObjectListView.Utilities.OLVExporter.ExportFormat.CSV);
            // Overwrites any existing file. The UTF8Encoding(true) argument writes a byte order
            // mark. Errors from writing propagate to the caller instead of returning false.
            System.IO.File.WriteAllText(filePath, csv, new System.Text.UTF8Encoding(true));
            return true;
        }
    }
}
