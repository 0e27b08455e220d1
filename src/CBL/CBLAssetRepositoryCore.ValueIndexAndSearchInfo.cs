/*
 * Turns stored assets into search view documents, and turns search keys into N1QL query pieces for
 * those documents. On the indexing side, IndexAssetAttachments walks an asset's attachment holders
 * against the former version, then either keeps unchanged attachment documents or reindexes them.
 * IndexMetadataValue writes one metadata value into the view document carried by
 * UpdateAssetIndexContext, choosing the storage form from the schema's search data type. On the
 * query side, SearchInfoProvider resolves each search key to a document key, alias and schema, and
 * lazily builds the joins that relation and tag keys need. Joins and aliases accumulate on one
 * provider instance, so its answers depend on which keys it has already resolved.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using Couchbase.Lite;
using CYLAREX.VALRINEX.Hub.CBL;
using CYLAREX.VALRINEX.Hub.CBL.Search;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.N1ql;
using Range = CYLAREX.VALRINEX.Hub.Models.Range;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    public partial class CBLAssetRepositoryCore : IDisposable
    {
        /// <summary>
        /// Does nothing for objects that are not assets, or for alias assets, so no attachment
        /// document of theirs is kept or reindexed here. formerObj is the previous version compared
        /// against, which lets unchanged attachments keep their existing view documents.
        /// </summary>
        private void IndexAssetAttachments(object obj, object? formerObj, CBLMapView.IOperator viewOpe)
        {
            if (obj is Asset new_asset && string.IsNullOrEmpty(new_asset.aliasOf))
            {
                // Null when formerObj is null or not an Asset; that null is then passed on as the
                // former side of each pairing.
                Asset? former_asset = formerObj as Asset;

                // Item1 is the holder from the new asset and Item2 its counterpart from the former
                // asset, which may be null.
                foreach (var attachmentHolders in new_asset.FlattenNotEmptyAttachmentHolder()
                        .IdZipRestrict1(former_asset?.FlattenNotEmptyAttachmentHolder()))
                {
                    // Holders of any type other than Association, Clip or Marker leave both null,
                    // so their attachments are indexed with no owner key or id.
                    string? idKey = null;
                    string? id = null;

                    if (attachmentHolders.Item1 is Association association)
                    {
                        idKey = "association:id";
                        id = association.id;
                    }
                    else if (attachmentHolders.Item1 is Clip clip)
                    {
                        idKey = "clip:id";
                        id = clip.id;    
                    }
                    else if (attachmentHolders.Item1 is Marker marker)
                    {
                        idKey = "marker:id";
                        id = marker.id;
                    }

                    // Attachments inside each holder are paired the same way; Item2 is null when
                    // the former holder is missing, hence the null-conditional access.
                    foreach (var attachments in attachmentHolders.Item1.attachments.IdZipRestrict1(
                        attachmentHolders.Item2?.attachments))
                    {
                        // An attachment equal to its former version keeps its existing view
                        // document through Keep. Any difference writes a fresh document through
                        // _IndexAttachment, using the owner key and id chosen above.
                        if (attachments.Item1.SafeDeepEquals(attachments.Item2))
                        {
                            // Conservo il documento...
                            viewOpe.Keep(attachments.Item1.id);
                        }
                        else
                        {
                            _IndexAttachment(viewOpe, attachments.Item1, new_asset, idKey, id);
                        }
                    }
                }
            }        
        }

        /// <summary>
        /// Writes one metadata value into state.doc under key, in a form chosen by the schema's
        /// search data type. Signed numbers, booleans and doubles use plain setters, while unsigned
        /// numbers, non-exact strings and the structured types go through StoreAndIndex overloads.
        /// It also feeds the full-text buffer, emits separate tag documents, and records reference
        /// aspect ratios and frame size on state. linkedProp only matters for position and range
        /// values, where a Fraction-typed linked property supplies the time fraction.
        /// </summary>
        private void IndexMetadataValue(MetadataSchema schema, string key, MetadataProperty md, 
            MetadataProperty? linkedProp, ref UpdateAssetIndexContext state)
        {
            // md.value must be present; if it is null, the .Value access throws before anything is
            // written.
            var value = md.value!.Value;

            switch (schema.type.SearchDataType())
            {
                // Types mapped to Ignore leave the document untouched.
                case SearchDataType.Ignore:
                    break;

                case SearchDataType.String:
                    {
                        var val = value.GetString();
                        // The full-text buffer only grows when the schema asks for it and the
                        // string is neither null nor empty; when state.fullText is null, nothing
                        // is collected.
                        if (schema.isFullTextIndexed.GetValueOrDefault(false) && !string.IsNullOrEmpty(val))
                        {
                            state.fullText?.AppendLine(val);
                        }

                        // Entro qua se deve essere memorizzata senza indicizzazione oppure per match esatti...
                        if (schema.choices != null || schema.isOnlyExactMatch.GetValueOrDefault())
                        {
                            // Strings with a fixed choice list or the exact-match-only flag are
                            // stored as plain values; all other strings go through the string
                            // overload of StoreAndIndex.
                            state.doc.SetString(key, val);
                        }
                        else
                        {
                            state.doc.StoreAndIndex(key, val);
                        }
                    }
                    break;

                case SearchDataType.Boolean:
                    // Potrei indicizzarli ma non ha senso...
                    state.doc.SetBoolean(key, value.GetBoolean());

                    break;

                case SearchDataType.Int:
                    state.doc.SetInt(key, value.GetInt32());
                    break;

                // Unsigned values, unlike the signed Int and Long cases, are written through
                // StoreAndIndex rather than a plain setter.
                case SearchDataType.UInt:
                    state.doc.StoreAndIndex(key, value.GetUInt32());
                    break;

                case SearchDataType.Long:
                    state.doc.SetLong(key, value.GetInt64());
                    break;

                case SearchDataType.ULong:
                    state.doc.StoreAndIndex(key, value.GetUInt64());
                    break;

                case SearchDataType.Double:
                    state.doc.SetDouble(key, value.GetDouble());
                    break;
                
                case SearchDataType.DateTime:
                    // A string that DateTime.TryParse rejects stores nothing under key. A parsed
                    // value is converted to UTC first, so an input of 10:00+02:00 is saved as
                    // 08:00 UTC.
                    if (DateTime.TryParse(value.GetString(), out var value_dt))
                    {
                        state.doc.SetDate(key, value_dt.ToUniversalTime());                    
                    }

                    break;

                case SearchDataType.Position:
                    {
                        // Capire il fraction di riferimento...
                        Fraction? timeFrac = linkedProp?.type.SearchDataType() == SearchDataType.Fraction
                            ? linkedProp!.value.JsonElementTo<Fraction>() : null;
                        // The time fraction comes from linkedProp only when that property is
                        // itself Fraction-typed; otherwise StoreAndIndex receives null.
                        var position = value.JsonElementTo<Position>();
                        state.doc.StoreAndIndex(key, position, timeFrac);
                        break;
                    }

                case SearchDataType.Range:
                    {
                        Fraction? timeFrac = linkedProp?.type.SearchDataType() == SearchDataType.Fraction
                            ? linkedProp!.value.JsonElementTo<Fraction>() : null;
                        // Ranges follow the same linked-fraction rule as positions.
                        var range = value.JsonElementTo<Range>();
                        state.doc.StoreAndIndex(key, range, timeFrac);
                        break;
                    }

                case SearchDataType.TimeCode:
                    {
                        var tc = value.JsonElementTo<TimeCode>();
                        state.doc.StoreAndIndex(key, tc);
                    }
                    break;

                case SearchDataType.Fraction:
                    {
                        // Stored with schema.decimalPlaces. The checks below test md.key rather
                        // than key, so the pixel and frame aspect ratios are recorded on state by
                        // their metadata key, whatever document key they are written under.
                        var frac = value.JsonElementTo<LongFraction>();
                        state.doc.StoreAndIndex(key, frac, schema.decimalPlaces);

                        // Valori di riferimento...
                        if (md.key == "video.pixelAspectRatio")
                        {
                            state.pixelAspect = frac;                        
                        }
                        else if (md.key == "video.frameAspectRatio")
                        {
                            state.frameAspect = frac;
                        }
                    }
                    break;

                case SearchDataType.FrameSize:
                    {
                        var frameSize = value.JsonElementTo<FrameSize>();
                        state.doc.StoreAndIndex(key, frameSize);

                        // Only the video.frameSize property is remembered on state, alongside the
                        // aspect ratios captured in the Fraction case.
                        if (md.key == "video.frameSize")
                        {
                            state.frameSize = frameSize;
                        }
                    }
                    break;

                case SearchDataType.Tags:
                    {
                        // Tag...
                        bool isTagIndexed = schema.isTagIndexed.GetValueOrDefault(false);
                        // With tag indexing on, tagHash ensures one tag document per distinct
                        // value, and tagKey is the converted key those documents store the tag
                        // under.
                        HashSet<string>? tagHash = isTagIndexed ? new HashSet<string>() : null;
                        string? tagKey = isTagIndexed ? ConvertTagKey(key) : null;

                        // children and index_children are filled together by the array overload of
                        // StoreAndIndex. Every array item is added, including null, empty and
                        // repeated ones, because that call sits outside the non-empty check.
                        MutableArrayObject children = new MutableArrayObject();
                        MutableArrayObject index_children = new MutableArrayObject();

                        foreach (var item in value.EnumerateArray())
                        {
                            var tag = item.GetString();
                            if (!string.IsNullOrEmpty(tag))
                            {
                                // Add returns false for a repeat, so tags ["a","b","a"] create two
                                // tag documents while all three items still reach children.
                                if (isTagIndexed && (tagHash!.Add(tag)))
                                {
                                    // Lo aggiungo anche come documento...
                                    using var tag_doc = new MutableDocument();
                                    // Each tag document is typed Tag, the type the tag join in
                                    // GetSpecialGroupInfo filters on, and it carries the clip id
                                    // when the value belongs to a clip.
                                    tag_doc.SetString(ViewDocTypeKey, ViewDocType.Tag.ToString());
                                    tag_doc.StoreAndIndexTag(tagKey!, tag);
                                    if (state.inherited is Clip clip)
                                    {
                                        tag_doc.SetOrNone("tag:clip:id", clip.id);
                                    }
                                    // Non ho anche l'id del documento asset.
                                    // Recupero solo quando devo salvare nel db...
                                    state.viewOpe.Save(tag_doc, "tag");                                                               
                                }

                                // Aggiungo anche il FTC...            
                                if (schema.isFullTextIndexed.GetValueOrDefault(false))
                                {
                                    state.fullText?.AppendLine(tag);
                                }
                            }

                            children.StoreAndIndex(index_children, tag);
                        }

                        // With tag indexing on, an empty input array leaves the key absent instead
                        // of storing an empty array; without tag indexing, an empty array is still
                        // stored.
                        if (isTagIndexed && children.Count <= 0)
                        {
                            // Nulla aggiunto... non è necessario memorizzare un array vuoto...
                            break;
                        }

                        state.doc?.StoreAndIndex(key, children, index_children);
                    }
                    break;
                
                // Each array type goes through _IndexArray with a callback that appends one JSON
                // element to the child array. Signed, boolean and double elements use plain Add
                // calls, while unsigned and structured elements use StoreAndIndex.
                case SearchDataType.IntArray:
                    _IndexArray(state.doc, key, in value, (children, element) =>
                    {
                        children.AddInt(element.GetInt32());
                    });
                    break;

                case SearchDataType.UIntArray:
                    _IndexArray(state.doc, key, in value, (children, element) =>
                    {
                        children.StoreAndIndex(element.GetUInt32());
                    });
                    break;

                case SearchDataType.LongArray:
                    _IndexArray(state.doc, key, in value, (children, element) =>
                    {
                        children.AddLong(element.GetInt64());
                    });
                    break;

                case SearchDataType.ULongArray:
                    _IndexArray(state.doc, key, in value, (children, element) =>
                    {
                        children.StoreAndIndex(element.GetUInt64());
                    });
                    break;

                case SearchDataType.BooleanArray:
                    _IndexArray(state.doc, key, in value, (children, element) =>
                    {
                        children.AddBoolean(element.GetBoolean());
                    });
                    break;

                case SearchDataType.DoubleArray:
                    _IndexArray(state.doc, key, in value, (children, element) =>
                    {
                        children.AddDouble(element.GetDouble());
                    });
                    break;

                // Each date element is turned into a UTC DateTimeOffset by ToDateTimeOffsetAsUTC
                // before it is added.
                case SearchDataType.DateTimeArray:
                    _IndexArray(state.doc, key, in value, (children, element) =>
                    {
                        children.AddDate(element.ToDateTimeOffsetAsUTC());
                    });
                    break;

                case SearchDataType.PositionArray:
                    {
                        // The time fraction is read once, before the loop, and shared by every
                        // position in the array.
                        var timeFrac = linkedProp?.type.SearchDataType() == SearchDataType.Fraction 
                            ? linkedProp!.value.JsonElementTo<Fraction>() : null;
                        _IndexArray(state.doc, key, value, (children, element) =>
                        {
                            children.StoreAndIndex(element.JsonElementTo<Position>(), timeFrac);
                        });
                        break;
                    }

                case SearchDataType.RangeArray:
                    {
                        var timeFrac = linkedProp?.type.SearchDataType() == SearchDataType.Fraction 
                            ? linkedProp!.value.JsonElementTo<Fraction>() : null;
                        _IndexArray(state.doc, key, value, (children, element) =>
                        {
                            children.StoreAndIndex(element.JsonElementTo<Range>(), timeFrac);
                        });
                        break;
                    }

                case SearchDataType.TimeCodeArray:
                    _IndexArray(state.doc, key, value, (children, element) =>
                    {
                        children.StoreAndIndex(element.JsonElementTo<TimeCode>());
                    });
                    break;
                    
                // Each fraction element uses the schema's decimalPlaces, like the single Fraction
                // case.
                case SearchDataType.FractionArray:
                    _IndexArray(state.doc, key, value, (children, element) =>
                    {
                        children.StoreAndIndex(element.JsonElementTo<LongFraction>(), schema.decimalPlaces);
                    });
                    break;

                case SearchDataType.FrameSizeArray:
                    _IndexArray(state.doc, key, value, (children, element) =>
                    {
                        children.StoreAndIndex(element.JsonElementTo<FrameSize>());
                    });
                    break;
            }
        }

        private partial class SearchInfoProvider : N1ql.IN1qlSearchInfoProvider
        {
            /// <summary>
            /// core supplies the schema lookup, key conversions and document type key; view
            /// supplies the database that names full-text indexes.
            /// </summary>
            private CBLAssetRepositoryCore core;
            private CBLMapView view;
            /// <summary>
            /// Alias prefixes: the tag join uses "tag" as is, while relation joins append a
            /// counter, giving relto0, relto1 and relout0, relout1.
            /// </summary>
            private string tagAlias => "tag";
            private string relToAlias => "relto";
            private string relToOuterAlias => "relout";

            public string AssetAlias { get; }
            /// <summary>
            /// Returns a snapshot array of the joins registered through AddJoin, or null when none
            /// has been added.
            /// </summary>
            public IN1qlJoin[]? Joins => joins?.ToArray();
            public string AggregateCountAlias => "_count";

            /// <summary>
            /// Built lazily by GetSpecialGroupInfo and then reused, so a query has at most one tag
            /// join however many tag keys it groups by.
            /// </summary>
            private IN1qlJoin? tagJoin;
            /// <summary>
            /// Keyed by related asset id; each entry keeps the alias and join made for that id, so
            /// repeated keys for the same asset reuse them.
            /// </summary>
            private Dictionary<string, (string alias, IN1qlJoin join)>? relToJoins;
            private Dictionary<string, (string alias, IN1qlJoin join)>? relToOuterJoins;
            private List<IN1qlJoin>? joins;

            private bool selectDistinct;

            /// <summary>
            /// Registers a join once by reference identity: passing the same instance twice keeps
            /// one entry, while two equal but distinct instances are both kept. The argument is
            /// returned, so callers can assign and register in one expression.
            /// </summary>
            public IN1qlJoin AddJoin(IN1qlJoin join)
            {
                joins ??= new List<IN1qlJoin>();
                if (!joins.Exists(x => object.ReferenceEquals(x, join)))
                {
                    joins.Add(join);
                }

                return join;
            }

            /// <summary>
            /// Recognises keys made of the RelationTo prefix, a colon, an asset id and optional
            /// further segments, and maps them to a per-asset inner join alias. For example, a key
            /// whose text after the prefix is "A7:title" yields asset id "A7". Returns false for
            /// other keys or an empty id.
            /// </summary>
            private bool GetRelationToAlias(
                string schemaKey, 
                [NotNullWhen(true)] out RelationJoinInfo? result)
            {
                // Devono esistere i join...
                // Il primo livello è gestito da root, ciò che è sotto invece può essere gestito qua... se 
                // esiste...
                if (!schemaKey.StartsWith(SearchDataSchemaKey.RelationTo + ":"))
                {
                    result = null;
                    return false;
                }

                // Asset di riferimento : identificativo a seguire della key...
                var assetId = schemaKey.Substring(SearchDataSchemaKey.RelationTo.Length + 1).Split(':')[0];
                // The prefix followed by nothing, or directly by another colon, gives an empty id
                // and no join.
                if (string.IsNullOrEmpty(assetId))
                {
                    result = null;
                    return false;
                }

                relToJoins ??= new Dictionary<string, (string, IN1qlJoin)>();
                // On a miss, info is a default tuple whose fields are filled below. The alias uses
                // the current count, so the first asset id gets relto0 and the second relto1.
                if (!relToJoins.TryGetValue(assetId, out var info))
                {
                    info.alias = $"{relToAlias}{relToJoins.Count}";

                    // Creo l'inner join per la relazione...
                    var expr = CBLMapView.DocIdName.ToN1qlPropExpr(this.AssetAlias)
                        .EqualTo(CBLMapView.DocIdName.ToN1qlPropExpr(info.alias))
                        .And(core.ViewDocTypeKey.ToN1qlPropExpr(info.alias)
                        .EqualTo(N1qlExtensions.ToN1qlExpr(ViewDocType.Relation)));

                    // The join matches relation documents whose doc id equals the asset's and
                    // whose view type is Relation.
                    info.join = N1qlJoin.InnerJoin(
                        N1qlDataSource.Database().As(info.alias)
                    ).On(expr);

                    // Once this cache holds an entry, IsDistinct returns true.
                    relToJoins!.Add(assetId, info);
                }

                result = new RelationJoinInfo()
                {
                    assetId = assetId,
                    alias = info.alias,
                    join = info.join
                };

                return true;
            }

            /// <summary>
            /// Builds or reuses one left outer join per asset id, so assets without a matching
            /// relation still appear in results. Aliases are numbered with the same counter scheme
            /// as the inner joins.
            /// </summary>
            private RelationJoinInfo GetRelationToOuterAlias(string assetId)
            {
                // Creo un join per avere anche le relazioni in ingresso...
                relToOuterJoins ??= new Dictionary<string, (string, IN1qlJoin)>();
                if (!relToOuterJoins.TryGetValue(assetId, out var info))
                {
                    info.alias = $"{relToOuterAlias}{relToOuterJoins.Count}";

                    // Creo l'left outer join per la relazione...
                    var expr = N1qlMeta.ID.ToN1qlPropExpr(this.AssetAlias)
                        .EqualTo(CBLMapView.DocIdName.ToN1qlPropExpr(info.alias))
                        .And(core.ViewDocTypeKey.ToN1qlPropExpr(info.alias)
                        .EqualTo(N1qlExtensions.ToN1qlExpr(ViewDocType.Relation)))
                        .And(SearchDataSchemaKey.RelationTo.ToN1qlPropExpr(info.alias)
                            .EqualTo(N1qlExpr.String(assetId)));

                    // Here the asset side is matched by its meta id, and the relation's RelationTo
                    // field must equal assetId. The join is registered through AddJoin on
                    // creation, so it appears in Joins.
                    info.join = AddJoin(
                        N1qlJoin.LeftOuterJoin(
                        N1qlDataSource.Database().As(info.alias)
                    ).On(expr));

                    relToOuterJoins!.Add(assetId, info);
                }

                return new RelationJoinInfo()
                {
                    assetId = assetId,
                    alias = info.alias,
                    join = info.join
                };
            }        

            /// <summary>
            /// Restricts the asset alias to view documents typed Asset, which keeps the Tag and
            /// Relation documents stored alongside them off the asset side.
            /// </summary>
            public IN1qlExpr GetDocTypeExpr()
            {            
                // Indipendentemente dallo schema sempre aggiunta la clausola...
                return core.ViewDocTypeKey.ToN1qlPropExpr(AssetAlias)
                    .EqualTo(N1qlExtensions.ToN1qlExpr(ViewDocType.Asset));
            }
            
            /// <summary>
            /// Selects the document id field of the asset alias. Because IsDistinct depends on the
            /// relation keys resolved so far, calling this before GetSearchInfo has seen a relation
            /// key would miss the DISTINCT.
            /// </summary>
            public IN1qlSelectResultAs GetSelectResult()
            {
                var output = CBLMapView.DocIdName.ToN1qlSelectResult(AssetAlias);                
                if (this.IsDistinct())
                {
                    output = output.Distinct();
                }

                return output;
            }
            
            /// <summary>
            /// Each inner relation join can match several relation documents per asset, so with
            /// one or more of them the asset id is selected distinct.
            /// </summary>
            public bool IsDistinct() => selectDistinct || (relToJoins != null && relToJoins.Count >= 1);

            /// <summary>
            /// The asset alias defaults to "asset" and is the left side of every join condition
            /// built here.
            /// </summary>
            public SearchInfoProvider(
                CBLAssetRepositoryCore core,
                CBLMapView view,
                string assetAlias = "asset")
            {
                this.core = core;
                this.view = view;
                this.AssetAlias = assetAlias;
            }

            /// <summary>
            /// Resolves a search key to the document key, alias, schema and optional full-text
            /// index name used in the N1QL query; relation keys also create their join as a side
            /// effect.
            /// </summary>
            public N1ql.N1qlSearchInfo GetSearchInfo(string key)
            {
                // The aggregate count alias skips the schema lookup and yields an info with no
                // alias or schema.
                if (key == AggregateCountAlias)
                    return new N1ql.N1qlSearchInfo()
                    {
                        schemaKey = key,
                        docKey = key
                    };

                // A key with no Asset search schema still gets an info, with a null schema, so
                // none of the schema-based adjustments below apply.
                var schema = core.metadataSchemaHelper.FindSearchSchema((int)SearchSchemaType.Asset, key);
                var info = new N1ql.N1qlSearchInfo()
                {
                    schemaKey = key,
                    docKey = core.SchemaKeyToQuery(key),
                    dbAlias = this.AssetAlias,
                    schema = schema
                };

                // Se indicizzato full text...
                if (schema?.isFullText == true)
                {
                    // Full-text schemas get their index name from the view database.
                    info.indexName = view.DB.GetFullIndexName(key);
                }

                // The prefix is appended after the converted key, so docKey "x" with keyPrefix
                // ".y" becomes "x.y".
                if (schema?.keyPrefix != null)
                {
                    // Key "puntata"...
                    info.docKey += schema.keyPrefix;
                }

                // Se relazione...
                if (key != SearchDataSchemaKey.RelationToRoot &&
                    GetRelationToAlias(key, out var relInfo))
                {
                    // Relation keys other than the root one read from their relation join alias
                    // instead of the asset alias; the root key keeps the asset alias.
                    info.dbAlias = relInfo.alias;
                }

                return info;
            }

            /// <summary>
            /// Only the asset id key is special: it maps to the meta id of the key's alias and
            /// reports its result under MetaResult.ID. Every other key returns null for both.
            /// </summary>
            public IN1qlExpr? GetSpecialPropertyExpression(N1ql.N1qlSearchInfo info, out string? resultName)
            {
                if (info.schemaKey == SearchDataSchemaKey.AssetId)
                {
                    resultName = MetaResult.ID;
                    return N1qlMeta.ID.ToN1qlPropExpr(info.dbAlias);
                }

                resultName = null;
                return null;
            }

            public N1ql.GroupInfo? GetSpecialGroupInfo(N1ql.N1qlSearchInfo info)
            {
                // Tag schemas are grouped through a join with the separate Tag documents written
                // during indexing, not through the asset's own tag array.
                if (info.schema?.isTag == true)
                {
                    // h_tags_h_95a10f4da5826b9ecf457d6e9d10a43bb38f6282
                    // https://www.couchbase.com/unnest/
                    // https://blog.couchbase.com/2018/june/new-to-couchbase-4.5-unnest
                    if (tagJoin == null)
                    {
                        // The join matches tag documents that share the asset's doc id and are
                        // typed Tag, and it is registered once through AddJoin.
                        var expr = CBLMapView.DocIdName.ToN1qlPropExpr(this.AssetAlias)
                            .EqualTo(CBLMapView.DocIdName.ToN1qlPropExpr(tagAlias))
                            .And(core.ViewDocTypeKey.ToN1qlPropExpr(tagAlias)
                            .EqualTo(N1qlExtensions.ToN1qlExpr(ViewDocType.Tag)));

                        tagJoin = AddJoin(N1qlJoin.InnerJoin(
                            N1qlDataSource.Database().As(tagAlias)
                        ).On(expr));
                    }

                    // Both expressions convert the key with ConvertTagKey, the same conversion
                    // used when tag documents were written, so existence and group-by read the
                    // field the indexer stored.
                    return new N1ql.GroupInfo()
                    {
                        GetExistExpression = (key) => core.ConvertTagKey(key).ToN1qlPropExpr(tagAlias).IsValued(),
                        GetGroupByExpression = (key) => core.ConvertTagKey(key).ToN1qlPropExpr(tagAlias)
                    };
                }

                // Non-tag schemas get no special grouping.
                return null;
            }
        }
    }
}
