// Stand-in for the Couchbase Lite .NET library, written from the project's callers (not from the maker's code).
// N1QL text to the query tree: SELECT [DISTINCT] ... FROM ... [JOIN ... ON ...] [WHERE] [GROUP BY]
// [HAVING] [ORDER BY] [LIMIT] [OFFSET], with the expression grammar the tree evaluates.
using System.Globalization;
using System.Text;

namespace Couchbase.Lite.Query
{
    /// <summary>
    /// Turns N1QL text into a QueryDef tree, or a lone expression into an Expr. It splits the whole
    /// text into tokens once, then walks them with a recursive-descent parser whose chain of
    /// methods, from Or down to Primary, fixes operator precedence. The shared pos index moves
    /// forward as each rule accepts tokens, and both entry points must reach the End token or
    /// throw. The grammar covers less than Couchbase Lite's own N1QL, as the comments below mark.
    /// </summary>
    internal sealed class N1qlParser
    {
        private enum T { Ident, Quoted, String, Number, Param, Op, End }

        private readonly record struct Token(T Kind, string Text, int Pos);

        private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "DISTINCT", "FROM", "AS", "JOIN", "INNER", "LEFT", "OUTER", "ON", "WHERE", "GROUP", "BY",
            "HAVING", "ORDER", "ASC", "DESC", "LIMIT", "OFFSET", "AND", "OR", "NOT", "IS", "IN", "LIKE", "BETWEEN",
            "CASE", "WHEN", "THEN", "ELSE", "END", "SATISFIES", "ANY", "NULL", "MISSING", "VALUED", "TRUE", "FALSE",
        };

        private readonly string text;
        private readonly List<Token> tokens;
        private int pos;

        private N1qlParser(string text)
        {
            this.text = text;
            tokens = Tokenize(text);
        }

        public static QueryDef ParseQuery(string n1ql, Database db)
        {
            return new N1qlParser(n1ql).Query(db);
        }

        /// <summary>A standalone expression (index definitions), properties relative to one document.</summary>
        public static Expr ParseExpression(string expression)
        {
            var p = new N1qlParser(expression);
            var e = p.Expr();
            p.Expect(T.End);
            return e;
        }

        private Exception Error(string message) =>
            new CouchbaseLiteException($"N1QL syntax error at {Cur.Pos}: {message} in \"{text}\"");

        // ---- tokens ----

        private static List<Token> Tokenize(string s)
        {
            var list = new List<Token>();
            int i = 0;
            while (true)
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                if (i >= s.Length)
                {
                    list.Add(new Token(T.End, "", i));
                    return list;
                }
                int start = i;
                char ch = s[i];
                if (char.IsLetter(ch) || ch == '_')
                {
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                    list.Add(new Token(T.Ident, s[start..i], start));
                }
                else if (ch == '$')
                {
                    i++;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                    list.Add(new Token(T.Param, s[(start + 1)..i], start));
                }
                else if (char.IsDigit(ch) || (ch == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
                    {
                        i++;
                        if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                        while (i < s.Length && char.IsDigit(s[i])) i++;
                    }
                    list.Add(new Token(T.Number, s[start..i], start));
                }
                else if (ch == '`' || ch == '\'' || ch == '"')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= s.Length) throw new CouchbaseLiteException($"N1QL syntax error at {start}: unterminated {ch} in \"{s}\"");
                        if (s[i] == ch)
                        {
                            if (i + 1 < s.Length && s[i + 1] == ch)
                            {
                                sb.Append(ch);
                                i += 2;
                                continue;
                            }
                            i++;
                            break;
                        }
                        if (s[i] == '\\' && ch != '`' && i + 1 < s.Length)
                        {
                            var e = s[i + 1];
                            i += 2;
                            switch (e)
                            {
                                case 'n': sb.Append('\n'); break;
                                case 't': sb.Append('\t'); break;
                                case 'r': sb.Append('\r'); break;
                                case 'b': sb.Append('\b'); break;
                                case 'f': sb.Append('\f'); break;
                                case 'u' when i + 4 <= s.Length:
                                    sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber));
                                    i += 4;
                                    break;
                                case '%' or '_': sb.Append('\\').Append(e); break; // kept for LIKE
                                default: sb.Append(e); break;
                            }
                            continue;
                        }
                        sb.Append(s[i++]);
                    }
                    list.Add(new Token(ch == '`' ? T.Quoted : T.String, sb.ToString(), start));
                }
                else
                {
                    // No || operator is listed, so string concatenation, which Couchbase Lite's
                    // N1QL supports, fails here as an unexpected character.
                    string[] ops = ["==", "!=", "<>", "<=", ">=", "=", "<", ">", "+", "-", "*", "/", "%", "(", ")", "[", "]", ",", ".", ";"];
                    var op = ops.FirstOrDefault(o => string.CompareOrdinal(s, i, o, 0, o.Length) == 0)
                        ?? throw new CouchbaseLiteException($"N1QL syntax error at {i}: unexpected '{ch}' in \"{s}\"");
                    i += op.Length;
                    list.Add(new Token(T.Op, op, start));
                }
            }
        }

        private Token Cur => tokens[pos];
        private Token Peek(int n = 1) => tokens[Math.Min(pos + n, tokens.Count - 1)];

        private bool IsKw(string kw, int ahead = 0)
        {
            var t = Peek(ahead);
            return t.Kind == T.Ident && string.Equals(t.Text, kw, StringComparison.OrdinalIgnoreCase);
        }

        private bool AcceptKw(string kw)
        {
            if (!IsKw(kw)) return false;
            pos++;
            return true;
        }

        private void ExpectKw(string kw)
        {
            if (!AcceptKw(kw)) throw Error($"expected {kw} but found '{Cur.Text}'");
        }

        private bool IsOp(string op) => Cur.Kind == T.Op && Cur.Text == op;

        private bool AcceptOp(string op)
        {
            if (!IsOp(op)) return false;
            pos++;
            return true;
        }

        private void ExpectOp(string op)
        {
            if (!AcceptOp(op)) throw Error($"expected '{op}' but found '{Cur.Text}'");
        }

        private void Expect(T kind)
        {
            if (Cur.Kind != kind) throw Error($"unexpected '{Cur.Text}'");
            pos++;
        }

        /// <summary>An identifier (plain, not reserved, or back-quoted).</summary>
        private string Name()
        {
            var t = Cur;
            if (t.Kind == T.Quoted || (t.Kind == T.Ident && !Reserved.Contains(t.Text)))
            {
                pos++;
                return t.Text;
            }
            throw Error($"expected a name but found '{t.Text}'");
        }

        // ---- query ----

        private QueryDef Query(Database db)
        {
            var def = new QueryDef();
            ExpectKw("SELECT");
            def.Distinct = AcceptKw("DISTINCT");
            do
            {
                def.Selects.Add(SelectItem());
            }
            while (AcceptOp(","));
            ExpectKw("FROM");
            def.From = Source(db);
            while (true)
            {
                bool leftOuter;
                // CROSS JOIN is not recognised here, though Couchbase Lite accepts it.
                if (AcceptKw("JOIN")) leftOuter = false;
                else if (AcceptKw("INNER")) { ExpectKw("JOIN"); leftOuter = false; }
                else if (AcceptKw("LEFT")) { AcceptKw("OUTER"); ExpectKw("JOIN"); leftOuter = true; }
                else break;
                var src = Source(db);
                ExpectKw("ON");
                def.Joins.Add(new JoinItem(leftOuter, src, Expr()));
            }
            if (AcceptKw("WHERE")) def.Where = Expr();
            if (AcceptKw("GROUP"))
            {
                ExpectKw("BY");
                do def.GroupBy.Add(Expr()); while (AcceptOp(","));
            }
            if (AcceptKw("HAVING")) def.Having = Expr();
            if (AcceptKw("ORDER"))
            {
                ExpectKw("BY");
                do
                {
                    var e = Expr();
                    var desc = AcceptKw("DESC");
                    if (!desc) AcceptKw("ASC");
                    def.OrderBy.Add(new OrderItem(e, desc));
                }
                while (AcceptOp(","));
            }
            if (AcceptKw("LIMIT")) def.Limit = Expr();
            if (AcceptKw("OFFSET")) def.Offset = Expr();
            AcceptOp(";");
            Expect(T.End);
            return def;
        }

        private SelectItem SelectItem()
        {
            // SELECT * and alias.* reach Primary as the * operator and fail there, while Couchbase
            // Lite accepts both.
            var e = Expr();
            return new SelectItem(e, AcceptKw("AS") ? Name() : null);
        }

        /// <summary>_ (the database), then [AS alias].</summary>
        private SourceItem Source(Database db)
        {
            Name();
            // The source name is read and dropped, so any name selects the database passed in,
            // whereas Couchbase Lite resolves the name to a collection.
            return new SourceItem(db, AcceptKw("AS") ? Name() : null);
        }

        // ---- expressions ----

        private Expr Expr() => Or();

        private Expr Or()
        {
            var e = And();
            while (AcceptKw("OR")) e = new Binary("OR", e, And());
            return e;
        }

        private Expr And()
        {
            var e = Not();
            while (AcceptKw("AND")) e = new Binary("AND", e, Not());
            return e;
        }

        private Expr Not()
        {
            if (AcceptKw("NOT")) return new Unary("NOT", Not());
            return Predicate();
        }

        private Expr Predicate()
        {
            var e = Additive();
            while (true)
            {
                if (Cur.Kind == T.Op && Cur.Text is "=" or "==" or "!=" or "<>" or "<" or "<=" or ">" or ">=")
                {
                    var op = Cur.Text switch { "==" => "=", "<>" => "!=", var o => o };
                    pos++;
                    e = new Binary(op, e, Additive());
                    continue;
                }
                if (AcceptKw("IS"))
                {
                    var negated = AcceptKw("NOT");
                    if (AcceptKw("NULL")) e = new IsExpr(e, "NULL", negated);
                    else if (AcceptKw("MISSING")) e = new IsExpr(e, "MISSING", negated);
                    else if (AcceptKw("VALUED")) e = new IsExpr(e, "VALUED", negated);
                    else throw Error($"expected NULL, MISSING or VALUED but found '{Cur.Text}'");
                    continue;
                }
                var not = IsKw("NOT") && (IsKw("LIKE", 1) || IsKw("IN", 1) || IsKw("BETWEEN", 1));
                if (not) pos++;
                if (AcceptKw("LIKE"))
                {
                    var like = new Binary("LIKE", e, Additive());
                    e = not ? new Unary("NOT", like) : like;
                }
                else if (AcceptKw("IN"))
                {
                    e = new InExpr(e, InList(), not);
                }
                else if (AcceptKw("BETWEEN"))
                {
                    var lo = Additive();
                    ExpectKw("AND");
                    e = new BetweenExpr(e, lo, Additive(), not);
                }
                else
                {
                    if (not) pos--;
                    return e;
                }
            }
        }

        private Expr InList()
        {
            return AcceptOp("(") ? new ArrayLit(ExprList(")")) : Additive();
        }

        /// <summary>Comma-separated expressions (maybe none) up to the closing token, which is consumed.</summary>
        private List<Expr> ExprList(string close)
        {
            var items = new List<Expr>();
            if (!IsOp(close))
            {
                do items.Add(Expr()); while (AcceptOp(","));
            }
            ExpectOp(close);
            return items;
        }

        private Expr Additive()
        {
            var e = Multiplicative();
            while (IsOp("+") || IsOp("-"))
            {
                var op = Cur.Text;
                pos++;
                e = new Binary(op, e, Multiplicative());
            }
            return e;
        }

        private Expr Multiplicative()
        {
            var e = UnaryMinus();
            while (IsOp("*") || IsOp("/") || IsOp("%"))
            {
                var op = Cur.Text;
                pos++;
                e = new Binary(op, e, UnaryMinus());
            }
            return e;
        }

        private Expr UnaryMinus()
        {
            if (AcceptOp("-"))
            {
                var e = UnaryMinus();
                return e is Lit { Value: long l } ? new Lit(-l) : e is Lit { Value: double d } ? new Lit(-d) : new Unary("-", e);
            }
            return Postfix(Primary());
        }

        /// <summary>Dotted keys below a property: a.b.`c`.</summary>
        private Expr Postfix(Expr e)
        {
            // Only dotted keys follow a property here; an array subscript such as a[0] after a
            // name is not parsed, unlike in Couchbase Lite.
            while (e is Prop p && IsOp(".") && (Peek().Kind == T.Ident || Peek().Kind == T.Quoted))
            {
                pos++;
                e = new Prop(null, [.. p.Path, Cur.Text], true);
                pos++;
            }
            return e;
        }

        private Expr Primary()
        {
            var t = Cur;
            switch (t.Kind)
            {
                case T.Number:
                    pos++;
                    if (long.TryParse(t.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return new Lit(l);
                    return new Lit(double.Parse(t.Text, NumberStyles.Float, CultureInfo.InvariantCulture));
                case T.String:
                    pos++;
                    return new Lit(t.Text);
                case T.Param:
                    pos++;
                    return new ParamRef(t.Text);
                case T.Quoted:
                    pos++;
                    return new Prop(null, [t.Text], true);
                case T.Op when t.Text == "(":
                    {
                        pos++;
                        var e = Expr();
                        ExpectOp(")");
                        return e;
                    }
                case T.Op when t.Text == "[":
                    pos++;
                    return new ArrayLit(ExprList("]"));
                case T.Ident:
                    return IdentPrimary(t);
            }
            throw Error($"unexpected '{t.Text}'");
        }

        private Expr IdentPrimary(Token t)
        {
            var word = t.Text.ToUpperInvariant();
            switch (word)
            {
                case "TRUE": pos++; return new Lit(true);
                case "FALSE": pos++; return new Lit(false);
                case "NULL": pos++; return new Lit(null);
                case "MISSING": pos++; return new Lit(Values.Missing);
                case "CASE": pos++; return Case();
                case "ANY": pos++; return Any();
            }
            if (Peek().Kind == T.Op && Peek().Text == "(")
            {
                pos += 2;
                if (word == "META") return Meta();
                if (word == "MATCH") return Fts();
                List<Expr> args;
                if (AcceptOp("*"))
                {
                    args = [new StarExpr()];
                    ExpectOp(")");
                }
                else args = ExprList(")");
                // Func accepts only COUNT, LENGTH and CONTAINS and throws for any other name,
                // where Couchbase Lite has many more functions, such as UPPER, LOWER, SUM and AVG.
                return new Func(t.Text, args);
            }
            if (Reserved.Contains(t.Text)) throw Error($"unexpected '{t.Text}'");
            pos++;
            return new Prop(null, [t.Text], true);
        }

        private Expr Meta()
        {
            string? alias = IsOp(")") ? null : Name();
            ExpectOp(")");
            ExpectOp(".");
            var field = Name();
            // Only id and deleted are known here; Couchbase Lite's META() also gives sequence and
            // expiration.
            var known = new[] { "id", "deleted" }
                .FirstOrDefault(f => string.Equals(f, field, StringComparison.OrdinalIgnoreCase))
                ?? throw Error($"unknown META() property '{field}'");
            return new MetaRef(alias, known);
        }

        private Expr Fts()
        {
            string? alias = null;
            var index = Name();
            if (AcceptOp("."))
            {
                alias = index;
                index = Name();
            }
            ExpectOp(",");
            var query = Expr();
            ExpectOp(")");
            return new FtsExpr(alias, index, query);
        }

        private Expr Case()
        {
            var whens = new List<(Expr, Expr)>();
            while (AcceptKw("WHEN"))
            {
                var w = Expr();
                ExpectKw("THEN");
                whens.Add((w, Expr()));
            }
            if (whens.Count == 0) throw Error("CASE needs WHEN");
            // ELSE is required here, and a simple CASE with a value right after CASE gives the
            // "CASE needs WHEN" error; N1QL allows both a missing ELSE and the simple form.
            ExpectKw("ELSE");
            var @else = Expr();
            ExpectKw("END");
            return new CaseExpr(whens, @else);
        }

        private Expr Any()
        {
            var variable = Name();
            ExpectKw("IN");
            var array = Additive();
            ExpectKw("SATISFIES");
            var cond = Expr();
            ExpectKw("END");
            return new AnyExpr(variable, array, cond);
        }
    }
}
