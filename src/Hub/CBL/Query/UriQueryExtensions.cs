using Couchbase.Lite.Query;
using CYLAREX.VALRINEX.Hub.CBL.Search;
using CYLAREX.VALRINEX.Hub.Models;

namespace CYLAREX.VALRINEX.Hub.CBL.Query
{
    public static class UriQueryExtensions
    {
        /// <summary>
        /// The uri equals one of v's values (none of them for QueryOpe.Ne), compared as
        /// StoreAndIndexUriForEq stored it under key: both parts of key.GetUriPropertyKeys().
        /// v.empty without values asks for no uri. Null when v is null or gives nothing to test.
        /// </summary>
        public static IExpression? ToUriExpression(this QueryOpeValue? v, string key)
        {
            if (v == null)
            {
                return null;
            }
            if (!v.hasValue)
            {
                if (!v.empty)
                {
                    return null;
                }
                var prop = Expression.Property(key);
                return v.ope == QueryOpe.Ne ? prop.IsValued() : prop.IsNotValued();
            }

            var (caseIdx, caseOrIdx) = key.GetUriPropertyKeys();
            IExpression? ret = null;
            foreach (var uri in v.values)
            {
                var (head, tail) = CBLSearchExtensions.SplitUriForIndex(uri);
                var eq = Expression.Property(caseIdx).EqualTo(Expression.String(head))
                    .And(Expression.Property(caseOrIdx).EqualTo(Expression.String(tail)));
                ret = ret == null ? eq : ret.Or(eq);
            }
            return v.ope == QueryOpe.Ne ? Expression.Not(ret!) : ret;
        }
    }
}
