/*
 * Tests two-way sync between two repositories opened with the Repo helpers. One acts as a peer
 * registered under the name "peer-host", and the other creates a sync context aimed at that name.
 * The test checks that documents flow both ways and that some documents stay local. It also checks
 * that a delete on the peer clears the alias lookup, and that deleting the context removes it and
 * ends with a Delete notification.
 */
using Couchbase.Lite.Sync;
using CYLAREX.VALRINEX.Hub.Models;
using static AssetStore.Tests.Repo;

namespace AssetStore.Tests;

public class SyncTests
{
    [Fact]
    public async Task SyncWithARegisteredPeer()
    {
        using var peer = await OpenAsync();
        await peer.Create(new Asset { id = "p1", assetType = AssetType.image }, new Asset { id = "p1-alias", aliasOf = "p1" });
        // The registration lasts until the test ends; the local context reaches the peer only
        // through this host name.
        using var registration = RemoteHosts.Register("peer-host", peer.Cbl.DB.RawDB);

        using var repo = await OpenAsync();
        await repo.Create(new Asset { id = "l1", assetType = AssetType.image }, new Asset { id = "SYSTEM" }, new Asset { id = "private" });
        var pulled = new List<PulledDocumentsChange>();
        // Every (state, operation) pair reported for the context is collected here, and the final
        // entry is checked after the context is deleted.
        var states = new List<(SyncState, ChangeOperation)>();
        // The filter rejects only "private"; "SYSTEM" passes it, so whatever keeps "SYSTEM" off
        // the peer is not this filter.
        var context = await repo.Store.CreateSyncContextAsync("peer-host", new SyncContextParams
        {
            Filter = p => p.DocId != "private",
            OnDocumentsPulled = change => { lock (pulled) pulled.Add(change); },
            OnSyncContextChanged = (ctx, ope) => { lock (states) states.Add((ctx.state, ope)); },
        });
        Assert.Equal("peer-host", context.targetHost);

        // the peer's asset arrives: by id, by alias, through the views
        await Until(async () => await repo.Get("p1-alias") is { id: "p1" });
        // The pulled asset must also show up through the asset-type query, not only through a
        // direct get.
        Assert.Contains("p1", await repo.Store.QueryIdsAsync<Asset>(new QueryFromAsset { AssetType = new QueryOpeValue("image") }, 0, 10, CancellationToken.None));
        Assert.Contains(pulled, x => x.Type == typeof(Asset) && x.Operation == ChangeOperation.Upsert);

        // the local asset reaches the peer; what the filter rejects stays home
        await Until(() => peer.Cbl.DB.RawDB.GetDocument("l1") != null);
        Assert.Null(peer.Cbl.DB.RawDB.GetDocument("SYSTEM"));
        Assert.Null(peer.Cbl.DB.RawDB.GetDocument("private"));
        // The context's own record, keyed by SyncDocIdPrefix plus the host, must stay local too.
        Assert.Null(peer.Cbl.DB.RawDB.GetDocument(AssetRepositoryDefs.SyncDocIdPrefix + "peer-host"));

        Assert.Equal(["peer-host"], (await repo.Store.EnumSyncContextsAsync()).Select(x => x.targetHost));
        Assert.Equal("peer-host", (await repo.Store.GetSyncTargetAsync("peer-host")).host);
        Assert.Single(await repo.Store.EnumSyncTargetsAsync());

        // a pulled delete of the alias leaves the alias cache
        await peer.Batch(ctx =>
        {
            var alias = ctx.GetDocument<Asset>("p1-alias", GetDocFlags.AlwaysSpecified);
            // Once this delete is pulled, the local repo must stop resolving "p1-alias" and clear
            // p1's aliasIds.
            ctx.DeleteDocument(alias.dbDoc, alias.model!, DeleteDocFlags.None);
        });
        await Until(async () => await repo.Get("p1-alias") is null);
        Assert.Null((await repo.Get("p1"))!.aliasIds);

        await repo.Store.DeleteSyncContextAsync("peer-host");
        Assert.Empty(await repo.Store.EnumSyncContextsAsync());
        Assert.Null(await repo.Store.GetSyncContextAsync("peer-host"));
        Assert.Contains((SyncState.Syncing, ChangeOperation.Upsert), states);
        // Deleting the context is the last change reported.
        Assert.Equal(ChangeOperation.Delete, states[^1].Item2);
    }
}
