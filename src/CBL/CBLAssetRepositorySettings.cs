/*
 * Holds optional compaction switches, delays and a bulk count; CompactAttachmentBlobs falls back
 * to the task default when CompactionBulkCount is null.
 */
using CYLAREX.VALRINEX.Hub.Repository;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    public class CBLAssetRepositorySettings : IAttachmentCompactionTaskSettings
    {
        public bool? DisableAutoCompaction { get; set; }
        public bool? DisableAllCompaction { get; set; }
        public int? CompactionDelayTime { get; set; }
        public int? CompactionInitialDelayTime { get; set; }
        public int? CompactionBulkCount { get; set; }
    }
}
