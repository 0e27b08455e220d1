/*
 * Tests the search entry points over small seeded libraries: single conditions, combinations,
 * ordering, paging and group-by for assets, and clip searches that fall back to the source asset's
 * values. It also covers conflicts between stored file locations and the searches and checks a
 * batch context offers. Each test seeds its own repository through Library, Clips or inline Create
 * calls and compares ids. Results are sorted with Order wherever the search order itself is not
 * under test.
 */
using System.Text.Json;
using CYLAREX.VALRINEX.Hub;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Models.Search;
using static AssetStore.Tests.Repo;
using static CYLAREX.VALRINEX.Hub.Models.Search.SearchExtensions;

namespace AssetStore.Tests;

public class SearchTests
{
    static Asset A(string id, string name, int rating, AssetType type = AssetType.videoClip, string? parent = null, params string[] keywords) => new()
    {
        id = id,
        assetType = type,
        metadata = [Md("name", name), Md("rating", rating), .. keywords.Length > 0 ? new[] { Md("keywords", keywords) } : []],
        relations = parent != null ? [new() { uri = "asset://" + parent, type = RelationType.root }] : null,
    };

    /// <summary>
    /// A folder with two video clips under it, and two images with no relation. Ratings are 0, 5, 4
    /// and 3 twice, and "sea" is a keyword of two assets.
    /// </summary>
    static async Task<Repo> Library()
    {
        var repo = await OpenAsync();
        await repo.Create(
            A("folder", "Folder", 0, AssetType.folder),
            A("harbour", "Harbour at Dawn", 3, parent: "folder", keywords: ["sea", "boat"]),
            A("market", "Market at noon", 5, parent: "folder", keywords: ["city"]),
            A("forest", "Forest path", 4, AssetType.image, keywords: ["tree", "sea"]),
            A("dune", "Dunes", 3, AssetType.image));
        return repo;
    }

    /// <summary>
    /// Only the ids of the results are compared, and results is expected to be non-null.
    /// </summary>
    static async Task<List<string?>> Ids(Repo repo, ParameterSet p) => (await repo.Store.SearchAssetsAsync(p)).results!.Select(x => x.id).ToList();

    [Fact]
    public async Task SearchAssetsByConditionsOrderAndPages()
    {
        using var repo = await Library();
        // Rating 3 is held by dune and harbour.
        Assert.Equal(["dune", "harbour"], (await Ids(repo, new() { query = ToSearchCondition(Operator.Equal, "asset:metadata:rating", 3) })).Order());
        // "harb%" matches "Harbour at Dawn", so Like ignores case here.
        Assert.Equal(["harbour"], await Ids(repo, new() { query = ToSearchCondition(Operator.Like, "asset:metadata:name", "harb%") }));
        Assert.Equal(["dune", "forest"], (await Ids(repo, new() { query = ToSearchCondition(Operator.In, SearchDataSchemaKey.AssetType, new[] { "image" }) })).Order());
        // A contains condition matches "DAWN" inside the name, and the query log shows it ran as a
        // MATCH full-text query.
        Assert.Equal(["harbour"], await Ids(repo, new() { query = new ContainsCondition { ope = Operator.Equal, name = "asset:metadata:name", value = JsonSerializer.SerializeToElement("DAWN") } }));
        Assert.Contains(repo.Queries, q => q.Contains("MATCH("));
        // Equality against the keyword array finds every asset that has "sea" among its keywords.
        Assert.Equal(["forest", "harbour"], (await Ids(repo, new() { query = ToSearchCondition(Operator.Equal, "asset:metadata:keywords", "sea") })).Order());

        // relations: under a parent (isNull true), not under it (false), and assets no relation points to
        Assert.Equal(["harbour", "market"], (await Ids(repo, new() { query = ToSearchCondition(Operator.isNull, SearchDataSchemaKey.RelationTo + ":folder", true) })).Order());
        Assert.Equal(["dune", "folder", "forest"], (await Ids(repo, new() { query = ToSearchCondition(Operator.isNull, SearchDataSchemaKey.RelationTo + ":folder", false) })).Order());
        // isNull true on "relation:from::type" lists assets that no relation points to, so only
        // the folder drops out.
        Assert.Equal(["dune", "forest", "harbour", "market"], (await Ids(repo, new() { query = ToSearchCondition(Operator.isNull, "relation:from::type", true) })).Order());

        // order by a metadata key descending, paging with the total of a full page
        var sorted = new ParameterSet { query = ToSearchCondition(Operator.GreaterThan, "asset:metadata:rating", 0), orderBy = [new() { key = "asset:metadata:rating", direction = Direction.DESC }], maxResults = 2 };
        var page = await repo.Store.SearchAssetsAsync(sorted);
        Assert.Equal(["market", "forest"], page.results!.Select(x => x.id));
        // total counts every match, not just the page, so it is 4 on both pages.
        Assert.Equal(4, page.total);
        sorted.startAt = 2;
        page = await repo.Store.SearchAssetsAsync(sorted);
        // The two rating-3 assets tie, so their order on the second page is not asserted.
        Assert.Equal(["dune", "harbour"], page.results!.Select(x => x.id).Order());
        Assert.Equal(4, page.total);

        // a relation condition in an OR lists an asset with several relations once
        await repo.Create(new Asset { id = "twice", metadata = [Md("name", "Twice")], relations = [new() { uri = "asset://folder", type = RelationType.root }, new() { uri = "asset://dune", type = RelationType.root }] });
        var either = ToSearchCombination(Operator.OR, [ToSearchCondition(Operator.isNull, SearchDataSchemaKey.RelationTo + ":folder", true), ToSearchCondition(Operator.Like, "asset:metadata:name", "Twice")]);
        // twice matches both the relation and the name, and is still listed once.
        Assert.Equal(["harbour", "market", "twice"], (await Ids(repo, new() { query = either })).Order());
    }

    [Fact]
    public async Task SearchAssetsGroupBy()
    {
        using var repo = await Library();
        // One folder, two images and two video clips; total counts groups, so it is 3.
        var groups = await repo.Store.SearchAssetsGroupByAsync(new() { groupBy = [SearchDataSchemaKey.AssetType] });
        Assert.Equal(["folder:1", "image:2", "videoClip:2"], groups.results.Select(x => $"{x.value![0].GetString()}:{x.count}").Order());
        Assert.Equal(3, groups.total);

        // Grouping on the keyword array counts each keyword, and _count above 1 keeps only "sea",
        // held by two assets.
        var tags = await repo.Store.SearchAssetsGroupByAsync(new() { groupBy = ["asset:metadata:keywords"], having = ToSearchCondition(Operator.GreaterThan, "_count", 1) });
        Assert.Equal("sea:2", Assert.Single(tags.results, x => true) is var g ? $"{g.value![0].GetString()}:{g.count}" : null);

        // An asset group-by with no keys is refused with BadArgument.
        var ex = await Assert.ThrowsAsync<EHubException>(() => repo.Store.SearchAssetsGroupByAsync(new()));
        Assert.Equal(EHubError.BadArgument, ex.Error);
    }

    /// <summary>
    /// Project "edit" holds two clips of "src", which is rated 3. "c-inherit" has no metadata of
    /// its own, and "c-own" has its own rating 5.
    /// </summary>
    static async Task<Repo> Clips()
    {
        var repo = await OpenAsync();
        await repo.Create(
            A("src", "Source", 3),
            new Asset
            {
                id = "edit",
                assetType = AssetType.project,
                clips =
                [
                    new() { id = "c-inherit", sourceId = "src" },
                    new() { id = "c-own", sourceId = "src", Original = new() { metadata = [Md("rating", 5)] } },
                ],
            });
        return repo;
    }

    [Fact]
    public async Task SearchClipsFallsBackToTheSourceAsset()
    {
        using var repo = await Clips();
        // Only c-inherit matches rating 3, since c-own's own 5 wins. The clip returned carries the
        // source's rating in its Original or Alternative metadata.
        var found = await repo.Store.SearchClipsAsync(new() { query = ToSearchCondition(Operator.Equal, "clip:metadata:rating", 3) }, true);
        var clip = Assert.Single(found.clips!);
        Assert.Equal(("c-inherit", "edit", 1), (clip.id, clip.assetId, found.total));
        Assert.Contains((clip.Original.metadata ?? []).Concat(clip.Alternative.metadata ?? []), x => x.key == "rating" && x.value!.Value.GetInt32() == 3);

        // An empty parameter set lists both clips.
        var all = await repo.Store.SearchClipsAsync(new(), null);
        Assert.Equal(["c-inherit", "c-own"], all.clips!.Select(x => x.id));
    }

    [Fact]
    public async Task SearchClipsGroupByUsesTheClipOrTheSourceValue()
    {
        using var repo = await Clips();
        // Each clip is counted under its own rating if it has one, otherwise the source's:
        // c-inherit under 3, c-own under 5.
        var groups = await repo.Store.SearchClipsGroupByAsync(new() { groupBy = ["clip:metadata:rating"] });
        Assert.Equal(["3:1", "5:1"], groups.results.Select(x => $"{x.value![0]}:{x.count}").Order());
        // Unlike the asset group-by, a clip group-by with no keys fails with InvalidRequestData.
        var ex = await Assert.ThrowsAsync<EHubException>(() => repo.Store.SearchClipsGroupByAsync(new()));
        Assert.Equal(EHubError.InvalidRequestData, ex.Error);
    }

    [Fact]
    public async Task SearchUriConflictsFindsLocationsSharedByAssets()
    {
        using var repo = await OpenAsync();
        Asset OnFile(string id, string uri) => new() { id = id, associations = [new() { id = id + "-o", type = AssociationType.Original, uri = uri }] };
        // u1 and u2 differ only in the case of scheme and host; u3 points to a file of its own.
        await repo.Create(OnFile("u1", "file://disk1/shared.mov"), OnFile("u2", "FILE://DISK1/shared.mov"), OnFile("u3", "file://disk1/alone.mov"));
        var conflicts = await repo.Store.SearchUriConflictsAsync(new());
        var conflict = Assert.Single(conflicts.results);
        // u1 and u2 count as one location, so there is a single conflict of two assets, and total
        // counts conflicts rather than assets.
        Assert.Equal(2, conflict.count);
        Assert.EndsWith("/shared.mov", conflict.value![0].GetString());
        Assert.Equal(1, conflicts.total);
    }

    [Fact]
    public async Task BatchContextSearchesAndChecks()
    {
        using var repo = await OpenAsync();
        await repo.Create(
            new Asset { id = "gen-used", assetType = AssetType.Generator },
            new Asset { id = "gen-free", assetType = AssetType.Generator },
            new Asset { id = "seq", assetType = AssetType.project, clips = [new() { id = "sc", sourceId = "gen-used" }], associations = [new() { id = "seq-a", type = AssociationType.Asset, uri = "file://disk1/seq.prj" }] },
            new Asset { id = "free-alias", aliasOf = "seq" },
            new Asset { id = "kept-alias", aliasOf = "gen-free" },
            new Asset { id = "user", relations = [new() { uri = "asset://kept-alias", type = RelationType.traced }] });
        // Current revision and modified time of "seq", used to build the update checks below.
        var (rev, modified) = (await repo.Get("seq")) is { } seq ? (seq.rev, seq.modified) : default;

        await repo.Batch(ctx =>
        {
            Assert.Equal(["gen-free", "gen-used"], ctx.SearchAssetIds(new() { query = ToSearchCondition(Operator.Equal, SearchDataSchemaKey.AssetType, AssetType.Generator) }).Order());
            // kept-alias is the target of user's traced relation, so only free-alias is reported
            // unused.
            var (unused, total) = ctx.SearchUnusedAliasIds(new());
            Assert.Equal(["free-alias"], unused);
            Assert.Equal(1, total);
            // gen-used is the source of clip "sc" and seq is not a generator, so only gen-free
            // comes back.
            Assert.Equal(["gen-free"], ctx.SearchUnusedGeneratorIds(["gen-used", "gen-free", "seq"]));

            // refused while another asset relates to it or to one of its aliases
            ctx.CheckRelationTo("seq");
            // gen-used is the source of a clip in seq.
            Assert.Equal(EHubError.BadRequest, Assert.Throws<EHubException>(() => ctx.CheckRelationTo("gen-used")).Error);
            // gen-free has no direct relation, but its alias kept-alias is named by user's
            // relation.
            Assert.Equal(EHubError.BadRequest, Assert.Throws<EHubException>(() => ctx.CheckRelationTo("gen-free")).Error);

            // Results are positional, one per entry. Each entry is resolved by id, alias id or
            // uri, and its rev or modified value is compared with the stored asset.
            var check = ctx.CheckAssetUpdate(new()
            {
                assets =
                [
                    new() { id = "seq", rev = rev },
                    new() { id = "seq", modified = modified },
                    new() { id = "free-alias", rev = "1-old" },
                    new() { uri = "file://disk1/seq.prj" },
                    new() { id = "missing" },
                ],
            }, true, CancellationToken.None);
            // A matching revision comes back as rev null, and the stored association uri is filled
            // in.
            Assert.Equal(("seq", null, "file://disk1/seq.prj"), (check.assets[0]!.id, check.assets[0]!.rev, check.assets[0]!.uri));
            // A matching modified time also counts as current, so rev is null.
            Assert.Null(check.assets[1]!.rev);
            // The alias id resolves to seq, and the stale revision brings back seq's current one.
            Assert.Equal(("seq", rev), (check.assets[2]!.id, check.assets[2]!.rev));
            // A lookup by uri alone finds seq and returns its current revision, since there was
            // nothing to compare.
            Assert.Equal(("seq", rev, "file://disk1/seq.prj"), (check.assets[3]!.id, check.assets[3]!.rev, check.assets[3]!.uri));
            // An unknown id gives a null entry rather than an exception.
            Assert.Null(check.assets[4]);
        });
    }
}
