using Couchbase.Lite.Query;

namespace CYLAREX.VALRINEX.Hub.CBL.Query
{
    /// <summary>
    /// The parts of a query-builder query on a view database: SELECT Selects FROM Source JOIN Joins
    /// WHERE Where GROUP BY GroupBys ORDER BY Orders LIMIT Limit OFFSET Offset.
    /// </summary>
    public class QueryBuilderParams
    {
        public CBLDatabase DB { get; set; } = null!;

        public IDataSource Source { get; set; } = null!;

        public IJoin[]? Joins { get; set; }

        public IExpression? Where { get; set; }

        public IOrdering[]? Orders { get; set; }

        /// <summary>What CountRows counts; all rows when null.</summary>
        public IExpression? CountExp { get; set; }

        public ISelectResult[] Selects { get; set; } = [];

        public IExpression[]? GroupBys { get; set; }

        public int? Offset { get; set; }

        public int? Limit { get; set; }

        /// <summary>
        /// Runs the query; each row holds the values of Selects in their order.
        /// </summary>
        public IEnumerable<object?[]> ExecuteQuery(Action<IQuery>? onQueryCreated)
        {
            using var query = _Build(QueryBuilder.Select(Selects), true, true);
            onQueryCreated?.Invoke(query);
            using var rows = query.Execute();
            return rows.Select(r => Enumerable.Range(0, Selects.Length).Select(r.GetValue).ToArray()).ToList();
        }

        /// <summary>
        /// The number of rows Where (and Joins) give, counting CountExp; with GroupBys, the number of
        /// groups. Offset and Limit are not applied.
        /// </summary>
        public int CountRows()
        {
            using var query = _Build(QueryBuilder.Select(SelectResult.Expression(Function.Count(CountExp ?? Expression.All()))), false, false);
            using var rows = query.Execute();
            var list = rows.AllResults();
            return GroupBys != null ? list.Count : list.Count > 0 ? list[0].GetInt(0) : 0;
        }

        /// <summary>
        /// The number of distinct rows of Selects (with GroupBys, of the groups). Offset and Limit are
        /// not applied.
        /// </summary>
        public int CountDistinctRows()
        {
            using var query = _Build(QueryBuilder.SelectDistinct(Selects), false, false);
            using var rows = query.Execute();
            return rows.AllResults().Count;
        }

        private IQuery _Build(ISelect select, bool ordered, bool paged)
        {
            IQuery query = select.From(Source);
            if (Joins is { Length: > 0 })
            {
                query = ((IJoinRouter)query).Join(Joins);
            }
            if (Where != null)
            {
                query = ((IWhereRouter)query).Where(Where);
            }
            if (GroupBys is { Length: > 0 })
            {
                query = ((IGroupByRouter)query).GroupBy(GroupBys);
            }
            if (ordered && Orders is { Length: > 0 })
            {
                query = ((IOrderByRouter)query).OrderBy(Orders);
            }
            if (paged && (Limit != null || Offset != null))
            {
                query = ((ILimitRouter)query).Limit(Expression.Int(Limit ?? int.MaxValue), Offset != null ? Expression.Int(Offset.Value) : null);
            }
            return query;
        }
    }
}
