using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.CBL.Search;
using CYLAREX.VALRINEX.Hub.Models.Search;

namespace CYLAREX.VALRINEX.Hub.Search
{
    /// <summary>
    /// Builds the asset and clip search schema lists: one entry per metadata schema.
    /// </summary>
    public class SearchDataSchemaHelper : ISearchDataSchemaHelper, IAssetSearchDataSchemaHelper
    {
        private const string AssetMetadataPrefix = "asset:metadata:";
        private const string ClipMetadataPrefix = "clip:metadata:";

        public List<SearchDataSchema> InitAssetSearchDataSchemaList(IList<MetadataSchema> schemas)
        {
            return _Build(AssetMetadataPrefix, schemas);
        }

        public List<SearchDataSchema> InitClipSearchDataSchemaList(IList<MetadataSchema> schemas)
        {
            return _Build(ClipMetadataPrefix, schemas);
        }

        private static List<SearchDataSchema> _Build(string prefix, IList<MetadataSchema> schemas)
        {
            return schemas.Where(x => !string.IsNullOrEmpty(x.key)).Select(x => new SearchDataSchema
            {
                key = prefix + x.key,
                type = x.type,
                isFullText = x.isFullTextIndexed,
                isTag = x.isTagIndexed,
                keyPrefix = _IsStoredNotExact(x) ? CBLSearchExtensions.NotExactSuffix : null,
            }).ToList();
        }

        /// <summary>
        /// Whether the indexer stores the value with StoreAndIndex, i.e. with a not-exact companion
        /// key: strings without choices that are not exact-match only, and string arrays.
        /// </summary>
        private static bool _IsStoredNotExact(MetadataSchema schema)
        {
            return schema.type switch
            {
                MetadataType.String => schema.choices == null && schema.isOnlyExactMatch != true,
                MetadataType.StringArray => true,
                _ => false,
            };
        }
    }
}
