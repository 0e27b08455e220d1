// Stand-in for the Couchbase Lite .NET library, written from the project's callers (not from the maker's code).
// Documents: a read-only Document (as stored) and a MutableDocument to build or change one. A document is
// a dictionary (DictionaryObject) with an id, a revision and a sequence.
namespace Couchbase.Lite
{
    public class Document : DictionaryObject, IDisposable
    {
        internal Document(string id, string? revisionId, ulong sequence, Dictionary<string, object?> data, Database? db, bool mutable = false)
            : base(data, db, mutable)
        {
            Id = id;
            RevisionID = revisionId;
            Sequence = sequence;
        }

        public string Id { get; }
        public string? RevisionID { get; internal set; }
        public ulong Sequence { get; internal set; }

        public MutableDocument ToMutable()
        {
            return new MutableDocument(Id, RevisionID, Sequence, (Dictionary<string, object?>)Values.DeepCopy(Data)!, Db);
        }

        /// <summary>The body as JSON; a blob appears as its metadata dictionary.</summary>
        public string ToJSON() => Values.ToJson(Data);

        /// <summary>Drops the link to the database (blob contents are no longer loaded through it).</summary>
        public void Dispose()
        {
            Db = null;
        }
    }

    public sealed class MutableDocument : Document, IMutableDictionary
    {
        public MutableDocument() : this(null)
        {
        }

        public MutableDocument(string? id)
            : base(id ?? NewId(), null, 0, new Dictionary<string, object?>(), null, true)
        {
        }

        public MutableDocument(string? id, IDictionary<string, object?> data) : this(id)
        {
            SetData(data);
        }

        internal MutableDocument(string id, string? revisionId, ulong sequence, Dictionary<string, object?> data, Database? db)
            : base(id, revisionId, sequence, data, db, true)
        {
        }

        private static string NewId()
        {
            return "-" + Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public MutableDocument SetValue(string key, object? value) { Put(key, value); return this; }
        public MutableDocument SetString(string key, string? value) { Put(key, value); return this; }
        public MutableDocument SetInt(string key, int value) { Put(key, value); return this; }
        public MutableDocument SetLong(string key, long value) { Put(key, value); return this; }
        public MutableDocument SetDouble(string key, double value) { Put(key, value); return this; }
        public MutableDocument SetBoolean(string key, bool value) { Put(key, value); return this; }
        public MutableDocument SetDate(string key, DateTimeOffset value) { Put(key, value); return this; }
        public MutableDocument SetArray(string key, ArrayObject? value) { Put(key, value); return this; }
        public MutableDocument SetDictionary(string key, DictionaryObject? value) { Put(key, value); return this; }
        public MutableDocument SetData(IDictionary<string, object?> data) { PutAll(data); return this; }
        public MutableDocument Remove(string key) { Data.Remove(key); return this; }

        IMutableDictionary IMutableDictionary.SetArray(string key, ArrayObject? value) => SetArray(key, value);
    }
}
