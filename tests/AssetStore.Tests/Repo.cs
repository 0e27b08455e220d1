/*
 * Test fixture that builds the example host's service container over a data folder of its own,
 * resolves the asset repository from it and initializes it. It also records every query text the
 * repository reports into Queries. Tests open it with OpenAsync, write through Batch or Create,
 * and read back with Get. Close keeps the folder so it can be reopened, while Dispose also deletes
 * it. The static helpers poll a condition or build metadata and attachment values.
 */
using System.Text;
using System.Text.Json;
using CYLAREX.VALRINEX.Hub;
using CYLAREX.VALRINEX.Hub.Models;
using AssetStoreExample;
using CYLAREX.VALRINEX.Hub.AssetStore;
using Microsoft.Extensions.DependencyInjection;

namespace AssetStore.Tests;

/// <summary>
/// A repository wired as the example wires it, over a data folder of its own.
/// </summary>
public sealed class Repo : IDisposable
{
    public string Dir { get; }
    public ServiceProvider Provider { get; }
    public IAssetRepository Store { get; }
    /// <summary>
    /// A cast rather than a second registration: the resolved repository must also implement
    /// ICBLAssetRepository, or this throws.
    /// </summary>
    public ICBLAssetRepository Cbl => (ICBLAssetRepository)Store;
    /// <summary>
    /// Filled by the query event handler registered in the constructor, which may run on other
    /// threads, so each add takes a lock on the list.
    /// </summary>
    public List<string> Queries { get; } = [];

    private Repo(string dir, ServiceProvider provider)
    {
        Dir = dir;
        Provider = provider;
        Store = provider.GetRequiredService<IAssetRepository>();
        Cbl.AddQueryEventHandler((query, text) => { lock (Queries) Queries.Add(text); });
    }

    public static async Task<Repo> OpenAsync(string? dir = null, Action<IServiceCollection>? configure = null, InitializeParams? init = null)
    {
        // With no folder given, a new GUID-named folder under the temp path keeps tests apart;
        // passing an earlier Dir reopens its saved data.
        dir ??= Path.Combine(Path.GetTempPath(), "asset-store-tests", Guid.NewGuid().ToString("N"));
        var services = new ServiceCollection().AddExampleHost(dir);
        // Runs after AddExampleHost, so a test's registrations and option settings are applied
        // last.
        configure?.Invoke(services);
        var repo = new Repo(dir, services.BuildServiceProvider());
        await repo.Store.Initialize(init ?? new InitializeParams());
        return repo;
    }

    public Task Batch(Action<IBatchContext> action) => Store.InBatchAsync(action, CancellationToken.None);

    public Task Create(params Asset[] assets) => Batch(ctx =>
    {
        foreach (var asset in assets)
        {
            ctx.CreateDocument(asset, SaveDocFlags.None);
        }
    });

    public async Task<Asset?> Get(string id) => (await Store.GetDocumentAsync<Asset>(id, GetDocFlags.ReturnNull, CancellationToken.None)).model;

    /// <summary>Closes the repository; the data folder stays for a reopen.</summary>
    public void Close() => Provider.Dispose();

    public void Dispose()
    {
        Close();
        // Close runs first so the store's files are released before the folder is deleted; an
        // IOException from the delete is ignored.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    /// <summary>Waits up to five seconds for the condition.</summary>
    public static async Task Until(Func<Task<bool>> condition)
    {
        // 100 tries with 50 ms pauses give the five seconds; the condition is evaluated once more
        // after the loop, so the assertion reports its final state.
        for (var i = 0; i < 100 && !await condition(); i++)
        {
            await Task.Delay(50);
        }
        Assert.True(await condition());
    }

    public static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

    /// <summary>
    /// The value is serialized to a JsonElement, so Md("rating", 2) holds the JSON number 2 and an
    /// anonymous object becomes a JSON object.
    /// </summary>
    public static MetadataProperty Md(string key, object value) => new() { key = key, value = JsonSerializer.SerializeToElement(value) };

    /// <summary>
    /// Content is base64 of the UTF-8 bytes, so Att("t1", "thumbnail bytes") carries 15 bytes of
    /// content.
    /// </summary>
    public static Attachment Att(string id, string text) => new() { id = id, type = AttachmentType.thumbnail, contentType = "text/plain", content = Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) };
}
