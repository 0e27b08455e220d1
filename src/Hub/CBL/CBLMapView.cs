using Couchbase.Lite;
using Microsoft.Extensions.Logging;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    /// <summary>
    /// A view of a CBLDatabase: its own database of index documents that a map function derives
    /// from the main documents. Each index document carries its source document id under
    /// DocIdName. The view's version hash and state are kept in a JSON file beside the view
    /// database, so queries never see them.
    /// </summary>
    public class CBLMapView
    {
        public const string DocIdName = "_docId";

        /// <summary>
        /// What the map function does with the view while one source document is mapped.
        /// </summary>
        public interface IOperator
        {
            /// <summary>Writes an index document (a document without id is a new one on each save).</summary>
            void Save(MutableDocument doc, string kind);

            /// <summary>Keeps the existing index document of that id as it is.</summary>
            void Keep(string id);

            /// <summary>The existing index document of that id, to change and save; null if none.</summary>
            MutableDocument? Get(string id);
        }

        /// <summary>
        /// What a preprocess function does with the view before the batch's documents are mapped.
        /// </summary>
        public interface IPreprocOperator
        {
            /// <summary>Removes the index document of that id.</summary>
            void Delete(string id);
        }

        [Flags]
        public enum Option
        {
            CreateOrKeep = 1,
            ResetIndexIfSchemaNotMatch = 2,
            ResetIndex = 4,
            EnablePreproc = 8,
        }

        private class ViewState
        {
            public string? Version { get; set; }
            public bool Complete { get; set; }
        }

        private readonly ILogger logger;
        private readonly Option option;
        private readonly string schemaHash;
        private readonly string stateFilePath;
        private readonly Action<object, object?, IOperator> map;
        private readonly List<Action<IPreprocOperator, string>> preprocFunctions = [];

        internal CBLMapView(ILoggerFactory loggerFactory, CBLDatabase owner, string name, string dirPath, Option option, string schemaHash,
            CBLDBIndexConfig[] indexes, Action<object, object?, IOperator> map)
        {
            logger = loggerFactory.CreateLogger<CBLMapView>();
            Name = name;
            this.option = option;
            this.schemaHash = schemaHash;
            this.map = map;

            var dbName = owner.GetViewDBName(name);
            stateFilePath = Path.Combine(dirPath, dbName + ".view.json");
            var state = Utility.LoadJsonFile<ViewState>(stateFilePath);
            var exists = Database.Exists(dbName, dirPath);

            // A view is rebuilt when it is new, when a reset is asked, when its map version
            // changed (with ResetIndexIfSchemaNotMatch), or when its last rebuild did not finish.
            var reset = option.HasFlag(Option.ResetIndex)
                || (option.HasFlag(Option.ResetIndexIfSchemaNotMatch) && state.Version != schemaHash)
                || (exists && !state.Complete);
            if (reset && exists)
            {
                logger.LogInformation($"View '{name}': reset.");
                Database.Delete(dbName, dirPath);
            }
            NeedsRecover = reset || !exists;

            DB = new CBLDatabase(loggerFactory.CreateLogger<CBLDatabase>(), Utility.OpenDatabase(dbName, new DatabaseConfiguration { Directory = dirPath }), owner);
            // The index of the source id serves the map's lookup of a source's index documents.
            DB.CreateIndexes(schemaHash, [new CBLDBIndexConfig { keys = [DocIdName] }, .. indexes]);

            if (NeedsRecover)
            {
                Utility.SaveJsonFile(stateFilePath, new ViewState { Version = schemaHash, Complete = false });
            }
        }

        public string Name { get; }

        /// <summary>The view's own database of index documents.</summary>
        public CBLDatabase DB { get; }

        /// <summary>True until RecoverView has rebuilt the view.</summary>
        internal bool NeedsRecover { get; private set; }

        internal void OnRecovered()
        {
            NeedsRecover = false;
            Utility.SaveJsonFile(stateFilePath, new ViewState { Version = schemaHash, Complete = true });
        }

        /// <summary>
        /// The source document id of the index document subDocId.
        /// </summary>
        public bool TryGetDocId(string subDocId, out string docId)
        {
            using var doc = DB.GetDocument(subDocId);
            docId = doc?.GetString(DocIdName)!;
            return docId != null;
        }

        /// <summary>
        /// The index document subDocId; the caller disposes it.
        /// </summary>
        public bool TryGetValue(string subDocId, out Document doc)
        {
            doc = DB.GetDocument(subDocId)!;
            return doc != null;
        }

        /// <summary>
        /// Adds a preprocess function (views created with EnablePreproc run it); it is removed when
        /// the returned handle is disposed.
        /// </summary>
        public IDisposable SetPreprocFunction(Action<IPreprocOperator, string> preproc)
        {
            lock (preprocFunctions)
            {
                preprocFunctions.Add(preproc);
            }
            return new ScopedDisposable(() =>
            {
                lock (preprocFunctions)
                {
                    preprocFunctions.Remove(preproc);
                }
            });
        }

        internal void Preprocess(string docId)
        {
            if (!option.HasFlag(Option.EnablePreproc))
            {
                return;
            }
            Action<IPreprocOperator, string>[] functions;
            lock (preprocFunctions)
            {
                functions = preprocFunctions.ToArray();
            }
            var ope = new PreprocOperator(this);
            foreach (var f in functions)
            {
                f(ope, docId);
            }
        }

        /// <summary>
        /// Maps a saved source document. The index documents of the source that the map neither
        /// saves nor keeps are removed. With rebuilding, the view holds nothing of the source yet.
        /// </summary>
        internal void Map(string sourceId, object model, object? former, bool rebuilding = false)
        {
            var ope = new MapOperator(this, sourceId, rebuilding ? [] : _IndexDocIdsOf(sourceId));
            map(model, former, ope);
            ope.RemoveUntouched();
        }

        /// <summary>
        /// Removes every index document of a deleted or purged source document.
        /// </summary>
        internal void Unmap(string sourceId)
        {
            foreach (var id in _IndexDocIdsOf(sourceId))
            {
                DB.RawDB.Purge(id);
            }
        }

        private List<string> _IndexDocIdsOf(string sourceId)
        {
            return DB.QueryIds($"SELECT META().id FROM _ WHERE `{DocIdName}` = $sourceId", q => q.Parameters.SetString("sourceId", sourceId));
        }

        private void _Remove(string id)
        {
            using var doc = DB.GetDocument(id);
            if (doc != null)
            {
                DB.RawDB.Purge(doc);
            }
        }

        private sealed class MapOperator : IOperator
        {
            private readonly CBLMapView view;
            private readonly string sourceId;
            private readonly List<string> existing;
            private readonly HashSet<string> touched = [];

            public MapOperator(CBLMapView view, string sourceId, List<string> existing)
            {
                this.view = view;
                this.sourceId = sourceId;
                this.existing = existing;
            }

            public void Save(MutableDocument doc, string kind)
            {
                doc.SetString(DocIdName, sourceId);
                view.DB.RawDB.Save(doc);
                touched.Add(doc.Id);
                view.logger.LogTrace($"View '{view.Name}': {kind} '{doc.Id}' of '{sourceId}' saved.");
            }

            public void Keep(string id)
            {
                touched.Add(id);
            }

            public MutableDocument? Get(string id)
            {
                using var doc = view.DB.GetDocument(id);
                return doc?.ToMutable();
            }

            public void RemoveUntouched()
            {
                foreach (var id in existing.Where(x => !touched.Contains(x)))
                {
                    view._Remove(id);
                }
            }
        }

        private sealed class PreprocOperator : IPreprocOperator
        {
            private readonly CBLMapView view;

            public PreprocOperator(CBLMapView view)
            {
                this.view = view;
            }

            public void Delete(string id)
            {
                view._Remove(id);
            }
        }
    }
}
