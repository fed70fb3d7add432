// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel), over an in-memory workbook:
// the application, its workbooks and their sheet collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    /// <summary>The Excel application: starts with one workbook "Book1" holding "Sheet1".</summary>
    public sealed class ExcelApplication : Application
    {
        private readonly ExcelWorkbooks _books;
        internal ExcelWorkbook ActiveBook;

        public ExcelApplication()
        {
            _books = new ExcelWorkbooks(this);
            // This stub starts with one open workbook, while Excel started through automation
            // opens none until one is added or opened.
            _books.Add();
        }

        public event AppEvents_SheetChangeEventHandler SheetChange;
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;

        /// <summary>
        /// DisplayAlerts and ScreenUpdating are only stored here and nothing in this stub reads
        /// them. Excel uses them to suppress prompts, such as the confirmation when a sheet is
        /// deleted, and to pause repainting.
        /// </summary>
        public bool DisplayAlerts { get; set; } = true;
        public bool ScreenUpdating { get; set; } = true;

        public Workbooks Workbooks => _books;
        public Workbook ActiveWorkbook => ActiveBook;
        public dynamic ActiveSheet => ActiveBook?.Active;
        public Sheets Worksheets => ActiveBook?.Worksheets;

        public Range ActiveCell
        {
            get
            {
                var ws = ActiveBook?.Active;
                return ws == null ? null : new ExcelRange(ws, new Area(ws.ActiveRow, ws.ActiveColumn, ws.ActiveRow, ws.ActiveColumn));
            }
        }

        public dynamic Selection
        {
            get
            {
                var ws = ActiveBook?.Active;
                return ws == null ? null : new ExcelRange(ws, ws.Selected);
            }
        }

        public RangeIndexer Range => new RangeIndexer(get_Range);

        /// <summary>An address may name a sheet of the active workbook ("Sheet2!A1:B3"); otherwise the active sheet.</summary>
        public Range get_Range(object Cell1, object Cell2 = null)
        {
            ExcelWorksheet ws = ActiveBook?.Active;
            if (Cell1 is ExcelRange r) ws = r.Sheet;
            else if (Cell1 is string s && A1.TryParse(s, out string sheet, out _) && sheet != null)
                ws = ActiveBook?.Find(sheet) ?? throw A1.Fail("Method 'Range' of object '_Application' failed");
            if (ws == null) throw A1.Fail("Method 'Range' of object '_Application' failed");
            return ws.get_Range(Cell1, Cell2);
        }

        /// <summary>The cells common to every range given; null when they share none.</summary>
        public Range Intersect(Range Arg1, Range Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null,
            object Arg6 = null, object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null,
            object Arg11 = null, object Arg12 = null, object Arg13 = null, object Arg14 = null, object Arg15 = null,
            object Arg16 = null, object Arg17 = null, object Arg18 = null, object Arg19 = null, object Arg20 = null,
            object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null, object Arg25 = null,
            object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null)
        {
            var all = new object[] { Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14,
                Arg15, Arg16, Arg17, Arg18, Arg19, Arg20, Arg21, Arg22, Arg23, Arg24, Arg25, Arg26, Arg27, Arg28, Arg29, Arg30 };
            var ranges = all.Where(a => !A1.IsMissing(a)).Select(a => a as ExcelRange ?? throw A1.Fail("Method 'Intersect' of object '_Application' failed")).ToList();
            if (ranges.Any(r => r.Sheet != ranges[0].Sheet)) throw A1.Fail("Method 'Intersect' of object '_Application' failed");
            Area area = ranges[0].A;
            foreach (var r in ranges.Skip(1))
                if (!area.Intersect(r.A, out area)) return null;
            return new ExcelRange(ranges[0].Sheet, area);
        }

        // Excel runs the add-in's handlers inside the call that made the change; a handler's fault
        // does not undo the change.
        internal void OnChange(ExcelWorksheet ws, Area area)
        {
            var target = new ExcelRange(ws, area);
            foreach (AppEvents_SheetChangeEventHandler h in SheetChange?.GetInvocationList() ?? new Delegate[0])
                try { h(ws, target); } catch (Exception ex) { Console.Error.WriteLine("SheetChange handler: " + ex); }
        }

        internal void OnSelectionChange(ExcelWorksheet ws, Area area)
        {
            var target = new ExcelRange(ws, area);
            foreach (AppEvents_SheetSelectionChangeEventHandler h in SheetSelectionChange?.GetInvocationList() ?? new Delegate[0])
                try { h(ws, target); } catch (Exception ex) { Console.Error.WriteLine("SheetSelectionChange handler: " + ex); }
        }
    }

    public sealed class ExcelWorkbooks : Workbooks
    {
        private readonly ExcelApplication _app;
        private readonly List<ExcelWorkbook> _list = new List<ExcelWorkbook>();
        private int _made;

        internal ExcelWorkbooks(ExcelApplication app) { _app = app; }

        /// <summary>A new workbook "BookN" with one sheet "Sheet1"; it becomes the active one.</summary>
        public Workbook Add(object Template = null)
        {
            // Template is ignored here. In Excel, a file name or XlWBATemplate value passed as
            // Template decides what the new workbook contains.
            var wb = new ExcelWorkbook(_app, "Book" + ++_made);
            _list.Add(wb);
            _app.ActiveBook = wb;
            return wb;
        }

        public int Count => _list.Count;
        public IEnumerator GetEnumerator() => _list.ToList().GetEnumerator();
    }

    public sealed class ExcelWorkbook : Workbook
    {
        internal readonly ExcelApplication App;
        internal readonly List<ExcelWorksheet> List = new List<ExcelWorksheet>();
        internal ExcelWorksheet Active;
        private readonly ExcelSheets _sheets;
        private int _made;

        internal ExcelWorkbook(ExcelApplication app, string name)
        {
            App = app;
            Name = name;
            _sheets = new ExcelSheets(this);
            Active = NewSheet(0);
        }

        public string Name { get; }
        public Sheets Sheets => _sheets;
        public Sheets Worksheets => _sheets;
        public dynamic ActiveSheet => Active;

        /// <summary>Makes this the active workbook (the host's window switch).</summary>
        public void Activate() => App.ActiveBook = this;

        internal ExcelWorksheet Find(string name) =>
            List.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Excel numbers new sheets on from the last number it gave, skipping names in use.</summary>
        internal ExcelWorksheet NewSheet(int index)
        {
            string name;
            do name = "Sheet" + ++_made; while (Find(name) != null);
            var ws = new ExcelWorksheet(this, name);
            List.Insert(index, ws);
            return ws;
        }

        internal void CheckName(string name, ExcelWorksheet self)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 31 || name.IndexOfAny(@":\/?*[]".ToCharArray()) >= 0
                || name[0] == '\'' || name[name.Length - 1] == '\'' || name.Equals("History", StringComparison.OrdinalIgnoreCase))
                throw A1.Fail("You typed an invalid name for a sheet or chart.");
            var other = Find(name);
            if (other != null && other != self) throw A1.Fail("That name is already taken. Try a different one.");
        }

        internal void Remove(ExcelWorksheet ws)
        {
            int i = List.IndexOf(ws);
            if (i < 0) throw A1.Fail("Delete method of Worksheet class failed");
            if (List.Count == 1) throw A1.Fail("A workbook must contain at least one visible worksheet.");
            List.RemoveAt(i);
            if (Active == ws) Active = List[Math.Min(i, List.Count - 1)];
        }
    }

    public sealed class ExcelSheets : Sheets
    {
        private readonly ExcelWorkbook _book;

        internal ExcelSheets(ExcelWorkbook book) { _book = book; }

        /// <summary>New sheets go before the active sheet unless Before or After says where; the last one added becomes active.</summary>
        public dynamic Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            int index;
            if (!A1.IsMissing(Before)) index = _book.List.IndexOf(Before as ExcelWorksheet);
            else if (!A1.IsMissing(After)) { index = _book.List.IndexOf(After as ExcelWorksheet); if (index >= 0) index++; }
            else index = _book.List.IndexOf(_book.Active);
            if (index < 0) throw A1.Fail("Add method of Sheets class failed");
            // Type is ignored here, so only worksheets are added. Excel uses it to add chart
            // sheets and other sheet kinds.
            int n = A1.IsMissing(Count) ? 1 : Convert.ToInt32(Count);
            ExcelWorksheet ws = null;
            for (int i = 0; i < n; i++) ws = _book.NewSheet(index + i);
            _book.Active = ws;
            _book.App.ActiveBook = _book;
            return ws;
        }

        /// <summary>By 1-based position or by name (any case).</summary>
        public dynamic this[object Index]
        {
            get
            {
                ExcelWorksheet ws = null;
                if (Index is string name) ws = _book.Find(name);
                else if (Index is IConvertible)
                {
                    int i = Convert.ToInt32(Index);
                    if (i >= 1 && i <= _book.List.Count) ws = _book.List[i - 1];
                }
                return ws ?? throw new System.Runtime.InteropServices.COMException("Invalid index.", unchecked((int)0x8002000B));
            }
        }

        public IEnumerator GetEnumerator() => _book.List.ToList().GetEnumerator();
    }
}
