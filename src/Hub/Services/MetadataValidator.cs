/*
 * Checks the JSON metadata values of an asset against a per-key schema map. SetSchema builds a new
 * map and swaps it into a volatile field in one assignment, so ValidateAssetDocument, which looks
 * up each value through GetSchema, sees the old map or the new one but never a half-built one.
 * Validation walks the values gathered by _Properties and throws EHubException at the first value
 * whose JSON kind or shape does not match its schema type; _Fits splits array types into
 * per-element checks, and _FitsOne checks single values.
 */
using System.Text.Json;
using CYLAREX.VALRINEX.Hub.Models;

namespace CYLAREX.VALRINEX.Hub.Services
{
    /// <summary>
    /// Knows the schema of each metadata key and checks that the metadata values of an asset fit
    /// them. Keys without a schema are not checked.
    /// </summary>
    public class MetadataValidator : IMetadataValidator
    {
        /// <summary>
        /// Only ever replaced as a whole and never changed in place, so readers need no lock.
        /// </summary>
        private volatile Dictionary<string, MetadataSchema> schemas = new();

        public void SetSchema(List<MetadataSchema> schemas)
        {
            var map = new Dictionary<string, MetadataSchema>();
            // Schemas with a null key are skipped; for a repeated key the later schema overwrites
            // the earlier one.
            foreach (var s in schemas.Where(x => x.key != null))
            {
                map[s.key!] = s;
            }
            this.schemas = map;
        }

        public MetadataSchema? GetSchema(string key)
        {
            return key != null && schemas.TryGetValue(key, out var schema) ? schema : null;
        }

        public void ValidateAssetDocument<T>(T model, T? former) where T : class, IAssetDocument
        {
            // Any document that is not an Asset passes without checks.
            if (model is not Asset asset)
            {
                return;
            }
            foreach (var md in _Properties(asset))
            {
                if (md?.key == null)
                {
                    continue;
                }
                var schema = GetSchema(md.key);
                // Keys without a schema, and values that are absent or JSON null, pass whatever
                // the schema type.
                if (schema == null || md.value == null || md.value.Value.ValueKind == JsonValueKind.Null)
                {
                    continue;
                }
                // The first mismatch stops validation, so values after it are not checked.
                if (!_Fits(schema, md.value.Value))
                {
                    throw new EHubException(EHubError.InvalidRequestData, $"The value of metadata '{md.key}' does not fit its schema type {schema.type}.");
                }
            }
        }

        /// <summary>
        /// The metadata of the asset, of both layers of the asset, and of its associations and clips.
        /// </summary>
        private static IEnumerable<MetadataProperty> _Properties(Asset asset)
        {
            var holders = new List<IMetadataHolder> { asset };
            // Null association or clip lists count as empty, and null holders or layers add
            // nothing through the null-conditional reads below.
            holders.AddRange(asset.associations ?? []);
            holders.AddRange(asset.clips ?? []);
            return (asset.metadata ?? [])
                .Concat(holders.SelectMany(h => (h?.Original?.metadata ?? []).Concat(h?.Alternative?.metadata ?? [])));
        }

        private static bool _Fits(MetadataSchema schema, JsonElement value)
        {
            if (schema.type.IsArray())
            {
                var element = schema.CloneForArrayElement();
                // An empty array fits any array type because All is true when there are no
                // elements; [1, "x"] against an Int array fails at "x".
                return value.ValueKind == JsonValueKind.Array && value.EnumerateArray().All(x => _FitsOne(element, x));
            }
            return _FitsOne(schema, value);
        }

        private static bool _FitsOne(MetadataSchema schema, JsonElement value)
        {
            switch (schema.type)
            {
                case MetadataType.String:
                    // With choices set, the string must be one of them: choices "a" and "b" reject
                    // "c".
                    return value.ValueKind == JsonValueKind.String && (schema.choices == null || schema.choices.Contains(value.GetString()!));
                case MetadataType.Bool:
                    return value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False;
                case MetadataType.Int:
                    // TryGetInt32 fails for 2.5 or 3000000000, so neither is an Int; 3000000000
                    // still fits Uint and Int64, while -1 fails Uint and Uint64.
                    return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out _);
                case MetadataType.Uint:
                    return value.ValueKind == JsonValueKind.Number && value.TryGetUInt32(out _);
                case MetadataType.Int64:
                    return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out _);
                case MetadataType.Uint64:
                    return value.ValueKind == JsonValueKind.Number && value.TryGetUInt64(out _);
                case MetadataType.Double:
                    return value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out _);
                case MetadataType.Date:
                    // Only a string in the ISO 8601 form that System.Text.Json reads fits; a
                    // numeric timestamp does not.
                    return value.ValueKind == JsonValueKind.String && value.TryGetDateTimeOffset(out _);
                case MetadataType.Size:
                    return _HasLongs(value, "width", "height");
                case MetadataType.Fraction:
                    return _HasLongs(value, "numerator", "denominator");
                case MetadataType.Position:
                    return _IsPosition(value);
                case MetadataType.Range:
                    // Both points must be positions; their order is not compared.
                    return value.ValueKind == JsonValueKind.Object
                        && value.TryGetProperty("inPoint", out var inPoint) && _IsPosition(inPoint)
                        && value.TryGetProperty("outPoint", out var outPoint) && _IsPosition(outPoint);
                case MetadataType.TimeCode:
                    // Only the presence of a string "value" is checked, not its format.
                    return value.ValueKind == JsonValueKind.Object
                        && value.TryGetProperty("value", out var tc) && tc.ValueKind == JsonValueKind.String;
                default:
                    // Types not listed here never fit, so any non-null value under such a schema
                    // is rejected.
                    return false;
            }
        }

        private static bool _IsPosition(JsonElement value)
        {
            if (!_HasLongs(value, "pos"))
            {
                return false;
            }
            // A missing or null rate is allowed, otherwise it must be a fraction: {"pos": 10}
            // fits, {"pos": 10, "rate": 25} fails because 25 is not an object.
            return !value.TryGetProperty("rate", out var rate) || rate.ValueKind == JsonValueKind.Null || _HasLongs(rate, "numerator", "denominator");
        }

        /// <summary>
        /// An object whose given properties are all integers.
        /// </summary>
        private static bool _HasLongs(JsonElement value, params string[] names)
        {
            // Extra properties are ignored; numbers with a fraction part or outside the long range
            // fail TryGetInt64.
            return value.ValueKind == JsonValueKind.Object
                && names.All(n => value.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out _));
        }
    }
}
