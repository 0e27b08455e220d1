/*
 * Collects attachment blob keys that may no longer be referenced and passes them in bulk to a
 * compaction handler, run from a DelayedTask. Callers add keys with NotifyRemoved and take them
 * back out with NotifyUsing; both edit one candidate set under a data lock. Readers pause the work
 * with the counted Suspender: the first live instance suspends the task and cancels a running
 * pass, and the last one released resumes the task after a delay. A small JSON status file in the
 * database directory records how many candidates were left at shutdown, so the next Initialize can
 * decide whether to rescan every blob first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using EH.CBL.Models;
using EH.Common;
using EH.Models;
using Couchbase.Lite;
using CYLAREX.VALRINEX.Hub.Models;
using Microsoft.Extensions.Logging;
namespace CYLAREX.VALRINEX.Hub.CBL
{
    /// <summary>
    /// Each value may be null, in which case AttachmentCompactionTaskSettings.Default supplies it.
    /// </summary>
    public interface IAttachmentCompactionTaskSettings
    {
        bool? DisableAutoCompaction { get; }
        bool? DisableAllCompaction { get; }
        int? CompactionDelayTime { get; }
        int? CompactionInitialDelayTime { get; }
        int? CompactionBulkCount { get; }
    }

    public class AttachmentCompactionTaskSettings : IAttachmentCompactionTaskSettings
    {
        public static AttachmentCompactionTaskSettings Default { get; } = new();
        public bool? DisableAutoCompaction { get; } = false;
        public bool? DisableAllCompaction { get; } = false;
        public int? CompactionDelayTime { get; } = 10000; // milliseconds
        public int? CompactionInitialDelayTime { get; } = 10000; // milliseconds
        public int? CompactionBulkCount { get; } = 30;  // number of items
    }

    // 添付ファイル コンパクション用定義
    public delegate void AttachmentCompactionHandler(HashSet<string> candidates, Action onProgress, CancellationToken cancellation);

    public interface IAttachmentCompactionTask: IDisposable
    {
        void Initialize(AttachmentCompactionHandler handler, string databasePath, IAttachmentCompactionTaskSettings settings);

        void Terminate();

        void ScanAll(CancellationToken cancellation);
        void InvokeCompaction(bool scanAll);

        /// <summary>
        /// Construction increments the parent's suspend count and Dispose decrements it, passing
        /// delayTime on so the release that brings the count to zero sets the wait before the task
        /// resumes. Because this is a struct, every copy that is disposed decrements again, so each
        /// construction must be disposed exactly once.
        /// </summary>
        public struct Suspender : IDisposable
        {
            IAttachmentCompactionTask parent;
            int? delayTime;
            public Suspender(IAttachmentCompactionTask parent, int? delayTime)
            {
                this.parent = parent;
                this.delayTime = delayTime;
                parent.IncrementSuspendCount();
            }
            public void Dispose()
            {
                parent.DecrementSuspendCount(delayTime);
            }
        }

        void IncrementSuspendCount();
        void DecrementSuspendCount(int? delayTime = null);
        void NotifyUsing(IEnumerable<string> @using);
        void NotifyUsing(string @using);
        void NotifyRemoved(IEnumerable<string> removed);
        void NotifyRemoved(string removed);
        int CandidateCount { get; }
    }

    public static class AttachmentCompactionTaskExtensions
    {
        /// <summary>
        /// Without a delay the task resumes after the configured CompactionDelayTime; the other
        /// overload overrides it, so 0 resumes at once.
        /// </summary>
        public static IAttachmentCompactionTask.Suspender ScopedSuspend(this IAttachmentCompactionTask task)
        {
            return new IAttachmentCompactionTask.Suspender(task, null);
        }
        public static IAttachmentCompactionTask.Suspender ScopedSuspend(this IAttachmentCompactionTask task, int delayTime)
        {
            return new IAttachmentCompactionTask.Suspender(task, delayTime);
        }
    }

    public class CBLAssetRepositoryAttachmentCompactionTask: IAttachmentCompactionTask
    {
        string databasePath;
        DelayedTask task;
        /// <summary>
        /// Wait used when the last suspender is released without its own delay; set once in
        /// Initialize.
        /// </summary>
        int nextDelayTime;
        /// <summary>
        /// Number of live suspenders, changed only through Interlocked so any thread may take or
        /// release one.
        /// </summary>
        int suspendCount;

        /// <summary>
        /// Guards cancelTokenSource, which is non-null only while InvokeCompaction runs, so
        /// Terminate and the first suspender can cancel that pass.
        /// </summary>
        object taskLockObj = new();
        CancellationTokenSource cancelTokenSource;

        object dataLockObj = new();
        /// <summary>
        /// InvokeCompaction swaps a fresh set into this field, so always reach the set through the
        /// field and under dataLockObj.
        /// </summary>
        HashSet<string> candidates = new();

        /// <summary>
        /// Shape of the status file; UncompletedCount is written by Terminate and set back to null
        /// once Initialize has read it.
        /// </summary>
        class StatusFile
        {
            public int? UncompletedCount { get; set; }
        }

        static string StatusFileName => "attachment-compaction.json";

        AttachmentCompactionHandler compactHandler;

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
            compactHandler = handler;
            this.databasePath = databasePath;
            this.nextDelayTime = settings.CompactionDelayTime ?? AttachmentCompactionTaskSettings.Default.CompactionDelayTime.Value;
            var initialDelayTime = settings.CompactionInitialDelayTime ?? AttachmentCompactionTaskSettings.Default.CompactionInitialDelayTime.Value;

            // A stored count of 0 means the last shutdown left no candidates, so no scan is
            // needed. A count of 5 means work was left over, and null also triggers a full scan.
            var statusFile = Hub.Utility.LoadJsonFile<StatusFile>(Path.Combine(databasePath, StatusFileName));

            bool scanAll = false;

            // スキャン完了後リセットされる
            // クリアされる前に前回スキャンを完了したかファイル確認
            if (!(settings.DisableAllCompaction ?? AttachmentCompactionTaskSettings.Default.DisableAllCompaction.Value)
                && (statusFile.UncompletedCount == null || statusFile.UncompletedCount > 0))
            {
                scanAll = true; // 起動時初回はスキャンから起動
            }

            // タスク用意
            task = new DelayedTask(() =>
            {
                // The closure captures the local scanAll and clears it after the first run, so
                // only the first pass after start-up scans every blob. With DisableAutoCompaction
                // set, the run returns before either step and the flag stays set.
                if (settings.DisableAutoCompaction ?? AttachmentCompactionTaskSettings.Default.DisableAutoCompaction.Value) // 自動GCを止めているとき
                {
                    return;
                }

                InvokeCompaction(scanAll);
                scanAll = false;
            });

            // Resume is called here only when a scan is due; otherwise the first Resume comes from
            // DecrementSuspendCount.
            if (scanAll)
            {
                task.Resume(initialDelayTime);
            }

            // 初回実行完了後は情報削除
            statusFile.UncompletedCount = null;
            // Writing null straight away means that a process stopping without Terminate leaves
            // null behind, which the next start treats as unfinished.
            Hub.Utility.SaveJsonFile(Path.Combine(databasePath, StatusFileName), statusFile);
        }

        public void Terminate()
        {
            // 未完了情報保存
            lock (taskLockObj)
            {
                // Cancelled under the lock, so InvokeCompaction cannot publish or clear its source
                // between the null check and Cancel.
                cancelTokenSource?.Cancel();
            }

            // The null check turns a second call, such as Dispose after Terminate, into a no-op,
            // so the count is saved once per Initialize.
            if(task != null)
            {
                task?.Dispose();
                task = null;

                // Saving the remaining count, for example 12, makes the next Initialize rescan;
                // saving 0 lets it skip the scan.
                var statusFile = new StatusFile
                {
                    UncompletedCount = candidates.Count,
                };

                Hub.Utility.SaveJsonFile(Path.Combine(databasePath, StatusFileName), statusFile);
            }
        }

        // 全アセットスキャンするバックグラウンドタスク
        public void ScanAll(CancellationToken cancellation)
        {
            HashSet<string> keys = new();
            // Keys found before cancellation are still merged below, so a cancelled scan leaves a
            // partial set rather than nothing.
            foreach (var key in Utility.EnumerateBlobKeys(databasePath))
            {
                keys.Add(key);

                if (cancellation.IsCancellationRequested)
                {
                    break;
                }
            }

            // 候補に積んでからバルク取りかかる
            lock (dataLockObj)
            {
                // Merged in one step under the lock, so notifications are blocked only for the
                // merge and not for the whole enumeration.
                candidates.UnionWith(keys);
            }
        }

        // 次回呼び出し検討
        public void InvokeCompaction(bool scanAll)
        {
            // Each pass gets a new source. It is published so that Terminate or the first
            // suspender can cancel it, and cleared in finally before the using block disposes it.
            using (var cancelTokenSource = new CancellationTokenSource())
            {
                try
                {
                    lock (taskLockObj) // キャンセル可能にする
                    {
                        this.cancelTokenSource = cancelTokenSource;
                    }

                    var cancellation = cancelTokenSource.Token;

                    if (scanAll)
                    {
                        ScanAll(cancellation);
                    }

                    if (cancellation.IsCancellationRequested == false)
                    {
                        HashSet<string> bulk = null;
                        lock (dataLockObj)
                        {
                            if (candidates.Count > 0)
                            {
                                // The whole set goes to the handler and a fresh one takes its
                                // place, so NotifyUsing and NotifyRemoved calls during compaction
                                // edit the new set, not the one being processed.
                                bulk = candidates;
                                candidates = new();
                            }
                        }

                        if (bulk != null)
                        {
                            // The handler gets the token that Terminate and suspenders cancel; no
                            // progress callback is passed.
                            compactHandler(bulk, null, cancellation);

                            lock (dataLockObj)
                            {
                                candidates.UnionWith(bulk); // 候補を失わないよう登録し直す
                            }
                        }
                    }
                }
                finally
                {
                    lock (taskLockObj) // キャンセル処理不可とする
                    {
                        this.cancelTokenSource = null;
                    }
                }
            }
        }

        public void IncrementSuspendCount()
        {
            // Only the move from 0 to 1 pauses the task and cancels a running pass. For example,
            // two overlapping reads raise the count to 1 and then 2, and the second changes
            // nothing else.
            if (Interlocked.Increment(ref suspendCount) == 1)
            {
                task.Suspend();
                lock (taskLockObj) // キャンセル可能にする
                {
                    cancelTokenSource?.Cancel();
                }
            }
        }
        public void DecrementSuspendCount(int? delayTime = null)
        {
            // Only the return to 0 resumes the task. With the two reads above, the first release
            // leaves 1 and does nothing; the second reaches 0 and resumes after delayTime, or
            // after CompactionDelayTime (10000 ms by default) when delayTime is null.
            if (Interlocked.Decrement(ref suspendCount) == 0)
            {
                task.Resume(delayTime ?? nextDelayTime);
            }
        }

        /// <summary>
        /// Keys still referenced are dropped from the candidates; null input is ignored.
        /// </summary>
        public void NotifyUsing(IEnumerable<string> @using)
        {
            if (@using != null)
            {
                lock (dataLockObj)
                {
                    candidates.ExceptWith(@using);
                }
            }
        }
        public void NotifyUsing(string @using)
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
        /// Keys whose references went away become candidates; the set ignores duplicates.
        /// </summary>
        public void NotifyRemoved(IEnumerable<string> removed)
        {
            if (removed != null)
            {
                lock (dataLockObj)
                {
                    candidates.UnionWith(removed);
                }
            }
        }
        public void NotifyRemoved(string removed)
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
}
