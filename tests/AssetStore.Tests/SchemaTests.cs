/*
 * Tests the metadata schema lists, the search schemas built from them, and custom schema patching
 * inside a batch. It checks the revision and argument checks, and that new keys reach validation
 * and search at once and survive a reopen.
 */
using CYLAREX.VALRINEX.Hub;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Models.Search;
using static AssetStore.Tests.Repo;
using static CYLAREX.VALRINEX.Hub.Models.Search.SearchExtensions;

namespace AssetStore.Tests;

public class SchemaTests
{
    [Fact]
    public async Task MetadataAndSearchSchemas()
    {
        using var repo = await OpenAsync();
        // null lists every schema. The test expects false to give as many as null and true to give
        // none, because a fresh repository has no custom schemas.
        var all = await repo.Store.GetMetadataSchemasAsync(null);
        Assert.Contains(all.schemas, x => x.key == "keywords" && x.type == MetadataType.StringArray);
        Assert.Equal(all.schemas.Count, (await repo.Store.GetMetadataSchemasAsync(false)).schemas.Count);
        Assert.Empty((await repo.Store.GetMetadataSchemasAsync(true)).schemas);

        var asset = await repo.Store.GetAssetSearchSchemasAsync();
        var name = Assert.Single(asset, x => x.key == "asset:metadata:name");
        // name is a full-text key with prefix "|nf", keywords is a tag key, and the clip rating
        // key has no prefix.
        Assert.Equal((true, "|nf"), (name.isFullText, name.keyPrefix));
        Assert.True(Assert.Single(asset, x => x.key == "asset:metadata:keywords").isTag);
        Assert.Contains(await repo.Store.GetClipSearchSchemasAsync(), x => x.key == "clip:metadata:rating" && x.keyPrefix == null);
    }

    [Fact]
    public async Task PatchCustomSchemasChecksTheRevisionAndTakesEffectAtOnce()
    {
        var repo = await OpenAsync();
        MetadataSchemaList? patched = null;
        await repo.Batch(ctx => patched = ctx.PatchCustomMetadataSchemas(new()
        {
            patches = [new() { op = "add", value = new() { key = "scene", type = MetadataType.String } }, new() { op = "add", value = new() { key = "take", type = MetadataType.Int } }],
        }, true));
        // Two adds on an empty custom list give exactly these keys in this order, and the save
        // yields a revision.
        Assert.Equal(["scene", "take"], patched!.schemas.Select(x => x.key));
        Assert.False(string.IsNullOrEmpty(patched.rev));

        // A revision other than the stored one is refused with MismatchRevision.
        var ex = await Assert.ThrowsAsync<EHubException>(() => repo.Batch(ctx => ctx.PatchCustomMetadataSchemas(new() { rev = "1-stale", patches = [] }, true)));
        Assert.Equal(EHubError.MismatchRevision, ex.Error);
        // The current revision with no patch list at all is refused with Argument.
        ex = await Assert.ThrowsAsync<EHubException>(() => repo.Batch(ctx => ctx.PatchCustomMetadataSchemas(new() { rev = patched.rev }, true)));
        Assert.Equal(EHubError.Argument, ex.Error);

        // the validator and the searches know the new keys
        ex = await Assert.ThrowsAsync<EHubException>(() => repo.Create(new Asset { id = "bad", metadata = [Md("take", "three")] }));
        Assert.Equal(EHubError.InvalidRequestData, ex.Error);
        await repo.Create(new Asset { id = "s1", metadata = [Md("scene", "Beach"), Md("take", 3)] });
        // The stored value "Beach" is found by "beach", so this equality ignores case.
        var found = await repo.Store.SearchAssetsAsync(new() { query = ToSearchCondition(Operator.Equal, "asset:metadata:scene", "beach") });
        Assert.Equal("s1", Assert.Single(found.results!).id);

        CountResult? schemasInBatch = null;
        // Inside a batch the custom list already holds both patched keys.
        await repo.Batch(ctx => schemasInBatch = new() { total = ctx.GetMetadataSchemas(true).schemas.Count });
        Assert.Equal(2, schemasInBatch!.total);
        repo.Close();

        using var again = await OpenAsync(repo.Dir);
        var custom = await again.Store.GetMetadataSchemasAsync(true);
        // After the reopen, the revision and both keys were persisted, and the Int key can be
        // searched by number.
        Assert.Equal((patched.rev, 2), (custom.rev, custom.schemas.Count));
        Assert.Single((await again.Store.SearchAssetsAsync(new() { query = ToSearchCondition(Operator.Equal, "asset:metadata:take", 3) })).results!);
    }
}
