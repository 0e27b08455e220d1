/*
 * Opens the asset database directly from its data directory for diagnostic work. It can run a raw
 * N1QL statement against the main database or one of its view databases, returning rows, timings
 * and the query plan as JSON. It can also read one document as JSON and run blob compaction. Each
 * call opens the database on the thread pool and closes it before returning, and a missing
 * database raises NAME_UNKNOWN.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Couchbase.Lite;
using Couchbase.Lite.Query;
using EH.CBL.Models;
using EH.Common;
using EH.Models;
using EH.Models.CBL;
using CYLAREX.VALRINEX.Hub.CBL.N1ql;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.N1ql;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    class CBLNameConfigWithDataDir : CBLNameConfigV3
    {
        /// <summary>
        /// An empty or null directory name falls back to data2.
        /// </summary>
        public CBLNameConfigWithDataDir(string dirName)
        {
            DataDirName = String.IsNullOrEmpty(dirName) ? "data2" : dirName;
        }

        public override string DataDirName { get; } // "data":通常用  "data2":QT/XP/サーバ用
    }

    class CBLDBRepository : IDBRepository
    {
        ILoggerFactory loggerFactory;
        ICBLLocationConfig locCfg;

        private CBLDatabase OpenDB(string name, DatabaseConfiguration config)
        {
            // Checked first, so a missing database is reported as NAME_UNKNOWN instead of a new
            // one being created by the open.
            if (!Database.Exists(name, config.Directory))
            {
                throw new EHubException(EHubError.NAME_UNKNOWN);
            }

            Database db = Utility.OpenDatabase(name, config);
            return new CBLDatabase(loggerFactory.CreateLogger<CBLDatabase>(), db);
        }

        public CBLDBRepository(ILoggerFactory loggerFactory, ICBLLocationConfig locCfg)
        {
            this.loggerFactory = loggerFactory;
            this.locCfg = locCfg;
        }

        public Task<JsonElement> Query(string name, string index, string statement, CancellationToken cancellation)
        {
            return Task.Run(() =>
            {
                // The name picks the data directory, not the database; the database name is always
                // CBLAssetRepositoryCore.DatabaseName.
                var cfg = new CBLNameConfigWithDataDir(name);

                var dbcfg = new DatabaseConfiguration()
                {
                    Directory = locCfg.GetDbDirPath(cfg),
                };
                var idxcfg = new DatabaseConfiguration()
                {
                    Directory = locCfg.GetIndexDirPath(cfg),
                };

                using (var db = OpenDB(CBLAssetRepositoryCore.DatabaseName, dbcfg))
                {
                    // With an index name, the statement runs against that view's database, opened
                    // from the index directory; otherwise it runs against the main database.
                    using (var viewDB = String.IsNullOrEmpty(index) ? null : OpenDB(db.GetViewDBName(index), idxcfg))
                    {
                        var database = viewDB ?? db;

                        // Laps are read after Explain, after Execute and after the JSON
                        // conversion, giving the create, execute and tojson figures.
                        LapTimeWatch timeWatch = LapTimeWatch.StartNew();

                        using (IQuery query = database.CreateQuery(statement))
                        {
                            string explainRes = query.Explain();
                            long create = timeWatch.LapMilliseconds();

                            IResultSet rs = query.Execute();
                            long execute = timeWatch.LapMilliseconds();
                            var rows = rs.Select(r => r.ToJSON()).ToArray();
                            long toJson = timeWatch.LapMilliseconds();

                            string rowsStrs = string.Empty;
                            if (rows.Length > 0)
                            {
                                // Rows are already JSON text, so they are joined with commas: rows
                                // {"a":1} and {"b":2} become [{"a":1},{"b":2}], and no rows give
                                // [].
                                rowsStrs = rows.Aggregate((a, x) => a + "," + x);
                            }

                            // The plan text is serialized so its quotes and line breaks are
                            // escaped inside a JSON string; the assembled text is then parsed into
                            // a JsonElement.
                            var json = $"{{" +
                                $"\"result\":[{rowsStrs}]" +
                                $",\"create\":{create}" +
                                $",\"execute\":{execute}" +
                                $",\"tojson\":{toJson}" +
                                $",\"explain\":{JsonSerializer.Serialize(explainRes)}" +
                                $"}}";

                            return json.DeserializeJsonString<JsonElement>();
                        }
                    }
                }
            }, cancellation);
        }

        public Task<JsonElement> GetJson(string docId, CancellationToken cancellation)
        {
            return Task.Run(() =>
            {
                // Null selects the default data2 directory.
                var cfg = new CBLNameConfigWithDataDir(null);

                var dbcfg = new DatabaseConfiguration()
                {
                    Directory = locCfg.GetDbDirPath(cfg),
                };

                using (var db = OpenDB(CBLAssetRepositoryCore.DatabaseName, dbcfg))
                {
                    using (var doc = db.GetDocument(docId))
                    {
                        return doc.ToJSON().DeserializeJsonString<JsonElement>();
                    }
                }
            }, cancellation);
        }

        public Task BlobCompaction(CancellationToken cancellation)
        {
            return Task.Run(() =>
            {
                var cfg = new CBLNameConfigWithDataDir(null);

                var dbcfg = new DatabaseConfiguration()
                {
                    Directory = locCfg.GetDbDirPath(cfg),
                };

                // blob コンパクションのみ
                using (var db = OpenDB(CBLAssetRepositoryCore.DatabaseName, dbcfg))
                {
                    // Only compaction maintenance runs; in Couchbase Lite this also deletes blobs
                    // no longer referenced by any document.
                    db.RawDB.PerformMaintenance(MaintenanceType.Compact);
                }
            }, cancellation);
        }
    }
}
