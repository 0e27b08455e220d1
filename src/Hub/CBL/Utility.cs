using System.Buffers;
using System.Text.Json;
using Couchbase.Lite;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    /// <summary>
    /// File and database helpers of the Couchbase Lite layer.
    /// </summary>
    public static class Utility
    {
        private const string BlobKeyPrefix = "sha1-";
        private const string BlobDirName = "Attachments";

        /// <summary>
        /// The key of a blob: "sha1-&lt;base64 of its SHA-1 digest&gt;".
        /// </summary>
        internal static string ToBlobKey(byte[] sha1Digest)
        {
            return BlobKeyPrefix + Convert.ToBase64String(sha1Digest);
        }

        /// <summary>
        /// Reads a JSON file; a missing file gives a new T.
        /// </summary>
        public static T LoadJsonFile<T>(string path) where T : new()
        {
            if (!File.Exists(path))
            {
                return new T();
            }
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T();
        }

        /// <summary>
        /// Writes a JSON file (through a temporary file, so a reader never sees half of it).
        /// </summary>
        public static void SaveJsonFile<T>(string path, T obj)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(obj));
            File.Move(tmp, path, true);
        }

        /// <summary>
        /// The keys ("sha1-&lt;base64&gt;") of the blob files stored in the database folder.
        /// </summary>
        public static IEnumerable<string> EnumerateBlobKeys(string dbPath)
        {
            var dir = Path.Combine(dbPath, BlobDirName);
            if (!Directory.Exists(dir))
            {
                yield break;
            }
            var digest = new byte[20];
            foreach (var file in Directory.EnumerateFiles(dir, "*.blob"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                // Only names made of the 40 hex digits of a SHA-1 are blob files.
                if (name.Length != 40 || Convert.FromHexString(name, digest, out _, out _) != OperationStatus.Done)
                {
                    continue;
                }
                yield return ToBlobKey(digest);
            }
        }

        /// <summary>
        /// Opens (or creates) a database; its directory is created first.
        /// </summary>
        public static Database OpenDatabase(string name, DatabaseConfiguration cfg)
        {
            if (!string.IsNullOrEmpty(cfg.Directory))
            {
                Directory.CreateDirectory(cfg.Directory);
            }
            return new Database(name, cfg);
        }

        /// <summary>
        /// The file of a blob: &lt;dbPath&gt;/Attachments/&lt;SHA-1 as upper-case hex&gt;.blob.
        /// </summary>
        public static string GetBlobFilePath(string dbPath, string blobKey)
        {
            var b64 = blobKey.StartsWith(BlobKeyPrefix, StringComparison.Ordinal) ? blobKey.Substring(BlobKeyPrefix.Length) : blobKey;
            return Path.Combine(dbPath, BlobDirName, Convert.ToHexString(Convert.FromBase64String(b64)) + ".blob");
        }
    }

    /// <summary>
    /// Runs an action once, a given time after the last Resume, unless suspended or disposed first.
    /// </summary>
    public class DelayedTask : IDisposable
    {
        private readonly Action action;
        private readonly object lockObj = new();
        private readonly object runLock = new();
        private Timer? timer;
        private bool suspended;

        public DelayedTask(Action action)
        {
            this.action = action;
            timer = new Timer(_ => _Run(), null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// (Re)starts the timer: the action runs after delayMs unless Resume or Suspend comes first.
        /// </summary>
        public void Resume(int delayMs)
        {
            lock (lockObj)
            {
                suspended = false;
                timer?.Change(Math.Max(0, delayMs), Timeout.Infinite);
            }
        }

        /// <summary>
        /// Stops the timer; nothing runs until the next Resume.
        /// </summary>
        public void Suspend()
        {
            lock (lockObj)
            {
                suspended = true;
                timer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void _Run()
        {
            lock (lockObj)
            {
                if (suspended || timer == null)
                {
                    return;
                }
            }
            // One run at a time; an exception must not end the process from a timer thread.
            lock (runLock)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError($"DelayedTask: {e}");
                }
            }
        }

        public void Dispose()
        {
            lock (lockObj)
            {
                timer?.Dispose();
                timer = null;
            }
        }
    }
}
