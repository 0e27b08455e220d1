using Couchbase.Lite.Query;
using CYLAREX.VALRINEX.Hub.Models;

namespace CYLAREX.VALRINEX.Hub.CBL.Query
{
    /// <summary>
    /// Query-builder expressions from keys, enums and query values.
    /// </summary>
    public static class CBLQueryExtensions
    {
        /// <summary>
        /// The property key, of the source alias when given.
        /// </summary>
        public static IExpression ToPropExpr(this string key, string? alias = null)
        {
            var prop = Expression.Property(key);
            return alias != null ? prop.From(alias) : prop;
        }

        public static IExpression ToPropExpr(this IMetaExpression meta, string alias)
        {
            return meta.From(alias);
        }

        /// <summary>
        /// The string of the enum's name, as enums are stored.
        /// </summary>
        public static IExpression ToValueExpr(this Enum e)
        {
            return Expression.String(e.ToString());
        }

        /// <summary>
        /// a AND b; the other one when one is null.
        /// </summary>
        public static IExpression? ConcatAnd(this IExpression? a, IExpression? b)
        {
            return a == null ? b : b == null ? a : a.And(b);
        }

        /// <summary>
        /// a OR b; the other one when one is null.
        /// </summary>
        public static IExpression? ConcatOr(this IExpression? a, IExpression? b)
        {
            return a == null ? b : b == null ? a : a.Or(b);
        }

        /// <summary>
        /// True when the value is a non-empty string (LENGTH is NULL for anything else, and
        /// MISSING when it is missing).
        /// </summary>
        public static IExpression IsValuedString(this IExpression e)
        {
            return Function.Length(e).GreaterThan(Expression.Int(0));
        }

        /// <summary>
        /// The condition on the property key; see ToExpression(QueryOpeValue?, IExpression, bool).
        /// </summary>
        public static IExpression? ToExpression(this QueryOpeValue? v, string key, bool emptyIsNotValued = false)
        {
            return v.ToExpression(key.ToPropExpr(), emptyIsNotValued);
        }

        /// <summary>
        /// expr equal to any of the values (Ne: to none of them). Null when v is null or has no
        /// value, except that with emptyIsNotValued a v that asks for no value (empty) gives
        /// "expr IS NOT VALUED" (Ne: IS VALUED); the sub-document ids of the marker view use it,
        /// since a marker of the asset itself has none.
        /// </summary>
        public static IExpression? ToExpression(this QueryOpeValue? v, IExpression expr, bool emptyIsNotValued = false)
        {
            if (v == null)
            {
                return null;
            }
            if (!v.hasValue)
            {
                if (emptyIsNotValued && v.empty)
                {
                    return v.ope == QueryOpe.Ne ? expr.IsValued() : expr.IsNotValued();
                }
                return null;
            }
            var match = v.values.Length == 1
                ? expr.EqualTo(Expression.String(v.values[0]))
                : expr.In(v.values.Select(x => Expression.String(x)).ToArray());
            return v.ope == QueryOpe.Ne ? Expression.Not(match) : match;
        }

        /// <summary>
        /// A query value of the one string; null for null.
        /// </summary>
        public static QueryOpeValue? ToSingleQueryOpeValue(this string? v)
        {
            return v == null ? null : new QueryOpeValue(v);
        }
    }
}
