/*
 * Loads, creates, updates and deletes repository documents in the Couchbase Lite asset store,
 * turning each stored document and its JSON into a typed model. Create and update both stamp
 * created and modified times, keep asset owner and alias links in line, validate asset metadata
 * and then go through _SaveDocument into the batch context. The alias cache is shared state: saves
 * and deletes change it and later reads use it to fill aliasIds. ReassignMarkerId and FindOrCreate
 * build on these to match incoming markers or documents to stored ones.
 */
#nullable enable
using System.Collections;
using System.Text.Json;
using Couchbase.Lite;
using CYLAREX.VALRINEX.Hub.CBL;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Repository;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using CYLAREX.VALRINEX.Hub.CBL.Query;
using JsonElement = System.Text.Json.JsonElement;

namespace CYLAREX.VALRINEX.Hub.AssetStore;

public partial class CBLAssetRepositoryCore: IDisposable
{
	/// <summary>
	/// Each result is written to its own index, so the list keeps the order of ids whatever order
	/// the pipeline finishes in; a model is converted only when JSON was read.
	/// </summary>
	private List<(Document doc, CBLConvertJsonInformation? json, T? model)> _GetDocs<T>(IList<string> ids, GetDocFlags flags) where T : class, IDocument
	{
		var result = new (Document doc, CBLConvertJsonInformation? json, T? model)[ids.Count];
		ids.Select(x => _GetDbDoc<T>(x, flags)).PipelineTask(100, (x, i) => result[i] = (x.doc, x.json, x.json == null ? null : _DbDocToModel<T>(x.json)), DbDocToModel_Concurrency);

		return result.ToList();
	}

	/// <summary>
	/// Same as _GetDocs but awaits the pipeline; the returned documents are still open and the
	/// caller must dispose them.
	/// </summary>
	private async Task<List<(Document doc, CBLConvertJsonInformation? json, T? model)>> _GetDocsAsync<T>(IList<string> ids, GetDocFlags flags) where T : class, IDocument
	{
		var result = new (Document doc, CBLConvertJsonInformation? json, T? model)[ids.Count];
		await ids.Select(x => _GetDbDoc<T>(x, flags)).PipelineTaskAsync(100, (x, i) => result[i] = (x.doc, x.json, x.json == null ? null : _DbDocToModel<T>(x.json)), DbDocToModel_Concurrency).ConfigureAwait(false);

		return result.ToList();
	}

	/// <summary>
	/// The stored document is disposed before returning, so only the converted model leaves this
	/// method.
	/// </summary>
	private T? _GetModel<T>(string docId, GetDocFlags flags) where T : class, IDocument
	{
		var doc = GetDocument<T>(docId, flags);
		using (doc.doc)
			return doc.model;
	}

	/// <summary>
	/// Each document is disposed as its model is taken, so callers get models only.
	/// </summary>
	private List<T> _GetModels<T>(IList<string> docIds, GetDocFlags flags) where T : class, IDocument
	{
		return _GetDocs<T>(docIds, flags).Select(x => { using (x.doc) return x.model; })!.ToList();
	}
	private async Task<List<T>> _GetModelsAsync<T>(IList<string> docIds, GetDocFlags flags) where T : class, IDocument
	{
		return (await _GetDocsAsync<T>(docIds, flags)).Select(x => { using (x.doc) return x.model; })!.ToList();
	}

	/// <summary>
	/// The returned document stays open; callers own it and must dispose it.
	/// </summary>
	internal (Document doc, CBLConvertJsonInformation? json, T? model) GetDocument<T>(string docId, GetDocFlags flags) where T : class, IDocument
	{
		var (doc, json) = _GetDbDoc<T>(docId, flags);
		var model = _DbDocToModel<T>(json);

		return (doc, json, model);
	}

	internal List<(Document doc, CBLConvertJsonInformation? json, T? model)> GetDocuments<T>(IList<string> docIds, GetDocFlags flags) where T : class, IDocument { return _GetDocs<T>(docIds, flags); }
	internal Task<List<(Document doc, CBLConvertJsonInformation? json, T? model)>> GetDocumentsAsync<T>(IList<string> docIds, GetDocFlags flags) where T : class, IDocument { return _GetDocsAsync<T>(docIds, flags); }

	/// <summary>
	/// created always becomes the batch time, while modified keeps the caller's value only with
	/// KeepModified and an existing value.
	/// </summary>
	internal CBLRepoOperationResult CreateDocument<T>(ICBLBatchContext context, DateTime ctxModified, T model, SaveDocFlags flags) where T : class, IDocument
	{
		model.created = ctxModified;
		if (!flags.HasFlag(SaveDocFlags.KeepModified) || !model.modified.HasValue)
			model.modified = ctxModified;

		if (model is IAssetDocument assetDoc)
		{
			// An asset's owner is taken from the caller's JWT, replacing any owner in the model.
			assetDoc.owner = httpContextAccessor.HttpContext.GetSidFromJwt();
			_UpdateAlias(assetDoc);
			metadataValidator.ValidateAssetDocument<IAssetDocument>(assetDoc, null);
		}

		return _SaveDocument<T>(context, null, null, model).Item1;
	}

	/// <summary>
	/// Runs only when aliasOf differs from the former model; with no former model, a null aliasOf
	/// counts as no change.
	/// </summary>
	private void _UpdateAlias<T>(T model, T? formerModel = null) where T : class, IAssetDocument
	{
		if (model.aliasOf != formerModel?.aliasOf)
		{
			if (string.IsNullOrEmpty(model.aliasOf))
				throw new EHubException(EHubError.BadRequest, $"Not allowed to remove alias in {model.id}");

			// An Asset that becomes an alias drops its own content, which is then read through its
			// target.
			if (model is Asset asset)
			{
				asset.assetType = default;
				asset.category = default;
				asset.metadata = null;
				asset.projectId = null;
				asset.edl = null;
				asset.relations = null;
				asset.associations = null;
				asset.clips = null;
				asset.attachments = null;
			}

			// Moves the cache entry, e.g. retargeting from A to B removes (A, id) and adds (B,
			// id).
			if (!string.IsNullOrEmpty(formerModel?.aliasOf))
				aliasCache.Remove(formerModel.aliasOf, model.id!);
			aliasCache.Add(model.aliasOf, model.id!);
		}
	}

	private (CBLRepoOperationResult result, T? formerModel) _UpdateDocument<T>(ICBLBatchContext context, DateTime ctxModified, Document dbDoc, CBLConvertJsonInformation json, T? formerModel, T model, SaveDocFlags flags) where T : class, IDocument
	{
		// The model is saved into the stored document under its id. The earlier model is converted
		// from the stored JSON when the caller has none cached, so created, owner and alias can be
		// carried over.
		model.id = dbDoc.Id;
		if (formerModel == null)
			formerModel = json.JsonToModel<T>(new CBLConvertContext() { Options = convertOpt });
		// created is carried over from the stored model, so an update cannot change it.
		if (formerModel.created.HasValue)
			model.created = formerModel.created;

		if (!flags.HasFlag(SaveDocFlags.KeepModified) || !model.modified.HasValue)
			model.modified = ctxModified;

		if (model is IAssetDocument assetDoc && formerModel is IAssetDocument formerAssetDoc)
		{
			// A model without an owner inherits the stored owner.
			assetDoc.owner ??= formerAssetDoc.owner;
			_UpdateAlias(assetDoc, formerAssetDoc);
			metadataValidator.ValidateAssetDocument<IAssetDocument>(assetDoc, formerAssetDoc);
		}
		var result = _SaveDocument<T>(context, dbDoc, formerModel, model);

		// Only non-alias documents get aliasIds, read from the cache after the save has updated
		// it.
		if (model is IAssetDocument modelAsset && modelAsset.aliasOf == null)
			modelAsset.aliasIds = aliasCache.FindAliasIds(model.id!);

		return result;
	}

	/// <summary>
	/// Saves the model through the batch, which also updates the views; the model gets the saved
	/// revision.
	/// </summary>
	private (CBLRepoOperationResult result, T? formerModel) _SaveDocument<T>(ICBLBatchContext context, Document? dbDoc, T? formerModel, T model) where T : class, IDocument
	{
		// Must run before conversion so the stored document reflects the preprocessed model.
		PreprocessModelConversion(model, formerModel);
		using var mdoc = assetDB.ConvertToDocument(model)!;
		context.Save(mdoc, formerModel, model, _ => { }, null);
		// rev and Sequence are read after Save, so they describe the revision just written.
		model.rev = mdoc.RevisionID;
		return (new CBLRepoOperationResult(true, mdoc.Sequence), formerModel);
	}

	internal (CBLRepoOperationResult result, T? formerModel) UpdateDocument<T>(ICBLBatchContext context, DateTime ctxModified, CBLRepoDocument? repoDoc, T model, SaveDocFlags flags) where T : class, IDocument
	{
		// Optimistic check: a model carrying a rev must match the stored revision, while a model
		// with no rev skips the check.
		if (!string.IsNullOrEmpty(model.rev) && repoDoc.Doc.RevisionID != model.rev)
			throw new EHubException(EHubError.ConcurrentEditError, $"Revision '{model.rev}' is not matched to '{repoDoc.Doc.RevisionID}'.");
		
		// If the cached model is missing or of another type, the former model is rebuilt from
		// JSON.
		return _UpdateDocument(context, ctxModified, repoDoc.Doc, repoDoc.Json, repoDoc.ModelCache as T, model, flags);
	}

	internal CBLRepoOperationResult DeleteDocument<T>(ICBLBatchContext context, Document? dbDoc, T? model, DeleteDocFlags flags) where T : class, IDocument
	{
		if (dbDoc == null)
			throw new ArgumentException();

		// A document that other documents alias cannot be deleted.
		if (aliasCache.FindAliasIds(dbDoc.Id) != null)
			throw new EHubException(EHubError.BadRequest, $"Not allowed to delete '{dbDoc.Id}' because it has alias.");

		// Looked up before deletion so an alias's entry under its target can be dropped
		// afterwards.
		string? mainId = aliasCache.FindMainId(dbDoc.Id);
		using (var dctx = context.CreateDeleteContext(dbDoc.Id))
		{
			if (flags.HasFlag(DeleteDocFlags.Purge))
				context.Purge(dbDoc, model, null, dctx);
			else
				context.Delete(dbDoc, model, null, dctx);

			if (mainId != null)
				aliasCache.Remove(mainId, dbDoc.Id);

			return new CBLRepoOperationResult(true, dbDoc.Sequence);
		}
	}

	internal (CBLRepoOperationResult result, T? model) DeleteDocument<T>(ICBLBatchContext context, string docId, DeleteDocFlags flags) where T : class, IDocument
	{
		// NoJson is enough here because only the document and model are needed.
		var (doc, _, model) = GetDocument<T>(docId, GetDocFlags.NoJson);
		using (doc)
			return (DeleteDocument<T>(context, doc, model, flags), model);
	}

	/// <summary>
	/// Existing markers are matched first by id, then by content; a match keeps its id and modified
	/// time, and latest markers with no match stay as they are.
	/// </summary>
	public static List<Marker>? ReassignMarkerId(List<Marker>? existMarkers, List<Marker>? latestMarkers)
	{
		if (latestMarkers.IsNullOrEmpty() || existMarkers.IsNullOrEmpty())
			return latestMarkers;



		// result starts as a shallow copy; only matched entries are replaced with clones.
		var result = new List<Marker>(latestMarkers);
		var exists = new List<Marker>(existMarkers);

		// Marks latest markers already claimed by id, so the content pass skips them even if their
		// content changed.
		var reassigned = Enumerable.Repeat(false, latestMarkers.Count).ToArray();

		for (int i = 0; i < latestMarkers.Count; i++)
		{
			if (!string.IsNullOrEmpty(latestMarkers[i].id))
			{
				int j = exists.FindIndex(x => x.id == latestMarkers[i].id);
				if (j >= 0)
				{
					if (exists[j].DeepEqualsExceptId(latestMarkers[i]))
					{
						var c = latestMarkers[i].DeepClone();
						c.modified = exists[j].modified;
						result[i] = c;
					}
					// Each existing marker is consumed once, so a repeated id matches the next
					// stored marker with that id.
					exists.RemoveAt(j);
					reassigned[i] = true;
				}
			}
		}

		// Example: existing [{a,x},{b,y}], latest [{null,y},{a,x'}]: pass one consumes a for index
		// 1, and this pass gives index 0 id b and b's modified time.
		for (int i = 0; i < latestMarkers.Count; i++)
		{
			if (!reassigned[i])
			{
				int j = exists.FindIndex(x => x.DeepEqualsExceptId(latestMarkers[i]));
				if (j >= 0)
				{
					var c = latestMarkers[i].DeepClone();
					c.id = exists[j].id;
					c.modified = exists[j].modified;
					result[i] = c;
					exists.RemoveAt(j);
				}
			}
		}

		return result;
	}

	/// <summary>
	/// The query sets are tried in order, and the first one with hits decides the result; if none
	/// match, the model is created.
	/// </summary>
	internal List<(IDbOperationResult result, T? formerModel, T? model)> FindOrCreate<T>(ICBLBatchContext context, DateTime ctxModified, IList<QueryExpressionSet> qes, T model, SaveDocFlags flags) where T : class, IAssetDocument
	{
		foreach (var qe in qes)
		{
			var cv = _GetView<T>(qe);
			// Grouping by and selecting only the document id returns each matching id once.
			cv.GroupBys = cv.GroupByDocId;
			cv.Selects = [cv.SelectDocId];
			cv.Limit ??= AssetRepositoryDefs.DefaultQueryLimit;
			var ids = cv.ExecuteQuery(q => onQueryCreated?.Invoke(q, ""))!.Select(x => x[0] as string).ToList();
			if (ids.Count > 0)
			{
				if (model is Asset asset)
				{
					return ids.Select(x =>
					{
						var existing = GetDocument<Asset>(x!, GetDocFlags.None);
						// Every matched Asset is overwritten with the incoming asset, keeping its
						// stored model as the former one, and the result reports no creation along
						// with the model read back after saving.
						using (existing.doc)
							_UpdateDocument<Asset>(context, ctxModified, existing.doc, existing.json!, existing.model, asset, flags);
						// Each result reports no creation, has no former model and holds the model
						// read back after saving.
						return ((IDbOperationResult)new CBLRepoOperationResult(false, null), default(T), _GetModel<T>(x!, GetDocFlags.None));
					}).ToList();
				}
				else
					return ids.Select(x => _GetModel<T>(x!, GetDocFlags.None)).Select(x => ((IDbOperationResult)new CBLRepoOperationResult(false, null), default(T), x)).ToList();
			}
		}

		// Reached only when every query set returned no ids.
		var r = CreateDocument<T>(context, ctxModified, model, flags);
		return [(r, null, model)];
	}
}
