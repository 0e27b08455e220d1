/*
 * Adapts the asset repository core to IBatchContext. InBatchAsync opens a database batch and hands
 * this object to the caller's action, and every write call forwards the batch's database context
 * and timestamp to the core. Writes feed OnDocumentUpdated, which collects the blob keys gained or
 * dropped; these reach the compaction service only after the action succeeds. The alias cache is
 * journaled for the batch's duration, committed on success and rolled back on any exception. Read
 * and query calls delegate straight to the core.
 */
using CYLAREX.VALRINEX.Hub;
using CYLAREX.VALRINEX.Hub.CBL;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Repository;
using CYLAREX.VALRINEX.Hub.Models.Search;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CYLAREX.VALRINEX.Hub.AssetStore {
  public class CBLRepoBatchContext : IBatchContext {
    /// <summary>
    /// Assigned only inside InBatchAsync, so write methods that pass it to the core must run within
    /// the batch action.
    /// </summary>
    protected ICBLBatchContext context;  //for read
    CBLAssetRepositoryCore core;
    IDateTimeService dateTimeSvc;
    IAliasCache aliasCache;
    IMetadataSchemaHelper metadataSchemaHelper;
    System.Threading.CancellationToken cancellation;
    /// <summary>
    /// Blob keys seen in new or updated attachments, and keys from removed ones, gathered across
    /// the batch for compaction.
    /// </summary>
    HashSet<string> usingBlobs = new();
    HashSet<string> removedBlobs = new();

    public CBLRepoBatchContext(CBLAssetRepositoryCore core, IDateTimeService dateTimeSvc,
                               IAliasCache aliasCache,
                               IMetadataSchemaHelper metadataSchemaHelper,
                               System.Threading.CancellationToken cancellation) {
      this.core = core;
      this.dateTimeSvc = dateTimeSvc;
      this.aliasCache = aliasCache;
      this.metadataSchemaHelper = metadataSchemaHelper;
      this.cancellation = cancellation;
    }

    /// <inheritdoc />
    public async Task InBatchAsync(Action<IBatchContext> action, InBatchEventHandler? onInBatch) {
      // Compaction is suspended until the batch completes.
      using var suspendScope = core.compaction.ScopedSuspend();
      // Order matters: the timestamp and alias journal are set up before the action, and
      // cancellation is checked again after it, so a late cancel still rolls the alias cache back
      // and throws out of the batch instead of committing.
      await core.DB.InBatchAsync((context) => {
        cancellation.ThrowIfCancellationRequested();
        try {
          // One timestamp per batch: every create, update and FindOrCreate in it receives this
          // same Modified value.
          this.Modified = dateTimeSvc.UtcNow;
          aliasCache.BatchBegin();
          this.context = context;
          onInBatch?.Invoke(false);
          action(this);
          onInBatch?.Invoke(true);
          cancellation.ThrowIfCancellationRequested();
          // Add blobs into the cache when the batch is successful.
          core.compaction.NotifyRemoved(removedBlobs);
          core.compaction.NotifyUsing(usingBlobs);
          aliasCache.Commit();
        } catch {
          // Any exception, including cancellation, reverts the alias changes made during the
          // action before rethrowing to the database batch.
          aliasCache.Rollback();
          throw;
        }
      });
    }

    internal void OnDocumentUpdated<T>(T? asset, T? former) where T : class, IDocument {
      // Each side is the list of blob keys from the asset's flattened attachments, null where an
      // attachment's holder is not a CBL blob holder.
      var afterList = (asset as Asset)!.SafeFlattenAttachment().Select(x => (x.blobHolder as ICBLBlobHolder)?.BlobKey);
      var beforeList = (former as Asset)!.SafeFlattenAttachment().Select(x => (x.blobHolder as ICBLBlobHolder)?.BlobKey);
      // For each compared pair, a present new key is marked in use; only when there is no new key
      // is the former key marked removed.
      foreach (var (after, before) in afterList.ComparedZip(beforeList)) {
        if (after != null) {
          usingBlobs.Add(after);
        } else if (before != null) {
          removedBlobs.Add(before);
        }
      }
    }

    public DateTime Modified { get; set; }

    public DocumentResult<T> GetDocument<T>(string docId, GetDocFlags flags) where T : class, IDocument {
      var (doc, json, model) = core.GetDocument<T>(docId, flags);
      // dbDoc is null when the core returns no database document, while the model is passed
      // through as given.
      return new() { dbDoc = doc is not null ? new CBLRepoDocument(doc, json) : null, model = model };
    }

    public List<DocumentResult<T>> GetDocuments<T>(IList<string> docIds, GetDocFlags flags) where T : class, IDocument {
      return core.GetDocuments<T>(docIds, flags).Select(t => {
        var (doc, json, model) = t;
        return new DocumentResult<T>() { dbDoc = doc is not null ? new CBLRepoDocument(doc, json) : null, model = model };
      }).ToList();
    }

    public void PreprocessToBatch<T>(IList<(string docId, IDbDocument? doc, T model)> toBeUpdated) where T : class, IDocument {
      // Only Asset batches are preprocessed; any other document type is a no-op.
      if (typeof(T) == typeof(Asset)) {
        core.PreprocessToBatch(this.context, toBeUpdated.Cast<(string docId, IDbDocument? doc, Asset model)>());
      }
    }

    public void CheckRelationTo(string docId) {
      core.IsRelated(docId);
    }

    /// <inheritdoc />
    public CountResult PurgeTombstones() {
      return core.PurgeTombstones();
    }

    /// <inheritdoc />
    public CheckAssetUpdateResult CheckAssetUpdate(CheckAssetUpdateRequest checkRequest, bool retrieveUri, System.Threading.CancellationToken cancellation) {
      return core.CheckAssetUpdate(checkRequest, retrieveUri, cancellation);
    }

    public List<string> QueryIds<T>(QueryExpressionSet qe, int? start, int? count) where T : class, IAssetDocument {
      return core.QueryIds<T>(qe, start, count);
    }

    public List<T> QueryModels<T>(QueryExpressionSet qe, int? start, int? count) where T : class, IAssetDocument {
      return core.QueryModels<T>(qe, start, count);
    }

    public CountResult Count<T>(QueryExpressionSet qe) where T : class, IAssetDocument {
      return core.Count<T>(qe);
    }

    /// <inheritdoc />
    public List<string> SearchAssetIds(ParameterSet searchParams) {
      // Cancellation is checked before the search, unlike the other query delegates here.
      cancellation.ThrowIfCancellationRequested();
      return core.SearchAssetIds(searchParams);
    }

    public (List<string>, int) SearchUnusedAliasIds(ParameterSet searchParams) {
      return core.SearchUnusedAliasIds(searchParams);
    }

    /// <inheritdoc />
    public List<string> SearchUnusedGeneratorIds(IList<string> sourceIds) {
      return core.SearchUnusedGeneratorIds(sourceIds);
    }

    public SubDocumentResult FindSubDocument(SubDocType subDocType, string subDocId) {
      return core.FindSubDocument(subDocType, subDocId);
    }

    public List<Association> QueryAssociations(QueryFromAssociation qe, int? start, int? count) {
      return core.QueryAssociations(qe, start, count);
    }

    public List<Clip> QueryClips(QueryFromClip qe, int? start, int? count) {
      return core.QueryClips(qe, start, count);
    }

    public List<Marker> QueryMarkers(QueryFromMarker qe, int? start, int? count) {
      return core.QueryMarkers(qe, start, count);
    }

    /// <inheritdoc />
    public IDbOperationResult CreateDocument<T>(T model, SaveDocFlags flags) where T : class, IDocument {
      var r = core.CreateDocument<T>(context, Modified, model, flags);
      // A created document has no former state, so its blob keys count as in use.
      this.OnDocumentUpdated(model, default(T));
      return r;
    }

    /// <inheritdoc />
    public (IDbOperationResult, T) UpdateDocument<T>(IDbDocument dbDoc_, T model, SaveDocFlags flags) where T : class, IDocument {
      // The cast and the null-forgiving use below require a document obtained from this context's
      // GetDocument or GetDocuments.
      var dbDoc = dbDoc_ as CBLRepoDocument;
      var (result, modelRet) = core.UpdateDocument<T>(context, Modified, dbDoc!, model, flags);
      // The model returned by the core is treated as the former state when comparing blob keys.
      this.OnDocumentUpdated(model, modelRet);
      return (result, modelRet);
    }

    /// <inheritdoc />
    public IDbOperationResult DeleteDocument<T>(IDbDocument? dbDoc_, T model, DeleteDocFlags flags) where T : class, IDocument {
      var dbDoc = (dbDoc_ as CBLRepoDocument)?.Doc;
      var r = core.DeleteDocument<T>(context, dbDoc, model, flags);
      // With no new state, the deleted model's blob keys are marked removed.
      this.OnDocumentUpdated(default(T), model);
      return r;
    }

    public (IDbOperationResult, T) DeleteDocument<T>(string docId, DeleteDocFlags flags) where T : class, IDocument {
      var (result_, existed) = core.DeleteDocument<T>(context, docId, flags);
      this.OnDocumentUpdated(default(T), existed);
      return (result_, existed);
    }

    public List<(IDbOperationResult, T, T)> FindOrCreate<T>(IList<QueryExpressionSet> qes, T model, SaveDocFlags flags) where T : class, IAssetDocument {
      var result = core.FindOrCreate<T>(context, Modified, qes, model, flags);
      // Only modified results are tracked, comparing Item3 as the new state against Item2 as the
      // former one.
      foreach (var item in result.Where(x => x.Item1.Modified)) {
        this.OnDocumentUpdated(item.Item3, item.Item2);
      }
      return result;
    }

    public MetadataSchemaList GetMetadataSchemas(bool? custom) {
      return metadataSchemaHelper.GetMetadataSchemaList(custom);
    }

    public MetadataSchemaList? PatchCustomMetadataSchemas(MetadataSchemaArrayPatchRequest patchReq, bool? custom) {
      return core.PatchCustomMetadataSchemas(context, patchReq, custom);
    }
  }
}
