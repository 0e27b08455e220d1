/*
 * Hashes values by serializing them to UTF-8 JSON and taking SHA-256 in lower-case hex. GetHash
 * serializes its whole argument array; GetHash2 rewrites a JsonElement, optionally with every
 * object's properties in ordinal name order, so two values that differ only in property order hash
 * the same.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CYLAREX.VALRINEX.Hub.Services
{
    /// <summary>
    /// SHA-256 hashes (lower-case hex) of JSON values.
    /// </summary>
    public class HashService : IHashService
    {
        public string GetHash(params object?[] values)
        {
            // The params array is serialized as one JSON array, so GetHash(a, b) hashes [a,b] and
            // swapping the arguments changes the hash.
            return _Hash(JsonSerializer.SerializeToUtf8Bytes(values));
        }

        public string GetHash2(GetHashOptions options, JsonElement value)
        {
            using var stream = new MemoryStream();
            // The writer is disposed, and so flushed, in its own block before stream.ToArray, so
            // the hash covers every written byte.
            using (var writer = new Utf8JsonWriter(stream))
            {
                if (options.IgnorePropertyOrder)
                {
                    _WriteSorted(writer, value);
                }
                else
                {
                    value.WriteTo(writer);
                }
            }
            return _Hash(stream.ToArray());
        }

        /// <summary>
        /// Writes the value with the properties of every object sorted by name (ordinal).
        /// </summary>
        private static void _WriteSorted(Utf8JsonWriter writer, JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Object:
                    writer.WriteStartObject();
                    // Ordinal comparison does not depend on culture, so an object gives the same
                    // bytes everywhere; array elements keep their order.
                    foreach (var p in value.EnumerateObject().OrderBy(x => x.Name, StringComparer.Ordinal))
                    {
                        writer.WritePropertyName(p.Name);
                        _WriteSorted(writer, p.Value);
                    }
                    writer.WriteEndObject();
                    break;
                case JsonValueKind.Array:
                    writer.WriteStartArray();
                    foreach (var el in value.EnumerateArray())
                    {
                        _WriteSorted(writer, el);
                    }
                    writer.WriteEndArray();
                    break;
                default:
                    // Strings, numbers, booleans and null are written as they are.
                    value.WriteTo(writer);
                    break;
            }
        }

        private static string _Hash(byte[] data)
        {
            return Convert.ToHexStringLower(SHA256.HashData(data));
        }
    }
}
