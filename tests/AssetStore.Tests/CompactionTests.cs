using System.Text.Json;
using CYLAREX.VALRINEX.Hub;
using CYLAREX.VALRINEX.Hub.AssetStore;
using CYLAREX.VALRINEX.Hub.CBL;
using CYLAREX.VALRINEX.Hub.Models;
using Microsoft.Extensions.DependencyInjection;
using static AssetStore.Tests.Repo;

namespace AssetStore.Tests;

public class CompactionTests
{
    static Action<IServiceCollection> Settings(Action<CBLAssetRepositorySettings> set) => services => services.Configure(set);

    /// <summary>Saves "doc" with one attachment of that text and returns the blob file.</summary>
    static async Task<string> SaveAttachment(Repo repo, string text)
    {
        await repo.Batch(ctx =>
        {
            var existing = ctx.GetDocument<Asset>("doc", GetDocFlags.ReturnNull);
            var asset = new Asset { id = "doc", attachments = [Att("att", text)] };
            if (existing.dbDoc is null)
            {
                ctx.CreateDocument(asset, SaveDocFlags.None);
            }
            else
            {
                ctx.UpdateDocument(existing.dbDoc, asset, SaveDocFlags.None);
            }
        });
        var key = ((ICBLBlobHolder)(await repo.Get("doc"))!.attachments![0].blobHolder!).BlobKey!;
        return Utility.GetBlobFilePath(repo.Cbl.DB.RawDB.Path, key);
    }

    [Fact]
    public async Task InvokeAndAsyncCompactionDeleteOnlyUnreferencedBlobs()
    {
        using var repo = await OpenAsync(configure: Settings(s => s.DisableAutoCompaction = true));
        var old = await SaveAttachment(repo, "first");
        var current = await SaveAttachment(repo, "second");
        Assert.True(File.Exists(old));

        repo.Cbl.InvokeCompaction();
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(current));

        // a file no attachment refers to is found by a full scan
        var orphan = Path.Combine(Path.GetDirectoryName(current)!, "0000000000000000000000000000000000000000.blob");
        File.WriteAllText(orphan, "orphan");
        repo.Cbl.InvokeCompaction(null, true);
        Assert.False(File.Exists(orphan));
        Assert.True(File.Exists(current));
    }

    [Fact]
    public async Task TheBackgroundTaskCompactsAfterItsDelay()
    {
        using var repo = await OpenAsync(configure: Settings(s => s.CompactionDelayTime = 100));
        var old = await SaveAttachment(repo, "first");
        var current = await SaveAttachment(repo, "second");
        await repo.Get("doc");
        await Until(() => !File.Exists(old));
        Assert.True(File.Exists(current));

        await repo.Batch(ctx => ctx.DeleteDocument<Asset>("doc", DeleteDocFlags.None));
        repo.Cbl.AsyncCompaction(true, CancellationToken.None);
        await Until(() => !File.Exists(current));
    }

    [Fact]
    public async Task LeftoverCandidatesAreCountedAtStopAndScannedAtStart()
    {
        var repo = await OpenAsync(configure: Settings(s => s.DisableAutoCompaction = true));
        var old = await SaveAttachment(repo, "first");
        await SaveAttachment(repo, "second");
        var status = Path.Combine(repo.Cbl.DB.RawDB.Path, "attachment-compaction.json");
        Assert.Null(JsonDocument.Parse(File.ReadAllText(status)).RootElement.GetProperty("UncompletedCount").GetInt32OrNull());
        repo.Close();
        Assert.Equal(1, JsonDocument.Parse(File.ReadAllText(status)).RootElement.GetProperty("UncompletedCount").GetInt32());
        Assert.True(File.Exists(old));

        using var again = await OpenAsync(repo.Dir, Settings(s => s.CompactionInitialDelayTime = 50));
        await Until(() => !File.Exists(old));
    }

    [Fact]
    public async Task DBRepositoryQueriesReadsAndCompacts()
    {
        using var repo = await OpenAsync(configure: Settings(s => s.DisableAutoCompaction = true));
        var old = await SaveAttachment(repo, "first");
        var current = await SaveAttachment(repo, "second");
        var diag = repo.Provider.GetRequiredService<IDBRepository>();
        var ct = CancellationToken.None;

        var onDb = await diag.Query(null!, null!, "SELECT META().id FROM _", ct);
        Assert.Equal(["doc"], onDb.GetProperty("result").EnumerateArray().Select(x => x.GetProperty("id").GetString()));
        var onView = await diag.Query(null!, "attachment", "SELECT `key` FROM _ WHERE `_type` = 'Attach'", ct);
        Assert.Single(onView.GetProperty("result").EnumerateArray());
        Assert.True(onView.GetProperty("execute").GetInt64() >= 0);
        Assert.False(string.IsNullOrEmpty(onView.GetProperty("explain").GetString()));

        var json = await diag.GetJson("doc", ct);
        Assert.Equal("Asset", json.GetProperty("docType").GetString());

        await diag.BlobCompaction(ct);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(current));

        var missing = await Assert.ThrowsAsync<EHubException>(() => diag.Query("no-such-folder", null!, "SELECT META().id FROM _", ct));
        Assert.Equal(EHubError.MissingFile, missing.Error);
    }
}

static class JsonElementExtensions
{
    public static int? GetInt32OrNull(this JsonElement e) => e.ValueKind == JsonValueKind.Null ? null : e.GetInt32();
}
