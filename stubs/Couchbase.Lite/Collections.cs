// Stand-in for the Couchbase Lite .NET library, written from the project's callers (not from the maker's code).
// Dictionaries and arrays, read-only and mutable, over the raw value model of Values.cs.
using System.Collections;

namespace Couchbase.Lite
{
    public interface IDictionaryObject : IEnumerable<KeyValuePair<string, object?>>
    {
        int Count { get; }
        ICollection<string> Keys { get; }
        bool Contains(string key);
        object? GetValue(string key);
        string? GetString(string key);
        int GetInt(string key);
        long GetLong(string key);
        double GetDouble(string key);
        bool GetBoolean(string key);
        DateTimeOffset GetDate(string key);
        ArrayObject? GetArray(string key);
        DictionaryObject? GetDictionary(string key);
        Blob? GetBlob(string key);
        Dictionary<string, object?> ToDictionary();
    }

    public interface IMutableDictionary : IDictionaryObject
    {
        IMutableDictionary SetValue(string key, object? value);
        IMutableDictionary SetString(string key, string? value);
        IMutableDictionary SetInt(string key, int value);
        IMutableDictionary SetLong(string key, long value);
        IMutableDictionary SetDouble(string key, double value);
        IMutableDictionary SetBoolean(string key, bool value);
        IMutableDictionary SetDate(string key, DateTimeOffset value);
        IMutableDictionary SetArray(string key, ArrayObject? value);
        IMutableDictionary SetDictionary(string key, DictionaryObject? value);
        IMutableDictionary SetBlob(string key, Blob? value);
        IMutableDictionary SetData(IDictionary<string, object?> data);
        IMutableDictionary SetJSON(string json);
        IMutableDictionary Remove(string key);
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

        public int Count => Data.Count;
        public ICollection<string> Keys => Data.Keys.ToList();
        public bool Contains(string key) => Data.ContainsKey(key);
        public object? GetValue(string key) => Values.ToPublic(Raw(key), Db, mutable);
        public string? GetString(string key) => Raw(key) as string;
        public int GetInt(string key) => Values.ToInt(Raw(key));
        public long GetLong(string key) => Values.ToLong(Raw(key));
        public double GetDouble(string key) => Values.ToDouble(Raw(key));
        public bool GetBoolean(string key) => Values.ToBool(Raw(key));
        public DateTimeOffset GetDate(string key) => Values.ToDate(Raw(key));
        public ArrayObject? GetArray(string key) => GetValue(key) as ArrayObject;
        public DictionaryObject? GetDictionary(string key) => GetValue(key) as DictionaryObject;
        public Blob? GetBlob(string key) => GetValue(key) as Blob;
        public Dictionary<string, object?> ToDictionary() => (Dictionary<string, object?>)Values.ToPlain(Data, Db)!;

        public IEnumerator<KeyValuePair<string, object?>> GetEnumerator()
        {
            return Data.Keys.ToList().Select(k => new KeyValuePair<string, object?>(k, GetValue(k))).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MutableDictionaryObject : DictionaryObject, IMutableDictionary
    {
        public MutableDictionaryObject() : base(new Dictionary<string, object?>(), null, true)
        {
        }

        public MutableDictionaryObject(IDictionary<string, object?> data) : this()
        {
            SetData(data);
        }

        internal MutableDictionaryObject(Dictionary<string, object?> data, Database? db) : base(data, db, true)
        {
        }

        public MutableDictionaryObject SetValue(string key, object? value) { Data[key] = Values.ToRaw(value); return this; }
        public MutableDictionaryObject SetString(string key, string? value) => SetValue(key, value);
        public MutableDictionaryObject SetInt(string key, int value) => SetValue(key, value);
        public MutableDictionaryObject SetLong(string key, long value) => SetValue(key, value);
        public MutableDictionaryObject SetDouble(string key, double value) => SetValue(key, value);
        public MutableDictionaryObject SetBoolean(string key, bool value) => SetValue(key, value);
        public MutableDictionaryObject SetDate(string key, DateTimeOffset value) => SetValue(key, value);
        public MutableDictionaryObject SetArray(string key, ArrayObject? value) => SetValue(key, value);
        public MutableDictionaryObject SetDictionary(string key, DictionaryObject? value) => SetValue(key, value);
        public MutableDictionaryObject SetBlob(string key, Blob? value) => SetValue(key, value);
        public MutableDictionaryObject SetData(IDictionary<string, object?> data) { Data.Clear(); foreach (var kv in data) Data[kv.Key] = Values.ToRaw(kv.Value); return this; }
        public MutableDictionaryObject SetJSON(string json) { Data.Clear(); foreach (var kv in Values.ParseObject(json)) Data[kv.Key] = kv.Value; return this; }
        public MutableDictionaryObject Remove(string key) { Data.Remove(key); return this; }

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
        public string? GetString(int index) => Data[index] as string;
        public int GetInt(int index) => Values.ToInt(Data[index]);
        public long GetLong(int index) => Values.ToLong(Data[index]);
        public double GetDouble(int index) => Values.ToDouble(Data[index]);
        public bool GetBoolean(int index) => Values.ToBool(Data[index]);
        public DateTimeOffset GetDate(int index) => Values.ToDate(Data[index]);
        public ArrayObject? GetArray(int index) => GetValue(index) as ArrayObject;
        public DictionaryObject? GetDictionary(int index) => GetValue(index) as DictionaryObject;
        public Blob? GetBlob(int index) => GetValue(index) as Blob;
        public List<object?> ToList() => (List<object?>)Values.ToPlain(Data, Db)!;
        public MutableArrayObject ToMutable() => new MutableArrayObject((List<object?>)Values.DeepCopy(Data)!, Db);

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

        public MutableArrayObject(IList data) : this()
        {
            foreach (var x in data) Data.Add(Values.ToRaw(x));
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
        public MutableArrayObject AddArray(ArrayObject? value) => AddValue(value);
        public MutableArrayObject AddDictionary(DictionaryObject? value) => AddValue(value);
        public MutableArrayObject AddBlob(Blob? value) => AddValue(value);
        public MutableArrayObject SetValue(int index, object? value) { Data[index] = Values.ToRaw(value); return this; }
        public MutableArrayObject RemoveAt(int index) { Data.RemoveAt(index); return this; }
    }
}
