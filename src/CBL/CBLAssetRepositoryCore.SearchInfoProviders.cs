/*
 * Turns search keys and conditions into N1QL expressions and joins for Couchbase Lite queries. The
 * asset provider handles EDL, relation and root-path conditions. The clip provider resolves each
 * clip key against the clip document, its owning asset or its source asset. Joins are built lazily
 * and registered through AddJoin, so each appears once however many keys need it, and the join
 * list grows as search info, condition, group and compare expressions are requested. Joins is a
 * snapshot, so it must be read after those calls. Clip metadata falls back to the source asset's
 * value through CASE expressions whenever the clip carries no value of its own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks.Dataflow;
using Couchbase.Lite;
using Couchbase.Lite.Logging;
using Couchbase.Lite.Query;
using Couchbase.Lite.Sync;
using CYLAREX.VALRINEX.Hub.CBL.N1ql;
using CYLAREX.VALRINEX.Hub.CBL.Query;
using CYLAREX.VALRINEX.Hub.Common;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Models.Search;
using CYLAREX.VALRINEX.Hub.N1ql;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    public partial class CBLAssetRepositoryCore: IDisposable
    {
        private partial class SearchInfoProvider : IN1qlSearchInfoProvider
        {
            /// <summary>
            /// Pairs a relation target asset id with the alias of the joined relation documents and
            /// the join that brings them in; an assetId of "*" means any target.
            /// </summary>
            private class RelationJoinInfo
            {
                public string assetId;
                public string alias;
                public IN1qlJoin join;
            }

            /// <summary>
            /// Returns a custom expression for the keys needing extra joins or value rewriting;
            /// every other key goes to the root-path helper at the end.
            /// </summary>
            public IN1qlExpr GetSpecialConditionExpression(N1qlSearchInfo info, Condition cond)
            {
                if (info.schemaKey == SearchDataSchemaKey.AssetEdl)
                {
                    // The EDL condition value is hashed through core._GetEdlHash, and the
                    // condition is rebuilt to compare against that hash. A null hash becomes an
                    // empty string, so the resulting expression is still well formed.
                    var edl = cond.value.JsonElementTo<GenericObject>();
                    var edlHash = core._GetEdlHash(edl) ?? string.Empty;
                    return new Condition { ope = cond.ope, name = cond.name, value = edlHash.ObjectToJsonElement() }
                        .ConditionToExpression(info, this);
                }
                else if (info.schemaKey == SearchDataSchemaKey.RelationToRoot)
                {
                    return GetSpecialConditionExpression_for_UriPath(this, info, cond);
                }
                else if (info.schemaKey == "relation:from::type" && cond.ope == Operator.EXISTS)
                {
                    // Only a true EXISTS is handled here; any other value falls through to the
                    // relation-alias checks below.
                    if (cond.value.ValueKind == JsonValueKind.True)
                    {
                        // The dictionary is keyed by relation source id, and only the empty id is
                        // used in this branch, so one shared left outer join serves every "has
                        // incoming relation" condition.
                        relToOuterJoins ??= new Dictionary<string, (string alias, IN1qlJoin join)>();
                        var relId = string.Empty;
                        // When the key is missing, TryGetValue leaves joinInfo at its default, and
                        // its alias and join are then filled in before it is stored.
                        if (!relToOuterJoins.TryGetValue(relId, out var joinInfo))
                        {
                            joinInfo.alias = relToOuterAlias;
                            // Matches relation documents whose RelationTo is this asset's document
                            // id. Being an outer join, assets with no such relation still produce
                            // a row with the relation alias missing.
                            var on = CBLMapView.DocIdName.ToN1qlPropExpr(AssetAlias)
                                .EqualTo(SearchDataSchemaKey.RelationTo.ToN1qlPropExpr(joinInfo.alias))
                                .And(core.ViewDocTypeKey.ToN1qlPropExpr(joinInfo.alias).EqualTo(ViewDocType.Relation.ToN1qlExpr()));
                            joinInfo.join = AddJoin(N1qlJoin.LeftOuterJoin(N1qlDataSource.Database().As(joinInfo.alias)).On(on));
                            relToOuterJoins.Add(relId, joinInfo);
                        }
                        // The outer join can return one row per matching relation, so results are
                        // made distinct to keep one row per asset. An asset with an incoming
                        // relation has RelationTo valued on that alias.
                        selectDistinct = true;
                        return SearchDataSchemaKey.RelationTo.ToN1qlPropExpr(joinInfo.alias).IsValued();
                    }
                }
                // Keys that name a relation target are resolved by GetRelationToAlias into the
                // join and target asset id to test against.
                if (GetRelationToAlias(info.schemaKey, out var relInfo))
                {
                    if (cond.ope == Operator.EXISTS)
                    {
                        if (cond.value.ValueKind == JsonValueKind.False)
                        {
                            // Negative existence uses an outer-joined alias for that asset id, so
                            // an asset qualifies when no relation row matched and RelationTo is
                            // unvalued.
                            var relOutInfo = GetRelationToOuterAlias(relInfo.assetId);
                            return SearchDataSchemaKey.RelationTo.ToN1qlPropExpr(relOutInfo.alias).IsNotValued();
                        }
                        else
                        {
                            AddJoin(relInfo.join);
                            // A "*" target accepts a relation to any asset except the internal
                            // virtual root bin. Several relations can match, so rows are made
                            // distinct.
                            if (relInfo.assetId == "*")
                            {
                                selectDistinct = true;
                                return SearchDataSchemaKey.RelationTo.ToN1qlPropExpr(relInfo.alias)
                                    .NotEqualTo(N1qlExpr.String(core.InternalVirtualRootBinId));
                            }
                            else
                            {
                                // A concrete target requires the joined relation to point at
                                // exactly that asset id.
                                return SearchDataSchemaKey.RelationTo.ToN1qlPropExpr(relInfo.alias)
                                    .EqualTo(N1qlExpr.String(relInfo.assetId));
                            }
                        }
                    }
                    else
                    {
                        // Other operators compare the relation type on relations to the target
                        // asset. JsonElement.GetString throws unless the value is a JSON string or
                        // null, so the condition value must be a string here.
                        AddJoin(relInfo.join);
                        return SearchDataSchemaKey.RelationTo.ToN1qlPropExpr(relInfo.alias)
                            .EqualTo(N1qlExpr.String(relInfo.assetId))
                            .And(SearchDataSchemaKey.RelationType.ToN1qlPropExpr(relInfo.alias)
                                .Operate(cond.ope, N1qlExpr.String(cond.value.GetString())));
                    }
                }
                // Keys not handled above are passed to the shared root-path condition helper.
                return GetSpecialConditionExpression_for_UriPath(this, info, cond);
            }
        }

        /// <summary>
        /// Queries clip documents under the "clip" alias. It joins the owning asset for asset and
        /// association keys, and joins the source asset, resolved through an alias asset, for clip
        /// source and clip metadata keys.
        /// </summary>
        private class ClipSearchInfoProvider : IN1qlSearchInfoProvider
        {
            private CBLAssetRepositoryCore core;
            private CBLMapView view;

            /// <summary>
            /// Each join field is set the first time a key needs it and reused afterwards, so a
            /// join is never built twice for one provider.
            /// </summary>
            private IN1qlJoin tagJoin = null;
            private IN1qlJoin aliasJoin = null;
            private IN1qlJoin assetJoin = null;
            private IN1qlJoin sourceJoin = null;

            private List<IN1qlJoin> joins;
            private string clipAlias => "clip";
            private string aliasAlias => "alias";
            private string sourceAlias => "source";
            private string assetAlias => "asset";
            private string tagAlias => "tag";

            public string Alias => clipAlias;
            /// <summary>
            /// Returns a copy, or null when no join has been added yet.
            /// </summary>
            public IN1qlJoin[] Joins => joins?.ToArray();
            public string AggregateCountAlias => "_count";

            public ClipSearchInfoProvider(CBLAssetRepositoryCore core, CBLMapView view)
            {
                this.core = core;
                this.view = view;
            }

            public IN1qlExpr GetDocTypeExpr()
            {
                return core.ViewDocTypeKey.ToN1qlPropExpr(clipAlias)
                    .EqualTo(ViewDocType.Clip.ToN1qlExpr());
            }
            /// <summary>
            /// Adds a join only if that same instance is not already listed, and returns it so
            /// callers can store it and keep it idempotent.
            /// </summary>
            public IN1qlJoin AddJoin(IN1qlJoin join)
            {
                joins ??= new List<IN1qlJoin>();
                if (!joins.Exists(x => x == join))
                {
                    joins.Add(join);
                }
                return join;
            }

            /// <summary>
            /// Lazily outer-joins the asset named by the clip's ClipSourceId. The returned
            /// expression is true when mainAssetId is that asset itself (it has no AliasOf) or the
            /// asset it is an alias of. This lets a clip's source resolve to the main asset either
            /// way.
            /// </summary>
            private IN1qlExpr AddAliasJoin(IN1qlExpr mainAssetId)
            {
                if (aliasJoin is null)
                {
                    var on = SearchDataSchemaKey.ClipSourceId.ToN1qlPropExpr(clipAlias).EqualTo(N1qlMeta.ID.ToN1qlPropExpr(aliasAlias))
                        .And(core.ViewDocTypeKey.ToN1qlPropExpr(aliasAlias).EqualTo(ViewDocType.Asset.ToN1qlExpr()));
                    aliasJoin = AddJoin(N1qlJoin.LeftOuterJoin(N1qlDataSource.Database().As(aliasAlias))
                        .On(on));
                }
                var aliasOf = SearchDataSchemaKey.AliasOf.ToN1qlPropExpr(aliasAlias);
                return aliasOf.IsNotValued()
                    .And(N1qlMeta.ID.ToN1qlPropExpr(aliasAlias).EqualTo(mainAssetId))
                    .Or(aliasOf.EqualTo(mainAssetId));

            }
            public N1qlSearchInfo? GetSearchInfo(string key)
            {
                // The aggregate count key has no schema or alias and maps to a result name of the
                // same text.
                if (key == AggregateCountAlias) return new N1qlSearchInfo { schemaKey = key, docKey = key };
                // Clip schemas are searched first. A "clip:source:X" key with no clip schema is
                // then looked up as asset key X.
                var schema = core.metadataSchemaHelper.FindSearchSchema((int)SearchSchemaType.Clip, key);
                if (schema == null && key.StartsWith("clip:source:"))
                {
                    schema = core.metadataSchemaHelper.FindSearchSchema((int)SearchSchemaType.Asset, key.Replace("clip:source:", ""));
                }

                var info = new N1qlSearchInfo
                {
                    schemaKey = key,
                    docKey = core.SchemaKeyToQuery(key),
                    dbAlias = clipAlias,
                    schema = schema
                };
                // AssetId keeps the clip defaults and is kept out of the "asset:" join branch
                // below.
                if (key == SearchDataSchemaKey.AssetId)
                {
                }
                else if (key == SearchDataSchemaKey.ProjectId)
                {
                    // The project id is read from the clip's own project field rather than the
                    // asset one.
                    info.docKey = core.SchemaKeyToQuery(SearchDataSchemaKey.ClipProjectId);
                }
                else if (key.StartsWith("asset:") || key.StartsWith("association:"))
                {
                    if (assetJoin is null)
                    {
                        var on = CBLMapView.DocIdName.ToN1qlPropExpr(clipAlias)
                            .EqualTo(N1qlMeta.ID.ToN1qlPropExpr(assetAlias))
                            .And(core.ViewDocTypeKey.ToN1qlPropExpr(assetAlias).EqualTo(ViewDocType.Asset.ToN1qlExpr()));
                        // An inner join, so once any asset or association key is used, clips whose
                        // owning asset document is not found drop out of the results.
                        assetJoin = AddJoin(N1qlJoin.InnerJoin(N1qlDataSource.Database().As(assetAlias)).On(on));
                    }
                    info.dbAlias = assetAlias;
                }

                // Clip metadata and clip source keys need the source asset join, but ClipSourceId
                // itself lives on the clip and does not.
                if (key != SearchDataSchemaKey.ClipSourceId &&
                    (key.StartsWith("clip:metadata:") || key.StartsWith("clip:source:")))
                {
                    if (sourceJoin is null)
                    {
                        // The source alias is constrained to be the main asset reached through
                        // AddAliasJoin, not the alias asset directly.
                        var mainAssetId = N1qlMeta.ID.ToN1qlPropExpr(sourceAlias);
                        var on = AddAliasJoin(mainAssetId)
                            .And(core.ViewDocTypeKey.ToN1qlPropExpr(sourceAlias).EqualTo(ViewDocType.Asset.ToN1qlExpr()));
                        sourceJoin = AddJoin(N1qlJoin.LeftOuterJoin(N1qlDataSource.Database().As(sourceAlias)).On(on));
                    }
                    if (key.StartsWith("clip:source:"))
                    {
                        // A source key is rewritten to its asset form and read from the source
                        // alias, so "clip:source:X" becomes schema key X on "source".
                        info.schemaKey = key.Replace("clip:source:", "");
                        info.docKey = core.SchemaKeyToQuery(info.schemaKey);
                        info.dbAlias = sourceAlias;
                    }
                }
                // Full-text index names use the unprefixed key for source keys, matching the asset
                // schema found for them.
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
                // The schema's key prefix is appended after the alias and key rewrites above.
                if (schema?.keyPrefix != null)
                {
                    info.docKey += schema.keyPrefix;
                }

                return info;
            }

            /// <summary>
            /// Only the asset id and the clip id get special projections; the asset id is read from
            /// the DocIdName property of whichever alias the info names.
            /// </summary>
            public IN1qlExpr? GetSpecialPropertyExpression(N1qlSearchInfo info, out string? resultName)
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
                // For any other key both outputs are null.
                resultName = null;
                return null;
            }

            /// <summary>
            /// Maps a clip metadata key to the matching asset metadata key on the source asset;
            /// other keys come back unchanged.
            /// </summary>
            private static string _ToSourceKey(string key)
            {
                return key.Replace("clip:metadata:", "asset:metadata:");
            }

            /// <summary>
            /// Builds the same lookup as info but against the source asset, keeping the original
            /// schema.
            /// </summary>
            private N1qlSearchInfo _ToSourceSearchInfo(N1qlSearchInfo info)
            {
                return new N1qlSearchInfo
                {
                    schemaKey = _ToSourceKey(info.schemaKey),
                    docKey = core.SchemaKeyToQuery(_ToSourceKey(info.schemaKey)),
                    dbAlias = sourceAlias,
                    schema = info.schema
                };
            }
            /// <summary>
            /// Grouping for clip metadata uses the clip's value when present, otherwise the source
            /// asset's. Other keys return null.
            /// </summary>
            public GroupInfo? GetSpecialGroupInfo(N1qlSearchInfo info)
            {
                if (info.schemaKey.StartsWith("clip:metadata:"))
                {
                    var groupInfo = new GroupInfo
                    {
                        GetExistExpression = (key) =>
                        {
                            var prop = info.docKey.ToN1qlPropExpr(clipAlias);
                            // For the info's own key, a present clip property decides existence by
                            // being non-null; a missing one defers to the source asset's value.
                            if (info.docKey == key)
                            {
                                return N1qlExpr.Case(new[] { (prop.IsNotMissing(), prop.IsNotNull()) },
                                    _ToSourceKey(key).ToN1qlPropExpr(sourceAlias).IsValued());
                            }
                            else
                            {
                                // For another key, the clip branch is taken when the info property
                                // is null or the key is valued on the clip.
                                var keyProp = key.ToN1qlPropExpr(clipAlias);
                                return N1qlExpr.Case(new[] { (prop.IsNull().Or(keyProp.IsValued()), prop.IsMissing().Or(prop.IsValued())) },
                                    _ToSourceKey(key).ToN1qlPropExpr(sourceAlias).IsValued());
                            }
                        },
                        GetGroupByExpression = (key) =>
                        {
                            // Groups by the clip's value when the property is present, otherwise
                            // by the same metadata key on the source asset.
                            var keyProp = key.ToN1qlPropExpr(clipAlias);
                            return N1qlExpr.Case(new[] { (keyProp.IsNotMissing(), keyProp) },
                                _ToSourceKey(key).ToN1qlPropExpr(sourceAlias));
                        }
                    };
                    // Tag metadata is grouped by the joined tag documents instead of by the
                    // metadata value.
                    if (info.schema?.isTag == true)
                    {
                        var sourceInfo = _ToSourceSearchInfo(info);
                        var prop = info.GetPropertyExpression();
                        var sourceProp = sourceInfo.GetPropertyExpression();
                        if (tagJoin is null)
                        {
                            var aliasKey = AddAliasJoin(CBLMapView.DocIdName.ToN1qlPropExpr(tagAlias));
                            // A tag row belongs to the clip when the clip has its own property;
                            // otherwise it is matched to the clip's source asset through the alias
                            // join.
                            var on = N1qlExpr.Case(new[] { (prop.IsNotMissing(), N1qlMeta.ID.ToN1qlPropExpr(clipAlias).EqualTo("tag:clip:id".ToN1qlPropExpr(tagAlias))) }, aliasKey)
                                .And(core.ViewDocTypeKey.ToN1qlPropExpr(tagAlias).EqualTo(ViewDocType.Tag.ToN1qlExpr()));
                            tagJoin = AddJoin(N1qlJoin.InnerJoin(N1qlDataSource.Database().As(tagAlias)).On(on));
                        }
                        groupInfo.ExistExpr = N1qlExpr.Case(new[] { (prop.IsNotMissing(), prop.IsNotNull()) },
                            sourceProp.IsValued());
                        // Replaces the plain group-by with the tag key converted by
                        // core.ConvertTagKey, read from the tag alias.
                        groupInfo.GetGroupByExpression = (key) =>
                        {
                            return core.ConvertTagKey(key).ToN1qlPropExpr(tagAlias);
                        };
                    }
                    return groupInfo;
                }
                return null;
            }

            /// <summary>
            /// Clip metadata conditions are tested on the clip when it governs the value and on the
            /// source asset otherwise. Other keys go to the root-path helper.
            /// </summary>
            public IN1qlExpr GetSpecialConditionExpression(N1qlSearchInfo info, Condition cond)
            {
                if (info.schemaKey.StartsWith("clip:metadata:"))
                {
                    var sourceInfo = _ToSourceSearchInfo(info);
                    var sourceExists = this.GetSpecialExistsPropertyExpression(info, true);
                    var prop = info.GetPropertyExpression();
                    // When no special exists expression is available, the clip governs whenever
                    // its property is present. Otherwise the clip also governs when its property
                    // is null or the special exists expression holds.
                    var isNotMissing = (sourceExists == null) ? prop.IsNotMissing() : prop.IsNull().Or(sourceExists);
                    if (cond.ope == Operator.EXISTS)
                    {
                        var value = cond.value;
                        if (value.ValueKind == JsonValueKind.True)
                        {
                            // A true EXISTS on the clip branch accepts a missing or valued
                            // property; otherwise it checks that the value exists on the source.
                            return N1qlExpr.Case(new[] { (isNotMissing, prop.IsMissing().Or(prop.IsValued())) },
                                this.GetExistsExpression(sourceInfo, true));
                        }
                        else if (value.ValueKind == JsonValueKind.False)
                        {
                            // A false EXISTS on the clip branch needs an explicit null; otherwise
                            // it requires the value to be absent on the source.
                            return N1qlExpr.Case(new[] { (isNotMissing, prop.IsNull()) },
                                this.GetExistsExpression(sourceInfo, false));
                        }
                    }
                    var expr = cond.ConditionToExpression(info, this);
                    // Negated operators on the clip branch also need the property valued or
                    // missing, so an explicit null on the clip is not matched by them.
                    if (cond.ope == Operator.NOT_EQUAL || cond.ope == Operator.NOT_LIKE || cond.ope == Operator.NOT_IN)
                    {
                        expr = expr.And(prop.IsValued().Or(prop.IsMissing()));
                    }
                    // The same condition is built a second time against the source info, for the
                    // CASE's fallback branch.
                    return N1qlExpr.Case(new[] { (isNotMissing, expr) }, cond.ConditionToExpression(sourceInfo, this));
                }
                return GetSpecialConditionExpression_for_UriPath(this, info, cond);
            }

            /// <summary>
            /// Sorting and comparing on clip metadata use the clip's value when it exists and the
            /// source asset's value otherwise; other keys return null.
            /// </summary>
            public IN1qlExpr? GetSpecialCompareExpression(N1qlSearchInfo info, bool? overrideExactMatch)
            {
                if (info.schemaKey.StartsWith("clip:metadata:"))
                {
                    var sourceInfo = _ToSourceSearchInfo(info);
                    return N1qlExpr.Case(new[] { (this.GetExistsExpression(info, true), this.GetCompareExpression(info, overrideExactMatch)) },
                        this.GetCompareExpression(sourceInfo, overrideExactMatch));
                }
                return null;
            }
        }

        /// <summary>
        /// Adds optional document-id and sub-document-id select results and a document-id group-by
        /// to the shared query builder parameters.
        /// </summary>
        internal class GetViewResult : QueryBuilderParams
        {
            public ISelectResult? SelectDocId { get; set; }
            public ISelectResult? SelectSubDocId { get; set; }
            public IExpression[]? GroupByDocId { get; set; }
        }
    }
}
