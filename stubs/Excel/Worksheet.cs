// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel), over an in-memory workbook:
// a worksheet holds its cells (values, formulas, formats), column widths, row heights, merges,
// protection, selection, custom properties and shapes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    /// <summary>
    /// A worksheet kept in memory: a dictionary keyed by (row, column) holds the cells, each a
    /// constant or a formula worked out whenever it is read, while widths, heights, merges,
    /// protection and selection sit in fields that ExcelRange reads and changes.
    /// </summary>
    public sealed class ExcelWorksheet : Worksheet
    {
        internal readonly ExcelWorkbook Book;
        internal readonly Dictionary<(int R, int C), Cell> Store = new Dictionary<(int R, int C), Cell>();
        internal readonly Dictionary<int, double> Widths = new Dictionary<int, double>();
        internal readonly Dictionary<int, double> Heights = new Dictionary<int, double>();
        internal readonly List<Area> Merges = new List<Area>();
        internal bool Protected, UserInterfaceOnly;
        private string _password;
        internal Area Selected = new Area(1, 1, 1, 1);
        internal int ActiveRow = 1, ActiveColumn = 1;
        private readonly ExcelCustomProperties _properties = new ExcelCustomProperties();
        private readonly ExcelShapes _shapes;
        private string _name;

        internal const double StandardWidth = 48, StandardHeight = 15; // points: 8.43 characters, Calibri 11

        internal ExcelWorksheet(ExcelWorkbook book, string name)
        {
            Book = book;
            _name = name;
            _shapes = new ExcelShapes(this);
        }

        public string Name
        {
            get => _name;
            set { Book.CheckName(value, this); _name = value; }
        }

        public Range Cells => new ExcelRange(this, Area.Sheet, RangeKind.Cells);
        public Range Rows => new ExcelRange(this, Area.Sheet, RangeKind.Rows);
        public Range Columns => new ExcelRange(this, Area.Sheet, RangeKind.Columns);
        public Range UsedRange => new ExcelRange(this, UsedArea());
        public RangeIndexer Range => new RangeIndexer(get_Range);
        public CustomProperties CustomProperties => _properties;
        public Shapes Shapes => _shapes;

        /// <summary>Cell1 and Cell2 are addresses or ranges of this sheet; with both, the block from one to the other.</summary>
        public Range get_Range(object Cell1, object Cell2 = null)
        {
            Area a = Resolve(Cell1);
            if (!A1.IsMissing(Cell2)) a = a.Union(Resolve(Cell2));
            return new ExcelRange(this, a);
        }

        private Area Resolve(object cell)
        {
            if (cell is ExcelRange r && r.Sheet == this) return r.A;
            // Only one A1 block parses here. A union such as "A1,C3" or a defined name fails,
            // where Excel accepts both.
            if (cell is string s && A1.TryParse(s, out string sheet, out Area a)
                && (sheet == null || sheet.Equals(Name, StringComparison.OrdinalIgnoreCase)))
                return a;
            throw A1.Fail("Method 'Range' of object '_Worksheet' failed");
        }

        public void Activate()
        {
            Book.Active = this;
            Book.App.ActiveBook = Book;
        }

        public void Delete() => Book.Remove(this);

        /// <summary>Contents (default true) locks the locked cells; UserInterfaceOnly leaves code free to write them.</summary>
        public void Protect(object Password = null, object DrawingObjects = null, object Contents = null, object Scenarios = null,
            object UserInterfaceOnly = null, object AllowFormattingCells = null, object AllowFormattingColumns = null,
            object AllowFormattingRows = null, object AllowInsertingColumns = null, object AllowInsertingRows = null,
            object AllowInsertingHyperlinks = null, object AllowDeletingColumns = null, object AllowDeletingRows = null,
            object AllowSorting = null, object AllowFiltering = null, object AllowUsingPivotTables = null)
        {
            // DrawingObjects, Scenarios and all the Allow arguments are ignored here. In Excel
            // they set what a user may still do on the protected sheet.
            Protected = A1.IsMissing(Contents) || Convert.ToBoolean(Contents);
            this.UserInterfaceOnly = !A1.IsMissing(UserInterfaceOnly) && Convert.ToBoolean(UserInterfaceOnly);
            _password = A1.IsMissing(Password) ? "" : Convert.ToString(Password);
        }

        /// <summary>Lifts the protection; a sheet protected with a password needs the same one.</summary>
        public void Unprotect(object Password = null)
        {
            if (Protected && (A1.IsMissing(Password) ? "" : Convert.ToString(Password)) != _password)
                throw A1.Fail("The password you supplied is not correct.");
            Protected = false;
        }

        /// <summary>For the host's grid: every cell holding something, with its value (as Value2 gives it) and its displayed text.</summary>
        public IEnumerable<(int Row, int Column, object Value, string Text)> UsedCells() =>
            Store.Where(kv => !kv.Value.IsEmpty).OrderBy(kv => kv.Key.R).ThenBy(kv => kv.Key.C).ToList()
                .Select(kv => (kv.Key.R, kv.Key.C, Cell.Out(ValueAt(kv.Key.R, kv.Key.C)), TextAt(kv.Key.R, kv.Key.C)));

        /// <summary>For the host's grid: the user types text into a cell (refused on a locked cell of a protected sheet).</summary>
        public void TypeIn(int row, int column, string text)
        {
            var a = new Area(row, column, row, column);
            CheckWritable(a, true);
            Put(row, column, text);
            Book.App.OnChange(this, a);
        }

        internal Cell Peek(int r, int c) => Store.TryGetValue((r, c), out var cell) ? cell : null;

        internal Cell Touch(int r, int c)
        {
            if (!Store.TryGetValue((r, c), out var cell)) Store[(r, c)] = cell = new Cell();
            return cell;
        }

        internal void Put(int r, int c, object value)
        {
            var cell = Touch(r, c);
            cell.Assign(value);
            if (cell.IsBlank) Store.Remove((r, c));
        }

        [ThreadStatic] private static HashSet<Cell> _evaluating;

        /// <summary>The cell's value; a formula is worked out when read (a circular one gives 0, as in Excel).</summary>
        internal object ValueAt(int r, int c)
        {
            var cell = Peek(r, c);
            if (cell?.Formula == null) return cell?.Value;
            _evaluating = _evaluating ?? new HashSet<Cell>();
            if (!_evaluating.Add(cell)) return 0.0;
            try { return Formulas.Evaluate(this, cell.Formula); }
            finally { _evaluating.Remove(cell); }
        }

        internal string TextAt(int r, int c) => NumberFormats.Display(ValueAt(r, c), Peek(r, c)?.Get("NumberFormat") as string);

        internal void CheckWritable(Area a, bool user)
        {
            if (!Protected || (UserInterfaceOnly && !user)) return;
            long open = Store.Count(kv => a.Contains(kv.Key.R, kv.Key.C) && false.Equals(kv.Value.Get("Locked")));
            if (open < a.CellCount)
                throw new COMException("The cell or chart you're trying to change is on a protected sheet.", unchecked((int)0x800A03EC));
        }

        /// <summary>The block from the first to the last row and column holding a value or a format ($A$1 when empty).</summary>
        internal Area UsedArea()
        {
            if (Store.Count == 0) return new Area(1, 1, 1, 1);
            return new Area(Store.Keys.Min(k => k.R), Store.Keys.Min(k => k.C), Store.Keys.Max(k => k.R), Store.Keys.Max(k => k.C));
        }

        /// <summary>The block around a, grown until bordered by empty rows and columns.</summary>
        internal Area Region(Area a)
        {
            var filled = Store.Where(kv => !kv.Value.IsEmpty).Select(kv => kv.Key).ToList();
            bool grown = true;
            while (grown)
            {
                grown = false;
                foreach (var k in filled)
                {
                    if (a.Contains(k.R, k.C) || k.R < a.R1 - 1 || k.R > a.R2 + 1 || k.C < a.C1 - 1 || k.C > a.C2 + 1) continue;
                    a = a.Union(new Area(k.R, k.C, k.R, k.C));
                    grown = true;
                }
            }
            return a;
        }

        internal double Width(int c) => Widths.TryGetValue(c, out var w) ? w : StandardWidth;
        internal double Height(int r) => Heights.TryGetValue(r, out var h) ? h : StandardHeight;

        /// <summary>
        /// Inserts (count &gt; 0) or deletes (count &lt; 0) rows (or columns) at 'at', moving the cells whose
        /// other coordinate lies in lo..hi. Whole rows or columns also move heights or widths and merges,
        /// and formulas of the workbook that refer to them follow (a deleted reference becomes #REF!).
        /// </summary>
        internal void Shift(bool rows, int at, int count, int lo, int hi)
        {
            int max = rows ? A1.MaxRows : A1.MaxCols;
            var moved = new Dictionary<(int R, int C), Cell>();
            foreach (var kv in Store)
            {
                int along = rows ? kv.Key.R : kv.Key.C, across = rows ? kv.Key.C : kv.Key.R;
                if (across < lo || across > hi || along < at) { moved[kv.Key] = kv.Value; continue; }
                int n = Move(along, at, count, max);
                // Cells pushed past the last row or column are dropped here. Excel refuses an
                // insert that would push data off the sheet.
                if (n > 0) moved[rows ? (n, kv.Key.C) : (kv.Key.R, n)] = kv.Value;
            }
            Store.Clear();
            foreach (var kv in moved) Store[kv.Key] = kv.Value;
            // A shift of a partial block stops here, so formulas that refer to the moved cells
            // keep their old references. Excel adjusts those references for cell shifts too.
            if (lo != 1 || hi != (rows ? A1.MaxCols : A1.MaxRows)) return;

            var sizes = rows ? Heights : Widths;
            var kept = sizes.Select(kv => (k: Move(kv.Key, at, count, max), v: kv.Value)).Where(x => x.k > 0).ToList();
            sizes.Clear();
            foreach (var x in kept) sizes[x.k] = x.v;

            for (int i = Merges.Count - 1; i >= 0; i--)
            {
                Area m = Merges[i];
                int a1 = Move(rows ? m.R1 : m.C1, at, count, max), a2 = Move(rows ? m.R2 : m.C2, at, count, max);
                if (a1 <= 0 || a2 <= 0) Merges.RemoveAt(i);
                else Merges[i] = rows ? new Area(a1, m.C1, a2, m.C2) : new Area(m.R1, a1, m.R2, a2);
            }

            foreach (var ws in Book.List)
                foreach (var cell in ws.Store.Values.Where(x => x.Formula != null))
                    cell.Formula = Formulas.Transform(cell.Formula, (sheet, r, c, absR, absC) =>
                    {
                        if (!(sheet == null ? ws == this : sheet.Equals(Name, StringComparison.OrdinalIgnoreCase))) return (r, c);
                        int n = Move(rows ? r : c, at, count, max);
                        if (n <= 0) return null;
                        return rows ? (n, c) : (r, n);
                    });
        }

        // New position of a row/column index after the shift; 0 when deleted or pushed off the sheet.
        private static int Move(int index, int at, int count, int max)
        {
            if (index < at) return index;
            if (count < 0 && index < at - count) return 0;
            int n = index + count;
            return n > max ? 0 : n;
        }
    }

    /// <summary>One cell: a constant (double, string, bool or CellError) or a formula, and its formats by name.</summary>
    internal sealed class Cell
    {
        public object Value;
        public string Formula;
        public Dictionary<string, object> Formats;

        public bool IsEmpty => Value == null && Formula == null;
        public bool IsBlank => IsEmpty && (Formats == null || Formats.Count == 0);

        public object Get(string key) => Formats != null && Formats.TryGetValue(key, out var v) ? v : null;

        public void Set(string key, object value)
        {
            if (value == null) Formats?.Remove(key);
            else (Formats = Formats ?? new Dictionary<string, object>())[key] = value;
        }

        /// <summary>Value2 gives numbers as double and errors as their Int32 codes.</summary>
        public static object Out(object value) => value is CellError e ? e.Code : value;

        /// <summary>
        /// Stores a value the way Excel takes one through Value2 or typing: text starting with '=' is a
        /// formula, text that reads as a number, percentage, TRUE/FALSE or date becomes one (unless the cell
        /// is formatted as text "@"), a date becomes its serial number with a date format, other numbers
        /// become double, and null or "" empties the cell.
        /// </summary>
        public void Assign(object value)
        {
            Formula = null;
            Value = null;
            if (value is Enum) value = Convert.ToInt32(value);
            if (A1.IsMissing(value) || value is DBNull) return;
            if (value is CellError) { Value = value; return; }
            if (value is IConvertible conv)
            {
                switch (conv.GetTypeCode())
                {
                    case TypeCode.Empty:
                    case TypeCode.DBNull: return;
                    case TypeCode.Boolean: Value = conv.ToBoolean(null); return;
                    case TypeCode.DateTime:
                        var d = conv.ToDateTime(null);
                        Value = d.ToOADate();
                        if (IsGeneral) Set("NumberFormat", d.TimeOfDay == TimeSpan.Zero ? "m/d/yyyy" : "m/d/yyyy h:mm");
                        return;
                    case TypeCode.String:
                    case TypeCode.Char:
                        break;
                    default:
                        Value = conv.ToDouble(System.Globalization.CultureInfo.InvariantCulture);
                        return;
                }
            }
            string s = value.ToString();
            if (s.Length == 0) return;
            if (s.Length > 1 && s[0] == '=') { Formula = s; return; }
            if ("@".Equals(Get("NumberFormat"))) { Value = s; return; }
            if (s[0] == '\'') { Value = s.Substring(1); return; }
            if (NumberFormats.TryParseTyped(s, out object typed, out string format))
            {
                Value = typed;
                if (format != null && IsGeneral) Set("NumberFormat", format);
                return;
            }
            Value = s;
        }

        private bool IsGeneral => Get("NumberFormat") is string f ? f.Equals("General", StringComparison.OrdinalIgnoreCase) : true;
    }

    internal sealed class CellError
    {
        public readonly int Code;
        public readonly string Text;
        private CellError(int n, string text) { Code = unchecked((int)0x800A0000) + n; Text = text; }
        public static readonly CellError Div0 = new CellError(2007, "#DIV/0!"), Value = new CellError(2015, "#VALUE!"),
            Ref = new CellError(2023, "#REF!"), Name = new CellError(2029, "#NAME?"), Num = new CellError(2036, "#NUM!"),
            NA = new CellError(2042, "#N/A");
    }

    /// <summary>A block of cells, 1-based and inclusive.</summary>
    internal readonly struct Area
    {
        public readonly int R1, C1, R2, C2;
        public Area(int r1, int c1, int r2, int c2)
        {
            R1 = Math.Min(r1, r2); R2 = Math.Max(r1, r2); C1 = Math.Min(c1, c2); C2 = Math.Max(c1, c2);
        }
        public static readonly Area Sheet = new Area(1, 1, A1.MaxRows, A1.MaxCols);
        public int Rows => R2 - R1 + 1;
        public int Cols => C2 - C1 + 1;
        public long CellCount => (long)Rows * Cols;
        public bool Contains(int r, int c) => r >= R1 && r <= R2 && c >= C1 && c <= C2;
        public bool Contains(Area a) => Contains(a.R1, a.C1) && Contains(a.R2, a.C2);
        public bool EntireRows => C1 == 1 && C2 == A1.MaxCols;
        public bool EntireColumns => R1 == 1 && R2 == A1.MaxRows;
        public Area Union(Area a) => new Area(Math.Min(R1, a.R1), Math.Min(C1, a.C1), Math.Max(R2, a.R2), Math.Max(C2, a.C2));
        public bool Intersect(Area a, out Area result)
        {
            int r1 = Math.Max(R1, a.R1), c1 = Math.Max(C1, a.C1), r2 = Math.Min(R2, a.R2), c2 = Math.Min(C2, a.C2);
            result = new Area(r1, c1, r2, c2);
            return r1 <= r2 && c1 <= c2;
        }
    }

    /// <summary>A1 addresses: parsing ("Sheet1!$A$1:B2", "A:C", "3:5"), writing, and Excel's errors.</summary>
    internal static class A1
    {
        public const int MaxRows = 1048576, MaxCols = 16384;
        private static readonly Regex Part = new Regex(@"^(\$?)([A-Za-z]{1,3})?(\$?)([0-9]+)?$");

        public static bool IsMissing(object o) => o == null || o is System.Reflection.Missing;

        public static Exception Fail(string message) => new COMException(message, unchecked((int)0x800A03EC));

        public static string Column(int c)
        {
            string s = "";
            for (; c > 0; c = (c - 1) / 26) s = (char)('A' + (c - 1) % 26) + s;
            return s;
        }

        /// <summary>
        /// A name that reads as a cell address, such as ABC1, is left unquoted here, while Excel
        /// quotes it.
        /// </summary>
        public static string Sheet(string name) =>
            Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_.]*$") ? name : "'" + name.Replace("'", "''") + "'";

        public static bool TryParse(string text, out string sheet, out Area area)
        {
            sheet = null;
            area = default;
            string s = text?.Trim() ?? "";
            int bang = s.LastIndexOf('!');
            if (bang >= 0)
            {
                sheet = s.Substring(0, bang);
                if (sheet.Length >= 2 && sheet[0] == '\'' && sheet[sheet.Length - 1] == '\'')
                    sheet = sheet.Substring(1, sheet.Length - 2).Replace("''", "'");
                s = s.Substring(bang + 1);
            }
            var parts = s.Split(':');
            if (parts.Length > 2) return false;
            var refs = new List<(int r, int c)>();
            foreach (var p in parts)
            {
                var m = Part.Match(p);
                if (!m.Success || (!m.Groups[2].Success && !m.Groups[4].Success)) return false;
                int c = 0, r = 0;
                if (m.Groups[2].Success) foreach (char ch in m.Groups[2].Value.ToUpperInvariant()) c = c * 26 + ch - 'A' + 1;
                if (m.Groups[4].Success && !int.TryParse(m.Groups[4].Value, out r)) return false;
                if (c > MaxCols || r > MaxRows || (m.Groups[4].Success && r < 1)) return false;
                refs.Add((r, c));
            }
            var (r1, c1) = refs[0];
            var (r2, c2) = refs[refs.Count - 1];
            if (refs.Count == 1 && (r1 == 0 || c1 == 0)) return false;
            if ((r1 == 0) != (r2 == 0) || (c1 == 0) != (c2 == 0)) return false;
            if (r1 == 0) { r1 = 1; r2 = MaxRows; }
            if (c1 == 0) { c1 = 1; c2 = MaxCols; }
            area = new Area(r1, c1, r2, c2);
            return true;
        }

        public static string Address(Area a, bool rowAbs, bool colAbs)
        {
            string cd = colAbs ? "$" : "", rd = rowAbs ? "$" : "";
            if (a.EntireRows) return rd + a.R1 + ":" + rd + a.R2;
            if (a.EntireColumns) return cd + Column(a.C1) + ":" + cd + Column(a.C2);
            string first = cd + Column(a.C1) + rd + a.R1;
            return a.Rows == 1 && a.Cols == 1 ? first : first + ":" + cd + Column(a.C2) + rd + a.R2;
        }
    }
}
