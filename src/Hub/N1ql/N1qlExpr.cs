/*
 * Builds N1QL expression text. Static factories make quoted property names, escaped string
 * literals, CASE expressions and OR chains, and N1qlTextExpr wraps each text. Every operator
 * returns a new parenthesized instance and never changes its operands. N1qlMetaIdExpr is a
 * N1qlTextExpr whose text is META().id and whose From qualifies it by a quoted alias; N1qlMeta.ID
 * holds the one shared instance.
 */
namespace CYLAREX.VALRINEX.Hub.N1ql
{
    /// <summary>
    /// Expressions built from names and literals.
    /// </summary>
    public static class N1qlExpr
    {
        /// <summary>A property of the FROM source, back-quoted: `key`.</summary>
        public static IN1qlExpr Property(string key)
        {
            // Uses the string extension with no alias, so the result is the unqualified `key`,
            // with any back-quote inside key doubled.
            return key.ToN1qlPropExpr();
        }

        /// <summary>A string literal ('' doubles a quote, \\ a backslash); null gives NULL.</summary>
        public static IN1qlExpr String(string? value)
        {
            // Example: it's gives 'it''s', and a\b gives 'a\\b'.
            return new N1qlTextExpr(value == null ? "NULL" : QuoteString(value));
        }

        /// <summary>CASE WHEN w1 THEN t1 ... ELSE e END</summary>
        public static IN1qlExpr Case((IN1qlExpr when, IN1qlExpr then)[] cases, IN1qlExpr @else)
        {
            // Pairs are rendered in array order and joined by single spaces, so the first WHEN
            // that holds decides the value.
            var whens = string.Join(" ", cases.Select(x => $"WHEN {x.when.ToN1ql()} THEN {x.then.ToN1ql()}"));
            return new N1qlTextExpr($"(CASE {whens} ELSE {@else.ToN1ql()} END)");
        }

        /// <summary>OR of the items that are not null; null when there are none.</summary>
        public static IN1qlExpr? SafeOr(IEnumerable<IN1qlExpr?> expressions)
        {
            // Starts with no expression so that a leading null item is simply skipped.
            IN1qlExpr? ret = null;
            foreach (var x in expressions)
            {
                if (x != null)
                {
                    // The chain grows left to right: for a, null, c the text is (a OR c); for a,
                    // b, c it is ((a OR b) OR c). Empty or all-null input leaves ret null.
                    ret = ret == null ? x : ret.Or(x);
                }
            }
            return ret;
        }

        /// <summary>Expression from text the builder made itself (numbers, TRUE, MATCH(...), ...).</summary>
        internal static IN1qlExpr Raw(string text)
        {
            return new N1qlTextExpr(text);
        }

        internal static string QuoteName(string name)
        {
            // Doubling keeps a back-quote inside one identifier: a`b becomes `a``b`.
            return "`" + name.Replace("`", "``") + "`";
        }

        internal static string QuoteString(string value)
        {
            // Backslashes are doubled and single quotes doubled, e.g. O'Neil\x becomes
            // 'O''Neil\\x'.
            return "'" + value.Replace("\\", "\\\\").Replace("'", "''") + "'";
        }
    }

    internal class N1qlTextExpr : IN1qlExpr
    {
        /// <summary>
        /// Fixed at construction; every operator builds a new instance around it.
        /// </summary>
        private readonly string text;

        public N1qlTextExpr(string text)
        {
            this.text = text;
        }

        public string ToN1ql() => text;

        public override string ToString() => text;

        /// <summary>
        /// Both sides keep their own parentheses, so a.EqualTo(b).And(c) gives ((a = b) AND c)
        /// whatever the operator precedence.
        /// </summary>
        private IN1qlExpr _Binary(string ope, IN1qlExpr right) => new N1qlTextExpr($"({text} {ope} {right.ToN1ql()})");

        private IN1qlExpr _Postfix(string ope) => new N1qlTextExpr($"({text} {ope})");

        public IN1qlExpr EqualTo(IN1qlExpr expression) => _Binary("=", expression);

        public IN1qlExpr NotEqualTo(IN1qlExpr expression) => _Binary("!=", expression);

        public IN1qlExpr GreaterThan(IN1qlExpr expression) => _Binary(">", expression);

        public IN1qlExpr GreaterThanOrEqualTo(IN1qlExpr expression) => _Binary(">=", expression);

        public IN1qlExpr LessThan(IN1qlExpr expression) => _Binary("<", expression);

        public IN1qlExpr LessThanOrEqualTo(IN1qlExpr expression) => _Binary("<=", expression);

        public IN1qlExpr And(IN1qlExpr expression) => _Binary("AND", expression);

        public IN1qlExpr Or(IN1qlExpr expression) => _Binary("OR", expression);

        public IN1qlExpr Like(IN1qlExpr expression) => _Binary("LIKE", expression);

        /// <summary>
        /// Items are joined by ", " inside brackets; an empty array gives (x IN []).
        /// </summary>
        public IN1qlExpr In(params IN1qlExpr[] values) => new N1qlTextExpr($"({text} IN [{string.Join(", ", values.Select(x => x.ToN1ql()))}])");

        /// <summary>
        /// Each element goes through N1qlExpr.String, so quotes are escaped and a null element
        /// becomes NULL in the list.
        /// </summary>
        public IN1qlExpr In(string[] values) => In(values.Select(x => N1qlExpr.String(x)).ToArray());

        public IN1qlExpr IsValued() => _Postfix("IS VALUED");

        public IN1qlExpr IsNotValued() => _Postfix("IS NOT VALUED");

        public IN1qlExpr IsNull() => _Postfix("IS NULL");

        public IN1qlExpr IsNotNull() => _Postfix("IS NOT NULL");

        public IN1qlExpr IsMissing() => _Postfix("IS MISSING");

        public IN1qlExpr IsNotMissing() => _Postfix("IS NOT MISSING");
    }

    /// <summary>
    /// The base text is the unqualified META().id, so this instance serves as is when no alias is
    /// given.
    /// </summary>
    internal sealed class N1qlMetaIdExpr : N1qlTextExpr, IN1qlMetaExpr
    {
        public N1qlMetaIdExpr()
            : base("META().id")
        {
        }

        /// <summary>
        /// The alias is quoted: From("asset") gives META(`asset`).id.
        /// </summary>
        public IN1qlExpr From(string alias) => new N1qlTextExpr($"META({N1qlExpr.QuoteName(alias)}).id");

        /// <summary>
        /// Returns this same instance, not a copy, for a null alias.
        /// </summary>
        public IN1qlExpr ToN1qlPropExpr(string? alias) => alias == null ? this : From(alias);
    }

    /// <summary>
    /// META() of a source.
    /// </summary>
    public static class N1qlMeta
    {
        /// <summary>META().id; From(alias) qualifies it.</summary>
        public static IN1qlMetaExpr ID { get; } = new N1qlMetaIdExpr();
    }

    /// <summary>
    /// Result column names of the META() selections.
    /// </summary>
    public static class MetaResult
    {
        /// <summary>Column name of META().id.</summary>
        public const string ID = "id";
    }
}
