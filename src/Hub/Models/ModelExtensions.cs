using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using CYLAREX.VALRINEX.Hub.CBL;

namespace CYLAREX.VALRINEX.Hub.Models
{
    /// <summary>
    /// Helpers on the models and their JSON values.
    /// </summary>
    public static class ModelExtensions
    {
        private static readonly JsonSerializerOptions jsonOptions = new()
        {
            Converters = { new JsonStringEnumConverter() },
        };

        #region JSON

        /// <summary>
        /// The JSON value of an object; an enum becomes the string of its name, null the JSON null.
        /// </summary>
        public static JsonElement ObjectToJsonElement(this object? v)
        {
            return JsonSerializer.SerializeToElement(v, v?.GetType() ?? typeof(object), jsonOptions);
        }

        public static T JsonElementTo<T>(this JsonElement e)
        {
            return e.Deserialize<T>(jsonOptions)!;
        }

        /// <summary>
        /// The value as T; default for a null or undefined element.
        /// </summary>
        public static T JsonElementTo<T>(this JsonElement? e)
        {
            if (e == null || e.Value.ValueKind == JsonValueKind.Undefined)
            {
                return default!;
            }
            return e.Value.JsonElementTo<T>();
        }

        public static bool IsNullOrMissing(this JsonElement? e)
        {
            return e == null || e.Value.ValueKind == JsonValueKind.Undefined || e.Value.ValueKind == JsonValueKind.Null;
        }

        /// <summary>
        /// A date string as a UTC DateTimeOffset; a date without offset is taken as local time
        /// (as the single Date values are indexed).
        /// </summary>
        public static DateTimeOffset ToDateTimeOffsetAsUTC(this JsonElement e)
        {
            var dt = DateTime.Parse(e.GetString()!, CultureInfo.InvariantCulture);
            return new DateTimeOffset(dt.ToUniversalTime());
        }

        public static string ToBase64(this Stream stream)
        {
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length);
        }

        #endregion

        #region metadata and markers

        /// <summary>
        /// The asset's metadata, then the alternative layer's, then the original layer's; the first
        /// occurrence of a key wins.
        /// </summary>
        public static IEnumerable<MetadataProperty> MergeAssetProperties(this Asset asset)
        {
            return (asset.metadata ?? []).Concat(_LayerProperties(asset)).DistinctBy(x => x.key);
        }

        /// <summary>
        /// The alternative layer's metadata, then the original layer's; the first occurrence of a
        /// key wins.
        /// </summary>
        public static IEnumerable<MetadataProperty> FlattenProperties(this Clip clip)
        {
            return _LayerProperties(clip).DistinctBy(x => x.key);
        }

        /// <inheritdoc cref="FlattenProperties(Clip)"/>
        public static IEnumerable<MetadataProperty> FlattenProperties(this Association assoc)
        {
            return _LayerProperties(assoc).DistinctBy(x => x.key);
        }

        private static IEnumerable<MetadataProperty> _LayerProperties(IMetadataHolder holder)
        {
            return (holder.Alternative?.metadata ?? []).Concat(holder.Original?.metadata ?? []);
        }

        /// <summary>
        /// The original layer's markers (original = true), then the alternative layer's (false).
        /// </summary>
        public static IEnumerable<(Marker marker, bool original)> MergeMarkers(this IMetadataHolder holder)
        {
            return (holder.Original?.markers ?? []).Select(x => (x, true))
                .Concat((holder.Alternative?.markers ?? []).Select(x => (x, false)));
        }

        #endregion

        #region attachments

        /// <summary>
        /// The attachment holders of an asset: the asset, its associations, its clips, then the
        /// markers of each of them.
        /// </summary>
        private static IEnumerable<IAttachmentHolder> _AttachmentHolders(Asset asset)
        {
            IMetadataHolder[] holders = [asset, .. asset.associations ?? [], .. asset.clips ?? []];
            return holders.Cast<IAttachmentHolder>().Concat(holders.SelectMany(x => x.MergeMarkers()).Select(x => x.marker));
        }

        /// <summary>
        /// Every attachment of the asset, its associations, its clips and the markers of each.
        /// </summary>
        public static IEnumerable<Attachment> FlattenAttachment(this Asset asset)
        {
            return _AttachmentHolders(asset).SelectMany(x => x.attachments ?? []);
        }

        /// <summary>
        /// The attachments of the clip and of its markers.
        /// </summary>
        public static IEnumerable<Attachment> FlattenAttachment(this Clip clip)
        {
            return _OwnAndMarkerAttachments(clip);
        }

        /// <summary>
        /// The attachments of the holder and of its markers.
        /// </summary>
        private static IEnumerable<Attachment> _OwnAndMarkerAttachments<T>(T holder) where T : IMetadataHolder, IAttachmentHolder
        {
            return (holder.attachments ?? []).Concat(holder.MergeMarkers().SelectMany(x => x.marker.attachments ?? []));
        }

        /// <summary>
        /// FlattenAttachment, empty for a null asset.
        /// </summary>
        public static IEnumerable<Attachment> SafeFlattenAttachment(this Asset? asset)
        {
            return asset?.FlattenAttachment() ?? [];
        }

        /// <summary>
        /// The holders (asset, associations, clips, markers) with at least one attachment; empty
        /// for a null asset.
        /// </summary>
        public static IEnumerable<IAttachmentHolder> FlattenNotEmptyAttachmentHolder(this Asset? asset)
        {
            return asset == null ? [] : _AttachmentHolders(asset).Where(x => x.attachments is { Count: > 0 });
        }

        /// <summary>
        /// The attachments a model carries, for comparing their blobs (not part of the JSON).
        /// </summary>
        private static IEnumerable<Attachment> _Attachments(object model)
        {
            return model switch
            {
                Attachment x => [x],
                Asset x => x.FlattenAttachment(),
                Clip x => x.FlattenAttachment(),
                Association x => _OwnAndMarkerAttachments(x),
                Marker x => x.attachments ?? [],
                _ => [],
            };
        }

        #endregion

        #region comparison

        /// <summary>
        /// True when both are null, or both have the same type and JSON and their attachments hold
        /// the same blobs (same BlobKey, or the same holder).
        /// </summary>
        public static bool SafeDeepEquals(this object? a, object? b)
        {
            if (a == null || b == null)
            {
                return a == null && b == null;
            }
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (a.GetType() != b.GetType() || JsonSerializer.Serialize(a, a.GetType()) != JsonSerializer.Serialize(b, b.GetType()))
            {
                return false;
            }
            var blobsA = _Attachments(a).Select(x => x.blobHolder).ToList();
            var blobsB = _Attachments(b).Select(x => x.blobHolder).ToList();
            return blobsA.Count == blobsB.Count && blobsA.Zip(blobsB).All(x => _SameBlob(x.First, x.Second));
        }

        private static bool _SameBlob(IBlobHolder? a, IBlobHolder? b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            return a is ICBLBlobHolder ca && b is ICBLBlobHolder cb && ca.BlobKey != null && ca.BlobKey == cb.BlobKey;
        }

        #endregion

        #region zips

        /// <summary>
        /// The items of b by id; the first item wins for a repeated id.
        /// </summary>
        private static Dictionary<string, (T item, int index)> _ById<T>(IEnumerable<T>? b) where T : IIDHolder
        {
            var dict = new Dictionary<string, (T, int)>();
            var i = 0;
            foreach (var x in b ?? [])
            {
                if (x?.id != null)
                {
                    dict.TryAdd(x.id, (x, i));
                }
                i++;
            }
            return dict;
        }

        /// <summary>
        /// Full outer join by id: each item of a with the item of b of the same id (or default),
        /// then the items of b whose id is not in a, as (default, item).
        /// </summary>
        public static IEnumerable<(T? a, T? b)> IdZip<T>(this IEnumerable<T>? a, IEnumerable<T>? b) where T : IIDHolder
        {
            return a.StringZip(b, x => x?.id);
        }

        /// <summary>
        /// Inner join by id: the items of a that have an item of the same id in b.
        /// </summary>
        public static IEnumerable<(T a, T b)> IdZipNotNull<T>(this IEnumerable<T>? a, IEnumerable<T>? b) where T : IIDHolder
        {
            return a.IndexedIdZipRestrict1(b).Where(x => x.indexFormer >= 0).Select(x => (x.item, x.former!));
        }

        /// <summary>
        /// Every item of a with the item of b of the same id, or default; empty for a null a.
        /// </summary>
        public static IEnumerable<(T, T?)> IdZipRestrict1<T>(this IEnumerable<T>? a, IEnumerable<T>? b) where T : IIDHolder
        {
            return a.IndexedIdZipRestrict1(b).Select(x => (x.item, x.former));
        }

        /// <summary>
        /// Every item of a with its index, and the item of b of the same id with its index (default
        /// and -1 when b has none).
        /// </summary>
        public static IEnumerable<(T item, T? former, int index, int indexFormer)> IndexedIdZipRestrict1<T>(this IEnumerable<T>? a, IEnumerable<T>? b) where T : IIDHolder
        {
            var right = _ById(b);
            var i = 0;
            foreach (var x in a ?? [])
            {
                if (x?.id != null && right.TryGetValue(x.id, out var r))
                {
                    yield return (x, r.item, i, r.index);
                }
                else
                {
                    yield return (x, default, i, -1);
                }
                i++;
            }
        }

        /// <summary>
        /// Every item of a with the item of b of the same key, or default; empty for a null a.
        /// </summary>
        public static IEnumerable<(T, T?)> StringZipRestrict1<T>(this IEnumerable<T>? a, IEnumerable<T>? b, Func<T, string> key)
        {
            var right = _ByKey(b, key);
            foreach (var x in a ?? [])
            {
                yield return (x, right.TryGetValue(key(x), out var r) ? r : default);
            }
        }

        /// <summary>
        /// Full outer join by key: each item of a with the item of b of the same key (or default),
        /// then the items of b whose key is not in a, as (default, item).
        /// </summary>
        public static IEnumerable<(T, T)> StringZip<T>(this IEnumerable<T>? a, IEnumerable<T>? b, Func<T, string?> key)
        {
            var left = (a ?? []).ToList();
            var right = _ByKey(b, key);
            var leftKeys = left.Select(key).OfType<string>().ToHashSet();
            foreach (var x in left)
            {
                var k = key(x);
                yield return (x, k != null && right.TryGetValue(k, out var r) ? r : default!);
            }
            foreach (var x in b ?? [])
            {
                var k = key(x);
                if (k == null || !leftKeys.Contains(k))
                {
                    yield return (default!, x);
                }
            }
        }

        /// <summary>
        /// The items of b by key; the first item wins for a repeated key, null keys are left out.
        /// </summary>
        private static Dictionary<string, T> _ByKey<T>(IEnumerable<T>? b, Func<T, string?> key)
        {
            var dict = new Dictionary<string, T>();
            foreach (var x in b ?? [])
            {
                var k = key(x);
                if (k != null)
                {
                    dict.TryAdd(k, x);
                }
            }
            return dict;
        }

        #endregion

        #region sub-documents

        /// <summary>
        /// The association with assetId set to the asset's id; null for a null association.
        /// </summary>
        public static Association AddAssetInfo(this Association? a, Asset asset)
        {
            if (a != null)
            {
                a.assetId = asset.id;
            }
            return a!;
        }

        /// <summary>
        /// The clip with assetId set to the asset's id; null for a null clip.
        /// </summary>
        public static Clip AddAssetInfo(this Clip? c, Asset asset)
        {
            if (c != null)
            {
                c.assetId = asset.id;
            }
            return c!;
        }

        #endregion
    }
}
