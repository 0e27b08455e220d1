/*
 * Sets up how the asset database converts documents to models and back, and defines four
 * incrementally mapped views: metadata, association, marker and attachment. Each view callback
 * gets the current object, the former object and an operator. Unchanged entries are passed to Keep
 * by id, and changed ones are rebuilt as a MutableDocument and passed to Save under the view's
 * name. The helper methods below build the marker, attachment and relation documents and flatten
 * asset and clip metadata. The schema list given to _CreateViews is hashed into the metadata
 * view's creation call, so different schemas give that view a different hash argument.
 */
#pragma warning disable CL0001
#pragma warning disable CL0002
#pragma warning disable CL0003
#pragma warning disable CL0004
#pragma warning disable CL0005

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Couchbase.Lite;
using EM.Couchbase.Lite;
using EM.Couchbase.Lite.View;
using EM.Struct;
using EM.Text;
using CYLAREX.VALRINEX.Hub.CBL.Search;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Repository;
using static EM.Couchbase.Lite.CBLDBIndexConfig;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    public partial class CBLAssetRepositoryCore
    {
        /// <summary>
        /// Registers the view filter and both converters on assetDB, then creates the four views in
        /// order, all sharing the same locCfg and reset option.
        /// </summary>
        private void _CreateViews(IList<MetadataSchema> allSchemas)
        {
            // Only the metadata schema document is rejected by this filter, and every other id
            // passes. The registration result is kept in viewFilterRegist.
            viewFilterRegist = assetDB.RegisterVerifyViewFilter(docId =>
            {
                if (docId == AssetRepositoryDefs.MetadataSchemaDocId)
                {
                    return false;
                }
                return true;
            });

            // Picks the model type from the stored "docType" enum. Assets are rebuilt from JSON
            // with convertOpt, and schema documents use CBLDocToModel. A missing or unlisted
            // docType, or any exception during conversion, falls through to null.
            assetDB.ConvertToModel = doc =>
            {
                try
                {
                    switch (doc.GetNullableEnum<AssetStoreDocType>("docType"))
                    {
                        case AssetStoreDocType.Asset:
                            return doc.JsonToModel<Asset>(new CBLConvertJsonInformation(doc),
                                new CBLConvertContext { Options = convertOpt });
                        case AssetStoreDocType.MetadataSchema:
                            return doc.CBLDocToModel<MetadataSchemaDocument>();
                    }
                }
                catch { }
                return null;
            };
            // Inverse of ConvertToModel for the same two model types. Any other model yields null.
            assetDB.ConvertToDocument = model =>
            {
                if (model is Asset asset)
                {
                    return asset.ToCBLDocument();
                }
                else if (model is MetadataSchemaDocument schemaDoc)
                {
                    return schemaDoc.ToCBLDocument();
                }
                return null;
            };

            // These two keys are the case-insensitive URI keys of AssocUri, used only by the
            // "type-uri:caseInsens" index below.
            var (caseIdx, caseOrIdx) = SearchDataSchemaKey.AssocUri.GetUriPropertyKeys();
            // Index definitions for the metadata view. All but the AliasOf index start with
            // ViewDocTypeKey, so each of them is narrowed by view document type first. The AliasOf
            // index has no name and no type key.
            var allIndexes = new List<CBLDBIndexConfig>
            {
                new()
                {
                    keys = [ ViewDocTypeKey, "asset:modified" ],
                    name = "type-modified"
                },
                new()
                {
                    keys = [ ViewDocTypeKey, CBLMapView.DocIdName ], //assetId, Equals, sorted by assetId
                    name = "type-assetId"
                },
                new()
                {
                    keys = [ ViewDocTypeKey, SearchDataSchemaKey.RelationTo, CBLMapView.DocIdName ],  //binId, sorted by assetId
                    name = "type-relationTo"
                },
                new()
                {
                    keys = [ SearchDataSchemaKey.AliasOf ], //binId
                },
                new()
                {
                    keys = [ ViewDocTypeKey, SearchDataSchemaKey.AssetEdl ],  //hash, sorted by assetId
                    name = "type-edl"
                },
                new()
                {
                    keys = [ ViewDocTypeKey, caseIdx, caseOrIdx ],  //uri, uri|nf
                    name = "type-uri:caseInsens"
                },
                new()
                {
                    keys = [ ViewDocTypeKey, SearchDataSchemaKey.AssetType, "association:Original:state", "asset:metadata:displayDate" ],  //assetType, state, displayDate
                    name = "type-assetType-date"
                },
                new()
                {
                    keys = [ ViewDocTypeKey, SearchDataSchemaKey.AssetType, "association:Original:state", CBLSearchExtensions.GetNotExactKey("asset:metadata:name") ], //assetType, state, name|nf
                    name = "type-assetType-name-v2"
                },
                new()
                {
                    keys = [ ViewDocTypeKey, SearchDataSchemaKey.ClipProjectId, CBLMapView.DocIdName ],  //projectId, sorted by assetId
                    name = "type-clipProjectId"
                },
                new()
                {
                    keys = [ ViewDocTypeKey, "asset:metadata:importFileSize" ],  //metadata.importFileSize
                    name = "type-importFileSize"
                },
                new()
                {
                    keys = [ ViewDocTypeKey, "asset:metadata:" + SchemaKeyToQuery("mync.importURI") ],  //metadata.mync.importURI:caseInsensitive
                    name = "type-importURI"
                },
            };


            // Reset is added only when ResetViewIndex is exactly true. A null or false value
            // leaves no extra option.
            var viewOption = CBLMapView.Option.None;
            if (cblConfigOpt.Value.ResetViewIndex == true)
                viewOption |= CBLMapView.Option.Reset;

            // The metadata view writes one document per asset, with the asset id as its id. Its
            // hash argument is computed from allSchemas with 36.
            factory.CreateView(assetDB, "metadata", locCfg,
                viewOption | CBLMapView.Option.IncMap,
                hashSvc.GetHash(allSchemas, 36),
                allIndexes,
                (obj, formerObj, viewOpe) =>
                {
                    // Objects that are not Asset produce no metadata document.
                    if (obj is Asset asset)
                    {
                        var former = formerObj as Asset;
                        using var doc = new MutableDocument(asset.id);
                        doc.SetString(ViewDocTypeKey, ViewDocType.Asset.ToString());
                        doc.SetEnum("docType", AssetStoreDocType.Asset);
                        
                        // An alias asset only records the id it aliases. Metadata, associations
                        // and full text are indexed only for non-alias assets.
                        if (string.IsNullOrEmpty(asset.aliasOf))
                        {
                            var fullText = new StringBuilder();
                            _IndexAssetMetadata(viewOpe, doc, asset, former, fullText);
                            // Walks every AssociationType value. Original is indexed with isSub
                            // false, and every other type with isSub true, all writing into the
                            // same doc and fullText.
                            foreach (AssociationType assoType in Enum.GetValues(typeof(AssociationType)))
                            {
                                var isSub = assoType != AssociationType.Original;
                                _IndexAssociationMetadata(viewOpe, doc, asset, assoType, isSub, fullText);
                            }
                        }
                        else //alias
                        {
                            doc.SetString(SearchDataSchemaKey.AliasOf, asset.aliasOf);
                        }

                        viewOpe.Save(doc, "metadata");
                    }
                }
            );

            // Case-insensitive keys for the association documents' "uri" property, paired with the
            // second association index.
            var (caseIdx2, caseOrIdx2) = "uri".GetUriPropertyKeys();
            factory.CreateView(assetDB, "association", locCfg,
                viewOption | CBLMapView.Option.IncMap | CBLMapView.Option.Restricted,
                hashSvc.GetHash(4),
                [
                    new CBLDBIndexConfig() { keys = [ "uri", "type" ] },
                    new CBLDBIndexConfig() { keys = [ caseIdx2, caseOrIdx2 ] },
                ],
                (obj, formerObj, viewOpe) =>
                {
                    // Alias assets and assets without an associations list add nothing to this
                    // view.
                    if (obj is Asset asset && string.IsNullOrEmpty(asset.aliasOf) && asset.associations != null)
                    {
                        var former = formerObj as Asset;
                        foreach (var (association, associationFormer) in asset.associations.IdZipRestrict1(former?.associations))
                        {
                            // An association equal to its former counterpart is kept as it stands.
                            // Otherwise its document is rebuilt with the association id as the
                            // document id.
                            if (associationFormer.SafeDeepEquals(association))
                            {
                                viewOpe.Keep(association.id);
                            }
                            else
                            {
                                using var doc = new MutableDocument(association.id);
                                doc.SetString(ViewDocTypeKey, ViewDocType.Assoc.ToString());
                                doc.StoreAndIndexUriForEq("uri", association.uri);
                                doc.SetOrNoneEnum("type", association.type);
                                doc.SetOrNone("fileId", association.fileId);
                                doc.SetOrNone("diskId", association.diskId);
                                // The owning asset's type is copied onto each association
                                // document.
                                doc.SetOrNoneEnum("asset:type", asset.assetType);
                                viewOpe.Save(doc, "association");
                            }
                        }
                    }
                }
            );

            //marker details
            factory.CreateView(assetDB, "marker", locCfg,
                viewOption | CBLMapView.Option.IncMap | CBLMapView.Option.Restricted,
                hashSvc.GetHash(3), [
                new() { keys = [ "clip:id" ] },
                new() { keys = [ "association:id" ] },
            ],
                (obj, formerObj, viewOpe) =>
                {
                    // Indexes the asset's own markers with no sub-document key, then markers of
                    // each association and clip. _IndexMarkerDoc appends ":id", so these become
                    // "association:id" and "clip:id", which match this view's two index keys.
                    if (obj is Asset asset && string.IsNullOrEmpty(asset.aliasOf))
                    {
                        var former = formerObj as Asset;
                        _IndexMarkers(viewOpe, asset, asset, former, null, null);
                        foreach (var (association, associationFormer) in asset.associations.IdZipRestrict1(former?.associations))
                        {
                            _IndexMarkers(viewOpe, asset, association, associationFormer, "association", association.id);
                        }
                        foreach (var (clip, clipFormer) in asset.clips.IdZipRestrict1(former?.clips))
                        {
                            _IndexMarkers(viewOpe, asset, clip, clipFormer, "clip", clip.id);
                        }
                    }
                }
            );

            //attachment contentType & key
            factory.CreateView(assetDB, "attachment", locCfg,
                viewOption | CBLMapView.Option.IncMap | CBLMapView.Option.Restricted,
                hashSvc.GetHash(5), [
                new() { keys = [ "key" ] },
            ],
                (obj, formerObj, viewOpe) =>
                {
                    if (obj is Asset asset && string.IsNullOrEmpty(asset.aliasOf))
                    {
                        var former = formerObj as Asset;

                        // Walks the attachment holders of the asset. When there is no former
                        // asset, null is passed as the former sequence.
                        foreach (var (mdh, mdhFormer) in asset.FlattenNotEmptyAttachmentHolder().IdZipRestrict1(former != null ? former.FlattenNotEmptyAttachmentHolder() : null))
                        {
                            // The sub-document key and id depend on the holder's type. A holder
                            // that is none of Association, Clip or Marker leaves both null, so
                            // _IndexAttachment writes no sub-document key.
                            string subDocName = null, subDocId = null;
                            if (mdh is Association asso)
                            {
                                subDocName = "association:id";
                                subDocId = asso.id;
                            }
                            else if (mdh is Clip clip)
                            {
                                subDocName = "clip:id";
                                subDocId = clip.id;
                            }
                            else if (mdh is Marker mak)
                            {
                                subDocName = "marker:id";
                                subDocId = mak.id;
                            }

                            foreach (var (att, attFormer) in mdh.attachments.IdZipRestrict1(mdhFormer?.attachments))
                            {
                                // Unchanged attachments are kept by id, and changed or new ones
                                // get a fresh attachment document.
                                if (attFormer.SafeDeepEquals(att))
                                {
                                    viewOpe.Keep(att.id);
                                }
                                else
                                {
                                    _IndexAttachment(viewOpe, att, asset, subDocName, subDocId);
                                }
                            }
                        }
                    }
                }
            );
        }
        /// <summary>
        /// Builds and saves one attachment document with the attachment id as its id. It records
        /// the asset type, the optional sub-document key, the blob key when the blob holder is an
        /// ICBLBlobHolder, and the content type.
        /// </summary>
        private void _IndexAttachment(CBLMapView.IOperator viewOpe, Attachment att, Asset asset, string subDocName, string subDocId)
        {
            using var doc = new MutableDocument(att.id);
            doc.SetString(ViewDocTypeKey, ViewDocType.Attach.ToString());
            doc.SetOrNoneEnum("asset:type", asset.assetType);
            if (subDocName != null)
                doc.SetOrNone(subDocName, subDocId);
            if (att.blobHolder is ICBLBlobHolder blob)
                doc.SetString("key", blob.BlobKey);
            // A known content type is stored compactly as its map index under "CT:i". If GetIndex
            // returns a negative value, the raw string goes under "CT:s" instead. For example, a
            // type at map index 2 stores CT:i = 2, while an unmapped type stores its text.
            var typeIndex = contentTypeMap.GetIndex(att.contentType);
            switch (typeIndex)
            {
                case < 0:
                    doc.SetString("CT:s", att.contentType);
                    break;
                default:
                    doc.SetInt("CT:i", typeIndex);
                    break;
            }
            viewOpe.Save(doc, "attachment");
        }
        /// <summary>
        /// Preprocessing step that removes the attachment's view document by its id.
        /// </summary>
        private void _PreprocAttachment(CBLMapView.IPreprocOperator viewOpe, Attachment att)
        {
            viewOpe.Delete(att.id);
        }

        /// <summary>
        /// Returns an undisposed document, so the caller must dispose it, as _IndexMarkers does
        /// with using. A null or empty subDocName adds no sub-document key.
        /// </summary>
        private MutableDocument _IndexMarkerDoc(Marker marker, bool original, Asset asset, string subDocName, string subDocId)
        {
            var doc = new MutableDocument(marker.id);
            doc.SetString(ViewDocTypeKey, ViewDocType.Marker.ToString());
            if (!string.IsNullOrEmpty(subDocName))
                doc.SetOrNone(subDocName + ":id", subDocId);
            doc.SetBoolean("marker:original", original);
            doc.SetOrNoneEnum("marker:type", marker.markerType);
            doc.SetOrNoneEnum("marker:subtype", marker.markerSubtype);
            doc.SetOrNoneEnum("marker:color", marker.color);
            // If range or inPoint is null, the conditional access passes null to SetOrNone.
            doc.SetOrNone("marker:range:in:pos", marker.range?.inPoint?.pos);
            doc.SetOrNoneEnum("asset:type", asset.assetType);
            return doc;
        }
        /// <summary>
        /// Compares the holder's merged markers with the former holder's by marker id, keeping
        /// unchanged markers and saving rebuilt documents for the rest.
        /// </summary>
        private void _IndexMarkers(CBLMapView.IOperator viewOpe, Asset asset, IMetadataHolder mdh, IMetadataHolder formerMdh, string subDocName, string subDocId)
        {
            // MergeMarkers yields (marker, original) pairs, and the flag is stored as
            // "marker:original".
            var markers = mdh.MergeMarkers();
            var formerMarkers = formerMdh?.MergeMarkers();

            // The Where drops pairs with no current marker, so markers that exist only in the
            // former holder get no Keep or Save here. A marker is kept only if a former one
            // exists, its original flag is the same and the two are deep-equal.
            foreach (var ((marker, original), (markerF, originalF)) in markers.StringZip(formerMarkers, x => x.Item1.id).Where(x => x.Item1.Item1 != null))
            {
                if (markerF != null && original == originalF && marker.SafeDeepEquals(markerF))
                {
                    viewOpe.Keep(marker.id);
                }
                else
                {
                    using var doc = _IndexMarkerDoc(marker, original, asset, subDocName, subDocId);
                    viewOpe.Save(doc, "marker");
                }
            }
        }
        /// <summary>
        /// Deletes the view document of every merged marker of the holder, whatever its original
        /// flag.
        /// </summary>
        private void _PreprocMarkers(CBLMapView.IPreprocOperator viewOpe, IMetadataHolder mdh)
        {
            var allMarkers = mdh.MergeMarkers();
            foreach (var (marker, _) in allMarkers)
                viewOpe.Delete(marker.id);
        }

        /// <summary>
        /// Fills the asset's metadata document and also writes separate relation and clip documents
        /// through viewOpe.
        /// </summary>
        private void _IndexAssetMetadata(CBLMapView.IOperator viewOpe, MutableDocument doc, Asset asset, Asset former, StringBuilder fullText)
        {
            var allProps = asset.MergeAssetProperties().ToList();
            // Asset properties use the "asset" prefix and feed the full text, with no clip and no
            // schema filter.
            _IndexMetadata(viewOpe, doc, "asset", null, allProps, fullText, null);
            doc.SetOrNoneEnum(SearchDataSchemaKey.AssetType, asset.assetType);
            doc.SetOrNoneEnum(SearchDataSchemaKey.AssetCategory, asset.category);
            doc.SetOrNone(SearchDataSchemaKey.AssetOwner, asset.owner);
            doc.SetOrNone("asset:created", asset.created);
            doc.SetOrNone("asset:modified", asset.modified);
            doc.SetOrNone(SearchDataSchemaKey.AssetEdl, _GetEdlHash(asset.edl));
            doc.SetOrNone(SearchDataSchemaKey.ProjectId, asset.projectId);

            // hasSolid becomes true only for a Solid relation whose URI resolves to an asset id.
            // Relations whose URI does not resolve are indexed by URI alone and never set it, and
            // empty URIs are skipped.
            var hasSolid = false;
            if (asset.relations != null && asset.relations.Count > 0)
            {
                foreach (var relation in asset.relations)
                {
                    if (!string.IsNullOrEmpty(relation.uri))
                    {
                        var bin = uriSvc.UriToAssetId(relation.uri);
                        if (!string.IsNullOrEmpty(bin))
                        {
                            hasSolid = hasSolid || relation.type == RelationType.Solid;
                            _IndexRelation(viewOpe, asset.id, bin, null, relation.type);
                        }
                        else
                        {
                            _IndexRelation(viewOpe, asset.id, null, relation.uri, relation.type);
                        }
                    }
                }
            }
            // With no resolvable Solid relation, for example no relations at all or only non-Solid
            // ones, the asset is flagged with RelationToRoot. It is also related as Solid to
            // InternalVirtualRootBinId.
            if (!hasSolid)
            {
                doc.SetEnum(SearchDataSchemaKey.RelationToRoot, RelationType.Solid);
                _IndexRelation(viewOpe, asset.id, InternalVirtualRootBinId, null, RelationType.Solid);
            }

            if (asset.clips != null)
            {
                // Returns the distinct non-empty sourceIds of the clips, or null when the clip
                // list is null.
                IEnumerable<string> getMediaAssetClipIds(IEnumerable<Clip> clips)
                {
                    if (clips == null)
                        return null;
                    return clips.Where(x => !string.IsNullOrEmpty(x.sourceId)).Select(x => x.sourceId).Distinct();
                }
                var allClips = getMediaAssetClipIds(asset.clips);
                // A missing former asset or clip list becomes an empty sequence, so every current
                // source id is treated as new.
                var allClipsFormer = getMediaAssetClipIds(former?.clips) ?? [];
                // A source id already present before keeps its existing relation document under
                // _RelationKey. A new one is indexed as a Clip relation.
                foreach (var (id, idFormer) in allClips.StringZipRestrict1(allClipsFormer, x => x))
                {
                    if (idFormer != null)
                        viewOpe.Keep(_RelationKey(asset.id, id));
                    else
                        _IndexRelation(viewOpe, asset.id, id, null, RelationType.Clip);
                }

                // The index is the clip's position in the current list, and indexInAssetFormer is
                // its position in the former list.
                foreach (var (clip, clipFormer, index, indexInAssetFormer) in asset.clips.IndexedIdZipRestrict1(former?.clips ?? []))
                {
                    if (clip.SafeDeepEquals(clipFormer))
                    {
                        // An unchanged clip that moved is read back from the view and only its
                        // "clip:index" is rewritten. An unchanged clip in the same position is
                        // kept, and a changed or new clip is fully reindexed by _IndexClip.
                        if (index != indexInAssetFormer)
                        {
                            using var doc2 = viewOpe.Get(clip.id);
                            doc2.SetInt("clip:index", index);
                            viewOpe.Save(doc2, "clip");
                        }
                        else
                            viewOpe.Keep(clip.id);

                        var allProps2 = clip.FlattenProperties().ToList();
                        // Unchanged clips still rerun metadata indexing, limited to schemas of
                        // twofold search type with isTagIndexed true, with no target document and
                        // no full text.
                        _IndexMetadata(viewOpe, null, "clip", clip, allProps2, null, schema => schema.type.SearchDataType() == SearchDataType.twofold && schema.isTagIndexed == true);
                    }
                    else
                        _IndexClip(viewOpe, clip, index, asset.projectId);
                }
            }

            // Asset-level attachments are written into the metadata document under the "asset"
            // prefix.
            _IndexAttachment(doc, "asset", asset.attachments);
        }
    }
}
