/*
 * Runs queries against the asset database and turns their rows into document IDs, loaded models,
 * counts or sub-document lookups. Each public entry point holds a compaction.ScopedSuspend handle
 * for its whole body, then builds a view with _GetView and sets its selects, grouping, offset and
 * limit before executing it. Sub-document queries select a sub-document ID plus its owning asset
 * ID, load each asset once, and let a caller-supplied function pick the sub-document out of it.
 * FindSubDocument instead resolves one ID through a named index view and locates the item inside
 * the loaded asset.
 */
using Couchbase.Lite.Query;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.CBL;

namespace CYLAREX.VALRINEX.Hub.AssetStore;

/// <summary>
/// CBLAssetRepository の共通基本クラス
/// </summary>
public partial class CBLAssetRepositoryCore : IDisposable
{
    /// <summary>
    /// QueryでドキュメントIDのリストを返す
    /// </summary>
    /// <param name="qe"></param>
    /// <param name="start"></param>
    /// <param name="count"></param>
    /// <returns></returns>
    internal List<string> QueryIds<T>(QueryExpressionSet qe, int? start, int? count) where T : IAssetDocument
    {
        // The suspension handle is disposed when the method returns, so it covers both building
        // the view and executing the query.
        using var suspender = compaction.ScopedSuspend();
        var view = _GetView<T>(qe);
        // Grouping by document ID, when the view has one, collapses several matching rows of the
        // same asset into one ID.
        view.GroupBys = view.GroupByDocId;
        view.Selects = [view.SelectDocId];
        view.Offset = start;
        // A null count falls back to AssetRepositoryDefs.DefaultQueryLimit, so a caller cannot
        // request unlimited rows here; a null start leaves the offset unset.
        view.Limit = count ?? AssetRepositoryDefs.DefaultQueryLimit;
        return view.ExecuteQuery(query =>
        {
            // Hands the built query to the optional onQueryCreated hook before execution; nothing
            // is invoked when no hook is set.
            onQueryCreated?.Invoke(query, "");
        }).Select(x => x[0] as string).ToList();
    }

    /// <summary>
    /// Queryでモデルのリストを返す
    /// </summary>
    /// <param name="qe"></param>
    /// <param name="start"></param>
    /// <param name="count"></param>
    /// <returns></returns>
    internal List<T> QueryModels<T>(QueryExpressionSet qe, int? start, int? count) where T : class, IAssetDocument
    {
        using var suspender = compaction.ScopedSuspend();
    
        // IDs come back in query order, limited by start and count; the models are then loaded
        // from those IDs in a second step.
        var ids = QueryIds<T>(qe, start, count);
        return _GetModels<T>(ids, GetDocFlags.RETURN_RESULTDOC);
    }

    /// <summary>
    /// Queryで件数をカウントする
    /// </summary>
    /// <param name="qe"></param>
    /// <returns></returns>
    internal Models.CountResult Count<T>(QueryExpressionSet qe) where T : class, IAssetDocument
    {
        using var suspender = compaction.ScopedSuspend();

        // Offset and limit are not set here, so the count covers every matching row.
        var view = _GetView<T>(qe);
        view.Selects = [view.SelectDocId];
        int count = 0;
        // With a document-ID grouping a distinct count is used, so an asset matching through
        // several rows counts once; otherwise each row counts.
        if (view.GroupByDocId != null)
        {
            count = view.CountDistinctRows();
        }
        else
        {
            count = view.CountRows();
        }
        return new Models.CountResult() { total = count };
    }

    #region Sub-documents

    /// <summary>
    /// getSubDoc receives the loaded asset and a sub-document ID and returns the item extracted
    /// from that asset; the result list keeps the query's row order.
    /// </summary>
    private List<T> _QuerySubDocuments<T>(QueryExpressionSet qe, int? start, int? count, Func<Models.Asset, string, T> getSubDoc)
        where T : Models.IIDHolder
    {
        var view = _GetView<Models.Asset>(qe);
        // Column 0 is the sub-document ID and column 1 the owning asset's document ID, matching
        // the tuple order unpacked in the loop below.
        view.Selects = [view.SelectSubDocId, view.SelectDocId];
        view.Offset = start;
        // Without a count, at most 1000 sub-documents are returned, which differs from the default
        // used by QueryIds.
        view.Limit = count ?? 1000;
        var ids = view.ExecuteQuery(query =>
        {
            onQueryCreated?.Invoke(query, "");
        }).Select(x => (x[0] as string, x[1] as string));

        // externalAssetID(UUID) は変更される可能性があるので SQL id(_id) でキャッシュする
        // https://blog.couchbase.com/custom-queries-couchbase-lite-2.0/
        var list = new List<T>();
        // Several sub-documents of one asset load that asset only once; e.g. rows
        // (c1,A),(c2,A),(c3,B) load A and B once each.
        var cacheByDocId = new Dictionary<string, Models.Asset>();
        foreach (var (subDocId, docId) in ids)
        {
            if (!cacheByDocId.TryGetValue(docId, out var asset))
            {
                asset = _GetModel<Models.Asset>(docId, GetDocFlags.RETURN_RESULTDOC);
                cacheByDocId[docId] = asset;
            }
            list.Add(getSubDoc(asset, subDocId));
        }

        return list;
    }

    /// <summary>
    /// Counts rows of the sub-document ID column with no grouping, so every matching sub-document
    /// counts even when several share one asset.
    /// </summary>
    private Models.CountResult _CountSubDocuments(QueryExpressionSet qe)
    {
        var view = _GetView<Models.Asset>(qe);
        view.Selects = [view.SelectSubDocId];
        return new Models.CountResult() { total = view.CountRows() };
    }

    internal List<Models.Association> QueryAssociations(QueryFromAssociation qe, int? start, int? count)
    {
        using var suspender = compaction.ScopedSuspend();

        return _QuerySubDocuments(qe, start, count, (asset, subDocId) =>
        {
            // Matches the association by ID in the loaded asset and attaches asset information to
            // it through AddAssetInfo.
            return asset.associations.Find(x => x.id == subDocId).AddAssetInfo(asset);
        });
    }
 
    internal Models.CountResult CountAssociations(QueryFromAssociation qe)
    {
        using var suspender = compaction.ScopedSuspend();

        return _CountSubDocuments(qe);
    }

    internal List<Models.Clip> QueryClips(QueryFromClip qe, int? start, int? count)
    {
        using var suspender = compaction.ScopedSuspend();

        return _QuerySubDocuments(qe, start, count, (asset, subDocId) =>
        {
            return asset.clips.Find(x => x.id == subDocId).AddAssetInfo(asset);
        });
    }

    internal Models.CountResult CountClips(QueryFromClip qe)
    {
        using var suspender = compaction.ScopedSuspend();
    
        return _CountSubDocuments(qe);
    }

    internal List<Models.Marker> QueryMarkers(QueryFromMarker qe, int? start, int? count)
    {
        using var suspender = compaction.ScopedSuspend();

        return _QuerySubDocuments(qe, start, count, (asset, subDocId) =>
        {
            // The true argument is passed through to ExtractMarker with the marker ID.
            return asset.ExtractMarker(subDocId, true);
        });
    }

    internal Models.CountResult CountMarkers(QueryFromMarker qe)
    {
        using var suspender = compaction.ScopedSuspend();

        return _CountSubDocuments(qe);
    }

    /// <summary>
    /// Loads the owning asset by document ID and wraps both the stored document and the model in a
    /// new result; SubDocIdx and the holders are left for the caller to fill.
    /// </summary>
    SubDocumentResult _NewSubDocumentResult(SubDocType subDocType, string assetId)
    {
        var (doc, convInfo, asset) = this.GetDocument<Models.Asset>(assetId, GetDocFlags.RETURN_RESULTDOC);
        return new SubDocumentResult()
        {
            DbDoc = new CBLRepoDocument(doc, convInfo),
            Asset = asset,
            SubDocType = subDocType,
        };
    }

    internal SubDocumentResult FindSubDocument(SubDocType subDocType, string subDocId)
    {
        using var suspender = compaction.ScopedSuspend();

        // Stays null when the ID is not found in the relevant view, which leads to the empty
        // result returned at the end.
        SubDocumentResult result = null;
        switch (subDocType)
        {
            case SubDocType.Association:
                if (assetDB.GetView("association").TryGetDocId(subDocId, out var assetDocId))
                {
                    result = _NewSubDocumentResult(subDocType, assetDocId);
                    result.SubDocIdx = result.Asset.associations.FindIndex(x => x.id == subDocId);
                }
                break;
            case SubDocType.Clip:
                // The metadata view entry gives the owning asset ID and the clip's stored position
                // within the asset's clips list.
                if (assetDB.GetView("metadata").TryGetValue(subDocId, out var clipDoc))
                {
                    // The index document is disposed as soon as its fields have been read.
                    using (clipDoc)
                    {
                        assetDocId = clipDoc.GetString(CBL.CBLMapView.DocIdName);
                        int idx = clipDoc.GetInt("clip:index");
                        result = _NewSubDocumentResult(subDocType, assetDocId);
                        // E.g. idx 2 with clips[2].id equal to subDocId sets SubDocIdx to 2
                        // without a scan; if the clip has moved, FindIndex searches the list and
                        // gives -1 when it is absent.
                        if (0 <= idx && idx < result.Asset.clips.Count && result.Asset.clips[idx].id == subDocId)
                        {
                            // インデックスドキュメントのままで来ている可能性が高いので高速化のため先にチェック
                            result.SubDocIdx = idx;
                        }
                        else
                        {
                            result.SubDocIdx = result.Asset.clips.FindIndex(x => x.id == subDocId);
                        }
                    }
                }
                break;
            case SubDocType.Marker:
                if (assetDB.GetView("marker").TryGetValue(subDocId, out var markerDoc))
                {
                    string assocId;
                    string clipId;
                    using (markerDoc)
                    {
                        assetDocId = markerDoc.GetString(CBL.CBLMapView.DocIdName);
                        assocId = markerDoc.GetString("association:id");
                        clipId = markerDoc.GetString("clip:id");
                        var ori = markerDoc.GetBoolean("marker:original");

                        result = _NewSubDocumentResult(subDocType, assetDocId);
                        // The holder is chosen in order: association ID, then clip ID, otherwise
                        // the asset itself owns the marker.
                        if (!string.IsNullOrEmpty(assocId))
                        {
                            result.MetadataHolder = result.Asset.associations.Find(x => x.id == assocId);
                        }
                        else if (!string.IsNullOrEmpty(clipId))
                        {
                            result.MetadataHolder = result.Asset.clips.Find(x => x.id == clipId);
                        }
                        else
                        {
                            result.MetadataHolder = result.Asset;
                        }
                        result.originalMarker = ori;
                        // The marker:original flag selects whether the marker list comes from the
                        // holder's Original or its Alternative metadata; SubDocIdx is an index
                        // into that chosen list.
                        result.Markers = ori ? result.MetadataHolder.Original.markers : result.MetadataHolder.Alternative.markers;
                        result.SubDocIdx = result.Markers.FindIndex(x => x.id == subDocId);
                    }
                }
                break;
            case SubDocType.Attachment:
                if (assetDB.GetView("attachment").TryGetValue(subDocId, out var attachDoc))
                {
                    using (attachDoc)
                    {
                        assetDocId = attachDoc.GetString(CBL.CBLMapView.DocIdName);
                        string assocId = attachDoc.GetString("association:id");
                        string clipId = attachDoc.GetString("clip:id");
                        string markerId = attachDoc.GetString("marker:id");
                        result = _NewSubDocumentResult(subDocType, assetDocId);
                        // A marker ID takes precedence, then association, then clip, and only when
                        // all three are empty is the asset itself the attachment holder.
                        if (!string.IsNullOrEmpty(markerId))
                        {
                            // When the marker cannot be found, AttachmentHolder stays null and
                            // MetadataHolder is left unset.
                            if (result.Asset.TryExtractMarker(markerId, out var holder, out var list, out var idx))
                            {
                                result.AttachmentHolder = list[idx];
                                result.MetadataHolder = holder;
                            }
                        }
                        else if (!string.IsNullOrEmpty(assocId))
                        {
                            result.AttachmentHolder = result.Asset.associations.Find(x => x.id == assocId);
                        }
                        else if (!string.IsNullOrEmpty(clipId))
                        {
                            result.AttachmentHolder = result.Asset.clips.Find(x => x.id == clipId);
                        }
                        else
                        {
                            result.AttachmentHolder = result.Asset;
                        }
                        // SubDocIdx is -1 when the holder is not found or has no attachment with
                        // this id.
                        result.SubDocIdx = result.AttachmentHolder?.attachments.FindIndex(x => x.id == subDocId) ?? -1;
                    }
                }
                break;
            case SubDocType.Content:
                // Only the attachment index entry is read: the asset is not loaded, so Asset,
                // DbDoc and SubDocIdx remain at their defaults.
                if (assetDB.GetView("attachment").TryGetValue(subDocId, out attachDoc))
                {
                    using (attachDoc)
                    {
                        result = new SubDocumentResult()
                        {
                            SubDocType = subDocType,
                            Attachment = new() { id = subDocId, blobHolder = CBL.ExistingBlobHolder.FromKey(databasePath, attachDoc.GetString("key")) },
                        };
                        // A numeric content-type code is mapped through contentTypeMap; when
                        // "CT:i" has no value, the string stored under "CT:s" is used as is.
                        if (attachDoc.GetNullableInt("CT:i") is var intVal && intVal.HasValue)
                        {
                            result.Attachment.contentType = contentTypeMap.GetContentType(intVal.Value);
                        }
                        else
                        {
                            result.Attachment.contentType = attachDoc.GetString("CT:s");
                        }
                    }
                }
                break;
        }
        // An unknown type or a missing index entry yields an empty result object rather than null,
        // so callers need no null check.
        return result ?? new SubDocumentResult();
    }
    #endregion

    private string ViewDocTypeKey => "_type";
    /// <summary>
    /// Turns a dotted schema key into a slash-separated path, e.g. "a.b.c" becomes "a/b/c".
    /// </summary>
    private string SchemaKeyToQuery(string schemaKey) => schemaKey.Replace('.', '/');

    /// <summary>
    /// Keys without ":metadata:" are returned unchanged; otherwise everything after the first
    /// occurrence is prefixed with "tag:".
    /// </summary>
    private string ConvertTagKey(string key)
    {
        var index = key.IndexOf(":metadata:");
        if (0 > index)
        {
            return key;
        }
        // E.g. "x:metadata:rating" has the marker at index 1, which is 10 characters long, so
        // slicing from 11 gives "rating" and the result is "tag:rating".
        return $"tag:{key[(index + ":metadata:".Length)..]}";
    }
}
