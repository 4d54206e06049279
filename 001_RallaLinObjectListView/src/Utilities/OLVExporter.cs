/*
 * Writes the models of a list as CSV text: a header line of the visible columns' titles, then one
 * line per model with each visible column's display text. Fields holding a comma, a quote or a
 * line break are quoted, with quotes doubled; lines end in CRLF.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;

namespace RallaLin.ObjectListView.Utilities
{
    public class OLVExporter
    {
        private readonly ObjectListView _listView;
        private readonly IEnumerable _models;

        public enum ExportFormat
        {
            CSV
        }

        public OLVExporter(ObjectListView olv, IEnumerable models)
        {
            _listView = olv;
            _models = models;
        }

        public string ExportTo(ExportFormat format)
        {
            OLVColumn[] columns = _listView.Columns.OfType<OLVColumn>().Where(column => column.IsVisible).ToArray();
            var csv = new StringBuilder();
            csv.Append(string.Join(",", columns.Select(column => Quote(column.Text)))).Append("\r\n");
            foreach (object model in _models)
            {
                csv.Append(string.Join(",", columns.Select(column => Quote(column.GetStringValue(model))))).Append("\r\n");
            }

            return csv.ToString();
        }

        private static string Quote(string field)
        {
            return field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";
        }
    }
}
