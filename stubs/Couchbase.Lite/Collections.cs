// Stand-in for the Couchbase Lite .NET library, written from the project's callers (not from the maker's code).
// Dictionaries and arrays, read-only and mutable, over the raw value model of Values.cs.
using System.Collections;

namespace Couchbase.Lite
{
    public interface IDictionaryObject : IEnumerable<KeyValuePair<string, object?>>
    {
        object? GetValue(string key);
        string? GetString(string key);
    }

    public interface IMutableDictionary : IDictionaryObject
    {
        IMutableDictionary SetArray(string key, ArrayObject? value);
    }

    public class DictionaryObject : IDictionaryObject
    {
        internal Dictionary<string, object?> Data;
        internal Database? Db;
        private readonly bool mutable;

        internal DictionaryObject(Dictionary<string, object?> data, Database? db, bool mutable = false)
        {
            Data = data;
            Db = db;
            this.mutable = mutable;
        }

        private object? Raw(string key) => Data.TryGetValue(key, out var v) ? v : null;

        /// <summary>Sets one key (the setters of the mutable dictionary and document).</summary>
        internal void Put(string key, object? value) => Data[key] = Values.ToRaw(value);

        /// <summary>Replaces the whole content.</summary>
        internal void PutAll(IDictionary<string, object?> data)
        {
            Data.Clear();
            foreach (var kv in data) Put(kv.Key, kv.Value);
        }

        public object? GetValue(string key) => Values.ToPublic(Raw(key), Db, mutable);
        public string? GetString(string key) => Raw(key) as string;
        public int GetInt(string key) => Values.ToInt(Raw(key));
        public bool GetBoolean(string key) => Values.ToBool(Raw(key));
        public ArrayObject? GetArray(string key) => GetValue(key) as ArrayObject;
        public Dictionary<string, object?> ToDictionary() => (Dictionary<string, object?>)Values.ToPlain(Data, Db)!;

        public IEnumerator<KeyValuePair<string, object?>> GetEnumerator()
        {
            return Data.Keys.ToList().Select(k => new KeyValuePair<string, object?>(k, GetValue(k))).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MutableDictionaryObject : DictionaryObject, IMutableDictionary
    {
        public MutableDictionaryObject(IDictionary<string, object?> data) : base(new Dictionary<string, object?>(), null, true)
        {
            PutAll(data);
        }

        internal MutableDictionaryObject(Dictionary<string, object?> data, Database? db) : base(data, db, true)
        {
        }

        /// <summary>
        /// In this stub SetArray can be called only through the IMutableDictionary interface, while
        /// Couchbase Lite's MutableDictionaryObject has it as a public method.
        /// </summary>
        IMutableDictionary IMutableDictionary.SetArray(string key, ArrayObject? value)
        {
            Put(key, value);
            return this;
        }
    }

    public class ArrayObject : IEnumerable<object?>
    {
        internal List<object?> Data;
        internal Database? Db;
        private readonly bool mutable;

        internal ArrayObject(List<object?> data, Database? db, bool mutable = false)
        {
            Data = data;
            Db = db;
            this.mutable = mutable;
        }

        public int Count => Data.Count;
        public object? GetValue(int index) => Values.ToPublic(Data[index], Db, mutable);
        public DictionaryObject? GetDictionary(int index) => GetValue(index) as DictionaryObject;
        public List<object?> ToList() => (List<object?>)Values.ToPlain(Data, Db)!;

        public IEnumerator<object?> GetEnumerator()
        {
            for (int i = 0; i < Data.Count; i++) yield return GetValue(i);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MutableArrayObject : ArrayObject
    {
        public MutableArrayObject() : base(new List<object?>(), null, true)
        {
        }

        internal MutableArrayObject(List<object?> data, Database? db) : base(data, db, true)
        {
        }

        public MutableArrayObject AddValue(object? value) { Data.Add(Values.ToRaw(value)); return this; }
        public MutableArrayObject AddString(string? value) => AddValue(value);
        public MutableArrayObject AddInt(int value) => AddValue(value);
        public MutableArrayObject AddLong(long value) => AddValue(value);
        public MutableArrayObject AddDouble(double value) => AddValue(value);
        public MutableArrayObject AddBoolean(bool value) => AddValue(value);
        public MutableArrayObject AddDate(DateTimeOffset value) => AddValue(value);
        public MutableArrayObject AddDictionary(DictionaryObject? value) => AddValue(value);
    }
}
