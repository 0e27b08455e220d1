using System.Text.Json;
using System.Text.Json.Serialization;

namespace CYLAREX.VALRINEX.Hub.Models.Search
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum Operator
    {
        Equal,
        NotEqual,
        GreaterThan,
        GreaterThanOrEqualTo,
        LessThan,
        LessThanOrEqualTo,
        Like,
        In,
        /// <summary>true: the key has no value; false: it has one.</summary>
        isNull,
        /// <summary>Exists test on a key: true, it has a value; false, it has none.</summary>
        NotExist,
        AND,
        OR,
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum Direction { ASC, DESC }

    /// <summary>
    /// A node of a search query: a condition or a combination of nodes.
    /// </summary>
    public abstract class Operation
    {
        public Operator ope { get; set; }
    }

    /// <summary>
    /// AND or OR of its operations.
    /// </summary>
    public class Combination : Operation
    {
        public List<Operation> operations { get; set; } = [];
    }

    public class Condition : Operation
    {
        public string name { get; set; } = string.Empty;
        public JsonElement value { get; set; }
    }

    /// <summary>
    /// A full-text condition.
    /// </summary>
    public class ContainsCondition : Condition
    {
    }

    public class OrderBy
    {
        public string key { get; set; } = string.Empty;
        public Direction direction { get; set; }
    }

    public class ParameterSet
    {
        public Operation? query { get; set; }
        public List<OrderBy>? orderBy { get; set; }
        public List<string>? groupBy { get; set; }
        public Operation? having { get; set; }
        public int startAt { get; set; }
        public int maxResults { get; set; } = 100;
    }

    /// <summary>
    /// A key that can be searched, as the search schema lists give it.
    /// </summary>
    public class SearchDataSchema
    {
        public string key { get; set; } = string.Empty;
        public MetadataType type { get; set; }
        public bool? isFullText { get; set; }
        public bool? isTag { get; set; }
        /// <summary>Suffix of the stored key that is searched and sorted (the not-exact form).</summary>
        public string? keyPrefix { get; set; }
    }

    public class AssetSearchResult
    {
        public IList<IAssetDocument>? results { get; set; }
        public List<Asset>? assets { get; set; }
        public int startAt { get; set; }
        public int? total { get; set; }
    }

    public class ClipSearchResult
    {
        public List<Clip>? clips { get; set; }
        public int startAt { get; set; }
        public int? total { get; set; }
    }

    public class SearchGroupItem
    {
        public JsonElement[]? value { get; set; }
        public int count { get; set; }
    }

    public class SearchGroupResult
    {
        public List<SearchGroupItem> results { get; set; } = [];
        public int startAt { get; set; }
        public int total { get; set; }
    }

    public class AssetSearchGroupResult : SearchGroupResult
    {
    }

    public class ClipSearchGroupResult : SearchGroupResult
    {
    }
}
