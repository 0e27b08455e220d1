namespace CYLAREX.VALRINEX.Hub.Repository
{
    public static class AssetRepositoryConstants
    {
        /// <summary>
        /// Prefix of the clip metadata search keys.
        /// </summary>
        public const string SchemaKeyPrefix_Metadata = "clip:metadata:";
    }
}
