// Stand-in for the Couchbase Lite .NET library, written from the project's callers (not from the maker's code).
// Function calls of the expression tree: the aggregate COUNT and the scalar functions LENGTH and CONTAINS.
namespace Couchbase.Lite.Query
{
    internal sealed class Func : Expr
    {
        public readonly string Name;
        public readonly List<Expr> Args;

        public Func(string name, List<Expr> args)
        {
            Name = name.ToUpperInvariant();
            Args = args;
            if (Name is not ("COUNT" or "LENGTH" or "CONTAINS")) throw new CouchbaseLiteException($"Unknown function {name}().");
        }

        public bool IsAggregate => Name == "COUNT";
        public override IEnumerable<Expr> Children => Args;

        public override object? Eval(Ctx c)
        {
            if (IsAggregate) return Count(c);
            var a = Args.Select(x => x.Eval(c)).ToList();
            if (a.Any(IsMissing)) return Values.Missing;
            var v = a.Count > 0 ? a[0] : Values.Missing;
            if (Name == "LENGTH") return v is string s ? (long)s.Length : null;
            return v is string text && a.Count > 1 && a[1] is string sub ? text.Contains(sub, StringComparison.Ordinal) : null;
        }

        /// <summary>COUNT(*): the rows; COUNT(x): the rows where x is neither MISSING nor NULL.</summary>
        private long Count(Ctx c)
        {
            var rows = c.Group ?? [c.Row];
            if (Args.Count == 1 && Args[0] is StarExpr) return rows.Count;
            return rows.Select(r => Args[0].Eval(c.With(r))).Count(x => !IsMissing(x) && x != null);
        }

        public override string ToString() => $"{Name}({string.Join(", ", Args)})";
    }
}
