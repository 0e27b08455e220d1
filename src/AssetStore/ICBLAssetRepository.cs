/*
 * Declares a repository over a CBLDatabase that lets callers register query and batch event
 * handlers and start compaction, either asynchronously under a cancellation token or by direct
 * invocation with optional blob keys.
 */
using System;
using System.Threading;
using System.Collections.Generic;

using Couchbase.Lite.Query;

namespace CYLAREX.VALRINEX.Hub.AssetStore
{
    using CYLAREX.VALRINEX.Hub.CBL;

    public delegate void InBatchEventHandler( bool afterAction );

    /// <summary>
    /// Receives both the query object and its expression string.
    /// </summary>
    public delegate void CBLQueryEventHandler( IQuery query, string queryExpression );

    //------------------------------------------------------------
    //
    /// <summary>
    /// Interface of asset repository
    /// </summary>
    public interface ICBLAssetRepository
    {
        CBLDatabase DB { get; }

        /// <summary>
        ///  Add event handler
        /// </summary>
        IDisposable AddQueryEventHandler( CBLQueryEventHandler handler );

        /// <summary>
        /// Add batch event handler
        /// </summary>
        IDisposable AddInBatchHandler( InBatchEventHandler handler );

        //------------------------------------------------------------
        /// Do compaction process
        public void AsyncCompaction( bool scanAll, CancellationToken cancellation );
        /// <summary>
        /// Both parameters have defaults, so a bare call passes null blob keys and false for
        /// scanAll.
        /// </summary>
        public void InvokeCompaction( IEnumerable<string> blobKeys = null, bool scanAll = false );
    }
}
