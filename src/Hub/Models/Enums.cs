/*
 * Declares the enumerations used by the asset models and the repository calls. Every enum except
 * the three [Flags] ones carries JsonStringEnumConverter, so JSON writes and reads those by member
 * name, spelled exactly as declared. The [Flags] enums have no such attribute and are bit sets
 * that callers combine with |.
 */
using System.Text.Json.Serialization;

namespace CYLAREX.VALRINEX.Hub.Models
{
    /// <summary>
    /// Member names are the JSON strings as written, so "Generator" and "videoClip" keep their
    /// differing case, and renaming a member changes every stored or exchanged value.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum AssetType { Generator, videoClip, videoTransition, videoEffect, audioClip, image, document, folder, project }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum AssetCategory { None, Media, Project, Effect }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum AssetStoreDocType { Asset, MetadataSchema }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum AssociationType { None, Original, Asset, Cut }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum AssociationState { Unknown, Online, Offline }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MediaType { Unknown, Video, Audio, Image, Other }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum RelationType { root, traced }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ClipType { Subclip, Sequence }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MarkerType { Comment, Chapter, Range }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MarkerSubtype { None, Info, Warning, Todo }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ColorName { Red, Orange, Yellow, Green, Blue, Purple, White }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum AttachmentType { thumbnail, proxy, document, other }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MetadataType
    {
        /// <summary>
        /// MetadataTypeExtensions.IsArray counts any member whose name ends in "Array" as an array
        /// type, and CloneForArrayElement strips that suffix and parses the rest, so each XArray
        /// member needs a scalar X beside it: DateArray yields Date and Uint64Array yields Uint64.
        /// </summary>
        String, Bool, Int, Uint, Int64, Uint64, Double, Date, Position, Range, TimeCode, Fraction, Size,
        StringArray, UintArray, IntArray, Uint64Array, Int64Array, BoolArray, DoubleArray, DateArray,
        PositionArray, RangeArray, TimeCodeArray, FractionArray, SizeArray,
    }

    /// <summary>
    /// The explicit values fix the numbers at 0 and 1; with the string converter, JSON still
    /// carries the names "Asset" and "Clip".
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum SearchSchemaType { Asset = 0, Clip = 1 }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum SubDocType { Association, Clip, Marker, Attachment, Content }

    /// <summary>
    /// Values are single bits that combine: ReturnNull | NoJson is 5, and None (0) sets no bit.
    /// </summary>
    [Flags]
    public enum GetDocFlags { None = 0, ReturnNull = 1, AlwaysSpecified = 2, NoJson = 4, RETURN_RESULTDOC = 8 }

    [Flags]
    public enum SaveDocFlags { None = 0, KeepModified = 1 }

    [Flags]
    public enum DeleteDocFlags { None = 0, Purge = 1 }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ChangeOperation { Upsert, Delete }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum SyncState { Stopped, Connecting, Syncing, Idle, Offline, Error }
}
