using CYLAREX.VALRINEX.Hub;
using CYLAREX.VALRINEX.Hub.AssetStore;
using CYLAREX.VALRINEX.Hub.Search;
using CYLAREX.VALRINEX.Hub.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;

namespace AssetStoreExample;

public static class ExampleHost
{
    /// <summary>
    /// The host's part: logging, options, the request accessor, the application lifetime, the
    /// services the host provides, and the asset store over the data folder.
    /// </summary>
    public static IServiceCollection AddExampleHost(this IServiceCollection services, string dataDir)
    {
        return services
            .AddLogging()
            .AddOptions()
            .AddHttpContextAccessor()
            .AddSingleton<IHostApplicationLifetime, ApplicationLifetime>()
            .AddSingleton<IMetadataSchemaHelper, MetadataSchemaHelper>()
            .AddSingleton<IAssetSearchDataSchemaHelper, SearchDataSchemaHelper>()
            .AddSingleton<IMetadataValidator, MetadataValidator>()
            .AddSingleton<IUriService, UriService>()
            .AddSingleton<IHashService, HashService>()
            .AddSingleton<IDateTimeService, DateTimeService>()
            .AddCouchbaseLite(dataDir);
    }
}
