using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Couchbase.Lite;
using CYLAREX.VALRINEX.Hub.Models;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    /// <summary>
    /// Options of the model conversion of the asset database.
    /// </summary>
    public class CBLAssetConvertOptions
    {
        public CBLAssetConvertOptions(string databasePath)
        {
            DatabasePath = databasePath;
        }

        /// <summary>Folder of the database whose blobs the attachments refer to.</summary>
        public string DatabasePath { get; }
    }

    public class CBLConvertContext
    {
        public CBLAssetConvertOptions Options { get; set; } = null!;
    }

    /// <summary>
    /// The JSON of a stored document, converted to a model on demand.
    /// </summary>
    public class CBLConvertJsonInformation
    {
        private readonly Document doc;

        public CBLConvertJsonInformation(Document doc)
        {
            this.doc = doc;
        }

        public T JsonToModel<T>(CBLConvertContext ctx)
        {
            return doc.JsonToModel<T>(ctx);
        }
    }

    /// <summary>
    /// Reading Couchbase Lite documents and dictionaries, and converting models to and from
    /// documents. A document body is the model's JSON (System.Text.Json, default options) plus
    /// "docType"; an attachment's blob sits in the attachment's object under "blob".
    /// </summary>
    public static class CBLDocumentExtensions
    {
        private const string DocTypeKey = "docType";
        private const string BlobKey = "blob";

        /// <summary>
        /// The enum named by the string value of key; null when missing or not a name.
        /// </summary>
        public static T? GetNullableEnum<T>(this IDictionaryObject dict, string key) where T : struct, Enum
        {
            return dict.GetString(key) is string s && Enum.TryParse<T>(s, out var v) ? v : null;
        }

        /// <summary>
        /// The date of the string value of key, as UTC (a value without zone counts as UTC);
        /// null when missing or not a date.
        /// </summary>
        public static DateTime? GetNullableDateTime(this IDictionaryObject dict, string key)
        {
            if (dict.GetString(key) is not string s
                || !DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d))
            {
                return null;
            }
            return d.Kind switch
            {
                DateTimeKind.Local => d.ToUniversalTime(),
                DateTimeKind.Unspecified => DateTime.SpecifyKind(d, DateTimeKind.Utc),
                _ => d,
            };
        }

        /// <summary>
        /// The number value of key as int; null when missing or not a number.
        /// </summary>
        public static int? GetNullableInt(this IDictionaryObject dict, string key)
        {
            return dict.GetValue(key) switch
            {
                long l => (int)l,
                double d => (int)d,
                _ => null,
            };
        }

        /// <summary>
        /// The model of a document; attachments with a blob get an ExistingBlobHolder in the
        /// database of ctx; rev is the document's revision.
        /// </summary>
        public static T JsonToModel<T>(this Document doc, CBLConvertContext ctx)
        {
            return _ToModel<T>(doc, ctx?.Options?.DatabasePath);
        }

        /// <summary>
        /// The model of a document (no blob holders); rev is the document's revision.
        /// </summary>
        public static T CBLDocToModel<T>(this Document doc)
        {
            return _ToModel<T>(doc, null);
        }

        public static MutableDocument ToCBLDocument(this Asset asset)
        {
            return new MutableDocument(asset.id, _ToBody(asset, AssetStoreDocType.Asset));
        }

        /// <summary>
        /// The schema document's body, written into target when given.
        /// </summary>
        public static MutableDocument ToCBLDocument(this MetadataSchemaDocument schemaDoc, MutableDocument? target = null)
        {
            var body = _ToBody(schemaDoc, AssetStoreDocType.MetadataSchema);
            if (target == null)
            {
                return new MutableDocument(schemaDoc.id, body);
            }
            return target.SetData(body);
        }

        public static AssetStoreDocType? GetAssetStoreDocType(this Type type)
        {
            if (type == typeof(Asset))
            {
                return AssetStoreDocType.Asset;
            }
            if (type == typeof(MetadataSchemaDocument))
            {
                return AssetStoreDocType.MetadataSchema;
            }
            return null;
        }

        private static T _ToModel<T>(Document doc, string? databasePath)
        {
            using var json = JsonDocument.Parse(doc.ToJSON());
            var model = json.RootElement.Deserialize<T>()!;
            if (databasePath != null)
            {
                _SetBlobHolders(model, json.RootElement, databasePath);
            }
            if (model is IDocument d)
            {
                d.rev = doc.RevisionID;
            }
            return model;
        }

        private static Dictionary<string, object?> _ToBody(object model, AssetStoreDocType docType)
        {
            using var json = JsonSerializer.SerializeToDocument(model, model.GetType());
            var body = (Dictionary<string, object?>)_ToRaw(model, json.RootElement)!;
            body[DocTypeKey] = docType.ToString();
            return body;
        }

        /// <summary>
        /// JSON to the values a document takes, walking the model alongside: an attachment with a
        /// blob holder gets its blob and loses "content".
        /// </summary>
        private static object? _ToRaw(object? model, JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var dict = new Dictionary<string, object?>();
                    var props = _JsonProperties(model);
                    foreach (var p in e.EnumerateObject())
                    {
                        var child = props != null && props.TryGetValue(p.Name, out var pi) ? pi.GetValue(model) : null;
                        dict[p.Name] = _ToRaw(child, p.Value);
                    }
                    if (model is Attachment att && att.blobHolder != null)
                    {
                        using var stream = att.blobHolder.GetBlob();
                        var contentType = (att.blobHolder as CreatingBlobHolder)?.ContentType ?? att.contentType ?? "application/octet-stream";
                        dict[BlobKey] = new Blob(contentType, stream);
                        dict.Remove("content");
                    }
                    return dict;
                case JsonValueKind.Array:
                    var list = new List<object?>();
                    var items = model as IList;
                    var i = 0;
                    foreach (var x in e.EnumerateArray())
                    {
                        list.Add(_ToRaw(items != null && i < items.Count ? items[i] : null, x));
                        i++;
                    }
                    return list;
                case JsonValueKind.String:
                    return e.GetString();
                case JsonValueKind.Number:
                    return e.TryGetInt64(out var l) ? l : e.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Walks the model alongside its stored JSON; an attachment whose object has a blob gets an
        /// ExistingBlobHolder of the blob's digest.
        /// </summary>
        private static void _SetBlobHolders(object? model, JsonElement e, string databasePath)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    if (model is Attachment att)
                    {
                        if (e.TryGetProperty(BlobKey, out var blob) && blob.ValueKind == JsonValueKind.Object
                            && blob.TryGetProperty("digest", out var digest) && digest.ValueKind == JsonValueKind.String)
                        {
                            att.blobHolder = ExistingBlobHolder.FromKey(databasePath, digest.GetString()!);
                        }
                        return;
                    }
                    var props = _JsonProperties(model);
                    if (props == null)
                    {
                        return;
                    }
                    foreach (var p in e.EnumerateObject())
                    {
                        if (props.TryGetValue(p.Name, out var pi))
                        {
                            _SetBlobHolders(pi.GetValue(model), p.Value, databasePath);
                        }
                    }
                    return;
                case JsonValueKind.Array:
                    if (model is IList items)
                    {
                        var i = 0;
                        foreach (var x in e.EnumerateArray())
                        {
                            if (i >= items.Count)
                            {
                                break;
                            }
                            _SetBlobHolders(items[i++], x, databasePath);
                        }
                    }
                    return;
            }
        }

        private static readonly ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>?> propertyCache = new();

        /// <summary>
        /// The JSON-named reference-type properties of a project model type (those that can hold
        /// attachments); null for other types.
        /// </summary>
        private static Dictionary<string, PropertyInfo>? _JsonProperties(object? model)
        {
            if (model == null || model is IDictionary)
            {
                return null;
            }
            return propertyCache.GetOrAdd(model.GetType(), type =>
            {
                if (type.Namespace?.StartsWith("CYLAREX", StringComparison.Ordinal) != true)
                {
                    return null;
                }
                return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.GetIndexParameters().Length == 0 && !p.PropertyType.IsValueType && p.PropertyType != typeof(string)
                        && !p.IsDefined(typeof(JsonIgnoreAttribute)))
                    .ToDictionary(p => p.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ?? p.Name);
            });
        }
    }
}
