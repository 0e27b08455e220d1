namespace CYLAREX.VALRINEX.Hub.Models
{
    /// <summary>
    /// Search keys that the repository itself writes into the metadata view.
    /// </summary>
    public static class SearchDataSchemaKey
    {
        public const string AssetId = "asset:id";
        public const string AssetType = "asset:type";
        public const string AssetCategory = "asset:category";
        public const string AssetOwner = "asset:owner";
        public const string AssetEdl = "asset:edl";
        public const string ProjectId = "asset:projectId";
        public const string AliasOf = "asset:aliasOf";
        public const string AssocUri = "association:Original:uri";
        public const string ClipId = "clip:id";
        public const string ClipSourceId = "clip:sourceId";
        public const string ClipProjectId = "clip:projectId";
        /// <summary>Relation target; as a search key it is followed by ":&lt;asset id&gt;".</summary>
        public const string RelationTo = "relation:to";
        public const string RelationToRoot = "relation:toRoot";
        public const string RelationType = "relation:type";
    }
}
