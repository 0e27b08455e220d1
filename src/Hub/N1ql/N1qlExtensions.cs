namespace CYLAREX.VALRINEX.Hub.N1ql
{
    public static class N1qlExtensions
    {
        /// <summary>The property key, back-quoted and qualified by alias when given: `alias`.`key`.</summary>
        public static IN1qlExpr ToN1qlPropExpr(this string key, string? alias = null)
        {
            var name = N1qlExpr.QuoteName(key);
            return N1qlExpr.Raw(alias == null ? name : N1qlExpr.QuoteName(alias) + "." + name);
        }

        /// <summary>The string literal of the enum value's name.</summary>
        public static IN1qlExpr ToN1qlExpr(this Enum e)
        {
            return N1qlExpr.String(e.ToString());
        }

        public static IN1qlSelectResultAs ToN1qlSelectResult(this string key, string? alias = null)
        {
            return N1qlSelectResult.Expression(key.ToN1qlPropExpr(alias));
        }

        /// <summary>a AND b; the other one when one of them is null.</summary>
        public static IN1qlExpr? ConcatAnd(this IN1qlExpr? a, IN1qlExpr? b)
        {
            if (a == null)
            {
                return b;
            }
            return b == null ? a : a.And(b);
        }

        /// <summary>Valued and a non-empty string.</summary>
        public static IN1qlExpr IsValuedString(this IN1qlExpr e)
        {
            return e.IsValued().And(e.NotEqualTo(N1qlExpr.String(string.Empty)));
        }
    }
}
