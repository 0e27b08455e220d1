/*
 * Runs a small end-to-end demo of the asset store. It builds a service provider over a data folder
 * and gets the asset repository, logging each query it runs. It then either reuses assets saved by
 * an earlier run or creates a main clip and an alias of it in one batch. It reads the clip back
 * through the alias id, lists video clip ids, and runs a metadata search.
 */
using System.Text;
using System.Text.Json;
using CYLAREX.VALRINEX.Hub;
using CYLAREX.VALRINEX.Hub.AssetStore;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Models.Search;
using AssetStoreExample;
using Microsoft.Extensions.DependencyInjection;

// With no argument the folder is a fresh temporary one, such as asset-store-example- followed by
// 32 hex digits from the "N" GUID format. A path given as the first argument is made absolute, so
// runs can reuse it.
var dataDir = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Path.GetTempPath(), "asset-store-example-" + Guid.NewGuid().ToString("N"));
var services = new ServiceCollection().AddExampleHost(dataDir);

using var provider = services.BuildServiceProvider();
// The repository is cast to ICBLAssetRepository so a query handler can be hooked in. The handler
// prints the query text, or the first line of the query plan when the text is empty.
var repo = provider.GetRequiredService<IAssetRepository>();
(repo as ICBLAssetRepository)!.AddQueryEventHandler((query, text) => Console.WriteLine($"query: {(text.Length > 0 ? text : query.Explain().Split('\n')[0])}"));
await repo.Initialize(new InitializeParams());
Console.WriteLine($"data folder: {dataDir}");

var main = new Asset
{
    id = "clip-001",
    assetType = AssetType.videoClip,
    metadata = [new MetadataProperty { key = "name", type = MetadataType.String, value = JsonSerializer.SerializeToElement("Harbour at dawn") }],
    attachments = [new Attachment { id = "thumb-001", type = AttachmentType.thumbnail, contentType = "image/png", content = Convert.ToBase64String(Encoding.UTF8.GetBytes("not really a png")) }],
};
var alias = new Asset { id = "clip-001-alias", aliasOf = "clip-001" };
// A data folder used before already holds both assets: they are read instead of created again.
if ((await repo.GetDocumentAsync<Asset>(alias.id, GetDocFlags.ReturnNull | GetDocFlags.AlwaysSpecified, CancellationToken.None)).model is Asset stored)
{
    // Both documents are re-read here so the printed revs are the stored ones.
    main = (await repo.GetDocumentAsync<Asset>(main.id, GetDocFlags.None, CancellationToken.None)).model!;
    alias = stored;
}
else
{
    // Both creations run inside one batch callback.
    await repo.InBatchAsync(ctx =>
    {
        ctx.CreateDocument(main, SaveDocFlags.None);
        ctx.CreateDocument(alias, SaveDocFlags.None);
    }, CancellationToken.None);
}
Console.WriteLine($"saved: {main.id} rev={main.rev}, {alias.id} (alias of {alias.aliasOf}) rev={alias.rev}");

var byAlias = await repo.GetDocumentAsync<Asset>("clip-001-alias", GetDocFlags.None, CancellationToken.None);
// attachments![0] expects the read asset to carry at least one attachment.
Console.WriteLine($"read by alias: id={byAlias.model!.id} rev={byAlias.model.rev} aliases={string.Join(",", byAlias.model.aliasIds ?? [])} attachment={byAlias.model.attachments![0].contentLength} bytes");

// Asks for at most 10 ids, starting at offset 0, whose asset type equals the videoClip enum name.
var ids = await repo.QueryIdsAsync<Asset>(new QueryFromAsset { AssetType = new QueryOpeValue(nameof(AssetType.videoClip)) }, 0, 10, CancellationToken.None);
Console.WriteLine($"video clips: {string.Join(", ", ids)}");

var found = await repo.SearchAssetsAsync(new() { query = SearchExtensions.ToSearchCondition(Operator.Equal, "asset:metadata:name", "dawn") });
Console.WriteLine($"search 'dawn': {string.Join(", ", found.results!.Select(x => x.id))} (total {found.total})");
// The repository is disposed explicitly, before the using on the provider ends.
repo.Dispose();
