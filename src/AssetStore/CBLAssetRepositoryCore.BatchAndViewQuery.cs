/*
 * Prepares a batch update of asset documents so that clips moved from one asset document to
 * another keep their view entries and attachment content, and turns query expression sets into
 * Couchbase Lite view query descriptions. PreprocessToBatch compares each incoming asset with its
 * stored version and pairs removed and added clips by id to find moves. It copies missing
 * attachment content from the old blobs and installs view preprocess callbacks before handing the
 * old documents to the batch context. _GetView maps each QueryExpressionSet subtype to a
 * GetViewResult naming the view database, source, joins, filter, ordering and the selections that
 * yield document ids.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Microsoft.Extensions.Logging;

using Couchbase.Lite.Query;

using CYLAREX.VALRINEX.Hub.CBL.Query;
using CYLAREX.VALRINEX.Hub.CBL;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.AssetStore;

namespace CYLAREX.VALRINEX.Hub.AssetStore
{
    public partial class CBLAssetRepositoryCore : IDisposable
    {
        internal void PreprocessToBatch(ICBLBatchContext context, IEnumerable<(string uri, IDbDocument doc, Asset asset)> toBeUpdated)
        {
            // Keyed by clip id across every document in the batch, so a clip leaving one asset and
            // entering another meets its counterpart here; Dictionary.Add throws if the same clip
            // id is added or removed twice within one batch.
            var addings = new Dictionary<string, (string, Clip)>();
            var removings = new Dictionary<string, (string, Clip)>();
            // ToArray forces the Select to run now, which fills addings and removings before the
            // move detection below reads them.
            var list = toBeUpdated
                .Select(x => {
                    var old = x.doc as CBLRepoDocument;
                    if (old != null)
                    {
                        // The stored JSON is re-parsed into the model cache so the old clip list
                        // can be compared with the new one; the same cached model is passed on to
                        // the batch context.
                        old.ModelCache = old.Json.JsonToModel<Asset>(new() { Options = convertOpt });
                    }
                    var oldClips = (old?.ModelCache as Asset)?.clips;
                    // Pairs are matched by clip id; judging by the branches, a null new side means
                    // the clip left this document and a null old side means it arrived, while
                    // clips on both sides are ignored here.
                    foreach (var (newClip, oldClip) in (x.asset?.clips).IdZip(oldClips))
                    {
                        // Detect moving clips
                        if (newClip == null)
                        {
                            removings.Add(oldClip.id, (x.uri, oldClip));
                        }
                        else if (oldClip == null)
                        {
                            addings.Add(newClip.id, (x.uri, newClip));
                        }
                    }
                    // When the stored document is not a CBLRepoDocument, both the old document and
                    // the old model in the tuple are null.
                    return (x.uri, old?.Doc, (object)old?.ModelCache);
                })
                .ToArray();

            // Maps the uri of the document a clip left to the old versions of the clips that
            // reappeared elsewhere under the same id. Example: clip c1 removed from asset A and
            // added to asset B gives movings[A] = [old c1].
            Dictionary<string, List<Clip>> movings = new();
            foreach (var (clipId, (oldUri, oldClip)) in removings)
            {
                // A removed clip with no matching addition is a plain deletion and is not recorded
                // as a move.
                if (addings.TryGetValue(clipId, out var movedIn))
                {
                    if (movings.TryGetValue(oldUri, out var movedClips))
                    {
                        movedClips.Add(oldClip);
                    }
                    else
                    {
                        movings.Add(oldUri, [ oldClip ]);
                    }
                    // Only attachments present, by id, in both the old and the moved clip are
                    // visited; a new attachment without content gets the old blob as base64 so the
                    // move does not drop its data.
                    foreach (var (newAtt, oldAtt) in movedIn.Item2.FlattenAttachment().IdZipNotNull(oldClip.FlattenAttachment()))
                    {
                        // Copy blobs
                        if (newAtt.content == null)
                        {
                            // The blob is disposed right after its content is read.
                            using (var blob = oldAtt.blobHolder.GetBlob())
                            {
                                newAtt.content = blob.ToBase64();
                            }
                        }
                    }
                }
            }
            
            // Each using var keeps its view's preprocess function in place until the method
            // returns, so the callbacks are active during context.PreprocessToBatch below. For a
            // document id found in movings, the clip map step is rerun for the old clips, even
            // ones that were not otherwise updated.
            using var metadata = assetDB.GetView("metadata").SetPreprocFunction((CBLMapView.IPreprocOperator viewOpe, string docId) =>
            {
                // Force to redo map function for all of clips those belong to the old file
                // even in case of clips not updated.
                if (movings.TryGetValue(docId, out var clips))
                {
                    foreach (var clip in clips)
                    {
                        _PreprocClip(viewOpe, clip);
                    }
                }
            });
            // Same pattern as the metadata view, rerunning the marker map step for each moved clip
            // of the document.
            using var marker = assetDB.GetView("marker").SetPreprocFunction((CBLMapView.IPreprocOperator viewOpe, string docId) =>
            {
                if (movings.TryGetValue(docId, out var clips))
                {
                    foreach (var clip in clips)
                    {
                        _PreprocMarkers(viewOpe, clip);
                    }
                }
            });
            // Attachments are flattened per moved clip so each one, including nested ones, is
            // handed to the attachment map step.
            using var attachment = assetDB.GetView("attachment").SetPreprocFunction((CBLMapView.IPreprocOperator viewOpe, string docId) =>
            {
                if (movings.TryGetValue(docId, out var clips))
                {
                    foreach (var clip in clips)
                    {
                        foreach (var att in clip.FlattenAttachment())
                        {
                            _PreprocAttachment(viewOpe, att);
                        }
                    }
                }
            });
            // The association view gets an empty preprocess function, so moved clips trigger no
            // extra work there.
            using var association = assetDB.GetView("association").SetPreprocFunction((CBLMapView.IPreprocOperator viewOpe, string docId) =>
            {
            });

            // Must run while the preprocess functions above are still registered; they are
            // released only when the using declarations go out of scope after this call.
            context.PreprocessToBatch(list);
        }

        /// <summary>
        /// Asks for asset ids related to the uri of docId with the arguments 0 and 1; if any come
        /// back, it throws a BadRequest naming the first referrer, otherwise it returns without
        /// effect.
        /// </summary>
        internal void IsRelated(string docId)
        {
            var ids = this.QueryIds<IAssetDocument>(
                QueryExpressionSet.Relation(uriSvc.AssetIdToUri(docId)), 0, 1);
            if (ids.Count > 0)
            {
                throw new EHubException(EHubError.BadRequest,
                    $"Asset '{docId}' is being referred from '{ids[0]}'...");
            }
        }

        /// <summary>
        /// The purged count is returned either way, but only a nonzero count is logged.
        /// </summary>
        internal CountResult PurgeTombstones()
        {
            CountResult res = new ()
            {
                total = assetDB.PurgeTombstones()
            };
            if (res.total > 0)
            {
                logger.LogInformation($"Purge tombstones: {res.total}");
            }

            return res;
        }

        private GetViewResult _GetView<T>(QueryExpressionSet qe) where T : IAssetDocument
        {
            // Mapping Uri to Id to query assets
            qe?.DocId?.Apply(x => aliasCache.FindMainId(x) ?? x);

            // Doc ids in qe have already been mapped to their main ids through aliasCache, so an
            // alias id finds the same rows. The filter starts null and grows by ConcatAnd, each
            // case adding its own conditions and finally the row type condition for its view.
            IExpression filter = null;
            switch (qe)
            {
                // Association rows come from the association view and are narrowed by uri, type,
                // file, disk, document, asset type and association id, then restricted to the
                // association row type.
                case QueryFromAssociation assoc:
                    filter = filter
                        .ConcatAnd(assoc.AssociationUri.ToUriExpression("uri"))
                        .ConcatAnd(assoc.AssociationType.ToExpression("type"))
                        .ConcatAnd(assoc.FileId.ToExpression("fileId", false))
                        .ConcatAnd(assoc.DiskId.ToExpression("diskId", false))
                        .ConcatAnd(assoc.DocId.ToExpression(CBLMapView.DocIdName, false))
                        .ConcatAnd(assoc.AssetType.ToExpression("asset:type"))
                        .ConcatAnd(assoc.AssociationId.ToExpression(Meta.ID, false))
                        .ConcatAnd(ViewDocTypeKey.ToPropExpr().EqualTo(ViewDocType.Assoc.ToValueExpr()))
                        ;
                    return new()
                    {
                        DB = assetDB.GetView("association").DB,
                        Source = assetDB.GetView("association").DB.Source,
                        Where = filter ?? CBLMapView.DocIdName.ToPropExpr().IsValued(),
                        SelectDocId = _SelectDocId,
                        SelectSubDocId = _SelectSubDocId,
                        GroupByDocId = _GroupByDocId,
                    };
                case QueryFromClip clip:
                    // Clip rows are read from the metadata view database under the alias "clip",
                    // so every property reference in this case is qualified with that alias.
                    var db = assetDB.GetView("metadata").DB;

                    IJoin[] joins = null;
                    IOrdering[] orders = null;
                    filter = filter
                        .ConcatAnd(clip.ClipSourceId.ToExpression(SearchDataSchemaKey.ClipSourceId.ToPropExpr("clip"), false))
                        ;
                    // When the query names documents, results are ordered by clip index ascending
                    // so each document's clips come back in index order.
                    if (clip.DocId?.hasValue ?? false)
                    {
                        filter = filter
                            .ConcatAnd(clip.DocId.ToExpression(CBLMapView.DocIdName.ToPropExpr("clip"), false))
                            ;
                        orders = [Ordering.Expression("clip:index".ToPropExpr("clip")).Ascending()];
                    }
                    // Asset type is stored on the asset row, not the clip row, so an inner join on
                    // the clip's doc id equal to the asset's Meta.ID is added only when that
                    // filter is present.
                    if (clip.AssetType?.hasValue ?? false)
                    {
                        filter = filter
                            .ConcatAnd(clip.AssetType.ToExpression("asset:type".ToPropExpr("asset")))
                            ;
                        joins = [
                            Join.InnerJoin(db.DataSource("asset")).On(CBLMapView.DocIdName.ToPropExpr("clip").EqualTo(Meta.ID.ToPropExpr("asset")))
                            ];
                    }
                    filter = filter
                        .ConcatAnd(clip.ClipType.ToExpression("clip:type".ToPropExpr("clip")))
                        .ConcatAnd(clip.ClipId.ToExpression(Meta.ID.ToPropExpr("clip"), false))
                        .ConcatAnd(ViewDocTypeKey.ToPropExpr("clip").EqualTo(ViewDocType.Clip.ToValueExpr()))
                        ;
                    // The document id comes from the clip row and the clip's own Meta.ID is the
                    // sub-document id; grouping by document id collapses several matching clips of
                    // one asset.
                    return new()
                    {
                        DB = db,
                        Source = db.DataSource("clip"),
                        Joins = joins,
                        Where = filter,
                        Orders = orders,
                        SelectDocId = SelectResult.Expression(CBLMapView.DocIdName.ToPropExpr("clip")),
                        SelectSubDocId = SelectResult.Expression(Meta.ID.From("clip")),
                        GroupByDocId = [ CBLMapView.DocIdName.ToPropExpr("clip") ],
                    };
                // A marker id wins outright: document, association and clip filters are applied
                // only when no marker id is given.
                case QueryFromMarker marker:
                    IOrdering[] markerOrders = null;
                    if (marker.MarkerId?.hasValue ?? false)
                    {
                        filter = filter
                            .ConcatAnd(marker.MarkerId.ToExpression(Meta.ID, false))
                            ;
                    }
                    else if ((marker.DocId?.hasValue ?? false)
                        || (marker.AssociationId?.hasValue ?? false)
                        || (marker.ClipId?.hasValue ?? false))
                    {
                        filter = filter
                            .ConcatAnd(marker.DocId.ToExpression(CBLMapView.DocIdName, false))
                            .ConcatAnd(marker.AssociationId.ToExpression("association:id", true))
                            .ConcatAnd(marker.ClipId.ToExpression("clip:id", true))
                            ;
                        // When markers are filtered by document, association or clip, they are
                        // ordered by their in position ascending.
                        markerOrders = [ Ordering.Expression("marker:range:in:pos".ToPropExpr()).Ascending() ];
                    }
                    filter = filter
                        .ConcatAnd(marker.AssetType.ToExpression("asset:type"))
                        .ConcatAnd(marker.MarkerType.ToExpression("marker:type"))
                        .ConcatAnd(ViewDocTypeKey.ToPropExpr().EqualTo(ViewDocType.Marker.ToValueExpr()))
                        ;
                    return new()
                    {
                        DB = assetDB.GetView("marker").DB,
                        Source = assetDB.GetView("marker").DB.Source,
                        Where = filter ?? CBLMapView.DocIdName.ToPropExpr().IsValued(),
                        Orders = markerOrders,
                        SelectDocId = _SelectDocId,
                        SelectSubDocId = _SelectSubDocId,
                        GroupByDocId = _GroupByDocId,
                    };
                // Relation rows are read from the metadata view database under the alias "rel".
                case QueryFromRelation relation:
                    IJoin[] relationJoins = null;
                    db = assetDB.GetView("metadata").DB;

                    // Rewrites RelationUri in place: uris that resolve to asset ids are widened to
                    // all related ids, deduplicated and turned back into uris, while unresolved
                    // uris are appended unchanged. Example: u1 resolves to id a with related ids a
                    // and b, so the values become the uris of a and b.
                    if (relation.RelationUri != null && relation.RelationUri.hasValue)
                    {
                        List<string> ids = new();
                        List<string> uris = new();
                        foreach (var uri in relation.RelationUri.values)
                        {
                            var id = uriSvc.UriToAssetId(uri);
                            if (string.IsNullOrEmpty(id))
                            {
                                uris.Add(uri);
                            }
                            else
                            {
                                ids.Add(id);
                            }
                        }
                        relation.RelationUri.values = ids
                            .Select(x => aliasCache.FindRelatedIds(x)?.ToArray() ?? [ x ])
                            .SelectMany(x => x)
                            .Distinct()
                            .Select(x => uriSvc.AssetIdToUri(x))
                            .Concat(uris)
                            .ToArray();
                    }

                    // An empty relation uri list is read as a relation to
                    // InternalVirtualRootBinId.
                    if (relation.RelationUri?.empty ?? false)
                    {
                        filter = filter
                            .ConcatAnd(SearchDataSchemaKey.RelationTo.ToPropExpr("rel").EqualTo(Expression.String(InternalVirtualRootBinId)))
                            ;
                    }
                    else if (relation.RelationUri?.hasValue ?? false)
                    {
                        // Builds one OR over the values: a uri that resolves to an asset id is
                        // compared on the RelationTo key, any other uri on the rel row's uri
                        // property.
                        IExpression fe = relation.RelationUri.values
                            .Select(uri =>
                            {
                                var toId = uriSvc.UriToAssetId(uri);
                                if (!string.IsNullOrEmpty(toId))
                                {
                                    return SearchDataSchemaKey.RelationTo.ToPropExpr("rel").EqualTo(Expression.String(toId));
                                }
                                return "uri".ToPropExpr("rel").EqualTo(Expression.String(uri));
                            })
                            .Aggregate(
                                (IExpression a, IExpression x) => a.ConcatOr(x)
                            );
                        // With the Ne operator the whole OR is negated, so a row matches only when
                        // it relates to none of the listed targets.
                        if (relation.RelationUri.ope == QueryOpe.Ne)
                        {
                            fe = Expression.Not(fe);
                        }
                        filter = filter
                            .ConcatAnd(fe)
                            ;
                    }

                    filter = filter
                        .ConcatAnd(relation.RelationType.ToExpression(SearchDataSchemaKey.RelationType.ToPropExpr("rel")))
                        ;
                    // As in the clip case, an asset type filter needs the asset row, so the join
                    // is added only then.
                    if (relation.AssetType?.hasValue ?? false)
                    {
                        filter = filter
                            .ConcatAnd(relation.AssetType.ToExpression("asset:type".ToPropExpr("asset")))
                            ;
                        relationJoins = [
                            Join.InnerJoin(db.DataSource("asset")).On(CBLMapView.DocIdName.ToPropExpr("rel").EqualTo(Meta.ID.ToPropExpr("asset")))
                            ];
                    }
                    filter = filter
                        .ConcatAnd(ViewDocTypeKey.ToPropExpr("rel").EqualTo(ViewDocType.Relation.ToValueExpr()))
                        ;
                    // Grouping by the relation's document id returns each asset once however many
                    // of its relations match; no sub-document id is selected.
                    return new()
                    {
                        DB = db,
                        Source = db.DataSource("rel"),
                        Joins = relationJoins,
                        Where = filter,
                        SelectDocId = SelectResult.Expression(CBLMapView.DocIdName.ToPropExpr("rel")),
                        GroupByDocId = [ CBLMapView.DocIdName.ToPropExpr("rel") ],
                    };
                // Asset rows are filtered by id, asset type and the EDL hash from _GetEdlHash, and
                // CountExp counts them by Meta.ID.
                case QueryFromAsset asset:
                    filter = filter
                        .ConcatAnd(qe?.DocId.ToExpression(Meta.ID, false))
                        .ConcatAnd(qe?.AssetType.ToExpression(SearchDataSchemaKey.AssetType))
                        .ConcatAnd(_GetEdlHash(asset.Edl).ToSingleQueryOpeValue().ToExpression(SearchDataSchemaKey.AssetEdl, false))
                        .ConcatAnd(ViewDocTypeKey.ToPropExpr().EqualTo(ViewDocType.Asset.ToValueExpr()))
                        ;
                    return new()
                    {
                        DB = assetDB.GetView("metadata").DB,
                        Source = assetDB.GetView("metadata").DB.Source,
                        Where = filter,
                        SelectDocId = _SelectDocId,
                        CountExp = Meta.ID,
                    };
                // Any other query type matches every asset row in the metadata view, without
                // further conditions.
                default:
                    filter = filter
                        .ConcatAnd(ViewDocTypeKey.ToPropExpr().EqualTo(ViewDocType.Asset.ToValueExpr()))
                        ;
                    return new()
                    {
                        DB = assetDB.GetView("metadata").DB,
                        Source = assetDB.GetView("metadata").DB.Source,
                        Where = filter,
                        SelectDocId = _SelectDocId,
                    };
            }
        }
    }
}
