// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel), over an in-memory workbook:
// formulas. A cell's formula is worked out when its value is read: numbers, text, TRUE/FALSE, cell and
// block references (also to other sheets), the operators + - * / ^ & % and comparisons, and the
// functions SUM, AVERAGE, MIN, MAX, COUNT, ROUND, ABS and IF; anything else gives #NAME?. References
// move when a formula is filled or copied, and follow inserted or deleted rows and columns.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ExcelStandIn
{
    internal static class Formulas
    {
        private const string SheetPrefix = @"(?:('(?:[^']|'')+'|[A-Za-z_][A-Za-z0-9_.]*)!)?";
        private static readonly Regex CellRef = new Regex(@"(?<![A-Za-z0-9_.$!'])" + SheetPrefix + @"(\$?)([A-Za-z]{1,3})(\$?)([0-9]+)(?![A-Za-z0-9_(!])");
        /// <summary>
        /// Only single cells and cell:cell blocks, each with an optional sheet, are read as
        /// references here. A whole-column or whole-row form such as A:A or 1:1 does not match and
        /// ends as #NAME?, whereas Excel accepts it.
        /// </summary>
        private static readonly Regex RefAt = new Regex(@"\G" + SheetPrefix + @"(\$?[A-Za-z]{1,3}\$?[0-9]+(?::\$?[A-Za-z]{1,3}\$?[0-9]+)?)(?![A-Za-z0-9_(!])");
        private static readonly Regex NumberAt = new Regex(@"\G(?:[0-9]+\.?[0-9]*|\.[0-9]+)(?:[eE][+-]?[0-9]+)?");
        private static readonly Regex NameAt = new Regex(@"\G[A-Za-z_][A-Za-z0-9_.]*");

        /// <summary>
        /// Rewrites each cell reference outside string literals: map gets (sheet or null, row, column,
        /// row absolute, column absolute) and returns the new row and column, or null for #REF!.
        /// </summary>
        public static string Transform(string formula, Func<string, int, int, bool, bool, (int, int)?> map)
        {
            var parts = formula.Split('"');
            for (int i = 0; i < parts.Length; i += 2)
                parts[i] = CellRef.Replace(parts[i], m =>
                {
                    int col = 0;
                    foreach (char ch in m.Groups[3].Value.ToUpperInvariant()) col = col * 26 + ch - 'A' + 1;
                    if (col > A1.MaxCols || !int.TryParse(m.Groups[5].Value, out int row) || row > A1.MaxRows) return m.Value;
                    string sheet = m.Groups[1].Success ? Unquote(m.Groups[1].Value) : null;
                    var to = map(sheet, row, col, m.Groups[4].Value == "$", m.Groups[2].Value == "$");
                    if (to == null) return "#REF!";
                    return (m.Groups[1].Success ? m.Groups[1].Value + "!" : "")
                        + m.Groups[2].Value + A1.Column(to.Value.Item2) + m.Groups[4].Value + to.Value.Item1;
                });
            return string.Join("\"", parts);
        }

        /// <summary>The formula as it reads dr rows and dc columns away: relative references move, $ parts stay.</summary>
        public static string Shift(string formula, int dr, int dc) =>
            dr == 0 && dc == 0 ? formula : Transform(formula, (sheet, r, c, absR, absC) =>
            {
                int nr = absR ? r : r + dr, nc = absC ? c : c + dc;
                return nr < 1 || nc < 1 || nr > A1.MaxRows || nc > A1.MaxCols ? null : (nr, nc);
            });

        private static string Unquote(string sheet) =>
            sheet.Length >= 2 && sheet[0] == '\'' ? sheet.Substring(1, sheet.Length - 2).Replace("''", "'") : sheet;

        public static object Evaluate(ExcelWorksheet ws, string formula)
        {
            try
            {
                var p = new Parser(ws, formula.Substring(1));
                object v = p.Scalar(p.Expr());
                p.End();
                return v ?? 0.0;
            }
            catch (ErrorValue e) { return e.Error; }
            catch (FormatException) { return CellError.Name; }
        }

        private sealed class ErrorValue : Exception
        {
            public readonly CellError Error;
            public ErrorValue(CellError error) { Error = error; }
        }

        private sealed class Reference
        {
            public ExcelWorksheet Sheet;
            public Area Area;
        }

        private sealed class Parser
        {
            private readonly ExcelWorksheet _ws;
            private readonly string _s;
            private int _p;

            public Parser(ExcelWorksheet ws, string s) { _ws = ws; _s = s; }

            private static CultureInfo Culture => CultureInfo.CurrentCulture;

            private void Space() { while (_p < _s.Length && char.IsWhiteSpace(_s[_p])) _p++; }

            private bool Eat(string token)
            {
                Space();
                if (string.CompareOrdinal(_s, _p, token, 0, token.Length) != 0) return false;
                _p += token.Length;
                return true;
            }

            public void End() { Space(); if (_p < _s.Length) throw new FormatException(); }

            public object Expr()
            {
                object a = Concat();
                while (true)
                {
                    string op = new[] { "<=", ">=", "<>", "=", "<", ">" }.FirstOrDefault(Eat);
                    if (op == null) return a;
                    int cmp = Compare(Scalar(a), Scalar(Concat()));
                    a = op == "=" ? cmp == 0 : op == "<>" ? cmp != 0 : op == "<" ? cmp < 0 : op == ">" ? cmp > 0 : op == "<=" ? cmp <= 0 : cmp >= 0;
                }
            }

            private object Concat()
            {
                object a = Add();
                while (Eat("&")) a = Text(a) + Text(Add());
                return a;
            }

            private object Add()
            {
                object a = Mul();
                while (true)
                {
                    if (Eat("+")) a = Num(a) + Num(Mul());
                    else if (Eat("-")) a = Num(a) - Num(Mul());
                    else return a;
                }
            }

            private object Mul()
            {
                object a = Pow();
                while (true)
                {
                    if (Eat("*")) a = Num(a) * Num(Pow());
                    else if (Eat("/"))
                    {
                        double x = Num(a), y = Num(Pow());
                        a = y == 0 ? throw new ErrorValue(CellError.Div0) : x / y;
                    }
                    else return a;
                }
            }

            /// <summary>
            /// Math.Pow gives 1 for 0^0 and NaN for a negative base with a fractional power. A
            /// result past the double range stays Infinity, here and in * and +. Excel gives #NUM!
            /// in all these cases.
            /// </summary>
            private object Pow()
            {
                object a = Unary();
                while (Eat("^")) a = Math.Pow(Num(a), Num(Unary()));
                return a;
            }

            private object Unary()
            {
                if (Eat("-")) return -Num(Unary());
                if (Eat("+")) return Unary();
                object a = Primary();
                while (Eat("%")) a = Num(a) / 100;
                return a;
            }

            private object Primary()
            {
                if (Eat("("))
                {
                    object v = Expr();
                    if (!Eat(")")) throw new FormatException();
                    return v;
                }
                if (_p >= _s.Length) throw new FormatException();
                if (_s[_p] == '"')
                {
                    var sb = new StringBuilder();
                    for (_p++; ; _p++)
                    {
                        if (_p >= _s.Length) throw new FormatException();
                        if (_s[_p] == '"' && (_p + 1 >= _s.Length || _s[_p + 1] != '"')) { _p++; return sb.ToString(); }
                        if (_s[_p] == '"') _p++;
                        sb.Append(_s[_p]);
                    }
                }
                foreach (var e in new[] { CellError.Div0, CellError.Value, CellError.Ref, CellError.Name, CellError.Num, CellError.NA })
                    if (Eat(e.Text)) throw new ErrorValue(e);
                Match m;
                if ((m = RefAt.Match(_s, _p)).Success)
                {
                    _p += m.Length;
                    var sheet = m.Groups[1].Success ? _ws.Book.Find(Unquote(m.Groups[1].Value)) : _ws;
                    if (sheet == null || !A1.TryParse(m.Groups[2].Value, out _, out Area area)) throw new ErrorValue(CellError.Ref);
                    return new Reference { Sheet = sheet, Area = area };
                }
                if ((m = NumberAt.Match(_s, _p)).Success)
                {
                    _p += m.Length;
                    return double.Parse(m.Value, CultureInfo.InvariantCulture);
                }
                if ((m = NameAt.Match(_s, _p)).Success)
                {
                    _p += m.Length;
                    string name = m.Value.ToUpperInvariant();
                    if (Eat("("))
                    {
                        var args = new List<object>();
                        if (!Eat(")"))
                        {
                            do args.Add(Expr()); while (Eat(","));
                            if (!Eat(")")) throw new FormatException();
                        }
                        return Call(name, args);
                    }
                    if (name == "TRUE" || name == "FALSE") return name == "TRUE";
                    // Defined names are not looked up, so any bare name other than TRUE or FALSE
                    // gives #NAME?. Excel resolves a workbook or sheet name to its reference or
                    // value.
                    throw new ErrorValue(CellError.Name);
                }
                throw new FormatException();
            }

            private object Call(string name, List<object> args)
            {
                switch (name)
                {
                    case "SUM": return Numbers(args).Sum();
                    case "AVERAGE":
                        var all = Numbers(args).ToList();
                        return all.Count == 0 ? throw new ErrorValue(CellError.Div0) : all.Average();
                    case "MIN": return Numbers(args).DefaultIfEmpty(0).Min();
                    case "MAX": return Numbers(args).DefaultIfEmpty(0).Max();
                    case "COUNT":
                        // COUNT here counts only number values, so TRUE, FALSE and numeric text
                        // typed as direct arguments add 0. An error inside a referenced block
                        // becomes the result, because Cells throws on it. Excel counts the first
                        // two kinds and skips error values.
                        return (double)args.Sum(a => a is Reference r ? Cells(r).Count(v => v is double) : Scalar(a) is double ? 1 : 0);
                    case "ROUND":
                        if (args.Count != 2) throw new FormatException();
                        double scale = Math.Pow(10, (int)Num(args[1]));
                        return Math.Round(Num(args[0]) * scale, MidpointRounding.AwayFromZero) / scale;
                    case "ABS":
                        if (args.Count != 1) throw new FormatException();
                        return Math.Abs(Num(args[0]));
                    case "IF":
                        if (args.Count < 1 || args.Count > 3) throw new FormatException();
                        if (Bool(args[0])) return args.Count > 1 ? Scalar(args[1]) : true;
                        return args.Count > 2 ? Scalar(args[2]) : false;
                    default:
                        // Only the eight functions above are built in. Any other Excel function
                        // name, such as VLOOKUP or IFERROR, gives #NAME? here, provided its
                        // arguments evaluated without error first, where Excel would give a value.
                        throw new ErrorValue(CellError.Name);
                }
            }

            // Blocks give their numbers only (text and empty cells are passed over); direct arguments count as numbers.
            private IEnumerable<double> Numbers(List<object> args)
            {
                foreach (var a in args)
                {
                    if (a is Reference r) { foreach (var v in Cells(r)) if (v is double d) yield return d; }
                    else yield return Num(a);
                }
            }

            private static IEnumerable<object> Cells(Reference r) =>
                r.Sheet.Store.Keys.Where(k => r.Area.Contains(k.R, k.C)).ToList().Select(k => Checked(r.Sheet.ValueAt(k.R, k.C)));

            private static object Checked(object v) => v is CellError e ? throw new ErrorValue(e) : v;

            public object Scalar(object v)
            {
                if (!(v is Reference r)) return v;
                if (r.Area.CellCount != 1) throw new ErrorValue(CellError.Value);
                return Checked(r.Sheet.ValueAt(r.Area.R1, r.Area.C1));
            }

            private double Num(object v)
            {
                switch (Scalar(v))
                {
                    case null: return 0;
                    case double d: return d;
                    case bool b: return b ? 1 : 0;
                    case string s when double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, Culture, out double d): return d;
                    default: throw new ErrorValue(CellError.Value);
                }
            }

            private string Text(object v)
            {
                switch (Scalar(v))
                {
                    case null: return "";
                    case double d: return NumberFormats.General(d);
                    case bool b: return b ? "TRUE" : "FALSE";
                    default: return (string)Scalar(v);
                }
            }

            private bool Bool(object v)
            {
                switch (Scalar(v))
                {
                    case null: return false;
                    case bool b: return b;
                    case double d: return d != 0;
                    case string s when s.Equals("TRUE", StringComparison.OrdinalIgnoreCase): return true;
                    case string s when s.Equals("FALSE", StringComparison.OrdinalIgnoreCase): return false;
                    default: throw new ErrorValue(CellError.Value);
                }
            }

            // Numbers sort before text, text before TRUE/FALSE; text compares without case; empty is 0 or "".
            private static int Compare(object a, object b)
            {
                int Rank(object x) => x is string ? 1 : x is bool ? 2 : 0;
                if (a == null) a = b is string ? "" : b is bool ? (object)false : 0.0;
                if (b == null) b = a is string ? "" : a is bool ? (object)false : 0.0;
                if (Rank(a) != Rank(b)) return Rank(a).CompareTo(Rank(b));
                if (a is string sa) return string.Compare(sa, (string)b, StringComparison.CurrentCultureIgnoreCase);
                if (a is bool ba) return ba.CompareTo((bool)b);
                return ((double)a).CompareTo((double)b);
            }
        }
    }
}
