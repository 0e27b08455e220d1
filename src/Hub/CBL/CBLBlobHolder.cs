using System.Security.Cryptography;
using CYLAREX.VALRINEX.Hub.Models;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    /// <summary>
    /// A blob holder whose content is (or will be) a Couchbase Lite blob; BlobKey is the blob's
    /// digest ("sha1-&lt;base64 of SHA-1&gt;").
    /// </summary>
    public interface ICBLBlobHolder : IBlobHolder
    {
        string? BlobKey { get; }
    }

    /// <summary>
    /// New content given on save; the conversion to a document turns it into a blob.
    /// </summary>
    public class CreatingBlobHolder : ICBLBlobHolder
    {
        private readonly byte[] data;

        public CreatingBlobHolder(string? contentType, byte[] data)
        {
            ContentType = contentType;
            this.data = data;
            BlobKey = Utility.ToBlobKey(SHA1.HashData(data));
        }

        public string? ContentType { get; }

        public string? BlobKey { get; }

        public Stream GetBlob()
        {
            return new MemoryStream(data, false);
        }
    }

    /// <summary>
    /// A blob stored in a database folder, found by its key.
    /// </summary>
    public class ExistingBlobHolder : ICBLBlobHolder
    {
        private readonly string databasePath;

        private ExistingBlobHolder(string databasePath, string key)
        {
            this.databasePath = databasePath;
            BlobKey = key;
        }

        public static ExistingBlobHolder FromKey(string databasePath, string key)
        {
            return new ExistingBlobHolder(databasePath, key);
        }

        public string? BlobKey { get; }

        /// <summary>
        /// Opens the blob file for reading.
        /// </summary>
        public Stream GetBlob()
        {
            return File.OpenRead(Utility.GetBlobFilePath(databasePath, BlobKey!));
        }
    }
}
