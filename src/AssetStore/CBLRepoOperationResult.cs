using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Repository;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYLAREX.VALRINEX.Hub.AssetStore {
  class CBLRepoOperationResult : IDbOperationResult {

    /// <inheritdoc />
    public bool Modified { get; }

    /// <summary>
    /// <para>The sequence number of the document after creation or update.</para>
    /// <para>For CBL, it is the sequence no of the last revision.
    /// Each revision is standing for a change.</para>
    /// <para>The sequence numbers of all changes in a batch should be continuous.</para>
    /// </summary>
    public long? SequenceNumber { get; }

    public CBLRepoOperationResult(bool modified, ulong? sequenceNumber = null) {
      Modified = modified;
      // The cast from ulong to long wraps values above long.MaxValue into negative numbers in an
      // unchecked context.
      SequenceNumber = sequenceNumber == null ? null : (long)sequenceNumber;
    }

    /// <summary>
    /// Writes one entry for each result, in the same order. Results from other implementations add
    /// null, so the list index still lines up with the results index.
    /// </summary>
    public void PatchChange(IList<IDbOperationResult> results, Change change) {
      change.cblSequenceNumbers = new List<long?>(results.Count);
      foreach (var result in results) {
        if (result is CBLRepoOperationResult r) {
          change.cblSequenceNumbers.Add(r.SequenceNumber);
        } else {
          change.cblSequenceNumbers.Add(null);
        }
      }
    }
  }
}
