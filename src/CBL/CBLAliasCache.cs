/*
 * Keeps an in-memory, two-way map between main asset ids and their alias ids, guarded by one
 * recursive reader-writer lock. The read methods copy results out under the read lock, so callers
 * never hold the live sets. Add checks that links stay one level deep and then calls AddLow, which
 * writes both maps; Remove calls RemoveLow, which cleans both maps. Between BatchBegin and Commit
 * or Rollback, successful Add and Remove calls are journaled. Rollback replays that journal
 * backwards through AddLow and RemoveLow, which do not journal, to restore the state from before
 * the batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    public class CBLAliasCache : IAliasCache, IDisposable
    {
        /// <summary>
        /// Set from BatchBegin to Commit or Rollback, so Add and Remove record only the changes
        /// made inside a batch.
        /// </summary>
        private List<Journal> journal;
        /// <summary>
        /// Holds each main id and the set of its aliases. An entry exists only while its set is
        /// non-empty, because RemoveLow drops emptied sets; FindAliasIds and FindRelatedIds
        /// therefore return null for a main with no aliases.
        /// </summary>
        private Dictionary<string, HashSet<string>> mainToAlias = new();
        /// <summary>
        /// Holds the reverse view, alias id to main id; AddLow and RemoveLow keep it in step with
        /// mainToAlias.
        /// </summary>
        private Dictionary<string, string> aliasToMain = new();
        /// <summary>
        /// Recursion support is required: Add, Remove and Rollback already hold the write lock when
        /// they call AddLow or RemoveLow, which enter it again.
        /// </summary>
        private readonly ReaderWriterLockSlim cacheLock = new (LockRecursionPolicy.SupportsRecursion);

        private enum JournalItemType
        {
            Add,
            Remove,
        }

        private class Journal
        {
            public JournalItemType type;
            public string mainId;
            public string aliasId;
        }

        public void Dispose()
        {
            cacheLock?.Dispose();
        }

        public List<string> GetAliasIds()
        {
            cacheLock.EnterReadLock();
            try
            {
                // Copies the keys into a new list, so callers can enumerate it after the lock is
                // released.
                return aliasToMain.Keys.ToList();
            }
            finally
            {
                cacheLock.ExitReadLock();
            }
        }

        public string? FindMainId(string aliasId)
        {
            cacheLock.EnterReadLock();
            try
            {
                return aliasToMain.TryGetValue(aliasId, out var mainId) ? mainId : null;
            }
            finally
            {
                cacheLock.ExitReadLock();
            }
        }

        public List<string>? FindAliasIds(string mainId)
        {
            cacheLock.EnterReadLock();
            try
            {
                // Returns a new list rather than the stored HashSet, so callers cannot change the
                // cache.
                return mainToAlias.TryGetValue(mainId, out var aliasIds) ? aliasIds.ToList() : null;

            }
            finally
            {
                cacheLock.ExitReadLock();
            }
        }

        public List<string>? FindRelatedIds(string id)
        {
            cacheLock.EnterReadLock();
            try
            {
                // When the id is an alias, the result holds every alias of its main, including the
                // id itself, with the main appended last. For example, with A aliased by B and C,
                // FindRelatedIds("B") yields B and C in set order, then A.
                if (aliasToMain.TryGetValue(id, out var mainId))
                {
                    mainToAlias.TryGetValue(mainId, out var aliasIds);
                    var ids = aliasIds!.ToList();
                    ids.Add(mainId);
                    return ids;
                }
                
                    
                // When the id is a main, its aliases come first and the id itself is appended
                // last. An id that is neither a main nor an alias gives null.
                if (mainToAlias.TryGetValue(id, out var aliasIds_))
                {
                    var ids = aliasIds_.ToList();
                    ids.Add(id);
                    return ids;
                }

                return null;
            }
            finally
            {
                cacheLock.ExitReadLock();
            }
        }

        public void Add(string mainId, string aliasId)
        {
            cacheLock.EnterWriteLock();
            try
            {
                // Example: after Add("A","B"), Add("B","C") is rejected here because B is already
                // an alias. This keeps every link a single hop from alias to main.
                if (aliasToMain.ContainsKey(mainId)) // main 資產有 alias -> 不能再添加 alias
                {
                    throw new EHubException(EHubError.CONFLICT, $"Not allowed to alias from {aliasId} to {mainId} because {mainId} has aliased to another asset.");
                }

                // Example: after Add("A","B"), Add("C","A") is rejected here because A already has
                // aliases.
                if (mainToAlias.ContainsKey(aliasId)) // alias 資產有 alias -> 不能再添加 alias
                {
                    throw new EHubException(EHubError.CONFLICT, $"Not allowed to alias from {aliasId} to {mainId} because {aliasId} has aliases from other assets.");
                }

                // Example: after Add("A","B"), Add("D","B") is rejected because B already points
                // to A. This check gives BAD_REQUEST, while the two above give CONFLICT.
                if (aliasToMain.ContainsKey(aliasId)) // alias 資產已經有 alias -> 不知道是誰
                {
                    throw new EHubException(EHubError.BAD_REQUEST, $"Not allowed to alias from {aliasId} to {mainId} because {aliasId} has aliased to another asset.");
                }

                AddLow(mainId, aliasId);
                // The null-conditional journals the change only while a batch is open between
                // BatchBegin and Commit or Rollback.
                journal?.Add(new Journal
                {
                    type = JournalItemType.Add,
                    mainId = mainId,
                    aliasId = aliasId,
                });
            }
            finally
            {
                cacheLock.ExitWriteLock();
            }
        }

        public void Remove(string mainId, string aliasId)
        {
            cacheLock.EnterWriteLock();
            try
            {
                // Only a link that actually existed is journaled, so Rollback will not re-create a
                // link that was never there.
                if (RemoveLow(mainId, aliasId))
                {
                    journal?.Add(new Journal
                    {
                        type = JournalItemType.Remove,
                        mainId = mainId,
                        aliasId = aliasId,
                    });
                }
            }
            finally
            {
                cacheLock.ExitWriteLock();
            }
        }

        public void AddLow(string mainId, string aliasId)
        {
            // Rejects self-aliasing and empty ids. None of Add's conflict checks run here, so
            // direct callers, including Rollback, skip them.
            if (mainId == aliasId || String.IsNullOrEmpty(mainId) || String.IsNullOrEmpty(aliasId))
            {
                throw new EHubException(EHubError.BAD_REQUEST, "Invalid alias id: " + aliasId + ", main id: " + mainId);
            }

            cacheLock.EnterWriteLock();
            try
            {
                // The indexer overwrites any existing entry for aliasId rather than throwing on a
                // duplicate key.
                aliasToMain[aliasId] = mainId;
                if (mainToAlias.TryGetValue(mainId, out var aliases))
                {
                    aliases.Add(aliasId);
                }
                else
                {
                    mainToAlias.Add(mainId, new HashSet<string> { aliasId });
                }
            }
            finally
            {
                cacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns whether the alias pointed to this main; only then is the link removed.
        /// </summary>
        public bool RemoveLow(string mainId, string aliasId)
        {
            cacheLock.EnterWriteLock();
            try
            {
                // Short-circuit order matters: the alias entry is removed only after confirming
                // that it points to this mainId.
                var result = aliasToMain.TryGetValue(aliasId, out var removedMainId) && removedMainId == mainId && aliasToMain.Remove(aliasId);
                // This cleanup of the main's set runs whether or not result is true. The emptied
                // set is then dropped to keep mainToAlias free of empty entries.
                if (mainToAlias.TryGetValue(mainId, out var aliases))
                {
                    aliases.Remove(aliasId);
                    if (aliases.Count == 0)
                    {
                        mainToAlias.Remove(mainId);
                    }
                }
                return result;
            }
            finally
            {
                cacheLock.ExitWriteLock();
            }
        }

        public void BatchBegin()
        {
            // The ??= keeps an already open journal, so a second BatchBegin does not discard
            // changes that are already recorded.
            journal ??= new List<Journal>();
        }

        public void Commit()
        {
            // Dropping the journal keeps every change made in the batch and stops further
            // recording.
            journal = null;
        }

        public void Rollback()
        {
            cacheLock.EnterWriteLock();
            try
            {
                // List.Reverse works in place, so the newest change is undone first. Example: a
                // batch of Add(A,B) then Remove(A,B) is undone by AddLow(A,B) and then
                // RemoveLow(A,B), which leaves no link, as before the batch.
                journal.Reverse();
                foreach (var i in journal)
                {
                    if (i.type == JournalItemType.Add)
                    {
                        RemoveLow(i.mainId, i.aliasId);
                    }
                    else if (i.type == JournalItemType.Remove)
                    {
                        AddLow(i.mainId, i.aliasId);
                    }
                }
                // Clearing the journal ends the batch, so later Add and Remove calls are no longer
                // recorded.
                journal = null;
            }
            finally
            {
                cacheLock.ExitWriteLock();
            }
        }
    }
}
