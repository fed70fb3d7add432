/*
 * Shows the recorded change history of the active cell in a message box, for a sheet that holds an
 * imported data set. The data set id comes from the sheet's drill state. CellChangeTracker turns
 * the cell's row and column into keys and then looks the history up asynchronously, so errors
 * reach RunAsync's error box.
 */
using System.Linq;
using System.Windows.Forms;
using Captain_EPM_Addin.Core;
using Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;

namespace Captain_EPM_Addin
{
    public partial class Ribbon
    {
        /// <summary>
        /// The active cell's change history on an imported data set sheet, newest first, under the
        /// row and column keys CellChangeTracker records (the backend's entries, else this
        /// session's).
        /// </summary>
        [RibbonButton("Data", 10, "Cell History")]
        public void OnCellHistory(IRibbonControl control) => RunAsync("Cell History", async () =>
        {
            var app = Globals.ThisAddIn.Application;
            var sheet = app.ActiveSheet as Excel.Worksheet;
            string datasetId = DrillStateManager.ReadState(sheet)?.DatasetId;
            // A sheet with no drill state or no id stops here with a hint rather than an error.
            if (string.IsNullOrEmpty(datasetId))
            {
                MessageBox.Show("This sheet holds no data set. Import one from My Data Sets first.", "Captain EPM - Cell History");
                return;
            }

            string rowKey = CellChangeTracker.ResolveRowKey(sheet, app.ActiveCell.Row);
            string colKey = CellChangeTracker.ResolveColKey(sheet, app.ActiveCell.Column);
            var history = await CellChangeTracker.GetCellHistoryAsync(datasetId, rowKey, colKey);
            // Entries are sorted newest first, and each prints as a short date, the user and the
            // change.
            MessageBox.Show(history.Count == 0 ? $"No history for {rowKey} / {colKey}."
                : $"History of {rowKey} / {colKey}:\n" + string.Join("\n", history.OrderByDescending(h => h.Date).Select(h => $"{h.Date:g}  {h.User}  {h.Change}")),
                "Captain EPM - Cell History");
        });
    }
}
