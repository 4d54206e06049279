/*
 * Example host of ObjListView: a form with the list filled by LoadTable from a small table made in
 * code, a filter box, a groups check box, a CSV export button and a light/dark toggle.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using RallaLin.ObjectListView.Theming;
using RallaLin.ObjectListView.UserControls;

namespace RallaLin.ObjectListView.Example
{
    /// <summary>
    /// WinForms needs a single-threaded apartment on the UI thread for the SaveFileDialog that the
    /// export button opens.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new ExampleForm());
        }
    }

    internal class ExampleForm : Form
    {
        private readonly ObjListView _list = new ObjListView { Dock = DockStyle.Fill };

        public ExampleForm()
        {
            Text = "ObjListView example";
            ClientSize = new Size(760, 360);

            var filter = new TextBox { Width = 200 };
            var groups = new CheckBox { Text = "Groups", AutoSize = true };
            var dark = new CheckBox { Text = "Dark", AutoSize = true };
            var export = new Button { Text = "Export CSV...", AutoSize = true };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(4) };
            bar.Controls.AddRange(new Control[] { new Label { Text = "Filter:", AutoSize = true, Margin = new Padding(3, 7, 0, 0) }, filter, groups, dark, export });
            // WinForms docks the last-added control first. The top bar therefore takes its strip
            // before the list fills the rest of the form. If the two Add calls were swapped, the
            // list would lie under the bar.
            Controls.Add(_list);
            Controls.Add(bar);

            // Each handler passes the control's current state to the list on every change, so the
            // list always follows the box and check box.
            filter.TextChanged += (sender, args) => _list.TxbFilter_TextChanged(filter.Text);
            groups.CheckedChanged += (sender, args) => _list.CkbGroups_OnChecked(groups.Checked);
            // SetColorScheme is a static call on ModernListViewTheme, not on _list.
            // ApplyModernTheme below is what ties the list to the theme.
            dark.CheckedChanged += (sender, args) => ModernListViewTheme.SetColorScheme(dark.Checked ? ListViewColorScheme.Dark : ListViewColorScheme.Light);
            export.Click += (sender, args) =>
            {
                using (var dialog = new SaveFileDialog { Filter = "CSV files|*.csv", FileName = "orders.csv" })
                {
                    // On Cancel nothing is written. Otherwise the list exports to the path the
                    // user chose, which defaults to orders.csv.
                    if (dialog.ShowDialog(this) == DialogResult.OK) _list.ExportVisibleToCsv(dialog.FileName);
                }
            };

            // The theme is applied at construction, while the data waits for Shown.
            _list.ApplyModernTheme();
            // Columns are sized to their content, which needs the list's window.
            Shown += (sender, args) => _list.LoadTable(CreateOrders());
        }

        /// <summary>
        /// The rows are chosen to exercise the list. "Open" and "Shipped" each occur twice, so
        /// grouping gives groups of more than one row. One customer holds a comma and quotes, which
        /// the CSV export must quote. Dates come both with and without a time of day.
        /// </summary>
        private static DataTable CreateOrders()
        {
            var table = new DataTable("Orders");
            table.Columns.Add("Status", typeof(string));
            table.Columns.Add("Customer", typeof(string));
            table.Columns.Add("Amount", typeof(decimal));
            table.Columns.Add("Items", typeof(int));
            table.Columns.Add("Ordered", typeof(DateTime));
            table.Columns.Add("ImportHistoryId", typeof(int));
            table.Rows.Add("Open", "Alder Dental, \"North\"", 120.50m, 3, new DateTime(2026, 3, 2), 1);
            table.Rows.Add("Shipped", "Birch Family Practice", 89.99m, 1, new DateTime(2026, 3, 4, 14, 30, 0), 2);
            table.Rows.Add("Open", "Cedar Smiles", 1045.00m, 12, new DateTime(2026, 3, 9), 3);
            table.Rows.Add("Cancelled", "Dogwood Orthodontics", 0m, 0, new DateTime(2026, 3, 11, 9, 5, 0), 4);
            table.Rows.Add("Shipped", "Elm Street Dental", 310.25m, 5, new DateTime(2026, 3, 15), 5);
            return table;
        }
    }
}
