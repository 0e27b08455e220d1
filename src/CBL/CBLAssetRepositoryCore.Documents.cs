/*
 * Reads Couchbase Lite documents and turns them into models, and creates, updates and deletes them
 * while keeping the alias cache in step. Reads go through _GetDbDoc and _DbDocToModel, and batch
 * reads pipeline both while keeping the input order. Writes stamp created and modified dates, fill
 * the owner, apply the alias rules and validate asset metadata before handing off to
 * _SaveDocument. Getters that return a tuple leave the Document for the caller to dispose, while
 * the model-only helpers dispose it themselves.
 */
using Couchbase.Lite;
using Couchbase.Lite.Query;
using CYLAREX.VALRINEX.Hub.CBL.Query;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Repository;
using System.Linq;
using static CYLAREX.VALRINEX.Hub.Repository.AssetRepositoryDefs;
using static CYLAREX.VALRINEX.Hub.Repository.CouchbaseAssetRepository;

namespace CYLAREX.VALRINEX.Hub.CBL;

public partial class CBLAssetRepositoryCore : IDisposable
{
    /// <summary>
    /// Fetches every id through _GetDbDoc and converts each one to a model in the pipeline; an
    /// entry whose JSON is null gets a null model instead of a conversion.
    /// </summary>
    private List<(Document?, CBLConvertJsonInformation?, T?)> _GetDocs<T>(IList<string> ids, GetDocFlags flags) where T : class, IDocument
    {
        (Document?, CBLConvertJsonInformation?, T?)[] result = new (Document?, CBLConvertJsonInformation?, T?)[ids.Count];
        // Each result is written to slot i of an array sized to ids.Count, so the output order
        // matches ids whatever order the work finishes in; an empty id list gives an empty list.
        ids.Select(x => _GetDbDoc<T>(x, flags)).PipelineTask(100, (x, i) =>
            result[i] = (x.Item1, x.Item2, x.Item2 == null ? default(T?) : _DbDocToModel<T>(x.Item2))
        , DbDocToModel_Concurrency);
        return result.ToList();
    }

    /// <summary>
    /// Async twin of _GetDocs with the same ordering and null rules; ConfigureAwait(false) keeps
    /// the continuation off any captured context.
    /// </summary>
    private async Task<List<(Document?, CBLConvertJsonInformation?, T?)>> _GetDocsAsync<T>(IList<string> ids, GetDocFlags flags) where T : class, IDocument
    {
        (Document?, CBLConvertJsonInformation?, T?)[] result = new (Document?, CBLConvertJsonInformation?, T?)[ids.Count];
        await ids.Select(x => _GetDbDoc<T>(x, flags)).PipelineTaskAsync(100, (x, i) =>
            result[i] = (x.Item1, x.Item2, x.Item2 == null ? default(T?) : _DbDocToModel<T>(x.Item2))
        , DbDocToModel_Concurrency).ConfigureAwait(false);
        return result.ToList();
    }

    /// <summary>
    /// The Document is disposed as soon as the model is taken from the tuple, so only the model
    /// outlives this call.
    /// </summary>
    private T? _GetModel<T>(string docId, GetDocFlags flags) where T : class, IDocument
    {
        var pair = GetDocument<T>(docId, flags);
        using (pair.Item1)
            return pair.Item3;
    }

    /// <summary>
    /// Disposes each Document and keeps the models by position, so a missing document still holds
    /// its slot as null.
    /// </summary>
    private List<T?> _GetModels<T>(IList<string> docIds, GetDocFlags flags) where T : class, IDocument
        => _GetDocs<T>(docIds, flags).Select(x => { using (x.Item1) return x.Item3; }).ToList();

    private async Task<List<T?>> _GetModelsAsync<T>(IList<string> docIds, GetDocFlags flags) where T : class, IDocument
        => (await _GetDocsAsync<T>(docIds, flags)).Select(x => { using (x.Item1) return x.Item3; }).ToList();

    /// <summary>
    /// Returns the open Document with its JSON and model, and the caller is responsible for
    /// disposing Item1.
    /// </summary>
    internal (Document?, CBLConvertJsonInformation?, T?) GetDocument<T>(string docId, GetDocFlags flags) where T : class, IDocument
    {
        var pair = _GetDbDoc<T>(docId, flags);
        return (pair.Item1, pair.Item2, _DbDocToModel<T>(pair.Item2));
    }

    internal List<(Document?, CBLConvertJsonInformation?, T?)> GetDocuments<T>(IList<string> docIds, GetDocFlags flags) where T : class, IDocument
        => _GetDocs<T>(docIds, flags);

    internal Task<List<(Document?, CBLConvertJsonInformation?, T?)>> GetDocumentsAsync<T>(IList<string> docIds, GetDocFlags flags) where T : class, IDocument
        => _GetDocsAsync<T>(docIds, flags);

    /// <summary>
    /// created is always set to ctxModified; modified keeps the incoming value only when
    /// KeepModified is set and a value exists, otherwise it is also ctxModified.
    /// </summary>
    internal CBLRepoOperationResult CreateDocument<T>(ICBLBatchContext context, DateTime ctxModified, T model, SaveDocFlags flags) where T : class, IDocument
    {
        model.created = ctxModified;
        if (!flags.HasFlag(SaveDocFlags.KeepModified) || model.modified == null)
            model.modified = ctxModified;

        if (model is IAssetDocument assetdoc)
        {
            // The owner comes from the sid in the JWT of the current HTTP request.
            assetdoc.owner = httpContextAccessor.HttpContext.GetSidFromJwt();

            // With a null former model, a null aliasOf counts as no change, any non-empty aliasOf
            // is added to the cache, and an empty string throws.
            _UpdateAlias<IAssetDocument>(assetdoc, null);

            metadataValidator.ValidateAssetDocument(assetdoc, null);
        }

        // Null dbDoc and former model mark this as a fresh save; only the operation result is
        // returned.
        return _SaveDocument<T>(context, null, null, model).Item1;
    }

    /// <summary>
    /// Acts only when aliasOf differs from the former value. Clearing an alias is refused, and
    /// moving it removes the id from the old main entry before adding it under the new one.
    /// </summary>
    private void _UpdateAlias<T>(T model, T? formerModel) where T : class, IAssetDocument
    {
        if (model.aliasOf != formerModel?.aliasOf)
        {
            if (string.IsNullOrEmpty(model.aliasOf))
                throw new EHubException(EHubError.NotAllowedActions, $"Not allowed to remove alias in {model.id}");

            // An Asset that becomes an alias has its own content fields cleared.
            if (model is Asset assetDoc)
            {
                assetDoc.assetType = null;
                assetDoc.category = null;
                assetDoc.metadata = null;
                assetDoc.projectId = null;
                assetDoc.edl = null;
                assetDoc.relations = null;
                assetDoc.associations = null;
                assetDoc.clips = null;
                assetDoc.attachments = null;
            }

            if (!string.IsNullOrEmpty(formerModel?.aliasOf))
                aliasCache.Remove(formerModel.aliasOf, model.id);

            aliasCache.Add(model.aliasOf, model.id);
        }
    }

    /// <summary>
    /// The former model comes from the cache or, when absent, is parsed from the stored JSON, so
    /// created can be carried over from what was saved.
    /// </summary>
    private (CBLRepoOperationResult, T?) _UpdateDocument<T>(ICBLBatchContext context, DateTime ctxModified, Document dbDoc, CBLConvertJsonInformation json, T? formerModel, T model, SaveDocFlags flags) where T : class, IDocument
    {
        if (formerModel == null)
            formerModel = json.JsonToModel<T>(new() { Options = convertOpt });

        if (formerModel.created.HasValue)
            model.created = formerModel.created;

        if (!flags.HasFlag(SaveDocFlags.KeepModified) || model.modified == null)
            model.modified = ctxModified;

        if (model is IAssetDocument assetdoc && formerModel is IAssetDocument formerDoc)
        {
            //! certain cases like adding HRs, it does not have owner yet
            assetdoc.owner ??= formerDoc.owner;

            _UpdateAlias<IAssetDocument>(assetdoc, formerDoc);

            metadataValidator.ValidateAssetDocument(assetdoc, formerDoc);
        }

        var r = _SaveDocument(context, dbDoc, formerModel, model);

        // Only main documents, those with null aliasOf, get aliasIds filled from the cache, and
        // this happens after the save call.
        if (model is IAssetDocument am && am.aliasOf == null)
            am.aliasIds = aliasCache.FindAliasIds(model.id);

        return r;
    }

    internal (CBLRepoOperationResult, T?) UpdateDocument<T>(ICBLBatchContext context, DateTime ctxModified, CBLRepoDocument repoDoc, T model, SaveDocFlags flags) where T : class, IDocument
    {
        // Optimistic concurrency check: an empty rev skips it, and a rev differing from the stored
        // RevisionID throws DocumentRevConflict.
        if (!string.IsNullOrEmpty(model.rev) && repoDoc.Doc!.RevisionID != model.rev)
            throw new EHubException(EHubError.DocumentRevConflict, $"Revision '{model.rev}' is not matched to '{repoDoc.Doc.RevisionID}'.");

        return _UpdateDocument(context, ctxModified, repoDoc.Doc!, repoDoc.Json, repoDoc.ModelCache as T, model, flags);
    }

    /// <summary>
    /// Refuses a null document and any main document that still has aliases. Delete or purge runs
    /// inside a delete context that is disposed afterwards, and the result carries the document's
    /// sequence.
    /// </summary>
    internal CBLRepoOperationResult DeleteDocument<T>(ICBLBatchContext context, Document? dbDoc, T? model, DeleteDocFlags flags) where T : class, IDocument
    {
        if (dbDoc == null)
            throw new ArgumentException();

        if (aliasCache.FindAliasIds(dbDoc.Id) != null)
            throw new EHubException(EHubError.NotAllowedActions, "Not allowed to delete '" + dbDoc.Id + "' because it has alias.");

        // Non-null only when this document is itself an alias, so it can be removed from its main
        // entry.
        var mainId = aliasCache.FindMainId(dbDoc.Id);

        using (var syncCtx = context.CreateDeleteContext(dbDoc.Id))
        {
            if (flags.HasFlag(DeleteDocFlags.IsPurge))
                context.Purge(dbDoc, model, null, syncCtx);
            else
                context.Delete(dbDoc, model, null, syncCtx);

            // Runs after Purge or Delete, so the cache is left unchanged if either of them throws.
            if (mainId != null)
                aliasCache.Remove(mainId, dbDoc.Id);

            return new(true, dbDoc.Sequence);
        }
    }

    internal (CBLRepoOperationResult, T?) DeleteDocument<T>(ICBLBatchContext context, string docId, DeleteDocFlags flags) where T : class, IDocument
    {
        // Loads through the model cache, deletes, disposes the Document and returns the deleted
        // model.
        var doc = GetDocument<T>(docId, GetDocFlags.ModelCache);
        using (doc.Item1)
            return (DeleteDocument<T>(context, doc.Item1, doc.Item3, flags), doc.Item3);
    }

    /// <summary>
    /// Reuses the ids and modified dates of existing markers for the latest markers.
    /// </summary>
    /// <returns>A former markers</returns>
    public static List<Marker> ReassignMarkerId(List<Marker>? existMarkers, List<Marker>? latestMarkers)
    {
        // With either list null or empty, latestMarkers is returned as it is. Otherwise
        // latestMarkers is changed in place and the return value holds its entries as they were
        // before.
        if (latestMarkers!.IsNullOrEmpty() || existMarkers!.IsNullOrEmpty())
            return latestMarkers!;

        var formerMarkers = new List<Marker>(latestMarkers!);
        // A working copy lets matched old markers be removed so that each one is claimed at most
        // once without touching existMarkers.
        var oldMarkers = new List<Marker>(existMarkers!);
        var latestMarkerCount = latestMarkers.Count;
        var used = Enumerable.Repeat(false, latestMarkerCount).ToArray();

        for (var i = 0; i < latestMarkerCount; ++i)
        {
            //? Take care of existing markers if it has id (normally case if it comes from UI)
            if (!string.IsNullOrEmpty(latestMarkers[i].id))
            {
                // First pass pairs markers by id.
                var index = oldMarkers.FindIndex(x => x.id == latestMarkers[i].id);

                if (index >= 0)
                {
                    //? Has the same markers so don't do any update
                    if (oldMarkers[index].DeepEqualsExceptId(latestMarkers[i]))
                    {
                        // Unchanged content keeps the old modified date; changed content keeps the
                        // incoming marker as sent.
                        var modifiedMarkerDoc = latestMarkers[i].DeepClone();
                        modifiedMarkerDoc.modified = oldMarkers[index].modified;
                        latestMarkers[i] = modifiedMarkerDoc;
                    }

                    //? No update or go to update, remove the original markers
                    oldMarkers.RemoveAt(index);
                    // Removed even when the content differs, so the second pass cannot pair it
                    // again.
                    used[i] = true;
                }
            }
        }

        //? Take care of existing markers if it doesn't have id (normally case if it comes from AI or RT or Backup Restore)
        for (var i = 0; i < latestMarkerCount; ++i)
        {
            if (!used[i])
            {
                // Second pass: the first unclaimed old marker equal in everything except id.
                var index = oldMarkers.FindIndex(x => x.DeepEqualsExceptId(latestMarkers[i]));

                //? Had existing markers and can re-create a new id to modify it (: no update
                if (index >= 0)
                {
                    // Example: old (id "a", modified t1) and a new marker equal apart from having
                    // no id become a clone with id "a" and modified t1.
                    var modifiedMarkerDoc = latestMarkers[i].DeepClone();
                    modifiedMarkerDoc.id = oldMarkers[index].id;
                    modifiedMarkerDoc.modified = oldMarkers[index].modified;
                    latestMarkers[i] = modifiedMarkerDoc;

                    oldMarkers.RemoveAt(index);
                }
            }
        }

        return formerMarkers;
    }

    /// <summary>
    /// Tries each query set in order and returns the models found by the first one that matches,
    /// with OpRes false and no former model. Only when every set finds nothing is the model
    /// created.
    /// </summary>
    internal List<(IDbOperationResult OpRes, T? FormerModel, T? Model)> FindOrCreate<T>(
        ICBLBatchContext context, DateTime ctxModified, IList<QueryExpressionSet> qes, T model, SaveDocFlags flags
    ) where T : class, IAssetDocument
    {
        foreach (var i in qes)
        {
            var qp = _GetView<T>(i);
            qp.GroupBys = qp.GroupByDocId;
            qp.Selects = [qp.SelectDocId];
            // An unset limit falls back to DefaultQueryLimit.
            qp.Limit = qp.Limit ?? DefaultQueryLimit;
            var docIds = qp.ExecuteQuery(q =>
            {
                // Casts to the internal query type only to log the generated query string.
                var sql = (q as CouchbaseLite.Internal.Query.CouchbaseQueryV2)!.GetQueryString();
                log?.LogDbg(() => "query " + sql);
            }).Cast<object[]>().Select(x => x[0] as string).ToList()!;

            if (docIds.Count > 0)
            {
                if (model is Asset asset)
                {
                    var latestAssoc = asset.associations?.Find(x => x.type == AssociationType.Latest);
                    // _GetModel may yield null for an id, which is kept in the result.
                    return docIds.Select(x => (OpRes: (IDbOperationResult)new CBLRepoOperationResult(false), FormerModel: default(T), Model: _GetModel<T>(x, GetDocFlags.ModelCache)))
                        .Select(x =>
                        {
                            // For a MasterAV asset, a found asset whose Latest association points
                            // to a different assetId is marked isCorrupted on the returned model.
                            if (asset.assetType == AssetType.MasterAV && latestAssoc != null && x.Model is Asset dbAsset)
                            {
                                var dbLatestAssoc = dbAsset.associations?.Find(x => x.type == AssociationType.Latest);
                                if (dbLatestAssoc != null && latestAssoc.assetId != dbLatestAssoc.assetId)
                                    dbLatestAssoc.isCorrupted = true;
                            }
                            return x;
                        })
                        .ToList();
                }
                else
                    return docIds.Select(x => _GetModel<T>(x, GetDocFlags.ModelCache))
                        .Select(x => ((IDbOperationResult)new CBLRepoOperationResult(false), default(T)!, x!)).ToList();
            }
        }

        // Reached when qes is empty or no query returned ids.
        var opRes = CreateDocument(context, ctxModified, model, flags);
        return [(opRes, null, model)];
    }
}
