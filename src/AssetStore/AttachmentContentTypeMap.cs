/*
 * Maps a fixed list of MIME content types to small integer codes and back. Codes are grouped by
 * tens: images 1-4, video 11-12, audio 21-22, application types 31-35 and text 41. Both
 * dictionaries are filled once in the constructor and are only read afterwards.
 */
namespace CYLAREX.VALRINEX.Hub.AssetStore
{
    public class AttachmentContentTypeMap
    {
        private Dictionary<string, int> strToIdx = new Dictionary<string, int>();
        private Dictionary<int, string> idxToStr = new Dictionary<int, string>();

        public AttachmentContentTypeMap()
        {
            var elems = new (int, string)[]
            {
                // image
                (1, "image/jpeg"),
                (2, "image/png"),
                (3, "image/bmp"),
                (4, "image/webp"),

                // video
                (11, "video/mpeg"),
                (12, "video/webm"),
                
                // audio
                (21, "audio/wav"),
                (22, "audio/webm"),

                // others'
                (31, "application/octet-stream"),
                (32, "application/json"),
                (33, "application/xml"),
                (34, "application/zip"),
                (35, "application/gzip"),
                (41, "text/plain"),
            };

            foreach (var (index, value) in elems)
            {
                strToIdx[value] = index;
                idxToStr[index] = value;
            }
        }

        /// <summary>
        /// Returns -1 for null or unlisted types. The dictionary uses its default ordinal comparer,
        /// so "IMAGE/PNG" also gives -1 while "image/png" gives 2.
        /// </summary>
        public int GetIndex(string? contentType)
        {
            if (contentType == null)
            { return -1; }

            if (strToIdx.TryGetValue(contentType, out var ret) == false)
            { return -1; }

            return ret;
        }

        /// <summary>
        /// Returns null for a code with no entry, such as 5 or 0.
        /// </summary>
        public string? GetContentType(int index)
        {
            if (idxToStr.TryGetValue(index, out var content) == false)
            { return null; }
            
            return content;
        }
    }
}
