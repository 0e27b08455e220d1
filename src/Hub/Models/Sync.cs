/*
 * Plain data shapes used around sync: a target host's state and error, the document id handed to a
 * filter, one batch of pulled documents with their former local versions, and the set of callbacks
 * that receive these.
 */
namespace CYLAREX.VALRINEX.Hub.Models
{
    public class SyncContext
    {
        public string targetHost { get; set; } = string.Empty;
        public SyncState state { get; set; }
        public string? error { get; set; }
    }

    public class SyncTarget
    {
        public string host { get; set; } = string.Empty;
        public SyncState state { get; set; }
        public DateTime? lastSynced { get; set; }
    }

    public class SyncFilterParams
    {
        public string DocId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Documents of one type pulled from a host, with their former local state.
    /// </summary>
    public class PulledDocumentsChange
    {
        /// <summary>
        /// Starts as typeof(object), so Type is never null before a caller sets it.
        /// </summary>
        public Type Type { get; set; } = typeof(object);
        public IEnumerable<object>? Models { get; set; }
        public IEnumerable<object>? FormerModels { get; set; }
        public ChangeOperation Operation { get; set; }
    }

    public class SyncContextParams
    {
        public Func<SyncFilterParams, bool>? Filter { get; set; }
        public Action<PulledDocumentsChange>? OnDocumentsPulled { get; set; }
        public Action<SyncContext, ChangeOperation>? OnSyncContextChanged { get; set; }

        public SyncContextParams Clone()
        {
            // MemberwiseClone copies the three delegate references, so the clone calls the same
            // callbacks, and assigning a property on one object later does not change the other.
            return (SyncContextParams)MemberwiseClone();
        }
    }
}
