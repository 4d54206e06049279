/*
 * An ObjectListView over a DataTable or DataView: its models are the view's DataRowViews. With
 * AutoGenerateColumns on, binding a source to a list without columns adds one column per table
 * column that reads the row's value.
 */
using System.Data;
using System.Linq;

namespace RallaLin.ObjectListView.UserControls
{
    public class FastDataListView : ObjectListView
    {
        private object _dataSource;

        public bool AutoGenerateColumns { get; set; } = true;

        /// <summary>
        /// A DataTable (its default view is shown), a DataView, or null for no rows.
        /// </summary>
        public object DataSource
        {
            get => _dataSource;
            set
            {
                _dataSource = value;
                DataView view = value as DataView ?? (value as DataTable)?.DefaultView;
                if (view != null && AutoGenerateColumns && Columns.Count == 0)
                {
                    foreach (DataColumn dataColumn in view.Table.Columns)
                    {
                        string name = dataColumn.ColumnName;
                        Columns.Add(new OLVColumn { Text = name, DataType = dataColumn.DataType, AspectGetter = row => ((DataRowView)row)[name] });
                    }
                }

                SetObjects(view?.Cast<DataRowView>().ToList());
            }
        }
    }
}
