// Stand-in for the Couchbase Lite .NET library, written from the project's callers (not from the maker's code).
// Blobs: binary content stored once per digest in "<database Path>/Attachments/<HEX of SHA-1>.blob".
using System.Security.Cryptography;

namespace Couchbase.Lite
{
    public sealed class Blob
    {
        private byte[]? content;
        private readonly string? dbPath;

        private Blob(string contentType, byte[] content)
        {
            ContentType = contentType;
            this.content = content;
            Length = content.Length;
            Digest = "sha1-" + Convert.ToBase64String(SHA1.HashData(content));
        }

        public Blob(string contentType, Stream stream) : this(contentType, ReadAll(stream))
        {
        }

        /// <summary>A blob read back from a stored document; its content is loaded from the file when asked.</summary>
        internal Blob(Database? db, Dictionary<string, object?> meta)
        {
            dbPath = db?.Path;
            ContentType = meta.TryGetValue("content_type", out var ct) && ct is string s ? s : "application/octet-stream";
            Length = Values.ToInt(meta.TryGetValue("length", out var len) ? len : null);
            Digest = meta.TryGetValue("digest", out var dg) ? dg as string : null;
        }

        private static byte[] ReadAll(Stream stream)
        {
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }

        public string ContentType { get; }
        public int Length { get; }
        public string? Digest { get; }

        public byte[]? Content
        {
            get
            {
                if (content == null && dbPath != null && Digest != null)
                {
                    var path = FilePath(dbPath, Digest);
                    if (File.Exists(path)) content = File.ReadAllBytes(path);
                }
                return content;
            }
        }

        internal Dictionary<string, object?> MetaData()
        {
            return new Dictionary<string, object?>
            {
                ["@type"] = "blob",
                ["digest"] = Digest,
                ["length"] = (long)Length,
                ["content_type"] = ContentType,
            };
        }

        /// <summary>File of a digest "sha1-&lt;base64&gt;": upper-case hex of the SHA-1 bytes + ".blob".</summary>
        internal static string FilePath(string dbPath, string digest)
        {
            var b64 = digest.StartsWith("sha1-", StringComparison.Ordinal) ? digest.Substring(5) : digest;
            return System.IO.Path.Combine(dbPath, "Attachments", Convert.ToHexString(Convert.FromBase64String(b64)) + ".blob");
        }

        /// <summary>Writes the content into the database folder unless a file for the digest is there.</summary>
        internal void Store(string targetDbPath)
        {
            var path = FilePath(targetDbPath, Digest!);
            if (File.Exists(path)) return;
            var bytes = Content ?? throw new CouchbaseLiteException($"Blob content of {Digest} is not available.");
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, true);
        }
    }
}
