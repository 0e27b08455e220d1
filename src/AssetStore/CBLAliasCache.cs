/*
 * Keeps a two-way, in-memory map between main ids and their alias ids, guarded by one recursive
 * reader-writer lock. Reads copy their results into new lists under the read lock. Add validates
 * that aliases stay one level deep, then writes both maps through AddLow. Between BatchBegin and
 * Commit or Rollback, each successful Add and Remove is journaled, so Rollback can replay the
 * inverse through AddLow and RemoveLow, which do not journal.
 */
using CYLAREX.VALRINEX.Hub;

namespace CYLAREX.VALRINEX.Hub.AssetStore {
  public class CBLAliasCache : IAliasCache, IDisposable {
    private enum JournalItemType {
      Add,
      Remove,
    }

    private class Journal {
      public JournalItemType type;
      public string mainId;
      public string aliasId;
    };

    /// <summary>
    /// Null outside a batch, so the journal?.Add calls in Add and Remove record nothing then.
    /// </summary>
    private List<Journal>? journal;

    /// <summary>
    /// Maps a main id to its aliases; an entry is removed once its set empties, so ContainsKey here
    /// means the id currently has aliases.
    /// </summary>
    private Dictionary<string, HashSet<string>> mainToAlias = new();
    private Dictionary<string, string> aliasToMain = new();
    /// <summary>
    /// Recursion support is required because Add and Remove hold the write lock while calling
    /// AddLow and RemoveLow, which take it again.
    /// </summary>
    private ReaderWriterLockSlim cacheLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

    public CBLAliasCache() {

    }

    public void Dispose() {
      cacheLock?.Dispose();
    }

    public List<string> GetAliasIds() {
      cacheLock.EnterReadLock();
      try {
        return aliasToMain.Keys.ToList();
      } finally {
        cacheLock.ExitReadLock();
      }
    }

    public string? FindMainId(string aliasId) {
      cacheLock.EnterReadLock();
      try {
        if (aliasToMain.TryGetValue(aliasId, out var mainId)) {
          return mainId;
        } else {
          return null;
        }
      } finally {
        cacheLock.ExitReadLock();
      }
    }

    public List<string>? FindAliasIds(string mainId) {
      cacheLock.EnterReadLock();
      try {
        if (mainToAlias.TryGetValue(mainId, out var aliasIdSet)) {
          return aliasIdSet.ToList();
        } else {
          return null;
        }
      } finally {
        cacheLock.ExitReadLock();
      }
    }

    /// <summary>
    /// Returns the whole group an id belongs to, with the main id last: with main M and aliases A
    /// and B, both "A" and "M" yield A and B in set order followed by M. Returns null for an id
    /// with no alias relation.
    /// </summary>
    public List<string>? FindRelatedIds(string id) {
      cacheLock.EnterReadLock();
      try {
        if (aliasToMain.TryGetValue(id, out var mainId)) {
          // The null-forgiving use below relies on every alias's main id having a set in
          // mainToAlias.
          _ = mainToAlias.TryGetValue(mainId, out var aliasIdSet);
          var r = aliasIdSet!.ToList();
          r.Add(mainId);
          return r;
        } else if (mainToAlias.TryGetValue(id, out var aliasIdSet2)) {
          var r = aliasIdSet2!.ToList();
          r.Add(id);
          return r;
        }
        return null;
      } finally {
        cacheLock.ExitReadLock();
      }
    }

    public void Add(string mainId, string aliasId) {
      cacheLock.EnterWriteLock();
      try {
        // These three checks keep aliases one level deep: a main id cannot itself be an alias, an
        // alias cannot already have aliases, and an alias can belong to only one main id.
        if (aliasToMain.ContainsKey(mainId)) {
          throw new EHubException(EHubError.AlreadyExisted, $"Not allowed to alias from {aliasId} to {mainId} because {mainId} has aliased to another asset.");
        }

        if (mainToAlias.ContainsKey(aliasId)) {
          throw new EHubException(EHubError.AlreadyExisted, $"Not allowed to alias from {aliasId} to {mainId} because {aliasId} has aliases from other assets.");
        }

        if (aliasToMain.ContainsKey(aliasId)) {
          throw new EHubException(EHubError.AlreadyExisted, $"Not allowed to alias from {aliasId} to {mainId} because {aliasId} has aliased to another asset.");
        }

        AddLow(mainId, aliasId);
        journal?.Add(new Journal() {
          type = JournalItemType.Add,
          mainId = mainId,
          aliasId = aliasId,
        });

      } finally {
        cacheLock.ExitWriteLock();
      }
    }

    public void Remove(string mainId, string aliasId) {
      cacheLock.EnterWriteLock();
      try {
        var r = RemoveLow(mainId, aliasId);
        if (r) {
          journal?.Add(new Journal() {
            type = JournalItemType.Remove,
            mainId = mainId,
            aliasId = aliasId,
          });

        }
      } finally {
        cacheLock.ExitWriteLock();

      }
    }

    public void AddLow(string mainId, string aliasId) {
      // Self-aliasing and null or empty ids are refused here, which is the only check on the
      // Rollback path.
      if (mainId == aliasId || string.IsNullOrEmpty(mainId) || string.IsNullOrEmpty(aliasId)) {
        throw new EHubException(EHubError.AlreadyExisted, "Invalid alias id: " + aliasId + ", main id: " + mainId);
      }

      cacheLock.EnterWriteLock();
      try {
        aliasToMain[aliasId] = mainId;
        if (mainToAlias.TryGetValue(mainId, out var aliasIdSet)) {
          aliasIdSet.Add(aliasId);
        } else {
          mainToAlias.Add(mainId, new HashSet<string>() { aliasId });
        }
      } finally {
        cacheLock.ExitWriteLock();
      }
    }

    public bool RemoveLow(string mainId, string aliasId) {
      cacheLock.EnterWriteLock();
      try {
        // The result reflects only whether aliasId was in aliasToMain; the main id's set is pruned
        // either way.
        var r = aliasToMain.Remove(aliasId, out var removedMain);
        if (mainToAlias.TryGetValue(mainId, out var aliasIdSet)) {
          aliasIdSet.Remove(aliasId);
          if (aliasIdSet.Count == 0) {
            mainToAlias.Remove(mainId);
          }
        }
        return r;
      } finally {
        cacheLock.ExitWriteLock();
      }
    }

    /// <summary>
    /// The journal lives from BatchBegin to Commit or Rollback, so changes made outside a batch
    /// are not journaled.
    /// </summary>
    public void BatchBegin() {
      // A second BatchBegin keeps the existing journal, so entries accumulate until Commit or
      // Rollback.
      if (journal == null) {
        journal = new List<Journal>();
      }
    }

    public void Commit() {
        journal = null;
    }

    public void Rollback() {
      // Replaying newest first undoes changes in the opposite order they were made; for example,
      // Add(M,A) then Remove(M,A) is undone by AddLow(M,A) then RemoveLow(M,A).
      journal!.Reverse();
      foreach (var j in journal!) {
        if (j.type == JournalItemType.Add) {
          RemoveLow(j.mainId, j.aliasId);
        } else if (j.type == JournalItemType.Remove) {
          AddLow(j.mainId, j.aliasId);
        }
      }
      journal = null;
    }

  }
}
