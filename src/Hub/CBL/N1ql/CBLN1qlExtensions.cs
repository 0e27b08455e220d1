using System.Globalization;
using System.Text;
using Couchbase.Lite;
using Couchbase.Lite.Query;
using CYLAREX.VALRINEX.Hub.N1ql;

namespace CYLAREX.VALRINEX.Hub.CBL.N1ql
{
    /// <summary>
    /// Runs N1QL built from the N1ql builder on a database.
    /// </summary>
    public static class CBLN1qlExtensions
    {
        /// <summary>
        /// SELECT [DISTINCT] selects FROM _ [AS alias] joins [WHERE where] [ORDER BY orderings]
        /// [LIMIT limit] [OFFSET startAt]; one array of the selected values per row. A negative
        /// limit means no limit.
        /// </summary>
        public static IEnumerable<object?[]> DoQuery(this CBLDatabase db, string? alias, IN1qlSelectResult[] selects, IN1qlJoin[]? joins, IN1qlExpr? where, IN1qlOrdering[]? orderings = null, int startAt = 0, int limit = -1, Action<IQuery, string>? onQueryCreated = null)
        {
            var text = _BuildQuery(selects.Any(x => x.IsDistinct), selects.Select(x => x.ToN1ql()), alias, joins, where, null, null, orderings, startAt, limit);
            return _Execute(db, text, selects.Length, onQueryCreated);
        }

        /// <summary>
        /// Grouped query: the selects, then COUNT(*) AS countAlias, grouped by groupBy, filtered by
        /// having (which may name countAlias), ordered by the group-by expressions. total is the
        /// number of groups before startAt and limit are applied.
        /// </summary>
        public static List<(object?[] values, int count)> DoGroup(this CBLDatabase db, string? alias, string countAlias, IN1qlSelectResult[] selects, IN1qlJoin[]? joins, IN1qlExpr? where, IN1qlExpr[] groupBy, IN1qlExpr? having, int startAt, int limit, out int total, Action<IQuery, string>? onQueryCreated = null)
        {
            var columns = selects.Select(x => x.ToN1ql()).Append("COUNT(*) AS " + N1qlExpr.QuoteName(countAlias));
            var orderings = groupBy.Select(x => N1qlOrdering.Expression(x).Ascending()).ToArray();
            var text = _BuildQuery(selects.Any(x => x.IsDistinct), columns, alias, joins, where, groupBy, having, orderings, 0, -1);

            var rows = _Execute(db, text, selects.Length + 1, onQueryCreated);
            total = rows.Count;

            var page = rows.Skip(Math.Max(startAt, 0));
            if (limit >= 0)
            {
                page = page.Take(limit);
            }
            return page.Select(x => (x[..^1], Convert.ToInt32(x[^1] ?? 0L, CultureInfo.InvariantCulture))).ToList();
        }

        /// <summary>
        /// The number of rows: SELECT COUNT(*) FROM ... [WHERE where].
        /// </summary>
        public static int DoCountRows(this CBLDatabase db, string? alias, IN1qlJoin[]? joins, IN1qlExpr? where)
        {
            var text = _BuildQuery(false, ["COUNT(*)"], alias, joins, where, null, null, null, 0, -1);
            var rows = _Execute(db, text, 1, null);
            return rows.Count == 0 ? 0 : Convert.ToInt32(rows[0][0] ?? 0L, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The number of rows the selects give (DISTINCT respected), counted over the result rows;
        /// null selects count every row (META(alias).id).
        /// </summary>
        public static int DoCountFTSRows(this CBLDatabase db, string? alias, IN1qlSelectResult[]? selects, IN1qlJoin[]? joins, IN1qlExpr? where)
        {
            var distinct = selects?.Any(x => x.IsDistinct) ?? false;
            var columns = selects?.Select(x => x.ToN1ql()) ?? [N1qlMeta.ID.ToN1qlPropExpr(alias).ToN1ql()];
            var text = _BuildQuery(distinct, columns, alias, joins, where, null, null, null, 0, -1);
            using var query = db.CreateQuery(text);
            return query.Execute().Count();
        }

        private static string _BuildQuery(bool distinct, IEnumerable<string> columns, string? alias, IN1qlJoin[]? joins, IN1qlExpr? where
            , IEnumerable<IN1qlExpr>? groupBy, IN1qlExpr? having, IN1qlOrdering[]? orderings, int startAt, int limit)
        {
            var sb = new StringBuilder("SELECT ");
            if (distinct)
            {
                sb.Append("DISTINCT ");
            }
            sb.Append(string.Join(", ", columns));
            sb.Append(" FROM _");
            if (alias != null)
            {
                sb.Append(" AS ").Append(N1qlExpr.QuoteName(alias));
            }
            foreach (var join in joins ?? [])
            {
                sb.Append(' ').Append(join.ToN1ql());
            }
            if (where != null)
            {
                sb.Append(" WHERE ").Append(where.ToN1ql());
            }
            var groups = groupBy?.Select(x => x.ToN1ql()).ToList();
            if (groups?.Count > 0)
            {
                sb.Append(" GROUP BY ").Append(string.Join(", ", groups));
            }
            if (having != null)
            {
                sb.Append(" HAVING ").Append(having.ToN1ql());
            }
            if (orderings?.Length > 0)
            {
                sb.Append(" ORDER BY ").Append(string.Join(", ", orderings.Select(x => x.ToN1ql())));
            }
            if (limit >= 0)
            {
                sb.Append(" LIMIT ").Append(limit.ToString(CultureInfo.InvariantCulture));
            }
            if (startAt > 0)
            {
                sb.Append(" OFFSET ").Append(startAt.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        private static List<object?[]> _Execute(CBLDatabase db, string text, int columnCount, Action<IQuery, string>? onQueryCreated)
        {
            using var query = db.CreateQuery(text);
            onQueryCreated?.Invoke(query, text);

            var rows = new List<object?[]>();
            foreach (Result row in query.Execute())
            {
                var values = new object?[columnCount];
                for (var i = 0; i < columnCount; i++)
                {
                    values[i] = row.GetValue(i);
                }
                rows.Add(values);
            }
            return rows;
        }
    }
}
