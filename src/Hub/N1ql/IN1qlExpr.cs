namespace CYLAREX.VALRINEX.Hub.N1ql
{
    /// <summary>
    /// An N1QL expression; ToN1ql() gives its text. Every operator gives a new expression in
    /// parentheses, so texts can be combined without precedence concerns.
    /// </summary>
    public interface IN1qlExpr
    {
        string ToN1ql();

        IN1qlExpr EqualTo(IN1qlExpr expression);

        IN1qlExpr NotEqualTo(IN1qlExpr expression);

        IN1qlExpr GreaterThan(IN1qlExpr expression);

        IN1qlExpr GreaterThanOrEqualTo(IN1qlExpr expression);

        IN1qlExpr LessThan(IN1qlExpr expression);

        IN1qlExpr LessThanOrEqualTo(IN1qlExpr expression);

        IN1qlExpr And(IN1qlExpr expression);

        IN1qlExpr Or(IN1qlExpr expression);

        IN1qlExpr Like(IN1qlExpr expression);

        /// <summary>x IN [v1, v2, ...]</summary>
        IN1qlExpr In(params IN1qlExpr[] values);

        /// <summary>x IN ['s1', 's2', ...] (each string an escaped literal)</summary>
        IN1qlExpr In(string[] values);

        IN1qlExpr IsValued();

        IN1qlExpr IsNotValued();

        IN1qlExpr IsNull();

        IN1qlExpr IsNotNull();

        IN1qlExpr IsMissing();

        IN1qlExpr IsNotMissing();
    }

    /// <summary>
    /// META().id, which can be qualified by a source alias.
    /// </summary>
    public interface IN1qlMetaExpr : IN1qlExpr
    {
        IN1qlExpr From(string alias);

        /// <summary>META(alias).id, or META().id when alias is null.</summary>
        IN1qlExpr ToN1qlPropExpr(string? alias);
    }

    public interface IN1qlDataSource
    {
        /// <summary>The FROM / JOIN source text, e.g. "_ AS `asset`".</summary>
        string ToN1ql();
    }

    public interface IN1qlDataSourceAs
    {
        IN1qlDataSource As(string alias);
    }

    public interface IN1qlJoin
    {
        /// <summary>The join text, e.g. "INNER JOIN _ AS `tag` ON (...)".</summary>
        string ToN1ql();
    }

    public interface IN1qlJoinOn
    {
        IN1qlJoin On(IN1qlExpr on);
    }

    public interface IN1qlSelectResult
    {
        string ToN1ql();

        /// <summary>The select asks for distinct rows (SELECT DISTINCT).</summary>
        bool IsDistinct { get; }
    }

    public interface IN1qlSelectResultAs : IN1qlSelectResult
    {
        IN1qlSelectResultAs Distinct();
    }

    public interface IN1qlOrdering
    {
        /// <summary>The ORDER BY item text, e.g. "`asset`.`name` DESC".</summary>
        string ToN1ql();
    }

    public interface IN1qlSortOrder
    {
        IN1qlOrdering Ascending();

        IN1qlOrdering Descending();
    }
}
