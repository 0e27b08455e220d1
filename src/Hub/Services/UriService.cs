/*
 * Maps asset ids to URIs by prefixing the scheme, and maps URIs back to ids by stripping it.
 */
namespace CYLAREX.VALRINEX.Hub.Services
{
    /// <summary>
    /// Uris of assets: "asset://" followed by the asset id.
    /// </summary>
    public class UriService : IUriService
    {
        private const string AssetScheme = "asset://";

        public string AssetIdToUri(string assetId)
        {
            return AssetScheme + assetId;
        }

        public string? UriToAssetId(string uri)
        {
            // Null, a different or differently cased prefix, or the bare prefix with no id gives
            // null, so AssetIdToUri("") does not round-trip.
            if (uri == null || !uri.StartsWith(AssetScheme, StringComparison.Ordinal) || uri.Length == AssetScheme.Length)
            {
                return null;
            }
            return uri[AssetScheme.Length..];
        }
    }
}
