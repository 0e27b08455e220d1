using Couchbase.Lite;
using Microsoft.Extensions.Logging;

namespace CYLAREX.VALRINEX.Hub.CBL
{
    /// <summary>
    /// Opens databases and creates their views.
    /// </summary>
    public interface ICBLFactory
    {
        CBLDatabase GetDB(string name, DatabaseConfiguration cfg);

        /// <summary>
        /// Creates the view name of db, in a database named db.GetViewDBName(name) in the index
        /// folder of cfg, and registers it on db. map gets (model, formerModel, operator) for each
        /// saved main document.
        /// </summary>
        CBLMapView CreateView(CBLDatabase db, string name, ICBLLocationConfig cfg, CBLMapView.Option opt, string schemaHash,
            CBLDBIndexConfig[] indexes, Action<object, object?, CBLMapView.IOperator> map);
    }

    public class CBLFactory : ICBLFactory
    {
        private readonly ILoggerFactory loggerFactory;

        public CBLFactory(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
        }

        public CBLDatabase GetDB(string name, DatabaseConfiguration cfg)
        {
            return new CBLDatabase(loggerFactory.CreateLogger<CBLDatabase>(), Utility.OpenDatabase(name, cfg));
        }

        public CBLMapView CreateView(CBLDatabase db, string name, ICBLLocationConfig cfg, CBLMapView.Option opt, string schemaHash,
            CBLDBIndexConfig[] indexes, Action<object, object?, CBLMapView.IOperator> map)
        {
            var view = new CBLMapView(loggerFactory, db, name, cfg.GetIndexDirPath(new CBLNameConfigV3()), opt, schemaHash, indexes, map);
            db.AddView(view);
            return view;
        }
    }
}
