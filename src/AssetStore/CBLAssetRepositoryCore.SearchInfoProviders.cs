/*
 * Turns search keys and conditions into N1QL pieces for Couchbase Lite queries over asset and clip
 * documents that share one database. Each provider maps a key to an N1qlSearchInfo: the property,
 * the alias, the schema and any full-text index. As keys and conditions arrive, it lazily adds
 * join clauses against the main alias for relation, tag, asset, alias and source documents. Each
 * join is built on first need and cached in a field, so one provider instance gathers the joins of
 * the query it is building, and later calls reuse aliases set up by earlier ones.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Couchbase.Lite;
using Couchbase.Lite.Query;
using CYLAREX.VALRINEX.Hub.CBL;
using CYLAREX.VALRINEX.Hub.CBL.N1ql;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Models.Search;
using CYLAREX.VALRINEX.Hub.N1ql;
using Microsoft.Extensions.Logging;

namespace CYLAREX.VALRINEX.Hub.AssetStore;

public partial class CBLAssetRepositoryCore : IDisposable
{
    private partial class SearchInfoProvider : IN1qlSearchInfoProvider
    {
        /// <summary>
        /// Result of GetRelationToOuterAlias: the related asset id, the alias of the
        /// left-outer-joined relation rows for that id, and the join itself.
        /// </summary>
        private class RelationJoinInfo
        {
            public string assetId;
            public string alias;
            public IN1qlJoin join;
        }

        /// <summary>
        /// Returns the left outer join of relation documents whose doc id equals the asset's meta
        /// id and whose RelationTo is assetId. The join is created on first request and cached per
        /// asset id. For example, the first id cached gets relToOuterAlias followed by 0 and a
        /// second distinct id gets 1. A repeat call for the first id hands back the same alias and
        /// join in a fresh RelationJoinInfo.
        /// </summary>
        RelationJoinInfo GetRelationToOuterAlias(string assetId)
        {
            relToOuterJoins ??= new();
            if (!relToOuterJoins.TryGetValue(assetId, out var joinInfo))
            {
                // joinInfo is the default value tuple from TryGetValue, so both items are filled
                // in here before it is stored. The count suffix keeps each asset id's alias
                // distinct within the query.
                joinInfo.Item1 = $"{relToOuterAlias}{relToOuterJoins.Count}";
                var on = N1qlMeta.ID.ToN1qlPropExpr(AssetAlias)
                    .EqualTo(CBLMapView.DocIdName.ToN1qlPropExpr(joinInfo.Item1))
                    .And(core.ViewDocTypeKey.ToN1qlPropExpr(joinInfo.Item1).EqualTo(ViewDocType.Relation.ToN1qlExpr()))
                    .And(SearchDataSchemaKey.RelationTo.ToN1qlPropExpr(joinInfo.Item1).EqualTo(N1qlExpr.String(assetId)));
                // The join returned by AddJoin is kept with its alias, so later lookups for the
                // same id skip rebuilding it.
                joinInfo.Item2 = AddJoin(N1qlJoin.LeftOuterJoin(N1qlDataSource.Database().As(joinInfo.Item1)).On(on));

                relToOuterJoins.Add(assetId, joinInfo);
            }

            return new()
            {
                assetId = assetId,
                alias = joinInfo.Item1,
                join = joinInfo.Item2
            };
        }
        
        /// <summary>
        /// Keeps only asset-type view rows under the main alias, since relation and tag rows live
        /// in the same database.
        /// </summary>
        public IN1qlExpr GetDocTypeExpr()
        {
            return core.ViewDocTypeKey.ToN1qlPropExpr(AssetAlias).EqualTo(ViewDocType.Asset.ToN1qlExpr());
        }

        /// <summary>
        /// Selects the view doc id from the main alias, made DISTINCT whenever IsDistinct says
        /// joins may repeat an asset.
        /// </summary>
        public IN1qlSelectResultAs GetSelectResult()
        {
            var ret = CBLMapView.DocIdName.ToN1qlSelectResult(AssetAlias);
            if (IsDistinct())
            {
                ret = ret.Distinct();
            }

            return ret;
        }

        public bool IsDistinct()
        {
            // With a relation join, one asset can match several relation rows (for instance under
            // an OR), so ids are de-duplicated.
            return this.selectDistinct || (relToJoins != null && relToJoins.Count >= 1);
        }
        
        /// <summary>
        /// dbAlias names the main data source, and every join condition here compares against it.
        /// </summary>
        public SearchInfoProvider(CBLAssetRepositoryCore core, CBLMapView view, string dbAlias = "asset")
        {
            this.core = core;
            this.view = view;
            AssetAlias = dbAlias;
        }

        /// <summary>
        /// The aggregate count alias gets only its own name as schema and doc key, with no alias or
        /// schema. Other keys get the asset schema and the property from SchemaKeyToQuery. A
        /// full-text schema also adds an index name.
        /// </summary>
        public N1qlSearchInfo GetSearchInfo(string key)
        {
            if (key == AggregateCountAlias)
            {
                return new()
                {
                    schemaKey = key,
                    docKey = key,
                };
            }
            var schema = core.metadataSchemaHelper.FindSearchSchema((int)SearchSchemaType.Asset, key);
            var info = new N1qlSearchInfo()
            {
                schemaKey = key,
                docKey = core.SchemaKeyToQuery(key),
                dbAlias = AssetAlias,
                schema = schema,
            };
            if (schema?.isFullText == true)
            {
                info.indexName = view.DB.GetFullIndexName(key);
            }

            if (schema?.keyPrefix != null)
            {
                // The schema's keyPrefix is appended after the mapped key.
                info.docKey += schema.keyPrefix;
            }

            // Relation keys, except the root relation key, read from the relation join's alias
            // instead of the asset alias.
            if (key != SearchDataSchemaKey.RelationToRoot &&  GetRelationToAlias(key, out var ret))
            {
                info.dbAlias = ret.alias;
            }
            return info;
        }
        
        /// <summary>
        /// Only the asset id key is special: it reads the document meta id under MetaResult.ID. Any
        /// other key returns null for both the expression and the name.
        /// </summary>
        public IN1qlExpr GetSpecialPropertyExpression(N1qlSearchInfo info, out string resultName)
        {
            if (info.schemaKey == SearchDataSchemaKey.AssetId)
            {
                resultName = MetaResult.ID;
                return N1qlMeta.ID.ToN1qlPropExpr(info.dbAlias);
            }

            resultName = null;
            return null;
        }
        
        /// <summary>
        /// Tag-schema keys group through a join on tag documents that share the asset's view doc
        /// id. The join is built once and reused for later tag keys. Because it is inner, assets
        /// without a matching tag row drop out. Non-tag keys return null.
        /// </summary>
        public GroupInfo GetSpecialGroupInfo(N1qlSearchInfo info)
        {
            if (info.schema?.isTag == true)
            {
                if (tagJoin == null)
                {
                    var on = CBLMapView.DocIdName.ToN1qlPropExpr(AssetAlias)
                        .EqualTo(CBLMapView.DocIdName.ToN1qlPropExpr(tagAlias))
                        .And(core.ViewDocTypeKey.ToN1qlPropExpr(tagAlias).EqualTo(ViewDocType.Tag.ToN1qlExpr()));
                    tagJoin = AddJoin(N1qlJoin.InnerJoin(N1qlDataSource.Database().As(tagAlias)).On(on));
                }
                
                return new()
                {
                    GetExistExpression = (string key) =>
                    {
                        // Tag keys go through ConvertTagKey to reach the stored property, and a
                        // key exists when that property is valued on the joined tag row.
                        return core.ConvertTagKey(key).ToN1qlPropExpr(tagAlias).IsValued();
                    },
                    GetGroupByExpression = (string key) =>
                    {
                        return core.ConvertTagKey(key).ToN1qlPropExpr(tagAlias);
                    }
                };
            }
            return null;
        }

        /// <summary>
        /// For relation keys the operator picks the join: isNull true or false tests whether a
        /// relation row is present or absent, and any other operator compares the relation type.
        /// Keys not handled here go to the uri-path handler.
        /// </summary>
        public IN1qlExpr GetSpecialConditionExpression(N1qlSearchInfo info, Condition cond)
        {
            if (info.schemaKey == SearchDataSchemaKey.AssetEdl)
            {
                // EDL conditions compare by hash. The object is hashed, and a copy of the
                // condition with the same operator and name but the hash as value is converted
                // normally. A null hash is replaced, so the value is never null.
                var _value = cond.value.JsonElementTo<GenericObject>();
                string _hash = core._GetEdlHash(_value) ?? string.Empty;
                Condition _cond = new()
                {
                    ope = cond.ope,
                    name = cond.name,
                    value = _hash.ObjectToJsonElement()
                };
                return CBLN1qlSearchExtensions.ConditionToExpression(_cond, info, this);
            }

            if (info.schemaKey != SearchDataSchemaKey.RelationToRoot)
            {
                // With isNull true, a left outer join looks for relation rows pointing to this
                // asset. RelationTo is unvalued on the joined side only when none matched, so the
                // condition keeps assets that nothing relates to. Any other value falls through to
                // the general relation handling below.
                if (info.schemaKey == "relation:from::type" &&
                    cond.ope == Operator.isNull)
                {
                    if (cond.value.ValueKind == JsonValueKind.True)
                    {
                        relToOuterJoins ??= new();
                        // Fixed cache key for this join in the same dictionary
                        // GetRelationToOuterAlias uses. Its alias is relToOuterAlias without a
                        // numeric suffix, so it never equals a numbered alias.
                        string virtualRootAssetId = string.Empty;
                        if (!relToOuterJoins.TryGetValue(virtualRootAssetId, out var joinInfo))
                        {
                            joinInfo.Item1 = relToOuterAlias;

                            var on = CBLMapView.DocIdName.ToN1qlPropExpr(AssetAlias)
                                .EqualTo(SearchDataSchemaKey.RelationTo.ToN1qlPropExpr(joinInfo.Item1))
                                .And(core.ViewDocTypeKey.ToN1qlPropExpr(joinInfo.Item1).EqualTo(ViewDocType.Relation.ToN1qlExpr()));

                            joinInfo.Item2 = AddJoin(N1qlJoin.LeftOuterJoin(N1qlDataSource.Database().As(joinInfo.Item1)).On(on));
                            
                            relToOuterJoins.Add(virtualRootAssetId, joinInfo);
                        }

                        // Forces DISTINCT on the selected ids, because IsDistinct also reads this
                        // flag.
                        selectDistinct = true;
                        
                        return SearchDataSchemaKey.RelationTo.ToN1qlPropExpr(joinInfo.Item1).IsNotValued();
                    }
                }
                
                if (GetRelationToAlias(info.schemaKey, out var ret))
                {
                    if (cond.ope == Operator.isNull)
                    {
                        // isNull with false is answered from the outer join for this asset id: the
                        // condition holds where no relation row to ret.assetId matched.
                        if (cond.value.ValueKind == JsonValueKind.False)
                        {
                            var outerRet = GetRelationToOuterAlias(ret.assetId);

                            return SearchDataSchemaKey.RelationTo.ToN1qlPropExpr(outerRet.alias).IsNotValued();
                        }
                        else
                        {
                            // The inner relation join from GetRelationToAlias is only added to the
                            // query here, when a condition actually needs it.
                            AddJoin(ret.join);

                            // The wildcard id matches a relation to any asset except the internal
                            // virtual root bin. An asset can match several rows, hence DISTINCT.
                            if (ret.assetId == "*")
                            {
                                selectDistinct = true;
                                return SearchDataSchemaKey.RelationTo.ToN1qlPropExpr(ret.alias).NotEqualTo(N1qlExpr.String(core.InternalVirtualRootBinId));
                            }
                            else
                            {
                                return SearchDataSchemaKey.RelationTo.ToN1qlPropExpr(ret.alias).EqualTo(N1qlExpr.String(ret.assetId));
                            }
                        }
                    }
                    else
                    {
                        // Any other operator applies to the relation type of a relation to
                        // ret.assetId. JsonElement.GetString throws for numbers, booleans, objects
                        // and arrays, so the value must be a JSON string.
                        AddJoin(ret.join);

                        return SearchDataSchemaKey.RelationTo.ToN1qlPropExpr(ret.alias).EqualTo(N1qlExpr.String(ret.assetId))
                            .And(SearchDataSchemaKey.RelationType.ToN1qlPropExpr(ret.alias).Operate(cond.ope, N1qlExpr.String(cond.value.GetString())));
                    }
                }
            }
			// Everything not handled above, including RelationToRoot and keys without a relation
			// alias, takes its expression from the uri-path handler.
			return GetSpecialConditionExpression_for_UriPath(this, info, cond);
		}
	}
    
    private partial class ClipSearchInfoProvider : IN1qlSearchInfoProvider
    {
        private CBLAssetRepositoryCore core;
        private CBLMapView view;
        /// <summary>
        /// The alias names are fixed, so a query holds at most one join of each kind.
        /// </summary>
        private string clipAlias => "clip";
        private string aliasAlias => "alias";
        private string sourceAlias => "source";
        private string assetAlias => "asset";
        private string tagAlias => "tag";
        /// <summary>
        /// Each join is built on first need and cached, so repeated keys reuse one alias.
        /// </summary>
        private IN1qlJoin tagJoin;
        private IN1qlJoin aliasJoin;
        private IN1qlJoin assetJoin;
        private IN1qlJoin sourceJoin;
        /// <summary>
        /// Joins in insertion order. The list stays null until the first join, and Joins returns
        /// null until then as well.
        /// </summary>
        private List<IN1qlJoin> joins;

        public string Alias => clipAlias;
        public IN1qlJoin[] Joins => joins?.ToArray();
        
        public string AggregateCountAlias => "_count";

        public IN1qlExpr GetDocTypeExpr()
        {
            return core.ViewDocTypeKey.ToN1qlPropExpr(clipAlias).EqualTo(ViewDocType.Clip.ToN1qlExpr());
        }

        public ClipSearchInfoProvider(CBLAssetRepositoryCore core, CBLMapView view)
        {
            this.core = core;
            this.view = view;
        }

        /// <summary>
        /// Adds a join only once, compared by reference. The argument is returned either way, so
        /// callers can cache it in one step.
        /// </summary>
        public IN1qlJoin AddJoin(IN1qlJoin join)
        {
            joins ??= new();
            if (!joins.Exists(x => x == join))
            {
                joins.Add(join);
            }

            return join;
        }

        /// <summary>
        /// Clip schemas are tried first, and a clip:source: key falls back to the asset schema
        /// under its stripped key. Example: clip:source:X ends with schemaKey X, docKey
        /// SchemaKeyToQuery(X) and the source alias.
        /// </summary>
        public N1qlSearchInfo GetSearchInfo(string key)
        {
            if (key == AggregateCountAlias)
            {
                return new()
                    {
                    schemaKey = key,
                    docKey = key,
                };
            }
            var schema = core.metadataSchemaHelper.FindSearchSchema((int)SearchSchemaType.Clip, key);
            if (schema == null && key.StartsWith("clip:source:"))
            {
                schema = core.metadataSchemaHelper.FindSearchSchema((int)SearchSchemaType.Asset, key.Replace("clip:source:", ""));
            }
            var info = new N1qlSearchInfo()
            {
                schemaKey = key,
                docKey = core.SchemaKeyToQuery(key),
                dbAlias = clipAlias,
                schema = schema,
            };
            // The asset id key stays on the clip alias, where GetSpecialPropertyExpression reads
            // the clip's view doc id.
            if (key != SearchDataSchemaKey.AssetId)
            {
                if (key == SearchDataSchemaKey.ProjectId)
                {
                    // Project ids are read from a clip-specific key in clip documents.
                    info.docKey = core.SchemaKeyToQuery(SearchDataSchemaKey.ClipProjectId);
                }
                else if (key.StartsWith("asset:") ||
                         key.StartsWith("association:"))
                {
                    // Inner join to the asset document whose meta id is the clip's view doc id, so
                    // clips without that asset are dropped.
                    if (assetJoin == null)
                    {
                        var on = CBLMapView.DocIdName.ToN1qlPropExpr(clipAlias)
                            .EqualTo(N1qlMeta.ID.ToN1qlPropExpr(assetAlias))
                            .And(core.ViewDocTypeKey.ToN1qlPropExpr(assetAlias).EqualTo(ViewDocType.Asset.ToN1qlExpr()));
                        assetJoin = AddJoin(N1qlJoin.InnerJoin(N1qlDataSource.Database().As(assetAlias)).On(on));
                    }
                    info.dbAlias = assetAlias;
                }
            }
            // The source id key is a property of the clip itself and needs no source join.
            if (key != SearchDataSchemaKey.ClipSourceId &&
                (key.StartsWith("clip:metadata:") ||
                 key.StartsWith("clip:source:")))
            {
                if (sourceJoin == null)
                {
                    // The source row is matched through AddAliasJoin, so it is either the clip's
                    // source asset or the asset that source is an alias of. The join is left
                    // outer, so clips without a source remain.
                    var on = AddAliasJoin(N1qlMeta.ID.ToN1qlPropExpr(sourceAlias))
                        .And(core.ViewDocTypeKey.ToN1qlPropExpr(sourceAlias).EqualTo(ViewDocType.Asset.ToN1qlExpr()));
                    sourceJoin = AddJoin(N1qlJoin.LeftOuterJoin(N1qlDataSource.Database().As(sourceAlias)).On(on));
                }

                if (key.StartsWith("clip:source:"))
                {
                    info.schemaKey = key.Replace("clip:source:", "");
                    info.docKey = core.SchemaKeyToQuery(info.schemaKey);
                    info.dbAlias = sourceAlias;
                }
            }
            // Source keys look up the full-text index by their stripped key.
            if (schema?.isFullText == true)
            {
                if (key.StartsWith("clip:source:"))
                {
                    info.indexName = view.DB.GetFullIndexName(key.Replace("clip:source:", ""));
                }
                else
                {
                    info.indexName = view.DB.GetFullIndexName(key);
                }
            }

            if (schema?.keyPrefix != null)
            {
                info.docKey += schema.keyPrefix;
            }
            return info;
        }

        /// <summary>
        /// The asset id key reads the clip's view doc id and is named DocIdName. The clip id key
        /// reads the meta id and is named MetaResult.ID. Others return null for both.
        /// </summary>
        public IN1qlExpr GetSpecialPropertyExpression(N1qlSearchInfo info, out string resultName)
        {
            if (info.schemaKey == SearchDataSchemaKey.AssetId)
            {
                resultName = CBLMapView.DocIdName;
                return CBLMapView.DocIdName.ToN1qlPropExpr(info.dbAlias);
            }
            else if (info.schemaKey == SearchDataSchemaKey.ClipId)
            {
                resultName = MetaResult.ID;
                return N1qlMeta.ID.ToN1qlPropExpr(info.dbAlias);
            }

            resultName = null;
            return null;
        }

        /// <summary>
        /// Joins the clip's source document once, matching ClipSourceId to its meta id, then
        /// returns a condition tying mainAssetId to it. Example: a source with AliasOf A matches
        /// mainAssetId A, and a source S without AliasOf matches S.
        /// </summary>
        private IN1qlExpr AddAliasJoin(IN1qlExpr mainAssetId)
        {
            if (aliasJoin == null)
            {
                var on = SearchDataSchemaKey.ClipSourceId.ToN1qlPropExpr(clipAlias)
                    .EqualTo(N1qlMeta.ID.ToN1qlPropExpr(aliasAlias))
                    .And(core.ViewDocTypeKey.ToN1qlPropExpr(aliasAlias).EqualTo(ViewDocType.Asset.ToN1qlExpr()));
                aliasJoin = AddJoin(N1qlJoin.LeftOuterJoin(N1qlDataSource.Database().As(aliasAlias)).On(on));
            }

            var aliasOf = SearchDataSchemaKey.AliasOf.ToN1qlPropExpr(aliasAlias);
            return aliasOf.IsNotValued().And(N1qlMeta.ID.ToN1qlPropExpr(aliasAlias).EqualTo(mainAssetId)).Or(aliasOf.EqualTo(mainAssetId));
        }

        /// <summary>
        /// String.Replace swaps every occurrence, not only the prefix; for example,
        /// clip:metadata:title becomes asset:metadata:title.
        /// </summary>
        private static string _ToSourceKey(string key)
        {
            return key.Replace("clip:metadata:", "asset:metadata:");
        }

        /// <summary>
        /// Keeps the schema but reads the asset-side metadata key on the source alias.
        /// </summary>
        private N1qlSearchInfo _ToSourceSearchInfo(N1qlSearchInfo info)
        {
            string _sourceKey = _ToSourceKey(info.schemaKey);
            return new N1qlSearchInfo()
            {
                schemaKey = _sourceKey,
                docKey = core.SchemaKeyToQuery(_sourceKey),
                dbAlias = sourceAlias,
                schema = info.schema,
            };
        }

        /// <summary>
        /// For clip:metadata keys the clip value overrides the source asset value: a property
        /// present on the clip, even as null, wins, and the source's asset:metadata key is the
        /// fallback when it is missing. Tag schemas also join tag rows. Other keys return null.
        /// </summary>
        public GroupInfo GetSpecialGroupInfo(N1qlSearchInfo info)
        {
            if (info.schemaKey.StartsWith("clip:metadata:"))
            {
                var ret = new GroupInfo()
                {
                    GetExistExpression = (string key) =>
                    {
                        var propExpr = info.docKey.ToN1qlPropExpr(clipAlias);
                        // For the key itself, a value present on the clip exists only if it is not
                        // null, so an explicit null hides the source value. If the value is
                        // missing, the result falls back to the source key being valued.
                        if (info.docKey == key)
                        {
                            return N1qlExpr.Case(
                                new (IN1qlExpr, IN1qlExpr)[] { (propExpr.IsNotMissing(), propExpr.IsNotNull()) },
                                _ToSourceKey(key).ToN1qlPropExpr(sourceAlias).IsValued()
                            );
                        }
                        else
                        {
                            // For another key, the result is false when the info property is null.
                            // It is true when that key is valued on the clip and the info property
                            // is not null. Otherwise it is whether the source key is valued.
                            var clipExists = key.ToN1qlPropExpr(clipAlias);
                            return N1qlExpr.Case(
                                new (IN1qlExpr, IN1qlExpr)[] { (propExpr.IsNull().Or(clipExists.IsValued()), propExpr.IsMissing().Or(propExpr.IsValued())) }, 
                                _ToSourceKey(key).ToN1qlPropExpr(sourceAlias).IsValued()
                            );
                        }
                    },
                    GetGroupByExpression = (string key) =>
                    {
                        // Groups by the clip's own value when the key is present on the clip, null
                        // included, and otherwise by the source's asset:metadata value.
                        var keyExpr = key.ToN1qlPropExpr(clipAlias);
                        return N1qlExpr.Case(
                            new (IN1qlExpr, IN1qlExpr)[] { (keyExpr.IsNotMissing(), keyExpr) },
                            _ToSourceKey(key).ToN1qlPropExpr(sourceAlias)
                        );
                    }
                };
                if (info.schema?.isTag == true)
                {
                    var srcInfo = _ToSourceSearchInfo(info);
                    var propExpr = CBLN1qlSearchExtensions.GetPropertyExpression(info);
                    var propSourceExpr = CBLN1qlSearchExtensions.GetPropertyExpression(srcInfo); 
                    if (tagJoin == null)
                    {
                        // The tag join is built once, from the first tag key that reaches here. It
                        // uses tag:clip:id when that property is present on the clip, and
                        // otherwise the source asset through the alias condition. The join is
                        // inner, so rows without a matching tag drop out.
                        var aliasExpr = AddAliasJoin(CBLMapView.DocIdName.ToN1qlPropExpr(tagAlias));
                        var on = N1qlExpr.Case(
                                new (IN1qlExpr, IN1qlExpr)[] { (propExpr.IsNotMissing(), N1qlMeta.ID.ToN1qlPropExpr(clipAlias).EqualTo("tag:clip:id".ToN1qlPropExpr(tagAlias))) },
                                aliasExpr
                            )
                            .And(core.ViewDocTypeKey.ToN1qlPropExpr(tagAlias).EqualTo(ViewDocType.Tag.ToN1qlExpr()));
                        tagJoin = AddJoin(N1qlJoin.InnerJoin(N1qlDataSource.Database().As(tagAlias)).On(on));
                    }

                    // Tag existence uses the clip property when present, counting an explicit null
                    // as absent, and otherwise whether the source property is valued.
                    ret.ExistExpr = N1qlExpr.Case(
                        new (IN1qlExpr, IN1qlExpr)[] { (propExpr.IsNotMissing(), propExpr.IsNotNull()) },
                        propSourceExpr.IsValued());
                    
                    // Grouping replaces the clip/source fallback with the converted tag key on the
                    // joined tag row.
                    ret.GetGroupByExpression = (string key) =>
                    {
                        return core.ConvertTagKey(key).ToN1qlPropExpr(tagAlias);
                    };
                }

                return ret;
            }
            return null;
        }
    }

}
