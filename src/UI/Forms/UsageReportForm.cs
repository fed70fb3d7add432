/*
 * Shows the usage references found for one variable in a read-only, sortable two-column grid, and
 * can export them, with an extra Context column, to a worksheet in the host Excel workbook. The
 * constructor stores its arguments before building controls, because the title and count labels
 * read them, and loads rows only after the grid exists. The export reuses or creates a sheet named
 * from the cleaned variable name and writes every row in one block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;
using Captain_EPM_Addin.UI;
using Excel = Microsoft.Office.Interop.Excel;

namespace Captain_EPM_Addin.UI.Forms
{
    public class UsageReportForm : CaptainForm
    {
        private DataGridView dgvResults;
        private string _variableName;
        private List<UsageReference> _results;

        /// <summary>
        /// A null results list would throw when the count label reads its Count.
        /// </summary>
        public UsageReportForm(string variableName, List<UsageReference> results) 
        {
            _variableName = variableName;
            _results = results;
            InitializeComponent();
            LoadResults();
        }

        private void InitializeComponent()
        {
            this.Text = $"Usage Report: {_variableName}";
            this.Size = new Size(900, 600);
            this.StartPosition = FormStartPosition.CenterParent;
            
            // Header
            Panel header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 60,
                BackColor = ThemeManager.Dark.Surface,
                Padding = new Padding(20)
            };
            
            Label lblTitle = new Label
            {
                Text = $"Usage Analysis for '{_variableName}'",
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(20, 15),
                ForeColor = ThemeManager.Dark.TextPrimary
            };
            
            Label lblCount = new Label
            {
                Text = $"{_results.Count} references found",
                Font = new Font("Segoe UI", 10),
                AutoSize = true,
                Location = new Point(20, 42),
                ForeColor = ThemeManager.Dark.TextSecondary
            };
            
            header.Controls.Add(lblTitle);
            header.Controls.Add(lblCount);

            // Export Button
            ModernButton btnExport = new ModernButton
            {
                Text = "Export",
                Width = 100,
                Height = 30,
                Location = new Point(header.Width - 120, 15),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnExport.Click += (s, e) => ExportToExcel();
            header.Controls.Add(btnExport);

            // DataGrid
            dgvResults = new DataGridView
            {
                Dock = DockStyle.Fill,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                BackgroundColor = ThemeManager.Dark.Background
            };
            
            ThemeManager.StyleDarkDataGridView(dgvResults);

            dgvResults.ColumnHeadersVisible = true;

            // Standard Columns
            dgvResults.Columns.Add("Type", "Artifact Type");
            dgvResults.Columns.Add("Name", "Name");
            
            // Configure columns
            dgvResults.Columns[0].FillWeight = 30;
            dgvResults.Columns[0].SortMode = DataGridViewColumnSortMode.Automatic;
            
            dgvResults.Columns[1].FillWeight = 70;
            dgvResults.Columns[1].SortMode = DataGridViewColumnSortMode.Automatic;
            
            Panel container = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20),
                BackColor = ThemeManager.Dark.Background
            };
            container.Controls.Add(dgvResults);

            this.AddBodyControl(header);
            this.AddBodyControl(container);
            // Docking runs in reverse z-order: brought to front, the grid fills what the header
            // leaves instead of lying under it (which hid the column headers and first row).
            container.BringToFront();
        }
        
        private void LoadResults()
        {
            // Clearing first means calling this again replaces rows rather than appending.
            dgvResults.Rows.Clear();
            foreach (var item in _results)
            {
                dgvResults.Rows.Add(
                    item.ArtifactType, 
                    item.Name 
                );
            }
        }
        
        private void ExportToExcel()
        {
            try
            {
                Excel.Application app = Globals.ThisAddIn.Application;
                string sheetName = CleanSheetName(_variableName);
                
                // Handle Existing Sheet
                Excel.Worksheet ws = null;

                foreach (Excel.Worksheet sheet in app.Worksheets)
                {
                    // Excel sheet names are unique regardless of case, so matching this way finds
                    // a sheet that an exact match could miss.
                    if (sheet.Name.Equals(sheetName, StringComparison.OrdinalIgnoreCase))
                    {
                        ws = sheet;
                        break;
                    }
                }

                if (ws == null)
                {
                   ws = app.Worksheets.Add() as Excel.Worksheet;
                   // If the rename fails, the sheet keeps Excel's default name, which the success
                   // message then reports via ws.Name.
                   try { ws.Name = sheetName; } catch { /* Ignore if name fails, keep default for this run */ }
                }
                else
                {
                    // Only values are cleared, so a rerun replaces earlier output but keeps
                    // formatting.
                    ws.Cells.ClearContents();
                    ws.Activate();
                }

                // Write Headers
                ws.Cells[1, 1] = "Artifact Type";
                ws.Cells[1, 2] = "Name";
                ws.Cells[1, 3] = "Context";

                // Write Data Array
                object[,] dataArray = new object[_results.Count, 3];
                for (int i = 0; i < _results.Count; i++)
                {
                    dataArray[i, 0] = _results[i].ArtifactType ?? "";
                    dataArray[i, 1] = _results[i].Name ?? "";
                    dataArray[i, 2] = _results[i].Context ?? "";
                }

                // With no results the range would end at row 1 and reach back over the headers, so
                // the write is skipped.
                if (_results.Count > 0)
                {
                    // One Value2 assignment writes the whole array; for example, 5 results fill
                    // A2:C6.
                    Excel.Range targetRange = ws.Range[ws.Cells[2, 1], ws.Cells[_results.Count + 1, 3]];
                    targetRange.Value2 = dataArray;
                }

                // Formatting
                ws.Range["A1:C1"].Font.Bold = true;
                ws.Columns.AutoFit();

                MessageBox.Show($"Exported {_results.Count} rows to sheet '{ws.Name}'.", "Export Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Errors are shown rather than rethrown, so the form stays open.
                MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private string CleanSheetName(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars()) 
            {
                name = name.Replace(c, '_');
            }
            // Removes brackets and other characters that Excel rejects in sheet names, so "A[1]"
            // becomes "A1".
            name = name.Replace(":", "").Replace("\\", "").Replace("/", "").Replace("?", "").Replace("*", "").Replace("[", "").Replace("]", "");
            
            // Excel allows at most 31 characters in a sheet name.
            if (name.Length > 30) name = name.Substring(0, 30); 
            return name;
        }
    }
}
