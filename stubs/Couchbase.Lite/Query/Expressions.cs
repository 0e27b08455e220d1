// Stand-in for the Couchbase Lite .NET library, written from the project's callers (not from the maker's code).
// The one expression tree, built by the query builder or by the N1QL parser, and its evaluation with
// N1QL's NULL / MISSING rules. Values are the raw model of Values.cs; MISSING is Values.Missing.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Couchbase.Lite.Query
{
    /// <summary>Evaluation context: the current row (alias to document, null = MISSING side of an outer join).</summary>
    internal sealed class Ctx
    {
        public required QueryRun Run;
        public required string MainAlias;
        public Dictionary<string, DocRecord?> Row = new();
        public List<Dictionary<string, DocRecord?>>? Group;
        public Dictionary<string, object?>? Vars;
        public Dictionary<string, object?>? Columns;

        public Ctx With(Dictionary<string, DocRecord?> row) => new() { Run = Run, MainAlias = MainAlias, Row = row, Vars = Vars };
    }

    internal abstract class Expr : IExpression
    {
        public abstract object? Eval(Ctx c);
        public virtual IEnumerable<Expr> Children => [];

        public IEnumerable<Expr> Walk() => new[] { this }.Concat(Children.SelectMany(x => x.Walk()));

        internal static Expr X(IExpression e) => (Expr)e;

        public IExpression EqualTo(IExpression e) => new Binary("=", this, X(e));
        public IExpression GreaterThan(IExpression e) => new Binary(">", this, X(e));
        public IExpression And(IExpression e) => new Binary("AND", this, X(e));
        public IExpression Or(IExpression e) => new Binary("OR", this, X(e));
        public IExpression In(params IExpression[] e) => new InExpr(this, new ArrayLit(e.Select(X).ToList()), false);
        public IExpression IsValued() => new IsExpr(this, "VALUED", false);
        public IExpression IsNotValued() => new IsExpr(this, "VALUED", true);

        // ---- shared value helpers ----

        public static bool IsMissing(object? v) => ReferenceEquals(v, Values.Missing);

        /// <summary>A condition holds only when it is TRUE (numbers and strings count by their truthiness).</summary>
        public static bool Truth(object? v) => v switch
        {
            bool b => b,
            long l => l != 0,
            double d => d != 0 && !double.IsNaN(d),
            string s => s.Length > 0,
            List<object?> l => l.Count > 0,
            Dictionary<string, object?> d => d.Count > 0,
            _ => false,
        };

        /// <summary>Three-valued boolean: true, false, null (NULL) or Missing.</summary>
        public static object? Bool3(object? v) => IsMissing(v) || v == null ? v : Truth(v);

        private static int TypeRank(object? v) => v switch
        {
            _ when IsMissing(v) => 0,
            null => 1,
            bool => 2,
            long or double => 3,
            string => 4,
            List<object?> => 5,
            _ => 6,
        };

        /// <summary>Collation: MISSING &lt; NULL &lt; FALSE &lt; TRUE &lt; numbers &lt; strings &lt; arrays &lt; objects.</summary>
        public static int Compare(object? a, object? b)
        {
            int ra = TypeRank(a), rb = TypeRank(b);
            if (ra != rb) return ra.CompareTo(rb);
            switch (a)
            {
                case bool x: return x.CompareTo((bool)b!);
                case long x when b is long y: return x.CompareTo(y);
                case long or double: return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
                case string x: return string.CompareOrdinal(x, (string)b!);
                case List<object?> x:
                    {
                        var y = (List<object?>)b!;
                        for (int i = 0; i < Math.Min(x.Count, y.Count); i++)
                        {
                            var r = Compare(x[i], y[i]);
                            if (r != 0) return r;
                        }
                        return x.Count.CompareTo(y.Count);
                    }
                case Dictionary<string, object?> x:
                    {
                        var y = (Dictionary<string, object?>)b!;
                        if (x.Count != y.Count) return x.Count.CompareTo(y.Count);
                        var kx = x.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
                        var ky = y.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
                        for (int i = 0; i < kx.Count; i++)
                        {
                            var r = string.CompareOrdinal(kx[i], ky[i]);
                            if (r == 0) r = Compare(x[kx[i]], y[ky[i]]);
                            if (r != 0) return r;
                        }
                        return 0;
                    }
                default: return 0;
            }
        }

        public static string Quote(string name) => "`" + name.Replace("`", "``") + "`";

        public static string Literal(object? v) => v switch
        {
            _ when IsMissing(v) => "MISSING",
            null => "NULL",
            bool b => b ? "TRUE" : "FALSE",
            string s => "'" + s.Replace("'", "''") + "'",
            long l => l.ToString(CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            _ => Values.ToJson(v),
        };
    }

    internal sealed class Lit : Expr
    {
        public readonly object? Value;
        public Lit(object? value) { Value = value; }
        public override object? Eval(Ctx c) => Value;
        public override string ToString() => Literal(Value);
    }

    internal sealed class ParamRef : Expr
    {
        public readonly string Name;
        public ParamRef(string name) { Name = name; }
        public override object? Eval(Ctx c) => c.Run.Params.TryGetValue(Name, out var v) ? v : null;
        public override string ToString() => "$" + Name;
    }

    /// <summary>`*` of COUNT(*) (Expression.All()).</summary>
    internal sealed class StarExpr : Expr
    {
        public override object? Eval(Ctx c) => true;
        public override string ToString() => "*";
    }

    /// <summary>A property path (keys and array indexes) on a source, a bound variable or a result alias.</summary>
    internal sealed class Prop : Expr, IPropertyExpression
    {
        public readonly string? Alias;
        public readonly List<object> Path;
        /// <summary>Parsed from N1QL text: a first path key naming a source alias is that source.</summary>
        public readonly bool FromText;

        public Prop(string? alias, List<object> path, bool fromText)
        {
            Alias = alias;
            Path = path;
            FromText = fromText;
        }

        public IExpression From(string alias) => new Prop(alias, Path, false);

        /// <summary>The source alias this path reads and the path below the document.</summary>
        public (string alias, List<object> path) Resolve(string mainAlias, ICollection<string> aliases)
        {
            if (Alias != null) return (Alias, Path);
            if (FromText && Path[0] is string a0 && aliases.Contains(a0)) return (a0, Path.Skip(1).ToList());
            return (mainAlias, Path);
        }

        public string LastKey => Path.OfType<string>().LastOrDefault() ?? "";

        public override object? Eval(Ctx c)
        {
            if (Alias == null && Path[0] is string first)
            {
                if (c.Vars != null && c.Vars.TryGetValue(first, out var v)) return Walk(v, Path, 1);
                if (c.Columns != null && Path.Count == 1 && c.Columns.TryGetValue(first, out var col)) return col;
            }
            var (alias, path) = Resolve(c.MainAlias, c.Row.Keys);
            if (!c.Row.TryGetValue(alias, out var rec) || rec == null) return Values.Missing;
            return Walk(rec.Body, path, 0);
        }

        public static object? Walk(object? v, List<object> path, int start)
        {
            for (int i = start; i < path.Count; i++)
            {
                if (path[i] is string key)
                {
                    if (v is not Dictionary<string, object?> d || !d.TryGetValue(key, out v)) return Values.Missing;
                }
                else
                {
                    var idx = (int)path[i];
                    if (v is not List<object?> l) return Values.Missing;
                    if (idx < 0) idx += l.Count;
                    if (idx < 0 || idx >= l.Count) return Values.Missing;
                    v = l[idx];
                }
            }
            return v;
        }

        public static string PathText(List<object> path) =>
            string.Concat(path.Select((p, i) => p is string s ? (i == 0 ? "" : ".") + Quote(s) : $"[{p}]"));

        public override string ToString() => (Alias != null ? Quote(Alias) + "." : "") + PathText(Path);
    }

    internal sealed class MetaRef : Expr, IMetaExpression
    {
        public readonly string? Alias;
        public readonly string Field; // id, deleted

        public MetaRef(string? alias, string field)
        {
            Alias = alias;
            Field = field;
        }

        public IExpression From(string alias) => new MetaRef(alias, Field);

        public override object? Eval(Ctx c)
        {
            if (!c.Row.TryGetValue(Alias ?? c.MainAlias, out var rec) || rec == null) return Values.Missing;
            return Field == "id" ? rec.Id : rec.Deleted;
        }

        public override string ToString() => $"META({(Alias != null ? Quote(Alias) : "")}).{Field}";
    }

    internal sealed class Unary : Expr
    {
        public readonly string Op; // NOT, -
        public readonly Expr E;
        public Unary(string op, Expr e) { Op = op; E = e; }
        public override IEnumerable<Expr> Children => [E];

        public override object? Eval(Ctx c)
        {
            var v = E.Eval(c);
            if (IsMissing(v) || v == null) return v;
            if (Op == "NOT") return !Truth(v);
            return v switch { long l => -l, double d => -d, _ => null };
        }

        public override string ToString() => Op == "NOT" ? $"NOT ({E})" : $"-({E})";
    }

    internal sealed class Binary : Expr
    {
        private static readonly ConcurrentDictionary<string, Regex> likeCache = new();
        public readonly string Op;
        public readonly Expr L, R;
        public Binary(string op, Expr l, Expr r) { Op = op; L = l; R = r; }
        public override IEnumerable<Expr> Children => [L, R];

        public override object? Eval(Ctx c)
        {
            switch (Op)
            {
                case "AND":
                    {
                        var a = Bool3(L.Eval(c));
                        if (a is false) return false;
                        var b = Bool3(R.Eval(c));
                        if (b is false) return false;
                        if (IsMissing(a) || IsMissing(b)) return Values.Missing;
                        if (a == null || b == null) return null;
                        return true;
                    }
                case "OR":
                    {
                        var a = Bool3(L.Eval(c));
                        if (a is true) return true;
                        var b = Bool3(R.Eval(c));
                        if (b is true) return true;
                        if (a == null || b == null) return null;
                        if (IsMissing(a) || IsMissing(b)) return Values.Missing;
                        return false;
                    }
            }
            var l = L.Eval(c);
            var r = R.Eval(c);
            if (IsMissing(l) || IsMissing(r)) return Values.Missing;
            if (l == null || r == null) return null;
            switch (Op)
            {
                case "=": return Compare(l, r) == 0;
                case "!=": return Compare(l, r) != 0;
                case "<": return Compare(l, r) < 0;
                case "<=": return Compare(l, r) <= 0;
                case ">": return Compare(l, r) > 0;
                case ">=": return Compare(l, r) >= 0;
                case "LIKE": return l is string s && r is string p ? LikeRegex(p).IsMatch(s) : null;
                default: return Arith(Op, l, r);
            }
        }

        private static object? Arith(string op, object l, object r)
        {
            if (l is long a && r is long b)
            {
                switch (op)
                {
                    case "+": return a + b;
                    case "-": return a - b;
                    case "*": return a * b;
                    case "/": return b == 0 ? null : a % b == 0 ? a / b : (double)a / b;
                    case "%": return b == 0 ? null : a % b;
                }
            }
            if ((l is long || l is double) && (r is long || r is double))
            {
                double x = Values.ToDouble(l), y = Values.ToDouble(r);
                switch (op)
                {
                    case "+": return x + y;
                    case "-": return x - y;
                    case "*": return x * y;
                    case "/": return y == 0 ? null : x / y;
                    case "%": return y == 0 ? null : x % y;
                }
            }
            return null;
        }

        /// <summary>LIKE pattern: % any run, _ one character, \ escapes the next; case-sensitive.</summary>
        public static Regex LikeRegex(string pattern)
        {
            return likeCache.GetOrAdd(pattern, p =>
            {
                var sb = new StringBuilder("^");
                for (int i = 0; i < p.Length; i++)
                {
                    var ch = p[i];
                    if (ch == '\\' && i + 1 < p.Length) sb.Append(System.Text.RegularExpressions.Regex.Escape(p[++i].ToString()));
                    else if (ch == '%') sb.Append(".*");
                    else if (ch == '_') sb.Append('.');
                    else sb.Append(System.Text.RegularExpressions.Regex.Escape(ch.ToString()));
                }
                return new Regex(sb.Append('$').ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant);
            });
        }

        public override string ToString() => $"({L} {Op} {R})";
    }

    internal sealed class IsExpr : Expr
    {
        public readonly Expr E;
        public readonly string Kind; // NULL, MISSING, VALUED
        public readonly bool Negated;
        public IsExpr(Expr e, string kind, bool negated) { E = e; Kind = kind; Negated = negated; }
        public override IEnumerable<Expr> Children => [E];

        public override object? Eval(Ctx c)
        {
            var v = E.Eval(c);
            switch (Kind)
            {
                case "NULL": return IsMissing(v) ? Values.Missing : (v == null) != Negated;
                case "MISSING": return IsMissing(v) != Negated;
                default: return (!IsMissing(v) && v != null) != Negated;
            }
        }

        public override string ToString() => $"({E} IS {(Negated ? "NOT " : "")}{Kind})";
    }

    internal sealed class InExpr : Expr
    {
        public readonly Expr E, List;
        public readonly bool Negated;
        public InExpr(Expr e, Expr list, bool negated) { E = e; List = list; Negated = negated; }
        public override IEnumerable<Expr> Children => [E, List];

        public override object? Eval(Ctx c)
        {
            var v = E.Eval(c);
            var list = List.Eval(c);
            if (IsMissing(v) || IsMissing(list)) return Values.Missing;
            if (v == null || list is not List<object?> items) return null;
            var found = items.Any(x => !IsMissing(x) && x != null && Compare(v, x) == 0);
            return found != Negated;
        }

        public override string ToString() => $"({E} {(Negated ? "NOT " : "")}IN {List})";
    }

    internal sealed class BetweenExpr : Expr
    {
        public readonly Expr E, Lo, Hi;
        public readonly bool Negated;
        public BetweenExpr(Expr e, Expr lo, Expr hi, bool negated) { E = e; Lo = lo; Hi = hi; Negated = negated; }
        public override IEnumerable<Expr> Children => [E, Lo, Hi];

        public override object? Eval(Ctx c)
        {
            object?[] v = [E.Eval(c), Lo.Eval(c), Hi.Eval(c)];
            if (v.Any(IsMissing)) return Values.Missing;
            if (v.Any(x => x == null)) return null;
            return (Compare(v[0], v[1]) >= 0 && Compare(v[0], v[2]) <= 0) != Negated;
        }

        public override string ToString() => $"({E} {(Negated ? "NOT " : "")}BETWEEN {Lo} AND {Hi})";
    }

    internal sealed class ArrayLit : Expr
    {
        public readonly List<Expr> Items;
        public ArrayLit(List<Expr> items) { Items = items; }
        public override IEnumerable<Expr> Children => Items;
        public override object? Eval(Ctx c) => Items.Select(x => x.Eval(c)).Select(x => IsMissing(x) ? null : x).ToList();
        public override string ToString() => "[" + string.Join(", ", Items) + "]";
    }

    internal sealed class CaseExpr : Expr
    {
        public readonly List<(Expr when, Expr then)> Whens;
        public readonly Expr Else;
        public CaseExpr(List<(Expr, Expr)> whens, Expr @else) { Whens = whens; Else = @else; }

        public override IEnumerable<Expr> Children => Whens.SelectMany(w => new[] { w.when, w.then }).Append(Else);

        public override object? Eval(Ctx c)
        {
            foreach (var (when, then) in Whens)
            {
                if (Truth(when.Eval(c))) return then.Eval(c);
            }
            return Else.Eval(c);
        }

        public override string ToString() => "CASE " + string.Concat(Whens.Select(w => $"WHEN {w.when} THEN {w.then} ")) + $"ELSE {Else} END";
    }

    /// <summary>ANY v IN array SATISFIES condition END.</summary>
    internal sealed class AnyExpr : Expr
    {
        public readonly string Var;
        public readonly Expr Array, Cond;
        public AnyExpr(string var, Expr array, Expr cond) { Var = var; Array = array; Cond = cond; }
        public override IEnumerable<Expr> Children => [Array, Cond];

        public override object? Eval(Ctx c)
        {
            var arr = Array.Eval(c);
            if (IsMissing(arr) || arr == null) return arr;
            if (arr is not List<object?> items) return false;
            var vars = c.Vars != null ? new Dictionary<string, object?>(c.Vars) : new Dictionary<string, object?>();
            var inner = new Ctx { Run = c.Run, MainAlias = c.MainAlias, Row = c.Row, Group = c.Group, Columns = c.Columns, Vars = vars };
            foreach (var item in items)
            {
                vars[Var] = item;
                if (Truth(Cond.Eval(inner))) return true;
            }
            return false;
        }

        public override string ToString() => $"ANY {Var} IN {Array} SATISFIES {Cond} END";
    }

    /// <summary>MATCH(index, text) over a full-text index of the source's database.</summary>
    internal sealed class FtsExpr : Expr
    {
        public readonly string? Alias;
        public readonly string Index;
        public readonly Expr Text;
        public FtsExpr(string? alias, string index, Expr text) { Alias = alias; Index = index; Text = text; }
        public override IEnumerable<Expr> Children => [Text];

        public static List<string> Words(string text)
        {
            var words = new List<string>();
            var sb = new StringBuilder();
            foreach (var ch in text + " ")
            {
                if (char.IsLetterOrDigit(ch) || ch == '*') sb.Append(char.ToLowerInvariant(ch));
                else if (sb.Length > 0)
                {
                    words.Add(sb.ToString());
                    sb.Clear();
                }
            }
            return words;
        }

        public override object? Eval(Ctx c)
        {
            var alias = Alias ?? c.MainAlias;
            if (!c.Row.TryGetValue(alias, out var rec) || rec == null) return Values.Missing;
            var ix = c.Run.DbOf(alias).FindIndex(Index);
            if (ix == null || !ix.FullText) throw new CouchbaseLiteException($"No full-text index '{Index}'.");
            var docCtx = new Ctx { Run = c.Run, MainAlias = alias, Row = new() { [alias] = rec } };
            var texts = new List<string>();
            foreach (var e in ix.Parsed) Collect(e.Eval(docCtx), texts);
            var words = texts.SelectMany(t => Words(t)).Select(w => w.Replace("*", "")).ToList();
            var query = Text.Eval(c) as string ?? "";
            var terms = Words(query).Where(t => t.Trim('*').Length > 0).ToList();
            // A query term matches an index word exactly, or as a prefix when it ends in *, with
            // no stemming, whereas Couchbase Lite's full-text search runs on SQLite FTS and by
            // default stems words for the index's language.
            bool Hit(string w, string t) => t.EndsWith('*') ? w.StartsWith(t.TrimEnd('*'), StringComparison.Ordinal) : w == t.Replace("*", "");
            return terms.Count > 0 && terms.All(t => words.Any(w => Hit(w, t)));
        }

        private static void Collect(object? v, List<string> texts)
        {
            if (v is string s) texts.Add(s);
            else if (v is List<object?> l) foreach (var x in l) Collect(x, texts);
        }

        public override string ToString() => $"MATCH({(Alias != null ? Quote(Alias) + "." : "")}{Quote(Index)}, {Text})";
    }
}
