// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel), over an in-memory workbook:
// a range is a block of one worksheet's cells; reading and writing it goes to the sheet's cells, and
// writes raise Application.SheetChange as Excel does for changes made by code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    /// <summary>How a range counts, enumerates and indexes: by cell, by row (Rows, EntireRow) or by column.</summary>
    internal enum RangeKind { Cells, Rows, Columns }

    public sealed class ExcelRange : Range
    {
        internal readonly ExcelWorksheet Sheet;
        internal readonly Area A;
        private readonly RangeKind _kind;

        internal ExcelRange(ExcelWorksheet sheet, Area area, RangeKind kind = RangeKind.Cells)
        {
            Sheet = sheet;
            A = area;
            _kind = kind;
        }

        private ExcelRange At(Area a, RangeKind kind = RangeKind.Cells) => new ExcelRange(Sheet, a, kind);
        private ExcelApplication App => Sheet.Book.App;

        /// <summary>
        /// Item(row, column) is the cell at that offset from the top-left cell; Item(i) is the i-th row of
        /// Rows, the i-th column of Columns, otherwise the i-th cell counting across then down.
        /// </summary>
        public dynamic this[object RowIndex, object ColumnIndex = null]
        {
            get => ItemAt(RowIndex, ColumnIndex);
            set => ItemAt(RowIndex, ColumnIndex).Value2 = value;
        }

        private ExcelRange ItemAt(object rowIndex, object columnIndex)
        {
            int i = Convert.ToInt32(rowIndex);
            if (A1.IsMissing(columnIndex))
            {
                if (_kind == RangeKind.Rows) return At(new Area(A.R1 + i - 1, A.C1, A.R1 + i - 1, A.C2), _kind);
                if (_kind == RangeKind.Columns) return At(new Area(A.R1, A.C1 + i - 1, A.R2, A.C1 + i - 1), _kind);
                return Cell(A.R1 + (i - 1) / A.Cols, A.C1 + (i - 1) % A.Cols);
            }
            return Cell(A.R1 + i - 1, A.C1 + Convert.ToInt32(columnIndex) - 1);
        }

        private ExcelRange Cell(int r, int c)
        {
            if (r < 1 || c < 1 || r > A1.MaxRows || c > A1.MaxCols) throw A1.Fail("Application-defined or object-defined error");
            return At(new Area(r, c, r, c));
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 1; i <= Count; i++) yield return ItemAt(i, null);
        }

        public Worksheet Worksheet => Sheet;
        public Range Cells => At(A);
        public Range Rows => At(A, RangeKind.Rows);
        public Range Columns => At(A, RangeKind.Columns);
        public Range EntireRow => At(new Area(A.R1, 1, A.R2, A1.MaxCols), RangeKind.Rows);
        public Range EntireColumn => At(new Area(1, A.C1, A1.MaxRows, A.C2), RangeKind.Columns);
        public Range CurrentRegion => At(Sheet.Region(A));
        public int Count => _kind == RangeKind.Rows ? A.Rows : _kind == RangeKind.Columns ? A.Cols : (int)Math.Min(A.CellCount, int.MaxValue);
        public dynamic CountLarge => _kind == RangeKind.Rows ? A.Rows : _kind == RangeKind.Columns ? A.Cols : A.CellCount;
        public int Row => A.R1;
        public int Column => A.C1;

        // Positions in points, from the column widths and row heights.
        public dynamic Left => Enumerable.Range(1, A.C1 - 1).Sum(c => Sheet.Width(c));
        public dynamic Top => Enumerable.Range(1, A.R1 - 1).Sum(r => Sheet.Height(r));
        public dynamic Width => Enumerable.Range(A.C1, A.Cols).Sum(c => Sheet.Width(c));

        private IEnumerable<(int r, int c)> All()
        {
            for (int r = A.R1; r <= A.R2; r++)
                for (int c = A.C1; c <= A.C2; c++)
                    yield return (r, c);
        }

        // One cell gives a scalar; more give a 1-based object[,], as Excel returns them.
        private object Read(Func<int, int, object> cell)
        {
            if (A.CellCount == 1) return cell(A.R1, A.C1);
            var block = (object[,])Array.CreateInstance(typeof(object), new[] { A.Rows, A.Cols }, new[] { 1, 1 });
            foreach (var (r, c) in All()) block[r - A.R1 + 1, c - A.C1 + 1] = cell(r, c);
            return block;
        }

        /// <summary>A 2-D array fills the block from its top-left (cells beyond it get #N/A), a 1-D array fills each row, one value fills every cell.</summary>
        private void Write(object value)
        {
            Sheet.CheckWritable(A, false);
            if (value is Array arr && arr.Rank == 2)
            {
                int l0 = arr.GetLowerBound(0), l1 = arr.GetLowerBound(1);
                foreach (var (r, c) in All())
                {
                    int i = r - A.R1, j = c - A.C1;
                    Sheet.Put(r, c, i < arr.GetLength(0) && j < arr.GetLength(1) ? arr.GetValue(l0 + i, l1 + j) : CellError.NA);
                }
            }
            else if (value is Array row && row.Rank == 1)
            {
                foreach (var (r, c) in All())
                    Sheet.Put(r, c, c - A.C1 < row.Length ? row.GetValue(row.GetLowerBound(0) + c - A.C1) : CellError.NA);
            }
            else
            {
                foreach (var (r, c) in All()) Sheet.Put(r, c, value);
            }
            App.OnChange(Sheet, A);
        }

        public dynamic Value2
        {
            get => Read((r, c) => ExcelStandIn.Cell.Out(Sheet.ValueAt(r, c)));
            set => Write(value);
        }

        /// <summary>As Value2, but a number in a date-formatted cell comes back as a DateTime.</summary>
        public dynamic get_Value(object RangeValueDataType = null) => Read((r, c) =>
        {
            object v = ExcelStandIn.Cell.Out(Sheet.ValueAt(r, c));
            return v is double d && NumberFormats.IsDate(Sheet.Peek(r, c)?.Get("NumberFormat") as string) ? DateTime.FromOADate(d) : v;
        });

        /// <summary>A formula set on a block is entered in each cell with its relative references moved along, as Excel does.</summary>
        public dynamic Formula
        {
            get => Read((r, c) =>
            {
                var cell = Sheet.Peek(r, c);
                return cell?.Formula ?? (cell?.Value == null ? "" : Convert.ToString(ExcelStandIn.Cell.Out(cell.Value), System.Globalization.CultureInfo.InvariantCulture));
            });
            set
            {
                if (value is string s && s.StartsWith("=") && A.CellCount > 1)
                {
                    Sheet.CheckWritable(A, false);
                    foreach (var (r, c) in All()) Sheet.Put(r, c, Formulas.Shift(s, r - A.R1, c - A.C1));
                    App.OnChange(Sheet, A);
                }
                else Write(value);
            }
        }

        public AddressIndexer Address => new AddressIndexer((r, c) => get_Address(r, c));

        /// <summary>Absolute ($A$1) unless told otherwise; External prefixes [Book]Sheet!.</summary>
        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null,
            XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
        {
            string a = A1.Address(A, A1.IsMissing(RowAbsolute) || Convert.ToBoolean(RowAbsolute),
                A1.IsMissing(ColumnAbsolute) || Convert.ToBoolean(ColumnAbsolute));
            if (!A1.IsMissing(External) && Convert.ToBoolean(External))
            {
                string book = "[" + Sheet.Book.Name + "]" + Sheet.Name;
                a = (A1.Sheet(Sheet.Name) == Sheet.Name ? book : "'" + book.Replace("'", "''") + "'") + "!" + a;
            }
            return a;
        }

        public RangeIndexer Resize => new RangeIndexer(get_Resize);

        public Range get_Resize(object RowSize = null, object ColumnSize = null)
        {
            int rows = A1.IsMissing(RowSize) ? A.Rows : Convert.ToInt32(RowSize);
            int cols = A1.IsMissing(ColumnSize) ? A.Cols : Convert.ToInt32(ColumnSize);
            if (rows < 1 || cols < 1 || A.R1 + rows - 1 > A1.MaxRows || A.C1 + cols - 1 > A1.MaxCols)
                throw A1.Fail("Application-defined or object-defined error");
            return At(new Area(A.R1, A.C1, A.R1 + rows - 1, A.C1 + cols - 1));
        }

        /// <summary>
        /// The next (or previous) cell after 'After' (default: the first cell) whose shown text (or formula,
        /// with LookIn xlFormulas) matches What, with * and ? wildcards, wrapping around; null when none does.
        /// </summary>
        public Range Find(object What, object After = null, object LookIn = null, object LookAt = null, object SearchOrder = null,
            XlSearchDirection SearchDirection = XlSearchDirection.xlNext, object MatchCase = null, object MatchByte = null,
            object SearchFormat = null)
        {
            bool whole = !A1.IsMissing(LookAt) && Convert.ToInt32(LookAt) == 1;
            bool byColumns = !A1.IsMissing(SearchOrder) && Convert.ToInt32(SearchOrder) == 2;
            bool formulas = !A1.IsMissing(LookIn) && Convert.ToInt32(LookIn) == -4123;
            string pattern = Regex.Escape(Convert.ToString(What)).Replace(@"\*", ".*").Replace(@"\?", ".");
            var rx = new Regex(whole ? "^" + pattern + "$" : pattern,
                RegexOptions.Singleline | (!A1.IsMissing(MatchCase) && Convert.ToBoolean(MatchCase) ? RegexOptions.None : RegexOptions.IgnoreCase));
            var hits = Sheet.Store.Where(kv => !kv.Value.IsEmpty && A.Contains(kv.Key.R, kv.Key.C)
                    && rx.IsMatch(formulas ? kv.Value.Formula ?? Sheet.TextAt(kv.Key.R, kv.Key.C) : Sheet.TextAt(kv.Key.R, kv.Key.C)))
                .Select(kv => byColumns ? (a: kv.Key.C, b: kv.Key.R) : (a: kv.Key.R, b: kv.Key.C))
                .OrderBy(k => k.a).ThenBy(k => k.b).ToList();
            if (hits.Count == 0) return null;
            var start = After is ExcelRange after ? after.A : A;
            var from = byColumns ? (a: start.C1, b: start.R1) : (a: start.R1, b: start.C1);
            var hit = SearchDirection == XlSearchDirection.xlPrevious
                ? hits.LastOrDefault(k => k.CompareTo(from) < 0)
                : hits.FirstOrDefault(k => k.CompareTo(from) > 0);
            if (hit == default) hit = SearchDirection == XlSearchDirection.xlPrevious ? hits[hits.Count - 1] : hits[0];
            return byColumns ? Cell(hit.b, hit.a) : Cell(hit.a, hit.b);
        }

        /// <summary>Selects the range on the active sheet (its first cell becomes the active cell) and raises SheetSelectionChange.</summary>
        public dynamic Select()
        {
            if (Sheet.Book.App.ActiveBook != Sheet.Book || Sheet.Book.Active != Sheet) throw A1.Fail("Select method of Range class failed");
            Sheet.Selected = A;
            Sheet.ActiveRow = A.R1;
            Sheet.ActiveColumn = A.C1;
            App.OnSelectionChange(Sheet, A);
            return true;
        }

        /// <summary>Whole rows or columns move the rest of the sheet; a block shifts cells down (Shift xlShiftDown) or right.</summary>
        public dynamic Insert(object Shift = null, object CopyOrigin = null)
        {
            bool down = A1.IsMissing(Shift) ? A.Rows <= A.Cols : Convert.ToInt32(Shift) == -4121;
            Move(down, 1, "Insert method of Range class failed");
            return true;
        }

        /// <summary>Whole rows or columns close up; a block shifts cells up (Shift xlShiftUp) or left.</summary>
        public dynamic Delete(object Shift = null)
        {
            bool up = A1.IsMissing(Shift) ? A.Rows <= A.Cols : Convert.ToInt32(Shift) == -4162;
            Move(up, -1, "Delete method of Range class failed");
            return true;
        }

        private void Move(bool vertical, int sign, string failure)
        {
            if (Sheet.Protected) throw A1.Fail(failure);
            if (A.EntireRows) Sheet.Shift(true, A.R1, sign * A.Rows, 1, A1.MaxCols);
            else if (A.EntireColumns) Sheet.Shift(false, A.C1, sign * A.Cols, 1, A1.MaxRows);
            else if (vertical) Sheet.Shift(true, A.R1, sign * A.Rows, A.C1, A.C2);
            else Sheet.Shift(false, A.C1, sign * A.Cols, A.R1, A.R2);
            App.OnChange(Sheet, A);
        }

        /// <summary>Clears values, formulas, formats and merges.</summary>
        public dynamic Clear()
        {
            Sheet.CheckWritable(A, false);
            foreach (var key in Sheet.Store.Keys.Where(k => A.Contains(k.R, k.C)).ToList()) Sheet.Store.Remove(key);
            Sheet.Merges.RemoveAll(m => A.Intersect(m, out _));
            App.OnChange(Sheet, A);
            return true;
        }

        /// <summary>Clears values and formulas, keeping formats.</summary>
        public dynamic ClearContents()
        {
            Sheet.CheckWritable(A, false);
            foreach (var key in Sheet.Store.Keys.Where(k => A.Contains(k.R, k.C)).ToList()) Sheet.Put(key.R, key.C, null);
            App.OnChange(Sheet, A);
            return true;
        }

        /// <summary>Columns get the width of their longest shown text, rows the height of their tallest; other ranges fail as in Excel.</summary>
        public dynamic AutoFit()
        {
            if (_kind == RangeKind.Cells) throw A1.Fail("AutoFit method of Range class failed");
            bool columns = _kind == RangeKind.Columns;
            var longest = new Dictionary<int, int>();
            foreach (var kv in Sheet.Store.Where(kv => !kv.Value.IsEmpty && A.Contains(kv.Key.R, kv.Key.C)))
            {
                var lines = Sheet.TextAt(kv.Key.R, kv.Key.C).Split('\n');
                int key = columns ? kv.Key.C : kv.Key.R, size = columns ? lines.Max(l => l.Length) : lines.Length;
                longest[key] = Math.Max(size, longest.TryGetValue(key, out var s) ? s : 0);
            }
            foreach (var kv in longest)
            {
                if (columns) Sheet.Widths[kv.Key] = (kv.Value * 7 + 5) * 0.75; // 7 pixels a character plus padding, in points
                else Sheet.Heights[kv.Key] = ExcelWorksheet.StandardHeight * kv.Value;
            }
            return true;
        }

        /// <summary>
        /// Fills Destination (which holds this range) from this range: formulas are copied with their
        /// relative references moved; two or more numbers along the fill make a linear series; other
        /// values are copied. Formats come along.
        /// </summary>
        public dynamic AutoFill(Range Destination, XlAutoFillType Type = XlAutoFillType.xlFillDefault)
        {
            var dest = Destination as ExcelRange;
            if (dest == null || dest.Sheet != Sheet || !dest.A.Contains(A)) throw A1.Fail("AutoFill method of Range class failed");
            Sheet.CheckWritable(dest.A, false);
            bool down = dest.A.Cols == A.Cols;
            foreach (var (r, c) in dest.All())
            {
                if (A.Contains(r, c)) continue;
                int sr = A.R1 + Mod(r - A.R1, A.Rows), sc = A.C1 + Mod(c - A.C1, A.Cols);
                var src = Sheet.Peek(sr, sc);
                object value = src?.Formula != null ? Formulas.Shift(src.Formula, r - sr, c - sc) : src?.Value;
                var series = down ? Enumerable.Range(A.R1, A.Rows).Select(x => Sheet.Peek(x, c)?.Value).ToList()
                                  : Enumerable.Range(A.C1, A.Cols).Select(x => Sheet.Peek(r, x)?.Value).ToList();
                if (src?.Formula == null && series.Count > 1 && series.All(v => v is double))
                {
                    double first = (double)series[0], step = ((double)series[series.Count - 1] - first) / (series.Count - 1);
                    value = first + step * (down ? r - A.R1 : c - A.C1);
                }
                Sheet.Put(r, c, value);
                if (src?.Formats != null)
                    foreach (var f in src.Formats) Sheet.Touch(r, c).Set(f.Key, f.Value);
            }
            App.OnChange(Sheet, dest.A);
            return true;
        }

        private static int Mod(int a, int n) => ((a % n) + n) % n;

        // Formats are kept per cell. A range of whole rows or columns formats the cells in the sheet's
        // used block only; cells written later outside it start unformatted.
        internal IEnumerable<(int r, int c)> FormatCells()
        {
            if (A.CellCount <= 65536) return All();
            return A.Intersect(Sheet.UsedArea(), out Area used) ? new ExcelRange(Sheet, used).All() : Enumerable.Empty<(int, int)>();
        }

        internal void SetFormat(string key, object value)
        {
            if (value is Enum) value = Convert.ToInt32(value);
            foreach (var (r, c) in FormatCells())
            {
                Sheet.Touch(r, c).Set(key, value);
                if (Sheet.Peek(r, c).IsBlank) Sheet.Store.Remove((r, c));
            }
        }

        /// <summary>The format shared by every cell, else null (mixed), as Excel answers.</summary>
        internal object GetFormat(string key, object standard)
        {
            object first = null;
            bool any = false;
            foreach (var (r, c) in FormatCells())
            {
                object v = Sheet.Peek(r, c)?.Get(key) ?? standard;
                if (!any) { first = v; any = true; }
                else if (!Equals(first, v)) return null;
            }
            return any ? first : standard;
        }

        public Font Font => new ExcelFont(this);
        public Interior Interior => new ExcelInterior(this);
        public Borders Borders => new ExcelBorders(this);

        /// <summary>Draws the outer edges of the range.</summary>
        public dynamic BorderAround2(object LineStyle = null, XlBorderWeight Weight = XlBorderWeight.xlThin,
            XlColorIndex ColorIndex = XlColorIndex.xlColorIndexAutomatic, object Color = null, object ThemeColor = null)
        {
            object style = A1.IsMissing(LineStyle) ? (object)XlLineStyle.xlContinuous : LineStyle;
            foreach (int edge in new[] { ExcelBorder.Left, ExcelBorder.Top, ExcelBorder.Bottom, ExcelBorder.Right })
            {
                Border b = new ExcelBorder(this, edge);
                b.LineStyle = style;
                b.Weight = Weight;
            }
            return true;
        }

        public dynamic NumberFormat { get => GetFormat("NumberFormat", "General"); set => SetFormat("NumberFormat", value); }
        public dynamic HorizontalAlignment { get => GetFormat("HorizontalAlignment", 1); set => SetFormat("HorizontalAlignment", value); }
        public dynamic WrapText { get => GetFormat("WrapText", false); set => SetFormat("WrapText", value); }
        public dynamic Locked { get => GetFormat("Locked", true); set => SetFormat("Locked", value); }

        /// <summary>Merges the block (each row apart with Across); only the top-left value stays, as Excel keeps it.</summary>
        public void Merge(object Across = null)
        {
            bool across = !A1.IsMissing(Across) && Convert.ToBoolean(Across);
            var blocks = across ? Enumerable.Range(A.R1, A.Rows).Select(r => new Area(r, A.C1, r, A.C2)) : new[] { A };
            UnMerge();
            foreach (var m in blocks.Where(m => m.CellCount > 1))
            {
                foreach (var key in Sheet.Store.Keys.Where(k => m.Contains(k.R, k.C) && (k.R != m.R1 || k.C != m.C1)).ToList())
                    Sheet.Put(key.R, key.C, null);
                Sheet.Merges.Add(m);
            }
        }

        public void UnMerge() => Sheet.Merges.RemoveAll(m => A.Intersect(m, out _));
    }
}
