/*
 * Builds the parts of a N1QL query other than expressions: a FROM source on the default
 * collection, joins, select items and orderings. Each builder takes two steps, a source then As, a
 * join kind then On, an expression then Ascending or Descending, and the last step returns a new
 * object holding the finished text. Select items keep their expression and render it when ToN1ql
 * is called.
 */
namespace CYLAREX.VALRINEX.Hub.N1ql
{
    public static class N1qlDataSource
    {
        /// <summary>The database (its default collection "_"); As(alias) names it.</summary>
        public static IN1qlDataSourceAs Database()
        {
            return new N1qlDatabaseSource();
        }

        private sealed class N1qlDatabaseSource : IN1qlDataSourceAs
        {
            /// <summary>
            /// The alias is back-quoted: As("asset") gives _ AS `asset`.
            /// </summary>
            public IN1qlDataSource As(string alias) => new N1qlPartText("_ AS " + N1qlExpr.QuoteName(alias));
        }
    }

    /// <summary>A finished query part (source, join, ordering) as its text.</summary>
    internal sealed class N1qlPartText : IN1qlDataSource, IN1qlJoin, IN1qlOrdering
    {
        private readonly string text;

        public N1qlPartText(string text)
        {
            this.text = text;
        }

        public string ToN1ql() => text;

        public override string ToString() => text;
    }

    public static class N1qlJoin
    {
        public static IN1qlJoinOn InnerJoin(IN1qlDataSource source)
        {
            return new N1qlJoinOn("INNER JOIN", source);
        }

        public static IN1qlJoinOn LeftOuterJoin(IN1qlDataSource source)
        {
            return new N1qlJoinOn("LEFT OUTER JOIN", source);
        }

        private sealed class N1qlJoinOn : IN1qlJoinOn
        {
            private readonly string kind;
            private readonly IN1qlDataSource source;

            public N1qlJoinOn(string kind, IN1qlDataSource source)
            {
                this.kind = kind;
                this.source = source;
            }

            /// <summary>
            /// Source and condition are rendered at this step: InnerJoin(src).On(cond) gives INNER
            /// JOIN _ AS `tag` ON followed by the condition's own parenthesized text.
            /// </summary>
            public IN1qlJoin On(IN1qlExpr on) => new N1qlPartText($"{kind} {source.ToN1ql()} ON {on.ToN1ql()}");
        }
    }

    public static class N1qlSelectResult
    {
        public static IN1qlSelectResultAs Expression(IN1qlExpr expression)
        {
            return new N1qlSelectItem(expression, false);
        }

        private sealed class N1qlSelectItem : IN1qlSelectResultAs
        {
            private readonly IN1qlExpr expression;

            public N1qlSelectItem(IN1qlExpr expression, bool distinct)
            {
                this.expression = expression;
                // The flag alone marks distinctness; ToN1ql below returns only the expression
                // text, so whatever assembles the SELECT has to read IsDistinct.
                IsDistinct = distinct;
            }

            public bool IsDistinct { get; }

            public string ToN1ql() => expression.ToN1ql();

            /// <summary>
            /// Returns a new item rather than setting the flag, so the item Distinct was called on
            /// stays non-distinct.
            /// </summary>
            public IN1qlSelectResultAs Distinct() => new N1qlSelectItem(expression, true);
        }
    }

    public static class N1qlOrdering
    {
        public static IN1qlSortOrder Expression(IN1qlExpr expression)
        {
            return new N1qlSortOrder(expression);
        }

        private sealed class N1qlSortOrder : IN1qlSortOrder
        {
            private readonly IN1qlExpr expression;

            public N1qlSortOrder(IN1qlExpr expression)
            {
                this.expression = expression;
            }

            /// <summary>
            /// Appends the direction to the expression text, e.g. `asset`.`name` ASC.
            /// </summary>
            public IN1qlOrdering Ascending() => new N1qlPartText(expression.ToN1ql() + " ASC");

            public IN1qlOrdering Descending() => new N1qlPartText(expression.ToN1ql() + " DESC");
        }
    }
}
