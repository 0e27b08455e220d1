/*
 * Prepares batched asset updates and builds view queries over Couchbase Lite view databases.
 * PreprocessToBatch compares each updated asset's clips with the stored version and treats a clip
 * id removed from one asset and added to another as a move. For a move it copies any missing
 * attachment content into the new clip. It keeps per-view preprocessing callbacks for the source
 * assets attached while the batch context processes the changes. _GetView maps each
 * QueryExpressionSet subtype to a view database, data source, joins, filter, ordering and
 * select/group expressions. IsRelated and PurgeTombstones are small helpers for reference checks
 * and tombstone cleanup.
 */
using Couchbase.Lite;
using Couchbase.Lite.Query;

using Microsoft.Extensions.Logging;

using CYLAREX.VALRINEX.Hub.CBL;
using CYLAREX.VALRINEX.Hub.CBL.Query;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Repository;

namespace CYLAREX.VALRINEX.Hub.CBL;

public partial class CBLAssetRepositoryCore : IDisposable
{
	/// <summary>
	/// Diffs clips per asset, detects moved clips, then runs the batch with view preprocessing
	/// hooks active for the assets the moved clips came from.
	/// </summary>
	internal void PreprocessToBatch(ICBLBatchContext context, IEnumerable<(string id, IDbDocument doc, Asset ast)> toBeUpdated)
	{
		// Both maps are keyed by clip id; Dictionary.Add throws if the same clip id is added or
		// removed twice within one batch.
		var addings = new Dictionary<string, (string assetId, Clip clip)>();
		var removings = new Dictionary<string, (string assetId, Clip clip)>();

		// ToArray forces the lazy Select here, so addings and removings are fully filled before
		// the move loop below reads them.
		var changes = toBeUpdated.Select(x =>
		{
			var cbldoc = x.doc as CBLRepoDocument;
			if (cbldoc is not null)
			{
				// Rebuilds ModelCache from the stored JSON so clipOrigin reflects what is
				// persisted, not an earlier cached model.
				cbldoc.ModelCache = cbldoc.Json.JsonToModel<Asset>(new CBLConvertContext() { Options = convertOpt });
			}

			var clipOrigin = (cbldoc?.ModelCache as Asset)?.clips;

			// IdZip pairs new and stored clips by id; a null side means added or removed, and
			// clips present on both sides are ignored. Example: stored [A,B], new [B,C] gives A
			// removed and C added.
			foreach (var (cAfter, cBefore) in (x.ast?.clips).IdZip(clipOrigin))
			{
				if (cAfter is null)
				{
					removings.Add(cBefore.id, (x.id, cBefore));
				}
				else if (cBefore is null)
				{
					addings.Add(cAfter.id, (x.id, cAfter));
				}
			}

			// Returns the id, the underlying document and the stored model, which is what
			// context.PreprocessToBatch consumes.
			return (x.id, cbldoc?.Doc, (object?)cbldoc?.ModelCache);
		}).ToArray();

		var movings = new Dictionary<string, List<Clip>>();

		// A removed clip whose id also appears in addings is a move. Example: c1 removed from
		// asset X and added to asset Y gives movings[X] = [c1].
		foreach (var (cid, (fromAssetId, c0)) in removings)
		{
			// move
			if (addings.TryGetValue(cid, out var inMoving))
			{
				if (movings.TryGetValue(fromAssetId, out var clips))
				{
					clips.Add(c0);
				}
				else
				{
					movings.Add(fromAssetId, [c0]);
				}

				// copy file content
				var attachments = inMoving.clip.FlattenAttachment().IdZipNotNull(c0.FlattenAttachment());
				foreach (var (to, from) in attachments)
				{
					// Only fills empty content, reading the source blob and encoding it as base64
					// so the moved clip carries its file data into the target asset.
					if (to.content == null)
					{
						using var stream = from.blobHolder.GetBlob();
						to.content = stream.ToBase64();
					}
				}
			}
		}

		// Each SetPreprocFunction result is disposed when its using ends, so these callbacks apply
		// only during context.PreprocessToBatch; each one acts only for source asset ids in
		// movings.
		using (assetDB.GetView("metadata").SetPreprocFunction(
			(viewOpe, docId) =>
			{
				if (movings.TryGetValue(docId, out var clips))
				{
					foreach (var c in clips)
					{
						_PreprocClip(viewOpe, c);
					}
				}
			}
		))
		using (assetDB.GetView("marker").SetPreprocFunction(
			(viewOpe, docId) =>
			{
				if (movings.TryGetValue(docId, out var clips))
				{
					foreach (var clip in clips)
					{
						_PreprocMarkers(viewOpe, clip);
					}
				}
			}
		))
		using (assetDB.GetView("attachment").SetPreprocFunction(
			(viewOpe, docId) =>
			{
				if (movings.TryGetValue(docId, out var clips))
				{
					foreach (var clip in clips)
					{
						foreach(var attach in clip.FlattenAttachment())
						{
							_PreprocAttachment(viewOpe, attach);
						}
					}
				}
			}
		))
		using (assetDB.GetView("association").SetPreprocFunction(
			(viewOpe, docId) =>
			{
			}
		))
		{
			// Must run inside the using blocks so the view callbacks above are attached while the
			// changes are processed.
			context.PreprocessToBatch(changes);
		}
	}

	// check asset is used from other asset
	internal void IsRelated(string docId)
	{
		// Throws ConflictError naming the first referring asset if any relation query hit exists;
		// returns normally otherwise.
		var qe = QueryExpressionSet.Relation(uriSvc.AssetIdToUri(docId));

		// Asks for a single id, since one referrer is enough to refuse.
		var ids = QueryIds<IAssetDocument>(qe, 0, 1);
		if (ids.Count > 0)
		{
			throw new EHubException(EHubError.ConflictError,
				$"Asset '{docId}' is being referred from '{ids[0]}'...");
		}
	}

	internal CountResult PurgeTombstones()
	{
		var ret = new CountResult
		{
			total = assetDB.PurgeTombstones()
		};

		// Logs only when something was purged, but always returns the count, including zero.
		if (ret.total > 0)
		{
			logger.LogInformation($"Purge tombstones: {ret.total}");
		}

		return ret;
	}

	private GetViewResult _GetView<T>(QueryExpressionSet qe) where T : IAssetDocument
	{
		// Replaces alias ids with their main ids in place, keeping ids the cache does not know, so
		// later filters match stored doc ids.
		if (qe is not null && qe.DocId.HasValue())
		{
			qe.DocId.values = [.. qe.DocId.values.Select(x => aliasCache.FindMainId(x) ?? x)];
		}

		// Starts empty; each ConcatAnd call ANDs another filter onto the chain.
		IExpression? cond = null;

		switch (qe)
		{
			// Association rows are read from the association view's own source, filtered to the
			// Assoc view doc type.
			case QueryFromAssociation f:
				{
					cond = cond.ConcatAnd(f.AssociationUri.ToUriExpression("uri"));
					cond = cond.ConcatAnd(f.AssociationType.ToExpression("type"));
					cond = cond.ConcatAnd(f.FileId.ToExpression("fileId"));
					cond = cond.ConcatAnd(f.DiskId.ToExpression("diskId"));
					cond = cond.ConcatAnd(f.DocId.ToExpression(CBLMapView.DocIdName));
					cond = cond.ConcatAnd(f.AssetType.ToExpression("asset:type"));
					cond = cond.ConcatAnd(f.AssociationId.ToExpression(Meta.ID));
					cond = cond.ConcatAnd(ViewDocTypeKey.ToPropExpr().EqualTo(ViewDocType.Assoc.ToValueExpr()));

					return new GetViewResult
					{
						DB = assetDB.GetView("association").DB,
						Source = assetDB.GetView("association").DB.Source,
						Where = cond ?? CBLMapView.DocIdName.ToPropExpr().IsValued(),
						SelectDocId = _SelectDocId,
						SelectSubDocId = _SelectSubDocId,
						GroupByDocId = _GroupByDocId
					};
				}

			// Clip rows live in the metadata view under the alias "clip"; results are grouped per
			// asset doc id and expose the clip id as sub id.
			case QueryFromClip f:
				{
					// get a data source of metadata view DB
					var db = assetDB.GetView("metadata").DB;
					IJoin[]? joins = null;
					IOrdering[]? orders = null;

					cond = cond.ConcatAnd(f.ClipSourceId.ToExpression(SearchDataSchemaKey.ClipSourceId.ToPropExpr("clip")));

					if (f.DocId?.hasValue == true)
					{
						cond = cond.ConcatAnd(f.DocId.ToExpression(CBLMapView.DocIdName.ToPropExpr("clip")));
						// Ordering by clip index is applied only when filtering by asset doc id,
						// giving clips in their asset order.
						orders = [Ordering.Expression("clip:index".ToPropExpr("clip")).Ascending()];
					}

					if (f.AssetType?.hasValue == true)
					{
						cond = cond.ConcatAnd(f.AssetType.ToExpression("asset:type".ToPropExpr("asset")));

						// The asset-type filter needs the asset row, so an inner join on doc id is
						// added only when that filter is present.
						var dataSrcAsset = db.DataSource("asset");
						joins =
						[
							Join.InnerJoin(dataSrcAsset)
								.On(
									CBLMapView.DocIdName.ToPropExpr("clip")
									.EqualTo(Meta.ID.ToPropExpr("asset"))
								)
						];

					}

					cond = cond.ConcatAnd(f.ClipType.ToExpression("clip:type".ToPropExpr("clip")));
					cond = cond.ConcatAnd(f.ClipId.ToExpression(Meta.ID.ToPropExpr("clip")));

					cond = cond.ConcatAnd(
						ViewDocTypeKey.ToPropExpr("clip").EqualTo(ViewDocType.Clip.ToValueExpr())
					);

					var data = db.DataSource("clip");

					return new GetViewResult
					{
						DB = db,
						Source = data,
						Joins = joins,
						Where = cond,
						Orders = orders,
						SelectDocId = SelectResult.Expression(
							CBLMapView.DocIdName.ToPropExpr("clip")
						),
						SelectSubDocId = SelectResult.Expression(
							Meta.ID.From("clip")
						),
						GroupByDocId =
						[
							CBLMapView.DocIdName.ToPropExpr("clip")
						]
					};
				}

			// Marker rows come from the marker view; a MarkerId filter takes priority and causes
			// doc, association and clip id filters to be ignored.
			case QueryFromMarker f:
				{
					IOrdering[]? orders = null;

					// if markerId
					if (f.MarkerId?.hasValue == true)
					{
						cond = cond.ConcatAnd(
						f.MarkerId.ToExpression(Meta.ID));
					}
					// if it's from asset of this asset and binId
					else if (f.DocId?.hasValue == true
						|| f.AssociationId?.hasValue == true
						|| f.ClipId?.hasValue == true)
					{
						cond = cond.ConcatAnd(f.DocId.ToExpression(CBLMapView.DocIdName));
						cond = cond.ConcatAnd(f.AssociationId.ToExpression("association:id", true));
						cond = cond.ConcatAnd(f.ClipId.ToExpression("clip:id", true));
						// When listing markers of an asset, association or clip, results are
						// ordered by their in position.
						orders = [Ordering.Expression("marker:range:in:pos".ToPropExpr()).Ascending()];
					}

					cond = cond.ConcatAnd(
						f.AssetType.ToExpression("asset:type"));

					cond = cond.ConcatAnd(
						f.MarkerType.ToExpression("marker:type"));

					cond = cond.ConcatAnd(
						ViewDocTypeKey.ToPropExpr()
							.EqualTo(ViewDocType.Marker.ToValueExpr())
					);

					return new GetViewResult
					{
						DB = assetDB.GetView("marker").DB,
						Source = assetDB.GetView("marker").DB.Source,
						Where = cond ?? CBLMapView.DocIdName.ToPropExpr().IsValued(),
						Orders = orders,
						SelectDocId = _SelectDocId,
						SelectSubDocId = _SelectSubDocId,
						GroupByDocId = _GroupByDocId
					};
				}

			// Relation rows are read from the metadata view under the alias "rel" and grouped by
			// the owning doc id.
			case QueryFromRelation f:
				{
					// get a data source of metadata view DB
					var db = assetDB.GetView("metadata").DB;
					IJoin[]? joins = null;

					// Convert to RelationTo if possible
					if (f.RelationUri != null && f.RelationUri.hasValue)
					{
						// append BinID as related id
						var internalIds = new List<string>();
						var nonInternalIds = new List<string>();

						foreach (var uri in f.RelationUri.values)
						{
							var id = uriSvc.UriToAssetId(uri);
							if (!string.IsNullOrEmpty(id))
							{
								internalIds.Add(id);
							}
							else
							{
								nonInternalIds.Add(uri);
							}
						}

						// Internal URIs are expanded to all related ids from the alias cache.
						// Example: u1 maps to a1 and FindRelatedIds(a1) returns [a1,a2], so URIs
						// for a1 and a2 replace u1; a null result keeps a1; external URIs are
						// appended unchanged.
						f.RelationUri.values = [
							.. internalIds
								.Select(x =>
								(
									x, related: aliasCache.FindRelatedIds(x)
								))
								.SelectMany(x => (x.related ?? [x.x]))
								.Distinct()
								.Select(x => uriSvc.AssetIdToUri(x)),
							.. nonInternalIds
						];
					}

					// An empty but non-null RelationUri means items in the root, matched against
					// InternalVirtualRootBinId.
					if (f.RelationUri is not null && f.RelationUri.empty)
					{
						// In root
						cond = cond.ConcatAnd(
							SearchDataSchemaKey.RelationTo.ToPropExpr("rel")
							.EqualTo(Expression.String(InternalVirtualRootBinId))
						);
					}
					else if (f.RelationUri?.hasValue == true)
					{
						// Internal URIs match RelationTo by asset id, others match the stored uri;
						// all are ORed, and hasValue guarantees Aggregate has at least one item.
						var exp = f.RelationUri.values
							.Select(uri =>
							{
								var id = uriSvc.UriToAssetId(uri);
								if (!string.IsNullOrEmpty(id))
								{
									return
									(
										SearchDataSchemaKey.RelationTo.ToPropExpr("rel")
									)
									.EqualTo(Expression.String(id));
								}
								else
								{
									return
									(
										"uri".ToPropExpr("rel")
									)
									.EqualTo(Expression.String(uri));
								}
							})
							.Aggregate((a, x) => a.ConcatOr(x));

						// A Not operator negates the whole OR, so rows related to none of the URIs
						// match.
						if (f.RelationUri.ope == QueryOpe.Not)
						{
							exp = Expression.Not(exp);
						}

						cond = cond.ConcatAnd(exp);
					}

					// Filter by relation-type
					cond = cond.ConcatAnd(
						f.RelationType.ToExpression(
							SearchDataSchemaKey.RelationType.ToPropExpr("rel"))
					);

					// Filter by asset-type
					if (f.AssetType?.hasValue == true)
					{
						cond = cond.ConcatAnd(
							f.AssetType.ToExpression("asset:type".ToPropExpr("asset")));

						var dataSrcAsset = db.DataSource("asset");
						joins =
						[
							Join.InnerJoin(dataSrcAsset)
								.On(
									CBLMapView.DocIdName.ToPropExpr("rel")
									.EqualTo(Meta.ID.ToPropExpr("asset"))
								)
						];
					}

					cond = cond.ConcatAnd(
						ViewDocTypeKey.ToPropExpr("rel")
							.EqualTo(ViewDocType.Relation.ToValueExpr())
					);

					var data = db.DataSource("rel");

					return new GetViewResult
					{
						DB = db,
						Source = data,
						Joins = joins,
						Where = cond,
						SelectDocId = SelectResult.Expression(
							CBLMapView.DocIdName.ToPropExpr("rel")
						),
						GroupByDocId =
						[
							CBLMapView.DocIdName.ToPropExpr("rel")
						]
					};
				}

			// Asset rows use the metadata view's default source; the Edl filter compares a hash
			// rather than the Edl itself, and counting uses the document id.
			case QueryFromAsset f:
				cond = cond.ConcatAnd(f?.DocId.ToExpression(Meta.ID));
				cond = cond.ConcatAnd(f?.AssetType.ToExpression(SearchDataSchemaKey.AssetType));
				cond = cond.ConcatAnd(_GetEdlHash(f.Edl).ToSingleQueryOpeValue().ToExpression(SearchDataSchemaKey.AssetEdl));

				cond = cond.ConcatAnd(
					ViewDocTypeKey.ToPropExpr()
						.EqualTo(ViewDocType.Asset.ToValueExpr())
				);

				return new GetViewResult
				{
					DB = assetDB.GetView("metadata").DB,
					Source = assetDB.GetView("metadata").DB.Source,
					Where = cond,
					SelectDocId = _SelectDocId,
					CountExp = Meta.ID
				};

			// Any other query type lists all asset rows with no extra filtering.
			default:
				{
					cond = cond.ConcatAnd(
						ViewDocTypeKey.ToPropExpr()
							.EqualTo(ViewDocType.Asset.ToValueExpr())
					);

					return new GetViewResult
					{
						DB = assetDB.GetView("metadata").DB,
						Source = assetDB.GetView("metadata").DB.Source,
						Where = cond,
						SelectDocId = _SelectDocId,
					};
				}
		}
	}
}
