// Stand-in for the Couchbase Lite .NET library, written from the project's callers (not from the maker's code).
// The query builder: it builds the same query tree (QueryDef) that the N1QL parser builds.
namespace Couchbase.Lite.Query
{
    /// <summary>
    /// Only these seven operators exist on this stub's IExpression, whereas Couchbase Lite's
    /// IExpression also has others, such as LessThan, Like, Add and Between.
    /// </summary>
    public interface IExpression
    {
        IExpression EqualTo(IExpression expression);
        IExpression GreaterThan(IExpression expression);
        IExpression And(IExpression expression);
        IExpression Or(IExpression expression);
        IExpression In(params IExpression[] expressions);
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
        /// <summary>
        /// Only Ascending is offered here, whereas Couchbase Lite's ISortOrder also has Descending.
        /// </summary>
        IOrdering Ascending();
    }

    public interface IQuery : IDisposable
    {
        Parameters Parameters { get; }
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

    public interface IOrderByRouter
    {
        IOrderBy OrderBy(params IOrdering[] orderings);
    }

    public interface ILimitRouter
    {
        /// <summary>
        /// This stub has only the two-argument Limit, with null meaning no offset, whereas
        /// Couchbase Lite also has a Limit that takes the limit alone.
        /// </summary>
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

    public interface IGroupBy : IQuery, IOrderByRouter, ILimitRouter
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

        /// <summary>
        /// Only strings can be bound here, whereas Couchbase Lite's Parameters also has setters for
        /// other types, such as SetInt, SetBoolean and SetValue.
        /// </summary>
        public Parameters SetString(string name, string? value) { Values[name] = value; return this; }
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
        public static IExpression Not(IExpression expression) => new Unary("NOT", Expr.X(expression));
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
        /// <summary>
        /// Only ID is offered here, whereas Couchbase Lite's Meta also has Sequence, IsDeleted,
        /// Expiration and RevisionID.
        /// </summary>
        public static IMetaExpression ID => new MetaRef(null, "id");
    }

    public static class Function
    {
        /// <summary>
        /// Only COUNT and LENGTH exist here, whereas Couchbase Lite's Function also has Avg, Sum,
        /// Min, Max, Lower, Upper and others.
        /// </summary>
        public static IExpression Count(IExpression expression) => new Func("COUNT", [Expr.X(expression)]);
        public static IExpression Length(IExpression expression) => new Func("LENGTH", [Expr.X(expression)]);
    }

    public static class SelectResult
    {
        /// <summary>
        /// A result cannot be renamed here and there is no All(), whereas Couchbase Lite's
        /// SelectResult also has All() and returns an ISelectResultAs with As(alias).
        /// </summary>
        public static ISelectResult Property(string property) => new SelectItem(Expr.X(Query.Expression.Property(property)), null);
        public static ISelectResult Expression(IExpression expression) => new SelectItem(Expr.X(expression), null);
    }

    public static class Join
    {
        public static IJoinOn InnerJoin(IDataSource dataSource) => new JoinItem(false, (SourceItem)dataSource, null);
    }

    public static class Ordering
    {
        public static ISortOrder Expression(IExpression expression) => new OrderItem(Expr.X(expression), false);
    }

    /// <summary>A result column: an expression [AS alias].</summary>
    internal sealed class SelectItem : ISelectResult
    {
        public readonly Expr Expr;
        public readonly string? Alias;
        public SelectItem(Expr expr, string? alias) { Expr = expr; Alias = alias; }
        public override string ToString() => Expr + (Alias != null ? " AS " + Couchbase.Lite.Query.Expr.Quote(Alias) : "");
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
        public override string ToString() => E + (Desc ? " DESC" : " ASC");
    }

    /// <summary>Every router of the builder; each step returns a new query over a copied definition.</summary>
    internal sealed class BuilderQuery : QueryImpl, ISelect, IFrom, IJoins, IWhere, IGroupBy, IOrderBy, ILimit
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
        public IOrderBy OrderBy(params IOrdering[] orderings) => With(d => d.OrderBy.AddRange(orderings.Cast<OrderItem>()));
        public ILimit Limit(IExpression limit, IExpression? offset) => With(d => { d.Limit = Expr.X(limit); d.Offset = offset != null ? Expr.X(offset) : null; });
    }
}
