/*
 * Couchbase Lite DB layer version 11
 */

using CYLAREX.VALRINEX.EHubMetadata;
using CYLAREX.VALRINEX.Hub.CBL;
using CYLAREX.VALRINEX.Hub.CBL.Models;
using CYLAREX.VALRINEX.Hub.CBL.N1ql;
using CYLAREX.VALRINEX.Hub.CBL.Query;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Models.Search;
using CYLAREX.VALRINEX.Hub.N1ql;
using CYLAREX.VALRINEX.Hub.Repository;
using Couchbase.Lite;
using Couchbase.Lite.Query;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Diagnostics;
using static CYLAREX.VALRINEX.Hub.CBL.N1ql.CBLN1qlSearchExtensions;
using static CYLAREX.VALRINEX.Hub.CBL.N1ql.CBLN1qlExtensions;
using static CYLAREX.VALRINEX.Hub.CBL.CBLConvertExtensions;
using static CYLAREX.VALRINEX.Hub.EHModelsExtensions;
using static CYLAREX.VALRINEX.Hub.EHubExtensions;
using static CYLAREX.VALRINEX.Hub.CBL.Utility;

namespace CYLAREX.VALRINEX.Hub.CBL;

//========================================================================

public partial class CBLAssetRepositoryCore : IDisposable
{
    #region Implementation

    /// <summary>
    /// Raised with each built query and its expression just before it executes; subscribe through
    /// AddQueryEventHandler.
    /// </summary>
    private event CBLQueryEventHandler? onQueryCreated;

    internal ICBLSyncService                syncSvc { get; }
    internal IAttachmentCompactionTask      compaction { get; }
    protected AttachmentContentTypeMap      contentTypeMap = new();

    /// <summary>
    /// Passed to factory.GetDB by Initialize.
    /// </summary>
    internal static string  DatabaseName => "asset";

    //[collections-1]
    // Root binId identifies root directory path which is determined by the server, not client. 
    // Any client cannot know what the actual binId is. Clients detect existence of root folder
    // by comparing rootBinId with children folder's parent binId. 
    //
    // Actually every user has its own root folder and it is recognized by its physical path. 
    // Since every binId is unique across all users, clients will not see others' root folder.
    //
    // The reason why root has an virtual binId is to boost synchronization performance and to
    // work it around with certain lacks of couchbase-lite query language.
    protected string    InternalVirtualRootBinId => "_root";

    //========================================================================

    internal CBLAssetRepositoryCore(
        ILogger<CBLAssetRepository>     logger, 
        IHttpContextAccessor            httpContextAccessor,
        ICBLLocationConfig              locCfg,
        IOptions<CouchbaseLiteSettings>     cblConfigOpt, 
        IOptions<CBLAssetRepositorySettings> configOpt, 
        ICBLFactory                     factory,
        ICBLSyncService                 syncSvc,
        IAttachmentCompactionTask       compaction,
        IAliasCache                     aliasCache,
        IMetadataSchemaHelper           metadataSchemaHelper,
        IAssetSearchDataSchemaHelper    assetSearchSchemaHelper,
        IUriService                     uriSvc,
        IMetadataValidator              metadataValidator, 
        IHashService                    hashSvc)
    {
        // The constructor only stores its dependencies. The database is opened by Initialize, so
        // methods that dereference assetDB require Initialize to have run first.
        this.logger = logger;
        this.httpContextAccessor = httpContextAccessor;
        this.locCfg = locCfg;
        this.cblConfigOpt = cblConfigOpt;
        this.configOpt = configOpt;
        this.factory = factory;
        this.syncSvc = syncSvc;
        this.compaction = compaction;
        this.aliasCache = aliasCache;
        this.metadataSchemaHelper = metadataSchemaHelper; 
        this.assetSearchSchemaHelper = assetSearchSchemaHelper; 
        this.uriSvc = uriSvc; 
        this.metadataValidator = metadataValidator; 
        this.hashSvc = hashSvc;
    }

    //------------------------------------------------------------------------

    public void Dispose()
    {
        // The compaction task is stopped before the database is disposed, because its handler,
        // CompactAttachmentBlobs, works through assetDB.
        compaction.Terminate(); 
        syncSvc?.Dispose(); 
        viewFilterRegist?.Dispose(); 
        assetDB?.Dispose();
    }

    internal IDisposable AddQueryEventHandler(CBLQueryEventHandler handler)
    {
        // The returned disposable unsubscribes the handler, so a caller can listen only within a
        // using scope.
        onQueryCreated += handler;
        return new ScopedDisposable(() =>
        {
            onQueryCreated -= handler;
        }); 
    }

    internal void OnMetadataSchemaChanged(List<MetadataSchema> schemas)
    {
        metadataValidator.SetSchema(schemas);
    }

    //------------------------------------------------------------------------

    public CheckAssetUpdateResult CheckAssetUpdate(
        CheckAssetUpdateRequest checkRequest, 
        bool retrieveUri, 
        CancellationToken cancellation)
    {
        // The result holds one entry per request item, in request order. An entry stays null when
        // neither the id nor the uri finds a document.
        var res = new CheckAssetUpdateResult()
        {
            assets = new List<CheckAssetUpdateResultItem>(checkRequest.assets.Count)
        };
        foreach (var i in checkRequest.assets)
        {
            cancellation.ThrowIfCancellationRequested();
            CheckAssetUpdateResultItem? r = null;
            Document? doc = null;
            List<string>? paddedIds = null;
            string? uri = null; 
            if (!string.IsNullOrEmpty(i.id))
            {
                // An alias document is replaced by the document named in its aliasOf field. Only
                // one hop is followed, and the alias document is disposed first.
                doc = assetDB!.GetDocument(i.id);
                if (doc != null)
                {
                    var aliasOf = doc.GetString("aliasOf");
                    if (!string.IsNullOrEmpty(aliasOf))
                    {
                        doc.Dispose();
                        doc = assetDB!.GetDocument(aliasOf);
                    }
                }
            }
            // Falls back to the uri when there is no id or the id found nothing. The query matches
            // file-type associations with that uri, ordered by document id ascending, so the
            // lowest id is picked.
            if (doc == null && !string.IsNullOrEmpty(i.uri))
            {
                var view = assetDB!.GetView(CBLMapViewName.Association);
                // When GetUriEqualExpression returns null, a plain equality on the uri property is
                // used instead.
                IN1qlExpr where = CBLN1qlSearchExtensions.GetUriEqualExpression(null, i.uri, "uri")
                    ?? N1qlExpr.Property("uri").EqualTo(N1qlExpr.String(i.uri));
                where = where.And(N1qlExpr.Property("type").EqualTo(AssociationType.File.ToN1qlExpr()));
                var matched = view.DB.DoQuery(null,
                        new IN1qlSelectResultAs[]
                        {
                            CBLMapView.DocIdName.ToN1qlSelectResult()
                        },
                        null,
                        where,
                        new IN1qlOrdering[]
                        {
                            N1qlOrdering.Expression(N1qlMeta.ID).Ascending()
                        }, 
                        0, 
                        1000, 
                        (query, queryExpr) =>
                        {
                            onQueryCreated?.Invoke(query, queryExpr);
                        })
                    .Select(x => x[0] as string).ToArray();
                if (matched.Length >= 1)
                {
                    doc = assetDB.GetDocument(matched[0]);
                    if (retrieveUri) uri = i.uri;
                    // When several documents share the uri, all matched ids are reported in ids,
                    // while id refers to the first one.
                    if (matched.Length >= 2) paddedIds = matched.ToList();
                }
            }
            // The using disposes whichever document was finally loaded; a null document is
            // allowed.
            using (doc)
            {
                if (doc != null)
                {
                    // When the uri did not come from the request, the uri of the first File-type
                    // association in the document is used.
                    if (retrieveUri && uri == null)
                    {
                        // search the uri of the file association
                        var associations = doc.GetArray("associations");
                        if (associations != null)
                        {
                            for (int j = 0, cnt = associations.Count; j < cnt; j++)
                            {
                                var obj = associations.GetDictionary(j);
                                if (obj != null)
                                {
                                    if (obj.GetNullableEnum<AssociationType>("type") == AssociationType.File)
                                    {
                                        uri = obj.GetString("uri");
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    var modified = doc.GetNullableDateTime("modified");
                    var outdated = false;
                    // Staleness rule: with neither rev nor modified given, the item is outdated. A
                    // given rev is compared first; modified is compared only if the rev check did
                    // not already mark the item outdated.
                    if (i.rev == null && i.modified == null) outdated = true;
                    if (!outdated && i.rev != null) outdated = doc.RevisionID != i.rev;
                    if (!outdated && i.modified != null)
                    {
                        // A local or unspecified time is converted to UTC before it is compared
                        // with the stored modified value. For example, 09:00 local at UTC+8
                        // compares as 01:00 UTC.
                        var im = i.modified!.Value.Kind == DateTimeKind.Utc ?
                            i.modified!.Value :
                            i.modified!.Value.ToUniversalTime();
                        outdated = im != modified;
                    }
                    if (outdated)
                    {
                        // Only outdated items carry the current rev and modified, so the caller
                        // can refresh them. Up-to-date items report just their identity and uri.
                        r = new CheckAssetUpdateResultItem()
                        {
                            id = doc.Id,
                            ids = paddedIds,
                            uri = uri,
                            rev = doc.RevisionID,
                            modified = modified
                        };
                    }
                    else
                    {
                        r = new CheckAssetUpdateResultItem()
                        {
                            id = doc.Id,
                            ids = paddedIds,
                            uri = uri
                        };
                    }
                }
            }
            res.assets.Add(r);
        }
        return res;
    }

    //------------------------------------------------------------------------

    internal void CompactAttachmentBlobs(HashSet<string> candidates, Action? onProgress, CancellationToken cancellation)
    { 
        // The whole pass runs in one database batch. Processed keys are removed from candidates,
        // so after cancellation the set holds exactly the keys still unchecked, which the log
        // reports as suspended.
        assetDB!.RawDB.InBatch(() => {
        logger.LogDebug($"Blob compaction: Started. {candidates.Count} blobs to check.");
        var sw = Stopwatch.StartNew(); 
        List<string>? failed = null; 
        Exception? lastException = null; 

        var cnt = 0; 
        while (candidates.Count > 0 && !cancellation.IsCancellationRequested)
        {
            // Read on each round. A null setting falls back to the compaction task's default bulk
            // count.
            var bulkCount = configOpt.Value.CompactionBulkCount ?? AttachmentCompactionTaskSettings.Default.CompactionBulkCount!.Value;
            var bulkSet = new List<string>(bulkCount);
            // Moves up to bulkCount keys out of candidates. Example: with a count of 100 and 250
            // candidates, the rounds take 100, 100 and 50.
            for (var i=0; i < bulkCount && candidates.Count > 0; i++) { var v = candidates.First(); candidates.Remove(v); bulkSet.Add(v); }
            var usingCandidates = QueryUsingBlobs(bulkSet); // always a subset of bulkSet
            // Only keys that no attachment still references are deleted; keys still in use just
            // leave the candidate set.
            foreach (var b in bulkSet.Except(usingCandidates))
            {
                var path = GetBlobFilePath(databasePath!, b);
                try
                {
                    var attr = File.GetAttributes(path);
                    // The read-only flag is cleared first because File.Delete throws on read-only
                    // files.
                    if (attr.HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
                    File.Delete(path);
                    cnt += 1;
                }
                catch (Exception ex)
                {
                    // Failures do not stop the pass. Only the first exception is kept for the
                    // warning, alongside the count and the first failed file name.
                    lastException ??= ex;
                    failed ??= new List<string>();
                    failed.Add(Path.GetFileName(path));
                }
                // Progress is reported once per deletion attempt, whether it succeeded or failed.
                onProgress?.Invoke();
            }
        }
        var cancelState = cancellation.IsCancellationRequested ? $"{candidates.Count} blobs suspended" : "Finished"; 
        logger.LogDebug($"Blob compaction: {cancelState}. {cnt} blobs deleted. {sw.ElapsedMilliseconds}ms");
        if (!failed.IsNullOrEmpty())
        {
            logger.LogWarning(lastException, $"Blob compaction: failed to delete {failed.Count} blobs. '{failed[0]}'...");
        }
        });
    }

    private List<string> QueryUsingBlobs(IList<string> blobKeys)
    {
        var db = assetDB!.GetView(CBLMapViewName.Attachment).DB;
        var alias = "att";
        // Selects the distinct attachment keys in the Attachment view that appear in blobKeys.
        // Distinct matches cannot outnumber the given keys, so blobKeys.Count bounds the result.
        return db.DoQuery(
            alias, 
            new IN1qlSelectResultAs[] { "key".ToN1qlSelectResult(alias).Distinct() }, 
            null, 
            "key".ToN1qlPropExpr(alias).In(blobKeys.ToArray()), 
            null, 
            0, 
            blobKeys.Count, 
            (query, queryExpr) =>
            {
                onQueryCreated?.Invoke(query, queryExpr);
            }).Select(x => x[0] as string).ToList();
    }

    //------------------------------------------------------------------------

    public ClipSearchGroupResult SearchClipGroupBy(ParameterSet searchParams)
    {
        // Compaction stays suspended until the result has been built.
        using (compaction.ScopedSuspend())
        {
            if ((searchParams.groupBy?.Count ?? 0) == 0) throw new EHubException(EHubError.BadRequest, "'groupBy' is missing.");
            var metadataView = assetDB!.GetView(CBLMapViewName.Metadata);
            var provider = new ClipSearchInfoProvider(this, metadataView);
            // search params -> n1ql
            var where = searchParams.query.ToExpression(provider);
            // Each flattened group-by item supplies both the grouping expression and an existence
            // expression.
            var groupBy = searchParams.groupBy.FlattenGroupBy(provider);
            var having = searchParams.having.ToExpression(provider);
            // The final filter is document type AND the user query AND at least one group-by
            // property existing.
            var existCheck = N1qlExpr.SafeOr(groupBy.Select(x => x.ExistExpr)); // naive optimization to prevent unnecessary documents to be queried
            where = provider.GetDocTypeExpr().ConcatAnd(where).ConcatAnd(existCheck);
            // query
            var select = groupBy.Select(x => N1qlSelectResult.Expression(x.GroupByExpr)).ToArray();
            // totalForPaging receives the total group count from DoGroup, and startAt and
            // maxResults select the page.
            var queryResults = metadataView.DB.DoGroup(provider.Alias, provider.AggregateCountAlias, select, provider.Joins, where, groupBy.Select(x => x.GroupByExpr).ToArray(), having, searchParams.startAt, searchParams.maxResults,
                out var totalForPaging, 
                (query, queryExpr) =>
                {
                    onQueryCreated?.Invoke(query, queryExpr);
                });
            // format
            return new ClipSearchGroupResult()
            {
                results = queryResults.Select(x => new SearchGroupItem()
                {
                    value = searchParams.groupBy.ReturnGroupBy(x.Item1, provider), 
                    count = x.Item2
                }).ToList(),
                startAt = searchParams.startAt,
                total = totalForPaging
            };
        }
    }

    //------------------------------------------------------------------------

    internal void Initialize(InitializeParams? param)
    {
        // Startup order: open the database and derive its path and conversion options, create
        // indexes, load schemas into the validator and views, rebuild views, start sync, fill the
        // alias cache, and finally start compaction with the database path.
        assetDB = factory.GetDB(DatabaseName, locCfg.GetDatabaseConfiguration());
        databasePath = assetDB.RawDB.Path; 
        convertOpt = new CBLAssetConvertOptions(databasePath);
        foreach (var indexName in assetDB.CreateIndexes("rev1", new CBLDBIndexConfig[0])) logger.LogInformation("Create Index: " + indexName);

        // Both the asset and the clip search-data schema lists are derived from the loaded
        // metadata schemas; the result feeds the validator and the view creation.
        var searchSchemaList = metadataSchemaHelper.Initialize(param?.Schemas, _LoadMetadataSchema(), new GetSearchDataSchemaListDelegate[]
        {
            schema => assetSearchSchemaHelper.InitAssetSearchDataSchemaList(schema), 
            schema => assetSearchSchemaHelper.InitClipSearchDataSchemaList(schema) 
        });
        OnMetadataSchemaChanged(searchSchemaList);
        _CreateViews(searchSchemaList);

        // background tasks
        assetDB.RecoverView((progress, total) => param?.OnProgress?.Invoke("Creating indexes", progress, total), param?.CancelToken ?? CancellationToken.None);
        syncSvc.Initialize(assetDB, AssetRepositoryDefs.SyncDocIdPrefix, syncTargetDbName);
        // cache
        param?.OnProgress?.Invoke("Creating alias cache", 0, 0);
        // Reads every Metadata-view row whose aliasOf holds a string, yielding the document id and
        // its main.
        using (var q = QueryBuilder.Select(
            SelectResult.Property(CBLMapView.DocIdName), 
            SelectResult.Property(SearchDataSchemaKey.AliasOf)
        ).From(assetDB.GetView(CBLMapViewName.Metadata).DB.Source).Where(SearchDataSchemaKey.AliasOf.ToPropExpr().IsValuedString()))
        {
            onQueryCreated?.Invoke(q, string.Empty);
            foreach (var doc in q.Execute())
            {
                var id = doc.GetString(CBLMapView.DocIdName)!;
                var aliasOf = doc.GetString(SearchDataSchemaKey.AliasOf);
                // The stored aliasOf is the main and the document id is the alias. An
                // EHubException from Add for a conflicting pair is not caught here and ends
                // Initialize.
                if (!string.IsNullOrEmpty(aliasOf)) aliasCache.Add(aliasOf, id);
            }
        }
        // reference attachment
        compaction.Initialize(new AttachmentCompactionHandler(CompactAttachmentBlobs), databasePath!, configOpt.Value); 
    }

    //========================================================================

    internal CBLDatabase DB => assetDB!;

    //========================================================================

    private void PreprocessModelConversion<T>(T model, T? formerModel) where T : class, IDocument
    {
        // Only Asset models need preprocessing; any other type passes through unchanged.
        switch (model)
        {
            case Asset asset:
            {
                var formerAsset = formerModel as Asset; 
                // Pairs each new attachment with the former attachment of the same id, if there is
                // one.
                var pair = ComparerExtensions.IdZipRestrict1(asset.FlattenAttachment(), formerAsset.SafeFlattenAttachment()); 
                foreach (var x in pair)
                {
                    if (x.Item1.content != null)
                    {
                        // New inline content is decoded from Base64, which throws FormatException
                        // on invalid input. It sets the length and a blob holder that creates the
                        // blob.
                        var contentData = Convert.FromBase64String(x.Item1.content);
                        x.Item1.contentLength = contentData.Length;
                        x.Item1.blobHolder = new CreatingBlobHolder(x.Item1.contentType!, contentData); 
                    }
                    else if (x.Item1.blobHolder == null)
                    {
                        // An attachment sent without content or a holder keeps the former
                        // attachment's blob holder, so an unchanged attachment still points at its
                        // stored blob.
                        x.Item1.blobHolder = x.Item2?.blobHolder; 
                    }
                }
                break;
            }
        }
    }

    private (Document? doc, CBLConvertJsonInformation? json) _GetDbDoc<T>(string docId, GetDocFlags flags)
    {
        if (string.IsNullOrEmpty(docId)) throw new EHubException(EHubError.BadRequest, "'id' is missing.");
        string? matchedId = null; 
        // With ResolveAlias, an alias id is mapped to its main; an id that is not an alias falls
        // back to itself below.
        if (flags.HasFlag(GetDocFlags.ResolveAlias)) matchedId = aliasCache.FindMainId(docId);
        var doc = assetDB!.GetDocument(matchedId ?? docId);
        if (doc == null)
        {
            // PeekNullIfNotFound turns a missing document into (null, null) instead of a NotFound
            // error.
            if (flags.HasFlag(GetDocFlags.PeekNullIfNotFound)) return default;
            else if (string.IsNullOrEmpty(docId)) throw new EHubException(EHubError.BadRequest, "'id' is missing.");
            else throw new EHubException(EHubError.NotFound, $"Asset '{docId}' is not found.");
        }
        var docType = doc.GetNullableEnum<AssetStoreDocType>("docType");
        var expectedDocType = typeof(T).GetAssetStoreDocType();
        if (docType != expectedDocType)
        {
            // A document of the wrong type is disposed before throwing. On success, the caller
            // owns the returned document.
            using (doc) throw new EHubException(EHubError.DBInternal, $"Asset '{doc.Id}': DocType '{docType}' is not expected '{expectedDocType}'.");
        }
        return (doc, new CBLConvertJsonInformation(doc));
    }

    private T? _DbDocToModel<T>(CBLConvertJsonInformation? json) where T : class, IDocument
    {
        // A null json gives a null model.
        var res = json?.JsonToModel<T>(new CBLConvertContext() { Options = convertOpt! }); 
        if (res is IAssetDocument a)
        {
            // Asset documents are filled with their current aliases from the cache, which is null
            // when there are none.
            a.aliasIds = aliasCache.FindAliasIds(res.id);
        }
        return res;
    }

    #endregion
}
