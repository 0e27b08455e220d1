/*
 * Runs asset and clip searches while compaction is suspended by a scoped suspender. For assets,
 * the shared _Search helper passes the matching row ids to a callback that starts loading the
 * assets on a background task. For clips, the query becomes a filter, joins and orderings against
 * the metadata view database. The clips are built from the rows in the background while the total
 * is counted.
 */
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Models.Search;
using CYLAREX.VALRINEX.Hub.CBL;
using CYLAREX.VALRINEX.Hub.CBL.N1ql;
using CYLAREX.VALRINEX.Hub.N1ql;

namespace CYLAREX.VALRINEX.Hub.AssetStore
{
    public partial class CBLAssetRepositoryCore : IDisposable
    {
        private enum ViewDocType
        {
            Asset = 0,
            Tag = 1,
            Relation = 2,
            Clip = 3,
            Assoc = 4,
            Marker = 5,
            Attach = 6
        }

        //--------------------------------------------------------------------
        // search
        //--------------------------------------------------------------------
        public async Task<AssetSearchResult> SearchAssets(ParameterSet searchParams)
        {
            using (var pauseCompaction = compaction.ScopedSuspend())
            {
                Task<List<Asset>> task = null;
                // The callback starts loading assets as soon as the ids are known, so the load
                // overlaps the rest of _Search.
                var (ids, total) = _Search<Asset>(searchParams, (rowIDs) =>
                {
                    task = Task.Run(() =>
                    {
                        return assetDB.GetAssetsByID(rowIDs).ToList();
                    });
                }, true);

                return new AssetSearchResult
                {
                    assets = await task,
                    startAt = searchParams.startAt,
                    total = total
                };

            }
        }
        
        public async Task<ClipSearchResult> SearchClips(ParameterSet searchParams, bool? mergeWithParent = null)
        {
            using (var pauseCompaction = compaction.ScopedSuspend())
            {
                var viewDB = assetDB.GetView("metadata");

                var provider = new ClipSearchInfoProvider(this, viewDB);
                var alias = provider.Alias;

                // A ContainsCondition anywhere in the flattened query means the total must come
                // from the full-text count.
                var hasFullTextSearch = searchParams.query.FlattenCondition().Exists((x) => (x is ContainsCondition));

                var filter = searchParams.query.ToExpression(provider);

                var orderBy = searchParams.orderBy;
                // The default order is document id, then clip index, which keeps clips of one
                // document together and in index order.
                if (orderBy == null)
                {
                    orderBy = new List<OrderBy>();
                    orderBy.Add(new OrderBy() { key = CBLMapView.DocIdName, direction = Direction.ASC });
                    orderBy.Add(new OrderBy() { key = "clip:index", direction = Direction.ASC });
                }

                var orderings = orderBy.ToOrdering(provider);
                // The joins are read once the filter and orderings have added theirs.
                var joins = provider.Joins;
                
                // The document type test is joined by AND in front of the filter, so only rows of
                // the clip type can match.
                filter = provider.GetDocTypeExpr().ConcatAnd(filter);

                var results = new IN1qlSelectResultAs[]
                {
                    CBLMapView.DocIdName.ToN1qlSelectResult(alias),
                    N1qlSelectResult.Expression(N1qlMeta.ID.From(alias)),
                    SearchDataSchemaKey.ClipSourceId.ToN1qlSelectResult(alias),
                    "clip:index".ToN1qlSelectResult(alias)
                };

                // The rows are paged by startAt and maxResults. The tuple reads columns by
                // position, so it must follow the order of the results array.
                var rows = viewDB.DB.DoQuery(alias, results, joins, filter, orderings, searchParams.startAt, searchParams.maxResults)
                    .Select((x) => (
                        x[0] as string, // CBLMapView.DocIdName
                        x[1] as string, // N1qlMeta.ID
                        x[2] as string, // SearchDataSchemaKey.ClipSourceId
                        x[3] // "clip:index"
                        ))
                    .ToArray()
                    ;

                var task = Task.Run(() =>
                {
                    // The merge flag comes from the argument; FromRows decides when it is null.
                    return Clip.FromRows(viewDB.DB, rows, mergeWithParent);
                });

                int? total = null;
				// A short page means the end was reached, so no count query is needed. For
				// example, startAt 20, maxResults 10 and 7 rows give a total of 27.
				if (rows.Length < searchParams.maxResults)
				{
                    total = searchParams.startAt + rows.Length;
				}
                else if (hasFullTextSearch)
				{
                    total = viewDB.DB.DoCountFTSRows(alias, null, joins, filter);
				}
                else
				{
                    total = viewDB.DB.DoCountRows(alias, joins, filter);
				}

                return new ClipSearchResult
                {
                    clips = await task,
                    startAt = searchParams.startAt,
                    total = total
                };
            }
        }

    }
}
