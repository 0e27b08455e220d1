/*
 * Tracks blob keys that may have lost their last reference and hands them in bulk to a compaction
 * handler on a delayed background task. Callers report blobs as removed, which adds them as
 * candidates, or as in use, which drops them. A run swaps out the candidate set, passes it to the
 * handler, and merges whatever is left back in. A suspend counter pauses the task and cancels a
 * run in progress until the last suspender resumes it. A status file in the database folder
 * records the candidates left at Terminate. When Initialize finds it unset or non-zero, the first
 * run scans every blob key.
 */
using CYLAREX.VALRINEX.Hub.CBL;
using CBLUtility = CYLAREX.VALRINEX.Hub.CBL.Utility;

namespace CYLAREX.VALRINEX.Hub.AssetStore
{
    public class AttachmentCompactionTaskSettings : IAttachmentCompactionTaskSettings
    {
        public bool? DisableAutoCompaction { get; } = false;
        public bool? DisableAllCompaction { get; } = false;
        public int? CompactionDelayTime { get; } = 10000;
        public int? CompactionInitialDelayTime { get; } = 10000;
        public int? CompactionBulkCount { get; } = 30;

        /// <summary>
        /// Initialize falls back to these values for any setting left null.
        /// </summary>
        public static AttachmentCompactionTaskSettings Default { get; } = new AttachmentCompactionTaskSettings();

        public AttachmentCompactionTaskSettings()
        { }
    }

    public static class AttachmentCompactionTaskExtensions
    {
        /// <summary>
        /// Returns a suspender with no delay time; the overload below passes one explicitly.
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

            // nextDelayTime is the wait used by DecrementSuspendCount when no delay is given.
            nextDelayTime = settings.CompactionDelayTime ?? AttachmentCompactionTaskSettings.Default.CompactionDelayTime.Value;
            var firstDelayTime = settings.CompactionInitialDelayTime ?? AttachmentCompactionTaskSettings.Default.CompactionInitialDelayTime.Value;

            var statusFilePath = Path.Combine(databasePath, StatusFileName);
            var status = Utility.LoadJsonFile<StatusFile>(statusFilePath);

            var scanAll = false;

            // A full scan is needed unless all compaction is disabled and no previous count shows
            // nothing left. For example, a status count of 0 skips the scan, while null or 3
            // forces it.
            if ((settings.DisableAllCompaction ?? AttachmentCompactionTaskSettings.Default.DisableAllCompaction.Value) == false)
            {
                if (status.UncompletedCount == null || status.UncompletedCount > 0)
                {
                    scanAll = true;
                }
            }

            // scanAll is captured by the lambda and cleared after the first completed run, so
            // later runs work only on notified candidates. When auto compaction is disabled, the
            // action returns before clearing it.
            task = new DelayedTask(() =>
            {
                if (settings.DisableAutoCompaction ?? AttachmentCompactionTaskSettings.Default.DisableAutoCompaction.Value)
                { return; }

                InvokeCompaction(scanAll);

                scanAll = false;
            });

            // Without a pending scan the task is not started here. It first runs when
            // DecrementSuspendCount resumes it.
            if (scanAll)
            {
                task.Resume(firstDelayTime);
            }

            // Writing null marks the session as open. If the process ends without Terminate, the
            // next Initialize sees null and scans all blobs again.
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
                // Cancelling under taskLockObj cannot overlap InvokeCompaction clearing its token
                // source.
                cancelTokenSource?.Cancel();
            }

            if (task != null)
            {
                task?.Dispose();
                task = null;

                // The count of remaining candidates is saved; a 0 lets the next Initialize skip
                // the full scan.
                var status = new StatusFile() { UncompletedCount = candidates.Count };
                Utility.SaveJsonFile(Path.Combine(databasePath, StatusFileName), status);
            }
        }

        public void ScanAll(CancellationToken cancellation)
        {
            var newCandidates = new HashSet<string>();

            // Cancellation is checked after each key, so a cancelled scan still merges the keys it
            // has found so far.
            foreach (var key in CBLUtility.EnumerateBlobKeys(databasePath))
            {
                newCandidates.Add(key);

                if (cancellation.IsCancellationRequested)
                { break; }
            }

            // The scan result is merged rather than assigned, so candidates notified meanwhile are
            // kept.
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
                        // Publishing the source lets Terminate and IncrementSuspendCount cancel
                        // this run.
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
                                // The set is swapped out, so notifications during the handler call
                                // land in the fresh set instead of the one being compacted.
                                copied = candidates;
                                candidates = new HashSet<string>();
                            }
                        }

                        if (copied != null)
                        {
                            compactHandler(copied, null, cancel);

                            // 無効エントリを再度候補に戻す
                            lock (dataLockObj)
                            {
                                // Whatever is still in copied after the handler returns is merged
                                // back for a later run.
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
            // Only the change from 0 to 1 suspends the task and cancels a running compaction;
            // nested suspends just count.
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
            if (Interlocked.Decrement(ref suspendCount) == 0)
            {
                // Only the change back to 0 resumes the task, after the given delay or
                // nextDelayTime.
                task.Resume(delayTime ?? nextDelayTime);
            }
        }

        public void NotifyUsing(IEnumerable<string>? @using)
        {
            if (@using != null)
            {
                lock (dataLockObj)
                {
                    // Keys still referenced stop being candidates, so they are not passed to the
                    // handler.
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

        public void NotifyRemoved(IEnumerable<string>? removed)
        {
            if (removed != null)
            {
                lock (dataLockObj)
                {
                    // Removed blob keys become candidates for the next run.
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
}
