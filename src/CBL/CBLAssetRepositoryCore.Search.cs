/*
 * Runs searches over the asset database's "metadata" view. Each search builds a fresh
 * SearchInfoProvider, turns the request's conditions, ordering and grouping into N1QL expressions,
 * and runs them with the database's query helpers. Every generated query is also passed to
 * onQueryCreated. Paged searches return document ids and a total, which comes from the page size
 * when the page is short and from a second count query only when needed. Grouped searches return
 * group values with counts, and the same pattern finds unreferenced aliases, URIs shared by
 * several documents, and generator ids with no matching generator.
 */
using Couchbase.Lite.Query;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using CYLAREX.VALRINEX.Hub.N1ql;
using CYLAREX.VALRINEX.Hub.CBL.N1ql;
using CYLAREX.VALRINEX.Hub.Models.Search;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.CBL.Search;
using System.Text.Json;

namespace CYLAREX.VALRINEX.Hub.CBL;

public partial class CBLAssetRepositoryCore: IDisposable
{
    protected const string syncTargetDbName = "eh-asset";
    protected readonly ILogger<CBLAssetRepository> logger;
    protected IHttpContextAccessor httpContextAccessor;
    protected ICBLLocationConfig locCfg;
    protected IOptions<CouchbaseLiteSettings> cblConfigOpt;
    protected IOptions<CBLAssetRepositorySettings> configOpt;
    protected ICBLFactory factory;
    protected IAliasCache aliasCache;
    protected IMetadataSchemaHelper metadataSchemaHelper;
    protected IAssetSearchDataSchemaHelper assetSearchSchemaHelper;
    protected IUriService uriSvc;
    protected IMetadataValidator metadataValidator;
    protected IHashService hashSvc;
    protected CBLDatabase? assetDB;
    protected string? databasePath;
    protected CBLAssetConvertOptions convertOpt;
    protected IDisposable? viewFilterRegist;

    /// <summary>
    /// Rewrites only a condition on the association URI path whose string value contains a
    /// backslash, turning every backslash into a forward slash (for example "a\b" becomes "a/b").
    /// It then converts the copied condition instead of the original. A null return means the
    /// condition gets no special handling.
    /// </summary>
    public static IN1qlExpr? GetSpecialConditionExpression_for_UriPath(IN1qlSearchInfoProvider provider, N1qlSearchInfo info, Condition cond)
    {
        if (info.schemaKey == SearchDataSchemaKey.AssocUri + ":path")
        {
            var src = cond.value.GetString()!;
            if (src.IndexOf('\\') >= 0)
            {
                Condition fixedCondition = new()
                {
                    ope = cond.ope,
                    name = cond.name,
                    value = src.Replace('\\', '/').ObjectToJsonElement(),
                };
                return fixedCondition.ConditionToExpression(info, provider);
            }
        }
        return null;
    }

    /// <summary>
    /// Returns one page of matching document ids and a total; the total stays null when the page is
    /// full and requireTotal is false.
    /// </summary>
    private (string[], int?) _Search<T>(ParameterSet searchParams, Action<string[]>? onDocIds, bool requireTotal) where T : class, IAssetDocument
    {
        var view = assetDB!.GetView("metadata")!;
        var provider = new SearchInfoProvider(this, view, "asset");
        // SearchInfoProvider provider を渡して condtion を検査してフルテキスト検索が含まれるか取得
        bool includeFullText = searchParams.query.FlattenCondition()
            .Exists(x => provider.GetSearchInfo(x.name).schema?.isFullText == true);
        var exp = searchParams.query.ToExpression(provider);
        var ord = searchParams.orderBy?.ToOrdering(provider);

        // The provider's document-type condition is ANDed with the converted query, and the same
        // combined expression is reused by the count query so both see the same rows.
        exp = provider.GetDocTypeExpr().ConcatAnd(exp);
        var selects = new IN1qlSelectResultAs[]
        {
            provider.GetSelectResult(),
        };
        // Each row's first column is the id from provider.GetSelectResult(), read as a string.
        var docIds = view.DB.DoQuery(provider.AssetAlias, selects, provider.Joins, exp, ord, searchParams.startAt, searchParams.maxResults, (query, queryExpr) =>
        {
            onQueryCreated?.Invoke(query, queryExpr);
        }).Select(x => x[0] as string).ToArray()!;
        // The callback gets the page's ids before any count query runs.
        onDocIds?.Invoke(docIds);

        int? total = null;
        // A page shorter than maxResults means no rows remain, so no count query is needed:
        // startAt 40, maxResults 20 and 7 ids give a total of 47. A full page of exactly 20 ids
        // leaves the total unknown, so it is counted only when requireTotal is set.
        if (docIds.Length < searchParams.maxResults)
        {
            total = searchParams.startAt + docIds.Length;
        }
        else if (requireTotal)
        {
            total = _CountRows(view.DB, provider, includeFullText, selects, exp);
        }

        return (docIds, total);
    }

    // フルテキスト検索とかでも行数を正確に数えるために select で検査
    private int _CountRows(CBLDatabase db, SearchInfoProvider provider, bool includeFullText, IN1qlSelectResult[] selects, IN1qlExpr? exp)
    {
        // Full-text conditions or a distinct selection are counted through the select results; all
        // other searches use the plain row count over alias, joins and expression.
        if (includeFullText || provider.IsDistinct())
        {
            return db.DoCountFTSRows(provider.AssetAlias, selects, provider.Joins, exp);
        }
        else
        {
            return db.DoCountRows(provider.AssetAlias, provider.Joins, exp);
        }
    }

    private const int DbDocToModel_Concurrency = 2;

    private static ISelectResult? _SelectDocId;
    private static ISelectResult? _SelectSubDocId;
    private static IExpression[]? _GroupByDocId;

    /// <summary>
    /// Runs a grouped search and maps each group's raw key values back through ReturnGroupBy with
    /// the same provider that built the query.
    /// </summary>
    public AssetSearchGroupResult SearchGroupBy(ParameterSet searchParams)
    {
        // The using declaration keeps compaction suspended until the method returns, covering both
        // the query and the building of the result.
        using var dummy = compaction.ScopedSuspend();

        var view = assetDB!.GetView("metadata")!;
        var provider = new SearchInfoProvider(this, view, "asset");
        var list = _SearchGroupBy(searchParams, provider, view, out int total, out string? statement);

        return new AssetSearchGroupResult()
        {
            results = list.Select(x => new SearchGroupItem()
            {
                value = CBLN1qlSearchExtensions.ReturnGroupBy(searchParams.groupBy!, x.Item1, provider),
                count = x.Item2,
            }).ToList(),
            startAt = searchParams.startAt,
            total = total,
        };
    }

    private List<(object?[], int)> _SearchGroupBy(ParameterSet searchParams, SearchInfoProvider provider, CBLMapView view, out int total, out string? statement)
    {
        // A null or empty groupBy fails with BadParam before any expression is built.
        if ((searchParams.groupBy?.Count ?? 0) == 0) throw new EHubException(EHubError.BadParam, "'groupBy' is missing.");

        IN1qlExpr? exp = searchParams.query.ToExpression(provider);
        var groupBy = searchParams.groupBy!.FlattenGroupBy(provider);
        IN1qlExpr? havingExp = searchParams.having.ToExpression(provider);

        exp = provider.GetDocTypeExpr().ConcatAnd(exp);

        return _SearchGroupBy(searchParams, exp, groupBy, havingExp, provider.Joins, view, provider.AssetAlias, provider.AggregateCountAlias,
            out total, out statement);
    }

    private List<(object?[], int)> _SearchGroupBy(
        ParameterSet searchParams,
        IN1qlExpr? exp,
        GroupByInfo[] groupBy,
        IN1qlExpr? havingExp,
        IN1qlJoin[] joins,
        CBLMapView view,
        string dbAlias,
        string countAlias,
        out int total,
        out string? statement
    )
    {
        // A document is grouped only if at least one group key's existence expression holds for
        // it.
        var needOne = N1qlExpr.SafeOr(groupBy.Select(x => x.ExistExpr));
        exp = exp.ConcatAnd(needOne);
        // The statement is captured from the callback. It stays null if DoGroup never invokes the
        // callback, and it is copied to the out parameter only after DoGroup returns.
        string? _queryExpr = null;
        var list = view.DB.DoGroup(dbAlias, countAlias,
            groupBy.Select(x => N1qlSelectResult.Expression(x.GroupByExpr)).ToArray(), joins,
            exp, groupBy.Select(x => x.GroupByExpr).ToArray(), havingExp,
            searchParams.startAt, searchParams.maxResults, out total, (query, queryExpr) =>
            {
                _queryExpr = queryExpr;
                onQueryCreated?.Invoke(query, queryExpr);
            });
        statement = _queryExpr;
        return list;
    }

    public SearchGroupResult SearchUriConflicts(ParameterSet searchParams)
    {
        using var dummy = AttachmentCompactionTaskExtensions.ScopedSuspend(compaction);
        var view = assetDB!.GetView("metadata")!;
        // Unlike the other searches, the provider is created with a null asset alias.
        var provider = new SearchInfoProvider(this, view, null);

        // The caller's groupBy and having are overwritten: grouping is on the two URI property
        // keys and only groups with a count above 1 are kept. The result is therefore the URIs
        // shared by more than one document.
        var (caseIdx, caseOrIdx) = SearchDataSchemaKey.AssocUri.GetUriPropertyKeys();
        searchParams.groupBy = new() { caseIdx, caseOrIdx };
        searchParams.having = new Condition()
        {
            name = provider.AggregateCountAlias,
            ope = Operator.greaterThan,
            value = 1.ObjectToJsonElement(),
        };

        var list = _SearchGroupBy(searchParams, provider, view, out var total, out var statement);

        return new SearchGroupResult()
        {
            startAt = searchParams.startAt,
            total = total,
            results = list.Select(x => new SearchGroupItem()
            {
                value = new[] { ((x.Item1[0] as string ?? string.Empty) + (x.Item1[1] as string ?? string.Empty)).ObjectToJsonElement() },
                count = x.Item2,
            }).ToList()
        };
    }

    // 使われていないエイリアスのリストをつくる
    public (List<string>, int) SearchUnusedAliasIds(ParameterSet searchParams)
    {
        var view = assetDB!.GetView("metadata")!;
        var assetAlias = "asset";
        var relAlias = "rel";

        var provider = new SearchInfoProvider(this, view, assetAlias);
        // Ordering by AliasOf ascending is written into searchParams only when the caller gave no
        // ordering.
        searchParams.orderBy ??= new()
        {
                new() { key = SearchDataSchemaKey.AliasOf, direction = Direction.ASC },
        };
        // The query may be null here, and exp then stays null until the alias and relation
        // conditions are added.
        IN1qlExpr? exp = searchParams.query?.ToExpression(provider);
        var ord = searchParams.orderBy?.ToOrdering(provider);

        // Each asset is left-outer-joined to relation documents whose RelationTo equals the
        // asset's document id.
        var joinExp = CBLMapView.DocIdName.ToN1qlPropExpr(assetAlias).EqualTo(SearchDataSchemaKey.RelationTo.ToN1qlPropExpr(relAlias)).And(ViewDocTypeKey.ToN1qlPropExpr(relAlias).EqualTo(CBLAssetRepositoryCore.ViewDocType.Relation.ToN1qlExpr()));
        provider.AddJoin(N1qlJoin.LeftOuterJoin(N1qlDataSource.Database().As(relAlias)).On(joinExp));
        // Keeps assets whose AliasOf is a valued string and for which the join found no relation,
        // that is, aliases that no relation points to.
        exp = SearchDataSchemaKey.AliasOf.ToN1qlPropExpr(assetAlias).IsValuedString().ConcatAnd(exp).ConcatAnd(SearchDataSchemaKey.RelationTo.ToN1qlPropExpr(relAlias).IsNotValued());
        var selects = new IN1qlSelectResultAs[]
        {
            provider.GetSelectResult(),
        };
        var aliasList = view.DB.DoQuery(provider.AssetAlias, selects, provider.Joins, exp, ord, searchParams.startAt, searchParams.maxResults, (query, queryExpr) =>
        {
            onQueryCreated?.Invoke(query, queryExpr);
        }).Select(x => x[0] as string).ToList()!;

        // Uses the same short-page rule as _Search, but a full page always triggers a count.
        // Passing false for full text means the FTS count is used only when the provider is
        // distinct.
        int total = 0;
        if (aliasList.Count < searchParams.maxResults)
        {
            total = searchParams.startAt + aliasList.Count;
        }
        else
        {
            total = _CountRows(view.DB, provider, false, selects, exp);
        }
        return (aliasList, total);
    }

    /// <summary>
    /// ジェネレーター名をキーにしてジェネレーターが存在するかどうか調べる
    /// </summary>
    /// <param name="sourceIds">ジェネレーター名リスト</param>
    /// <returns>存在しないジェネレーター名リスト</returns>
    internal List<string> SearchUnusedGeneratorIds(IList<string> sourceIds)
    {
        // Ids are checked in batches of 500, so 1200 ids give three queries of 500, 500 and 200.
        const int MaxCount = 500;

        List<string> result = new();

        for (int i = 0; i < sourceIds.Count; i += MaxCount)
        {
            string[] ids = sourceIds.Skip(i).Take(MaxCount).ToArray();
            _SearchUnusedGeneratorIds(ids, result);
        }

        return result;
    }

    internal void _SearchUnusedGeneratorIds(IList<string> sourceIds, List<string> result)
    {
        var view = assetDB!.GetView("metadata")!;
        var provider = new SearchInfoProvider(this, view, "asset");

        // Matches ids in this batch that are generator assets and have a value at
        // "relation:from::type"; any id not found this way is reported as unused.
        var exp = SearchExtensions.ToSearchCombination(Operator.and, new Operation[]
        {
            SearchExtensions.ToSearchCondition(Operator.includeOr, SearchDataSchemaKey.AssetId, sourceIds),
            SearchExtensions.ToSearchCondition(Operator.equalTo, SearchDataSchemaKey.AssetType, AssetType.Generator),
            SearchExtensions.ToSearchCondition(Operator.existValue, "relation:from::type", true),
        }).ToExpression(provider);

        exp = provider.GetDocTypeExpr().ConcatAnd(exp);
        var selects = new IN1qlSelectResultAs[]
        {
            provider.GetSelectResult(),
        };
        // No ordering is applied, and the row limit equals the batch size.
        var generatorIds = view.DB.DoQuery(provider.AssetAlias, selects, provider.Joins, exp, null, 0, sourceIds.Count, (query, queryExpr) =>
        {
            onQueryCreated?.Invoke(query, queryExpr);
        }).Select(x => x[0] as string).ToArray()!;

        // The requested IDs that matched no such generator are appended to the shared list in
        // batch order.
        result.AddRange(sourceIds.Except(generatorIds));
    }

    //　アセット、サブアセットが見つかったリストを取得
    public List<string> SearchAssetIds(ParameterSet searchParams)
    {
        // Returns only the page chosen by startAt and maxResults; no total is computed and the id
        // callback does nothing.
        return this._Search<Asset>(searchParams, ids => { }, false).Item1.ToList();
    }
}
