using System.Collections.Concurrent;
using Couchbase.Lite;
using Couchbase.Lite.Query;
using CYLAREX.VALRINEX.Hub.Models;
using Microsoft.Extensions.Logging;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    /// <summary>
    /// A Couchbase Lite database with its map views, model conversion and batches.
    /// </summary>
    public class CBLDatabase : IDisposable
    {
        private readonly ILogger<CBLDatabase> logger;
        private readonly List<CBLMapView> views = [];
        private readonly List<Func<string, bool>> viewFilters = [];
        private readonly ConcurrentDictionary<string, string> fullIndexNames = new();

        public CBLDatabase(ILogger<CBLDatabase> logger, Database db)
        {
            this.logger = logger;
            RawDB = db;
        }

        internal CBLDatabase(ILogger<CBLDatabase> logger, Database db, CBLDatabase parent) : this(logger, db)
        {
            Parent = parent;
        }

        public Database RawDB { get; }

        /// <summary>The main database of a view's database; null for a main database.</summary>
        public CBLDatabase? Parent { get; }

        public IDataSource Source => Couchbase.Lite.Query.DataSource.Database(RawDB);

        public IDataSource DataSource(string alias)
        {
            return Couchbase.Lite.Query.DataSource.Database(RawDB).As(alias);
        }

        /// <summary>Stored document to model (null when it has none).</summary>
        public Func<Document, object?> ConvertToModel { get; set; } = null!;

        /// <summary>Model to a document to store (null when it has none).</summary>
        public Func<object, MutableDocument?> ConvertToDocument { get; set; } = null!;

        public Document? GetDocument(string id)
        {
            return RawDB.GetDocument(id);
        }

        /// <summary>
        /// The converted documents in the order of ids. A missing document is null when
        /// failIfNotFound is false, else NotFound.
        /// </summary>
        public Task<T?[]> GetDocuments_ordered_async<T>(List<string> ids, Func<Document, T?> conv, bool failIfNotFound = true)
        {
            return Task.Run(() =>
            {
                var result = new T?[ids.Count];
                for (var i = 0; i < ids.Count; i++)
                {
                    using var doc = RawDB.GetDocument(ids[i]);
                    if (doc == null)
                    {
                        if (failIfNotFound)
                        {
                            throw new EHubException(EHubError.NotFound, $"Document '{ids[i]}' is not found.");
                        }
                        continue;
                    }
                    result[i] = conv(doc);
                }
                return result;
            });
        }

        /// <summary>
        /// The assets of the ids that exist.
        /// </summary>
        public IEnumerable<Asset> GetAssetsByID(string[] ids)
        {
            foreach (var id in ids)
            {
                using var doc = RawDB.GetDocument(id);
                if (doc != null && ConvertToModel(doc) is Asset asset)
                {
                    yield return asset;
                }
            }
        }

        /// <summary>
        /// Runs action on a worker thread in one batch over this database and all its views'
        /// databases; a throw rolls all of them back.
        /// </summary>
        public Task InBatchAsync(Action<ICBLBatchContext> action)
        {
            return Task.Run(() =>
            {
                var context = new CBLBatchContext(this);
                InBatch(() => action(context));
            });
        }

        /// <summary>
        /// Runs action in one batch over this database and all its views' databases.
        /// </summary>
        internal void InBatch(Action action)
        {
            RawDB.InBatch(_InViewBatches(_Views(), action));
        }

        /// <summary>
        /// action wrapped in one batch of each view's database.
        /// </summary>
        private static Action _InViewBatches(IEnumerable<CBLMapView> views, Action action)
        {
            var run = action;
            foreach (var view in views)
            {
                var inner = run;
                var viewDB = view.DB.RawDB;
                run = () => viewDB.InBatch(inner);
            }
            return run;
        }

        /// <summary>
        /// The ids (first column) of the rows of a "SELECT META().id FROM _ ..." query;
        /// setParameters sets its parameters.
        /// </summary>
        internal List<string> QueryIds(string n1ql, Action<IQuery>? setParameters = null)
        {
            using var query = RawDB.CreateQuery(n1ql);
            setParameters?.Invoke(query);
            using var rows = query.Execute();
            return rows.Select(r => r.GetString(0)!).ToList();
        }

        /// <summary>
        /// Creates the value indexes that do not exist yet; returns their names.
        /// </summary>
        public IEnumerable<string> CreateIndexes(string version, CBLDBIndexConfig[] configs)
        {
            var existing = RawDB.GetIndexes();
            var created = new List<string>();
            foreach (var config in configs)
            {
                var name = config.name ?? string.Join("-", config.keys);
                if (existing.Contains(name))
                {
                    continue;
                }
                RawDB.CreateIndex(name, new ValueIndexConfiguration(config.keys.Select(k => $"`{k}`").ToArray()));
                created.Add(name);
            }
            if (created.Count > 0)
            {
                logger.LogDebug($"{RawDB.Name}: indexes of {version} created: {string.Join(", ", created)}");
            }
            return created;
        }

        public CBLMapView GetView(string name)
        {
            lock (views)
            {
                return views.Find(x => x.Name == name) ?? throw new EHubException(EHubError.NotFound, $"View '{name}' is not found.");
            }
        }

        internal void AddView(CBLMapView view)
        {
            lock (views)
            {
                views.Add(view);
            }
        }

        private CBLMapView[] _Views()
        {
            lock (views)
            {
                return views.ToArray();
            }
        }

        public string GetViewDBName(string viewName)
        {
            return $"{RawDB.Name}-{viewName}";
        }

        /// <summary>
        /// The full-text index over the stored property of a search key; created on first use.
        /// </summary>
        public string GetFullIndexName(string schemaKey)
        {
            return fullIndexNames.GetOrAdd(schemaKey, key =>
            {
                var property = key.Replace('.', '/');
                var name = "fts-" + property.Replace(':', '_').Replace('/', '_');
                if (!RawDB.GetIndexes().Contains(name))
                {
                    RawDB.CreateIndex(name, new FullTextIndexConfiguration($"`{property}`"));
                    logger.LogDebug($"{RawDB.Name}: full-text index {name} created.");
                }
                return name;
            });
        }

        /// <summary>
        /// Documents whose id a registered filter rejects are not mapped into the views; disposing
        /// the handle removes the filter.
        /// </summary>
        public IDisposable RegisterVerifyViewFilter(Func<string, bool> filter)
        {
            lock (viewFilters)
            {
                viewFilters.Add(filter);
            }
            return new ScopedDisposable(() =>
            {
                lock (viewFilters)
                {
                    viewFilters.Remove(filter);
                }
            });
        }

        private bool _IsViewTarget(string docId)
        {
            lock (viewFilters)
            {
                return viewFilters.All(f => f(docId));
            }
        }

        internal void MapToViews(string docId, object model, object? former)
        {
            if (!_IsViewTarget(docId))
            {
                return;
            }
            foreach (var view in _Views())
            {
                view.Map(docId, model, former);
            }
        }

        internal void UnmapFromViews(string docId)
        {
            if (!_IsViewTarget(docId))
            {
                return;
            }
            foreach (var view in _Views())
            {
                view.Unmap(docId);
            }
        }

        internal void PreprocessViews(string docId)
        {
            foreach (var view in _Views())
            {
                view.Preprocess(docId);
            }
        }

        /// <summary>
        /// Rebuilds the views that are new, reset or of a changed version from every live document
        /// (through ConvertToModel and the map), reporting (done, total).
        /// </summary>
        public void RecoverView(Action<int, int> progress, CancellationToken cancellation)
        {
            var targets = _Views().Where(v => v.NeedsRecover).ToArray();
            if (targets.Length == 0)
            {
                return;
            }
            var ids = QueryIds("SELECT META().id FROM _");
            logger.LogInformation($"{RawDB.Name}: rebuilding views {string.Join(", ", targets.Select(v => v.Name))} from {ids.Count} documents.");

            const int chunkSize = 200;
            var done = 0;
            progress(done, ids.Count);
            foreach (var chunk in ids.Chunk(chunkSize))
            {
                cancellation.ThrowIfCancellationRequested();
                _InViewBatches(targets, () =>
                {
                    foreach (var id in chunk.Where(_IsViewTarget))
                    {
                        using var doc = RawDB.GetDocument(id);
                        if (doc != null && ConvertToModel?.Invoke(doc) is object model)
                        {
                            foreach (var view in targets)
                            {
                                view.Map(id, model, null, true);
                            }
                        }
                    }
                })();
                done += chunk.Length;
                progress(done, ids.Count);
            }
            foreach (var view in targets)
            {
                view.OnRecovered();
            }
        }

        /// <summary>
        /// Purges the tombstones of deleted documents; returns how many.
        /// </summary>
        public int PurgeTombstones()
        {
            var ids = QueryIds("SELECT META().id FROM _ WHERE META().deleted");
            RawDB.InBatch(() =>
            {
                foreach (var id in ids)
                {
                    RawDB.Purge(id);
                }
            });
            return ids.Count;
        }

        public IQuery CreateQuery(string n1ql)
        {
            return RawDB.CreateQuery(n1ql);
        }

        public void Dispose()
        {
            foreach (var view in _Views())
            {
                view.DB.Dispose();
            }
            RawDB.Dispose();
        }
    }
}
