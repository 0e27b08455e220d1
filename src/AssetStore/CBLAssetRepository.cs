/*
 * Wraps a CBLAssetRepositoryCore and an attachment compaction task, passing document reads,
 * queries, searches and sync-service calls to the core, mostly by running synchronous core methods
 * on the thread pool with Task.Run. Reads and sync operations hold a scoped compaction suspension
 * while they run. When a sync context is created, the caller's filter and callbacks are wrapped.
 * The wrappers drop SYSTEM documents, update the alias cache and compaction bookkeeping for pulled
 * assets, and keep one suspension per target host while that host is syncing. Core and compaction
 * are disposed either by Dispose or when the host application stops.
 */
using System.Collections.Concurrent;
using Couchbase.Lite;
using CYLAREX.VALRINEX.Hub.CBL;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Models.Search;
using CYLAREX.VALRINEX.Hub.Repository;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CYLAREX.VALRINEX.Hub.AssetStore;

public class CBLAssetRepository : IAssetRepository, IDisposable, ICBLAssetRepository
{
    protected readonly ILogger<CBLAssetRepository> logger;
    /// <summary>
    /// Owns the database and sync service used by every delegating method; it is created in the
    /// constructor and disposed in InternalDispose.
    /// </summary>
    private CBLAssetRepositoryCore core;
    private IAttachmentCompactionTask compaction;
    private IDateTimeService dateTimeSvc;
    private IAliasCache aliasCache;
    private IMetadataSchemaHelper metadataSchemaHelper;
    /// <summary>
    /// Registration of InternalDispose on ApplicationStopped, kept so Dispose can unregister the
    /// callback.
    /// </summary>
    private CancellationTokenRegistration onStoppedRegist;

    public CBLAssetRepository(
        ILogger<CBLAssetRepository> logger,
        IHttpContextAccessor httpContextAccessor,
        IHostApplicationLifetime appLifetime,
        ICBLLocationConfig locCfg,
        IOptions<CouchbaseLiteSettings> cblConfigOpt,
        IOptions<CBLAssetRepositorySettings> configOpt,
        ICBLFactory factory,
        ICBLSyncService syncSvc,
        IAttachmentCompactionTask compaction,
        IAliasCache aliasCache,
        IMetadataSchemaHelper metadataSchemaHelper,
        IAssetSearchDataSchemaHelper assetSearchSchemaHelper,
        IDateTimeService dateTimeSvc,
        IUriService uriSvc,
        IMetadataValidator metadataValidator,
        IHashService hashSvc)
    {
        this.logger = logger;
        this.compaction = compaction;
        this.aliasCache = aliasCache;
        this.dateTimeSvc = dateTimeSvc;
        this.metadataSchemaHelper = metadataSchemaHelper;

        core = new CBLAssetRepositoryCore(logger,
                                          httpContextAccessor,
                                          locCfg,
                                          cblConfigOpt,
                                          configOpt,
                                          factory,
                                          syncSvc,
                                          compaction,
                                          aliasCache,
                                          metadataSchemaHelper,
                                          assetSearchSchemaHelper,
                                          uriSvc,
                                          metadataValidator,
                                          hashSvc);

        // Cleanup therefore runs when the host stops even if Dispose is never called, and
        // InternalDispose can run from both this callback and Dispose.
        onStoppedRegist = appLifetime.ApplicationStopped.Register(InternalDispose);
    }

    private void InternalDispose()
    {
        // Compaction is disposed before the core it works against.
        compaction?.Dispose();
        core?.Dispose();
    }

    public void Dispose()
    {
        InternalDispose();
        // Removing the registration after cleanup keeps the stop callback from holding this
        // instance.
        onStoppedRegist.Dispose();
    }

    public CBLDatabase DB => core.DB;

    public IDisposable AddQueryEventHandler(CBLQueryEventHandler handler)
    {
        return core.AddQueryEventHandler(handler);
    }

    /// <summary>
    /// Handlers registered here are handed to every batch context that InBatchAsync creates.
    /// </summary>
    private event InBatchEventHandler? onInBatch;

    public IDisposable AddInBatchHandler(InBatchEventHandler handler)
    {
        onInBatch += handler;
        // Disposing the returned object unsubscribes exactly this handler.
        return new ScopedDisposable(() => onInBatch -= handler);
    }

    /// <summary>
    /// After optionally requesting a full scan, a suspension created with argument 0 is taken and
    /// released at once, with nothing run inside it.
    /// </summary>
    public void AsyncCompaction(bool scanAll, CancellationToken cancellation)
    {
        if (scanAll)
        {
            compaction.ScanAll(cancellation);
        }

        using (var suspender = compaction.ScopedSuspend(0))
        {
        }
    }

    public void InvokeCompaction(IEnumerable<string> blobKeys, bool scanAll)
    {
        // Keys are reported as removed before compaction is triggered, so the triggered run
        // already knows about them.
        compaction.NotifyRemoved(blobKeys);
        compaction.InvokeCompaction(scanAll);
    }

    #region IAssetRepository

    public Task Initialize(InitializeParams param)
    {
        return Task.Run(() => core.Initialize(param));
    }

    public DocumentResult<T> GetDocument<T>(string docId, GetDocFlags flags)
        where T : class, IDocument
    {
        // The suspension lasts until the method returns, so compaction is held off for the whole
        // read.
        using var suspender = compaction.ScopedSuspend();

        var t = core.GetDocument<T>(docId, flags);
        // A repository document is wrapped only when the core returned a database document, and
        // the model is passed through as is.
        var dbDoc = t.doc is not null ? new CBLRepoDocument(t.doc, t.json) : null;
        return new()
        {
            dbDoc = dbDoc,
            model = t.model
        };
    }

    public Task<DocumentResult<T>> GetDocumentAsync<T>(string docId, GetDocFlags flags, CancellationToken cancellation)
        where T : class, IDocument
    {
        // The token can only stop the task before it starts, because GetDocument takes no token.
        return Task.Run(() => GetDocument<T>(docId, flags), cancellation);
    }

    public async Task<List<DocumentResult<T>>> GetDocumentsAsync<T>(IList<string> docIds, GetDocFlags flags, CancellationToken cancellation)
        where T : class, IDocument
    {
        // Compaction is suspended while the task is running.
        using var suspender = compaction.ScopedSuspend();

        // Because the suspension is a using declaration, it spans the await and ends only after
        // the results are mapped; the token is not passed to the core.
        var t = await core.GetDocumentsAsync<T>(docIds, flags).ConfigureAwait(false);
        return t.Select(t =>
        {
            var dbDoc = t.doc is not null ? new CBLRepoDocument(t.doc, t.json) : null;
            return new DocumentResult<T>
            {
                dbDoc = dbDoc,
                model = t.model
            };
        }).ToList();
    }

    public Task InBatchAsync(Action<IBatchContext> action, CancellationToken cancellation)
    {
        // Each call builds a fresh context, which receives the handlers subscribed to onInBatch at
        // this moment.
        var context = new CBLRepoBatchContext(core, dateTimeSvc, aliasCache, metadataSchemaHelper, cancellation);
        return context.InBatchAsync(action, onInBatch);
    }

    public Task<List<string>> QueryIdsAsync<T>(QueryExpressionSet qe, int? start, int? count, CancellationToken cancellation)
        where T : class, IAssetDocument
    {
        // As with the other Task.Run wrappers here, cancellation only prevents a query that has
        // not yet started.
        return Task.Run(() => core.QueryIds<T>(qe, start, count), cancellation);
    }

    public Task<List<T>> QueryModelsAsync<T>(QueryExpressionSet qe, int? start, int? count, CancellationToken cancellation)
        where T : class, IAssetDocument
    {
        return Task.Run(() => core.QueryModels<T>(qe, start, count), cancellation);
    }

    public Task<CountResult> CountAsync<T>(QueryExpressionSet qe, CancellationToken cancellation)
        where T : class, IAssetDocument
    {
        return Task.Run(() => core.Count<T>(qe), cancellation);
    }

    public Task<List<SearchDataSchema>> GetAssetSearchSchemasAsync()
    {
        // The schema type is passed to the helper as its integer value.
        return Task.Run(() => metadataSchemaHelper.GetSearchSchemas((int)SearchSchemaType.Asset));
    }

    public Task<AssetSearchResult> SearchAssetsAsync(ParameterSet searchParams, CancellationToken cancellation = default)
    {
        // The core returns its own task, and the token is handed to it directly.
        return core.SearchAssetsAsync(searchParams, cancellation);
    }

    public Task<AssetSearchGroupResult> SearchAssetsGroupByAsync(ParameterSet searchParams, CancellationToken cancellation = default)
    {
        return Task.Run(() => core.SearchGroupBy(searchParams), cancellation);
    }

    public Task<List<SearchDataSchema>> GetClipSearchSchemasAsync()
    {
        return Task.Run(() => metadataSchemaHelper.GetSearchSchemas((int)SearchSchemaType.Clip));
    }

    public Task<ClipSearchResult> SearchClipsAsync(ParameterSet searchParams, bool? mergeWithParent, CancellationToken cancellation = default)
    {
        // mergeWithParent is forwarded, but the cancellation token is not passed to the core.
        return core.SearchClips(searchParams, mergeWithParent);
    }

    public Task<ClipSearchGroupResult> SearchClipsGroupByAsync(ParameterSet searchParams, CancellationToken cancellation = default)
    {
        return Task.Run(() => core.SearchClipGroupBy(searchParams), cancellation);
    }

    public Task<SearchGroupResult> SearchUriConflictsAsync(ParameterSet searchParams, CancellationToken cancellation = default)
    {
        return Task.Run(() => core.SearchUriConflicts(searchParams), cancellation);
    }

    public Task<SubDocumentResult> FindSubDocumentAsync(SubDocType subDocType, string subDocId, CancellationToken cancellation = default)
    {
        return Task.Run(() => core.FindSubDocument(subDocType, subDocId), cancellation);
    }

    public Task<List<Association>> QueryAssociationsAsync(QueryFromAssociation qe, int? start, int? count, CancellationToken cancellation)
    {
        return Task.Run(() => core.QueryAssociations(qe, start, count), cancellation);
    }

    public Task<CountResult> CountAssociationsAsync(QueryFromAssociation qe, CancellationToken cancellation)
    {
        return Task.Run(() => core.CountAssociations(qe), cancellation);
    }

    public Task<List<Clip>> QueryClipsAsync(QueryFromClip qe, int? start, int? count, CancellationToken cancellation)
    {
        return Task.Run(() => core.QueryClips(qe, start, count), cancellation);
    }

    public Task<CountResult> CountClipsAsync(QueryFromClip qe, CancellationToken cancellation)
    {
        return Task.Run(() => core.CountClips(qe), cancellation);
    }

    public Task<List<Marker>> QueryMarkersAsync(QueryFromMarker qe, int? start, int? count, CancellationToken cancellation)
    {
        return Task.Run(() => core.QueryMarkers(qe, start, count), cancellation);
    }

    public Task<CountResult> CountMarkersAsync(QueryFromMarker qe, CancellationToken cancellation)
    {
        return Task.Run(() => core.CountMarkers(qe), cancellation);
    }

    #endregion

    #region Metadata schema

    public Task<MetadataSchemaList> GetMetadataSchemasAsync(bool? isCustom)
    {
        return Task.Run(() => metadataSchemaHelper.GetMetadataSchemaList(isCustom));
    }

    #endregion

    #region Sync

    public Task<SyncContext?> GetSyncContextAsync(string targetHost)
    {
        // Sync-context reads run without a compaction suspension, while target reads below take
        // one.
        return Task.Run(() => core.syncSvc.GetSyncContext(targetHost));
    }

    public Task<List<SyncContext>> EnumSyncContextsAsync()
    {
        return Task.Run(() => core.syncSvc.EnumSyncContexts());
    }

    public async Task<SyncContext> CreateSyncContextAsync(string targetHost, SyncContextParams param)
    {
        // Retain bytes while syncing
        using var suspender = compaction.ScopedSuspend();

        // The clone gets the wrapped callbacks, while the closures below still call the caller's
        // originals through param.
        var newParam = param.Clone();

        // Invalidate system documents and files
        newParam.Filter = delegate (SyncFilterParams sfp)
        {
            // Filters apply in order: the SYSTEM document is rejected, then
            // AssetRepositoryDefs.SyncFilter, then the caller's filter, which defaults to true
            // when absent.
            if (sfp.DocId == "SYSTEM")
            {
                return false;
            }

            if (!AssetRepositoryDefs.SyncFilter(sfp.DocId))
            {
                return false;
            }

            return param.Filter?.Invoke(sfp) ?? true;
        };

        // Hook before pulled in order to invalidate the cache and retain/notify the compaction
        newParam.OnDocumentsPulled = delegate (PulledDocumentsChange syncChg)
        {
            if (syncChg.Type == typeof(Asset))
            {
                // Deletes may carry only FormerModels, so those are used when Models is null. If
                // both are null, the foreach throws.
                foreach (var model in (syncChg.Models ?? syncChg.FormerModels)?.Select(x => x as Asset))
                {
                    // An alias asset adds or removes itself under its target in the alias cache,
                    // depending on whether the change is a delete. A non-alias asset gets its
                    // aliasIds filled from the cache before the caller's hook sees it.
                    if (!string.IsNullOrEmpty(model.aliasOf))
                    {
                        if (syncChg.Operation == ChangeOperation.Delete)
                        {
                            aliasCache.RemoveLow(model.aliasOf, model.id);
                        }
                        else
                        {
                            aliasCache.AddLow(model.aliasOf, model.id);
                        }
                    }
                    else
                    {
                        model.aliasIds = aliasCache.FindAliasIds(model.id);
                    }
                }

                // Left keys come from the current models, or an empty sequence when Models is
                // null, and right keys from the former models. A present left key is marked in
                // use, and a right key is reported removed only where its left partner is null;
                // for example, a pair (null, "k2") removes k2.
                foreach (var (l, r) in (syncChg.Models ?? Enumerable.Empty<object>()).SelectMany(x => (x as Asset).SafeFlattenAttachment().Select(a => (a.blobHolder as ICBLBlobHolder)?.BlobKey)).ComparedZip(syncChg.FormerModels?.SelectMany(x => (x as Asset).SafeFlattenAttachment().Select(a => (a.blobHolder as ICBLBlobHolder)?.BlobKey))))
                {
                    if (l is not null)
                    {
                        compaction.NotifyUsing(l);
                    }
                    else if (r is not null)
                    {
                        compaction.NotifyRemoved(r);
                    }
                }
            }
            else if (syncChg.Type == typeof(MetadataSchemaDocument))
            {
                // Only the last schema document in the change is applied to the helper and then
                // reported to the core.
                var item = syncChg.Models?.Select(x => x as MetadataSchemaDocument).LastOrDefault();
                if (item is not null)
                {
                    var updated = metadataSchemaHelper.UpdateCustomSchema(item);
                    core.OnMetadataSchemaChanged(updated);
                }
            }

            // The caller's hook runs after the cache and compaction bookkeeping, so it sees the
            // filled-in aliasIds.
            param.OnDocumentsPulled?.Invoke(syncChg);
        };

        // This map is local to this call and captured by the callback. It holds at most one
        // suspension per target host for the contexts created here.
        var compactionSuspenders = new ConcurrentDictionary<string, IAttachmentCompactionTask.Suspender>();
        newParam.OnSyncContextChanged = delegate (SyncContext syncCtx, ChangeOperation chgOpe)
        {
            if (chgOpe == ChangeOperation.Delete)
            {
                // Deleting a context releases its host's suspension if one is held.
                if (compactionSuspenders.TryRemove(syncCtx.targetHost, out var suspender))
                {
                    suspender.Dispose();
                }
            }
            else if (chgOpe == ChangeOperation.Upsert)
            {
                if (syncCtx.state == SyncState.Syncing)
                {
                    var suspender = compaction.ScopedSuspend();
                    // If the host already has a suspension, the new one is released at once so
                    // that two are never held for the same host.
                    if (!compactionSuspenders.TryAdd(syncCtx.targetHost, suspender))
                    {
                        suspender.Dispose();
                    }
                }
                else
                {
                    // Any state other than Syncing releases the host's suspension, letting
                    // compaction resume.
                    if (compactionSuspenders.TryRemove(syncCtx.targetHost, out var suspender))
                    {
                        suspender.Dispose();
                    }
                }
            }

            // The caller's callback runs after the suspension bookkeeping for this change.
            param.OnSyncContextChanged?.Invoke(syncCtx, chgOpe);
        };

        // The method-level suspension stays held until context creation completes, after which
        // only the per-host suspensions remain.
        return await core.syncSvc.CreateSyncContextAsync(targetHost, newParam);
    }

    public Task DeleteSyncContextAsync(string targetHost)
    {
        // Deletion runs inside a suspension so compaction is held off while the context is
        // removed.
        return Task.Run(() => { using (compaction.ScopedSuspend()) core.syncSvc.DeleteSyncContext(targetHost); });
    }

    public Task<SyncTarget> GetSyncTargetAsync(string targetHost)
    {
        // The suspension is released when the lambda returns the target.
        return Task.Run(() => { using (compaction.ScopedSuspend()) return core.syncSvc.GetSyncTarget(targetHost); });
    }

    public Task<List<SyncTarget>> EnumSyncTargetsAsync()
    {
        return Task.Run(() => { using (compaction.ScopedSuspend()) return core.syncSvc.EnumSyncTargets(); });
    }

    #endregion
}
