// Stand-in for Excel as the add-in's host: creates the (stand-in) Excel application with one workbook,
// sets Globals.ThisAddIn and runs the add-in's startup, builds buttons from the Ribbon XML the add-in
// returns and calls their onAction callbacks, shows the active sheet in a grid (sheet picker; the grid's
// selection becomes Application.Selection; edits write the cells, which raises the change events), and
// runs the add-in's shutdown on close.
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Captain_EPM_Addin;
using Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new HostForm());
        }
    }

    public sealed class HostForm : Form, IRibbonUI
    {
        private readonly Excel.Application _app = new ExcelStandIn.ExcelApplication();
        private readonly ThisAddIn _addIn;
        private readonly IRibbonExtensibility _ribbon = new Ribbon();
        private readonly FlowLayoutPanel _ribbonPanel = new FlowLayoutPanel { Dock = DockStyle.Top, WrapContents = true, AutoSize = true };
        private readonly ComboBox _sheets = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly DataGridView _grid = new DataGridView
        {
            Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect, RowHeadersWidth = 60
        };
        private readonly Timer _refresh = new Timer { Interval = 1000 };
        private bool _loading;

        public HostForm()
        {
            Text = "Excel (stand-in host) - Captain EPM";
            Size = new Size(1200, 800);
            Controls.Add(_grid);
            Controls.Add(_sheets);
            Controls.Add(_ribbonPanel);

            _addIn = new ThisAddIn { Application = _app };
            Globals.ThisAddIn = _addIn;
            Load += (s, e) =>
            {
                _addIn.Startup();
                BuildRibbon();
                ShowSheets();
                _refresh.Start();
            };
            FormClosing += (s, e) => { _refresh.Stop(); _addIn.Shutdown(); };

            _sheets.SelectedIndexChanged += (s, e) =>
            {
                if (_loading || _sheets.SelectedItem == null) return;
                SheetByName((string)_sheets.SelectedItem)?.Activate();
                ShowActiveSheet();
            };
            _grid.SelectionChanged += (s, e) => SelectInSheet();
            _grid.CellEndEdit += (s, e) => WriteCell(e.RowIndex, e.ColumnIndex);
            // The add-in writes sheets too (imports, exports): pick those changes up.
            _refresh.Tick += (s, e) => { if (!_grid.IsCurrentCellInEditMode) ShowSheets(); };
        }

        // ---- Ribbon ----

        /// <summary>One box per group, one button per ribbon button; onLoad gets this host as IRibbonUI.</summary>
        private void BuildRibbon()
        {
            var root = XElement.Parse(_ribbon.GetCustomUI("Microsoft.Excel.Workbook"));
            XNamespace ns = root.Name.Namespace;
            _ribbonPanel.Controls.Clear();
            foreach (var group in root.Descendants(ns + "group"))
            {
                var label = new Label { Text = (string)group.Attribute("label"), AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 8, 3, 3) };
                _ribbonPanel.Controls.Add(label);
                Control last = label;
                // Only button elements directly inside a group appear here, and they use their
                // static labels. Excel also draws other control kinds and calls get-callbacks such
                // as getLabel and getEnabled.
                foreach (var button in group.Elements(ns + "button"))
                {
                    string id = (string)button.Attribute("id"), action = (string)button.Attribute("onAction");
                    var b = new Button { Name = id, Text = (string)button.Attribute("label"), AutoSize = true };
                    b.Click += (s, e) => Callback(action, new RibbonControl(id));
                    _ribbonPanel.Controls.Add(b);
                    last = b;
                }
                _ribbonPanel.SetFlowBreak(last, true);
            }
            string onLoad = (string)root.Attribute("onLoad");
            if (onLoad != null && !_loaded) { _loaded = true; Callback(onLoad, this); }
        }
        private bool _loaded;

        private void Callback(string name, object argument)
        {
            try
            {
                _ribbon.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance).Invoke(_ribbon, new[] { argument });
            }
            catch (TargetInvocationException ex)
            {
                // This stub always shows the callback's exception. Excel keeps such errors silent
                // unless showing add-in user interface errors is turned on.
                MessageBox.Show(ex.InnerException?.ToString(), "Ribbon callback " + name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            ShowSheets();
        }

        /// <summary>
        /// Both methods rebuild every button from a fresh GetCustomUI call. Excel instead calls the
        /// get-callbacks again: for all controls on Invalidate, and for the named control on
        /// InvalidateControl.
        /// </summary>
        void IRibbonUI.Invalidate() => BeginInvoke((Action)BuildRibbon);
        void IRibbonUI.InvalidateControl(string ControlID) => BeginInvoke((Action)BuildRibbon);

        private sealed class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id) { Id = id; }
            public string Id { get; }
            /// <summary>
            /// Context is null and Tag is empty here. In Excel, Context is the ribbon's window and
            /// Tag is the control's tag attribute.
            /// </summary>
            public object Context => null;
            public string Tag => "";
        }

        // ---- Sheets ----

        private Excel.Worksheet SheetByName(string name) =>
            _app.ActiveWorkbook.Worksheets.Cast<Excel.Worksheet>().FirstOrDefault(w => w.Name == name);

        /// <summary>Refreshes the sheet picker and the active sheet's cells.</summary>
        private void ShowSheets()
        {
            var names = _app.ActiveWorkbook.Worksheets.Cast<Excel.Worksheet>().Select(w => w.Name).ToArray();
            string active = ((Excel.Worksheet)_app.ActiveSheet).Name;
            _loading = true;
            if (!names.SequenceEqual(_sheets.Items.Cast<string>()))
            {
                _sheets.Items.Clear();
                _sheets.Items.AddRange(names);
            }
            _sheets.SelectedItem = active;
            _loading = false;
            ShowActiveSheet();
        }

        private void ShowActiveSheet()
        {
            var ws = (Excel.Worksheet)_app.ActiveSheet;
            var used = ws.UsedRange;
            int rows = Math.Max(50, used.Row + used.Rows.Count), cols = Math.Max(26, used.Column + used.Columns.Count);
            _loading = true;
            while (_grid.Columns.Count < cols)
                _grid.Columns.Add("c" + _grid.Columns.Count, ColumnName(_grid.Columns.Count + 1));
            while (_grid.Rows.Count < rows)
                _grid.Rows[_grid.Rows.Add()].HeaderCell.Value = _grid.Rows.Count.ToString();
            for (int r = 0; r < _grid.Rows.Count; r++)
                for (int c = 0; c < _grid.Columns.Count; c++)
                {
                    object value = ws.Cells[r + 1, c + 1].Value2;
                    if (!Equals(_grid[c, r].Value, value)) _grid[c, r].Value = value;
                }
            _loading = false;
        }

        private static string ColumnName(int n)
        {
            string s = "";
            for (; n > 0; n = (n - 1) / 26) s = (char)('A' + (n - 1) % 26) + s;
            return s;
        }

        /// <summary>The grid's selected block becomes the sheet's selection.</summary>
        private void SelectInSheet()
        {
            if (_loading || _grid.SelectedCells.Count == 0) return;
            var cells = _grid.SelectedCells.Cast<DataGridViewCell>().ToList();
            var ws = (Excel.Worksheet)_app.ActiveSheet;
            ws.get_Range(ws.Cells[cells.Min(c => c.RowIndex) + 1, cells.Min(c => c.ColumnIndex) + 1],
                         ws.Cells[cells.Max(c => c.RowIndex) + 1, cells.Max(c => c.ColumnIndex) + 1]).Select();
        }

        /// <summary>Typed text becomes a number when it reads as one, as Excel does; empty clears the cell.</summary>
        private void WriteCell(int row, int col)
        {
            string text = _grid[col, row].Value?.ToString();
            // Only numbers are converted, read in the current culture. Excel also turns typed
            // dates, percentages and TRUE or FALSE into values.
            object value = string.IsNullOrEmpty(text) ? null
                : double.TryParse(text, out double d) ? (object)d : text;
            var ws = (Excel.Worksheet)_app.ActiveSheet;
            // Excel refuses a typed edit of a locked cell on a protected sheet with a message.
            try { ws.Cells[row + 1, col + 1].Value2 = value; }
            catch (System.Runtime.InteropServices.COMException ex) { MessageBox.Show(ex.Message, "Microsoft Excel"); }
        }
    }
}
