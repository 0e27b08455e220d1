/*
 * Declares the Couchbase Lite side of the asset repository: query and batch event hooks, direct
 * database access, two ways to start attachment compaction, and the alias cache that maps main
 * asset ids to their alias ids.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Couchbase.Lite.Query;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    public delegate void CBLQueryEventHandler(IQuery query, string queryExpression);
    public delegate void InBatchEventHandler(bool afterAction);

    public interface ICBLAssetRepository
    {
        public IDisposable AddQueryEventHandler(CBLQueryEventHandler handler);
        public IDisposable AddInBatchHandler(InBatchEventHandler handler);

        CBLDatabase DB { get; }

        public void AsyncCompaction(bool scanAll, CancellationToken cancellation);
        /// <summary>
        /// The defaults let callers run a pass with no extra candidates and no full scan.
        /// </summary>
        public void InvokeCompaction(IEnumerable<string> blobKeys = null, bool scanAll = false);
    }

    public interface IAliasCache : IDisposable
    {
        List<string> GetAliasIds();
        string FindMainId(string aliasId);
        List<string> FindAliasIds(string mainId);
        List<string> FindRelatedIds(string id);

        void Add(string mainId, string aliasId);
        void Remove(string mainId, string aliasId);

        void AddLow(string mainId, string aliasId);
        bool RemoveLow(string mainId, string aliasId);

        void BatchBegin();
        void Commit();
        void Rollback();
    }
}
