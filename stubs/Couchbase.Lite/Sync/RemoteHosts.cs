// Stand-in for the Couchbase Lite .NET library, written from the project's callers (not from the maker's code).
// This class exists only in the stand-in (the real library has no such class): the stand-in has no
// network, so it reaches a "remote" host through this registry. A test or the example registers a
// local Database as the database of host H; a URLEndpoint whose host (or host:port) is H then
// replicates with that database. The database name in the endpoint's path is not looked at.
namespace Couchbase.Lite.Sync
{
    public static class RemoteHosts
    {
        private static readonly Dictionary<string, Database> hosts = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Serves database as the database of host (a host name, or "name:port"). Registering a host
        /// again replaces its database. Disposing the result removes the registration.
        /// </summary>
        public static IDisposable Register(string host, Database database)
        {
            lock (hosts)
            {
                hosts[host] = database;
            }
            return new Registration(host, database);
        }

        /// <summary>The database registered for the endpoint's "host:port", else for its host.</summary>
        internal static Database? Find(Uri url)
        {
            lock (hosts)
            {
                if (hosts.TryGetValue(url.Authority, out var db) || hosts.TryGetValue(url.Host, out db))
                {
                    return db;
                }
                return null;
            }
        }

        private sealed class Registration : IDisposable
        {
            private readonly string host;
            private readonly Database database;

            public Registration(string host, Database database)
            {
                this.host = host;
                this.database = database;
            }

            public void Dispose()
            {
                lock (hosts)
                {
                    if (hosts.TryGetValue(host, out var db) && db == database)
                    {
                        hosts.Remove(host);
                    }
                }
            }
        }
    }
}
