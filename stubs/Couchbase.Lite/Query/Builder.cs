// Stand-in for the Couchbase Lite .NET library, written from the project's callers (not from the maker's code).
// The query builder: it builds the same query tree (QueryDef) that the N1QL parser builds.
namespace Couchbase.Lite.Query
{
    public interface IExpression
    {
        IExpression Add(IExpression expression);
        IExpression Subtract(IExpression expression);
        IExpression Multiply(IExpression expression);
        IExpression Divide(IExpression expression);
        IExpression Modulo(IExpression expression);
        IExpression EqualTo(IExpression expression);
        IExpression NotEqualTo(IExpression expression);
        IExpression GreaterThan(IExpression expression);
        IExpression GreaterThanOrEqualTo(IExpression expression);
        IExpression LessThan(IExpression expression);
        IExpression LessThanOrEqualTo(IExpression expression);
        IExpression And(IExpression expression);
        IExpression Or(IExpression expression);
        IExpression Like(IExpression expression);
        IExpression Regex(IExpression expression);
        IExpression Is(IExpression expression);
        IExpression IsNot(IExpression expression);
        IExpression In(params IExpression[] expressions);
        IExpression Between(IExpression expression1, IExpression expression2);
        IExpression IsValued();
        IExpression IsNotValued();
    }

    public interface IPropertyExpression : IExpression
    {
        IExpression From(string alias);
    }

    public interface IMetaExpression : IExpression
    {
        IExpression From(string alias);
    }

    public interface ISelectResult
    {
    }

    public interface ISelectResultAs : ISelectResult
    {
        ISelectResult As(string alias);
    }

    public interface ISelectResultFrom : ISelectResult
    {
        ISelectResult From(string alias);
    }

    public interface IDataSource
    {
    }

    public interface IDataSourceAs : IDataSource
    {
        IDataSource As(string alias);
    }

    public interface IJoin
    {
    }

    public interface IJoinOn : IJoin
    {
        IJoin On(IExpression expression);
    }

    public interface IOrdering
    {
    }

    public interface ISortOrder : IOrdering
    {
        IOrdering Ascending();
        IOrdering Descending();
    }

    public interface IQuery : IDisposable
    {
        Parameters Parameters { get; set; }
        IResultSet Execute();
        string Explain();
    }

    public interface IFromRouter
    {
        IFrom From(IDataSource dataSource);
    }

    public interface IJoinRouter
    {
        IJoins Join(params IJoin[] joins);
    }

    public interface IWhereRouter
    {
        IWhere Where(IExpression expression);
    }

    public interface IGroupByRouter
    {
        IGroupBy GroupBy(params IExpression[] expressions);
    }

    public interface IHavingRouter
    {
        IHaving Having(IExpression expression);
    }

    public interface IOrderByRouter
    {
        IOrderBy OrderBy(params IOrdering[] orderings);
    }

    public interface ILimitRouter
    {
        ILimit Limit(IExpression limit);
        ILimit Limit(IExpression limit, IExpression? offset);
    }

    public interface ISelect : IQuery, IFromRouter
    {
    }

    public interface IFrom : IQuery, IJoinRouter, IWhereRouter, IGroupByRouter, IOrderByRouter, ILimitRouter
    {
    }

    public interface IJoins : IQuery, IWhereRouter, IOrderByRouter, ILimitRouter
    {
    }

    public interface IWhere : IQuery, IGroupByRouter, IOrderByRouter, ILimitRouter
    {
    }

    public interface IGroupBy : IQuery, IHavingRouter, IOrderByRouter, ILimitRouter
    {
    }

    public interface IHaving : IQuery, IOrderByRouter, ILimitRouter
    {
    }

    public interface IOrderBy : IQuery, ILimitRouter
    {
    }

    public interface ILimit : IQuery
    {
    }

    /// <summary>Values for the $name parameters of a query.</summary>
    public sealed class Parameters
    {
        internal readonly Dictionary<string, object?> Values = new();

        public Parameters SetValue(string name, object? value) { Values[name] = Couchbase.Lite.Values.ToRaw(value); return this; }
        public Parameters SetString(string name, string? value) => SetValue(name, value);
        public Parameters SetInt(string name, int value) => SetValue(name, value);
        public Parameters SetLong(string name, long value) => SetValue(name, value);
        public Parameters SetDouble(string name, double value) => SetValue(name, value);
        public Parameters SetBoolean(string name, bool value) => SetValue(name, value);
    }

    public static class QueryBuilder
    {
        public static ISelect Select(params ISelectResult[] results) => new BuilderQuery(new QueryDef { Selects = results.Cast<SelectItem>().ToList() });
        public static ISelect SelectDistinct(params ISelectResult[] results) => new BuilderQuery(new QueryDef { Distinct = true, Selects = results.Cast<SelectItem>().ToList() });
    }

    public static class DataSource
    {
        public static IDataSourceAs Database(Database database) => new SourceItem(database, null);
    }

    public static class Expression
    {
        public static IPropertyExpression Property(string property) => new Prop(null, ParsePath(property), false);
        public static IExpression String(string? value) => new Lit(value);
        public static IExpression Int(int value) => new Lit((long)value);
        public static IExpression Long(long value) => new Lit(value);
        public static IExpression Double(double value) => new Lit(value);
        public static IExpression Boolean(bool value) => new Lit(value);
        public static IExpression Value(object? value) => new Lit(Couchbase.Lite.Values.ToRaw(value));
        public static IExpression Not(IExpression expression) => new Unary("NOT", Expr.X(expression));
        public static IExpression Negated(IExpression expression) => new Unary("NOT", Expr.X(expression));
        public static IExpression Parameter(string name) => new ParamRef(name);
        public static IExpression All() => new StarExpr();

        /// <summary>Splits "a.b[0].c" into keys and indexes; "\." keeps a dot inside a key.</summary>
        internal static List<object> ParsePath(string path)
        {
            var parts = new List<object>();
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < path.Length; i++)
            {
                var ch = path[i];
                if (ch == '\\' && i + 1 < path.Length) sb.Append(path[++i]);
                else if (ch == '.' || ch == '[')
                {
                    if (sb.Length > 0) parts.Add(sb.ToString());
                    sb.Clear();
                    if (ch == '[')
                    {
                        var end = path.IndexOf(']', i);
                        parts.Add(int.Parse(path.Substring(i + 1, end - i - 1)));
                        i = end;
                    }
                }
                else sb.Append(ch);
            }
            if (sb.Length > 0 || parts.Count == 0) parts.Add(sb.ToString());
            return parts;
        }
    }

    public static class Meta
    {
        public static IMetaExpression ID => new MetaRef(null, "id");
        public static IMetaExpression Sequence => new MetaRef(null, "sequence");
        public static IMetaExpression IsDeleted => new MetaRef(null, "deleted");
        public static IMetaExpression RevisionID => new MetaRef(null, "revisionID");
    }

    public static class Function
    {
        public static IExpression Count(IExpression expression) => new Func("COUNT", [Expr.X(expression)], false);
        public static IExpression Min(IExpression expression) => new Func("MIN", [Expr.X(expression)], false);
        public static IExpression Max(IExpression expression) => new Func("MAX", [Expr.X(expression)], false);
        public static IExpression Sum(IExpression expression) => new Func("SUM", [Expr.X(expression)], false);
        public static IExpression Avg(IExpression expression) => new Func("AVG", [Expr.X(expression)], false);
        public static IExpression Lower(IExpression expression) => new Func("LOWER", [Expr.X(expression)], false);
        public static IExpression Upper(IExpression expression) => new Func("UPPER", [Expr.X(expression)], false);
        public static IExpression Length(IExpression expression) => new Func("LENGTH", [Expr.X(expression)], false);
        public static IExpression Contains(IExpression expression, IExpression substring) => new Func("CONTAINS", [Expr.X(expression), Expr.X(substring)], false);
    }

    public static class SelectResult
    {
        public static ISelectResultAs Property(string property) => new SelectItem(Expr.X(Query.Expression.Property(property)), null, null);
        public static ISelectResultAs Expression(IExpression expression) => new SelectItem(Expr.X(expression), null, null);
        public static ISelectResultFrom All() => new SelectItem(null, null, null);
    }

    public static class Join
    {
        public static IJoinOn InnerJoin(IDataSource dataSource) => new JoinItem(false, (SourceItem)dataSource, null);
        public static IJoinOn LeftJoin(IDataSource dataSource) => new JoinItem(true, (SourceItem)dataSource, null);
        public static IJoinOn LeftOuterJoin(IDataSource dataSource) => new JoinItem(true, (SourceItem)dataSource, null);
    }

    public static class Ordering
    {
        public static ISortOrder Expression(IExpression expression) => new OrderItem(Expr.X(expression), false);
        public static ISortOrder Property(string property) => new OrderItem(Expr.X(Query.Expression.Property(property)), false);
    }

    /// <summary>A result column: an expression, or * (Expr null) of a source (StarAlias, null = the main one).</summary>
    internal sealed class SelectItem : ISelectResultAs, ISelectResultFrom
    {
        public readonly Expr? Expr;
        public readonly string? StarAlias;
        public readonly string? Alias;
        public SelectItem(Expr? expr, string? starAlias, string? alias) { Expr = expr; StarAlias = starAlias; Alias = alias; }
        public ISelectResult As(string alias) => new SelectItem(Expr, StarAlias, alias);
        public ISelectResult From(string alias) => new SelectItem(Expr, alias, Alias);
        public override string ToString() => (Expr?.ToString() ?? (StarAlias != null ? Couchbase.Lite.Query.Expr.Quote(StarAlias) + ".*" : "*")) + (Alias != null ? " AS " + Couchbase.Lite.Query.Expr.Quote(Alias) : "");
    }

    internal sealed class SourceItem : IDataSourceAs
    {
        public readonly Database Db;
        public readonly string? Alias;
        public SourceItem(Database db, string? alias) { Db = db; Alias = alias; }
        public string Name => Alias ?? Db.Name;
        public IDataSource As(string alias) => new SourceItem(Db, alias);
        public override string ToString() => Expr.Quote(Db.Name) + " AS " + Expr.Quote(Name);
    }

    internal sealed class JoinItem : IJoinOn
    {
        public readonly bool LeftOuter;
        public readonly SourceItem Source;
        public readonly Expr? On_;
        public JoinItem(bool leftOuter, SourceItem source, Expr? on) { LeftOuter = leftOuter; Source = source; On_ = on; }
        public IJoin On(IExpression expression) => new JoinItem(LeftOuter, Source, Expr.X(expression));
        public override string ToString() => (LeftOuter ? "LEFT OUTER JOIN " : "INNER JOIN ") + Source + (On_ != null ? " ON " + On_ : "");
    }

    internal sealed class OrderItem : ISortOrder
    {
        public readonly Expr E;
        public readonly bool Desc;
        public OrderItem(Expr e, bool desc) { E = e; Desc = desc; }
        public IOrdering Ascending() => new OrderItem(E, false);
        public IOrdering Descending() => new OrderItem(E, true);
        public override string ToString() => E + (Desc ? " DESC" : " ASC");
    }

    /// <summary>Every router of the builder; each step returns a new query over a copied definition.</summary>
    internal sealed class BuilderQuery : QueryImpl, ISelect, IFrom, IJoins, IWhere, IGroupBy, IHaving, IOrderBy, ILimit
    {
        public BuilderQuery(QueryDef def) : base(def)
        {
        }

        private BuilderQuery With(Action<QueryDef> change)
        {
            var def = Def.Clone();
            change(def);
            return new BuilderQuery(def);
        }

        public IFrom From(IDataSource dataSource) => With(d => d.From = (SourceItem)dataSource);
        public IJoins Join(params IJoin[] joins) => With(d => d.Joins.AddRange(joins.Cast<JoinItem>()));
        public IWhere Where(IExpression expression) => With(d => d.Where = Expr.X(expression));
        public IGroupBy GroupBy(params IExpression[] expressions) => With(d => d.GroupBy.AddRange(expressions.Select(Expr.X)));
        public IHaving Having(IExpression expression) => With(d => d.Having = Expr.X(expression));
        public IOrderBy OrderBy(params IOrdering[] orderings) => With(d => d.OrderBy.AddRange(orderings.Cast<OrderItem>()));
        public ILimit Limit(IExpression limit) => Limit(limit, null);
        public ILimit Limit(IExpression limit, IExpression? offset) => With(d => { d.Limit = Expr.X(limit); d.Offset = offset != null ? Expr.X(offset) : null; });
    }
}
