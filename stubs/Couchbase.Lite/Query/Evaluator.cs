// Stand-in for the Couchbase Lite .NET library, written from the project's callers (not from the maker's code).
// The query tree (QueryDef) and its evaluation over the stored documents: scan, joins, WHERE,
// GROUP BY / aggregates, HAVING, projection, DISTINCT, ORDER BY, OFFSET / LIMIT; and Explain().
using System.Text;

namespace Couchbase.Lite.Query
{
    internal sealed class QueryDef
    {
        public bool Distinct;
        public List<SelectItem> Selects = new();
        public SourceItem? From;
        public List<JoinItem> Joins = new();
        public Expr? Where;
        public List<Expr> GroupBy = new();
        public Expr? Having;
        public List<OrderItem> OrderBy = new();
        public Expr? Limit, Offset;

        public QueryDef Clone()
        {
            var c = (QueryDef)MemberwiseClone();
            c.Selects = new(Selects);
            c.Joins = new(Joins);
            c.GroupBy = new(GroupBy);
            c.OrderBy = new(OrderBy);
            return c;
        }

        public IEnumerable<Expr> AllExprs() =>
            Selects.Select(s => s.Expr)
                .Concat(Joins.Where(j => j.On_ != null).Select(j => j.On_!))
                .Concat(Where != null ? [Where] : [])
                .Concat(GroupBy)
                .Concat(Having != null ? [Having] : [])
                .Concat(OrderBy.Select(o => o.E));

        public override string ToString()
        {
            var sb = new StringBuilder("SELECT ");
            if (Distinct) sb.Append("DISTINCT ");
            sb.Append(string.Join(", ", Selects));
            if (From != null) sb.Append(" FROM ").Append(From);
            foreach (var j in Joins) sb.Append(' ').Append(j);
            if (Where != null) sb.Append(" WHERE ").Append(Where);
            if (GroupBy.Count > 0) sb.Append(" GROUP BY ").Append(string.Join(", ", GroupBy));
            if (Having != null) sb.Append(" HAVING ").Append(Having);
            if (OrderBy.Count > 0) sb.Append(" ORDER BY ").Append(string.Join(", ", OrderBy));
            if (Limit != null) sb.Append(" LIMIT ").Append(Limit);
            if (Offset != null) sb.Append(" OFFSET ").Append(Offset);
            return sb.ToString();
        }
    }

    /// <summary>What one execution knows: the sources by alias, the main alias and the parameters.</summary>
    internal sealed class QueryRun
    {
        public required Dictionary<string, Database> Sources;
        public required Dictionary<string, object?> Params;
        public Database DbOf(string alias) => Sources.TryGetValue(alias, out var db) ? db : Sources.Values.First();
    }

    internal class QueryImpl : IQuery
    {
        internal readonly QueryDef Def;
        private bool disposed;

        public QueryImpl(QueryDef def)
        {
            Def = def;
        }

        public Parameters Parameters { get; } = new();

        public void Dispose()
        {
            disposed = true;
        }

        /// <summary>Column names: AS name; a property's last key; META().x gives x; else $N (N = column position).</summary>
        internal static List<string> ColumnNames(QueryDef def)
        {
            var names = new List<string>();
            var aliases = Aliases(def);
            for (int i = 0; i < def.Selects.Count; i++)
            {
                var s = def.Selects[i];
                var name = s.Alias ?? s.Expr switch
                {
                    Prop p => p.Resolve(def.From!.Name, aliases).path.OfType<string>().LastOrDefault() ?? p.LastKey,
                    MetaRef m => m.Field,
                    _ => "$" + (i + 1),
                };
                names.Add(name);
            }
            return names;
        }

        private static HashSet<string> Aliases(QueryDef def) => [def.From!.Name, .. def.Joins.Select(j => j.Source.Name)];

        /// <summary>
        /// Execute runs the whole query in memory over the database's records, taking the clauses
        /// one after another, whereas Couchbase Lite translates the query into SQLite and runs it
        /// there.
        /// </summary>
        public IResultSet Execute()
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            var def = Def;
            if (def.From == null) throw new CouchbaseLiteException("A query needs a FROM source.");
            var main = def.From.Name;
            var run = new QueryRun
            {
                Sources = new() { [main] = def.From.Db },
                Params = new(Parameters.Values),
            };
            foreach (var j in def.Joins) run.Sources[j.Source.Name] = j.Source.Db;
            Ctx NewCtx(Dictionary<string, DocRecord?> row) => new() { Run = run, MainAlias = main, Row = row };

            // Tombstones are seen only by a query whose WHERE or ON mentions META().deleted.
            var withDeleted = new[] { def.Where }.Concat(def.Joins.Select(j => j.On_)).OfType<Expr>()
                .SelectMany(e => e.Walk()).Any(e => e is MetaRef m && m.Field == "deleted");

            var rows = def.From.Db.Records(withDeleted).Select(r => new Dictionary<string, DocRecord?> { [main] = r }).ToList();
            foreach (var j in def.Joins)
            {
                var right = j.Source.Db.Records(withDeleted);
                var joined = new List<Dictionary<string, DocRecord?>>();
                foreach (var row in rows)
                {
                    var matched = false;
                    foreach (var r in right)
                    {
                        var nr = new Dictionary<string, DocRecord?>(row) { [j.Source.Name] = r };
                        if (j.On_ == null || Expr.Truth(j.On_.Eval(NewCtx(nr))))
                        {
                            joined.Add(nr);
                            matched = true;
                        }
                    }
                    if (!matched && j.LeftOuter) joined.Add(new Dictionary<string, DocRecord?>(row) { [j.Source.Name] = null });
                }
                rows = joined;
            }
            if (def.Where != null) rows = rows.Where(r => Expr.Truth(def.Where.Eval(NewCtx(r)))).ToList();

            // One context per output row: a document row, or a group of rows when aggregating.
            var aggregate = def.GroupBy.Count > 0 || def.Selects.Select(s => s.Expr)
                .Concat(def.Having != null ? [def.Having] : []).Concat(def.OrderBy.Select(o => o.E))
                .SelectMany(e => e.Walk()).Any(e => e is Func f && f.IsAggregate);
            var ctxs = new List<Ctx>();
            if (!aggregate)
            {
                ctxs.AddRange(rows.Select(NewCtx));
            }
            else if (def.GroupBy.Count == 0)
            {
                var c = NewCtx(rows.FirstOrDefault() ?? new());
                c.Group = rows;
                ctxs.Add(c);
            }
            else
            {
                var groups = new Dictionary<string, (List<object?> key, List<Dictionary<string, DocRecord?>> rows)>();
                foreach (var r in rows)
                {
                    var key = def.GroupBy.Select(g => g.Eval(NewCtx(r))).ToList();
                    var text = KeyText(key);
                    if (!groups.TryGetValue(text, out var g)) groups[text] = g = (key, new());
                    g.rows.Add(r);
                }
                foreach (var g in groups.Values.OrderBy(g => g.key, Comparer<List<object?>>.Create(Expr.Compare)))
                {
                    var c = NewCtx(g.rows[0]);
                    c.Group = g.rows;
                    ctxs.Add(c);
                }
            }

            var names = ColumnNames(def);
            var output = new List<(Ctx ctx, List<object?> values)>();
            var seen = new HashSet<string>();
            foreach (var c in ctxs)
            {
                var values = def.Selects.Select(s => s.Expr.Eval(c)).ToList();
                c.Columns = new();
                for (int i = 0; i < names.Count; i++) c.Columns.TryAdd(names[i], values[i]);
                if (def.Having != null && !Expr.Truth(def.Having.Eval(c))) continue;
                if (def.Distinct && !seen.Add(KeyText(values))) continue;
                output.Add((c, values));
            }

            if (def.OrderBy.Count > 0)
            {
                var keyed = output.Select(o => (o, keys: def.OrderBy.Select(x => x.E.Eval(o.ctx)).ToList())).ToList();
                output = keyed.OrderBy(k => k.keys, Comparer<List<object?>>.Create((a, b) =>
                {
                    for (int i = 0; i < a.Count; i++)
                    {
                        var r = Expr.Compare(a[i], b[i]);
                        if (r != 0) return def.OrderBy[i].Desc ? -r : r;
                    }
                    return 0;
                })).Select(k => k.o).ToList();
            }

            var emptyCtx = NewCtx(new());
            IEnumerable<(Ctx ctx, List<object?> values)> paged = output;
            if (def.Offset != null) paged = paged.Skip((int)Math.Max(0, Values.ToLong(def.Offset.Eval(emptyCtx))));
            if (def.Limit != null) paged = paged.Take((int)Math.Max(0, Values.ToLong(def.Limit.Eval(emptyCtx))));
            return new ResultSet(paged.Select(o => new Result(names, o.values, def.From.Db)).ToList());
        }

        /// <summary>Text that tells lists of values apart (GROUP BY keys, DISTINCT rows); MISSING differs from NULL.</summary>
        private static string KeyText(List<object?> values)
        {
            return string.Join("\u0001", values.Select(v => Expr.IsMissing(v) ? "\u0002" : Values.ToJson(v)));
        }

        /// <summary>The parsed query, then per source the index used (a value index whose first key is tested by = in WHERE) or SCAN.</summary>
        public string Explain()
        {
            // Explain here prints the query text, one INDEX or SCAN line per source and any FTS
            // lines, whereas Couchbase Lite's Explain gives the generated SQLite statement and
            // SQLite's query plan.
            var def = Def;
            if (def.From == null) throw new CouchbaseLiteException("A query needs a FROM source.");
            var sb = new StringBuilder();
            sb.AppendLine(def.ToString());
            var aliases = Aliases(def);
            var equalities = new List<(string alias, string path)>();
            void Conjuncts(Expr? e)
            {
                if (e is Binary { Op: "AND" } and) { Conjuncts(and.L); Conjuncts(and.R); }
                else if (e is Binary { Op: "=" } eq)
                {
                    foreach (var side in new[] { eq.L, eq.R })
                    {
                        if (side is Prop p)
                        {
                            var (a, path) = p.Resolve(def.From.Name, aliases);
                            equalities.Add((a, Prop.PathText(path)));
                        }
                    }
                }
            }
            Conjuncts(def.Where);
            foreach (var (name, db, kind) in new[] { (def.From.Name, def.From.Db, "FROM") }
                .Concat(def.Joins.Select(j => (j.Source.Name, j.Source.Db, j.LeftOuter ? "LEFT OUTER JOIN" : "INNER JOIN"))))
            {
                // An index is chosen here only when it is a value index whose first key is tested
                // with = in WHERE, whereas in Couchbase Lite SQLite's planner makes the choice and
                // can also use an index for other cases, such as range tests.
                var index = db.IndexList().Where(ix => !ix.FullText && ix.Parsed.Count > 0 && ix.Parsed[0] is Prop p
                        && equalities.Contains((name, Prop.PathText(p.Path))))
                    .Select(ix => ix.Name).FirstOrDefault();
                sb.AppendLine($"{kind} {Expr.Quote(db.Name)} AS {Expr.Quote(name)}: {(index != null ? "INDEX " + index : "SCAN")}");
            }
            foreach (var f in def.AllExprs().SelectMany(e => e.Walk()).OfType<FtsExpr>())
            {
                sb.AppendLine($"FTS {f.Index}");
            }
            return sb.ToString();
        }
    }
}
