using Couchbase.Lite;
using Couchbase.Lite.Sync;
using CYLAREX.VALRINEX.Hub.Models;
using Microsoft.Extensions.Logging;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    /// <summary>
    /// Synchronization of a database with other hosts.
    /// </summary>
    public interface ICBLSyncService
    {
        /// <summary>
        /// Binds the service to db: sync contexts are stored in documents whose id starts with
        /// docIdPrefix; syncTargetDbName names the database other hosts sync with.
        /// </summary>
        void Initialize(CBLDatabase db, string docIdPrefix, string syncTargetDbName);

        SyncContext? GetSyncContext(string targetHost);

        List<SyncContext> EnumSyncContexts();

        Task<SyncContext> CreateSyncContextAsync(string targetHost, SyncContextParams param);

        void DeleteSyncContext(string targetHost);

        SyncTarget GetSyncTarget(string targetHost);

        List<SyncTarget> EnumSyncTargets();
    }

    /// <summary>
    /// Syncs a CBLDatabase with the database syncTargetDbName of other hosts: each sync context runs
    /// one continuous push-and-pull replicator with ws://targetHost/syncTargetDbName. A context is
    /// kept in the document docIdPrefix + targetHost (its host and last sync time), which is never
    /// replicated, so it is listed again after a restart; a restored context stays Stopped until
    /// CreateSyncContextAsync starts it again with the caller's parameters.
    /// </summary>
    public class CBLSyncService : ICBLSyncService, IDisposable
    {
        private const string TargetHostKey = "targetHost";
        private const string LastSyncedKey = "lastSynced";

        /// <summary>A sync context: its state, parameters and replicator.</summary>
        private sealed class Entry
        {
            public Entry(string host)
            {
                Host = host;
            }

            public string Host { get; }
            public SyncState State { get; set; }
            public string? Error { get; set; }
            public DateTime? LastSynced { get; set; }
            public SyncContextParams? Param { get; set; }
            public Replicator? Replicator { get; set; }

            /// <summary>Local documents as they were before the pull that is under way, by id.</summary>
            public Dictionary<string, Document?> Formers { get; } = new();
        }

        private readonly ILogger<CBLSyncService> logger;
        private readonly object lockObj = new();
        private readonly Dictionary<string, Entry> entries = new();
        private CBLDatabase? db;
        private string docIdPrefix = string.Empty;
        private string syncTargetDbName = string.Empty;

        public CBLSyncService(ILogger<CBLSyncService> logger)
        {
            this.logger = logger;
        }

        public void Initialize(CBLDatabase db, string docIdPrefix, string syncTargetDbName)
        {
            lock (lockObj)
            {
                this.db = db;
                this.docIdPrefix = docIdPrefix;
                this.syncTargetDbName = syncTargetDbName;
                entries.Clear();

                // The saved contexts are the documents under the prefix.
                foreach (var id in db.QueryIds("SELECT META().id FROM _").Where(x => x.StartsWith(docIdPrefix, StringComparison.Ordinal)))
                {
                    using var doc = db.GetDocument(id);
                    if (doc?.GetString(TargetHostKey) is string host)
                    {
                        entries[host] = new Entry(host) { State = SyncState.Stopped, LastSynced = doc.GetNullableDateTime(LastSyncedKey) };
                    }
                }
            }
        }

        public SyncContext? GetSyncContext(string targetHost)
        {
            lock (lockObj)
            {
                return entries.TryGetValue(targetHost, out var entry) ? _ToContext(entry) : null;
            }
        }

        public List<SyncContext> EnumSyncContexts()
        {
            lock (lockObj)
            {
                return entries.Values.Select(_ToContext).ToList();
            }
        }

        /// <summary>
        /// Starts (or restarts with param) the sync with targetHost; the first pass is done when the
        /// task completes, later changes on either side are synced while the context lives.
        /// </summary>
        public Task<SyncContext> CreateSyncContextAsync(string targetHost, SyncContextParams param)
        {
            var db = _DB();
            if (string.IsNullOrEmpty(targetHost)
                || !Uri.TryCreate($"ws://{targetHost}/{syncTargetDbName}", UriKind.Absolute, out var url)
                || url.AbsolutePath != "/" + syncTargetDbName)
            {
                throw new EHubException(EHubError.BadArgument, $"Invalid target host '{targetHost}'.");
            }

            return Task.Run(() =>
            {
                Entry? old;
                lock (lockObj)
                {
                    entries.TryGetValue(targetHost, out old);
                }
                old?.Replicator?.Stop();

                var entry = new Entry(targetHost) { State = SyncState.Stopped, LastSynced = old?.LastSynced, Param = param };
                _SaveEntry(db, entry);

                var replicator = new Replicator(new ReplicatorConfiguration(db.RawDB, new URLEndpoint(url))
                {
                    ReplicatorType = ReplicatorType.PushAndPull,
                    Continuous = true,
                    PushFilter = (doc, flags) => _Filter(entry, doc.Id),
                    PullFilter = (doc, flags) =>
                    {
                        if (!_Filter(entry, doc.Id))
                        {
                            return false;
                        }

                        // The local document is about to be replaced: keep it as the former one.
                        var former = db.GetDocument(doc.Id);
                        lock (entry.Formers)
                        {
                            entry.Formers[doc.Id] = former;
                        }
                        return true;
                    },
                });
                replicator.AddChangeListener((sender, e) => _OnStatusChanged(db, entry, e.Status));
                replicator.AddDocumentReplicationListener((sender, e) =>
                {
                    if (!e.IsPush)
                    {
                        _OnPulled(db, entry, e.Documents);
                    }
                });
                entry.Replicator = replicator;

                lock (lockObj)
                {
                    entries[targetHost] = entry;
                }
                replicator.Start();

                lock (lockObj)
                {
                    return _ToContext(entry);
                }
            });
        }

        public void DeleteSyncContext(string targetHost)
        {
            var db = _DB();
            Entry? entry;
            lock (lockObj)
            {
                if (!entries.Remove(targetHost, out entry))
                {
                    throw new EHubException(EHubError.NotFound, $"Sync context of '{targetHost}' is not found.");
                }
            }
            entry.Replicator?.Stop();

            using (var doc = db.GetDocument(docIdPrefix + targetHost))
            {
                if (doc != null)
                {
                    db.RawDB.Purge(doc);
                }
            }

            SyncContext context;
            lock (lockObj)
            {
                context = _ToContext(entry);
            }
            entry.Param?.OnSyncContextChanged?.Invoke(context, ChangeOperation.Delete);
        }

        public SyncTarget GetSyncTarget(string targetHost)
        {
            lock (lockObj)
            {
                if (!entries.TryGetValue(targetHost, out var entry))
                {
                    throw new EHubException(EHubError.NotFound, $"Sync target '{targetHost}' is not found.");
                }
                return _ToTarget(entry);
            }
        }

        public List<SyncTarget> EnumSyncTargets()
        {
            lock (lockObj)
            {
                return entries.Values.Select(_ToTarget).ToList();
            }
        }

        /// <summary>
        /// Stops the replicators (they report Stopped to their contexts).
        /// </summary>
        public void Dispose()
        {
            List<Entry> stopping;
            lock (lockObj)
            {
                stopping = entries.Values.ToList();
                entries.Clear();
                db = null;
            }
            foreach (var entry in stopping)
            {
                entry.Replicator?.Stop();
            }
        }

        private CBLDatabase _DB()
        {
            lock (lockObj)
            {
                return db ?? throw new EHubException(EHubError.BadRequest, "The sync service is not initialized.");
            }
        }

        private static SyncContext _ToContext(Entry entry)
        {
            return new SyncContext { targetHost = entry.Host, state = entry.State, error = entry.Error };
        }

        private static SyncTarget _ToTarget(Entry entry)
        {
            return new SyncTarget { host = entry.Host, state = entry.State, lastSynced = entry.LastSynced };
        }

        private void _SaveEntry(CBLDatabase db, Entry entry)
        {
            using var doc = new MutableDocument(docIdPrefix + entry.Host);
            doc.SetString(TargetHostKey, entry.Host);
            if (entry.LastSynced is DateTime lastSynced)
            {
                doc.SetDate(LastSyncedKey, lastSynced);
            }
            db.RawDB.Save(doc);
        }

        /// <summary>
        /// The context documents never leave this database; other documents as the caller's filter says.
        /// </summary>
        private bool _Filter(Entry entry, string docId)
        {
            if (docId.StartsWith(docIdPrefix, StringComparison.Ordinal))
            {
                return false;
            }
            return entry.Param?.Filter?.Invoke(new SyncFilterParams { DocId = docId }) ?? true;
        }

        private void _OnStatusChanged(CBLDatabase db, Entry entry, ReplicatorStatus status)
        {
            var state = status.Activity switch
            {
                ReplicatorActivityLevel.Busy => SyncState.Syncing,
                ReplicatorActivityLevel.Idle => SyncState.Idle,
                ReplicatorActivityLevel.Connecting => SyncState.Connecting,
                ReplicatorActivityLevel.Offline => SyncState.Offline,
                _ => status.Error != null ? SyncState.Error : SyncState.Stopped,
            };

            SyncContext context;
            var save = false;
            lock (lockObj)
            {
                // A pass that ends without an error is the time of the last sync.
                if (entry.State == SyncState.Syncing && status.Error == null && (state == SyncState.Idle || state == SyncState.Stopped))
                {
                    entry.LastSynced = DateTime.UtcNow;
                    save = entries.TryGetValue(entry.Host, out var current) && current == entry;
                }
                entry.State = state;
                entry.Error = status.Error?.Message;
                context = _ToContext(entry);
            }

            if (status.Error != null)
            {
                logger.LogWarning(status.Error, $"Sync with '{entry.Host}': {state}: {status.Error.Message}");
            }
            if (save)
            {
                _SaveEntry(db, entry);
            }
            entry.Param?.OnSyncContextChanged?.Invoke(context, ChangeOperation.Upsert);
        }

        /// <summary>
        /// Maps the pulled documents into the views, then reports them grouped by model type and
        /// operation with their former models.
        /// </summary>
        private void _OnPulled(CBLDatabase db, Entry entry, IReadOnlyList<ReplicatedDocument> pulled)
        {
            var items = new List<(string id, ChangeOperation ope, object? model, object? former)>();
            foreach (var item in pulled)
            {
                Document? formerDoc;
                lock (entry.Formers)
                {
                    entry.Formers.Remove(item.Id, out formerDoc);
                }
                var former = formerDoc == null ? null : db.ConvertToModel(formerDoc);
                formerDoc?.Dispose();

                if (item.Flags.HasFlag(DocumentFlags.Deleted))
                {
                    items.Add((item.Id, ChangeOperation.Delete, null, former));
                    continue;
                }
                using var doc = db.GetDocument(item.Id);
                items.Add((item.Id, ChangeOperation.Upsert, doc == null ? null : db.ConvertToModel(doc), former));
            }

            db.InBatch(() =>
            {
                foreach (var (id, _, model, former) in items)
                {
                    if (model != null)
                    {
                        db.MapToViews(id, model, former);
                    }
                    else
                    {
                        db.UnmapFromViews(id);
                    }
                }
            });

            // A pulled upsert reports its new model, a pulled delete only the model it deleted (as
            // its former model); documents that have none are not reported.
            var groups = items
                .Select(x => (x.ope, model: x.ope == ChangeOperation.Upsert ? x.model : x.former, x.former))
                .Where(x => x.model != null)
                .GroupBy(x => (x.model!.GetType(), x.ope));
            foreach (var group in groups)
            {
                var (type, ope) = group.Key;
                entry.Param?.OnDocumentsPulled?.Invoke(new PulledDocumentsChange
                {
                    Type = type,
                    Operation = ope,
                    Models = ope == ChangeOperation.Delete ? null : group.Select(x => x.model!).ToList(),
                    FormerModels = group.Where(x => x.former != null).Select(x => x.former!).ToList(),
                });
            }
        }
    }
}
