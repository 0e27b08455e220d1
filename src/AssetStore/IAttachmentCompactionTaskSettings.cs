/*
 * Declares read-only settings for attachment compaction, each nullable so that an implementation
 * can leave any of them unset.
 */
using System;

namespace CYLAREX.VALRINEX.Hub.AssetStore
{
    //----------------------------------------------------------------------
    /// <summary>
    ///	Settings of asset attachment compaction task
    /// </summary>
    public interface IAttachmentCompactionTaskSettings
    {
        Nullable<bool> DisableAutoCompaction { get; }

        Nullable<bool> DisableAllCompaction { get; }

        /// <summary>
        /// Delays and the bulk count are plain ints, and the interface fixes no unit or range for
        /// them.
        /// </summary>
        Nullable<int> CompactionDelayTime { get; }

        Nullable<int> CompactionInitialDelayTime { get; }

        Nullable<int> CompactionBulkCount { get; }
    }
}
