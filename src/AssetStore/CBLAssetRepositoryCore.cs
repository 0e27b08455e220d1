/*
 * Runs searches over the asset database's "metadata" view by turning a ParameterSet into N1ql
 * expressions through a SearchInfoProvider, then running the query with paging. Each search
 * converts the query conditions, ANDs in the provider's document-type expression, runs the query
 * and reads the first column of each row as a document id. When a total is wanted, it is worked
 * out from the page size or from a separate count query. Group-by searches also back URI conflict
 * detection, and the group-by and conflict searches suspend compaction while they run. Separate
 * queries find alias and generator ids that no relation refers to.
 */
using System.Text.Json;

using Couchbase.Lite.Query;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using CYLAREX.VALRINEX.Hub;
using CYLAREX.VALRINEX.Hub.CBL;
using CYLAREX.VALRINEX.Hub.CBL.N1ql;
using CYLAREX.VALRINEX.Hub.CBL.Search;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Models.Search;
using CYLAREX.VALRINEX.Hub.N1ql;

namespace CYLAREX.VALRINEX.Hub.AssetStore;

public partial class CBLAssetRepositoryCore : IDisposable
{
    protected const string syncTargetDbName = "eh-asset";

    protected readonly ILogger<CBLAssetRepository> logger;
    protected IHttpContextAccessor httpContextAccessor = null!;
    protected ICBLLocationConfig locCfg = null!;
    protected IOptions<CouchbaseLiteSettings> cblConfigOpt = null!;
    protected IOptions<CBLAssetRepositorySettings> configOpt = null!;
    protected ICBLFactory factory = null!;
    protected IAliasCache aliasCache = null!;
    protected IMetadataSchemaHelper metadataSchemaHelper = null!;
    protected IAssetSearchDataSchemaHelper assetSearchSchemaHelper = null!;
    protected IUriService uriSvc = null!;
    protected IMetadataValidator metadataValidator = null!;
    protected IHashService hashSvc = null!;

    protected CBLDatabase assetDB = null!;
    protected string databasePath = null!;
    protected CBLAssetConvertOptions convertOpt = null!;
    protected IDisposable viewFilterRegist = null!;

    private const int DbDocToModel_Concurrency = 2;

    private static ISelectResult? _SelectDocId = SelectResult.Expression(Expression.Property(CBLMapView.DocIdName));
    private static ISelectResult? _SelectSubDocId = SelectResult.Expression(Meta.ID);
    private static IExpression[]? _GroupByDocId = [Expression.Property(CBLMapView.DocIdName)];

    #region prop schema handler

    /// <summary>
    /// Only handles the URI path key with a value that contains a backslash; it rewrites the value
    /// with forward slashes (for example "a\b" becomes "a/b") and builds the expression from that
    /// copy of the condition. In every other case it returns null.
    /// </summary>
    public static IN1qlExpr? GetSpecialConditionExpression_for_UriPath(IN1qlSearchInfoProvider provider, N1qlSearchInfo info, Condition cond)
    {
        if (info.schemaKey == SearchDataSchemaKey.AssocUri + ":path")
        {
            // The null-forgiving operator assumes the condition value is a JSON string.
            var path = cond.value.GetString()!;
            if (path.IndexOf('\\') >= 0)
            {
                path = path.Replace('\\', '/');
                var pathCond = new Condition
                {
                    ope = cond.ope,
                    name = cond.name,
                    value = path.ObjectToJsonElement()!,
                };

                return pathCond.ConditionToExpression(info, provider);
            }
        }
        return null;
    }

    #endregion

    #region search fts index based

    /// <summary>
    /// The ids come back in query order and GetDocuments_ordered_async keeps that order. Because
    /// failIfNotFound is false, ids with no document become null and are filtered out. The page can
    /// then hold fewer items than ids while total still counts them.
    /// </summary>
    public async Task<AssetSearchResult> SearchAssetsAsync(ParameterSet searchParams, CancellationToken cancellation)
    {
        var (ids, total) = _Search<Asset>(searchParams, (item) => { }, requireTotal: true);
        var assets = ids.Length > 0 ? await assetDB.GetDocuments_ordered_async(ids.ToList(), _DbDocToAsset, failIfNotFound: false) : Array.Empty<Asset?>();

        return new AssetSearchResult
        {
            results = assets.Where(x => x != null).Cast<IAssetDocument>().ToList(),
            startAt = searchParams.startAt,
            total = total,
        };
    }

    /// <summary>
    /// Returns the page of document ids and a total that may be null. onDocIds receives the ids
    /// before any count query runs.
    /// </summary>
    ValueTuple<string[], int?> _Search<T>(ParameterSet searchParams, Action<string[]> onDocIds, bool requireTotal) where T : class, IAssetDocument
    {
        var view = assetDB.GetView("metadata");

        var provider = new SearchInfoProvider(this, view, dbAlias: "asset");

        // The whole condition tree is flattened so that a full-text field nested anywhere still
        // sends counting through the FTS path.
        var needFts = searchParams.query.FlattenCondition().Exists(x => provider.GetSearchInfo(x.name).schema?.isFullText == true);

        var exp = searchParams.query.ToExpression(provider);
        var orders = searchParams.orderBy?.ToOrdering(provider);
        // The document-type expression is ANDed in front of the user query, so only documents of
        // the provider's type can match.
        exp = provider.GetDocTypeExpr().ConcatAnd(exp);
        var selects = new[] { provider.GetSelectResult(), };

        var docIds = CBLN1qlExtensions.DoQuery(view.DB
            , provider.AssetAlias
            , selects
            , provider.Joins
            , exp, orders
            , startAt: searchParams.startAt, limit: searchParams.maxResults
            , onQueryCreated: (query, queryExpr) => { onQueryCreated?.Invoke(query, queryExpr); }
            ).Select(x => x[0] as string).ToArray();

        onDocIds?.Invoke(docIds!);

        // A page shorter than maxResults must be the last one, so the total follows without a
        // count query. For example, startAt 40, maxResults 20 and 7 ids give 47. A full page needs
        // a count query, which runs only when requireTotal is set; otherwise total stays null.
        int? total = null;
        if (docIds.Length < searchParams.maxResults)
            total = searchParams.startAt + docIds.Length;
        else if (requireTotal)
            total = _CountRows(view.DB, provider, needFts, selects, exp);

        return (docIds!, total);
    }

    /// <summary>
    /// Full-text or distinct searches are counted through DoCountFTSRows, which also takes the
    /// select list. Other searches use a plain row count over the same joins and expression.
    /// </summary>
    int _CountRows(CBLDatabase db, SearchInfoProvider provider, bool includeFullText, IN1qlSelectResult[] selects, IN1qlExpr exp)
    {
        if (includeFullText || provider.IsDistinct())
            return db.DoCountFTSRows(provider.AssetAlias, selects, provider.Joins, exp);

        return db.DoCountRows(provider.AssetAlias, provider.Joins, exp);
    }

    #endregion

    #region SearchGroupBy

    public AssetSearchGroupResult SearchGroupBy(ParameterSet searchParams)
    {
        // The suspension is released when the method returns, through the using declaration.
        using var c = this.compaction.ScopedSuspend();

        var view = assetDB.GetView("metadata");
        var provider = new SearchInfoProvider(this, view, dbAlias: "asset");

        var rows = _SearchGroupBy(searchParams, provider, view, out var total, out _);
        return new AssetSearchGroupResult
        {
            results = rows.Select(x => new SearchGroupItem { value = searchParams.groupBy!.ReturnGroupBy(x.values, provider), count = x.count, }).ToList(),
            startAt = searchParams.startAt,
            total = total,
        };
    }

    /// <summary>
    /// Builds the filter, the flattened group-by keys and the optional HAVING expression from the
    /// parameters. It throws BadArgument when groupBy is null or empty.
    /// </summary>
    List<(object[] values, int count)> _SearchGroupBy(ParameterSet searchParams, SearchInfoProvider provider, CBLMapView view, out int total, out string statement)
    {
        if ((searchParams.groupBy?.Count ?? 0) == 0)
            throw new EHubException(EHubError.BadArgument, "'groupBy' is missing.");

        var exp = searchParams.query.ToExpression(provider);
        var groupBy = searchParams.groupBy.FlattenGroupBy(provider);
        var havingExp = searchParams.having.ToExpression(provider);
        exp = provider.GetDocTypeExpr().ConcatAnd(exp);

        return _SearchGroupBy(searchParams, exp, groupBy, havingExp, provider.Joins, view, provider.AssetAlias, provider.AggregateCountAlias, out total, out statement);
    }

    List<(object[] values, int count)> _SearchGroupBy(ParameterSet searchParams
        , IN1qlExpr exp
        , GroupByInfo[] groupBy
        , IN1qlExpr? havingExp
        , IN1qlJoin[] joins
        , CBLMapView view, string dbAlias, string countAlias
        , out int total, out string statement)
    {
        // The grouped keys' existence tests are ORed and ANDed into the filter, so documents that
        // have none of the grouped keys do not form groups.
        var existExp = N1qlExpr.SafeOr(groupBy.Select(x => x.ExistExpr));
        exp = exp.ConcatAnd(existExp);
        string? _queryExpr = null;

        var rows = view.DB.DoGroup(dbAlias, countAlias
            , groupBy.Select(x => N1qlSelectResult.Expression(x.GroupByExpr)).ToArray(), joins
            , exp, groupBy.Select(x => x.GroupByExpr).ToArray(), havingExp, startAt: searchParams.startAt
            , limit: searchParams.maxResults, out total
            , onQueryCreated: (query, queryExpr) =>
            {
                // The statement text is captured so it can be returned through the out parameter
                // after DoGroup finishes.
                _queryExpr = queryExpr;
                onQueryCreated?.Invoke(query, queryExpr);
            });

        statement = _queryExpr!;
        return rows;
    }

    #endregion

    #region URI conflicts

    /// <summary>
    /// Overwrites the caller's groupBy and having with the two URI property keys and a count
    /// greater than 1. Only URI values shared by more than one document come back.
    /// </summary>
    public SearchGroupResult SearchUriConflicts(ParameterSet searchParams)
    {
        using var c = this.compaction.ScopedSuspend();

        var view = assetDB.GetView("metadata");
        // The provider is created with a null database alias, unlike the other searches here.
        var provider = new SearchInfoProvider(this, view, dbAlias: null);

        var (caseIdx, caseOrIdx) = SearchDataSchemaKey.AssocUri.GetUriPropertyKeys();
        searchParams.groupBy = new() { caseIdx, caseOrIdx };

        searchParams.having = new Condition { name = provider.AggregateCountAlias, ope = Operator.GreaterThan, value = 1.ObjectToJsonElement(), };

        var rows = _SearchGroupBy(searchParams, provider, view, out var total, out _);

        return new SearchGroupResult
        {
            startAt = searchParams.startAt,
            total = total,
            results = rows.Select(x => new SearchGroupItem
            {
                value = new[] { ((x.values[0] as string ?? string.Empty) + (x.values[1] as string ?? string.Empty)).ObjectToJsonElement()!, },
                count = x.count,
            }).ToList(),
        };
    }

    #endregion

    #region flicks

    /// <summary>
    /// Returns ids of alias documents that no relation document points at, together with a total.
    /// When the page is full, that total always comes from a count query.
    /// </summary>
    public (List<string> removes, int total) SearchUnusedAliasIds(ParameterSet searchParams)
    {
        var view = assetDB.GetView("metadata");
        const string assetAlias = "asset";
        const string relAlias = "rel";

        var provider = new SearchInfoProvider(this, view, dbAlias: assetAlias);
        // Without a given ordering, results are sorted by AliasOf ascending so the paging stays
        // stable.
        searchParams.orderBy ??= new List<OrderBy> { new OrderBy { key = SearchDataSchemaKey.AliasOf, direction = Direction.ASC } };


        var exp = searchParams.query?.ToExpression(provider);
        var orders = searchParams.orderBy?.ToOrdering(provider);

        // The join matches relation documents whose RelationTo equals the asset's document id and
        // whose view document type is Relation.
        var relCond = CBLMapView.DocIdName.ToN1qlPropExpr(assetAlias).EqualTo(SearchDataSchemaKey.RelationTo.ToN1qlPropExpr(relAlias))
            .And(this.ViewDocTypeKey.ToN1qlPropExpr(relAlias).EqualTo(ViewDocType.Relation.ToN1qlExpr()));
        provider.AddJoin(N1qlJoin.LeftOuterJoin(N1qlDataSource.Database().As(relAlias)).On(relCond));

        // The left outer join leaves RelationTo unvalued where no relation matched. Filtering on
        // that keeps only aliases without a referring relation, and AliasOf must be a non-empty
        // string.
        exp = SearchDataSchemaKey.AliasOf.ToN1qlPropExpr(assetAlias).IsValuedString()
            .ConcatAnd(exp)
            .ConcatAnd(SearchDataSchemaKey.RelationTo.ToN1qlPropExpr(relAlias).IsNotValued());

        var selects = new[] { provider.GetSelectResult(), };

        var docIds = view.DB.DoQuery(provider.AssetAlias, selects, provider.Joins, exp, orders, startAt: searchParams.startAt, limit: searchParams.maxResults,
            onQueryCreated: (query, queryExpr) => { onQueryCreated?.Invoke(query, queryExpr); }
            ).Select(x => x[0] as string).ToList();

        int total = 0;
        if (docIds.Count < searchParams.maxResults)
            total = searchParams.startAt + docIds.Count;
        else
            total = _CountRows(view.DB, provider, false, selects, exp);

        return (docIds!, total);
    }

    // for generator
    internal List<string> SearchUnusedGeneratorIds(IList<string> sourceIds)
    {
        var result = new List<string>();

        // Ids are queried in batches of 500 to keep each IN list bounded. The results of all
        // batches are appended to one list.
        for (var i = 0; i < sourceIds.Count; i += 500)
        {
            var ids = sourceIds.Skip(i).Take(500).ToArray();
            _SearchUnusedGeneratorIds(ids, result);
        }
        return result;
    }

    internal void _SearchUnusedGeneratorIds(IList<string> sourceIds, List<string> result)
    {
        var view = assetDB.GetView("metadata");
        var provider = new SearchInfoProvider(this, view, dbAlias: "asset");
        var idCond = SearchExtensions.ToSearchCondition(Operator.In, SearchDataSchemaKey.AssetId, sourceIds);
        var typeCond = SearchExtensions.ToSearchCondition(Operator.Equal, SearchDataSchemaKey.AssetType, AssetType.Generator);
        // A generator counts as unused when "relation:from::type" is null.
        var unusedCond = SearchExtensions.ToSearchCondition(Operator.isNull, "relation:from::type", true);
        var exp = SearchExtensions.ToSearchCombination(Operator.AND, new Operation[] { idCond, typeCond, unusedCond }).ToExpression(provider);

        exp = provider.GetDocTypeExpr().ConcatAnd(exp);
        var selects = new[] { provider.GetSelectResult(), };

        // The row limit is the batch size and paging always starts at 0, so each batch runs as a
        // single query.
        var docIds = view.DB.DoQuery(provider.AssetAlias, selects, provider.Joins, exp
            , startAt: 0, limit: sourceIds.Count,
            onQueryCreated: (query, queryExpr) => { onQueryCreated?.Invoke(query, queryExpr); }
            ).Select(x => x[0] as string).ToArray();

        result.AddRange(docIds!);
    }

    /// <summary>
    /// Asks for no total, so no count query runs and only the page of ids is returned.
    /// </summary>
    public List<string> SearchAssetIds(ParameterSet searchParams)
    {
        var (ids, _) = _Search<Asset>(searchParams, (item) => { }, requireTotal: false);

        return ids.ToList();
    }

    #endregion
}
