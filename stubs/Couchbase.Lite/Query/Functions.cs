// Stand-in for the Couchbase Lite .NET library, written from the project's callers (not from the maker's code).
// Function calls of the expression tree: aggregates (COUNT, MIN, MAX, SUM, AVG) and scalar functions.
using System.Globalization;

namespace Couchbase.Lite.Query
{
    internal sealed class Func : Expr
    {
        public static readonly HashSet<string> Aggregates = ["COUNT", "MIN", "MAX", "SUM", "AVG"];

        public readonly string Name;
        public readonly List<Expr> Args;
        public readonly bool Distinct;

        public Func(string name, List<Expr> args, bool distinct)
        {
            Name = name.ToUpperInvariant();
            Args = args;
            Distinct = distinct;
            if (!Aggregates.Contains(Name) && !Known.Contains(Name)) throw new CouchbaseLiteException($"Unknown function {name}().");
        }

        private static readonly HashSet<string> Known =
        [
            "LOWER", "UPPER", "LENGTH", "TRIM", "LTRIM", "RTRIM", "CONTAINS", "ARRAY_CONTAINS", "ARRAY_COUNT", "ARRAY_LENGTH",
            "IFMISSING", "IFNULL", "IFMISSINGORNULL", "ABS", "ROUND", "FLOOR", "CEIL", "TOSTRING", "TONUMBER", "TOBOOLEAN", "REGEXP_LIKE",
        ];

        public bool IsAggregate => Aggregates.Contains(Name);
        public override IEnumerable<Expr> Children => Args;

        public override object? Eval(Ctx c)
        {
            if (IsAggregate) return Aggregate(c);
            var a = Args.Select(x => x.Eval(c)).ToList();
            object? A(int i) => i < a.Count ? a[i] : Values.Missing;
            switch (Name)
            {
                case "IFMISSING": return a.FirstOrDefault(x => !IsMissing(x));
                case "IFNULL": return a.FirstOrDefault(x => x != null && !IsMissing(x));
                case "IFMISSINGORNULL": return a.FirstOrDefault(x => x != null && !IsMissing(x));
            }
            if (a.Any(IsMissing)) return Values.Missing;
            var v = A(0);
            switch (Name)
            {
                case "LOWER": return v is string s1 ? s1.ToLowerInvariant() : null;
                case "UPPER": return v is string s2 ? s2.ToUpperInvariant() : null;
                case "LENGTH": return v is string s3 ? (long)s3.Length : null;
                case "TRIM": return v is string s4 ? s4.Trim() : null;
                case "LTRIM": return v is string s5 ? s5.TrimStart() : null;
                case "RTRIM": return v is string s6 ? s6.TrimEnd() : null;
                case "CONTAINS": return v is string s7 && A(1) is string sub ? s7.Contains(sub, StringComparison.Ordinal) : null;
                case "REGEXP_LIKE": return v is string s8 && A(1) is string re ? System.Text.RegularExpressions.Regex.IsMatch(s8, re) : null;
                case "ARRAY_CONTAINS": return v is List<object?> l1 ? l1.Any(x => x != null && A(1) != null && Compare(x, A(1)) == 0) : null;
                case "ARRAY_COUNT": return v is List<object?> l2 ? (long)l2.Count(x => x != null) : null;
                case "ARRAY_LENGTH": return v is List<object?> l3 ? (long)l3.Count : null;
                case "ABS": return v switch { long l => Math.Abs(l), double d => Math.Abs(d), _ => null };
                case "FLOOR": return v switch { long l => l, double d => Whole(Math.Floor(d)), _ => null };
                case "CEIL": return v switch { long l => l, double d => Whole(Math.Ceiling(d)), _ => null };
                case "ROUND":
                    {
                        var digits = a.Count > 1 ? Values.ToInt(A(1)) : 0;
                        return v switch { long l => l, double d => digits == 0 ? Whole(Math.Round(d, MidpointRounding.AwayFromZero)) : Math.Round(d, digits, MidpointRounding.AwayFromZero), _ => null };
                    }
                case "TOSTRING":
                    return v switch
                    {
                        null => null,
                        string s => s,
                        bool b => b ? "true" : "false",
                        long l => l.ToString(CultureInfo.InvariantCulture),
                        double d => d.ToString("R", CultureInfo.InvariantCulture),
                        _ => null,
                    };
                case "TONUMBER":
                    return v switch
                    {
                        null => null,
                        long or double => v,
                        bool b => b ? 1L : 0L,
                        string s when long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) => l,
                        string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
                        _ => null,
                    };
                case "TOBOOLEAN": return v == null ? null : Truth(v);
            }
            throw new CouchbaseLiteException($"Unknown function {Name}().");
        }

        private static object Whole(double d) => d >= long.MinValue && d <= long.MaxValue ? (long)d : d;

        private object? Aggregate(Ctx c)
        {
            var rows = c.Group ?? [c.Row];
            if (Args.Count == 1 && Args[0] is StarExpr) return (long)rows.Count;
            var vals = rows.Select(r => Args[0].Eval(c.With(r))).Where(x => !IsMissing(x) && x != null).ToList();
            if (Distinct)
            {
                var seen = new HashSet<string>();
                vals = vals.Where(x => seen.Add(Values.ToJson(x))).ToList();
            }
            switch (Name)
            {
                case "COUNT": return (long)vals.Count;
                case "MIN": return vals.Count == 0 ? null : vals.Aggregate((x, y) => Compare(x, y) <= 0 ? x : y);
                case "MAX": return vals.Count == 0 ? null : vals.Aggregate((x, y) => Compare(x, y) >= 0 ? x : y);
            }
            var nums = vals.Where(x => x is long || x is double).ToList();
            if (Name == "SUM")
            {
                if (nums.Count == 0) return null;
                return nums.All(x => x is long) ? nums.Sum(x => (long)x!) : nums.Sum(Values.ToDouble);
            }
            return nums.Count == 0 ? null : nums.Average(Values.ToDouble);
        }

        public override string ToString() => $"{Name}({(Distinct ? "DISTINCT " : "")}{string.Join(", ", Args)})";
    }
}
