using CYLAREX.VALRINEX.Hub.Models.Search;
using CYLAREX.VALRINEX.Hub.N1ql;

namespace CYLAREX.VALRINEX.Hub.CBL.N1ql
{
    /// <summary>
    /// How search keys map to the documents of a view: property, joins and special handling.
    /// </summary>
    public interface IN1qlSearchInfoProvider
    {
        N1qlSearchInfo GetSearchInfo(string key);

        /// <summary>The expression for a key that is not a plain property (e.g. META().id), with its result column name; null for plain keys.</summary>
        IN1qlExpr? GetSpecialPropertyExpression(N1qlSearchInfo info, out string? resultName);

        GroupInfo? GetSpecialGroupInfo(N1qlSearchInfo info);

        /// <summary>The condition for a key that needs special handling; null for the plain conversion.</summary>
        IN1qlExpr? GetSpecialConditionExpression(N1qlSearchInfo info, Condition cond);

        IN1qlJoin AddJoin(IN1qlJoin join);

        IN1qlJoin[]? Joins { get; }

        /// <summary>Result name of COUNT(*) in grouped searches; a having condition may name it.</summary>
        string AggregateCountAlias { get; }

        IN1qlExpr GetDocTypeExpr();

        /// <summary>The sort expression for a key that needs special handling; null for the plain one.</summary>
        IN1qlExpr? GetSpecialCompareExpression(N1qlSearchInfo info, bool? overrideExactMatch) => null;
    }

    /// <summary>
    /// Where the value of one search key is found.
    /// </summary>
    public class N1qlSearchInfo
    {
        /// <summary>The search key as given (or as a provider rewrote it).</summary>
        public string schemaKey { get; set; } = string.Empty;

        /// <summary>The stored property (with the schema's keyPrefix appended when it has one).</summary>
        public string docKey { get; set; } = string.Empty;

        /// <summary>Alias of the source holding the property; null for the unnamed FROM source.</summary>
        public string? dbAlias { get; set; }

        public SearchDataSchema? schema { get; set; }

        /// <summary>Full-text index over the key, when the schema is full text.</summary>
        public string? indexName { get; set; }
    }

    /// <summary>
    /// Special group-by handling of a key; the functions take the stored key grouped on.
    /// </summary>
    public class GroupInfo
    {
        public Func<string, IN1qlExpr>? GetExistExpression { get; set; }

        public Func<string, IN1qlExpr>? GetGroupByExpression { get; set; }

        /// <summary>When set, the existence test used instead of GetExistExpression.</summary>
        public IN1qlExpr? ExistExpr { get; set; }
    }

    /// <summary>
    /// One group-by key: what is grouped on and when a row has that key.
    /// </summary>
    public class GroupByInfo
    {
        public IN1qlExpr? ExistExpr { get; set; }

        public IN1qlExpr GroupByExpr { get; set; } = null!;
    }
}
