/*
 * Serves the asset repository on Couchbase Lite by forwarding reads, queries and searches to a
 * CBLAssetRepositoryCore, most of them on the thread pool. Document reads and sync-target
 * operations hold an attachment-compaction suspender for their whole run, so blob compaction stays
 * paused while they work. Sync contexts are created with wrapped callbacks that filter documents
 * and keep the alias cache and the compaction candidates in step with pulled assets. The wrappers
 * also apply pulled custom metadata schemas, hold a suspender per host while it shares everything,
 * and then pass each event on to the caller's own callback.
 */
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Repository;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CYLAREX.VALRINEX.Hub.CBL;

public class CBLAssetRepository : IAssetRepository, IDisposable, ICBLAssetRepository {
	protected readonly ILogger<CBLAssetRepository> logger;

	private CBLAssetRepositoryCore core;
	private IAttachmentCompactionTask? compaction;
	private IDateTimeService dateTimeSvc;
	private IAliasCache aliasCache;
	private IMetadataSchemaHelper metadataSchemaHelper;
	private CancellationTokenRegistration onStoppedRegist;

	public CBLAssetRepository(ILogger<CBLAssetRepository> logger, IHttpContextAccessor httpContextAccessor, IHostApplicationLifetime appLifetime,
	 ICBLLocationConfig locCfg, IOptions<CouchbaseLiteSettings> cblConfigOpt, IOptions<CBLAssetRepositorySettings> configOpt, ICBLFactory factory, ICBLSyncService syncSvc, IAttachmentCompactionTask? compaction,
	 IAliasCache aliasCache, IMetadataSchemaHelper metadataSchemaHelper, IAssetSearchDataSchemaHelper assetSearchSchemaHelper, IDateTimeService dateTimeSvc, IUriService uriSvc, IMetadataValidator metadataValidator, IHashService hashSvc) {
		this.logger = logger;
		this.compaction = compaction;
		this.aliasCache = aliasCache;
		this.dateTimeSvc = dateTimeSvc;
		this.metadataSchemaHelper = metadataSchemaHelper;

		this.core = new(logger, httpContextAccessor, locCfg, cblConfigOpt, configOpt, factory, syncSvc, compaction, aliasCache, metadataSchemaHelper, assetSearchSchemaHelper, uriSvc, metadataValidator, hashSvc);

		// Compaction and the core are also torn down when the host stops, so they are released
		// even if Dispose is never called.
		this.onStoppedRegist = appLifetime.ApplicationStopped.Register(InternalDispose);
	}

	private void InternalDispose() {
		compaction?.Dispose();
		core?.Dispose();
	}

	/// <summary>
	/// Dispose also removes the stop callback. If the host has already stopped, InternalDispose
	/// runs a second time, and the compaction task's Terminate then skips its work because its task
	/// is already null.
	/// </summary>
	public void Dispose() {
		InternalDispose();
		onStoppedRegist.Dispose();
	}

	public CBLDatabase DB => core.DB;

	public IDisposable AddQueryEventHandler(CBLQueryEventHandler handler) => core.AddQueryEventHandler(handler);

	/// <summary>
	/// Registered handlers are handed to each new batch context; the returned object removes the
	/// handler when it is disposed.
	/// </summary>
	public IDisposable AddInBatchHandler(InBatchEventHandler handler) {
		onInBatch += handler;
		return new ScopedDisposable(() => onInBatch -= handler);
	}

	private event InBatchEventHandler? onInBatch;

	/// <summary>
	/// A full scan runs on the calling thread and merges every blob key into the candidates. The
	/// empty scope then takes and releases a suspender with delay 0. If no other suspender is held,
	/// the count goes from 0 to 1, cancelling any running pass, and back to 0, which resumes the
	/// task with no delay. If others are held, nothing is scheduled until the last of them is
	/// released.
	/// </summary>
	public void AsyncCompaction(bool scanAll, CancellationToken cancellation) {
		if (scanAll) {
			compaction.ScanAll(cancellation);
		}

		using (compaction.ScopedSuspend(0)) { }
	}

	/// <summary>
	/// Adds the given keys as candidates (null is ignored), then runs one compaction pass
	/// synchronously on the caller's thread rather than through the delayed task.
	/// </summary>
	public void InvokeCompaction(IEnumerable<string> blobKeys, bool scanAll) {
		compaction.NotifyRemoved(blobKeys);
		compaction.InvokeCompaction(scanAll);
	}

	public Task Initialize(InitializeParams param) => Task.Run(() => core.Initialize(param));

	public DocumentResult<T> GetDocument<T>(string docId, GetDocFlags flags) where T : class, CYLAREX.VALRINEX.Hub.Models.IDocument {
		// The suspender is released only after the result is built, so compaction stays paused
		// while the document is loaded.
		using (compaction.ScopedSuspend()) {
			var (doc, cvtInfo, model) = core.GetDocument<T>(docId, flags);
			var dbDoc = doc is not null ? new CBLRepoDocument(doc, cvtInfo) : null;

			return new() { dbDoc = dbDoc, model = model };
		}
	}

	/// <summary>
	/// The token only keeps the work from starting; once GetDocument runs, the token is not
	/// checked.
	/// </summary>
	public Task<DocumentResult<T>> GetDocumentAsync<T>(string docId, GetDocFlags flags, CancellationToken cancellation) where T : class, CYLAREX.VALRINEX.Hub.Models.IDocument => Task.Run(() => GetDocument<T>(docId, flags), cancellation);

	public async Task<List<DocumentResult<T>>> GetDocumentsAsync<T>(IList<string> docIds, GetDocFlags flags, CancellationToken cancellation) where T : class, CYLAREX.VALRINEX.Hub.Models.IDocument {
		// The using covers the await, so compaction stays paused until the core has returned every
		// document. The release may happen on another thread, which the interlocked counter
		// allows.
		using (compaction.ScopedSuspend())
		return (await core.GetDocumentsAsync<T>(docIds, flags).ConfigureAwait(false)).Select(t => {
			var dbDoc = t.Item1 is not null ? new CBLRepoDocument(t.Item1, t.Item2) : null;
			return new DocumentResult<T> { dbDoc = dbDoc, model = t.Item3 };
		}).ToList();
	}

	/// <summary>
	/// Each call gets its own batch context, which receives the handlers registered through
	/// AddInBatchHandler.
	/// </summary>
	public Task InBatchAsync(Action<IBatchContext> action, CancellationToken cancellation) {
		var batchCtx = new CBLRepoBatchContext(core, dateTimeSvc, aliasCache, metadataSchemaHelper, cancellation);
		return batchCtx.InBatchAsync(action, onInBatch);
	}

	public Task<List<string>> QueryIdsAsync<T>(QueryExpressionSet qe, int? start, int? count, CancellationToken cancellation) where T : class, CYLAREX.VALRINEX.Hub.Models.IAssetDocument => Task.Run(() => core.QueryIds<T>(qe, start, count), cancellation);

	public Task<List<T>> QueryModelsAsync<T>(QueryExpressionSet qe, int? start, int? count, CancellationToken cancellation) where T : class, CYLAREX.VALRINEX.Hub.Models.IAssetDocument => Task.Run(() => core.QueryModels<T>(qe, start, count), cancellation);

	public Task<CountResult> CountAsync<T>(QueryExpressionSet qe, CancellationToken cancellation) where T : class, CYLAREX.VALRINEX.Hub.Models.IAssetDocument => Task.Run(() => core.Count<T>(qe), cancellation);

	public Task<List<SearchDataSchema>> GetAssetSearchSchemasAsync() => Task.Run(() => metadataSchemaHelper.GetSearchSchemas((int)SearchSchemaType.Asset));

	public Task<AssetSearchResult> SearchAssetsAsync(CYLAREX.VALRINEX.Hub.Models.Search.ParameterSet searchParams, CancellationToken cancellation) => core.SearchAssetsAsync(searchParams, cancellation);

	public Task<AssetSearchGroupResult> SearchAssetsGroupByAsync(CYLAREX.VALRINEX.Hub.Models.Search.ParameterSet searchParams, CancellationToken cancellation) => Task.Run(() => core.SearchGroupBy(searchParams), cancellation);

	public Task<List<SearchDataSchema>> GetClipSearchSchemasAsync() => Task.Run(() => metadataSchemaHelper.GetSearchSchemas((int)SearchSchemaType.Clip));

	public Task<ClipSearchResult> SearchClipsAsync(CYLAREX.VALRINEX.Hub.Models.Search.ParameterSet searchParams, bool? mergeWithParent, CancellationToken cancellation) => core.SearchClipsAsync(searchParams, mergeWithParent, cancellation);

	public Task<ClipSearchGroupResult> SearchClipsGroupByAsync(CYLAREX.VALRINEX.Hub.Models.Search.ParameterSet searchParams, CancellationToken cancellation) => Task.Run(() => core.SearchClipGroupBy(searchParams), cancellation);

	public Task<SearchGroupResult> SearchUriConflictsAsync(CYLAREX.VALRINEX.Hub.Models.Search.ParameterSet searchParams, CancellationToken cancellation) => Task.Run(() => core.SearchUriConflicts(searchParams), cancellation);

	public Task<SubDocumentResult> FindSubDocumentAsync(SubDocType subDocType, string subDocId, CancellationToken cancellation) => Task.Run(() => core.FindSubDocument(subDocType, subDocId), cancellation);

	public Task<List<Association>> QueryAssociationsAsync(QueryFromAssociation qe, int? start, int? count, CancellationToken cancellation) => Task.Run(() => core.QueryAssociations(qe, start, count), cancellation);

	public Task<CountResult> CountAssociationsAsync(QueryFromAssociation qe, CancellationToken cancellation) => Task.Run(() => core.CountAssociations(qe), cancellation);

	public Task<List<Clip>> QueryClipsAsync(QueryFromClip qe, int? start, int? count, CancellationToken cancellation) => Task.Run(() => core.QueryClips(qe, start, count), cancellation);

	public Task<CountResult> CountClipsAsync(QueryFromClip qe, CancellationToken cancellation) => Task.Run(() => core.CountClips(qe), cancellation);

	public Task<List<Marker>> QueryMarkersAsync(QueryFromMarker qe, int? start, int? count, CancellationToken cancellation) => Task.Run(() => core.QueryMarkers(qe, start, count), cancellation);

	public Task<CountResult> CountMarkersAsync(QueryFromMarker qe, CancellationToken cancellation) => Task.Run(() => core.CountMarkers(qe), cancellation);

	public Task<MetadataSchemaList> GetMetadataSchemasAsync(bool? isCustom) => Task.Run(() => metadataSchemaHelper.GetMetadataSchemaList(isCustom));

	public Task<SyncContext> GetSyncContextAsync(string targetHost) => Task.Run(() => core.syncSvc.GetSyncContext(targetHost));

	public Task<List<SyncContext>> EnumSyncContextsAsync() => Task.Run(() => core.syncSvc.EnumSyncContexts());

	public async Task<SyncContext> CreateSyncContextAsync(string targetHost, SyncContextParams param) {
		// The caller's params are cloned, so the wrappers set below can still call the caller's
		// original callbacks through param.
		var wrapParam = (SyncContextParams)param.Clone();
		wrapParam.Filter = sfp => {
			// Documents with id SYSTEM, or rejected by AssetRepositoryDefs.SyncFilter, never sync.
			// Other documents go to the caller's filter and are accepted when there is none.
			if (sfp.DocId == "SYSTEM" || !AssetRepositoryDefs.SyncFilter(sfp.DocId)) return false;
			return param.Filter?.Invoke(sfp) ?? true;
		};
		wrapParam.OnDocumentsPulled = syncChg => {
			if (syncChg.Type == typeof(Asset)) {
				// On a deletion Models may be null, so the former models are used to find which
				// alias links to drop; with neither there is nothing to do.
				var assets = (syncChg.Models ?? syncChg.FormerModels)?.Select(x => x as Asset) ?? Enumerable.Empty<Asset>();
				// An alias asset adds or drops its low-level link to its main asset, depending on
				// the operation. A main asset gets its current alias ids filled in from the cache.
				foreach (var asset in assets) {
					if (!string.IsNullOrEmpty(asset.aliasOf)) {
						if (syncChg.Operation == ChangeOperation.Deleted) {
							aliasCache.RemoveLow(asset.aliasOf, asset.id);
						} else {
							aliasCache.AddLow(asset.aliasOf, asset.id);
						}
					}  else {
						asset.aliasIds = aliasCache.FindAliasIds(asset.id);
					}
				}

				// Attachment blob keys of the pulled and former versions; attachments without a
				// CBL blob holder give null keys.
				var newBlobs = syncChg.Models?.SelectMany(x => (x as Asset).SafeFlattenAttachment().Select(a => (a.blobHolder as ICBLBlobHolder)?.BlobKey));
				var oldBlobs = syncChg.FormerModels?.SelectMany(x => (x as Asset).SafeFlattenAttachment().Select(a => (a.blobHolder as ICBLBlobHolder)?.BlobKey));

				// For each pair, a non-null new key is marked in use and leaves the candidates.
				// Only when the new side is null does a non-null former key become a compaction
				// candidate.
				foreach (var (nu, old) in newBlobs.ComparedZip(oldBlobs)) {
					if (nu is not null) {
						compaction.NotifyUsing(nu);
					} else if (old is not null) {
						compaction.NotifyRemoved(old);
					}
				}
			} else if (syncChg.Type == typeof(MetadataSchemaDocument)) {
				// Only the last pulled schema document is applied, and the helper's updated schema
				// is passed on to the core.
				var mtdDoc = syncChg.Models?.Select(x => x as MetadataSchemaDocument).LastOrDefault();
				if (mtdDoc is not null) {
					var updated = metadataSchemaHelper.UpdateCustomSchema(mtdDoc);
					core.OnMetadataSchemaChanged(updated);
				}
			}

			// The caller's callback runs after the bookkeeping above, whatever the document type.
			param.OnDocumentsPulled?.Invoke(syncChg);
		};
		// One suspender per target host, held while that host is in the SharingAll state so
		// compaction stays paused for that whole time.
		var compactionSuspenders = new System.Collections.Concurrent.ConcurrentDictionary<string, IAttachmentCompactionTask.Suspender>();
		wrapParam.OnSyncContextChanged = (syncCtx, chgOpe) => {
			if (chgOpe == ChangeOperation.Deleted) {
				if (compactionSuspenders.TryRemove(syncCtx.targetHost!, out var compSus)) {
					compSus.Dispose();
				}
			} else if (chgOpe == ChangeOperation.Modified) {
				if (syncCtx.state == SyncState.SharingAll) {
					var compSus = compaction.ScopedSuspend();
					// A host that already holds a suspender keeps it; the new one is disposed at
					// once so the suspend count stays balanced.
					if (!compactionSuspenders.TryAdd(syncCtx.targetHost!, compSus)) {
						compSus.Dispose();
					}
				} else {
					// Leaving SharingAll, like deletion, releases the host's suspender, which
					// resumes compaction if it was the last one.
					if (compactionSuspenders.TryRemove(syncCtx.targetHost!, out var compSus)) {
						compSus.Dispose();
					}
				}
			}

			param.OnSyncContextChanged?.Invoke(syncCtx, chgOpe);
		};

		// Creating the context also runs under a suspender.
		using (compaction.ScopedSuspend()) {
			return await core.syncSvc.CreateSyncContextAsync(targetHost, wrapParam);
		}
	}

	/// <summary>
	/// Deleting and reading sync targets run under a suspender as well.
	/// </summary>
	public Task DeleteSyncContextAsync(string targetHost) => Task.Run(() => {
		using (compaction.ScopedSuspend()) {
			core.syncSvc.DeleteSyncContext(targetHost);
		}
	});

	public Task<SyncTarget> GetSyncTargetAsync(string targetHost) => Task.Run(() => {
		using (compaction.ScopedSuspend()) {
			return core.syncSvc.GetSyncTarget(targetHost);
		}
	});

	public Task<List<SyncTarget>> EnumSyncTargetsAsync() => Task.Run(() => {
		using (compaction.ScopedSuspend()) {
			return core.syncSvc.EnumSyncTargets();
		}
	});
}
