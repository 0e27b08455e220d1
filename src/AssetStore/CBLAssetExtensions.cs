using CYLAREX.VALRINEX.Hub;
using CYLAREX.VALRINEX.Hub.CBL;
using CYLAREX.VALRINEX.Hub.Search;
using Microsoft.Extensions.DependencyInjection;

namespace CYLAREX.VALRINEX.Hub.AssetStore {
  public static class CBLAssetExtensions {
    /// <summary>
    /// Add Couchbase Lite services into the given service collection.
    /// </summary>
    /// <param name="services">The service collection that CBL services will be added.</param>
    /// <param name="serviceDataDirName">The directory name that database file(s) will reside within the platform-specific app private directory</param>
    public static IServiceCollection AddCouchbaseLite(this IServiceCollection services,
                                                      string serviceDataDirName) {
      // AddCBLSyncService has to be registered before AddCBLConfig, as the inline note says.
      services.AddSingleton<IAssetRepository, CBLAssetRepository>()
              .AddSingleton<IAliasCache, CBLAliasCache>()
              .AddSingleton<IAttachmentCompactionTask, CBLAssetRepositoryAttachmentCompactionTask>()
              .AddCBLSyncService()  //must before AddCBLConfig
              .AddCBLConfig(serviceDataDirName,
                            DBSchemaVersionDefinition.AssetStore.CurrentDataVersions,
                            DBSchemaVersionDefinition.AssetStore.NoBackupVersions)
              .AddSingleton<ICBLFactory, CBLFactory>()
              .AddTransient<IDBDataMigration, CBLDBDataMigration>()
              .AddSingleton<ISearchDataSchemaHelper, SearchDataSchemaHelper>()
              .AddSingleton<IDBRepository, CBLDBRepository>();
      // Returns the same collection so calls can be chained.
      return services;
    }
  }
}
