/*
 * Declares the services around metadata. A helper holds built-in and custom metadata schemas and
 * builds search schema lists from them through the delegates passed to Initialize. A validator is
 * fed with the schema list, and there are URI, hash and clock services alongside them.
 */
using System.Text.Json;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Models.Search;

namespace CYLAREX.VALRINEX.Hub
{
    /// <summary>
    /// Builds one search schema list from the metadata schemas.
    /// </summary>
    public delegate List<SearchDataSchema> GetSearchDataSchemaListDelegate(IList<MetadataSchema> schemas);

    /// <summary>
    /// Built-in and custom metadata schemas, and the search schema lists built from them.
    /// </summary>
    public interface IMetadataSchemaHelper
    {
        List<MetadataSchema> Initialize(List<MetadataSchema>? schemas, MetadataSchemaDocument custom, GetSearchDataSchemaListDelegate[] searchSchemaBuilders);

        List<SearchDataSchema> GetSearchSchemas(int type);

        SearchDataSchema? FindSearchSchema(int type, string key);

        MetadataSchemaList GetMetadataSchemaList(bool? isCustom);

        List<MetadataSchema> UpdateCustomSchema(MetadataSchemaDocument custom);

        /// <summary>
        /// onSave receives the custom schema document and a schema list; the helper takes no store
        /// of its own to write to.
        /// </summary>
        MetadataSchemaList PatchCustomMetadataSchemas(MetadataSchemaArrayPatchRequest patchReq, bool? isCustom, Action<MetadataSchemaDocument, List<MetadataSchema>> onSave);
    }

    public interface IAssetSearchDataSchemaHelper
    {
        List<SearchDataSchema> InitAssetSearchDataSchemaList(IList<MetadataSchema> schemas);

        List<SearchDataSchema> InitClipSearchDataSchemaList(IList<MetadataSchema> schemas);
    }

    public interface IMetadataValidator
    {
        void SetSchema(List<MetadataSchema> schemas);

        MetadataSchema? GetSchema(string key);

        /// <summary>
        /// former is nullable, so a document can be validated with no earlier version to compare
        /// against.
        /// </summary>
        void ValidateAssetDocument<T>(T model, T? former) where T : class, IAssetDocument;
    }

    public interface IUriService
    {
        string? UriToAssetId(string uri);

        string AssetIdToUri(string assetId);
    }

    public class GetHashOptions
    {
        public bool IgnorePropertyOrder { get; set; }
    }

    public interface IHashService
    {
        /// <summary>
        /// values is a params array of nullable objects, so any number of values, null among them,
        /// can be hashed together; GetHash2 instead hashes one JsonElement, with
        /// IgnorePropertyOrder as its option.
        /// </summary>
        string GetHash(params object?[] values);

        string GetHash2(GetHashOptions options, JsonElement value);
    }

    public interface IDateTimeService
    {
        DateTime UtcNow { get; }
    }
}
