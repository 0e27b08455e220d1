/*
 * Defines the asset document model and what it contains: metadata in original and alternative
 * layers, markers inside those layers, associations, clips, relations and attachments. An asset,
 * its associations and its clips all hold layers. Marker lookup walks them in that order, checking
 * original before alternative, and takes the first marker whose id matches. Deep copies go through
 * a JSON round trip in ModelClone, and blob holders, which JSON skips, are put back onto the
 * copied attachments by position.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CYLAREX.VALRINEX.Hub.Models
{
    public interface IIDHolder
    {
        string? id { get; set; }
    }

    public interface IDocument : IIDHolder
    {
        string? rev { get; set; }
        DateTime? created { get; set; }
        DateTime? modified { get; set; }
    }

    public interface IAssetDocument : IDocument
    {
        string? owner { get; set; }
        string? aliasOf { get; set; }
        List<string>? aliasIds { get; set; }
    }

    /// <summary>
    /// Blob content of an attachment.
    /// </summary>
    public interface IBlobHolder
    {
        Stream GetBlob();
    }

    public interface IAttachmentHolder : IIDHolder
    {
        List<Attachment>? attachments { get; set; }
    }

    /// <summary>
    /// One layer of metadata and markers: the original one (as ingested) or the alternative one
    /// (edited), which wins over the original.
    /// </summary>
    public class MetadataLayer
    {
        /// <summary>
        /// Either list may be null; marker lookup treats a null list the same as an empty one.
        /// </summary>
        public List<MetadataProperty>? metadata { get; set; }
        public List<Marker>? markers { get; set; }
    }

    public interface IMetadataHolder : IIDHolder
    {
        MetadataLayer Original { get; set; }
        MetadataLayer Alternative { get; set; }
    }

    public class MetadataProperty
    {
        public string? key { get; set; }
        /// <summary>
        /// A null type maps to a null SearchDataType through the nullable extension rather than
        /// throwing.
        /// </summary>
        public MetadataType? type { get; set; }
        public JsonElement? value { get; set; }
    }

    public class Attachment : IIDHolder
    {
        public string? id { get; set; }
        public AttachmentType? type { get; set; }
        public string? contentType { get; set; }
        public long? contentLength { get; set; }
        /// <summary>Base64 content given on save; it becomes the blob.</summary>
        public string? content { get; set; }
        /// <summary>The stored blob; kept in the document by the conversion, not as JSON.</summary>
        [JsonIgnore]
        public IBlobHolder? blobHolder { get; set; }
    }

    public class Relation
    {
        public string? uri { get; set; }
        public RelationType? type { get; set; }
    }

    public class Marker : IAttachmentHolder
    {
        public string? id { get; set; }
        public string? assetId { get; set; }
        public MarkerType? markerType { get; set; }
        public MarkerSubtype? markerSubtype { get; set; }
        public ColorName? color { get; set; }
        public Range? range { get; set; }
        public string? comment { get; set; }
        public DateTime? modified { get; set; }
        public List<Attachment>? attachments { get; set; }

        /// <summary>
        /// Equal in every property but id and modified.
        /// </summary>
        public bool DeepEqualsExceptId(Marker other)
        {
            // Both markers are cloned first, so clearing id and modified below leaves the
            // originals untouched. The comparison is of serialized JSON, so attachment order and
            // null versus empty lists count as differences, while blob holders, which JSON skips,
            // are not compared. Markers that differ only in id (m1 and m2) and in modified give
            // identical JSON and compare equal.
            var a = DeepClone();
            var b = other.DeepClone();
            a.id = b.id = null;
            a.modified = b.modified = null;
            return JsonSerializer.Serialize(a) == JsonSerializer.Serialize(b);
        }

        public Marker DeepClone()
        {
            // Null attachments become an empty list here, so nothing is paired and the copy is
            // plain JSON.
            return ModelClone.Clone(this, x => x.attachments ?? []);
        }
    }

    public class Association : IMetadataHolder, IAttachmentHolder
    {
        public string? id { get; set; }
        public string? assetId { get; set; }
        public AssociationType? type { get; set; }
        public AssociationState? state { get; set; }
        public string? uri { get; set; }
        public string? fileId { get; set; }
        public string? diskId { get; set; }
        public MediaType? mediaType { get; set; }
        public bool? hasVideo { get; set; }
        public bool? hasAudio { get; set; }
        public DateTime? created { get; set; }
        public DateTime? modified { get; set; }
        public MetadataLayer Original { get; set; } = new();
        public MetadataLayer Alternative { get; set; } = new();
        public List<Attachment>? attachments { get; set; }
    }

    public partial class Clip : IMetadataHolder, IAttachmentHolder
    {
        public string? id { get; set; }
        public string? assetId { get; set; }
        public string? sourceId { get; set; }
        public ClipType? clipType { get; set; }
        public DateTime? modified { get; set; }
        public MetadataLayer Original { get; set; } = new();
        public MetadataLayer Alternative { get; set; } = new();
        public List<Attachment>? attachments { get; set; }
    }

    public class Asset : IAssetDocument, IMetadataHolder, IAttachmentHolder
    {
        public string? id { get; set; }
        public string? rev { get; set; }
        public DateTime? created { get; set; }
        public DateTime? modified { get; set; }
        public string? owner { get; set; }
        public string? aliasOf { get; set; }
        public List<string>? aliasIds { get; set; }
        public AssetType? assetType { get; set; }
        public AssetCategory? category { get; set; }
        public string? projectId { get; set; }
        public GenericObject? edl { get; set; }
        /// <summary>Asset-level metadata; it wins over both layers.</summary>
        public List<MetadataProperty>? metadata { get; set; }
        public MetadataLayer Original { get; set; } = new();
        public MetadataLayer Alternative { get; set; } = new();
        public List<Relation>? relations { get; set; }
        public List<Association>? associations { get; set; }
        public List<Clip>? clips { get; set; }
        public List<Attachment>? attachments { get; set; }

        public Asset DeepClone()
        {
            // The clone's and the original's FlattenAttachment results are zipped by position, so
            // that method has to list attachments in the same order for both; otherwise a blob
            // holder lands on the wrong copy.
            return ModelClone.Clone(this, x => x.FlattenAttachment());
        }

        /// <summary>
        /// The metadata holders of this asset: the asset, its associations and its clips.
        /// </summary>
        private IEnumerable<IMetadataHolder> _Holders()
        {
            // The order matters: the asset comes first, then its associations, then its clips, and
            // null lists are skipped, so a marker id present in two holders is found in the
            // earlier one.
            yield return this;
            foreach (var x in associations ?? [])
            {
                yield return x;
            }
            foreach (var x in clips ?? [])
            {
                yield return x;
            }
        }

        /// <summary>
        /// Finds a marker in any layer of any holder of this asset.
        /// </summary>
        public bool TryExtractMarker(string markerId, out IMetadataHolder holder, out List<Marker> list, out int idx)
        {
            foreach (var h in _Holders())
            {
                // A null layer or list gives -1, so the lookup moves on to the next list.
                foreach (var l in new[] { h.Original?.markers, h.Alternative?.markers })
                {
                    var i = l?.FindIndex(x => x.id == markerId) ?? -1;
                    if (i >= 0)
                    {
                        (holder, list, idx) = (h, l!, i);
                        return true;
                    }
                }
            }
            (holder, list, idx) = (null!, null!, -1);
            // On failure holder and list are null and idx is -1, so callers have to check the
            // returned bool before using them.
            return false;
        }

        /// <summary>
        /// The marker with that id, or null; with addAssetInfo it carries this asset's id.
        /// </summary>
        public Marker ExtractMarker(string markerId, bool addAssetInfo)
        {
            if (!TryExtractMarker(markerId, out _, out var list, out var idx))
            {
                return null!;
            }
            // This is the stored marker, not a copy, so setting assetId below also changes the
            // marker inside this asset.
            var marker = list[idx];
            if (addAssetInfo)
            {
                marker.assetId = id;
            }
            return marker;
        }
    }

    /// <summary>
    /// Deep copies through JSON; blob holders, which are not JSON, are carried over by position.
    /// </summary>
    internal static class ModelClone
    {
        /// <summary>
        /// attachments is called once on the clone and once on the original, and Zip stops at the
        /// shorter sequence. For example, attachments A with blob1 and B with blob2 give the
        /// clone's first attachment blob1 and its second blob2.
        /// </summary>
        public static T Clone<T>(T model, Func<T, IEnumerable<Attachment>> attachments) where T : class
        {
            var clone = JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(model))!;
            foreach (var (to, from) in attachments(clone).Zip(attachments(model)))
            {
                to.blobHolder = from.blobHolder;
            }
            return clone;
        }
    }
}
