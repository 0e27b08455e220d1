/*
 * Declares a disposable cache relating main ids to alias ids, with lookups in both directions,
 * plain and Low pairs of add and remove members, and BatchBegin, Commit and Rollback members for
 * grouped changes.
 */
using System;
using System.Collections.Generic;

namespace CYLAREX.VALRINEX.Hub.AssetStore
{
    //----------------------------------------------------------------------
    /// <summary>
    ///	Cache of relations between main ids and alias ids
    /// </summary>
    public interface IAliasCache : IDisposable
    {
        List<string> GetAliasIds();

        string FindMainId( string aliasId );

        List<string> FindAliasIds( string mainId );

        List<string> FindRelatedIds( string id );

        void Add( string mainId, string aliasId );

        void Remove( string mainId, string aliasId );

        void AddLow( string mainId, string aliasId );

        /// <summary>
        /// Of the removal members, only RemoveLow returns a bool result.
        /// </summary>
        bool RemoveLow( string mainId, string aliasId );

        void BatchBegin();

        void Commit();

        void Rollback();
    }
}
