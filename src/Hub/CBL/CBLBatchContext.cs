using Couchbase.Lite;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    /// <summary>
    /// The writes of one CBLDatabase.InBatchAsync batch: documents of the main database and the
    /// index documents of its views change together.
    /// </summary>
    public interface ICBLBatchContext
    {
        /// <summary>
        /// Scope of deleting one document: the views drop its index documents when it is disposed.
        /// </summary>
        IDisposable CreateDeleteContext(string docId);

        /// <summary>
        /// Saves doc into the main database (doc gets its new RevisionID and Sequence), maps model
        /// (with its former model) into every view, then calls onSaved.
        /// </summary>
        void Save(MutableDocument doc, object? former, object model, Action<Document> onSaved, object? extra = null);

        /// <summary>
        /// Deletes doc (a tombstone stays); model is its former model.
        /// </summary>
        void Delete(Document doc, object? model, object? extra, IDisposable deleteContext);

        /// <summary>
        /// Purges doc; model is its former model.
        /// </summary>
        void Purge(Document doc, object? model, object? extra, IDisposable deleteContext);

        /// <summary>
        /// Runs the views' preprocess functions for each document id.
        /// </summary>
        void PreprocessToBatch(IEnumerable<(string docId, Document? doc, object? model)> items);
    }

    public class CBLBatchContext : ICBLBatchContext
    {
        private readonly CBLDatabase db;

        internal CBLBatchContext(CBLDatabase db)
        {
            this.db = db;
        }

        /// <summary>
        /// Removes the deleted document's index documents from the views when disposed.
        /// </summary>
        private sealed class DeleteContext : IDisposable
        {
            private readonly CBLDatabase db;
            private readonly string docId;
            private bool deleted;

            public DeleteContext(CBLDatabase db, string docId)
            {
                this.db = db;
                this.docId = docId;
            }

            public void OnDeleted()
            {
                deleted = true;
            }

            public void Dispose()
            {
                if (deleted)
                {
                    deleted = false;
                    db.UnmapFromViews(docId);
                }
            }
        }

        public IDisposable CreateDeleteContext(string docId)
        {
            return new DeleteContext(db, docId);
        }

        public void Save(MutableDocument doc, object? former, object model, Action<Document> onSaved, object? extra = null)
        {
            db.RawDB.Save(doc);
            db.MapToViews(doc.Id, model, former);
            onSaved(doc);
        }

        public void Delete(Document doc, object? model, object? extra, IDisposable deleteContext)
        {
            db.RawDB.Delete(doc);
            ((DeleteContext)deleteContext).OnDeleted();
        }

        public void Purge(Document doc, object? model, object? extra, IDisposable deleteContext)
        {
            db.RawDB.Purge(doc);
            ((DeleteContext)deleteContext).OnDeleted();
        }

        public void PreprocessToBatch(IEnumerable<(string docId, Document? doc, object? model)> items)
        {
            foreach (var (docId, _, _) in items)
            {
                db.PreprocessViews(docId);
            }
        }
    }
}
