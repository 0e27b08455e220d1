/*
 * Tests the core document operations end to end, each on a repository opened for the test. It
 * covers the folders and files initialization creates, writes and their revision and ownership
 * rules, alias rules, and rollback of a failing batch. It also covers reads by id or alias,
 * queries and counts over assets and sub-documents, the handler registrations, and persistence
 * across a reopen. Ownership comes from the "sid" claim of the current HTTP context, which the
 * tests set around the creating batch and then clear.
 */
using System.Security.Claims;
using System.Text;
using CYLAREX.VALRINEX.Hub;
using CYLAREX.VALRINEX.Hub.AssetStore;
using CYLAREX.VALRINEX.Hub.CBL;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Models.Search;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using static AssetStore.Tests.Repo;
using static CYLAREX.VALRINEX.Hub.Models.Search.SearchExtensions;

namespace AssetStore.Tests;

public class StoreTests
{
    /// <summary>
    /// attachments stays null rather than empty when none are given.
    /// </summary>
    static Asset Clip(string id, string name, params Attachment[] atts) => new()
    {
        id = id,
        assetType = AssetType.videoClip,
        metadata = [Md("name", name)],
        attachments = atts.Length > 0 ? [.. atts] : null,
    };

    [Fact]
    public async Task InitializeCreatesDatabaseViewsSchemasAndCompactionState()
    {
        using var repo = await OpenAsync();
        var dbPath = repo.Cbl.DB.RawDB.Path;
        // The main database and one index database per view live under data2 in the repository
        // folder.
        Assert.True(Directory.Exists(Path.Combine(repo.Dir, "data2", "asset.cblite2")));
        foreach (var view in new[] { "metadata", "association", "marker", "attachment" })
        {
            Assert.True(Directory.Exists(Path.Combine(repo.Dir, "data2", "index", $"asset-{view}.cblite2")), view);
        }
        Assert.Contains((await repo.Store.GetMetadataSchemasAsync(null)).schemas, x => x.key == "name");
        // The compaction state file sits in the main database's folder.
        Assert.True(File.Exists(Path.Combine(dbPath, "attachment-compaction.json")));
    }

    [Fact]
    public async Task CreateUpdateDeletePurgeAndFindOrCreate()
    {
        using var repo = await OpenAsync();
        var http = repo.Provider.GetRequiredService<IHttpContextAccessor>();
        var user = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("sid", "user-1")])) };
        // Set before the create so the owner is taken from the request, and cleared right after so
        // later writes run without a user.
        http.HttpContext = user;
        await repo.Create(Clip("a", "first", Att("t1", "thumbnail bytes")), Clip("b", "second"));
        http.HttpContext = null;

        // create: the content became a blob file, the owner came from the request
        var a = (await repo.Get("a"))!;
        Assert.Equal("user-1", a.owner);
        // On save, the base64 content became a blob: content is cleared, and contentLength is the
        // 15 decoded bytes of "thumbnail bytes".
        Assert.Null(a.attachments![0].content);
        Assert.Equal(15, a.attachments[0].contentLength);
        // The blob key names a file under the database path that holds those bytes.
        var key = ((ICBLBlobHolder)a.attachments[0].blobHolder!).BlobKey!;
        Assert.True(File.Exists(Utility.GetBlobFilePath(repo.Cbl.DB.RawDB.Path, key)));
        using (var blob = a.attachments[0].blobHolder!.GetBlob())
        {
            Assert.Equal("thumbnail bytes", new StreamReader(blob).ReadToEnd());
        }

        // update: a stale revision is refused, the owner is kept, the blob stays
        var staleRev = a.rev;
        await repo.Batch(ctx =>
        {
            var doc = ctx.GetDocument<Asset>("a", GetDocFlags.None);
            doc.model!.metadata = [Md("name", "renamed")];
            // Clearing the owner in the model does not clear the stored owner, as asserted below.
            doc.model.owner = null;
            ctx.UpdateDocument(doc.dbDoc!, doc.model, SaveDocFlags.None);
        });
        var updated = (await repo.Get("a"))!;
        // The update yields a new revision but keeps the owner and the blob key.
        Assert.NotEqual(staleRev, updated.rev);
        Assert.Equal("user-1", updated.owner);
        Assert.Equal(key, ((ICBLBlobHolder)updated.attachments![0].blobHolder!).BlobKey);
        var stale = await Assert.ThrowsAsync<EHubException>(() => repo.Batch(ctx =>
        {
            var doc = ctx.GetDocument<Asset>("a", GetDocFlags.None);
            // Putting back the revision from before the update makes the save fail with
            // ConcurrentEditError.
            doc.model!.rev = staleRev;
            ctx.UpdateDocument(doc.dbDoc!, doc.model, SaveDocFlags.None);
        }));
        Assert.Equal(EHubError.ConcurrentEditError, stale.Error);

        // delete leaves a tombstone, purge leaves nothing
        await repo.Batch(ctx => ctx.DeleteDocument<Asset>("a", DeleteDocFlags.None));
        await repo.Batch(ctx => ctx.DeleteDocument<Asset>("b", DeleteDocFlags.Purge));
        Assert.Null(await repo.Get("a"));
        Assert.Null(await repo.Get("b"));
        CountResult? purged = null;
        await repo.Batch(ctx => purged = ctx.PurgeTombstones());
        // Only a's tombstone remains, so one is purged.
        Assert.Equal(1, purged!.total);

        // find-or-create: created when nothing matches; when it does, the found asset takes the
        // incoming content under its own id and keeps its owner and creation time
        var byFile = new QueryFromAssociation { AssociationUri = new QueryOpeValue("file://disk1/media/c.mov") };
        Asset NewC(string id, string name) => new() { id = id, assetType = AssetType.videoClip, metadata = [Md("name", name)], associations = [new() { id = "c-orig", type = AssociationType.Asset, uri = "file://disk1/media/c.mov" }] };
        List<(IDbOperationResult, Asset, Asset)> first = null!, second = null!;
        http.HttpContext = user;
        // Nothing matches yet, so "c" is created under the request user and its result reports
        // Modified.
        await repo.Batch(ctx => first = ctx.FindOrCreate<Asset>([byFile], NewC("c", "first export"), SaveDocFlags.None));
        http.HttpContext = null;
        var created = (await repo.Get("c"))!.created;
        // This time "c" is found. Its content takes the new name while id, owner and creation time
        // stay, and this result reports Modified false.
        await repo.Batch(ctx => second = ctx.FindOrCreate<Asset>([byFile], NewC("c2", "second export"), SaveDocFlags.None));
        Assert.True(first[0].Item1.Modified);
        Assert.False(second[0].Item1.Modified);
        Assert.Equal("c", second[0].Item3.id);
        var c = (await repo.Get("c"))!;
        // "c2" is never stored: only one asset remains, and only the second name can be searched.
        Assert.Equal(("second export", "user-1", created), (c.metadata![0].value!.Value.GetString(), c.owner, c.created));
        Assert.Equal(["c"], (await repo.Store.SearchAssetsAsync(new() { query = ToSearchCondition(Operator.Like, "asset:metadata:name", "second%") })).results!.Select(x => x.id));
        Assert.Empty((await repo.Store.SearchAssetsAsync(new() { query = ToSearchCondition(Operator.Like, "asset:metadata:name", "first%") })).results!);
        Assert.Single(await repo.Store.QueryIdsAsync<Asset>(new QueryFromAsset(), 0, 10, CancellationToken.None));
    }

    [Fact]
    public async Task AliasRulesAndAFailingBatchRollsBack()
    {
        using var repo = await OpenAsync();
        // The metadata given to the alias is dropped on save, and main lists the alias in
        // aliasIds.
        await repo.Create(Clip("main", "main"), new Asset { id = "alias", aliasOf = "main", metadata = [Md("name", "dropped")] });
        // AlwaysSpecified reads the alias document itself, whereas a plain read of an alias id
        // returns the main asset.
        var alias = await repo.Store.GetDocumentAsync<Asset>("alias", GetDocFlags.AlwaysSpecified, CancellationToken.None);
        Assert.Null(alias.model!.metadata);
        Assert.Equal(["alias"], (await repo.Get("main"))!.aliasIds!);

        // Deleting an asset that still has an alias is refused with BadRequest.
        var ex = await Assert.ThrowsAsync<EHubException>(() => repo.Batch(ctx => ctx.DeleteDocument<Asset>("main", DeleteDocFlags.None)));
        Assert.Equal(EHubError.BadRequest, ex.Error);
        // Removing aliasOf from an existing alias is refused with BadRequest.
        ex = await Assert.ThrowsAsync<EHubException>(() => repo.Batch(ctx =>
        {
            var doc = ctx.GetDocument<Asset>("alias", GetDocFlags.AlwaysSpecified);
            doc.model!.aliasOf = null;
            ctx.UpdateDocument(doc.dbDoc!, doc.model, SaveDocFlags.None);
        }));
        Assert.Equal(EHubError.BadRequest, ex.Error);

        // The exception escapes the batch unchanged, and nothing the batch wrote remains, neither
        // the documents nor the alias entry in main.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.Batch(ctx =>
        {
            ctx.CreateDocument(Clip("other", "other"), SaveDocFlags.None);
            ctx.CreateDocument(new Asset { id = "alias2", aliasOf = "main" }, SaveDocFlags.None);
            throw new InvalidOperationException("abort");
        }));
        Assert.Null(await repo.Get("other"));
        Assert.Null(await repo.Get("alias2"));
        Assert.Equal(["alias"], (await repo.Get("main"))!.aliasIds!);
        // An empty expression set counts every asset: main and alias.
        Assert.Equal(2, (await repo.Store.CountAsync<Asset>(new QueryExpressionSet(), CancellationToken.None)).total);
    }

    [Fact]
    public async Task ReadByIdAndAliasWithTheErrors()
    {
        using var repo = await OpenAsync();
        await repo.Create(Clip("x", "x"), Clip("y", "y"), new Asset { id = "x-alias", aliasOf = "x" });

        // A read by alias id returns the main asset.
        Assert.Equal("x", repo.Store.GetDocument<Asset>("x-alias", GetDocFlags.None).model!.id);
        Assert.Equal("x", (await repo.Store.GetDocumentAsync<Asset>("x", GetDocFlags.None, CancellationToken.None)).model!.id);
        var many = await repo.Store.GetDocumentsAsync<Asset>(["y", "x-alias", "x"], GetDocFlags.None, CancellationToken.None);
        // Results follow the order of the ids asked for, and an alias id and its main asset each
        // give an entry.
        Assert.Equal(["y", "x", "x"], many.Select(x => x.model!.id));

        // A missing id throws NotFound unless ReturnNull asks for a null model.
        Assert.Equal(EHubError.NotFound, Assert.Throws<EHubException>(() => repo.Store.GetDocument<Asset>("nope", GetDocFlags.None)).Error);
        Assert.Null(repo.Store.GetDocument<Asset>("nope", GetDocFlags.ReturnNull).model);
        // Reading an asset document as the schema document type fails with AssetCorrupted.
        Assert.Equal(EHubError.AssetCorrupted, Assert.Throws<EHubException>(() => repo.Store.GetDocument<MetadataSchemaDocument>("x", GetDocFlags.None)).Error);
    }

    [Fact]
    public async Task QueryIdsModelsAndCountForAssetsAndRelations()
    {
        using var repo = await OpenAsync();
        await repo.Create(
            new Asset { id = "p", assetType = AssetType.folder },
            new Asset { id = "k1", assetType = AssetType.videoClip, relations = [new() { uri = "asset://p", type = RelationType.root }] },
            new Asset { id = "k2", assetType = AssetType.videoClip, relations = [new() { uri = "asset://p", type = RelationType.root }] },
            new Asset { id = "k3", assetType = AssetType.image });
        // The asset type is matched by its enum name.
        var clips = new QueryFromAsset { AssetType = new QueryOpeValue(nameof(AssetType.videoClip)) };
        Assert.Equal(["k1", "k2"], (await repo.Store.QueryIdsAsync<Asset>(clips, 0, 10, CancellationToken.None)).Order());
        Assert.Equal(["k1", "k2"], (await repo.Store.QueryModelsAsync<Asset>(clips, 0, 10, CancellationToken.None)).Select(x => x.id!).Order());
        Assert.Equal(2, (await repo.Store.CountAsync<Asset>(clips, CancellationToken.None)).total);
        // Starting at 1 with room for 5 leaves one of the two clips.
        Assert.Single(await repo.Store.QueryIdsAsync<Asset>(clips, 1, 5, CancellationToken.None));

        // Relation matches assets whose relations point at the uri; none point at k3.
        var under = QueryExpressionSet.Relation("asset://p");
        Assert.Equal(["k1", "k2"], (await repo.Store.QueryIdsAsync<Asset>(under, 0, 10, CancellationToken.None)).Order());
        Assert.Equal(2, (await repo.Store.CountAsync<Asset>(under, CancellationToken.None)).total);
        Assert.Empty(await repo.Store.QueryIdsAsync<Asset>(QueryExpressionSet.Relation("asset://k3"), 0, 10, CancellationToken.None));
    }

    /// <summary>
    /// Sub-documents at each level: an asset attachment, an asset marker, an association with a
    /// file id, and two clips of "src". The first clip holds a marker that has an attachment of its
    /// own.
    /// </summary>
    static Asset Rich() => new()
    {
        id = "r",
        assetType = AssetType.videoClip,
        attachments = [Att("att-asset", "asset attachment")],
        Original = new() { markers = [new() { id = "m-asset", markerType = MarkerType.Comment, range = new() { inPoint = new() { pos = 5 } } }] },
        associations = [new() { id = "as-1", type = AssociationType.Original, uri = "file://disk1/r.mov", fileId = "f1" }],
        clips =
        [
            new() { id = "c-1", sourceId = "src", Alternative = new() { markers = [new() { id = "m-clip", range = new() { inPoint = new() { pos = 1 } }, attachments = [Att("att-marker", "marker attachment")] }] } },
            new() { id = "c-2", sourceId = "src" },
        ],
    };

    [Fact]
    public async Task SubDocumentsAreQueriedCountedAndFound()
    {
        using var repo = await OpenAsync();
        await repo.Create(Rich(), new Asset { id = "other", associations = [new() { id = "as-2", type = AssociationType.Original, uri = "file://disk1/o.mov" }] });
        var ct = CancellationToken.None;

        var assocs = await repo.Store.QueryAssociationsAsync(new QueryFromAssociation { FileId = new QueryOpeValue("f1") }, 0, 10, ct);
        Assert.Equal("as-1", Assert.Single(assocs).id);
        // The association result carries the id of its asset.
        Assert.Equal("r", assocs[0].assetId);
        // The count covers both assets' associations.
        Assert.Equal(2, (await repo.Store.CountAssociationsAsync(new QueryFromAssociation(), ct)).total);

        var clips = await repo.Store.QueryClipsAsync(new QueryFromClip { DocId = new QueryOpeValue("r") }, 0, 10, ct);
        Assert.Equal(["c-1", "c-2"], clips.Select(x => x.id));
        // The count by source id covers both of r's clips.
        Assert.Equal(2, (await repo.Store.CountClipsAsync(new QueryFromClip { ClipSourceId = new QueryOpeValue("src") }, ct)).total);

        var markers = await repo.Store.QueryMarkersAsync(new QueryFromMarker { DocId = new QueryOpeValue("r") }, 0, 10, ct);
        // The clip's marker is listed before the asset's own, and both are found by the asset id.
        Assert.Equal(["m-clip", "m-asset"], markers.Select(x => x.id));
        // Only m-asset has the Comment type.
        Assert.Equal(1, (await repo.Store.CountMarkersAsync(new QueryFromMarker { MarkerType = new QueryOpeValue(nameof(MarkerType.Comment)) }, ct)).total);

        var assoc = await repo.Store.FindSubDocumentAsync(SubDocType.Association, "as-1");
        // SubDocIdx is the position in the holder's list: as-1 is first of r's associations, and
        // c-2 is second of its clips.
        Assert.Equal(0, assoc.SubDocIdx);
        var clip = await repo.Store.FindSubDocumentAsync(SubDocType.Clip, "c-2");
        Assert.Equal(("r", 1), (clip.Asset!.id, clip.SubDocIdx));
        var marker = await repo.Store.FindSubDocumentAsync(SubDocType.Marker, "m-clip");
        // m-clip is in clip c-1's Alternative, so originalMarker is false.
        Assert.Equal(("c-1", false, 0), (marker.MetadataHolder!.id, marker.originalMarker, marker.SubDocIdx));
        var att = await repo.Store.FindSubDocumentAsync(SubDocType.Attachment, "att-marker");
        // For an attachment, the holder is the marker that carries it.
        Assert.Equal(("m-clip", 0), (att.AttachmentHolder!.id, att.SubDocIdx));
        // an attachment entry that names a marker the asset no longer holds is not found
        var attachments = repo.Cbl.DB.GetView("attachment").DB.RawDB;
        // The view's entry for att-marker is edited directly, so the view and the asset disagree.
        using (var stale = attachments.GetDocument("att-marker")!.ToMutable())
        {
            attachments.Save(stale.SetString("marker:id", "gone"));
        }
        // The find then reports SubDocIdx -1 instead of throwing.
        Assert.Equal(-1, (await repo.Store.FindSubDocumentAsync(SubDocType.Attachment, "att-marker")).SubDocIdx);
        var content = await repo.Store.FindSubDocumentAsync(SubDocType.Content, "att-asset");
        Assert.Equal("text/plain", content.Attachment!.contentType);
        using (var blob = content.Attachment.blobHolder!.GetBlob())
        {
            Assert.Equal("asset attachment", new StreamReader(blob).ReadToEnd());
        }
        // An unknown clip id gives a result with a null Asset rather than an exception.
        Assert.Null((await repo.Store.FindSubDocumentAsync(SubDocType.Clip, "missing")).Asset);
    }

    [Fact]
    public async Task QueryAndInBatchHandlersAreCalledUntilDisposed()
    {
        using var repo = await OpenAsync();
        var calls = new List<string>();
        // The batch handler is passed a flag; the recorded order shows false at the start of a
        // batch and true at its end.
        var batchHandle = repo.Cbl.AddInBatchHandler(after => calls.Add($"batch:{after}"));
        var queryHandle = repo.Cbl.AddQueryEventHandler((query, text) => calls.Add("query"));
        await repo.Create(Clip("q", "q"));
        await repo.Store.QueryIdsAsync<Asset>(new QueryFromAsset(), 0, 10, CancellationToken.None);
        // One create gives two batch calls, and one query gives one query call.
        Assert.Equal(["batch:False", "batch:True", "query"], calls);

        // Disposing the handles unregisters them, so the second create and query add nothing.
        batchHandle.Dispose();
        queryHandle.Dispose();
        await repo.Create(Clip("q2", "q2"));
        await repo.Store.QueryIdsAsync<Asset>(new QueryFromAsset(), 0, 10, CancellationToken.None);
        Assert.Equal(3, calls.Count);
    }

    [Fact]
    public async Task AReopenedRepositorySeesWhatWasSaved()
    {
        var repo = await OpenAsync();
        await repo.Create(Clip("keep", "kept"), new Asset { id = "keep-alias", aliasOf = "keep" });
        repo.Close();

        // Reopening the same folder still resolves the alias to "keep", and the alias is not
        // listed as a video clip.
        using var again = await OpenAsync(repo.Dir);
        Assert.Equal("keep", (await again.Get("keep-alias"))!.id);
        Assert.Equal(["keep"], await again.Store.QueryIdsAsync<Asset>(new QueryFromAsset { AssetType = new QueryOpeValue(nameof(AssetType.videoClip)) }, 0, 10, CancellationToken.None));
    }
}
