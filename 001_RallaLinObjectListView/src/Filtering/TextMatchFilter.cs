/*
 * Keeps the rows of a list whose display text, in any visible searchable column, contains the
 * text, starts with it, or matches it as a regular expression, ignoring case. An invalid pattern
 * matches nothing. FindMatches gives the matched stretches of one cell's text for highlighting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Pattern = System.Text.RegularExpressions.Regex;

namespace RallaLin.ObjectListView.Filtering
{
    public class TextMatchFilter
    {
        private readonly ObjectListView _listView;
        private readonly Pattern _pattern;

        private TextMatchFilter(ObjectListView listView, Pattern pattern)
        {
            _listView = listView;
            _pattern = pattern;
        }

        public static TextMatchFilter Contains(ObjectListView olv, string text) =>
            new TextMatchFilter(olv, new Pattern(Pattern.Escape(text), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));

        public static TextMatchFilter Prefix(ObjectListView olv, string text) =>
            new TextMatchFilter(olv, new Pattern("^" + Pattern.Escape(text), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));

        public static TextMatchFilter Regex(ObjectListView olv, string pattern)
        {
            try
            {
                return new TextMatchFilter(olv, new Pattern(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
            }
            catch (ArgumentException)
            {
                return new TextMatchFilter(olv, null);
            }
        }

        public bool Filter(object model)
        {
            return _pattern != null && _listView.Columns.OfType<OLVColumn>()
                .Any(column => column.IsVisible && column.Searchable && _pattern.IsMatch(column.GetStringValue(model)));
        }

        /// <summary>
        /// The (start, length) stretches of the text that the filter matched; empty matches are left
        /// out.
        /// </summary>
        public IEnumerable<KeyValuePair<int, int>> FindMatches(string text)
        {
            if (_pattern == null || string.IsNullOrEmpty(text)) yield break;
            foreach (Match match in _pattern.Matches(text))
            {
                if (match.Length > 0) yield return new KeyValuePair<int, int>(match.Index, match.Length);
            }
        }
    }
}
