/*
 * Tests the rules the repository enforces and the errors it raises, each against a repository
 * opened and seeded by the test itself. Writes go through batches, and the results are checked
 * through the repository's query, find and read methods. One test calls the static marker id
 * reassignment directly, with no repository.
 */
using CYLAREX.VALRINEX.Hub;
using CYLAREX.VALRINEX.Hub.AssetStore;
using CYLAREX.VALRINEX.Hub.CBL;
using CYLAREX.VALRINEX.Hub.Models;
using Microsoft.Extensions.DependencyInjection;
using static AssetStore.Tests.Repo;

namespace AssetStore.Tests;

/// <summary>
/// The rules and error paths the repository's operations rest on.
/// </summary>
public class RuleTests
{
    [Fact]
    public async Task AClipMovedBetweenAssetsInOneBatchTakesItsAttachmentContentAlong()
    {
        using var repo = await OpenAsync();
        // "from" holds clip "c" with an attachment that has content; "to" starts with no clips.
        await repo.Create(new Asset { id = "from", clips = [new() { id = "c", attachments = [Att("c-att", "clip attachment")] }] }, new Asset { id = "to" });

        await repo.Batch(ctx =>
        {
            var from = ctx.GetDocument<Asset>("from", GetDocFlags.None);
            var to = ctx.GetDocument<Asset>("to", GetDocFlags.None);
            var newFrom = new Asset { id = "from", clips = [] };
            var newTo = new Asset { id = "to", clips = [new() { id = "c", attachments = [new() { id = "c-att", contentType = "text/plain" }] }] };
            // Both old documents and new models are handed over before either update. The
            // attachment in newTo carries no content, yet the assertions below expect the text
            // stored under "from" to be readable from "to".
            ctx.PreprocessToBatch<Asset>([("from", from.dbDoc, newFrom), ("to", to.dbDoc, newTo)]);
            ctx.UpdateDocument(from.dbDoc!, newFrom, SaveDocFlags.None);
            ctx.UpdateDocument(to.dbDoc!, newTo, SaveDocFlags.None);
        });

        // After the move, the clip is found under "to" only, and a clip query for "from" is empty.
        var clip = await repo.Store.FindSubDocumentAsync(SubDocType.Clip, "c");
        Assert.Equal("to", clip.Asset!.id);
        Assert.Empty(await repo.Store.QueryClipsAsync(new QueryFromClip { DocId = new QueryOpeValue("from") }, 0, 10, CancellationToken.None));
        using var blob = clip.Asset.clips![0].attachments![0].blobHolder!.GetBlob();
        Assert.Equal("clip attachment", new StreamReader(blob).ReadToEnd());
    }

    [Fact]
    public void ReassignMarkerIdKeepsIdsAndModifiedTimesOfUnchangedMarkers()
    {
        var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var t1 = t0.AddDays(1);
        // Markers built here differ only in id, in-point position and modified time.
        Marker M(string? id, long pos, DateTime modified) => new() { id = id, range = new() { inPoint = new() { pos = pos } }, modified = modified };
        var exist = new List<Marker> { M("1", 10, t0), M("2", 20, t0) };

        // Incoming: "1" moved from 10 to 11; an id-less marker at 20 that matches existing "2"; an
        // id-less marker at 30 that matches nothing.
        var result = CBLAssetRepositoryCore.ReassignMarkerId(exist, [M("1", 11, t1), M(null, 20, t1), M(null, 30, t1)])!;
        Assert.Equal(("1", t1), (result[0].id, result[0].modified));   // same id, changed: new time
        Assert.Equal(("2", t0), (result[1].id, result[1].modified));   // no id, same content: old id and time
        Assert.Equal((null, t1), (result[2].id, result[2].modified));  // new marker

        // A marker sent with its existing id and unchanged content keeps the old modified time
        // even though it carries t1.
        result = CBLAssetRepositoryCore.ReassignMarkerId(exist, [M("2", 20, t1)])!;
        Assert.Equal(("2", t0), (result[0].id, result[0].modified));
        // A null existing list with an empty incoming list still gives a non-null, empty result.
        Assert.Empty(CBLAssetRepositoryCore.ReassignMarkerId(null, [])!);
    }

    [Theory]
    [InlineData("displayDate", "not a date")]
    [InlineData("rating", 1.5)]
    [InlineData("name", 3)]
    [InlineData("keywords", "not an array")]
    [InlineData("video.frameSize", "1920x1080")]
    public async Task TheValidatorRefusesAValueThatDoesNotFitItsSchema(string key, object value)
    {
        using var repo = await OpenAsync();
        // Valid values for every key tested below, plus a key no schema names, must be accepted,
        // so each failure below comes from the value alone.
        await repo.Create(new Asset
        {
            id = "ok",
            metadata = [Md("displayDate", "2026-01-02T03:04:05Z"), Md("rating", 2), Md("keywords", new[] { "a" }), Md("video.frameSize", new { width = 1920, height = 1080 }), Md("unknown", 1)],
        });
        // The bad value sits in the Alternative metadata, so that holder is validated too, and the
        // failed create stores no "bad" asset.
        var ex = await Assert.ThrowsAsync<EHubException>(() => repo.Create(new Asset { id = "bad", Alternative = new() { metadata = [Md(key, value)] } }));
        Assert.Equal(EHubError.InvalidRequestData, ex.Error);
        Assert.Null(await repo.Get("bad"));
    }

    [Fact]
    public async Task QueryValuesNegateAndAskForNoValue()
    {
        using var repo = await OpenAsync();
        await repo.Create(
            new Asset { id = "i", assetType = AssetType.image },
            new Asset { id = "v", assetType = AssetType.videoClip, Original = new() { markers = [new() { id = "own" }] }, clips = [new() { id = "c", Original = new() { markers = [new() { id = "clip-marker" }] } }] });
        // Ne negates the match, so only the video asset "v" is returned.
        var notImage = new QueryFromAsset { AssetType = new QueryOpeValue("image") { ope = QueryOpe.Ne } };
        Assert.Equal(["v"], await repo.Store.QueryIdsAsync<Asset>(notImage, 0, 10, CancellationToken.None));
        // empty = true asks for markers whose clip id has no value: the asset's own marker "own"
        // stays, and "clip-marker" from clip "c" drops out.
        var ownMarkers = new QueryFromMarker { DocId = new QueryOpeValue("v"), ClipId = new QueryOpeValue { empty = true } };
        Assert.Equal(["own"], (await repo.Store.QueryMarkersAsync(ownMarkers, 0, 10, CancellationToken.None)).Select(x => x.id));
    }

    [Fact]
    public async Task CompactionIsHeldOffWhileASuspensionIsOpen()
    {
        // A 50 ms compaction delay makes the 400 ms wait below long enough to show that compaction
        // was held off.
        using var repo = await OpenAsync(configure: s => s.Configure<CBLAssetRepositorySettings>(o => o.CompactionDelayTime = 50));
        await repo.Create(new Asset { id = "d", attachments = [Att("a", "first")] });
        // The blob file of the first content, which the update below replaces.
        var old = Utility.GetBlobFilePath(repo.Cbl.DB.RawDB.Path, ((ICBLBlobHolder)(await repo.Get("d"))!.attachments![0].blobHolder!).BlobKey!);

        var compaction = repo.Provider.GetRequiredService<IAttachmentCompactionTask>();
        // The suspension stays open across the update and the wait, so the replaced file must
        // still exist afterwards.
        var suspension = compaction.ScopedSuspend();
        await repo.Batch(ctx =>
        {
            var d = ctx.GetDocument<Asset>("d", GetDocFlags.None);
            ctx.UpdateDocument(d.dbDoc!, new Asset { id = "d", attachments = [Att("a", "second")] }, SaveDocFlags.None);
        });
        await Task.Delay(400);
        Assert.True(File.Exists(old));

        // a running batch holds compaction off as well: the candidate is neither taken nor deleted
        var keptInBatch = false;
        await repo.Batch(_ =>
        {
            // The suspension ends inside a batch, and the spin waits up to two seconds. The test
            // expects the candidate to be neither taken nor its file deleted while the batch runs.
            suspension.Dispose();
            SpinWait.SpinUntil(() => compaction.CandidateCount == 0, 2000);
            keptInBatch = File.Exists(old) && compaction.CandidateCount > 0;
        });
        Assert.True(keptInBatch);
        // Once the batch is over, compaction may delete the old file.
        await Until(() => !File.Exists(old));
    }

    [Fact]
    public async Task ResetViewsAreRebuiltFromTheDocumentsAtInitialize()
    {
        var repo = await OpenAsync();
        await repo.Create(new Asset { id = "x", assetType = AssetType.image }, new Asset { id = "y", assetType = AssetType.image });
        repo.Close();

        var progress = new List<(string, int, int)>();
        // Reopens the same folder with ResetViewIndex set; the callback records each progress step
        // with its done and total counts.
        using var again = await OpenAsync(repo.Dir, s => s.Configure<CouchbaseLiteSettings>(o => o.ResetViewIndex = true), new InitializeParams { OnProgress = (step, done, total) => progress.Add((step, done, total)) });
        // Two stored documents, so the index step reports 2 of 2.
        Assert.Contains(("Creating indexes", 2, 2), progress);
        Assert.Equal(["x", "y"], (await again.Store.QueryIdsAsync<Asset>(new QueryFromAsset { AssetType = new QueryOpeValue("image") }, 0, 10, CancellationToken.None)).Order());
    }
}
