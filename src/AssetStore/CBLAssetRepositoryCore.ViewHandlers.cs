/*
 * Turns stored documents back into model objects and, for each changed asset, writes derived index
 * documents through a map-view operator: a summary document per asset, plus association, tag,
 * marker and attachment documents. Each handler receives the new and the previous model object,
 * pairs child items with their former counterparts through IdZipRestrict1, and then either keeps
 * an index document through Keep or rebuilds it and saves it through Save under a category name.
 * Metadata properties are written into a shared mutable document by a switch on the schema type.
 * That switch also hands frame size and aspect ratios back to the caller through a context struct
 * passed by ref. A nested provider builds N1QL inner joins for relation-to search and caches one
 * alias and join per related asset id. Alias assets (non-empty aliasOf) get only a summary
 * document that records the alias, and every other handler skips them.
 */
namespace CYLAREX.VALRINEX.Hub.AssetStore
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using global::Couchbase.Lite;
    using global::Microsoft.Extensions.Logging;
    using CYLAREX.VALRINEX.Hub.CBL;
    using CYLAREX.VALRINEX.Hub.CBL.N1ql;
    using CYLAREX.VALRINEX.Hub.CBL.Search;
    using CYLAREX.VALRINEX.Hub.Models;
    using CYLAREX.VALRINEX.Hub.N1ql;
    using Range = CYLAREX.VALRINEX.Hub.Models.Range;

    /// <summary>
    /// Core implementation of Couchbase Lite storage and retrieval for <see cref="Asset"/> objects and associated documents.
    /// This repository centralizes mapping view management, JSON/CBL conversions, and indexing logic used by higher-level
    /// repository wrappers.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Responsibilities:
    /// - Convert between CBL documents and VALRINEX model objects (Asset, MetadataSchemaDocument).
    /// - Create search-friendly index documents with an explicit <c>_type</c> discriminator. All view documents
    ///   written by the map handlers carry a <c>_type</c> property (see CBLAssetRepositoryCore.ViewDocType).
    /// </para>
    /// <para>
    /// Index documents:
    /// - An asset document keyed by <c>asset.id</c> holding the indexed asset and association metadata.
    /// - Association documents keyed by their ids.
    /// - Tag, marker and attachment index documents.
    /// </para>
    /// </remarks>
    public partial class CBLAssetRepositoryCore : IDisposable
    {
        #region Database handlers (map operator suitable handlers for CBLMapView)

        /// <summary>
        /// Reads the docType enum and picks a conversion. Asset and a missing docType both go
        /// through JSON conversion with this.convertOpt, while MetadataSchema uses CBLDocToModel.
        /// The result is typed as object, so callers must type-test it.
        /// </summary>
        private object _ConvertToModelObject(Document doc)
        {
            // Any exception raised while reading docType or while converting is caught here and
            // logged with the document id, and is not rethrown; the method then returns null.
            try
            {
                // A missing docType (null) falls through to the Asset case below; any unrecognized
                // enum value returns null, and so does any conversion failure, which is logged.
                switch (doc.GetNullableEnum<AssetStoreDocType>("docType"))
                {
                    case AssetStoreDocType.Asset:
                        return doc.JsonToModel<Asset>(new() { Options = this.convertOpt });
                    case AssetStoreDocType.MetadataSchema:
                        return doc.CBLDocToModel<MetadataSchemaDocument>();
                                                                                                                  
                    case null:
                        //Couchbaseの新しいバージョンで_sysc:xattrsの格納を始めたため、
                        //docTypeを持たないドキュメントを暗黙的にAssetとして扱う
                        return doc.JsonToModel<Asset>(new() { Options = this.convertOpt });
                    // Unknown enum values leave the switch and reach the final return null without
                    // logging anything.
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                logger.LogWarning(e, $"Document '{doc.Id}' could not be converted to its model.");
            }
            return null;
        }

        /// <summary>
        /// Map operator handler invoked by <see cref="CBLMapView"/> when the adapter documents are modified.
        /// This handler inspects the modified model object and dispatches it to the appropriate update helpers.
        /// </summary>
        /// <param name="obj">The newly modified model object (could be null).</param>
        /// <param name="formerObj">The previous model object (could be null).</param>
        /// <param name="viewOpe">Map operator used by the mapping handlers to save or keep index documents.</param>
        private void _UpdateViewWithModified(object obj, object formerObj, CBLMapView.IOperator viewOpe)
        {
            // Only Asset objects produce output; a null obj or any other model type, such as
            // MetadataSchemaDocument, saves nothing.
            if (obj is Asset asset)
            {
                var formerAsset = formerObj as Asset;
                // The summary document reuses asset.id as its own id, so one asset maps to one
                // summary document; the using declaration disposes it at the end of this block,
                // after Save.
                using var mutableDoc = new MutableDocument(asset.id);
                // Two separate markers are written: the view discriminator under ViewDocTypeKey,
                // and the docType enum that _ConvertToModelObject switches on.
                mutableDoc.SetString(this.ViewDocTypeKey, ViewDocType.Asset.ToString());
                mutableDoc.SetEnum("docType", AssetStoreDocType.Asset);

                if (string.IsNullOrEmpty(asset.aliasOf))
                {
                    // The same builder is handed to the metadata call and to every association
                    // call below, so all full-text strings of one asset accumulate in a single
                    // buffer.
                    var fullText = new StringBuilder();

                    this._IndexAssetMetadata(viewOpe, mutableDoc, asset, formerAsset, fullText);

                    // Keep several field associated with an asset.
                    // It's useful for relation-to search.
                    foreach (AssociationType type in Enum.GetValues(typeof(AssociationType)))
                    {
                        // Only the Original association is indexed with isDetail false; every
                        // other AssociationType value is indexed with isDetail true.
                        bool isDetail = type != AssociationType.Original;
                        this._IndexAssociationMetadata(viewOpe, mutableDoc, asset, type, isDetail, fullText);
                    }
                }
                else
                {
                    // alias
                    mutableDoc.SetString(SearchDataSchemaKey.AliasOf, asset.aliasOf);
                }

                // Save runs for both branches, so an alias asset still gets a summary document
                // carrying just the discriminators and its aliasOf value.
                viewOpe.Save(mutableDoc, "metadata");
            }
        }
        /// <summary>
        /// Writes one index document per association of a non-alias asset, using the association id
        /// as the document id; an asset with a null associations list writes nothing.
        /// </summary>
        private void _UpdateViewWithModifiedAssociation(object obj, object formerObj, CBLMapView.IOperator viewOpe)
        {
            if (obj is Asset asset && string.IsNullOrEmpty(asset.aliasOf)
                    && (asset.associations != null))
            {
                var formerAsset = formerObj as Asset;
                // formerAsset is null when there was no previous object, so the null-conditional
                // passes a null former list for the pairing.
                foreach(var (association, formerAssociation) in asset.associations.IdZipRestrict1(formerAsset?.associations))
                {
                    // An association that deep-equals its former counterpart is kept through Keep
                    // rather than rewritten; a new or changed one is rebuilt below.
                    if (association.SafeDeepEquals(formerAssociation))
                    {
                        viewOpe.Keep(association.id);
                    }
                    else
                    {
                        using var mutableDoc = new MutableDocument(association.id);
                        mutableDoc.SetString(this.ViewDocTypeKey, ViewDocType.Assoc.ToString());
                        // The uri goes through StoreAndIndexUriForEq, while the owning asset's
                        // type is copied onto each association document under asset:type.
                        mutableDoc.StoreAndIndexUriForEq("uri", association.uri);
                        mutableDoc.SetOrNoneEnum("type", association.type);
                        mutableDoc.SetOrNone("fileId", association.fileId);
                        mutableDoc.SetOrNone("diskId", association.diskId);
                        mutableDoc.SetOrNoneEnum("asset:type", asset.assetType);
                        viewOpe.Save(mutableDoc, "association");
                    }
                }
            }
        }
        /// <summary>
        /// Indexes markers at three levels: on the asset itself, then per association and per clip,
        /// each level tagged with a holder kind and holder id.
        /// </summary>
        private void _UpdateViewWithModifiedMarker(object obj, object formerObj, CBLMapView.IOperator viewOpe)
        {
            if(obj is Asset asset && string.IsNullOrEmpty(asset.aliasOf))
            {
                var formerAsset = formerObj as Asset;
                // The asset is passed both as the owning asset and as the marker holder, with a
                // null kind and null id because these markers sit directly on the asset.
                _IndexMarkers(viewOpe, asset, asset, formerAsset, null, null);
                foreach (var (association, formerAssociation) in asset.associations.IdZipRestrict1(formerAsset?.associations))
                {
                    this._IndexMarkers(viewOpe, asset, association, formerAssociation, "association", association.id);
                }
                foreach (var (clip, formerClip) in asset.clips.IdZipRestrict1(formerAsset?.clips))
                {
                    this._IndexMarkers(viewOpe, asset, clip, formerClip, "clip", clip.id);
                }
            }
        }
        /// <summary>
        /// Walks every holder that has attachments and writes or keeps one index document per
        /// attachment, linking it to its holder through a foreign key.
        /// </summary>
        private void _UpdateViewWithModifiedAttachment(object obj, object formerObj, CBLMapView.IOperator viewOpe)
        {
            if (obj is Asset asset && string.IsNullOrEmpty(asset.aliasOf))
            {
                var formerAsset = formerObj as Asset;
                // Current and former holders are flattened the same way so that IdZipRestrict1 can
                // pair them up.
                foreach (var (holder, formerHolder) in asset.FlattenNotEmptyAttachmentHolder().IdZipRestrict1(formerAsset?.FlattenNotEmptyAttachmentHolder()))
                {
                    // A holder that is not an Association, Clip or Marker leaves both key and
                    // value null, and its attachments are indexed without a foreign holder link.
                    string foreignHolderKey = null;
                    string foreignHolderValue = null;
                    if (holder is Association association)
                    {
                        foreignHolderKey = "association:id";
                        foreignHolderValue = association.id;
                    }
                    else if (holder is Clip clip)
                    {
                        foreignHolderKey = "clip:id";
                        foreignHolderValue = clip.id;
                    }
                    else if (holder is Marker marker)
                    {
                        foreignHolderKey = "marker:id";
                        foreignHolderValue = marker.id;
                    }

                    foreach (var (attachment, formerAttachment) in holder.attachments.IdZipRestrict1(formerHolder?.attachments))
                    {
                        // An attachment that deep-equals its former counterpart is kept; only new
                        // or changed ones are rebuilt through _IndexAttachment.
                        if (attachment.SafeDeepEquals(formerAttachment))
                        {
                            viewOpe.Keep(attachment.id);
                        }
                        else
                        {
                            this._IndexAttachment(viewOpe, attachment, asset, foreignHolderKey, foreignHolderValue);
                        }
                    }
                }
            }
        }

        #endregion

        #region Metadata utilities

        /// <summary>
        /// State shared by the properties of one holder while they are indexed.
        /// </summary>
        private struct UpdateAssetIndexContext
        {
            /// <summary>
            /// The target document; the StringA branch is the only one that writes to it through a
            /// null-conditional call.
            /// </summary>
            public MutableDocument? doc;
            public CBLMapView.IOperator viewOpe;
            public StringBuilder? fullText;
            /// <summary>
            /// Read only by the StringA branch: when it is a Clip, each tag document also records
            /// the clip id.
            /// </summary>
            public IIDHolder? inherited;
            /// <summary>
            /// These three are output slots that the FAR and Size branches fill when the metadata
            /// key matches a known video key.
            /// </summary>
            public Size? frameSize;
            public Fraction? pixelAspect;
            public Fraction? frameAspect;
        }

        /// <summary>
        /// Packs the ref arguments into a context struct, runs the converter, and copies the three
        /// outputs back. Because the struct starts with the caller's values, a property that
        /// matches none of the video keys returns them unchanged; a Size property keyed
        /// video.frameSize returns with frameSize set.
        /// </summary>
        private void _IndexMetadataValue(MetadataSchema schema, string key, MetadataProperty md, MetadataProperty linkedProp, ref Size? frameSize, ref Fraction? pixelAspect, ref Fraction? frameAspect, MutableDocument? doc, CBLMapView.IOperator viewOpe, StringBuilder? fullText, IIDHolder? inherited)
        {
            var state = new UpdateAssetIndexContext { doc = doc, viewOpe = viewOpe, fullText = fullText, inherited = inherited, frameSize = frameSize, pixelAspect = pixelAspect, frameAspect = frameAspect };
            _ConvertPropertyToCBLDoc(schema, key, md, linkedProp, ref state);
            (frameSize, pixelAspect, frameAspect) = (state.frameSize, state.pixelAspect, state.frameAspect);
        }

        /// <summary>
        /// Writes one metadata property under key, with the method chosen by the search data type
        /// of the schema. A type that has no case here writes nothing.
        /// </summary>
        private void _ConvertPropertyToCBLDoc(MetadataSchema schema, string key, MetadataProperty md, MetadataProperty linkedProp, ref UpdateAssetIndexContext state)
        {
            // md.value is a nullable JsonElement, so reading Value throws
            // InvalidOperationException if it holds no value.
            System.Text.Json.JsonElement value = md.value.Value;
            switch (schema.type.SearchDataType())
            {
                // For ObjectId, non-empty strings are added to the full-text buffer when the
                // schema asks for it, and empty strings are still stored.
                case SearchDataType.ObjectId:
                    {
                        string stringValue = value.GetString();
                        if (schema.isFullTextIndexed == true && !String.IsNullOrEmpty(stringValue))
                        {
                            state.fullText?.AppendLine(stringValue);
                        }
                        // Schemas with choices or exact-match-only store the plain string; every
                        // other schema goes through StoreAndIndex.
                        if (schema.choices != null || schema.isOnlyExactMatch == true)
                        {
                            state.doc.SetString(key, stringValue);
                        }
                        else
                        {
                            state.doc.StoreAndIndex(key, stringValue);
                        }
                    }
                    break;
                case SearchDataType.Bool:
                    state.doc.SetBoolean(key, value.GetBoolean());
                    break;
                case SearchDataType.Int:
                    state.doc.SetInt(key, value.GetInt32());
                    break;
                // Signed, bool and double values use the plain CBL setters, while unsigned values
                // go through the StoreAndIndex helpers.
                case SearchDataType.Uint:
                    state.doc.StoreAndIndex(key, value.GetUInt32());
                    break;
                case SearchDataType.Int64:
                    state.doc.SetLong(key, value.GetInt64());
                    break;
                case SearchDataType.Uint64:
                    state.doc.StoreAndIndex(key, value.GetUInt64());
                    break;
                case SearchDataType.Double:
                    state.doc.SetDouble(key, value.GetDouble());
                    break;
                case SearchDataType.Date:
                    // A string that does not parse writes nothing; parsed values become UTC, and a
                    // value of Unspecified kind is treated as local time by ToUniversalTime.
                    if (DateTime.TryParse(value.GetString(), out DateTime dt))
                    {
                        state.doc.SetDate(key, new DateTimeOffset(dt.ToUniversalTime()));
                    }
                    break;
                case SearchDataType.DAR:
                    {
                        // The linked property is used as the frame rate only when its own type is
                        // FAR; otherwise null is passed.
                        Fraction linkedFar = linkedProp?.type.SearchDataType() == SearchDataType.FAR ? linkedProp.value.JsonElementTo<Fraction>() : null;
                        Position pos = value.JsonElementTo<Position>();
                        state.doc.StoreAndIndex(key, pos, linkedFar);
                    }
                    break;
                case SearchDataType.DR:
                    {
                        Fraction linkedFar = linkedProp?.type.SearchDataType() == SearchDataType.FAR ? linkedProp.value.JsonElementTo<Fraction>() : null;
                        Range range = value.JsonElementTo<Range>();
                        state.doc.StoreAndIndex(key, range, linkedFar);
                    }
                    break;
                case SearchDataType.TimeCode:
                    {
                        TimeCode timeCode = value.JsonElementTo<TimeCode>();
                        state.doc.StoreAndIndex(key, timeCode);
                    }
                    break;
                case SearchDataType.FAR:
                    {
                        // Stored with schema.decimalPlaces. The capture below tests md.key, not
                        // the key parameter, to decide which aspect slot to fill.
                        LongFraction far = value.JsonElementTo<LongFraction>();
                        state.doc.StoreAndIndex(key, far, schema.decimalPlaces);
                        if (md.key == "video.pixelAspectRatio")
                        {
                            state.pixelAspect = far;
                        }
                        else if (md.key == "video.frameAspectRatio")
                        {
                            state.frameAspect = far;
                        }
                    }
                    break;
                case SearchDataType.Size:
                    {
                        FrameSize size = value.JsonElementTo<FrameSize>();
                        state.doc.StoreAndIndex(key, size);
                        if (md.key == "video.frameSize")
                        {
                            state.frameSize = size;
                        }
                    }
                    break;
                case SearchDataType.StringA:
                    {
                        // Tag-indexed schemas also emit one tag document per distinct non-empty
                        // value. For example, the array a, b, a and an empty string gives two tag
                        // documents, a and b; the empty string is left out of the tags and out of
                        // the full text.
                        bool isTaggedKey = schema.isTagIndexed == true;
                        HashSet<string> containTags = (isTaggedKey ? new() : null);
                        string taggedKey = (isTaggedKey ? this.ConvertTagKey(key) : null);

                        MutableArrayObject children = new();
                        MutableArrayObject keywords = new();
                        foreach (var vel in value.EnumerateArray())
                        {
                            string stringValue = vel.GetString();
                            if (string.IsNullOrEmpty(stringValue) == false)
                            {
                                if (isTaggedKey && containTags!.Add(stringValue))
                                {
                                    // No id is given, so each tag document receives a generated
                                    // id.
                                    using var tagDoc = new MutableDocument();
                                    tagDoc.SetString(ViewDocTypeKey, ViewDocType.Tag.ToString());
                                    tagDoc.StoreAndIndexTag(taggedKey, stringValue);
                                    if (state.inherited is Clip clip)
                                    {
                                        tagDoc.SetOrNone("tag:clip:id", clip.id);
                                    }
                                    state.viewOpe.Save(tagDoc, "tag");
                                }

                                if (schema.isFullTextIndexed == true)
                                {
                                    state.fullText?.AppendLine(stringValue);
                                }
                            }

                            // This runs for every element, including null or empty strings, so
                            // children keeps the full array.
                            children.StoreAndIndex(keywords, stringValue);
                        }

                        // For a tag-indexed key with an empty array, nothing is written on the
                        // owning document; other keys store an empty array.
                        if (isTaggedKey == true && children.Count <= 0)
                        {
                            return;
                        }

                        // state.doc may be null in this branch only, so tags can be emitted without an
                        // owning document.
                        state.doc?.StoreAndIndex(key, children, keywords);
                    }
                    break;
                case SearchDataType.UintA:
                    // Each array case hands _IndexArray a lambda that converts one element and
                    // appends it to children.
                    this._IndexArray(state.doc, key, in value, (children, element) =>
                    {
                        children.StoreAndIndex(element.GetUInt32());
                    });
                    break;
                case SearchDataType.IntA:
                    this._IndexArray(state.doc, key, in value, (children, element) =>
                    {
                        children.AddInt(element.GetInt32());
                    });
                    break;
                case SearchDataType.Uint64A:
                    this._IndexArray(state.doc, key, in value, (children, element) =>
                    {
                        children.StoreAndIndex(element.GetUInt64());
                    });
                    break;
                case SearchDataType.Int64A:
                    this._IndexArray(state.doc, key, in value, (children, element) =>
                    {
                        children.AddLong(element.GetInt64());
                    });
                    break;
                case SearchDataType.BoolA:
                    this._IndexArray(state.doc, key, in value, (children, element) =>
                    {
                        children.AddBoolean(element.GetBoolean());
                    });
                    break;
                case SearchDataType.DoubleA:
                    this._IndexArray(state.doc, key, in value, (children, element) =>
                    {
                        children.AddDouble(element.GetDouble());
                    });
                    break;
                case SearchDataType.DateA:
                    this._IndexArray(state.doc, key, in value, (children, element) =>
                    {
                        // Each date element is converted with ToDateTimeOffsetAsUTC before it is
                        // appended.
                        children.AddDate(element.ToDateTimeOffsetAsUTC());
                    });
                    break;
                case SearchDataType.DARA:
                    {
                        // The linked frame rate is resolved once, outside the lambda, and shared
                        // by every element.
                        Fraction linkedFar = linkedProp?.type.SearchDataType() == SearchDataType.FAR ? linkedProp.value.JsonElementTo<Fraction>() : null;
                        this._IndexArray(state.doc, key, in value, (children, element) =>
                        {
                            Position pos = element.JsonElementTo<Position>();
                            children.StoreAndIndex(pos, linkedFar);
                        });
                    }
                    break;
                case SearchDataType.DRA:
                    {
                        Fraction linkedFar = linkedProp?.type.SearchDataType() == SearchDataType.FAR ? linkedProp.value.JsonElementTo<Fraction>() : null;
                        this._IndexArray(state.doc, key, in value, (children, element) =>
                        {
                            Range range = element.JsonElementTo<Range>();
                            children.StoreAndIndex(range, linkedFar);
                        });
                    }
                    break;
                case SearchDataType.TimeCodeA:
                    this._IndexArray(state.doc, key, in value, (children, element) =>
                    {
                        TimeCode timeCode = element.JsonElementTo<TimeCode>();
                        children.StoreAndIndex(timeCode);
                    });
                    break;
                case SearchDataType.FARA:
                    this._IndexArray(state.doc, key, in value, (children, element) =>
                    {
                        LongFraction far = element.JsonElementTo<LongFraction>();
                        children.StoreAndIndex(far, schema.decimalPlaces);
                    });
                    break;
                case SearchDataType.SizeA:
                    this._IndexArray(state.doc, key, in value, (children, element) =>
                    {
                        FrameSize size = element.JsonElementTo<FrameSize>();
                        children.StoreAndIndex(size);
                    });
                    break;
            }
        }
        #endregion

        private partial class SearchInfoProvider : IN1qlSearchInfoProvider
        {
            /// <summary>
            /// The owning repository, used here for its ViewDocTypeKey.
            /// </summary>
            private CBLAssetRepositoryCore core;
            private CBLMapView view;
            private IN1qlJoin tagJoin;
            /// <summary>
            /// Maps a related asset id to the alias and inner join created for it, so repeated keys
            /// for the same asset reuse one join.
            /// </summary>
            private Dictionary<string, (string, IN1qlJoin)> relToJoins;
            private Dictionary<string, (string, IN1qlJoin)> relToOuterJoins;
            private List<IN1qlJoin> joins;
            private bool selectDistinct;
            /// <summary>
            /// These fixed prefixes name the N1QL data-source aliases; relation joins add a counter
            /// suffix to relto.
            /// </summary>
            string tagAlias => "tag";
            string relToAlias => "relto";
            string relToOuterAlias => "relout";
            public string AssetAlias { get; }
            /// <summary>
            /// Returns a fresh array of the registered joins, or null if AddJoin has never been
            /// called.
            /// </summary>
            public IN1qlJoin[] Joins => this.joins?.ToArray();
            public string AggregateCountAlias => "_count";
            /// <summary>
            /// Creates the list lazily and skips a join already present. On interface types, ==
            /// compares references, so adding the same instance twice leaves one entry. The
            /// argument is returned so that callers can use it inline.
            /// </summary>
            public IN1qlJoin AddJoin(IN1qlJoin join)
            {
                this.joins ??= new();
                if (!this.joins.Exists(x => x == join))
                {
                    this.joins.Add(join);
                }
                return join;
            }
            /// <summary>
            /// Expects a key of the form RelationTo, a colon, an asset id and optional further
            /// colon parts. For {RelationTo}:X:title the asset id is X; a key with another prefix,
            /// or an empty id as in {RelationTo}::title, returns false.
            /// </summary>
            private bool GetRelationToAlias(string schemaKey, out RelationJoinInfo result)
            {
                if (!schemaKey.StartsWith(SearchDataSchemaKey.RelationTo + ":"))
                {
                    result = null;
                    return false;
                }

                string assetid = schemaKey[(SearchDataSchemaKey.RelationTo.Length + 1)..].Split(':')[0];
                if (string.IsNullOrEmpty(assetid))
                {
                    result = null;
                    return false;
                }

                this.relToJoins ??= new();
                if (!this.relToJoins.TryGetValue(assetid, out var joinInfo))
                {
                    // The alias number is the cache count before the insert, so the first related
                    // asset gets relto0, the next relto1, and so on.
                    joinInfo.Item1 = $"{this.relToAlias}{this.relToJoins.Count}";
                    // The join matches the document id of the asset alias with that of the new
                    // alias, restricted to documents whose discriminator is Relation.
                    var onClause = CBLMapView.DocIdName.ToN1qlPropExpr(AssetAlias).EqualTo(CBLMapView.DocIdName.ToN1qlPropExpr(joinInfo.Item1))
                        .And(this.core.ViewDocTypeKey.ToN1qlPropExpr(joinInfo.Item1).EqualTo(ViewDocType.Relation.ToN1qlExpr()));
                    joinInfo.Item2 = N1qlJoin.InnerJoin(N1qlDataSource.Database().As(joinInfo.Item1)).On(onClause);
                    // The join is only cached here; this method does not add it to the joins list.
                    this.relToJoins.Add(assetid, joinInfo);
                }

                result = new()
                {
                    assetId = assetid,
                    alias = joinInfo.Item1,
                    join = joinInfo.Item2,
                };
                return true;
            }
        }
    }
}
