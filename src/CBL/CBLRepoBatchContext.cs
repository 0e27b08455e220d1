/*
 * Implements IBatchContext on top of CBLAssetRepositoryCore. InBatchAsync opens a database batch,
 * starts alias journaling and runs the caller's action with this object. On success it reports the
 * blobs in use and removed to compaction and commits the alias journal; on any exception it rolls
 * back the alias cache and rethrows. Write methods pass the stored batch context and the shared
 * Modified time to the core, then record attachment blob changes through OnDocumentUpdated; read
 * methods forward directly to the core.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Couchbase.Lite.Query;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Models.CBL;
using CYLAREX.VALRINEX.Hub.Models.Search;
using CYLAREX.VALRINEX.Hub.Repository;
using Microsoft.Extensions.Logging;
using Ordering = CYLAREX.VALRINEX.Hub.Repository.Ordering;
using Couchbase.Lite;
using CYLAREX.VALRINEX.Hub.Utils;
using CYLAREX.VALRINEX.Hub.Models.Job;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    public class CBLRepoBatchContext : IBatchContext
    {
        /// <summary>
        /// Assigned at the start of each InBatchAsync callback; the write methods pass it to the
        /// core, so they belong inside a batch action.
        /// </summary>
        protected ICBLBatchContext context;
        private CBLAssetRepositoryCore core;
        private IDateTimeService dateTimeSvc;
        private IAliasCache aliasCache;
        private IMetadataSchemaHelper metadataSchemaHelper;
        private CancellationToken cancellation;
        /// <summary>
        /// Filled by OnDocumentUpdated during the action and handed to compaction only after the
        /// action succeeds.
        /// </summary>
        private HashSet<string> usingBlobs = new HashSet<string>(), removedBlobs = new HashSet<string>();

        public CBLRepoBatchContext(CBLAssetRepositoryCore core, IDateTimeService dateTimeSvc, IAliasCache aliasCache, IMetadataSchemaHelper metadataSchemaHelper, CancellationToken cancellation)
        {
            this.core = core;
            this.dateTimeSvc = dateTimeSvc;
            this.aliasCache = aliasCache;
            this.metadataSchemaHelper = metadataSchemaHelper;
            this.cancellation = cancellation;
        }

        /// <summary>
        /// Compaction is held off until the batch completes.
        /// </summary>
        public async Task InBatchAsync(Action<IBatchContext> action, InBatchEventHandler onInBatch)
        {
            // The using declaration disposes the suspender after the awaited batch finishes,
            // whether it completes or throws.
            using var suspender = core.compaction.ScopedSuspend();
            await core.DB.InBatchAsync(context =>
            {
                cancellation.ThrowIfCancellationRequested();
                try
                {
                    // Taken once per batch, so every write in the batch shares the same timestamp.
                    Modified = dateTimeSvc.UtcNow;
                    aliasCache.BatchBegin();
                    this.context = context;
                    // The handler is called with false before the action and with true after it
                    // returns without throwing.
                    onInBatch?.Invoke(false);
                    action.Invoke(this);
                    onInBatch?.Invoke(true);
                    // Cancellation is checked again after the action, so a cancel during it skips
                    // the blob notifications and goes to Rollback.
                    cancellation.ThrowIfCancellationRequested();
                    core.compaction.NotifyRemoved(removedBlobs);
                    core.compaction.NotifyUsing(usingBlobs);
                    aliasCache.Commit();
                }
                catch
                {
                    // Undoes the alias links added or removed in this batch before rethrowing.
                    aliasCache.Rollback();
                    throw;
                }
            });
        }

        internal void OnDocumentUpdated<T>(T? asset, T? former)
            where T: class, IDocument
        {
            // Collects the blob keys of the new and former attachments so the two sides can be
            // compared.
            var newBlobs = (asset as Asset).SafeFlattenAttachment().Select(x => (x.blobHolder as ICBLBlobHolder)?.BlobKey);
            var fmrBlobs = (former as Asset).SafeFlattenAttachment().Select(x => (x.blobHolder as ICBLBlobHolder)?.BlobKey);
            foreach (var (n, f) in newBlobs.ComparedZip(fmrBlobs))
            {
                // A non-null new key marks the blob as in use. Only when the new side is null does
                // the former key count as removed.
                if (n != null)
                {
                    usingBlobs.Add(n);
                }
                else if (f != null)
                {
                    removedBlobs.Add(f);
                }
            }
        }
        
        /************************************************************
         *  IBatchContext impl
         ***********************************************************/

        // 更新時間點
        public DateTime Modified { get; set; }

        // GET 
        public DocumentResult<T> GetDocument<T>(string docId, GetDocFlags flags)
            where T : class, IDocument
        {
            var (dbDoc, json, doc) = core.GetDocument<T>(docId, flags);
            // Wraps the raw document and its json so UpdateDocument and DeleteDocument can recover
            // them by casting back to CBLRepoDocument.
            var d = dbDoc != null ? new CBLRepoDocument(dbDoc, json) : null;
            return new DocumentResult<T> { dbDoc = d, model = doc };
        }

        public List<DocumentResult<T>> GetDocuments<T>(IList<string> docIds, GetDocFlags flags)
            where T : class, IDocument
        {
            return core.GetDocuments<T>(docIds, flags)
                .Select(t =>
                {
                    var (dbDoc, json, doc) = t;
                    var d = dbDoc != null ? new CBLRepoDocument(dbDoc, json) : null;
                    return new DocumentResult<T> { dbDoc = d, model = doc };
                })
                .ToList();
        }

        public void PreprocessToBatch<T>(IList<(string?, IDbDocument?, T)> toBeUpdated) 
            where T : class, IDocument
        {
            // Preprocessing applies only to assets; calls for any other type do nothing.
            if (typeof(T) == typeof(Asset))
            {
                core.PreprocessToBatch(context, toBeUpdated.Cast<(string?, IDbDocument, Asset)>());
            }
        }
        public void CheckRelationTo(string docId)
        {
            core.IsRelated(docId);
        }

        public CountResult PurgeTombstones()
        {
            return core.PurgeTombstones();
        }

        public CheckAssetUpdateResult? CheckAssetUpdate(CheckAssetUpdateRequest checkRequest, bool retrieveUri, CancellationToken cancellation)
        {
            return core.CheckAssetUpdate(checkRequest, retrieveUri, cancellation);
        }

        // 查詢
        public List<string> QueryIds<T>(QueryExpressionSet qe, int? start, int? count)
            where T : class, IAssetDocument
        {
            return core.QueryIds<T>(qe, start, count);
        }

        // 查詢
        public List<T> QueryModels<T>(QueryExpressionSet qe, int? start, int? count)
            where T : class, IAssetDocument
        {
            return core.QueryModels<T>(qe, start, count);
        }

        // 計數
        public CountResult Count<T>(QueryExpressionSet qe)
            where T : class, IAssetDocument
        {
            return core.Count<T>(qe);
        }

        // 強力檢索
        public List<string> SearchAssetIds(ParameterSet searchParams)
        {
            // Checks the batch's token before running the search.
            cancellation.ThrowIfCancellationRequested();
            return core.SearchAssetIds(searchParams);
        }

        // 找出沒被用到的 alias
        public (List<string>?, int) SearchUnusedAliasIds(ParameterSet searchParams)
        {
            return core.SearchUnusedAliasIds(searchParams);
        }
        
        // 找出沒被用到的 generator
        public List<string>? SearchUnusedGeneratorIds(IList<string> sourceIds)
        {
            return core.SearchUnusedGeneratorIds(sourceIds);
        }

        // 根據 subDocId 查找 SubDocument
        public SubDocumentResult FindSubDocument(SubDocType subDocType, string subDocId)
        {
            return core.FindSubDocument(subDocType, subDocId);
        }

        public List<Association> QueryAssociations(QueryFromAssociation qe, int? start, int? count)
        {
            return core.QueryAssociations(qe, start, count);
        }

        public List<Clip> QueryClips(QueryFromClip qe, int? start, int? count)
        {
            return core.QueryClips(qe, start, count);
        }

        public List<Marker> QueryMarkers(QueryFromMarker qe, int? start, int? count)
        {
            return core.QueryMarkers(qe, start, count);
        }

        // 添加
        public IDbOperationResult CreateDocument<T>(T model, SaveDocFlags flags)
            where T : class, IDocument
        {
            var ret = core.CreateDocument(context, Modified, model, flags);
            // A new document has no former model, so every blob it references is recorded as in
            // use.
            OnDocumentUpdated(model, default);
            return ret;
        }


        // 修改
        public (IDbOperationResult, T?) UpdateDocument<T>(IDbDocument dbDoc_, T model, SaveDocFlags flags)
            where T : class, IDocument
        {
            var dbDoc = dbDoc_ as CBLRepoDocument;
            var ret = core.UpdateDocument(context, Modified, dbDoc, model, flags);
            // The core returns the former model, which is diffed against the new one to find the
            // blobs gained and lost.
            OnDocumentUpdated(model, ret.Item2);
            return ret;
        }


        // 刪除
        public IDbOperationResult DeleteDocument<T>(IDbDocument dbDoc_, T model, DeleteDocFlags flags)
            where T : class, IDocument
        {
            var dbDoc = (dbDoc_ as CBLRepoDocument)?.Doc;
            var ret = core.DeleteDocument(context, dbDoc, model, flags);
            // The deleted model is passed as the former side with no new side, so each of its
            // blobs counts as removed.
            OnDocumentUpdated(default, model);
            return ret;
        }

        public (IDbOperationResult, T?) DeleteDocument<T>(string docId, DeleteDocFlags flags)
            where T : class, IDocument
        {
            var ret = core.DeleteDocument<T>(context, docId, flags);
            // Deleting by id takes the former model from the core's result for the blob diff.
            OnDocumentUpdated(default, ret.Item2);
            return ret;
        }

        // 尋找或新建

        public List<(IDbOperationResult, T?, T)> FindOrCreate<T>(IList<QueryExpressionSet> qes, T model, SaveDocFlags flags)
            where T : class, IAssetDocument
        {
            var ret = core.FindOrCreate(context, Modified, qes, model, flags);
            // Only results marked Modified record blob changes, with Item3 as the new model and
            // Item2 as the former.
            foreach (var x in ret.Where(x => x.Item1.Modified))
            {
                OnDocumentUpdated(x.Item3, x.Item2);
            }
            return ret;
        }

        public MetadataSchemaList GetMetadataSchemas(bool? custom)
        {
            // Schemas are read from the helper directly, while patching goes through the core with
            // the batch context.
            return metadataSchemaHelper.GetMetadataSchemaList(custom);
        }

        public MetadataSchemaList PatchCustomMetadataSchemas(MetadataSchemaArrayPatchRequest? patchReq, bool? custom)
        {
            return core.PatchCustomMetadataSchemas(context, patchReq, custom);
        }

    }

}
