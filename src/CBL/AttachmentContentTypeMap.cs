/*
 * Translates between MIME content type strings and integer codes using a fixed table. Codes go by
 * tens: images 1-4, video 11-12, audio 21-22, application types 31-35 and text 41. The table is
 * filled once in the constructor and is only read afterwards.
 */
using System.Collections.Generic;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    public class AttachmentContentTypeMap
    {
        Dictionary<string, int> strToIdx = new();
        Dictionary<int, string> idxToStr = new();

        public AttachmentContentTypeMap()
        {
            // MIME TYPE
            // TEXT
            // JSON
            // XML
            // IMAGE
            // VIDEO
            // AUDIO
            // BINARY
            // https://developer.mozilla.org/ja/docs/Web/HTTP/Basics_of_HTTP/MIME_types

            foreach (var (idx, typ) in new (int, string)[] {
                (1, "image/jpeg"),
                (2, "image/png"),
                (3, "image/bmp"),
                (4, "image/webp"),

                (11, "video/mpeg"),
                (12, "video/webm"),

                (21, "audio/wav"),
                (22, "audio/webm"),

                (31, "application/octet-stream"),
                (32, "application/json"),
                (33, "application/xml"),
                (34, "application/zip"),
                (35, "application/gzip"),

                (41, "text/plain"),
            })
            {
                strToIdx[typ] = idx;
                idxToStr[idx] = typ;
            }
        }

        /// <summary>
        /// Null or unlisted content types give -1; matching is case-sensitive under the
        /// dictionary's default comparer.
        /// </summary>
        public int GetIndex(string contentType) => contentType != null && strToIdx.TryGetValue(contentType, out var contentTypeIdx) ? contentTypeIdx : -1;
        /// <summary>
        /// Codes with no entry, such as 0 or 13, give null.
        /// </summary>
        public string GetContentType(int index) => idxToStr.TryGetValue(index, out var contentType) ? contentType : null;
    }
}
