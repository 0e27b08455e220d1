using CYLAREX.VALRINEX.Hub.CBL;

namespace CYLAREX.VALRINEX.Hub.Models
{
    public partial class Clip
    {
        /// <summary>
        /// The clips of search rows, in row order: each is read from its asset (docId), a main
        /// document of the database that owns the view database db, and carries that asset's id.
        /// Rows whose asset or clip is gone are skipped. With mergeWithParent true, a metadata key
        /// the clip has in neither layer takes the source asset's (sourceId) value, layer by layer;
        /// the asset-level metadata of the source counts as its alternative layer.
        /// </summary>
        public static List<Clip> FromRows(CBLDatabase db, (string docId, string clipId, string sourceId, object index)[] rows, bool? mergeWithParent = null)
        {
            var mainDB = db.Parent ?? db;
            var assets = new Dictionary<string, Asset?>();

            Asset? LoadAsset(string? id)
            {
                if (string.IsNullOrEmpty(id))
                {
                    return null;
                }
                if (!assets.TryGetValue(id, out var asset))
                {
                    asset = mainDB.GetAssetsByID([id]).FirstOrDefault();
                    // An alias stands for its main asset.
                    if (!string.IsNullOrEmpty(asset?.aliasOf) && asset.aliasOf != id)
                    {
                        asset = LoadAsset(asset.aliasOf);
                    }
                    assets[id] = asset;
                }
                return asset;
            }

            var clips = new List<Clip>(rows.Length);
            foreach (var row in rows)
            {
                var asset = LoadAsset(row.docId);
                var clip = asset?.clips?.Find(x => x.id == row.clipId);
                if (clip == null)
                {
                    continue;
                }
                clip.AddAssetInfo(asset!);
                if (mergeWithParent == true && LoadAsset(row.sourceId ?? clip.sourceId) is Asset source)
                {
                    clip._MergeFrom(source);
                }
                clips.Add(clip);
            }
            return clips;
        }

        private void _MergeFrom(Asset source)
        {
            var own = new HashSet<string?>((Original?.metadata ?? []).Concat(Alternative?.metadata ?? []).Select(x => x.key));

            var original = (source.Original?.metadata ?? []).Where(x => !own.Contains(x.key)).ToList();
            var alternative = (source.Alternative?.metadata ?? []).Concat(source.metadata ?? [])
                .Where(x => !own.Contains(x.key))
                .GroupBy(x => x.key)
                .Select(x => x.Last())
                .ToList();

            if (original.Count > 0)
            {
                Original ??= new();
                Original.metadata = [.. Original.metadata ?? [], .. original];
            }
            if (alternative.Count > 0)
            {
                Alternative ??= new();
                Alternative.metadata = [.. Alternative.metadata ?? [], .. alternative];
            }
        }
    }
}
