/*
 * Registers the Couchbase Lite asset store with dependency injection. The repository, alias cache,
 * compaction task, factory and schema helper are registered as singletons, so one alias cache is
 * shared by every consumer. The configuration receives the service data directory name together
 * with the store's current and no-backup schema versions.
 */
using EHP = CYLAREX.VALRINEX.Hub.Models.EHPath;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Models.Search;
using CYLAREX.VALRINEX.Hub.Repository;
using CYLAREX.VALRINEX.Hub.Search;
using Couchbase.Lite;
using Couchbase.Lite.Query;
using static CYLAREX.VALRINEX.Hub.CBL.ICBLModels;
using Microsoft.Extensions.DependencyInjection;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    public static class CBLAssetExtensions
    {
        public static IServiceCollection AddCouchbaseLite(this IServiceCollection services, string? serviceDataDirName)
        {
            // Data migration is the only transient registration here, so each resolution gets a
            // new CBLDBDataMigration.
            services
                .AddSingleton<IAssetRepository, CBLAssetRepository>()
                .AddSingleton<IAliasCache, CBLAliasCache>()
                .AddSingleton<IAttachmentCompactionTask, CBLAssetRepositoryAttachmentCompactionTask>()
                .AddCBLSyncService()
                .AddCBLConfig(serviceDataDirName, DBSchemaVersionDefinition.AssetStore.CurrentDataVersions, DBSchemaVersionDefinition.AssetStore.NoBackupVersions)
                .AddSingleton<ICBLFactory, CBLFactory>()
                .AddTransient<IDBDataMigration, CBLDBDataMigration>()
                .AddSingleton<ISearchDataSchemaHelper, SearchDataSchemaHelper>();
            // Returns the same collection, so the call can be chained.
            return services;
        }
    }
}
