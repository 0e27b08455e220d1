/*
 * Builds the Couchbase Lite search-view documents for an asset, its clips, its relations and its
 * associations, and patches the stored metadata schema document. _IndexAssetMetadata writes the
 * asset's fixed fields onto the asset's view document and emits one relation document per
 * relation. It links the asset to a virtual root when no resolved relation is of type root. It
 * compares each clip with the former asset version to keep, re-index or rewrite the clip
 * documents. Metadata lists go through _IndexMetadata, which filters by schema and hands each
 * value to _IndexMetadataValue, then derives a missing pixel or frame aspect ratio from the frame
 * size. Association URIs and attachment summaries are stored under keys built from a shared
 * prefix.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;

using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

using Couchbase.Lite;
using Couchbase.Lite.Query;

using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.CBL;
using CYLAREX.VALRINEX.Hub.CBL.Query;
using CYLAREX.VALRINEX.Hub.CBL.Search;

namespace CYLAREX.VALRINEX.Hub.AssetStore
{
    public partial class CBLAssetRepositoryCore : IDisposable
    {
        #region Asset
        /// <summary>
        /// doc is the asset's own view document; former is the previously stored asset (null on
        /// first indexing) and drives the clip keep-or-rewrite decisions; fullText collects text
        /// from the asset and its properties.
        /// </summary>
        private void _IndexAssetMetadata(CBLMapView.IOperator viewOpe, MutableDocument doc, Asset asset, Asset? former, StringBuilder fullText)
        {
            // 1. props
            _IndexMetadata(viewOpe, doc, "asset", null, asset.MergeAssetProperties().ToList(), fullText, null);

            // Fixed asset fields are stored on the asset document; created and modified use
            // literal keys rather than SearchDataSchemaKey constants.
            doc.SetOrNoneEnum(SearchDataSchemaKey.AssetType, asset.assetType);
            doc.SetOrNoneEnum(SearchDataSchemaKey.AssetCategory, asset.category);
            doc.SetOrNone(SearchDataSchemaKey.AssetOwner, asset.owner);
            doc.SetOrNone("asset:created", asset.created);
            doc.SetOrNone("asset:modified", asset.modified);
            // Only the EDL's "clip" object is hashed, with property order ignored, so reordered
            // but otherwise equal EDLs store the same value.
            doc.SetOrNone(SearchDataSchemaKey.AssetEdl, _GetEdlHash(asset.edl));
            doc.SetOrNone(SearchDataSchemaKey.ProjectId, asset.projectId);

            // relation
            var hasRelationToRoot = false;
            if (asset.relations != null && asset.relations.Count > 0)
            {
                foreach (var r in asset.relations)
                {
                    // Relations without a URI produce no relation document at all.
                    if (String.IsNullOrEmpty(r.uri))
                    {
                        continue;
                    }
                    var toId = uriSvc.UriToAssetId(r.uri);
                    if (!String.IsNullOrEmpty(toId))
                    {
                        // Only relations whose URI resolves to an asset id can set the root flag;
                        // a root relation with an unresolved URI still leads to the virtual root
                        // link below.
                        hasRelationToRoot |= r.type == RelationType.root;
                        _IndexRelation(viewOpe, asset.id, toId, null, r.type);
                    }
                    else
                    {
                        // An unresolved URI is kept as "uri" with no target id, so _RelationKey
                        // appends a fresh GUID and each such relation gets its own document, even
                        // for repeated URIs.
                        _IndexRelation(viewOpe, asset.id, null, r.uri, r.type);
                    }
                }
            }
            if (!hasRelationToRoot)
            {
                // Marks the asset as root-related and links it to InternalVirtualRootBinId, so
                // every asset has a root relation to query by.
                doc.SetEnum(SearchDataSchemaKey.RelationToRoot, RelationType.root);
                // Associate to dummy root.
                _IndexRelation(viewOpe, asset.id, InternalVirtualRootBinId, null, RelationType.root);
            }

            // 2. async child props (clips)
            if (asset.clips != null)
            {
                // Yields distinct non-empty clip source ids; for null clips it yields null despite
                // the ! suppression, which is why the former call falls back to an empty array.
                IEnumerable<string> _ExtractClipSourceId(IEnumerable<Clip>? clips) => clips?.Where(x => !string.IsNullOrEmpty(x.sourceId)).Select(x => x.sourceId!).Distinct()!;
                var sourceIds = _ExtractClipSourceId(asset.clips);
                var sourceIdsFormer = _ExtractClipSourceId(former?.clips!) ?? [];
                // A non-null formerSourceId means the former asset already had a traced relation
                // for this source.
                foreach (var (sourceId, formerSourceId) in sourceIds.StringZipRestrict1(sourceIdsFormer, x => x))
                {
                    if (formerSourceId != null)
                    {
                        // The key matches the one _IndexRelation builds for this non-null target,
                        // so the existing traced relation document is kept instead of being
                        // rewritten.
                        viewOpe.Keep(_RelationKey(asset.id, sourceId));
                        // no need to update
                    }
                    else
                    {
                        _IndexRelation(viewOpe, asset.id, sourceId, null, RelationType.traced);
                    }
                }
                // Each current clip is paired with its former counterpart and the position of each
                // in its list.
                foreach (var (clip, former_clip, index, indexFormer) in asset.clips.IndexedIdZipRestrict1(former?.clips ?? []))
                {
                    // Unchanged content: at most the stored index needs attention.
                    if (clip.SafeDeepEquals(former_clip))
                    {
                        if (index == indexFormer)
                        {
                            // no index change => keep
                            viewOpe.Keep(clip.id!);
                        }
                        else
                        {
                            // only index difference
                            using var doc_clip = viewOpe.Get(clip.id!)!;
                            // The clip only moved, so the existing view document is reopened and
                            // just its clip:index is rewritten and saved.
                            doc_clip.SetInt("clip:index", index);
                            viewOpe.Save(doc_clip, "clip");
                        }

                        // 時刻をずらしただけでもasset他のmodifiedが変化するのでindexに値を入れておく
                        {
                            // Unchanged clips still get a narrow metadata pass: no view document
                            // and no full-text buffer are passed, and the filter limits it to
                            // StringA schemas that are tag-indexed.
                            var x_meta = clip.FlattenProperties().ToList();
                            _IndexMetadata(viewOpe, null, "clip", clip, x_meta, null, schema => schema.type.SearchDataType() == SearchDataType.StringA && (schema.isTagIndexed == true));
                            continue;
                        }
                    }
                    else
                    {
                        // New or changed clips are rebuilt from scratch at their current position.
                        _IndexClip(viewOpe, clip, index, asset.projectId);
                    }
                }
            }
            // 2.1 Attachment (prime index)
            _IndexAttachment(doc, "asset", asset.attachments);
        }
        /// <summary>
        /// Creates a fresh view document keyed by the clip id, so every field of a prior clip
        /// document is replaced on save.
        /// </summary>
        private void _IndexClip(CBLMapView.IOperator viewOpe, Clip clip, int clipIndex, string? clipProjectId)
        {
            using var doc = new MutableDocument(clip.id);
            doc.SetString(ViewDocTypeKey, ViewDocType.Clip.ToString());

            // Metadata
            _IndexClipMetadata(viewOpe, doc, clip, clipIndex, clipProjectId);
            // Attachment (prime index)
            _IndexAttachment(doc, "clip", clip.attachments);
            viewOpe.Save(doc, "clip");
        }
        private void _PreprocClip(CBLMapView.IPreprocOperator viewOpe, Clip clip)
        {
            // Preprocessing removes the clip's view document by id ahead of re-indexing.
            viewOpe.Delete(clip.id!);
        }
        /// <summary>
        /// Example: fromId "a1", toId "b2" gives "Ra1:b2"; with toId null the suffix is a new
        /// 32-hex-digit GUID, different on every call.
        /// </summary>
        private static string _RelationKey(string fromId, string? toId) => $"R{fromId}:{toId ?? Guid.NewGuid().ToString("N")}";
        /// <summary>
        /// Stores uri only when given and RelationTo only when a target id is known;
        /// _UriToRelationExpression queries these same two fields.
        /// </summary>
        private void _IndexRelation(CBLMapView.IOperator viewOpe, string fromId, string? toId, string? uri, RelationType? relationType)
        {
            using var doc = new MutableDocument(_RelationKey(fromId, toId));
            doc.SetString(ViewDocTypeKey, ViewDocType.Relation.ToString());
            if (uri != null)
            {
                doc.SetString("uri", uri);
            }
            if (toId != null)
            {
                doc.SetString(SearchDataSchemaKey.RelationTo, toId);
            }
            doc.SetOrNoneEnum(SearchDataSchemaKey.RelationType, relationType);
            viewOpe.Save(doc, "relation");
        }

        private void _IndexClipMetadata(CBLMapView.IOperator viewOpe, MutableDocument doc, Clip clip, int index, string? clipProjectId)
        {
            // No full-text buffer is passed, so clip properties do not add to the asset's full
            // text.
            _IndexMetadata(viewOpe, doc, "clip", clip, clip.FlattenProperties().ToList(), null, null);

            doc.SetOrNone("clip:modified", clip.modified);
            doc.SetOrNoneEnum("clip:type", clip.clipType);
            doc.SetOrNone(SearchDataSchemaKey.ClipSourceId, clip.sourceId);
            doc.SetOrNone(SearchDataSchemaKey.ClipProjectId, clipProjectId);
            // The index is the clip's position in the asset's clip list, rewritten alone when a
            // clip only moves.
            doc.SetInt("clip:index", index);
        }

        private void _IndexAssociationMetadata(CBLMapView.IOperator viewOpe, MutableDocument doc, Asset asset, AssociationType assocType, bool includeMetadata, StringBuilder fullText)
        {
            // Keys are "association:" followed by the association type's name; only the first
            // association of that type is indexed, and a missing one writes nothing, attachments
            // included.
            var prefix = $"association:{assocType}";
            var assoc = asset.associations?.Find(x => x.type == assocType);
            if (assoc == null) return;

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

            var (schemeExpanded, thereafter) = assoc.uri.SplitUriToScheme();
            if (schemeExpanded != null)
            {
                doc.StoreAndIndex($"{prefix}:uri:scheme", schemeExpanded);
                if (schemeExpanded == "file" && thereafter!.StartsWith("//"))
                {
                    // file://{disk_id}(URI)/{relative_path}
                    var rel = thereafter.Substring(2).TrimEnd('/');
                    if (!String.IsNullOrEmpty(rel))
                    {
                        var rel_elements = rel.Split('/');
                        doc.StoreAndIndex($"{prefix}:uri:host", rel_elements[0]);
                        if (rel_elements.Length > 1)
                        {
                            doc.StoreAndIndex($"{prefix}:uri:path", rel.Substring(rel_elements[0].Length + 1));
                            for (var i = 1; i < rel_elements.Length; i++)
                            {
                                doc.StoreAndIndex($"{prefix}:uri:path:{i - 1}", rel_elements[i]);
                            }
                        }
                        // File name and extension are indexed only for video clip, transition and
                        // effect assets.
                        if (asset.assetType == AssetType.videoClip
                            || asset.assetType == AssetType.videoTransition
                            || asset.assetType == AssetType.videoEffect
                        )
                        {
                            var file_name = rel_elements.Last();
                            if (!String.IsNullOrEmpty(file_name))
                            {
                                var ext_pos = file_name.LastIndexOf('.');
                                doc.StoreAndIndex($"{prefix}:uri:fileName", file_name);
                                // "a.mov" yields "mov"; a name with no dot or ending in a dot
                                // stores no extension; ".mov" yields "mov".
                                if (0 <= ext_pos && ext_pos + 1 < file_name.Length)
                                {
                                    doc.StoreAndIndex($"{prefix}:uri:fileExt", file_name[(ext_pos + 1)..]);
                                }
                            }
                        }
                    }
                }
            }

            // Association metadata is optional for the caller, but attachment summaries are
            // written either way.
            if (includeMetadata)
            {
                _IndexMetadata(viewOpe, doc, prefix, null, assoc.FlattenProperties().ToList(), fullText, null);
            }
            _IndexAttachment(doc, prefix, assoc.attachments);
        }
        private void _IndexAttachment(MutableDocument doc, string prefix, IList<Attachment>? attachments)
        {
            if (attachments != null)
            {
                // Attachments are grouped by type, and a null type falls into the enum default's
                // group. Example: two attachments with lengths 100 and null give
                // totalContentLength 100 and count 2.
                foreach (var x in attachments.GroupBy(x => x.type))
                {
                    var attachPrefix = $"{prefix}:attachment:{x.Key.GetValueOrDefault()}";
                    var totalContentLength = x.Aggregate(0L, (a, x) => a + (x.contentLength ?? 0));
                    doc.SetLong($"{attachPrefix}:totalContentLength", totalContentLength);
                    doc.SetInt($"{attachPrefix}:count", x.Count());
                }
            }
        }
        /// <summary>
        /// doc may be null when only side effects through viewOpe are wanted; inherited is non-null
        /// for clip metadata, where a missing value must clear the key; filter narrows which
        /// schemas are processed.
        /// </summary>
        private void _IndexMetadata(CBLMapView.IOperator viewOpe, MutableDocument? doc, string prefix
            , IIDHolder? inherited, List<MetadataProperty> mdProps, StringBuilder? fullText
            , Func<MetadataSchema, bool>? filter
        )
        {
            // These are filled by _IndexMetadataValue through ref across the whole property list
            // and used after the loop to derive aspect ratios.
            Size? frameSize = null; Fraction? pixelAspect = null; Fraction? frameAspect = null;
            foreach (var md in mdProps)
            {
                // Properties with no known schema are skipped without touching any stored value.
                var schema = metadataValidator.GetSchema(md.key!);
                if (schema == null)
                {
                    // skip
                    continue;
                }
                if (filter != null && !filter(schema))
                {
                    continue;
                }

                // Example: prefix "clip" gives "clip:metadata:" plus the query form of the schema
                // key.
                var query_key = prefix + ":metadata:" + SchemaKeyToQuery(md.key!);
                if (md.value.IsNullOrMissing())
                {
                    // Without inherited, a missing value is just skipped and leaves no write.
                    if (inherited != null)
                    {
                        // 親の値を削除
                        doc?.SetValue(query_key, null);
                    }

                    continue;
                }
                // The linked property is looked up in the same list, so it is found only if it
                // sits alongside this one.
                var linkedProp = !String.IsNullOrEmpty(schema.linkedPropertyKey) ? mdProps.Find(x => x.key == schema.linkedPropertyKey) : null;
                try
                {
                    _IndexMetadataValue(schema, query_key, md, linkedProp, ref frameSize, ref pixelAspect, ref frameAspect, doc, viewOpe, fullText, inherited);

                    // Arrays whose schema marks the first element searchable are also indexed as
                    // element zero under "{query_key}:0", with an element schema; an empty array
                    // yields a default JsonElement.
                    if (schema.isFirstElementSearchable == true && md.value.Value.ValueKind == JsonValueKind.Array)
                    {
                        // Index first element for array
                        var schema_el = schema.CloneForArrayElement();
                        var key_el = $"{md.key}.0";
                        var md_el = new MetadataProperty { key = key_el, type = schema_el.type, value = md.value.Value.EnumerateArray().FirstOrDefault() };
                        _IndexMetadataValue(schema_el, $"{query_key}:0", md_el, linkedProp, ref frameSize, ref pixelAspect, ref frameAspect, doc, viewOpe, fullText, inherited);
                    }
                }
                catch (Exception e) when (e is FormatException || e is JsonException || e is InvalidOperationException)
                {
                    // Error handling: delete the value.
                    doc?.SetValue(query_key, null);
                    // Parse failures clear the key and are logged at debug level only, so one bad
                    // value does not stop the remaining properties.
                    logger.LogDebug(e, $"IndexMetadata: key={md.key}, type={md.type}, value={md.value}");
                }
            }
            if (frameSize != null)
            {
                try
                {
                    // A ratio is derived only when exactly one of the two is known. Example:
                    // 1920x1080 with frame aspect 16/9 gives (1080×16)/(1920×9) = 17280/17280,
                    // which reduces to pixel aspect 1/1.
                    if (pixelAspect == null && frameAspect != null)
                    {
                        var query_key = prefix + ":metadata:" + SchemaKeyToQuery("video.pixelAspectRatio"); // 擬似key （HACK）
                        var computed = new LongFraction
                        {
                            numerator = frameSize.height * frameAspect.numerator,
                            denominator = frameSize.width * frameAspect.denominator
                        };
                        doc!.StoreAndIndex(query_key, computed.Reduce());
                    }
                    else if (pixelAspect != null && frameAspect == null)
                    {
                        // Example: 1440x1080 with pixel aspect 4/3 gives (1440×4)/(1080×3) =
                        // 5760/3240, which reduces to frame aspect 16/9.
                        var query_key = prefix + ":metadata:" + SchemaKeyToQuery("video.frameAspectRatio"); // 擬似key （HACK）
                        var computed = new LongFraction
                        {
                            numerator = frameSize.width * pixelAspect.numerator,
                            denominator = frameSize.height * pixelAspect.denominator
                        };
                        doc!.StoreAndIndex(query_key, computed.Reduce());
                    }
                }
                catch (Exception e)
                {
                    // Any failure in the derivation is logged and no derived ratio is stored.
                    logger.LogDebug(e, $"IndexMetadata: SIZE={frameSize.width}x{frameSize.height}, PAR={pixelAspect?.numerator}/{pixelAspect?.denominator}, FAR={frameAspect?.numerator}/{frameAspect?.denominator}");
                }
            }
        }
        /// <summary>
        /// Builds a new array from the JSON array val, one add call per element, and sets it under
        /// key, replacing any earlier value.
        /// </summary>
        private void _IndexArray(IMutableDictionary dict, string key, in JsonElement val, Action<MutableArrayObject, JsonElement> @add)
        {
            var val_list = new MutableArrayObject();
            foreach (var val_el in val.EnumerateArray())
            {
                add(val_list, val_el);
            }
            dict.SetArray(key, val_list);
        }
        private string? _GetEdlHash(GenericObject? edl)
        {
            if (edl != null && edl.TryGetValue("clip", out var clip) && clip.ValueKind == JsonValueKind.Object)
            {
                // Returns null unless the EDL has a "clip" entry that is a JSON object.
                return hashSvc.GetHash2(new GetHashOptions { IgnorePropertyOrder = true }, clip);
            }
            return null;
        }
        #endregion // Asset

        #region MetadataSchema
        private string _FindMainId<T>(string x) where T : IAssetDocument
        {
            // Falls back to the given id when the alias cache has no main id for it.
            return aliasCache.FindMainId(x) ?? x;
        }
        private string[] _FindRelatedIds<T>(string x) where T : IAssetDocument
        {
            // Falls back to a single-element array holding the given id.
            return aliasCache.FindRelatedIds(x)?.ToArray() ?? [x];
        }
        private string _AssetIdToUri<T>(string x) where T : IAssetDocument
        {
            return uriSvc.AssetIdToUri(x);
        }
        private IExpression _UriToRelationExpression<T>(string uri) where T : IAssetDocument
        {
            // Mirrors _IndexRelation: a resolvable URI is matched by target asset id, and
            // otherwise by the raw stored uri.
            var id = uriSvc.UriToAssetId(uri);
            if (!String.IsNullOrEmpty(id))
            {
                return CBLQueryExtensions.ToPropExpr(SearchDataSchemaKey.RelationTo, "rel").EqualTo(Expression.String(id));
            }
            return CBLQueryExtensions.ToPropExpr("uri", "rel").EqualTo(Expression.String(uri));
        }
        private MetadataSchemaDocument _LoadMetadataSchema()
        {
            using var cbldoc = assetDB.GetDocument(AssetRepositoryDefs.MetadataSchemaDocId);
            // An absent schema document yields an empty list with an empty revision instead of
            // null.
            if (cbldoc == null) return new MetadataSchemaDocument { id = AssetRepositoryDefs.MetadataSchemaDocId, rev = string.Empty, schemas = [] };
            else return cbldoc.CBLDocToModel<MetadataSchemaDocument>();
        }

        public MetadataSchemaList PatchCustomMetadataSchemas(ICBLBatchContext context, MetadataSchemaArrayPatchRequest patchReq, bool? isCustom)
        {
            using var doc = assetDB.GetDocument(AssetRepositoryDefs.MetadataSchemaDocId);

            // A supplied rev must equal the stored revision, and it is rejected when no document
            // exists; an empty rev skips the check.
            if ((doc != null && !string.IsNullOrEmpty(patchReq.rev) && doc.RevisionID != patchReq.rev) || (doc == null && !string.IsNullOrEmpty(patchReq.rev)))
            {
                throw new EHubException(EHubError.MismatchRevision, $"Revision '{patchReq.rev}' is not matched.");
            }

            if (patchReq.patches == null)
            {
                throw new EHubException(EHubError.Argument, $"patches cannot be empty.");
            }

            // The helper computes the merged schemas and calls back to persist the custom ones and
            // notify listeners.
            return metadataSchemaHelper.PatchCustomMetadataSchemas(patchReq, isCustom, (customSchema, allSchemas) => {
                // Writes onto a mutable copy of the document read above, or onto a new document
                // with the fixed id when none existed.
                using var mdoc = customSchema.ToCBLDocument(doc?.ToMutable() ?? new MutableDocument(AssetRepositoryDefs.MetadataSchemaDocId));
                context.Save(mdoc, null, customSchema, _ => { /* NOP */ }, null);
                // The saved revision is copied back so the returned list carries the new rev.
                customSchema.rev = mdoc.RevisionID!;
                OnMetadataSchemaChanged(allSchemas);
            });
        } 
        #endregion // MetadataSchema
    }
}
