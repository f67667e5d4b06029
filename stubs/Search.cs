// Stand-in, not SharePoint: the search of the stand-in client library. It searches what the
// in-memory site holds when the batch runs and evaluates the KQL that the library sends.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.SharePoint.Client.Utilities
{
    /// <summary>
    /// Turns a keyword query into a parsed KQL predicate, applies it to property bags built from
    /// every item of the site's lists, and returns the requested slice of the matches as a single
    /// result table.
    /// </summary>
    public static class HttpUtility
    {
        // Encodes a URL path: spaces, control and non-ASCII characters (as UTF-8), and '#' and '?'
        // unless allowHashQuery.
        public static string UrlPathEncode(string str, bool allowHashQuery)
        {
            StringBuilder encoded = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(str))
            {
                bool escape = b <= 0x20 || b >= 0x7f || b == '"' || (!allowHashQuery && (b == '#' || b == '?'));
                encoded.Append(escape ? "%" + b.ToString("X2") : ((char)b).ToString());
            }
            return encoded.ToString();
        }
    }
}

namespace Microsoft.SharePoint.Client.Search.Query
{
    public class KeywordQuery
    {
        public KeywordQuery(ClientContext context)
        {
            SelectProperties = new List<string>();
        }

        public string QueryText { get; set; }
        public int RowLimit { get; set; }
        public int RowsPerPage { get; set; }
        public int StartRow { get; set; }
        public bool TrimDuplicates { get; set; }
        public int SummaryLength { get; set; }
        public bool EnableStemming { get; set; }
        public int MaxSnippetLength { get; set; }
        public List<string> SelectProperties { get; private set; }
    }

    public class ResultTable : ClientValueObject
    {
        public IEnumerable<IDictionary<string, object>> ResultRows { get; internal set; }
        public int TotalRows { get; internal set; }
    }

    public class ResultTableCollection : ClientValueObjectCollection<ResultTable>
    {
    }

    public class SearchExecutor
    {
        static readonly string[] defaultProperties = { "Title", "Path", "Size", "ParentLink", "IsDocument", "IsContainer", "LastModifiedTime", "ContentTypeId", "contentclass" };
        readonly ClientContext context;

        public SearchExecutor(ClientContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Only QueryText, StartRow, RowLimit and SelectProperties are read; TrimDuplicates,
        /// stemming and the summary and snippet settings have no effect, and matches are ordered by
        /// Path rather than by relevance rank as in SharePoint search.
        /// </summary>
        public ClientResult<ResultTableCollection> ExecuteQuery(KeywordQuery query)
        {
            string text = query.QueryText;
            int start = query.StartRow;
            int limit = query.RowLimit;
            string[] select = query.SelectProperties.Count > 0 ? query.SelectProperties.ToArray() : defaultProperties;
            ClientResult<ResultTableCollection> result = new ClientResult<ResultTableCollection>();
            context.Queue(() =>
            {
                Kql.Node condition = new Kql(text).Parse();
                List<Dictionary<string, object>> matches = Documents(context.SiteData).Where(d => condition(d))
                    .OrderBy(d => (string)d["Path"], StringComparer.OrdinalIgnoreCase).ToList();
                List<IDictionary<string, object>> rows = matches.Skip(start).Take(limit).Select(d =>
                {
                    IDictionary<string, object> row = new Dictionary<string, object> { { "DocId", d["DocId"] } };
                    foreach (string name in select)
                    {
                        object value;
                        row[name] = d.TryGetValue(name, out value) ? value : null;
                    }
                    return row;
                }).ToList();
                ResultTableCollection tables = new ResultTableCollection();
                tables.Items.Add(new ResultTable { ResultRows = rows, TotalRows = matches.Count });
                result.Value = tables;
            });
            return result;
        }

        // Every folder and file in the site's libraries and every item in its lists, with the
        // managed properties that search keeps for it.
        static IEnumerable<Dictionary<string, object>> Documents(SSite site)
        {
            foreach (SList list in site.AllLists())
            {
                foreach (SItem item in list.Items)
                {
                    Dictionary<string, object> doc = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (KeyValuePair<string, object> field in item.Values) doc[field.Key] = field.Value;
                    bool document = list.IsLibrary && !item.IsFolder;
                    doc["Path"] = site.Authority + Utilities.HttpUtility.UrlPathEncode(list.IsLibrary ? item.Url : list.RootUrl + "/DispForm.aspx", false) + (list.IsLibrary ? "" : "?ID=" + item.Id);
                    doc["ParentLink"] = site.Authority + Utilities.HttpUtility.UrlPathEncode(list.IsLibrary ? item.DirUrl : list.RootUrl, false);
                    doc["DocId"] = (long)item.DocId;
                    doc["IsDocument"] = document;
                    doc["IsContainer"] = item.IsFolder;
                    doc["Filename"] = list.IsLibrary ? item.Leaf : null;
                    doc["FileExtension"] = document ? Path.GetExtension(item.Leaf).TrimStart('.') : null;
                    doc["Size"] = item.Content == null ? 0L : (long)item.Content.Length;
                    doc["LastModifiedTime"] = item.Modified;
                    doc["Title"] = item.Values["Title"] ?? (list.IsLibrary ? item.Leaf : null);
                    doc["contentclass"] = list.IsLibrary ? "STS_ListItem_DocumentLibrary" : "STS_ListItem";
                    yield return doc;
                }
            }
        }
    }

    // KQL as the library writes it: prop:value, prop: 'value', prop:"value", a trailing * for a
    // prefix match, * inside quotes as a wildcard, AND, parentheses, and terms side by side
    // meaning AND. Matching is case-insensitive; path: compares URL-decoded.
    internal class Kql
    {
        internal delegate bool Node(Dictionary<string, object> document);

        readonly string text;
        int pos;

        internal Kql(string text)
        {
            this.text = text ?? "";
        }

        internal Node Parse()
        {
            Node node = Sequence();
            SkipSpace();
            if (pos < text.Length) throw new ServerException("Your query is malformed. Please rephrase your query.");
            return node;
        }

        void SkipSpace()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
        }

        bool Keyword(string word)
        {
            SkipSpace();
            if (string.Compare(text, pos, word, 0, word.Length, StringComparison.Ordinal) == 0 && pos + word.Length < text.Length && char.IsWhiteSpace(text[pos + word.Length]))
            {
                pos += word.Length;
                return true;
            }
            return false;
        }

        Node Sequence()
        {
            List<Node> terms = new List<Node>();
            while (true)
            {
                SkipSpace();
                if (pos >= text.Length || text[pos] == ')') break;
                // OR and NOT are not operators here, unlike SharePoint KQL, which supports both.
                if (Keyword("AND")) continue;
                terms.Add(Term());
            }
            return d => terms.All(t => t(d));
        }

        Node Term()
        {
            if (text[pos] == '(')
            {
                pos++;
                Node inner = Sequence();
                SkipSpace();
                if (pos >= text.Length || text[pos] != ')') throw new ServerException("Your query is malformed. Please rephrase your query.");
                pos++;
                return inner;
            }
            int colon = text.IndexOf(':', pos);
            // A term without a property restriction is rejected, unlike SharePoint, which treats
            // it as a free-text search.
            if (colon < 0) throw new ServerException("Your query is malformed. Please rephrase your query.");
            string property = text.Substring(pos, colon - pos).Trim();
            pos = colon + 1;
            SkipSpace();
            string value;
            if (pos < text.Length && (text[pos] == '"' || text[pos] == '\''))
            {
                char quote = text[pos];
                int end = text.IndexOf(quote, pos + 1);
                if (end < 0) throw new ServerException("Your query is malformed. Please rephrase your query.");
                value = text.Substring(pos + 1, end - pos - 1);
                pos = end + 1;
                if (pos < text.Length && text[pos] == '*')
                {
                    value += "*";
                    pos++;
                }
            }
            else
            {
                int start = pos;
                while (pos < text.Length && !char.IsWhiteSpace(text[pos]) && text[pos] != ')') pos++;
                value = text.Substring(start, pos - start);
            }
            bool path = string.Equals(property, "path", StringComparison.OrdinalIgnoreCase);
            string pattern = "^" + Regex.Escape(path ? Uri.UnescapeDataString(value) : value).Replace("\\*", ".*") + "$";
            Regex regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return d =>
            {
                object found;
                if (!d.TryGetValue(property, out found) || found == null) return false;
                string actual = Convert.ToString(found, CultureInfo.InvariantCulture);
                return regex.IsMatch(path ? Uri.UnescapeDataString(actual) : actual);
            };
        }
    }
}
