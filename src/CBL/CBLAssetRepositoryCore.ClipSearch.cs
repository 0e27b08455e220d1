/*
 * Runs a clip search over the metadata view. The search conditions and ordering are turned into a
 * N1QL query through a ClipSearchInfoProvider, and a page of matching clip ids is fetched. The
 * clips are then loaded on a background task while the total hit count is worked out. Attachment
 * compaction is suspended for the whole search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Couchbase.Lite;
using Couchbase.Lite.Query;
using EH.CBL.Models;
using EH.Common;
using EH.Models;
using EH.Models.CBL;
using Microsoft.Extensions.Logging;
using CYLAREX.VALRINEX.Hub.CBL.N1ql;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Models.Search;
using CYLAREX.VALRINEX.Hub.N1ql;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    public partial class CBLAssetRepositoryCore : IDisposable
    {
        private enum ViewDocType
        {
            Asset,
            Tag,
            Relation,
            Clip,
            Assoc,
            Marker,
            Attach,
        }

        public async Task<ClipSearchResult> SearchClip(ParameterSet searchParams, bool? mergeWithParent = null)
        {
            using var suspender = compaction.ScopedSuspend(); // suspend attachment GC

            var mapView = assetDB.GetView("metadata");
            var cslInfoProv = new ClipSearchInfoProvider(this, mapView);

            // FTSを使用するかどうか判定
            var useFTS = searchParams.query.FlattenCondition().Exists(c => c.key == SearchDataSchemaKey.FullText);

            var cslDocQuery = searchParams.query
                .ToExpression(cslInfoProv);

            var clipAlias = cslInfoProv.Alias;

            // order by のデフォルト指定
            var orderbys = searchParams.orderBy ?? new List<OrderBy>
            {
                new()
                {
                    // Without an explicit order, clips are sorted by document id and then by clip
                    // index.
                    key = CBLMapView.DocIdName,
                    direction = Direction.ASC,
                },
                new()
                {
                    key = "clip:index",
                    direction = Direction.ASC,
                },
            };

            var cslDocOrders = orderbys.ToOrdering(cslInfoProv);

            // The clip document-type filter is ANDed in front of the search conditions, so only
            // clip rows match.
            cslDocQuery = cslInfoProv.GetDocTypeExpr().ConcatAnd(cslDocQuery);

            // Each row holds document id, meta id, clip source id and clip index, in that order,
            // for the page given by startAt and maxResults.
            var idstr = mapView.DB.DoQuery(clipAlias, [
                CBLMapView.DocIdName.ToN1qlSelectResult(clipAlias),
                N1qlSelectResult.Expression(N1qlMeta.ID.From(clipAlias)),
                SearchDataSchemaKey.ClipSourceId.ToN1qlSelectResult(clipAlias),
                "clip:index".ToN1qlSelectResult(clipAlias),
            ], cslInfoProv.Joins, cslDocQuery, cslDocOrders, searchParams.startAt, searchParams.maxResults, DBQueryEvent);
            var ids = idstr.Select(x => (x[0] as string, x[1] as string, x[2] as string, x[3])).ToArray();

            // Clips are loaded in parallel with the count below and awaited only when the result
            // is built.
            var searchClipTask = Task.Run(() => SearchClip(ids));

            // メタ部分の検索とヒット数のカウント

            int? hitCount = null;

            // startAt と maxResults を考慮すると、逆に検索件数によってカウントすることが可能
            if (ids.Length < searchParams.maxResults)
            {
                // A short page means the end was reached, so the total follows without a count
                // query: startAt 20, maxResults 10 and 4 rows give 24.
                hitCount = searchParams.startAt + ids.Length;
            }
            else if (useFTS)
            {
                // Otherwise a separate count runs, using the full-text counter when any nested
                // condition is a full-text one.
                hitCount = mapView.DB.DoCountFTSRows(clipAlias, null, cslInfoProv.Joins, cslDocQuery);
            }
            else
            {
                hitCount = mapView.DB.DoCountRows(clipAlias, cslInfoProv.Joins, cslDocQuery);
            }

            return new ClipSearchResult
            {
                clips = await searchClipTask,
                startAt = searchParams.startAt,
                total = hitCount,
            };
        }
    }
}
