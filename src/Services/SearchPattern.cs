using System;
using System.Text.RegularExpressions;

namespace FileView.Services
{
    /// <summary>
    /// One search query. A query with a '/' or '\' is matched against the path relative to the
    /// searched root, any other against the name. With '*' or '?' it is a wildcard over the whole
    /// name or path; without them it matches anywhere inside.
    /// </summary>
    internal sealed class SearchPattern
    {
        private readonly string _query;
        private readonly bool _matchesPath;
        private readonly StringComparison _comparison;
        private readonly Regex? _wildcard;

        private SearchPattern(string query, bool matchesPath, StringComparison comparison, Regex? wildcard)
        {
            _query = query;
            _matchesPath = matchesPath;
            _comparison = comparison;
            _wildcard = wildcard;
        }

        public static SearchPattern Create(string query, bool matchCase)
        {
            // Relative paths use '/', so a query typed with '\' is matched the same way.
            string normalized = query.Replace('\\', '/');
            Regex? wildcard = null;
            if (normalized.IndexOfAny(new[] { '*', '?' }) >= 0)
            {
                string regex = "^" + Regex.Escape(normalized).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
                var options = RegexOptions.CultureInvariant | RegexOptions.Singleline;
                wildcard = new Regex(regex, matchCase ? options : options | RegexOptions.IgnoreCase);
            }

            return new SearchPattern(
                normalized,
                normalized.IndexOf('/') >= 0,
                matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase,
                wildcard);
        }

        public bool IsMatch(string name, string relativePath)
        {
            string text = _matchesPath ? relativePath : name;
            return _wildcard?.IsMatch(text) ?? text.IndexOf(_query, _comparison) >= 0;
        }
    }
}
