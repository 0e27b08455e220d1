/*
 * Gives on-demand access to the stored database files outside the running repository. Query runs a
 * raw statement against the main database or one view's index database. It returns the rows
 * together with the create, execute and JSON conversion timings and the query plan. GetJson
 * returns one document as JSON, and BlobCompaction runs compact maintenance. Each call opens its
 * own database on a thread-pool task and disposes it before returning.
 */
using System.Text.Json;
using Couchbase.Lite;
using Microsoft.Extensions.Logging;
using CYLAREX.VALRINEX.Hub.CBL;
using CBLUtility = CYLAREX.VALRINEX.Hub.CBL.Utility;

namespace CYLAREX.VALRINEX.Hub.AssetStore
{
    class CBLNameConfigWithDataDir : CBLNameConfigV3
    {
        public CBLNameConfigWithDataDir(string dirName)
        {
            // A null or empty name selects the default data directory "data2".
            DataDirName = string.IsNullOrEmpty(dirName) ? "data2" : dirName;
        }

        public override string DataDirName { get; }
    }
    
    class CBLDBRepository : IDBRepository
    {
        private ILoggerFactory loggerFactory;
        private ICBLLocationConfig locCfg;

        //------------------------------------------------------------
        private CBLDatabase OpenDB(string name, DatabaseConfiguration config)
        {
            // Couchbase Lite creates a database that does not exist when it opens one. This check
            // raises MissingFile instead, so a wrong path never leaves an empty database behind.
            if(Database.Exists(name, config.Directory) == false)
            { throw new EHubException(EHubError.MissingFile); }

            var db = CBLUtility.OpenDatabase(name, config);
            return new CBLDatabase(loggerFactory.CreateLogger<CBLDatabase>(), db);
        }

        //------------------------------------------------------------
        public CBLDBRepository(ILoggerFactory loggerFactory, ICBLLocationConfig locCfg)
        {
            this.loggerFactory = loggerFactory;
            this.locCfg = locCfg;
        }

        public Task<JsonElement> Query(string name, string index, string statement, CancellationToken cancellation)
        {
            return Task.Run(() =>
            {
                var nameCfg = new CBLNameConfigWithDataDir(name);

                var dbCfg = new DatabaseConfiguration()
                {
                    Directory = locCfg.GetDbDirPath(nameCfg)
                };

                var indexCfg = new DatabaseConfiguration()
                {
                    Directory = locCfg.GetIndexDirPath(nameCfg)
                };

                using (var docDB = OpenDB(CBLAssetRepositoryCore.DatabaseName, dbCfg))
                using (var viewDB = !string.IsNullOrEmpty(index) ? OpenDB(docDB.GetViewDBName(index), indexCfg) : null)
                {
                    var myDB = viewDB ?? docDB;
                    var stopwatch = LapTimeWatch.StartNew();

                    using (var query = myDB.CreateQuery(statement))
                    {
                        var planInfo = query.Explain();
                        // Each lap reading is reported in the result JSON, as create, execute and
                        // tojson in that order.
                        var queryCreateMS = stopwatch.LapMilliseconds();

                        var result = query.Execute();
                        var queryExecuteMS = stopwatch.LapMilliseconds();

                        var rows = result.Select(r => r.ToJSON()).ToArray();

                        var rowsMS = stopwatch.LapMilliseconds();

                        var rowsStr = string.Empty;
                        if (rows.Length > 0)
                        {
                            // Each row is already JSON text, so joining with commas builds the
                            // array. For example, {"a":1} and {"a":2} become
                            // "result":[{"a":1},{"a":2}].
                            rowsStr = rows.Aggregate((a, x) => a + "," + x);
                        }

                        var contentStr = "{\"result\":[" + rowsStr + "]" +
                            ",\"create\":" + queryCreateMS +
                            ",\"execute\":" + queryExecuteMS +
                            ",\"tojson\":" + rowsMS +
                            ",\"explain\":" + JsonSerializer.Serialize(planInfo) +
                            "}";

                        return contentStr.DeserializeJsonString<JsonElement>();
                    }
                }
            }, cancellation);
        }

        public Task<JsonElement> GetJson(string docId, CancellationToken cancellation)
        {
            return Task.Run(() =>
            {
                // Passing null makes the document lookup use the default data directory.
                var nameCfg = new CBLNameConfigWithDataDir(null);

                var dbCfg = new DatabaseConfiguration()
                {
                    Directory = locCfg.GetDbDirPath(nameCfg)
                };

                using (var docDB = OpenDB(CBLAssetRepositoryCore.DatabaseName, dbCfg))
                {
                    using (var doc = docDB.GetDocument(docId))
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
                var nameCfg = new CBLNameConfigWithDataDir(null);

                var dbCfg = new DatabaseConfiguration()
                {
                    Directory = locCfg.GetDbDirPath(nameCfg)
                };

                using (var docDB = OpenDB(CBLAssetRepositoryCore.DatabaseName, dbCfg))
                {
                    // Couchbase Lite's Compact maintenance also removes blobs that no document
                    // references.
                    docDB.RawDB.PerformMaintenance(MaintenanceType.Compact);
                }
            }, cancellation);
        }
    }
}
