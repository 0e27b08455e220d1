using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Text.Json;
using Couchbase.Lite;
using Couchbase.Lite.Query;
using Microsoft.Extensions.Logging;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Models.Search;
using CYLAREX.VALRINEX.Hub.CBL;
using CYLAREX.VALRINEX.Hub.CBL.N1ql;
using CYLAREX.VALRINEX.Hub.N1ql;
using CBLUtility = CYLAREX.VALRINEX.Hub.CBL.Utility;

namespace CYLAREX.VALRINEX.Hub.AssetStore
{
    public partial class CBLAssetRepositoryCore : IDisposable
    {
        private enum ViewDocType
        {
            Asset = 0,
            Tag = 1,
            Relation = 2,
            Clip = 3,
            Assoc = 4,
            Marker = 5,
            Attach = 6
        }

        //--------------------------------------------------------------------
        // search
        //--------------------------------------------------------------------
        public async Task<AssetSearchResult> SearchAssets(ParameterSet searchParams)
        {
            // Compaction stays suspended until this scope is disposed, so attachments are not
            // removed while a search is reading them.
            using (var pauseCompaction = compaction.ScopedSuspend())
            {
                Task<List<Asset>> task = null;
                // The asset fetch starts inside the callback, as soon as the page's row IDs are
                // known, so it can run alongside the rest of the search.
                var (ids, total) = _Search<Asset>(searchParams, (rowIDs) =>
                {
                    task = Task.Run(() =>
                    {
                        var q = assetDB.GetAssetsByID(rowIDs);
                        return q.ToList();
                    });
                }, true);

                var result = new AssetSearchResult
                {
                    assets = await task,
                    startAt = searchParams.startAt,
                    total = total
                };

                return result;

            }
        }
        
        public async Task<ClipSearchResult> SearchClips(ParameterSet searchParams, bool? mergeWithParent = null)
        {
            using (var pauseCompaction = compaction.ScopedSuspend())
            {
                var viewDB = assetDB.GetView("metadata");

                var provider = new ClipSearchInfoProvider(this, viewDB);
                var alias = provider.Alias;

                var hasFullTextSearch = searchParams.query.FlattenCondition().Exists((x) => (x is ContainsCondition));

                var filter = searchParams.query.ToExpression(provider);

                var orderBy = searchParams.orderBy;
                // With no requested order, the default sorts by document ID and then by clip
                // index, so pages come back in the same order every time.
                if (orderBy == null)
                {
                    orderBy = new List<OrderBy>();
                    orderBy.Add(new OrderBy() { key = CBLMapView.DocIdName, direction = Direction.ASC });
                    orderBy.Add(new OrderBy() { key = "clip:index", direction = Direction.ASC });
                }

                var orderings = orderBy.ToOrdering(provider);
                // The joins are read once the filter and orderings have added theirs.
                var joins = provider.Joins;
                
                // The document type test is added in front of the filter, so only clip rows from
                // the metadata view can match.
                filter = provider.GetDocTypeExpr().ConcatAnd(filter);

                var results = new IN1qlSelectResultAs[]
                {
                    CBLMapView.DocIdName.ToN1qlSelectResult(alias),
                    N1qlSelectResult.Expression(N1qlMeta.ID.From(alias)),
                    SearchDataSchemaKey.ClipSourceId.ToN1qlSelectResult(alias),
                    "clip:index".ToN1qlSelectResult(alias)
                };

                // The tuple positions follow the order of the results array above; reordering one
                // means reordering the other.
                var rows = viewDB.DB.DoQuery(alias, results, joins, filter, orderings, searchParams.startAt, searchParams.maxResults)
                    .Select((x) => (
                        x[0] as string, // CBLMapView.DocIdName
                        x[1] as string, // N1qlMeta.ID
                        x[2] as string, // SearchDataSchemaKey.ClipSourceId
                        x[3] as object // "clip:index"
                        ))
                    .ToArray()
                    ;

                var task = Task.Run(() =>
                {
                    // The merge flag comes from the argument; FromRows decides when it is null.
                    return Clip.FromRows(viewDB.DB, rows, mergeWithParent);
                });

                int? total = null;
				// A short page means there are no more rows, so the total is known without a count
				// query. For example, startAt 40 with 7 rows gives 47.
				if (rows.Length < searchParams.maxResults)
				{
                    total = searchParams.startAt + rows.Length;
				}
                else if (hasFullTextSearch)
				{
                    // Full-text conditions need the FTS-aware count; the plain row count is used
                    // only when the filter has no ContainsCondition.
                    total = viewDB.DB.DoCountFTSRows(alias, null, joins, filter);
				}
                else
				{
                    total = viewDB.DB.DoCountRows(alias, joins, filter);
				}

                var searchResult = new ClipSearchResult
                {
                    clips = await task,
                    startAt = searchParams.startAt,
                    total = total
                };

                return searchResult;
            }
        }

    }

    /// <summary>
    /// These are the fallbacks for any null setting; the delays are passed to DelayedTask.Resume.
    /// </summary>
    public class AttachmentCompactionTaskSettings : IAttachmentCompactionTaskSettings
    {
        public bool? DisableAutoCompaction { get; } = false;
        public bool? DisableAllCompaction { get; } = false;
        public int? CompactionDelayTime { get; } = 10000;
        public int? CompactionInitialDelayTime { get; } = 10000;
        public int? CompactionBulkCount { get; } = 30;

        public static AttachmentCompactionTaskSettings Default { get; } = new AttachmentCompactionTaskSettings();

        public AttachmentCompactionTaskSettings()
        { }
    }

    public static class AttachmentCompactionTaskExtensions
    {
        public static IAttachmentCompactionTask.Suspender ScopedSuspend(this IAttachmentCompactionTask task)
        {
            return new IAttachmentCompactionTask.Suspender(task, null);
        }

        public static IAttachmentCompactionTask.Suspender ScopedSuspend(this IAttachmentCompactionTask task, int delayTime)
        {
            return new IAttachmentCompactionTask.Suspender(task, delayTime);
        }
    }
    
    public class CBLAssetRepositoryAttachmentCompactionTask : IAttachmentCompactionTask
    {
        private object taskLockObj = new object();
        private HashSet<string> candidates = new HashSet<string>();
        private object dataLockObj = new object();

        private DelayedTask task;
        private int nextDelayTime = 0;
        private int suspendCount = 0;
        private CancellationTokenSource cancelTokenSource;

        private string databasePath;
        private AttachmentCompactionHandler compactHandler;

        public CBLAssetRepositoryAttachmentCompactionTask()
        {
        }

        public void Dispose()
        {
            Terminate();
        }

        public int CandidateCount => candidates.Count;

        public void Initialize(AttachmentCompactionHandler handler, string databasePath, IAttachmentCompactionTaskSettings settings)
        {
            this.compactHandler = handler;
            this.databasePath = databasePath;

            // Each null setting falls back to the value in Default.
            nextDelayTime = settings.CompactionDelayTime ?? AttachmentCompactionTaskSettings.Default.CompactionDelayTime.Value;
            var firstDelayTime = settings.CompactionInitialDelayTime ?? AttachmentCompactionTaskSettings.Default.CompactionInitialDelayTime.Value;

            var statusFilePath = Path.Combine(databasePath, StatusFileName);
            var status = Utility.LoadJsonFile<StatusFile>(statusFilePath);

            var scanAll = false;

            if ((settings.DisableAllCompaction ?? AttachmentCompactionTaskSettings.Default.DisableAllCompaction.Value) == false)
            {
                // A null count means the status file was not written by Terminate after the last
                // Initialize, so every blob key is rescanned. A positive count means candidates
                // were left over.
                if (status.UncompletedCount == null || status.UncompletedCount > 0)
                {
                    scanAll = true;
                }
            }

            task = new DelayedTask(() =>
            {
                if (settings.DisableAutoCompaction ?? AttachmentCompactionTaskSettings.Default.DisableAutoCompaction.Value)
                { return; }

                InvokeCompaction(scanAll);

                // Only the first run scans all blob keys; later runs use only the candidates
                // gathered through notifications.
                scanAll = false;
            });

            if (scanAll)
            {
                task.Resume(firstDelayTime);
            }

            // Null marks the store as running. Only Terminate writes a count, so an unclean
            // shutdown causes a full scan on the next start.
            status.UncompletedCount = null;
            Utility.SaveJsonFile(statusFilePath, status);
        }

        private class StatusFile
        {
            public int? UncompletedCount { get; set; } = null;
        }

        private static string StatusFileName { get; } = "attachment-compaction.json";

        public void Terminate()
        {
            lock (taskLockObj)
            {
                // This stops an in-progress compaction before the task is disposed.
                cancelTokenSource?.Cancel();
            }

            if (task != null)
            {
                task?.Dispose();
                task = null;

                // Leftover candidates are saved as a count; zero lets the next Initialize skip the
                // full scan.
                var status = new StatusFile() { UncompletedCount = candidates.Count };
                Utility.SaveJsonFile(Path.Combine(databasePath, StatusFileName), status);
            }
        }

        /// <summary>
        /// Keys are gathered outside the lock and merged at the end. On cancellation the partial
        /// set is still merged, which only adds candidates.
        /// </summary>
        public void ScanAll(CancellationToken cancellation)
        {
            var newCandidates = new HashSet<string>();

            foreach (var key in CBLUtility.EnumerateBlobKeys(databasePath))
            {
                newCandidates.Add(key);

                if (cancellation.IsCancellationRequested)
                { break; }
            }

            lock (dataLockObj)
            {
                candidates.UnionWith(newCandidates);
            }
        }

        public void InvokeCompaction(bool scanAll)
        {
            using (var tokenSource = new CancellationTokenSource())
            {
                try
                {
                    lock (taskLockObj)
                    {
                        cancelTokenSource = tokenSource;
                    }

                    var cancel = tokenSource.Token;

                    if (scanAll)
                    {
                        ScanAll(cancel);
                    }

                    if (cancel.IsCancellationRequested == false)
                    {
                        HashSet<string>? copied = null;
                        lock (dataLockObj)
                        {
                            if (candidates.Count > 0)
                            {
                                // The set is swapped rather than copied, so notifications that
                                // arrive during the handler go to the fresh set and do not change
                                // the set being processed.
                                copied = candidates;
                                candidates = new HashSet<string>();
                            }
                        }

                        if (copied != null)
                        {
                            // The handler receives the swapped-out set together with the
                            // cancellation token that suspend and Terminate cancel.
                            compactHandler(copied, null, cancel);

                            // 無効エントリを再度候補に戻す
                            lock (dataLockObj)
                            {
                                candidates.UnionWith(copied);
                            }
                        }
                    }
                }
                finally
                {
                    lock (taskLockObj)
                    {
                        // This is cleared before the source is disposed, so no cancel call
                        // touches a disposed source.
                        cancelTokenSource = null;
                    }
                }
            }
        }

        public void IncrementSuspendCount()
        {
            // Only the first of any nested suspenders pauses the task and cancels the running
            // pass.
            if (Interlocked.Increment(ref suspendCount) == 1)
            {
                task.Suspend();

                lock (taskLockObj)
                {
                    cancelTokenSource?.Cancel();
                }
            }
        }

        public void DecrementSuspendCount(int? delayTime = null)
        {
            // Only the last suspender resumes. The optional delay overrides the configured delay
            // for that resume only.
            if (Interlocked.Decrement(ref suspendCount) == 0)
            {
                task.Resume(delayTime ?? nextDelayTime);
            }
        }

        /// <summary>
        /// Keys still in use stop being compaction candidates.
        /// </summary>
        public void NotifyUsing(IEnumerable<string>? @using)
        {
            if (@using != null)
            {
                lock (dataLockObj)
                {
                    candidates.ExceptWith(@using);
                }
            }
        }

        public void NotifyUsing(string? @using)
        {
            if (@using != null)
            {
                lock (dataLockObj)
                {
                    candidates.Remove(@using);
                }
            }
        }

        /// <summary>
        /// Removed keys become candidates; they are checked only when the next compaction runs.
        /// </summary>
        public void NotifyRemoved(IEnumerable<string>? removed)
        {
            if (removed != null)
            {
                lock (dataLockObj)
                {
                    candidates.UnionWith(removed);
                }
            }
        }

        public void NotifyRemoved(string? removed)
        {
            if (removed != null)
            {
                lock (dataLockObj)
                {
                    candidates.Add(removed);
                }
            }
        }

    }

    /// <summary>
    /// The numbers are fixed per content type and grouped by tens for each media kind; renumbering
    /// changes what an existing number means.
    /// </summary>
    public class AttachmentContentTypeMap
    {
        private Dictionary<string, int> strToIdx = new Dictionary<string, int>();
        private Dictionary<int, string> idxToStr = new Dictionary<int, string>();

        public AttachmentContentTypeMap()
        {
            var elems = new (int, string)[]
            {
                // image
                (1, "image/jpeg"),
                (2, "image/png"),
                (3, "image/bmp"),
                (4, "image/webp"),

                // video
                (11, "video/mpeg"),
                (12, "video/webm"),
                
                // audio
                (21, "audio/wav"),
                (22, "audio/webm"),

                // others'
                (31, "application/octet-stream"),
                (32, "application/json"),
                (33, "application/xml"),
                (34, "application/zip"),
                (35, "application/gzip"),
                (41, "text/plain"),
            };

            foreach (var elem in elems)
            {
                var index = elem.Item1;
                var value = elem.Item2;

                strToIdx[value] = index;
                idxToStr[index] = value;
            }
        }

        /// <summary>
        /// Null and unknown types both give -1. Matching is exact and case-sensitive, because the
        /// Dictionary uses the default comparer.
        /// </summary>
        public int GetIndex(string? contentType)
        {
            if (contentType == null)
            { return -1; }

            if (strToIdx.TryGetValue(contentType, out var ret) == false)
            { return -1; }

            return ret;
        }

        /// <summary>
        /// An unmapped index, including -1, gives null.
        /// </summary>
        public string? GetContentType(int index)
        {
            if (idxToStr.TryGetValue(index, out var content) == false)
            { return null; }
            
            return content;
        }
    }

    class CBLNameConfigXX : CBLNameConfigV3
    {
        public CBLNameConfigXX(string dirName)
        {
            // A null or empty name falls back to "data2".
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
            // This throws instead of opening, so a diagnostic call never creates an empty
            // database.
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
                var nameCfg = new CBLNameConfigXX(name);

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
                    // Each LapMilliseconds call returns the time since the previous lap, so the
                    // three figures are separate phase times, not running totals.
                    var stopwatch = LapTimeWatch.StartNew();

                    using (var query = myDB.CreateQuery(statement))
                    {
                        var planInfo = query.Explain();
                        var queryCreateMS = stopwatch.LapMilliseconds();

                        var result = query.Execute();
                        var queryExecuteMS = stopwatch.LapMilliseconds();

                        var rows = result.Select(r => r.ToJSON()).ToArray();

                        var rowsMS = stopwatch.LapMilliseconds();

                        var rowsStr = string.Empty;
                        // Aggregate throws on an empty sequence, so zero rows leave the list
                        // empty.
                        if (rows.Length > 0)
                        {
                            rowsStr = rows.Aggregate((a, x) => a + "," + x);
                        }

                        // The rows are already JSON text, so they are joined as they are; the
                        // result is parsed back to check the whole string and to return it as a
                        // JsonElement.
                        var contentStr = "{\"result\":[" + rowsStr + "]" +
                            ",\"create\":" + queryCreateMS +
                            ",\"execute\":" + queryExecuteMS +
                            ",\"tojson\":" + rowsMS +
                            ",\"explain\":" + JsonSerializer.Serialize(planInfo) +
                            "}";

                        var content = contentStr.DeserializeJsonString<JsonElement>();
                        return content;
                    }
                }
            }, cancellation);
        }

        public Task<JsonElement> GetJson(string docId, CancellationToken cancellation)
        {
            return Task.Run(() =>
            {
                var nameCfg = new CBLNameConfigXX(null);

                var dbCfg = new DatabaseConfiguration()
                {
                    Directory = locCfg.GetDbDirPath(nameCfg)
                };

                using (var docDB = OpenDB(CBLAssetRepositoryCore.DatabaseName, dbCfg))
                {
                    using (var doc = docDB.GetDocument(docId))
                    {
                        var content = doc.ToJSON().DeserializeJsonString<JsonElement>();
                        return content;
                    }
                }
            }, cancellation);
        }

        public Task BlobCompaction(CancellationToken cancellation)
        {
            return Task.Run(() =>
            {
                var nameCfg = new CBLNameConfigXX(null);

                var dbCfg = new DatabaseConfiguration()
                {
                    Directory = locCfg.GetDbDirPath(nameCfg)
                };

                using (var docDB = OpenDB(CBLAssetRepositoryCore.DatabaseName, dbCfg))
                {
                    // This runs the library's compact maintenance on the document database
                    // directly, separate from the background compaction task.
                    docDB.RawDB.PerformMaintenance(MaintenanceType.Compact);
                }
            }, cancellation);
        }
    }
}
