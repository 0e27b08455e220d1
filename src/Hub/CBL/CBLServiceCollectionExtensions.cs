using Microsoft.Extensions.DependencyInjection;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    /// <summary>
    /// Data versions of the databases.
    /// </summary>
    public static class DBSchemaVersionDefinition
    {
        public static class AssetStore
        {
            /// <summary>Data versions the asset store reads and writes.</summary>
            public static string[] CurrentDataVersions { get; } = ["rev1"];

            /// <summary>Data versions whose data needs no backup before a migration.</summary>
            public static string[] NoBackupVersions { get; } = [];
        }
    }

    /// <summary>
    /// Migration of stored data between data versions.
    /// </summary>
    public interface IDBDataMigration
    {
    }

    public class CBLDBDataMigration : IDBDataMigration
    {
    }

    public static class CBLServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the data location (ICBLLocationConfig) rooted at serviceDataDirName, and options.
        /// </summary>
        public static IServiceCollection AddCBLConfig(this IServiceCollection services, string serviceDataDirName,
            string[] currentDataVersions, string[] noBackupVersions)
        {
            services.AddOptions();
            services.AddSingleton<ICBLLocationConfig>(new CBLLocationConfig(serviceDataDirName));
            return services;
        }

        /// <summary>
        /// Registers the sync service.
        /// </summary>
        public static IServiceCollection AddCBLSyncService(this IServiceCollection services)
        {
            return services.AddSingleton<ICBLSyncService, CBLSyncService>();
        }
    }
}
