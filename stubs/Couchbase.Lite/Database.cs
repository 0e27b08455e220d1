// Stand-in for the Couchbase Lite .NET library, written from the project's callers (not from the maker's code).
// A database is the folder "<Directory>/<name>.cblite2/" holding "db.json" (documents, tombstones,
// sequences and index definitions, rewritten once per committed save or batch) and "Attachments/"
// (blob files). Database objects open on the same folder share one in-process store.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Couchbase.Lite.Query;

namespace Couchbase.Lite
{
    public class DatabaseConfiguration
    {
        public string? Directory { get; set; }
    }

    public enum MaintenanceType
    {
        Compact,
    }

    public class CouchbaseLiteException : Exception
    {
        public CouchbaseLiteException(string message) : base(message)
        {
        }
    }

    public abstract class IndexConfiguration
    {
        internal IndexConfiguration(string[] expressions)
        {
            Expressions = expressions;
        }

        internal string[] Expressions { get; }
    }

    public sealed class ValueIndexConfiguration : IndexConfiguration
    {
        public ValueIndexConfiguration(params string[] expressions) : base(expressions)
        {
        }
    }

    public sealed class FullTextIndexConfiguration : IndexConfiguration
    {
        public FullTextIndexConfiguration(params string[] expressions) : base(expressions)
        {
        }
    }

    /// <summary>One stored revision state of a document id (live or tombstone). Never changed once stored.</summary>
    internal sealed record DocRecord(string Id, string Rev, ulong Seq, bool Deleted, Dictionary<string, object?> Body)
    {
        /// <summary>The number before the '-' of the revision id.</summary>
        public int Generation => int.Parse(Rev.Substring(0, Rev.IndexOf('-')));
    }

    internal sealed class IndexRecord
    {
        public required string Name;
        public required bool FullText;
        public required string[] Expressions;
        private List<Expr>? parsed;

        public List<Expr> Parsed => parsed ??= Expressions.Select(N1qlParser.ParseExpression).ToList();
    }

    internal sealed class Store
    {
        private static readonly Dictionary<string, Store> open = new();

        public readonly string Path;
        public readonly object WriteLock = new();
        public readonly object DataLock = new();
        public Dictionary<string, DocRecord> Docs = new();
        public Dictionary<string, IndexRecord> Indexes = new();
        public ulong LastSeq;
        public int BatchDepth;
        private int refCount;
        private DateTime fileTime;

        private Store(string path)
        {
            Path = path;
        }

        private string FilePath => System.IO.Path.Combine(Path, "db.json");

        public static Store Open(string path)
        {
            lock (open)
            {
                if (!open.TryGetValue(path, out var s))
                {
                    s = new Store(path);
                    open[path] = s;
                    s.Load();
                }
                else if (!File.Exists(s.FilePath) || File.GetLastWriteTimeUtc(s.FilePath) != s.fileTime)
                {
                    lock (s.WriteLock) s.Load();
                }
                s.refCount++;
                return s;
            }
        }

        /// <summary>The stored state of a document id (live or tombstone), or null.</summary>
        public DocRecord? Find(string id)
        {
            lock (DataLock) return Docs.TryGetValue(id, out var rec) ? rec : null;
        }

        /// <summary>Stores the next state of a document id under a new sequence; the caller holds WriteLock.</summary>
        public DocRecord Put(string id, string rev, bool deleted, Dictionary<string, object?> body)
        {
            lock (DataLock)
            {
                var rec = new DocRecord(id, rev, ++LastSeq, deleted, body);
                Docs[id] = rec;
                return rec;
            }
        }

        /// <summary>The last sequence given out (a replicator compares it to see whether the database changed).</summary>
        public ulong CurrentSeq
        {
            get
            {
                lock (DataLock) return LastSeq;
            }
        }

        public static bool IsOpen(string path)
        {
            lock (open) return open.ContainsKey(path);
        }

        public void Release()
        {
            lock (open)
            {
                if (--refCount == 0) open.Remove(Path);
            }
        }

        private void Load()
        {
            Directory.CreateDirectory(Path);
            var docs = new Dictionary<string, DocRecord>();
            var indexes = new Dictionary<string, IndexRecord>();
            ulong lastSeq = 0;
            if (File.Exists(FilePath))
            {
                using var json = JsonDocument.Parse(File.ReadAllBytes(FilePath));
                var root = json.RootElement;
                lastSeq = root.GetProperty("lastSequence").GetUInt64();
                foreach (var ix in root.GetProperty("indexes").EnumerateArray())
                {
                    var rec = new IndexRecord
                    {
                        Name = ix.GetProperty("name").GetString()!,
                        FullText = ix.GetProperty("fullText").GetBoolean(),
                        Expressions = ix.GetProperty("expressions").EnumerateArray().Select(x => x.GetString()!).ToArray(),
                    };
                    indexes[rec.Name] = rec;
                }
                foreach (var d in root.GetProperty("docs").EnumerateArray())
                {
                    var rec = new DocRecord(d.GetProperty("id").GetString()!, d.GetProperty("rev").GetString()!,
                        d.GetProperty("seq").GetUInt64(), d.GetProperty("deleted").GetBoolean(),
                        (Dictionary<string, object?>)Values.FromJson(d.GetProperty("body"))!);
                    docs[rec.Id] = rec;
                }
            }
            lock (DataLock)
            {
                Docs = docs;
                Indexes = indexes;
                LastSeq = lastSeq;
            }
            if (!File.Exists(FilePath)) Flush();
            fileTime = File.GetLastWriteTimeUtc(FilePath);
        }

        public void Flush()
        {
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                w.WriteNumber("lastSequence", LastSeq);
                w.WriteStartArray("indexes");
                foreach (var ix in Indexes.Values)
                {
                    w.WriteStartObject();
                    w.WriteString("name", ix.Name);
                    w.WriteBoolean("fullText", ix.FullText);
                    w.WriteStartArray("expressions");
                    foreach (var e in ix.Expressions) w.WriteStringValue(e);
                    w.WriteEndArray();
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteStartArray("docs");
                foreach (var d in Docs.Values)
                {
                    w.WriteStartObject();
                    w.WriteString("id", d.Id);
                    w.WriteString("rev", d.Rev);
                    w.WriteNumber("seq", d.Seq);
                    w.WriteBoolean("deleted", d.Deleted);
                    w.WritePropertyName("body");
                    Values.Write(w, d.Body);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            Directory.CreateDirectory(Path);
            var tmp = FilePath + ".tmp";
            File.WriteAllBytes(tmp, ms.ToArray());
            File.Move(tmp, FilePath, true);
            fileTime = File.GetLastWriteTimeUtc(FilePath);
        }
    }

    public sealed class Database : IDisposable
    {
        private Store? store;

        public Database(string name, DatabaseConfiguration? config = null)
        {
            Name = name;
            Path = FolderOf(name, config?.Directory);
            store = Store.Open(Path);
        }

        private static string FolderOf(string name, string? directory)
        {
            // A null Directory resolves to the process's current directory in this stub, whereas
            // Couchbase Lite falls back to its own default database directory.
            var dir = System.IO.Path.GetFullPath(directory ?? Directory.GetCurrentDirectory());
            return System.IO.Path.Combine(dir, name + ".cblite2") + System.IO.Path.DirectorySeparatorChar;
        }

        public static bool Exists(string name, string? directory)
        {
            return Directory.Exists(FolderOf(name, directory));
        }

        public static void Delete(string name, string? directory)
        {
            var path = FolderOf(name, directory);
            if (Store.IsOpen(path)) throw new CouchbaseLiteException($"Database '{name}' is open.");
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }

        public string Name { get; }

        /// <summary>The .cblite2 folder, ending with a directory separator.</summary>
        public string Path { get; }

        internal Store S => store ?? throw new CouchbaseLiteException($"Database '{Name}' is closed.");

        public Document? GetDocument(string id)
        {
            var rec = S.Find(id);
            if (rec == null || rec.Deleted) return null;
            return new Document(rec.Id, rec.Rev, rec.Seq, rec.Body, this);
        }

        internal List<DocRecord> Records(bool includeDeleted)
        {
            lock (S.DataLock) return S.Docs.Values.Where(d => includeDeleted || !d.Deleted).OrderBy(d => d.Seq).ToList();
        }

        internal IndexRecord? FindIndex(string name)
        {
            lock (S.DataLock) return S.Indexes.TryGetValue(name, out var ix) ? ix : null;
        }

        internal List<IndexRecord> IndexList()
        {
            lock (S.DataLock) return S.Indexes.Values.ToList();
        }

        /// <summary>Runs a change as (part of) one batch: commits once at the outermost level, rolls back on a throw.</summary>
        private void Write(Action action)
        {
            var s = S;
            lock (s.WriteLock)
            {
                var outer = s.BatchDepth == 0;
                Dictionary<string, DocRecord>? docs = null;
                Dictionary<string, IndexRecord>? indexes = null;
                ulong seq = 0;
                if (outer)
                {
                    lock (s.DataLock)
                    {
                        docs = new Dictionary<string, DocRecord>(s.Docs);
                        indexes = new Dictionary<string, IndexRecord>(s.Indexes);
                        seq = s.LastSeq;
                    }
                }
                s.BatchDepth++;
                try
                {
                    action();
                }
                catch
                {
                    s.BatchDepth--;
                    if (outer)
                    {
                        lock (s.DataLock)
                        {
                            s.Docs = docs!;
                            s.Indexes = indexes!;
                            s.LastSeq = seq;
                        }
                    }
                    throw;
                }
                s.BatchDepth--;
                if (outer) s.Flush();
            }
        }

        public void InBatch(Action action)
        {
            Write(action);
        }

        private static string NextRev(DocRecord? old, bool deleted, Dictionary<string, object?> body)
        {
            var gen = (old?.Generation ?? 0) + 1;
            var hash = SHA1.HashData(Encoding.UTF8.GetBytes((old?.Rev ?? "") + (deleted ? "!" : "") + Values.ToJson(body)));
            return gen + "-" + Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>Deep copy for storing: blobs are written to the Attachments folder and become their metadata.</summary>
        private object? Materialize(object? raw)
        {
            switch (raw)
            {
                case Blob blob:
                    blob.Store(Path);
                    return blob.MetaData();
                case Dictionary<string, object?> d: return d.ToDictionary(kv => kv.Key, kv => Materialize(kv.Value));
                case List<object?> l: return l.Select(Materialize).ToList();
                default: return raw;
            }
        }

        public void Save(MutableDocument doc)
        {
            Write(() =>
            {
                var body = (Dictionary<string, object?>)Materialize(doc.Data)!;
                var rec = S.Put(doc.Id, NextRev(S.Find(doc.Id), false, body), false, body);
                doc.RevisionID = rec.Rev;
                doc.Sequence = rec.Seq;
                // doc.Db is set to this database without first comparing it, so a document loaded
                // from another database is saved here; Couchbase Lite instead throws when the
                // document belongs to a different database.
                doc.Db = this;
            });
        }

        public void Delete(Document doc)
        {
            Write(() =>
            {
                var old = S.Find(doc.Id);
                if (old == null || old.Deleted) throw new CouchbaseLiteException($"Document '{doc.Id}' not found.");
                var body = new Dictionary<string, object?>();
                var rec = S.Put(doc.Id, NextRev(old, true, body), true, body);
                doc.RevisionID = rec.Rev;
                doc.Sequence = rec.Seq;
            });
        }

        public void Purge(Document doc)
        {
            Purge(doc.Id);
        }

        public void Purge(string docId)
        {
            Write(() =>
            {
                lock (S.DataLock)
                {
                    if (!S.Docs.Remove(docId)) throw new CouchbaseLiteException($"Document '{docId}' not found.");
                }
            });
        }

        public IQuery CreateQuery(string n1qlQuery)
        {
            return new QueryImpl(N1qlParser.ParseQuery(n1qlQuery, this));
        }

        public void CreateIndex(string name, IndexConfiguration config)
        {
            var rec = new IndexRecord
            {
                Name = name,
                FullText = config is FullTextIndexConfiguration,
                Expressions = config.Expressions,
            };
            _ = rec.Parsed; // a malformed expression throws here
            Write(() =>
            {
                lock (S.DataLock) S.Indexes[name] = rec;
            });
        }

        public IList<string> GetIndexes()
        {
            lock (S.DataLock) return S.Indexes.Keys.ToList();
        }

        /// <summary>Compact deletes blob files that no stored document (live or tombstone) references.</summary>
        public bool PerformMaintenance(MaintenanceType type)
        {
            lock (S.WriteLock)
            {
                var used = Records(true).SelectMany(rec => Values.BlobDigests(rec.Body))
                    .Select(digest => System.IO.Path.GetFileName(Blob.FilePath(Path, digest)))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                var dir = System.IO.Path.Combine(Path, "Attachments");
                if (!Directory.Exists(dir)) return true;
                foreach (var file in Directory.GetFiles(dir, "*.blob"))
                {
                    if (!used.Contains(System.IO.Path.GetFileName(file))) File.Delete(file);
                }
            }
            return true;
        }

        public void Close()
        {
            store?.Release();
            store = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
