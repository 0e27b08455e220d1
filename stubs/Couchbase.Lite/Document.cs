// Stand-in for the Couchbase Lite .NET library, written from the project's callers (not from the maker's code).
// Documents: a read-only Document (as stored) and a MutableDocument to build or change one.
using System.Collections;

namespace Couchbase.Lite
{
    public class Document : IDictionaryObject, IDisposable
    {
        internal DictionaryObject Props;

        internal Document(string id, string? revisionId, ulong sequence, DictionaryObject props)
        {
            Id = id;
            RevisionID = revisionId;
            Sequence = sequence;
            Props = props;
        }

        public string Id { get; }
        public string? RevisionID { get; internal set; }
        public ulong Sequence { get; internal set; }

        public int Count => Props.Count;
        public ICollection<string> Keys => Props.Keys;
        public bool Contains(string key) => Props.Contains(key);
        public object? GetValue(string key) => Props.GetValue(key);
        public string? GetString(string key) => Props.GetString(key);
        public int GetInt(string key) => Props.GetInt(key);
        public long GetLong(string key) => Props.GetLong(key);
        public double GetDouble(string key) => Props.GetDouble(key);
        public bool GetBoolean(string key) => Props.GetBoolean(key);
        public DateTimeOffset GetDate(string key) => Props.GetDate(key);
        public ArrayObject? GetArray(string key) => Props.GetArray(key);
        public DictionaryObject? GetDictionary(string key) => Props.GetDictionary(key);
        public Blob? GetBlob(string key) => Props.GetBlob(key);
        public Dictionary<string, object?> ToDictionary() => Props.ToDictionary();
        public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => Props.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public MutableDocument ToMutable()
        {
            var data = (Dictionary<string, object?>)Values.DeepCopy(Props.Data)!;
            return new MutableDocument(Id, RevisionID, Sequence, new MutableDictionaryObject(data, Props.Db));
        }

        /// <summary>The body as JSON; a blob appears as its metadata dictionary.</summary>
        public string ToJSON() => Values.ToJson(Props.Data);

        /// <summary>Drops the link to the database (blob contents are no longer loaded through it).</summary>
        public void Dispose()
        {
            Props.Db = null;
        }
    }

    public sealed class MutableDocument : Document, IMutableDictionary
    {
        public MutableDocument() : this(null)
        {
        }

        public MutableDocument(string? id)
            : base(id ?? NewId(), null, 0, new MutableDictionaryObject())
        {
        }

        public MutableDocument(string? id, IDictionary<string, object?> data) : this(id)
        {
            SetData(data);
        }

        internal MutableDocument(string id, string? revisionId, ulong sequence, MutableDictionaryObject props)
            : base(id, revisionId, sequence, props)
        {
        }

        private static string NewId()
        {
            return "-" + Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private MutableDictionaryObject M => (MutableDictionaryObject)Props;

        public MutableDocument SetValue(string key, object? value) { M.SetValue(key, value); return this; }
        public MutableDocument SetString(string key, string? value) { M.SetString(key, value); return this; }
        public MutableDocument SetInt(string key, int value) { M.SetInt(key, value); return this; }
        public MutableDocument SetLong(string key, long value) { M.SetLong(key, value); return this; }
        public MutableDocument SetDouble(string key, double value) { M.SetDouble(key, value); return this; }
        public MutableDocument SetBoolean(string key, bool value) { M.SetBoolean(key, value); return this; }
        public MutableDocument SetDate(string key, DateTimeOffset value) { M.SetDate(key, value); return this; }
        public MutableDocument SetArray(string key, ArrayObject? value) { M.SetArray(key, value); return this; }
        public MutableDocument SetDictionary(string key, DictionaryObject? value) { M.SetDictionary(key, value); return this; }
        public MutableDocument SetBlob(string key, Blob? value) { M.SetBlob(key, value); return this; }
        public MutableDocument SetData(IDictionary<string, object?> data) { M.SetData(data); return this; }
        public MutableDocument SetJSON(string json) { M.SetJSON(json); return this; }
        public MutableDocument Remove(string key) { M.Remove(key); return this; }

        IMutableDictionary IMutableDictionary.SetValue(string key, object? value) => SetValue(key, value);
        IMutableDictionary IMutableDictionary.SetString(string key, string? value) => SetString(key, value);
        IMutableDictionary IMutableDictionary.SetInt(string key, int value) => SetInt(key, value);
        IMutableDictionary IMutableDictionary.SetLong(string key, long value) => SetLong(key, value);
        IMutableDictionary IMutableDictionary.SetDouble(string key, double value) => SetDouble(key, value);
        IMutableDictionary IMutableDictionary.SetBoolean(string key, bool value) => SetBoolean(key, value);
        IMutableDictionary IMutableDictionary.SetDate(string key, DateTimeOffset value) => SetDate(key, value);
        IMutableDictionary IMutableDictionary.SetArray(string key, ArrayObject? value) => SetArray(key, value);
        IMutableDictionary IMutableDictionary.SetDictionary(string key, DictionaryObject? value) => SetDictionary(key, value);
        IMutableDictionary IMutableDictionary.SetBlob(string key, Blob? value) => SetBlob(key, value);
        IMutableDictionary IMutableDictionary.SetData(IDictionary<string, object?> data) => SetData(data);
        IMutableDictionary IMutableDictionary.SetJSON(string json) => SetJSON(json);
        IMutableDictionary IMutableDictionary.Remove(string key) => Remove(key);
    }
}
