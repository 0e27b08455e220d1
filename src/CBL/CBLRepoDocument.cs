/*
 * Pairs a Couchbase Lite document with its JSON conversion information and an optional cached
 * model. Disposing the wrapper disposes the document, so the wrapper owns it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Couchbase.Lite.Query;
using CYLAREX.VALRINEX.Hub.Models;
using CYLAREX.VALRINEX.Hub.Models.CBL;
using CYLAREX.VALRINEX.Hub.Models.Search;
using CYLAREX.VALRINEX.Hub.Repository;
using Microsoft.Extensions.Logging;
using Ordering = CYLAREX.VALRINEX.Hub.Repository.Ordering;
using Couchbase.Lite;
using CYLAREX.VALRINEX.Hub.Utils;
using CYLAREX.VALRINEX.Hub.Models.Job;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    internal class CBLRepoDocument: IDbDocument, IDisposable
    {
        public Document Doc { get; }
        public CBLConvertJsonInformation Json { get; }

        /// <summary>
        /// Stays null until a caller stores a converted model here.
        /// </summary>
        public IDocument? ModelCache { get; set; } = null;

        public CBLRepoDocument(Document dbDoc, CBLConvertJsonInformation json)
        {
            Doc = dbDoc;
            Json = json;
        }

        public void Dispose()
        {
            Doc?.Dispose();
        }
    }

}
