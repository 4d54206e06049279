/*
 * Tests ObjListView, a control whose first child is a FastDataListView, hosted in a shown form
 * created on UiThread by OnShownList. The tests load DataTables into typed columns and check
 * widths, selection, plain and regular-expression filtering with its highlight, grouping, CSV
 * export, themes and column width limits. Orders supplies the five rows most tests use.
 * HighlightedPixels paints a Customer cell through the list's non-public OnDrawSubItem and counts
 * the highlight pixels.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using RallaLin.ObjectListView;
using RallaLin.ObjectListView.Theming;
using RallaLin.ObjectListView.UserControls;
using RallaLin.ObjectListView.Utilities;
using Xunit;

namespace RallaLin.Tests
{
    public class ListViewTests
    {
        [Fact]
        public void LoadTableBuildsTypedColumnsAndSizesThem()
        {
            OnShownList((host, list) =>
            {
                int selectionChanges = 0;
                host.SelectionChanged += (s, e) => selectionChanges++;
                host.LoadTable(Orders());

                // Every DataTable column becomes a list column, including the ones that are then
                // shrunk or hidden.
                Assert.Equal(new[] { "Status", "Customer", "Amount", "Items", "Ordered", "See release through", "ImportHistoryId" }, list.Columns.Cast<OLVColumn>().Select(c => c.Text));
                Assert.Equal(typeof(decimal), list.GetColumn(2).DataType);
                // The last two columns get width 0, and the ImportHistoryId column is also hidden.
                Assert.Equal(new[] { 0, 0 }, new[] { list.GetColumn(5).Width, list.GetColumn(6).Width });
                Assert.False(list.GetColumn(6).IsVisible);
                Assert.Equal(5, host.VisibleItemCount);
                // Dates show year, month and day only, with hours and minutes appended only when
                // the time of day is not midnight.
                Assert.Equal(new[] { "2026-03-02", "2026-03-04 14:30" }, list.FilteredObjects.Cast<object>().Take(2).Select(row => list.GetColumn(4).GetStringValue(row)));
                Assert.Equal("120.50", list.GetColumn(2).GetStringValue(list.FilteredObjects.Cast<object>().First()));

                var visible = list.Columns.Cast<OLVColumn>().Where(c => c.IsVisible).ToList();
                // Every visible column except the last lies between 40 and 360 pixels, and the
                // last one fills the rest, so the widths add up to the client width.
                Assert.All(visible.Take(visible.Count - 1), c => Assert.InRange(c.Width, 40, 360));
                Assert.True(visible.Last().FillsFreeSpace);
                Assert.Equal(list.ClientSize.Width, visible.Sum(c => c.Width));
                // Loading raises SelectionChanged once, and loading null clears the columns and
                // rows and raises it again.
                Assert.Equal(1, selectionChanges);

                host.LoadTable(null);
                Assert.Empty(list.Columns);
                Assert.Equal(0, host.VisibleItemCount);
                Assert.Equal(2, selectionChanges);
            });
        }

        [Fact]
        public void LoadTableReadsTypesFromColumnNames()
        {
            OnShownList((host, list) =>
            {
                var table = new DataTable();
                // Names carry a "[Type:size]" suffix. With the second argument true, LoadTable
                // strips the suffix from the header and takes the column type from it, even though
                // the cells hold strings.
                table.Columns.Add("Name [System.String:50]");
                table.Columns.Add("Amount [System.Decimal:18]");
                table.Columns.Add("Stamp [System.DateTime:10]");
                table.Columns.Add("Day [System.DateTime:4]");
                table.Columns.Add("Active [System.Boolean:1]");
                table.Columns.Add("ImportHistoryId [System.Int32:4]");
                table.Rows.Add("A", "12.5", "2026-03-04 14:30", "2026-03-04 14:30", "true", "7");
                table.Rows.Add("B", "n/a", "", "2026-03-05", "", "8");
                host.LoadTable(table, true);

                Assert.Equal(new[] { "Name", "Amount", "Stamp", "Day", "Active", "ImportHistoryId" }, list.Columns.Cast<OLVColumn>().Select(c => c.Text));
                Assert.False(list.GetColumn(5).IsVisible);
                Assert.Equal(typeof(DateTime), list.GetColumn(2).DataType);
                object[] rows = list.FilteredObjects.Cast<object>().ToArray();
                // The DateTime column tagged 10 keeps the time, while the one tagged 4 shows only
                // the date; "true" shows as "True".
                Assert.Equal(new[] { "A", "12.5", "2026-03-04 14:30", "2026-03-04", "True" }, Enumerable.Range(0, 5).Select(i => list.GetColumn(i).GetStringValue(rows[0])));
                // Cells that cannot be parsed, such as "n/a" or an empty string, show as empty
                // text.
                Assert.Equal(new[] { "B", "", "", "2026-03-05", "" }, Enumerable.Range(0, 5).Select(i => list.GetColumn(i).GetStringValue(rows[1])));

                var unknown = new DataTable();
                unknown.Columns.Add("Blob [System.Guid:16]");
                // A type name the loader does not handle throws NotImplementedException.
                Assert.Throws<NotImplementedException>(() => host.LoadTable(unknown, true));
            });
        }

        [Fact]
        public void SelectionIsReportedAndFollowsTheRows()
        {
            OnShownList((host, list) =>
            {
                // On an empty list, SelectFirstRow selects nothing and does not throw.
                host.SelectFirstRow();
                Assert.Equal(0, host.SelectedItemCount);

                host.LoadTable(Orders());
                int selectionChanges = 0;
                host.SelectionChanged += (s, e) => selectionChanges++;
                host.SelectFirstRow();
                Assert.Equal(1, host.SelectedItemCount);
                Assert.Equal("Alder Dental, \"North\"", host.TryGetFirstSelectedDataRow()["Customer"]);
                Assert.True(selectionChanges > 0);

                list.SelectedIndex = 2;
                Assert.Equal("Cedar Smiles", host.TryGetFirstSelectedDataRow()["Customer"]);
                Assert.Equal(2, list.SelectedIndex);

                // Only one row matches "smiles", and the selection follows it to index 0. The
                // "birch" filter excludes it, so the selection empties.
                host.TxbFilter_TextChanged("smiles");
                Assert.Equal(0, list.SelectedIndex);
                host.TxbFilter_TextChanged("birch");
                Assert.Null(host.TryGetFirstSelectedDataRow());
            });
        }

        [Fact]
        public void FilteringKeepsMatchingVisibleTextAndHighlightsIt()
        {
            OnShownList((host, list) =>
            {
                host.LoadTable(Orders());
                // Filtering ignores case. FindMatches returns pairs of start and length, so (0, 5)
                // covers the first five letters of the match.
                host.TxbFilter_TextChanged("c");
                host.TxbFilter_TextChanged("CEDAR");
                Assert.Equal(new[] { "Cedar Smiles" }, Customers(list));
                Assert.Equal(new[] { new System.Collections.Generic.KeyValuePair<int, int>(0, 5) }, list.DefaultRenderer.Filter.FindMatches("Cedar Smiles"));

                // Numbers are matched on their displayed text, so "99" hits the amount 89.99.
                // "1005" is only in the hidden ImportHistoryId column, so it matches nothing.
                host.TxbFilter_TextChanged("99");
                Assert.Equal(new[] { "Birch Family Practice" }, Customers(list));
                host.TxbFilter_TextChanged("1005");
                Assert.Empty(Customers(list));

                // With mode 1, "sh" keeps the two Shipped rows. With mode 2, the text acts as a
                // regular expression that matches whole statuses, and the invalid pattern "["
                // yields no rows instead of throwing.
                host.TimedFilter(list, "sh", 1);
                Assert.Equal(new[] { "Birch Family Practice", "Elm Street Dental" }, Customers(list));
                host.TimedFilter(list, "^(open|cancelled)$", 2);
                Assert.Equal(3, host.VisibleItemCount);
                host.TimedFilter(list, "[", 2);
                Assert.Equal(0, host.VisibleItemCount);

                host.TxbFilter_TextChanged(string.Empty);
                Assert.Equal(5, host.VisibleItemCount);
                host.TxbFilter_TextChanged("elm");
                // The filtered row is painted with a highlight, and after ClearFilter the same
                // row, now back at index 4, has none.
                Assert.NotEqual(0, HighlightedPixels(list, 0));
                host.ClearFilter();
                Assert.Equal(5, host.VisibleItemCount);
                Assert.Equal(0, HighlightedPixels(list, 4));

                host.TxbFilter_TextChanged("zzz");
                Assert.Equal(0, host.VisibleItemCount);
                // With no match the virtual list still holds one item, which carries no data row,
                // so nothing can be selected.
                Assert.Equal(1, list.VirtualListSize);
                host.SelectFirstRow();
                Assert.Null(host.TryGetFirstSelectedDataRow());
            });
        }

        [Fact]
        public void GroupsGatherRowsUnderTheFirstVisibleColumn()
        {
            OnShownList((host, list) =>
            {
                host.LoadTable(Orders());
                host.CkbGroups_OnChecked(true);
                // Three group headers plus five rows make 8 items. Groups come from the Status
                // column in alphabetical order, the header's "item"/"items" follows the count, and
                // rows keep their table order within a group.
                Assert.Equal(8, list.VirtualListSize);
                Assert.Equal(5, host.VisibleItemCount);
                Assert.Equal(new[] { "Cancelled (1 item)", "Cancelled", "Open (2 items)", "Open", "Open", "Shipped (2 items)" }, Enumerable.Range(0, 6).Select(i => list.Items[i].Text));
                Assert.Equal(new[] { "Dogwood Orthodontics", "Alder Dental, \"North\"", "Cedar Smiles", "Birch Family Practice", "Elm Street Dental" }, Customers(list));

                list.SelectedIndex = 1;
                Assert.Equal("Alder Dental, \"North\"", host.TryGetFirstSelectedDataRow()["Customer"]);

                host.CkbGroups_OnChecked(false);
                Assert.Equal(5, list.VirtualListSize);
                Assert.Equal("Open", list.Items[0].Text);

                // In List view, grouping stays off even when it is requested.
                list.View = View.List;
                host.CkbGroups_OnChecked(true);
                Assert.False(list.ShowGroups);
            });
        }

        [Fact]
        public void CsvExportWritesTheFilteredRowsQuoted()
        {
            using (var folder = new TempFolder())
            {
                string path = Path.Combine(folder.Path, "orders.csv");
                OnShownList((host, list) =>
                {
                    // Export fails with nothing loaded, with a blank path, and with an empty
                    // filtered result, and in the last case no file is created.
                    Assert.False(host.ExportVisibleToCsv(path));
                    host.LoadTable(Orders());
                    Assert.False(host.ExportVisibleToCsv(" "));

                    host.TxbFilter_TextChanged("open");
                    Assert.True(host.ExportVisibleToCsv(path));
                    host.TxbFilter_TextChanged("zzz");
                    Assert.False(host.ExportVisibleToCsv(Path.Combine(folder.Path, "none.csv")));
                });

                byte[] bytes = File.ReadAllBytes(path);
                // The file starts with a UTF-8 BOM.
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
                // Only the visible, non-empty columns are written, with CRLF line ends. A value
                // containing a comma or quote is wrapped in quotes with its inner quotes doubled.
                Assert.Equal("Status,Customer,Amount,Items,Ordered\r\nOpen,\"Alder Dental, \"\"North\"\"\",120.50,3,2026-03-02\r\nOpen,Cedar Smiles,1045.00,12,2026-03-09\r\n",
                    Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
                Assert.False(File.Exists(Path.Combine(folder.Path, "none.csv")));
            }
        }

        [Fact]
        public void ThemeAppliesPalettesAndKeepsTheLastColumnFilling()
        {
            OnShownList((host, list) =>
            {
                // The theme is applied before any data is loaded, and the list loaded afterwards
                // still carries it.
                host.ApplyModernTheme();
                host.LoadTable(Orders());
                Assert.Equal(Color.FromArgb(255, 255, 255), list.BackColor);
                Assert.Equal(Color.FromArgb(17, 24, 39), list.ForeColor);
                Assert.Equal(Color.FromArgb(248, 250, 252), list.AlternateRowBackColor);
                Assert.Equal(Color.FromArgb(232, 242, 252), list.SelectedBackColor);
                Assert.Equal(Color.FromArgb(240, 246, 253), list.HotItemStyle.BackColor);
                Assert.Equal(Color.FromArgb(238, 244, 251), list.HeaderFormatStyle.Hot.BackColor);
                Assert.True(list.HeaderFormatStyle.Normal.Font.Bold);
                Assert.True(list.EmptyListMsgFont.Italic);

                try
                {
                    // SetColorScheme is static and recolours lists that are already themed, so it
                    // is reset to Light in finally to avoid leaking into other tests.
                    ModernListViewTheme.SetColorScheme(ListViewColorScheme.Dark);
                    Assert.Equal(Color.FromArgb(26, 31, 43), list.BackColor);
                    Assert.Equal(Color.FromArgb(34, 40, 54), list.HeaderFormatStyle.Normal.BackColor);
                }
                finally
                {
                    ModernListViewTheme.SetColorScheme(ListViewColorScheme.Light);
                }

                Assert.Equal(Color.FromArgb(255, 255, 255), list.BackColor);
                var visible = list.Columns.Cast<OLVColumn>().Where(c => c.IsVisible).ToList();
                // After both growing and shrinking the form, the visible column widths must still
                // add up to the client width.
                foreach (int width in new[] { 1100, 900 })
                {
                    list.FindForm().ClientSize = new Size(width, 300);
                    Assert.Equal(list.ClientSize.Width, visible.Sum(c => c.Width));
                }
            });
        }

        [Fact]
        public void ColumnsKeepTheirWidthLimits()
        {
            OnShownList((host, list) =>
            {
                host.LoadTable(Orders());
                OLVColumn amount = list.GetColumn(2);
                // Width is clamped to the limits: 200 becomes 70 and 10 becomes 50. A MaximumWidth
                // of 0 removes the upper limit.
                amount.MaximumWidth = 70;
                amount.MinimumWidth = 50;
                amount.Width = 200;
                Assert.Equal(70, amount.Width);
                amount.Width = 10;
                Assert.Equal(50, amount.Width);
                amount.MaximumWidth = 0;
                amount.Width = 200;
                Assert.Equal(200, amount.Width);

                OLVColumn last = list.GetColumn(4);
                int before = last.Width;
                // Shrinking Amount from 200 to 100 hands the 100 freed pixels to the filling last
                // column.
                amount.Width = 100;
                Assert.Equal(before + 100, last.Width);
            });

            var table = new DataTable();
            table.Columns.Add("Text");
            table.Rows.Add("a\"b");
            table.Rows.Add("line\nbreak");
            var view = UiThread.Run(() =>
            {
                // The list here is never placed in a form. The exporter quotes an embedded quote
                // by doubling it and keeps a line break inside quotes.
                var auto = new FastDataListView { DataSource = table.DefaultView };
                return new OLVExporter(auto, auto.FilteredObjects).ExportTo(OLVExporter.ExportFormat.CSV);
            });
            Assert.Equal("Text\r\n\"a\"\"b\"\r\n\"line\nbreak\"\r\n", view);
        }

        /// <summary>
        /// Draws a row's Customer cell as the list does and counts the pixels on the highlight.
        /// </summary>
        private static int HighlightedPixels(FastDataListView list, int row)
        {
            // The bitmap is 300 by 20 pixels. A pixel counts only if its red exceeds its blue by
            // more than 60, which the white background, whose red equals its blue, never does.
            using (var bitmap = new Bitmap(300, 20))
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                ListViewItem item = list.Items[row];
                var args = new DrawListViewSubItemEventArgs(g, new Rectangle(0, 0, 300, 20), item, item.SubItems[1], row, 1, list.Columns[1], ListViewItemStates.Default);
                // OnDrawSubItem is non-public, so it is looked up on the ObjectListView base type
                // and called through reflection. Column 1 is Customer.
                typeof(RallaLin.ObjectListView.ObjectListView).GetMethod("OnDrawSubItem", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { args });
                return Enumerable.Range(0, 300 * 20).Count(i => { Color c = bitmap.GetPixel(i % 300, i / 300); return c.R - c.B > 60; });
            }
        }

        private static string[] Customers(FastDataListView list) =>
            list.FilteredObjects.Cast<DataRowView>().Select(row => (string)row["Customer"]).ToArray();

        private static DataTable Orders()
        {
            var table = new DataTable("Orders");
            table.Columns.Add("Status", typeof(string));
            table.Columns.Add("Customer", typeof(string));
            table.Columns.Add("Amount", typeof(decimal));
            table.Columns.Add("Items", typeof(int));
            table.Columns.Add("Ordered", typeof(DateTime));
            table.Columns.Add("See release through", typeof(string));
            table.Columns.Add("ImportHistoryId", typeof(int));
            table.Rows.Add("Open", "Alder Dental, \"North\"", 120.50m, 3, new DateTime(2026, 3, 2), "x", 1005);
            table.Rows.Add("Shipped", "Birch Family Practice", 89.99m, 1, new DateTime(2026, 3, 4, 14, 30, 0), "x", 1006);
            table.Rows.Add("Open", "Cedar Smiles", 1045.00m, 12, new DateTime(2026, 3, 9), "x", 1007);
            table.Rows.Add("Cancelled", "Dogwood Orthodontics", 0m, 0, new DateTime(2026, 3, 11, 9, 5, 0), "x", 1008);
            table.Rows.Add("Shipped", "Elm Street Dental", 310.25m, 5, new DateTime(2026, 3, 15), "x", 1009);
            return table;
        }

        /// <summary>
        /// Hosts an ObjListView in a shown form, as a tool does, and hands the test the control and
        /// its inner list.
        /// </summary>
        private static void OnShownList(Action<ObjListView, FastDataListView> test)
        {
            UiThread.Run(() =>
            {
                // The form is shown so the control has handles and a layout when the test runs,
                // and the using disposes it afterwards.
                using (var form = new Form { ClientSize = new Size(900, 300) })
                {
                    var host = new ObjListView { Dock = DockStyle.Fill };
                    form.Controls.Add(host);
                    form.Show();
                    // The host's first child control is the inner list.
                    test(host, (FastDataListView)host.Controls[0]);
                }
            });
        }
    }
}
