/*
 * Checks client-held asset states against stored documents, deletes attachment blob files that no
 * attachment still references, runs grouped clip searches, and opens and closes the asset database
 * with its dependencies. The constructor only stores services, and Initialize must run before any
 * other method because it sets assetDB, databasePath and convertOpt. Initialize also fills
 * aliasCache, which document reads later use to map alias ids to main ids and back. Every query
 * built here is passed to the onQueryCreated subscribers, and the compaction task calls
 * CompactAttachmentBlobs once Initialize has registered it.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace CYLAREX.VALRINEX.Hub.AssetStore
{
    using Couchbase.Lite;
    using Couchbase.Lite.Query;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using CYLAREX.VALRINEX.Hub.CBL;
    using CYLAREX.VALRINEX.Hub.CBL.N1ql;
    using CYLAREX.VALRINEX.Hub.CBL.Query;
    using CYLAREX.VALRINEX.Hub.Models;
    using CYLAREX.VALRINEX.Hub.N1ql;
    using CYLAREX.VALRINEX.Hub.Models.Search;

    public partial class CBLAssetRepositoryCore : IDisposable
    {
        #region Protected Fields

        protected AttachmentContentTypeMap contentTypeMap = new AttachmentContentTypeMap();

        #endregion

        #region Online Methods

        /// <summary>
        /// Returns one result entry per request item, in request order, and adds null when neither
        /// id nor uri finds a document. The id lookup follows one aliasOf hop. The uri lookup goes
        /// through the association view, and rev and modified are filled in only when the client's
        /// state differs from the stored one.
        /// </summary>
        public CheckAssetUpdateResult CheckAssetUpdate(CheckAssetUpdateRequest checkRequest, bool retrieveUri, CancellationToken cancellation)
        {
            // Every loop pass adds exactly one entry, so result index i always matches request
            // index i.
            var result = new CheckAssetUpdateResult
            {
                assets = new List<CheckAssetUpdateResultItem>(checkRequest.assets.Count)
            };

            foreach (var item in checkRequest.assets)
            {
                // A cancellation throws here and discards the entries already built.
                cancellation.ThrowIfCancellationRequested();

                CheckAssetUpdateResultItem resultItem = null;
                Document dbDoc = null;
                List<string> aliases = null;
                string uri = null;

                // Search by id
                if (!string.IsNullOrEmpty(item.id))
                {
                    dbDoc = assetDB.GetDocument(item.id);
                    if (dbDoc != null)
                    {
                        // Only one alias level is followed; an aliasOf value on the target
                        // document is not chased further.
                        var aliasOf = dbDoc.GetString("aliasOf");
                        if (!string.IsNullOrEmpty(aliasOf))
                        {
                            // The alias document is disposed before it is replaced, because it
                            // would never reach the using block below.
                            dbDoc.Dispose();
                            dbDoc = assetDB.GetDocument(aliasOf);
                        }
                    }
                }

                // Search by uri
                if (dbDoc == null && !string.IsNullOrEmpty(item.uri))
                {
                    var view = assetDB.GetView("association");
                    // The helper's expression is used when it returns one; otherwise plain string
                    // equality on the uri property is used.
                    var filter = CBLN1qlSearchExtensions.GetUriEqualExpression(null, item.uri, "uri") ??
                        N1qlExpr.Property("uri").EqualTo(N1qlExpr.String(item.uri));    // Asset.Uri
                    filter = filter.And(N1qlExpr.Property("type").EqualTo(AssociationType.Asset.ToN1qlExpr()));    // Association.type
                    // Ids are sorted ascending by meta id, so the document picked for a shared uri
                    // is always the lowest id, and at most 1000 ids are read.
                    var ids = view.DB.DoQuery(null, new IN1qlSelectResultAs[] {
                        CBLMapView.DocIdName.ToN1qlSelectResult(),
                    }, null, filter, new[] { N1qlOrdering.Expression(N1qlMeta.ID).Ascending() }, 0, 1000, (query, queryExpr) => onQueryCreated?.Invoke(query, queryExpr))
                        .Select(x => x[0] as string).ToArray();
                    if (ids.Length > 0)
                    {
                        dbDoc = assetDB.GetDocument(ids[0]);

                        if (retrieveUri)
                            uri = item.uri;

                        // With several matches, the id list is reported too. For example, hits
                        // ["a","b"] give id "a" and ids ["a","b"].
                        if (ids.Length >= 2)
                            aliases = ids.ToList();
                    }
                }

                // compare revision
                using (dbDoc)
                {
                    // using accepts a null dbDoc, and a found document is disposed once its values
                    // are copied out.
                    if (dbDoc != null)
                    {
                        // For id lookups, the uri comes from the first association entry whose
                        // type is Asset. Without such an entry it stays null.
                        if (retrieveUri && uri == null)
                        {
                            if (dbDoc.GetArray("associations") is ArrayObject associations)
                            {
                                for (int i = 0, i_ = associations.Count; i < i_; ++i)
                                {
                                    if (associations.GetDictionary(i) is DictionaryObject x && x.GetNullableEnum<AssociationType>("type") == AssociationType.Asset)
                                    {
                                        uri = x.GetString("uri");   // Asset.Uri
                                        break;
                                    }
                                }
                            }
                        }

                        var dbModified = dbDoc.GetNullableDateTime("modified");
                        // An item counts as changed when the client sent neither rev nor modified,
                        // or when a sent value differs. Non-UTC times are converted with
                        // ToUniversalTime, which treats Unspecified as local. For example, a
                        // matching rev with no modified falls to the else branch.
                        if (
                            (item.rev == null && !item.modified.HasValue)
                            || (item.rev != null && dbDoc.RevisionID != item.rev)
                            || (item.modified.HasValue && (item.modified.Value.Kind == DateTimeKind.Utc ? item.modified.Value : item.modified.Value.ToUniversalTime()) != dbModified)
                        )
                        {
                            resultItem = new CheckAssetUpdateResultItem
                            {
                                id = dbDoc.Id,
                                ids = aliases,
                                uri = uri,

                                rev = dbDoc.RevisionID,
                                modified = dbModified,
                            };
                        }
                        else
                        {
                            // The up-to-date case leaves rev and modified null, which tells the
                            // caller the client copy is current.
                            resultItem = new CheckAssetUpdateResultItem
                            {
                                id = dbDoc.Id,
                                ids = aliases,
                                uri = uri,
                            };
                        }
                    }
                }

                result.assets.Add(resultItem);
            }

            return result;
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// Works through the caller's candidate set in batches inside one database batch. Keys are
        /// removed from the set as they are taken, so after a cancellation the set holds only the
        /// keys not yet checked. Keys still referenced are dropped without deletion, and the files
        /// for the other keys are deleted.
        /// </summary>
        internal void CompactAttachmentBlobs(HashSet<string> candidates, Action onProgress, CancellationToken cancellation)
        {
            assetDB.RawDB.InBatch(() =>
            {
                logger.LogDebug($"Blob compaction: Started. {candidates.Count} blobs to check.");

                var stw = Stopwatch.StartNew();
                List<string> deleteFails = null;
                Exception firstException = null;
                var deletedCount = 0;

                // Cancellation is checked only between batches, so a started batch always
                // finishes.
                while (candidates.Count > 0 && !cancellation.IsCancellationRequested)
                {
                    // The batch size is re-read from the options on every pass and falls back to
                    // the default setting when unset.
                    var bulkCount = configOpt.Value.CompactionBulkCount ?? AttachmentCompactionTaskSettings.Default.CompactionBulkCount.Value;
                    var bulkKeys = new List<string>(bulkCount);

                    for (var i = 0; i < bulkCount && candidates.Count > 0; i++)
                    {
                        // Keys are taken in the HashSet's own enumeration order, which has no
                        // defined sort.
                        var key = candidates.First();
                        candidates.Remove(key);
                        bulkKeys.Add(key);
                    }

                    // Any key that some attachment still references is kept. Only the remaining
                    // keys reach the delete loop.
                    var inUse = QueryUsingBlobs(bulkKeys);

                    foreach (var remove in bulkKeys.Except(inUse))
                    {
                        var blobFilePath = Utility.GetBlobFilePath(databasePath, remove);

                        try
                        {
                            // The read-only flag is cleared first, because File.Delete throws on
                            // read-only files. A missing file makes GetAttributes throw, and that
                            // counts as a failure.
                            var fileAttributes = File.GetAttributes(blobFilePath);
                            if (fileAttributes.HasFlag(FileAttributes.ReadOnly))
                                File.SetAttributes(blobFilePath, fileAttributes & ~FileAttributes.ReadOnly);
                            File.Delete(blobFilePath);
                            ++deletedCount;
                        }
                        catch (Exception exception)
                        {
                            // Only the first exception is kept for the warning log, while every
                            // failed file name is counted.
                            if (firstException == null)
                                firstException = exception;

                            if (deleteFails == null)
                                deleteFails = new List<string>();
                            deleteFails.Add(Path.GetFileName(blobFilePath));
                        }

                        // Progress fires once per deletion attempt, whether it succeeded or
                        // failed, and not for keys that are in use.
                        onProgress?.Invoke();
                    }
                }

                // On cancellation, the log reports how many candidates were left unprocessed.
                var termination = cancellation.IsCancellationRequested ? $"{candidates.Count} blobs suspended" : "Finished";
                logger.LogDebug($"Blob compaction: {termination}. {deletedCount} blobs deleted. {stw.ElapsedMilliseconds}ms");

                // deleteFails stays null until the first failure, so the warning is written only
                // when something failed.
                if (!deleteFails.IsNullOrEmpty())
                {
                    logger.LogWarning(firstException, $"Blob compaction: failed to delete {deleteFails.Count} blobs. '{deleteFails[0]}'...");
                }
            });
        }

        /// <summary>
        /// Returns the subset of blobKeys that appear in the attachment view. The select is
        /// distinct, so the row limit of blobKeys.Count is enough to return every match.
        /// </summary>
        List<string> QueryUsingBlobs(IList<string> blobKeys)
        {
            var view = assetDB.GetView("attachment");

            const string alias = "att";
            var filter = "key".ToN1qlPropExpr(alias).In(blobKeys.ToArray());

            return view.DB.DoQuery(alias, new IN1qlSelectResultAs[]
                {
                    "key".ToN1qlSelectResult(alias).Distinct(),
                }, null, filter, null, 0, blobKeys.Count, (query, queryExpr) => onQueryCreated?.Invoke(query, queryExpr))
                .Select(x => x[0] as string).ToList();
        }

        #endregion

        #region Search Clips

        /// <summary>
        /// Compaction is suspended for the whole search, and the disposing scope releases it on
        /// return or on an exception.
        /// </summary>
        public ClipSearchGroupResult SearchClipGroupBy(ParameterSet searchParams)
        {
            using (compaction.ScopedSuspend())
            {
                // Null or empty groupBy is rejected before any view is touched.
                if (searchParams.groupBy?.Count is null or 0)
                    throw new EHubException(EHubError.InvalidRequestData, "'groupBy' is missing.");

                var assetSearchView = assetDB.GetView("metadata");
                var provider = new ClipSearchInfoProvider(this, assetSearchView);

                var filter = searchParams.query.ToExpression(provider);

                var groupByInfo = searchParams.groupBy.FlattenGroupBy(provider);
                var having = searchParams.having.ToExpression(provider);

                // The terms are combined with OR, so a row qualifies when at least one grouping
                // field exists on it.
                var existFilter = N1qlExpr.SafeOr(groupByInfo.Select(x => x.ExistExpr));

                // The doc-type restriction, the caller's query and the existence filter are all
                // required together.
                filter = provider.GetDocTypeExpr().ConcatAnd(filter).ConcatAnd(existFilter);

                // Each returned tuple holds the group values (Item1) and the row count (Item2).
                // total receives the overall group count used for paging.
                var values = assetSearchView.DB.DoGroup(provider.Alias, provider.AggregateCountAlias, groupByInfo.Select(x => N1qlSelectResult.Expression(x.GroupByExpr)).ToArray(),
                    provider.Joins, filter, groupByInfo.Select(x => x.GroupByExpr).ToArray(), having,
                    searchParams.startAt, searchParams.maxResults, out var total, (query, queryExpr) => onQueryCreated?.Invoke(query, queryExpr));

                // The raw group values are mapped back into the caller's groupBy shape for each
                // item.
                return new ClipSearchGroupResult
                {
                    results = values.Select(x => new SearchGroupItem
                    {
                        value = searchParams.groupBy.ReturnGroupBy(x.Item1, provider),
                        count = x.Item2,
                    }).ToList(),

                    startAt = searchParams.startAt,
                    total = total,
                };
            }
        }

        #endregion

        #region Constants

        /// <summary>
        /// Name of the database that Initialize opens through the factory.
        /// </summary>
        internal static string DatabaseName => "asset";

        #endregion

        #region Internal Fields

        internal ICBLSyncService syncSvc { get; }
        internal IAttachmentCompactionTask compaction { get; }

        protected string InternalVirtualRootBinId => "_root";

        #endregion

        #region Internal Event Handlers

        /// <summary>
        /// Called with each query built in this class so that subscribers can observe it; it is
        /// null when nothing is subscribed.
        /// </summary>
        private event CBLQueryEventHandler onQueryCreated;

        #endregion

        #region Constructor

        /// <summary>
        /// Only stores the services. The database is not opened until Initialize runs.
        /// </summary>
        internal CBLAssetRepositoryCore(ILogger<CBLAssetRepository> logger, IHttpContextAccessor httpContextAccessor, ICBLLocationConfig locCfg,
            IOptions<CouchbaseLiteSettings> cblConfigOpt, IOptions<CBLAssetRepositorySettings> configOpt, ICBLFactory factory, ICBLSyncService syncSvc,
            IAttachmentCompactionTask compaction, IAliasCache aliasCache, IMetadataSchemaHelper metadataSchemaHelper,
            IAssetSearchDataSchemaHelper assetSearchSchemaHelper, IUriService uriSvc, IMetadataValidator metadataValidator, IHashService hashSvc)
        {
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

        #endregion

        #region Dispose

        //
        // Summary:
        // Dispose
        public void Dispose()
        {
            // Compaction stops first, because its handler deletes files inside a batch on assetDB,
            // which is disposed last.
            compaction.Terminate();
            (syncSvc as IDisposable)?.Dispose();
            viewFilterRegist?.Dispose();
            assetDB?.Dispose();
        }

        #endregion

        /// <summary>
        /// Disposing the returned object unsubscribes the same handler, so a subscription can be
        /// scoped with using.
        /// </summary>
        internal IDisposable AddQueryEventHandler(CBLQueryEventHandler handler)
        {
            onQueryCreated += handler;

            return new ScopedDisposable(() => onQueryCreated -= handler);
        }

        internal void OnMetadataSchemaChanged(List<MetadataSchema> schemas)
        {
            metadataValidator.SetSchema(schemas);
        }

        /// <summary>
        /// The steps run in order: open the database, create indexes, load schemas, create views,
        /// rebuild views with progress, start sync, fill the alias cache, then register compaction.
        /// Compaction comes last so that its handler only runs against a fully prepared database.
        /// </summary>
        internal void Initialize(InitializeParams param)
        {
            assetDB = factory.GetDB(DatabaseName, locCfg.GetDatabaseConfiguration());

            // The database path is captured for the blob file paths used by compaction and for the
            // conversion options.
            databasePath = assetDB.RawDB.Path;
            convertOpt = new CBLAssetConvertOptions(databasePath);

            foreach (var item in assetDB.CreateIndexes("rev1", new CBLDBIndexConfig[] { }))
            {
                logger.LogInformation("Create Index: " + item);
            }

            // The result merges the caller's schemas, the stored ones, and the asset and clip
            // search-data schema lists. The validator gets the merged set.
            var schemas = metadataSchemaHelper.Initialize(param?.Schemas, _LoadMetadataSchema(), new GetSearchDataSchemaListDelegate[] {
                x => assetSearchSchemaHelper.InitAssetSearchDataSchemaList(x),
                x => assetSearchSchemaHelper.InitClipSearchDataSchemaList(x)
            });
            OnMetadataSchemaChanged(schemas);

            _CreateViews(schemas);

            // Both the progress callback and param are optional, and a missing token falls back to
            // CancellationToken.None.
            assetDB.RecoverView((progress, total) => param?.OnProgress?.Invoke(
                "Creating indexes", progress, total
            ), param?.CancelToken ?? CancellationToken.None);

            syncSvc.Initialize(assetDB, AssetRepositoryDefs.SyncDocIdPrefix, syncTargetDbName);

            param?.OnProgress?.Invoke("Creating alias cache", 0, 0);

            // Create alias cache
            using (var query = QueryBuilder.Select(SelectResult.Property(CBLMapView.DocIdName),
                    SelectResult.Property(SearchDataSchemaKey.AliasOf)).From(assetDB.GetView("metadata").DB.Source)
                .Where(SearchDataSchemaKey.AliasOf.ToPropExpr().IsValuedString()))
            {
                // The query is built directly rather than from N1ql text, so subscribers receive
                // an empty expression string.
                onQueryCreated?.Invoke(query, string.Empty);

                foreach (var item in query.Execute())
                {
                    var id = item.GetString(CBLMapView.DocIdName);
                    var mainId = item.GetString(SearchDataSchemaKey.AliasOf);
                    // Each cache entry links a main id to one of its alias ids, and reads resolve
                    // aliases from it in both directions.
                    if (!string.IsNullOrEmpty(mainId))
                        aliasCache.Add(mainId, id);
                }
            }

            // Register Attachment Compaction Task
            compaction.Initialize(new AttachmentCompactionHandler(CompactAttachmentBlobs),
                databasePath, configOpt.Value);
        }

        #region Hidden Method

        internal CBLDatabase DB => assetDB;

        /// <summary>
        /// Prepares each attachment of an Asset before it is converted, pairing it with the former
        /// attachment of the same id. Inline base64 content becomes a new blob holder. Without
        /// content, the former holder is carried over. The attachments are changed in place on the
        /// passed model.
        /// </summary>
        private void PreprocessModelConversion<T>(T model, T formerModel) where T : class, IDocument
        {
            if (model is Asset asset)
            {
                var formerAsset = formerModel as Asset;
                foreach (var pair in asset.FlattenAttachment().IdZipRestrict1(formerAsset.SafeFlattenAttachment()))
                {
                    // 1. Blob Holder transfer
                    //  - Note that this process relies on Asset passed by reference with no cloning.
                    if (pair.Item1.content != null)
                    {
                        // Invalid base64 throws a FormatException. For example, "AQID" decodes to
                        // 3 bytes, giving contentLength 3.
                        var binData = Convert.FromBase64String(pair.Item1.content);
                        pair.Item1.contentLength = binData.Length;
                        pair.Item1.blobHolder = new CreatingBlobHolder(pair.Item1.contentType, binData);
                    }
                    else if (pair.Item1.blobHolder == null)
                    {
                        // pair.Item2 may be null when the former model has no attachment with that
                        // id, which leaves the holder null.
                        pair.Item1.blobHolder = pair.Item2?.blobHolder;
                    }
                }
            }
        }

        /// <summary>
        /// Resolves alias ids through the cache unless AlwaysSpecified is set, then reads the
        /// document. A missing document returns nulls with ReturnNull and otherwise throws
        /// NotFound. A document whose docType does not match T throws AssetCorrupted, and on
        /// success the caller owns the returned document.
        /// </summary>
        private (Document doc, CBLConvertJsonInformation json) _GetDbDoc<T>(string docId, GetDocFlags flags)
        {
            // AssetId Validation
            if (string.IsNullOrEmpty(docId))
                throw new EHubException(EHubError.InvalidRequestData, "'id' is missing.");

            string mainId = null;
            if (!flags.HasFlag(GetDocFlags.AlwaysSpecified))
            {
                mainId = aliasCache.FindMainId(docId);
            }
            
            var dbDoc = assetDB.GetDocument(mainId ?? docId);
            if (dbDoc == null)
            {
                // Return null if not found
                if (flags.HasFlag(GetDocFlags.ReturnNull))
                    return (null, null);

                // AssetId Validation
                if (string.IsNullOrEmpty(docId))   // Check again if not checked before
                    throw new EHubException(EHubError.InvalidRequestData, "'id' is missing.");

                throw new EHubException(EHubError.NotFound, $"Asset '{docId}' is not found.");
            }

            // Check type
            var actualDocType = dbDoc.GetNullableEnum<AssetStoreDocType>("docType");
            var expectedDocType = typeof(T).GetAssetStoreDocType();
            if (actualDocType != expectedDocType)
            {
                // The document is disposed before the exception leaves the method, since the
                // caller never receives it.
                using (dbDoc)   // DISPOSE managed Dictionary
                    throw new EHubException(EHubError.AssetCorrupted, $"Asset '{dbDoc.Id}': DocType '{actualDocType}' is not expected '{expectedDocType}'.");
            }

            return (dbDoc, new CBLConvertJsonInformation(dbDoc));
        }

        private Asset? _DbDocToAsset(Document doc) => _DbDocToModel<Asset>(new CBLConvertJsonInformation(doc));

        /// <summary>
        /// A null json gives a null model. Asset documents get their alias ids filled from the
        /// cache by main id.
        /// </summary>
        private T _DbDocToModel<T>(CBLConvertJsonInformation json) where T : class, IDocument
        {
            var model = json?.JsonToModel<T>(new CBLConvertContext { Options = convertOpt });
            if (model is IAssetDocument asset)
                asset.aliasIds = aliasCache.FindAliasIds(model.id);

            return model;
        }

        #endregion
    }
}
