using CYLAREX.VALRINEX.Hub;
using CYLAREX.VALRINEX.Hub.AssetStore;
using System.Text.Json.Serialization;

namespace CYLAREX.VALRINEX.Hub.AssetStore {
  /// <summary>
  /// <inheritdoc cref="IAttachmentCompactionTaskSettings" />
  /// </summary>
  public class CBLAssetRepositorySettings: IAttachmentCompactionTaskSettings {

    /// <inheritdoc cref="IAttachmentCompactionTaskSettings.DisableAutoCompaction" />
     public bool? DisableAutoCompaction { get; set; }

    /// <inheritdoc cref="IAttachmentCompactionTaskSettings.DisableAllCompaction" />
    public bool? DisableAllCompaction { get; set; }

    /// <inheritdoc cref="IAttachmentCompactionTaskSettings.CompactionDelayTime" />
    public int? CompactionDelayTime { get; set; }

    /// <inheritdoc cref="IAttachmentCompactionTaskSettings.CompactionInitialDelayTime" />
    public int? CompactionInitialDelayTime { get; set; }

    /// <inheritdoc cref="IAttachmentCompactionTaskSettings.CompactionBulkCount" />
    public int? CompactionBulkCount { get; set; }
  }

}
