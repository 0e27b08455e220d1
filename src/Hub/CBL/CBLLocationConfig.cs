using Couchbase.Lite;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    /// <summary>
    /// Names the data folder of a repository (below the service's data root).
    /// </summary>
    public class CBLNameConfigV3
    {
        public CBLNameConfigV3()
        {
        }

        public virtual string DataDirName { get; } = "data2";
    }

    /// <summary>
    /// Where the databases live.
    /// </summary>
    public interface ICBLLocationConfig
    {
        /// <summary>Folder of the repository's databases.</summary>
        string GetDbDirPath(CBLNameConfigV3 cfg);

        /// <summary>Folder of the repository's view databases.</summary>
        string GetIndexDirPath(CBLNameConfigV3 cfg);

        /// <summary>Configuration opening a database in the folder of the default name config.</summary>
        DatabaseConfiguration GetDatabaseConfiguration();
    }

    /// <summary>
    /// The data root is serviceDataDirName when it is absolute, else the user's local application
    /// data folder joined with it.
    /// </summary>
    public class CBLLocationConfig : ICBLLocationConfig
    {
        private readonly string root;

        public CBLLocationConfig(string serviceDataDirName)
        {
            root = Path.IsPathRooted(serviceDataDirName)
                ? serviceDataDirName
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), serviceDataDirName);
        }

        public string GetDbDirPath(CBLNameConfigV3 cfg)
        {
            return Path.Combine(root, cfg.DataDirName);
        }

        public string GetIndexDirPath(CBLNameConfigV3 cfg)
        {
            return Path.Combine(GetDbDirPath(cfg), "index");
        }

        public DatabaseConfiguration GetDatabaseConfiguration()
        {
            return new DatabaseConfiguration { Directory = GetDbDirPath(new CBLNameConfigV3()) };
        }
    }

    /// <summary>
    /// Couchbase Lite options of the host.
    /// </summary>
    public class CouchbaseLiteSettings
    {
        /// <summary>True: every view is rebuilt when it is created.</summary>
        public bool? ResetViewIndex { get; set; }
    }

    /// <summary>
    /// One value index: its keys (property names) and an optional name (default: the keys joined
    /// with "-").
    /// </summary>
    public class CBLDBIndexConfig
    {
        public string[] keys { get; set; } = [];
        public string? name { get; set; }
    }
}
