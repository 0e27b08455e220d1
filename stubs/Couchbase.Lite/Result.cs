// Stand-in for the Couchbase Lite .NET library, written from the project's callers (not from the maker's code).
// Query results: a row (Result) read by column name or index, and the set of rows (IResultSet).
using System.Collections;

namespace Couchbase.Lite
{
    public interface IResultSet : IEnumerable<Result>, IDisposable
    {
        List<Result> AllResults();
    }

    internal sealed class ResultSet : IResultSet
    {
        private List<Result> rows;

        public ResultSet(List<Result> rows)
        {
            this.rows = rows;
        }

        public List<Result> AllResults() => rows.ToList();
        public IEnumerator<Result> GetEnumerator() => rows.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
            rows = new List<Result>();
        }
    }

    /// <summary>One row. A MISSING column reads as null and is left out of ToDictionary / ToJSON.</summary>
    public sealed class Result : IEnumerable<KeyValuePair<string, object?>>
    {
        private readonly List<string> names;
        private readonly List<object?> values;
        private readonly Database db;

        internal Result(List<string> names, List<object?> values, Database db)
        {
            this.names = names;
            this.values = values;
            this.db = db;
        }

        private object? Raw(int index) => index >= 0 && index < values.Count ? values[index] : Values.Missing;
        private object? Raw(string key) => Raw(names.IndexOf(key));

        public object? GetValue(int index) => Values.ToPublic(Raw(index), db, false);
        public object? GetValue(string key) => Values.ToPublic(Raw(key), db, false);
        public string? GetString(int index) => Raw(index) as string;
        public string? GetString(string key) => Raw(key) as string;
        public int GetInt(int index) => Values.ToInt(Raw(index));

        public Dictionary<string, object?> ToDictionary()
        {
            var d = new Dictionary<string, object?>();
            for (int i = 0; i < names.Count; i++)
            {
                if (!ReferenceEquals(values[i], Values.Missing)) d.TryAdd(names[i], Values.ToPlain(values[i], db));
            }
            return d;
        }

        public string ToJSON()
        {
            var d = new Dictionary<string, object?>();
            for (int i = 0; i < names.Count; i++) d.TryAdd(names[i], values[i]);
            return Values.ToJson(d);
        }

        public IEnumerator<KeyValuePair<string, object?>> GetEnumerator()
        {
            return ToDictionary().Keys.Select(k => new KeyValuePair<string, object?>(k, GetValue(k))).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
