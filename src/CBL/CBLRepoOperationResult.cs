/*
 * Holds the result of one database write: whether it modified anything, plus an optional Couchbase
 * Lite sequence number. It can copy the sequence numbers of a list of results onto a change
 * record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Couchbase.Lite.Query;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Models.CBL;
using CYLAREX.VALRINEX.Hub.Models.Search;
using CYLAREX.VALRINEX.Hub.Repository;
using Microsoft.Extensions.Logging;
using Ordering = CYLAREX.VALRINEX.Hub.Repository.Ordering;
using Couchbase.Lite;
using CYLAREX.VALRINEX.Hub.Utils;
using CYLAREX.VALRINEX.Hub.Models.Job;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    internal class CBLRepoOperationResult: IDbOperationResult
    {
        public bool Modified { get; }
        public long? SequenceNumber { get; }

        public CBLRepoOperationResult(bool modified, ulong? sequenceNumber = null)
        {
            Modified = modified;
            // The ulong sequence is cast to long. Under the default unchecked conversion, a value
            // above long.MaxValue would become negative.
            SequenceNumber = sequenceNumber.HasValue ? (long)sequenceNumber.Value : null;
        }

        /// <summary>
        /// Replaces change.cblSequenceNumbers with a list parallel to results, using null for
        /// results of other types. For example, a CBL result with sequence 5 followed by another
        /// result type gives [5, null].
        /// </summary>
        public void PatchChange(IList<IDbOperationResult> results, Change change)
        {
            change.cblSequenceNumbers = new List<long?>(results.Count);
            foreach (var x in results)
            {
                if (x is CBLRepoOperationResult r)
                {
                    change.cblSequenceNumbers.Add(r.SequenceNumber);
                }
                else
                {
                    change.cblSequenceNumbers.Add(null);
                }
            }
        }
    }

}
