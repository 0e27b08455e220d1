/*
 * Runs the query and lookup side of the asset repository over a Couchbase Lite database. Query and
 * count methods build a view argument from a QueryExpressionSet through _GetView, then set its
 * selected columns, grouping, offset and limit before executing or counting it. Model and
 * subdocument queries fetch ids first and then load the owning Asset documents. FindSubDocument
 * resolves a subdocument id through a named view to its parent asset and its position there. Each
 * internal entry point holds a scoped suspension of the attachment compaction task for the whole
 * call, while the underscore helpers rely on their callers to hold it.
 */
using Couchbase.Lite;
using Couchbase.Lite.Query;
using CYLAREX.VALRINEX.Hub.CBL.Query;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Repository;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static CYLAREX.VALRINEX.Hub.CBL.CBLMapView;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    /// <summary>
    /// This class is composite of the core set of repository functions.
    /// </summary>
    public partial class CBLAssetRepositoryCore : IDisposable
    {
        #region query
        /// <summary>
        /// Get a list of doc ids given the query condition.
        /// </summary>
        /// <param name="qe">Query condition for assets.</param>
        /// <param name="start">Ignore result until then.</param>
        /// <param name="count">Take results until this count.</param>
        /// <returns>The doc ids.</returns>
        internal List<string> QueryIds<T>(QueryExpressionSet qe, int? start, int? count) where T : IAssetDocument
        {
            using IAttachmentCompactionTask.Suspender sus = compaction.ScopedSuspend();

            // The view is built for type T from the query condition. Only the doc id is selected,
            // and rows are grouped by the view's doc-id grouping, so results are counted per
            // document rather than per view row; Count keeps the same distinction.
            var arg = _GetView<T>(qe);
            arg.GroupBys = arg.GroupByDocId;
            arg.Selects = [arg.SelectDocId];
            arg.Offset = start;
            // A null count falls back to AssetRepositoryDefs.DefaultQueryLimit, so this method
            // never runs without a limit; start is passed through as given.
            arg.Limit = count ?? AssetRepositoryDefs.DefaultQueryLimit;
            // The onQueryCreated callback, when set, receives each built query together with an
            // empty string. Column 0 of every row is the doc id, read with `as string`, so a
            // non-string value becomes null in the list.
            return arg.ExecuteQuery(query => onQueryCreated?.Invoke(query, string.Empty)).Select(x => x[0] as string).ToList();
        }


        /// <summary>
        /// Get a list of <see cref="IAssetDocument"/> model objects given the query condition.
        /// </summary>
        /// <param name="qe">Query condition for assets.</param>
        /// <param name="start">Ignore result until then.</param>
        /// <param name="count">Take results until this count.</param>
        /// <returns>The list of models.</returns>
        internal List<T> QueryModels<T>(QueryExpressionSet qe, int? start, int? count) where T : class, IAssetDocument
        {
            using IAttachmentCompactionTask.Suspender sus = compaction.ScopedSuspend();

            // Paging happens in the id query, and only the ids on the requested page are then
            // loaded as models with NoUnpacking. QueryIds takes its own compaction suspender,
            // nested inside the one held here.
            var ids = QueryIds<T>(qe, start, count);
            return _GetModels<T>(ids, GetDocFlags.NoUnpacking);
        }

        /// <summary>
        /// Get the total row count of view result.
        /// </summary>
        /// <param name="qe">Query condition for assets.</param>
        /// <returns></returns>
        internal CountResult Count<T>(QueryExpressionSet qe) where T : class, IAssetDocument
        {
            using IAttachmentCompactionTask.Suspender sus = compaction.ScopedSuspend();

            // No offset or limit is set, so the total covers every match. A view with a doc-id
            // grouping counts distinct rows, because several rows can belong to one document;
            // otherwise every row counts.
            var arg = _GetView<T>(qe);
            arg.Selects = [arg.SelectDocId];
            int total = 0;
            if (arg.GroupByDocId != null)
            {
                total = arg.CountDistinctRows();
            }
            else
            {
                total = arg.CountRows();
            }
            return new CountResult()
            {
                total = total
            };
        }

        /// <summary>
        /// Common query for "model/association", "model/touch" and "model/history".
        /// 1. Get a list of subdoc id and doc id given the query condition. 
        /// 2. Resolve parents for the subdocs.
        /// 3. Get friendly inner subdocs.
        /// </summary>
        /// <typeparam name="T">The subdoc type.</typeparam>
        /// <param name="qe">Query condition for subdocs.</param>
        /// <param name="start">Ignore result until then.</param>
        /// <param name="count">Take results until this count.</param>
        /// <param name="getSubDoc">How to extract subdoc from model object.</param>
        /// <returns></returns>
        List<T> _QuerySubDocuments<T>(QueryExpressionSet qe, int? start, int? count, Func<Asset, string, T> getSubDoc) where T : IIDHolder
        {
            // Subdocument views are always built against Asset, because associations, clips and
            // markers live inside Asset documents. Each row carries the subdoc id first and its
            // parent doc id second.
            var arg = _GetView<Asset>(qe);
            arg.Selects = [arg.SelectSubDocId, arg.SelectDocId];
            arg.Offset = start;
            // A null count falls back to 1000 rows here.
            arg.Limit = count ?? 1000;
            // <subdoc id, doc id>
            var ids = arg.ExecuteQuery(query => onQueryCreated?.Invoke(query, string.Empty)).Select(x => new ValueTuple<string, string>(x[0] as string, x[1] as string));
            List<T> subdocs = [];
            // parenthood caches each parent Asset by doc id, so a document holding several matched
            // subdocs is loaded only once. For example, rows (a1,D), (a2,D), (c1,E) load D and E
            // once each and yield three subdocs in row order.
            Dictionary<string, Asset> parenthood = [];
            foreach (var id in ids)
            {
                // id.Item1 is subdoc id, id.Item2 is doc id.
                if (!parenthood.TryGetValue(id.Item2, out Asset parent))
                {
                    parent = _GetModel<Asset>(id.Item2, GetDocFlags.NoUnpacking);
                    parenthood[id.Item2] = parent;
                }
                // The getSubDoc delegate decides how the subdoc is pulled out of the loaded
                // parent, using the subdoc id from the row.
                subdocs.Add(getSubDoc.Invoke(parent, id.Item1));
            }
            return subdocs;
        }

        /// <summary>
        /// Common query for "model/association/count", "model/touch/count" and "model/history/count".
        /// Return the row count of view result.
        /// </summary>
        /// <param name="qe">Query condition for subdocs.</param>
        /// <returns></returns>
        private CountResult _CountSubDocuments(QueryExpressionSet qe)
        {
            // Subdocument counts select the subdoc id and count plain rows with no doc-id
            // grouping, so every matching subdoc row is counted even when several share a parent.
            var arg = _GetView<Asset>(qe);
            arg.Selects = [arg.SelectSubDocId];
            int total = arg.CountRows();
            return new CountResult()
            {
                total = total
            };
        }

        /// <inheritdoc/>
        internal List<Association> QueryAssociations(QueryFromAssociation qe, int? start, int? count)
        {
            using IAttachmentCompactionTask.Suspender sus = compaction.ScopedSuspend();

            // The association is found by id in the parent's association list and given the
            // parent's asset information through AddAssetInfo.
            return _QuerySubDocuments(qe, start, count,
                (asset, subDocId) => asset.associations.Find(x => x.id == subDocId).AddAssetInfo(asset));
        }

        /// <inheritdoc/>
        internal CountResult CountAssociations(QueryFromAssociation qe)
        {
            using IAttachmentCompactionTask.Suspender sus = compaction.ScopedSuspend();

            return _CountSubDocuments(qe);
        }

        /// <inheritdoc/>
        internal List<Clip> QueryClips(QueryFromClip qe, int? start, int? count)
        {
            using IAttachmentCompactionTask.Suspender sus = compaction.ScopedSuspend();

            // Clips are resolved the same way as associations, by id in the parent's clip list.
            return _QuerySubDocuments(qe, start, count,
                (asset, subDocId) => asset.clips.Find(x => x.id == subDocId).AddAssetInfo(asset));
        }

        /// <inheritdoc/>
        internal CountResult CountClips(QueryFromClip qe)
        {
            using IAttachmentCompactionTask.Suspender sus = compaction.ScopedSuspend();

            return _CountSubDocuments(qe);
        }

        /// <inheritdoc/>
        internal List<Marker> QueryMarkers(QueryFromMarker qe, int? start, int? count)
        {
            using IAttachmentCompactionTask.Suspender sus = compaction.ScopedSuspend();

            // Markers can sit under an association, a clip or the asset itself, so extraction goes
            // through the asset's ExtractMarker rather than a single list lookup.
            return _QuerySubDocuments(qe, start, count,
                (asset, subDocId) => asset.ExtractMarker(subDocId, true));
        }

        /// <inheritdoc/>
        internal CountResult CountMarkers(QueryFromMarker qe)
        {
            using IAttachmentCompactionTask.Suspender sus = compaction.ScopedSuspend();

            return _CountSubDocuments(qe);
        }
        #endregion

        #region findSubDocument
        SubDocumentResult _NewSubDocumentResult(SubDocType subDocType,string assetId)
        {
            // GetDocument returns a tuple: its first two items are wrapped into a CBLRepoDocument
            // and its third is the Asset model. SubDocIdx and the holder fields are left for
            // FindSubDocument to fill in.
            var res = GetDocument<Asset>(assetId, GetDocFlags.NoUnpacking);
            return new SubDocumentResult()
            {
                DbDoc = new CBLRepoDocument(res.Item1, res.Item2),
                Asset = res.Item3,
                SubDocType = subDocType,

            };
        }
        /// <summary>
        /// Locate subdoc in parent asset.
        /// The caller must call MarkMutated().
        /// </summary>
        /// <param name="subDocType">Subdoc category.</param>
        /// <param name="subDocId">Subdoc id.</param>
        /// <returns>result</returns>
        internal SubDocumentResult FindSubDocument(SubDocType subDocType, string subDocId)
        {
            using IAttachmentCompactionTask.Suspender sus = compaction.ScopedSuspend();

            // res stays null when the view has no entry for the id or the type is not one of the
            // handled cases. The last line then returns an empty SubDocumentResult instead of
            // null.
            SubDocumentResult res = null;

            switch (subDocType)
            {
                case SubDocType.Association:
                    // The association view maps a subdoc id straight to its doc id. The index
                    // inside the asset is then found by a linear FindIndex, which gives -1 if the
                    // association is gone.
                    var assocView = assetDB.GetView("association");
                    if (assocView.TryGetDocId(subDocId, out string assocDocId))
                    {
                        res = _NewSubDocumentResult(subDocType, assocDocId);
                        res.SubDocIdx = res.Asset.associations.FindIndex(x => x.id == subDocId);
                    }
                    break;
                case SubDocType.Clip:
                    // Clips are looked up in the "metadata" view, whose entry stores the parent
                    // doc id and a cached clip:index.
                    var clipView = assetDB.GetView("metadata");
                    if (clipView.TryGetValue(subDocId, out Document clipDoc))
                    {
                        // The using block disposes the view document once its fields have been
                        // read.
                        using (clipDoc)
                        {
                            string clipAssetId = clipDoc.GetString(DocIdName);
                            int clipIdx = clipDoc.GetInt("clip:index");
                            res = _NewSubDocumentResult(subDocType, clipAssetId);

                            // The stored index is only a hint. It is used when it is in range and
                            // the clip at that position still has this id; otherwise a linear
                            // search runs. For example, if clip:index is 2 but an earlier clip was
                            // removed, the check fails and FindIndex returns the clip's current
                            // position, 1.
                            if (0 <= clipIdx && clipIdx < res.Asset.clips.Count && res.Asset.clips[clipIdx].id == subDocId)
                            {
                                res.SubDocIdx = clipIdx;
                            }
                            else
                            {
                                res.SubDocIdx = res.Asset.clips.FindIndex(x => x.id == subDocId);
                            }
                        }
                    }
                    break;
                case SubDocType.Marker:
                    var markerView = assetDB.GetView("marker");
                    if (markerView.TryGetValue(subDocId, out Document markerDoc))
                    {
                        string markerAssetId;
                        string markerAssocId, markerClipId;
                        using (markerDoc)
                        {
                            markerAssetId = markerDoc.GetString(DocIdName);
                            markerAssocId = markerDoc.GetString("association:id");
                            markerClipId = markerDoc.GetString("clip:id");
                            bool original = markerDoc.GetBoolean("marker:original");
                            res = _NewSubDocumentResult(subDocType, markerAssetId);
                            // The association id is checked first, then the clip id. A null or
                            // empty value moves on to the next choice, and the asset itself holds
                            // the marker when both are empty.
                            if (!string.IsNullOrEmpty(markerAssocId))
                            {
                                res.MetadataHolder = res.Asset.associations.Find(x => x.id == markerAssocId);
                            }
                            else if (!string.IsNullOrEmpty(markerClipId))
                            {
                                res.MetadataHolder = res.Asset.clips.Find(x => x.id == markerClipId);
                            }
                            else
                            {
                                res.MetadataHolder = res.Asset;
                            }
                            res.originalMarker = original;
                            // marker:original selects between the holder's Original and
                            // Alternative marker lists. The chosen list object is stored in
                            // res.Markers, so edits made through the result change that list.
                            res.Markers = original ? res.MetadataHolder.Original.markers : res.MetadataHolder.Alternative.markers;
                            res.SubDocIdx = res.Markers.FindIndex(x => x.id == subDocId);
                        }
                    }
                    break;
                case SubDocType.Attachment:
                    var atchView = assetDB.GetView("attachment");
                    if (atchView.TryGetValue(subDocId, out Document atchDoc))
                    {
                        string atchAssetId;
                        string atchAssocId, atchClipId, atchMarkerId;
                        using (atchDoc)
                        {
                            atchAssetId = atchDoc.GetString(DocIdName);
                            atchAssocId = atchDoc.GetString("association:id");
                            atchClipId = atchDoc.GetString("clip:id");
                            atchMarkerId = atchDoc.GetString("marker:id");
                            res = _NewSubDocumentResult(subDocType, atchAssetId);
                            // The attachment holder is chosen in this order: marker, association,
                            // clip, asset. For a marker, TryExtractMarker gives both the metadata
                            // holder and the marker's index in its list. If the extraction fails,
                            // AttachmentHolder stays unset.
                            if (!string.IsNullOrEmpty(atchMarkerId))
                            {
                                if (res.Asset.TryExtractMarker(atchMarkerId, 
                                    out IMetadataHolder mh, out List<Marker> markers, out int subDocIdx))
                                {
                                    res.AttachmentHolder = markers[subDocIdx];
                                    res.MetadataHolder = mh;
                                }
                            }
                            else if (!string.IsNullOrEmpty(atchAssocId))
                            {
                                res.AttachmentHolder = res.Asset.associations.Find(x => x.id == atchAssocId);
                            }
                            else if (!string.IsNullOrEmpty(atchClipId))
                            {
                                res.AttachmentHolder = res.Asset.clips.Find(x => x.id == atchClipId);
                            }
                            else
                            {
                                res.AttachmentHolder = res.Asset;
                            }
                            // SubDocIdx indexes the attachments of whichever holder was chosen
                            // above, and is -1 when no holder was found.
                            res.SubDocIdx = res.AttachmentHolder?.attachments.FindIndex(x => x.id == subDocId) ?? -1;
                        }
                    }
                    break;
                case SubDocType.RawAttachment:
                    // A raw attachment is read only from its view entry, and the parent asset is
                    // never loaded, so DbDoc, Asset and the holders stay unset. The blob holder is
                    // rebuilt from the stored key under databasePath.
                    var rawView = assetDB.GetView("attachment");
                    if (rawView.TryGetValue(subDocId, out Document rawDoc))
                    {
                        using (rawDoc)
                        {
                            res = new SubDocumentResult()
                            {
                                SubDocType = subDocType,
                                Attachment = new Attachment()
                                {
                                    id = subDocId,
                                    blobHolder = ExistingBlobHolder.FromKey(databasePath, rawDoc.GetString("key")),
                                },
                            };
                            // The content type is stored either as an index into contentTypeMap
                            // under "CT:i" or as a literal string under "CT:s". The index is used
                            // whenever it is present.
                            int? ctIndex = rawDoc.GetNullableInt("CT:i");
                            if (ctIndex != null)
                            {
                                res.Attachment.contentType = contentTypeMap.GetContentType(ctIndex.Value);
                            }
                            else
                            {
                                res.Attachment.contentType =
                                    rawDoc.GetString("CT:s");
                            }
                        }
                    }
                    break;
            }
            return res ?? new SubDocumentResult();
        }
        #endregion

        #region others
        string ViewDocTypeKey => "_type";
        /// <summary>
        /// Turns dotted schema keys into slash paths, for example "a.b.c" becomes "a/b/c".
        /// </summary>
        string SchemaKeyToQuery(string schemaKey) => schemaKey.Replace('.', '/');
        private string ConvertTagKey(string key)
        {
            // A key containing ":metadata:" becomes "tag:" followed by the text after the first
            // occurrence, so "x:metadata:color" becomes "tag:color". A key without it is returned
            // unchanged.
            int i = key.IndexOf(":metadata:");
            if (0 > i)
            {
                return key;
            }
            return $"tag:{key.Substring(i + ":metadata:".Length)}";
        }
        #endregion
    }
}
