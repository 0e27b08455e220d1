/*
 * Declares the contract of the asset store and a separate diagnostics contract for its databases.
 * Document reads take ids and GetDocFlags and come as a blocking call, an async call and an async
 * call for a list of ids. Every query over asset documents, associations, clips or markers has a
 * count counterpart that takes the same query type, and every search of assets or clips has a
 * group-by counterpart. The store is IDisposable, so whoever owns an instance has to dispose it.
 */
using System.Text.Json;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Models.Search;

namespace CYLAREX.VALRINEX.Hub
{
    /// <summary>
    /// The asset store.
    /// </summary>
    public interface IAssetRepository : IDisposable
    {
        Task Initialize(InitializeParams param);

        /// <summary>
        /// Here T only needs to be a class implementing IDocument, while the query, model and count
        /// methods below require IAssetDocument, which adds owner and alias fields.
        /// </summary>
        DocumentResult<T> GetDocument<T>(string docId, GetDocFlags flags) where T : class, IDocument;

        Task<DocumentResult<T>> GetDocumentAsync<T>(string docId, GetDocFlags flags, CancellationToken cancellation) where T : class, IDocument;

        Task<List<DocumentResult<T>>> GetDocumentsAsync<T>(IList<string> docIds, GetDocFlags flags, CancellationToken cancellation) where T : class, IDocument;

        Task InBatchAsync(Action<IBatchContext> action, CancellationToken cancellation);

        /// <summary>
        /// start and count are nullable, so either can be left out; QueryIdsAsync returns only ids,
        /// while QueryModelsAsync returns whole models for the same kind of query.
        /// </summary>
        Task<List<string>> QueryIdsAsync<T>(QueryExpressionSet qe, int? start, int? count, CancellationToken cancellation) where T : class, IAssetDocument;

        Task<List<T>> QueryModelsAsync<T>(QueryExpressionSet qe, int? start, int? count, CancellationToken cancellation) where T : class, IAssetDocument;

        Task<CountResult> CountAsync<T>(QueryExpressionSet qe, CancellationToken cancellation) where T : class, IAssetDocument;

        Task<List<SearchDataSchema>> GetAssetSearchSchemasAsync();

        Task<AssetSearchResult> SearchAssetsAsync(ParameterSet searchParams, CancellationToken cancellation = default);

        Task<AssetSearchGroupResult> SearchAssetsGroupByAsync(ParameterSet searchParams, CancellationToken cancellation = default);

        Task<List<SearchDataSchema>> GetClipSearchSchemasAsync();

        /// <summary>
        /// Unlike the asset search and SearchClipsGroupByAsync, this takes a nullable
        /// mergeWithParent flag besides the search parameters.
        /// </summary>
        Task<ClipSearchResult> SearchClipsAsync(ParameterSet searchParams, bool? mergeWithParent, CancellationToken cancellation = default);

        Task<ClipSearchGroupResult> SearchClipsGroupByAsync(ParameterSet searchParams, CancellationToken cancellation = default);

        Task<SearchGroupResult> SearchUriConflictsAsync(ParameterSet searchParams, CancellationToken cancellation = default);

        Task<SubDocumentResult> FindSubDocumentAsync(SubDocType subDocType, string subDocId, CancellationToken cancellation = default);

        Task<List<Association>> QueryAssociationsAsync(QueryFromAssociation qe, int? start, int? count, CancellationToken cancellation);

        Task<CountResult> CountAssociationsAsync(QueryFromAssociation qe, CancellationToken cancellation);

        Task<List<Clip>> QueryClipsAsync(QueryFromClip qe, int? start, int? count, CancellationToken cancellation);

        Task<CountResult> CountClipsAsync(QueryFromClip qe, CancellationToken cancellation);

        Task<List<Marker>> QueryMarkersAsync(QueryFromMarker qe, int? start, int? count, CancellationToken cancellation);

        Task<CountResult> CountMarkersAsync(QueryFromMarker qe, CancellationToken cancellation);

        Task<MetadataSchemaList> GetMetadataSchemasAsync(bool? isCustom);

        /// <summary>
        /// The result type allows null, while GetSyncTargetAsync's does not; the get, create and
        /// delete methods for sync contexts all key on the target host string.
        /// </summary>
        Task<SyncContext?> GetSyncContextAsync(string targetHost);

        Task<List<SyncContext>> EnumSyncContextsAsync();

        Task<SyncContext> CreateSyncContextAsync(string targetHost, SyncContextParams param);

        Task DeleteSyncContextAsync(string targetHost);

        Task<SyncTarget> GetSyncTargetAsync(string targetHost);

        Task<List<SyncTarget>> EnumSyncTargetsAsync();
    }

    /// <summary>
    /// Diagnostics on the databases of a repository.
    /// </summary>
    public interface IDBRepository
    {
        /// <summary>
        /// Takes a database name, an index and a statement and returns the raw JSON result rather
        /// than a model.
        /// </summary>
        Task<JsonElement> Query(string name, string index, string statement, CancellationToken cancellation);

        Task<JsonElement> GetJson(string docId, CancellationToken cancellation);

        Task BlobCompaction(CancellationToken cancellation);
    }
}
