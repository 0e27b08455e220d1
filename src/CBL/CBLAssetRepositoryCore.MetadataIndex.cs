/*
 * Builds the secondary view documents that a CBLMapView stores for assets, and manages the
 * metadata schema document. _MapMetadata, _MapAssociations and _MapMarkers each take an asset and
 * its former version and write entries through a view operator under a named view; clips and
 * relations get their own entries via _IndexClip and _IndexRelation. Metadata properties are
 * flattened, checked against the validator's schema, and written under "prefix:metadata:key" keys.
 * Frame size and aspect values gathered during that pass let a missing aspect ratio be derived
 * afterwards. Schema patches are revision-checked before being saved through the batch context.
 */
using Couchbase.Lite;
using Couchbase.Lite.Query;
using CYLAREX.VALRINEX.Hub;
using CYLAREX.VALRINEX.Hub.CBL.Query;
using CYLAREX.VALRINEX.Hub.CBL.Search;
using CYLAREX.VALRINEX.Hub.DependencyInjection;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Models.Classification;
using CYLAREX.VALRINEX.Hub.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    /// <summary>
    /// Define query helper methods for the asset storage.
    /// </summary>
    public partial class CBLAssetRepositoryCore : IDisposable
    {
        #region Lowlevel Index(Metadata)
        /// <summary>
        /// Writes one view entry keyed by the clip id: its type tag, the clip metadata under the
        /// "clip" prefix and an attachment summary, then saves it to the "clip" view; the using
        /// block disposes the document after Save.
        /// </summary>
        private void _IndexClip(
            CBLMapView.IOperator viewOpe, Clip clip,
            int clipIndex, string clipProjectId)
        {
            using (var doc = new MutableDocument(clip.id))
            {
                doc.SetString(ViewDocTypeKey, ViewDocType.Clip.ToString());

                _IndexClipMetadata(viewOpe, doc, clip, index: clipIndex, clipProjectId);

                _IndexAttachment(doc, "clip", clip.attachments);

                viewOpe.Save(doc, "clip");
            }
        }
        /// <summary>
        /// Removes whatever view entry already exists under the clip's id from the preprocessing
        /// operator.
        /// </summary>
        private void _PreprocClip(
            CBLMapView.IPreprocOperator viewOpe, Clip clip)
        {
            viewOpe.Delete(clip.id);
        }
        /// <summary>
        /// Example: fromId "A" and toId "B" give "RA:B". With a null toId a fresh GUID in "N"
        /// format (32 hex digits) is used, so each such call yields a distinct, non-reproducible
        /// key.
        /// </summary>
        private static string _RelationKey(string fromId, string toId)
        {
            return $"R{fromId}:{toId ?? Guid.NewGuid().ToString("N")}";
        }
        /// <summary>
        /// The uri and target id are written only when non-null; _RelationTargetExpr later matches
        /// on either the RelationTo key or "uri".
        /// </summary>
        private void _IndexRelation(
            CBLMapView.IOperator viewOpe, string fromId,
            string toId, string uri, RelationType? relationType)
        {
            using (var doc = new MutableDocument(_RelationKey(fromId, toId)))
            {
                doc.SetString(ViewDocTypeKey, ViewDocType.Relation.ToString());

                if (uri != null)
                    doc.SetString("uri", uri);
                if (toId != null)
                    doc.SetString(SearchDataSchemaKey.RelationTo, toId);
                doc.SetOrNoneEnum(SearchDataSchemaKey.RelationType, relationType);

                viewOpe.Save(doc, "relation");
            }
        }
        /// <summary>
        /// Passes the clip as the inherited holder with no full-text buffer and no filter, so every
        /// schema-backed property is indexed and missing values are written as explicit nulls.
        /// </summary>
        private void _IndexClipMetadata(
            CBLMapView.IOperator viewOpe, MutableDocument doc, Clip clip,
            int index,
            string clipProjectId)
        {
            var names = clip.FlattenProperties().ToList();

            _IndexMetadata(
                viewOpe, doc, "clip", clip,
                names, null, null);

            doc.SetOrNone("clip:modified", clip.modified);
            doc.SetOrNoneEnum("clip:type", clip.clipType);
            doc.SetOrNone(SearchDataSchemaKey.ClipSourceId, clip.sourceId);
            doc.SetOrNone(SearchDataSchemaKey.ClipProjectId, clipProjectId);
            doc.SetInt("clip:index", index);
        }
        /// <summary>
        /// Only the first association of the given type is indexed (List.Find); when the asset has
        /// none, nothing is written for that type.
        /// </summary>
        private void _IndexAssociationMetadata(
            CBLMapView.IOperator viewOpe, MutableDocument doc, Asset asset, AssociationType assocType,
            bool includeMetadata, StringBuilder fullText)
        {
            var prefix = $"association:{assocType}";
            var assoc = asset.associations?.Find(x => x.type == assocType);
            if (assoc != null)
            {
                // A null state is stored as the enum's default value.
                doc.SetEnum($"{prefix}:state", assoc.state.GetValueOrDefault())
                    .StoreAndIndexUri($"{prefix}:uri", assoc.uri)
                    .StoreAndIndex($"{prefix}:fileId", assoc.fileId)
                    .StoreAndIndex($"{prefix}:diskId", assoc.diskId)
                    .SetOrNoneEnum($"{prefix}:mediaType", assoc.mediaType)
                    .SetOrNone($"{prefix}:hasVideo", assoc.hasVideo)
                    .SetOrNone($"{prefix}:hasAudio", assoc.hasAudio)
                    .SetOrNone($"{prefix}:created", assoc.created)
                    .SetOrNone($"{prefix}:modified", assoc.modified);

                var (scheme, path) = assoc.uri.SplitUriToScheme();
                if (scheme != null)
                {
                    doc.StoreAndIndex($"{prefix}:uri:scheme", scheme);
                    // Only "file" URIs whose path begins with "//" are split into host, path
                    // segments and file name.
                    if (scheme == "file" && path.StartsWith("//"))
                    {
                        // Trailing slashes are trimmed so a directory URI does not produce an
                        // empty last segment. Example: path "//srv/share/a.mp4" gives p
                        // "srv/share/a.mp4", host "srv", path "share/a.mp4", path:0 "share",
                        // path:1 "a.mp4".
                        var p = path.Substring(2).TrimEnd('/');
                        if (!string.IsNullOrEmpty(p))
                        {
                            var parts = p.Split('/');
                            doc.StoreAndIndex($"{prefix}:uri:host", parts[0]);
                            if (1 < parts.Length)
                            {
                                // Skips the host and the slash after it.
                                doc.StoreAndIndex($"{prefix}:uri:path", p.Substring(parts[0].Length + 1));
                                for (var i = 1; i < parts.Length; i++)
                                    doc.StoreAndIndex($"{prefix}:uri:path:{i - 1}", parts[i]);
                            }
                            if (asset.assetType == AssetType.File ||
                                asset.assetType == AssetType.Image ||
                                asset.assetType == AssetType.Video)
                            {
                                // With a host and no path segments, the last part is the host
                                // itself, so it is also stored as the file name.
                                var fileName = parts.Last();
                                if (!string.IsNullOrEmpty(fileName))
                                {
                                    var dot = fileName.LastIndexOf('.');
                                    doc.StoreAndIndex($"{prefix}:uri:fileName", fileName);
                                    // "a.mp4" gives extension "mp4"; ".cfg" gives "cfg"; "name."
                                    // and "name" give no extension.
                                    if (0 <= dot && dot + 1 < fileName.Length)
                                        doc.StoreAndIndex($"{prefix}:uri:fileExt", fileName.Substring(dot + 1));
                                }
                            }
                        }
                    }
                }

                // The caller passes false only for the Main association, so Main metadata is never
                // flattened here; the other types append their text to the shared fullText buffer.
                if (includeMetadata)
                {
                    var mdProps = assoc.FlattenProperties().ToList();
                    _IndexMetadata(
                        viewOpe, doc, prefix, null,
                        mdProps, fullText, null);
                }

                _IndexAttachment(doc, prefix, assoc.attachments);
            }
        }
        /// <summary>
        /// Groups attachments by type, treating a null type as the enum's default, and stores
        /// per-group count and total content length with a null contentLength counted as 0. A null
        /// list writes nothing.
        /// </summary>
        private void _IndexAttachment(MutableDocument doc, string prefix, IList<Attachment> attachments)
        {
            if (attachments != null)
            {
                foreach (var grp in attachments.GroupBy(x => x.type))
                {
                    var attPrefix = $"{prefix}:attachment:{grp.Key.GetValueOrDefault()}";
                    var totalContentLength = grp.Aggregate(0L, (a, x) => a + (x.contentLength ?? 0));
                    doc.SetLong($"{attPrefix}:totalContentLength", totalContentLength);
                    doc.SetInt($"{attPrefix}:count", grp.Count());
                }
            }
        }
        /// <summary>
        /// Writes each flattened property that has a schema and passes the optional filter. The
        /// three fractions are filled in by SetIndexValue through ref parameters and used after the
        /// loop to derive a missing aspect ratio.
        /// </summary>
        private void _IndexMetadata(
            CBLMapView.IOperator viewOpe,
            MutableDocument doc, string prefix, IIDHolder inherited,
            List<MetadataProperty> mdProps, StringBuilder fullText,
            Func<MetadataSchema, bool> filter)
        {
            LongFraction frameSize = null, pixelAspect = null, frameAspect = null;

            foreach (var mdProp in mdProps)
            {
                // The properties without a schema are not indexed.
                var schema = metadataValidator.GetSchema(mdProp.key);
                if (schema != null)
                {
                    if (filter == null || filter(schema))
                    {
                        // The linked property is looked up in the same list; it is null when the
                        // schema names no link or the key is absent.
                        var linkedProp = !string.IsNullOrEmpty(schema.linkedPropertyKey) ?
                            mdProps.Find(x => x.key == schema.linkedPropertyKey) : null;
                        var key = prefix + ":metadata:" + SchemaKeyToQuery(mdProp.key);
                        // A null or missing value is written as an explicit null only when an
                        // inherited holder is given; for association metadata (inherited null) the
                        // key is left unset.
                        if (mdProp.value.IsNullOrMissing())
                        {
                            if (inherited != null)
                                doc?.SetValue(key, null);
                        }
                        else
                        {
                            try
                            {
                                SetIndexValue(
                                    viewOpe, doc, inherited, fullText,
                                    schema, key, mdProp, linkedProp,
                                    ref frameSize, ref pixelAspect, ref frameAspect);
                                // For array values flagged as first-element searchable, the first
                                // item is also indexed under key + ":0" with a per-element schema
                                // clone. An empty array yields a default JsonElement as the value.
                                if (schema.isFirstElementSearchable == true &&
                                    mdProp.value?.ValueKind == System.Text.Json.JsonValueKind.Array)
                                {
                                    var itemSchema = schema.CloneForArrayElement();
                                    var itemMdProp = new MetadataProperty
                                    {
                                        key = mdProp.key + ".0",
                                        type = itemSchema.type,
                                        value = mdProp.value.Value.EnumerateArray().FirstOrDefault(),
                                    };
                                    SetIndexValue(
                                        viewOpe, doc, inherited, fullText,
                                        itemSchema, key + ":0", itemMdProp, linkedProp,
                                        ref frameSize, ref pixelAspect, ref frameAspect);
                                }
                            }
                            catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is InvalidOperationException)
                            {
                                // Only format, JSON and invalid-operation errors are caught: the
                                // key is set to null and the failure logged at debug level; any
                                // other exception propagates.
                                doc.SetValue(key, null);
                                logger.LogDebug(ex, $"IndexMetadata: key={mdProp.key}, type={mdProp.type}, value={mdProp.value}");
                            }
                        }
                    }
                }
            }

            // A ratio is derived only when exactly one of pixel and frame aspect is known.
            // Example: 1920x1080 with frame aspect 16/9 gives pixel aspect (1080·16)/(1920·9) =
            // 17280/17280, reduced to 1/1.
            if (frameSize != null)
            {
                try
                {
                    if (pixelAspect == null && frameAspect != null)
                    {
                        var key = prefix + ":metadata:" + SchemaKeyToQuery("video.pixelAspectRatio");
                        var fraction = new LongFraction
                        {
                            numerator = frameSize.height * frameAspect.numerator,
                            denominator = frameSize.width * frameAspect.denominator
                        };
                        doc.StoreAndIndex(key, fraction.Reduce());
                    }
                    else if (pixelAspect != null && frameAspect == null)
                    {
                        // Example: 1920x1080 with pixel aspect 1/1 gives frame aspect 1920/1080,
                        // reduced to 16/9.
                        var key = prefix + ":metadata:" + SchemaKeyToQuery("video.frameAspectRatio");
                        var fraction = new LongFraction
                        {
                            numerator = frameSize.width * pixelAspect.numerator,
                            denominator = frameSize.height * pixelAspect.denominator
                        };
                        doc.StoreAndIndex(key, fraction.Reduce());
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while deriving is logged with the inputs and otherwise ignored,
                    // so indexing of the document continues.
                    logger.LogDebug(ex, $"IndexMetadata: SIZE={frameSize.width}x{frameSize.height}, PAR={pixelAspect?.numerator}/{pixelAspect?.denominator}, FAR={frameAspect?.numerator}/{frameAspect?.denominator}");
                    // ignore
                }
            }
        }
        /// <summary>
        /// Builds a Couchbase array by calling add once per element in order, then stores it under
        /// key; val must be a JSON array, otherwise EnumerateArray throws
        /// InvalidOperationException.
        /// </summary>
        private static void _IndexArray(IMutableDictionary dict, string key, in JsonElement val,
            Action<MutableArrayObject, JsonElement> add)
        {
            var ao = new MutableArrayObject();
            foreach (var v in val.EnumerateArray())
            {
                add(ao, v);
            }
            dict.SetArray(key, ao);
        }
        /// <summary>
        /// Hashes the edl's "clip" object with property order ignored, so the same content in any
        /// key order yields the same hash. Returns null when the edl is null, has no "clip", or
        /// "clip" is not an object.
        /// </summary>
        private string _GetEdlHash(GenericObject edl)
        {
            if (edl != null && edl.TryGetValue("clip", out var edlClip))
            {
                if (edlClip.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    return hashSvc.GetHash2(new GetHashOptions { IgnorePropertyOrder = true }, edlClip);
                }
            }
            return null;
        }
        #endregion
        #region Metadata schema list
        /// <summary>
        /// When the schema document does not exist, an empty one with an empty revision and no
        /// schemas is returned instead of null.
        /// </summary>
        private MetadataSchemaDocument _LoadMetadataSchema()
        {
            using (var doc = assetDB.GetDocument(AssetRepositoryDefs.MetadataSchemaDocId))
            {
                return doc != null ?
                    CBLConvertExtensions.CBLDocToModel<MetadataSchemaDocument>(doc) :
                    new MetadataSchemaDocument { id = AssetRepositoryDefs.MetadataSchemaDocId, rev = string.Empty, schemas = new() };
            }
        }
        /// <summary>
        /// Patch (add or replace) custom metadata schemas
        /// </summary>
        /// <param name="patchReq">Patch request</param>
        /// <param name="isCustom">Create/replace custom schemas if true; system schemas otherwise.</param>
        /// <returns>Custom (true) or system (false) metadata schema</returns>
        public MetadataSchemaList PatchCustomMetadataSchemas(
            ICBLBatchContext context,
            MetadataSchemaArrayPatchRequest patchReq, bool? isCustom)
        {
            // A non-empty rev must match the stored revision, and must not be given when no
            // document exists; an empty rev skips the check and overwrites unconditionally.
            using (var doc = assetDB.GetDocument(AssetRepositoryDefs.MetadataSchemaDocId))
            {
                if ((doc != null && !string.IsNullOrEmpty(patchReq.rev) && doc.RevisionID != patchReq.rev) ||
                    (doc == null && !string.IsNullOrEmpty(patchReq.rev)))
                    throw new EHubException(EHubError.ConflictRevision, $"Revision '{patchReq.rev}' is not matched.");

                if (patchReq.patches == null)
                    throw new EHubException(EHubError.MissingArgument, $"{nameof(patchReq.patches)} cannot be empty.");

                // The callback converts the schema onto a mutable copy of the existing document,
                // or a new one, saves it through the batch context, then copies the new revision
                // back and raises the change notification; the revision is read only after Save.
                return metadataSchemaHelper.PatchCustomMetadataSchemas(patchReq, isCustom, (customSchema, allSchemas) =>
                {
                    using (var mdoc = CBLConvertExtensions.ToCBLDocument(customSchema, doc?.ToMutable() ?? new MutableDocument(AssetRepositoryDefs.MetadataSchemaDocId)))
                    {
                        context.Save(mdoc, null, customSchema, _ => { });
                        customSchema.rev = mdoc.RevisionID;
                        OnMetadataSchemaChanged(allSchemas);
                    }
                });
            }
        }
        #endregion
        #region Query Handlers
        /// <summary>
        /// Falls back to the given id when the alias cache has no main id for it.
        /// </summary>
        private string _FindMainId<T>(string x) where T : IAssetDocument => aliasCache.FindMainId(x) ?? x;
        /// <summary>
        /// Falls back to a one-element array holding the given id when the cache has no related
        /// ids.
        /// </summary>
        private string[] _FindRelatedIds<T>(string x) where T : IAssetDocument => aliasCache.FindRelatedIds(x)?.ToArray() ?? [x];
        private string _AssetIdToUri<T>(string x) where T : IAssetDocument => uriSvc.AssetIdToUri(x);
        /// <summary>
        /// If the uri resolves to an asset id, the "rel" source is matched on the stored RelationTo
        /// id; otherwise on the raw "uri" value, matching the two keys _IndexRelation writes.
        /// </summary>
        private IExpression _RelationTargetExpr<T>(string uri) where T : IAssetDocument
        {
            var assetId = uriSvc.UriToAssetId(uri);
            return !string.IsNullOrEmpty(assetId) ?
                CBLQueryExtensions.ToPropExpr(SearchDataSchemaKey.RelationTo, "rel").EqualTo(Expression.String(assetId)) :
                CBLQueryExtensions.ToPropExpr("uri", "rel").EqualTo(Expression.String(uri));
        }
        /// <summary>
        /// Returns an Asset or MetadataSchemaDocument according to "docType", and null for any
        /// other type or for any exception during conversion.
        /// </summary>
        private object _DocToModel(Document doc)
        {
            try
            {
                if (doc.GetNullableEnum<AssetStoreDocType>("docType") == AssetStoreDocType.Asset)
                    return CBLConvertExtensions.JsonToModel<Asset>(new CBLConvertJsonInformation(doc), new CBLConvertContext { Options = convertOpt });
                else if (doc.GetNullableEnum<AssetStoreDocType>("docType") == AssetStoreDocType.MetadataSchema)
                    return CBLConvertExtensions.CBLDocToModel<MetadataSchemaDocument>(doc);
            }
            catch { }
            return null;
        }
        /// <summary>
        /// An asset that is not an alias gets one "metadata" entry holding its own metadata plus
        /// fields for every association type, sharing one full-text buffer; an alias entry records
        /// only aliasOf.
        /// </summary>
        private void _MapMetadata(object obj, object formerObj, CBLMapView.IOperator viewOpe)
        {
            if (obj is Asset asset)
            {
                var formerAsset = formerObj as Asset;
                using (var doc = new MutableDocument(asset.id))
                {
                    doc.SetString(ViewDocTypeKey, ViewDocType.Asset.ToString());
                    doc.SetEnum("docType", AssetStoreDocType.Asset);

                    if (string.IsNullOrEmpty(asset.aliasOf))
                    {
                        var fullText = new StringBuilder();
                        _IndexAssetMetadata(viewOpe, doc, asset, formerAsset, fullText);

                        // Iterates every AssociationType value, including types the asset lacks,
                        // for which _IndexAssociationMetadata writes nothing.
                        foreach (AssociationType assocType in Enum.GetValues(typeof(AssociationType)))
                        {
                            var includeMetadata = assocType != AssociationType.Main;
                            _IndexAssociationMetadata(viewOpe, doc, asset, assocType,
                                includeMetadata, fullText);
                        }
                    }
                    else
                    {
                        doc.SetString(SearchDataSchemaKey.AliasOf, asset.aliasOf);
                    }

                    viewOpe.Save(doc, "metadata");
                }
            }
        }
        /// <summary>
        /// For non-alias assets, each association paired with its former version by IdZipRestrict1
        /// is either kept as is when deep-equal or rewritten as a fresh "association" entry keyed
        /// by the association id.
        /// </summary>
        private void _MapAssociations(object obj, object formerObj, CBLMapView.IOperator viewOpe)
        {
            if (obj is Asset asset && string.IsNullOrEmpty(asset.aliasOf) && asset.associations != null)
            {
                var formerAsset = formerObj as Asset;
                foreach (var (assoc, formerAssoc) in ComparerExtensions.IdZipRestrict1(asset.associations, formerAsset?.associations))
                {
                    if (ComparerExtensions.SafeDeepEquals(assoc, formerAssoc))
                    {
                        // Keep leaves the existing view entry in place instead of rewriting an
                        // unchanged association.
                        viewOpe.Keep(assoc.id);
                    }
                    else
                    {
                        using (var doc = new MutableDocument(assoc.id))
                        {
                            doc.SetString(ViewDocTypeKey, ViewDocType.Assoc.ToString());
                            doc.StoreAndIndexUriForEq("uri", assoc.uri);
                            doc.SetOrNoneEnum("type", assoc.type);
                            doc.SetOrNone("fileId", assoc.fileId);
                            doc.SetOrNone("diskId", assoc.diskId);
                            doc.SetOrNoneEnum("asset:type", asset.assetType);

                            viewOpe.Save(doc, "association");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Markers are indexed for the asset itself, then for each association and clip paired with
        /// its former version, passing the owner kind and id so each entry can be attributed.
        /// </summary>
        private void _MapMarkers(object obj, object formerObj, CBLMapView.IOperator viewOpe)
        {
            if (obj is Asset asset && string.IsNullOrEmpty(asset.aliasOf))
            {
                var formerAsset = formerObj as Asset;
                _IndexMarkers(viewOpe, asset, asset, formerAsset, null, null);
                foreach (var (assoc, formerAssoc) in ComparerExtensions.IdZipRestrict1(asset.associations, formerAsset?.associations))
                {
                    _IndexMarkers(viewOpe, asset, assoc, formerAssoc, "association", assoc.id);
                }
                foreach (var (clip, formerClip) in ComparerExtensions.IdZipRestrict1(asset.clips, formerAsset?.clips))
                {
                    _IndexMarkers(viewOpe, asset, clip, formerClip, "clip", clip.id);
                }
            }
        }
        #endregion
    }
}
