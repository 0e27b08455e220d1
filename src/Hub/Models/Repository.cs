/*
 * Declares the shared vocabulary of the asset repository: constants for the query limit, the
 * schema document id and the sync prefix with its filter; query descriptions that select assets or
 * their sub-documents by field values; result and request shapes; and IBatchContext, through which
 * a batch reads, queries, searches, writes and deletes documents and manages metadata schemas. A
 * query is built as a QueryExpressionSet subclass whose QueryOpeValue properties each hold
 * candidate values and an operator. It is then passed to the batch's query, count or FindOrCreate
 * methods.
 */
using CYLAREX.VALRINEX.Hub.Models.Search;

namespace CYLAREX.VALRINEX.Hub.Models
{
    public static class AssetRepositoryDefs
    {
        public const int DefaultQueryLimit = 1000;

        /// <summary>Id of the document holding the custom metadata schemas.</summary>
        public const string MetadataSchemaDocId = "_metadataSchema";

        /// <summary>Id prefix of the sync context documents, which are never synced.</summary>
        public const string SyncDocIdPrefix = "_sync:";

        /// <summary>
        /// Whether a document may be synced with other hosts.
        /// </summary>
        public static bool SyncFilter(string docId)
        {
            // Only the prefix decides the result: "_sync:x" stays out of sync, while
            // "_metadataSchema" passes, so the custom schema document is synced.
            return !docId.StartsWith(SyncDocIdPrefix);
        }
    }

    /// <summary>
    /// A document as the repository's database holds it.
    /// </summary>
    public interface IDbDocument
    {
    }

    public interface IDbOperationResult
    {
        bool Modified { get; }
    }

    public class DocumentResult<T>
    {
        public IDbDocument? dbDoc { get; set; }
        public T? model { get; set; }
    }

    public class CountResult
    {
        public int total { get; set; }
    }

    public class Change
    {
        public List<long?>? cblSequenceNumbers { get; set; }
    }

    /// <summary>
    /// Eq is the first member, so it is the default operator of a new QueryOpeValue.
    /// </summary>
    public enum QueryOpe { Eq, Ne }

    /// <summary>
    /// Values a query field is compared with: equal to any of them, or (Ne) to none of them.
    /// </summary>
    public class QueryOpeValue
    {
        public string[] values { get; set; } = [];
        public QueryOpe ope { get; set; }
        /// <summary>Explicitly asks for "no value".</summary>
        public bool empty { get; set; }
        /// <summary>
        /// True only when at least one value is set; empty is a separate flag, so a QueryOpeValue
        /// can ask for "no value" while hasValue stays false.
        /// </summary>
        public bool hasValue => values.Length > 0;

        public QueryOpeValue()
        {
        }

        /// <summary>
        /// Only the values are set and ope stays Eq, so new QueryOpeValue(uri) matches that single
        /// uri.
        /// </summary>
        public QueryOpeValue(params string[] values)
        {
            this.values = values;
        }

        /// <summary>
        /// Replaces values in place and returns the same object so calls can chain; with map s
        /// =&gt; s.ToUpperInvariant(), ["a", "b"] becomes ["A", "B"].
        /// </summary>
        public QueryOpeValue Apply(Func<string, string> map)
        {
            values = values.Select(map).ToArray();
            return this;
        }
    }

    public class QueryExpressionSet
    {
        public QueryOpeValue? DocId { get; set; }
        public QueryOpeValue? AssetType { get; set; }

        /// <summary>
        /// The assets that relate to the given uri.
        /// </summary>
        public static QueryExpressionSet Relation(string uri)
        {
            // The return type is the base class, but the object is a QueryFromRelation with only
            // RelationUri set, so DocId, AssetType and RelationType stay null.
            return new QueryFromRelation { RelationUri = new QueryOpeValue(uri) };
        }
    }

    public class QueryFromAsset : QueryExpressionSet
    {
        public GenericObject? Edl { get; set; }
    }

    public class QueryFromRelation : QueryExpressionSet
    {
        public QueryOpeValue? RelationUri { get; set; }
        public QueryOpeValue? RelationType { get; set; }
    }

    public class QueryFromAssociation : QueryExpressionSet
    {
        public QueryOpeValue? AssociationUri { get; set; }
        public QueryOpeValue? AssociationType { get; set; }
        public QueryOpeValue? FileId { get; set; }
        public QueryOpeValue? DiskId { get; set; }
        public QueryOpeValue? AssociationId { get; set; }
    }

    public class QueryFromClip : QueryExpressionSet
    {
        public QueryOpeValue? ClipSourceId { get; set; }
        public QueryOpeValue? ClipType { get; set; }
        public QueryOpeValue? ClipId { get; set; }
    }

    public class QueryFromMarker : QueryExpressionSet
    {
        public QueryOpeValue? MarkerId { get; set; }
        public QueryOpeValue? AssociationId { get; set; }
        public QueryOpeValue? ClipId { get; set; }
        public QueryOpeValue? MarkerType { get; set; }
    }

    /// <summary>
    /// This is what FindSubDocument returns; SubDocType names the kind of sub-document found, and
    /// the remaining properties are all nullable or default.
    /// </summary>
    public class SubDocumentResult
    {
        public IDbDocument? DbDoc { get; set; }
        public Asset? Asset { get; set; }
        public SubDocType SubDocType { get; set; }
        public int SubDocIdx { get; set; }
        public IMetadataHolder? MetadataHolder { get; set; }
        public bool originalMarker { get; set; }
        public List<Marker>? Markers { get; set; }
        public IAttachmentHolder? AttachmentHolder { get; set; }
        public Attachment? Attachment { get; set; }
    }

    public class CheckAssetUpdateRequest
    {
        public class Item
        {
            public string? id { get; set; }
            public string? uri { get; set; }
            public string? rev { get; set; }
            public DateTime? modified { get; set; }
        }

        /// <summary>
        /// The list starts empty rather than null, so a request without assets can be enumerated
        /// directly.
        /// </summary>
        public List<Item> assets { get; set; } = [];
    }

    public class CheckAssetUpdateResultItem
    {
        public string? id { get; set; }
        public List<string>? ids { get; set; }
        public string? uri { get; set; }
        public string? rev { get; set; }
        public DateTime? modified { get; set; }
    }

    public class CheckAssetUpdateResult
    {
        public List<CheckAssetUpdateResultItem?> assets { get; set; } = [];
    }

    public class InitializeParams
    {
        /// <summary>Built-in schemas to use instead of the shipped ones.</summary>
        public List<MetadataSchema>? Schemas { get; set; }
        public Action<string, int, int>? OnProgress { get; set; }
        /// <summary>
        /// A nullable CancellationToken, so leaving it null is distinct from passing
        /// CancellationToken.None.
        /// </summary>
        public CancellationToken? CancelToken { get; set; }
    }

    /// <summary>
    /// The work a batch of the repository can do; everything commits together or not at all.
    /// </summary>
    public interface IBatchContext
    {
        DateTime Modified { get; set; }

        /// <summary>
        /// flags is a bit set of GetDocFlags; for example, ReturnNull | AlwaysSpecified is 3.
        /// </summary>
        DocumentResult<T> GetDocument<T>(string docId, GetDocFlags flags) where T : class, IDocument;

        List<DocumentResult<T>> GetDocuments<T>(IList<string> docIds, GetDocFlags flags) where T : class, IDocument;

        void PreprocessToBatch<T>(IList<(string docId, IDbDocument? doc, T model)> toBeUpdated) where T : class, IDocument;

        void CheckRelationTo(string docId);

        CountResult PurgeTombstones();

        CheckAssetUpdateResult CheckAssetUpdate(CheckAssetUpdateRequest checkRequest, bool retrieveUri, CancellationToken cancellation);

        List<string> QueryIds<T>(QueryExpressionSet qe, int? start, int? count) where T : class, IAssetDocument;

        List<T> QueryModels<T>(QueryExpressionSet qe, int? start, int? count) where T : class, IAssetDocument;

        CountResult Count<T>(QueryExpressionSet qe) where T : class, IAssetDocument;

        List<string> SearchAssetIds(ParameterSet searchParams);

        (List<string>, int) SearchUnusedAliasIds(ParameterSet searchParams);

        List<string> SearchUnusedGeneratorIds(IList<string> sourceIds);

        SubDocumentResult FindSubDocument(SubDocType subDocType, string subDocId);

        List<Association> QueryAssociations(QueryFromAssociation qe, int? start, int? count);

        List<Clip> QueryClips(QueryFromClip qe, int? start, int? count);

        List<Marker> QueryMarkers(QueryFromMarker qe, int? start, int? count);

        /// <summary>
        /// SaveDocFlags offers KeepModified (1) as its only bit besides None.
        /// </summary>
        IDbOperationResult CreateDocument<T>(T model, SaveDocFlags flags) where T : class, IDocument;

        (IDbOperationResult, T) UpdateDocument<T>(IDbDocument dbDoc, T model, SaveDocFlags flags) where T : class, IDocument;

        /// <summary>
        /// dbDoc may be null in this overload, whereas UpdateDocument takes a non-null IDbDocument.
        /// </summary>
        IDbOperationResult DeleteDocument<T>(IDbDocument? dbDoc, T model, DeleteDocFlags flags) where T : class, IDocument;

        (IDbOperationResult, T) DeleteDocument<T>(string docId, DeleteDocFlags flags) where T : class, IDocument;

        List<(IDbOperationResult, T, T)> FindOrCreate<T>(IList<QueryExpressionSet> qes, T model, SaveDocFlags flags) where T : class, IAssetDocument;

        MetadataSchemaList GetMetadataSchemas(bool? custom);

        /// <summary>
        /// Unlike GetMetadataSchemas, the result is nullable; the patch request carries a rev
        /// alongside its list of add, replace or remove patches.
        /// </summary>
        MetadataSchemaList? PatchCustomMetadataSchemas(MetadataSchemaArrayPatchRequest patchReq, bool? custom);
    }
}
