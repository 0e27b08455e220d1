using CYLAREX.VALRINEX.Hub;
using CYLAREX.VALRINEX.Hub.AssetStore;

namespace AssetStore.Tests;

public class AliasCacheTests
{
    [Fact]
    public void AddFindAndRejectAliases()
    {
        using var cache = new CBLAliasCache();
        cache.Add("main", "a1");
        cache.Add("main", "a2");

        Assert.Equal("main", cache.FindMainId("a1"));
        Assert.Null(cache.FindMainId("main"));
        Assert.Equal(new[] { "a1", "a2" }, cache.FindAliasIds("main")!.OrderBy(x => x));
        Assert.Equal("main", cache.FindRelatedIds("a2")!.Last());
        Assert.Equal(3, cache.FindRelatedIds("main")!.Count);
        Assert.Null(cache.FindRelatedIds("other"));

        // alias of an alias, aliasing a main that has aliases, re-aliasing
        Assert.Equal(EHubError.AlreadyExisted, Assert.Throws<EHubException>(() => cache.Add("a1", "x")).Error);
        Assert.Equal(EHubError.AlreadyExisted, Assert.Throws<EHubException>(() => cache.Add("other", "main")).Error);
        Assert.Equal(EHubError.AlreadyExisted, Assert.Throws<EHubException>(() => cache.Add("other", "a1")).Error);

        cache.Remove("main", "a1");
        Assert.Equal(new[] { "a2" }, cache.FindAliasIds("main"));
    }

    [Fact]
    public void RollbackRestoresTheMapsAndCommitKeepsThem()
    {
        using var cache = new CBLAliasCache();
        cache.Add("m", "a");

        cache.BatchBegin();
        cache.Remove("m", "a");
        cache.Add("n", "b");
        cache.Rollback();
        Assert.Equal("m", cache.FindMainId("a"));
        Assert.Null(cache.FindMainId("b"));

        cache.BatchBegin();
        cache.Add("n", "b");
        cache.Commit();
        cache.Add("o", "c"); // outside a batch: no later rollback undoes it
        cache.BatchBegin();
        cache.Rollback();
        Assert.Equal("n", cache.FindMainId("b"));
        Assert.Equal("o", cache.FindMainId("c"));
    }
}
