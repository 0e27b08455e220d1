// Stand-in for the Couchbase Lite .NET library, written from the project's callers (not from the maker's code).
// Replication as a plain stand-in of the remote host: the endpoint's host resolves, through
// RemoteHosts, to a database on this machine (no network). A pass copies documents both ways
// (bodies with their revision ids, blob files, deletions as tombstones) through the push and pull
// filters, and reports the copied documents and the replicator's state. Start runs the first pass
// at once; a continuous replicator runs another pass whenever either database changed (checked
// every 100 ms) and, while the host is unknown, stays Offline and retries.
namespace Couchbase.Lite
{
    public sealed class ListenerToken
    {
        internal ListenerToken()
        {
        }
    }
}

namespace Couchbase.Lite.Sync
{
    public interface IEndpoint
    {
    }

    public sealed class URLEndpoint : IEndpoint
    {
        public URLEndpoint(Uri url)
        {
            Url = url;
        }

        public Uri Url { get; }
    }

    public enum ReplicatorType
    {
        PushAndPull,
    }

    [Flags]
    public enum DocumentFlags
    {
        Deleted = 1,
    }

    public enum ReplicatorActivityLevel
    {
        Stopped,
        Offline,
        Connecting,
        Idle,
        Busy,
    }

    public sealed class ReplicatorConfiguration
    {
        public ReplicatorConfiguration(Database database, IEndpoint target)
        {
            Database = database;
            Target = target;
        }

        public Database Database { get; }
        public IEndpoint Target { get; }
        public ReplicatorType ReplicatorType { get; set; } = ReplicatorType.PushAndPull;
        public bool Continuous { get; set; }
        public Func<Document, DocumentFlags, bool>? PushFilter { get; set; }
        public Func<Document, DocumentFlags, bool>? PullFilter { get; set; }
    }

    public readonly struct ReplicatorStatus
    {
        internal ReplicatorStatus(ReplicatorActivityLevel activity, Exception? error)
        {
            Activity = activity;
            Error = error;
        }

        public ReplicatorActivityLevel Activity { get; }
        public Exception? Error { get; }
    }

    public sealed class ReplicatorStatusChangedEventArgs : EventArgs
    {
        internal ReplicatorStatusChangedEventArgs(ReplicatorStatus status)
        {
            Status = status;
        }

        public ReplicatorStatus Status { get; }
    }

    public readonly struct ReplicatedDocument
    {
        internal ReplicatedDocument(string id, DocumentFlags flags)
        {
            Id = id;
            Flags = flags;
        }

        public string Id { get; }
        public DocumentFlags Flags { get; }
    }

    public sealed class DocumentReplicationEventArgs : EventArgs
    {
        internal DocumentReplicationEventArgs(bool isPush, IReadOnlyList<ReplicatedDocument> documents)
        {
            IsPush = isPush;
            Documents = documents;
        }

        public bool IsPush { get; }
        public IReadOnlyList<ReplicatedDocument> Documents { get; }
    }

    public sealed class Replicator : IDisposable
    {
        private readonly object passLock = new();
        private EventHandler<ReplicatorStatusChangedEventArgs>? statusChanged;
        private EventHandler<DocumentReplicationEventArgs>? documentsReplicated;
        private Timer? timer;
        private bool running;
        private Database? lastRemote;
        private ulong lastLocalSeq;
        private ulong lastRemoteSeq;

        public Replicator(ReplicatorConfiguration config)
        {
            Config = config;
        }

        public ReplicatorConfiguration Config { get; }

        public ReplicatorStatus Status { get; private set; }

        public ListenerToken AddChangeListener(EventHandler<ReplicatorStatusChangedEventArgs> handler)
        {
            lock (passLock) statusChanged += handler;
            return new ListenerToken();
        }

        public ListenerToken AddDocumentReplicationListener(EventHandler<DocumentReplicationEventArgs> handler)
        {
            lock (passLock) documentsReplicated += handler;
            return new ListenerToken();
        }

        /// <summary>Runs the first pass before returning; a continuous replicator then keeps watching.</summary>
        public void Start()
        {
            lock (passLock)
            {
                if (running)
                {
                    return;
                }
                running = true;
                lastRemote = null;
                SetStatus(ReplicatorActivityLevel.Connecting, null);
                // The first pass runs on the caller's thread before Start returns; Couchbase
                // Lite's Start returns at once and replicates in the background.
                Pass();
                if (running && Config.Continuous)
                {
                    timer = new Timer(_ => Tick(), null, 100, 100);
                }
            }
        }

        public void Stop()
        {
            lock (passLock)
            {
                timer?.Dispose();
                timer = null;
                if (!running)
                {
                    return;
                }
                running = false;
                SetStatus(ReplicatorActivityLevel.Stopped, null);
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Tick()
        {
            if (!Monitor.TryEnter(passLock))
            {
                return;
            }
            try
            {
                if (running)
                {
                    Pass();
                }
            }
            finally
            {
                Monitor.Exit(passLock);
            }
        }

        private void SetStatus(ReplicatorActivityLevel activity, Exception? error)
        {
            Status = new ReplicatorStatus(activity, error);
            // Handlers run on the thread doing the pass, with passLock held; Couchbase Lite calls
            // its listeners asynchronously.
            statusChanged?.Invoke(this, new ReplicatorStatusChangedEventArgs(Status));
        }

        private void Finish(Exception? error)
        {
            if (Config.Continuous && error == null)
            {
                SetStatus(ReplicatorActivityLevel.Idle, null);
                return;
            }
            running = false;
            timer?.Dispose();
            timer = null;
            SetStatus(ReplicatorActivityLevel.Stopped, error);
        }

        /// <summary>One pass; called under passLock. Passes after the first run only when a database changed.</summary>
        private void Pass()
        {
            var url = ((URLEndpoint)Config.Target).Url;
            var local = Config.Database;
            var remote = RemoteHosts.Find(url);
            if (remote == null)
            {
                var error = new CouchbaseLiteException($"Host '{url.Authority}' is unreachable.");
                if (!Config.Continuous)
                {
                    Finish(error);
                }
                else if (Status.Activity != ReplicatorActivityLevel.Offline)
                {
                    lastRemote = null;
                    SetStatus(ReplicatorActivityLevel.Offline, error);
                }
                return;
            }
            try
            {
                if (remote == lastRemote)
                {
                    if (local.S.CurrentSeq == lastLocalSeq && remote.S.CurrentSeq == lastRemoteSeq)
                    {
                        return;
                    }
                    var (toPush, toPull) = Exchange(local, remote, false);
                    if (toPush.Count + toPull.Count == 0)
                    {
                        return;
                    }
                }
                else if (Status.Activity == ReplicatorActivityLevel.Offline)
                {
                    SetStatus(ReplicatorActivityLevel.Connecting, null);
                }
                lastRemote = remote;
                SetStatus(ReplicatorActivityLevel.Busy, null);
                var (pushed, pulled) = Exchange(local, remote, true);
                if (pushed.Count > 0)
                {
                    documentsReplicated?.Invoke(this, new DocumentReplicationEventArgs(true, pushed));
                }
                if (pulled.Count > 0)
                {
                    documentsReplicated?.Invoke(this, new DocumentReplicationEventArgs(false, pulled));
                }
                Finish(null);
            }
            catch (Exception ex)
            {
                Finish(ex);
            }
        }

        /// <summary>
        /// Finds (and with apply, copies) the documents each side lacks, both databases locked (in path
        /// order, so two replicators between the same databases cannot deadlock).
        /// </summary>
        private (List<ReplicatedDocument> pushed, List<ReplicatedDocument> pulled) Exchange(Database local, Database remote, bool apply)
        {
            var first = string.CompareOrdinal(local.Path, remote.Path) <= 0 ? local : remote;
            var second = first == local ? remote : local;
            lock (first.S.WriteLock)
            {
                lock (second.S.WriteLock)
                {
                    var pushed = Copy(local, remote, Config.PushFilter, apply);
                    var pulled = Copy(remote, local, Config.PullFilter, apply);
                    if (apply)
                    {
                        lastLocalSeq = local.S.CurrentSeq;
                        lastRemoteSeq = remote.S.CurrentSeq;
                    }
                    return (pushed, pulled);
                }
            }
        }

        private static DocumentFlags FlagsOf(DocRecord rec)
        {
            return rec.Deleted ? DocumentFlags.Deleted : 0;
        }

        /// <summary>
        /// Whether rec replaces other on the receiving side: a revision the other side lacks, with the
        /// higher generation; at equal generations a deletion wins, then the larger revision id. A
        /// deletion of a document the other side never had is not sent.
        /// </summary>
        private static bool Wins(DocRecord rec, DocRecord? other)
        {
            if (other == null)
            {
                return !rec.Deleted;
            }
            if (other.Rev == rec.Rev)
            {
                return false;
            }
            // Generation is compared before deletion, so an edit with a higher generation replaces
            // a deletion; Couchbase Lite's default conflict resolution lets a deletion win.
            var gen = rec.Generation.CompareTo(other.Generation);
            if (gen != 0)
            {
                return gen > 0;
            }
            if (rec.Deleted != other.Deleted)
            {
                return rec.Deleted;
            }
            return string.CompareOrdinal(rec.Rev, other.Rev) > 0;
        }

        private static List<ReplicatedDocument> Copy(Database from, Database to, Func<Document, DocumentFlags, bool>? filter, bool apply)
        {
            var target = to.S;
            var copies = new List<DocRecord>();
            foreach (var rec in from.Records(true))
            {
                if (!Wins(rec, target.Find(rec.Id)))
                {
                    continue;
                }
                if (filter != null && !filter(new Document(rec.Id, rec.Rev, rec.Seq, rec.Body, from), FlagsOf(rec)))
                {
                    continue;
                }
                copies.Add(rec);
            }
            if (apply && copies.Count > 0)
            {
                to.InBatch(() =>
                {
                    foreach (var rec in copies)
                    {
                        CopyBlobs(rec.Body, from.Path, to.Path);
                        target.Put(rec.Id, rec.Rev, rec.Deleted, (Dictionary<string, object?>)Values.DeepCopy(rec.Body)!);
                    }
                });
            }
            return copies.Select(x => new ReplicatedDocument(x.Id, FlagsOf(x))).ToList();
        }

        private static void CopyBlobs(Dictionary<string, object?> body, string fromPath, string toPath)
        {
            foreach (var digest in Values.BlobDigests(body))
            {
                var dst = Blob.FilePath(toPath, digest);
                var src = Blob.FilePath(fromPath, digest);
                if (!File.Exists(dst) && File.Exists(src))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                    File.Copy(src, dst + ".tmp", true);
                    File.Move(dst + ".tmp", dst, true);
                }
            }
        }
    }
}
